/*
 * Runs an iterative self-correction loop over the open drawing and returns how many changes it
 * kept. Each pass rebuilds the drawing, captures its state and a screenshot, and asks the cloud
 * service for a sheet review. When the sheet has not passed, it adds dimension-focused reviews of
 * up to two views. It caps the merged corrections at five by priority, applies them inside one
 * undo object, removes duplicate dimensions, and undoes the whole batch if dimension or issue
 * counts regress. The loop reads and updates the fields LastCorrectionPlan, LastVerdictIsStale and
 * LastReviewScore. It stops when the drawing passes, when no progress is possible, or when the
 * pass budget runs out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using DrariLia.Models;
using DrariLia.Services;

namespace DrariLia.Core
{
    public partial class DrawingExecutor
    {

        /// <summary>
        /// Layer 3: Self-correction loop. Reads the resulting drawing,
        /// asks the cloud service to review it, and applies corrections.
        /// </summary>
        public async Task<int> RunReviewLoopAsync(DrawingPlan plan, int maxPasses, CloudService cloudService, ModelData modelData = null)
        {
            // Counts only corrections and dedup deletions from passes that were kept; a reverted
            // pass adds nothing, and the pre-review dedup is not included.
            int totalCorrections = 0;
            // This threshold is compared only against the lowest per-view score, not the sheet
            // score: 0.875 for production drawings, otherwise 0.85.
            double passThreshold = plan != null && plan.ProductionDrawing ? 0.875 : 0.85;
            // The pass budget is capped at six; for example, maxPasses 10 gives 6 and maxPasses 2
            // gives 2.
            int effectiveMaxPasses = Math.Min(maxPasses, 6);
            // Zero means no earlier score exists, so every review call sends null instead of a
            // previous score until a positive score has been seen.
            double prevReviewScore = 0.0;
            // Holds the highest sheet or rescore score; it is only logged and never affects
            // control flow.
            double bestScore = 0.0;
            // Null on the first pass; afterwards it holds the verification results of the last
            // applied batch, which are sent with the next reviews.
            List<CorrectionResult> lastResults = null;

            // Times the whole loop, including a run that ends through the catch block, so the
            // final timing line is always written.
            var reviewLoopClock = Stopwatch.StartNew();

            try
            {
                // One reader and one modifier are built over the same document and reused across
                // all passes.
                var reader = new DrawingReader(_swApp, _drawDoc, _drawModel, _planOrientationByViewName);
                var modifier = new DrawingModifier(_swApp, _drawDoc, _drawModel, _createdViews);

                // ── Pre-review programmatic dedup ──
                // Delete duplicate dimensions by math before the first review.
                int prereviewDeduped = modifier.DeleteAllDuplicateDimensions();
                // The document is rebuilt only when the dedup actually removed something.
                if (prereviewDeduped > 0)
                {
                    PluginLog.WriteLine($"[DrawAI] Pre-review: removed {prereviewDeduped} duplicate dimensions programmatically");
                    _drawModel.ForceRebuild3(true);
                }

                // The bound is re-read on every iteration, so raising effectiveMaxPasses inside
                // the loop lengthens it.
                for (int pass = 1; pass <= effectiveMaxPasses; pass++)
                {
                    var passClock = Stopwatch.StartNew();
                    PluginLog.WriteLine($"[DrawAI] Layer 3 review pass #{pass}/{effectiveMaxPasses}...");

                    // 1. Force rebuild
                    _drawModel.EditRebuild3();
                    // Rebuilding before capture makes the snapshot and screenshot reflect the
                    // edits of the previous pass.
                    _drawModel.ViewZoomtofit2();

                    // 2. Capture full drawing state.
                    var captureClock = Stopwatch.StartNew();
                    var snapshot = reader.CaptureFullState();
                    captureClock.Stop();
                    // populate view_names on the snapshot so the backend's
                    // measurement filter can use it fully.
                    if (snapshot.ViewNames == null) snapshot.ViewNames = new List<string>();
                    // Each created view is added as "key=name", for example "Front=Drawing View1";
                    // the Contains check keeps an entry that is already present from being added
                    // twice.
                    foreach (var kvp in _createdViews)
                    {
                        string entry = $"{kvp.Key}={kvp.Value.Name}";
                        if (!snapshot.ViewNames.Contains(entry))
                    snapshot.ViewNames.Add(entry);
                    }
                    // Populate the deterministic review fields on the snapshot.
                    if (DimensionOutcomes.Count > 0)
                    {
                        // Copying the list means later changes to DimensionOutcomes do not change
                        // what this snapshot sends; an empty list leaves the snapshot's own value
                        // in place.
                        snapshot.DimensionOutcomes = new List<DimensionOutcome>(DimensionOutcomes);
                    }
                    if (HoleTableOutcomes.Count > 0)
                    {
                        snapshot.HoleTableOutcomes = new List<HoleTableOutcome>(HoleTableOutcomes);
                    }

                    // Pre-check: compare captured drawing against expected model data.
                    // If dimensions are missing, report them as issues so the
                    // evaluator sees them as drawing defects.
                    if (modelData != null)
                    {
                        // The missing-dimension issues are added to the before-snapshot, so they
                        // count toward issuesBefore in the revert check; the after-snapshot is
                        // captured fresh and does not receive them.
                        var missingDims = reader.CheckDimensionCompleteness(snapshot, modelData);
                        if (missingDims.Count > 0)
                        {
                            foreach (var m in missingDims)
                                snapshot.DetectedIssues.Add(m);
                            PluginLog.WriteLine($"[DrawAI] Completeness check found {missingDims.Count} missing dimensions");
                        }
                    }

                    // 3. Export screenshot
                    var screenshotClock = Stopwatch.StartNew();
                    // This path is deleted in the cleanup step of a kept pass.
                    string screenshotPath = reader.ExportScreenshot();
                    screenshotClock.Stop();

                    // 4. Ask cloud service for sheet-level review
                    var sheetClock = Stopwatch.StartNew();
                    // On the first pass prevReviewScore is 0, so null is sent as the previous
                    // score.
                    CorrectionPlan result = await cloudService.ReviewDrawing(plan, snapshot, screenshotPath, pass, prevReviewScore > 0 ? prevReviewScore : (double?)null, lastResults, focus: "full");
                    sheetClock.Stop();
                    PluginLog.WriteLine($"[DrawAI][Timing] pass #{pass}: capture={captureClock.ElapsedMilliseconds}ms " +
                                        $"screenshot={screenshotClock.ElapsedMilliseconds}ms " +
                                        $"sheet_review={sheetClock.ElapsedMilliseconds}ms");
                    // A null result ends the loop before LastCorrectionPlan is touched, so it
                    // keeps the previous verdict.
                    if (result == null)
                    {
                        PluginLog.WriteLine("[DrawAI] Layer 3: review returned null, stopping.");
                        break;
                    }
                    // A failed review also stops the loop without replacing LastCorrectionPlan,
                    // and the drawing keeps its current state.
                    if (result.ReviewFailed)
                    {
                        PluginLog.WriteLine("[DrawAI] Layer 3: review UNAVAILABLE from backend (review_failed=true). Stopping the review loop — the drawing keeps its generated state. Check the backend log for the vision-model error.");
                        break;
                    }

                    bool sheetPassed = result.Pass;
                    // The backend forces a pass by sending a non-empty ForcedPassReason; this
                    // skips per-view reviews and ends the loop after this batch.
                    bool backendForcedPass = !string.IsNullOrEmpty(result.ForcedPassReason);
                    // Starts at 1.0 so that, when no per-view review runs or none returns a score,
                    // the gate check treats the views as passing.
                    double finalViewScore = 1.0;
                    // The sheet size is taken from the snapshot when the backend omits it, so
                    // consumers of LastCorrectionPlan still have it.
                    if (result.SheetWidth == null && snapshot.SheetWidth > 0)
                    {
                        result.SheetWidth = snapshot.SheetWidth;
                        result.SheetHeight = snapshot.SheetHeight;
                    }

                    // This is the same object that receives the merged per-view corrections below,
                    // so LastCorrectionPlan also lists them and holds the full, uncapped list.
                    LastCorrectionPlan = result;
                    LastVerdictIsStale = false;

                    if (backendForcedPass)
                    {
                        PluginLog.WriteLine($"[DrawAI] Layer 3: backend forced a pass ({result.ForcedPassReason}) — skipping per-view reviews and finishing after this batch.");
                    }

                    // Per-view reviews run only when the sheet did not already pass.
                    if (sheetPassed || backendForcedPass)
                    {
                        PluginLog.WriteLine(
                            $"[DrawAI] Layer 3: skipping per-view reviews " +
                            $"(sheetPassed={sheetPassed}, forcedPass={backendForcedPass}).");
                    }
                    else
                    {
                        // Everything from the screenshot export through the merge runs in one try
                        // block, so a failure here only skips the per-view stage.
                        var perViewClock = Stopwatch.StartNew();
                        try
                    {
                        // Returns screenshot paths keyed by view name; they are matched against
                        // hint names and view names and then deleted from disk.
                        Dictionary<string, string> perViewScreenshots = reader.ExportViewScreenshots(0.15);

                        // When the backend flagged specific views, focus on those
                        // and delete the screenshots of the others.
                        IEnumerable<KeyValuePair<string, string>> viewsForOwnerReview = perViewScreenshots;

                        // Hints that match no screenshot are ignored; if none match, every
                        // exported view stays a candidate.
                        var focusHints = result.ViewsNeedingWork;
                        if (focusHints != null && focusHints.Count > 0)
                        {
                            var filtered = new List<KeyValuePair<string, string>>();
                            foreach (var hintName in focusHints)
                            {
                                if (perViewScreenshots.TryGetValue(hintName, out string p))
                                    filtered.Add(new KeyValuePair<string, string>(hintName, p));
                            }
                            if (filtered.Count > 0)
                            {
                                viewsForOwnerReview = filtered;

                                // The screenshots of unflagged views are deleted right away
                                // because they will not be sent for review.
                                var flaggedSet = new HashSet<string>(filtered.Select(kvp => kvp.Key));
                                foreach (var kvp in perViewScreenshots)
                                {
                                    if (flaggedSet.Contains(kvp.Key)) continue;
                                    try { File.Delete(kvp.Value); }
                                    catch { }
                                }
                                PluginLog.WriteLine(
                                    $"[DrawAI] Layer 3 per-view: focusing on {filtered.Count} flagged " +
                                    $"view(s) [{string.Join(", ", flaggedSet)}] instead of all " +
                                    $"{perViewScreenshots.Count}.");
                            }
                        }

                        // Only views without any dimension are reviewed per view;
                        // the screenshots of the others are deleted.
                        var dimensionlessViews = new HashSet<string>(
                            (snapshot.Views ?? new List<ViewState>())
                                .Where(v => v.Dimensions == null || v.Dimensions.Count == 0)
                                .Select(v => v.Name));

                        // A view is reviewed only if it is a candidate and has no dimensions; the
                        // order follows the hint list when one was applied.
                        List<KeyValuePair<string, string>> viewsToReview = viewsForOwnerReview
                            .Where(candidate => dimensionlessViews.Contains(candidate.Key))
                            .ToList();

                        // The screenshots of candidates that already have dimensions are deleted.
                        foreach (var skippedView in viewsForOwnerReview.Where(candidate => !dimensionlessViews.Contains(candidate.Key)))
                        {
                            try { File.Delete(skippedView.Value); }
                            catch { }
                        }

                        // With four candidates, for example, the last two screenshots are deleted
                        // and only the first two are reviewed.
                        const int maxPerViewReviews = 2;
                        if (viewsToReview.Count > maxPerViewReviews)
                        {
                            foreach (var droppedView in viewsToReview.Skip(maxPerViewReviews))
                            {
                                try { File.Delete(droppedView.Value); }
                                catch { }
                            }
                            PluginLog.WriteLine(
                                $"[DrawAI] Layer 3 per-view: limiting to {maxPerViewReviews} " +
                                $"of {viewsToReview.Count} candidate view(s) to bound review time.");
                            viewsToReview = viewsToReview.Take(maxPerViewReviews).ToList();
                        }

                        // The array is indexed like viewsToReview, so a failed review leaves a
                        // null slot and results stay aligned with their views.
                        var perViewResults = new CorrectionPlan[viewsToReview.Count];

                        // Because of the cap, this branch covers exactly two views; zero or one
                        // view goes through the sequential branch.
                        if (viewsToReview.Count > 1)
                        {
                            // Start all per-view reviews at once, then collect them in order.
                            PluginLog.WriteLine(
                                $"[DrawAI] Layer 3 per-view: issuing {viewsToReview.Count} " +
                                $"review(s) in parallel.");

                            // Every request is issued before any is awaited, so both can be in
                            // flight at once.
                            var reviewTasks = new List<Task<CorrectionPlan>>(viewsToReview.Count);
                            foreach (var viewPair in viewsToReview)
                            {
                                reviewTasks.Add(cloudService.ReviewDrawing(
                                    plan, snapshot, viewPair.Value, pass,
                                    prevReviewScore > 0 ? prevReviewScore : (double?)null,
                                    lastResults,
                                    reviewType: "full",
                                    viewName: viewPair.Key,
                                    focus: "dimensions"));
                            }

                            // Results are awaited in submission order; an exception from one task
                            // is logged and leaves its slot null without losing the other result.
                            for (int viewIndex = 0; viewIndex < reviewTasks.Count; viewIndex++)
                            {
                                try
                                {
                                    perViewResults[viewIndex] = await reviewTasks[viewIndex];
                                }
                                catch (Exception viewEx)
                                {
                                    PluginLog.WriteLine(
                                        $"[DrawAI] Layer 3 per-view '{viewsToReview[viewIndex].Key}' failed: {viewEx.Message}");
                                }
                            }
                        }
                        else
                        {
                            // With zero views this loop does nothing, and the merge below is also
                            // empty.
                            for (int viewIndex = 0; viewIndex < viewsToReview.Count; viewIndex++)
                            {
                                try
                                {
                                    perViewResults[viewIndex] = await cloudService.ReviewDrawing(
                                        plan, snapshot, viewsToReview[viewIndex].Value, pass,
                                        prevReviewScore > 0 ? prevReviewScore : (double?)null,
                                        lastResults,
                                        reviewType: "full",
                                        viewName: viewsToReview[viewIndex].Key,
                                        focus: "dimensions");
                                }
                                catch (Exception viewEx)
                                {
                                    PluginLog.WriteLine(
                                        $"[DrawAI] Layer 3 per-view '{viewsToReview[viewIndex].Key}' failed: {viewEx.Message}");
                                }
                            }
                        }

                        // Delete the screenshots and merge the per-view corrections
                        // in submission order.
                        for (int viewIndex = 0; viewIndex < viewsToReview.Count; viewIndex++)
                        {
                            var viewPair = viewsToReview[viewIndex];
                            string viewName = viewPair.Key;
                            CorrectionPlan viewResult = perViewResults[viewIndex];

                            // Each reviewed view's screenshot is deleted whether its review
                            // succeeded or not.
                            try { File.Delete(viewPair.Value); }
                            catch { }

                            // A failed per-view review contributes neither a score nor
                            // corrections.
                            if (viewResult != null && viewResult.ReviewFailed)
                            {
                                PluginLog.WriteLine($"[DrawAI] Layer 3 per-view '{viewName}': review unavailable — skipped.");
                                continue;
                            }

                            // Track the lowest per-view score.
                            if (viewResult != null && viewResult.QualityScore < finalViewScore)
                            {
                                // Null results never lower the value; for example, per-view scores
                                // of 0.9 and 0.7 leave 0.7.
                                finalViewScore = viewResult.QualityScore;
                            }

                            if (viewResult?.Corrections != null && viewResult.Corrections.Count > 0)
                            {
                                // The merged corrections count toward the no-corrections stop
                                // below and compete for the five-correction cap.
                                result.Corrections.AddRange(viewResult.Corrections);
                                PluginLog.WriteLine(
                                    $"[DrawAI] Layer 3 per-view '{viewName}': merged " +
                                    $"{viewResult.Corrections.Count} correction(s) (focus=dimensions)");
                            }
                        }
                    }
                    catch (Exception perViewEx)
                    {
                        // The sheet result goes on with whatever corrections were merged before
                        // the exception.
                        PluginLog.WriteLine($"[DrawAI] Layer 3 per-view review skipped: {perViewEx.Message}");
                    }

                        perViewClock.Stop();
                        PluginLog.WriteLine($"[DrawAI][Timing] pass #{pass}: per_view_stage={perViewClock.ElapsedMilliseconds}ms (mode=parallel)");
                    }

                    // Only the sheet score, not the per-view scores, updates bestScore here.
                    if (result.QualityScore > bestScore)
                        bestScore = result.QualityScore;

                    // With nothing to apply the loop ends, and the current sheet score becomes the
                    // reported score.
                    if (result.Corrections.Count == 0)
                    {
                        PluginLog.WriteLine($"[DrawAI] Layer 3: no corrections returned (sheet score=" +
                              $"{result.QualityScore:F2}, pass={sheetPassed}), stopping.");
                        prevReviewScore = result.QualityScore;
                        break;
                    }

                    // When score improvement is zero or negative and the drawing passes,
                    // accept one more batch (apply pending corrections) then stop.
                    bool finalAcceptedBatch = false;
                    // For example, a score going from 0.88 to 0.86 on pass 2 with the sheet
                    // passing marks this batch as the last one.
                    if (pass > 1 && result.QualityScore <= prevReviewScore && sheetPassed)
                    {
                        PluginLog.WriteLine($"[DrawAI] Layer 3: score did not improve ({prevReviewScore:F2} → {result.QualityScore:F2}) " +
                              $"and drawing is accepted — applying final correction batch, then stopping.");
                        finalAcceptedBatch = true;
                    }
                    else if (pass > 1 && result.QualityScore <= prevReviewScore)
                    {
                        PluginLog.WriteLine($"[DrawAI] Layer 3: score did not improve ({prevReviewScore:F2} → {result.QualityScore:F2}) " +
                              $"but drawing not yet acceptable and corrections remain — continuing (best={bestScore:F2}).");
                    }

                    // Gate-level stop: when the sheet passed and the lowest per-view
                    // score also clears the pass threshold, stop after this batch.
                    if (sheetPassed && !finalAcceptedBatch)
                    {
                        if (!backendForcedPass && finalViewScore < passThreshold)
                        {
                            PluginLog.WriteLine($"[DrawAI] Layer 3: sheet PASSED (score={result.QualityScore:F2}) but " +
                                  $"lowest per-view score is {finalViewScore:F2} < {passThreshold:F2} — " +
                                  $"applying {result.Corrections.Count} correction(s) and continuing.");
                        }
                        else
                        {
                            PluginLog.WriteLine($"[DrawAI] Layer 3: PASSED review (score={result.QualityScore:F2}{(backendForcedPass ? ", forced: " + result.ForcedPassReason : "")}) — " +
                                  $"applying {result.Corrections.Count} pending safe correction(s), then stopping.");
                            finalAcceptedBatch = true;
                        }
                    }
                    // This is set before the optional rescore, which may overwrite it with the
                    // post-correction score.
                    prevReviewScore = result.QualityScore;

                    // After pass 2, if score is still low, allow more passes.
                    if (pass == 2 && result.QualityScore < 0.65 && effectiveMaxPasses < 6)
                    {
                        effectiveMaxPasses = 6;
                        PluginLog.WriteLine($"[DrawAI] Layer 3: score still low ({result.QualityScore:F2}), extending to pass 3");
                    }

                    // 5. Cost-saving cap: at most 5 corrections per pass, by priority.
                    var sortedCorrections = new List<CorrectionAction>(result.Corrections ?? new List<CorrectionAction>());
                    // Sorting a copy leaves result.Corrections, which LastCorrectionPlan points
                    // to, in its original order and complete.
                    sortedCorrections.Sort(PriorityCorrectionComparison);
                    // Only the score, the pass flag and at most five corrections are carried over;
                    // for example, eight sorted corrections become the first five.
                    var filteredResult = new CorrectionPlan
                    {
                        QualityScore = result.QualityScore,
                        Pass = result.Pass,
                        Corrections = sortedCorrections.Count <= 5 ? sortedCorrections : sortedCorrections.GetRange(0, 5),
                    };

                    // 6. Apply the corrections inside one undo object.
                    _drawModel.Extension.StartRecordingUndoObject();
                    var applyClock = Stopwatch.StartNew();
                    // Application runs inside the undo object opened above, so one undo step can
                    // later revert the whole batch.
                    lastResults = modifier.ApplyCorrectionsWithVerification(filteredResult, _drawModel);
                    // Counts only the corrections whose verification reported success.
                    int appliedCount = lastResults.FindAll(r => r.Success).Count;
                    applyClock.Stop();
                    // A changed drawing no longer matches the recorded verdict.
                    if (appliedCount > 0)
                        LastVerdictIsStale = true;
                    PluginLog.WriteLine($"[DrawAI][Timing] pass #{pass}: apply_corrections={applyClock.ElapsedMilliseconds}ms " +
                                        $"({appliedCount}/{filteredResult.Corrections.Count} applied)");

                    // 7. Programmatic duplicate dimension cleanup after correction batch.
                    int dimsDuplicatesReAudit = modifier.DeleteAllDuplicateDimensions();
                    if (dimsDuplicatesReAudit > 0)
                    {
                        PluginLog.WriteLine($"[DrawAI] Post-correction dedup: removed {dimsDuplicatesReAudit} more duplicates");
                    }

                    // The rebuild and auto-arrange sit inside the same undo object, so a revert
                    // also undoes them.
                    _drawModel.ForceRebuild3(true);
                    TryNativeAutoArrangeDimensions();
                    // Closing the object here makes this batch the step that EditUndo2(1) reverts
                    // below.
                    _drawModel.Extension.FinishRecordingUndoObject2($"DrawAI Pass {pass}", true);

                    // 8. Objective pass-local revert: capture the after-state and compare
                    //    it against the before-state.
                    var afterSnapshot = reader.CaptureFullState();

                    // A missing snapshot or issue list counts as zero issues.
                    int issuesBefore = snapshot?.DetectedIssues?.Count ?? 0;
                    int issuesAfter = afterSnapshot?.DetectedIssues?.Count ?? 0;

                    int dimsBefore = CountSnapshotDimensions(snapshot);
                    int dimsAfter = CountSnapshotDimensions(afterSnapshot);

                    // Deliberate deletions are not counted as damage.
                    int intentionalDeletions = 0;
                    // Delete actions in the capped batch are counted whether or not they
                    // succeeded.
                    foreach (var correction in filteredResult.Corrections)
                    {
                        if (correction.Action == "delete_dimension" || correction.Action == "delete_annotation")
                            intentionalDeletions++;
                    }
                    intentionalDeletions += dimsDuplicatesReAudit;

                    // For example, 20 dimensions before, two delete actions and one dedup allow a
                    // drop to 17; a count of 16 is treated as a regression.
                    bool suspiciousRedesign = dimsAfter < dimsBefore - intentionalDeletions;
                    // Any increase in detected issues counts as a regression.
                    bool regressionByProblemCount = issuesAfter > issuesBefore;
                    bool shouldRevert;

                    string objectiveVerdict;
                    if (suspiciousRedesign || regressionByProblemCount)
                    {
                        shouldRevert = true;
                        objectiveVerdict = $"objective regression (dims {dimsBefore}->{dimsAfter} with " +
                                           $"{intentionalDeletions} intentional delete(s); " +
                                           $"issues {issuesBefore}->{issuesAfter})";
                    }
                    else if (appliedCount == 0 && dimsDuplicatesReAudit == 0)
                    {
                        // Nothing changed, so there is nothing to judge and nothing to undo.
                        shouldRevert = false;
                        objectiveVerdict = "no changes applied";
                    }
                    else
                    {
                        shouldRevert = false;
                        objectiveVerdict = $"objectively OK (dims {dimsBefore}->{dimsAfter}, " +
                                           $"issues {issuesBefore}->{issuesAfter})";
                    }

                    if (shouldRevert)
                    {
                        // One undo step reverts the whole pass, including the dedup and arrange;
                        // the verdict is fresh again because the drawing is back to the reviewed
                        // state.
                        _drawModel.EditUndo2(1);
                        _drawModel.ForceRebuild3(true);
                        LastVerdictIsStale = false;
                        PluginLog.WriteLine($"[DrawAI] Layer 3 pass #{pass}: corrections REVERTED — {objectiveVerdict}");
                        break;
                    }

                    // The verdict is stale when the dedup deleted dimensions after the review,
                    // even if no correction applied.
                    if (dimsDuplicatesReAudit > 0)
                        LastVerdictIsStale = true; // dedup mutated the drawing after the review
                    // Only kept passes reach this line, so reverted work is never counted.
                    totalCorrections += appliedCount + dimsDuplicatesReAudit;
                    PluginLog.WriteLine($"[DrawAI] Layer 3 pass #{pass}: KEPT {appliedCount} correction(s) + " +
                                        $"{dimsDuplicatesReAudit} dedup(s) — {objectiveVerdict}");

                    // Cleanup screenshot
                    if (!string.IsNullOrEmpty(screenshotPath))
                    {
                        // Deletion errors are ignored; a leftover file does not stop the loop.
                        try { File.Delete(screenshotPath); } catch { }
                    }

                    // With no applied corrections and no dedup the drawing is unchanged, so a new
                    // pass would see the same state.
                    if (appliedCount == 0 && dimsDuplicatesReAudit == 0)
                    {
                        PluginLog.WriteLine($"[DrawAI] Layer 3 pass #{pass}: 0 of {filteredResult.Corrections.Count} " +
                              "correction(s) could be applied — no progress possible, stopping WITHOUT a re-score (the drawing is unchanged, so the score cannot have moved).");
                        break;
                    }

                    // 9. Post-correction re-score so the verdict reflects the corrected drawing.
                    if (!finalAcceptedBatch && pass < effectiveMaxPasses)
                    {
                        // The rescore runs only when more passes remain and this batch is not the
                        // last; it reviews the after-snapshot, so the verdict describes the
                        // corrected drawing.
                        string rescorePath = reader.ExportScreenshot();
                        var rescoreClock = Stopwatch.StartNew();
                        CorrectionPlan rescoreResult = await cloudService.ReviewDrawing(
                            plan, afterSnapshot, rescorePath, pass,
                            prevReviewScore > 0 ? prevReviewScore : (double?)null,
                            lastResults,
                            focus: "full");
                        rescoreClock.Stop();

                        // Clean up rescore screenshot
                        if (!string.IsNullOrEmpty(rescorePath))
                        {
                            try { File.Delete(rescorePath); } catch { }
                        }

                        // A non-null rescore always replaces prevReviewScore and may raise
                        // bestScore; only a successful one replaces LastCorrectionPlan and clears
                        // the stale flag.
                        if (rescoreResult != null)
                        {
                            prevReviewScore = rescoreResult.QualityScore;
                            if (prevReviewScore > bestScore) bestScore = prevReviewScore;
                            if (!rescoreResult.ReviewFailed)
                            {
                                // As with the sheet review, a missing sheet size is filled in from
                                // the snapshot the review was given.
                                if (rescoreResult.SheetWidth == null && afterSnapshot != null && afterSnapshot.SheetWidth > 0)
                                {
                                    rescoreResult.SheetWidth = afterSnapshot.SheetWidth;
                                    rescoreResult.SheetHeight = afterSnapshot.SheetHeight;
                                }
                                LastCorrectionPlan = rescoreResult;
                                LastVerdictIsStale = false;
                            }
                        }
                        PluginLog.WriteLine($"[DrawAI] Layer 3 pass #{pass}: post-correction score={prevReviewScore:F2} " +
                            $"(best={bestScore:F2})");
                        PluginLog.WriteLine($"[DrawAI][Timing] pass #{pass}: rescore_review={rescoreClock.ElapsedMilliseconds}ms");
                    }

                    // The last accepted batch has been applied and kept, so the loop ends here
                    // instead of starting another review.
                    if (finalAcceptedBatch)
                    {
                        PluginLog.WriteLine($"[DrawAI] Layer 3: final correction batch applied — review loop complete " +
                              $"(score={prevReviewScore:F2}, total corrections={totalCorrections}).");
                        break;
                    }

                    PluginLog.WriteLine($"[DrawAI][Timing] pass #{pass} TOTAL={passClock.ElapsedMilliseconds}ms");
                }
            }
            catch (Exception ex)
            {
                // The error ends the loop; the score and the correction count gathered so far are
                // still stored and returned.
                PluginLog.WriteLine($"[DrawAI] Layer 3 review loop error: {ex.Message}");
            }

            reviewLoopClock.Stop();
            PluginLog.WriteLine($"[DrawAI][Timing] review loop TOTAL={reviewLoopClock.ElapsedMilliseconds}ms " +
                                $"(score={prevReviewScore:F2}, corrections={totalCorrections})");
            // Holds the last sheet or rescore score, or 0 when no review ever completed.
            LastReviewScore = prevReviewScore;

            return totalCorrections;
        }
    }
}
