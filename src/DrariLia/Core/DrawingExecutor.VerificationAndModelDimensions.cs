/*
 * Runs the drawing executor's end-of-run checks and its model-dimension stages in SolidWorks. The
 * two async methods build a DrawingReader snapshot, add "key=name" entries for the views this
 * executor created, export a screenshot and send both to CloudService. VerifyAsync only records
 * the returned verdict, while RunLayoutReviewAsync applies the returned move_view corrections
 * through DrawingModifier. The private helpers share _createdViews, _drawDoc and _drawModel.
 * InsertModelDimensions imports model annotations once, guarded by _modelDimensionsInserted, then
 * cleans dimension text and clamps positions in that order; other helpers add fallback dimensions
 * or keep one dowel symbol per hole-table view. Most stages log failures through PluginLog and
 * return instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DrariLia.Models;
using DrariLia.Services;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace DrariLia.Core
{
    /// <summary>
    /// Orchestrates SolidWorks API calls to create or modify drawings.
    /// </summary>
    public partial class DrawingExecutor
    {
        /// <summary>
        /// Independent final-state verification of the drawing as it stands:
        /// captures the drawing's end state and a screenshot, asks the cloud
        /// service to verify it and records the verdict. Never alters the
        /// drawing; returns null when the review is unavailable or fails, so
        /// the caller keeps the loop's own verdict.
        /// </summary>
        public async Task<CorrectionPlan> VerifyAsync(DrawingPlan plan, CloudService cloudService)
        {
            // Each missing dependency yields null, the same result as an unavailable review, so
            // the caller falls back to its own verdict without a separate error path.
            if (_drawDoc == null || _drawModel == null || cloudService == null) return null;

            // This is declared outside the try so the finally block can delete the exported image
            // whether the cloud call succeeds, reports a failed review or throws.
            string screenshotPath = null;
            try
            {
                var reader = new DrawingReader(_swApp, _drawDoc, _drawModel, _planOrientationByViewName);
                // Rebuilding and zooming to fit before the capture makes the state read and the
                // screenshot reflect current geometry with the whole sheet in view.
                _drawModel.EditRebuild3();
                _drawModel.ViewZoomtofit2();

                // Snapshot construction as in RunLayoutReviewAsync
                // (end-state read, no mutation).
                var snapshot = reader.CaptureFullState();
                if (snapshot.ViewNames == null)
                    snapshot.ViewNames = new List<string>();
                // Each created view is listed as its plan key, "=" and its SolidWorks name, so the
                // service can link plan view ids to drawing view names; an entry already in the
                // list is not added twice.
                foreach (var kvp in _createdViews)
                {
                    string entry = kvp.Key + "=" + kvp.Value.Name;
                    if (!snapshot.ViewNames.Contains(entry))
                        snapshot.ViewNames.Add(entry);
                }
                // The round's applied-dimension and hole-table outcomes go
                // along with the snapshot.
                if (DimensionOutcomes.Count > 0)
                    snapshot.DimensionOutcomes =
                        new List<DimensionOutcome>(DimensionOutcomes);
                // Empty outcome lists leave the snapshot fields as they were. Non-empty ones are
                // copied into new List instances, so the snapshot does not hold the executor's own
                // lists.
                if (HoleTableOutcomes.Count > 0)
                    snapshot.HoleTableOutcomes =
                        new List<HoleTableOutcome>(HoleTableOutcomes);

                // The path is stored before the awaited call, so the finally block can find the
                // file even if the call throws.
                screenshotPath = reader.ExportScreenshot();

                // The stopwatch brackets only the cloud round trip; its elapsed milliseconds
                // appear in the summary log line below.
                var watch = Stopwatch.StartNew();
                var verdict = await cloudService.VerifyDrawing(
                    snapshot,
                    screenshotPath,
                    "generated",
                    plan);
                watch.Stop();

                // null/failed = keep the loop's verdict (graceful no-op).
                if (verdict == null || verdict.ReviewFailed)
                {
                    PluginLog.WriteLine(
                        "[DrawAI] Final verification: review unavailable; keeping the loop's verdict.");
                    return null;
                }

                // Sheet dims back-fill from the snapshot.
                if (!verdict.SheetWidth.HasValue && snapshot.SheetWidth > 0)
                {
                    // The snapshot's sheet size fills the gap only when the verdict has no width
                    // and the snapshot width is positive. Height is copied together with width and
                    // has no separate check.
                    verdict.SheetWidth = snapshot.SheetWidth;
                    verdict.SheetHeight = snapshot.SheetHeight;
                }

                // A verdict is recorded only on this successful path, so unavailable, failed or
                // thrown reviews leave nothing recorded.
                RecordVerdict(
                    verdict,
                    false);

                PluginLog.WriteLine(
                    $"[DrawAI] Final verification: score={verdict.QualityScore:F2} " +
                    $"pass={verdict.Pass} " +
                    $"issues={verdict.IssuesFound} ({watch.ElapsedMilliseconds}ms)");

                // A non-null return tells the caller to use this verdict instead of the loop's
                // own.
                return verdict;
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown by the service call or the reader, becomes a
                // logged null result; the finally block still removes the screenshot.
                PluginLog.WriteLine("[DrawAI] Final verification failed: " + ex.Message);
                return null;
            }
            finally
            {
                if (!string.IsNullOrEmpty(screenshotPath))
                {
                    // Errors during deletion are swallowed, so cleaning up the temporary file
                    // cannot replace the method's result with an exception.
                    try { System.IO.File.Delete(screenshotPath); }
                    catch { }
                }
            }
        }

        /// <summary>Count a view's annotations, -1 if SolidWorks refuses to say,
        /// so that a failed read is not mistaken for an empty view.</summary>
        private static int CountViewAnnotations(IView view)
        {
            try
            {
                // A null annotation array counts as 0. Only a thrown exception gives -1, so
                // callers must treat a negative value as unknown rather than as an empty view.
                return ((object[])view.GetAnnotations())?.Length ?? 0;
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine(
                    "[DrawAI] CountViewAnnotations failed for view '" + SafeViewName(view) + "': " +
                    ex.Message + ". Reporting -1 (unknown) so this is not mistaken for an empty view.");
                return -1;
            }
        }

        /// <summary>A view's name for logging, never throwing.</summary>
        private static string SafeViewName(IView view)
        {
            try
            {
                // The null-conditional handles a null view. A property read that throws falls to
                // the catch, so log messages always get some string.
                return view?.Name ?? "(null)";
            }
            catch
            {
                return "(unreadable)";
            }
        }

        /// <summary>Total number of dimensions over all views of a snapshot.</summary>
        private static int CountSnapshotDimensions(DrawingSnapshot snapshot)
        {
            // A null snapshot or a null view list counts as zero. Null view entries and views
            // without a dimension list are skipped, not counted.
            if (snapshot?.Views == null) return 0;

            int count = 0;
            foreach (var view in snapshot.Views)
            {
                if (view?.Dimensions != null)
                    count += view.Dimensions.Count;
            }
            return count;
        }

        /// <summary>
        /// Runs a layout-only review pass. It builds the same snapshot as VerifyAsync, without the
        /// outcome lists, asks the service for a "layout" review and applies only its move_view
        /// corrections. It returns true when the review ran, passed or was unavailable, and false
        /// only when an exception escapes to the outer catch.
        /// </summary>
        public async Task<bool> RunLayoutReviewAsync(DrawingPlan plan, CloudService cloudService)
        {
            try
            {
                var reader = new DrawingReader(_swApp, _drawDoc, _drawModel, _planOrientationByViewName);
                // The modifier receives the same _createdViews map that supplies the "key=name"
                // entries, so corrections refer to the views listed in the snapshot.
                var modifier = new DrawingModifier(_swApp, _drawDoc, _drawModel, _createdViews);

                _drawModel.EditRebuild3();
                _drawModel.ViewZoomtofit2();

                var snapshot = reader.CaptureFullState();
                if (snapshot.ViewNames == null)
                    snapshot.ViewNames = new List<string>();
                foreach (var kvp in _createdViews)
                {
                    string entry = kvp.Key + "=" + kvp.Value.Name;
                    if (!snapshot.ViewNames.Contains(entry))
                        snapshot.ViewNames.Add(entry);
                }

                // The screenshot is removed as soon as the review returns, before any correction
                // is applied.
                string screenshotPath = reader.ExportScreenshot();
                var result = await cloudService.ReviewDrawing(
                    plan, snapshot, screenshotPath, 1, null, null, "layout", null, null, null, null);

                if (!string.IsNullOrEmpty(screenshotPath))
                {
                    try { System.IO.File.Delete(screenshotPath); }
                    catch { }
                }

                // A null result counts as a pass, and so does a failing result with no
                // corrections. For null, the score placeholder in the log prints empty because of
                // the null-conditional.
                if (result == null || result.Pass || result.Corrections.Count == 0)
                {
                    PluginLog.WriteLine(string.Format(
                        "[DrawAI] Layout review: PASSED (score={0:F2})", result?.QualityScore));
                    return true;
                }

                // Only view moves are applied from the layout review.
                int applied = 0;
                foreach (var action in result.Corrections)
                {
                    // Corrections of any other action are ignored in this pass, even when the
                    // review failed because of them.
                    if (action.Action != "move_view") continue;
                    try
                    {
                        // Each move is attempted on its own. An exception is logged and the loop
                        // continues, and only moves that ApplyCorrection reports as done are
                        // counted.
                        if (modifier.ApplyCorrection(action))
                            applied++;
                    }
                    catch (Exception ex)
                    {
                        PluginLog.WriteLine("[DrawAI] Layout review move_view failed: " + ex.Message);
                    }
                }

                if (applied > 0)
                {
                    // The forced rebuild happens only when at least one move took effect, so a
                    // pass with nothing applied leaves the model untouched.
                    _drawModel.ForceRebuild3(true);
                    PluginLog.WriteLine(
                        $"[DrawAI] Layout review: applied {applied} view moves " +
                        $"(score={result.QualityScore:F2})");
                }
                // The method reports true even when every move failed or none was of the move_view
                // kind; only exceptions outside the loop produce false.
                return true;
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] Layout review error: " + ex.Message);
                return false;
            }
        }

        /// <summary>Imports the model's dimensions marked for drawing and its
        /// hole callouts into all views, then cleans up and clamps them. Runs
        /// only once per drawing.</summary>
        private void InsertModelDimensions()
        {
            // The guard flag is set only at the end of a run that does not throw, so an exception
            // partway leaves it false and a later call imports again.
            if (_modelDimensionsInserted) return;

            try
            {
                // The extra per-view import further down runs only when both this version check
                // and the ProductionDrawing preference are true. The configuration is loaded once
                // per call.
                bool isSw2025 = IsSolidWorks2025OrLater();
                bool productionDrawing = PluginConfig.Load().Preferences.ProductionDrawing;
                int totalAnnotations = 0;

                // The selection is cleared before each import so no leftover selection is present;
                // the log labels these imports as covering all views.
                _drawModel.ClearSelection2(true);
                object marked = _drawDoc.InsertModelAnnotations3(
                    (int)swImportModelItemsSource_e.swImportModelItemsFromEntireModel,
                    (int)swInsertAnnotation_e.swInsertDimensionsMarkedForDrawing,
                    true, false, false, false);
                // The log records only whether the call returned a non-null object, not how many
                // items were added.
                PluginLog.WriteLine(
                    $"[DrawAI] InsertModelAnnotations3 (marked for drawing, all views): {marked != null}");

                _drawModel.ClearSelection2(true);
                // This second import passes the raw type value 32 instead of a named
                // swInsertAnnotation_e member; the log line labels it as hole callouts.
                object holeCallouts = _drawDoc.InsertModelAnnotations3(
                    (int)swImportModelItemsSource_e.swImportModelItemsFromEntireModel,
                    32,
                    true, false, false, false);
                PluginLog.WriteLine(
                    $"[DrawAI] InsertModelAnnotations3 (hole callouts, all views): {holeCallouts != null}");

                // Counts are read after both imports. totalAnnotations sums every annotation kind
                // in each view, not only dimensions.
                foreach (var kvp in _createdViews)
                {
                    IView view = kvp.Value;
                    var annotations = (object[])view.GetAnnotations();
                    int count = annotations != null ? annotations.Length : 0;
                    totalAnnotations += count;
                    PluginLog.WriteLine(
                        $"[DrawAI] View '{view.Name}' now has {count} annotations after model import");

                    if (isSw2025 && productionDrawing)
                    {
                        try
                        {
                            // A failure of the extra import on one view is logged, and the loop
                            // continues with the next view.
                            ImportAnnotationsSw2025(view);
                        }
                        catch (Exception ex)
                        {
                            PluginLog.WriteLine("[DrawAI] SW2025 ImportAnnotations not available: " + ex.Message);
                        }
                    }
                }

                // Cleanup runs before clamping, so dimensions deleted as near-zero are gone before
                // positions are checked, and only the remaining ones can be moved.
                CleanupImportedDimensionText();
                ClampDimensionsToSheetBounds();

                PluginLog.WriteLine(
                    $"[DrawAI] InsertModelDimensions complete: total annotations across all views = {totalAnnotations}");
                _modelDimensionsInserted = true;
            }
            catch (Exception ex)
            {
                // After a failure the guard flag stays false, so the whole import can run again on
                // a later call.
                PluginLog.WriteLine("InsertModelDimensions failed: " + ex.Message);
            }
        }

        /// <summary>Fallback for orthographic views with fewer than two
        /// dimensions: inserts the marked model dimensions into that view only.</summary>
        private void TryInsertModelItems2()
        {
            // Unlike InsertModelDimensions, this imports view by view and only where coverage is
            // low. It has no once-only guard, so it can run again after earlier calls.
            try
            {
                foreach (var kvp in _createdViews)
                {
                    IView view = kvp.Value;
                    string name = view.Name ?? "";
                    // A view counts as pictorial when its name is in _isoViewNames or contains
                    // "Isometric" or "Trimetric". A null name becomes "", which the name checks do
                    // not skip.
                    if (_isoViewNames.Contains(name) || name.Contains("Isometric") || name.Contains("Trimetric"))
                        continue;

                    int dimCount = CountDisplayDimensions(view);
                    // A view with 0 or 1 display dimensions gets the fallback, and one with 2 or
                    // more is left alone. Because CountDisplayDimensions returns 0 when it cannot
                    // read annotations, unreadable views also get the fallback.
                    if (dimCount >= 2) continue;

                    // The view is activated and selected so the import targets it alone. If
                    // selection fails, the view is skipped without any log line.
                    _drawDoc.ActivateView(view.Name);
                    if (_drawModel.Extension.SelectByID2(view.Name, "DRAWINGVIEW", 0, 0, 0, false, 0, null, 0))
                    {
                        object inserted = _drawDoc.InsertModelAnnotations3(
                            (int)swImportModelItemsSource_e.swImportModelItemsFromEntireModel,
                            (int)swInsertAnnotation_e.swInsertDimensionsMarkedForDrawing,
                            false, false, false, true);
                        PluginLog.WriteLine(
                            $"[DrawAI] TryInsertModelItems2 (low-coverage fallback, had {dimCount} dims) " +
                            $"on '{view.Name}': {inserted != null}");
                    }
                }
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] TryInsertModelItems2 failed: " + ex.Message);
            }
        }

        /// <summary>Number of display dimensions on a view; 0 if they cannot be read.</summary>
        private int CountDisplayDimensions(IView view)
        {
            // Only annotations whose specific object is an IDisplayDimension are counted. If
            // reading throws partway, the count gathered so far is returned, which is 0 when
            // GetAnnotations itself fails.
            int count = 0;
            try
            {
                var annotations = (object[])view.GetAnnotations();
                if (annotations != null)
                {
                    foreach (object obj in annotations)
                    {
                        var ann = obj as IAnnotation;
                        if (ann != null && ann.GetSpecificAnnotation() is IDisplayDimension)
                            count++;
                    }
                }
            }
            catch { }
            return count;
        }

        /// <summary>Runs SolidWorks' auto-dimensioning on the primary view
        /// unless it already carries at least five dimensions.</summary>
        private void AutoDimensionViews()
        {
            try
            {
                // The primary view is the first entry, in the map's enumeration order, whose
                // lowercased key contains "front" or "view1". Otherwise it is the first view in
                // the map.
                IView primary = null;
                foreach (var kvp in _createdViews)
                {
                    string key = kvp.Key.ToLowerInvariant();
                    if (key.Contains("front") || key.Contains("view1"))
                    {
                        primary = kvp.Value;
                        break;
                    }
                }
                if (primary == null && _createdViews.Count > 0)
                    primary = _createdViews.Values.First();
                if (primary == null) return;

                // This count repeats CountDisplayDimensions without its inner catch, so a read
                // failure here goes to the outer catch and skips auto-dimensioning.
                int before = 0;
                var beforeAnnotations = (object[])primary.GetAnnotations();
                if (beforeAnnotations != null)
                {
                    foreach (object obj in beforeAnnotations)
                    {
                        var ann = obj as IAnnotation;
                        if (ann != null && ann.GetSpecificAnnotation() is IDisplayDimension)
                            before++;
                    }
                }

                // The threshold is five: a primary view with 4 dimensions is auto-dimensioned, and
                // one with 5 is left as is.
                if (before >= 5)
                {
                    PluginLog.WriteLine(
                        $"[DrawAI] AutoDimensionViews: primary view already has {before} dims, skipping");
                    return;
                }

                _drawModel.ClearSelection2(true);
                // AutoDimension acts on the selected view, so if the primary view cannot be
                // selected the method stops before changing anything.
                if (!_drawModel.Extension.SelectByID2(primary.Name, "DRAWINGVIEW", 0, 0, 0, false, 0, null, 0))
                {
                    PluginLog.WriteLine("[DrawAI] AutoDimensionViews: could not select primary view");
                    return;
                }

                // The return value is not checked. The effect is measured only by recounting the
                // view's display dimensions afterwards.
                _drawDoc.AutoDimension(1, 1, -1, 1, -1);

                int after = 0;
                var afterAnnotations = (object[])primary.GetAnnotations();
                if (afterAnnotations != null)
                {
                    foreach (object obj in afterAnnotations)
                    {
                        var ann = obj as IAnnotation;
                        if (ann != null && ann.GetSpecificAnnotation() is IDisplayDimension)
                            after++;
                    }
                }

                PluginLog.WriteLine(
                    $"[DrawAI] AutoDimensionViews: added {after - before} dims " +
                    $"(before={before}, after={after})");
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] AutoDimensionViews failed: " + ex.Message);
            }
        }

        /// <summary>Clears imported text overrides whose number is far larger
        /// than the dimension's real value, and deletes near-zero dimensions.</summary>
        private void CleanupImportedDimensionText()
        {
            try
            {
                int fixedCount = 0;
                int deletedCount = 0;
                foreach (var kvp in _createdViews)
                {
                    IView view = kvp.Value;
                    // The view is activated before its dimensions are read and edited or deleted.
                    _drawDoc.ActivateView(view.Name);
                    var annotations = (object[])view.GetAnnotations();
                    if (annotations == null) continue;

                    foreach (object obj in annotations)
                    {
                        var ann = obj as IAnnotation;
                        // Annotations are filtered by type code first; the cast to
                        // IDisplayDimension below then guards against a specific object of another
                        // kind.
                        if (ann == null || ann.GetType() != (int)swAnnotationType_e.swDisplayDimension)
                            continue;

                        var dispDim = ann.GetSpecificAnnotation() as IDisplayDimension;
                        if (dispDim == null) continue;

                        IDimension dim = dispDim.GetDimension2(0);
                        if (dim == null) continue;

                        // The system value is in metres, and only the first element of the
                        // returned array is used. The factor 1000 gives millimetres, e.g. 0.025
                        // becomes 25 mm.
                        double actualMm = ((double[])dim.GetSystemValue3(
                            (int)swInConfigurationOpts_e.swThisConfiguration, null))[0] * 1000.0;
                        string text = dispDim.GetText(0);

                        double shownValue;
                        // The regex takes the first run of digits with an optional decimal part
                        // and ignores signs and prefixes. For example, text with a 250 after a
                        // prefix character parses as 250. If the real value is 20 mm, 250 > 20 ×
                        // 10 = 200, so the override is cleared. Text without digits gives an empty
                        // match, so TryParse fails and the dimension is left alone.
                        if (!string.IsNullOrEmpty(text) &&
                            double.TryParse(Regex.Match(text, "[\\d]+\\.?[\\d]*").Value,
                                NumberStyles.Float, CultureInfo.InvariantCulture, out shownValue) &&
                            actualMm > DATUM_OFFSET_VALUE_TOL_MM &&
                            shownValue > actualMm * 10.0)
                        {
                            // Text slots 0 through 2 of the display dimension are set to empty
                            // strings.
                            dispDim.SetText(0, "");
                            dispDim.SetText(1, "");
                            dispDim.SetText(2, "");
                            fixedCount++;
                            PluginLog.WriteLine(
                                $"[DrawAI] CleanupDimText: fixed '{text}' -> auto (actual={actualMm:F2}mm) in view '{view.Name}'");
                        }

                        // Only positive values below the tolerance are deleted, and values of zero
                        // or below are kept. The fix branch requires a value above the tolerance,
                        // so one dimension is never both fixed and deleted.
                        if (actualMm < DATUM_OFFSET_VALUE_TOL_MM && actualMm > 0)
                        {
                            // Passing false to Select3 replaces the selection, so DeleteSelection2
                            // removes only this dimension and its children. The array being
                            // iterated was read before any deletion.
                            ann.Select3(false, null);
                            _drawModel.Extension.DeleteSelection2(
                                (int)swDeleteSelectionOptions_e.swDelete_Children);
                            deletedCount++;
                            PluginLog.WriteLine(
                                $"[DrawAI] CleanupDimText: deleted bogus dim (value={actualMm:F4}mm) in view '{view.Name}'");
                        }
                    }
                }

                if (fixedCount > 0 || deletedCount > 0)
                {
                    PluginLog.WriteLine(
                        $"[DrawAI] CleanupImportedDimensionText: fixed {fixedCount} text overrides, deleted {deletedCount} bogus dims");
                }
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] CleanupImportedDimensionText failed: " + ex.Message);
            }
        }

        /// <summary>Moves dimensions that lie off the sheet (inside a margin)
        /// or too far from their view's outline back into bounds.</summary>
        private void ClampDimensionsToSheetBounds()
        {
            try
            {
                // Without a known positive sheet size there is no bound to clamp to, so nothing is
                // moved.
                if (_sheetWidthM <= 0 || _sheetHeightM <= 0) return;

                int moved = 0;
                // All lengths here are sheet metres: 12 mm from each sheet edge, and 40 mm of
                // slack around each view outline.
                double sheetMargin = 0.012;
                foreach (var kvp in _createdViews)
                {
                    IView view = kvp.Value;
                    _drawDoc.ActivateView(view.Name);
                    var outline = (double[])view.GetOutline();
                    if (outline == null || outline.Length < 4) continue;

                    // The outline is read as [minX, minY, maxX, maxY]. Views whose outline has
                    // fewer than four values are skipped.
                    double minX = outline[0];
                    double minY = outline[1];
                    double maxX = outline[2];
                    double maxY = outline[3];
                    double viewSlack = 0.04;

                    var annotations = (object[])view.GetAnnotations();
                    if (annotations == null) continue;

                    foreach (object obj in annotations)
                    {
                        var ann = obj as IAnnotation;
                        if (ann == null || ann.GetType() != (int)swAnnotationType_e.swDisplayDimension)
                            continue;

                        var pos = (double[])ann.GetPosition();
                        if (pos == null || pos.Length < 2) continue;

                        double x = pos[0];
                        double y = pos[1];
                        // A dimension is flagged when it lies outside either box: the sheet inset
                        // by the margin, or the view outline grown by the slack.
                        bool outOfBounds =
                            x < sheetMargin || x > _sheetWidthM - sheetMargin ||
                            y < sheetMargin || y > _sheetHeightM - sheetMargin ||
                            x < minX - viewSlack || x > maxX + viewSlack ||
                            y < minY - viewSlack || y > maxY + viewSlack;

                        if (!outOfBounds) continue;

                        // The position is clamped to the sheet box first and then to the view box,
                        // so the view box wins where they disagree. Example: sheet width 0.42, x =
                        // 0.45 and view maxX = 0.30 give 0.408 from the sheet clamp, then 0.34.
                        double newX = Math.Max(sheetMargin, Math.Min(x, _sheetWidthM - sheetMargin));
                        double newY = Math.Max(sheetMargin, Math.Min(y, _sheetHeightM - sheetMargin));
                        newX = Math.Max(minX - viewSlack, Math.Min(newX, maxX + viewSlack));
                        newY = Math.Max(minY - viewSlack, Math.Min(newY, maxY + viewSlack));
                        try
                        {
                            // A failed SetPosition2 is ignored and is not counted as moved.
                            ann.SetPosition2(newX, newY, 0);
                            moved++;
                        }
                        catch { }
                    }
                }

                if (moved > 0)
                {
                    PluginLog.WriteLine(
                        $"[DrawAI] ClampDimensionsToSheetBounds: moved {moved} out-of-bounds dimensions");
                }
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] ClampDimensionsToSheetBounds failed: " + ex.Message);
            }
        }

        /// <summary>Fallback that adds overall width and height dimensions to
        /// the primary view when the plan has none and the view carries fewer
        /// than three dimensions. Dimensions shorter than 5% of the part's
        /// smaller extent (at least 1mm) are deleted again.</summary>
        private void EnsureOverallDimensions(bool planHasOverallDims = false)
        {
            try
            {
                if (planHasOverallDims)
                {
                    PluginLog.WriteLine(
                        "[DrawAI] EnsureOverallDimensions: plan already carries overall dims, skipping fallback.");
                    return;
                }
                // Beyond this point at least one view exists, so the First() fallback below always
                // has an entry.
                if (_createdViews.Count == 0) return;

                IView view = null;
                string viewKey = null;
                foreach (var kvp in _createdViews)
                {
                    // The chosen view is the first key containing "front" or "profile", which is a
                    // different rule from AutoDimensionViews' "front" or "view1".
                    if (kvp.Key.ToLowerInvariant().Contains("front") || kvp.Key.ToLowerInvariant().Contains("profile"))
                    {
                        view = kvp.Value;
                        viewKey = kvp.Key;
                        break;
                    }
                }
                if (view == null)
                {
                    var first = _createdViews.First();
                    view = first.Value;
                    viewKey = first.Key;
                }

                var annotations = (object[])view.GetAnnotations();
                int dimCount = 0;
                if (annotations != null)
                {
                    foreach (object obj in annotations)
                    {
                        var ann = obj as IAnnotation;
                        // Here dimensions are counted by annotation type code, not by the
                        // specific-annotation cast used in CountDisplayDimensions.
                        if (ann != null && ann.GetType() == (int)swAnnotationType_e.swDisplayDimension)
                            dimCount++;
                    }
                }
                // Three or more dimensions of any kind on the chosen view are taken as enough, and
                // nothing is added.
                if (dimCount >= 3)
                {
                    PluginLog.WriteLine(
                        $"[DrawAI] EnsureOverallDimensions: view '{viewKey}' already has {dimCount} dims, skipping");
                    return;
                }

                _drawDoc.ActivateView(view.Name);
                var outline = (double[])view.GetOutline();
                if (outline == null || outline.Length < 4) return;

                double centerX = (outline[0] + outline[2]) / 2.0;
                double centerY = (outline[1] + outline[3]) / 2.0;
                double height = outline[3] - outline[1];
                double width = outline[2] - outline[0];
                var scaleRatio = (double[])view.ScaleRatio;
                // The two ratio entries turn sheet lengths into model lengths. For a ratio array
                // [1, 2], scale is 2, so an outline 0.1 m wide becomes 200 mm, and 5% of that is
                // 10 mm.
                double scale = scaleRatio != null ? scaleRatio[1] / scaleRatio[0] : 1.0;
                double minFromWidth = width * scale * 1000.0 * 0.05;
                double minFromHeight = height * scale * 1000.0 * 0.05;
                // The minimum is 5% of the smaller model extent, but at least 1 mm. For example,
                // width 0.1 m, height 0.04 m and scale 2 give 10 and 4, so minAllowed is 4 mm.
                double minAllowed = Math.Max(1.0, Math.Min(minFromWidth, minFromHeight));

                PluginLog.WriteLine(
                    "[DrawAI] EnsureOverallDimensions: view='" + viewKey + "', " +
                    $"outline W={width * 1000.0:F1}mm H={height * 1000.0:F1}mm, minAllowed={minAllowed:F1}mm");

                bool horizPlaced = false;
                bool vertPlaced = false;

                if (SelectOutermostEdgesMatchingModel(view, "y"))
                {
                    // The width dimension goes below the outline, offset by 12% of the outline
                    // height but at least 0.01 m. For example, height 0.05 gives 0.006, which is
                    // raised to 0.01.
                    double offset = Math.Max(0.01, height * 0.12);
                    double dimY = outline[1] - offset;
                    var dispDim = (IDisplayDimension)_drawModel.AddDimension2(centerX, dimY, 0);
                    if (dispDim != null)
                    {
                        IDimension dim = dispDim.GetDimension2(0);
                        double valueMm = dim != null
                            ? ((double[])dim.GetSystemValue3((int)swInConfigurationOpts_e.swThisConfiguration, null))[0] * 1000.0
                            : 0;
                        // The value is compared in model millimetres. When no IDimension comes
                        // back, the value is 0, so with minAllowed at least 1 mm the new dimension
                        // is always deleted.
                        if (valueMm < minAllowed)
                        {
                            PluginLog.WriteLine(
                                $"[DrawAI] EnsureOverallDimensions: horizontal dim value={valueMm:F2}mm < min={minAllowed:F1}mm, deleting");
                            var ann = (IAnnotation)dispDim.GetAnnotation();
                            if (ann != null)
                                ann.Select3(false, null);
                            _drawModel.Extension.DeleteSelection2(
                                (int)swDeleteSelectionOptions_e.swDelete_Children);
                        }
                        else
                        {
                            horizPlaced = true;
                            PluginLog.WriteLine(
                                $"[DrawAI] EnsureOverallDimensions: horizontal dim value={valueMm:F2}mm - OK");
                        }
                    }
                    PluginLog.WriteLine(
                        $"[DrawAI] EnsureOverallDimensions: horizontal (width) placed={horizPlaced}");
                }

                if (SelectOutermostEdgesMatchingModel(view, "x"))
                {
                    // The height dimension goes to the right of the outline, offset by 12% of its
                    // width but at least 0.01 m, level with the view centre.
                    double offset = Math.Max(0.01, width * 0.12);
                    double dimX = outline[2] + offset;
                    var dispDim = (IDisplayDimension)_drawModel.AddDimension2(dimX, centerY, 0);
                    if (dispDim != null)
                    {
                        IDimension dim = dispDim.GetDimension2(0);
                        double valueMm = dim != null
                            ? ((double[])dim.GetSystemValue3((int)swInConfigurationOpts_e.swThisConfiguration, null))[0] * 1000.0
                            : 0;
                        // The same rule as for the width dimension applies: a value under
                        // minAllowed means the just-added dimension is selected and deleted.
                        if (valueMm < minAllowed)
                        {
                            PluginLog.WriteLine(
                                $"[DrawAI] EnsureOverallDimensions: vertical dim value={valueMm:F2}mm < min={minAllowed:F1}mm, deleting");
                            var ann = (IAnnotation)dispDim.GetAnnotation();
                            if (ann != null)
                                ann.Select3(false, null);
                            _drawModel.Extension.DeleteSelection2(
                                (int)swDeleteSelectionOptions_e.swDelete_Children);
                        }
                        else
                        {
                            vertPlaced = true;
                            PluginLog.WriteLine(
                                $"[DrawAI] EnsureOverallDimensions: vertical dim value={valueMm:F2}mm - OK");
                        }
                    }
                    PluginLog.WriteLine(
                        $"[DrawAI] EnsureOverallDimensions: vertical (height) placed={vertPlaced}");
                }

                PluginLog.WriteLine(
                    $"[DrawAI] EnsureOverallDimensions complete: horiz={horizPlaced}, vert={vertPlaced}");
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] EnsureOverallDimensions failed: " + ex.Message);
            }
        }

        /// <summary>All hole-table annotations of the plan, top-level and per sheet.</summary>
        private static IEnumerable<AnnotationPlan> EnumerateHoleTablePlans(DrawingPlan plan)
        {
            // The iterator is lazy, and a null plan yields nothing. Top-level annotations come
            // first, then each sheet's in order. The type must equal "hole_table" exactly,
            // including case.
            if (plan == null) yield break;

            if (plan.Annotations != null)
            {
                foreach (var ann in plan.Annotations)
                {
                    if (ann != null && ann.Type == "hole_table")
                        yield return ann;
                }
            }

            if (plan.Sheets != null)
            {
                foreach (var sheet in plan.Sheets)
                {
                    if (sheet?.Annotations == null) continue;
                    foreach (var ann in sheet.Annotations)
                    {
                        if (ann != null && ann.Type == "hole_table")
                            yield return ann;
                    }
                }
            }
        }

        /// <summary>Keeps exactly one dowel symbol per hole-table view — the
        /// one at the planned datum hole — and hides the others.</summary>
        private void PruneDuplicateDowelSymbols(DrawingPlan plan)
        {
            if (plan == null) return;

            // The tolerance is in millimetres and is compared with the distances returned by
            // DowelSymbolDistanceToDatum.
            const double matchTolMm = 0.5;

            try
            {
                // The map is keyed by the plan's ViewId. When several hole tables name the same
                // view, the later one overwrites the earlier, so the last datum wins.
                var datumByView = new Dictionary<string, HolePointRef>();
                foreach (var ann in EnumerateHoleTablePlans(plan))
                {
                    if (ann?.DatumHole?.PointRef != null && !string.IsNullOrEmpty(ann.ViewId))
                        datumByView[ann.ViewId] = ann.DatumHole.PointRef;
                }

                if (datumByView.Count == 0)
                {
                    PluginLog.WriteLine(
                        "[DrawAI] Dowel symbols left as-is: no hole table carries a datum hole, so no view has a known reference origin.");
                    return;
                }

                int totalHidden = 0;
                int totalKept = 0;
                foreach (var kvp in _createdViews)
                {
                    IView view = kvp.Value;
                    HolePointRef datum;
                    // Views are matched through their _createdViews key, so only views whose plan
                    // id carries a datum hole are processed.
                    if (!datumByView.TryGetValue(kvp.Key, out datum) || datum == null)
                        continue;

                    var symbols = new List<IAnnotation>();
                    var annotations = (object[])view.GetAnnotations();
                    if (annotations == null) continue;

                    foreach (object obj in annotations)
                    {
                        var ann = obj as IAnnotation;
                        if (ann == null) continue;
                        try
                        {
                            // Each type read is guarded on its own, so one annotation that throws
                            // is skipped without abandoning the view.
                            if (ann.GetType() == (int)swAnnotationType_e.swDowelSym)
                                symbols.Add(ann);
                        }
                        catch { }
                    }

                    // With zero or one symbol nothing is hidden; the kept total grows by that
                    // count and the view is done.
                    if (symbols.Count <= 1)
                    {
                        totalKept += symbols.Count;
                        continue;
                    }

                    IAnnotation best = null;
                    double bestDistance = double.MaxValue;
                    string matchedBy = "attached edge";
                    foreach (var symbol in symbols)
                    {
                        // Symbols for which the helper returns a negative distance are skipped in
                        // this pass. A NaN result also fails the comparison, so it is skipped too.
                        double distance = DowelSymbolDistanceToDatum(symbol, datum);
                        if (!(distance < 0) && distance < bestDistance)
                        {
                            bestDistance = distance;
                            best = symbol;
                        }
                    }

                    // A match needs a nearest attachment distance of at most 0.5 mm. For example,
                    // 0.3 mm matches, while 0.8 mm falls to the position fallback.
                    bool matched = best != null && bestDistance <= matchTolMm;
                    if (!matched)
                    {
                        if (best != null)
                        {
                            PluginLog.WriteLine(
                                "[DrawAI] View '" + SafeViewName(view) + "': nearest dowel symbol " +
                                $"is {bestDistance:F2}mm from the planned datum hole " +
                                $"⌀{datum.Diameter:F2}mm, beyond the {matchTolMm}mm " +
                                "match tolerance — kept it anyway (best available match) and hid the rest, rather than leaving all symbols visible: Dalsarex's convention is exactly one reference-hole symbol per view, and a possibly-imprecise single symbol is a smaller defect than several definitely-wrong ones.");
                        }

                        // When there is no match, each symbol's sheet position is compared with
                        // the datum's sheet point. A symbol replaces the current best only if its
                        // distance is below bestDistance, which still holds the value from the
                        // attachment pass, or MaxValue if that pass found nothing.
                        double[] datumPoint = DatumSheetPoint(view, datum);
                        if (datumPoint != null)
                        {
                            foreach (var symbol in symbols)
                            {
                                double[] pos = null;
                                try
                                {
                                    pos = (double[])symbol.GetPosition();
                                }
                                catch { }

                                if (pos == null || pos.Length < 2) continue;

                                double distance = Math.Sqrt(
                                    Math.Pow(pos[0] - datumPoint[0], 2) +
                                    Math.Pow(pos[1] - datumPoint[1], 2));
                                if (distance < bestDistance)
                                {
                                    bestDistance = distance;
                                    best = symbol;
                                    matchedBy = "sheet position";
                                }
                            }
                        }

                        // This is the last resort: with no distance from either pass, the first
                        // symbol is kept so exactly one remains visible.
                        if (best == null)
                        {
                            best = symbols[0];
                            matchedBy = "arbitrary (no attachment or position on any symbol)";
                            PluginLog.WriteLine(
                                $"[DrawAI] View '{SafeViewName(view)}': {symbols.Count} dowel " +
                                "symbol(s) but NONE could be matched to the datum hole (no attached edge and no position on any of them) — kept the first one and hid the rest so the sheet shows exactly one, per Dalsarex's convention. This should be checked by hand.");
                        }
                    }

                    int hiddenHere = 0;
                    foreach (var symbol in symbols)
                    {
                        if (symbol == best) continue;
                        try
                        {
                            // Every symbol except the kept one gets Visible set to 3. A failure is
                            // logged for that symbol and is not counted as hidden.
                            symbol.Visible = 3;
                            hiddenHere++;
                        }
                        catch (Exception ex)
                        {
                            PluginLog.WriteLine(
                                "[DrawAI] Could not hide a dowel symbol on '" + SafeViewName(view) + "': " + ex.Message);
                        }
                    }

                    if (matched)
                    {
                        PluginLog.WriteLine(
                            "[DrawAI] View '" + SafeViewName(view) +
                            "': leaving the kept dowel symbol at its own attachment (a swDowelSym has no sheet position of its own and is drawn where it is attached, so there is nothing to reposition).");
                    }

                    totalHidden += hiddenHere;
                    // Views with two or more symbols add exactly one to the kept total, because
                    // best is always set by this point.
                    totalKept++;
                    PluginLog.WriteLine(
                        "[DrawAI] View '" + SafeViewName(view) + "': kept 1 dowel symbol at the " +
                        $"datum hole ⌀{datum.Diameter:F2}mm ({bestDistance:F2}mm away, " +
                        $"matched by {matchedBy}), hid {hiddenHere} duplicate(s).");
                }

                // The summary line appears only when at least one symbol was hidden somewhere,
                // even if some views were processed.
                if (totalHidden > 0)
                {
                    PluginLog.WriteLine(
                        $"[DrawAI] Dowel symbols: {totalKept} kept (one per hole-table view, " +
                        $"on its own XLOC 0/YLOC 0 hole), {totalHidden} hidden.");
                }
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] PruneDuplicateDowelSymbols failed: " + ex.Message);
            }
        }
    }
}
