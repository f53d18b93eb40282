/*
 * Sets up the SolidWorks drawing document for a DrawingPlan and provides helpers that relate model
 * geometry to drawing views. CreateDrawingDocument chooses a template, creates the document, and
 * fills _drawModel and _drawDoc. It then applies units and line weights, which also set table
 * weights, and hides reference geometry. SetupSheet has to run afterwards: it locks the sheet
 * scale, sets the projection, and replaces _sheetWidthM/_sheetHeightM with the sheet's real size,
 * which ComputeSmartScale reads. Preferences that a SolidWorks build may lack are looked up by
 * enum name and skipped when absent. Results that cannot be confirmed go to NeedsHumanReview or
 * the log rather than being thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using DrariLia.Models;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace DrariLia.Core
{
    /// <summary>
    /// Executes a DrawingPlan by driving SolidWorks API.
    /// ALL measurements in MILLIMETERS from user perspective.
    /// </summary>
    public partial class DrawingExecutor
    {
        // Datum hole centre (model mm) projected into the given view's sheet coordinates.
        private double[] DatumSheetPoint(IView view, HolePointRef datum)
        {
            // Only the datum centre is used here; its diameter plays no part, and a null result
            // from ModelPointToSheet is passed straight through.
            return ModelPointToSheet(view, new[] { datum.X, datum.Y, datum.Z });
        }

        // Model xyz (mm) → view-sheet xy (m) via the view's model-to-view transform.
        // null if the transform or the math utility is unavailable.
        private double[] ModelPointToSheet(IView view, double[] modelMm)
        {
            try
            {
                // Fewer than three coordinates gives null instead of an index exception.
                if (modelMm == null || modelMm.Length < 3) return null;
                MathTransform xform = view != null ? view.ModelToViewTransform : null;
                if (xform == null) return null;
                IMathUtility math = _swApp?.GetMathUtility() as IMathUtility;
                if (math == null) return null;
                // The SolidWorks math API works in meters, so each millimeter coordinate is
                // divided by 1000, e.g. 50 mm becomes 0.05.
                IMathPoint pt = math.CreatePoint(new double[] { modelMm[0] / 1000.0, modelMm[1] / 1000.0, modelMm[2] / 1000.0 }) as IMathPoint;
                if (pt == null) return null;
                // The view's transform maps the model-space point into sheet space; z is dropped
                // when the result is built below.
                IMathPoint viewPt = pt.MultiplyTransform(xform) as IMathPoint;
                if (viewPt == null) return null;
                double[] d = viewPt.ArrayData as double[];
                if (d == null || d.Length < 2) return null;
                return new double[] { d[0], d[1] };   // sheet xy, meters
            }
            catch { return null; }
        }

        /// <summary>
        /// Distance (mm) from the datum's centre to the nearest circular edge attached to the
        /// annotation whose radius matches the datum's diameter (within tolerance). Returns -1 if the
        /// annotation has no attached entities or no matching edge was found.
        /// </summary>
        private double DowelSymbolDistanceToDatum(IAnnotation ann, HolePointRef datum)
        {
            if (ann == null || datum == null) return -1;
            object entsRaw = null;
            // GetAttachedEntities3 is tried first; GetAttachedEntities2 is used only when that
            // call threw or returned null.
            try { entsRaw = ann.GetAttachedEntities3(); } catch { }
            if (entsRaw == null) { try { entsRaw = ann.GetAttachedEntities2(); } catch { } }
            object[] ents = entsRaw as object[];
            if (ents == null || ents.Length == 0) return -1;

            // The datum is in mm while CircleParams is in meters, so the centre is converted
            // before any comparison.
            double cxM = datum.X / 1000.0, cyM = datum.Y / 1000.0, czM = datum.Z / 1000.0;
            // A datum without a positive diameter gets -1 here, which switches off the radius
            // filter so every circular edge qualifies.
            double radiusM = datum.Diameter > 0 ? datum.Diameter / 2.0 / 1000.0 : -1;
            double bestMm = -1;
            foreach (object o in ents)
            {
                try
                {
                    IEdge edge = o as IEdge;
                    if (edge == null) continue;
                    ICurve c = edge.GetCurve() as ICurve;
                    if (c == null || !c.IsCircle()) continue;
                    // CircleParams holds the centre x, y, z in entries 0–2 and the radius in entry
                    // 6, so at least seven values are required.
                    double[] cp = c.CircleParams as double[];
                    if (cp == null || cp.Length < 7) continue;
                    // Example: an 8 mm datum gives radiusM 0.004; an edge of radius 0.0041 m
                    // differs by 0.0001 and is kept only if that is below TOLERANCE_METERS.
                    if (radiusM > 0 && Math.Abs(cp[6] - radiusM) >= TOLERANCE_METERS) continue;   // wrong-diameter edge
                    double dx = cp[0] - cxM, dy = cp[1] - cyM, dz = cp[2] - czM;
                    // This is a full 3D distance between centres, converted back to mm, so a
                    // concentric edge gives 0.
                    double distMm = Math.Sqrt(dx * dx + dy * dy + dz * dz) * 1000.0;
                    // The -1 start value acts as "nothing yet", so the first matching edge is
                    // always taken and later ones only replace it when closer.
                    if (bestMm < 0 || distMm < bestMm) bestMm = distMm;
                }
                catch { }
            }
            // Still -1 when entities exist but none is a circle of the right size.
            return bestMm;
        }
        

        /// <summary>
        /// Walks _createdViews and adds a centerline to each front, profile, right or side view
        /// that is elongated and does not already carry one.
        /// </summary>
        private void AutoInsertCenterlines()
        {
            try
            {
                // With no created views there is nothing to select, so the method returns before
                // touching the document.
                if (_createdViews.Count == 0) return;
                
                foreach (var kvp in _createdViews)
                {
                    var vName = kvp.Key.ToLowerInvariant();
                    var view = kvp.Value;
                    
                    // The match is a lowercase substring test on the dictionary key, not on
                    // view.Name, so a key such as "RightSide" qualifies.
                    bool isTargetView = vName.Contains("front") || vName.Contains("profile") || vName.Contains("right") || vName.Contains("side");
                    if (!isTargetView) continue;
                    
                    // Only elongated views (aspect ratio of 2 or more) get a centerline
                    double[] box = (double[])view.GetOutline();
                    if (box == null || box.Length < 4) continue;
                    double w = Math.Abs(box[2] - box[0]);
                    double h = Math.Abs(box[3] - box[1]);
                    // The longer side is divided by the shorter, so orientation does not matter:
                    // 200×80 gives 2.5 and passes, while 150×100 gives 1.5 and is skipped.
                    double aspect = (w > h) ? (w / h) : (h / w);
                    if (aspect < 2.0) continue;

                    // Check if a centerline already exists on this view
                    bool hasCl = false;
                    object[] anns = (object[])view.GetAnnotations();
                    if (anns != null)
                    {
                        foreach (object o in anns)
                        {
                            var ann = o as IAnnotation;
                            // This is IAnnotation.GetType, which returns the SolidWorks annotation
                            // type as an int, not the .NET object type.
                            if (ann != null && ann.GetType() == (int)swAnnotationType_e.swCenterLine)
                            {
                                hasCl = true;
                                break;
                            }
                        }
                    }
                    
                    if (hasCl) 
                    {
                        PluginLog.WriteLine($"[DrawAI] AutoInsertCenterlines: view '{view.Name}' already has centerline");
                        continue;
                    }

                    // InsertCenterLine acts on the active view, so activate the target view first.
                    _drawDoc.ActivateView(view.Name);
                    // Append is false, so any earlier selection is cleared and only this view is
                    // selected when InsertCenterLine runs.
                    _drawModel.Extension.SelectByID2(view.Name, "DRAWINGVIEW", 0, 0, 0, false, 0, null, 0);
                    _drawDoc.InsertCenterLine();
                    PluginLog.WriteLine($"[DrawAI] AutoInsertCenterlines: inserted centerline on '{view.Name}' (aspect={aspect:F1})");
                }
            }
            catch (Exception ex)
            {
                // One catch wraps the whole loop, so an exception on one view also skips every
                // view after it.
                PluginLog.WriteLine("[DrawAI] AutoInsertCenterlines failed: " + ex.Message);
            }
        }

        /// <summary>True when the running SolidWorks major revision is 33 (2025) or later.</summary>
        private bool IsSolidWorks2025OrLater()
        {
            try
            {
                // RevisionNumber is a dotted string, and only its first segment is used: "33.1.0"
                // gives 33 and true, while "32.5.0" gives false.
                string rev = _swApp.RevisionNumber();
                if (!string.IsNullOrEmpty(rev))
                {
                    string[] parts = rev.Split('.');
                    if (parts.Length != 0 && int.TryParse(parts[0], out int major))
                        return major >= 33;
                }
            }
            catch { }
            // An empty revision, an unparsable first segment or an exception all end up as false.
            return false;
        }

        /// <summary>
        /// SolidWorks 2025 (rev 33+) IView.ImportAnnotations: pulls the model's design annotations
        /// and cosmetic-thread callouts into the view as drawing annotations.
        /// </summary>
        private void ImportAnnotationsSw2025(IView view)
        {
            try
            {
                view.ImportAnnotations(true, true, false, false, false);
                PluginLog.WriteLine($"[DrawAI] ImportAnnotations ran for view '{view.Name}' (design annotations + cosmetic threads)");
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine($"[DrawAI] ImportAnnotations failed on '{SafeViewName(view)}': {ex.Message}");
            }
        }

        /// <summary>
        /// Must run before every other setup step, because it assigns _drawModel and _drawDoc,
        /// which they all use.
        /// </summary>
        private void CreateDrawingDocument(DrawingPlan plan)
        {
            // The configured drawing template is the starting choice; the plan's sheet format
            // replaces it only when that file exists on this machine.
            var config = PluginConfig.Load();
            string templatePath = config.Preferences.DrawingTemplate;

            // Prefer the sheet format named by the plan. If this machine doesn't have that file, fall back to the
            // configured weldment template; if neither exists, stay on the default template and record an
            // UncertainItem the reviewer can see rather than drawing on the wrong sheet silently.
            if (!string.IsNullOrWhiteSpace(plan.SheetFormat))
            {
                if (File.Exists(plan.SheetFormat))
                {
                    templatePath = plan.SheetFormat;
                    PluginLog.WriteLine($"[DrawAI] Sheet format from the plan: {templatePath}");
                }
                else if (!string.IsNullOrWhiteSpace(config.Preferences.WeldmentTemplate)
                         && File.Exists(config.Preferences.WeldmentTemplate))
                {
                    templatePath = config.Preferences.WeldmentTemplate;
                    PluginLog.WriteLine($"[DrawAI] Plan sheet format '{plan.SheetFormat}' not found here; " +
                                        $"using the settings' weldment template {templatePath}");
                }
                else
                {
                    PluginLog.WriteLine($"[DrawAI] Plan sheet format '{plan.SheetFormat}' not found and no " +
                                        $"weldment template configured — the split layout will be drawn on the ordinary template.");
                    // The low confidence marks the sheet choice for a person to check; drawing
                    // still goes ahead on the default template.
                    NeedsHumanReview.Add(new UncertainItem
                    {
                        ItemType = "sheet_format", ItemId = plan.SheetFormat, Confidence = 0.3,
                        Reason = "Weldment sheet format not found on this machine; drawn on the default template."
                    });
                }
            }

            // A3 is used whenever plan.SheetSize has no entry in SheetSizeMap.
            var paperSizeEnum = swDwgPaperSizes_e.swDwgPaperA3size;
            if (SheetSizeMap.ContainsKey(plan.SheetSize))
                paperSizeEnum = SheetSizeMap[plan.SheetSize];

            // These sizes are in mm and are stored in meters, e.g. 420 becomes 0.42. SetupSheet
            // later replaces them with the size the sheet actually reports.
            double w = GetSheetWidth(plan.SheetSize);
            double h = GetSheetHeight(plan.SheetSize);
            _sheetWidthM = w / 1000.0;
            _sheetHeightM = h / 1000.0;

            // A chosen path is used only if its file exists; otherwise the template path is read
            // from application string preference 10.
            if (!string.IsNullOrEmpty(templatePath) && File.Exists(templatePath))
                _drawModel = (IModelDoc2)_swApp.NewDocument(templatePath, (int)paperSizeEnum, _sheetWidthM, _sheetHeightM);
            else
            {
                string defTemplate = _swApp.GetUserPreferenceStringValue(10);
                _drawModel = (IModelDoc2)_swApp.NewDocument(defTemplate, (int)paperSizeEnum, _sheetWidthM, _sheetHeightM);
            }

            // If NewDocument returned null, both fields stay null and the three helpers below
            // return early rather than throwing.
            _drawDoc = (IDrawingDoc)_drawModel;
            // Units come first, then line weights (which end with table weights), then hiding
            // reference geometry.
            SetDocumentUnits(plan.Units);
            SetDocumentLineWeights(plan.Standard);
            HideModelReferenceGeometry();
        }

        /// <summary>
        /// Hides model reference geometry (sketches, origins, planes, axes, coordinate systems, curves)
        /// on the drawing document. Each display toggle is cleared and read back; toggles that did not
        /// clear are listed in the log.
        /// </summary>
        private void HideModelReferenceGeometry()
        {
            // Without a document there is nothing to change, and nothing is logged.
            if (_drawModel == null) return;

            // swUserPreferenceToggle_e display toggles for model reference geometry
            var toggles = new[] { 196, 6, 5, 4, 13, 195, 664 };
            // Toggles that read back false are counted; toggles that stay set are collected by
            // enum name, with the exception text when setting one threw.
            int applied = 0;
            var actual = new System.Collections.Generic.List<string>();
            foreach (int tog in toggles)
            {
                try
                {
                    _drawModel.Extension.SetUserPreferenceToggle(tog, 0, false);
                    // Reading each value back catches a set that had no effect without throwing.
                    bool readBack = _drawModel.Extension.GetUserPreferenceToggle(tog, 0);
                    if (!readBack) applied++;
                    else actual.Add(((swUserPreferenceToggle_e)tog).ToString());
                }
                catch (Exception ex) { actual.Add($"{(swUserPreferenceToggle_e)tog}: {ex.Message}"); }
            }

            // The log reports how many of the seven toggles cleared and names the ones that did
            // not.
            PluginLog.WriteLine($"[DrawAI] Model reference geometry hidden on the drawing: {applied} of {toggles.Length} " +
                                $"display toggle(s) cleared (sketches — incl. weldment cut-list bounding boxes —, origins, planes, axes, coordinate systems, curves)" +
                                (actual.Count > 0 ? $"; not cleared: {string.Join(", ", actual)}" : "") + ".");
        }

        /// <summary>
        /// ISO line weights for the drawing document: visible edges 0.7mm, section line and detail
        /// circle/border 0.5mm, all other line-font families 0.18mm. Each family gets its custom
        /// thickness (swLineFont{group}ThicknessCustom) and its weight switched to custom
        /// (swLineFont{group}Thickness). Families this SolidWorks build lacks are logged as unresolved.
        /// </summary>
        private void SetDocumentLineWeights(string standard)
        {
            // Runs against _drawModel, so it depends on CreateDrawingDocument having assigned it.
            if (_drawModel == null) return;

            (string group, double meters)[] families =
            {
                ("VisibleEdges", 0.0007), ("SectionLine", 0.0005), ("DetailCircle", 0.0005),
                ("DetailBorder", 0.0005), ("HiddenEdges", 0.00018), ("Dimensions", 0.00018),
                ("ConstructionCurves", 0.00018), ("Crosshatch", 0.00018), ("TangentEdges", 0.00018),
                ("CosmeticThread", 0.00018), ("ViewArrow", 0.00018),
            };
            int applied = 0;
            var missing = new System.Collections.Generic.List<string>();
            // This is resolved once; if this build lacks swLW_CUSTOM, every family is recorded as
            // missing and no family is changed.
            int? customWeightCode = ResolveSwEnum("swLineWeights_e", "swLW_CUSTOM");
            foreach (var (group, meters) in families)
            {
                // Preference names are built from the group, e.g. "VisibleEdges" gives
                // swLineFontVisibleEdgesThickness and swLineFontVisibleEdgesThicknessCustom; if
                // either is absent, the family is listed as missing.
                int? mainPref = ResolveSwEnum("swUserPreferenceIntegerValue_e", $"swLineFont{group}Thickness");
                int? customPref = ResolveSwEnum("swUserPreferenceDoubleValue_e", $"swLineFont{group}ThicknessCustom");
                if (!mainPref.HasValue || !customPref.HasValue || !customWeightCode.HasValue)
                {
                    missing.Add(group);
                    continue;
                }
                try
                {
                    // Custom thickness first, then switch the family's weight to custom.
                    SetPreferenceDouble(customPref.Value, meters);
                    _drawModel.Extension.SetUserPreferenceInteger(mainPref.Value, 0, customWeightCode.Value);
                    applied++;
                }
                catch (Exception ex)
                {
                    missing.Add(group);
                    PluginLog.WriteLine($"[DrawAI] Line font '{group}' failed: {ex.Message}");
                }
            }
            // Display/print line weight ON for custom widths
            foreach (var n in new[] { "swDisplayLineWeight", "swPrintLineWeight" })
            {
                int? tog = ResolveSwEnum("swUserPreferenceToggle_e", n);
                if (!tog.HasValue) continue;
                try { _drawModel.Extension.SetUserPreferenceToggle(tog.Value, 0, true); }
                catch { }
            }
            // The log reads families[0], [1] and [4] by position, so reordering the array changes
            // which widths are reported; 0.0007 m prints as 0.70mm.
            PluginLog.WriteLine($"[DrawAI] Line weights for {standard ?? "ISO"}: {applied} of {families.Length} " +
                                $"line-font famil(ies) pinned — visible edges {families[0].meters * 1000:F2}mm, " +
                                $"section {families[1].meters * 1000:F2}mm, thin family {families[4].meters * 1000:F2}mm" +
                                (missing.Count > 0 ? $". UNRESOLVED (this SolidWorks build lacks the preference): {string.Join(", ", missing)}" : "."));

            // Table border and grid weights are set last, after the line-font families.
            ApplyTableLineWeights();
        }

        /// <summary>
        /// Sets a double document preference through whichever API method this SolidWorks build
        /// exposes (looked up by name). Returns false if none was found.
        /// </summary>
        private bool SetPreferenceDouble(int preference, double value)
        {
            // option 0 is passed as the middle argument of the three three-argument variants.
            int option = 0;
            // The candidates are tried in order by late-bound reflection. A method that does not
            // exist on this build throws, and the next candidate is tried.
            var candidates = new (object target, string method, object[] args)[]
            {
                (_drawModel, "SetUserPreferenceDoubleValue", new object[] { preference, value }),
                (_drawModel, "SetUserPreferenceDoubleValue2", new object[] { preference, option, value }),
                (_drawModel.Extension, "SetUserPreferenceDouble", new object[] { preference, option, value }),
                (_drawModel.Extension, "SetUserPreferenceDoubleValue", new object[] { preference, option, value }),
            };
            foreach (var (target, method, args) in candidates)
            {
                // A null target, such as a missing Extension, is skipped rather than invoked.
                if (target == null) continue;
                try
                {
                    target.GetType().InvokeMember(method, System.Reflection.BindingFlags.InvokeMethod, null, target, args);
                    // The first call that does not throw counts as success; later candidates are
                    // not tried.
                    return true;
                }
                catch { }
            }
            PluginLog.WriteLine($"[DrawAI] SetPreferenceDouble: no compatible API for preference {preference}");
            return false;
        }

        /// <summary>Hole, general and title-block table border/grid lines set to thin.</summary>
        private void ApplyTableLineWeights()
        {
            // If this build has no swLW_THIN, no table weight is changed and nothing is logged.
            var thin = ResolveSwEnum("swLineWeights_e", "swLW_THIN");
            if (thin == null || _drawModel == null) return;

            var tablePrefs = new[]
            {
                "swDetailingHoleTableBorderLineWeight", "swDetailingHoleTableGridLineWeight",
                "swDetailingGeneralTableBorderLineWeight", "swDetailingGeneralTableGridLineWeight",
                "swDetailingTitleBlockTableBorderLineWeight", "swDetailingTitleBlockTableGridLineWeight",
            };
            int tableApplied = 0;
            foreach (var p in tablePrefs)
            {
                // Each table preference is resolved separately, so the ones present are still set
                // when others are absent.
                int? pref = ResolveSwEnum("swUserPreferenceIntegerValue_e", p);
                if (!pref.HasValue) continue;
                try { _drawModel.Extension.SetUserPreferenceInteger(pref.Value, 0, thin.Value); tableApplied++; }
                catch { }
            }
            PluginLog.WriteLine($"[DrawAI] Table line weights: {tableApplied} of {tablePrefs.Length} set to thin.");
        }

        /// <summary>
        /// Version-safe lookup of a numeric SolidWorks enum member by NAME via the API assembly.
        /// Returns null when the enum or member does not exist in this SolidWorks build — the caller
        /// then skips the setting instead of guessing a number.
        /// </summary>
        private static int? ResolveSwEnum(string enumTypeName, string memberName)
        {
            try
            {
                // swUserPreferenceOption_e serves only to find the interop assembly, which holds
                // every swconst enum looked up by name.
                var apiAsm = typeof(SolidWorks.Interop.swconst.swUserPreferenceOption_e).Assembly;
                var enumType = apiAsm.GetType($"SolidWorks.Interop.swconst.{enumTypeName}");
                if (enumType == null || !enumType.IsEnum) return null;
                // The exact, case-sensitive name check stops Enum.Parse from throwing or from
                // accepting a numeric string such as "5".
                if (!Enum.GetNames(enumType).Contains(memberName)) return null;
                return Convert.ToInt32(Enum.Parse(enumType, memberName));
            }
            catch { return null; }
        }

        /// <summary>
        /// Drawing document units per the plan: "in"/"inch"/"inches" → inches, anything else → millimeters.
        /// </summary>
        private void SetDocumentUnits(string requestedUnits)
        {
            if (_drawModel == null) return;
            // Only "in", "inch" or "inches" in any letter case choose inches; null, "mm" or
            // "inches." all give millimeters.
            bool inch = string.Equals(requestedUnits, "in", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(requestedUnits, "inch", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(requestedUnits, "inches", StringComparison.OrdinalIgnoreCase);
            int unitSystem = inch ? 3 : 0;               // swINCHES : swMM
            _drawModel.Extension.SetUserPreferenceInteger(47, 0, unitSystem);
            _drawModel.Extension.SetUserPreferenceInteger(258, 0, unitSystem);
            _drawModel.Extension.SetUserPreferenceInteger(49, 0, inch ? 3 : 2);
            _drawModel.Extension.SetUserPreferenceInteger(51, 0, 0);
        }

        /// <summary>
        /// Needs _drawDoc from CreateDrawingDocument. Any exception is logged and not rethrown, so
        /// later steps still run.
        /// </summary>
        private void SetupSheet(DrawingPlan plan)
        {
            try
            {
                _swApp.SetUserPreferenceToggle(86, false);
                var currentSheet = (ISheet)_drawDoc.GetCurrentSheet();
                if (currentSheet != null)
                {
                    // A scale part that is zero or negative becomes 1, e.g. 0:5 is used as 1:5.
                    double scaleNum = plan.ScaleNumerator > 0 ? plan.ScaleNumerator : 1;
                    double scaleDen = plan.ScaleDenominator > 0 ? plan.ScaleDenominator : 1;
                    PluginLog.WriteLine($"[DrawAI] Using backend-validated scale: {scaleNum}:{scaleDen}");
                    // A failed lock is only logged, and the projection and size steps still run.
                    if (!TrySetSheetScale(currentSheet, scaleNum, scaleDen))
                    {
                        // Report a sheet scale that did not stick.
                        PluginLog.WriteLine($"[DrawAI] WARNING: sheet scale could not be locked to {scaleNum}:{scaleDen}; " +
                                            $"per-view scale pinning in CreateView() will keep views correct, but the sheet-level " +
                                            $"scale property may still read the template default.");
                    }

                    // Keep drawing projection aligned with the approved plan.
                    ApplySheetProjection(currentSheet, plan.ProjectionAngle);

                    // Always read true sheet dimensions
                    double sheetW = 0, sheetH = 0;
                    // GetSize reports meters. The stored sheet size is replaced only when both
                    // values are positive, so ComputeSmartScale then sees the real sheet width.
                    currentSheet.GetSize(ref sheetW, ref sheetH);
                    if (sheetW > 0 && sheetH > 0)
                    {
                        _sheetWidthM = sheetW;
                        _sheetHeightM = sheetH;
                    }
                    
                    string templateName = currentSheet.GetTemplateName();
                    var sheetProps = (double[])currentSheet.GetProperties2();
                    if (sheetProps != null && sheetProps.Length > 4)
                    {
                        // Entry 4 of the sheet properties is read as the 1st-angle flag, the same
                        // way ApplySheetProjection verifies it.
                        bool is1stAngle = Convert.ToBoolean(sheetProps[4]);
                        PluginLog.WriteLine($"[DrawAI] Template: {templateName}, Projection: {(is1stAngle ? "1st-angle" : "3rd-angle")}, Scale: {scaleNum}:{scaleDen}");
                    }
                    else
                    {
                        PluginLog.WriteLine($"[DrawAI] Template: {templateName}, Scale: {scaleNum}:{scaleDen}");
                    }
                }
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("SetupSheet failed: " + ex.Message);
            }
        }

        private void ApplySheetProjection(ISheet sheet, string projectionAngle)
        {
            if (sheet == null)
                return;

            // Only "1st-angle" in any letter case asks for first-angle; null or any other text
            // asks for third-angle.
            bool want1stAngle = string.Equals(projectionAngle, "1st-angle", StringComparison.OrdinalIgnoreCase);
            try
            {
                var props = (double[])sheet.GetProperties2();
                // With fewer than seven properties, the method returns without changing the sheet
                // and without adding a review item.
                if (props == null || props.Length < 7)
                    return;

                double sheetW = 0.0;
                double sheetH = 0.0;
                sheet.GetSize(ref sheetW, ref sheetH);
                // This is a read-modify-write: paper size, template and scale are copied from
                // properties 0–3, the size comes from GetSize, and only the projection flag
                // changes.
                sheet.SetProperties2(
                    (int)Math.Round(props[0]),
                    (int)Math.Round(props[1]),
                    props[2],
                    props[3],
                    want1stAngle,
                    sheetW,
                    sheetH,
                    false);

                // A missing or short read-back counts as third-angle, so a 1st-angle request whose
                // result cannot be read still raises a review item.
                var verifyProps = (double[])sheet.GetProperties2();
                bool actual1stAngle = verifyProps != null && verifyProps.Length > 4
                    ? Convert.ToBoolean(verifyProps[4])
                    : false;

                if (actual1stAngle != want1stAngle)
                {
                    NeedsHumanReview.Add(new UncertainItem
                    {
                        ItemType = "sheet",
                        ItemId = sheet.GetName(),
                        Reason = $"Projection could not be verified as {projectionAngle}.",
                        Confidence = 0.0
                    });
                }
            }
            catch (Exception ex)
            {
                // An exception also becomes a review item with zero confidence instead of being
                // rethrown.
                NeedsHumanReview.Add(new UncertainItem
                {
                    ItemType = "sheet",
                    ItemId = sheet.GetName(),
                    Reason = "Projection setup failed: " + ex.Message,
                    Confidence = 0.0
                });
            }
        }

        /// <summary>
        /// Applies the sheet scale and verifies it by reading the sheet properties back.
        /// Escalation: SetScale → SetProperties2 property write → activate the sheet and
        /// SetScale again → report failure.
        /// </summary>
        private bool TrySetSheetScale(ISheet sheet, double scaleNum, double scaleDen)
        {
            // Non-positive parts are rejected here. Otherwise the target is the ratio, e.g. 1:5
            // gives 0.2.
            if (sheet == null || scaleNum <= 0 || scaleDen <= 0) return false;
            double target = scaleNum / scaleDen;

            // 1) the documented ISheet::SetScale path
            sheet.SetScale(scaleNum, scaleDen, true, true);
            if (SheetScaleMatches(sheet, target, 1e-6))
            {
                PluginLog.WriteLine($"[DrawAI] Sheet scale locked to {scaleNum}:{scaleDen} via SetScale");
                return true;
            }

            // 2) direct property write via ISheet::SetProperties2 — read-modify-write
            //    keeps the projection angle and sheet size untouched
            try
            {
                // Properties 0, 1 and 4 and the current size are written back unchanged, while
                // entries 2 and 3 are replaced by the requested scale.
                var p = (double[])sheet.GetProperties2();
                if (p != null && p.Length >= 5)
                {
                    int paperSize = (int)Math.Round(p[0]);
                    int templateIdx = (int)Math.Round(p[1]);
                    bool thirdAngle = Convert.ToBoolean(p[4]);   // [4]=typeOfProjection (1st-angle when true)
                    double sw = 0, sh = 0;
                    sheet.GetSize(ref sw, ref sh);
                    sheet.SetProperties2(paperSize, templateIdx, scaleNum, scaleDen, thirdAngle, sw, sh, false);
                    if (SheetScaleMatches(sheet, target, 1e-6))
                    {
                        PluginLog.WriteLine($"[DrawAI] Sheet scale locked to {scaleNum}:{scaleDen} via SetProperties2");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine($"[DrawAI] SetProperties2 scale override failed: {ex.Message}");
            }

            // 3) activate the sheet, then re-apply SetScale
            try
            {
                // The sheet is made active by name before SetScale is tried once more.
                _drawDoc.ActivateSheet(sheet.GetName());
                sheet.SetScale(scaleNum, scaleDen, true, true);
                if (SheetScaleMatches(sheet, target, 1e-6))
                {
                    PluginLog.WriteLine($"[DrawAI] Sheet scale locked to {scaleNum}:{scaleDen} via ActivateSheet+SetScale");
                    return true;
                }
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine($"[DrawAI] ActivateSheet scale retry failed: {ex.Message}");
            }

            // Reached only when none of the three steps read back the target ratio.
            PluginLog.WriteLine($"[DrawAI] Sheet scale could NOT be locked to {scaleNum}:{scaleDen} after all escalations.");
            return false;
        }

        /// <summary>True when GetProperties2 reports scaleNumerator/scaleDenominator matching target.</summary>
        private bool SheetScaleMatches(ISheet sheet, double target, double tol)
        {
            try
            {
                var p = (double[])sheet.GetProperties2();
                // p[3] > 0 prevents division by zero. Because the ratio is compared, a sheet
                // reading 2:10 matches a 1:5 target of 0.2.
                if (p != null && p.Length >= 4 && p[3] > 0)
                    return Math.Abs((p[2] / p[3]) - target) < tol;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns a scale factor, e.g. plan 1:5 gives 0.2; the bounding-box estimate is used only
        /// when the plan has no positive scale.
        /// </summary>
        private double ComputeSmartScale(DrawingPlan plan)
        {
            // Draw at the backend-validated real-world scale.
            if (plan != null && plan.ScaleNumerator > 0 && plan.ScaleDenominator > 0)
            {
                return (double)plan.ScaleNumerator / plan.ScaleDenominator;
            }

            try
            {
                double[] box = null;
                // IModelDoc2.GetType returns the document type. Only parts get a bounding box, so
                // other models take the fallback below.
                if (_sourceModel.GetType() == (int)swDocumentTypes_e.swDocPART)
                {
                    var p = (IPartDoc)_sourceModel;
                    // Only the first visible solid body is measured, not all bodies.
                    object[] bodies = (object[])p.GetBodies2((int)swBodyType_e.swSolidBody, true);
                    if (bodies != null && bodies.Length > 0)
                        box = (double[])((IBody2)bodies[0]).GetBodyBox();
                }

                if (box == null || box.Length < 6)
                    return (plan != null && plan.ScaleNumerator > 0) ? plan.ScaleNumerator : 1.0; // fallback

                // The body box holds the minimum corner in entries 0–2 and the maximum in 3–5, in
                // meters, converted here to mm.
                double dx = Math.Abs(box[3] - box[0]) * 1000.0;
                double dy = Math.Abs(box[4] - box[1]) * 1000.0;
                double dz = Math.Abs(box[5] - box[2]) * 1000.0;
                double maxDim = Math.Max(dx, Math.Max(dy, dz));
                if (maxDim <= 0) return (plan != null && plan.ScaleNumerator > 0) ? plan.ScaleNumerator : 1.0;

                // Exact scale that fits max dim into 30% of paper width
                double targetW = (_sheetWidthM > 0) ? _sheetWidthM * 1000.0 : 380.0;
                // Example: a 420 mm sheet gives a 126 mm target; a 60 mm part gives 2.1 and
                // therefore scale 2, while a 500 mm part gives 0.252, which matches no standard
                // and stays at 1.
                double targetScale = (targetW * 0.30) / maxDim;

                // Largest standard scale not above the target
                double[] standards = { 1, 2, 5, 10 };
                double bestScale = 1.0;
                // The standards are in ascending order, so the last one that does not exceed the
                // target is the largest that fits. The result is never below 1.
                foreach (var s in standards)
                {
                    if (s <= targetScale)
                        bestScale = s;
                }
                return bestScale;
            }
            catch { return (plan != null && plan.ScaleNumerator > 0) ? plan.ScaleNumerator : 1.0; }
        }
    }
}
