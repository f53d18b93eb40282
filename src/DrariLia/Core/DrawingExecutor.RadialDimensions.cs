using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using DrariLia.Models;

namespace DrariLia.Core
{
    public partial class DrawingExecutor
    {
        /// <summary>
        /// PLACEMENT for radial / diameter dimensions (M3).
        /// Resolves the diameter the plan asks for (from its target, its value or
        /// its first entity name), selects the circular edge of that diameter and
        /// places the dimension, verifying the measured value before keeping it.
        /// </summary>
        private void PlaceRadialDimension(DimensionPlan dimPlan, IView view)
        {
            try
            {
                // The view must be active and the selection empty before the edge is picked.
                _drawDoc.ActivateView(view.Name);
                _drawModel.ClearSelection2(true);

                double[] viewPosition = (double[])view.Position;
                // Default text anchor: just offset from the view's placement point.
                double dimX = viewPosition[0] + 0.025;
                double dimY = viewPosition[1] + 0.02;
                // The plan's own placement, if it supplied one, replaces it.
                if (dimPlan.PlacementX != 0 || dimPlan.PlacementY != 0)
                {
                    dimX = dimPlan.PlacementX / 1000.0;
                    dimY = dimPlan.PlacementY / 1000.0;
                }

                double? diaMm = null;
                // The diameter is taken from the target first, then the plan value, then the first
                // entity name, and the first source that parses wins.
                if (!string.IsNullOrEmpty(dimPlan.Target))
                    diaMm = ParseDiameterFromTarget(dimPlan.Target);
                if (!diaMm.HasValue)
                {
                    if (dimPlan.Value.HasValue)
                        diaMm = string.Equals(dimPlan.Type, "radial", StringComparison.OrdinalIgnoreCase) ? dimPlan.Value.Value * 2.0 : dimPlan.Value.Value;
                }
                if (!diaMm.HasValue && dimPlan.EntityNames != null && dimPlan.EntityNames.Count > 0)
                    diaMm = ParseDiameterFromEntityId(dimPlan.EntityNames[0]);
                if (!diaMm.HasValue)
                {
                    NoteDropReason($"{dimPlan.Type} dimension carried no diameter/radius: target='{dimPlan.Target}' did not parse and no value was supplied");
                    PluginLog.WriteLine($"RadialDim {dimPlan.Id}: no diameter info, skipping.");
                    return;
                }

                // Only diameter plans are repositioned for edge-on shafts. Radial plans keep the
                // default or planned position.
                if (string.Equals(dimPlan.Type, "diameter", StringComparison.OrdinalIgnoreCase)
                    && !ViewHasFaceOnCircle(view, diaMm.Value))
                {
                    // The shaft is seen edge-on: place the text past the end of the
                    // cylinder and give every callout along its axis its own height
                    // so adjacent shafts' callouts cannot collide.
                    double[] edgePos = EdgeOnCircleSheetPosition(view, diaMm.Value, out bool horizontalShaft);
                    double[] outline = (double[])view.GetOutline();
                    if (edgePos != null && outline != null && outline.Length >= 4)
                    {
                        // Horizontal shafts are levelled by their sheet x position and vertical
                        // ones by their sheet y.
                        int level = NextShaftDiaLevel(view, horizontalShaft ? edgePos[0] : edgePos[1]);
                        // Each level moves the text a further 8mm out: level 0 sits 10mm past the
                        // outline, level 1 18mm and level 2 26mm.
                        double lift = 0.010 + level * 0.008;
                        string where = (dimPlan.Placement ?? "").ToLowerInvariant();
                        if (horizontalShaft)
                        {
                            dimX = edgePos[0];
                            dimY = where == "below" ? outline[1] - lift : outline[3] + lift;
                        }
                        else
                        {
                            dimY = edgePos[1];
                            dimX = where == "left" ? outline[0] - lift : outline[2] + lift;
                        }
                        if (_sheetWidthM > 0 && _sheetHeightM > 0)
                        {
                            // Keeps the text 12mm inside the sheet. On a 0.420 m wide sheet x is
                            // held to 0.012..0.408. No clamping happens while the sheet size is
                            // unknown (0).
                            dimX = Math.Max(0.012, Math.Min(dimX, _sheetWidthM - 0.012));
                            dimY = Math.Max(0.012, Math.Min(dimY, _sheetHeightM - 0.012));
                        }
                    }
                }

                // M3 — pick the circular edge whose DIAMETER is the dimension's
                // target, and say so when none exists. Attaching a diameter
                // callout to whichever circle happens to be on screen would ship
                // a value the drawing does not contain.
                if (!SelectCircularEdgeByDiameter(view, diaMm.Value))
                {
                    NoteDropReason($"no circular edge of ⌀{diaMm.Value:F2}mm is visible in view " +
                        $"'{SafeViewName(view)}', so the {dimPlan.Type} dimension had nothing to attach to " +
                        "(this view probably shows the feature in profile, not as a circle)");
                    PluginLog.WriteLine($"RadialDim {dimPlan.Id}: no circular edge for dia={diaMm.Value}, skipping.");
                    return;
                }

                // AddDimension2 dimensions whatever is currently selected. Nothing may change the
                // selection between the edge pick above and this call.
                IDisplayDimension dispDim2 = (IDisplayDimension)_drawModel.AddDimension2(dimX, dimY, 0);

                if (dispDim2 != null)
                {
                    // M3 — verify the dimension actually measured what the plan
                    // asked for before trusting it. If it reads half (a radius
                    // shown as a diameter, or the reverse) try to correct the
                    // display; if it still does not match, DELETE it rather than
                    // ship a wrong claim.
                    if (!VerifyRadialDimension(dispDim2, dimPlan, diaMm.Value, view))
                        return; // dimension deleted as a corrupt claim
                    ApplyDimensionPresentation(dispDim2, dimPlan);
                }
                else
                {
                    NoteDropReason($"the ⌀{diaMm.Value:F2}mm edge was selected in view " +
                        $"'{SafeViewName(view)}' but AddDimension2 returned null at " +
                        $"({dimX * 1000.0:F1},{dimY * 1000.0:F1})mm");
                    PluginLog.WriteLine($"RadialDim {dimPlan.Id}: AddDimension2 returned null after selecting edge, skipping.");
                }
            }
            catch (Exception ex)
            {
                // Any exception is recorded as a drop reason, and the dimension is simply not
                // placed.
                NoteDropReason($"PlaceRadialDimension threw: {ex.Message}");
                PluginLog.WriteLine($"PlaceRadialDimension {dimPlan.Id} failed: {ex.Message}");
            }
        }

        /// <summary>Sheet position (metres) of the midpoint of the edge-on circle of
        /// this diameter. horizontalShaft reports which way the shaft axis runs.</summary>
        private double[] EdgeOnCircleSheetPosition(IView view, double diameterMm, out bool horizontalShaft)
        {
            horizontalShaft = true;
            try
            {
                double[] inPlane = ViewInPlaneRows(view);
                var edges = CollectEdgeOnCircleEdges(GetViewEdges(view), inPlane);
                if (inPlane == null || edges.Count == 0) return null;
                // Half the diameter, in metres. An edge-on circle projects to a line as long as
                // its diameter, so half the line length is compared. Example: ⌀20mm gives target
                // 0.010, and a 0.020 m line matches.
                double target = diameterMm / 2000.0;
                EdgeInfo? match = null;
                double best = double.MaxValue;
                foreach (var edge in edges)
                {
                    double d = Math.Abs(edge.Length / 2.0 - target);
                    // Only edges within TOLERANCE_METERS of the radius count, and the closest
                    // wins. On a tie the first one found is kept.
                    if (d < TOLERANCE_METERS && d < best)
                    {
                        best = d;
                        match = edge;
                    }
                }
                if (match == null) return null;
                double dot1 = match.Value.DirX * inPlane[0] + match.Value.DirY * inPlane[1] + match.Value.DirZ * inPlane[2];
                double dot2 = match.Value.DirX * inPlane[3] + match.Value.DirY * inPlane[4] + match.Value.DirZ * inPlane[5];
                // Rows 0-2 are the sheet x direction and rows 3-5 the sheet y direction. The
                // edge-on circle runs across the shaft, so a line lying mostly along sheet y means
                // the axis runs along x.
                horizontalShaft = Math.Abs(dot2) >= Math.Abs(dot1);
                // ModelPointToSheet takes millimetres, while edge midpoints are in metres.
                return ModelPointToSheet(view, new[] { match.Value.MidX * 1000.0, match.Value.MidY * 1000.0, match.Value.MidZ * 1000.0 });
            }
            catch { return null; }
        }

        /// <summary>First free height level for a diameter callout along its axis.
        /// Without this, three shafts at different heights all get their callout at
        /// one outline-based y and print on top of each other.</summary>
        private int NextShaftDiaLevel(IView view, double alongSheet)
        {
            string key = SafeViewName(view);
            if (!_shaftDiaSlots.TryGetValue(key, out var used))
            {
                used = new List<KeyValuePair<double, int>>();
                _shaftDiaSlots[key] = used;
            }
            int level = 0;
            // Takes the lowest level not already held by a callout within
            // SHAFT_DIA_TEXT_CLEARANCE_M along the axis. Three callouts at one position get levels
            // 0, 1 and 2, while a callout far away gets 0 again.
            while (used.Any(s => s.Value == level && Math.Abs(s.Key - alongSheet) < SHAFT_DIA_TEXT_CLEARANCE_M))
                level++;
            // The slot is recorded as soon as it is handed out. Slots are keyed by view name and
            // build up across calls, so views sharing a name share slots.
            used.Add(new KeyValuePair<double, int>(alongSheet, level));
            return level;
        }

        /// <summary>True when the view has a circular edge of this diameter seen
        /// face-on — i.e. the shaft is seen end-on (a true ⌀), not edge-on (the
        /// silhouette of the cylinder).</summary>
        private bool ViewHasFaceOnCircle(IView view, double diameterMm)
        {
            try
            {
                double[] inPlane = ViewInPlaneRows(view);
                double[] viewNormal = inPlane != null ? ViewNormalFromRows(inPlane) : null;
                object[] edges = GetViewEdges(view);
                if (edges == null) return false;
                double target = diameterMm / 2000.0;
                foreach (var o in edges)
                {
                    if (!(o is IEdge e)) continue;
                    ICurve c = (ICurve)e.GetCurve();
                    if (c == null || !c.IsCircle()) continue;
                    double[] cp = (double[])c.CircleParams;
                    if (cp == null || cp.Length < 7) continue;
                    // CircleParams holds centre xyz, axis xyz and radius, so index 6 is the radius
                    // in metres.
                    if (Math.Abs(cp[6] - target) >= TOLERANCE_METERS) continue;
                    // With no view normal available, any circle of the right radius counts as
                    // face-on.
                    if (viewNormal == null) return true;
                    // The circle is face-on when its axis runs (nearly) along the
                    // view normal.
                    double viewDot = Math.Sqrt(cp[3] * cp[3] + cp[4] * cp[4] + cp[5] * cp[5]);
                    // The axis is normalised by its length before the dot product with the view
                    // normal. 0.95 accepts axes within about 18° of the normal. A zero-length axis
                    // is skipped.
                    if (viewDot >= 1e-9 && Math.Abs((cp[3] * viewNormal[0] + cp[4] * viewNormal[1] + cp[5] * viewNormal[2]) / viewDot) > 0.95)
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Dimension a shaft diameter across the pair of parallel silhouette lines
        /// one diameter apart that the cylinder projects to when seen edge-on.
        /// Returns the placed dimension, or null when no such pair exists or the
        /// built dimension did not measure the diameter.
        /// </summary>
        private IDisplayDimension TryPlaceDiameterAcrossSilhouettes(DimensionPlan dimPlan, IView view, double diaMm, double plannedX, double plannedY)
        {
            try
            {
                double[] inPlane = ViewInPlaneRows(view);
                if (inPlane == null) return null;

                object[] entities = null;
                try
                {
                    entities = (object[])view.GetVisibleEntities2(null, (int)swViewEntityType_e.swViewEntityType_SilhouetteEdge);
                }
                catch { }
                // Two silhouettes at least are needed to form a pair.
                if (entities == null || entities.Length < 2) return null;

                // Each silhouette with its end points projected into the view plane.
                var silhouettes = new List<(ISilhouetteEdge Edge, double X1, double Y1, double X2, double Y2, double[] Start, double[] End)>();
                foreach (object entity in entities)
                {
                    if (!(entity is ISilhouetteEdge silhouette)) continue;
                    try
                    {
                        MathPoint startPt = silhouette.GetStartPoint();
                        MathPoint endPt = silhouette.GetEndPoint();
                        if (startPt == null || endPt == null) continue;
                        double[] start = (double[])((IMathPoint)startPt).ArrayData;
                        double[] end = (double[])((IMathPoint)endPt).ArrayData;
                        if (start == null || end == null || start.Length < 3 || end.Length < 3) continue;
                        double x1 = start[0] * inPlane[0] + start[1] * inPlane[1] + start[2] * inPlane[2];
                        double y1 = start[0] * inPlane[3] + start[1] * inPlane[4] + start[2] * inPlane[5];
                        double x2 = end[0] * inPlane[0] + end[1] * inPlane[1] + end[2] * inPlane[2];
                        double y2 = end[0] * inPlane[3] + end[1] * inPlane[4] + end[2] * inPlane[5];
                        // Silhouettes shorter than TOLERANCE_METERS in the view plane are dropped.
                        // This also keeps lenU and lenV above zero for the normalisation below.
                        if (Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1)) < TOLERANCE_METERS) continue;
                        silhouettes.Add((silhouette, x1, y1, x2, y2, start, end));
                    }
                    catch { }
                }
                if (silhouettes.Count < 2) return null;

                double diaM = diaMm / 1000.0;
                double toleranceM = PlanValueToleranceM(diaMm);
                int bestA = -1;
                int bestB = -1;
                double bestOverlap = 0;
                bool acrossHorizontal = true;
                double midAlong = 0;
                double offsetX = 0;
                double offsetY = 0;
                for (int ia = 0; ia < silhouettes.Count - 1; ia++)
                {
                    for (int ib = ia + 1; ib < silhouettes.Count; ib++)
                    {
                        var first = silhouettes[ia];
                        var second = silhouettes[ib];
                        double ux = first.X2 - first.X1;
                        double uy = first.Y2 - first.Y1;
                        double vx = second.X2 - second.X1;
                        double vy = second.Y2 - second.Y1;
                        double lenU = Math.Sqrt(ux * ux + uy * uy);
                        double lenV = Math.Sqrt(vx * vx + vy * vy);
                        ux /= lenU;
                        uy /= lenU;
                        vx /= lenV;
                        vy /= lenV;
                        // Only parallel lines can be the two sides of one cylinder.
                        if (Math.Abs(ux * vy - uy * vx) > 0.05) continue;

                        double dx = second.X1 - first.X1;
                        double dy = second.Y1 - first.Y1;
                        double along = dx * ux + dy * uy;
                        double perpX = dx - along * ux;
                        double perpY = dy - along * uy;
                        // The part of the start-to-start vector at right angles to the first line
                        // is the gap between the lines, and it must equal the diameter within
                        // PlanValueToleranceM. For ⌀20mm the lines must sit about 0.020 m apart.
                        if (Math.Abs(Math.Sqrt(perpX * perpX + perpY * perpY) - diaM) >= toleranceM) continue;

                        // Overlap of the two lines measured along the first one.
                        double firstStart = 0;
                        // Both lines are measured along the first line's direction, with the first
                        // line starting at 0. Example: first spans 0..0.040 and second spans
                        // 0.010..0.060, which overlap by 0.030. Lines that do not overlap give hi
                        // < lo, a negative overlap, and are rejected.
                        double firstEnd = (first.X2 - first.X1) * ux + (first.Y2 - first.Y1) * uy;
                        double secondStart = along;
                        double secondEnd = along + (second.X2 - second.X1) * ux + (second.Y2 - second.Y1) * uy;
                        double lo = Math.Max(Math.Min(firstStart, firstEnd), Math.Min(secondStart, secondEnd));
                        double hi = Math.Min(Math.Max(firstStart, firstEnd), Math.Max(secondStart, secondEnd));
                        double overlap = hi - lo;
                        // The pair with the longest shared stretch wins. On equal overlap the
                        // earlier pair is kept.
                        if (overlap >= TOLERANCE_METERS && overlap > bestOverlap)
                        {
                            bestOverlap = overlap;
                            bestA = ia;
                            bestB = ib;
                            // When the gap between the lines runs mostly along sheet x, the shaft
                            // stands vertical. The text then goes beside the outline at the
                            // midpoint's height.
                            acrossHorizontal = Math.Abs(perpX) >= Math.Abs(perpY);
                            midAlong = (lo + hi) / 2.0;
                            offsetX = perpX;
                            offsetY = perpY;
                        }
                    }
                }
                if (bestA < 0 || bestB < 0)
                {
                    PluginLog.WriteLine($"RadialDim {dimPlan.Id}: no silhouette pair ⌀{diaMm:F2}mm apart in " +
                        $"'{SafeViewName(view)}' ({silhouettes.Count} silhouette(s)); using the edge-on circle.");
                    return null;
                }

                var pairA = silhouettes[bestA];
                var pairB = silhouettes[bestB];
                double dirX = pairA.X2 - pairA.X1;
                double dirY = pairA.Y2 - pairA.Y1;
                double dirLen = Math.Sqrt(dirX * dirX + dirY * dirY);
                dirX /= dirLen;
                dirY /= dirLen;
                // Midpoint between the pair, halfway along their overlap.
                double midX = pairA.X1 + dirX * midAlong + offsetX / 2.0;
                double midY = pairA.Y1 + dirY * midAlong + offsetY / 2.0;
                double[] viewNormal = ViewNormalFromRows(inPlane);
                // Depth is the first silhouette's start point measured along the view normal. It
                // puts back the out-of-plane coordinate so the rebuilt model point lies at the
                // silhouette's depth. It is 0 when no normal could be derived.
                double depth = viewNormal != null
                    ? pairA.Start[0] * viewNormal[0] + pairA.Start[1] * viewNormal[1] + pairA.Start[2] * viewNormal[2]
                    : 0;
                double[] modelPointMm = new[]
                {
                    (midX * inPlane[0] + midY * inPlane[3] + (viewNormal != null ? depth * viewNormal[0] : 0)) * 1000.0,
                    (midX * inPlane[1] + midY * inPlane[4] + (viewNormal != null ? depth * viewNormal[1] : 0)) * 1000.0,
                    (midX * inPlane[2] + midY * inPlane[5] + (viewNormal != null ? depth * viewNormal[2] : 0)) * 1000.0
                };
                double[] sheetPos = ModelPointToSheet(view, modelPointMm);

                double textX = plannedX;
                double textY = plannedY;
                double[] outline = (double[])view.GetOutline();
                string where = (dimPlan.Placement ?? "").ToLowerInvariant();
                if (sheetPos != null && outline != null && outline.Length >= 4)
                {
                    // The level is keyed by the coordinate the text shares with the step: sheet y
                    // when the text sits beside the view, sheet x when it sits above or below.
                    int level = NextShaftDiaLevel(view, acrossHorizontal ? sheetPos[1] : sheetPos[0]);
                    double lift = 0.010 + level * 0.008;
                    if (acrossHorizontal)
                    {
                        textY = sheetPos[1];
                        // The text goes right of the outline unless the placement is "left".
                        textX = where == "left" ? outline[0] - lift : outline[2] + lift;
                    }
                    else
                    {
                        textX = sheetPos[0];
                        // The text goes above the outline unless the placement is "below".
                        textY = where == "below" ? outline[1] - lift : outline[3] + lift;
                    }
                    if (_sheetWidthM > 0 && _sheetHeightM > 0)
                    {
                        textX = Math.Max(0.012, Math.Min(textX, _sheetWidthM - 0.012));
                        textY = Math.Max(0.012, Math.Min(textY, _sheetHeightM - 0.012));
                    }
                }

                _drawDoc.ActivateView(view.Name);
                _drawModel.ClearSelection2(true);
                PluginLog.WriteLine($"RadialDim {dimPlan.Id}: selecting silhouette pair for ⌀{diaMm:F2}mm in '{SafeViewName(view)}' " +
                    "(if the log ends here, ISilhouetteEdge.Select2/AddDimension2 crashed SolidWorks)");
                // The first select replaces any selection and the second appends, so exactly the
                // pair is selected.
                if (!pairA.Edge.Select2(false, null) || !pairB.Edge.Select2(true, null))
                {
                    _drawModel.ClearSelection2(true);
                    PluginLog.WriteLine($"RadialDim {dimPlan.Id}: silhouette pair could not be selected.");
                    return null;
                }

                IDisplayDimension placed = (IDisplayDimension)_drawModel.AddDimension2(textX, textY, 0);
                // The selection is cleared whether or not the dimension was built, so the pair
                // cannot leak into the next placement.
                _drawModel.ClearSelection2(true);
                if (placed == null)
                {
                    PluginLog.WriteLine($"RadialDim {dimPlan.Id}: AddDimension2 refused the silhouette pair.");
                    return null;
                }

                double measuredMm = DimensionValueMm(placed);
                // A 0.5mm tolerance, tighter than the pair search's PlanValueToleranceM. An
                // unreadable value (≤0) is kept.
                if (measuredMm > 0 && Math.Abs(measuredMm - diaMm) > 0.5)
                {
                    PluginLog.WriteLine($"RadialDim {dimPlan.Id}: silhouette pair built {measuredMm:F2}mm, not " +
                        $"⌀{diaMm:F2}mm — deleted, falling back to the edge-on circle.");
                    DeleteDisplayDimension(placed);
                    return null;
                }

                // A distance between two lines carries no diameter sign of its own.
                try
                {
                    string allText = placed.GetText((int)swDimensionTextParts_e.swDimensionTextAll) ?? "";
                    // Checks for both the SolidWorks diameter code and literal diameter
                    // characters, so the sign is never added twice. Any existing prefix stays
                    // after the sign.
                    if (allText.IndexOf("<MOD-DIAM>", StringComparison.OrdinalIgnoreCase) < 0
                        && allText.IndexOf('⌀') < 0 && allText.IndexOf('Ø') < 0)
                    {
                        string prefix = placed.GetText((int)swDimensionTextParts_e.swDimensionTextPrefix) ?? "";
                        placed.SetText((int)swDimensionTextParts_e.swDimensionTextPrefix, "<MOD-DIAM>" + prefix);
                    }
                }
                catch (Exception signEx)
                {
                    // A failure to add the sign is logged only, and the dimension is still
                    // returned.
                    PluginLog.WriteLine($"RadialDim {dimPlan.Id}: could not add the diameter sign: {signEx.Message}");
                }

                PluginLog.WriteLine($"RadialDim {dimPlan.Id}: ⌀{diaMm:F2}mm placed across the step's silhouette " +
                    $"pair in '{SafeViewName(view)}' (step {bestOverlap * 1000.0:F1}mm long, text at " +
                    $"{textX * 1000.0:F1},{textY * 1000.0:F1}mm, measured={measuredMm:F2}).");
                return placed;
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine($"TryPlaceDiameterAcrossSilhouettes {dimPlan.Id} failed: {ex.Message}");
                try
                {
                    // Clears whatever partial selection the failed attempt left behind.
                    _drawModel.ClearSelection2(true);
                }
                catch { }
                return null;
            }
        }

    /// <summary>
/// PLACEMENT for hole-to-hole dimensions (M3): selects the circular edges of
/// both anchored holes, places the dimension at the outline-based position and,
/// when the plan carries a value, verifies the built value in the pair's
/// sheet direction.
/// </summary>
private void PlaceHoleToHoleDimension(DimensionPlan dimPlan, IView view)
{
    try
    {
        if (dimPlan.PointA == null || dimPlan.PointB == null)
        {
            NoteDropReason("hole-to-hole dimension carried no point anchors, so neither circle could be identified (the plan must supply point_a and point_b)");
            PluginLog.WriteLine($"HoleToHole {dimPlan.Id}: missing point anchors, skipping.");
            return;
        }

        _drawDoc.ActivateView(view.Name);
        _drawModel.ClearSelection2(true);

        // Select both hole circles; every failure path carries its own
        // concrete reason so a reviewer can see WHY nothing was placed.
        if (!SelectCircularEdgeByPointRef(view, dimPlan.PointA, markDimensionSelection: false))
        {
            NoteDropReason($"hole A not found in view '{SafeViewName(view)}': no visible " +
                $"circular edge of ⌀{dimPlan.PointA.Diameter:F2}mm within 25mm of model point " +
                $"({dimPlan.PointA.X:F1},{dimPlan.PointA.Y:F1},{dimPlan.PointA.Z:F1}). " +
                "Either this view does not project the holes as circles, or the anchor does not match the drawn edge.");
            PluginLog.WriteLine($"HoleToHole {dimPlan.Id}: first hole edge not found, skipping.");
            return;
        }
        // Hole A is selected first, with markDimensionSelection off, and hole B second, with it
        // on.
        if (!SelectCircularEdgeByPointRef(view, dimPlan.PointB, markDimensionSelection: true))
        {
            NoteDropReason($"hole A resolved but hole B did not, in view '{SafeViewName(view)}': " +
                $"no visible circular edge of ⌀{dimPlan.PointB.Diameter:F2}mm " +
                $"near model point ({dimPlan.PointB.X:F1},{dimPlan.PointB.Y:F1},{dimPlan.PointB.Z:F1}). " +
                $"A center-to-center dimension needs BOTH circles, so the {dimPlan.Axis}-axis pitch " +
                "could not be measured here.");
            PluginLog.WriteLine($"HoleToHole {dimPlan.Id}: second hole edge not found, skipping.");
            // Hole A is still selected, so the selection is cleared before returning.
            _drawModel.ClearSelection2(true);
            return;
        }

        double dimX, dimY;
        ComputeDimensionPosition(view, dimPlan, out dimX, out dimY);

        // With no planned value there is nothing to verify against, so the
        // dimension is placed directly.
        if (!dimPlan.Value.HasValue || dimPlan.Value.Value <= 0)
        {
            IDisplayDimension bareDim = (IDisplayDimension)_drawModel.AddDimension2(dimX, dimY, 0);
            if (bareDim != null)
            {
                ApplyDimensionPresentation(bareDim, dimPlan);
                PluginLog.WriteLine($"HoleToHole {dimPlan.Id}: placed center-to-center dim (no planned value to verify, axis={dimPlan.Axis})");
            }
            else
            {
                NoteDropReason($"both hole circles were selected in view '{SafeViewName(view)}' but AddDimension2 returned null");
            }
            return;
        }

        // Slot-length targets always use direction 0. Other pairs get the sheet direction along
        // which their planned value is measured.
        int direction = dimPlan.Target != null && dimPlan.Target.StartsWith("slot_length_", StringComparison.OrdinalIgnoreCase)
            ? 0
            : SheetDirectionOfPair(view, dimPlan.PointA, dimPlan.PointB, dimPlan.Value.Value);
        // The built value must match the plan within 0.5mm.
        IDisplayDimension dispDim = AddVerifiedDimensionDirectional(dimX, dimY, dimPlan.Value.Value, 0.5, $"HoleToHole {dimPlan.Id}", direction, out double builtMm);

        if (dispDim != null)
        {
            ApplyDimensionPresentation(dispDim, dimPlan);
            PluginLog.WriteLine($"HoleToHole {dimPlan.Id}: placed center-to-center dim " +
                $"(value={dimPlan.Value}, measured={builtMm:F2}, axis={dimPlan.Axis})");
        }
        else
        {
            // A built value of zero or less is read as AddDimension2 returning null. A positive
            // value means it was built, mismatched and deleted.
            string why = builtMm <= 0
                ? $"both hole circles were selected in view '{SafeViewName(view)}' but AddDimension2 returned null at sheet position " +
                  $"({dimX * 1000.0:F1},{dimY * 1000.0:F1})mm — SolidWorks refused to " +
                  "create a dimension between them"
                : $"both hole circles were selected in view '{SafeViewName(view)}' but the " +
                  $"dimension SolidWorks built read {builtMm:F2}mm, not the planned " +
                  $"{dimPlan.Value.Value:F2}mm {dimPlan.Axis}-pitch (probably the diagonal) — deleted";
            NoteDropReason(why);
            PluginLog.WriteLine($"HoleToHole {dimPlan.Id}: not placed ({(builtMm > 0 ? "value mismatch" : "AddDimension2 null")}).");
        }
    }
    catch (Exception ex)
    {
        NoteDropReason($"PlaceHoleToHoleDimension threw: {ex.Message}");
        PluginLog.WriteLine($"PlaceHoleToHoleDimension {dimPlan.Id} failed: {ex.Message}");
    }
}

        /// <summary>
        /// M3 — check a freshly placed radial/diameter dimension measured what
        /// the plan asked for.
        ///
        /// Policy: a value that is half the truth (radius shown as diameter or
        /// the reverse) gets one correction attempt; anything else that still
        /// does not match FAILS CLOSED and deletes the dimension. Deleting a
        /// wrong claim is strictly safer than keeping it — a value that is
        /// exactly half its true measurement is plausible, gets reported as
        /// genuine, and cannot be contradicted by any other part of the
        /// package.
        /// Returns false when the dimension was deleted.
        /// </summary>
        private bool VerifyRadialDimension(
            IDisplayDimension dispDim, DimensionPlan dimPlan, double targetDiaMm, IView view)
        {
            double builtMm = DimensionValueMm(dispDim);
            // A zero or negative read-back is treated as unreadable, not as a mismatch.
            if (builtMm <= 0)
            {
                // Could not be read back — do not punish a dimension that may
                // well be correct.
                PluginLog.WriteLine($"RadialDim {dimPlan.Id}: value could not be read back, keeping the " +
                    $"dimension (target=⌀{targetDiaMm:F2}mm)");
                return true;
            }

            bool isRadial = string.Equals(dimPlan.Type, "radial", StringComparison.OrdinalIgnoreCase);
            // A radial plan is checked against the radius. For target ⌀20 the radial dimension
            // should read 10 and the diameter dimension 20.
            double wantMm = isRadial ? targetDiaMm / 2.0 : targetDiaMm;

            // A fixed 0.5mm tolerance in either direction.
            if (Math.Abs(builtMm - wantMm) <= 0.5)
                return true; // matches — all good

            // Halved covers a reading of twice or half the wanted value. Example: want 10, built
            // 20.
            bool halved = Math.Abs(builtMm - wantMm * 2.0) <= 0.5
                || Math.Abs(builtMm * 2.0 - wantMm) <= 0.5;
            if (halved)
            {
                // A half-measure is often just the display convention: switch
                // between radius and diameter display once, then re-verify.
                if (TrySetDiameterDisplay(dispDim, /*asDiameter*/!isRadial))
                {
                    double builtMm2 = DimensionValueMm(dispDim);
                    // If the value cannot be read after the switch, the dimension is kept rather
                    // than deleted.
                    if (builtMm2 <= 0 || Math.Abs(builtMm2 - wantMm) <= 0.5)
                    {
                        PluginLog.WriteLine($"RadialDim {dimPlan.Id}: SolidWorks displayed {builtMm:F2}mm " +
                            $"where {wantMm:F2}mm was intended (" + (isRadial ? "radius" : "diameter") +
                            $" of ⌀{targetDiaMm:F2}mm) — display convention corrected.");
                        return true;
                    }
                }
                NoteDropReason($"the {dimPlan.Type} dimension for ⌀{targetDiaMm:F2}mm was built in " +
                    $"view '{SafeViewName(view)}' but SolidWorks displayed it as " +
                    $"{builtMm:F2}mm instead of {wantMm:F2}mm, and the radius/diameter " +
                    "convention could not be corrected. Deleted rather than shipped: a value that " +
                    "is half its true measurement is plausible, reported as genuine, and impossible " +
                    "to contradict downstream.");
                PluginLog.WriteLine($"RadialDim {dimPlan.Id}: could not correct {builtMm:F2}mm to " +
                    $"{wantMm:F2}mm — deleted.");
            }
            else
            {
                NoteDropReason($"the {dimPlan.Type} dimension in view '{SafeViewName(view)}' came back " +
                    $"measuring {builtMm:F2}mm where {wantMm:F2}mm was planned, so it " +
                    "attached to the wrong circular edge. Deleted rather than shipped.");
                PluginLog.WriteLine($"RadialDim {dimPlan.Id}: measured {builtMm:F2}mm, expected " +
                    $"{wantMm:F2}mm — wrong edge, deleted.");
            }
            DeleteDisplayDimension(dispDim);
            return false;
        }

        /// <summary>
        /// Switch a dimension between radius and diameter display by invoking
        /// the setter property by name off the underlying IDimension.
        /// </summary>
        private bool TrySetDiameterDisplay(IDisplayDimension dispDim, bool asDiameter)
        {
            try
            {
                IDimension dim = dispDim.GetDimension2(0);
                if (dim == null) return false;
                // Try the property name first, then its alternate spelling.
                foreach (string prop in new[] { "DiameterDimension", "DisplayAsDiameter" })
                {
                    try
                    {
                        ((object)dim).GetType().InvokeMember(prop,
                            System.Reflection.BindingFlags.SetProperty,
                            null, dim, new object[] { asDiameter });
                        // Returns true once the setter is accepted. The caller re-reads the value
                        // to see whether it took effect.
                        return true;
                    }
                    catch (Exception propEx) when (IsUnknownComName(propEx))
                    {
                        // This build spells the property differently — let
                        // the next candidate name have its turn.
                        continue;
                    }
                    catch (Exception ex)
                    {
                        // A GENUINE failure, not a naming miss — say so and
                        // stop trying other spellings of a call that already
                        // reached SolidWorks.
                        PluginLog.WriteLine("TrySetDiameterDisplay: '" + prop + "' failed: " + ex.Message);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("TrySetDiameterDisplay failed: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Sheet position for a view-based dimension. Views have differing scales
        /// and outlines, so a fixed offset from the view position can drift out of
        /// bounds or fall inside the wrong view geometry. This anchors the dimension
        /// text to the view's outline bounds with an aesthetic margin.
        /// </summary>
        private void ComputeDimensionPosition(IView view, DimensionPlan dimPlan, out double dimX, out double dimY)
        {
            double[] viewPosition = (double[])view.Position;
            // Without a usable outline the view position is used unchanged and no sheet clamping
            // is applied.
            dimX = viewPosition[0];
            dimY = viewPosition[1];

            double[] outline = (double[])view.GetOutline();
            if (outline != null && outline.Length >= 4)
            {
                // Aesthetic drawing margin clearance of 10mm around the bounding box.
                double margin = 0.010; 
                // The match is exact and case-sensitive, so "Above" or any other value leaves that
                // coordinate at the view position.
                switch (dimPlan.Placement)
                {
                    case "above":
                        dimY = outline[3] + margin;
                        break;
                    case "below":
                        dimY = outline[1] - margin;
                        break;
                    case "left":
                        dimX = outline[0] - margin;
                        break;
                    case "right":
                        dimX = outline[2] + margin;
                        break;
                }

                // Padding inside sheet bounds to prevent boundary clipping.
                double padding = 0.012; 
                if (_sheetWidthM > 0 && _sheetHeightM > 0)
                {
                    dimX = Math.Max(padding, Math.Min(dimX, _sheetWidthM - padding));
                    dimY = Math.Max(padding, Math.Min(dimY, _sheetHeightM - padding));
                }
            }

            // Override to explicit custom planner placement coordinates if supplied.
            if (dimPlan.PlacementX != 0 || dimPlan.PlacementY != 0)
            {
                // Explicit planner coordinates replace even a clamped outline position and are not
                // clamped themselves.
                dimX = dimPlan.PlacementX / 1000.0;
                dimY = dimPlan.PlacementY / 1000.0;
            }
        }
    }
}
