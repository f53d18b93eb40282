using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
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

        // Why the planned dimension being placed did not appear; the latest
        // reason stands and becomes the outcome's detail.
        private void NoteDropReason(string reason)
        {
            _lastPlacementDiagnostic = reason;
        }

        // The dimension being placed went into this view instead of the planned one.
        private void NotePlacementView(IView view)
        {
            _lastPlacementView = view;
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

        // rows = [sheet x axis, sheet y axis] in model space; the normal is their
        // cross product, pointing out of the sheet. Null when the rows are unusable.
        private double[] ViewNormalFromRows(double[] rows)
        {
            if (rows == null || rows.Length < 6) return null;
            double nx = rows[1] * rows[5] - rows[2] * rows[4];
            double ny = rows[2] * rows[3] - rows[0] * rows[5];
            double nz = rows[0] * rows[4] - rows[1] * rows[3];
            double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (len < 1e-9) return null;
            return new[] { nx / len, ny / len, nz / len };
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

        // How far measured geometry may sit from a planned value (mm) and still be
        // that value: 2% of it, so a small diameter is not taken for its
        // neighbour, and never looser than TOLERANCE_METERS.
        private double PlanValueToleranceM(double valueMm)
        {
            return Math.Min(TOLERANCE_METERS, Math.Abs(valueMm) * 0.02 / 1000.0);
        }

        // Orders the review's corrections by CorrectionPriority, so the per-pass cap
        // keeps the ones that run first.
        private static int PriorityCorrectionComparison(CorrectionAction a, CorrectionAction b)
        {
            return CorrectionPriority(a).CompareTo(CorrectionPriority(b));
        }

        // A verdict reached outside the review loop replaces the loop's one.
        private void RecordVerdict(CorrectionPlan verdict, bool stale)
        {
            LastCorrectionPlan = verdict;
            LastVerdictIsStale = stale;
            LastReviewScore = verdict.QualityScore;
        }

        // True when InvokeMember failed because the object has no member of that
        // name (DISP_E_UNKNOWNNAME from COM, a missing member from .NET), not
        // because the member itself failed.
        private static bool IsUnknownComName(Exception ex)
        {
            if (ex is MissingMemberException) return true;
            return ex is COMException && ex.HResult == unchecked((int)0x80020006);
        }

        // Both edges' directions projected onto the sheet point along one line
        // (either way round). An edge seen end-on has no sheet direction.
        private bool InPlaneParallel(EdgeInfo a, EdgeInfo b, double[] rows)
        {
            if (!SheetDirection(a, rows, out double ax, out double ay)) return false;
            if (!SheetDirection(b, rows, out double bx, out double by)) return false;
            return Math.Abs(ax * by - ay * bx) <= 0.05;
        }

        // Distance on the sheet (model metres, unscaled) from b's midpoint to the
        // line of a. reversed is true when b runs the opposite way to a.
        private double InPlanePerpendicularDistance(EdgeInfo a, EdgeInfo b, double[] rows, out bool reversed)
        {
            reversed = false;
            double dx = b.MidX - a.MidX, dy = b.MidY - a.MidY, dz = b.MidZ - a.MidZ;
            double sx = dx * rows[0] + dy * rows[1] + dz * rows[2];
            double sy = dx * rows[3] + dy * rows[4] + dz * rows[5];
            if (!SheetDirection(a, rows, out double ux, out double uy))
                return Math.Sqrt(sx * sx + sy * sy);
            if (SheetDirection(b, rows, out double bx, out double by))
                reversed = ux * bx + uy * by < 0;
            return Math.Abs(sx * uy - sy * ux);
        }

        private static bool SheetDirection(EdgeInfo e, double[] rows, out double x, out double y)
        {
            x = e.DirX * rows[0] + e.DirY * rows[1] + e.DirZ * rows[2];
            y = e.DirX * rows[3] + e.DirY * rows[4] + e.DirZ * rows[5];
            double len = Math.Sqrt(x * x + y * y);
            if (len < 1e-9) return false;
            x /= len;
            y /= len;
            return true;
        }

        // Applies the correction pass's actions through DrawingModifier; false when
        // none of them could be applied, so the loop stops.
        private bool ApplyCorrections(DrawingPlan plan, CorrectionResponse correction)
        {
            var corrections = new CorrectionPlan();
            foreach (object action in correction.Actions ?? new List<object>())
            {
                if (action is CorrectionAction ca)
                    corrections.Corrections.Add(ca);
            }
            if (corrections.Corrections.Count == 0) return false;
            var modifier = new DrawingModifier(_swApp, _drawDoc, _drawModel, _createdViews);
            return modifier.ApplyCorrections(corrections) > 0;
        }
    }
}
