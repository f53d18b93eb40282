using System;
using System.Collections.Generic;
using System.Linq;
using DrariLia.Models;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace DrariLia.Core
{
    /// <summary>
    /// Executes DrawingPlan actions in SolidWorks
    /// </summary>
    public partial class DrawingExecutor
    {
        /// <summary>
        /// Picks the origin point of a hole table.
        ///
        /// SolidWorks numbers the table's reference X0/Y0 from whatever point was
        /// selected when the table was inserted, and XLOC/YLOC are measured from it.
        /// The candidates are tried in order:
        ///
        ///   1. the planned datum (dowel) hole.
        ///   2. the smallest circular edge in the view.
        ///   3. any visible vertex — last resort, not the dowel-hole datum.
        ///
        /// When the planned hole cannot be matched, the fallback is logged and the
        /// table is queued for human review.
        /// </summary>
        private bool SelectHoleTableOrigin(IView view, AnnotationPlan annPlan)
        {
            // A null plan, or a plan without a datum hole, goes straight to the fallbacks below;
            // only a planned hole that fails to match is recorded for review.
            HolePointRef planned = annPlan?.DatumHole?.PointRef;
            if (planned != null)
            {
                try
                {
                    // miss is the distance, in mm, from the matched edge to the planned centre.
                    // Above 0.5 the log flags it, but the edge is still accepted as the datum.
                    if (SelectDatumHoleEdgeByMark(view, planned, out double miss))
                    {
                        PluginLog.WriteLine(
                            $"[DrawAI] Hole table datum: PLANNED dowel hole " +
                            $"⌀{planned.Diameter:F2}mm at model " +
                            $"({planned.X:F2}, {planned.Y:F2}, {planned.Z:F2}) = X0,Y0 " +
                            $"(matched edge {miss:F2}mm from planned centre" +
                            (miss > 0.5 ? " — SUSPICIOUSLY FAR for what should be " +
                                          "the same hole; check the radius-match log above " +
                                          "for a nearer candidate that this run's tolerance " +
                                          "let slip past)" : ")"));
                        return true;
                    }
                    PluginLog.WriteLine(
                        $"[DrawAI] Hole table datum: planned dowel hole " +
                        $"⌀{planned.Diameter:F2}mm at ({planned.X:F2}, {planned.Y:F2}, " +
                        $"{planned.Z:F2}) could not be matched in this view — falling " +
                        $"back to the smallest circular edge, so XLOC/YLOC will NOT " +
                        $"match the Dalsarex convention.");
                    // This key must stay identical to the one PlaceHoleTable looks up after
                    // insertion (annPlan.Id ?? view.Name). That lookup stamps the warning note and
                    // marks the outcome's datum as not planned. annPlan cannot be null here,
                    // because planned came from it.
                    _datumFallbackTableIds.Add(annPlan.Id ?? view.Name);
                    NeedsHumanReview.Add(new UncertainItem
                    {
                        ItemType = "hole_table",
                        ItemId = annPlan.Id,
                        Reason = $"Hole table on '{SafeViewName(view)}': the planned " +
                                 $"datum (dowel) hole ⌀{planned.Diameter:F2} at " +
                                 $"({planned.X:F1},{planned.Y:F1},{planned.Z:F1}) was " +
                                 $"not found in the view, so XLOC/YLOC are measured " +
                                 $"from an ARBITRARY origin, not the dowel hole. Re-anchor " +
                                 $"the table before release.",
                        Confidence = 0
                    });
                }
                catch (Exception ex)
                {
                    PluginLog.WriteLine($"[DrawAI] Planned datum hole selection failed: {ex.Message}");
                }
            }

            try
            {
                object[] edges = GetViewEdges(view);
                if (edges != null)
                {
                    IEdge bestCircle = null;
                    double bestRadius = double.MaxValue;
                    // Second candidate: the circular edge with the smallest positive radius
                    // anywhere in the view.
                    foreach (var e in edges)
                    {
                        if (!(e is IEdge ed)) continue;
                        try
                        {
                            Curve curve = ed.IGetCurve();
                            if (curve == null || !curve.IsCircle()) continue;

                            // CircleParams = [cx, cy, cz, ax, ay, az, radius]
                            double[] cp = (double[])curve.CircleParams;
                            if (cp == null || cp.Length < 7) continue;
                            double r = cp[6];

                            // Zero or negative radii are ignored, and the strict < keeps the first
                            // of several equal-sized edges.
                            if (r > 0 && r < bestRadius)
                            {
                                bestRadius = r;
                                bestCircle = ed;
                            }
                        }
                        catch { continue; }
                    }

                    if (bestCircle != null)
                    {
                        var bestEntity = bestCircle as Entity;
                        // append=false replaces the whole selection, so the origin must be
                        // selected before the axis edges (marks 4/8) and hole faces (mark 2) that
                        // are appended after it. Mark 1 is the datum mark InsertHoleTable2 reads.
                        if (bestEntity?.SelectByMark(false, 1) == true)
                        {
                            // The radius is in metres, so r = 0.003 logs as 0.003 × 2 × 1000 =
                            // ⌀6.00mm.
                            PluginLog.WriteLine($"[DrawAI] Hole table datum: circular edge " +
                                $"⌀{bestRadius * 2d * 1000d:F2}mm (hole centre = X0,Y0)");
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex) { PluginLog.WriteLine($"[DrawAI] Hole table datum via circular edge failed: {ex.Message}"); }

            // A vertex is a POINT datum: SolidWorks places X0,Y0 at that exact
            // corner, and the XLOC/YLOC columns are measured from it.  That is not
            // the dowel-hole datum, so it is the last resort.
            try
            {
                object[] entities = (object[])view.GetVisibleEntities2(null, (int)swViewEntityType_e.swViewEntityType_Vertex);
                if (entities != null)
                {
                    foreach (var veObj in entities)
                    {
                        // The first vertex that accepts the selection wins, in whatever order
                        // GetVisibleEntities2 returns them.
                        if (veObj is Entity ve && ve.SelectByMark(false, 1))
                        {
                            PluginLog.WriteLine("[DrawAI] Hole table datum: vertex " +
                                "(fallback — not the dowel-hole origin Dalsarex expect)");
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex) { PluginLog.WriteLine($"[DrawAI] Hole table datum via vertex failed: {ex.Message}"); }

            // false means no origin could be selected; ReinsertHoleTable gives up without
            // inserting when it sees this.
            return false;
        }

        /// <summary>
        /// Selects the table's X and Y axis edges: the longest mostly horizontal
        /// straight edge of the view (mark 4) and the longest mostly vertical one
        /// (mark 8).  Direction is judged on the sheet when both end points can be
        /// projected there, otherwise in the model frame.
        /// </summary>
        private void SelectHoleTableAxisEdges(IView view)
        {
            try
            {
                object[] edges = GetViewEdges(view);
                if (edges == null) return;

                // Both heads start null and both spans start at zero, so any non-degenerate
                // straight edge can win. An axis with no qualifying edge is simply not selected.
                IEdge xAxisHead = null, yAxisHead = null;
                double xSpan = 0, ySpan = 0;
                bool spanIsSheetJudged = false;
                foreach (object o in edges)
                {
                    if (!(o is IEdge e)) continue;
                    try
                    {
                        Curve curve = (Curve)e.IGetCurve();
                        if (curve == null || !curve.IsLine()) continue;        // straight edges only
                        var s = (IVertex)e.IGetStartVertex();
                        var t = (IVertex)e.IGetEndVertex();
                        if (s == null || t == null) continue;
                        var sp = (double[])s.GetPoint();
                        var tp = (double[])t.GetPoint();
                        if (sp == null || tp == null) continue;

                        // Horizontal/vertical is judged in the VIEW's frame, since
                        // the model axes need not line up with the sheet's.
                        var sa = ModelPointToSheet(view, new[] { sp[0] * 1000, sp[1] * 1000, sp[2] * 1000 });
                        var sb = ModelPointToSheet(view, new[] { tp[0] * 1000, tp[1] * 1000, tp[2] * 1000 });
                        // The end points were scaled from metres to mm before projection. If
                        // either projection fails, this edge falls back to the model X/Y below.
                        double dx, dy;
                        if (sa != null && sb != null)
                        {
                            dx = Math.Abs(sb[0] - sa[0]);
                            dy = Math.Abs(sb[1] - sa[1]);
                            // Set once any edge has been projected and never reset, so it
                            // describes the whole pass rather than the winning edge.
                            spanIsSheetJudged = true;
                        }
                        else
                        {
                            dx = Math.Abs(tp[0] - sp[0]);                      // fallback: model frame
                            dy = Math.Abs(tp[1] - sp[1]);
                        }
                        // On the model-frame path this also drops an edge running purely along
                        // model Z, whose X/Y span is zero.
                        if (dx + dy < 1e-6) continue;                          // degenerate segment
                        // An edge at exactly 45° (dx == dy) counts for neither axis. Among equal
                        // spans, the strict > keeps the edge found first.
                        if (dx > dy)
                        {
                            if (dx > xSpan) { xSpan = dx; xAxisHead = e; }
                        }
                        else if (dy > dx)
                        {
                            if (dy > ySpan) { ySpan = dy; yAxisHead = e; }
                        }
                    }
                    catch { continue; }
                }
                // Mark 4 selects the X axis, mark 8 the Y axis, appended to the
                // current selection.
                if (xAxisHead is Entity xe && xe.SelectByMark(true, 4))
                    PluginLog.WriteLine($"[DrawAI] Hole table X axis: edge of {xSpan * 1000:F1}mm on the sheet (mark 4"
                        + (spanIsSheetJudged ? ", judged in the view's own frame)" : ", model-frame fallback)"));
                // Each axis is selected on its own, so a missing X edge does not stop the Y edge
                // from being appended.
                if (yAxisHead is Entity ye && ye.SelectByMark(true, 8))
                    PluginLog.WriteLine($"[DrawAI] Hole table Y axis: edge of {ySpan * 1000:F1}mm on the sheet (mark 8)");
            }
            catch (Exception ex) { PluginLog.WriteLine($"[DrawAI] Hole table axis edges failed: {ex.Message}"); }
        }

        /// <summary>
        /// Appends the hole faces with mark 2, after the origin and axis edges. A face qualifies
        /// when it carries at least one circular edge and its normal passes the axis filter; only
        /// the outermost qualifying faces are kept. circleCount is the number of circular edges on
        /// the kept faces and stays 0 unless something was selected. With nothing selected it
        /// retries once without the sign, then once without the axis and vector, so recursion is at
        /// most two levels deep.
        /// </summary>
        private bool SelectHoleFaces(IView view, string holeAxis, int holeAxisSign, out int circleCount,
                                     Vector3D axisVector = null)
        {
            circleCount = 0;
            int selected = 0;
            int skippedWrongAxis = 0;
            int skippedNoCircles = 0;

            try
            {
                object[] visEntities = null;

                // Faces of the whole view first; if none come back, the faces of
                // the first visible component that yields any.
                try
                {
                    visEntities = (object[])view.GetVisibleEntities2(null, (int)swViewEntityType_e.swViewEntityType_Face);
                }
                catch { }
                if (visEntities == null || visEntities.Length == 0)
                {
                    try
                    {
                        var components = (object[])view.GetVisibleComponents();
                        if (components != null)
                        {
                            foreach (var cObj in components)
                            {
                                if (!(cObj is Component2 c)) continue;
                                // Only the first component that yields faces is used; later
                                // components are not searched.
                                visEntities = (object[])view.GetVisibleEntities2(c, (int)swViewEntityType_e.swViewEntityType_Face);
                                if (visEntities != null && visEntities.Length > 0) break;
                            }
                        }
                    }
                    catch { }
                }
                // With no faces at all the retries below could not help, so this returns before
                // reaching them.
                if (visEntities == null || visEntities.Length == 0) return false;

                // A hole table numbers each reference ONCE.  A stepped hole's
                // counterbore/step floor is also normal to the axis, so only the
                // outermost faces along the hole axis are kept (see
                // OutermostHoleFaces).
                var holeFaces = new List<Tuple<Entity, int, double>>();

                foreach (var entObj in visEntities)
                {
                    if (!(entObj is Face2 face)) continue;

                    int circlesOnFace = 0;
                    try
                    {
                        object[] edges = (object[])face.GetEdges();
                        if (edges == null) continue;
                        foreach (var eObj in edges)
                        {
                            if (!(eObj is Edge edge)) continue;
                            Curve curve = (Curve)edge.GetCurve();
                            if (curve == null) continue;
                            if (curve.IsCircle())
                                circlesOnFace++;
                        }
                    }
                    catch { continue; }

                    if (circlesOnFace < 1)
                    {
                        skippedNoCircles++;
                        continue;   // not a hole face (flange, side face, etc.)
                    }

                    // Keep only faces whose normal matches the hole axis.
                    bool axisOk;
                    // The "aux" test is case-sensitive and ignores holeAxisSign, although the
                    // vector match itself depends on direction. "aux" without a vector reaches
                    // FaceNormalIsAlongAxis, which rejects every face for an unknown axis, so only
                    // the axis-less retry can then select anything.
                    if (holeAxis == "aux" && axisVector != null)
                        axisOk = FaceNormalMatchesVector(face, axisVector);
                    else
                        axisOk = string.IsNullOrEmpty(holeAxis) || FaceNormalIsAlongAxis(face, holeAxis, holeAxisSign);
                    if (!axisOk)
                    {
                        skippedWrongAxis++;
                        continue;
                    }

                    var entity = face as Entity;
                    // The coordinate follows axisVector whenever one is passed, even for a named
                    // axis. Both kinds of coordinate are in metres and feed OutermostHoleFaces.
                    if (entity != null)
                        holeFaces.Add(Tuple.Create(entity,
                            circlesOnFace,
                            axisVector != null
                                ? FaceVectorCoordinate(face, axisVector)
                                : FaceAxisCoordinate(face, holeAxis)));
                }

                // circles counts the circular edges on the kept faces only, not on every
                // candidate.
                var selectedFaces = OutermostHoleFaces(holeFaces, holeAxis, holeAxisSign, out int circles);
                if (holeFaces.Count > 1 || skippedWrongAxis > 0)
                {
                    PluginLog.WriteLine(
                        $"[DrawAI] SelectHoleFaces on '{view.Name}': " +
                        $"{holeFaces.Count} candidate face(s) " +
                        $"normal to {holeAxis}: " +
                        string.Join("; ", System.Linq.Enumerable.Select(holeFaces,
                            c => $"coord={c.Item3 * 1000d:F2}mm circles={c.Item2}")) +
                        $" -> kept {selectedFaces.Count}; " +
                        $"{skippedWrongAxis} wrong-facing, {skippedNoCircles} without circles.");
                }
                foreach (var ent in selectedFaces)
                {
                    // append=true keeps the origin and axis edges that were already selected.
                    if (ent.SelectByMark(true, 2))
                    {
                        selected++;
                    }
                }

                if (selected > 0)
                {
                    circleCount = circles;
                }
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine($"[DrawAI] SelectHoleFaces failed: {ex.Message}");
            }

            if (selected == 0)
            {
                // A sign constraint that rejects everything is retried without it.
                if (holeAxisSign != 0)
                {
                    PluginLog.WriteLine(
                        $"[DrawAI] SelectHoleFaces: no visible face on '{view.Name}' is normal to " +
                        $"{holeAxis} facing {(holeAxisSign > 0 ? "+" : "-")}{holeAxis} " +
                        $"({skippedWrongAxis} wrong-facing, {skippedNoCircles} without circles). " +
                        $"Retrying without the sign — the holes likely open on the face this view " +
                        $"hides, so consider showing the opposite view.");
                    // The vector stays on this retry. Because the vector path never reads the
                    // sign, an "aux" table gets the same result here and moves on to the axis-less
                    // retry.
                    return SelectHoleFaces(view, holeAxis, 0, out circleCount, axisVector);
                }

                // Then without the axis filter altogether.
                if (!string.IsNullOrEmpty(holeAxis))
                {
                    PluginLog.WriteLine(
                        $"[DrawAI] SelectHoleFaces: the {holeAxis}-axis filter rejected every " +
                        $"candidate on '{view.Name}' ({skippedWrongAxis} wrong-axis, " +
                        $"{skippedNoCircles} without circles). Retrying without it — the table " +
                        $"may list holes from another face.");
                    // axisVector is not passed, so the vector filter and vector coordinate are
                    // dropped too. With no axis, every face with a circle is kept.
                    return SelectHoleFaces(view, null, 0, out circleCount);
                }

                return false;
            }

            if (skippedWrongAxis > 0)
            {
                PluginLog.WriteLine(
                    $"[DrawAI] SelectHoleFaces: selected {selected} face(s) normal to " +
                    $"{holeAxis} ({circleCount} circles), skipped {skippedWrongAxis} face(s) " +
                    $"belonging to another table on this sheet.");
            }

            return true;
        }

        /// <summary>
        /// Position of a planar face along a named axis, in metres. PlaneParams holds the normal in
        /// [0..2] and a root point in [3..5]; the root point's component equals the plane's offset
        /// only when the plane is normal to that axis. Non-planar faces, unreadable parameters and
        /// axes other than x/y/z return 0, which cannot be told apart from a plane lying at 0.
        /// </summary>
        private double FaceAxisCoordinate(Face2 face, string axis)
        {
            try
            {
                var surf = (Surface)face.GetSurface();
                if (surf == null || !surf.IsPlane()) return 0;

                double[] d = (double[])surf.PlaneParams;
                if (d == null || d.Length < 6) return 0;

                switch ((axis ?? "").ToLowerInvariant())
                {
                    case "x": return d[3];
                    case "y": return d[4];
                    case "z": return d[5];
                    default: return 0;
                }
            }
            catch { return 0; }
        }

        /// <summary>
        /// True when a planar face's outward normal lies within about 25° of the
        /// given direction.
        /// </summary>
        private bool FaceNormalMatchesVector(Face2 face, Vector3D target)
        {
            try
            {
                var surf = (Surface)face.GetSurface();
                if (surf == null || !surf.IsPlane()) return false;
                double[] d = (double[])surf.PlaneParams;
                if (d == null || d.Length < 3) return false;
                double nx = d[0], ny = d[1], nz = d[2];
                try
                {
                    // The normal is flipped when the face runs against its surface's sense, so it
                    // points outward. If the query throws, the surface normal is used unflipped.
                    if (!face.FaceInSurfaceSense()) { nx = -nx; ny = -ny; nz = -nz; }
                }
                catch { }
                double len = Math.Sqrt(target.X * target.X + target.Y * target.Y + target.Z * target.Z);
                if (len < 1e-9) return false;
                // Only the target is normalised, so 0.9 acts as a cosine (about 25.8°) only when
                // the plane normal is unit length. Example: target (0,0,2) with normal (0,0,1)
                // gives 2/2 = 1 and is accepted; normal (0,0,-1) gives -1 and is rejected, so
                // direction counts here.
                return((nx * target.X + ny * target.Y + nz * target.Z) / len) > 0.9;
            }
            catch { return false; }
        }

        /// <summary>
        /// Coordinate of a planar face along an arbitrary axis — the axis-aware
        /// equivalent of <see cref="FaceAxisCoordinate"/> for the auxiliary hole
        /// table's non-axis-aligned construction axis.
        /// </summary>
        private double FaceVectorCoordinate(Face2 face, Vector3D target)
        {
            try
            {
                var surf = (Surface)face.GetSurface();
                if (surf == null || !surf.IsPlane()) return 0;
                double[] d = (double[])surf.PlaneParams;
                if (d == null || d.Length < 6) return 0;
                // Example: root point (0.01, 0, 0.02) and target (0,0,2) give 0.04 / 2 = 0.02 m.
                // The result is the plane's offset only when the plane is normal to the target,
                // and a zero-length target returns 0 for every face.
                double len = Math.Sqrt(target.X * target.X + target.Y * target.Y + target.Z * target.Z);
                if (len < 1e-9) return 0;
                // The plane's root point (d[3..5]) projected onto the unit axis.
                return (d[3] * target.X + d[4] * target.Y + d[5] * target.Z) / len;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Of the visible faces normal to the hole axis, keeps only those at the
        /// OUTERMOST coordinate along it, so a step no longer splits one hole into
        /// two numbered table entries.
        ///
        /// The reference coordinate is taken from the faces carrying the most
        /// circular edges.  sign: +1 = most positive, -1 = most negative,
        /// 0 = the first such face.
        /// </summary>
        private List<Entity> OutermostHoleFaces(List<Tuple<Entity, int, double>> candidates,
            string holeAxis, int holeAxisSign, out int circleCount)
        {
            circleCount = 0;
            var result = new List<Entity>();
            if (candidates == null || candidates.Count == 0) return result;
            // A single candidate, or no axis (the axis-less retry), keeps everything, because
            // there is no direction along which to find the outermost face.
            if (candidates.Count == 1 || string.IsNullOrEmpty(holeAxis))
            {
                foreach (var c in candidates) { result.Add(c.Item1); circleCount += c.Item2; }
                return result;
            }

            int mostCircles = candidates.Max(c => c.Item2);
            var richest = candidates.Where(c => c.Item2 == mostCircles).ToList();
            // The reference comes from the faces with the most circular edges, not from all
            // candidates, so a floor carrying more circles than the face above it would set the
            // reference itself.
            double reference = holeAxisSign > 0
                ? richest.Max(c => c.Item3)
                : (holeAxisSign < 0 ? richest.Min(c => c.Item3) : richest[0].Item3);
            // Faces at the reference level are kept whatever their circle count. Example with sign
            // +1: a top face at 0.020 m with 6 circles and a counterbore floor at 0.014 m with 2
            // circles give reference 0.020, so only the top face is kept and circleCount is 6.
            var kept = candidates
                .Where(c => Math.Abs(c.Item3 - reference) <= TOLERANCE_METERS)
                .ToList();
            foreach (var c in kept) { result.Add(c.Item1); circleCount += c.Item2; }
            int recessed = candidates.Count - kept.Count;
            if (recessed > 0)
            {
                PluginLog.WriteLine(
                    $"[DrawAI] SelectHoleFaces: kept {kept.Count} outermost face(s) " +
                    $"along {holeAxis} with {circleCount} circular edge(s); ignored " +
                    $"{recessed} recessed face(s) (counterbore/step floors) so a stepped " +
                    $"hole is listed ONCE rather than once per step.");
            }
            return result;
        }

        /// <summary>
        /// True when a planar face's normal lies mostly along x, y or z (case-insensitive). With a
        /// non-zero sign, the outward normal must also point that way. Unknown axes, non-planar
        /// faces and read failures give false.
        /// </summary>
        private bool FaceNormalIsAlongAxis(Face2 face, string axis, int sign = 0)
        {
            try
            {
                var surf = (Surface)face.GetSurface();
                if (surf == null || !surf.IsPlane()) return false;

                double[] d = (double[])surf.PlaneParams;
                if (d == null || d.Length < 3) return false;

                double nx = d[0], ny = d[1], nz = d[2];
                double component;
                switch ((axis ?? "").ToLowerInvariant())
                {
                    case "x": component = nx; break;
                    case "y": component = ny; break;
                    case "z": component = nz; break;
                    default: return false;
                }

                // Tolerate 0.9 (about 25°) so slightly tilted hole faces still count
                // as axis-aligned while genuinely angled faces are rejected.
                if (Math.Abs(component) <= 0.9) return false;

                // With a sign, only faces whose outward normal points that way
                // along the axis are accepted.
                if (sign == 0) return true;

                bool flip = false;
                // If the sense query throws, the surface normal's direction is used unflipped.
                try { flip = !face.FaceInSurfaceSense(); } catch { }
                if (flip) component = -component;
                // Relational operators bind tighter than ==, so this compares (component > 0) with
                // (sign > 0). component cannot be 0 here after the 0.9 check.
                return component > 0 == sign > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Places a sheet note warning that the table's X0/Y0 is not the dowel hole. Failures are
        /// only logged, and the table itself is left untouched.
        /// </summary>
        private void StampHoleTableDatumWarning(double tableX, double tableY, string viewName)
        {
            try
            {
                _drawDoc.ActivateView("");
                // Clearing first keeps the hole-table selections out of the note insertion.
                _drawModel.ClearSelection2(true);
                var note = (INote)_drawModel.InsertNote(
                    "[CHECK] HOLE TABLE ORIGIN IS NOT THE DOWEL HOLE - RE-ANCHOR BEFORE RELEASE");
                if (note == null)
                {
                    PluginLog.WriteLine("[DrawAI] Datum warning note: InsertNote returned null.");
                    return;
                }

                var ann = (IAnnotation)note.GetAnnotation();
                if (ann != null)
                {
                    // Just above the table, at least 12mm from the sheet's left
                    // edge and kept 8mm below its top edge.
                    double wx = Math.Max(0.012, tableX);
                    // Without a known sheet height the note is not capped. Example: tableY 0.295
                    // on a 0.297 m sheet caps wy at 0.297 − 0.008 = 0.289, whatever the gap.
                    double wy = _sheetHeightM > 0
                        ? Math.Min(_sheetHeightM - 0.008, tableY + TABLE_STACK_GAP_M)
                        : tableY + TABLE_STACK_GAP_M;
                    ann.SetPosition2(wx, wy, 0);
                    SetAnnotationTextHeight(ann, ANNOTATION_TEXT_HEIGHT_M);
                }
                PluginLog.WriteLine(
                    $"[DrawAI] Stamped hole-table datum WARNING beside the table on '{viewName}'.");
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine($"[DrawAI] StampHoleTableDatumWarning failed: {ex.Message}");
            }
        }
    }
}
