using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DrariLia.Models;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace DrariLia.Core
{
    public partial class DrawingExecutor
    {
        /// <summary>
        /// Check if any view extends beyond the sheet boundary.
        /// </summary>
        private bool AnyViewOutOfBounds(List<IView> viewList)
        {
            double marginL = SHEET_MARGIN_M;
            double marginR = _sheetWidthM - SHEET_MARGIN_M;
            // The bottom limit is 70 mm rather than SHEET_MARGIN_M, so views stay clear of the
            // title block.
            double marginB = 0.070;  // Title block
            double marginT = _sheetHeightM - SHEET_MARGIN_M;
            
            foreach (var view in viewList)
            {
                // Outline indexes are used as xmin, ymin, xmax, ymax in sheet metres.
                double[] outline = (double[])view.GetOutline();
                // A view with no readable outline is never reported as out of bounds.
                if (outline == null || outline.Length < 4) continue;
                
                // Allow 2mm tolerance beyond each boundary
                if (outline[0] < marginL - 0.002 || outline[2] > marginR + 0.002 ||
                    outline[1] < marginB - 0.002 || outline[3] > marginT + 0.002)
                    return true;
            }
            return false;
        }
        
        /// <summary>
        /// Reduce sheet scale to next smaller ratio (e.g. 2:1 → 1:1 → 1:2 → 1:5)
        /// and reposition views.
        /// </summary>
        private void ReduceScaleAndReposition(List<IView> viewList)
        {
            try
            {
                ISheet sheet = (ISheet)_drawDoc.GetCurrentSheet();
                if (sheet == null) return;
                
                double[] props = (double[])sheet.GetProperties2();
                if (props == null || props.Length < 3) return;
                
                double curScaleN = props[2];
                double curScaleD = props[3];
                
                // Common SW drawing scales from largest to smallest
                double[][] scales = new double[][]
                {
                    new double[] { 2.0, 1.0 },
                    new double[] { 1.0, 1.0 },
                    new double[] { 1.0, 2.0 },
                    new double[] { 1.0, 5.0 },
                    new double[] { 1.0, 10.0 },
                    new double[] { 1.0, 20.0 },
                };
                
                int curIdx = -1;
                for (int i = 0; i < scales.Length; i++)
                {
                    // Scale parts come back as doubles, so they are matched within 0.01 instead of
                    // by equality.
                    if (Math.Abs(scales[i][0] - curScaleN) < 0.01 &&
                        Math.Abs(scales[i][1] - curScaleD) < 0.01)
                    {
                        curIdx = i;
                        break;
                    }
                }
                
                // A scale not in the table, or already at 1:20, leaves the sheet unchanged.
                // Repeated calls then have no effect.
                if (curIdx < 0 || curIdx >= scales.Length - 1)
                    return; // Unknown scale or already at the smallest supported scale
                
                double newN = scales[curIdx + 1][0];
                double newD = scales[curIdx + 1][1];
                // Steps one entry down the table per call. For example, 1:1 becomes 1:2.
                sheet.SetScale(newN, newD, true, true);
                PluginLog.WriteLine($"[DrawAI] Views overflow sheet — reduced scale from {curScaleN}:{curScaleD} to {newN}:{newD}");
                
                // Rebuild so views update and outlines get recalculated
                _drawModel.EditRebuild3();
                
                // Keep views inside the sheet bounds
                ClampViewsToSheet(viewList);
            }
            catch (Exception ex) { PluginLog.WriteLine("ReduceScaleAndReposition failed: " + ex.Message); }
        }
        
        /// <summary>
        /// Check if two view bounding boxes overlap (with 25 mm clearance).
        /// </summary>
        private bool BoxesOverlap(double[] a, double[] b)
        {
            double clearance = 0.025; // 25mm min gap
            // Boxes count as overlapping unless some axis separates them by at least 25 mm. For
            // example, a right edge at 0.100 and b left edge at 0.120 leaves a 20 mm gap, so this
            // returns true.
            return !(a[2] + clearance <= b[0] ||
                     b[2] + clearance <= a[0] ||
                     a[3] + clearance <= b[1] ||
                     b[3] + clearance <= a[1]);
        }
        
        /// <summary>
        /// Nudge a view apart from another by shifting along the non-overlapping axis.
        /// </summary>
        private void NudgeViewApart(IView viewA, IView viewB, double[] outlineA, double[] outlineB)
        {
            try
            {
                double[] posB = (double[])viewB.Position;
                if (posB == null || posB.Length < 2) return;

                // Compute overlap along each axis
                double centerAx = (outlineA[0] + outlineA[2]) / 2;
                double centerAy = (outlineA[1] + outlineA[3]) / 2;
                double centerBx = (outlineB[0] + outlineB[2]) / 2;
                double centerBy = (outlineB[1] + outlineB[3]) / 2;
                double halfWidthA = (outlineA[2] - outlineA[0]) / 2;
                double halfWidthB = (outlineB[2] - outlineB[0]) / 2;
                double halfHeightA = (outlineA[3] - outlineA[1]) / 2;
                double halfHeightB = (outlineB[3] - outlineB[1]) / 2;
                
                // Overlap on an axis is the sum of half extents minus the distance between
                // centres. For example, two 100 mm wide boxes with centres 80 mm apart give
                // overlapX = 0.02.
                double overlapX = halfWidthA + halfWidthB - Math.Abs(centerBx - centerAx);
                double overlapY = halfHeightA + halfHeightB - Math.Abs(centerBy - centerAy);

                // Nudge along the axis with less overlap
                if (overlapX < overlapY)
                {
                    // Adding 25 mm matches the clearance BoxesOverlap demands. In the example
                    // above, B moves 45 mm. Only B moves, and the outlines passed in are pre-move
                    // values, so callers must re-read them.
                    double shift = overlapX + 0.025; // 25mm clearance
                    // Equal centres push B right (or up on the Y axis).
                    double direction = (centerBx >= centerAx) ? 1.0 : -1.0;
                    viewB.Position = new double[] { posB[0] + direction * shift, posB[1] };
                }
                else
                {
                    double shift = overlapY + 0.025;
                    double direction = (centerBy >= centerAy) ? 1.0 : -1.0;
                    viewB.Position = new double[] { posB[0], posB[1] + direction * shift };
                }
                
                PluginLog.WriteLine($"[DrawAI] Nudged view '{viewB.Name}' to avoid overlap with '{viewA.Name}'");
            }
            catch (Exception ex) { PluginLog.WriteLine("NudgeViewApart failed: " + ex.Message); }
        }
        
        /// <summary>
        /// Record which display dims exist on the created views, keyed by
        /// view name and annotation name.
        /// </summary>
        private void SnapshotPlanDimensions()
        {
            // Cleared first so the set reflects only this call. If an exception occurs, it holds
            // only the keys gathered so far.
            _planDimensionKeys.Clear();
            try
            {
                foreach (var kv in _createdViews)
                {
                    object[] annotations = (object[])kv.Value.GetAnnotations();
                    if (annotations == null) continue;
                    foreach (object annObj in annotations)
                    {
                        IAnnotation ann = annObj as IAnnotation;
                        if (ann == null) continue;
                        // The key "view name|annotation name" must match the key built for
                        // IsPlanDim, or no dim is ever treated as a plan dim.
                        if (ann.GetSpecificAnnotation() is IDisplayDimension)
                            _planDimensionKeys.Add(kv.Value.Name + "|" + ann.GetName());
                    }
                }
                PluginLog.WriteLine($"[DrawAI] SnapshotPlanDimensions: {_planDimensionKeys.Count} plan dimension(s) recorded");
            }
            catch (Exception ex) { PluginLog.WriteLine("[DrawAI] SnapshotPlanDimensions failed: " + ex.Message); }
        }
        
        /// <summary>
        /// Remove display dimensions that repeat the same model dimension with
        /// the same type, value and text. Differing displays of one model
        /// dimension are kept and flagged for human review.
        /// </summary>
        private void DeduplicateFallbackDimensionsByIdentity()
        {
            try
            {
                // Identity is the model dimension's full name plus its display signature. Keys
                // ignore case, so full names that differ only in case are treated as the same
                // dimension.
                var selectedByIdentity = new Dictionary<string, IAnnotation>(
                    StringComparer.OrdinalIgnoreCase);
                // Keyed by full name alone and holds the first signature seen for it. A later
                // differing signature is flagged but never replaces the stored one, so each
                // further distinct display adds its own review item.
                var signatureByIdentity = new Dictionary<string, string>(
                    StringComparer.OrdinalIgnoreCase);
                var toDelete = new List<IAnnotation>();

                foreach (var kv in _createdViews)
                {
                    object[] annotations = (object[])kv.Value.GetAnnotations();
                    if (annotations == null) continue;
                    foreach (object annObj in annotations)
                    {
                        try
                        {
                            IAnnotation ann = annObj as IAnnotation;
                            var disp = ann?.GetSpecificAnnotation()
                                as IDisplayDimension;
                            // Annotations that are not display dimensions, or that have no model
                            // full name, are skipped and never deleted.
                            var sw = disp?.GetDimension2(0);
                            if (string.IsNullOrWhiteSpace(sw?.FullName))
                                continue;
                            var displaySignature = new List<string>();
                            displaySignature.Add(disp.Type2.ToString());

                            // Stays 0 when the system value can't be read, so two unreadable
                            // displays with the same type and text still count as repeats.
                            double measurement = 0.0;
                            try
                            {
                                object rawSystemValue = sw.GetSystemValue3(
                                    (int)swInConfigurationOpts_e.swThisConfiguration,
                                    null);
                                if (rawSystemValue is double[] v)
                                    measurement = Math.Abs(v[0]) * 1000.0;
                            }
                            catch { }
                            // Rounding to 6 decimals before "R" formatting stops floating noise
                            // from splitting equal values. For example, a system value of 0.025 m
                            // gives "25", and 25.0000000001 also gives "25".
                            displaySignature.Add(Math.Round(measurement, 6).ToString("R"));
                            // A failed text read adds an empty field, so every signature always
                            // has three parts: type, value and text.
                            try { displaySignature.Add((disp.GetText(0) ?? "").Trim()); }
                            catch { displaySignature.Add(""); }

                            string signature = string.Join("|", displaySignature);
                            string identity = sw.FullName + "|" + signature;
                            if (selectedByIdentity.ContainsKey(identity))
                            {
                                // Only exact repeats are deleted. The first annotation met in
                                // _createdViews order is kept.
                                toDelete.Add(ann);
                            }
                            else
                            {
                                selectedByIdentity[identity] = ann;
                                if (signatureByIdentity.TryGetValue(sw.FullName, out var existing)
                                    && !string.Equals(existing, signature, StringComparison.Ordinal))
                                {
                                    NeedsHumanReview.Add(new UncertainItem
                                    {
                                        ItemType = "dimension",
                                        ItemId = sw.FullName,
                                        Reason = "Conflicting displayed specifications for the same model dimension were retained.",
                                        Confidence = 0.0,
                                    });
                                }
                                else
                                    signatureByIdentity[sw.FullName] = signature;
                            }
                        }
                        catch { }
                    }
                }

                // Deletion runs only after the scan, so the annotation arrays are not changed
                // while they are read. Selection is cleared each time so EditDelete removes just
                // this annotation. If Select3 fails, the annotation stays.
                foreach (var ann in toDelete)
                {
                    _drawModel.ClearSelection2(true);
                    if (ann.Select3(false, null)) _drawModel.EditDelete();
                }
                if (toDelete.Count > 0) _drawModel.EditRebuild3();
            }
            catch (Exception ex) { PluginLog.WriteLine("[DrawAI] Identity deduplication failed: " + ex.Message); }
        }

        /// <summary>Return true if valueMm matches any expected .slddrw dimension value (within tolerance).</summary>
        private bool MatchesExpectedValue(double valueMm, double tolerance = 0.3)
        {
            foreach (double expected in _expectedDimValues)
                if (Math.Abs(expected - valueMm) <= tolerance) return true;
            return false;
        }

        /// <summary>
        /// Classify a display dimension's Type2 as linear / angular / etc.
        /// Returns (category, orientation) where orientation is
        /// "h" (horizontal), "v" (vertical), or "?".
        /// </summary>
        private static (string Category, string Orientation) ClassifyDimension(IDisplayDimension dispDim)
        {
            try
            {
                switch (dispDim.Type2)
                {
                    case 3:  return ("ang", "?");                        // angular
                    case 10: return ("cham", "?");                       // chamfer
                    case 6:  return ("dia", "?");                        // diameter
                    case 5:  return ("rad", "?");                        // radial
                    case 7:  return ("lin", "h");                        // horizontal
                    case 8:  return ("lin", "v");                        // vertical
                    case 11: return ("lin", "h");                        // horizontal
                    case 12: return ("lin", "v");                        // vertical
                    // This is also the result when Type2 can't be read. That makes the dim generic
                    // linear, which triggers position inference.
                    default: return ("lin", "?");                        // other linear types
                }
            }
            catch { return ("lin", "?"); }
        }

        /// <summary>
        /// For simple linear dims whose Type2 is generic (aligned/linear),
        /// infer orientation from the annotation's displayed position
        /// relative to the view position. If the text is placed above or
        /// below the view, the dim is taken as horizontal ("h"); if placed
        /// to the left or right, as vertical ("v").
        /// </summary>
        private static string InferOrientationFromPosition(IAnnotation ann, IView view)
        {
            try
            {
                double[] tp = (double[])ann.GetPosition();
                double[] vp = (double[])view.Position;
                if (tp == null || vp == null || tp.Length < 2 || vp.Length < 2)
                    return "?";
                double dx = Math.Abs(tp[0] - vp[0]);
                double dy = Math.Abs(tp[1] - vp[1]);
                // Measured from the view's position point, not its outline. A tie (dy == dx)
                // counts as horizontal.
                return dy >= dx ? "h" : "v";
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Ranking used only to pick a winner when two records are
        /// equivalent in value AND classification. Front drawing views are
        /// preferred as dimension hosts. Unknown views rank last.
        /// </summary>
        private static int ViewPreferenceRank(string viewId)
        {
            // Matching ignores case. A null or unknown id ranks 9, after every named view.
            switch ((viewId ?? "").ToLowerInvariant())
            {
                case "front":  return 0;
                case "top":    return 1;
                case "right":  return 2;
                case "left":   return 3;
                case "bottom": return 4;
                case "back":   return 5;
                default:       return 9;
            }
        }

        /// <summary>
        /// Remove duplicate display dimensions by measured value.
        ///
        /// Algorithm:
        ///   1. Snapshot every display dim's (value, category, orientation).
        ///   2. Remove every dim on an isometric view.
        ///   3. Within each view, keep one dim per (value, category, orientation),
        ///      preferring a plan dim.
        ///   4. Across views, keep one dim per (value, category, orientation),
        ///      skipping generic linear dims, preferring a plan dim and then
        ///      the highest-preference view.
        ///   5. Across views, keep one linear dim per expected value.
        /// </summary>
        [Obsolete("Unsafe value-based deduplication; use identity-safe cleanup.", true)]
        private void LegacyDeduplicateDimensionsByValue()
        {
            try
            {
                // Snapshot every annotation that is backed by a real display dim
                var allRecords = new List<DimRecord>();

                foreach (var kv in _createdViews)
                {
                    var view = kv.Value;
                    object[] annObjs = (object[])view.GetAnnotations();
                    if (annObjs == null) continue;

                    foreach (var annObj in annObjs)
                    {
                        try
                        {
                            IAnnotation ann = annObj as IAnnotation;
                            if (ann == null) continue;
                            IDisplayDimension dispDim = ann.GetSpecificAnnotation() as IDisplayDimension;
                            if (dispDim == null) continue;
                            IDimension sw = dispDim.GetDimension2(0);
                            if (sw == null) continue;
                            object rawVal = sw.GetSystemValue3((int)swInConfigurationOpts_e.swThisConfiguration, null);
                            if (!(rawVal is double[] vals)) continue;
                            // The system value is in radians for angular dims and in metres
                            // otherwise. It is converted at the next step.
                            double val = vals[0];

                            var (category, rawOrientation) = ClassifyDimension(dispDim);

                            // For simple linear dims with ambiguous Type2 ("?"), infer
                            // orientation from where the displayed text is positioned.
                            // Text above/below the view = horizontal; to the side = vertical.
                            bool rawGeneric = (category == "lin" && rawOrientation == "?");
                            string orientation = rawGeneric
                                ? InferOrientationFromPosition(ann, view)
                                : rawOrientation;

                            double absMm = Math.Abs(val);
                            // Rounding to 0.1 is what lets the rules group by value with plain
                            // equality. For example, 0.5236 rad gives 30.0 and 0.02504 m gives
                            // 25.0.
                            double valueMm = (category == "ang")
                                ? Math.Round(absMm * 180.0 / Math.PI, 1)
                                : Math.Round(absMm * 1000.0, 1);
                            // Zero-valued dims get no record, so no rule can delete them.
                            if (valueMm <= 0) continue;

                            allRecords.Add(new DimRecord
                            {
                                Ann         = ann,
                                ViewName    = view.Name,
                                ViewId      = kv.Key,
                                ValueMm     = valueMm,
                                Category    = category,
                                Orientation = orientation,
                                IsPlanDim   = _planDimensionKeys.Contains(view.Name + "|" + ann.GetName()),
                                RawGeneric  = rawGeneric,
                            });
                        }
                        catch (Exception ex)
                        {
                            PluginLog.WriteLine("[DrawAI] Dedup: skipped unreadable dim on '" + view.Name + "': " + ex.Message);
                        }
                    }
                }

                var toDelete = new List<DimRecord>();

                // ── Rule 0: ISO views carry no dims ──
                var isoDims = allRecords.Where(r => _isoViewNames.Contains(r.ViewName)).ToList();
                foreach (var d in isoDims)
                {
                    toDelete.Add(d);
                    // Isometric dims are removed from allRecords so none of them can be picked as
                    // a winner by a later rule.
                    allRecords.Remove(d);
                }

                // ── Rule 1: per view — remove duplicate dim annotations ──
                // Same value+category+orientation within one view; the
                // plan-encoded copy (if any) is kept, else the first.
                foreach (var viewGroup in allRecords.GroupBy(r => r.ViewName))
                {
                    var sameSignature = viewGroup
                        .GroupBy(r => (r.ValueMm, r.Category, r.Orientation));
                    foreach (var g in sameSignature)
                    {
                        var items = g.ToList();
                        if (items.Count < 2) continue;
                        var keep = items.FirstOrDefault(m => m.IsPlanDim) ?? items[0];
                        foreach (var item in items)
                            if (item != keep) toDelete.Add(item);
                    }
                }

                // ── Rule 2: cross-view dedup ──
                // Same numeric value + same category + same orientation
                // ACROSS different views — the extra copies are redundant.
                // Generic linear dims (orientation "?") are left alone.
                var remainingUnambig = allRecords.Except(toDelete).ToList();
                foreach (var g in remainingUnambig.GroupBy(r => (r.ValueMm, r.Category, r.Orientation)))
                {
                    var items = g.ToList();
                    if (items.Count < 2) continue;
                    // Grouping includes orientation, so the members share it. "?" remains only
                    // where position inference also failed.
                    if (items[0].Category == "lin" &&
                        items.All(m => m.Orientation == "?")) continue;

                    // Keep the plan-encoded copy (if any) then the
                    // highest-preference view (Front > Top > Right > Left
                    // > Bottom > Back via ViewPreferenceRank).
                    var winner = items.OrderByDescending(m => m.IsPlanDim)
                                      .ThenBy(m => ViewPreferenceRank(m.ViewId))
                                      .First();
                    foreach (var loser in items)
                        if (loser != winner) toDelete.Add(loser);
                }

                // ── Rule 3: expected-value (linear only) cross-view dedup ──
                // If the same expected value appears on multiple views
                // REGARDLESS of Type2, only one annotation is kept.
                var remainingExp = allRecords.Except(toDelete).ToList();
                // Expected values are rounded to 0.1 like ValueMm, so exact HashSet lookup
                // matches. A null list means this rule removes nothing.
                var expectedForDedup = new HashSet<double>(
                    (_expectedDimValues ?? new List<double>()).Select(v => Math.Round(v, 1)));
                // This groups by value only, so horizontal and vertical linear dims with the same
                // expected value collapse to one.
                foreach (var g in remainingExp.Where(r => r.Category == "lin" && expectedForDedup.Contains(r.ValueMm))
                                              .GroupBy(r => r.ValueMm))
                {
                    var items = g.ToList();
                    if (items.Count < 2) continue;

                    // Prefer plan-encoded copy, then highest-preference view.
                    var winner = items.OrderByDescending(m => m.IsPlanDim)
                                      .ThenBy(m => ViewPreferenceRank(m.ViewId))
                                      .First();
                    foreach (var loser in items)
                        if (loser != winner) toDelete.Add(loser);
                }

                // ── Execute deletions ──
                int deleted = 0;
                foreach (var rec in toDelete)
                {
                    try
                    {
                        _drawModel.ClearSelection2(true);
                        rec.Ann.Select3(false, null);
                        _drawModel.EditDelete();
                        // Counts deletion attempts, because the Select3 result is not checked.
                        deleted++;
                        PluginLog.WriteLine($"[DrawAI] Dedup: removed {rec.Category} {rec.ValueMm} " +
                                  $"({rec.Orientation}) from '{rec.ViewName}'");
                    }
                    catch (Exception ex)
                    {
                        PluginLog.WriteLine("[DrawAI] Dedup: failed to delete annotation: " + ex.Message);
                    }
                }

                if (deleted > 0)
                {
                    _drawModel.EditRebuild3();
                    PluginLog.WriteLine($"[DrawAI] Dedup: removed {deleted} duplicate dimension(s) total " +
                              $"(within-view + cross-view)");
                }
            }
            catch (Exception ex) { PluginLog.WriteLine("[DrawAI] DeduplicateDimensionsByValue failed: " + ex.Message); }
        }
        
        private void ArrangeDimensions()
        {
            try
            {
                // Prefer native SolidWorks AlignDimensions method.
                // Falls back to manual stagger if the native call does not succeed.
                if (!TryNativeAutoArrangeDimensions())
                {
                    foreach (var kv in _createdViews)
                    {
                        var view = kv.Value;
                        // The view is activated before its annotations are moved.
                        _drawDoc.ActivateView(view.Name);
                        ArrangeDimensionsInView(view);
                    }
                }
            }
            catch (Exception ex) { PluginLog.WriteLine("ArrangeDimensions failed: " + ex.Message); }
        }
        
        /// <summary>
        /// Attempt SolidWorks native AlignDimensions: selects all display
        /// dims in all created views and calls IModelDocExtension.AlignDimensions
        /// once on the combined selection.
        ///
        /// Returns true if the alignment succeeded; false if fewer than two
        /// dims were found or the call failed.
        /// </summary>
        private bool TryNativeAutoArrangeDimensions()
        {
            const double baselineGap = 0.008; // 8mm baseline spacing
            try
            {
                // Select all dims across all views
                _drawModel.ClearSelection2(true);
                int selected = 0;

                foreach (var kv in _createdViews)
                {
                    var view = kv.Value;
                    _drawDoc.ActivateView(view.Name);
                    for (IDisplayDimension d = view.GetFirstDisplayDimension5(); d != null; d = d.GetNext5())
                    {
                        IAnnotation ann = (IAnnotation)d.GetAnnotation();
                        if (ann != null)
                        {
                            // Passing true appends to the selection, so dims from every view
                            // accumulate into one set.
                            ann.Select3(true, null);
                            selected++;
                        }
                    }
                }
                // With fewer than two dims there is nothing to align, and the manual per-view
                // stagger runs instead.
                if (selected < 2)
                {
                    PluginLog.WriteLine($"[DrawAI] TryNativeAutoArrange: only {selected} dims selected, skipping");
                    return false;
                }

                // Call ONCE with the combined selection.
                bool ok = _drawModel.Extension.AlignDimensions(0, baselineGap);
                // Clears the combined selection so later steps don't act on these dims.
                _drawModel.ClearSelection2(true);

                PluginLog.WriteLine($"[DrawAI] TryNativeAutoArrange: selected {selected} dims, AlignDimensions={ok}");
                return ok;
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] TryNativeAutoArrange failed (falling back to manual): " + ex.Message);
                return false;
            }
        }
        
        private void ArrangeDimensionsInView(IView view)
        {
            try
            {
                object[] annotations = (object[])view.GetAnnotations();
                // This counts all annotations, not just dims, so a view with one dim and one note
                // still proceeds.
                if (annotations == null || annotations.Length < 2) return;
                
                double[] viewPos = (double[])view.Position;
                if (viewPos == null) return;
                double viewX = viewPos[0];
                double viewY = viewPos[1];
                
                // Get view outline to know the actual model boundary
                double[] outline = (double[])view.GetOutline();
                // With no outline, a 100 mm box centred on the view position is assumed.
                double viewLeft = outline != null ? outline[0] : viewX - 0.05;
                double viewBottom = outline != null ? outline[1] : viewY - 0.05;
                double viewRight = outline != null ? outline[2] : viewX + 0.05;
                double viewTop = outline != null ? outline[3] : viewY + 0.05;
                
                // Group dims by the edge of the view they sit nearest to.
                var topDims = new List<DimEntry>();
                var bottomDims = new List<DimEntry>();
                var leftDims = new List<DimEntry>();
                var rightDims = new List<DimEntry>();
                
                foreach (object obj in annotations)
                {
                    IAnnotation ann = obj as IAnnotation;
                    if (ann == null) continue;
                    IDisplayDimension dispDim = ann.GetSpecificAnnotation() as IDisplayDimension;
                    if (dispDim == null) continue;
                    
                    double[] pos = (double[])ann.GetPosition();
                    if (pos == null) continue;
                    
                    var entry = new DimEntry
                    {
                        Annotation = ann,
                        Position = pos,
                        Span = DimensionSpan(dispDim),
                    };
                    
                    double offsetX = pos[0] - viewX;
                    double offsetY = pos[1] - viewY;
                    
                    // When the offsets are equal, the dim goes to the left or right group.
                    if (Math.Abs(offsetY) > Math.Abs(offsetX))
                    {
                        if (offsetY > 0) topDims.Add(entry);
                        else bottomDims.Add(entry);
                    }
                    else
                    {
                        if (offsetX < 0) leftDims.Add(entry);
                        else rightDims.Add(entry);
                    }
                }
                
                // Position dims in rings: short spans close to the edge,
                // longer spans further out.
                double firstOffset = 0.012; // 12mm from edge
                // Rings step outward from the edge. For example, with a top edge at 0.200, dims go
                // to Y = 0.212, 0.222, 0.232.
                double increment = 0.010;   // 10mm per ring
                
                // ── Top edge (spans X, aligned along X axis) ──
                StaggerDimensionGroup(topDims, viewTop, firstOffset, increment,
                    (ann, pos, newVal) => ann.SetPosition2(pos[0], newVal, 0));
                
                // ── Bottom edge ──
                StaggerDimensionGroup(bottomDims, viewBottom, -firstOffset, -increment,
                    (ann, pos, newVal) => ann.SetPosition2(pos[0], newVal, 0));
                
                // ── Left edge (spans Y, aligned along Y axis) ──
                StaggerDimensionGroup(leftDims, viewLeft, -firstOffset, -increment,
                    (ann, pos, newVal) => ann.SetPosition2(newVal, pos[1], 0));
                
                // ── Right edge ──
                StaggerDimensionGroup(rightDims, viewRight, firstOffset, increment,
                    (ann, pos, newVal) => ann.SetPosition2(newVal, pos[1], 0));
            }
            catch (Exception ex) { PluginLog.WriteLine("ArrangeDimensionsInView failed: " + ex.Message); }
        }
        
        /// <summary>
        /// Return the span (magnitude) of a display dim via its IDimension.
        /// Returns 0 if the value can't be read (treated as short-span).
        /// </summary>
        private double DimensionSpan(IDisplayDimension dispDim)
        {
            try
            {
                // Falls back to IGetDimension when GetDimension2 returns null. A span of 0 sorts
                // first, nearest the edge.
                IDimension dim = dispDim.GetDimension2(0) ?? dispDim.IGetDimension();
                if (dim == null) return 0.0;
                // SystemValue is in metres (SI) — absolute value is the span.
                return Math.Abs(dim.SystemValue);
            }
            catch { return 0.0; }
        }
        
        /// <summary>
        /// Sort dims within one edge by measurement length (ascending) so the
        /// shortest dim lands closest to the view boundary and longer ones
        /// stack outward. Tie-break on X position.
        /// </summary>
        private void StaggerDimensionGroup(
            List<DimEntry> dims,
            double edgePosition,
            double firstOffset,
            double increment,
            Action<IAnnotation, double[], double> setPosition)
        {
            if (dims.Count == 0) return;
            
            // Sort by span ascending; tie-break on position.
            dims.Sort((a, b) =>
            {
                int cmp = a.Span.CompareTo(b.Span);
                if (cmp != 0) return cmp;
                return a.Position[0].CompareTo(b.Position[0]);
            });
            
            for (int i = 0; i < dims.Count; i++)
            {
                // Ring i: edge position + firstOffset + (i * increment)
                double newVal = edgePosition + firstOffset + (i * increment);
                setPosition(dims[i].Annotation, dims[i].Position, newVal);
            }
        }
        
        private void InsertBomTable()
        {
            try
            {
                if (_createdViews.Count == 0) return;
                
                // Select a base view first
                IView baseView = null;
                // Uses the first entry in _createdViews enumeration order as the BOM host.
                foreach (var kv in _createdViews) { baseView = kv.Value; break; }
                if (baseView == null) return;
                
                // The view is activated and selected before the BOM insert.
                _drawDoc.ActivateView(baseView.Name);
                ((IModelDocExtension)_drawModel.Extension).SelectByID2(baseView.Name, "DRAWINGVIEW",
                    0, 0, 0, false, 0, null, 0);
                
                // Insert BOM in top-right corner
                double x = _sheetWidthM - SHEET_MARGIN_M;   // Right edge minus margin
                double y = _sheetHeightM - SHEET_MARGIN_M;  // Top edge minus margin
                
                string templatePath = FindBomTemplate();
                try
                {
                    ITableAnnotation tableAnn = baseView.InsertBomTable4(
                        false, x, y,
                        (int)swBOMConfigurationAnchorType_e.swBOMConfigurationAnchor_TopRight,
                        (int)swBomType_e.swBomType_PartsOnly,
                        "", templatePath ?? "",
                        false, 
                        (int)swNumberingType_e.swNumberingType_Detailed,
                        false);
                    PluginLog.WriteLine(tableAnn != null
                        ? "[DrawAI] BOM table inserted via InsertBomTable4"
                        : "[DrawAI] InsertBomTable4 returned null (view may not reference an assembly)");
                }
                catch (Exception ex)
                {
                    PluginLog.WriteLine("[DrawAI] InsertBomTable4 failed: " + ex.Message);
                }
            }
            catch (Exception ex) { PluginLog.WriteLine("[DrawAI] InsertBomTable failed: " + ex.Message); }
        }
        
        private string FindBomTemplate()
        {
            // SolidWorks BOM templates — try common locations
            string[] candidates = new string[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "SolidWorks", "SOLIDWORKS 2025", "lang", "english", "bom-standard.sldbomtbt"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "SolidWorks", "SOLIDWORKS 2023", "lang", "english", "bom-standard.sldbomtbt"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "SOLIDWORKS Corp", "SOLIDWORKS", "lang", "english", "bom-standard.sldbomtbt"),
            };
            // Candidates are tried in order, so the first existing file wins.
            foreach (string c in candidates)
                if (File.Exists(c)) return c;
            
            // Fall back to the BOM template location from user preferences
            try
            {
                const int bomTemplatesPreference = 24;
                string templateDir = _swApp.GetUserPreferenceStringValue(bomTemplatesPreference);
                if (!string.IsNullOrEmpty(templateDir))
                {
                    // The preference value may name either a template file or a folder.
                    if (File.Exists(templateDir)) return templateDir;
                    if (Directory.Exists(templateDir))
                    {
                        var files = Directory.GetFiles(templateDir, "*.sldbomtbt");
                        // Takes the first file GetFiles returns. That order is not guaranteed to
                        // be alphabetical.
                        if (files.Length > 0) return files[0];
                    }
                }
            }
            catch { }
            return "";
        }
    }
}
