/*
 * Reads the active drawing sheet through the SolidWorks COM API into a DrawingSnapshot of views,
 * dimensions and other annotations, converting sheet meters to millimetres, and exports PNG images
 * of the whole sheet or of each view. CaptureFullState drives the read: it rebuilds, records sheet
 * size and scale, and calls CaptureViewState per view, which activates that view and sends each
 * annotation to CaptureDimensionState or CaptureAnnotationState. It then walks the document's full
 * annotation list for dimensions not already held by a view, and finally runs DetectIssues over
 * the finished snapshot. Both export methods call ConfigureHighQualityExport before saving, and
 * CheckDimensionCompleteness compares a finished snapshot against ModelData. Most COM calls are
 * wrapped so failures are logged through PluginLog and partial results are returned instead of
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using DrariLia.Models;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace DrariLia.Core
{
    /// <summary>
    /// Reads the current drawing state from SolidWorks.
    /// Captures views, positions, dimensions, sheet info, and detects issues.
    /// </summary>
    public class DrawingReader
    {
        private readonly ISldWorks _swApp;
        /// <summary>
        /// Sheet and view access (current sheet, view activation) goes through _drawDoc, while
        /// rebuild, zoom, annotation traversal, preferences and saving go through _drawModel;
        /// ExportScreenshot also casts _drawModel to IDrawingDoc.
        /// </summary>
        private readonly IDrawingDoc _drawDoc;
        private readonly IModelDoc2 _drawModel;
        /// <summary>
        /// View name → canonical orientation name. When set, these values
        /// take precedence over IView.GetOrientationName(). Dict is keyed
        /// case-sensitively by view name. Optional — when null, falls back
        /// to runtime query.
        /// </summary>
        private readonly IReadOnlyDictionary<string, string> _planOrientations;

        /// <summary>
        /// Raw integer preference IDs and a value passed to
        /// ModelDocExtension.SetUserPreferenceInteger by ConfigureHighQualityExport; they are plain
        /// numbers rather than enum members, so they must agree with the preference IDs of the
        /// running SolidWorks build.
        /// </summary>
        private const int ExportImagesDpiPreference = 196;
        private const int ExportImagesQualityPreference = 195;
        private const int ExportImagesQualityHigh = 2;

        /// <summary>
        /// Only stores the references; no SolidWorks call is made until a capture or export method
        /// runs, and planOrientations may be null.
        /// </summary>
        public DrawingReader(ISldWorks swApp, IDrawingDoc drawDoc, IModelDoc2 drawModel,
                             IReadOnlyDictionary<string, string> planOrientations = null)
        {
            _swApp = swApp;
            _drawDoc = drawDoc;
            _drawModel = drawModel;
            _planOrientations = planOrientations;
        }

        /// <summary>
        /// Resolve orientation for a given view. Plan wins when the view name is in the plan;
        /// otherwise fall through to live runtime query.
        /// </summary>
        private string ResolveOrientation(IView view)
        {
            // The plan lookup is wrapped on its own so that an exception while reading view.Name
            // or the dictionary falls through to the runtime query instead of losing the view's
            // orientation.
            try
            {
                // A plan entry wins only when the view has a non-empty name and the mapped value
                // is not blank; e.g. a plan mapping "Drawing View1" to "Front" returns "Front" for
                // that view, while a blank mapping or an unlisted name falls through to
                // GetOrientationName.
                if (_planOrientations != null && !string.IsNullOrEmpty(view.Name)
                    && _planOrientations.TryGetValue(view.Name, out var canonical)
                    && !string.IsNullOrWhiteSpace(canonical))
                {
                    return canonical;
                }
            }
            catch { }

            // When the runtime query throws, "N/A" is returned, the same placeholder the
            // sheet-level pseudo-view carries.
            try { return view.GetOrientationName(); } catch { return "N/A"; }
        }

        /// <summary>
        /// Capture the complete current state of the drawing.
        /// Must be called when drawing document is active.
        /// </summary>
        public DrawingSnapshot CaptureFullState()
        {
            // The snapshot is created outside the try so that a failure at any later step still
            // returns whatever was filled before it, for example the sheet name without any views.
            var snapshot = new DrawingSnapshot();

            try
            {
                // Force full rebuild
                _drawModel.EditRebuild3();

                // A null current sheet returns the empty snapshot, with no views, totals or
                // detected issues.
                var sheet = (ISheet)_drawDoc.GetCurrentSheet();
                if (sheet == null) return snapshot;

                snapshot.SheetName = sheet.GetName();
                snapshot.TemplateName = sheet.GetTemplateName();

                // Elements 2 and 3 of the sheet property array are stored as the scale numerator
                // and denominator; an array shorter than four leaves both at their defaults.
                double[] sheetProps = (double[])sheet.GetProperties2();
                if (sheetProps != null && sheetProps.Length >= 4)
                {
                    snapshot.ScaleNumerator = sheetProps[2];
                    snapshot.ScaleDenominator = sheetProps[3];
                }

                // Get sheet dimensions via GetSize (more reliable than property indices)
                double swSheetWidth = 0, swSheetHeight = 0;
                // GetSize reports meters; if either value stays zero or negative, SheetWidth and
                // SheetHeight keep their defaults and DetectIssues then assumes a 420 x 297 mm
                // sheet.
                sheet.GetSize(ref swSheetWidth, ref swSheetHeight);
                if (swSheetWidth > 0 && swSheetHeight > 0)
                {
                    // e.g. a reported width of 0.42 m becomes 420 mm and a height of 0.297 m
                    // becomes 297 mm.
                    snapshot.SheetWidth = swSheetWidth * 1000;  // meters to mm
                    snapshot.SheetHeight = swSheetHeight * 1000; // meters to mm
                }

                // Capture all views on the sheet
                object[] viewObjects = (object[])sheet.GetViews();
                if (viewObjects != null)
                {
                    foreach (object viewObj in viewObjects)
                    {
                        IView view = viewObj as IView;
                        if (view == null) continue;

                        // CaptureViewState activates each view in turn, so the active view changes
                        // as a side effect; a view whose capture throws comes back null and is
                        // left out of the snapshot.
                        var viewState = CaptureViewState(view);
                        if (viewState != null)
                            snapshot.Views.Add(viewState);
                    }
                }

                // Capture sheet-level dimensions (not belonging to any view)
                // SolidWorks stores view-level dims via view annotations,
                // but sheet-level dims may only be accessible via GetFirstAnnotation2 + swDisplayDimension
                CaptureSheetLevelDimensions(snapshot);

                // Fill totals
                snapshot.TotalDimensions = snapshot.Views.Sum(v => v.Dimensions.Count);
                // Totals are summed after CaptureSheetLevelDimensions may have appended its
                // pseudo-view, so orphan dimensions are included in TotalDimensions and in the
                // dimension checks of DetectIssues.
                snapshot.TotalAnnotations = snapshot.Views.Sum(v => v.Annotations.Count);

                PluginLog.WriteLine($"[DrawAI] CaptureFullState complete: {snapshot.Views.Count} views, " +
                    $"{snapshot.TotalDimensions} total dims, {snapshot.TotalAnnotations} total annotations");

                // Detect issues
                snapshot.DetectedIssues = DetectIssues(snapshot);
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed; if it occurs before DetectIssues runs,
                // DetectedIssues keeps whatever value DrawingSnapshot starts with.
                PluginLog.WriteLine("DrawingReader.CaptureFullState failed: " + ex.Message);
            }

            return snapshot;
        }

        /// <summary>
        /// Capture dimensions and annotations NOT attached to any view.
        /// These "orphan" dimensions are often the primary dimensions
        /// placed at the sheet level in ortho-section layouts.
        /// </summary>
        private void CaptureSheetLevelDimensions(DrawingSnapshot snapshot)
        {
            // Walks the document's whole annotation chain from GetFirstAnnotation2 via GetNext,
            // which also yields dimensions that belong to views, so only the
            // IsDimensionAlreadyCaptured check separates orphans; this method must therefore run
            // after all views are in the snapshot, or every dimension would be treated as an
            // orphan.
            try
            {
                // Get all annotations from the drawing document
                object rawAnn = _drawModel.GetFirstAnnotation2();
                // Counts orphans for the log line only; the list in the pseudo-view is what
                // callers see.
                int orphanDimCount = 0;

                // Create a virtual "Sheet-Level" view to hold orphan dimensions
                ViewState sheetLevelView = null;

                while (rawAnn != null)
                {
                    IAnnotation ann = rawAnn as IAnnotation;
                    // A chain element that is not an IAnnotation ends the walk instead of being
                    // skipped, because GetNext can only be called through an IAnnotation.
                    if (ann == null) break;

                    // Only display dimensions are collected at sheet level; notes, symbols and
                    // other annotations outside views are passed over.
                    int annType = ann.GetType();
                    if (annType == (int)swAnnotationType_e.swDisplayDimension)
                    {
                        IDisplayDimension dispDim = ann.GetSpecificAnnotation() as IDisplayDimension;

                        // The safe cast may fail on a generic COM RCW;
                        // fall back to explicit cast if the safe cast returns null.
                        if (dispDim == null)
                        {
                            // GetSpecificAnnotation is called a second time for the hard cast; an
                            // InvalidCastException leaves dispDim null and the annotation is
                            // skipped.
                            try { object _ic = ann.GetSpecificAnnotation(); if (_ic != null) dispDim = (IDisplayDimension)_ic; }
                            catch (InvalidCastException) { /* type mismatch — skip */ }
                        }

                        if (dispDim != null)
                        {
                            DimensionState dimState = CaptureDimensionState(ann, dispDim);
                            if (dimState != null)
                            {
                                // Check if this dimension is already captured via a view
                                bool alreadyCaptured = IsDimensionAlreadyCaptured(snapshot, dimState);

                                if (!alreadyCaptured)
                                {
                                    // The pseudo-view is created lazily on the first orphan, so a
                                    // sheet without orphan dimensions gains no extra view.
                                    if (sheetLevelView == null)
                                    {
                                        // Its Type "Sheet" and Orientation "N/A" mark it as
                                        // synthetic; position, outline and HasModel are not set
                                        // here, so they keep the ViewState defaults, which
                                        // DetectIssues reads like any other view.
                                        sheetLevelView = new ViewState
                                        {
                                            Name = "Sheet-Level",
                                            Orientation = "N/A",
                                            Type = "Sheet"
                                        };
                                    }

                                    sheetLevelView.Dimensions.Add(dimState);
                                    orphanDimCount++;
                                }
                            }
                        }
                    }

                    // Advances along the chain; a null return ends the loop normally.
                    rawAnn = ann.GetNext();
                }

                // The pseudo-view is appended after the walk finishes, so orphans are never
                // compared against each other and two identical orphans are both kept.
                if (sheetLevelView != null && sheetLevelView.Dimensions.Count > 0)
                {
                    snapshot.Views.Add(sheetLevelView);
                    PluginLog.WriteLine($"[DrawAI] Sheet-level dimensions captured: {orphanDimCount}");
                }
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] CaptureSheetLevelDimensions failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Check if a dimension is already captured in one of the views.
        /// Uses MeasurandKey for exact matching, falls back to position tolerance.
        /// </summary>
        private bool IsDimensionAlreadyCaptured(DrawingSnapshot snapshot, DimensionState dimState)
        {
            // Linear scan over every dimension of every view already in the snapshot, so the
            // sheet-level pass costs roughly orphan candidates times captured dimensions.
            foreach (var view in snapshot.Views)
            {
                // Two rules decide a match: equal non-empty MeasurandKey together with equal
                // SpecificationKey, or, when both sides lack a MeasurandKey, same DimensionType
                // with positions within 1 mm on each axis and values within 0.1.
                foreach (var existing in view.Dimensions)
                {
                    // Exact match via MeasurandKey (preferred)
                    if (!string.IsNullOrEmpty(existing.MeasurandKey) &&
                        existing.MeasurandKey == dimState.MeasurandKey &&
                        existing.SpecificationKey == dimState.SpecificationKey)
                    {
                        return true;
                    }

                    // Fallback: position tolerance for dims without MeasurandKey
                    if (string.IsNullOrEmpty(existing.MeasurandKey) &&
                        string.IsNullOrEmpty(dimState.MeasurandKey) &&
                        existing.DimensionType == dimState.DimensionType &&
                        Math.Abs(existing.PositionX - dimState.PositionX) < 1.0 &&
                        Math.Abs(existing.PositionY - dimState.PositionY) < 1.0 &&
                        Math.Abs(existing.Value - dimState.Value) < 0.1)
                    {
                        // e.g. an existing dimension at (100.0, 50.0) with value 25.00 and a
                        // candidate at (100.6, 49.5) with value 25.05 match, while a candidate at
                        // (101.2, 50.0) does not because x differs by 1.2 mm.
                        return true;
                    }
                }
            }
            // A pair where only one side has a MeasurandKey satisfies neither rule, so such a
            // candidate is treated as an orphan and added to the sheet-level view.
            return false;
        }

        /// <summary>
        /// Export current view as a high-DPI image for AI vision analysis.
        /// Returns the file path of the exported image (300 DPI).
        /// </summary>
        public string ExportScreenshot()
        {
            // Tries three saves in turn (SaveAs4 to PNG, ModelDocExtension.SaveAs to the same PNG,
            // then SaveAs to a BMP beside it) and returns the first path whose call reports
            // success and whose file exists; returns null when all three fail or anything throws.
            try
            {
                // Images go to DrariLia\screenshots under the user's LocalApplicationData folder;
                // CreateDirectory does nothing when the folder is already there.
                string tempDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DrariLia", "screenshots");
                Directory.CreateDirectory(tempDir);

                // The name carries local time to the second in the form
                // review_yyyyMMdd_HHmmss.png, so two calls within the same second produce the same
                // path.
                string filePath = Path.Combine(tempDir,
                    $"review_{DateTime.Now:yyyyMMdd_HHmmss}.png");

                // Clear selection and zoom to fit so screenshot captures everything
                try { _drawModel.ClearSelection2(true); } catch { }
                // Deselection and view activation errors are ignored so that neither can block the
                // export that follows.
                try { ((IDrawingDoc)(object)_drawModel).ActivateView(""); } catch { }
                // Zoom to fit and rebuild happen before the save so the image shows the whole
                // current sheet in its rebuilt state.
                _drawModel.ViewZoomtofit2();
                _drawModel.EditRebuild3();

                // Render the active sheet/view at 300 DPI before exporting PNG.
                ConfigureHighQualityExport();

                // Export as PNG.
                int errors = 0, warnings = 0;
                // The PNG format comes from the file extension; success needs both a true return
                // and the file actually being on disk.
                if (_drawModel.SaveAs4(filePath, 0, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref errors, ref warnings) && File.Exists(filePath))
                {
                    PluginLog.WriteLine("[DrawAI] Screenshot exported (300 DPI): " + filePath);
                    return filePath;
                }

                // Retry path with ModelDocExtension, preserving the 300 DPI preference.
                if (_drawModel.Extension.SaveAs(filePath, 0, 1, null, ref errors, ref warnings)
                    && File.Exists(filePath))
                {
                    // errors and warnings are passed by reference to every attempt, so the count
                    // logged after all attempts fail is the value left by the last call.
                    return filePath;
                }

                // Last resort: BMP — not ideal but better than nothing
                string bmpPath = Path.ChangeExtension(filePath, ".bmp");
                // The BMP path differs from the PNG path only by extension, e.g.
                // review_yyyyMMdd_HHmmss.bmp.
                if (_drawModel.Extension.SaveAs(bmpPath, 0, 1, null, ref errors, ref warnings)
                    && File.Exists(bmpPath))
                {
                    return bmpPath;
                }

                PluginLog.WriteLine($"[DrawAI] Screenshot export failed. Errors: {errors}");
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("DrawingReader.ExportScreenshot failed: " + ex.Message);
            }

            // Reached after all saves fail or after an exception; callers must handle null.
            return null;
        }

        /// <summary>
        /// Export each view on the current sheet as a separate high-DPI PNG.
        /// Uses IView.GetOutline() to get per-view bounding boxes, then zooms to each
        /// view's outline with a margin before capturing.
        /// Returns dictionary mapping view name -> file path.
        /// </summary>
        public Dictionary<string, string> ExportViewScreenshots(double marginFraction = 0.15)
        {
            // Maps view name to PNG path, holding only views whose save succeeded; skipped or
            // failed views are absent, and if two views share a name the later path overwrites the
            // earlier one.
            var result = new Dictionary<string, string>();

            try
            {
                string tempDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DrariLia", "screenshots");
                Directory.CreateDirectory(tempDir);

                ISheet sheet = (ISheet)_drawDoc.GetCurrentSheet();
                // With no current sheet or no views, the empty dictionary is returned before any
                // rebuild or zoom, and the finally block still re-zooms to fit.
                if (sheet == null) return result;

                object[] viewObjects = (object[])sheet.GetViews();
                if (viewObjects == null || viewObjects.Length == 0) return result;

                // Rebuild to ensure views are up-to-date
                _drawModel.EditRebuild3();
                // Export preferences are set once for the whole loop rather than per view.
                ConfigureHighQualityExport();

                // viewIdx advances only for views that reach the save step, whether or not that
                // save succeeds; views skipped for a bad outline do not consume an index.
                int viewIdx = 0;
                foreach (object viewObj in viewObjects)
                {
                    IView view = viewObj as IView;
                    if (view == null) continue;

                    // GetOutline() returns [left, bottom, right, top] in meters
                    double[] outline = (double[])view.GetOutline();
                    // Outlines that are null or shorter than four values are skipped, and so
                    // produce no image.
                    if (outline == null || outline.Length < 4) continue;

                    double width = outline[2] - outline[0];
                    double height = outline[3] - outline[1];

                    // Skip degenerate views (no geometry or zero-size)
                    if (width <= 0 || height <= 0) continue;

                    // The margin scales with each side; e.g. an outline 0.10 m wide and 0.06 m
                    // high with the default 0.15 gets margins of 0.015 m and 0.009 m, making the
                    // zoom box 0.13 m by 0.078 m.
                    double marginX = width * marginFraction;
                    double marginY = height * marginFraction;

                    double left = outline[0] - marginX;
                    double bottom = outline[1] - marginY;
                    double right = outline[2] + marginX;
                    double top = outline[3] + marginY;

                    // Zoom to this view's region
                    // ViewZoomTo2 takes 6 parameters: Left, Bottom, Front, Right, Top, Back (doubles)
                    bool zoomed = false;
                    try
                    {
                        // Sheet coordinates are two-dimensional, so front and back depth are
                        // passed as zero.
                        _drawModel.ViewZoomTo2(left, bottom, 0, right, top, 0);
                        zoomed = true;
                    }
                    catch (Exception zoomEx)
                    {
                        PluginLog.WriteLine($"[DrawAI] ViewZoomTo2 failed for '{view.Name}': {zoomEx.Message}");
                    }

                    // If the zoom call throws, the image falls back to the whole sheet but is
                    // still saved under this view's name.
                    if (!zoomed)
                    {
                        // Fallback: just zoom to fit the whole sheet
                        try { _drawModel.ViewZoomtofit2(); } catch { }
                    }

                    // Clear selection and redraw
                    try { _drawModel.ClearSelection2(true); } catch { }
                    // Selection is cleared and the graphics redrawn before saving so the exported
                    // image reflects the new zoom.
                    _drawModel.GraphicsRedraw2();

                    // Build file path
                    string safeName = view.Name.Replace(" ", "_").Replace("*", "");
                    // Spaces become underscores and asterisks are removed before the view name
                    // goes into the file name; the leading index keeps files apart when cleaned
                    // names collide within one run.
                    string filePath = Path.Combine(tempDir,
                        $"view_{viewIdx}_{safeName}_{DateTime.Now:yyyyMMdd_HHmmss}.png");

                    int errors = 0, warnings = 0;
                    bool saved = false;
                    try
                    {
                        // A save exception is logged and treated like a false return, so one bad
                        // view does not stop the remaining views.
                        saved = _drawModel.SaveAs4(filePath, 0, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref errors, ref warnings);
                    }
                    catch (Exception saveEx)
                    {
                        PluginLog.WriteLine($"[DrawAI] Per-view SaveAs4 failed for '{view.Name}': {saveEx.Message}");
                    }

                    if (saved && File.Exists(filePath))
                    {
                        result[view.Name] = filePath;
                        PluginLog.WriteLine($"[DrawAI] Per-view screenshot exported: '{view.Name}' -> {filePath}");
                    }

                    viewIdx++;
                }
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] ExportViewScreenshots failed: " + ex.Message);
            }
            finally
            {
                // Restore zoom-to-fit for the main screenshot
                try
                {
                    // The finally block restores zoom to fit even after an exception, leaving the
                    // sheet ready for a following ExportScreenshot.
                    _drawModel.ViewZoomtofit2();
                    _drawModel.GraphicsRedraw2();
                }
                catch { }
            }

            return result;
        }

        /// <summary>
        /// Sets the DPI preference to 300 and the quality preference to ExportImagesQualityHigh on
        /// the drawing's extension before images are saved; if the second call throws, the DPI
        /// setting from the first call stays in place and the failure is only logged.
        /// </summary>
        private void ConfigureHighQualityExport()
        {
            try
            {
                _drawModel.Extension.SetUserPreferenceInteger(
                    ExportImagesDpiPreference, 0, 300);
                _drawModel.Extension.SetUserPreferenceInteger(
                    ExportImagesQualityPreference, 0,
                    ExportImagesQualityHigh);
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine($"[DrawAI] ConfigureHighQualityExport partial failure: {ex.Message}");
            }
        }

        // --- Private Methods ---

        private ViewState CaptureViewState(IView view)
        {
            // Returns a ViewState with position, outline and scale (positions in mm), model
            // presence, and lists of dimensions and other annotations; any exception not caught
            // inside returns null and the caller drops the view.
            try
            {
                // Make this view active to access its annotations
                _drawDoc.ActivateView(view.Name);

                // Type holds the string form of the view's type value as the API reports it, and
                // Orientation comes from ResolveOrientation so a plan entry overrides the live
                // query.
                var state = new ViewState
                {
                    Name = view.Name,
                    Orientation = ResolveOrientation(view),
                    Type = view.Type.ToString()
                };

                // Position (in sheet coordinates, meters → mm)
                double[] pos = (double[])view.Position;
                // Position holds the view's sheet x and y in meters; e.g. 0.2 and 0.15 become 200
                // and 150 mm.
                if (pos != null && pos.Length >= 2)
                {
                    state.PositionX = pos[0] * 1000; // meters to mm
                    state.PositionY = pos[1] * 1000;
                }

                // Outline (bounding box on sheet, meters → mm)
                double[] outline = (double[])view.GetOutline();
                // Outline elements are read as left, bottom, right, top, the same order
                // ExportViewScreenshots relies on.
                if (outline != null && outline.Length >= 4)
                {
                    state.OutlineLeft = outline[0] * 1000;
                    state.OutlineBottom = outline[1] * 1000;
                    state.OutlineRight = outline[2] * 1000;
                    state.OutlineTop = outline[3] * 1000;
                }

                // Scale
                double[] scale = (double[])view.ScaleRatio;
                // ScaleRatio is read as numerator and denominator; e.g. 1 and 2 give a Scale of
                // 0.5.
                if (scale != null && scale.Length >= 2)
                    state.Scale = scale[0] / scale[1];

                // HasModel: check if view has a live 3D model reference
                try
                {
                    // A view counts as having a model if either a referenced document or a
                    // non-empty referenced model name is reported; DetectIssues skips the
                    // off-sheet check for views where this is false.
                    state.HasModel = view.ReferencedDocument != null ||
                                     !string.IsNullOrEmpty(view.GetReferencedModelName());
                }
                catch
                {
                    // If we can't determine, assume it has a model
                    state.HasModel = true;
                }

                // Capture dimensions and annotations
                object[] anns = (object[])view.GetAnnotations();
                if (anns != null)
                {
                    int dimCount = 0, annCount = 0;
                    foreach (object annObj in anns)
                    {
                        IAnnotation ann = annObj as IAnnotation;
                        if (ann == null) continue;

                        int annType = ann.GetType();
                        // The cast to IDisplayDimension is tried before the type is checked, so
                        // any annotation whose specific object casts to IDisplayDimension becomes
                        // a dimension regardless of annType.
                        IDisplayDimension dispDim = ann.GetSpecificAnnotation() as IDisplayDimension;

                        // The safe cast may fail on a generic COM RCW;
                        // fall back to explicit cast if the safe cast returns null.
                        if (dispDim == null && annType == (int)swAnnotationType_e.swDisplayDimension)
                        {
                            // The hard cast is attempted only when the type code says display
                            // dimension; a failed cast is logged and the annotation then goes down
                            // the non-dimension path.
                            try { object _ic = ann.GetSpecificAnnotation(); if (_ic != null) dispDim = (IDisplayDimension)_ic; }
                            catch (InvalidCastException) { PluginLog.WriteLine($"[DrawAI] View '{view.Name}': annotation type=swDisplayDimension but cast failed"); }
                        }

                        // Each annotation ends up in exactly one of the two lists: Dimensions when
                        // a display dimension was obtained, Annotations otherwise.
                        if (dispDim != null)
                        {
                            // Dimension — capture full state
                            DimensionState dimState = CaptureDimensionState(ann, dispDim);
                            if (dimState != null)
                            {
                                state.Dimensions.Add(dimState);
                                dimCount++;
                            }
                        }
                        else
                        {
                            // Log non-dimension annotations for diagnostics
                            PluginLog.WriteLine($"[DrawAI] View '{view.Name}' non-dim annotation: type={annType} ({GetAnnotationTypeName(annType)})");

                            // Other annotation — notes, GD&T, surface finish, datum, etc.
                            AnnotationState annState = CaptureAnnotationState(ann);
                            // A null from CaptureAnnotationState means that capture threw, and the
                            // annotation is left out of the view.
                            if (annState != null)
                            {
                                state.Annotations.Add(annState);
                                annCount++;
                            }
                        }
                    }

                    // The raw count versus the two captured counts shows in the log how many
                    // annotations were lost to failed captures.
                    PluginLog.WriteLine($"[DrawAI] View '{view.Name}': {anns.Length} raw annotations -> {dimCount} dimensions + {annCount} other annotations");
                }
                else
                {
                    PluginLog.WriteLine($"[DrawAI] View '{view.Name}': GetAnnotations() returned NULL");
                }

                // ---- FALLBACK: Try GetDisplayDimensions if no dims captured ----
                if (state.Dimensions.Count == 0)
                {
                    // Runs only when the annotation pass produced no dimensions at all, so it
                    // cannot duplicate dimensions from that pass; annotations already collected
                    // are kept.
                    try
                    {
                        object[] dispDims = (object[])view.GetDisplayDimensions();
                        if (dispDims != null && dispDims.Length > 0)
                        {
                            PluginLog.WriteLine($"[DrawAI] View '{view.Name}': GetDisplayDimensions found {dispDims.Length} dims (fallback)");
                            foreach (object dd in dispDims)
                            {
                                IDisplayDimension disp = dd as IDisplayDimension;
                                if (disp == null) continue;
                                // Each display dimension is mapped back to its IAnnotation because
                                // CaptureDimensionState reads the position from the annotation.
                                IAnnotation ann = (IAnnotation)disp.GetAnnotation();
                                if (ann == null) continue;
                                DimensionState dimState = CaptureDimensionState(ann, disp);
                                if (dimState != null)
                                    state.Dimensions.Add(dimState);
                            }
                            // The logged count is the view's total, which equals the fallback
                            // count here because the list was empty before the loop.
                            PluginLog.WriteLine($"[DrawAI] View '{view.Name}': fallback captured {state.Dimensions.Count} dimensions");
                        }
                    }
                    catch (Exception fbEx)
                    {
                        PluginLog.WriteLine($"[DrawAI] View '{view.Name}': GetDisplayDimensions fallback failed: {fbEx.Message}");
                    }
                }

                return state;
            }
            catch (Exception ex)
            {
                // view is known to be non-null here, but the null-conditional keeps the log line
                // from throwing if the name read itself fails.
                PluginLog.WriteLine("CaptureViewState failed for " + (view?.Name) + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds a DimensionState: position from the annotation, then value, FullName, driven
        /// flag, type and tolerance from the first IDimension, then display text and the two keys
        /// used by IsDimensionAlreadyCaptured. When GetDimension2 returns null, only position,
        /// display text and SpecificationKey are filled, and the key then starts with "Unknown".
        /// </summary>
        private DimensionState CaptureDimensionState(IAnnotation ann, IDisplayDimension dispDim)
        {
            try
            {
                double[] annPos = (double[])ann.GetPosition();

                // Missing or short position arrays give zero coordinates instead of failing the
                // capture; e.g. a position of 0.12 and 0.08 m becomes 120 and 80 mm.
                var state = new DimensionState
                {
                    PositionX = annPos != null && annPos.Length > 0 ? annPos[0] * 1000 : 0,
                    PositionY = annPos != null && annPos.Length > 1 ? annPos[1] * 1000 : 0
                };

                // Argument 0 selects the dimension of the first configuration.
                IDimension dim = dispDim.GetDimension2(0); // 0 = first configuration
                if (dim != null)
                {
                    // Use GetSystemValue3 to get the actual numeric value in meters,
                    // then convert to mm.
                    try
                    {
                        object sysVal = dim.GetSystemValue3(
                            (int)swInConfigurationOpts_e.swThisConfiguration, null);
                        if (sysVal != null)
                        {
                            // Element 0 of the returned array is taken as the value for this
                            // configuration.
                            double valInMeters = ((double[])sysVal)[0];
                            // System values are meters for linear dimensions and radians
                            // for angular ones. Normalize to mm or degrees.
                            if (dispDim.Type2 == (int)swDimensionType_e.swAngularDimension)
                            {
                                // e.g. 0.5236 rad becomes about 30.0 degrees, while a linear 0.025
                                // m becomes 25.0 mm.
                                state.Value = valInMeters * 180.0 / Math.PI;
                            }
                            else
                            {
                                state.Value = valInMeters * 1000.0;
                            }
                        }
                        else
                        {
                            // Defensive fallback — may be wrong but keeps pipeline alive
                            state.Value = dim.Value;
                        }
                    }
                    catch
                    {
                        // If GetSystemValue3 throws, dim.Value is stored without unit conversion,
                        // and 0 if that read also throws.
                        try { state.Value = dim.Value; }
                        catch { state.Value = 0; }
                    }

                    state.FullName = dim.FullName;
                    // A throwing DrivenState read marks the dimension as not driven.
                    try { state.IsDriven = dim.DrivenState == (int)swDimensionDrivenState_e.swDimensionDriven; }
                    catch { state.IsDriven = false; }

                    // Determine dimension type
                    try
                    {
                        // Type2 is read again here so a failure only sets "Unknown" without
                        // affecting the value already stored.
                        int dimType = dispDim.Type2;
                        state.DimensionType = GetDimensionTypeName(dimType);
                    }
                    catch { state.DimensionType = "Unknown"; }

                    // Extract tolerance info
                    ExtractToleranceInfo(dim, state);
                }

                // Display text must be set before the keys because SpecificationKey ends with it.
                // MeasurandKey is "sw-dimension:" plus FullName when FullName is not blank;
                // SpecificationKey joins type, value, tolerance type, upper, lower, fit and text
                // with '|', formatting numbers with "R" in invariant culture so the same value
                // gives the same key under any locale.
                state.DisplayText = ComposeDimensionText(dispDim);
                // Stable semantic identity for cross-pass orphan/sheet-level matching.
                // Use SolidWorks FullName as the unique measurand identifier.
                if (!string.IsNullOrWhiteSpace(state.FullName))
                    state.MeasurandKey = "sw-dimension:" + state.FullName;

                // Deterministic tolerance/fit contract (prevents AI hallucination on fit class like H7/g6).
                // Note: compute AFTER tolerance extraction block ends.
                state.SpecificationKey = (state.DimensionType ?? "Unknown") + "|"
                    + state.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|"
                    + (state.ToleranceType ?? "none") + "|"
                    + (state.ToleranceUpper?.ToString("R", System.Globalization.CultureInfo.InvariantCulture) ?? "") + "|"
                    + (state.ToleranceLower?.ToString("R", System.Globalization.CultureInfo.InvariantCulture) ?? "") + "|"
                    + (state.FitDesignation ?? "") + "|"
                    + (state.DisplayText ?? "");

                // e.g. a linear dimension with value 25, symmetric limits stored as 0.1 and -0.1,
                // no fit and text "25" yields "linear|25|symmetric|0.1|-0.1||25"; absent tolerance
                // values leave empty fields between the bars.
                return state;
            }
            catch (Exception ex)
            {
                // A null return makes every caller skip the dimension.
                PluginLog.WriteLine("[DrawAI] CaptureDimensionState failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Extract tolerance info from a SolidWorks Dimension.
        /// </summary>
        private void ExtractToleranceInfo(IDimension dim, DimensionState ds)
        {
            // Only the dimension's Tolerance object is read; ToleranceUpper and ToleranceLower are
            // set only for bilateral, symmetric and limit types, and FitDesignation only for the
            // fit types.
            try
            {
                // Note: IDimension.GetTolerance() does NOT exist in SolidWorks API.
                // The correct way is dim.Tolerance which returns IDimensionTolerance.
                var tolObj = dim.Tolerance;
                // A null tolerance object is reported as "none", the same as an explicit
                // no-tolerance type.
                if (tolObj == null)
                {
                    ds.ToleranceType = "none";
                    return;
                }
                int tolType = tolObj.Type;

                switch (tolType)
                {
                    case (int)swTolType_e.swTolNONE:
                        ds.ToleranceType = "none";
                        break;
                    case (int)swTolType_e.swTolBILAT:
                        // Bilateral: +upper / -|lower|
                        ds.ToleranceType = "bilateral";
                        double bUpper, bLower;
                        tolObj.GetMaxValue2(out bUpper);
                        tolObj.GetMinValue2(out bLower);
                        // Both limits are converted from meters; e.g. 0.0002 and -0.0001 m become
                        // 0.2 and -0.1 mm.
                        ds.ToleranceUpper = bUpper * 1000; // meters to mm
                        ds.ToleranceLower = bLower * 1000;
                        break;
                    case (int)swTolType_e.swTolSYMMETRIC:
                        // Symmetric: ±value
                        ds.ToleranceType = "symmetric";
                        double symVal;
                        // A symmetric tolerance reads only the maximum value and mirrors it, so
                        // 0.00005 m gives upper 0.05 and lower -0.05 mm.
                        tolObj.GetMaxValue2(out symVal);
                        ds.ToleranceUpper = symVal * 1000;
                        ds.ToleranceLower = -symVal * 1000;
                        break;
                    case (int)swTolType_e.swTolLIMIT:
                        // Limit: upper/lower as max/min
                        ds.ToleranceType = "limit";
                        double lUpper, lLower;
                        tolObj.GetMaxValue2(out lUpper);
                        tolObj.GetMinValue2(out lLower);
                        // Limit values use the same meter-to-mm conversion as bilateral ones, so
                        // the two types differ only by the ToleranceType label.
                        ds.ToleranceUpper = lUpper * 1000;
                        ds.ToleranceLower = lLower * 1000;
                        break;
                    // Both metric and fit tolerance types are labelled "fit" and carry no numeric
                    // limits.
                    case (int)swTolType_e.swTolMETRIC:
                    case (int)swTolType_e.swTolFIT:
                        // Fit designation (e.g., H7, g6, H7/g6)
                        ds.ToleranceType = "fit";
                        // The hole fit wins; the shaft fit is used only when the hole fit is null
                        // or empty, so a combined fit keeps just its hole part.
                        ds.FitDesignation = tolObj.GetHoleFitValue();
                        if (string.IsNullOrEmpty(ds.FitDesignation))
                            ds.FitDesignation = tolObj.GetShaftFitValue();
                        break;
                    default:
                        ds.ToleranceType = "other";
                        break;
                }
            }
            catch
            {
                // Any exception, including one thrown after values were partly written, resets
                // ToleranceType to "none" but leaves limits or fit already stored.
                ds.ToleranceType = "none";
            }
        }

        /// <summary>
        /// Joins the non-blank, trimmed text parts in the listed order with single spaces; each
        /// part's enum value is looked up by name, so names absent from the referenced interop enum
        /// are skipped, and both suffix spellings are listed so whichever one exists is read.
        /// </summary>
        private static string ComposeDimensionText(IDisplayDimension dispDim)
        {
            if (dispDim == null)
                return "";

            // Compose full user-visible annotation text from parts (prefix/value/suffix).
            string[] partNames =
            {
                "swDimensionTextAboveAll",
                "swDimensionTextPrefix",
                "swDimensionTextCalculatedValue",
                "swDimensionTextSufix",
                "swDimensionTextSuffix",
                "swDimensionTextBelowAll"
            };

            // Parts whose lookup fails or whose GetText throws are skipped individually, so one
            // bad part does not lose the others.
            var parts = new List<string>();
            foreach (string pn in partNames)
            {
                int? swVal = ResolveSwEnumValue("swDimensionTextParts_e", pn);
                if (!swVal.HasValue)
                    continue;
                try
                {
                    string text = dispDim.GetText(swVal.Value);
                    if (!string.IsNullOrWhiteSpace(text))
                        parts.Add(text.Trim());
                }
                catch
                {
                    // ignore this part
                }
            }

            // When no part produced text, GetText with argument 0 is tried as a last source, with
            // null or failure giving an empty string.
            string composed = string.Join(" ", parts).Trim();
            if (string.IsNullOrWhiteSpace(composed))
            {
                try { composed = dispDim.GetText(0) ?? ""; }
                catch { composed = ""; }
            }

            // Normalize newlines into spaces for consistent downstream parsing.
            return composed.Replace("\r", " ").Replace("\n", " ").Trim();
        }

        /// <summary>
        /// Finds the enum type by name in the assembly that defines swDimensionTextParts_e and
        /// returns the member's integer value, or null when the type or member is absent or
        /// anything throws; e.g. ("swDimensionTextParts_e", "swDimensionTextPrefix") returns that
        /// member's value.
        /// </summary>
        private static int? ResolveSwEnumValue(string enumTypeName, string memberName)
        {
            try
            {
                Type swConstAssemblyType = typeof(SolidWorks.Interop.swconst.swDimensionTextParts_e);
                Type enumType = swConstAssemblyType.Assembly.GetType("SolidWorks.Interop.swconst." + enumTypeName);
                if (enumType == null || !enumType.IsEnum)
                    return null;

                // Hidden/version-mismatched SW API names should never break extraction.
                if (!Enum.GetNames(enumType).Contains(memberName))
                    return null;

                // Enum.Parse is reached only after the name is confirmed present, and
                // Convert.ToInt32 turns the boxed enum into its underlying number.
                return Convert.ToInt32(Enum.Parse(enumType, memberName));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Maps Type2 codes to the lowercase labels that CheckDimensionCompleteness filters on; any
        /// unlisted code is reported as "linear", so such dimensions take part in overall-size
        /// matching.
        /// </summary>
        private string GetDimensionTypeName(int dimType)
        {
            switch (dimType)
            {
                case (int)swDimensionType_e.swLinearDimension: return "linear";
                case (int)swDimensionType_e.swAngularDimension: return "angular";
                case (int)swDimensionType_e.swDiameterDimension: return "diameter";
                case (int)swDimensionType_e.swRadialDimension: return "radius";
                // All three ordinate variants share the single label "ordinate".
                case (int)swDimensionType_e.swOrdinateDimension:
                case (int)swDimensionType_e.swHorOrdinateDimension:
                case (int)swDimensionType_e.swVertOrdinateDimension: return "ordinate";
                case (int)swDimensionType_e.swArcLengthDimension: return "arc_length";
                default: return "linear";
            }
        }

        /// <summary>
        /// Capture a non-dimension annotation: notes, GD&T frames, surface finish,
        /// datum features, weld symbols, center marks, etc.
        /// These are critical for manufacturing-grade drawing completeness.
        /// </summary>
        private AnnotationState CaptureAnnotationState(IAnnotation ann)
        {
            // Returns an AnnotationState with type name, mm position, leader flag, type-specific
            // content and, when found, the name of the feature it is attached to; any exception
            // outside the inner tries returns null.
            try
            {
                double[] annPos = (double[])ann.GetPosition();
                int annType = ann.GetType();

                // HasLeader is true when the annotation reports at least one leader.
                var state = new AnnotationState
                {
                    Type = GetAnnotationTypeName(annType),
                    PositionX = annPos != null && annPos.Length > 0 ? annPos[0] * 1000 : 0,
                    PositionY = annPos != null && annPos.Length > 1 ? annPos[1] * 1000 : 0,
                    HasLeader = ann.GetLeaderCount() > 0
                };

                // Extract content based on annotation type.
                // GetSpecificAnnotation() may return a non-castable COM proxy;
                // use try-cast and extract text via reflection where needed.
                object specificAnn = ann.GetSpecificAnnotation();

                // Content depends on annType; when the type matches but the interface cast fails,
                // Content is not set by this switch.
                switch (annType)
                {
                    case (int)swAnnotationType_e.swNote:
                        INote note = specificAnn as INote;
                        if (note != null)
                            state.Content = note.GetText();
                        break;

                    case (int)swAnnotationType_e.swDatumTag:
                        IDatumTag datumTag = specificAnn as IDatumTag;
                        if (datumTag != null)
                        {
                            // Probe the datum label via reflection (Label, then TagName).
                            try
                            {
                                // The label is probed by reflection, trying a Label property first
                                // and TagName second, and either value is turned into text.
                                var datumObj = (object)datumTag;
                                var t = datumObj.GetType();
                                PropertyInfo labelProp = t.GetProperty("Label") ?? t.GetProperty("TagName");
                                if (labelProp != null)
                                    state.DatumLabel = labelProp.GetValue(datumObj, null)?.ToString();
                            }
                            catch { /* ok — DatumLabel stays null */ }
                            // Content is set even when no label was found, giving "Datum " with
                            // nothing after it.
                            state.Content = "Datum " + state.DatumLabel;
                        }
                        break;

                    case (int)swAnnotationType_e.swGTol:
                        IGtol gtol = specificAnn as IGtol;
                        if (gtol != null)
                        {
                            // The frame text doubles as Content so callers can read every
                            // annotation's text from one field.
                            state.GtolFrameText = ExtractGtolText(gtol);
                            state.Content = state.GtolFrameText;
                        }
                        break;

                    case (int)swAnnotationType_e.swSFSymbol:
                        ISFSymbol sfSymbol = specificAnn as ISFSymbol;
                        if (sfSymbol != null)
                        {
                            state.SurfaceFinishValue = ExtractSurfaceFinishValue(sfSymbol);
                            state.Content = state.SurfaceFinishValue;
                        }
                        break;

                    case (int)swAnnotationType_e.swWeldSymbol:
                        IWeldSymbol welder = specificAnn as IWeldSymbol;
                        if (welder != null)
                            state.Content = "Weld Symbol";
                        break;

                    case (int)swAnnotationType_e.swCenterMarkSym:
                    case (int)swAnnotationType_e.swCenterLine:
                        // Center marks and centerlines carry no text, so their type name becomes
                        // the content; DetectIssues looks for these type names.
                        state.Content = state.Type;
                        break;

                    default:
                        // Every other annotation type, such as blocks or cosmetic threads, gets
                        // empty content.
                        state.Content = "";
                        break;
                }

                // Extract attached entities info
                try
                {
                    // Only the first attached entity is examined; if its component is an IFeature
                    // its name becomes AttachedToFeature, and any failure leaves the field unset.
                    object attachedObjs = ann.GetAttachedEntities();
                    if (attachedObjs != null)
                    {
                        var attachedArr = attachedObjs as object[];
                        if (attachedArr != null && attachedArr.Length > 0)
                        {
                            IEntity ent = attachedArr[0] as IEntity;
                            if (ent != null)
                            {
                                IFeature feat = ent.GetComponent() as IFeature;
                                if (feat != null)
                                    state.AttachedToFeature = feat.Name;
                            }
                        }
                    }
                }
                catch { /* ok */ }

                return state;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Produces the labels stored in AnnotationState.Type and written to logs; DetectIssues
        /// matches the exact strings "CenterMark" and "CenterLine". Unlisted codes become
        /// "Unknown_" plus the number, e.g. "Unknown_99".
        /// </summary>
        private string GetAnnotationTypeName(int annType)
        {
            switch (annType)
            {
                case (int)swAnnotationType_e.swNote: return "Note";
                case (int)swAnnotationType_e.swDatumTag: return "DatumTag";
                case (int)swAnnotationType_e.swGTol: return "Gtol";
                case (int)swAnnotationType_e.swSFSymbol: return "SurfaceFinish";
                case (int)swAnnotationType_e.swWeldSymbol: return "WeldSymbol";
                case (int)swAnnotationType_e.swCenterMarkSym: return "CenterMark";
                case (int)swAnnotationType_e.swCenterLine: return "CenterLine";
                case (int)swAnnotationType_e.swDatumTargetSym: return "DatumTarget";
                case (int)swAnnotationType_e.swDowelSym: return "DowelSymbol";
                case (int)swAnnotationType_e.swLeader: return "Leader";
                case (int)swAnnotationType_e.swBlock: return "Block";
                case (int)swAnnotationType_e.swCThread: return "CosmeticThread";
                default: return $"Unknown_{annType}";
            }
        }

        /// <summary>
        /// Tries a GetTextAll method found by reflection and joins its string array with " | ";
        /// otherwise invokes GetFrameAtIndex for indices 1 and 2 and joins the non-empty results'
        /// ToString text; returns "GD&amp;T Frame" when neither path yields text or anything
        /// throws.
        /// </summary>
        private string ExtractGtolText(IGtol gtol)
        {
            try
            {
                // IGtol has GetTextAll() which returns all GD&T cell contents
                // Use reflection
                object gtolObj = gtol;
                Type t = gtolObj.GetType();
                MethodInfo getTextAll = t.GetMethod("GetTextAll");
                if (getTextAll != null)
                {
                    object result = getTextAll.Invoke(gtolObj, null);
                    if (result != null)
                    {
                        // A result that is not a string array, or an empty one, falls through to
                        // the frame approach.
                        string[] arr = result as string[];
                        if (arr != null && arr.Length > 0)
                            return string.Join(" | ", arr);
                    }
                }

                // Fallback: try GetFrameAtIndex approach
                MethodInfo getFrame = t.GetMethod("GetFrameAtIndex");
                if (getFrame != null)
                {
                    var sb = new StringBuilder();
                    // The loop stops at the first index whose invocation throws; frames collected
                    // before that are still returned.
                    for (short i = 1; i <= 2; i++)
                    {
                        try
                        {
                            object frame = getFrame.Invoke(gtolObj, new object[] { i });
                            if (frame != null)
                            {
                                // The frame object's ToString output is used as is, whatever form
                                // that takes for the returned object.
                                string frameStr = frame.ToString();
                                if (!string.IsNullOrEmpty(frameStr))
                                {
                                    if (sb.Length > 0) sb.Append(" | ");
                                    sb.Append(frameStr);
                                }
                            }
                        }
                        catch { break; }
                    }
                    if (sb.Length > 0) return sb.ToString();
                }

                return "GD&T Frame";
            }
            catch
            {
                return "GD&T Frame";
            }
        }

        private string GetGeoCharacteristicName(int geoChar)
        {
            switch (geoChar)
            {
                case (int)swGeoCharacteristic_e.swGeoStraightness: return "Straightness";
                case (int)swGeoCharacteristic_e.swGeoFlatness: return "Flatness";
                case (int)swGeoCharacteristic_e.swGeoCircularity: return "Circularity";
                case (int)swGeoCharacteristic_e.swGeoCylindricity: return "Cylindricity";
                case (int)swGeoCharacteristic_e.swGeoProfileLine: return "ProfileLine";
                case (int)swGeoCharacteristic_e.swGeoProfileSurface: return "ProfileSurface";
                case (int)swGeoCharacteristic_e.swGeoPerpendicularity: return "Perpendicularity";
                case (int)swGeoCharacteristic_e.swGeoAngularity: return "Angularity";
                case (int)swGeoCharacteristic_e.swGeoParallelism: return "Parallelism";
                case (int)swGeoCharacteristic_e.swGeoPosition: return "Position";
                case (int)swGeoCharacteristic_e.swGeoConcentricity: return "Concentricity";
                case (int)swGeoCharacteristic_e.swGeoSymmetry: return "Symmetry";
                case (int)swGeoCharacteristic_e.swGeoCircularRunout: return "CircularRunout";
                case (int)swGeoCharacteristic_e.swGeoTotalRunout: return "TotalRunout";
                default: return $"Char_{geoChar}";
            }
        }

        /// <summary>
        /// Reads MaxRoughness, or MaximumRoughness when that property is not found, by reflection
        /// and returns "Ra " plus the number when positive; otherwise the Symbol property's text if
        /// non-empty, else "Surface Finish".
        /// </summary>
        private string ExtractSurfaceFinishValue(ISFSymbol sfSymbol)
        {
            try
            {
                // Use reflection to probe roughness properties
                object sfObj = sfSymbol;
                Type t = sfObj.GetType();
                PropertyInfo maxRaProp = t.GetProperty("MaxRoughness") ?? t.GetProperty("MaximumRoughness");
                double maxRa = 0.0;
                if (maxRaProp != null)
                {
                    object val = maxRaProp.GetValue(sfObj, null);
                    if (val != null) maxRa = Convert.ToDouble(val);
                }
                // The number is formatted with the current culture, e.g. "Ra 1.6", or "Ra 1,6"
                // under a culture using decimal commas.
                if (maxRa > 0) return $"Ra {maxRa}";

                // Fallback: get symbol type text
                PropertyInfo symProp = t.GetProperty("Symbol");
                if (symProp != null)
                {
                    object sym = symProp.GetValue(sfObj, null);
                    if (sym != null)
                    {
                        string symStr = sym.ToString();
                        // A Symbol value is returned as its ToString text, which for an enum-typed
                        // property is the member name.
                        if (!string.IsNullOrEmpty(symStr)) return symStr;
                    }
                }
                return "Surface Finish";
            }
            catch
            {
                return "Surface Finish";
            }
        }

        /// <summary>
        /// Basic sanity check on captured drawing state.
        /// Detects obvious issues like views off-sheet, excessive overlap,
        /// badly placed dimensions.
        /// </summary>
        private List<string> DetectIssues(DrawingSnapshot snapshot)
        {
            // Returns readable issue strings computed from the mm values CaptureViewState stored;
            // messages can repeat, e.g. one per crowded dimension pair.
            var issues = new List<string>();

            // Without a sheet size from GetSize, bounds checks assume 420 x 297 mm.
            double sheetW = snapshot.SheetWidth > 0 ? snapshot.SheetWidth : 420;
            double sheetH = snapshot.SheetHeight > 0 ? snapshot.SheetHeight : 297;

            // Only the sheet-bounds check skips views without a model; the crowding, overlap and
            // title-block passes below include every view, the sheet-level pseudo-view too.
            foreach (var view in snapshot.Views)
            {
                // Skip views with no model (title blocks, empty views)
                if (!view.HasModel) continue;

                // Check if view is off sheet
                if (view.OutlineLeft < 0 || view.OutlineBottom < 0)
                    issues.Add($"View '{view.Name}' extends below/left of sheet origin");

                // e.g. on a 420 x 297 mm sheet a view whose outline right edge is 430 mm is
                // reported as beyond the sheet.
                if (view.OutlineRight > sheetW || view.OutlineTop > sheetH)
                    issues.Add($"View '{view.Name}' extends beyond sheet bounds");
            }

            // Same-view crowding only (cross-view neighbors can legitimately have
            // dimensions along shared extension lines ~0.5mm apart).
            for (int v = 0; v < snapshot.Views.Count; v++)
            {
                // Every pair within one view closer than 5 mm adds its own message; e.g. (10,10)
                // and (13,14) are exactly 5 mm apart and pass, while (10,10) and (13,13) at about
                // 4.24 mm are reported.
                var dims = snapshot.Views[v].Dimensions;
                for (int i = 0; i < dims.Count; i++)
                    for (int j = i + 1; j < dims.Count; j++)
                        if (Math.Sqrt(Math.Pow(dims[i].PositionX - dims[j].PositionX, 2) +
                                      Math.Pow(dims[i].PositionY - dims[j].PositionY, 2)) < 5.0)
                            issues.Add($"Dimensions too close together in view '{snapshot.Views[v].Name}'");
            }

            // Check view overlap (bounding box intersection > 25% of the smaller view)
            for (int i = 0; i < snapshot.Views.Count; i++)
            {
                for (int j = i + 1; j < snapshot.Views.Count; j++)
                {
                    var v1 = snapshot.Views[i];
                    var v2 = snapshot.Views[j];
                    // Negative overlap width or height means the boxes do not intersect on that
                    // axis and the pair is skipped.
                    double overlapW = Math.Min(v1.OutlineRight, v2.OutlineRight) - Math.Max(v1.OutlineLeft, v2.OutlineLeft);
                    double overlapH = Math.Min(v1.OutlineTop, v2.OutlineTop) - Math.Max(v1.OutlineBottom, v2.OutlineBottom);
                    if (overlapW > 0 && overlapH > 0)
                    {
                        // Areas are floored at 1e-9 so a zero-size outline cannot cause division
                        // by zero.
                        double area1 = Math.Max((v1.OutlineRight - v1.OutlineLeft) * (v1.OutlineTop - v1.OutlineBottom), 1e-9);
                        double area2 = Math.Max((v2.OutlineRight - v2.OutlineLeft) * (v2.OutlineTop - v2.OutlineBottom), 1e-9);
                        // e.g. a 100 x 50 view and a 40 x 40 view sharing a 20 x 40 strip give 800
                        // / 1600 = 0.5, reported as 50%; a 10 x 40 strip gives 25%, which is still
                        // reported.
                        double overlapFraction = (overlapW * overlapH) / Math.Min(area1, area2);
                        if (overlapFraction >= 0.25)
                            issues.Add($"Views '{v1.Name}' and '{v2.Name}' overlap " +
                                       $"({overlapFraction * 100:F0}% of the smaller view)");
                    }
                }
            }

            // Title block overlap heuristic: any view drawn into the bottom-right
            // ~55mm band (where templates place the title block) is a likely defect.
            const double TITLE_BLOCK_BAND_MM = 55.0;
            foreach (var view in snapshot.Views)
            {
                // A view is flagged when its bottom edge lies under 55 mm and its right edge
                // passes half the sheet width; e.g. on a 420 mm sheet, bottom 40 and right 250 is
                // flagged, bottom 60 is not.
                bool touchesBottom = view.OutlineBottom < TITLE_BLOCK_BAND_MM;
                bool extendsRight = view.OutlineRight > sheetW * 0.5;
                if (touchesBottom && extendsRight)
                    issues.Add($"View '{view.Name}' overlaps the title-block area (bottom-right ~{TITLE_BLOCK_BAND_MM:F0}mm band)");
            }

            // Check for missing center marks on circular features
            bool hasCenterMarks = snapshot.Views.Any(v => v.Annotations.Any(a => a.Type == "CenterMark"));
            // Center marks and centerlines are looked for across the whole snapshot, so one center
            // mark in any view clears this check for all views.
            bool hasCenterLines = snapshot.Views.Any(v => v.Annotations.Any(a => a.Type == "CenterLine"));

            // The center-mark message appears only when the drawing has at least one dimension, so
            // an undimensioned drawing gets just the coverage message below.
            if (snapshot.TotalDimensions > 0 && !hasCenterMarks && !hasCenterLines)
                issues.Add("No center marks or centerlines found — circular features may be missing annotations");

            // Check dimension coverage
            if (snapshot.Views.Count > 0 && snapshot.TotalDimensions == 0)
                issues.Add("No dimensions found on any view — drawing is incomplete");


            return issues;
        }

        /// <summary>
        /// Check whether all required dimensions exist per engineering standards.
        /// Compares drawing dimensions against model requirements.
        /// </summary>
        public List<string> CheckDimensionCompleteness(DrawingSnapshot snapshot, ModelData modelData)
        {
            // Returns messages for model features that no drawing dimension matches; null inputs
            // give an empty list.
            var missing = new List<string>();
            if (modelData == null || snapshot == null) return missing;

            // Collect all dimension values from snapshot, handling any missed views safely.
            var allDims = snapshot.Views
                .SelectMany(v => v.Dimensions ?? new List<DimensionState>())
                .Where(d => d.Value > 0)
                .ToList();
            // Only dimensions with Value above zero are used; diameter candidates are those typed
            // diameter or whose text contains either diameter sign, rounded to 0.1.
            List<double> diameterDims = allDims
                .Where(d => string.Equals(d.DimensionType, "diameter", StringComparison.OrdinalIgnoreCase)
                         || (d.DisplayText ?? "").Contains("Ø")
                         || (d.DisplayText ?? "").Contains("⌀"))
                .Select(d => Math.Round(d.Value, 1))
                .ToList();

            // Check holes (internal cylindrical faces)
            if (modelData.CylindricalFaces != null)
            {
                var holeSet = new HashSet<double>();
                foreach (var cf in modelData.CylindricalFaces)
                {
                    if (!cf.IsInternal) continue;
                    double dia = Math.Round(cf.Diameter, 1);
                    // Holes are deduplicated by diameter rounded to 0.1 mm, so eight identical
                    // bolt holes produce at most one message.
                    if (holeSet.Contains(dia)) continue;
                    holeSet.Add(dia);

                    // A hole matches any diameter dimension within 0.5; e.g. a 10.0 hole is
                    // satisfied by a 10.4 dimension but not by 10.5, since the difference must be
                    // strictly under 0.5.
                    bool found = diameterDims.Any(v => Math.Abs(v - dia) < 0.5);
                    if (!found)
                        missing.Add($"Missing hole dimension: diameter {dia:F1} mm");
                }
            }

            // Check overall dimensions
            if (modelData.BoundingBox != null)
            {
                var bb = modelData.BoundingBox;
                double[] bbValues = { bb.Width, bb.Height, bb.Depth };
                var usedDims = allDims
                    .Where(d => string.Equals(d.DimensionType, "linear", StringComparison.OrdinalIgnoreCase))
                    .Select(d => d.Value)
                    .ToList();

                foreach (double val in bbValues)
                {
                    double rounded = Math.Round(val, 1);
                    // Extents under 1.0 mm after rounding are skipped, such as the thickness of a
                    // very thin plate.
                    if (rounded < 1.0) continue;
                    // Matching takes the first linear dimension within 1.0 and consumes it, so a
                    // 50 x 50 x 20 box needs two separate 50 mm linear dimensions; with only one,
                    // the second 50.0 is reported.
                    int matchedIdx = usedDims.FindIndex(v => Math.Abs(v - rounded) < 1.0);
                    if (matchedIdx >= 0)
                    {
                        usedDims.RemoveAt(matchedIdx); // one dim can serve one axis
                    }
                    else
                    {
                        missing.Add($"Missing overall dimension: {rounded:F1} mm");
                    }
                }
            }

            // Check external cylindrical faces (shafts/bosses)
            if (modelData.CylindricalFaces != null)
            {
                var extSet = new HashSet<double>();
                foreach (var cf in modelData.CylindricalFaces)
                {
                    // External faces are deduplicated and matched with the same 0.5 rule as holes
                    // against the same diameter list, so one diameter dimension can satisfy both a
                    // hole and a shaft of equal size.
                    if (cf.IsInternal) continue;
                    double dia = Math.Round(cf.Diameter, 1);
                    if (extSet.Contains(dia)) continue;
                    extSet.Add(dia);

                    bool found = diameterDims.Any(v => Math.Abs(v - dia) < 0.5);
                    if (!found)
                        missing.Add($"Missing shaft/boss dimension: diameter {dia:F1} mm");
                }
            }

            // Check chamfers
            if (modelData.Features != null)
            {
                foreach (var feat in modelData.Features)
                {
                    if (feat.Type != "Chamfer") continue;
                    if (!feat.Parameters.ContainsKey("distance")) continue;
                    double chamDist = Convert.ToDouble(feat.Parameters["distance"]);
                    // Chamfer distances of 0.5 or less are not checked, and the distance is
                    // compared directly with dimension values.
                    if (chamDist <= 0.5) continue; // skip tiny chamfers

                    // A chamfer counts as found when any dimension is within 0.3 of its distance
                    // and its text contains an X in either case or a degree sign, e.g. text "1 X
                    // 45°" with value 1.0 for a 1.0 chamfer.
                    bool found = allDims.Any(d =>
                        Math.Abs(d.Value - chamDist) < 0.3
                        && ((d.DisplayText ?? "").IndexOf("X", StringComparison.OrdinalIgnoreCase) >= 0
                            || (d.DisplayText ?? "").Contains("°")));
                    if (!found)
                        missing.Add($"Missing chamfer dimension: {chamDist:F1} mm ({feat.Name})");
                }
            }

            return missing;
        }
    }
}
