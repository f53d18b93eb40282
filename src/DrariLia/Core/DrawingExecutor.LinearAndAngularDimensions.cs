using System;
using System.Collections.Generic;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using DrariLia.Models;

namespace DrariLia.Core
{
    public partial class DrawingExecutor
    {
        /// <summary>
        /// Lays one linear dimension over a pair of edges in the named view.
        /// target/value/placement from <see cref="DimensionPlan"/> decide how
        /// the pair is chosen (outermost edges for overall size, a matching
        /// projected distance otherwise) and where the dimension text goes.
        /// </summary>
        private void PlaceLinearDimension(DimensionPlan dimPlan, IView view)
        {
            try
            {
                // AddDimension2 dimensions whatever is currently selected, so the view is
                // activated and any earlier selection is cleared before edges are picked.
                _drawDoc.ActivateView(view.Name);
                _drawModel.ClearSelection2(true);

                // ── Chamfers: the chamfer is an OBLIQUE edge, so the generic
                // linear pair-selection below must never hand it a
                // horizontal/vertical dimension. Attach the callout as a
                // leader note on the chamfer edge itself.
                if (!string.IsNullOrEmpty(dimPlan.Target)
                    && dimPlan.Target.IndexOf("chamfer", StringComparison.OrdinalIgnoreCase) >= 0
                    && !string.IsNullOrWhiteSpace(dimPlan.TextOverride))
                {
                    // Reached only when the target names a chamfer and a text override exists.
                    // Without text the chamfer goes through the generic linear path.
                    if (PlaceChamferLeaderNote(dimPlan, view)) return;
                    // The planned view may show the chamfer nearly edge-on;
                    // try the remaining flat views before falling back.
                    foreach (KeyValuePair<string, IView> kv in _createdViews)
                    {
                        IView other = kv.Value;
                        // The planned view is skipped by name, since it was already tried, and
                        // pictorial views are skipped because they show no true chamfer profile.
                        if (other != null
                            && !string.Equals(SafeViewName(other), SafeViewName(view),
                                              StringComparison.OrdinalIgnoreCase)
                            && !IsPictorialProjection(other)
                            && PlaceChamferLeaderNote(dimPlan, other))
                        {
                            NotePlacementView(other);
                            PluginLog.WriteLine("[DrawAI] Chamfer " + dimPlan.Id
                                + ": the planned view '" + SafeViewName(view)
                                + "' shows no oblique chamfer edge; the callout leader was attached in '"
                                + SafeViewName(other) + "' where the chamfer profile is visible.");
                            return;
                        }
                    }
                    // A chamfer callout is never attached to unrelated edges.
                    // Leave a note on the sheet and flag the item instead.
                    PluginLog.WriteLine("[DrawAI] Chamfer " + dimPlan.Id
                        + ": no chamfer edge found in any flat view — callout NOT attached to unrelated edges; noted for manual placement.");
                    NoteDropReason("chamfer callout '" + dimPlan.TextOverride
                        + "' could not find the chamfer edge in any flat view, so it was not attached (attaching it to the outermost edges would dimension a different distance under a chamfer's text)");
                    try
                    {
                        double[] outCh = (double[])view.GetOutline();
                        if (outCh != null && outCh.Length >= 4)
                        {
                            // Note centred horizontally on the view outline, 18 mm below its
                            // bottom edge. With an outline x 0.100–0.200 m and minY 0.050 m the
                            // note lands at (0.150, 0.032).
                            PlaceSheetNote("[ADD CALLOUT MANUALLY] " + dimPlan.TextOverride.Replace("\n", " ")
                                            + " CHAMFER",
                                           (outCh[0] + outCh[2]) / 2.0, outCh[1] - 0.018);
                        }
                    }
                    catch { /* note placement optional */ }
                    // Confidence 0.30, higher than the 0.0 used for callouts attached to the wrong
                    // geometry, because nothing wrong was placed here.
                    NeedsHumanReview.Add(new UncertainItem
                    {
                        ItemType = "dimension",
                        ItemId = dimPlan.Id,
                        Confidence = 0.30,
                        Reason = "Chamfer callout '" + dimPlan.TextOverride + "' has no attachable chamfer edge in any flat view."
                    });
                    // Chamfer callouts always end here, so they never reach the generic
                    // horizontal/vertical pair selection below.
                    return;
                }

                double[] outline = (double[])view.GetOutline();
                double[] pos = (double[])view.Position;

                double textX = pos[0];
                double textY = pos[1];

                // Shift the text position by planned placement so dimensions
                // stack correctly: width above the drawing, depth below, etc.
                if (outline != null && outline.Length >= 4)
                {
                    double minX = outline[0], minY = outline[1];
                    double maxX = outline[2], maxY = outline[3];
                    double offset = 0.010; // 10mm gap between geometry and dimension
                    // Placement is matched as exact, case-sensitive strings. Any other value
                    // leaves the text at the view position, which is still clamped.
                    switch (dimPlan.Placement)
                    {
                        case "above":
                            textX = pos[0];
                            textY = maxY + offset;
                            break;
                        case "below":
                            textX = pos[0];
                            textY = minY - offset;
                            break;
                        case "left":
                            textX = minX - offset;
                            textY = pos[1];
                            break;
                        case "right":
                            textX = maxX + offset;
                            textY = pos[1];
                            break;
                    }

                    // Clamp to sheet bounds so dimension text never lands off-sheet.
                    double sheetMargin = 0.012; // 12mm from sheet edge
                    if (_sheetWidthM > 0 && _sheetHeightM > 0)
                    {
                        // Applied only when the sheet size is known. On a 0.420 m wide sheet,
                        // textX 0.430 becomes 0.408.
                        textX = Math.Max(sheetMargin, Math.Min(textX, _sheetWidthM - sheetMargin));
                        textY = Math.Max(sheetMargin, Math.Min(textY, _sheetHeightM - sheetMargin));
                    }
                }
                else
                {
                    // With no outline the text is offset from the view centre by SHEET_MARGIN_M
                    // and is not clamped.
                    switch (dimPlan.Placement)
                    {
                        case "above":
                            textY += SHEET_MARGIN_M;
                            break;
                        case "below":
                            textY -= SHEET_MARGIN_M;
                            break;
                        case "left":
                            textX -= SHEET_MARGIN_M;
                            break;
                        case "right":
                            textX += SHEET_MARGIN_M;
                            break;
                    }
                }

                // Explicit per-callout drop point from the plan overrides the
                // heuristic offset. Coordinates are millimetres.
                if (dimPlan.PlacementX != 0 || dimPlan.PlacementY != 0)
                {
                    // Zero in both coordinates means "not set", so a drop point at the sheet
                    // origin cannot be requested. This point is applied after the clamp, so it is
                    // not kept inside the sheet margin.
                    textX = dimPlan.PlacementX / 1000.0;
                    textY = dimPlan.PlacementY / 1000.0;
                }

                // Outermost-edge strategy: overall/box dimensions (overall_width,
                // overall_length, depth…) must span the model's OUTERMOST pair of
                // parallel lines, not an inner feature.
                bool selected = false;
                string pickSource = null;
                // Zero when the plan has no positive value. Zero also turns off read-back
                // verification further down.
                double expect = (dimPlan.Value.HasValue && dimPlan.Value.Value > 0)
                    ? dimPlan.Value.Value : 0.0;
                if (!string.IsNullOrEmpty(dimPlan.Target))
                {
                    string tgt = dimPlan.Target.ToLowerInvariant();
                    // Substring checks on the lowered target: width, length, depth and thickness
                    // try the x axis first. They are tested before height, so a target containing
                    // both words follows the width branch.
                    if (tgt.Contains("overall_width") || tgt.Contains("width")
                        || tgt.Contains("overall_length") || tgt.Contains("length")
                        || tgt.Contains("overall_depth") || tgt.Contains("depth")
                        || tgt.Contains("thickness"))
                    {
                        // Try vertical outer boundary lines (horizontal distance
                        // = width); if unsatisfied, horizontal boundary lines.
                        selected = SelectOutermostEdges(view, "x", expect);
                        if (!selected)
                            selected = SelectOutermostEdges(view, "y", expect);
                        if (selected) pickSource = "outermost-edges (overall target)";
                    }
                    else if (tgt.Contains("overall_height") || tgt.Contains("height"))
                    {
                        selected = SelectOutermostEdges(view, "y", expect);
                        if (!selected)
                            selected = SelectOutermostEdges(view, "x", expect);
                        if (selected) pickSource = "outermost-edges (overall target)";
                    }
                }

                if (!selected)
                {
                    // Match the projected distance between two parallel model
                    // edges against the plan value.
                    if (dimPlan.Value.HasValue)
                    {
                        double wantMm = dimPlan.Value.Value;
                        if (wantMm > 0)
                        {
                            selected = SelectLinearEdgePairByDistance(view, wantMm);
                            if (selected)
                            {
                                // A later edge-on circle fallback replaces this label.
                                pickSource = "edge pair matching the planned value";
                                // The pair was resolved through the edge-on
                                // circle fallback: position the text at that
                                // pair's sheet midpoint instead.
                                if (_lastEdgeOnPairSheetMid != null
                                    && _lastEdgeOnPairSheetMid.Length >= 2)
                                {
                                    // Horizontal pair: only its x midpoint is
                                    // meaningful; otherwise only its y midpoint.
                                    if (_lastEdgeOnPairHorizontal)
                                        textX = _lastEdgeOnPairSheetMid[0];
                                    else
                                        textY = _lastEdgeOnPairSheetMid[1];
                                    pickSource = "edge-on circle pair matching the planned value";
                                }
                            }
                        }
                    }
                }

                // Text override → the visible text IS the contract; the
                // measured value is never coerced to the text here.
                bool hasTextOverride = !string.IsNullOrWhiteSpace(dimPlan.TextOverride);
                // Only a text override may fall back to an arbitrary outermost pair, because its
                // displayed text hides the measured number. It is flagged at confidence 0.0.
                if (!selected && hasTextOverride)
                {
                    // Callouts with a text override fall back to the
                    // outermost-edges pair and are flagged for review.
                    if (SelectOutermostEdges(view, "x", 0)
                        || SelectOutermostEdges(view, "y", 0))
                    {
                        selected = true;
                        pickSource = "outermost-edges (text-override callout)";
                        NeedsHumanReview.Add(new UncertainItem
                        {
                            ItemType = "dimension",
                            ItemId = dimPlan.Id,
                            Reason = "Callout '" + dimPlan.TextOverride + "' is attached to"
                                + " an arbitrary edge pair because no edge pair matched its"
                                + " value; the displayed text is correct but re-attach the"
                                + " leader to the intended geometry before release.",
                            Confidence = 0.0
                        });
                    }
                }

                // TryPlaceLinearInSiblingView refuses text overrides and non-positive values, so
                // only numeric, verifiable dimensions are relocated.
                if (!selected && TryPlaceLinearInSiblingView(dimPlan, view))
                {
                    // The planned view does not project this measurement;
                    // it was dimensioned in a sibling view that does.
                    return;
                }

                // The outermost-edge fallback is withheld here because it would show a different
                // distance under this dimension's identity.
                if (!selected && dimPlan.Value.HasValue && dimPlan.Value.Value > 0)
                {
                    NoteDropReason("no parallel edge pair in view '" + SafeViewName(view) + "' measures "
                        + dimPlan.Value.Value.ToString("F2") + "mm (+/-0.5mm), and the outermost-edge "
                        + "fallback was NOT used because it would have dimensioned a different distance under this dimension's identity (target="
                        + dimPlan.Target + ", no text override to hide the wrong number). The measurement is most likely along an axis this view does not project.");
                }

                if (selected)
                {
                    // A dimension with a text override carries a value
                    // unrelated to the re-selected geometry, so it is not
                    // verified against the planned value.
                    bool verify = !hasTextOverride && expect > 0;
                    // The verified path builds the dimension, reads it back and accepts it only
                    // within 0.5 mm of expect. The measured value is returned in built.
                    double built = 0.0;
                    IDisplayDimension dispDim = verify
                        ? AddVerifiedDimension(textX, textY,
                            expect, 0.5, "LinearDim " + dimPlan.Id, out built)
                        : (IDisplayDimension)_drawModel.AddDimension2(textX, textY, 0);

                    if (dispDim != null)
                    {
                        ApplyDimensionPresentation(dispDim, dimPlan);
                        PluginLog.WriteLine("LinearDim " + dimPlan.Id + ": placed successfully via " + pickSource + " "
                            + "(target=" + dimPlan.Target + ", value=" + dimPlan.Value
                            + (verify ? ", measured=" + built.ToString("F2") : "") + ")");
                        return;
                    }

                    // A non-zero reading separates "built but measured the wrong distance" from
                    // "nothing was built".
                    if (verify && built > 0)
                    {
                        NoteDropReason("edges were selected in view '" + SafeViewName(view)
                            + "' via " + pickSource + " " + "but the dimension SolidWorks built read "
                            + built.ToString("F2") + "mm, not the "
                            + "planned " + expect.ToString("F2")
                            + "mm — deleted rather than shipped");
                        PluginLog.WriteLine("LinearDim " + dimPlan.Id
                            + ": value mismatch after placement; deleted.");
                    }
                    else
                    {
                        NoteDropReason("edges were selected in view '" + SafeViewName(view)
                            + "' via " + pickSource + " but AddDimension2 returned null at "
                            + "(" + (textX*1000).ToString("F1") + "," + (textY*1000).ToString("F1") + ")mm");
                        PluginLog.WriteLine("LinearDim " + dimPlan.Id + ": edges selected but AddDimension2 returned null");
                    }
                }

                // Reached both when nothing was selected and when a selected pair failed to build.
                // In the second case a second drop reason follows the specific one recorded above.
                NoteDropReason("no edges in view '" + SafeViewName(view) + "' could be selected for "
                    + "target=" + dimPlan.Target + " value=" + dimPlan.Value);
                PluginLog.WriteLine("LinearDim " + dimPlan.Id
                    + ": could not find matching edges (target=" + dimPlan.Target
                    + ", value=" + dimPlan.Value + "), skipping.");
            }
            catch (Exception ex)
            {
                // Swallowed so that one failing dimension does not stop the rest of the plan.
                NoteDropReason("PlaceLinearDimension threw: " + ex.Message);
                PluginLog.WriteLine("PlaceLinearDimension " + dimPlan.Id + " failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Places the dimension in ANOTHER flat view whose projection actually
        /// carries the planned value, when the planned view could not. Each
        /// built dimension is read back and deleted unless it agrees with the
        /// planned value within 0.5 mm. Callouts with a text override are not
        /// relocated.
        /// </summary>
        private bool TryPlaceLinearInSiblingView(DimensionPlan dimPlan, IView plannedView)
        {
            // Only a positive planned value can be checked against a built dimension in another
            // view.
            if (!dimPlan.Value.HasValue || dimPlan.Value.Value <= 0) return false;
            // An override's text carries no value to verify, so such callouts are never moved to
            // another view.
            if (!string.IsNullOrWhiteSpace(dimPlan.TextOverride)) return false;
            double wantMm = dimPlan.Value.Value;

            // Views are tried in _createdViews enumeration order, and the first view with a
            // verified match wins.
            foreach (KeyValuePair<string, IView> kv in _createdViews)
            {
                IView v = kv.Value;
                if (v == null) continue;
                if (string.Equals(SafeViewName(v), SafeViewName(plannedView),
                                  StringComparison.OrdinalIgnoreCase)) continue;
                if (IsPictorialProjection(v)) continue;
                try
                {
                    _drawDoc.ActivateView(v.Name);
                    _drawModel.ClearSelection2(true);
                    if (!SelectLinearEdgePairByDistance(v, wantMm)) continue;

                    double[] pos = (double[])v.Position;
                    double[] outline = (double[])v.GetOutline();
                    // Text goes 10 mm below the outline bottom, or SHEET_MARGIN_M below the view
                    // position when no outline is available.
                    double textY = outline != null && outline.Length >= 4
                        ? outline[1] - 0.010 : pos[1] - SHEET_MARGIN_M;
                    double textX = pos[0];
                    if (_lastEdgeOnPairSheetMid != null && _lastEdgeOnPairSheetMid.Length >= 2)
                    {
                        if (_lastEdgeOnPairHorizontal) textX = _lastEdgeOnPairSheetMid[0];
                        else textY = _lastEdgeOnPairSheetMid[1];
                    }
                    if (_sheetWidthM > 0 && _sheetHeightM > 0)
                    {
                        textX = Math.Max(0.012, Math.Min(textX, _sheetWidthM - 0.012));
                        textY = Math.Max(0.012, Math.Min(textY, _sheetHeightM - 0.012));
                    }

                    IDisplayDimension dispDim = (IDisplayDimension)_drawModel.AddDimension2(textX, textY, 0);
                    if (dispDim == null)
                    {
                        _drawModel.ClearSelection2(true);
                        continue;
                    }
                    double measured = DimensionValueMm(dispDim);
                    // A reading of zero or less means the value could not be read. With 25.00 mm
                    // planned, 25.40 is kept and 25.60 is deleted.
                    if (measured <= 0 || Math.Abs(measured - wantMm) > 0.5)
                    {
                        PluginLog.WriteLine("LinearDim " + dimPlan.Id + ": sibling view '"
                            + SafeViewName(v) + "' built a dimension measuring "
                            + measured.ToString("F2") + "mm, not the planned "
                            + wantMm.ToString("F2") + "mm — deleted.");
                        // The wrong dimension is removed and the selection cleared, so the next
                        // view starts empty.
                        DeleteDisplayDimension(dispDim);
                        _drawModel.ClearSelection2(true);
                        continue;
                    }

                    ApplyDimensionPresentation(dispDim, dimPlan);
                    // Record where the dimension was actually placed.
                    NotePlacementView(v);
                    PluginLog.WriteLine("LinearDim " + dimPlan.Id + ": the planned view '"
                        + SafeViewName(plannedView) + "' does not project this measurement, so it was placed in '"
                        + SafeViewName(v) + "' " + "via a verified parallel edge pair " + measured.ToString("F2") + "mm apart "
                        + "(target=" + dimPlan.Target + ", planned=" + wantMm.ToString("F2") + "mm)");
                    return true;
                }
                catch (Exception ex)
                {
                    PluginLog.WriteLine("LinearDim " + dimPlan.Id + ": sibling-view attempt in '"
                        + SafeViewName(v) + "' threw: " + ex.Message);
                    // Wrapped separately so a failing clear cannot abort the loop over the
                    // remaining views.
                    try { _drawModel.ClearSelection2(true); } catch { }
                }
            }
            return false;
        }

        /// <summary>
        /// Lays one angular dimension between two model edges that actually
        /// form the planned angle. The named view is tried first, then the
        /// other flat created views. Dimensions that build at a different
        /// angle are deleted; if nothing fits, a note is placed instead.
        /// </summary>
        private void PlaceAngularDimension(DimensionPlan dimPlan, IView view)
        {
            try
            {
                double targetDeg = dimPlan.Value ?? 0.0;
                // Null becomes 0 and is rejected. Valid angles lie strictly between 0 and 180
                // degrees.
                if (targetDeg <= 0 || targetDeg >= 180)
                {
                    NoteDropReason("angular dimension carried no usable angle (value="
                        + dimPlan.Value + "); an angle must be between 0 and 180 degrees");
                    return;
                }
                // Order: the planned view if flat, then the other flat views. The first view
                // yielding a verified angle wins.
                foreach (IView candidate in AngularCandidateViews(view))
                {
                    _drawDoc.ActivateView(candidate.Name);
                    _drawModel.ClearSelection2(true);
                    if (!SelectEdgePairByAngle(candidate, targetDeg, out double[] cornerModelMm))
                    {
                        continue;
                    }

                    // Text positions are tried around the angle's own vertex
                    // (where the two measured edges meet), one per quadrant;
                    // without a vertex, near the view position.
                    var angCandidates = new List<double[]>();   // sheet x,y (m)
                    // Offsets of 12 mm diagonally into each quadrant, starting upper right. A
                    // vertex at (0.200, 0.150) gives (0.212, 0.162), (0.188, 0.162), (0.188,
                    // 0.138), (0.212, 0.138).
                    if (cornerModelMm != null)
                    {
                        double[] v = ModelPointToSheet(candidate, cornerModelMm);
                        if (v != null)
                        {
                            const double off = 0.012;
                            angCandidates.Add(new[] { v[0] + off, v[1] + off });
                            angCandidates.Add(new[] { v[0] - off, v[1] + off });
                            angCandidates.Add(new[] { v[0] - off, v[1] - off });
                            angCandidates.Add(new[] { v[0] + off, v[1] - off });
                        }
                    }
                    if (angCandidates.Count == 0)
                    {
                        double[] apos = (double[])candidate.Position;
                        // With no vertex, a single probe 20 mm up and right of the view position.
                        angCandidates.Add(new[] { apos[0] + 0.020, apos[1] + 0.020 });
                    }
                    // An explicit placement from the plan wins over the probe
                    // order (millimetres).
                    if (dimPlan.PlacementX != 0 || dimPlan.PlacementY != 0)
                    {
                        // The explicit point is inserted ahead of the quadrant probes. Unlike the
                        // linear path it still goes through the sheet clamp below.
                        angCandidates.Insert(0, new[] { dimPlan.PlacementX / 1000.0,
                                                        dimPlan.PlacementY / 1000.0 });
                    }

                    bool kept = false;
                    double lastMeasured = 0.0;
                    // The selection accepts the angle or its supplement, and the text quadrant
                    // decides which one SolidWorks builds. That is why each position is tried,
                    // read back and kept only within 0.5° of the target.
                    foreach (double[] cand in angCandidates)
                    {
                        double tx = cand[0], ty = cand[1];
                        if (_sheetWidthM > 0 && _sheetHeightM > 0)
                        {
                            tx = Math.Max(0.012, Math.Min(tx, _sheetWidthM - 0.012));
                            ty = Math.Max(0.012, Math.Min(ty, _sheetHeightM - 0.012));
                        }
                        IDisplayDimension dispDim = (IDisplayDimension)_drawModel
                            .AddDimension2(tx, ty, 0);
                        // A null build leaves the selection unusable. The pair is re-selected, and
                        // if that fails this view is given up.
                        if (dispDim == null)
                        {
                            _drawModel.ClearSelection2(true);
                            // Re-selection may be needed before the next try.
                            if (SelectEdgePairByAngle(candidate, targetDeg)) continue;
                            break;
                        }
                        lastMeasured = DimensionValueDeg(dispDim);
                        if (Math.Abs(lastMeasured - targetDeg) <= 0.5)
                        {
                            ApplyDimensionPresentation(dispDim, dimPlan);
                            bool divertedAng = !string.Equals(SafeViewName(candidate),
                                SafeViewName(view), StringComparison.OrdinalIgnoreCase);
                            if (divertedAng) NotePlacementView(candidate);
                            PluginLog.WriteLine("AngularDim " + dimPlan.Id + ": placed " + lastMeasured.ToString("F1") + "° in "
                                + "'" + SafeViewName(candidate) + "' between two edges at that included angle "
                                + "(target=" + dimPlan.Target + ", " + "planned=" + targetDeg.ToString("F1") + "°)"
                                + (divertedAng
                                    ? " — the planned view '" + SafeViewName(view)
                                        + "' does not show this angle" : ""));
                            kept = true;
                            break;
                        }
                        // Value mismatch (a supplement): delete, re-select and
                        // try the next text position.
                        DeleteDisplayDimension(dispDim);
                        _drawModel.ClearSelection2(true);
                        // Deleting the mismatched dimension drops the selection, so the pair has
                        // to be picked again before the next position.
                        if (!SelectEdgePairByAngle(candidate, targetDeg)) break;
                    }
                    if (kept) return;
                    // lastMeasured is still 0 when every build in this view returned null.
                    PluginLog.WriteLine("AngularDim " + dimPlan.Id + ": '" + SafeViewName(candidate)
                        + "' could only " + "build " + lastMeasured.ToString("F1") + "° (planned "
                        + targetDeg.ToString("F1") + "°) from any " + "text quadrant — nothing kept, since the supplement is a wrong value.");
                    _drawModel.ClearSelection2(true);
                }
                // No flat view carries a pair forming this angle. State it as
                // a note rather than drop it silently, and never as a length.
                if (PlaceAngleFallbackNote(dimPlan, view)) return;
                NoteDropReason("no pair of edges in any flat view forms the planned "
                    + targetDeg.ToString("F1") + "° angle, so it could not be dimensioned. It was "
                    + "NOT placed as a linear dimension, because that would put a value in degrees on the sheet as a length in millimetres (target=" + dimPlan.Target + ").");
                PluginLog.WriteLine("AngularDim " + dimPlan.Id + ": no edge pair forms "
                    + targetDeg.ToString("F1") + "° " + "in any flat view, skipping.");
            }
            catch (Exception ex)
            {
                NoteDropReason("PlaceAngularDimension threw: " + ex.Message);
                PluginLog.WriteLine("PlaceAngularDimension " + dimPlan.Id + " failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Candidate views for an angular dimension, in preference order: the
        /// view the plan named (unless pictorial), then every other flat
        /// created view.
        /// </summary>
        private List<IView> AngularCandidateViews(IView plannedView)
        {
            var result = new List<IView>();
            // A null or pictorial planned view is not tried first. The loop below still adds every
            // flat view.
            if (plannedView != null && !IsPictorialProjection(plannedView))
                result.Add(plannedView);
            foreach (KeyValuePair<string, IView> kv in _createdViews)
            {
                IView created = kv.Value;
                if (created == null || IsPictorialProjection(created)) continue;
                // Views are compared by name so the planned view is never listed twice.
                if (plannedView != null &&
                    string.Equals(SafeViewName(created), SafeViewName(plannedView),
                                  StringComparison.OrdinalIgnoreCase))
                    continue;
                result.Add(created);
            }
            return result;
        }

        /// <summary>
        /// Selects two model edges in the view whose INCLUDED angle matches
        /// targetDeg (within ±0.5°). Each candidate edge is projected onto
        /// the view's own in-plane axes (ViewInPlaneRows), so the angle is
        /// measured as the sheet displays it.
        /// </summary>
        private bool SelectEdgePairByAngle(IView view, double targetDeg)
        {
            return SelectEdgePairByAngle(view, targetDeg, out _);
        }

        /// <summary>
        /// As <see cref="SelectEdgePairByAngle(IView, double)"/>, additionally
        /// reporting WHERE the two measured edges meet: cornerModelMm gets the
        /// nearest endpoint pair's midpoint in MODEL space (mm, x/y/z), which
        /// the caller maps onto the sheet to anchor the dimension text.
        /// </summary>
        private bool SelectEdgePairByAngle(IView view, double targetDeg, out double[] cornerModelMm)
        {
            cornerModelMm = null;
            try
            {
                // The view's two in-plane axes in model space; the out-of-plane
                // component is discarded so angles are measured in the
                // projection plane.
                double[] rowsAll = ViewInPlaneRows(view);
                // Six values: the first three are the sheet x axis in model space, the next three
                // the sheet y axis.
                if (rowsAll == null) return false;

                object[] viewEdges = GetViewEdges(view);
                if (viewEdges == null || viewEdges.Length == 0) return false;

                var pool = new List<EdgeInfo>();
                foreach (object e in viewEdges)
                {
                    IEdge edge = e as IEdge;
                    if (edge == null) continue;
                    try
                    {
                        ICurve crv = (ICurve)edge.GetCurve();
                        if (crv == null || !crv.IsLine()) continue;
                        IVertex v1 = (IVertex)edge.GetStartVertex();
                        IVertex v2 = (IVertex)edge.GetEndVertex();
                        if (v1 == null || v2 == null) continue;
                        double[] p1 = (double[])v1.GetPoint();
                        double[] p2 = (double[])v2.GetPoint();
                        if (p1 == null || p2 == null) continue;

                        double dx = p2[0] - p1[0], dy = p2[1] - p1[1], dz = p2[2] - p1[2];
                        // Dot products with the in-plane axes give the edge's projection on the
                        // sheet and drop the view-direction component.
                        double sx = dx * rowsAll[0] + dy * rowsAll[1] + dz * rowsAll[2];
                        double sy = dx * rowsAll[3] + dy * rowsAll[4] + dz * rowsAll[5];
                        double len = Math.Sqrt(sx * sx + sy * sy);
                        // Coordinates are metres, so this is 1.5 mm of projected length. An edge
                        // seen nearly end-on projects close to zero, and its direction would be
                        // unstable.
                        if (len < 0.0015) continue;   // reject edges too short in projection

                        pool.Add(new EdgeInfo
                        {
                            Edge = edge,
                            Start = p1,
                            End = p2,
                            DirX = sx / len,
                            DirY = sy / len,
                            DirZ = 0,
                            MidX = (p1[0] + p2[0]) / 2.0,
                            MidY = (p1[1] + p2[1]) / 2.0,
                            MidZ = (p1[2] + p2[2]) / 2.0,
                            Length = len
                        });
                    }
                    catch { /* skip */ }
                }

                PluginLog.WriteLine("SelectEdgePairByAngle: searching " + pool.Count
                    + " in-plane linear " + "edge(s) for " + targetDeg.ToString("F1") + "° in '" + SafeViewName(view) + "'");

                int bestI = -1, bestJ = -1;
                double bestScore = double.MinValue;
                double bestErr = double.MaxValue;
                for (int i = 0; i < pool.Count - 1; i++)
                {
                    for (int j = i + 1; j < pool.Count; j++)
                    {
                        EdgeInfo a = pool[i], b = pool[j];
                        double dot = a.DirX * b.DirX + a.DirY * b.DirY; // Z is 0 now
                        // Rounding can push the dot product just past ±1, where Acos returns NaN.
                        dot = Math.Max(-1.0, Math.Min(1.0, dot));
                        double angleDeg = Math.Acos(dot) * 180.0 / Math.PI;
                        // A line pair forms the included angle OR its
                        // supplement (180 - angle).
                        double errMin = Math.Min(Math.Abs(angleDeg - targetDeg),
                                                 Math.Abs(180.0 - angleDeg - targetDeg));
                        // Tight 0.5° tolerance: discard pairs that do not match.
                        if (errMin > 0.5) continue;
                        // Prefer pairs whose endpoints actually touch (within
                        // 0.2 mm), then smaller endpoint gaps and longer edges.
                        double bestEndpointGap = MinEndpointGap(a, b);
                        bool sharedEnd = bestEndpointGap < 0.0002;
                        // The shared-end bonus of 1000 outranks everything else. Gap and length
                        // are in metres, so a 1 mm gap costs 0.1, the same as 100 mm less of the
                        // shorter edge's length. Two touching edges 50 mm and 80 mm long score
                        // 1000.05.
                        double score = (sharedEnd ? 1000.0 : 0.0)
                            - bestEndpointGap * 100.0
                            + Math.Min(a.Length, b.Length);
                        // The 1e-9 margin keeps the earlier pair on ties. bestErr records that
                        // pair's error and is not minimised.
                        if (score > bestScore + 1e-9)
                        {
                            bestScore = score;
                            bestErr = errMin;
                            bestI = i;
                            bestJ = j;
                        }
                    }
                }

                if (bestI < 0 || bestJ < 0)
                {
                    PluginLog.WriteLine("SelectEdgePairByAngle: no edge pair forms "
                        + targetDeg.ToString("F1") + "° " + "(+/-" + 0.5 + "°) in '"
                        + SafeViewName(view) + "'");
                    return false;
                }

                EdgeInfo ea = pool[bestI], eb = pool[bestJ];
                // The corner is taken before the selection changes. It stays null only when no
                // endpoint distance could be compared.
                cornerModelMm = ClosestEndpointPair(ea, eb);
                _drawModel.ClearSelection2(true);
                // The first Select4 replaces the selection and the second appends, leaving exactly
                // these two edges selected. Both must succeed.
                bool s1 = ((IEntity)ea.Edge).Select4(false, null);
                bool s2 = ((IEntity)eb.Edge).Select4(true, null);
                PluginLog.WriteLine("SelectEdgePairByAngle: pair found (error="
                    + bestErr.ToString("F2") + "°, " + "gap=" + (MinEndpointGap(ea, eb) * 1000.0).ToString("F2")
                    + "mm), " + "Select4 s1=" + s1 + ", s2=" + s2);
                return s1 && s2;
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("SelectEdgePairByAngle failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>Smallest endpoint-to-endpoint distance between two edges (metres, model space).</summary>
        private static double MinEndpointGap(EdgeInfo a, EdgeInfo b)
        {
            double best = double.MaxValue;
            foreach (double[] pa in new[] { a.Start, a.End })
                foreach (double[] pb in new[] { b.Start, b.End })
                {
                    // Distances are in metres, in model space.
                    double d = Math.Sqrt(Math.Pow(pa[0] - pb[0], 2) + Math.Pow(pa[1] - pb[1], 2) + Math.Pow(pa[2] - pb[2], 2));
                    if (d < best) best = d;
                }
            return best;
        }

        /// <summary>
        /// The two edges' closest endpoint-vertex pair, as a model-space mm
        /// midpoint — typically the angle's own vertex (where the two
        /// measured edges meet).
        /// </summary>
        private static double[] ClosestEndpointPair(EdgeInfo a, EdgeInfo b)
        {
            double best = double.MaxValue;
            double[] bestA = null, bestB = null;
            foreach (double[] pa in new[] { a.Start, a.End })
                foreach (double[] pb in new[] { b.Start, b.End })
                {
                    double d = Math.Sqrt(Math.Pow(pa[0] - pb[0], 2) + Math.Pow(pa[1] - pb[1], 2) + Math.Pow(pa[2] - pb[2], 2));
                    if (d < best) { best = d; bestA = pa; bestB = pb; }
                }
            // Null only when no distance compared below MaxValue, as happens with NaN coordinates.
            if (bestA == null || bestB == null) return null;
            // Converted to mm. Endpoints at x 0.0100 and 0.0102 m give x 10.1 mm.
            return new[] {
                ((bestA[0] + bestB[0]) / 2.0) * 1000.0,
                ((bestA[1] + bestB[1]) / 2.0) * 1000.0,
                ((bestA[2] + bestB[2]) / 2.0) * 1000.0
            };
        }

        /// <summary>
        /// Angle (degrees) SolidWorks actually built for this angular display
        /// dimension, used to verify a placement after it was made; 0 when
        /// it cannot be read.
        /// </summary>
        private double DimensionValueDeg(IDisplayDimension dispDim)
        {
            try
            {
                IDimension d = dispDim.GetDimension2(0);
                if (d == null) return 0.0;
                // Returns 0 when unreadable, so a positive target outside ±0.5° of zero fails
                // verification.
                return DimensionSystemValue(d, true);
            }
            catch { return 0.0; }
        }

        /// <summary>
        /// States an angle nothing could dimension as a plain note below the
        /// view and flags it for human review. A text note, never a length.
        /// </summary>
        private bool PlaceAngleFallbackNote(DimensionPlan dimPlan, IView view)
        {
            try
            {
                double deg = dimPlan.Value ?? 0.0;
                // A text override is stated verbatim. Otherwise the planned value is formatted.
                string text = !string.IsNullOrWhiteSpace(dimPlan.TextOverride)
                    ? dimPlan.TextOverride
                    : FormatAngleText(deg);
                double[] outline = (double[])view.GetOutline();
                double[] pos = (double[])view.Position;
                double noteX = pos[0];
                // Note 12 mm below the outline bottom, or 18 mm below the view position when no
                // outline is available.
                double noteY = (outline != null && outline.Length >= 4)
                    ? outline[1] - 0.012 : pos[1] - 0.018;
                _drawDoc.ActivateView(view.Name);
                _drawModel.ClearSelection2(true);
                INote fNote = (INote)_drawModel.InsertNote(
                    ToSolidWorksNoteText("[ADD DIM MANUALLY] " + text));
                // Returning false lets the caller record a drop reason instead.
                if (fNote == null) return false;
                IAnnotation fAnn = (IAnnotation)fNote.GetAnnotation();
                if (fAnn != null) fAnn.SetPosition(noteX, noteY, 0);
                NeedsHumanReview.Add(new UncertainItem
                {
                    ItemType = "dimension",
                    ItemId = dimPlan.Id,
                    Reason = "The " + text + " angle could not be attached to geometry in any flat "
                        + "view, so it is stated as a note below '" + SafeViewName(view) + "'. Add it as "
                        + "a real angular dimension before release. It was deliberately NOT placed as a "
                        + "linear dimension, which would have shown the angle as a length in millimetres.",
                    Confidence = 0.0
                });
                PluginLog.WriteLine("[DrawAI] AngularDim " + dimPlan.Id + ": no edge pair forms "
                    + "this angle — stated as the note '[ADD DIM MANUALLY] " + text + "' below '"
                    + SafeViewName(view) + "' and flagged for review.");
                return true;
            }
            catch (Exception aEx)
            {
                PluginLog.WriteLine("PlaceAngleFallbackNote failed: " + aEx.Message);
                return false;
            }
        }

        private static string FormatAngleText(double deg)
        {
            // Read it the way a person says it: 30°, not 30.000000°.
            return ((Math.Abs(deg - Math.Round(deg)) < 0.005)
                ? Math.Round(deg).ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                : deg.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture))
                + "°";
        }
    }
}
