using Newtonsoft.Json;
using System.Collections.Generic;

namespace DrariLia.Copilot
{
    /// <summary>One component to be built in the open assembly.
    /// Coordinates are millimetres in the assembly's own frame, angles are
    /// degrees.</summary>
    public class AssemblyComponentPlan
    {
        /// <summary>Stable identifier. Refs in the mate plan point at this,
        /// never at array indexes, so list reordering can't silently
        /// re-point a mate.</summary>
        [JsonProperty("id")]
        public string Id { get; set; } = "";

        /// <summary>Path to the part, or a library code.</summary>
        [JsonProperty("part")]
        public string Part { get; set; } = "";

        /// <summary>Translation [x,y,z] in millimetres.</summary>
        [JsonProperty("position", ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<double> Position { get; set; } = new List<double> { 0, 0, 0 };

        /// <summary>Rotation [rx,ry,rz] in DEGREES. [0,0,0] is identity.</summary>
        [JsonProperty("rotation", ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<double> Rotation { get; set; } = new List<double> { 0, 0, 0 };

        /// <summary>
        /// Defaults to false when the JSON omits it.
        /// </summary>
        [JsonProperty("fixed")]
        public bool Fixed { get; set; }

        /// <summary>Optional resolved path to the part file.</summary>
        [JsonProperty("path")]
        public string Path { get; set; }

        /// <summary>
        /// No default, so this stays null when the JSON has no "document".
        /// </summary>
        [JsonProperty("document")]
        public string Document { get; set; }

        /// <summary>Placed position in millimetres; not serialized.</summary>
        [JsonIgnore]
        public double[] PlacedMm { get; set; }

        /// <summary>Optional stable name per feature
        /// (id -> SolidWorks feature name) so mate refs can name features
        /// reliably.</summary>
        [JsonProperty("feature_names")]
        public Dictionary<string, string> FeatureNames { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>One endpoint of a mate.</summary>
    public class MateRefPlan
    {
        /// <summary>"first" or "second".</summary>
        [JsonProperty("side")]
        public string Side { get; set; }

        /// <summary>Component id.</summary>
        [JsonProperty("component")]
        public string Component { get; set; } = "";

        /// <summary>face|axis|edge.</summary>
        [JsonProperty("kind")]
        public string Kind { get; set; } = "face";

        /// <summary>Optional keyword selector; empty for a geometry pick.</summary>
        [JsonProperty("of")]
        public string Of { get; set; }

        /// <summary>Optional coordinate [x,y,z] for a keyword selector.</summary>
        [JsonProperty("at")]
        public List<double> At { get; set; }

        /// <summary>
        /// Nullable so that an absent value (null) stays distinct from an explicit false.
        /// </summary>
        [JsonProperty("internal")]
        public bool? Internal { get; set; }

        /// <summary>SolidWorks feature name (same map as component
        /// feature_names).</summary>
        [JsonProperty("name")]
        public string Name { get; set; }
    }

    /// <summary>One mate between two component references.</summary>
    public class MatePlan
    {
        /// <summary>
        /// Empty string when the JSON omits "id"; an explicit JSON null still sets null, because
        /// Newtonsoft includes nulls by default.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; } = "";

        /// <summary>coincident|concentric|parallel|perpendicular|angle|distance|block.</summary>
        [JsonProperty("type")]
        public string Type { get; set; } = "coincident";

        /// <summary>
        /// No default: stays null when the JSON has no "a", so readers must check before use.
        /// </summary>
        [JsonProperty("a")]
        public MateRefPlan A { get; set; }

        /// <summary>
        /// No default: stays null when the JSON has no "b", so readers must check before use.
        /// </summary>
        [JsonProperty("b")]
        public MateRefPlan B { get; set; }

        /// <summary>Mate alignment keyword: "aligned"|"anti_aligned"|"closest".</summary>
        [JsonProperty("alignment")]
        public string Alignment { get; set; } = "closest";

        /// <summary>Offset in mm, or null when not given.</summary>
        [JsonProperty("distance")]
        public double? Distance { get; set; }

        /// <summary>Degrees, or null when not given.</summary>
        [JsonProperty("angle")]
        public double? Angle { get; set; }

        /// <summary>Flip the mate's alignment.</summary>
        [JsonProperty("flip")]
        public bool Flip { get; set; }

        /// <summary>Optional human-readable outcome note set by the caller;
        /// not serialized.</summary>
        [JsonIgnore]
        public string StatusNote { get; set; }
    }
}
