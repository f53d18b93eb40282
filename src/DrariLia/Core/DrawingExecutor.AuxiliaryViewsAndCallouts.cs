using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using DrariLia.Models;

namespace DrariLia.Core
{
    /// <summary>
    /// Executes a DrawingPlan by calling DrawingDoc methods directly.
    /// No macro generation.
    /// </summary>
    public partial class DrawingExecutor
    {
        /// <summary>
        /// Creates an auxiliary view folded about a straight edge of the parent view that
        /// lies in the plane with normal AuxDirection (through AuxPlanePoint when given).
        /// A face whose normal is neither +/-X, +/-Y nor +/-Z is foreshortened in the
        /// standard views, so no hole on it can show its true diameter and no width
        /// dimension can be correct.
        ///
        /// The fold line is the edge the auxiliary view looks along, so it is drawn in
        /// true length.
        /// </summary>
        private IView CreateAuxiliaryView(ViewPlan viewPlan)
        {
            if (viewPlan.AuxDirection == null || viewPlan.ParentViewId == null)
            {
                PluginLog.WriteLine("[DrawAI] Auxiliary view '" + viewPlan.Id + "' skipped: missing AuxDirection or ParentViewId.");
                return null;
            }
            if (!_createdViews.ContainsKey(viewPlan.ParentViewId))
            {
                PluginLog.WriteLine("[DrawAI] Auxiliary view '" + viewPlan.Id + "' skipped: parent view '" + viewPlan.ParentViewId + "' not found.");
                return null;
            }
            IView parent = _createdViews[viewPlan.ParentViewId];
            // Plan positions are in millimetres and the sheet API takes metres, so 150 becomes
            // 0.15.
            double x = viewPlan.PositionX / 1000.0;
            double y = viewPlan.PositionY / 1000.0;
            // Defaults to "A" when the plan gives no label.
            string label = string.IsNullOrWhiteSpace(viewPlan.Label) ? "A" : viewPlan.Label;

            double[] normal = new double[] { viewPlan.AuxDirection.X, viewPlan.AuxDirection.Y, viewPlan.AuxDirection.Z };
            double[] planePoint = null;
            if (viewPlan.AuxPlanePoint != null)
            {
                // Vertex points are in metres, so the plane point is scaled to match. The normal
                // is a direction only and stays unscaled.
                planePoint = new double[] { viewPlan.AuxPlanePoint.X / 1000.0, viewPlan.AuxPlanePoint.Y / 1000.0, viewPlan.AuxPlanePoint.Z / 1000.0 };
            }

            try
            {
                // CreateAuxiliaryViewAt2 builds from the current selection, so the parent must be
                // active and the selection empty before the fold edge is picked.
                _drawDoc.ActivateView(parent.Name);
                _drawModel.ClearSelection2(true);

                // Fold edge = the straight visible line in the parent view whose 3-D endpoints
                // lie in the requested plane.
                IEdge foldEdge = FindFoldEdge(parent, normal, planePoint);
                if (foldEdge == null)
                {
                    PluginLog.WriteLine("[DrawAI] Auxiliary view '" + viewPlan.Id + "' skipped: no visible edge on '" + SafeViewName(parent) +
                        "' lies in the slant plane (normal " + string.Format("{0:F3},{1:F3},{2:F3}) — there is no fold ", normal[0], normal[1], normal[2]) +
                        "line to build the view from.");
                    return null;
                }
                Entity fe = foldEdge as Entity;
                // Passing false replaces any existing selection rather than appending to it.
                if (fe == null || !fe.Select4(false, null))
                {
                    PluginLog.WriteLine("[DrawAI] Auxiliary view '" + viewPlan.Id + "': could not select the fold edge.");
                    return null;
                }
                bool flipUsed = false;
                IView aux = (IView)_drawDoc.CreateAuxiliaryViewAt2(x, y, 0.0, /*UseSketchLocation*/false, label, /*ArrowUp*/true, /*FlipDirection*/false);
                if (aux == null)
                {
                    PluginLog.WriteLine("[DrawAI] Auxiliary view '" + viewPlan.Id + "': CreateAuxiliaryViewAt2 returned null with Flip=false; retrying with Flip=true.");
                    // The active view and selection are re-established before the retry, so the
                    // fold edge is again the only selected item.
                    _drawDoc.ActivateView(parent.Name);
                    _drawModel.ClearSelection2(true);
                    if (fe.Select4(false, null))
                    {
                        aux = (IView)_drawDoc.CreateAuxiliaryViewAt2(x, y, 0.0, false, label, true, true);
                        flipUsed = true;
                    }
                }
                if (aux == null)
                {
                    PluginLog.WriteLine("[DrawAI] Auxiliary view '" + viewPlan.Id + "': CreateAuxiliaryViewAt2 returned null on both attempts.");
                    return null;
                }

                // Outward-normal check. When the projection direction of the
                // spawned view is anti-parallel to the requested normal, the
                // holes on the slant would project as hidden lines, so the view
                // is deleted and recreated with Flip reversed.
                double[] viewOutward = ViewOutwardDirection(aux);
                if (viewOutward != null)
                {
                    double dot = viewOutward[0] * normal[0] + viewOutward[1] * normal[1] + viewOutward[2] * normal[2];
                    // Only a clearly opposing direction triggers a rebuild. A view that comes out
                    // near-perpendicular (dot around 0) is kept as it is.
                    if (dot < -0.3)
                    {
                        string auxName = SafeViewName(aux);
                        PluginLog.WriteLine("[DrawAI] Auxiliary view '" + viewPlan.Id + "' ('" + auxName + "') looks " +
                            string.Format("away from the slant face (dot={0:F2}) — it would show the ", dot) +
                            "holes as hidden lines, not circles. Recreating with Flip reversed.");
                        // The replacement is only attempted once the old view is gone. If deletion
                        // fails, the existing view is returned rather than stacking a second view
                        // at the same sheet position.
                        if (DeleteViewByName(auxName))
                        {
                            _drawDoc.ActivateView(parent.Name);
                            _drawModel.ClearSelection2(true);
                            if (fe.Select4(false, null))
                            {
                                // This reverses whichever Flip produced the deleted view. If this
                                // call fails, aux becomes null and nothing is returned, because
                                // the first view no longer exists.
                                aux = (IView)_drawDoc.CreateAuxiliaryViewAt2(x, y, 0.0, false, label, true, !flipUsed);
                            }
                        }
                    }
                }

                // aux can be null here only when the rebuild after a successful delete failed.
                if (aux != null)
                {
                    PluginLog.WriteLine("[DrawAI] Auxiliary view '" + viewPlan.Id + "' ('" + SafeViewName(aux) + "') created, folded from '" + SafeViewName(parent) + "' about its slant edge.");
                }
                return aux;
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] Auxiliary view creation failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>Finds the line entity in a view whose 3-D endpoints are in the supplied plane.</summary>
        private IEdge FindFoldEdge(IView view, double[] normal, double[] planePoint)
        {
            try
            {
                double nMag = Math.Sqrt(normal[0] * normal[0] + normal[1] * normal[1] + normal[2] * normal[2]);
                // A zero-length normal defines no plane, so no fold edge can exist.
                if (nMag < 1e-9) return null;
                double nx = normal[0] / nMag, ny = normal[1] / nMag, nz = normal[2] / nMag;

                object[] edgesObj = GetViewEdges(view);
                if (edgesObj == null || edgesObj.Length == 0) return null;

                IEdge bestEdge = null;
                double bestDist = double.MaxValue;
                double bestLength = 0;
                // The tolerance is in metres, the same unit as the vertex coordinates.
                const double Tol = VIEW_POSITION_TOL_M;
                foreach (object eObj in edgesObj)
                {
                    IEdge edge = eObj as IEdge;
                    if (edge == null) continue;
                    try
                    {
                        ICurve c = (ICurve)edge.GetCurve();
                        if (c == null || !c.IsLine()) continue;     // fold line = straight edge
                        IVertex s = (IVertex)edge.GetStartVertex();
                        IVertex e = (IVertex)edge.GetEndVertex();
                        if (s == null || e == null) continue;
                        double[] sp = (double[])s.GetPoint();
                        double[] ep = (double[])e.GetPoint();
                        if (sp == null || ep == null || sp.Length < 3 || ep.Length < 3) continue;

                        double cx = (sp[0] + ep[0]) / 2.0;
                        double cy = (sp[1] + ep[1]) / 2.0;
                        double cz = (sp[2] + ep[2]) / 2.0;

                        // Plane through the requested point, or through the edge's own midpoint when none was given.
                        double dx = sp[0] - (planePoint != null ? planePoint[0] : cx);
                        double dy = sp[1] - (planePoint != null ? planePoint[1] : cy);
                        double dz = sp[2] - (planePoint != null ? planePoint[2] : cz);
                        double dStart = dx * nx + dy * ny + dz * nz;

                        double exx = ep[0] - (planePoint != null ? planePoint[0] : cx);
                        double exy = ep[1] - (planePoint != null ? planePoint[1] : cy);
                        double exz = ep[2] - (planePoint != null ? planePoint[2] : cz);
                        double dEnd = exx * nx + exy * ny + exz * nz;

                        if (Math.Abs(dStart) > Tol) continue;
                        if (Math.Abs(dEnd) > Tol) continue;

                        // Prefer the edge nearest the requested point, then the longest one.
                        double len = Math.Sqrt((ep[0] - sp[0]) * (ep[0] - sp[0]) + (ep[1] - sp[1]) * (ep[1] - sp[1]) + (ep[2] - sp[2]) * (ep[2] - sp[2]));
                        // Zero-length lines carry no direction and cannot serve as a fold line.
                        if (len < 1e-6) continue;
                        double planeDist = planePoint != null ? Math.Sqrt((cx - planePoint[0]) * (cx - planePoint[0]) + (cy - planePoint[1]) * (cy - planePoint[1]) + (cz - planePoint[2]) * (cz - planePoint[2])) : 0;
                        // Midpoints within 0.005 m (5 mm) of the best distance count as equally
                        // near, and the longer edge wins among them. Edges at 0.010 and 0.013 m
                        // tie, so length decides. With no plane point every distance is 0, so the
                        // longest qualifying edge wins.
                        if (bestEdge == null || planeDist < bestDist - 0.005 || (Math.Abs(planeDist - bestDist) <= 0.005 && len > bestLength))
                        {
                            bestEdge = edge;
                            bestDist = planeDist;
                            bestLength = len;
                        }
                    }
                    catch { }
                }
                return bestEdge;
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] FindFoldEdge failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>Returns the unit vector that the supplied view projects along, taken from
        /// elements [2,5,8] of the rotation part of its ModelToViewTransform.</summary>
        private double[] ViewOutwardDirection(IView view)
        {
            try
            {
                MathTransform t = view != null ? view.ModelToViewTransform as MathTransform : null;
                double[] data = t != null ? (double[])t.ArrayData : null;
                if (data == null || data.Length < 9) return null;
                // Elements 2, 5 and 8 form the third column of the 3x3 rotation at the start of
                // ArrayData. It is normalised in case the data is scaled.
                double vx = data[2], vy = data[5], vz = data[8];
                double mag = Math.Sqrt(vx * vx + vy * vy + vz * vz);
                if (mag < 1e-9) return null;
                return new double[] { vx / mag, vy / mag, vz / mag };
            }
            catch { return null; }
        }

        private void PlaceDimension(DimensionPlan dimPlan)
        {
            // A drop is what the printed sheet omits, so it must always own a reason -
            // the plan's Diagnostics only travel on a successfully written plan, and a
            // placement failure is what the RE-plan (not the writer) has to respond to.
            _lastPlacementDiagnostic = null;

            if (!_createdViews.ContainsKey(dimPlan.ViewId))
            {
                NoteDropReason("view '" + dimPlan.ViewId + "' was never created, so there was nowhere to place this dimension");
                PluginLog.WriteLine("PlaceDimension " + dimPlan.Id + ": view '" + dimPlan.ViewId + "' not found in _createdViews");
                return;
            }

            IView view = _createdViews[dimPlan.ViewId];

            PluginLog.WriteLine(string.Format(
                "PlaceDimension {0}: type={1}, target={2}, value={3}, view={4}",
                dimPlan.Id, dimPlan.Type, dimPlan.Target, dimPlan.Value, view.Name));

            switch (dimPlan.Type)
            {
                case "hole_callout":
                    PlaceHoleCallout(dimPlan, view);
                    break;

                case "linear":
                    PlaceLinearDimension(dimPlan, view);
                    break;

                case "angular":
                case "angle":
                    PlaceAngularDimension(dimPlan, view);
                    break;

                case "radial":
                case "diameter":
                    PlaceRadialDimension(dimPlan, view);
                    break;

                case "hole_to_hole":
                    PlaceHoleToHoleDimension(dimPlan, view);
                    break;

                case "datum_offset":
                    PlaceDatumOffsetDimension(dimPlan, view);
                    break;

                case "hole_location":
                    PlaceHoleLocationDimension(dimPlan, view);
                    break;

                case "ordinate_run":
                    PlaceOrdinateRun(dimPlan, view);
                    break;

                default:
                    // The one thing this must never do is render a value in its own unit.
                    // An angle value that fell through here would be drawn as a LENGTH.
                    if (LooksAngular(dimPlan))
                    {
                        PluginLog.WriteLine("PlaceDimension " + dimPlan.Id +
                            ": type '" + dimPlan.Type + "' looks angular, routing to the angular path " +
                            "(never to linear — a value in degrees must not be placed as a length)");
                        PlaceAngularDimension(dimPlan, view);
                    }
                    else
                    {
                        PluginLog.WriteLine("PlaceDimension " + dimPlan.Id + ": unknown type '" + dimPlan.Type + "', trying as linear");
                        PlaceLinearDimension(dimPlan, view);
                    }
                    break;
            }
        }

        /// <summary>True when the plan's type or target names an angle.</summary>
        private static bool LooksAngular(DimensionPlan dimPlan)
        {
            foreach (string field in new string[] { dimPlan.Type, dimPlan.Target })
            {
                // A null or empty type or target is ignored rather than counted as a match.
                if (string.IsNullOrEmpty(field)) continue;
                string lower = field.ToLowerInvariant();
                if (lower.Contains("angular") || lower.Contains("angle") || lower.Contains("degree") || lower.Contains("taper"))
                {
                    return true;
                }
            }
            return false;
        }

        // -------------------------------------------------------------------
        // Hole callout
        // -------------------------------------------------------------------

        private void PlaceHoleCallout(DimensionPlan dimPlan, IView view)
        {
            try
            {
                _drawDoc.ActivateView(view.Name);
                _drawModel.ClearSelection2(true);

                // Prefer the diameter parsed from the target, then the value field,
                // and fall back to the first entity name.
                double? diaMm = null;
                if (!string.IsNullOrEmpty(dimPlan.Target))
                {
                    diaMm = ParseDiameterFromTarget(dimPlan.Target);
                }
                if (!diaMm.HasValue)
                {
                    if (dimPlan.Value.HasValue)
                    {
                        diaMm = dimPlan.Value.Value;
                    }
                }
                if (!diaMm.HasValue && dimPlan.EntityNames != null && dimPlan.EntityNames.Count > 0)
                {
                    diaMm = ParseDiameterFromEntityId(dimPlan.EntityNames[0]);
                }
                if (!diaMm.HasValue)
                {
                    NoteDropReason("hole callout carried no diameter: target='" + dimPlan.Target +
                        "' did not parse, value was unset, and entity_names supplied none");
                    PluginLog.WriteLine("HoleCallout " + dimPlan.Id + ": no diameter info, skipping.");
                    return;
                }

                // Selection must match the diameter — without a filter the first circular edge wins,
                // which for a multi-feature part is usually the outer ring.
                bool selected = false;

                // Try the supplied anchor first — when the planner gives an (X,Y,Z) point the
                // matching circular edge is found geometrically and no diameter guess is required.
                if (dimPlan.PointA != null)
                {
                    selected = SelectCircularEdgeByPointRef(view, dimPlan.PointA, false);
                }
                // Matching by diameter is only the fallback when there is no anchor or it matched
                // no edge.
                if (!selected)
                {
                    selected = SelectCircularEdgeByDiameter(view, diaMm.Value);
                }

                if (!selected)
                {
                    // The plan asked for this callout in THIS view, and the circle it needs is
                    // not shown here (a datum edge-on produces no circle at all). Dropping it
                    // would print that bore with its size NOWHERE in the set. A sibling flat
                    // view that carries the anchor shows the same model edge. Only a flat
                    // view may receive it: a pictorial's projection does not agree with the
                    // model anchor.
                    if (TryPlaceHoleCalloutInSiblingView(dimPlan, view, diaMm.Value))
                    {
                        return;
                    }
                    string how = dimPlan.PointA != null
                        ? string.Format("model anchor ({0:F1},{1:F1},", dimPlan.PointA.X, dimPlan.PointA.Y) +
                          string.Format("{0:F1}) then by diameter", dimPlan.PointA.Z)
                        : "diameter only — the plan supplied no point anchor";
                    NoteDropReason(string.Format("no circular edge of ⌀{0:F2}mm is visible in view ", diaMm.Value) +
                        "'" + SafeViewName(view) + "' or in any other flat view (searched by " + how +
                        "). No callout was placed: an unattached note would look like a dimension without being one.");
                    PluginLog.WriteLine(string.Format("HoleCallout {0}: DROPPED — no circular edge for dia={1} ",
                        dimPlan.Id, diaMm.Value) + "in the planned view or any sibling flat view.");
                    // Confidence 0 marks a hole whose size appears nowhere on the sheet.
                    NeedsHumanReview.Add(new UncertainItem
                    {
                        ItemType = "dimension",
                        ItemId = dimPlan.Id,
                        Reason = string.Format("Hole callout ⌀{0:F2} could not attach in any view; ", diaMm.Value) +
                                 "the hole's size is NOT stated on the sheet.",
                        Confidence = 0
                    });
                    return;
                }

                double x, y;
                ComputeDimensionPosition(view, dimPlan, out x, out y);

                if (!TryAddNativeHoleCallout(dimPlan, x, y))
                {
                    NoteDropReason(string.Format("the ⌀{0:F2}mm edge was selected in view ", diaMm.Value) +
                        "'" + SafeViewName(view) + "' but IAddHoleCallout2 refused to build a callout on it (not a Hole Wizard / cylindrical feature edge?). Nothing was placed.");
                    PluginLog.WriteLine("HoleCallout " + dimPlan.Id + ": DROPPED — native callout refused on the selected edge.");
                    NeedsHumanReview.Add(new UncertainItem
                    {
                        ItemType = "dimension",
                        ItemId = dimPlan.Id,
                        Reason = string.Format("Hole callout ⌀{0:F2}: edge found but SolidWorks refused a hole callout on it.", diaMm.Value),
                        Confidence = 0
                    });
                }
            }
            catch (Exception ex)
            {
                NoteDropReason("PlaceHoleCallout threw: " + ex.Message);
                PluginLog.WriteLine("PlaceHoleCallout " + dimPlan.Id + " failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Places a hole callout in a sibling flat view that carries the same model
        /// anchor, because the REQUESTED view does not show the hole as a circle
        /// (a datum edge-on has no circle at all).
        /// Sibling selection is strictly by the anchor's own 3D position, so a
        /// diameter-only match cannot tag a different bore of the same size.
        /// A pictorial is never a target: its projection does not agree with the
        /// model anchor.
        /// </summary>
        private bool TryPlaceHoleCalloutInSiblingView(DimensionPlan dimPlan, IView plannedView, double targetDiaMm)
        {
            foreach (var kv in _createdViews)
            {
                IView sibling = kv.Value;
                // The planned view is skipped by a case-insensitive name match, because it has
                // already been searched.
                if (sibling == null || string.Equals(SafeViewName(sibling), SafeViewName(plannedView), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (IsPictorialProjection(sibling))
                {
                    continue;
                }
                try
                {
                    _drawDoc.ActivateView(sibling.Name);
                    _drawModel.ClearSelection2(true);
                    // Without a PointA no sibling is tried at all. A diameter-only search could
                    // pick a different bore of the same size.
                    var selected = dimPlan.PointA != null ? SelectCircularEdgeByPointRef(sibling, dimPlan.PointA, false) : false;
                    if (!selected)
                    {
                        continue;
                    }
                    double x, y;
                    ComputeDimensionPosition(sibling, dimPlan, out x, out y);
                    if (TryAddNativeHoleCallout(dimPlan, x, y))
                    {
                        // Records the view that actually received the callout, which is not the
                        // one in the plan.
                        NotePlacementView(sibling);
                        PluginLog.WriteLine("HoleCallout " + dimPlan.Id + ": planned view '" + SafeViewName(plannedView) +
                            "' does not show this hole as a circle; placed in sibling view '" + SafeViewName(sibling) + "' instead.");
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    PluginLog.WriteLine("HoleCallout " + dimPlan.Id + ": sibling view '" + SafeViewName(sibling) + "' failed: " + ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Places a leadered CHAMFER note on the geometry that bounds the chamfer.
        ///
        /// A chamfer has no circular edge of its own, so it cannot take a hole
        /// callout; instead a note is leadered to the chamfered edge.
        ///
        /// Geometry finding, per view:
        ///  1. a model line whose in-view extents match the chamfer's TWO LEGS
        ///     (within 0.3 mm); or, when no such line exists,
        ///  2. an edge-on rim: two edge-on-circle edges whose perpendicular
        ///     separation and radius difference are the legs.
        ///
        /// The topmost candidate in the view wins. The note is placed at an
        /// explicit offset from that point and leadered back to the selected edge.
        /// </summary>
        /// <returns>True if anything was actually drawn.</returns>
        private bool PlaceChamferLeaderNote(DimensionPlan dimPlan, IView view)
        {
            try
            {
                // A missing or non-positive chamfer size draws nothing.
                double chamferMm = dimPlan.Value ?? 0.0;
                if (chamferMm <= 0)
                {
                    return false;
                }
                // The angle is whatever the engine put in the text. Without one,
                // assume the standard 45 degrees.
                double chamferAngleDeg = 45.0;
                // Picks the angle from text such as "1.5 X 30°" (giving 30). Any other text keeps
                // the 45-degree default.
                System.Text.RegularExpressions.Match ma = System.Text.RegularExpressions.Regex.Match(
                    dimPlan.TextOverride, @"X\s*(\d+(?:\.\d+)?)\s*°");
                if (ma.Success)
                {
                    double parsed;
                    if (double.TryParse(ma.Groups[1].Value, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out parsed))
                    {
                        chamferAngleDeg = parsed;
                    }
                }
                // The leg is converted from millimetres to metres to match the vertex coordinates.
                double legA = chamferMm / 1000.0;
                // The radial leg is the axial leg times tan(angle).
                double legB = legA * Math.Tan(chamferAngleDeg * Math.PI / 180.0);

                double[] rows = ViewInPlaneRows(view);
                if (rows == null) return false;

                object[] viewEdgesObj = GetViewEdges(view);
                if (viewEdgesObj == null || viewEdgesObj.Length == 0) return false;

                IEdge bestEntity = null;
                double bestTopness = double.MinValue;
                double[] bestMid = null;
                string bestKind = null;

                // Both in-view widths must be at least 0.2 mm, and each must be within 0.3 mm of a
                // leg, in either order. A 1 x 1 mm chamfer accepts widths from 0.7 to 1.3 mm.
                bool LegsMatch(double lo, double ns)
                {
                    return lo >= 0.0002 && ns >= 0.0002 &&
                        ((Math.Abs(lo - legA) <= 0.0003 && Math.Abs(ns - legB) <= 0.0003) ||
                         (Math.Abs(lo - legB) <= 0.0003 && Math.Abs(ns - legA) <= 0.0003));
                }
                // The second in-plane row dominates the score. The first row, scaled by 0.001,
                // only separates candidates at practically the same height. It cannot outweigh a
                // real height difference.
                double Topness(double[] mid)
                {
                    return mid[0] * rows[3] + mid[1] * rows[4] + mid[2] * rows[5] +
                        0.001 * (mid[0] * rows[0] + mid[1] * rows[1] + mid[2] * rows[2]);
                }
                void Consider(IEdge entity, double[] on, double[] or, string kind)
                {
                    // The widths are absolute projections onto the two in-plane rows, so the
                    // edge's start and end order does not matter.
                    double ux = or[0] - on[0], uy = or[1] - on[1], uz = or[2] - on[2];
                    double exWidth = Math.Abs(ux * rows[0] + uy * rows[1] + uz * rows[2]);
                    double nsWidth = Math.Abs(ux * rows[3] + uy * rows[4] + uz * rows[5]);
                    if (!LegsMatch(exWidth, nsWidth)) return;
                    double[] mid = new double[] { (on[0] + or[0]) / 2.0, (on[1] + or[1]) / 2.0, (on[2] + or[2]) / 2.0 };
                    double t = Topness(mid);
                    // Strictly greater, so the first candidate found keeps its place on an exact
                    // tie.
                    if (t > bestTopness)
                    {
                        bestTopness = t;
                        bestEntity = entity;
                        bestMid = mid;
                        bestKind = kind;
                    }
                }

                // (1) actual model lines of the right size
                foreach (object o in viewEdgesObj)
                {
                    IEdge edge = o as IEdge;
                    if (edge == null) continue;
                    try
                    {
                        ICurve c = (ICurve)edge.GetCurve();
                        if (c == null || !c.IsLine()) continue;
                        IVertex sv = (IVertex)edge.GetStartVertex();
                        IVertex ev = (IVertex)edge.GetEndVertex();
                        if (sv == null || ev == null) continue;
                        double[] on = (double[])sv.GetPoint();
                        double[] or = (double[])ev.GetPoint();
                        if (on == null || or == null) continue;
                        Consider(edge, on, or, "model edge");
                    }
                    catch { }
                }

                // (2) edge-on rims, only when no model line matched: two edge-on
                // circles whose perpendicular separation and radius difference are
                // the two legs.
                if (bestEntity == null)
                {
                    List<EdgeInfo> onCircle = CollectEdgeOnCircleEdges(viewEdgesObj, rows);
                    for (int i = 0; i < onCircle.Count; i++)
                    {
                        // Both orders of each pair are visited, but the rBig <= rSmall test lets
                        // only one of them through. Rims of equal radius never form a candidate.
                        for (int j = 0; j < onCircle.Count; j++)
                        {
                            if (i == j) continue;
                            EdgeInfo small = onCircle[i];
                            EdgeInfo big = onCircle[j];
                            // The in-view length of an edge-on circle is its diameter, so half of
                            // it is the radius.
                            double rSmall = small.Length / 2.0;
                            double rBig = big.Length / 2.0;
                            if (rBig <= rSmall) continue;                       // need a real annulus
                            if (!InPlaneParallel(small, big, rows)) continue;
                            bool reversed;
                            double inPlanePerpendicular = InPlanePerpendicularDistance(small, big, rows, out reversed);
                            double inPlaneRadial = rBig - rSmall;                      // the radial leg
                            if (!LegsMatch(inPlanePerpendicular, inPlaneRadial)) continue;
                            // the rims must be centred on each other along the rim line
                            double dxC = big.MidX - small.MidX, dyC = big.MidY - small.MidY, dzC = big.MidZ - small.MidZ;
                            // The centre offset measured along the small rim's direction must stay
                            // within 0.3 mm. Otherwise the two rims are not coaxial and cannot
                            // bound one chamfer.
                            if (Math.Abs(dxC * small.DirX + dyC * small.DirY + dzC * small.DirZ) > 0.0003) continue;
                            // Anchor on the topmost end of the smaller rim.
                            double[] mid = new double[] { small.End[0], small.End[1], small.End[2] };
                            if (Topness(small.Start) > Topness(mid))
                            {
                                mid = new double[] { small.Start[0], small.Start[1], small.Start[2] };
                            }
                            double t = Topness(mid);
                            if (t > bestTopness)
                            {
                                bestTopness = t;
                                bestEntity = small.Edge;
                                bestMid = mid;
                                bestKind = "edge-on chamfer rim (turned part)";
                            }
                        }
                    }
                }

                if (bestEntity == null || bestMid == null) return false;

                MathTransform transform = view.ModelToViewTransform;
                double[] data = transform != null ? (double[])transform.ArrayData : null;
                double noteX, noteY;
                // Model point to sheet: rotate by the 3x3 part (data[0..8]), scale by data[12],
                // translate by data[9], data[10]. The note is then pushed 12 mm right and 10 mm up
                // so it does not sit on the geometry. An anchor mapping to (0.100, 0.080) puts the
                // note at (0.112, 0.090).
                if (data != null && data.Length >= 13)
                {
                    // A zero scale would collapse every point onto the translation, so 1 is used
                    // instead.
                    double s = data[12] != 0 ? data[12] : 1.0;
                    double vx = data[0] * bestMid[0] + data[3] * bestMid[1] + data[6] * bestMid[2];
                    double vy = data[1] * bestMid[0] + data[4] * bestMid[1] + data[7] * bestMid[2];
                    noteX = vx * s + data[9] + 0.012;
                    noteY = vy * s + data[10] + 0.010;
                }
                else
                {
                    // GetOutline gives xmin, ymin, xmax, ymax in sheet metres. Without a
                    // transform, the note goes 10 mm beyond the view's upper-right corner, or near
                    // (0.11, 0.11) when there is no outline.
                    double[] outline = (double[])view.GetOutline();
                    noteX = (outline != null && outline.Length >= 4 ? outline[2] : 0.1) + 0.010;
                    noteY = (outline != null && outline.Length >= 4 ? outline[3] : 0.1) + 0.010;
                }

                // The edge must be the only selection when InsertNote runs, because that selection
                // is what the leader attaches to.
                _drawDoc.ActivateView(view.Name);
                _drawModel.ClearSelection2(true);
                PluginLog.WriteLine("[DrawAI] Chamfer " + dimPlan.Id + ": anchoring leader on " + bestKind + " in '" + SafeViewName(view) + "'");
                bool selected = ((IEntity)bestEntity).Select4(false, null);
                if (!selected) return false;

                INote note = (INote)_drawModel.InsertNote(ToSolidWorksNoteText(dimPlan.TextOverride));
                if (note == null)
                {
                    // The chamfer edge stays selected after a failed insert unless it is cleared
                    // here, and it would leak into the next placement.
                    _drawModel.ClearSelection2(true);
                    return false;
                }
                IAnnotation annot = (IAnnotation)note.GetAnnotation();
                if (annot != null)
                {
                    try
                    {
                        // leader to the selected edge; a failure leaves the plain note
                        annot.SetLeader3((int)swLeaderStyle_e.swSTRAIGHT, 0, true, false, false, false);
                    }
                    catch { }
                    // The position is set after the leader so the leader runs from the final note
                    // position back to the edge.
                    annot.SetPosition2(noteX, noteY, 0.0);
                }
                _drawModel.ClearSelection2(true);
                PluginLog.WriteLine("[DrawAI] Chamfer " + dimPlan.Id + ": leadered note '" + dimPlan.TextOverride.Replace("\n", " | ") + "' attached to the chamfer " +
                    string.Format("{0} in '{1}' (legs {2:F1}x{3:F1}mm, ", bestKind, SafeViewName(view), legA * 1000, legB * 1000) +
                    string.Format("note at {0:F1},{1:F1}mm).", noteX * 1000, noteY * 1000));
                return true;
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] PlaceChamferLeaderNote " + dimPlan.Id + " failed: " + ex.Message);
                return false;
            }
        }
    }
}
