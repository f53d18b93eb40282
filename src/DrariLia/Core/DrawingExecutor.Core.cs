using System;
using System.Collections.Generic;
using DrariLia.Models;
using DrariLia.Services;
using SolidWorks.Interop.sldworks;

namespace DrariLia.Core
{
    // The executor's state: the SolidWorks session, the drawing being built, the
    // views created from the plan and what each run found worth reporting.
    public partial class DrawingExecutor
    {
        private const double TOLERANCE_METERS = 0.0005;
        private const double SHEET_MARGIN_M = 0.010;
        private const double VIEW_POSITION_TOL_M = 0.001;
        private const double TABLE_STACK_GAP_M = 0.005;
        private const double IN_PLANE_ANCHOR_TOL_M = 0.0035;
        private const double SHAFT_DIA_TEXT_CLEARANCE_M = 0.004;
        private const double DATUM_OFFSET_VALUE_TOL_MM = 0.05;
        private const double DATUM_OFFSET_NOTE_DROP_M = 0.008;
        private const double CONFIDENCE_THRESHOLD = 0.7;

        private readonly ISldWorks _swApp;
        private IDrawingDoc _drawDoc;
        private IModelDoc2 _drawModel;
        private IModelDoc2 _sourceModel;
        private readonly Dictionary<string, IView> _createdViews = new Dictionary<string, IView>();
        private readonly Dictionary<string, string> _planOrientationByViewName = new Dictionary<string, string>();
        private double _sheetWidthM;
        private double _sheetHeightM;
        private double _tableStackTopM;
        private readonly HashSet<string> _isoViewNames = new HashSet<string>();
        private readonly List<double> _expectedDimValues = new List<double>();
        private readonly HashSet<string> _planDimensionKeys = new HashSet<string>();
        private readonly HashSet<string> _datumFallbackTableIds = new HashSet<string>();
        private readonly Dictionary<string, List<KeyValuePair<double, int>>> _shaftDiaSlots = new Dictionary<string, List<KeyValuePair<double, int>>>();
        private double[] _lastEdgeOnPairSheetMid;
        private bool _lastEdgeOnPairHorizontal;
        private string _lastPlacementDiagnostic;
        private IView _lastPlacementView;
        private bool _modelDimensionsInserted;

        public DrawingExecutor(ISldWorks swApp)
        {
            _swApp = swApp;
        }

        public List<UncertainItem> NeedsHumanReview { get; } = new List<UncertainItem>();
        public List<DimensionOutcome> DimensionOutcomes { get; } = new List<DimensionOutcome>();
        public List<HoleTableOutcome> HoleTableOutcomes { get; } = new List<HoleTableOutcome>();
        public double LastReviewScore { get; private set; }
        public CorrectionPlan LastCorrectionPlan { get; private set; }
        public bool LastVerdictIsStale { get; private set; }

        private void NoteDropReason(string reason)
        {
            throw new NotImplementedException("[drawing] DrawingExecutor.NoteDropReason");
        }

        private void NotePlacementView(IView view)
        {
            throw new NotImplementedException("[drawing] DrawingExecutor.NotePlacementView");
        }

        private object[] GetViewEdges(IView view)
        {
            throw new NotImplementedException("[drawing] DrawingExecutor.GetViewEdges");
        }

        private List<EdgeInfo> CollectEdgeOnCircleEdges(object[] edges, double[] inPlaneRows)
        {
            throw new NotImplementedException("[drawing] DrawingExecutor.CollectEdgeOnCircleEdges");
        }

        private double[] ViewInPlaneRows(IView view)
        {
            throw new NotImplementedException("[drawing] DrawingExecutor.ViewInPlaneRows");
        }

        private double[] ViewNormalFromRows(double[] rows)
        {
            throw new NotImplementedException("[drawing] DrawingExecutor.ViewNormalFromRows");
        }

        private bool SelectCircularEdgeByDiameter(IView view, double diameterMm)
        {
            throw new NotImplementedException("[drawing] DrawingExecutor.SelectCircularEdgeByDiameter");
        }

        private bool SelectCircularEdgeByPointRef(IView view, HolePointRef point, bool markDimensionSelection)
        {
            throw new NotImplementedException("[drawing] DrawingExecutor.SelectCircularEdgeByPointRef");
        }

        private bool SelectEdgeAtDistanceFromCoord(IView view, string axis, double refCoord, double distanceMm, bool append)
        {
            throw new NotImplementedException("[drawing] DrawingExecutor.SelectEdgeAtDistanceFromCoord");
        }

        private bool SelectLinearEdgePairByDistance(IView view, double distanceMm)
        {
            throw new NotImplementedException("[drawing] DrawingExecutor.SelectLinearEdgePairByDistance");
        }

        private void PlaceDatumOffsetDimension(DimensionPlan dimPlan, IView view)
        {
            throw new NotImplementedException("[drawing] DrawingExecutor.PlaceDatumOffsetDimension");
        }

        private double PlanValueToleranceM(double valueMm)
        {
            throw new NotImplementedException("[drawing] DrawingExecutor.PlanValueToleranceM");
        }

        private static int PriorityCorrectionComparison(CorrectionAction a, CorrectionAction b)
        {
            throw new NotImplementedException("[drawing] DrawingExecutor.PriorityCorrectionComparison");
        }

        private void RecordVerdict(CorrectionPlan verdict, bool stale)
        {
            throw new NotImplementedException("[drawing] DrawingExecutor.RecordVerdict");
        }

        private static bool IsUnknownComName(Exception ex)
        {
            throw new NotImplementedException("[drawing] DrawingExecutor.IsUnknownComName");
        }

        private bool InPlaneParallel(EdgeInfo a, EdgeInfo b, double[] rows)
        {
            throw new NotImplementedException("[drawing] DrawingExecutor.InPlaneParallel");
        }

        private double InPlanePerpendicularDistance(EdgeInfo a, EdgeInfo b, double[] rows, out bool reversed)
        {
            throw new NotImplementedException("[drawing] DrawingExecutor.InPlanePerpendicularDistance");
        }

        private bool ApplyCorrections(DrawingPlan plan, CorrectionResponse correction)
        {
            throw new NotImplementedException("[drawing] DrawingExecutor.ApplyCorrections");
        }
    }
}
