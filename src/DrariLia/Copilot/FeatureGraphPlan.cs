using System.Collections.Generic;
using Newtonsoft.Json;

namespace DrariLia.Copilot
{
    /// <summary>
    /// The wire shape of a modeling Feature Graph plan. Every field has a
    /// default or may be left out.
    /// </summary>
    public class FeatureGraphPlan
    {
        [JsonProperty("ir_version")]
        public string IrVersion { get; set; } = "1.0";

        [JsonProperty("part_name")]
        public string PartName { get; set; } = "Part1";

        [JsonProperty("units")]
        public string Units { get; set; } = "mm";

        [JsonProperty("description")]
        public string Description { get; set; } = "";

        /// <summary>
        /// An omitted key keeps this empty list; an explicit JSON null still sets it to null.
        /// </summary>
        [JsonProperty("sketches")]
        public List<SketchPlan> Sketches { get; set; } = new List<SketchPlan>();

        [JsonProperty("features")]
        public List<FeaturePlan> Features { get; set; } = new List<FeaturePlan>();

        /// <summary>
        /// Body-level fields carried with the plan: the material name and
        /// the expected bounding box in millimetres.
        /// </summary>
        [JsonProperty("material")]
        public string Material { get; set; }

        /// <summary>
        /// No initializer, so this stays null when the key is absent, and its length is not checked
        /// here.
        /// </summary>
        [JsonProperty("expected_bbox_mm")]
        public List<double> ExpectedBoundingBoxMm { get; set; }
    }
}
