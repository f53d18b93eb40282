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
        private const double ANNOTATION_TEXT_HEIGHT_M = 0.0035;
        private const double SHAFT_DIA_TEXT_CLEARANCE_M = 0.004;
        /// <summary>
        /// This tolerance is in millimetres, unlike the metre constants around it.
        /// </summary>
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

        // The view's visible edges, as the modifier reads them.
        private object[] GetViewEdges(IView view)
        {
            // A fresh modifier is built on each call, sharing this executor's document and views.
            return new DrawingModifier(_swApp, _drawDoc, _drawModel, _createdViews).GetViewEdges(view);
        }

        // The circular edges the view sees edge-on (axis in the sheet plane): each is drawn as
        // a line one diameter long through its centre, so Length carries the diameter.
        private List<EdgeInfo> CollectEdgeOnCircleEdges(object[] edges, double[] inPlaneRows)
        {
            var result = new List<EdgeInfo>();
            double[] normal = ViewNormalFromRows(inPlaneRows);
            if (edges == null || normal == null) return result;
            foreach (object o in edges)
            {
                if (!(o is IEdge edge)) continue;
                try
                {
                    var curve = edge.GetCurve() as ICurve;
                    if (curve == null || !curve.IsCircle()) continue;
                    var cp = curve.CircleParams as double[];
                    if (cp == null || cp.Length < 7 || cp[6] < 1e-9) continue;
                    // The axis is normalised first, so that the 0.05 test reads as a cosine
                    // whatever length CircleParams gives it.
                    double alen = Math.Sqrt(cp[3] * cp[3] + cp[4] * cp[4] + cp[5] * cp[5]);
                    if (alen < 1e-9) continue;
                    double ax = cp[3] / alen, ay = cp[4] / alen, az = cp[5] / alen;
                    // The axis must be within about 3 degrees of the sheet plane (|cos| at most
                    // 0.05). A circle at any steeper angle shows as an ellipse or a round, not a
                    // line.
                    if (Math.Abs(ax * normal[0] + ay * normal[1] + az * normal[2]) > 0.05) continue;
                    // The cross product of the axis and the view normal lies in the sheet plane,
                    // across the axis, which is the direction in which the circle shows as a line
                    // of its diameter.
                    double dx = ay * normal[2] - az * normal[1];
                    double dy = az * normal[0] - ax * normal[2];
                    double dz = ax * normal[1] - ay * normal[0];
                    double dlen = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                    if (dlen < 1e-9) continue;
                    dx /= dlen; dy /= dlen; dz /= dlen;
                    double r = cp[6];
                    result.Add(new EdgeInfo
                    {
                        Edge = edge,
                        Start = new[] { cp[0] - dx * r, cp[1] - dy * r, cp[2] - dz * r },
                        End = new[] { cp[0] + dx * r, cp[1] + dy * r, cp[2] + dz * r },
                        DirX = dx, DirY = dy, DirZ = dz,
                        MidX = cp[0], MidY = cp[1], MidZ = cp[2],
                        Length = 2 * r,
                        IsEdgeOnCircle = true
                    });
                }
                catch { }
            }
            return result;
        }

        // rows = [sheet x axis, sheet y axis] in model space, unit length, read from the
        // rotation of the view's model-to-view transform. Null when unavailable.
        private double[] ViewInPlaneRows(IView view)
        {
            try
            {
                MathTransform xform = view?.ModelToViewTransform;
                double[] d = xform != null ? xform.ArrayData as double[] : null;
                if (d == null || d.Length < 9) return null;
                double lx = Math.Sqrt(d[0] * d[0] + d[3] * d[3] + d[6] * d[6]);
                double ly = Math.Sqrt(d[1] * d[1] + d[4] * d[4] + d[7] * d[7]);
                if (lx < 1e-9 || ly < 1e-9) return null;
                // The rows are divided by their length, so that any scale in the transform does
                // not reach the sheet projections built from them.
                return new[] { d[0] / lx, d[3] / lx, d[6] / lx, d[1] / ly, d[4] / ly, d[7] / ly };
            }
            catch { return null; }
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
            // As with edges, the modifier does the selection against the same document and views.
            return new DrawingModifier(_swApp, _drawDoc, _drawModel, _createdViews).SelectCircularEdgeByDiameter(view, diameterMm);
        }

        // The hole's circle: a circular edge the view sees round, of the point's diameter (any
        // diameter when it carries none), whose centre lies nearest the model point and within
        // 25 mm of it. markDimensionSelection adds it to the selection a dimension is being built
        // from; otherwise it starts a new selection.
        private bool SelectCircularEdgeByPointRef(IView view, HolePointRef point, bool markDimensionSelection)
        {
            if (point == null) return false;
            try
            {
                double[] normal = ViewNormalFromRows(ViewInPlaneRows(view));
                object[] edges = GetViewEdges(view);
                if (edges == null) return false;
                // The plan's point is in millimetres, while the edge geometry is in metres.
                double px = point.X / 1000.0, py = point.Y / 1000.0, pz = point.Z / 1000.0;
                IEdge best = null;
                // The search starts at 25 mm, so a centre farther than that is never chosen.
                // Because the test is <=, a later edge at an equal distance replaces an earlier
                // one.
                double bestDistance = 0.025;
                foreach (object o in edges)
                {
                    if (!(o is IEdge edge)) continue;
                    var curve = edge.GetCurve() as ICurve;
                    if (curve == null || !curve.IsCircle()) continue;
                    var cp = curve.CircleParams as double[];
                    if (cp == null || cp.Length < 7) continue;
                    // The diameter in millimetres is turned into a radius in metres. For example,
                    // 6 mm becomes 0.003 m, and it must match cp[6] to within 0.5 mm.
                    if (point.Diameter > 0 && Math.Abs(cp[6] - point.Diameter / 2000.0) >= TOLERANCE_METERS) continue;
                    double alen = Math.Sqrt(cp[3] * cp[3] + cp[4] * cp[4] + cp[5] * cp[5]);
                    // The circle must face the viewer, with its axis within about 18 degrees of
                    // the normal (|cos| above 0.95). When the view yields no normal, this check is
                    // skipped and any orientation passes.
                    if (normal != null && alen > 1e-9
                        && Math.Abs((cp[3] * normal[0] + cp[4] * normal[1] + cp[5] * normal[2]) / alen) <= 0.95) continue;
                    double dx = cp[0] - px, dy = cp[1] - py, dz = cp[2] - pz;
                    double distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                    if (distance <= bestDistance)
                    {
                        bestDistance = distance;
                        best = edge;
                    }
                }
                return best != null && ((IEntity)best).Select4(markDimensionSelection, null);
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("SelectCircularEdgeByPointRef failed: " + ex.Message);
                return false;
            }
        }

        // The reference edge of a hole-location dimension: a straight edge drawn in this view
        // that runs across the model axis ("x", "y" or "z") and sits distanceMm (+/-0.5mm) from
        // refCoord along it; of several, the closest match, then the longest on the sheet.
        private bool SelectEdgeAtDistanceFromCoord(IView view, string axis, double refCoord, double distanceMm, bool append)
        {
            int k = axis == "x" ? 0 : axis == "y" ? 1 : axis == "z" ? 2 : -1;
            double[] rows = ViewInPlaneRows(view);
            if (k < 0 || rows == null) return false;
            // An axis along the view direction has no extent on the sheet.
            if (Math.Sqrt(rows[k] * rows[k] + rows[3 + k] * rows[3 + k]) < 0.05) return false;
            try
            {
                object[] edges = GetViewEdges(view);
                if (edges == null) return false;
                IEdge best = null;
                double bestError = double.MaxValue, bestLength = 0;
                foreach (object o in edges)
                {
                    if (!(o is IEdge edge)) continue;
                    var curve = edge.GetCurve() as ICurve;
                    if (curve == null || !curve.IsLine()) continue;
                    var p1 = ((IVertex)edge.GetStartVertex())?.GetPoint() as double[];
                    var p2 = ((IVertex)edge.GetEndVertex())?.GetPoint() as double[];
                    if (p1 == null || p2 == null || p1.Length < 3 || p2.Length < 3) continue;
                    double dx = p2[0] - p1[0], dy = p2[1] - p1[1], dz = p2[2] - p1[2];
                    double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                    // The edge must run across axis k, with its k component at most 5% of its
                    // length, so that its k coordinate is a single value.
                    if (len < 1e-9 || Math.Abs(new[] { dx, dy, dz }[k]) / len > 0.05) continue;
                    double sx = dx * rows[0] + dy * rows[1] + dz * rows[2];
                    double sy = dx * rows[3] + dy * rows[4] + dz * rows[5];
                    double sheetLength = Math.Sqrt(sx * sx + sy * sy);
                    // An edge shorter than 0.5 mm on the sheet is seen nearly end-on and cannot
                    // carry a dimension.
                    if (sheetLength < TOLERANCE_METERS) continue;
                    double coordMm = (p1[k] + p2[k]) / 2.0 * 1000.0;
                    // Either side of refCoord matches. For example, refCoord 10 and distanceMm 25
                    // accept an edge at 35 or at -15.
                    double error = Math.Abs(Math.Abs(coordMm - refCoord) - distanceMm);
                    if (error > 0.5) continue;
                    // Errors within 1e-6 mm count as equal, and the longer edge on the sheet then
                    // wins.
                    if (error < bestError - 1e-6 || (Math.Abs(error - bestError) <= 1e-6 && sheetLength > bestLength))
                    {
                        best = edge;
                        bestError = error;
                        bestLength = sheetLength;
                    }
                }
                return best != null && ((IEntity)best).Select4(append, null);
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("SelectEdgeAtDistanceFromCoord failed: " + ex.Message);
                return false;
            }
        }

        // Two edges parallel on the sheet whose distance in the view plane is the planned value
        // (within PlanValueToleranceM): straight edges first; failing those, pairs with a circle
        // seen edge-on, whose sheet midpoint and direction are then kept for the text placement.
        private bool SelectLinearEdgePairByDistance(IView view, double distanceMm)
        {
            // These are cleared first, so a failed call never leaves the previous pair's midpoint
            // for the text placement.
            _lastEdgeOnPairSheetMid = null;
            _lastEdgeOnPairHorizontal = false;
            double[] rows = ViewInPlaneRows(view);
            object[] edges = GetViewEdges(view);
            if (rows == null || edges == null || edges.Length == 0) return false;
            try
            {
                var lines = new List<EdgeInfo>();
                foreach (object o in edges)
                {
                    if (!(o is IEdge edge)) continue;
                    var curve = edge.GetCurve() as ICurve;
                    if (curve == null || !curve.IsLine()) continue;
                    var p1 = ((IVertex)edge.GetStartVertex())?.GetPoint() as double[];
                    var p2 = ((IVertex)edge.GetEndVertex())?.GetPoint() as double[];
                    if (p1 == null || p2 == null || p1.Length < 3 || p2.Length < 3) continue;
                    double dx = p2[0] - p1[0], dy = p2[1] - p1[1], dz = p2[2] - p1[2];
                    double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                    if (len < 1e-9) continue;
                    var info = new EdgeInfo
                    {
                        Edge = edge, Start = p1, End = p2,
                        DirX = dx / len, DirY = dy / len, DirZ = dz / len,
                        MidX = (p1[0] + p2[0]) / 2, MidY = (p1[1] + p2[1]) / 2, MidZ = (p1[2] + p2[2]) / 2,
                        Length = len
                    };
                    // Lines seen end-on have no sheet direction and are left out of every pair.
                    if (SheetDirection(info, rows, out _, out _)) lines.Add(info);
                }

                double target = distanceMm / 1000.0;
                double tolerance = PlanValueToleranceM(distanceMm);
                bool Best(List<EdgeInfo> pool, bool needCircle, out EdgeInfo first, out EdgeInfo second)
                {
                    first = second = default(EdgeInfo);
                    double bestError = double.MaxValue;
                    for (int i = 0; i < pool.Count - 1; i++)
                    {
                        for (int j = i + 1; j < pool.Count; j++)
                        {
                            // On the fallback pass, at least one edge of the pair must be an
                            // edge-on circle, because line-only pairs already failed on the first
                            // pass.
                            if (needCircle && !pool[i].IsEdgeOnCircle && !pool[j].IsEdgeOnCircle) continue;
                            if (!InPlaneParallel(pool[i], pool[j], rows)) continue;
                            double error = Math.Abs(InPlanePerpendicularDistance(pool[i], pool[j], rows, out _) - target);
                            // The test is strict <, so on equal error the first pair found stays.
                            if (error <= tolerance && error < bestError)
                            {
                                bestError = error;
                                first = pool[i];
                                second = pool[j];
                            }
                        }
                    }
                    return bestError < double.MaxValue;
                }

                bool edgeOn = false;
                // Straight-edge pairs are tried first, and edge-on circles are added only when
                // none fit.
                if (!Best(lines, false, out EdgeInfo a, out EdgeInfo b))
                {
                    var pool = new List<EdgeInfo>(lines);
                    pool.AddRange(CollectEdgeOnCircleEdges(edges, rows));
                    if (!Best(pool, true, out a, out b)) return false;
                    edgeOn = true;
                }

                // The selection is cleared so that the second Select4, which appends, adds to the
                // first edge alone.
                _drawModel.ClearSelection2(true);
                if (!((IEntity)a.Edge).Select4(false, null) || !((IEntity)b.Edge).Select4(true, null)) return false;
                if (edgeOn)
                {
                    // The midpoint is passed in millimetres, hence the scaling from model metres.
                    _lastEdgeOnPairSheetMid = ModelPointToSheet(view, new[]
                    {
                        (a.MidX + b.MidX) / 2 * 1000.0, (a.MidY + b.MidY) / 2 * 1000.0, (a.MidZ + b.MidZ) / 2 * 1000.0
                    });
                    // Lines running up the sheet are a horizontal pair.
                    if (SheetDirection(a, rows, out double ux, out double uy))
                        _lastEdgeOnPairHorizontal = Math.Abs(uy) >= Math.Abs(ux);
                }
                return true;
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("SelectLinearEdgePairByDistance failed: " + ex.Message);
                return false;
            }
        }

        // The value between the two hole tables' datum (dowel) holes: both circles selected, the
        // dimension built in the sheet direction of the pair and kept only when it measures the
        // planned value. Otherwise a note on the sheet and a review flag say what to add by hand.
        private void PlaceDatumOffsetDimension(DimensionPlan dimPlan, IView view)
        {
            try
            {
                if (dimPlan.PointA == null || dimPlan.PointB == null || !dimPlan.Value.HasValue || dimPlan.Value.Value <= 0)
                {
                    NoteDropReason("datum-offset dimension carried no point anchors or no positive value, so the two datum holes could not be identified");
                    PluginLog.WriteLine("DatumOffset " + dimPlan.Id + ": missing anchors/value, skipping.");
                    return;
                }

                // The view is activated before selecting, so that the edges are picked in this
                // view.
                _drawDoc.ActivateView(view.Name);
                _drawModel.ClearSelection2(true);
                if (!SelectCircularEdgeByPointRef(view, dimPlan.PointA, false))
                {
                    NoteDatumOffsetUnplaceable(dimPlan, view, "the first datum hole", dimPlan.PointA);
                    return;
                }
                // This appends, so both circles form the selection the dimension is built from.
                if (!SelectCircularEdgeByPointRef(view, dimPlan.PointB, true))
                {
                    // The first hole stays selected after a failure, so the selection is cleared
                    // before the note is written.
                    _drawModel.ClearSelection2(true);
                    NoteDatumOffsetUnplaceable(dimPlan, view, "the second datum hole", dimPlan.PointB);
                    return;
                }

                ComputeDimensionPosition(view, dimPlan, out double x, out double y);
                int direction = SheetDirectionOfPair(view, dimPlan.PointA, dimPlan.PointB, dimPlan.Value.Value);
                IDisplayDimension dispDim = AddVerifiedDimensionDirectional(x, y, dimPlan.Value.Value,
                    DATUM_OFFSET_VALUE_TOL_MM, "DatumOffset " + dimPlan.Id, direction, out double measured);
                if (dispDim != null)
                {
                    ApplyDimensionPresentation(dispDim, dimPlan);
                    PluginLog.WriteLine("DatumOffset " + dimPlan.Id + ": placed " +
                        $"(value={dimPlan.Value}, measured={measured:F2}, axis={dimPlan.Axis})");
                    return;
                }

                // A measured value above zero tells a dimension that read the wrong value apart
                // from one that never appeared.
                string why = measured > 0
                    ? "both datum holes were selected in view '" + SafeViewName(view) + "' but the dimension read " +
                      $"{measured:F2}mm, not the planned {dimPlan.Value.Value:F2}mm — deleted rather than shipped"
                    : "both datum holes were selected in view '" + SafeViewName(view) + "' but AddDimension2 returned null";
                NoteDropReason(why);
                // The note on the sheet and the review flag both go out, so the missing value is
                // visible on the drawing and in the report.
                PlaceDatumOffsetFallbackNote(dimPlan, view);
                FlagDatumOffsetForReview(dimPlan, view, why);
                PluginLog.WriteLine("DatumOffset " + dimPlan.Id + ": not placed (" + why + ").");
            }
            catch (Exception ex)
            {
                // An exception still leaves a reason for the outcome's detail.
                NoteDropReason("PlaceDatumOffsetDimension threw: " + ex.Message);
                PluginLog.WriteLine("PlaceDatumOffsetDimension " + dimPlan.Id + " failed: " + ex.Message);
            }
        }

        // How far measured geometry may sit from a planned value (mm) and still be
        // that value: 2% of it, so a small diameter is not taken for its
        // neighbour, and never looser than TOLERANCE_METERS.
        private double PlanValueToleranceM(double valueMm)
        {
            // For example, 10 mm gives 0.2 mm (0.0002 m), while 50 mm would give 1 mm and is
            // capped at 0.0005 m.
            return Math.Min(TOLERANCE_METERS, Math.Abs(valueMm) * 0.02 / 1000.0);
        }

        // Orders the review's corrections by CorrectionPriority, so the per-pass cap
        // keeps the ones that run first.
        private static int PriorityCorrectionComparison(CorrectionAction a, CorrectionAction b)
        {
            // Ascending order, so the lowest CorrectionPriority value comes first.
            return CorrectionPriority(a).CompareTo(CorrectionPriority(b));
        }

        // A verdict reached outside the review loop replaces the loop's one.
        private void RecordVerdict(CorrectionPlan verdict, bool stale)
        {
            LastCorrectionPlan = verdict;
            LastVerdictIsStale = stale;
            // The score follows the verdict it came from, so the two always agree.
            LastReviewScore = verdict.QualityScore;
        }

        // True when InvokeMember failed because the object has no member of that
        // name (DISP_E_UNKNOWNNAME from COM, a missing member from .NET), not
        // because the member itself failed.
        private static bool IsUnknownComName(Exception ex)
        {
            if (ex is MissingMemberException) return true;
            // 0x80020006 is the DISP_E_UNKNOWNNAME HRESULT.
            return ex is COMException && ex.HResult == unchecked((int)0x80020006);
        }

        // Both edges' directions projected onto the sheet point along one line
        // (either way round). An edge seen end-on has no sheet direction.
        private bool InPlaneParallel(EdgeInfo a, EdgeInfo b, double[] rows)
        {
            if (!SheetDirection(a, rows, out double ax, out double ay)) return false;
            if (!SheetDirection(b, rows, out double bx, out double by)) return false;
            // The cross product of two unit directions is the sine of the angle between them. A
            // value of 0.05 allows about 3 degrees either way.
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
            // When a has no sheet direction, there is no line to measure from, and the plain sheet
            // distance between the midpoints is used instead.
            if (!SheetDirection(a, rows, out double ux, out double uy))
                return Math.Sqrt(sx * sx + sy * sy);
            if (SheetDirection(b, rows, out double bx, out double by))
                reversed = ux * bx + uy * by < 0;
            // This is the cross product of the offset with a's unit sheet direction, which gives
            // the distance of b's midpoint from a's line.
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
            // A null action list counts as empty, and entries that are not CorrectionAction are
            // dropped.
            foreach (object action in correction.Actions ?? new List<object>())
            {
                if (action is CorrectionAction ca)
                    corrections.Corrections.Add(ca);
            }
            // With nothing to apply, the modifier is never built and the loop ends.
            if (corrections.Corrections.Count == 0) return false;
            var modifier = new DrawingModifier(_swApp, _drawDoc, _drawModel, _createdViews);
            // Success means at least one action was applied, not all of them.
            return modifier.ApplyCorrections(corrections) > 0;
        }
    }
}
