/*
 * Defines the JSON shape of a drawing plan. A DrawingPlan root holds views, dimensions,
 * annotations, notes and uncertain items, plus SheetPlan groups that carry their own copies of the
 * same lists. Each property maps to a snake_case key through JsonProperty, so Newtonsoft.Json
 * reads and writes these classes by those keys rather than by their C# names. The classes carry
 * data only: no member checks ranges, links ids or derives one field from another.
 * Cross-references such as DimensionPlan.ViewId or ViewPlan.ParentViewId are plain strings that
 * nothing here matches to a ViewPlan.Id.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace DrariLia.Models
{
    /// <summary>
    /// One planned dimension, with a single flat set of fields shared by every dimension kind.
    /// Fields a kind does not use keep their defaults: null strings, zero doubles and empty lists.
    /// Type, Target and Placement are free strings, and nothing here limits them to the values
    /// listed beside them.
    /// </summary>
    public class DimensionPlan
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }  // hole_diameter, hole_count, linear_distance, angular_distance

        [JsonProperty("view_id")]
        public string ViewId { get; set; }

        [JsonProperty("feature_id")]
        public string FeatureId { get; set; }

        [JsonProperty("target")]
        public string Target { get; set; }  // diameter, length, width, depth, angle

        /// <summary>
        /// Starts as an empty list, so code can add to it without a null check. Under
        /// Newtonsoft.Json's default object-creation handling, items from a JSON array are added
        /// into this existing list rather than replacing it.
        /// </summary>
        [JsonProperty("entity_names")]
        public List<string> EntityNames { get; set; } = new List<string>();

        [JsonProperty("feature_instance_ids")]
        public List<string> FeatureInstanceIds { get; set; } = new List<string>();

        [JsonProperty("placement")]
        public string Placement { get; set; }  // top, bottom, left, right, chain

        /// <summary>
        /// The placement coordinates are non-nullable doubles, so an absent key reads as 0 and
        /// cannot be told apart from a real zero position.
        /// </summary>
        [JsonProperty("placement_x")]
        public double PlacementX { get; set; }

        [JsonProperty("placement_y")]
        public double PlacementY { get; set; }

        /// <summary>
        /// Nullable, so a missing or null value stays null instead of becoming 0; a planned value
        /// of 0.0 and no value at all are different states.
        /// </summary>
        [JsonProperty("value")]
        public double? Value { get; set; }

        [JsonProperty("count_prefix")]
        public string CountPrefix { get; set; }  // e.g., "4×"

        [JsonProperty("axis")]
        public string Axis { get; set; }  // X, Y, Z

        /// <summary>
        /// PointA and PointB are optional object references, and either is null after reading JSON
        /// that omits it, so a reader must check before using their coordinates.
        /// </summary>
        [JsonProperty("point_a")]
        public HolePointRef PointA { get; set; }

        [JsonProperty("point_b")]
        public HolePointRef PointB { get; set; }

        [JsonProperty("tolerance_type")]
        public string ToleranceType { get; set; }

        /// <summary>
        /// The two tolerance bounds are nullable independently: a plan can give one, both or
        /// neither, and nothing here checks that upper is above lower.
        /// </summary>
        [JsonProperty("tolerance_upper")]
        public double? ToleranceUpper { get; set; }

        [JsonProperty("tolerance_lower")]
        public double? ToleranceLower { get; set; }

        [JsonProperty("text_override")]
        public string TextOverride { get; set; }

        [JsonProperty("is_reference")]
        public bool IsReference { get; set; }

        [JsonProperty("characteristic")]
        public string Characteristic { get; set; }

        [JsonProperty("measurement_direction")]
        public string MeasurementDirection { get; set; }

        [JsonProperty("datum_reference")]
        public List<string> DatumReference { get; set; } = new List<string>();

        [JsonProperty("controlled_extent")]
        public string ControlledExtent { get; set; }

        [JsonProperty("measurand_key")]
        public string MeasurandKey { get; set; }

        [JsonProperty("specification_key")]
        public string SpecificationKey { get; set; }

        /// <summary>
        /// OrdinatePoints and OrdinateValues are separate lists; nothing in this class keeps their
        /// lengths equal or their orders aligned.
        /// </summary>
        [JsonProperty("ordinate_points")]
        public List<HolePointRef> OrdinatePoints { get; set; } = new List<HolePointRef>();

        [JsonProperty("ordinate_values")]
        public List<double> OrdinateValues { get; set; } = new List<double>();

        /// <summary>
        /// Nullable like Value, so an absent reveal depth or radius stays null rather than reading
        /// as zero.
        /// </summary>
        [JsonProperty("reveal_depth_mm")]
        public double? RevealDepthMm { get; set; }

        [JsonProperty("reveal_radius_mm")]
        public double? RevealRadiusMm { get; set; }
    }

    /// <summary>
    /// A hole location plus its diameter, reused by DimensionPlan.PointA, PointB and OrdinatePoints
    /// and by DatumHolePlan.PointRef. All four fields read as 0 when their keys are absent.
    /// </summary>
    public class HolePointRef
    {
        [JsonProperty("x")]
        public double X { get; set; }

        [JsonProperty("y")]
        public double Y { get; set; }

        [JsonProperty("z")]
        public double Z { get; set; }

        [JsonProperty("diameter")]
        public double Diameter { get; set; }
    }

    /// <summary>
    /// One annotation of any listed type, held in a single flat record. Hole-table fields (Columns,
    /// Rows, ExpectedHoles, DatumHole, TableIndex) sit beside general fields such as Value, and the
    /// fields a type does not use stay at their defaults.
    /// </summary>
    public class AnnotationPlan
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }  // balloon, surface_finish, center_mark, hole_table_entry

        [JsonProperty("view_id")]
        public string ViewId { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }  // Ra 1.6, A, etc.

        [JsonProperty("position_x")]
        public double PositionX { get; set; }

        [JsonProperty("position_y")]
        public double PositionY { get; set; }

        /// <summary>
        /// ExpectedHoleCount is not derived from ExpectedHoles, so the count and the list length
        /// can disagree.
        /// </summary>
        [JsonProperty("expected_hole_count")]
        public int ExpectedHoleCount { get; set; }

        [JsonProperty("entity_names")]
        public List<string> EntityNames { get; set; } = new List<string>();

        /// <summary>
        /// Defaults to 1 when the key is absent, unlike the other ints in this class, which default
        /// to 0; an explicit 0 in the JSON still replaces it.
        /// </summary>
        [JsonProperty("tag_start")]
        public int TagStart { get; set; } = 1;

        [JsonProperty("tag_style")]
        public string TagStyle { get; set; }  // e.g., "numeric:1"

        [JsonProperty("datum_hole")]
        public DatumHolePlan DatumHole { get; set; }

        [JsonProperty("table_index")]
        public int TableIndex { get; set; }

        /// <summary>
        /// Columns and ColumnTitles line up by position only as written; no length check ties the
        /// two lists together.
        /// </summary>
        [JsonProperty("columns")]
        public List<string> Columns { get; set; } = new List<string>();

        [JsonProperty("column_titles")]
        public List<string> ColumnTitles { get; set; } = new List<string>();

        [JsonProperty("expected_holes")]
        public List<TableHolePosition> ExpectedHoles { get; set; } = new List<TableHolePosition>();

        /// <summary>
        /// Each row is a loose key-to-object map. Under Newtonsoft.Json's default reading, whole
        /// numbers arrive as long, fractions as double, and nested objects or arrays as JObject or
        /// JArray. Consumers therefore have to convert values rather than cast them straight to
        /// int.
        /// </summary>
        [JsonProperty("rows")]
        public List<Dictionary<string, object>> Rows { get; set; } = new List<Dictionary<string, object>>();

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("zone")]
        public string Zone { get; set; }
    }

    public class TableHolePosition
    {
        [JsonProperty("x")]
        public double X { get; set; }

        [JsonProperty("y")]
        public double Y { get; set; }
    }

    /// <summary>
    /// The hole chosen as a datum. Axis and AxisSign name an axis and a sign, while AxisVector
    /// carries a full direction and is null when omitted. Nothing checks that AxisSign is ±1 or
    /// that it agrees with AxisVector.
    /// </summary>
    public class DatumHolePlan
    {
        [JsonProperty("axis")]
        public string Axis { get; set; }  // X, Y, Z
        [JsonProperty("axis_sign")]
        public int AxisSign { get; set; }
        [JsonProperty("diameter")]
        public double Diameter { get; set; }
        [JsonProperty("point_ref")]
        public HolePointRef PointRef { get; set; }
        [JsonProperty("axis_vector")]
        public Vector3D AxisVector { get; set; }
    }

    public class NotePlan
    {
        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("position_x")]
        public double PositionX { get; set; }

        [JsonProperty("position_y")]
        public double PositionY { get; set; }

        /// <summary>
        /// IsTitleBlock and TitleBlockField are independent, so a note can name a field while the
        /// flag is false, or the other way round.
        /// </summary>
        [JsonProperty("is_title_block")]
        public bool IsTitleBlock { get; set; }

        [JsonProperty("title_block_field")]
        public string TitleBlockField { get; set; }

        [JsonProperty("note_category")]
        public string NoteCategory { get; set; }  // revision_block, hole_table, physical_context

        /// <summary>
        /// An absent key gives 3.5 rather than 0, so a note read from sparse JSON still has a
        /// nonzero font height.
        /// </summary>
        [JsonProperty("font_height")]
        public double FontHeight { get; set; } = 3.5;
    }

    /// <summary>
    /// Refers to one item by ItemType and ItemId, with a free-text Reason. Confidence is a plain
    /// double with no enforced range.
    /// </summary>
    public class UncertainItem
    {
        [JsonProperty("item_type")]
        public string ItemType { get; set; }
        [JsonProperty("item_id")]
        public string ItemId { get; set; }
        [JsonProperty("reason")]
        public string Reason { get; set; }
        [JsonProperty("confidence")]
        public double Confidence { get; set; }
    }

    /// <summary>
    /// Root of a plan. The sheet-level settings and flags are plain values, so absent keys read as
    /// null, false or 0, and the content lists start empty.
    /// </summary>
    public class DrawingPlan
    {
        [JsonProperty("plan_id")]
        public string PlanId { get; set; }

        [JsonProperty("standard")]
        public string Standard { get; set; }

        [JsonProperty("standard_profile")]
        public string StandardProfile { get; set; }

        [JsonProperty("projection_angle")]
        public string ProjectionAngle { get; set; }

        [JsonProperty("units")]
        public string Units { get; set; }

        /// <summary>
        /// All three flags default to false when their keys are missing, so only an explicit true
        /// sets them.
        /// </summary>
        [JsonProperty("production_drawing")]
        public bool ProductionDrawing { get; set; }

        [JsonProperty("self_critique_passed")]
        public bool SelfCritiquePassed { get; set; }

        [JsonProperty("manufacturing_ready")]
        public bool ManufacturingReady { get; set; }

        [JsonProperty("release_blockers")]
        public List<string> ReleaseBlockers { get; set; } = new List<string>();

        [JsonProperty("warnings")]
        public List<string> Warnings { get; set; } = new List<string>();

        /// <summary>
        /// Typed as object, so reading JSON yields whatever Newtonsoft.Json builds for the token,
        /// for example a JObject for a JSON object. On writing, the value is emitted as it is held.
        /// </summary>
        [JsonProperty("validation_report")]
        public object ValidationReport { get; set; }

        [JsonProperty("sheet_size")]
        public string SheetSize { get; set; }

        [JsonProperty("sheet_format")]
        public string SheetFormat { get; set; }

        /// <summary>
        /// The scale is held as two ints, and an absent key gives 0 for either. The defaults of 1
        /// in DrawingSnapshot do not apply here.
        /// </summary>
        [JsonProperty("scale_numerator")]
        public int ScaleNumerator { get; set; }

        [JsonProperty("scale_denominator")]
        public int ScaleDenominator { get; set; }

        [JsonProperty("confidence")]
        public double Confidence { get; set; }

        /// <summary>
        /// The top-level Views, Dimensions, Annotations and Notes use the same types as each
        /// SheetPlan's lists. This class does not define how the two levels combine, and nothing
        /// prevents the same id from appearing in both.
        /// </summary>
        [JsonProperty("views")]
        public List<ViewPlan> Views { get; set; } = new List<ViewPlan>();

        [JsonProperty("dimensions")]
        public List<DimensionPlan> Dimensions { get; set; } = new List<DimensionPlan>();

        [JsonProperty("annotations")]
        public List<AnnotationPlan> Annotations { get; set; } = new List<AnnotationPlan>();

        [JsonProperty("notes")]
        public List<NotePlan> Notes { get; set; } = new List<NotePlan>();

        [JsonProperty("sheets")]
        public List<SheetPlan> Sheets { get; set; } = new List<SheetPlan>();

        [JsonProperty("uncertain_items")]
        public List<UncertainItem> UncertainItems { get; set; } = new List<UncertainItem>();
    }

    /// <summary>
    /// A per-sheet group with its own size, scale and content lists. SheetIndex defaults to 0, and
    /// nothing enforces unique or contiguous indices across DrawingPlan.Sheets.
    /// </summary>
    public class SheetPlan
    {
        [JsonProperty("sheet_index")]
        public int SheetIndex { get; set; }

        [JsonProperty("sheet_name")]
        public string SheetName { get; set; }

        [JsonProperty("sheet_size")]
        public string SheetSize { get; set; }

        [JsonProperty("scale_numerator")]
        public int ScaleNumerator { get; set; }

        [JsonProperty("scale_denominator")]
        public int ScaleDenominator { get; set; }

        [JsonProperty("views")]
        public List<ViewPlan> Views { get; set; } = new List<ViewPlan>();

        [JsonProperty("dimensions")]
        public List<DimensionPlan> Dimensions { get; set; } = new List<DimensionPlan>();

        [JsonProperty("annotations")]
        public List<AnnotationPlan> Annotations { get; set; } = new List<AnnotationPlan>();

        [JsonProperty("notes")]
        public List<NotePlan> Notes { get; set; } = new List<NotePlan>();
    }

    /// <summary>
    /// One planned view. AuxDirection, AuxPlanePoint, SectionLine and DetailCircle are optional
    /// sub-objects that stay null unless they are present in the JSON.
    /// </summary>
    public class ViewPlan
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("orientation")]
        public string Orientation { get; set; }

        [JsonProperty("position_x")]
        public double PositionX { get; set; }

        [JsonProperty("position_y")]
        public double PositionY { get; set; }

        [JsonProperty("display_style")]
        public string DisplayStyle { get; set; }

        /// <summary>
        /// Null means no override was given, which is distinct from an explicit 0.
        /// </summary>
        [JsonProperty("scale_override")]
        public double? ScaleOverride { get; set; }

        [JsonProperty("parent_view_id")]
        public string ParentViewId { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }

        [JsonProperty("configuration")]
        public string Configuration { get; set; }

        [JsonProperty("zone")]
        public string Zone { get; set; }

        [JsonProperty("aux_direction")]
        public Vector3D AuxDirection { get; set; }

        [JsonProperty("aux_plane_point")]
        public Point3D AuxPlanePoint { get; set; }

        [JsonProperty("section_line")]
        public SectionLinePlan SectionLine { get; set; }

        [JsonProperty("detail_circle")]
        public DetailCirclePlan DetailCircle { get; set; }
    }

    /// <summary>
    /// The two endpoints of a section line. A zero-length line, where start equals end, is not
    /// rejected here.
    /// </summary>
    public class SectionLinePlan
    {
        [JsonProperty("label")]
        public string Label { get; set; }

        [JsonProperty("start_x")]
        public double StartX { get; set; }

        [JsonProperty("start_y")]
        public double StartY { get; set; }

        [JsonProperty("end_x")]
        public double EndX { get; set; }

        [JsonProperty("end_y")]
        public double EndY { get; set; }
    }

    /// <summary>
    /// Radius and Scale are plain doubles with no positive check, and an absent scale reads as 0.
    /// </summary>
    public class DetailCirclePlan
    {
        [JsonProperty("label")]
        public string Label { get; set; }

        [JsonProperty("center_x")]
        public double CenterX { get; set; }

        [JsonProperty("center_y")]
        public double CenterY { get; set; }

        [JsonProperty("radius")]
        public double Radius { get; set; }

        [JsonProperty("scale")]
        public double Scale { get; set; }
    }
}
