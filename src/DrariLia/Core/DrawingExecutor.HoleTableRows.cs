/*
 * Reconciles SolidWorks hole tables with a planned list of hole positions, applies the plan's
 * table, dimension and callout settings, and tidies view layout for the drawing executor. The add
 * and prune routines both find the XLOC/YLOC header row and read rendered rows through
 * HoleTableCellText and TryParseTableNumber. One then selects a matching circle edge for each
 * planned hole that has no row and calls AddHole; the other deletes unplanned rows whose SIZE cell
 * is blank. All methods share _drawDoc and _drawModel and log through PluginLog, and most catch
 * exceptions and return 0, false or nothing instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DrariLia.Models;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace DrariLia.Core
{
    public partial class DrawingExecutor
    {
        /// <summary>
        /// Returns how many planned holes actually grew the table's row count. It returns 0 when
        /// there is no plan, no hole table, no datum point, no XLOC/YLOC header, nothing missing,
        /// or an exception.
        /// </summary>
        private int AddMissingHolesToTable(object tableAnnotation, AnnotationPlan annPlan, IView view)
        {
            // Compares the rows SolidWorks rendered against the planned XLOC/YLOC list and adds
            // each planned hole that has no row, by selecting the matching circle edge in the
            // view and calling IHoleTable.AddHole.
            try
            {
                var planned = annPlan?.ExpectedHoles;
                if (planned == null || planned.Count == 0) return 0;
                var table = HoleTableAsTableAnnotation(tableAnnotation);
                var holeTable = (tableAnnotation as IHoleTableAnnotation)?.HoleTable;
                if (table == null || holeTable == null) return 0;

                // Circle offsets below are measured from this datum point, so the planned X/Y
                // values are compared as offsets from the datum hole; without it no hole can be
                // located.
                var datumRef = annPlan.DatumHole?.PointRef;
                if (datumRef == null)
                    return 0;

                int rowCount = table.TotalRowCount;
                int colCount = table.TotalColumnCount;
                int headerRow = -1, xCol = -1, yCol = -1;
                // The outer loop stops after the first row that holds an XLOC cell. YLOC is taken
                // from that row or from any earlier one, and when a row repeats a heading the last
                // matching column wins.
                for (int r = 0; r < rowCount && headerRow < 0; r++)
                    for (int c = 0; c < colCount; c++)
                    {
                        // Cells are trimmed and upper-cased, so " xloc" and "XLOC" both count as
                        // the header.
                        string t = (HoleTableCellText(table, r, c) ?? "").Trim().ToUpperInvariant();
                        if (t == "XLOC") { xCol = c; headerRow = r; }
                        else if (t == "YLOC") { yCol = c; }
                    }
                if (headerRow < 0 || xCol < 0 || yCol < 0) return 0;

                var rendered = new List<double[]>();
                // Rows whose XLOC or YLOC will not parse (blank or text) are skipped, so an index
                // into rendered is not a table row number.
                for (int r = headerRow + 1; r < rowCount; r++)
                {
                    if (!TryParseTableNumber(HoleTableCellText(table, r, xCol), out double rx)) continue;
                    if (!TryParseTableNumber(HoleTableCellText(table, r, yCol), out double ry)) continue;
                    rendered.Add(new[] { rx, ry });
                }

                var matched = new HashSet<int>();
                // Each planned index that is put into matched is treated as already tabled. The
                // indices left out make up the missing list below.
                MatchPlannedHolesToRows(planned, rendered, 0.11, matched, new bool[rendered.Count]);

                // This uses the indexed Where overload, so matching is by position in the planned
                // list and not by value.
                var missing = planned.Where((h, i) => !matched.Contains(i)).ToList();
                if (missing.Count == 0) return 0;

                // The datum point is passed as-is, in the same units as the circle centres, which
                // are scaled from metres by 1000 below.
                var datumSheet = ModelPointToSheet(view, new double[] { datumRef.X, datumRef.Y, datumRef.Z });
                if (datumSheet == null) return 0;
                double scale = ViewScale(view);
                // A zero or negative scale falls back to 1.0, which avoids dividing by zero in the
                // offset conversion.
                if (scale <= 1e-9) scale = 1.0;

                // Circle edges of this view: entity, model-mm offset from the datum hole, and
                // model-mm diameter.
                var circles = new List<Tuple<IEntity, double, double, double>>();
                foreach (object edgeObj in GetViewEdges(view) ?? new object[0])
                {
                    if (!(edgeObj is IEdge edge)) continue;
                    var curve = (ICurve)edge.GetCurve();
                    if (curve == null || !curve.IsCircle()) continue;
                    // CircleParams holds the centre in metres in its first three entries and the
                    // radius at index 6, so radius × 2000 gives the diameter in millimetres.
                    var cp = (double[])curve.CircleParams;
                    if (cp == null || cp.Length < 7) continue;
                    var sheet = ModelPointToSheet(view, new[] { cp[0] * 1000.0, cp[1] * 1000.0, cp[2] * 1000.0 });
                    if (sheet == null) continue;
                    // Sheet metres back to model millimetres through the view scale.
                    double dx = (sheet[0] - datumSheet[0]) * 1000.0 / scale;
                    double dy = (sheet[1] - datumSheet[1]) * 1000.0 / scale;
                    circles.Add(Tuple.Create(edgeObj as IEntity, dx, dy, cp[6] * 2000.0));
                }

                int added = 0;
                foreach (var h in missing)
                {
                    // Edges are found within 0.25 mm on each axis, which is looser than the 0.11
                    // tolerance used to match rows.
                    var hit = circles
                        .Where(c => System.Math.Abs(c.Item2 - h.X) <= 0.25 && System.Math.Abs(c.Item3 - h.Y) <= 0.25)
                        .ToList();
                    if (hit.Count == 0)
                    {
                        // A listing with flipped signs is retried before giving up.
                        hit = circles
                            .Where(c => System.Math.Abs(System.Math.Abs(c.Item2) - System.Math.Abs(h.X)) <= 0.25
                                     && System.Math.Abs(System.Math.Abs(c.Item3) - System.Math.Abs(h.Y)) <= 0.25)
                            .ToList();
                    }
                    if (hit.Count == 0)
                    {
                        PluginLog.WriteLine(string.Format(
                            "[DrawAI] AddHole: no visible circle at XLOC {0:F2}/YLOC {1:F2} on '{2}'.",
                            h.X, h.Y, view.Name));
                        continue;
                    }
                    // Of several coincident circles take the one with the smallest diameter.
                    var entity = hit.OrderBy(c => c.Item4).First().Item1;
                    // An edge that does not also implement IEntity cannot be selected, so that
                    // hole is skipped.
                    if (entity == null) continue;

                    // Success is judged by the change in row count and not by AddHole's return
                    // value, which is only logged.
                    int before = HoleTableRowCount(tableAnnotation);
                    // AddHole works on the current selection, so the view is activated and the
                    // selection cleared first. That way the chosen edge is the only thing
                    // selected.
                    _drawDoc.ActivateView(view.Name);
                    _drawModel.ClearSelection2(true);
                    bool selected = false;
                    // A Select4 exception counts as not selected, and AddHole is then not called
                    // for that hole.
                    try { selected = entity.Select4(false, null); } catch { }
                    int result = 0;
                    if (selected)
                    {
                        try { result = holeTable.AddHole(); }
                        catch (Exception ex) { PluginLog.WriteLine("[DrawAI] AddHole threw: " + ex.Message); }
                    }
                    // Clearing again stops the edge from staying selected into the next hole or
                    // into later drawing operations.
                    _drawModel.ClearSelection2(true);
                    int after = HoleTableRowCount(tableAnnotation);
                    PluginLog.WriteLine(string.Format(
                        "[DrawAI] AddHole: planned hole XLOC {0:F2}/YLOC {1:F2} (⌀{2:F2} edge, ",
                        h.X, h.Y, hit.OrderBy(c => c.Item4).First().Item4)
                        + string.Format("selected={0}) -> AddHole returned {1}, rows {2}->{3}.",
                            selected, result, before, after));
                    if (after > before) added++;
                }

                if (added > 0)
                {
                    // A single rebuild runs after all the additions, and only when at least one
                    // row was added.
                    try { _drawModel.EditRebuild3(); } catch { }
                    PluginLog.WriteLine(string.Format(
                        "[DrawAI] Hole table on '{0}': added {1} of {2} planned hole(s) ",
                        view.Name, added, missing.Count)
                        + "SolidWorks had left out.");
                }
                return added;
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] AddMissingHolesToTable failed: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Returns the number of rows actually deleted. Tables with fewer than 2 rows or fewer than
        /// 3 columns are left alone.
        /// </summary>
        private int PruneUnplannedHoleTableRows(object tableAnnotation, AnnotationPlan annPlan, string viewName)
        {
            try
            {
                var planned = annPlan?.ExpectedHoles;
                if (planned == null || planned.Count == 0) return 0;
                var table = HoleTableAsTableAnnotation(tableAnnotation);
                if (table == null) return 0;
                int rowCount = table.TotalRowCount;
                int colCount = table.TotalColumnCount;
                if (rowCount < 2 || colCount < 3) return 0;

                // The TAG column is optional and is only used to label rows in the log.
                int headerRow = -1, xCol = -1, yCol = -1, tagCol = -1;
                for (int r = 0; r < rowCount && headerRow < 0; r++)
                    for (int c = 0; c < colCount; c++)
                    {
                        string t = (HoleTableCellText(table, r, c) ?? "").Trim().ToUpperInvariant();
                        if (t == "XLOC") { xCol = c; headerRow = r; }
                        else if (t == "YLOC") { yCol = c; }
                        else if (t == "TAG") { tagCol = c; }
                    }
                if (headerRow < 0 || xCol < 0 || yCol < 0)
                {
                    PluginLog.WriteLine("[DrawAI] Hole table on '" + viewName
                        + "': no XLOC/YLOC header row found, so unplanned-row pruning is skipped.");
                    return 0;
                }

                // Every non-header row is some hole SolidWorks read from the solid. Pair each
                // with the planned holes it must be (XLOC, YLOC); rows matching none of them are
                // collected as orphans.
                var dataRows = new List<int>();
                for (int r = headerRow + 1; r < rowCount; r++) dataRows.Add(r);
                // This count includes data rows that fail to parse, and it is the baseline for the
                // all-orphans check below.
                var rows = dataRows.Count;
                var orphans = new List<Tuple<int, string, double, double>>();
                foreach (int r in dataRows)
                {
                    // Rows whose XLOC or YLOC will not parse are neither matched nor orphaned, so
                    // they are never deleted.
                    if (!TryParseTableNumber(HoleTableCellText(table, r, xCol), out double rx)) continue;
                    if (!TryParseTableNumber(HoleTableCellText(table, r, yCol), out double ry)) continue;

                    bool good = false;
                    foreach (var h in planned)
                    {
                        // Tolerated as valid either way: SolidWorks tables XLOC/YLOC in its own
                        // coordinate convention, so a negated row of a planned hole still names
                        // that hole.
                        bool dir = System.Math.Abs(h.X - rx) <= 0.11 && System.Math.Abs(h.Y - ry) <= 0.11;
                        // Worked example: planned (12.00, -8.00) against row (-12.05, 8.03) fails
                        // the direct test but passes here, since |12 − 12.05| = 0.05 and |8 −
                        // 8.03| = 0.03.
                        bool neg = System.Math.Abs(System.Math.Abs(h.X) - System.Math.Abs(rx)) <= 0.11
                                && System.Math.Abs(System.Math.Abs(h.Y) - System.Math.Abs(ry)) <= 0.11;
                        if (dir || neg) { good = true; break; }
                    }
                    if (!good)
                    {
                        string tag = tagCol >= 0 ? (HoleTableCellText(table, r, tagCol) ?? "").Trim() : "";
                        orphans.Add(Tuple.Create(r, tag, rx, ry));
                    }
                }

                if (orphans.Count == 0) return 0;

                // Only orphan rows whose SIZE cell SolidWorks left blank are removed. A row with
                // a real size but no planned counterpart is never auto-removed.
                int sizeCol = -1;
                // If several header cells read SIZE, the last one wins. With no SIZE column,
                // sizeCol stays -1 and no orphan becomes removable.
                for (int c = 0; c < colCount; c++)
                    if ((HoleTableCellText(table, headerRow, c) ?? "").Trim().ToUpperInvariant() == "SIZE") { sizeCol = c; }
                // Deleting from the highest row index down keeps the stored indices of the rows
                // still waiting to be deleted valid.
                var removable = orphans
                    .Where(t => sizeCol >= 0 && string.IsNullOrWhiteSpace(HoleTableCellText(table, t.Item1, sizeCol)))
                    .OrderByDescending(t => t.Item1)
                    .ToList();
                // When no rendered row matches the plan at all, nothing is removed.
                if (orphans.Count >= rows) removable.Clear();

                int removed = 0;
                foreach (var target in removable)
                {
                    // Deletion is confirmed by a drop in TotalRowCount, not only by DeleteRow's
                    // return value.
                    int before = table.TotalRowCount;
                    bool deleted = false;
                    try { deleted = table.DeleteRow(target.Item1); }
                    catch (Exception ex) { PluginLog.WriteLine("[DrawAI] DeleteRow threw: " + ex.Message); }
                    int after = table.TotalRowCount;
                    PluginLog.WriteLine(string.Format(
                        "[DrawAI] Hole table on '{0}': removed non-hole row XLOC {1:F2}/YLOC {2:F2}",
                        viewName, target.Item3, target.Item4)
                        + (target.Item2.Length > 0 ? " (tag " + target.Item2 + ")" : "")
                        + string.Format(" — matches no planned hole AND SolidWorks left its SIZE blank (DeleteRow={0}, rows {1}->{2}).",
                            deleted, before, after));
                    if (after < before) removed++;
                }
                if (removed > 0)
                {
                    // The rebuild runs only after at least one real deletion. The method returns
                    // early if every orphan was removed.
                    try { _drawModel.EditRebuild3(); } catch { }
                    // Only the orphans that were kept are reported below.
                    orphans = orphans.Where(t => !removable.Contains(t)).ToList();
                    if (orphans.Count == 0) return removed;
                }

                // Declare the mismatch, but touch nothing: the planned layout is a
                // reconstruction, whereas SolidWorks read its rows straight off the solid.
                string unmatched = string.Join("; ", orphans.Select(t =>
                    string.Format("XLOC {0:F2}/YLOC {1:F2}", t.Item3, t.Item4)
                    + (t.Item2.Length > 0 ? " (tag " + t.Item2 + ")" : "")));
                // Only the first six planned holes are listed, which keeps the log line bounded.
                string planList = string.Join("; ", planned.Take(6).Select(h =>
                    string.Format("X {0:F2}/Y {1:F2}", h.X, h.Y)));
                PluginLog.WriteLine(string.Format(
                    "[DrawAI] Hole table on '{0}': {1} of ", viewName, orphans.Count)
                    + string.Format("{0} rendered row(s) match no planned hole ", rows)
                    + string.Format("({0} planned) but carry a SIZE. NOTHING IS DELETED — a mismatch does ", planned.Count)
                    + "not show which side is wrong, and SolidWorks read these rows from the solid "
                    + "while the planned list is a reconstruction, so the rows are kept and every "
                    + "hole stays on the sheet. Review the table if a non-hole feature (e.g. a "
                    + "slot) appears. Unmatched: " + unmatched + ". "
                    + string.Format("Planned (first {0}): {1}.", System.Math.Min(6, planned.Count), planList));
                // The return value counts only deleted rows, even when the kept orphans were just
                // reported.
                return removed;
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] PruneUnplannedHoleTableRows failed on '" + viewName
                    + "': " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Never returns null: it returns "" when get_Text and both displayed-text properties are
        /// blank or throw. The properties are called late-bound with (row, col) as arguments.
        /// </summary>
        private static string HoleTableCellText(ITableAnnotation table, int row, int col)
        {
            try
            {
                string t = table.get_Text(row, col);
                if (!string.IsNullOrWhiteSpace(t)) return t;
            }
            catch { }
            // Fall back to the displayed-text properties, looked up late-bound.
            foreach (var prop in new[] { "DisplayedText2", "DisplayedText" })
            {
                try
                {
                    string t = table.GetType().InvokeMember(prop,
                        System.Reflection.BindingFlags.GetProperty, null, table,
                        new object[] { row, col }) as string;
                    if (!string.IsNullOrWhiteSpace(t)) return t;
                }
                catch { }
            }
            return "";
        }

        /// <summary>
        /// A comma is read as a decimal point, so "12,50" parses as 12.5. Blank text returns false
        /// with value 0.0.
        /// </summary>
        private static bool TryParseTableNumber(string text, out double value)
        {
            value = 0.0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            return double.TryParse(text.Trim().Replace(",", "."),
                NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Returns true only when DeleteSelection2 reports a deletion. The selection is cleared
        /// before selecting the annotation and again afterwards.
        /// </summary>
        private bool DeleteHoleTable(object tableAnnotation)
        {
            if (tableAnnotation == null) return false;
            try
            {
                var ann = HoleTableOwningAnnotation(tableAnnotation);
                if (ann == null)
                {
                    PluginLog.WriteLine("[DrawAI] Could not reach the hole table's IAnnotation — the table cannot be removed and would remain as a duplicate.");
                    return false;
                }
                _drawModel.ClearSelection2(true);
                if (!ann.Select3(false, null))
                {
                    PluginLog.WriteLine("[DrawAI] Hole table annotation refused selection; not deleted.");
                    return false;
                }
                bool deleted = _drawModel.Extension.DeleteSelection2((int)swDeleteSelectionOptions_e.swDelete_Absorbed);
                _drawModel.ClearSelection2(true);
                if (!deleted)
                    PluginLog.WriteLine("[DrawAI] DeleteSelection2 declined to remove the hole table.");
                return deleted;
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] Could not delete the hole table: " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Tries, in order, the object itself as IAnnotation, then ITableAnnotation.GetAnnotation,
        /// then a reflected Annotation property, then a reflected GetAnnotation method. It returns
        /// null if every route fails or throws.
        /// </summary>
        private IAnnotation HoleTableOwningAnnotation(object tableAnnotation)
        {
            if (tableAnnotation == null) return null;
            if (tableAnnotation is IAnnotation direct) return direct;
            var tableAccess = tableAnnotation as ITableAnnotation
                ?? HoleTableAsTableAnnotation(tableAnnotation);
            if (tableAccess != null)
            {
                try
                {
                    var annotation = tableAccess.GetAnnotation();
                    if (annotation != null) return annotation;
                }
                catch { }
            }
            try
            {
                var property = tableAnnotation.GetType().GetProperty("Annotation")?.GetValue(tableAnnotation, null);
                if (property is IAnnotation propertyAnnotation) return propertyAnnotation;
                var method = tableAnnotation.GetType().GetMethod("GetAnnotation")?.Invoke(tableAnnotation, null);
                if (method is IAnnotation methodAnnotation) return methodAnnotation;
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Does nothing when the plan has no non-blank title. Newlines in the title are shown as "
        /// | " only in the log; the table receives the title unchanged.
        /// </summary>
        private void ApplyHoleTableTitle(object tableAnnotation, AnnotationPlan annPlan, string viewName)
        {
            if (tableAnnotation == null) return;
            if (string.IsNullOrWhiteSpace(annPlan?.Title)) return;
            try
            {
                var tableAnn = tableAnnotation as ITableAnnotation;
                if (tableAnn == null)
                {
                    PluginLog.WriteLine("[DrawAI] Hole table on '" + viewName
                        + "': not an ITableAnnotation, so the tolerance-note heading could not be set.");
                    return;
                }
                tableAnn.TitleVisible = true;
                tableAnn.Title = annPlan.Title;
                PluginLog.WriteLine("[DrawAI] Hole table on '" + viewName + "': title set to \"" + annPlan.Title.Replace("\n", " | ") + "\"");
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] Could not set hole table title on '" + viewName + "': " + ex.Message);
            }
        }

        private void ConfigureHoleTable(object tableAnnotation, AnnotationPlan annPlan, string viewName)
        {
            // Sets the title, then the tag style, starting value and same-size combining through
            // the IHoleTable object model.
            try
            {
                ApplyHoleTableTitle(tableAnnotation, annPlan, viewName);
                IHoleTable holeTable = null;
                try { holeTable = (tableAnnotation as IHoleTableAnnotation)?.HoleTable; }
                catch (Exception ex)
                {
                    PluginLog.WriteLine("[DrawAI] Could not reach IHoleTable from the annotation: " + ex.Message);
                }
                // Without an IHoleTable the title is already set, but the tag settings are
                // skipped. A review item with confidence 0.3 is queued instead.
                if (holeTable == null)
                {
                    PluginLog.WriteLine("[DrawAI] Hole table on '" + viewName
                        + "': no IHoleTable available (annotation type "
                        + (tableAnnotation?.GetType().Name ?? "null")
                        + "), so the tag series stays at the SolidWorks default (1..N). Tags will "
                        + "not distinguish this table from another on the same sheet.");
                    NeedsHumanReview.Add(new UncertainItem
                    {
                        ItemType = "hole_table",
                        ItemId = annPlan.Id,
                        Reason = "Hole table on '" + viewName + "': tag style/series could not be applied — check the TAG column.",
                        Confidence = 0.3
                    });
                    return;
                }

                // Tag style: 1 = alpha, 2 = numeric, 3 = manual.
                try
                {
                    // Numeric (2) is the default for an empty or unrecognised style; for example,
                    // " Alpha " is trimmed and lower-cased to "alpha", which gives 1.
                    int styleValue = 2;
                    string ts = (annPlan.TagStyle ?? "").Trim().ToLowerInvariant();
                    if (ts == "alphanumeric" || ts == "alpha") styleValue = 1;
                    else if (ts == "manual") styleValue = 3;
                    holeTable.TagStyle = styleValue;
                    // The value is read back so the log can show when the table kept a different
                    // style than the one written.
                    int readBack = holeTable.TagStyle;
                    PluginLog.WriteLine(string.Format(
                        "[DrawAI] Hole table on '{0}': tag style set to {1} ",
                        viewName, styleValue)
                        + string.Format("(1=alpha, 2=numeric, 3=manual), reads back {0}", readBack)
                        + (readBack == styleValue ? "" : " — MISMATCH, template style may have won"));
                }
                catch (Exception ex) { PluginLog.WriteLine("[DrawAI] Could not set hole table TagStyle: " + ex.Message); }

                // A TagStart of 1 or less leaves the table's own starting value untouched.
                if (annPlan.TagStart > 1)
                {
                    try
                    {
                        holeTable.StartingValue = annPlan.TagStart.ToString(CultureInfo.InvariantCulture);
                        PluginLog.WriteLine(string.Format(
                            "[DrawAI] Hole table on '{0}': tags start at {1} ",
                            viewName, annPlan.TagStart)
                            + "(reads back '" + holeTable.StartingValue + "')");
                    }
                    catch (Exception ex) { PluginLog.WriteLine("[DrawAI] Could not set hole table StartingValue: " + ex.Message); }
                }

                try
                {
                    // Same-size combining is turned on for every configured table, whatever the
                    // plan says.
                    holeTable.CombineSameSize = true;
                }
                catch (Exception ex) { PluginLog.WriteLine("[DrawAI] Could not set hole table CombineSameSize: " + ex.Message); }
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] ConfigureHoleTable failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Plan bounds are in millimetres and are converted to metres, with the lower bound passed
        /// first. For example, lower -0.05 and upper 0.1 become SetValues(-0.00005, 0.0001).
        /// </summary>
        private void ApplyDimensionTolerance(IDisplayDimension dispDim, DimensionPlan dimPlan)
        {
            try
            {
                if (string.IsNullOrEmpty(dimPlan.ToleranceType) || dimPlan.ToleranceType == "none") return;
                var dim = dispDim.GetDimension() as IDimension;
                if (dim == null) return;
                var tol = dim.Tolerance;
                if (tol == null) return;

                // Tolerance types other than these three change nothing. Each case sets values
                // only when both bounds are present, so a single bound just sets the type.
                switch (dimPlan.ToleranceType)
                {
                    case "bilateral":
                        tol.Type = (int)swTolType_e.swTolBILAT;
                        if (dimPlan.ToleranceUpper.HasValue && dimPlan.ToleranceLower.HasValue)
                            tol.SetValues(dimPlan.ToleranceLower.Value / 1000.0, dimPlan.ToleranceUpper.Value / 1000.0);
                        break;
                    case "unilateral":
                        tol.Type = (int)swTolType_e.swTolBILAT; // SW has no native unilateral
                        if (dimPlan.ToleranceUpper.HasValue && dimPlan.ToleranceLower.HasValue)
                            tol.SetValues(dimPlan.ToleranceLower.Value / 1000.0, dimPlan.ToleranceUpper.Value / 1000.0);
                        break;
                    case "limit":
                        tol.Type = (int)swTolType_e.swTolLIMIT;
                        if (dimPlan.ToleranceUpper.HasValue && dimPlan.ToleranceLower.HasValue)
                            tol.SetValues(dimPlan.ToleranceLower.Value / 1000.0, dimPlan.ToleranceUpper.Value / 1000.0);
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// The callout is placed at sheet point (x, y) on a hole edge that must already be
        /// selected. It returns true once the callout exists, even if the text override then fails.
        /// </summary>
        private bool TryAddNativeHoleCallout(DimensionPlan plan, double x, double y)
        {
            // Creates a native hole callout through IAddHoleCallout2 on the selected hole edge,
            // then applies the planned text override, if any.
            try
            {
                // A result that is not a DisplayDimension is treated the same as no callout.
                var note = _drawDoc.IAddHoleCallout2(x, y, 0.0) as DisplayDimension;
                if (note == null)
                {
                    PluginLog.WriteLine("[DrawAI] Native hole callout for " + plan.Id + ": IAddHoleCallout2 returned null (no hole edge selected, or the edge is not a Hole Wizard / cylindrical feature edge).");
                    return false;
                }
                string requestedText = plan.TextOverride;
                if (!string.IsNullOrWhiteSpace(requestedText))
                {
                    string noteText = ToSolidWorksNoteText(requestedText.Trim());
                    try { note.SetText(0, noteText); }
                    catch (Exception ex) { PluginLog.WriteLine("[DrawAI] Native hole callout " + plan.Id + ": SetText failed (" + ex.Message + "); keeping SolidWorks' own callout text."); }
                }
                string readBackText = "";
                // The text is read back only for the log line; an exception here leaves it empty.
                try { readBackText = note.GetText(0) ?? ""; } catch { }
                PluginLog.WriteLine("[DrawAI] HoleCallout " + plan.Id + ": NATIVE callout placed" + (readBackText.Length > 0 ? " (text='" + readBackText + "')" : "") + ".");
                return true;
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] Native hole callout failed for " + plan.Id + ": " + ex.Message);
                return false;
            }
        }
        
        // SolidWorks note text uses control tokens for symbols — "<MOD-DIAM>" renders ⌀. Plans
        // use Unicode glyphs (⌀ ∅ Ø, ↧ ⌵ ⌴ ±), so glyphs are mapped to the tokens at the point
        // of use.
        internal static string ToSolidWorksNoteText(string text)
        {
            // Null or empty text is returned unchanged. For example, "⌀6 ↧10" becomes "<MOD-DIAM>6
            // <MOD-DEPTH>10".
            if (string.IsNullOrEmpty(text)) return text;
            return text
                .Replace("⌀", "<MOD-DIAM>").Replace("∅", "<MOD-DIAM>").Replace("Ø", "<MOD-DIAM>")
                .Replace("↧", "<MOD-DEPTH>").Replace("⌴", "<MOD-CBORE>")
                .Replace("⌵", "<MOD-CSINK>").Replace("±", "<MOD-PM>");
        }

        /// <summary>
        /// The tolerance is applied first and swallows its own errors. The text override and the
        /// reference parentheses are then set under a separate catch that logs.
        /// </summary>
        private void ApplyDimensionPresentation(IDisplayDimension display, DimensionPlan plan)
        {
            if (display == null || plan == null) return;
            ApplyDimensionTolerance(display, plan);
            try
            {
                if (!string.IsNullOrWhiteSpace(plan.TextOverride))
                    display.SetText(0, ToSolidWorksNoteText(plan.TextOverride.Trim()));
                if (plan.IsReference)
                    display.ShowParenthesis = true;
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] Dimension presentation failed for " + plan.Id + ": " + ex.Message);
            }
        }

        /// <summary>
        /// CharHeight is in SolidWorks' metre units, and only the first text format (index 0) is
        /// changed. Exceptions are not caught here and reach the caller.
        /// </summary>
        private void SetAnnotationTextHeight(IAnnotation ann, double height)
        {
            var tf = (ITextFormat)ann.GetTextFormat(0);
            if (tf != null)
            {
                tf.CharHeight = height;
                ann.SetTextFormat(0, false, tf);
            }
        }

        /// <summary>
        /// Needs at least two created views. It runs up to three passes that nudge each overlapping
        /// pair apart and stops early when a pass moves nothing. It then clamps views to the sheet
        /// and reduces the scale if any view is still out of bounds.
        /// </summary>
        private void ArrangeViewsPostPlacement()
        {
            try
            {
                var viewList = _createdViews.Values.ToList();
                if (viewList.Count < 2) return;
                // Rebuilding first means GetOutline reports the placed positions before overlaps
                // are tested.
                _drawModel.EditRebuild3();

                for (int pass = 0; pass < 3; pass++)
                {
                    bool moved = false;
                    for (int i = 0; i < viewList.Count; i++)
                        for (int j = i + 1; j < viewList.Count; j++)
                        {
                            var out1 = (double[])viewList[i].GetOutline();
                            var out2 = (double[])viewList[j].GetOutline();
                            if (out1 == null || out2 == null || out1.Length < 4 || out2.Length < 4) continue;
                            if (BoxesOverlap(out1, out2))
                            {
                                NudgeViewApart(viewList[i], viewList[j], out1, out2);
                                moved = true;
                            }
                        }
                    if (!moved) break;
                    // A rebuild after each pass that moved something refreshes the outlines for
                    // the next pass.
                    _drawModel.EditRebuild3();
                }

                ClampViewsToSheet(viewList);
                // After clamping, a rebuild runs so the out-of-bounds check reads the moved
                // outlines.
                _drawModel.EditRebuild3();

                if (AnyViewOutOfBounds(viewList))
                {
                    ReduceScaleAndReposition(viewList);
                }
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("ArrangeViewsPostPlacement failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Outlines are read as [left, bottom, right, top] in sheet metres, and the view's Position
        /// is shifted by the overshoot. When a view is wider or taller than the usable area, only
        /// the left or bottom edge is corrected.
        /// </summary>
        private void ClampViewsToSheet(List<IView> viewList)
        {
            double minLeft = SHEET_MARGIN_M;
            // The bottom limit is a fixed 0.07 m rather than the sheet margin. For example, a
            // bottom edge at 0.05 moves the view up by 0.02.
            double minBottom = 0.07;
            double maxRight = _sheetWidthM - SHEET_MARGIN_M;
            double maxTop = _sheetHeightM - SHEET_MARGIN_M;

            foreach (var view in viewList)
            {
                var outline = (double[])view.GetOutline();
                if (outline == null || outline.Length < 4) continue;
                var pos = (double[])view.Position;
                if (pos == null || pos.Length < 2) continue;

                double left = outline[0], bottom = outline[1];
                double right = outline[2], top = outline[3];
                double origX = pos[0], origY = pos[1];
                bool adjusted = false;

                if (left < minLeft)
                {
                    origX += (minLeft - left);
                    adjusted = true;
                }
                else if (right > maxRight)
                {
                    origX -= (right - maxRight);
                    adjusted = true;
                }

                if (bottom < minBottom)
                {
                    origY += (minBottom - bottom);
                    adjusted = true;
                }
                else if (top > maxTop)
                {
                    origY -= (top - maxTop);
                    adjusted = true;
                }

                if (adjusted)
                {
                    // Position is written once with both axes, and only when an edge was actually
                    // out of range.
                    view.Position = new[] { origX, origY };
                    PluginLog.WriteLine("[DrawAI] Clamped view '" + view.Name + "' to stay within sheet bounds");
                }
            }
        }
    }
}
