using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using DrariLia.Models;

namespace DrariLia.Core
{
    public partial class DrawingExecutor
    {
        // ==============================================================
        // Hole table insertion
        // ==============================================================
        private void PlaceHoleTable(AnnotationPlan annPlan, IView view)
        {
            try
            {
                // The selections and InsertHoleTable2 both act on this view, so it is activated
                // before anything is selected.
                _drawDoc.ActivateView(view.Name);
                _drawModel.ClearSelection2(true);

                // 1) SELECT the datum-hole center point first so Indicator "Datum Origin" exists,
                //    then add circular edges (holes) and the two axis references before insert.
                bool preselectOk = SelectHoleTableEntities(view, annPlan, out int circleEdges);

                // 2) Without a preselection, fall back to selecting the whole view; otherwise
                //    warn when fewer circular edges were selected than the backend expected.
                if (!preselectOk)
                    _drawModel.Extension.SelectByID2(view.Name, "DRAWINGVIEW", 0, 0, 0, false, 0, null, 0);
                else
                {
                    // Only a positive expected count is checked, and a shortfall is logged rather
                    // than acted on at this point.
                    int expectedEdges = annPlan.ExpectedHoleCount;
                    if (expectedEdges > 0 && circleEdges < expectedEdges)
                        PluginLog.WriteLine(string.Format(
                            "[DrawAI] PlaceHoleTable WARNING: selected {0} circular ", circleEdges) +
                            string.Format("edge(s) but backend expected >= {0} holes on '{1}'. ", expectedEdges, view.Name) +
                            "Hole table may be incomplete.");
                }

                // 3) Position + tag style
                double tableX = (annPlan.PositionX > 0) ? annPlan.PositionX / 1000.0 : SHEET_MARGIN_M;
                // Plan positions are in millimetres and are converted to metres. 0 or negative
                // means unplanned and falls back to the margin or the stack position.
                double tableY;
                if (annPlan.PositionY > 0)
                {
                    tableY = annPlan.PositionY / 1000.0;
                    // The backend's row-height estimate can undershoot, so two tables the plan
                    // stacked with a gap may have rendered overlapping — measured geometry wins.
                    if (_tableStackTopM > 0 && tableY > _tableStackTopM)
                    {
                        PluginLog.WriteLine(
                            "[DrawAI] Hole table on '" + view.Name + "': planned y=" +
                            string.Format("{0:F1}mm would overlap the table above ",
                                          tableY * 1000) +
                            string.Format("(measured clear at {0:F1}mm) — using the ",
                                          _tableStackTopM * 1000) +
                            "measured position. The backend under-predicted the previous " +
                            "table's rendered height.");
                        // Example: a previous table with its top at 0.280 m and a height of 0.040
                        // m leaves the stack top at 0.240 m less the gap. A planned top of 0.260 m
                        // would fall inside that band, so it moves down to the stack top.
                        tableY = _tableStackTopM;
                    }
                }
                else
                    tableY = (_tableStackTopM > 0 ? _tableStackTopM : _sheetHeightM - SHEET_MARGIN_M);

                // InsertHoleTable2 takes the table's TOP-LEFT corner. Clamp near the right /
                // bottom sheet edges so a long backend X/Y cannot push the table off the sheet.
                tableX = Math.Max(SHEET_MARGIN_M, Math.Min(tableX, _sheetWidthM - SHEET_MARGIN_M));
                // The top edge is never placed below 0.070 m, and only the corner is clamped, not
                // the table's extent. With an unknown sheet size (0), the inner Min goes negative
                // and the outer Max wins, so X lands on the margin and Y on 0.070.
                tableY = Math.Max(0.070, Math.Min(tableY, _sheetHeightM - SHEET_MARGIN_M));

                // 1 = alphanumeric, 2 = numeric (default), 3 = manual.
                // Backend sends HoleTablePlan.tag_style="alphanumeric"; numeric stays default.
                int    tagStyle = 2;
                // Trimmed and case-folded; any value other than the three recognised words stays
                // numeric (2).
                string tagStyleStr = (annPlan.TagStyle ?? "").Trim().ToLowerInvariant();
                if (tagStyleStr == "alphanumeric" || tagStyleStr == "alpha") tagStyle = 1;
                else if (tagStyleStr == "manual") tagStyle = 3;

                // Template = hole table template file path ("" = SolidWorks default)
                string holeTableTemplate = "";
                try
                {
                    // Read from the plugin configuration on every insertion. A path that does not
                    // exist is logged, and the default template is used instead.
                    string preferred = PluginConfig.Load().Preferences.HoleTableTemplate;
                    if (!string.IsNullOrWhiteSpace(preferred))
                    {
                        if (File.Exists(preferred)) { holeTableTemplate = preferred; PluginLog.WriteLine("[DrawAI] Hole table template: " + holeTableTemplate); }
                        else PluginLog.WriteLine("[DrawAI] Hole table template NOT FOUND at '" + preferred + "' — falling back to the SolidWorks default table.");
                    }
                }
                catch (Exception tmplEx) { PluginLog.WriteLine("[DrawAI] Could not read hole table template preference: " + tmplEx.Message); }

                // Record how many tables the view already carries. InsertHoleTable2 has been
                // seen to report failure (null) although the table WAS created — a retry then
                // stacks a second, identical table over the first (two tags for every hole and
                // two orphan datum-origin X boxes). The view's table count tells them apart.
                int tablesBefore = ViewTableCount(view);

                // 4) Insert via IView.InsertHoleTable2
                object tableAnnotation = null;
                try
                {
                    tableAnnotation = view.InsertHoleTable2(
                        false,
                        tableX, tableY,
                        tagStyle,
                        holeTableTemplate,
                        "");
                }
                catch (Exception interopEx)
                {
                    PluginLog.WriteLine("[DrawAI] InsertHoleTable2 interop failed: " + interopEx.Message);
                }
                if (tableAnnotation == null && ViewTableCount(view) > tablesBefore)
                {
                    // The call reported nothing, but the view gained a table — adopt it rather
                    // than retrying and stacking a duplicate over the first table.
                    tableAnnotation = NewestViewTable(view);
                    PluginLog.WriteLine("[DrawAI] InsertHoleTable2 returned null but a table " +
                        "appeared — adopting it instead of retrying (a retry is what produced " +
                        "duplicate tables and duplicate datum-origin markers).");
                }
                // If both null, try reflection variant (some SW versions)
                if (tableAnnotation == null)
                {
                    try
                    {
                        // Reached only when the direct call gave nothing and no new table appeared
                        // on the view.
                        var m = view.GetType().GetMethod("InsertHoleTable2");
                        if (m != null)
                            tableAnnotation = m.Invoke(view, new object[] {
                                false, tableX, tableY, tagStyle, holeTableTemplate, ""});
                        // The invoke may also throw after the table was already created; never
                        // retry blindly over an existing table.
                        if (tableAnnotation == null && ViewTableCount(view) > tablesBefore)
                            tableAnnotation = NewestViewTable(view);
                    }
                    catch (Exception rfEx)
                    {
                        PluginLog.WriteLine("[DrawAI] InsertHoleTable2 reflection failed: " + rfEx.Message);
                    }
                }

                if (tableAnnotation != null)
                {
                    ConfigureHoleTable(tableAnnotation, annPlan, view.Name);
                    // -1 means unreadable and 0 means header only; the branches below differ on
                    // exactly these two values.
                    int rows = HoleTableRowCount(tableAnnotation);
                    if (rows < 0)
                    {
                        // Fail-open: the row count could not be read back, so nothing detects
                        // short or empty tables. The table is kept as inserted.
                        PluginLog.WriteLine(
                            "[DrawAI] Hole table on '" + view.Name + "': row count could not be " +
                            string.Format("read, so the {0}-hole expectation is ",
                                          annPlan.ExpectedHoleCount) +
                            "not verified. The table is kept as inserted.");
                    }
                    else if (rows == 0)
                    {
                        // An empty table only shows column headers; it is removed rather than
                        // left on the sheet.
                        PluginLog.WriteLine(
                            "[DrawAI] Hole table on '" + view.Name + "' inserted with NO ROWS — " +
                            "column headers only, while the backend expected " +
                            string.Format("{0} hole(s). InsertHoleTable2 found no ",
                                          annPlan.ExpectedHoleCount) +
                            "measurable hole on the preselected face; the holes most likely " +
                            "open on the face this view HIDES. An empty table is worse than " +
                            "none, so it is being removed.");
                        // If the delete fails, the empty table stays and the flow continues into
                        // pruning and the audit below.
                        if (DeleteHoleTable(tableAnnotation))
                        {
                            DeleteOrphanDatumOrigins(view);
                            return;
                        }
                    }
                    else if (rows < annPlan.ExpectedHoleCount)
                    {
                        PluginLog.WriteLine(
                            $"[DrawAI] Hole table on '{view.Name}': {rows} row(s) but the " +
                            $"backend expected {annPlan.ExpectedHoleCount} hole(s) — " +
                            $"{annPlan.ExpectedHoleCount - rows} hole(s) are not listed. " +
                            "Retrying the face selection without the axis-sign filter, which is " +
                            "what excludes holes opening on the opposite face.");
                        if (DeleteHoleTable(tableAnnotation))
                        {
                            // The deleted table's datum-origin indicator must not linger next
                            // to the table inserted below.
                            DeleteOrphanDatumOrigins(view);
                            // One widened-selection attempt; it may still come back short, in
                            // which case AddMissingHolesToTable() fills the remainder below.
                            object retried = RetryHoleTableWithWiderFaces(
                                view, annPlan, tableX, tableY, tagStyle, holeTableTemplate, out int retriedRows);
                            // retriedRows may be -1 when the new table cannot be read back, and is
                            // passed on as is.
                            if (retried != null) { tableAnnotation = retried; rows = retriedRows; }
                            else
                            {
                                // Restore a table even when the retry produced nothing.
                                tableAnnotation = ReinsertHoleTable(view, annPlan, tableX, tableY,
                                                                    tagStyle, holeTableTemplate, useAxisSign: true);
                                // A reinserted table whose rows cannot be read leaves rows at -1.
                                rows = tableAnnotation != null ? HoleTableRowCount(tableAnnotation) : 0;
                                if (tableAnnotation == null)
                                {
                                    HoleTableOutcomes.Add(new HoleTableOutcome
                                    {
                                        AnnotationId = annPlan.Id,
                                        ViewName = view.Name,
                                        Created = false,
                                        ExpectedRows = annPlan.ExpectedHoleCount,
                                        RenderedRows = 0,
                                        DatumIsPlanned = false,
                                        TagStart = annPlan.TagStart,
                                        Detail = "short hole table was removed; neither the widened retry nor the re-insert produced a table"
                                    });
                                    PluginLog.WriteLine(
                                        "[DrawAI] Hole table FAILED on view '" + view.Name + "': the short " +
                                        "table was removed and neither the widened retry nor the re-insert " +
                                        "produced a table.");
                                    return;
                                }
                            }
                        }
                        else
                            PluginLog.WriteLine(
                                "[DrawAI] Keeping the short hole table: the original could not be " +
                                "removed, and inserting a second one would draw two tag series over " +
                                "the same holes.");
                    }
                    // Remove rows that no planned hole accounts for, then re-read the row count.
                    if (PruneUnplannedHoleTableRows(tableAnnotation, annPlan, view.Name) > 0)
                        rows = HoleTableRowCount(tableAnnotation);

                    // If the view still misses planned holes, fill the rest from the backend's
                    // expected coordinates and re-read the row count.
                    if (AddMissingHolesToTable(tableAnnotation, annPlan, view) > 0)
                        rows = HoleTableRowCount(tableAnnotation);

                    // Reserve the band this table occupies so automatic tables placed on the
                    // same view afterwards never overlap it.
                    _tableStackTopM = tableY - HoleTableHeightM(tableAnnotation, rows) - TABLE_STACK_GAP_M;
                    // Every other hole table on this view is deleted here, including one placed
                    // earlier by another plan for the same view.
                    RemoveSurplusHoleTables(view, tableAnnotation);
                    HoleTagPlacement.Declutter(view);

                    string size = MeasuredTableSize(tableAnnotation);
                    PluginLog.WriteLine(
                        "[DrawAI] Hole table inserted on view '" + view.Name + "' at " +
                        string.Format("({0:F1}, {1:F1}) mm, tags from {2}, ",
                                      tableX * 1000, tableY * 1000, annPlan.TagStart) +
                        string.Format("{0} row(s); measured {1}; ", rows, size) +
                        string.Format("next table top at {0:F1} mm", _tableStackTopM * 1000));

                    // This is the same key SelectHoleTableOrigin records on a failed datum match,
                    // and the two must stay in step.
                    bool datumIsPlanned = !_datumFallbackTableIds.Contains(annPlan.Id ?? view.Name);
                    if (!datumIsPlanned)
                        StampHoleTableDatumWarning(tableX, tableY, view.Name);

                    HoleTableOutcomes.Add(AuditHoleTable(tableAnnotation, annPlan, view.Name,
                                                         rows, datumIsPlanned));
                }
                else
                {
                    HoleTableOutcomes.Add(new HoleTableOutcome
                    {
                        AnnotationId = annPlan.Id,
                        ViewName = view.Name,
                        Created = false,
                        ExpectedRows = annPlan.ExpectedHoleCount,
                        RenderedRows = 0,
                        DatumIsPlanned = false,
                        TagStart = annPlan.TagStart,
                        Detail = $"InsertHoleTable2 produced no table (preselection ok={preselectOk}, circles={circleEdges})"
                    });
                    PluginLog.WriteLine(
                        "[DrawAI] Hole table FAILED on view '" + view.Name + "' " +
                        string.Format("(preselection ok={0}, circles={1}, ", preselectOk, circleEdges) +
                        "template='" + (string.IsNullOrEmpty(holeTableTemplate) ? "default" : holeTableTemplate) + "'). " +
                        "InsertHoleTable2 requires datum(mark 1) + face(2) + X axis(4) + Y axis(8); " +
                        "check that a datum entity was found and that the holes are visible as " +
                        "circles on this view.");
                }
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] PlaceHoleTable failed: " + ex.Message);
            }
        }

        // Outer size of a finished table, summed from its column widths and row heights
        // (metres). Diagnostic only; "size unreadable" when nothing can be read back.
        private string MeasuredTableSize(object tableAnnotation)
        {
            try
            {
                ITableAnnotation ta = HoleTableAsTableAnnotation(tableAnnotation);
                if (ta == null) return "size unreadable";
                double width = 0, height = 0;
                for (int c = 0; c < ta.TotalColumnCount; c++)
                {
                    double w = ta.GetColumnWidth(c);
                    if (w > 0) width += w;
                }
                for (int r = 0; r < ta.TotalRowCount; r++)
                {
                    double h = ta.GetRowHeight(r);
                    if (h > 0) height += h;
                }
                if (width <= 0 && height <= 0) return "size unreadable";
                return string.Format("{0:F1}x{1:F1}mm over ", width * 1000, height * 1000) +
                       string.Format("{0} col x {1} row", ta.TotalColumnCount, ta.TotalRowCount);
            }
            catch { return "size unreadable"; }
        }

        // Multiple hole tables stacked on one view each draw their own tag series over the
        // same holes. Every hole table on this view other than 'keep' is deleted.
        private int RemoveSurplusHoleTables(IView view, object keep)
        {
            try
            {
                object[] tables = (object[])view.GetTableAnnotations();
                if (tables == null || tables.Length <= 1) return 0;
                IAnnotation keepAnn = HoleTableOwningAnnotation(keep);
                int removed = 0;
                foreach (object t in tables)
                {
                    // keep need not be the same object as its own entry in this list, so the
                    // owning annotation is compared as well below.
                    if (t == null || ReferenceEquals(t, keep)) continue;
                    if (!(t is ITableAnnotation ta)) continue;
                    // Only hole charts are removed; other table types, and entries whose type
                    // cannot be read, stay on the view.
                    try { if (ta.Type != (int)swTableAnnotationType_e.swTableAnnotation_HoleChart) continue; }
                    catch { continue; }
                    IAnnotation ann = HoleTableOwningAnnotation(t);
                    // A table whose annotation cannot be resolved is left in place.
                    if (ann == null) continue;
                    if (keepAnn != null && ReferenceEquals(ann, keepAnn)) continue;  // same note
                    if (DeleteHoleTable(t)) removed++;
                }
                if (removed > 0)
                {
                    // The orphan datum-origin indicator of each deleted table would otherwise
                    // be left behind next to the surviving table.
                    DeleteOrphanDatumOrigins(view);
                    PluginLog.WriteLine(
                        $"[DrawAI] Removed {removed} surplus hole table(s) from '{view.Name}' — " +
                        "each would have drawn its own tag series over the same holes.");
                }
                return removed;
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] RemoveSurplusHoleTables failed on '" + view.Name + "': " + ex.Message);
                return 0;
            }
        }

        // Number of table annotations on a view (0 when the call is unsupported by this surface).
        private int ViewTableCount(IView view)
        {
            // A failure returns 0 both before and after the insert, so the adopt-instead-of-retry
            // check never fires when the count cannot be read.
            try { return view.GetTableAnnotationCount(); } catch { return 0; }
        }

        // The most recently added table annotation on the view — used to adopt a table that
        // SolidWorks actually created even though InsertHoleTable2 reported failure (the last
        // hole table in GetTableAnnotations(), falling back to the last element).
        private object NewestViewTable(IView view)
        {
            try
            {
                object[] tables = (object[])view.GetTableAnnotations();
                if (tables == null || tables.Length == 0) return null;
                for (int i = tables.Length - 1; i >= 0; i--)
                {
                    if (tables[i] is ITableAnnotation ta)
                    {
                        // An entry whose type cannot be read is taken as the newest table.
                        try { if (ta.Type != (int)swTableAnnotationType_e.swTableAnnotation_HoleChart) continue; }
                        catch { }
                        return tables[i];
                    }
                }
                // With no hole chart on the view, the last table of any type is returned.
                return tables[tables.Length - 1];
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] Could not read the view's table annotations: " + ex.Message);
                return null;
            }
        }

        // Height a just-inserted table occupies below its top-left insertion point, metres.
        // Sums the table's row heights read back from COM; an unreadable row counts as 4.5 mm,
        // and an unreadable table falls back to an estimate from the data row count.
        private double HoleTableHeightM(object tableAnnotation, int dataRows)
        {
            // Example: 4 data rows give 0.020 + 4 × 0.0045 = 0.038 m. A row count of -1 or 0 is
            // treated as one row, giving 0.0245 m.
            double fallback = 0.020 + Math.Max(dataRows, 1) * 0.0045;
            try
            {
                var ta = tableAnnotation as ITableAnnotation ?? HoleTableAsTableAnnotation(tableAnnotation);
                if (ta == null) return fallback;
                int rowCount = ta.TotalRowCount;
                if (rowCount <= 0) return fallback;
                double total = 0;
                for (int r = 0; r < rowCount; r++)
                {
                    double h = ta.GetRowHeight(r);
                    total += h > 0 ? h : 0.0045;
                }
                return total > 0 ? total : fallback;
            }
            catch { return fallback; }
        }

        // The runtime hole-table object may already be an ITableAnnotation, or an
        // IHoleTableAnnotation whose .HoleTable lists the interop TableAnnotation.
        private ITableAnnotation HoleTableAsTableAnnotation(object tableAnnotation)
        {
            if (tableAnnotation == null) return null;
            try
            {
                if (tableAnnotation is ITableAnnotation ta) return ta;
                if (tableAnnotation is IHoleTableAnnotation hta)
                {
                    object[] listObj = ((IHoleTable)hta.HoleTable)?.GetTableAnnotations() as object[];
                    // Only the first listed table annotation is used.
                    if (listObj != null && listObj.Length > 0) return listObj[0] as ITableAnnotation;
                }
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] HoleTableAsTableAnnotation: " + ex.Message);
            }
            return null;
        }

        // Re-select the datum origin, axis edges and hole faces, then insert a new hole table.
        private object ReinsertHoleTable(IView view, AnnotationPlan annPlan,
            double tableX, double tableY, int tagStyle, string holeTableTemplate, bool useAxisSign)
        {
            try
            {
                _drawDoc.ActivateView(view.Name);
                _drawModel.ClearSelection2(true);
                // The origin is selected with append=false, so it must come first. Without an
                // origin, nothing is inserted.
                if (!SelectHoleTableOrigin(view, annPlan)) return null;
                // Select the two axis edges before the hole faces.
                SelectHoleTableAxisEdges(view);
                string axis = annPlan.DatumHole?.Axis;
                // Without the sign, SelectHoleFaces starts at its sign-free stage; a missing
                // AxisSign also means no sign.
                int axisSign = useAxisSign ? (annPlan.DatumHole?.AxisSign ?? 0) : 0;
                Vector3D expectedAxisVec = annPlan.DatumHole?.AxisVector;
                // No hole face means no insertion, and the circle count is not needed here.
                if (!SelectHoleFaces(view, axis, axisSign, out _, expectedAxisVec)) return null;
                // The same adopt-instead-of-duplicate check as in PlaceHoleTable.
                int tablesBefore = ViewTableCount(view);
                object newTable = null;
                try { newTable = view.InsertHoleTable2(false, tableX, tableY, tagStyle, holeTableTemplate, ""); }
                catch (Exception ex) { PluginLog.WriteLine("[DrawAI] Hole-table reinsert failed: " + ex.Message); }
                if (newTable == null && ViewTableCount(view) > tablesBefore)
                    newTable = NewestViewTable(view);
                if (newTable != null) ConfigureHoleTable(newTable, annPlan, view.Name);
                return newTable;
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] ReinsertHoleTable failed: " + ex.Message);
                return null;
            }
        }

        // Re-select the hole faces WITHOUT the axis-sign filter, so holes opening on the
        // opposite face are included, and insert the table again.
        private object RetryHoleTableWithWiderFaces(IView view, AnnotationPlan annPlan,
            double tableX, double tableY, int tagStyle, string holeTableTemplate, out int newRows)
        {
            newRows = 0;
            object newTable = ReinsertHoleTable(view, annPlan, tableX, tableY, tagStyle,
                                                holeTableTemplate, useAxisSign: false);
            if (newTable == null) return null;
            // -1 when the new table cannot be read back.
            newRows = HoleTableRowCount(newTable);
            PluginLog.WriteLine($"[DrawAI] Widened hole-face selection on '{view.Name}' produced " +
                                $"{newRows} row(s) (backend expected {annPlan.ExpectedHoleCount}).");
            return newTable;
        }

        // A deleted or failed table can leave its datum-origin X-box marker on the view.
        // Removes DatumOrigin annotations whose table is gone; ones still backed by a live table stay.
        private int DeleteOrphanDatumOrigins(IView view)
        {
            int deleted = 0;
            try
            {
                object[] origins = (object[])view.GetAnnotationsByType((int)swAnnotationType_e.swDatumOrigin);
                if (origins == null) return 0;
                foreach (object o in origins)
                {
                    if (!(o is IAnnotation ann)) continue;
                    // Markers that cannot be resolved count as live and are kept.
                    if (DatumOriginHasLiveTable(ann)) continue;
                    try
                    {
                        // append=false leaves only this marker selected, so each DeleteSelection2
                        // removes one marker and its children.
                        ann.Select3(false, null);
                        if (_drawModel.Extension.DeleteSelection2((int)swDeleteSelectionOptions_e.swDelete_Children))
                            deleted++;
                    }
                    catch { /* deletion failed — leave the marker in place */ }
                }
                if (deleted > 0)
                {
                    _drawModel.ClearSelection2(true);
                    PluginLog.WriteLine($"[DrawAI] Removed {deleted} orphan datum-origin indicator(s) on " +
                                        $"'{view.Name}' whose hole table no longer exists.");
                }
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] DeleteOrphanDatumOrigins failed: " + ex.Message);
            }
            return deleted;
        }

        // true when the datum-origin specific annotation still resolves to a live hole table
        private bool DatumOriginHasLiveTable(IAnnotation annotation)
        {
            try
            {
                object spec = annotation.GetSpecificAnnotation();
                if (!(spec is IDatumOrigin origin)) return true;   // unreadable → never delete
                IHoleTable table = origin.Table;
                // A marker with no table, or whose table lists no annotations, is an orphan.
                if (table == null) return false;
                object[] holeTables = (object[])table.GetTableAnnotations();
                return holeTables != null && holeTables.Length > 0;
            }
            catch { return true; }
        }

        // Data rows in the table (excluding header row), or -1 when unreadable (fail open —
        // an unreadable table is kept, never retried blind).
        private int HoleTableRowCount(object tableAnnotation)
        {
            if (tableAnnotation == null) return -1;
            try
            {
                ITableAnnotation ta = HoleTableAsTableAnnotation(tableAnnotation);
                if (ta == null)
                {
                    PluginLog.WriteLine("[DrawAI] Hole table row count unreadable: could not reach its ITableAnnotation. Row verification is skipped for this table.");
                    return -1;
                }
                int total = ta.TotalRowCount;
                // A total of 0 or less is read as unreadable (-1), not as empty. A total of 1 is
                // the header alone and gives 0 rows.
                if (total <= 0) return -1;
                return Math.Max(0, total - 1);
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] Could not read hole table row count: " + ex.Message);
                return -1;
            }
        }

        // Read the hole table BACK from SolidWorks (XLOC/YLOC/TAG/SIZE cells) and compare
        // against the backend's plan (annotations[].expected_holes). A table can exist — or
        // hold rows — while missing a hole the plan expected.
        //
        // The header row is the first row holding an XLOC cell. A hole row is a row whose XLOC
        // and YLOC columns both parse as numbers ("0" counts, so the datum-hole row "0"/"0"
        // matches the planned datum hole).
        private HoleTableOutcome AuditHoleTable(object tableAnnotation, AnnotationPlan annPlan,
                                                string viewName, int rowCount, bool datumIsPlanned)
        {
            var outcome = new HoleTableOutcome
            {
                AnnotationId = annPlan?.Id,
                ViewName = viewName,
                Created = true,
                ExpectedRows = annPlan?.ExpectedHoleCount ?? 0,
                RenderedRows = Math.Max(rowCount, 0),
                DatumIsPlanned = datumIsPlanned,
                TagStart = annPlan?.TagStart ?? 1
            };
            try
            {
                // Same unwrap the row counter and size readout use.
                ITableAnnotation ta = HoleTableAsTableAnnotation(tableAnnotation);
                if (ta == null)
                {
                    outcome.Detail = "table rows could not be read back (no ITableAnnotation)";
                    return outcome;
                }
                int totalRows = ta.TotalRowCount, totalCols = ta.TotalColumnCount;

                int headerRow = -1, colX = -1, colY = -1, colTag = -1, colSize = -1;
                // The scan stops after the first row holding an exact XLOC cell. YLOC, TAG and
                // SIZE cells met in that row or any earlier row are also taken as their columns.
                for (int r = 0; r < totalRows && headerRow < 0; r++)
                {
                    for (int c = 0; c < totalCols; c++)
                    {
                        string t = (HoleTableCellText(ta, r, c) ?? "").Trim().ToUpperInvariant();
                        if (t == "XLOC") { colX = c; headerRow = r; }
                        else if (t == "YLOC") colY = c;
                        else if (t == "TAG") colTag = c;
                        else if (t == "SIZE") colSize = c;
                    }
                }
                // TAG and SIZE are optional, but without XLOC and YLOC no row can be checked.
                if (headerRow < 0 || colX < 0 || colY < 0)
                {
                    outcome.Detail = "no XLOC/YLOC header row found";
                    return outcome;
                }

                // With no expected holes, every parsed row ends up unmatched.
                var expected = annPlan?.ExpectedHoles ?? new List<TableHolePosition>();
                var matchedPlanned = new HashSet<int>();
                int rows = 0, unmatched = 0;
                var rowXY = new List<double[]>();

                for (int r = headerRow + 1; r < totalRows; r++)
                {
                    // Rows whose XLOC or YLOC does not parse are not counted as holes.
                    if (TryParseTableNumber(HoleTableCellText(ta, r, colX), out double x) &&
                        TryParseTableNumber(HoleTableCellText(ta, r, colY), out double y))
                    {
                        rows++;
                        // The same 0.11 tolerance, in the table's own units, is used for the datum
                        // row and for plan matching.
                        if (Math.Abs(x) <= 0.11 && Math.Abs(y) <= 0.11) outcome.HasZeroRow = true;
                        string tag = colTag >= 0 ? (HoleTableCellText(ta, r, colTag) ?? "").Trim() : "";
                        string size = colSize >= 0 ? (HoleTableCellText(ta, r, colSize) ?? "").Trim() : "";
                        // Only the first 60 rows are kept for the outcome and the log; counting
                        // and matching use all rows.
                        if (outcome.Rows.Count < 60) outcome.Rows.Add($"{tag}\t{x:F2}\t{y:F2}\t{size}");
                        rowXY.Add(new[] { x, y });
                    }
                }

                var rowMatched = new bool[rowXY.Count];
                MatchPlannedHolesToRows(expected, rowXY, 0.11, matchedPlanned, rowMatched);
                for (int i = 0; i < rowXY.Count; i++) if (!rowMatched[i]) unmatched++;

                // The parsed count replaces the row count passed in, which may differ when the
                // table holds rows that are not holes.
                outcome.RenderedRows = rows;
                outcome.UnmatchedRows = unmatched;
                outcome.MissingPlanned = Math.Max(0, expected.Count - matchedPlanned.Count);

                var problems = new List<string>();
                if (!outcome.HasZeroRow) problems.Add("no XLOC 0/YLOC 0 row (datum hole not in the table)");
                if (!datumIsPlanned) problems.Add("origin is NOT the planned dowel hole");
                if (outcome.ExpectedRows > 0 && rows < outcome.ExpectedRows)
                    problems.Add($"{rows} rows for {outcome.ExpectedRows} expected holes");
                if (unmatched > 0) problems.Add($"{unmatched} row(s) match no planned hole");
                if (outcome.MissingPlanned > 0)
                    problems.Add($"{outcome.MissingPlanned} planned hole(s) have no row");

                outcome.Detail = problems.Count == 0 ? "table matches the plan" : string.Join("; ", problems);
                PluginLog.WriteLine("[DrawAI] Hole table audit on '" + viewName + "': " + outcome.Detail + ".");
                if (problems.Count > 0)
                {
                    foreach (var rline in outcome.Rows)
                        PluginLog.WriteLine("[DrawAI]   table row: " + rline.Replace('\t', '|'));
                    for (int i = 0; i < expected.Count; i++)
                        if (!matchedPlanned.Contains(i))
                        {
                            var h = expected[i];
                            PluginLog.WriteLine($"[DrawAI]   planned hole with NO row: X {h.X:F2} / Y {h.Y:F2}");
                        }
                }
            }
            catch (Exception ex) { outcome.Detail = "audit failed: " + ex.Message; }
            return outcome;
        }

        // One-to-one claim matching between the plan's hole centres and the rows the table
        // actually rendered, so each row accounts for at most one planned hole.
        // Exact centre matches are committed first, then mirrored coordinates (|X|,|Y|)
        // take whatever is left.
        private static void MatchPlannedHolesToRows(List<TableHolePosition> expected,
            List<double[]> rowsXY, double tol, HashSet<int> matchedPlanned, bool[] rowMatched)
        {
            // Pass 1, exact signs: each row, in table order, claims the first unclaimed planned
            // hole within tol on both X and Y. It takes the first fit, not the nearest.
            for (int ri = 0; ri < rowsXY.Count; ri++)
            {
                for (int ei = 0; ei < expected.Count; ei++)
                {
                    if (matchedPlanned.Contains(ei)) continue;
                    if (Math.Abs(expected[ei].X - rowsXY[ri][0]) <= tol &&
                        Math.Abs(expected[ei].Y - rowsXY[ri][1]) <= tol)
                    {
                        rowMatched[ri] = true;
                        matchedPlanned.Add(ei);
                        break;
                    }
                }
            }
            // Pass 2 compares magnitudes only, for the rows left over. Example with tol 0.11:
            // planned (12.00, -8.00) and row (12.05, 8.03) fail pass 1 on Y but match here, 0.05
            // and 0.03 apart.
            for (int ri = 0; ri < rowsXY.Count; ri++)
            {
                if (rowMatched[ri]) continue;
                for (int ei = 0; ei < expected.Count; ei++)
                {
                    if (matchedPlanned.Contains(ei)) continue;
                    if (Math.Abs(Math.Abs(expected[ei].X) - Math.Abs(rowsXY[ri][0])) <= tol &&
                        Math.Abs(Math.Abs(expected[ei].Y) - Math.Abs(rowsXY[ri][1])) <= tol)
                    {
                        rowMatched[ri] = true;
                        matchedPlanned.Add(ei);
                        break;
                    }
                }
            }
        }
    }
}
