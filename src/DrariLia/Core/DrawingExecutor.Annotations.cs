using DrariLia.Models;
using DrariLia.Services;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using Point = System.Drawing.Point;

namespace DrariLia.Core
{
    public partial class DrawingExecutor
    {
        // ───────── balloon BOM callout ─────────
        // Place a BOM balloon referring to a named cut-list/sheet-metal item
        // (EntityNames[0]), labelled with the plan value (Value). The balloon
        // targets the item's visible edge on the chosen view.
        private void PlaceCutListBalloon(AnnotationPlan annPlan, IView view)
        {
            try
            {
                var itemName = (annPlan.EntityNames != null && annPlan.EntityNames.Count > 0) ? annPlan.EntityNames[0] : "";
                if (string.IsNullOrEmpty(itemName)) { PluginLog.WriteLine("[DrawAI] Balloon skipped: no cut-list item name on the plan."); return; }

                // The balloon attaches to the current selection, so the view is activated and the
                // selection cleared before only the item's edge is selected.
                _drawDoc.ActivateView(view.Name);
                _drawModel.ClearSelection2(true);
                if (!SelectVisibleEdgeOfCutListItem(view, itemName))
                {
                    PluginLog.WriteLine($"[DrawAI] Balloon for cut-list item '{itemName}' skipped: no visible edge of that body could be selected in '{view.Name}'.");
                    return;
                }

                var opts = _drawModel.Extension.CreateBalloonOptions();
                if (opts == null) { PluginLog.WriteLine("[DrawAI] CreateBalloonOptions returned null."); return; }
                // Both text rows are set to custom, and quantity is hidden, so the balloon shows
                // only the plan value.
                opts.Style = (int)swBalloonStyle_e.swBS_Circular;
                opts.Size = (int)swBalloonFit_e.swBF_Tight;
                opts.UpperTextContent = (int)swBalloonTextContent_e.swBalloonTextCustom;
                opts.UpperText = annPlan.Value ?? "";
                opts.LowerTextContent = (int)swBalloonTextContent_e.swBalloonTextCustom;
                opts.LowerText = "";
                opts.ShowQuantity = false;

                INote note = _drawModel.Extension.InsertBOMBalloon2(opts);
                if (note == null)
                {
                    PluginLog.WriteLine($"[DrawAI] InsertBOMBalloon2 returned null for cut-list item '{itemName}'.");
                    return;
                }
                // Confirm the upper text actually landed (read-back) rather than
                // silently leaving an unlabelled balloon.
                var wantedText = annPlan.Value ?? "";
                var got = ReadBalloonText(note);
                // ReadBalloonText trims its result, so a plan value with leading or trailing
                // spaces never compares equal and always goes on to the retry.
                if (!string.Equals(got, wantedText, StringComparison.Ordinal))
                {
                    // The BOM balloon came up blank/different: set its text again
                    // and read it back once more.
                    try { note.SetBomBalloonText((int)swBalloonTextContent_e.swBalloonTextCustom, wantedText, (int)swBalloonTextContent_e.swBalloonTextCustom, ""); } catch { }
                    got = ReadBalloonText(note);
                }
                if (!string.Equals(got, wantedText, StringComparison.Ordinal))
                {
                    // Last resort: replace the BOM balloon with a balloon-styled note
                    // on the item's edge. Clear the selection and select the bad
                    // balloon itself before deleting, so nothing else is deleted.
                    var safeNote1 = null as INote;
                    try
                    {
                        _drawModel.ClearSelection2(true);
                        var bad = note.IGetAnnotation();
                        if (bad != null && bad.Select3(false, null))
                            _drawModel.Extension.DeleteSelection2((int)swDeleteSelectionOptions_e.swDelete_Children);
                    }
                    catch { }
                    _drawModel.ClearSelection2(true);
                    if (SelectVisibleEdgeOfCutListItem(view, itemName))
                    {
                        safeNote1 = _drawModel.InsertNote(wantedText) as INote;
                        if (safeNote1 != null)
                        {
                            // Render the note as a tight circular balloon with centred text.
                            try { safeNote1.SetBalloon((int)swBalloonStyle_e.swBS_Circular, (int)swBalloonFit_e.swBF_Tight); } catch { }
                            try { safeNote1.SetTextJustification((int)swTextJustification_e.swTextJustificationCenter); } catch { }
                        }
                    }
                    // By now the BOM balloon may already be deleted, so a failed fallback can
                    // leave no balloon at all. The item is then queued for human review with
                    // confidence 0.
                    if (safeNote1 == null)
                    {
                        PluginLog.WriteLine($"[DrawAI] Balloon '{wantedText}' for '{itemName}': the BOM balloon showed '{got}' and the note-balloon fallback failed too.");
                        NeedsHumanReview.Add(new UncertainItem {
                            ItemType = "balloon", ItemId = annPlan.Id,
                            Reason = $"Balloon for cut-list item '{itemName}' shows '{got}' instead of '{wantedText}' on '{view.Name}'.",
                            Confidence = 0.0 });
                    }
                    else
                        PluginLog.WriteLine($"[DrawAI] Balloon '{wantedText}' placed for cut-list item '{itemName}' on '{view.Name}' as a leadered note-balloon (the BOM balloon rendered '{got}').");
                }
                else
                    PluginLog.WriteLine($"[DrawAI] Balloon '{annPlan.Value}' placed for cut-list item '{itemName}' on '{view.Name}' (reads back '{got}').");
            }
            catch (Exception ex) { PluginLog.WriteLine($"[DrawAI] PlaceCutListBalloon failed: {ex.Message}"); }
        }

        // A balloon's displayed text: INote.GetText, with the linked-property text
        // as a fallback. Any failure reads as empty.
        private static string ReadBalloonText(INote note)
        {
            try
            {
                // Whitespace-only text counts as empty and falls through to the linked-property
                // text.
                string t = note.GetText() ?? "";
                if (string.IsNullOrWhiteSpace(t))
                {
                    try { t = note.PropertyLinkedText ?? ""; } catch { }
                }
                return t.Trim();
            }
            catch { return ""; }
        }

        // Select a VISIBLE edge of the cut-list/sheet-metal item, for a balloon
        // to attach to. The item's body is read from the source model's feature
        // tree; among the view's visible edges, the one whose body is the item's
        // body (or whose body centre lies nearest it) is selected.
        private bool SelectVisibleEdgeOfCutListItem(IView view, string cutListItemName)
        {
            try
            {
                // The cut-list item's extent, read from the source model's feature
                // TREE — not from its drawn view.
                var srcPart = _sourceModel as IPartDoc;
                // The as-cast gives null when the source model is not a part, so the lookup fails
                // and false is returned.
                var feat = srcPart?.IFeatureByName(cutListItemName);
                if (feat == null)
                { PluginLog.WriteLine($"[DrawAI] Cut-list feature '{cutListItemName}' not found on the source model."); return false; }

                IBody2 cutItemBody = null;
                try
                {
                    // GetSpecificFeature2() returns the item's BODY FOLDER; GetBodies()
                    // returns its actual body(s).
                    var sub = feat.GetSpecificFeature2();
                    var folder = sub as IBodyFolder;
                    object[] bodies = (object[])folder?.GetBodies();
                    // Only the folder's first body is matched against the view.
                    cutItemBody = (bodies != null) ? bodies.FirstOrDefault() as IBody2 : null;
                }
                catch (Exception ex) { PluginLog.WriteLine($"[DrawAI] Could not read bodies for cut-list item '{cutListItemName}': {ex.Message}"); }
                if (cutItemBody == null) return false;
                // The box is min x, y, z then max x, y, z, which is why centres below use k and
                // k+3.
                double[] cutBox = (double[])cutItemBody.GetBodyBox();   // source-model metres

                // Among the view's visible edges, each mapped to ITS OWN body, take the
                // one whose body's bbox centroid is nearest the cut-list item's. (An "any
                // body box" match is wrong: the rod's edges pass through the wall's bbox,
                // since the wall is notched around the rod.)
                var visEdges = (object[]) view.GetVisibleEntities2(null, (int)swViewEntityType_e.swViewEntityType_Edge);
                if (visEdges == null || visEdges.Length == 0) return false;
                // Each body is represented by the first visible edge seen on it. Later edges of
                // the same body are ignored.
                var bodyByName = new Dictionary<string, Tuple<IBody2, object>>();
                foreach (var e in visEdges)
                {
                    IBody2 b = null;
                    // Entities that are not edges (or have no body) are skipped.
                    try { b = (e as IEdge)?.GetBody(); } catch { }
                    if (b == null) continue;
                    if (!bodyByName.ContainsKey(b.Name))
                        bodyByName[b.Name] = Tuple.Create(b, e);
                }

                object best = null;
                double bestD = double.MaxValue;
                string bestBody = "";
                foreach (var kv in bodyByName)
                {
                    // Same body → exact. (Robust when the feature name IS a body name,
                    // for inter-body features.)
                    if (kv.Key == cutItemBody.Name) { best = kv.Value.Item2; bestBody = kv.Key; bestD = 0; break; }
                    double[] bx = null;
                    try { bx = (double[])kv.Value.Item1.GetBodyBox(); } catch { }
                    if (bx == null || cutBox == null) continue;
                    double d = 0;
                    for (int k = 0; k < 3; k++)
                    {
                        // Centre per axis is the mean of min and max, e.g. a box from (0,0,0) to
                        // (0.1,0.04,0.02) has centre (0.05,0.02,0.01).
                        double dc = (bx[k] + bx[k + 3]) / 2.0 - (cutBox[k] + cutBox[k + 3]) / 2.0;
                        d += dc * dc;
                    }
                    if (d < bestD) { bestD = d; best = kv.Value.Item2; bestBody = kv.Key; }
                }
                if (best == null) return false;

                // bestD is the SQUARED distance; its root must lie within 2 cm of the
                // cut item's bbox centroid — rejects the rod / a disconnected plate.
                double dist = Math.Sqrt(bestD);
                // 0.02 m is 20 mm, e.g. bestD 0.0001 gives dist 0.01 m (10 mm), which is accepted.
                if (dist > 0.02)
                {
                    PluginLog.WriteLine($"[DrawAI] Balloon '{cutListItemName}': nearest view body '{bestBody}' is "
                        + $"{dist*1000:F1}mm off the cut-list body's centre — refused.");
                    return false;
                }

                _drawModel.ClearSelection2(true);
                bool ok = false;
                // A throw from Select4 reads as not selected.
                try { ok = ((IEntity)best).Select4(false, null); } catch { }
                PluginLog.WriteLine($"[DrawAI] Balloon '{cutListItemName}': view body '{bestBody}' (centre off by {dist*1000:F1}mm) edge selected={ok}.");
                return ok;
            }
            catch (Exception ex) { PluginLog.WriteLine($"[DrawAI] SelectVisibleEdgeOfCutListItem failed for '{cutListItemName}': {ex.Message}"); }
            return false;
        }

        // Shape the cut-list table to the columns the plan asked for.
        // The executor deletes every column whose header text is not in the
        // plan's Columns, moves the survivors into plan order, and sets the
        // plan's column titles.
        private void ShapeCutListColumns(object tableObj, AnnotationPlan annPlan, string viewName)
        {
            try
            {
                var table = tableObj as ITableAnnotation;
                var want = annPlan?.Columns;
                if (table == null || want == null || want.Count == 0) return;
                var titles = annPlan.ColumnTitles ?? new List<string>();

                // 1. Delete every column whose header text is not wanted.
                for (int c = table.TotalColumnCount - 1; c >= 0; c--)
                {
                    string title = (table.get_Text(0, c) ?? "").Trim();
                    if (!want.Contains(title))
                        table.DeleteColumn(c);
                }

                // 2. Move the survivors into plan order, then title them.
                for (int i = 0; i < want.Count; i++)
                {
                    // Columns are found by header text on each pass because every move shifts
                    // indices. A wanted name with no column in the table is skipped.
                    int cur = -1;
                    for (int c = 0; c < table.TotalColumnCount; c++)
                        if ((table.get_Text(0, c) ?? "").Trim() == want[i]) { cur = c; break; }
                    if (cur < 0) continue;
                    table.MoveColumn(cur, 2, i);   // insert position 2 (to the end, in plan order)
                    // re-find it (the move shifts indices) before titling
                    int newPos = -1;
                    for (int c = 0; c < table.TotalColumnCount; c++)
                        if ((table.get_Text(0, c) ?? "").Trim() == want[i]) { newPos = c; break; }
                    // A title is set only when ColumnTitles has a non-blank entry at the same
                    // index. Extra Columns keep their existing header.
                    if (newPos >= 0 && i < titles.Count && !string.IsNullOrWhiteSpace(titles[i]))
                        table.SetColumnTitle(newPos, titles[i]);
                }

                var after = new List<string>();
                for (int c = 0; c < table.TotalColumnCount; c++) after.Add((table.get_Text(0, c) ?? "").Trim());
                // TotalRowCount minus one leaves out the header row.
                PluginLog.WriteLine($"[DrawAI] Cut-list table on '{viewName}' shaped to {table.TotalColumnCount} column(s): "
                    + string.Join(" | ", after) + $" ({table.TotalRowCount - 1} row(s)).");
            }
            catch (Exception ex) { PluginLog.WriteLine($"[DrawAI] ShapeCutListColumns failed: {ex.Message}"); }
        }

        private void PlaceCenterline(AnnotationPlan annPlan, IView view)
        {
            try
            {
                _drawDoc.ActivateView(view.Name);
                // With two or more names, only the first two are selected, the second appended to
                // the first. Otherwise the whole view is selected, with Append false replacing any
                // earlier selection.
                if (annPlan.EntityNames != null && annPlan.EntityNames.Count >= 2)
                {
                    _drawModel.ClearSelection2(true);
                    _drawModel.Extension.SelectByID2(annPlan.EntityNames[0], "EDGE", 0, 0, 0, false, 0, null, 0);
                    _drawModel.Extension.SelectByID2(annPlan.EntityNames[1], "EDGE", 0, 0, 0, true, 0, null, 0);
                }
                else
                {
                    _drawModel.Extension.SelectByID2(view.Name, "DRAWINGVIEW", 0, 0, 0, false, 0, null, 0);
                }
                _drawDoc.InsertCenterLine();
            }
            catch { }
        }

        // Centre marks. Sequence:
        //   1. Activate target view.
        //   2. If the plan names edges, select them and InsertCenterMark2.
        //   3. Otherwise try AutoInsertCenterMarks2 for holes only.
        //   4. If that fails, select the whole view and InsertCenterMark2
        //      (may include fillet arcs).
        // Failures are logged, never thrown, so one mark doesn't abort the pass.
        private void PlaceCenterMark(AnnotationPlan annPlan, IView view)
        {
            try
            {
                _drawDoc.ActivateView(view.Name);

                // (a) named edges from the plan.
                if (annPlan.EntityNames != null && annPlan.EntityNames.Count > 0)
                {
                    _drawModel.ClearSelection2(true);
                    // Names that fail to select are skipped. The mark is inserted if at least one
                    // selects, and the log reports the number of names in the plan, not the number
                    // selected.
                    bool any = false;
                    foreach (var name in annPlan.EntityNames)
                        if (_drawModel.Extension.SelectByID2(name, "EDGE", 0, 0, 0, true, 0, null, 0)) any = true;
                    if (any)
                    {
                        var cm = _drawDoc.InsertCenterMark2(0, true);
                        PluginLog.WriteLine($"[DrawAI] CenterMark on '{view.Name}': InsertCenterMark2 on "
                            + $"{annPlan.EntityNames.Count} named edge(s) -> " + (cm != null ? "placed" : "returned null"));
                        return;
                    }
                }

                // (b) auto-detect the view's holes.
                bool autoDone = false;
                try
                {
                    autoDone = view.AutoInsertCenterMarks2(
                        1,   // holes
                        0,
                        false, false, true, 0, 0, false, true, 0);
                }
                catch (Exception cmEx) { PluginLog.WriteLine($"[DrawAI] AutoInsertCenterMarks2 threw on '{view.Name}': {cmEx.Message}"); }

                if (autoDone)
                {
                    PluginLog.WriteLine($"[DrawAI] AutoInsertCenterMarks2 succeeded for view '{view.Name}' (holes only)");
                    return;
                }

                // Fallback: select the whole view and insert (may include fillets
                // on some models — logged for review).
                PluginLog.WriteLine($"[DrawAI] AutoInsertCenterMarks2 returned false on '{view.Name}'; falling back to InsertCenterMark2 on the whole view (may include fillet arcs).");
                // Append false replaces the selection with the whole view.
                _drawModel.Extension.SelectByID2(view.Name, "DRAWINGVIEW", 0, 0, 0, false, 0, null, 0);
                _drawDoc.InsertCenterMark2(0, true);
            }
            catch (Exception ex) { PluginLog.WriteLine($"[DrawAI] PlaceCenterMark failed on '{SafeViewName(view)}': {ex.Message}"); }
        }

        private void PlaceSurfaceFinish(AnnotationPlan annPlan, IView view)
        {
            try
            {
                _drawDoc.ActivateView(view.Name);
                // Absolute POSITIONS converted + view-relative fallbacks.
                double[] vpos = (double[])view.Position;
                // Plan positions are millimetres and are used only when positive, e.g. 150 becomes
                // 0.15 m. Zero or negative falls back to the view position plus the margin.
                double posX = annPlan.PositionX > 0 ? annPlan.PositionX / 1000.0 : vpos[0] + SHEET_MARGIN_M;
                double posY = annPlan.PositionY > 0 ? annPlan.PositionY / 1000.0 : vpos[1] + SHEET_MARGIN_M;
                string value = annPlan.Value ?? "Ra 3.2";
                // The plan value is a surface finish/roughness (`Ra 3.2`). Keep only
                // the numeric roughness token; if there is none, use the whole value.
                string raOnly = System.Text.RegularExpressions.Regex.Match(value, @"[\d]+\.?[\d]*").Value;
                if (string.IsNullOrEmpty(raOnly)) raOnly = value;

                // Leader the symbol to the machined surface so it reads as a surface
                // finish, not a floating title.
                bool hasLeader = false;
                if (annPlan.EntityNames != null && annPlan.EntityNames.Count > 0)
                {
                    _drawModel.ClearSelection2(true);
                    // The symbol is leadered only when this edge selection succeeded.
                    hasLeader = _drawModel.Extension.SelectByID2(annPlan.EntityNames[0], "EDGE", 0, 0, 0, false, 0, null, 0);
                }

                // Try the engineering surface-finish symbol first.
                if (TryInsertSurfaceFinishSymbol(posX, posY, hasLeader, raOnly))
                {
                    PluginLog.WriteLine($"[DrawAI] Placed surface finish symbol '{value}' on '{view.Name}'");
                    return;
                }

                // Fallback: a PLAIN note.
                var annFb = (INote)_drawModel.InsertNote(value);
                if (annFb != null)
                {
                    var annotation = (IAnnotation)annFb.GetAnnotation();
                    if (annotation != null)
                    {
                        annotation.SetPosition2(posX, posY, 0);
                        SetAnnotationTextHeight(annotation, ANNOTATION_TEXT_HEIGHT_M);
                    }
                }
            }
            catch { }
        }

        // Surface-finish symbol at (x, y) with the roughness as its maximum value;
        // leadered when a target surface was selected. False on failure.
        private bool TryInsertSurfaceFinishSymbol(double x, double y, bool hasLeaderTarget, string roughness)
        {
            try
            {
                var sym = _drawModel.Extension.InsertSurfaceFinishSymbol3(
                    2,                                           // symbol type
                    hasLeaderTarget ? 1 : 0,                     // leader type
                    x, y, 0.0,                                   // location (metres)
                    0,                                           // lay symbol
                    1,                                           // arrow type
                    "",                                          // machining allowance
                    "",                                          // other values
                    "",                                          // production method
                    "",                                          // sampling length
                    roughness ?? "",                             // maximum roughness
                    "",                                          // minimum roughness
                    "");                                         // roughness spacing
                PluginLog.WriteLine($"[DrawAI] InsertSurfaceFinishSymbol3 -> {(sym != null ? "placed" : "null")} (Ra '{roughness}')");
                return sym != null;
            }
            catch (Exception ex) { PluginLog.WriteLine($"[DrawAI] InsertSurfaceFinishSymbol3 failed: {ex.Message}"); return false; }
        }

        private void PlaceGeometricTolerance(AnnotationPlan annPlan, IView view)
        {
            try
            {
                _drawDoc.ActivateView(view.Name);
                // Convert to absolute positions.
                double[] vpos = (double[])view.Position;
                // Without a plan position, the frame goes 20 mm right of and 20 mm below the view
                // position.
                double posX = annPlan.PositionX > 0 ? annPlan.PositionX / 1000.0 : vpos[0] + 0.020;
                double posY = annPlan.PositionY > 0 ? annPlan.PositionY / 1000.0 : vpos[1] - 0.020;

                // Parse "position|0.05|A|B" format
                string[] toleranceParts = (annPlan.Value ?? "position|0.05|A").Split('|');
                string symbolCode = toleranceParts.Length > 0 ? toleranceParts[0].Trim() : "position";
                string tolerance = toleranceParts.Length > 1 ? toleranceParts[1].Trim() : "0.05";
                string datums = toleranceParts.Length > 2 ? toleranceParts[2].Trim() : "";
                string datum2 = toleranceParts.Length > 3 ? toleranceParts[3].Trim() : "";

                // Symbol name -> ANSI Y14.5 geometric characteristic glyph.
                string geoSymbol;
                // Names not listed are used as the symbol text unchanged.
                switch (symbolCode.ToLower())
                {
                    case "position": case "true_position": geoSymbol = "⌖"; break;
                    case "flatness":         geoSymbol = "⏥"; break;
                    case "straightness":     geoSymbol = "⏤"; break;
                    case "circularity": case "roundness": geoSymbol = "○"; break;
                    case "cylindricity":     geoSymbol = "⌭"; break;
                    case "perpendicularity": geoSymbol = "⟂"; break;
                    case "parallelism":      geoSymbol = "∥"; break;
                    case "angularity":       geoSymbol = "∠"; break;
                    case "concentricity":    geoSymbol = "◎"; break;
                    case "symmetry":         geoSymbol = "⌯"; break;
                    case "runout": case "circular_runout": geoSymbol = "↗"; break;
                    case "total_runout":     geoSymbol = "↗↗"; break;
                    case "profile_line":     geoSymbol = "⌒"; break;
                    case "profile_surface":  geoSymbol = "⌓"; break;
                    default:                 geoSymbol = symbolCode; break;
                }

                // E.g. "position|0.05|A|B" gives "|⌖|Ø0.05|A|B|". This note form prefixes Ø for
                // every characteristic, while the native frame below sets the diameter flag only
                // for position or an explicit Ø or ⌀.
                string tolValue = "|" + geoSymbol + "|" + (tolerance.Contains("Ø") ? "" : "Ø") + tolerance + "|";
                if (!string.IsNullOrEmpty(datums)) tolValue += datums + "|";
                if (!string.IsNullOrEmpty(datum2)) tolValue += datum2 + "|";

                // Native feature-control frame — IModelDoc2.IInsertGtol.
                // Wrapped so any interop failure degrades to the note path.
                try
                {
                    // The selection result is not checked, so the frame is inserted whether or not
                    // the edge was found.
                    if (annPlan.EntityNames != null && annPlan.EntityNames.Count > 0)
                        _drawModel.Extension.SelectByID2(annPlan.EntityNames[0], "EDGE", posX, posY, 0, false, 0, null, 0);

                    var gtol = (IGtol)_drawModel.IInsertGtol();
                    if (gtol != null)
                    {
                        bool diaTolerance = tolerance.Contains("Ø") || tolerance.Contains("⌀") || symbolCode.ToLower().Contains("position");
                        // Both diameter glyphs are stripped so only the number goes in the frame,
                        // e.g. "Ø0.05" becomes "0.05".
                        string tolNumber = tolerance.Replace("Ø", "").Replace("⌀", "").Trim();
                        gtol.SetFrameSymbols2(1, geoSymbol, diaTolerance, "", false, "", "", "", "");
                        gtol.SetFrameValues2(1, tolNumber, "", datums, datum2, "");
                        var gAnn = (IAnnotation)gtol.IGetAnnotation();
                        gAnn?.SetPosition2(posX, posY, 0);
                        PluginLog.WriteLine($"[DrawAI] GD&T frame placed (native): {symbolCode} {tolerance} {datums}");
                        return;
                    }
                    PluginLog.WriteLine("[DrawAI] InsertGtol returned null; placing frame as a note.");
                }
                catch (Exception ex) { PluginLog.WriteLine($"[DrawAI] InsertGtol failed ({ex.Message}); placing frame as a note."); }

                var ann = (INote)_drawModel.InsertNote(tolValue);
                if (ann != null)
                {
                    var annotation = (IAnnotation)ann.GetAnnotation();
                    if (annotation != null)
                    {
                        annotation.SetPosition2(posX, posY, 0);
                        // 0.003 m is 3 mm.
                        SetAnnotationTextHeight(annotation, 0.003);   // text height
                    }
                    PluginLog.WriteLine($"[DrawAI] GD&T placed as note: {tolValue}");
                }
            }
            catch (Exception ex) { PluginLog.WriteLine($"[DrawAI] PlaceGeometricTolerance failed: {ex.Message}"); }
        }

        private void PlaceDatum(AnnotationPlan annPlan, IView view)
        {
            try
            {
                _drawDoc.ActivateView(view.Name);
                // Both branches place the same "-A-" style note, 25 mm below the view position by
                // default. Only this branch selects the named edge first, and that result is not
                // checked.
                if (annPlan.EntityNames != null && annPlan.EntityNames.Count > 0)
                {
                    _drawModel.Extension.SelectByID2(annPlan.EntityNames[0], "EDGE", 0, 0, 0, false, 0, null, 0);
                    double[] vpos = (double[])view.Position;
                    double posX = annPlan.PositionX > 0 ? annPlan.PositionX / 1000.0 : vpos[0];
                    double posY = annPlan.PositionY > 0 ? annPlan.PositionY / 1000.0 : vpos[1] - 0.025;
                    string datumText = "-" + (annPlan.Value ?? "A") + "-";
                    var datumAnn = (INote)_drawModel.InsertNote(datumText);
                    if (datumAnn != null)
                    {
                        var ann = (IAnnotation)datumAnn.GetAnnotation();
                        ann?.SetPosition2(posX, posY, 0);
                    }
                }
                else
                {
                    double[] vpos = (double[])view.Position;
                    double posX = annPlan.PositionX > 0 ? annPlan.PositionX / 1000.0 : vpos[0];
                    double posY = annPlan.PositionY > 0 ? annPlan.PositionY / 1000.0 : vpos[1] - 0.025;
                    string datumText = "-" + (annPlan.Value ?? "A") + "-";
                    var datumAnn = (INote)_drawModel.InsertNote(datumText);
                    if (datumAnn != null)
                    {
                        var ann = (IAnnotation)datumAnn.GetAnnotation();
                        ann?.SetPosition2(posX, posY, 0);
                    }
                }
            }
            catch { }
        }
        // ── hole table needs datum + axes + circles ──
        // Select the datum + standing axes + hole faces for InsertHoleTable2.
        // Returns false (with a diagnostic log) when a piece cannot be found —
        // the caller must not insert a datum-less table.
        private bool SelectHoleTableEntities(IView view, AnnotationPlan annPlan, out int circleCount)
        {
            // Assigned first so circleCount is 0 on every early return.
            circleCount = 0;
            try
            {
                _drawModel.ClearSelection2(true);
                // The datum is selected first, onto a cleared selection. Axes and hole faces
                // follow it.
                if (!SelectHoleTableOrigin(view, annPlan))
                {
                    PluginLog.WriteLine("[DrawAI] SelectHoleTableEntities: no datum entity could be selected — InsertHoleTable2 returns null without a datum.");
                    return false;
                }
                // The axis result is not checked, so only the datum and the hole faces can make
                // this return false.
                SelectHoleTableAxisEdges(view);
                string axis = annPlan.DatumHole?.Axis;
                // Without a DatumHole, the axis is null, the sign 0 and the vector null.
                int sign = annPlan.DatumHole?.AxisSign ?? 0;
                var axisV = annPlan.DatumHole?.AxisVector;
                if (!SelectHoleFaces(view, axis, sign, out circleCount, axisV))
                {
                    PluginLog.WriteLine($"[DrawAI] SelectHoleTableEntities: no hole-bearing face on '{view.Name}'" + (string.IsNullOrEmpty(axis) ? "" : $" normal to the {axis} axis"));
                    return false;
                }
                PluginLog.WriteLine($"[DrawAI] SelectHoleTableEntities: datum + axes + {circleCount} " + $"circular edge(s) preselected on '{view.Name}'");
                return true;
            }
            catch (Exception ex) { PluginLog.WriteLine($"[DrawAI] SelectHoleTableEntities failed: {ex.Message}"); return false; }
        }

        // Select the datum hole's DRAWN edge on the hole view: among the view's
        // circular edges whose radius matches the hole's (within TOLERANCE_METERS),
        // take the one whose centre lies nearest the hole's model position
        // (ICurve.CircleParams: x,y,z,dirX,dirY,dirZ,radius, in metres) and select
        // it with IEntity.SelectByMark, mark 1. matchedDistMm reports the centre
        // distance. Returns false (no exception) when there is no edge to match.
        private bool SelectDatumHoleEdgeByMark(IView view, HolePointRef point, out double matchedDistMm)
        {
            matchedDistMm = -1;
            if (point == null || point.Diameter <= 0) return false;
            // E.g. Ø10 mm gives a radius of 0.005 m.
            double wR = point.Diameter / 2.0 / 1000.0;                       // mm -> m
            double wx = point.X / 1000.0, wy = point.Y / 1000.0, wz = point.Z / 1000.0;
            var edges = GetViewEdges(view);
            if (edges == null || edges.Length == 0)
            { PluginLog.WriteLine($"[DrawAI] SelectDatumHoleEdgeByMark: GetViewEdges('{SafeViewName(view)}') returned no edges at all."); return false; }
            IEdge best = null;
            double bestD = double.MaxValue;
            var scan = new List<string>();
            foreach (var edgeObj in edges)
            {
                var edge = edgeObj as IEdge;
                if (edge == null) continue;
                try
                {
                    var curve = edge.GetCurve() as ICurve;
                    if (curve == null || !curve.IsCircle()) continue;
                    var cp = curve.CircleParams as double[];
                    if (cp == null || cp.Length < 7) continue;
                    // Only edges whose radius matches are considered and logged. Among them,
                    // centres are compared by full 3D distance.
                    if (Math.Abs(cp[6] - wR) >= TOLERANCE_METERS) continue;
                    double dx = cp[0] - wx, dy = cp[1] - wy, dz = cp[2] - wz;
                    double d = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                    scan.Add($"({cp[0]*1000:F2},{cp[1]*1000:F2},{cp[2]*1000:F2})mm dist={d*1000:F2}mm");
                    if (d < bestD) { bestD = d; best = edge; }
                }
                catch { /* non-circle / no curve — skip */ }
            }
            PluginLog.WriteLine($"[DrawAI] SelectDatumHoleEdgeByMark: target ⌀{point.Diameter:F2}mm at "
                + $"({point.X:F2},{point.Y:F2},{point.Z:F2})mm — {scan.Count} radius-" + $"matching edge(s) among {edges.Length} scanned: " + (scan.Count > 0 ? string.Join("; ", scan) : "(none)"));
            if (best == null) return false;
            var ent = best as Entity;                                        // SelectByMark lives on IEntity
            if (ent == null) return false;
            try
            {
                // Append false replaces the selection with this edge under mark 1. On failure
                // matchedDistMm stays -1.
                bool ok = ((IEntity)ent).SelectByMark(false, 1);
                if (ok) matchedDistMm = bestD * 1000.0;
                return ok;
            }
            catch { return false; }
        }

    }
}
