/*
 * Describes a part model for JSON exchange: identity and file data, bounding boxes, material and
 * mass, topology counts, weldment and sheet-metal facts, features, custom properties, cylindrical,
 * conical and planar faces, circular edges and cut-list items. Everything maps to snake_case keys
 * through JsonProperty for Newtonsoft.Json. Point3D holds locations and Vector3D holds directions;
 * both are raw doubles, and nothing here normalizes vectors or checks units. Faces and edges link
 * to features only through ParentFeatureName strings and carry EntityId and PersistentId strings,
 * and no method here resolves these links.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace DrariLia.Models
{
    /// <summary>
    /// The sheet-metal thickness and bend radius are nullable, so a model that is not sheet metal
    /// can leave them absent, while BendCount reads 0. The weldment configuration and bounding box
    /// stay null unless supplied.
    /// </summary>
    public class ModelData
    {
        [JsonProperty("model_name")]
        public string ModelName { get; set; }

        [JsonProperty("model_hash")]
        public string ModelHash { get; set; }

        [JsonProperty("file_path")]
        public string FilePath { get; set; }

        [JsonProperty("doc_type")]
        public string DocType { get; set; }

        /// <summary>
        /// BoundingBox, AsWeldedBoundingBox and FlatPatternSize share one type, and each is null
        /// when its key is absent.
        /// </summary>
        [JsonProperty("bounding_box")]
        public BoundingBoxData BoundingBox { get; set; }

        [JsonProperty("material")]
        public string Material { get; set; }

        [JsonProperty("mass")]
        public double Mass { get; set; }

        [JsonProperty("face_count")]
        public int FaceCount { get; set; }

        [JsonProperty("edge_count")]
        public int EdgeCount { get; set; }

        [JsonProperty("body_count")]
        public int BodyCount { get; set; }

        [JsonProperty("is_weldment")]
        public bool IsWeldment { get; set; }

        [JsonProperty("active_configuration")]
        public string ActiveConfiguration { get; set; }

        [JsonProperty("as_welded_configuration")]
        public string AsWeldedConfiguration { get; set; }

        [JsonProperty("as_welded_bounding_box")]
        public BoundingBoxData AsWeldedBoundingBox { get; set; }

        [JsonProperty("drawing_number")]
        public string DrawingNumber { get; set; }

        [JsonProperty("is_sheet_metal")]
        public bool IsSheetMetal { get; set; }

        [JsonProperty("sheet_thickness_mm")]
        public double? SheetThicknessMm { get; set; }

        [JsonProperty("bend_radius_mm")]
        public double? BendRadiusMm { get; set; }

        [JsonProperty("bend_count")]
        public int BendCount { get; set; }

        [JsonProperty("flat_pattern_size")]
        public BoundingBoxData FlatPatternSize { get; set; }

        [JsonProperty("features")]
        public List<FeatureData> Features { get; set; } = new List<FeatureData>();

        /// <summary>
        /// Values are strings, so numeric properties arrive as text and must be parsed by whoever
        /// uses them.
        /// </summary>
        [JsonProperty("custom_properties")]
        public Dictionary<string, string> CustomProperties { get; set; } = new Dictionary<string, string>();

        [JsonProperty("cylindrical_faces")]
        public List<CylindricalFaceData> CylindricalFaces { get; set; } = new List<CylindricalFaceData>();

        [JsonProperty("conical_faces")]
        public List<ConicalFaceData> ConicalFaces { get; set; } = new List<ConicalFaceData>();

        [JsonProperty("circular_edges")]
        public List<CircularEdgeData> CircularEdges { get; set; } = new List<CircularEdgeData>();

        [JsonProperty("planar_faces")]
        public List<PlanarFaceData> PlanarFaces { get; set; } = new List<PlanarFaceData>();

        [JsonProperty("cut_list_items")]
        public List<CutListItemData> CutListItems { get; set; } = new List<CutListItemData>();

        [JsonProperty("configurations")]
        public List<string> Configurations { get; set; } = new List<string>();
    }

    /// <summary>
    /// Quantity defaults to 1 and Profile to a non-null string when their keys are absent, so a
    /// missing count means a single item. BoundingSize is free text, and nothing ties it to the
    /// structured BoundingBox.
    /// </summary>
    public class CutListItemData
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("quantity")]
        public int Quantity { get; set; } = 1;

        [JsonProperty("profile")]
        public string Profile { get; set; } = "";

        [JsonProperty("position")]
        public string Position { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("bounding_size")]
        public string BoundingSize { get; set; }

        [JsonProperty("material")]
        public string Material { get; set; }

        [JsonProperty("bounding_box")]
        public BoundingBoxData BoundingBox { get; set; }

        /// <summary>
        /// Nullable, so a fraction that was never computed stays null rather than reading as 0.
        /// </summary>
        [JsonProperty("aligned_face_fraction")]
        public double? AlignedFaceFraction { get; set; }
    }

    /// <summary>
    /// One model feature. ParentFeatureId links a sub-feature to its pattern by an Id string.
    /// InstanceCount defaults to 1 and PatternCount to 0, and neither is checked against
    /// InstancePositions.Count or IsPatterned.
    /// </summary>
    public class FeatureData
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("persistent_id")]
        public string PersistentId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }  // hole, fillet, chamfer, boss, cut_extrude, revolve, weldment_trim, sheet_metal_flange

        [JsonProperty("subtype")]
        public string SubType { get; set; }  // countersink, counterbore, threaded, through_all, blind

        [JsonProperty("position")]
        public Point3D Position { get; set; }

        [JsonProperty("direction")]
        public Vector3D Direction { get; set; }

        [JsonProperty("is_patterned")]
        public bool IsPatterned { get; set; }

        [JsonProperty("pattern_count")]
        public int PatternCount { get; set; }

        [JsonProperty("suppressed")]
        public bool Suppressed { get; set; }

        /// <summary>
        /// Loose parameter map: under default reading, whole numbers arrive as long, fractions as
        /// double, and nested values as JObject or JArray, so values need converting before use.
        /// </summary>
        [JsonProperty("parameters")]
        public Dictionary<string, object> Parameters { get; set; } = new Dictionary<string, object>();

        [JsonProperty("parent_feature_id")]
        public string ParentFeatureId { get; set; }  // For sub-features of patterns

        [JsonProperty("instance_count")]
        public int InstanceCount { get; set; } = 1;

        [JsonProperty("instance_positions")]
        public List<Point3D> InstancePositions { get; set; } = new List<Point3D>();
    }

    /// <summary>
    /// Width, Height and Depth are stored rather than computed from Min and Max, so they hold
    /// whatever was written. Min and Max are null when absent.
    /// </summary>
    public class BoundingBoxData
    {
        [JsonProperty("min")]
        public Point3D Min { get; set; }

        [JsonProperty("max")]
        public Point3D Max { get; set; }

        [JsonProperty("width")]
        public double Width { get; set; }

        [JsonProperty("height")]
        public double Height { get; set; }

        [JsonProperty("depth")]
        public double Depth { get; set; }
    }

    public class Point3D
    {
        [JsonProperty("x")]
        public double X { get; set; }

        [JsonProperty("y")]
        public double Y { get; set; }

        [JsonProperty("z")]
        public double Z { get; set; }

        /// <summary>
        /// Newtonsoft.Json uses this public parameterless constructor when reading and fills X, Y
        /// and Z through their setters; the three-argument constructor serves code that builds
        /// points directly.
        /// </summary>
        public Point3D() { }
        public Point3D(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    /// <summary>
    /// Same shape as Point3D but kept as a separate type for directions. No length is enforced, so
    /// a zero vector can be represented.
    /// </summary>
    public class Vector3D
    {
        [JsonProperty("x")]
        public double X { get; set; }

        [JsonProperty("y")]
        public double Y { get; set; }

        [JsonProperty("z")]
        public double Z { get; set; }

        public Vector3D() { }
        public Vector3D(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    /// <summary>
    /// A cone face. Nothing checks that MaxDiameter ≥ MinDiameter or that the included angle and
    /// depth agree with the two diameters.
    /// </summary>
    public class ConicalFaceData
    {
        [JsonProperty("max_diameter")]
        public double MaxDiameter { get; set; }

        [JsonProperty("min_diameter")]
        public double MinDiameter { get; set; }

        [JsonProperty("included_angle_deg")]
        public double IncludedAngleDeg { get; set; }

        [JsonProperty("depth")]
        public double Depth { get; set; }

        [JsonProperty("axis_origin")]
        public Point3D AxisOrigin { get; set; }

        [JsonProperty("axis_direction")]
        public Vector3D AxisDirection { get; set; }

        [JsonProperty("is_internal")]
        public bool IsInternal { get; set; }

        [JsonProperty("parent_feature_name")]
        public string ParentFeatureName { get; set; }

        [JsonProperty("entity_id")]
        public string EntityId { get; set; }

        [JsonProperty("persistent_id")]
        public string PersistentId { get; set; }  // Stable Parasolid-key identifier
    }

    /// <summary>
    /// A cylinder face. The swept angle is in degrees, and nothing checks its range. IsInternal
    /// reads false when its key is missing.
    /// </summary>
    public class CylindricalFaceData
    {
        [JsonProperty("diameter")]
        public double Diameter { get; set; }

        [JsonProperty("length")]
        public double Length { get; set; }

        [JsonProperty("swept_angle_deg")]
        public double SweptAngleDeg { get; set; }

        [JsonProperty("axis_origin")]
        public Point3D AxisOrigin { get; set; }

        [JsonProperty("axis_direction")]
        public Vector3D AxisDirection { get; set; }

        [JsonProperty("is_internal")]
        public bool IsInternal { get; set; }

        [JsonProperty("parent_feature_name")]
        public string ParentFeatureName { get; set; }

        [JsonProperty("entity_id")]
        public string EntityId { get; set; }

        [JsonProperty("persistent_id")]
        public string PersistentId { get; set; }  // Stable Parasolid-key identifier
    }

    public class CircularEdgeData
    {
        [JsonProperty("diameter")]
        public double Diameter { get; set; }

        [JsonProperty("center")]
        public Point3D Center { get; set; }

        [JsonProperty("normal")]
        public Vector3D Normal { get; set; }

        /// <summary>
        /// An absent key gives 360 rather than 0, so an edge read without a sweep counts as a full
        /// circle.
        /// </summary>
        [JsonProperty("sweep_deg")]
        public double SweepDeg { get; set; } = 360.0;  // 360 for full

        [JsonProperty("parent_feature_name")]
        public string ParentFeatureName { get; set; }

        [JsonProperty("entity_id")]
        public string EntityId { get; set; }

        [JsonProperty("persistent_id")]
        public string PersistentId { get; set; }  // Stable Parasolid-key identifier
    }

    /// <summary>
    /// A flat face. DistanceFromOrigin and Area are stored values and are not computed here from
    /// Origin and Normal.
    /// </summary>
    public class PlanarFaceData
    {
        [JsonProperty("normal")]
        public Vector3D Normal { get; set; }

        [JsonProperty("origin")]
        public Point3D Origin { get; set; }

        [JsonProperty("distance_from_origin")]
        public double DistanceFromOrigin { get; set; }

        [JsonProperty("area")]
        public double Area { get; set; }

        [JsonProperty("parent_feature_name")]
        public string ParentFeatureName { get; set; }

        [JsonProperty("entity_id")]
        public string EntityId { get; set; }

        [JsonProperty("persistent_id")]
        public string PersistentId { get; set; }  // Stable Parasolid-key identifier
    }
}
