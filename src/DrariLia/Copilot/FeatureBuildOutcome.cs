using System.Collections.Generic;
using Newtonsoft.Json;

namespace DrariLia.Copilot
{
    public class FeatureBuildOutcome
    {
        public string FeatureId { get; set; }

        public string Type { get; set; }

        public bool Ok { get; set; }

        public string Error { get; set; }

        public string SolidWorksError { get; set; }

        public string SolidWorksName { get; set; }

        public double? VolumeDeltaMm3 { get; set; }
    }

    public class SketchContourStats
    {
        public int ClosedContours { get; set; }

        public int OpenPaths { get; set; }

        public int ExpectedSegments { get; set; }

        public override string ToString()
        {
            return ClosedContours + " closed contour" + (ClosedContours == 1 ? "" : "s") + ", "
                + OpenPaths + " open path" + (OpenPaths == 1 ? "" : "s")
                + (ExpectedSegments > 0 ? " (" + ExpectedSegments + " profile segments planned)" : "");
        }
    }
}
