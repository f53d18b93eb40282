// Stand-in for SolidWorks: feature definitions (IFeature.GetDefinition) of a part's hole-wizard
// holes, extrusions and cuts, linear and circular patterns and chamfers, read from the parameters
// the feature tree keeps for them. Other features have none here.
using System;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.StandIn
{
    public partial class FeatureImpl
    {
        public object GetDefinition()
        {
            switch (Data.Type)
            {
                case "HoleWzd": return new WizardHoleData(Data);
                case "Extrusion": case "Cut": return new ExtrudeData(Data);
                case "LPattern": return new LinearPatternData(Data);
                case "CirPattern": return new CircularPatternData(Data);
                case "Chamfer": return new ChamferData(Data);
                default: return null;
            }
        }

        internal static int EndCondition(FeatureData f) => (int)(f.ThroughAll ? swEndConditions_e.swEndCondThroughAll
            : f.MidPlane ? swEndConditions_e.swEndCondMidPlane : swEndConditions_e.swEndCondBlind);
    }

    public partial class WizardHoleData : IWizardHoleFeatureData2
    {
        private readonly FeatureData _f;
        public WizardHoleData(FeatureData f) { _f = f; }
        public int Type => Convert.ToInt32(_f.Params["hole_type"]);
        public int EndCondition => FeatureImpl.EndCondition(_f);
    }

    public partial class ExtrudeData : IExtrudeFeatureData2
    {
        private readonly FeatureData _f;
        public ExtrudeData(FeatureData f) { _f = f; }
        // Both directions of a two-way extrusion end alike.
        public int GetEndCondition(bool forward) => FeatureImpl.EndCondition(_f);
    }

    public partial class LinearPatternData : ILinearPatternFeatureData
    {
        private readonly FeatureData _f;
        public LinearPatternData(FeatureData f) { _f = f; }
        public int D1TotalInstances => Convert.ToInt32(_f.Params["p0"]);
        public int D2TotalInstances => Convert.ToInt32(_f.Params["p2"]);
    }

    public partial class CircularPatternData : ICircularPatternFeatureData
    {
        private readonly FeatureData _f;
        public CircularPatternData(FeatureData f) { _f = f; }
        public int TotalInstances => Convert.ToInt32(_f.Params["p0"]);
    }

    public partial class ChamferData : IChamferFeatureData2
    {
        private readonly FeatureData _f;
        public ChamferData(FeatureData f) { _f = f; }
        // Side 0 is the given distance; the other side follows from the angle.
        public double GetEdgeChamferDistance(int side) =>
            Convert.ToDouble(_f.Params["p0"]) * (side == 0 ? 1 : Math.Tan(Convert.ToDouble(_f.Params["p1"])));
    }
}
