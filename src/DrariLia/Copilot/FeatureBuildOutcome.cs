/*
 * Result records for building model features. FeatureBuildOutcome is serialised with the
 * snake_case JSON names its attributes give, and SketchContourStats counts a sketch's closed and
 * open paths and prints them as one line.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DrariLia.Copilot
{
    public class FeatureBuildOutcome
    {
        [JsonProperty("feature_id")]
        public string FeatureId { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("ok")]
        public bool Ok { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("solidworks_error")]
        public string SolidWorksError { get; set; }

        [JsonProperty("solidworks_name")]
        public string SolidWorksName { get; set; }

        /// <summary>
        /// Nullable, so an unmeasured change can be told apart from a zero change.
        /// </summary>
        [JsonProperty("volume_delta_mm3")]
        public double? VolumeDeltaMm3 { get; set; }
    }

    public class SketchContourStats
    {
        public int ClosedContours { get; set; }

        public int OpenPaths { get; set; }

        public int ExpectedSegments { get; set; }

        /// <summary>
        /// Example: 1, 2 and 0 give "1 closed contour, 2 open paths"; the planned-segment note
        /// appears only when ExpectedSegments is positive.
        /// </summary>
        public override string ToString()
        {
            return ClosedContours + " closed contour" + (ClosedContours == 1 ? "" : "s") + ", "
                + OpenPaths + " open path" + (OpenPaths == 1 ? "" : "s")
                + (ExpectedSegments > 0 ? " (" + ExpectedSegments + " profile segments planned)" : "");
        }
    }
}
