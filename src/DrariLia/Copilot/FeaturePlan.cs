/*
 * Data shapes that Newtonsoft.Json fills from a plan's snake_case JSON. A feature names its
 * sketch, profiles and path by string ids. Face references and edge filters pick geometry, and a
 * sketch places its plane by name, offset, angle or face and lists its entities. Nullable numbers
 * stay null when their key is absent, so "not given" differs from zero. Plain numbers and flags
 * read 0 or false when absent, except Merge, which keeps true.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DrariLia.Copilot
{
    /// <summary>
    /// Fields for many feature kinds share one flat record, so a single plan usually fills only a
    /// few of them.
    /// </summary>
    public class FeaturePlan
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("sketch")]
        public string Sketch { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        /// <summary>
        /// Has no initializer, so it is null when "profiles" is omitted, whereas Faces stays an
        /// empty list.
        /// </summary>
        [JsonProperty("profiles")]
        public List<string> Profiles { get; set; }

        [JsonProperty("depth_mm")]
        public double? Depth { get; set; }

        [JsonProperty("end_condition")]
        public string EndCondition { get; set; }

        [JsonProperty("direction")]
        public string Direction { get; set; }

        [JsonProperty("draft_deg")]
        public double DraftAngle { get; set; }

        [JsonProperty("start_offset_mm")]
        public double StartOffset { get; set; }

        /// <summary>
        /// Newtonsoft sets a property only when its key is present, so a plan that omits "merge"
        /// keeps true.
        /// </summary>
        [JsonProperty("merge")]
        public bool Merge { get; set; } = true;

        [JsonProperty("thickness_mm")]
        public double? Thickness { get; set; }

        [JsonProperty("angle_deg")]
        public double? Angle { get; set; }

        [JsonProperty("axis")]
        public string Axis { get; set; }

        [JsonProperty("axis2")]
        public string Axis2 { get; set; }

        /// <summary>
        /// The second count and spacing pair with Axis2 for a second direction; each stays null
        /// unless given.
        /// </summary>
        [JsonProperty("count")]
        public int? Count { get; set; }

        [JsonProperty("count2")]
        public int? Count2 { get; set; }

        [JsonProperty("spacing_mm")]
        public double? Spacing { get; set; }

        [JsonProperty("spacing2_mm")]
        public double? Spacing2 { get; set; }

        [JsonProperty("seed")]
        public string Seed { get; set; }

        [JsonProperty("bodies")]
        public bool Bodies { get; set; }

        [JsonProperty("plane")]
        public string Plane { get; set; }

        [JsonProperty("radius_mm")]
        public double? Radius { get; set; }

        [JsonProperty("distance_mm")]
        public double? Distance { get; set; }

        [JsonProperty("chamfer_angle_deg")]
        public double ChamferAngle { get; set; }

        /// <summary>
        /// Read from the JSON key "selector", not from a key matching its own name.
        /// </summary>
        [JsonProperty("selector")]
        public string EdgeSelector { get; set; }

        /// <summary>
        /// Has no JsonProperty attribute, so Newtonsoft binds it by property name; its
        /// case-insensitive match lets the key "edges" fill it.
        /// </summary>
        public EdgeFilterPlan Edges { get; set; }

        /// <summary>
        /// JsonIgnore keeps it out of both reading and writing, so any value must be assigned in
        /// code.
        /// </summary>
        [JsonIgnore]
        public List<object> ExplicitEdges { get; set; }

        [JsonIgnore]
        public List<object> ExplicitFaces { get; set; }

        /// <summary>
        /// Starts as an empty list, so code iterating it needs no null check when "faces" is
        /// absent.
        /// </summary>
        [JsonProperty("faces")]
        public List<FaceRefPlan> Faces { get; set; } = new List<FaceRefPlan>();

        [JsonProperty("neutral_face")]
        public FaceRefPlan NeutralFace { get; set; }

        [JsonProperty("open_face")]
        public string OpenFace { get; set; }

        [JsonProperty("follow_path")]
        public bool FollowPath { get; set; }

        [JsonProperty("pitch_mm")]
        public double Pitch { get; set; }

        [JsonProperty("height_mm")]
        public double? Height { get; set; }

        [JsonProperty("revolutions")]
        public double? Revolutions { get; set; }

        [JsonProperty("clockwise")]
        public bool Clockwise { get; set; }

        [JsonProperty("taper_deg")]
        public double TaperAngle { get; set; }

        [JsonProperty("hole_type")]
        public string HoleType { get; set; }

        [JsonProperty("size")]
        public string Size { get; set; }

        [JsonProperty("standard")]
        public string Standard { get; set; }
    }

    public class FaceRefPlan
    {
        [JsonProperty("side")]
        public string Side { get; set; }

        [JsonProperty("of")]
        public string Of { get; set; }
    }

    /// <summary>
    /// Every field is optional; the length bounds stay null when the JSON omits them.
    /// </summary>
    public class EdgeFilterPlan
    {
        [JsonProperty("of")]
        public string Of { get; set; }

        [JsonProperty("face")]
        public FaceRefPlan Face { get; set; }

        [JsonProperty("kind")]
        public string Kind { get; set; }

        [JsonProperty("along")]
        public string Along { get; set; }

        [JsonProperty("min_length_mm")]
        public double? MinLengthMm { get; set; }

        [JsonProperty("max_length_mm")]
        public double? MaxLengthMm { get; set; }
    }

    public class SketchPlan
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("plane")]
        public string Plane { get; set; }

        [JsonProperty("offset_mm")]
        public double PlaneOffset { get; set; }

        [JsonProperty("angle_deg")]
        public double PlaneAngle { get; set; }

        [JsonProperty("angle_axis")]
        public string PlaneAngleAxis { get; set; }

        [JsonProperty("on_face")]
        public FaceRefPlan OnFace { get; set; }

        /// <summary>
        /// Has neither JsonProperty nor JsonIgnore, so it takes part in serialization under its own
        /// property name.
        /// </summary>
        public object ExplicitFace { get; set; }

        /// <summary>
        /// The 1e-9 threshold treats only an exact or near-exact zero as flat: 0 gives false, 15
        /// gives true.
        /// </summary>
        [JsonIgnore]
        public bool IsAngled => System.Math.Abs(PlaneAngle) > 1e-9;

        [JsonProperty("entities")]
        public List<SketchEntityPlan> Entities { get; set; } = new List<SketchEntityPlan>();
    }

    /// <summary>
    /// One flat record for every entity type; Type says which of the coordinate and size fields
    /// apply.
    /// </summary>
    public class SketchEntityPlan
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("x1")]
        public double? X1 { get; set; }

        [JsonProperty("y1")]
        public double? Y1 { get; set; }

        [JsonProperty("x2")]
        public double? X2 { get; set; }

        [JsonProperty("y2")]
        public double? Y2 { get; set; }

        [JsonProperty("cx")]
        public double? Cx { get; set; }

        [JsonProperty("cy")]
        public double? Cy { get; set; }

        /// <summary>A point entity writes its position as "x", "y".</summary>
        [JsonProperty("x")]
        private double? PointX { set => Cx = value; }

        /// <summary>
        /// The private property has a setter and no getter, so "y" only feeds Cy on reading and is
        /// never written out. If both "cy" and "y" appear, the one read last wins.
        /// </summary>
        [JsonProperty("y")]
        private double? PointY { set => Cy = value; }

        /// <summary>
        /// EffectiveRadiusMm prefers this field: radius 5 with diameter 20 gives 5, diameter 20
        /// alone gives 10, and neither gives 0.
        /// </summary>
        [JsonProperty("radius_mm")]
        public double? Radius { get; set; }

        /// <summary>
        /// Also filled from the "diameter" key through PitchDiameter.
        /// </summary>
        [JsonProperty("diameter_mm")]
        public double? Diameter { get; set; }

        /// <summary>A pitch-circle entity writes its diameter as "diameter".</summary>
        [JsonProperty("diameter")]
        private double? PitchDiameter { set => Diameter = value; }

        [JsonProperty("start_angle")]
        public double? StartAngle { get; set; }

        [JsonProperty("end_angle")]
        public double? EndAngle { get; set; }

        [JsonProperty("direction")]
        public string Direction { get; set; }

        [JsonProperty("large")]
        public bool Large { get; set; }

        [JsonProperty("points")]
        public List<List<double>> Points { get; set; } = new List<List<double>>();

        [JsonProperty("closed")]
        public bool Closed { get; set; }

        [JsonProperty("corner_radius_mm")]
        public double? CornerRadius { get; set; }

        [JsonProperty("width_mm")]
        public double? Width { get; set; }

        [JsonProperty("rx")]
        public double? Rx { get; set; }

        [JsonProperty("ry")]
        public double? Ry { get; set; }

        /// <summary>
        /// Not nullable, so an absent "rotation" reads 0.
        /// </summary>
        [JsonProperty("rotation")]
        public double Rotation { get; set; }

        [JsonProperty("sides")]
        public int? Sides { get; set; }

        [JsonProperty("count")]
        public int? Count { get; set; }

        [JsonProperty("hole_diameter")]
        public double? HoleDiameter { get; set; }

        [JsonProperty("axis")]
        public string Axis { get; set; }

        /// <summary>
        /// Nested number lists default to empty, so both step lists can be iterated when absent.
        /// </summary>
        [JsonProperty("od_steps")]
        public List<List<double>> OdSteps { get; set; } = new List<List<double>>();

        [JsonProperty("bore_steps")]
        public List<List<double>> BoreSteps { get; set; } = new List<List<double>>();

        /// <summary>Radius in mm from Radius, or from Diameter when only that is given.</summary>
        public double EffectiveRadiusMm() => Radius ?? (Diameter.HasValue ? Diameter.Value / 2.0 : 0.0);
    }
}
