/*
 * Applies a plan of drawing corrections to the current SolidWorks sheet and reports how each one
 * went. The constructor builds a name-keyed view map from the caller's views and the sheet's own
 * views, and every action resolves its target view through that map. ApplyCorrection dispatches on
 * the action string. The three batch methods loop over a plan; they differ in whether they return
 * per-action results and whether each action is wrapped in an undo record, checked for
 * regressions, reverted and verified. Failing code calls Fail, which sets a shared reason and
 * retry flag that the batch methods read right after each action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrariLia.Models;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace DrariLia.Core
{
    /// <summary>
    /// One instance serves one drawing document. The view map and the two failure fields are shared
    /// by every action method. A failure reason can therefore only be attributed to a correction
    /// when it is read right after that correction runs, which is what the batch methods do.
    /// </summary>
    public class DrawingModifier
    {
        private readonly ISldWorks _swApp;
        /// <summary>
        /// _drawDoc is used for view activation and sheet queries. _drawModel carries rebuilds,
        /// selection, deletion, note insertion and document preferences for all action methods.
        /// </summary>
        private readonly IDrawingDoc _drawDoc;
        private readonly IModelDoc2 _drawModel;
        /// <summary>
        /// Keyed by IView.Name. The constructor never inserts a null view, and DeleteView removes
        /// entries. Exact lookups use the dictionary's default comparer and so are case-sensitive,
        /// while the substring lookups in FindView and FindViewStrict ignore case.
        /// </summary>
        private readonly Dictionary<string, IView> _viewsByName;

        /// <summary>
        /// Accepted gap, in millimetres, between a newly placed dimension's reading and the
        /// requested value in AddDimension. For a 25.0 request, a reading of 26.0 is kept because
        /// the test is strictly greater than 1.0. A reading of 26.1 is removed.
        /// </summary>
        private const double TOLERANCE_MM = 1.0;
        /// <summary>
        /// Half a millimetre, in metres, for geometric matching. It bounds the radius error of
        /// circular edges (so about ±1 mm on a diameter), the perpendicular distance of edge pairs
        /// and outermost spans. It is also the minimum edge length counted in the outermost-edge
        /// sweep.
        /// </summary>
        private const double TOLERANCE_METERS = 0.0005;

        // Machine-readable reason for the most recent failure. Reset before each
        // correction in ApplyCorrectionsWithResults / ApplyCorrectionsWithVerification
        // so each CorrectionResult carries the cause of *its own* failure,
        // not a stale one from an earlier correction in the batch.
        private string _lastFailureReason;
        /// <summary>
        /// Set only together with the reason by Fail, and false unless a caller passes retryable:
        /// true. Only ApplyCorrectionsWithVerification clears it before each action.
        /// </summary>
        private bool _lastFailureRetryable;

        /// <summary>
        /// Action methods call this on each failure path before returning false. The check methods
        /// also call it to explain a revert or an unverified result. A later call overwrites an
        /// earlier one, so only the last reason set while handling a correction reaches its result.
        /// </summary>
        private void Fail(string reason, bool retryable = false)
        {
            _lastFailureReason = reason;
            _lastFailureRetryable = retryable;
            PluginLog.WriteLine($"[DrawAI] Correction unresolved: {reason}");
        }

        /// <summary>
        /// The keys of createdViews are ignored. Each non-null view is re-keyed by its own Name,
        /// and a later entry with the same Name replaces an earlier one.
        /// </summary>
        public DrawingModifier(
            ISldWorks swApp,
            IDrawingDoc drawDoc,
            IModelDoc2 drawModel,
            Dictionary<string, IView> createdViews)
        {
            _swApp = swApp;
            _drawDoc = drawDoc;
            _drawModel = drawModel;
            _viewsByName = new Dictionary<string, IView>();

            foreach (var kvp in createdViews)
            {
                var v = kvp.Value;
                if (v != null)
                {
                    _viewsByName[v.Name] = v;
                }
            }

            // Also enumerate views actually present on the sheet so that
            // corrections can target views not registered at create-time.
            try
            {
                // Any failure here (no sheet, no views, a COM error) is swallowed, leaving the map
                // with only the create-time views.
                var sheet = (ISheet)_drawDoc.GetCurrentSheet();
                if (sheet != null)
                {
                    var sheetViews = (object[])sheet.GetViews();
                    if (sheetViews != null)
                    {
                        foreach (var sv in sheetViews)
                        {
                            // The ContainsKey guard keeps the create-time object for a name
                            // instead of replacing it with the object the sheet returns. Views
                            // found only on the sheet are added.
                            if (sv is IView siv && !_viewsByName.ContainsKey(siv.Name))
                            {
                                _viewsByName[siv.Name] = siv;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Best effort only
            }
        }

        /// <summary>
        /// True when the view's own model-to-view transform has no axis-aligned plan projection
        /// (the used columns of the 3x3 rotation block have no entry near 1) — i.e.
        /// it is an isometric/pictorial view.
        /// </summary>
        private bool IsPictorialView(IView view)
        {
            try
            {
                // ModelToViewTransform arrives as an object and is cast to IMathTransform to read
                // ArrayData. A missing transform, an array shorter than nine entries, or any
                // exception reports "not pictorial", so AddDimension keeps such a view as a
                // candidate.
                var transform = view?.ModelToViewTransform;
                var a = transform != null ? (double[])((IMathTransform)transform).ArrayData : null;
                if (a == null || a.Length < 9) return false;

                // The rotation occupies the first three columns. For an orthographic projection
                // exactly one element of each used column is ~1; for an axonometric one, none is.
                double colX = Math.Max(Math.Abs(a[0]), Math.Max(Math.Abs(a[3]), Math.Abs(a[6])));
                double colY = Math.Max(Math.Abs(a[1]), Math.Max(Math.Abs(a[4]), Math.Abs(a[7])));
                // Only the first two stride-3 groups are tested. A front view has a 1 in each, so
                // both maxima are 1 and the result is false. A view whose entries all sit near 0.4
                // to 0.8 has both maxima under 0.9 and is reported pictorial.
                return colX < 0.9 || colY < 0.9;
            }
            catch { return false; }
        }

        /// <summary>
        /// The simplest batch: it counts successes, logs an exception for one correction and moves
        /// on to the next, and returns the success count. It records no undo and returns no
        /// results, and it never reads the failure fields.
        /// </summary>
        public int ApplyCorrections(CorrectionPlan plan)
        {
            int applied = 0;

            foreach (var correction in plan.Corrections)
            {
                try
                {
                    bool success = ApplyCorrection(correction);
                    if (success)
                    {
                        applied++;
                    }
                }
                catch (Exception ex)
                {
                    PluginLog.WriteLine($"[DrawAI] Correction failed ({correction.Action}): {ex.Message}");
                }
            }

            // The rebuild runs once after the whole loop rather than after each correction. When
            // nothing succeeded, the drawing is not rebuilt at all.
            if (applied > 0)
            {
                _drawModel.EditRebuild3();
                PluginLog.WriteLine($"[DrawAI] Applied {applied}/{plan.Corrections.Count} corrections");
            }

            return applied;
        }

        /// <summary>
        /// Applies corrections and returns per-action success/failure results.
        /// Does NOT undo changes — callers are responsible for revert logic
        /// when running in an isolated review loop.
        /// </summary>
        public List<CorrectionResult> ApplyCorrectionsWithResults(CorrectionPlan plan)
        {
            // Produces one CorrectionResult per correction, in plan order, whether the action
            // succeeded, failed or threw. Every edit stays in the drawing.
            var results = new List<CorrectionResult>();
            int applied = 0;

            foreach (var correction in plan.Corrections)
            {
                try
                {
                    // Clearing the reason before each call means a failure that never called Fail
                    // is reported as target_not_found rather than with an earlier correction's
                    // reason.
                    _lastFailureReason = null;
                    bool success = ApplyCorrection(correction);
                    if (success) applied++;

                    results.Add(new CorrectionResult
                    {
                        Action = correction.Action,
                        Target = correction.Target ?? "",
                        Value = correction.Value,
                        Success = success,
                        // On failure carry the concrete cause (e.g. dimension_not_found)
                        // so calibration can distinguish a locator miss from
                        // geometry_absent / locator_mismatch instead of one generic
                        // bucket.
                        Reason = success ? "applied" : (_lastFailureReason ?? "target_not_found"),
                        Retryable = !success && _lastFailureRetryable,
                    });
                }
                catch (Exception ex)
                {
                    // A thrown exception becomes a non-retryable result carrying the message and
                    // does not count toward the rebuild.
                    PluginLog.WriteLine($"[DrawAI] Correction failed ({correction.Action}): {ex.Message}");
                    results.Add(new CorrectionResult
                    {
                        Action = correction.Action,
                        Target = correction.Target ?? "",
                        Value = correction.Value,
                        Success = false,
                        Reason = $"exception: {ex.Message}",
                        Retryable = false,
                    });
                }
            }

            // As in ApplyCorrections, a single rebuild follows the loop and is skipped when no
            // correction succeeded.
            if (applied > 0)
            {
                _drawModel.EditRebuild3();
                PluginLog.WriteLine($"[DrawAI] Applied {applied}/{plan.Corrections.Count} corrections");
            }

            return results;
        }

        /// <summary>
        /// Applies corrections with undo recording and per-action revert.
        /// Each correction is wrapped in an Undo checkpoint so that if the
        /// action causes an overlap or geometry issue, the change can be
        /// individually reverted without affecting prior corrections.
        /// </summary>
        public List<CorrectionResult> ApplyCorrectionsWithVerification(
            CorrectionPlan plan, IModelDoc2 drawModel)
        {
            var results = new List<CorrectionResult>();
            int applied = 0;

            // For each correction the order is: overlap baseline, start the undo record, apply,
            // rebuild, check for regressions, verify the effect, close the record. If the action
            // caused an issue, that single record is undone. Only verified actions count as
            // applied.
            foreach (var correction in plan.Corrections)
            {
                try
                {
                    _lastFailureReason = null;
                    // Both fields are reset so each result reads only what this correction's own
                    // action and checks set.
                    _lastFailureRetryable = false;

                    // Capture the overlap state BEFORE this action so a revert
                    // is judged against THIS action's contribution, not the total.
                    double overlapBefore = 0.0;
                    // Only move_view needs a baseline. For other actions overlapBefore stays 0,
                    // and DidCorrectionCauseIssue does not use it.
                    if (correction.Action == "move_view")
                    {
                        var viewNameForOverlapCheck = correction.ViewName ?? correction.Target;
                        // FindView and FindViewStrict both try the exact key first, then the first
                        // case-insensitive substring match over the same map. Whenever MoveView
                        // succeeds, both therefore land on the same view. FindView's extra
                        // fallback to the first view matters only when MoveView fails, and then
                        // the baseline is never used.
                        var norm = FindView(viewNameForOverlapCheck);
                        overlapBefore = WorstOverlapFraction(norm, out _);
                    }

                    // The undo record opens after the baseline query, so only the action's own
                    // edits fall inside the record that EditUndo2(1) may later reverse.
                    drawModel.Extension.StartRecordingUndoObject();

                    // The undo bracket, rebuild and undo use the drawModel argument, while the
                    // action edits through the constructor's _drawModel. The two are therefore
                    // expected to be the same document.
                    bool success = ApplyCorrection(correction);

                    if (success)
                    {
                        // Rebuilding before the checks lets the outlines, positions and display
                        // modes they read reflect the edit just made. Because verified is computed
                        // as causedIssue || VerifyCorrectionEffect, verification is skipped once
                        // an issue is found; the revert branch takes over in that case.
                        drawModel.EditRebuild3();

                        // Check if the correction caused new overlaps
                        bool causedIssue = DidCorrectionCauseIssue(correction, overlapBefore);

                        // Positive outcome check: a command that returns success
                        // but leaves the drawing untouched is not an applied fix,
                        // so the plugin never claims one.
                        bool verified = causedIssue || VerifyCorrectionEffect(correction);

                        // The record is committed before the revert decision. Reverting then means
                        // undoing exactly this one committed record.
                        drawModel.Extension.FinishRecordingUndoObject2(
                            "DrawAI: " + correction.Action, true /* commit */);

                        // EditUndo2(1) reverses the record just closed, and the second rebuild
                        // refreshes the sheet. The reason comes from DidCorrectionCauseIssue's
                        // Fail (reverted_off_sheet, reverted_overlap_worse or
                        // reverted_negative_position) when it set one.
                        if (causedIssue)
                        {
                            // Revert this single action
                            drawModel.EditUndo2(1);
                            drawModel.EditRebuild3();

                            PluginLog.WriteLine(
                                $"[DrawAI] Correction REVERTED ({correction.Action}, " +
                                $"value={correction.Value}): caused overlap/issue");

                            results.Add(new CorrectionResult
                            {
                                Action = correction.Action,
                                Target = correction.Target ?? "",
                                Value = correction.Value,
                                Success = false,
                                Reason = _lastFailureReason ?? "reverted_caused_issue",
                                Retryable = _lastFailureRetryable,
                            });
                        }
                        else if (!verified)
                        {
                            // The command succeeded but produced no verifiable change.
                            // The recorded undo is kept.
                            results.Add(new CorrectionResult
                            {
                                Action = correction.Action,
                                Target = correction.Target ?? "",
                                Value = correction.Value,
                                Success = false,
                                Reason = _lastFailureReason ?? "applied_but_unverified",
                                Retryable = false,
                            });
                        }
                        else
                        {
                            // Only this branch increments applied. A reverted action and an
                            // unverified one both yield Success = false, although the unverified
                            // action's edit stays in the drawing.
                            applied++;

                            results.Add(new CorrectionResult
                            {
                                Action = correction.Action,
                                Target = correction.Target ?? "",
                                Value = correction.Value,
                                Success = true,
                                Reason = "applied_verified",
                                Retryable = false,
                            });
                        }
                    }
                    else
                    {
                        // Close the recording when no change was made
                        drawModel.Extension.FinishRecordingUndoObject2(
                            "DrawAI: " + correction.Action + " (no target)", true);

                        // The record is closed even when the action reports failure, so the next
                        // correction's StartRecordingUndoObject begins a fresh record. The label
                        // says "(no target)" whatever the actual reason.
                        results.Add(new CorrectionResult
                        {
                            Action = correction.Action,
                            Target = correction.Target ?? "",
                            Value = correction.Value,
                            Success = false,
                            Reason = _lastFailureReason ?? "target_not_found",
                            Retryable = _lastFailureRetryable,
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Ensure recording is finished even on exception
                    try
                    {
                        // The record is closed inside its own try, so a second failure while
                        // closing cannot escape the loop and stop the remaining corrections.
                        drawModel.Extension.FinishRecordingUndoObject2(
                            "DrawAI: " + correction.Action + " (failed)", true);
                    }
                    catch { }

                    PluginLog.WriteLine($"[DrawAI] Correction failed ({correction.Action}): {ex.Message}");
                    results.Add(new CorrectionResult
                    {
                        Action = correction.Action,
                        Target = correction.Target ?? "",
                        Value = correction.Value,
                        Success = false,
                        Reason = $"exception: {ex.Message}",
                        Retryable = false,
                    });
                }
            }

            // No closing rebuild is needed here, because each successful action was already
            // rebuilt right after it ran.
            if (applied > 0)
            {
                PluginLog.WriteLine($"[DrawAI] Applied {applied}/{plan.Corrections.Count} corrections (with verification)");
            }

            return results;
        }

        /// <summary>
        /// Retrieves the current sheet's size in metres. Returns false if the
        /// sheet cannot be resolved.
        /// </summary>
        private bool TryGetSheetSizeMeters(out double widthM, out double heightM)
        {
            // Both outputs start at zero, so a false return always leaves 0 × 0.
            widthM = 0;
            heightM = 0;
            try
            {
                var sheet = (ISheet)_drawDoc.GetCurrentSheet();
                if (sheet == null) return false;

                // ISheet.GetSize is tried first; GetProperties2, which returns
                // width/height at known indices, is the fallback.
                double width = 0, height = 0;
                try
                {
                    // GetSize is accepted only when both values are positive. A zero, or an
                    // exception, falls through to GetProperties2.
                    sheet.GetSize(ref width, ref height);
                    if (width > 0 && height > 0)
                    {
                        widthM = width;
                        heightM = height;
                        return true;
                    }
                }
                catch { }

                var props = (double[])sheet.GetProperties2();
                // Sheet props: [5]=width(m), [6]=height(m).
                if (props != null && props.Length >= 7 && props[5] > 0 && props[6] > 0)
                {
                    widthM = props[5];
                    heightM = props[6];
                    return true;
                }
            }
            catch { }
            // A null sheet, an exception or non-positive sizes give false. Callers then skip
            // clamping in ComputeAddPosition, skip the off-sheet check, pass verification, or use
            // the A3 fallback in MoveHoleTable.
            return false;
        }

        /// <summary>
        /// Largest overlap between `view`'s outline and another model view's
        /// outline, as a 0..1 fraction of the smaller of the two areas; reports
        /// which view the worst overlap is with. Pure query — no edit issued.
        /// </summary>
        private double WorstOverlapFraction(IView view, out string worstOther)
        {
            worstOther = null;
            double worst = 0;
            if (view == null) return 0;
            double[] outline;
            // GetOutline gives the view's bounding box on the sheet as xmin, ymin, xmax, ymax in
            // metres. An unreadable outline counts as no overlap.
            try { outline = (double[])view.GetOutline(); } catch { return 0; }
            if (outline == null || outline.Length < 4) return 0;

            // The 1e-9 floor keeps a zero-area outline from dividing by zero further down.
            double thisArea = Math.Max((outline[2] - outline[0]) * (outline[3] - outline[1]), 1e-9);
            foreach (var kvp in _viewsByName)
            {
                // The view is compared with every other entry in the map, pictorial views
                // included. Views whose outline cannot be read are skipped.
                if (kvp.Value == view || kvp.Value == null) continue;
                double[] other;
                try { other = (double[])kvp.Value.GetOutline(); } catch { continue; }
                if (other == null || other.Length < 4) continue;

                double xOverlap = Math.Min(outline[2], other[2]) - Math.Max(outline[0], other[0]);
                double yOverlap = Math.Min(outline[3], other[3]) - Math.Max(outline[1], other[1]);
                // Boxes that only touch or are apart give a non-positive extent on some axis and
                // are skipped, so a result of 0 means no overlap at all.
                if (xOverlap <= 0 || yOverlap <= 0) continue;

                double otherArea = Math.Max((other[2] - other[0]) * (other[3] - other[1]), 1e-9);
                // The fraction is taken against the smaller box. For example, a 100×50 mm view and
                // a 40×40 mm view overlapping by 20×40 mm give 800 / min(5000, 1600) = 0.5,
                // meaning half of the small view is covered.
                double fraction = (xOverlap * yOverlap) / Math.Min(thisArea, otherArea);
                // The comparison is strictly greater, so on a tie the view met first in map order
                // is reported.
                if (fraction > worst)
                {
                    worst = fraction;
                    worstOther = kvp.Key;
                }
            }
            return worst;
        }

        /// <summary>
        /// Positive outcome check. Returns true when the drawing actually
        /// changed in the verifiable way the action was meant to produce;
        /// false when the command reported success but left the drawing
        /// untouched (a no-op fix).
        ///
        /// Read-only: issues no edit commands, only queries state.
        /// </summary>
        private bool VerifyCorrectionEffect(CorrectionAction correction)
        {
            try
            {
                // Only set_display_style and move_hole_table get a positive check. Every other
                // action passes by default once its command reports success.
                switch (correction.Action)
                {
                    case "set_display_style":
                    {
                        int expected;
                        // This style-to-mode mapping must stay identical to SetDisplayStyle's.
                        // SetDisplayStyle already rejects any other style, so on the verification
                        // path the default branch is not reached.
                        switch ((correction.DisplayStyle ?? "").Trim().ToLowerInvariant())
                        {
                            case "hidden_line":          expected = (int)swDisplayMode_e.swHIDDEN_GREYED; break;
                            case "hidden_line_removed":  expected = (int)swDisplayMode_e.swHIDDEN; break;
                            case "shaded":               expected = (int)swDisplayMode_e.swSHADED_EDGES; break;
                            case "wireframe":            expected = (int)swDisplayMode_e.swWIREFRAME; break;
                            default: return true; // unknown mode => trust the command
                        }

                        // When a view is named it IS the subject - nothing else counts.
                        // Unnamed corrections fall back to checking every view.
                        IEnumerable<IView> subjects;
                        // A named view that no longer resolves yields a single null subject, which
                        // the loop skips, so the check then passes.
                        if (!string.IsNullOrWhiteSpace(correction.ViewName))
                        {
                            subjects = new[] { FindViewStrict(correction.ViewName) };
                        }
                        else
                        {
                            subjects = _viewsByName.Values;
                        }

                        foreach (var curView in subjects)
                        {
                            if (curView == null) continue;
                            // The first subject view not reporting the expected mode fails
                            // verification. The reported mode is read again for the message.
                            if (curView.GetDisplayMode() != expected)
                            {
                                Fail(
                                    $"unverified_display_style: '{curView.Name}' still reports " +
                                    $"display mode {curView.GetDisplayMode()} rather than " +
                                    $"{expected} ({correction.DisplayStyle}).");
                                return false;
                            }
                        }
                        return true;
                    }

                    case "move_hole_table":
                    {
                        // Check where the table ACTUALLY is now, against the sheet it is
                        // on: a table within 10mm of any sheet edge is not verified.
                        double sheetWidth, sheetHeight;
                        // With no readable sheet size the position cannot be judged, so the move
                        // is accepted.
                        if (!TryGetSheetSizeMeters(out sheetWidth, out sheetHeight)) return true;

                        // FindHoleTables is given the same ViewName MoveHoleTable used, so the
                        // tables come back in the same order. Tables without a readable position
                        // are skipped, and if none has one the move is accepted.
                        foreach (var table in FindHoleTables(correction.ViewName))
                        {
                            var pos = (table as ITableAnnotation)?.GetAnnotation()?.GetPosition() as double[];
                            if (pos == null || pos.Length < 2) continue;

                            // MoveHoleTable clamps to 15 mm inside each edge. On a 420×297 mm
                            // sheet a moved table therefore sits within 15–405 × 15–282 mm. The
                            // check fails only below 10 mm or beyond 410/287 mm, a band that a
                            // table placed by that clamp does not reach.
                            bool unmoved = pos[0] < 0.010 || pos[1] < 0.010;
                            bool offSheet = pos[0] > sheetWidth - 0.010 ||
                                            pos[1] > sheetHeight - 0.010;
                            if (unmoved || offSheet)
                            {
                                Fail(
                                    $"unverified_hole_table: table is at " +
                                    $"({pos[0] * 1000:F0}, {pos[1] * 1000:F0})mm, outside the " +
                                    $"{sheetWidth * 1000:F0}x{sheetHeight * 1000:F0}mm border.");
                                return false;
                            }
                            // Only the first table with a position is judged, matching
                            // MoveHoleTable, which moves only the first table it can reach.
                            break; // The first table found is the one this targeted.
                        }
                        return true;
                    }

                    default:
                        return true;
                }
            }
            catch
            {
                // A failed verification query is not evidence the correction
                // failed — never undo on the back of one.
                return true;
            }
        }

        /// <summary>
        /// Checks whether a single correction introduced geometry problems.
        /// Checks view overlaps and the sheet boundary after a move_view
        /// correction, and negative positions after a move_dimension correction.
        /// </summary>
        /// <param name="overlapBefore">Worst view-overlap fraction measured
        /// immediately before this action ran. For move_view the action only
        /// counts as a regression when it makes the overlap worse than this.</param>
        private bool DidCorrectionCauseIssue(CorrectionAction correction, double overlapBefore)
        {
            try
            {
                // For move_view the view is found again by the same name rule, and its outline
                // after the rebuild is tested first against the sheet, then against the overlap
                // baseline.
                if (correction.Action == "move_view")
                {
                    var view = FindView(correction.ViewName ?? correction.Target);
                    // An unresolvable view or unreadable outline is not treated as a regression,
                    // so the move is kept.
                    if (view == null) return false;

                    var outline = (double[])view.GetOutline();
                    if (outline == null || outline.Length < 4) return false;

                    // Off-sheet check: SolidWorks will accept a view position
                    // outside the sheet boundary.
                    //
                    // Pure query — reads the sheet size; no edit issued.
                    if (TryGetSheetSizeMeters(out double sheetW, out double sheetH))
                    {
                        // One millimetre of slack on each edge. On a 420×297 mm sheet an outline
                        // ending at 420.5 mm is kept, one ending at 422 mm is reverted. Without a
                        // readable sheet size this check is skipped.
                        if (outline[0] < -0.001 || outline[1] < -0.001 ||
                            outline[2] > sheetW + 0.001 || outline[3] > sheetH + 0.001)
                        {
                            Fail(
                                $"reverted_off_sheet: '{view.Name}' would occupy " +
                                $"[{outline[0] * 1000:F0},{outline[1] * 1000:F0} -> " +
                                $"{outline[2] * 1000:F0},{outline[3] * 1000:F0}]mm which " +
                                $"leaves the {sheetW * 1000:F0}x{sheetH * 1000:F0}mm sheet");
                            return true;
                        }
                    }

                    double overlapAfter = WorstOverlapFraction(view, out string worstOther);

                    // Revert only when THIS move made the overlap worse. A
                    // material overlap that predates the move reflects the
                    // drawing's own crowded layout.
                    if (overlapAfter > overlapBefore + 0.05)
                    {
                        // The overlap must rise by more than 5 percentage points to count. With a
                        // baseline of 0.10, an overlap of 0.14 after the move is kept and 0.16 is
                        // reverted; a baseline of 0 tolerates up to 0.05.
                        Fail(
                            $"reverted_overlap_worse: '{view.Name}' overlap with " +
                            $"'{worstOther}' rose from {overlapBefore * 100:F0}% to " +
                            $"{overlapAfter * 100:F0}%");
                        return true;
                    }

                    // Be explicit about why a move was judged fine.
                    PluginLog.WriteLine(
                        $"[DrawAI] move_view '{view.Name}' kept: overlap " +
                        $"{overlapBefore * 100:F0}% -> {overlapAfter * 100:F0}%");
                }
                else if (correction.Action == "move_dimension")
                {
                    // Revert any move that lands a dimension at negative coordinates.
                    if (correction.NewX < 0 || correction.NewY < 0)
                    {
                        // This tests the coordinates the correction requested, in millimetres, not
                        // the dimension's measured position after the move.
                        Fail(
                            $"reverted_negative_position: target ({correction.NewX:F1}, " +
                            $"{correction.NewY:F1})mm is off-sheet");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception inside a check is logged and the correction is treated as causing
                // no issue, so it is kept.
                PluginLog.WriteLine($"[DrawAI] DidCorrectionCauseIssue check error: {ex.Message}");
            }

            return false;
        }

        public bool ApplyCorrection(CorrectionAction correction)
        {
            // Matching is exact and case-sensitive on the action string. Called directly, this
            // performs no rebuild and records no undo; the batch methods add those around it.
            switch (correction.Action)
            {
                case "move_view":
                    return MoveView(correction);

                case "move_dimension":
                    return MoveDimension(correction);

                case "delete_dimension":
                    return DeleteDimension(correction);

                case "add_dimension":
                    return AddDimension(correction);

                case "delete_annotation":
                    return DeleteAnnotation(correction);

                case "add_note":
                    return AddNote(correction);

                case "set_display_style":
                    return SetDisplayStyle(correction);

                case "set_line_weight":
                    return SetLineWeight(correction);

                case "move_hole_table":
                    return MoveHoleTable(correction);

                case "move_balloon":
                    // The action "move_balloon" is handled by MoveBalloons, which declutters whole
                    // views rather than moving one balloon.
                    return MoveBalloons(correction);

                case "delete_view":
                    return DeleteView(correction);

                default:
                    Fail(
                        $"unsupported_action: '{correction.Action}' is not an action the " +
                        $"plugin can execute. Valid: move_view, move_dimension, " +
                        $"delete_dimension, add_dimension, delete_annotation, add_note, " +
                        $"set_display_style, set_line_weight, move_hole_table, move_balloon, " +
                        $"delete_view.");
                    return false;
            }
        }

        private bool MoveView(CorrectionAction correction)
        {
            // ViewName takes precedence; Target is used only when ViewName is null.
            string targetName = correction.ViewName ?? correction.Target;
            if (string.IsNullOrEmpty(targetName))
            {
                Fail("move_view_no_view_name: correction supplied neither view_name nor target");
                return false;
            }

            // Strict resolution: an exact name wins outright; otherwise the
            // first substring match. A name that matches nothing fails instead
            // of falling back to an arbitrary view.
            var view = FindViewStrict(targetName);
            if (view == null)
            {
                Fail(
                    $"view_not_found: no view named '{targetName}' on this sheet " +
                    $"(available: {string.Join(", ", _viewsByName.Keys)})");
                return false;
            }

            // Corrections carry sheet coordinates in millimetres, while the API works in metres.
            double newXMeters = correction.NewX / 1000.0;
            double newYMeters = correction.NewY / 1000.0;

            // Only when both coordinates are non-positive is the move refused. With one positive
            // coordinate, only that axis moves: NewX = 150, NewY = 0 gives x = 0.150 m and keeps
            // the current y.
            if (newXMeters <= 0 && newYMeters <= 0)
            {
                Fail(
                    $"move_view_no_destination: new_x/new_y were ({correction.NewX:F1}, " +
                    $"{correction.NewY:F1})mm — a move needs a positive sheet coordinate");
                return false;
            }

            var currentPos = (double[])view.Position;
            double x = newXMeters > 0 ? newXMeters : currentPos[0];
            double y = newYMeters > 0 ? newYMeters : currentPos[1];

            // The position is assigned as a new two-element array in metres, then read back.
            view.Position = new[] { x, y };

            // Verify SolidWorks actually kept the position. Aligned projected
            // views snap back into alignment and silently ignore an explicit move.
            var afterPos = (double[])view.Position;
            // The position counts as kept only if both coordinates read back within 1e-6 m (0.001
            // mm) of the request.
            bool stuck = afterPos != null && afterPos.Length >= 2 &&
                         Math.Abs(afterPos[0] - x) < 1e-6 &&
                         Math.Abs(afterPos[1] - y) < 1e-6;

            // A single retry: the alignment is removed and the position set again. Errors from
            // either call are swallowed, and the read-back decides the result.
            if (!stuck)
            {
                // Retry once after removing the view's alignment.
                try { view.RemoveAlignment(); } catch { }
                try { view.Position = new[] { x, y }; } catch { }

                afterPos = (double[])view.Position;
                stuck = afterPos != null && afterPos.Length >= 2 &&
                        Math.Abs(afterPos[0] - x) < 1e-6 &&
                        Math.Abs(afterPos[1] - y) < 1e-6;
            }

            // Failing after the retry is reported as non-retryable, since the same request would
            // snap back again.
            if (!stuck)
            {
                Fail(
                    $"move_view_constrained: '{view.Name}' is an aligned projected view and " +
                    $"SolidWorks snapped it back to ({(afterPos != null && afterPos.Length > 0 ? afterPos[0] * 1000 : 0):F1}, " +
                    $"{(afterPos != null && afterPos.Length > 1 ? afterPos[1] * 1000 : 0):F1})mm instead of the " +
                    $"requested ({x * 1000:F1}, {y * 1000:F1})mm. Fix the layout upstream, " +
                    "not by moving this view.");
                return false;
            }

            PluginLog.WriteLine($"[DrawAI] Moved view '{view.Name}' to ({x * 1000:F1}, {y * 1000:F1})mm");
            return true;
        }

        private bool MoveDimension(CorrectionAction correction)
        {
            string viewName = correction.ViewName;
            // Only ViewName is consulted; Target is not. A correction without a resolvable
            // ViewName fails with view_not_found before any search.
            var view = FindViewStrict(viewName);

            if (view == null)
            {
                Fail($"view_not_found: no view named '{viewName}' (available: {string.Join(", ", _viewsByName.Keys)})");
                return false;
            }

            // The view is activated before the dimension search and before its position is
            // changed.
            _drawDoc.ActivateView(view.Name);

            // Identity-only: two dimensions of the same value may sit side by
            // side, so value+nearest could move the wrong one. See FindDimensionByIdentity.
            var targetDim = FindDimensionByIdentity(view, correction, requireBothIdentifiers: false);

            // Refuse to guess instead of silently moving the wrong dimension.
            if (targetDim == null)
            {
                // With requireBothIdentifiers false, either DimensionId or MeasurandKey is enough
                // to search, and SpecificationKey narrows the match only when supplied.
                Fail(
                    $"dimension_not_identified: could not locate the dimension to move in " +
                    $"'{view.Name}'. dimension_id='{correction.DimensionId}' " +
                    $"measurand_key='{correction.MeasurandKey}'. The backend must resolve a " +
                    $"dimension_ref from the snapshot before sending this correction.");
                return false;
            }

            double newXMeters = correction.NewX / 1000.0;
            double newYMeters = correction.NewY / 1000.0;

            // One positive coordinate is enough. The other axis keeps the current position, or 0
            // if none can be read: NewX = 0, NewY = 55 keeps x and sets y to 0.055 m. True is
            // returned once SetPosition2 has been issued.
            if (newXMeters > 0 || newYMeters > 0)
            {
                double[] currentPos = (double[])targetDim.GetPosition();
                double x = newXMeters > 0 ? newXMeters : (currentPos != null ? currentPos[0] : 0);
                double y = newYMeters > 0 ? newYMeters : (currentPos != null ? currentPos[1] : 0);
                targetDim.SetPosition2(x, y, 0);
                return true;
            }

            Fail($"move_dimension_no_destination: new_x/new_y were ({correction.NewX:F1}, {correction.NewY:F1})mm");
            return false;
        }

        private bool DeleteDimension(CorrectionAction correction)
        {
            string viewName = correction.ViewName;
            // An unresolved view is not fatal here; the search below falls back to every view on
            // the map.
            var view = FindViewStrict(viewName);

            // Refuse to guess instead of deleting the wrong dimension. Only the
            // backend can supply a dimension_ref derived from the pre-review
            // snapshot, so a correction without the full identity tuple is
            // rejected outright.
            if (string.IsNullOrWhiteSpace(correction.DimensionId) ||
                string.IsNullOrWhiteSpace(correction.MeasurandKey) ||
                string.IsNullOrWhiteSpace(correction.SpecificationKey))
            {
                Fail(
                    $"delete_dimension_unidentified: refused without dimension_id + " +
                    $"measurand_key + specification_key. The reviewer cannot supply these; " +
                    $"the backend must resolve them from the snapshot (dimension_ref) before " +
                    $"forwarding a delete_dimension correction.");
                return false;
            }

            IAnnotation targetDim = null;

            if (view != null)
            {
                // The named view is activated before its annotations are searched, and only that
                // view's annotations are examined in this step.
                _drawDoc.ActivateView(view.Name);
                // A graph duplicate carries the same value and specification as
                // its twin; only the dimension_id tells them apart.
                targetDim = FindDimensionByIdentity(
                    view,
                    correction,
                    requireBothIdentifiers: true);
            }

            if (targetDim == null)
            {
                // Fallback scan over every other view, skipping the named one already searched.
                // The first match wins, and its view is activated before selection.
                foreach (var kvp in _viewsByName)
                {
                    if (view != null && kvp.Value == view) continue;
                    targetDim = FindDimensionByIdentity(
                        kvp.Value,
                        correction,
                        requireBothIdentifiers: true);
                    if (targetDim != null)
                    {
                        _drawDoc.ActivateView(kvp.Value.Name);
                        break;
                    }
                }
            }

            if (targetDim != null)
            {
                // Select3(false, ...) replaces any existing selection, so EditDelete removes only
                // this dimension. A refused selection is reported as non-retryable.
                if (targetDim.Select3(false, null))
                {
                    _drawModel.EditDelete();
                    return true;
                }
                Fail($"dimension_select_failed: SolidWorks refused to select dimension '{correction.DimensionId}' for deletion");
                return false;
            }

            Fail($"dimension_not_found: no dimension with id '{correction.DimensionId}' and the given specification exists on this sheet — it may already have been deleted by the pre-review dedup pass.");
            return false;
        }

        private bool AddDimension(CorrectionAction correction)
        {
            string viewName = correction.ViewName;
            var view = FindViewStrict(viewName);

            // An unresolved name only logs a message; the sweep over all views still runs.
            if (view == null && !string.IsNullOrWhiteSpace(viewName))
            {
                PluginLog.WriteLine($"[DrawAI] AddDimension: view '{viewName}' not found; searching all views");
            }

            // A non-positive value is refused, because every geometry matcher below compares
            // against it.
            if (correction.Value <= 0)
            {
                Fail(
                    $"add_dimension_no_value: target='{correction.Target}' carried no " +
                    $"measurable value, so no geometry can be matched. Supply the mm value.");
                return false;
            }

            var diagnostics = new List<string>();

            // The view the reviewer named is tried first.
            var candidateViews = new List<IView>();
            // The named view goes first and is not subject to the pictorial filter, which applies
            // only to the views added in the sweep.
            if (view != null) candidateViews.Add(view);

            // Pictorial views are excluded from the sweep: their model-to-view
            // transform is isometric, so a matched edge pair would not measure
            // the requested distance.
            foreach (var kvp in _viewsByName)
            {
                if (kvp.Value == null) continue;
                // The Any check keeps the named view from being added a second time.
                if (candidateViews.Any(v => v == kvp.Value)) continue;
                if (IsPictorialView(kvp.Value))
                {
                    diagnostics.Add($"{kvp.Value.Name}: skipped, isometric/pictorial view (foreshortened — a matched edge pair would not measure the requested distance)");
                    continue;
                }
                candidateViews.Add(kvp.Value);
            }

            // The list is empty only when no view was named or resolved and every view on the map
            // is null or pictorial.
            if (candidateViews.Count == 0)
            {
                Fail("no_views_on_sheet: the sheet has no views to dimension");
                return false;
            }

            // Views are tried in list order, and the first one whose placed dimension reads the
            // requested value wins. Each failed path adds a line to the diagnostics.
            for (int pathIndex = 0; pathIndex < candidateViews.Count; pathIndex++)
            {
                var candidateView = candidateViews[pathIndex];
                // Records whether the success came from the reviewer's named view, which decides
                // the note in the log.
                bool namedPath = candidateView == view;
                try
                {
                    _drawDoc.ActivateView(candidateView.Name);
                    // The selection is cleared so that only the entities chosen by
                    // SelectGeometryForValue feed AddDimension2.
                    _drawModel.ClearSelection2(true);

                    if (!SelectGeometryForValue(candidateView, correction, out string how))
                    {
                        diagnostics.Add($"{candidateView.Name}: {how}");
                        continue;
                    }

                    double dimX, dimY;
                    ComputeAddPosition(candidateView, correction, out dimX, out dimY);

                    IDisplayDimension display = null;
                    try
                    {
                        // AddDimension2 dimensions the current selection with its text at the
                        // computed sheet point in metres.
                        display = (IDisplayDimension)_drawModel.AddDimension2(dimX, dimY, 0);
                    }
                    catch (Exception addEx)
                    {
                        diagnostics.Add($"{candidateView.Name}: AddDimension2 threw ({addEx.Message})");
                        continue;
                    }

                    if (display == null)
                    {
                        diagnostics.Add($"{candidateView.Name}: AddDimension2 returned null after {how}");
                        continue;
                    }

                    // The created dimension must actually read the requested value;
                    // otherwise the wrong geometry was matched and it is removed again.
                    double placedValue = ReadPlacedDimensionMm(display);
                    // A reading of 0 (unreadable) or one more than 1 mm off means the wrong
                    // geometry was matched. Requesting 25.0 mm, a reading of 25.8 is kept and 26.2
                    // is removed before the next view is tried.
                    if (placedValue <= 0 || Math.Abs(placedValue - correction.Value) > TOLERANCE_MM)
                    {
                        DeletePlacedDimension(display);
                        diagnostics.Add(
                            $"{candidateView.Name}: matched via {how} but the created " +
                            $"dimension read {placedValue:F2}mm, not the requested " +
                            $"{correction.Value:F2}mm (removed)");
                        continue;
                    }

                    PluginLog.WriteLine($"[DrawAI] AddDimension: placed {placedValue:F2}mm in '{candidateView.Name}' " + $"via {how}" +
                        (namedPath ? "" : $" (reviewer named '{viewName}')"));
                    return true;
                }
                catch (Exception ex)
                {
                    // An exception in one view is recorded and the sweep continues with the next
                    // candidate.
                    diagnostics.Add($"{candidateView.Name}: {ex.Message}");
                }
            }

            // Non-retryable, with every view's diagnostic joined. This is the only message
            // reporting that no view could produce the value.
            Fail(
                $"geometry_absent: no edge or edge-pair measuring {correction.Value:F2}mm " +
                $"exists in ANY view (target='{correction.Target}', type='{correction.Type}', " +
                $"reviewer named '{viewName}'). Tried — {string.Join(" | ", diagnostics)}. " +
                $"Do NOT re-request this dimension; the measurement is not projectable here.");
            return false;
        }

        /// <summary>
        /// Selects the geometry that a dimension of the correction's type and value
        /// measures, returning a short human-readable description of what was chosen.
        ///
        /// Tried in order: a circular edge of that diameter when the label implies
        /// a diameter; a parallel edge pair that far apart; a circular edge of that
        /// diameter otherwise; the outermost edges when their span matches.
        /// </summary>
        private bool SelectGeometryForValue(IView view, CorrectionAction correction, out string how)
        {
            // Target and Type are lower-cased once, so the substring and equality tests below are
            // case-insensitive.
            string target = (correction.Target ?? "").ToLowerInvariant();
            string type = (correction.Type ?? "").ToLowerInvariant();
            double value = correction.Value;

            // These are plain substring tests. Target "Ø12 bore" matches on "bore", and "dia" also
            // matches inside words such as "radial" or "median".
            bool looksLikeDiameter = target.Contains("dia") || target.Contains("hole") ||
                                     target.Contains("bore") || type == "diameter" ||
                                     type == "radial" || type == "hole_callout";

            // A diameter-like label tries a circle first. Target "width" with a value of 20
            // instead tries a parallel pair first, then a 20 mm circle, then the outermost spans.
            if (looksLikeDiameter && SelectCircularEdgeByDiameter(view, value))
            {
                how = $"circular edge dia {value:F2}mm";
                return true;
            }

            // A linear distance is matched ONLY to edges that genuinely measure it.
            if (SelectLinearEdgePairByDistance(view, value))
            {
                // This branch includes the edge-on circle pairs that
                // SelectLinearEdgePairByDistance falls back to.
                how = $"parallel edge pair {value:F2}mm apart";
                return true;
            }

            if (!looksLikeDiameter && SelectCircularEdgeByDiameter(view, value))
            {
                how = $"circular edge dia {value:F2}mm";
                return true;
            }

            // The Y axis is tried before X. Either axis succeeds only when the outermost span
            // equals the value.
            foreach (var axis in new[] { "y", "x" })
            {
                if (SelectOutermostEdgesIfSpanMatches(view, axis, value))
                {
                    how = $"outermost edges (verified {value:F2}mm span on {axis})";
                    return true;
                }
            }

            // On failure, how carries the reason AddDimension records in its diagnostics.
            how = $"no circular edge, parallel pair, or overall span measuring {value:F2}mm";
            return false;
        }

        /// <summary>
        /// Last-resort overall SIZE (length/width/height): select the two edges at
        /// the extremes of visible geometry along the requested axis — but ONLY when
        /// that span equals the target value. This refuses to invent a dimension
        /// when no geometry spans the value.
        /// </summary>
        private bool SelectOutermostEdgesIfSpanMatches(IView view, string axis, double expectedMm)
        {
            try
            {
                var visibleEdges = GetViewEdges(view);
                if (visibleEdges == null || visibleEdges.Length == 0) return false;

                // "x" or "width" selects the first coordinate; anything else, including "y",
                // selects the second.
                int axisIdx = (axis == "x" || axis == "width") ? 0 : 1;
                var candidates = new List<IEdge>();
                var edgeMidValues = new Dictionary<IEdge, double>();

                foreach (var obj in visibleEdges)
                {
                    if (!(obj is IEdge edge)) continue;
                    var curve = (ICurve)edge.GetCurve();
                    if (curve == null || !curve.IsLine()) continue;
                    var sv = (IVertex)edge.GetStartVertex();
                    var ev = (IVertex)edge.GetEndVertex();
                    if (sv == null || ev == null) continue;
                    var p1 = (double[])sv.GetPoint();
                    var p2 = (double[])ev.GetPoint();
                    if (p1 == null || p2 == null || p1.Length < 2 || p2.Length < 2) continue;

                    // Length uses only the first two coordinates of each vertex. Edges under 0.5
                    // mm are dropped.
                    double len = Math.Sqrt(Math.Pow(p1[0] - p2[0], 2) + Math.Pow(p1[1] - p2[1], 2));
                    if (len < TOLERANCE_METERS) continue;

                    // Edges are ranked by their midpoint along the axis. For an edge lying across
                    // the axis, that midpoint is simply its position on the axis.
                    double mid = (p1[axisIdx] + p2[axisIdx]) / 2.0;
                    candidates.Add(edge);
                    edgeMidValues[edge] = mid;
                }

                if (candidates.Count < 2) return false;
                candidates.Sort((a, b) => edgeMidValues[a].CompareTo(edgeMidValues[b]));
                var minEdge = candidates[0];
                var maxEdge = candidates[candidates.Count - 1];
                // If the smallest and largest midpoints belong to the same edge, there is no span
                // to measure.
                if (minEdge == maxEdge) return false;

                // The span is the distance between the lowest and highest midpoint. Midpoints at
                // 0.010 and 0.070 m give 0.060 m, which matches a 60 mm request but not a 61 mm
                // one, with the 0.5 mm tolerance.
                double spanM = Math.Abs(edgeMidValues[maxEdge] - edgeMidValues[minEdge]);
                double targetM = expectedMm / 1000.0;
                if (Math.Abs(spanM - targetM) > TOLERANCE_METERS) return false;

                _drawModel.ClearSelection2(true);
                // The first Select4 replaces the selection and the second appends to it, leaving
                // exactly the two edges for AddDimension2.
                bool s1 = ((IEntity)minEdge).Select4(false, null);
                bool s2 = ((IEntity)maxEdge).Select4(true, null);
                return s1 && s2;
            }
            catch { return false; }
        }

        /// <summary>
        /// Where a dimension goes. An explicit new_x/new_y from the model always
        /// wins; otherwise the dimension is pushed past the requested side of the
        /// view (above/below along Y, left/right along X).
        /// </summary>
        private void ComputeAddPosition(IView view, CorrectionAction correction, out double dimX, out double dimY)
        {
            // This 30 mm offset is what "above", "below", "left" and "right" add to the view's
            // position.
            const double M = 0.03; // clearance beyond the view position, metres

            var viewPos = (double[])view.Position;
            // The view's position is the base point. If it cannot be read, 0.1 m stands in for
            // each missing coordinate.
            dimX = (viewPos != null && viewPos.Length > 0) ? viewPos[0] : 0.1;
            dimY = (viewPos != null && viewPos.Length > 1) ? viewPos[1] : 0.1;

            // Placement strings are matched exactly and case-sensitively; any other value leaves
            // the point at the view position. A view at (0.20, 0.15) m with "above" gives (0.20,
            // 0.18).
            switch (correction.Placement)
            {
                case "above": dimY += M; break;
                case "below": dimY -= M; break;
                case "left":  dimX -= M; break;
                case "right": dimX += M; break;
            }

            // An explicit positive coordinate replaces the computed one on that axis only.
            if (correction.NewX > 0) dimX = correction.NewX / 1000.0;
            if (correction.NewY > 0) dimY = correction.NewY / 1000.0;

            // Whatever the placement produced, the point must be ON the sheet.
            if (TryGetSheetSizeMeters(out double sheetW, out double sheetH))
            {
                // The point is clamped 5 mm inside the sheet. A computed y of 0.31 m on a 0.297 m
                // sheet becomes 0.292 m; without a sheet size no clamp is applied.
                dimX = Math.Max(0.005, Math.Min(dimX, sheetW - 0.005));
                dimY = Math.Max(0.005, Math.Min(dimY, sheetH - 0.005));
            }
        }

        /// <summary>The value SolidWorks gives a just-placed dimension, in mm.</summary>
        private static double ReadPlacedDimensionMm(IDisplayDimension dispDim)
        {
            try
            {
                // Any failure reads as 0, which AddDimension treats as a mismatch.
                var dim = dispDim.GetDimension2(0);
                return dim != null ? GetDimensionValueMm(dim) : 0;
            }
            catch { return 0; }
        }

        /// <summary>Removes a dimension AddDimension2 just created, by its own annotation.</summary>
        private void DeletePlacedDimension(IDisplayDimension dispDim)
        {
            try
            {
                // The dimension's own annotation is selected and deleted with its children. Errors
                // are swallowed, and the finally block clears the selection so the next candidate
                // view starts with nothing selected.
                var ann = (IAnnotation)dispDim.GetAnnotation();
                if (ann != null && ann.Select3(false, null))
                {
                    _drawModel.Extension.DeleteSelection2((int)swDeleteSelectionOptions_e.swDelete_Children);
                }
            }
            catch { }
            finally
            {
                try { _drawModel.ClearSelection2(true); } catch { }
            }
        }

        private bool DeleteAnnotation(CorrectionAction correction)
        {
            // Here NewX/NewY, in millimetres, give the current location of the annotation to
            // delete, not a destination.
            var view = FindViewStrict(correction.ViewName);
            if (view == null)
            {
                Fail($"view_not_found: no view named '{correction.ViewName}'");
                return false;
            }

            _drawDoc.ActivateView(view.Name);
            var annotations = (object[])view.GetAnnotations();
            // A view reporting no annotations fails at once, without a location search.
            if (annotations == null)
            {
                Fail($"no_annotations: view '{view.Name}' reports no annotations");
                return false;
            }

            foreach (var obj in annotations)
            {
                if (!(obj is IAnnotation anno)) continue;

                var annoPos = (double[])anno.GetPosition();
                if (annoPos == null) continue;

                // Positions come back in metres and are scaled to millimetres to compare with the
                // correction.
                double posX = annoPos[0] * 1000;
                double posY = annoPos[1] * 1000;

                // The match is a 5 mm square around the point, tested with strict less-than. An
                // annotation at (120.3, 45.0) mm matches a request of (118, 47). The first match
                // that can be selected is deleted.
                if (Math.Abs(posX - correction.NewX) < 5.0 && Math.Abs(posY - correction.NewY) < 5.0)
                {
                    // If the selection is refused, the search continues with the next annotation
                    // in the window.
                    if (anno.Select3(false, null))
                    {
                        _drawModel.EditDelete();
                        return true;
                    }
                }
            }

            Fail($"annotation_not_found: no annotation within 5mm of ({correction.NewX:F1}, {correction.NewY:F1})mm in '{view.Name}'");
            return false;
        }

        private bool AddNote(CorrectionAction correction)
        {
            // The coordinates are converted to metres without any range check.
            double x = correction.NewX / 1000.0;
            double y = correction.NewY / 1000.0;
            // Target is used as the note text, and Reason only when Target is null.
            string text = correction.Target ?? correction.Reason;

            if (string.IsNullOrEmpty(text))
            {
                Fail("add_note_no_text: correction supplied neither target nor reason text");
                return false;
            }

            // The note is inserted first and then positioned. Only a null InsertNote result is
            // reported as retryable.
            var note = (INote)_drawModel.InsertNote(text);
            if (note != null)
            {
                var noteAnno = (IAnnotation)note.GetAnnotation();
                // A note whose annotation cannot be reached still counts as added, just not
                // positioned.
                noteAnno?.SetPosition2(x, y, 0);
                return true;
            }

            Fail("add_note_insert_failed: InsertNote returned null", retryable: true);
            return false;
        }

        internal object[] GetViewEdges(IView view)
        {
            object[] visibleEdges = null;

            // Primary: visible edges directly on the view
            try
            {
                // A null component asks for the view's visible edges across everything it shows.
                visibleEdges = (object[])view.GetVisibleEntities2(null, (int)swViewEntityType_e.swViewEntityType_Edge);
            }
            catch { }

            if (visibleEdges != null && visibleEdges.Length > 0)
                return visibleEdges;

            // Fallback: enumerate visible components and pull their edges
            try
            {
                // Fallback per component: the edges of the first visible component that has any
                // are returned, not a union across components.
                var components = (object[])view.GetVisibleComponents();
                if (components != null)
                {
                    foreach (var comp in components)
                    {
                        if (!(comp is Component2 compObj)) continue;
                        visibleEdges = (object[])view.GetVisibleEntities2(compObj,
                            (int)swViewEntityType_e.swViewEntityType_Edge);
                        if (visibleEdges != null && visibleEdges.Length > 0)
                            return visibleEdges;
                    }
                }
            }
            catch { }

            // The result may be null or empty; every caller checks both.
            return visibleEdges;
        }

        /// <summary>
        /// Applies a display style to one view or, when the correction names no view,
        /// to every view on the sheet.
        /// </summary>
        private bool SetDisplayStyle(CorrectionAction correction)
        {
            int mode;
            // A blank or unknown style fails before any view is touched.
            switch ((correction.DisplayStyle ?? "").Trim().ToLowerInvariant())
            {
                case "hidden_line":          mode = (int)swDisplayMode_e.swHIDDEN_GREYED; break;
                case "hidden_line_removed":  mode = (int)swDisplayMode_e.swHIDDEN; break;
                case "shaded":               mode = (int)swDisplayMode_e.swSHADED_EDGES; break;
                case "wireframe":            mode = (int)swDisplayMode_e.swWIREFRAME; break;
                default:
                    Fail($"display_style_invalid: '{correction.DisplayStyle}' is not one of " +
                         "hidden_line, hidden_line_removed, shaded, wireframe.");
                    return false;
            }

            var targets = new List<IView>();
            // A blank view name applies the style to every view on the map.
            if (string.IsNullOrWhiteSpace(correction.ViewName))
            {
                targets.AddRange(_viewsByName.Values);
            }
            else
            {
                var view = FindViewStrict(correction.ViewName);
                if (view == null)
                {
                    Fail($"view_not_found: '{correction.ViewName}' does not match any view on " +
                         $"this sheet ({string.Join(", ", _viewsByName.Keys)}).");
                    return false;
                }
                targets.Add(view);
            }

            // Counts the views whose SetDisplayMode3 call did not throw; one view's error does not
            // stop the others.
            int changed = 0;
            foreach (var view in targets)
            {
                if (view == null) continue;
                try
                {
                    view.SetDisplayMode3(false, mode, false, false);
                    changed++;
                }
                catch (Exception ex)
                {
                    PluginLog.WriteLine($"[DrawAI] set_display_style failed on '{view.Name}': {ex.Message}");
                }
            }

            // Only when every target threw is the action a failure, and that failure is retryable.
            if (changed == 0)
            {
                Fail("display_style_not_applied: SolidWorks refused SetDisplayMode3 on every target view.", retryable: true);
                return false;
            }

            // The rebuild runs inside the action, so in the verification batch a second rebuild
            // follows it.
            _drawModel.EditRebuild3();
            PluginLog.WriteLine($"[DrawAI] set_display_style: '{correction.DisplayStyle}' applied to " +
                                $"{changed} view(s).");
            return true;
        }

        /// <summary>
        /// Pins the line-font thickness of every line family in the document to
        /// widths scaled from the requested visible-edge weight.
        /// </summary>
        private bool SetLineWeight(CorrectionAction correction)
        {
            // 0.70mm is the default visible-edge weight when none is given.
            double visibleMm = correction.LineWeightMm > 0 ? correction.LineWeightMm : 0.70;
            // Default and range example: no weight gives 0.70 mm. Anything below 0.25 or above
            // 2.00 mm is refused before any preference is written.
            if (visibleMm < 0.25 || visibleMm > 2.0)
            {
                Fail($"line_weight_out_of_range: {visibleMm:F2}mm is outside the sensible " +
                     "0.25-2.00mm band for a visible edge.");
                return false;
            }

            // ISO-style scaled families rather than one flat weight, so the thread,
            // centre and auxiliary classes do not read as primary geometry.
            double thinMm = Math.Max(visibleMm / 4.0, 0.13);
            // Worked values: at 0.70 mm, thin = max(0.175, 0.13) = 0.175 and medium = max(0.5,
            // 0.175) = 0.5. At 0.35 mm, thin is held at the 0.13 floor and medium is 0.25.
            double mediumMm = Math.Max(visibleMm / 1.4, thinMm);
            var families = new (string Family, double WidthMm)[]
            {
                ("VisibleEdges",       visibleMm),
                ("SectionLine",        mediumMm),
                ("DetailCircle",       mediumMm),
                ("DetailBorder",       mediumMm),
                ("HiddenEdges",        thinMm),
                ("Dimensions",         thinMm),
                ("ConstructionCurves", thinMm),
                ("Crosshatch",         thinMm),
                ("TangentEdges",       thinMm),
                ("CosmeticThread",     thinMm),
                ("ViewArrow",          thinMm),
            };

            // A family counts as written only if its option, width and custom enum all resolved.
            // Partial success still returns true.
            int written = 0;
            foreach (var (family, widthMm) in families)
            {
                if (SetLineFontWidth(family, widthMm / 1000.0)) written++;
            }

            if (written == 0)
            {
                Fail("line_weight_not_applied: this SolidWorks build exposes none of the " +
                     "swLineFont*Thickness preferences.");
                return false;
            }

            _drawModel.EditRebuild3();
            PluginLog.WriteLine($"[DrawAI] set_line_weight: {written} of {families.Length} line-font " +
                                $"famil(ies) pinned — visible {visibleMm:F2}mm, thin {thinMm:F2}mm.");
            return true;
        }

        /// <summary>
        /// Pins one swLineFont*Thickness preference to a custom width. Resolved through
        /// the interop assembly by MEMBER NAME rather than cast literals, because these
        /// enums drift between SolidWorks releases.
        /// </summary>
        private bool SetLineFontWidth(string family, double metres)
        {
            try
            {
                // Preference names are built from the family: "HiddenEdges" gives
                // swLineFontHiddenEdgesThickness and swLineFontHiddenEdgesThicknessCustom.
                int? option = ResolveSwEnum("swUserPreferenceIntegerValue_e", $"swLineFont{family}Thickness");
                int? value  = ResolveSwEnum("swUserPreferenceDoubleValue_e", $"swLineFont{family}ThicknessCustom");
                int? custom = ResolveSwEnum("swLineWeights_e", "swLW_CUSTOM");
                if (option == null || value == null || custom == null) return false;

                // The custom width in metres is written first, then the family's thickness option
                // is switched to the custom-weight enum value.
                _drawModel.Extension.SetUserPreferenceDouble(value.Value, 0, metres);
                _drawModel.Extension.SetUserPreferenceInteger(option.Value, 0, custom.Value);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Resolves a SolidWorks interop enum member by name so the code does not carry
        /// a numeric literal that the next SolidWorks release can invalidate silently.
        /// Returns null when the member does not exist in the assembly this plugin links.
        /// </summary>
        private static int? ResolveSwEnum(string enumTypeName, string memberName)
        {
            try
            {
                // The swconst interop assembly is located through a type known to be in it, and
                // type names are looked up under its namespace.
                var assembly = typeof(swUserPreferenceOption_e).Assembly;
                var enumType = assembly.GetType("SolidWorks.Interop.swconst." + enumTypeName);
                if (enumType == null || !enumType.IsEnum) return null;
                // Checking the name list first returns null instead of letting Enum.Parse throw.
                // The comparison is ordinal and case-sensitive.
                if (!Enum.GetNames(enumType).Contains(memberName)) return null;
                return Convert.ToInt32(Enum.Parse(enumType, memberName));
            }
            catch { return null; }
        }

        /// <summary>
        /// Moves the first hole table on the sheet (or on one named view) to the
        /// requested position, clamped inside the sheet border.
        /// </summary>
        private bool MoveHoleTable(CorrectionAction correction)
        {
            // Only both coordinates being non-positive is refused. A single non-positive
            // coordinate is not kept as "current" here; the clamp below pushes it to the 15 mm
            // margin.
            if (correction.NewX <= 0 && correction.NewY <= 0)
            {
                Fail("move_hole_table_no_destination: new_x/new_y are required (mm).");
                return false;
            }

            var tables = FindHoleTables(correction.ViewName);
            if (tables.Count == 0)
            {
                Fail($"hole_table_not_found: no hole table on " +
                     $"{(string.IsNullOrWhiteSpace(correction.ViewName) ? "this sheet" : $"'{correction.ViewName}'")}.");
                return false;
            }

            // Keep the target inside the sheet border.
            if (!TryGetSheetSizeMeters(out double sheetW, out double sheetH))
            {
                sheetW = 0.42; sheetH = 0.297; // A3 fallback, metres
            }
            const double marginM = 0.015; // 15 mm inside the sheet edge
            // Worked clamp on a 420×297 mm sheet: NewX = 500 gives min(0.5, 0.405) = 0.405 m, and
            // NewY = 5 gives max(0.015, 0.005) = 0.015 m.
            double x = Math.Max(marginM, Math.Min(correction.NewX / 1000.0, sheetW - marginM));
            double y = Math.Max(marginM, Math.Min(correction.NewY / 1000.0, sheetH - marginM));

            int moved = 0;
            // A table whose annotation is null is skipped. The loop stops after the first table
            // that has an annotation, whether or not SetPosition2 succeeded.
            foreach (var table in tables)
            {
                try
                {
                    var anno = (table as ITableAnnotation)?.GetAnnotation();
                    if (anno == null) continue;
                    if (anno.SetPosition2(x, y, 0)) moved++;
                    break; // the first table found is the one this correction targeted
                }
                catch (Exception ex)
                {
                    PluginLog.WriteLine($"[DrawAI] move_hole_table failed: {ex.Message}");
                    break;
                }
            }

            // A refused SetPosition2, or no reachable annotation, is reported as retryable.
            if (moved == 0)
            {
                Fail("hole_table_move_refused: SetPosition2 did not move the table.", retryable: true);
                return false;
            }

            PluginLog.WriteLine($"[DrawAI] move_hole_table: moved to ({x * 1000.0:F1}, {y * 1000.0:F1}) mm.");
            return true;
        }

        private List<IHoleTableAnnotation> FindHoleTables(string viewName)
        {
            var tables = new List<IHoleTableAnnotation>();
            // A blank name searches every view on the map. A name that does not resolve yields a
            // single null subject and therefore an empty list.
            IEnumerable<IView> subjects = string.IsNullOrWhiteSpace(viewName)
                ? (IEnumerable<IView>)_viewsByName.Values
                : new[] { FindViewStrict(viewName) };

            foreach (var view in subjects)
            {
                if (view == null) continue;
                try
                {
                    var annos = (object[])view.GetTableAnnotations();
                    if (annos == null) continue;
                    foreach (var a in annos)
                    {
                        // Only hole tables are kept among each view's table annotations. A view
                        // that throws is skipped.
                        if (a is IHoleTableAnnotation ht) tables.Add(ht);
                    }
                }
                catch { }
            }
            return tables;
        }

        private bool MoveBalloons(CorrectionAction correction)
        {
            // Route through the balloon declutterer rather than nudging the one balloon the
            // reviewer named. A named `view_name` keeps this view-scoped; no view name
            // declutters every view on the sheet once.
            IEnumerable<IView> subjects = string.IsNullOrWhiteSpace(correction.ViewName)
                ? (IEnumerable<IView>)_viewsByName.Values
                : new[] { FindViewStrict(correction.ViewName) };

            int moved = 0, resolved = 0;
            foreach (var candidate in subjects)
            {
                if (candidate == null) continue;
                resolved++;
                // Each resolved view is decluttered once, and the counts it returns are summed for
                // the log.
                moved += HoleTagPlacement.Declutter(candidate);
            }

            if (resolved == 0)
            {
                Fail($"view_not_found: '{correction.ViewName}' does not match any view.");
                return false;
            }

            // A view with no freestanding tags is simply already clean, not a failure.
            PluginLog.WriteLine($"[DrawAI] move_balloon: repositioned {moved} tag(s) " +
                $"across {resolved} view(s).");
            // Success does not depend on any tag moving: a resolved view with nothing to
            // reposition still returns true.
            return true;
        }

        /// <summary>
        /// Deletes one redundant view. The view must have no dependent views
        /// (projections/sections), otherwise SolidWorks would delete those with it.
        /// </summary>
        private bool DeleteView(CorrectionAction correction)
        {
            // The checks run in order: resolve the view, ensure at least three views are on the
            // map, ensure it has no dependents, then select and delete it.
            var view = FindViewStrict(correction.ViewName);
            if (view == null)
            {
                Fail(
                    $"view_not_found: '{correction.ViewName}' does not match any view on " +
                    $"this sheet ({string.Join(", ", _viewsByName.Keys)}).");
                return false;
            }

            // Keep at least two real views on the sheet.
            if (_viewsByName.Count <= 2)
            {
                // The map's count is the test: with three views a deletion is allowed, with two it
                // is refused.
                Fail(
                    $"delete_view_refused: the sheet has only {_viewsByName.Count} view(s); " +
                    "a drawing needs at least two.");
                return false;
            }

            string name = view.Name;

            // Refuse to silently take a dependent view with it.
            try
            {
                // A positive dependent count refuses the deletion. If the count cannot be read,
                // the catch below refuses it too.
                int dependents = view.GetDependentViewCount(true, 0);
                if (dependents > 0)
                {
                    Fail(
                        $"delete_view_refused: '{name}' has {dependents} dependent view(s) " +
                        "(projected/section/detail), which SolidWorks would delete with it.");
                    return false;
                }
            }
            catch
            {
                Fail($"delete_view_refused: could not determine whether '{name}' has dependent views, so it is left in place.");
                return false;
            }

            try
            {
                _drawModel.ClearSelection2(true);
                // The view is selected by its name with the DRAWINGVIEW type. The coordinates are
                // not used to find it.
                bool selected = _drawModel.Extension.SelectByID2(
                    name, "DRAWINGVIEW", 0.0, 0.0, 0.0, false, 0, null,
                    (int)swSelectOption_e.swSelectOptionDefault);

                if (!selected)
                {
                    Fail($"delete_view_refused: could not select '{name}'.", retryable: true);
                    return false;
                }

                // Deleting the now-selected view.
                _drawModel.EditDelete();
                _drawModel.ClearSelection2(true);

                // Removing the entry, keyed by the same Name, keeps later corrections in the batch
                // from resolving the deleted view and lowers the count used by the guard above.
                _viewsByName.Remove(name);
                PluginLog.WriteLine($"[DrawAI] delete_view: removed '{name}'.");
                return true;
            }
            catch (Exception ex)
            {
                Fail($"delete_view_failed: {ex.Message}", retryable: true);
                return false;
            }
        }

        private IView FindView(string nameOrPartial)
        {
            if (string.IsNullOrEmpty(nameOrPartial))
            {
                // A blank name returns the first view in the map's enumeration order. This method
                // returns null only when the map is empty, and it serves the move_view overlap
                // checks.
                return _viewsByName.Values.FirstOrDefault();
            }

            if (_viewsByName.ContainsKey(nameOrPartial))
            {
                return _viewsByName[nameOrPartial];
            }

            // Case-insensitive substring match; the first hit in enumeration order wins. "View1"
            // matches both "Drawing View1" and "Drawing View10", so an exact key is the only way
            // to pick between them.
            var match = _viewsByName.FirstOrDefault(kvp =>
                kvp.Key.IndexOf(nameOrPartial, StringComparison.OrdinalIgnoreCase) >= 0).Value;

            if (match != null)
            {
                return match;
            }

            // When no name matches, this falls back to the first view instead of returning null.
            return _viewsByName.Values.FirstOrDefault();
        }

        /// <summary>
        /// A name-keyed strict resolver: exact match wins outright; otherwise the
        /// first substring match. Returns null rather than falling back to an
        /// arbitrary view when the name is absent.
        /// </summary>
        private IView FindViewStrict(string nameOrPartial)
        {
            // Returns null for a blank or unmatched name. Every action resolving a named view goes
            // through here, so none of them falls back to an arbitrary view.
            if (string.IsNullOrWhiteSpace(nameOrPartial)) return null;

            if (_viewsByName.ContainsKey(nameOrPartial))
            {
                return _viewsByName[nameOrPartial];
            }

            // When there is no exact, case-sensitive key, the first case-insensitive substring
            // match in enumeration order is returned.
            return _viewsByName
                .FirstOrDefault(kvp => kvp.Key.IndexOf(nameOrPartial, StringComparison.OrdinalIgnoreCase) >= 0)
                .Value;
        }

        private static double GetDimensionValueMm(IDimension dim)
        {
            if (dim == null) return 0;

            // GetSystemValue3 returns the dimension value in METRES (e.g. 1.337e-2
            // for a 13.37 dimension), so convert metres→mm before any caller compares.
            try
            {
                // Only the first element of the returned array is read, and its sign is dropped,
                // so a negative system value compares as positive.
                var sysVal = dim.GetSystemValue3((int)swInConfigurationOpts_e.swThisConfiguration, null);
                if (sysVal is double[] sysMeters)
                {
                    return Math.Abs(sysMeters[0]) * 1000.0;
                }
            }
            catch { }

            try
            {
                // If the system-value call fails or returns no array, the Value property is taken
                // as-is, again without its sign.
                return Math.Abs(dim.Value);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Builds the specification key of a dimension:
        /// type|value|tolerance type|upper|lower|fit|text.
        /// </summary>
        private static string BuildSpecificationKey(IDisplayDimension display, IDimension dim)
        {
            string type = "linear";
            try
            {
                // Types not listed here, including plain linear ones, keep the "linear" default.
                switch (display.Type2)
                {
                    case (int)swDimensionType_e.swAngularDimension: type = "angular"; break;
                    case (int)swDimensionType_e.swDiameterDimension: type = "diameter"; break;
                    case (int)swDimensionType_e.swRadialDimension: type = "radius"; break;
                    case (int)swDimensionType_e.swOrdinateDimension:
                    case (int)swDimensionType_e.swHorOrdinateDimension:
                    case (int)swDimensionType_e.swVertOrdinateDimension: type = "ordinate"; break;
                    case (int)swDimensionType_e.swArcLengthDimension: type = "arc_length"; break;
                }
            }
            catch { }

            string toleranceType = "none";
            double? upper = null;
            double? lower = null;
            string fit = "";

            try
            {
                var tol = dim.Tolerance;
                if (tol != null)
                {
                    // For bilateral and limit tolerances, the max and min values are read in
                    // metres and stored in millimetres.
                    if (tol.Type == (int)swTolType_e.swTolBILAT)
                    {
                        toleranceType = "bilateral";
                        tol.GetMaxValue2(out double upperM);
                        tol.GetMinValue2(out double lowerM);
                        upper = upperM * 1000.0;
                        lower = lowerM * 1000.0;
                    }
                    else if (tol.Type == (int)swTolType_e.swTolSYMMETRIC)
                    {
                        // A symmetric tolerance has a single value, mirrored: a stored 5e-5 m
                        // gives upper 0.05 and lower −0.05.
                        toleranceType = "symmetric";
                        tol.GetMaxValue2(out double val);
                        upper = val * 1000.0;
                        lower = -val * 1000.0;
                    }
                    else if (tol.Type == (int)swTolType_e.swTolLIMIT)
                    {
                        toleranceType = "limit";
                        tol.GetMaxValue2(out double upperM);
                        tol.GetMinValue2(out double lowerM);
                        upper = upperM * 1000.0;
                        lower = lowerM * 1000.0;
                    }
                    else if (tol.Type == (int)swTolType_e.swTolMETRIC ||
                             tol.Type == (int)swTolType_e.swTolFIT)
                    {
                        // For a fit tolerance the hole fit string is used, or the shaft fit string
                        // when the hole fit is empty.
                        toleranceType = "fit";
                        fit = tol.GetHoleFitValue();
                        if (string.IsNullOrEmpty(fit)) fit = tol.GetShaftFitValue();
                    }
                    else if (tol.Type != (int)swTolType_e.swTolNONE)
                    {
                        toleranceType = "other";
                    }
                }
            }
            catch
            {
                toleranceType = "none";
            }

            string text = "";
            try { text = display.GetText(0) ?? ""; } catch { }

            // Seven fields joined by "|". An untoleranced dimension with empty text ends in four
            // empty fields, as in "linear|<value>|none||||". Numbers use invariant round-trip
            // formatting, and callers compare keys ordinally, so the sender must build keys the
            // same way.
            return string.Join("|", new[]
            {
                type,
                GetDimensionValueMm(dim).ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                toleranceType,
                upper?.ToString("R", System.Globalization.CultureInfo.InvariantCulture) ?? "",
                lower?.ToString("R", System.Globalization.CultureInfo.InvariantCulture) ?? "",
                fit ?? "",
                text
            });
        }

        [Obsolete("Value-only dimension targeting is unsafe; use FindDimensionByIdentity.", true)]
        private IAnnotation FindDimensionByValue(IView view, double targetValueMm, double hintX = 0, double hintY = 0)
        {
            if (targetValueMm <= 0) return null;

            var annotations = (object[])view.GetAnnotations();
            if (annotations == null) return null;

            var candidates = new List<(IAnnotation Anno, double Proximity)>();

            foreach (var obj in annotations)
            {
                if (!(obj is IAnnotation anno)) continue;

                var specific = anno.GetSpecificAnnotation();
                if (!(specific is IDisplayDimension dispDim)) continue;

                var dim = (IDimension)dispDim.GetDimension();
                if (dim == null) continue;

                double value = GetDimensionValueMm(dim);
                if (Math.Abs(value - targetValueMm) >= TOLERANCE_MM) continue;

                double proximity = 0;
                if (hintX > 0 || hintY > 0)
                {
                    var annoPos = (double[])anno.GetPosition();
                    if (annoPos != null && annoPos.Length >= 2)
                    {
                        double annoX = annoPos[0] * 1000.0;
                        double annoY = annoPos[1] * 1000.0;
                        proximity = Math.Sqrt(Math.Pow(annoX - hintX, 2) + Math.Pow(annoY - hintY, 2));
                    }
                }

                candidates.Add((anno, proximity));
            }

            if (candidates.Count == 0) return null;

            if (hintX > 0 || hintY > 0)
            {
                candidates.Sort((a, b) => a.Proximity.CompareTo(b.Proximity));
            }

            return candidates[0].Anno;
        }

        /// <summary>
        /// Identity-only dimension finder. There is deliberately no value/position fallback:
        /// matching by value+nearest-position can pick the WRONG one when two dimensions
        /// share a value. The backend supplies a dimension_ref resolved from the snapshot;
        /// without those identifiers the caller must fail loudly.
        /// </summary>
        private IAnnotation FindDimensionByIdentity(
            IView view,
            CorrectionAction correction,
            bool requireBothIdentifiers)
        {
            if (view == null || correction == null) return null;
            // With neither DimensionId nor MeasurandKey there is nothing to identify the dimension
            // by, so null is returned without scanning.
            if (string.IsNullOrWhiteSpace(correction.DimensionId) &&
                string.IsNullOrWhiteSpace(correction.MeasurandKey))
            {
                return null;
            }
            // Deletion passes requireBothIdentifiers: true, which demands all three identifiers.
            if (requireBothIdentifiers &&
                (string.IsNullOrWhiteSpace(correction.DimensionId) ||
                 string.IsNullOrWhiteSpace(correction.MeasurandKey) ||
                 string.IsNullOrWhiteSpace(correction.SpecificationKey)))
            {
                return null;
            }

            // Only this view's annotations are scanned; callers search other views themselves.
            var annotations = (object[])view.GetAnnotations();
            if (annotations == null) return null;

            foreach (var obj in annotations)
            {
                try
                {
                    var specific = (obj as IAnnotation)?.GetSpecificAnnotation();
                    var dispDim = specific as IDisplayDimension;
                    var dim = dispDim?.GetDimension2(0);
                    // The dimension's FullName serves as its id. Annotations that are not
                    // dimensions, or have no FullName, are skipped.
                    string id = dim?.FullName;
                    if (string.IsNullOrWhiteSpace(id)) continue;

                    // A blank identifier on the correction matches anything. A correction carrying
                    // only MeasurandKey "sw-dimension:" + name matches the dimension whose
                    // prefixed FullName equals it, ignoring case.
                    bool idOk = string.IsNullOrWhiteSpace(correction.DimensionId) ||
                        string.Equals(id, correction.DimensionId, StringComparison.OrdinalIgnoreCase);

                    string measurandKey = "sw-dimension:" + id;
                    bool measurandOk = string.IsNullOrWhiteSpace(correction.MeasurandKey) ||
                        string.Equals(measurandKey, correction.MeasurandKey, StringComparison.OrdinalIgnoreCase);

                    // The specification key is built for every candidate, even when none was
                    // requested. It is compared ordinally and case-sensitively, unlike the two
                    // identifiers above.
                    string specKey = BuildSpecificationKey(dispDim, dim);
                    bool specOk = string.IsNullOrWhiteSpace(correction.SpecificationKey) ||
                        string.Equals(specKey, correction.SpecificationKey, StringComparison.Ordinal);

                    // The first annotation satisfying all supplied identifiers is returned. An
                    // exception while reading one annotation skips it.
                    if (idOk && measurandOk && specOk) return obj as IAnnotation;
                }
                catch { }
            }

            return null;
        }

        [Obsolete("Value-only dimension targeting is unsafe; use stable identities.", true)]
        private List<IAnnotation> FindAllDimensionsByValue(IView view, double targetValueMm)
        {
            var matches = new List<IAnnotation>();
            if (targetValueMm <= 0) return matches;

            var annotations = (object[])view.GetAnnotations();
            if (annotations == null) return matches;

            foreach (var obj in annotations)
            {
                if (!(obj is IAnnotation anno)) continue;

                var specific = anno.GetSpecificAnnotation();
                if (!(specific is IDisplayDimension dispDim)) continue;

                var dim = (IDimension)dispDim.GetDimension();
                if (dim == null) continue;

                double value = GetDimensionValueMm(dim);
                if (Math.Abs(value - targetValueMm) < TOLERANCE_MM)
                    matches.Add(anno);
            }

            return matches;
        }

        /// <summary>
        /// Conservative exact-duplicate cleanup. The identity includes the
        /// dimension's full name, display type, value and display text, so
        /// only true duplicates of the same dimension are deleted.
        /// </summary>
        public int DeleteDuplicateDimensionsInView(IView view)
        {
            // The view is activated before its annotations are read. This method issues no
            // rebuild; DeleteAllDuplicateDimensions rebuilds once afterwards.
            int deleted = 0;
            _drawDoc.ActivateView(view.Name);
            var annotations = (object[])view.GetAnnotations();
            if (annotations == null) return 0;

            // Keys are compared ignoring case, and the first annotation seen with a key is the one
            // kept.
            var seen = new Dictionary<string, IAnnotation>(StringComparer.OrdinalIgnoreCase);
            var deletions = new List<IAnnotation>();
            foreach (var obj in annotations)
            {
                if (!(obj is IAnnotation anno)) continue;
                if (!(anno.GetSpecificAnnotation() is IDisplayDimension dispDim)) continue;

                var dim = (IDimension)dispDim.GetDimension();
                if (dim == null) continue;

                string fullName = dim.FullName;
                if (string.IsNullOrWhiteSpace(fullName)) continue;

                string text = "";
                try { text = dispDim.GetText(0) ?? ""; } catch { }

                // The value is rounded to six decimals in millimetres. Two annotations sharing
                // FullName, display type, a value of 25.0 and trimmed text collapse to one key,
                // and the second is deleted.
                string key = string.Join("|", new[]
                {
                    fullName,
                    dispDim.Type2.ToString(),
                    Math.Round(GetDimensionValueMm(dim), 6).ToString("R"),
                    text.Trim()
                });

                if (seen.ContainsKey(key))
                {
                    deletions.Add(anno);
                }
                else
                {
                    seen[key] = anno;
                }
            }

            // Deletion waits until the scan is finished. Each duplicate is selected alone and
            // deleted, and the selection is cleared after each attempt, even one that failed.
            foreach (var anno in deletions)
            {
                if (anno.Select3(false, null))
                {
                    _drawModel.EditDelete();
                    deleted++;
                }
                _drawModel.ClearSelection2(true);
            }
            return deleted;
        }

        public int DeleteAllDuplicateDimensions()
        {
            int deleted = 0;
            foreach (var kvp in _viewsByName)
            {
                // Each view is processed in turn; the rebuild runs once and only if anything was
                // deleted.
                deleted += DeleteDuplicateDimensionsInView(kvp.Value);
            }
            if (deleted > 0) _drawModel.EditRebuild3();
            return deleted;
        }

        internal bool SelectCircularEdgeByDiameter(IView view, double targetDiameterMm)
        {
            try
            {
                // The target is converted to a radius in metres. For a 10 mm request the target is
                // 0.005 m, so a circle of radius 0.0052 m (error 0.0002) qualifies.
                double targetRadiusMeters = targetDiameterMm / 2.0 / 1000.0;
                var visibleEdges = GetViewEdges(view);
                if (visibleEdges == null || visibleEdges.Length == 0) return false;

                IEdge bestEdge = null;
                // Track the best diameter error, not just the first hit: the edge
                // collection order is not geometric, so of the circles that satisfy
                // the tolerance, take the closest rather than the first.
                double bestDiameterError = double.MaxValue;
                foreach (var obj in visibleEdges)
                {
                    if (!(obj is IEdge edge)) continue;

                    var curve = (ICurve)edge.GetCurve();
                    if (curve == null || !curve.IsCircle()) continue;

                    // CircleParams holds the centre in entries 0–2, the axis in 3–5 and the radius
                    // in entry 6.
                    var circleParams = (double[])curve.CircleParams;
                    // [0..5] position/dir, [6] radius
                    if (circleParams == null || circleParams.Length < 7) continue;

                    double radiusError = Math.Abs(circleParams[6] - targetRadiusMeters);
                    // Both comparisons are strict. A circle qualifies only within tolerance and
                    // only if it beats the current best, so on equal error the first circle found
                    // is kept.
                    if (radiusError < TOLERANCE_METERS && radiusError < bestDiameterError)
                    {
                        bestDiameterError = radiusError;
                        bestEdge = edge;
                    }
                }

                if (bestEdge != null)
                {
                    // The selection is cleared and the single best edge selected alone for
                    // AddDimension2.
                    _drawModel.ClearSelection2(true);
                    return ((IEntity)bestEdge).Select4(false, null);
                }
            }
            catch { }
            return false;
        }

        private bool SelectLinearEdgePairByDistance(IView view, double targetDistanceMm)
        {
            try
            {
                double targetMeters = targetDistanceMm / 1000.0;
                var visibleEdges = GetViewEdges(view);
                if (visibleEdges == null || visibleEdges.Length == 0) return false;

                var linearEdges = new List<EdgeGeom>();
                foreach (var obj in visibleEdges)
                {
                    if (!(obj is IEdge edge)) continue;

                    var curve = (ICurve)edge.GetCurve();
                    if (curve == null || !curve.IsLine()) continue;

                    var startVert = (IVertex)edge.GetStartVertex();
                    var endVert = (IVertex)edge.GetEndVertex();
                    if (startVert == null || endVert == null) continue;

                    var p1 = (double[])startVert.GetPoint();
                    var p2 = (double[])endVert.GetPoint();
                    // This uses full 3D vertex points, unlike the 2D outermost-edge sweep, so
                    // edges without a third coordinate are skipped.
                    if (p1 == null || p2 == null || p1.Length < 3 || p2.Length < 3) continue;

                    double dx = p2[0] - p1[0];
                    double dy = p2[1] - p1[1];
                    double dz = p2[2] - p1[2];
                    double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                    // Zero-length edges are dropped, since they have no direction to normalise.
                    if (len < 1e-10) continue;

                    linearEdges.Add(new EdgeGeom
                    {
                        Edge = edge,
                        DirX = dx / len,
                        DirY = dy / len,
                        DirZ = dz / len,
                        MidX = (p1[0] + p2[0]) / 2.0,
                        MidY = (p1[1] + p2[1]) / 2.0,
                        MidZ = (p1[2] + p2[2]) / 2.0,
                    });
                }

                IEdge best1 = null, best2 = null;
                double bestError = double.MaxValue;

                // Every unordered pair of straight edges is tried once.
                for (int i = 0; i < linearEdges.Count - 1; i++)
                {
                    for (int j = i + 1; j < linearEdges.Count; j++)
                    {
                        var e1 = linearEdges[i];
                        var e2 = linearEdges[j];

                        double cross1 = e1.DirY * e2.DirZ - e1.DirZ * e2.DirY;
                        double cross2 = e1.DirZ * e2.DirX - e1.DirX * e2.DirZ;
                        double cross3 = e1.DirX * e2.DirY - e1.DirY * e2.DirX;
                        // For unit directions the cross-product magnitude is the sine of the angle
                        // between them. Above 0.05 (about 2.9°) the pair is not parallel. Parallel
                        // and opposite directions both pass.
                        double crossMag = Math.Sqrt(cross1 * cross1 + cross2 * cross2 + cross3 * cross3);
                        if (crossMag > 0.05) continue;

                        double dmx = e2.MidX - e1.MidX;
                        double dmy = e2.MidY - e1.MidY;
                        double dmz = e2.MidZ - e1.MidZ;
                        double dot = dmx * e1.DirX + dmy * e1.DirY + dmz * e1.DirZ;
                        double perpX = dmx - dot * e1.DirX;
                        double perpY = dmy - dot * e1.DirY;
                        double perpZ = dmz - dot * e1.DirZ;
                        // The midpoint offset loses its component along the first edge's
                        // direction, leaving the gap between the two lines. Edges along X with
                        // midpoints (0,0,0) and (0.03,0.02,0) give 0.02 m, which matches a 20 mm
                        // request.
                        double perpDist = Math.Sqrt(perpX * perpX + perpY * perpY + perpZ * perpZ);

                        double error = Math.Abs(perpDist - targetMeters);
                        if (error < TOLERANCE_METERS && error < bestError)
                        {
                            bestError = error;
                            best1 = e1.Edge;
                            best2 = e2.Edge;
                        }
                    }
                }

                // If no pair was found or its selection was refused, the edge-on circle search
                // runs with the straight edges already gathered.
                if (best1 != null && best2 != null)
                {
                    _drawModel.ClearSelection2(true);
                    bool s1 = ((IEntity)best1).Select4(false, null);
                    bool s2 = ((IEntity)best2).Select4(true, null);
                    if (s1 && s2) return true;
                }

                // No direct linear-edge pair at the target distance. The value may live
                // between a CIRCULAR edge seen edge-on and another edge (a radial
                // distance). Select one such pair.
                return SelectEdgeOnCirclePairByDistance(view, visibleEdges, linearEdges, targetMeters);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// For straight edges, Dir is the unit direction and Mid the midpoint. For edge-on circles,
        /// Dir is the direction of the segment the circle projects to, and Mid is the circle's
        /// centre.
        /// </summary>
        private struct EdgeGeom
        {
            public IEdge Edge;
            public double DirX, DirY, DirZ;
            public double MidX, MidY, MidZ;
        }

        /// <summary>
        /// Selects a circular edge seen edge-on and another edge (line or edge-on
        /// circle) whose projected distance matches targetDistM - for radial distances,
        /// which are neither parallel lines nor a single circle.
        /// </summary>
        private bool SelectEdgeOnCirclePairByDistance(
            IView view, object[] visibleEdges, List<EdgeGeom> lines, double targetDistM)
        {
            double Dot(double[] o, double px, double py, double pz)
            {
                return o[0] * px + o[1] * py + o[2] * pz;
            }

            try
            {
                // The view's in-plane axes are read from the same stride-3 entries that
                // IsPictorialView tests, and the view normal is their cross product.
                var xform = view?.ModelToViewTransform;
                var pd = xform != null ? (double[])((IMathTransform)xform).ArrayData : null;
                if (pd == null || pd.Length < 9) return false;
                var xAxis = new[] { pd[0], pd[3], pd[6] };
                var yAxis = new[] { pd[1], pd[4], pd[7] };

                var normal = new[]
                {
                    xAxis[1] * yAxis[2] - xAxis[2] * yAxis[1],
                    xAxis[2] * yAxis[0] - xAxis[0] * yAxis[2],
                    xAxis[0] * yAxis[1] - xAxis[1] * yAxis[0],
                };
                double nLen = Math.Sqrt(normal[0] * normal[0] + normal[1] * normal[1] + normal[2] * normal[2]);
                // Degenerate axes give no usable normal, and the search gives up.
                if (nLen < 1e-9) return false;
                normal[0] /= nLen; normal[1] /= nLen; normal[2] /= nLen;

                var circles = new List<(EdgeGeom Geom, bool HasCircle)>();
                foreach (var obj in visibleEdges)
                {
                    if (!(obj is IEdge edge)) continue;
                    var curve = (ICurve)edge.GetCurve();
                    if (curve == null || !curve.IsCircle()) continue;
                    var cp = (double[])curve.CircleParams;
                    if (cp == null || cp.Length < 7) continue;
                    // Circles with a near-zero radius are dropped before any direction is worked
                    // out.
                    if (cp[6] < 1e-6) continue;

                    double ax = Math.Sqrt(cp[3] * cp[3] + cp[4] * cp[4] + cp[5] * cp[5]);
                    if (ax < 1e-9) continue;
                    double adx = cp[3] / ax, ady = cp[4] / ax, adz = cp[5] / ax;
                    // A circle is kept only when its axis is within about 3° of lying in the view
                    // plane, that is, when the circle is seen edge-on.
                    if (Math.Abs(adx * normal[0] + ady * normal[1] + adz * normal[2]) > 0.05)
                        continue;

                    // The axis crossed with the normal gives the circle's projected segment
                    // direction. With the normal along Z and the axis along X this is (0, −1, 0),
                    // a vertical segment through the centre.
                    double cx1 = ady * normal[2] - adz * normal[1];
                    double cy1 = adz * normal[0] - adx * normal[2];
                    double cz1 = adx * normal[1] - ady * normal[0];
                    double cMag = Math.Sqrt(cx1 * cx1 + cy1 * cy1 + cz1 * cz1);
                    if (cMag < 1e-9) continue;

                    circles.Add((new EdgeGeom
                    {
                        Edge = edge,
                        DirX = cx1 / cMag,
                        DirY = cy1 / cMag,
                        DirZ = cz1 / cMag,
                        MidX = cp[0],
                        MidY = cp[1],
                        MidZ = cp[2],
                    }, true));
                }

                // Without an edge-on circle the search cannot add anything beyond the line pairs
                // already tried, so it stops.
                if (circles.Count == 0) return false;

                // Straight edges join the list flagged as non-circles, so they can pair with
                // circles.
                foreach (var line in lines)
                {
                    circles.Add((line, false));
                }

                IEdge best1 = null, best2 = null;
                double bestError = double.MaxValue;

                for (int i = 0; i < circles.Count - 1; i++)
                {
                    for (int j = i + 1; j < circles.Count; j++)
                    {
                        // Pairs of two straight edges were already tested by the caller and are
                        // skipped.
                        if (!circles[i].HasCircle && !circles[j].HasCircle) continue;

                        var a = circles[i].Geom;
                        var b = circles[j].Geom;

                        // Both directions are projected onto the view's X and Y axes so that
                        // parallelism and distance are judged as drawn on the sheet.
                        double ax = Dot(xAxis, a.DirX, a.DirY, a.DirZ);
                        double ay = Dot(yAxis, a.DirX, a.DirY, a.DirZ);
                        double bx = Dot(xAxis, b.DirX, b.DirY, b.DirZ);
                        double by = Dot(yAxis, b.DirX, b.DirY, b.DirZ);

                        double lenA = Math.Sqrt(ax * ax + ay * ay);
                        double lenB = Math.Sqrt(bx * bx + by * by);
                        if (lenA < 1e-9 || lenB < 1e-9) continue;
                        // The normalised 2D cross product is the sine of the angle between the
                        // projected directions; above 0.05 the pair is not parallel on the sheet.
                        if (Math.Abs(ax * by - ay * bx) / (lenA * lenB) > 0.05) continue;

                        // Only the first direction is normalised, since it alone is used to remove
                        // the along-segment part of the offset.
                        ax /= lenA; ay /= lenA;

                        double dmx = b.MidX - a.MidX;
                        double dmy = b.MidY - a.MidY;
                        double dmz = b.MidZ - a.MidZ;

                        double d1 = Dot(xAxis, dmx, dmy, dmz);
                        double d2 = Dot(yAxis, dmx, dmy, dmz);
                        double prox = d1 * ax + d2 * ay;
                        double vx = d1 - prox * ax;
                        double vy = d2 - prox * ay;
                        // The centre or midpoint offset is projected into the view plane, and its
                        // component along the first direction is removed. What remains is the
                        // on-sheet gap between the two projected segments.
                        double perp = Math.Sqrt(vx * vx + vy * vy);

                        double error = Math.Abs(perp - targetDistM);
                        // As in the straight-edge search, a pair is kept only within tolerance and
                        // only if strictly better than the current best.
                        if (error < TOLERANCE_METERS && error < bestError)
                        {
                            bestError = error;
                            best1 = a.Edge;
                            best2 = b.Edge;
                        }
                    }
                }

                if (best1 != null && best2 != null)
                {
                    _drawModel.ClearSelection2(true);
                    // The first edge replaces the selection and the second is appended; the match
                    // is logged only when both selections succeed.
                    bool s1 = ((IEntity)best1).Select4(false, null);
                    bool s2 = ((IEntity)best2).Select4(true, null);
                    if (s1 && s2)
                    {
                        PluginLog.WriteLine(
                            $"[DrawAI] SelectEdgeOnCirclePairByDistance: edge-on circle pair " +
                            $"{targetDistM * 1000.0:F2}mm apart in '{view.Name}' (error={bestError * 1000.0:F3}mm)");
                        return true;
                    }
                }
            }
            catch { }

            return false;
        }
    }
}
