/*
 * Turns a drawing plan into a drawing document in two stages: views first, then dimensions,
 * annotations and notes. The dimension stage looks up views by plan Id in _createdViews, so
 * ExecuteViews has to run before ExecuteDimensionsAndAnnotations. ExecuteViews also sets
 * _sourceModel and clears every per-run list through ResetRunState. Each planned view and
 * dimension is checked against what actually appeared, and shortfalls are logged or added to
 * NeedsHumanReview. RunReviewLoopAsync then repeats cloud review and correction until the drawing
 * is accepted, a pass cap is reached, or a call returns nothing. Edge helpers pick outermost edge
 * pairs and accept a pair only if its span matches a planned value or a part extent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DrariLia.Models;
using DrariLia.Services;
using DrariLia.Learning;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.sldworks;

namespace DrariLia.Core;

public partial class DrawingExecutor
{
    /// <summary>
    /// Distance between the midpoints of two edges, measured perpendicular to the
    /// direction of the first edge.
    /// </summary>
    private double ComputePerpendicularDistance(EdgeInfo e1, EdgeInfo e2)
    {
        // The midpoint offset is split into a part along e1's direction and a remainder, and the
        // length of the remainder is returned. The direction is not normalised here, so the result
        // is a true distance only if e1's Dir is unit length. Example: Dir (1,0,0), midpoints
        // (0,0,0) and (5,3,0) gives along = 5, remainder (0,3,0), result 3.
        double dx = e2.MidX - e1.MidX;
        double dy = e2.MidY - e1.MidY;
        double dz = e2.MidZ - e1.MidZ;
        double along = dx * e1.DirX + dy * e1.DirY + dz * e1.DirZ;
        double px = dx - along * e1.DirX;
        double py = dy - along * e1.DirY;
        double pz = dz - along * e1.DirZ;
        return Math.Sqrt(px * px + py * py + pz * pz);
    }

    /// <summary>
    /// Position of an edge pair on the sheet along the axis the pair spans. The pair's
    /// midpoint is projected through the view's rows; without usable rows the sum of the
    /// midpoint's coordinates is returned.
    /// </summary>
    private double PairReferencePosition(EdgeInfo e1, EdgeInfo e2, double[] rows)
    {
        // The pair's centre point is the one placed on the sheet.
        double midX = (e1.MidX + e2.MidX) / 2d;
        double midY = (e1.MidY + e2.MidY) / 2d;
        double midZ = (e1.MidZ + e2.MidZ) / 2d;
        // This is the same perpendicular offset as in ComputePerpendicularDistance. Its sheet
        // projection decides which sheet axis the pair spans.
        double dx = e2.MidX - e1.MidX;
        double dy = e2.MidY - e1.MidY;
        double dz = e2.MidZ - e1.MidZ;
        double along = dx * e1.DirX + dy * e1.DirY + dz * e1.DirZ;
        double px = dx - along * e1.DirX;
        double py = dy - along * e1.DirY;
        double pz = dz - along * e1.DirZ;

        // The first six values are read as two rows of three, mapping model X/Y/Z to sheet X and
        // sheet Y. With fewer values there is no projection, and the coordinate sum is only a
        // rough ordering value.
        if (rows == null || rows.Length < 6)
            return midX + midY + midZ;

        // Example: a span that projects to sheet (0.040, 0.001) lies mostly along sheet X, so the
        // midpoint's sheet X is returned. On a tie, X is chosen.
        double spanSheetX = px * rows[0] + py * rows[1] + pz * rows[2];
        double spanSheetY = px * rows[3] + py * rows[4] + pz * rows[5];
        double midSheetX = midX * rows[0] + midY * rows[1] + midZ * rows[2];
        double midSheetY = midX * rows[3] + midY * rows[4] + midZ * rows[5];

        return Math.Abs(spanSheetX) >= Math.Abs(spanSheetY) ? midSheetX : midSheetY;
    }

    /// <summary>
    /// Selects the two outermost linear edges of a view along the given axis. When an
    /// expected value is given, the pair is refused unless its span matches it.
    /// </summary>
    private bool SelectOutermostEdges(IView view, string axis, double expectedMm = 0)
    {
        try
        {
            // The whole body is inside a try, so any COM failure ends as a logged false and no
            // exception reaches the caller.
            object[] edges = GetViewEdges(view);
            if (edges == null || edges.Length == 0)
            {
                PluginLog.WriteLine("SelectOutermostEdges: GetViewEdges returned null/empty for view '" + view.Name + "'");
                return false;
            }
            PluginLog.WriteLine($"SelectOutermostEdges: searching {edges.Length} edges for axis={axis}");

            // Midpoint coordinate used to order the candidate edges.
            int coordIndex = axis == "y" || axis == "width" ? 0 : 1;
            // midValues maps each kept edge to its midpoint coordinate on the chosen axis. The
            // sort below reads from it, so every edge in lineEdges must have an entry.
            var lineEdges = new List<IEdge>();
            var midValues = new Dictionary<IEdge, double>();

            foreach (object obj in edges)
            {
                var edge = obj as IEdge;
                if (edge == null) continue;
                // Arcs, splines and any edge whose curve cannot be read are skipped. Only straight
                // edges can bound an overall span.
                var curve = (ICurve)edge.GetCurve();
                if (curve == null || !curve.IsLine()) continue;
                var start = (IVertex)edge.GetStartVertex();
                var end = (IVertex)edge.GetEndVertex();
                if (start == null || end == null) continue;
                var p1 = (double[])start.GetPoint();
                var p2 = (double[])end.GetPoint();
                if (p1 == null || p2 == null || p1.Length < 2 || p2.Length < 2) continue;
                // The length test uses only the first two point coordinates. Edges shorter than
                // TOLERANCE_METERS are dropped because a near-point edge gives no usable midpoint.
                if (Math.Sqrt(Math.Pow(p1[0] - p2[0], 2) + Math.Pow(p1[1] - p2[1], 2)) < TOLERANCE_METERS) continue;

                lineEdges.Add(edge);
                midValues[edge] = (p1[coordIndex] + p2[coordIndex]) / 2d;
            }

            if (lineEdges.Count < 2)
            {
                PluginLog.WriteLine($"SelectOutermostEdges: only {lineEdges.Count} valid linear edges found");
                return false;
            }

            // After the ascending sort, the first and last entries are the edges with the lowest
            // and highest midpoint on the chosen axis.
            lineEdges.Sort((a, b) => midValues[a].CompareTo(midValues[b]));
            IEdge first = lineEdges[0];
            IEdge last = lineEdges[lineEdges.Count - 1];
            if (first == last)
                return false;

            // The span is measured between the two midpoints in metres. It is not the edge
            // lengths.
            double span = Math.Abs(midValues[last] - midValues[first]);
            PluginLog.WriteLine($"SelectOutermostEdges: found span={span * 1000d:F2}mm between outermost edges");
            // A span below VIEW_POSITION_TOL_M means the two extreme edges almost coincide on this
            // axis, so they cannot bound the view.
            if (span < VIEW_POSITION_TOL_M)
            {
                PluginLog.WriteLine($"SelectOutermostEdges: span too small ({span * 1000d:F2}mm), likely wrong edges");
                return false;
            }

            if (expectedMm > 0)
            {
                // The expected value arrives in millimetres and is converted to metres. Example:
                // expectedMm 50 becomes 0.05 m, and a span of 0.0502 m gives off = 0.0002 m, which
                // is then compared with TOLERANCE_METERS.
                double off = Math.Abs(span - expectedMm / 1000d);
                if (off > TOLERANCE_METERS)
                {
                    PluginLog.WriteLine("SelectOutermostEdges: REFUSED — outermost span along " + axis + " is " +
                        $"{span * 1000d:F2}mm but the plan asked for {expectedMm:F2}mm " +
                        $"(off by {off * 1000d:F2}mm). Dimensioning this pair would put " +
                        "a value on the sheet that nobody planned.");
                    return false;
                }
            }

            // The selection is cleared first so that only these two edges are selected when the
            // caller creates a dimension.
            _drawModel.ClearSelection2(true);
            var firstEntity = (IEntity)first;
            var lastEntity = (IEntity)last;
            // The first Select4 replaces the selection and the second appends to it (true). Both
            // must succeed for a two-edge dimension, so a partial selection still returns false.
            bool selected1 = firstEntity.Select4(false, null);
            bool selected2 = lastEntity.Select4(true, null);
            PluginLog.WriteLine($"SelectOutermostEdges: Select4 results: s1={selected1}, s2={selected2}");
            return selected1 && selected2;
        }
        catch (Exception ex)
        {
            PluginLog.WriteLine("SelectOutermostEdges failed: " + ex.Message);
        }
        return false;
    }

    /// <summary>
    /// Bounding-box extents (X, Y, Z) of the source part in millimetres, or null when
    /// the source is not a part or the box cannot be read.
    /// </summary>
    private double[] GetSourceModelExtentsMm()
    {
        try
        {
            if (_sourceModel == null)
                return null;
            var part = _sourceModel as IPartDoc;
            if (part == null)
                return null;
            // GetPartBox(true) returns a six-value box: three minimum corner values, then three
            // maximum corner values, in metres. Abs makes the extent independent of corner order.
            // Example: x from -0.02 to 0.08 gives 100 mm.
            var box = (double[])part.GetPartBox(true);
            if (box == null || box.Length < 6)
                return null;
            return new[]
            {
                Math.Abs(box[3] - box[0]) * 1000d,
                Math.Abs(box[4] - box[1]) * 1000d,
                Math.Abs(box[5] - box[2]) * 1000d
            };
        }
        catch (Exception ex)
        {
            PluginLog.WriteLine("GetSourceModelExtentsMm failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Selects the outermost edge pair along the axis only if its span equals one of the
    /// part's overall extents.
    /// </summary>
    private bool SelectOutermostEdgesMatchingModel(IView view, string axis)
    {
        // The extents come from the part's bounding box. An assembly or unreadable source gives
        // null, and the method refuses to place anything.
        double[] extents = GetSourceModelExtentsMm();
        if (extents == null)
        {
            PluginLog.WriteLine("[DrawAI] SelectOutermostEdgesMatchingModel: model extents unavailable — refusing to place an unverified overall dimension.");
            return false;
        }

        // Extents are tried in X, Y, Z order and the first one that matches wins. A pair along the
        // requested axis can therefore be accepted against any extent, not only the one on the
        // same model axis. Each attempt enumerates the view's edges again.
        foreach (double extent in extents)
        {
            // A zero extent (a flat direction) is skipped. Passing 0 to SelectOutermostEdges would
            // switch off its span check and accept any pair.
            if (extent <= 0) continue;
            if (SelectOutermostEdges(view, axis, extent))
            {
                PluginLog.WriteLine("[DrawAI] SelectOutermostEdgesMatchingModel: span matches model " +
                    $"extent {extent:F2}mm along {axis}.");
                return true;
            }
        }

        PluginLog.WriteLine("[DrawAI] SelectOutermostEdgesMatchingModel: no outermost pair along " + axis +
            " matches any model extent (" + string.Join(", ", Array.ConvertAll(extents, x => x.ToString("F2"))) +
            "mm). Refusing — a wrong overall value is worse than a missing one.");
        return false;
    }

    /// <summary>
    /// Finds "dia", optionally followed by underscores or whitespace, and then a number.
    /// "hole_dia_12.5" gives 12.5 and "dia 8" gives 8. The match is case-sensitive, so "DIA" yields
    /// null. Only the first occurrence is used.
    /// </summary>
    private double? ParseDiameterFromTarget(string target)
    {
        if (string.IsNullOrEmpty(target))
            return null;
        var match = Regex.Match(target, "dia[_\\s]*(\\d+\\.?\\d*)");
        // The invariant culture makes the point the decimal separator whatever the machine locale.
        // A trailing point as in "dia12." still parses as 12.
        if (match.Success && double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double diameter))
            return diameter;
        return null;
    }

    private double? ParseDiameterFromEntityId(string entityId)
    {
        if (string.IsNullOrEmpty(entityId))
            return null;
        // Unlike the target parser, no separator may follow "dia". "dia6" gives 6, but "dia_6"
        // yields null.
        var match = Regex.Match(entityId, "dia(\\d+\\.?\\d*)");
        if (match.Success && double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double diameter))
            return diameter;
        return null;
    }

    public IDrawingDoc Execute(IModelDoc2 sourceModel, DrawingPlan plan)
    {
        // The order matters: dimension placement looks up the views this step created, and it
        // reads _sourceModel, which this step sets.
        ExecuteViews(sourceModel, plan);
        ExecuteDimensionsAndAnnotations(plan);
        return _drawDoc;
    }

    /// <summary>
    /// All per-run mutable state in one place, so a second call can never reuse the
    /// first run's lists.
    /// </summary>
    private void ResetRunState()
    {
        // Every collection and flag here is filled during a run and read afterwards (outcomes,
        // review list, last score). Only ExecuteViews calls this, so
        // ExecuteDimensionsAndAnnotations relies on the state ExecuteViews leaves behind.
        _createdViews.Clear();
        NeedsHumanReview.Clear();
        DimensionOutcomes.Clear();
        HoleTableOutcomes.Clear();
        _modelDimensionsInserted = false;
        _planDimensionKeys.Clear();
        _expectedDimValues.Clear();
        _isoViewNames.Clear();
        _planOrientationByViewName.Clear();
        _datumFallbackTableIds.Clear();
        _lastPlacementDiagnostic = null;
        _lastPlacementView = null;
        _tableStackTopM = 0;
        _sheetWidthM = 0;
        _sheetHeightM = 0;
        LastReviewScore = 0;
        LastCorrectionPlan = null;
        LastVerdictIsStale = false;
    }

    public IDrawingDoc ExecuteViews(IModelDoc2 sourceModel, DrawingPlan plan)
    {
        ResetRunState();
        // _sourceModel is assigned after the reset, and later stages read it for the model path,
        // bounding box and document type.
        _sourceModel = sourceModel;

        // Create drawing document and setup sheet
        CreateDrawingDocument(plan);
        // SetupSheet runs after CreateDrawingDocument because it works on the drawing document
        // that step creates.
        SetupSheet(plan);

        string modelPath = sourceModel.GetPathName();
        // Despite its name, this list collects the Ids of views whose creation threw. A successful
        // recovery removes its Id again.
        var createdViewIds = new List<string>();
        bool frontViewCreated = false;
        foreach (var view in plan.Views)
        {
            try
            {
                CreateView(view, modelPath, plan);
                // The flag is set only after CreateView returns. Later front/base failures are
                // then not fatal because a base view already exists.
                if (view.Orientation?.ToLowerInvariant() == "front" ||
                    view.Type?.ToLowerInvariant() == "base")
                    frontViewCreated = true;
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine($"View creation failed for {view.Id}: {ex.Message}");
                createdViewIds.Add(view.Id);

                // Check if this is a critical view that cannot proceed without
                if ((view.Orientation?.ToLowerInvariant() == "front" ||
                     view.Type?.ToLowerInvariant() == "base") && !frontViewCreated)
                {
                    throw new InvalidOperationException(
                        $"Critical: Front view creation failed. Cannot proceed without base view. Error: {ex.Message}");
                }
                // RECOVERY: a failed projected view is attempted again as a base view.
                if (view.Type?.ToLowerInvariant() == "projected")
                {
                    try
                    {
                        PluginLog.WriteLine($"[DrawAI] Recovery: attempting {view.Id} as base view...");
                        // Only these fields are copied into the replacement plan. Any other
                        // ViewPlan settings of the failed projected view are not carried into the
                        // base-view attempt.
                        var baseView = new ViewPlan
                        {
                            Id = view.Id,
                            Type = "base",
                            Orientation = view.Orientation,
                            PositionX = view.PositionX,
                            PositionY = view.PositionY,
                            DisplayStyle = view.DisplayStyle,
                            ScaleOverride = view.ScaleOverride,
                        };
                        CreateView(baseView, modelPath, plan);
                        createdViewIds.Remove(view.Id);
                        PluginLog.WriteLine($"[DrawAI] Recovery: {view.Id} created as base view (OK)");
                    }
                    catch
                    {
                        // Still failed — flag for review
                        NeedsHumanReview.Add(new UncertainItem
                        {
                            ItemType = "view",
                            ItemId = view.Id,
                            Reason = "View creation failed after recovery attempt. Add manually.",
                            Confidence = 0.0
                        });
                    }
                }
                else if (view.Type?.ToLowerInvariant() == "section" ||
                         view.Type?.ToLowerInvariant() == "detail")
                {
                    NeedsHumanReview.Add(new UncertainItem
                    {
                        ItemType = "view",
                        ItemId = view.Id,
                        Reason = $"{view.Type} view failed to create. Add manually.",
                        Confidence = 0.0
                    });
                }
            }
        }

        // ===========================================================
        // POST-CREATION ARRANGEMENT: re-space the views once all are created.
        // ===========================================================
        ArrangeViewsPostPlacement();

        // The forced rebuild runs after arrangement so the new view positions are regenerated
        // before anything is counted or dimensioned.
        _drawModel.ForceRebuild3(true);

        // Reconcile: plan says N views, actual created = ?
        var missing = new List<string>();
        // A planned view counts as created only if its Id is a key in _createdViews. The view's
        // own success flag plays no part.
        foreach (var vp in plan.Views)
            if (!_createdViews.ContainsKey(vp.Id))
                missing.Add($"{vp.Id}({vp.Orientation}/{vp.Type})");

        if (missing.Count > 0)
        {
            PluginLog.WriteLine($"[DrawAI] VIEW RECONCILIATION: {plan.Views.Count} view(s) planned but only " +
                $"{_createdViews.Count} created. MISSING: {string.Join(", ", missing)}. " +
                $"Failed during creation: [{string.Join(", ", createdViewIds)}]");
            // Record it as a needs-review so the verdict reflects reality.
            foreach (var vp in plan.Views)
            {
                if (_createdViews.ContainsKey(vp.Id)) continue;
                // Views already flagged during creation are skipped so the same view does not
                // appear twice in NeedsHumanReview.
                if (NeedsHumanReview.Exists(u => u.ItemId == vp.Id && u.ItemType == "view")) continue;
                NeedsHumanReview.Add(new UncertainItem
                {
                    ItemType = "view", ItemId = vp.Id,
                    Reason = $"Planned {vp.Orientation} ({vp.Type}) view was never created. Add it manually before release.",
                    Confidence = 0.0
                });
            }
        }
        else
        {
            PluginLog.WriteLine($"[DrawAI] View reconciliation OK: all {plan.Views.Count} planned view(s) created.");
        }

        return _drawDoc;
    }

    /// <summary>
    /// Places the planned dimensions, annotations and notes on the created views and
    /// records for every planned dimension whether it really appeared and where.
    /// Without planned dimensions the native model-dimension import fills the gap.
    /// </summary>
    public void ExecuteDimensionsAndAnnotations(DrawingPlan plan)
    {
        // _sourceModel is dereferenced without a check, so ExecuteViews must have run first in
        // this instance.
        string modelPath = _sourceModel.GetPathName();
        var prefs = PluginConfig.Load().Preferences;
        bool hasPlanDims = plan.Dimensions != null && plan.Dimensions.Count > 0;

        DimensionOutcomes.Clear();
        if (hasPlanDims)
        foreach (var dimPlan in plan.Dimensions)
        {
            IView plannedView = null;
            if (dimPlan.ViewId != null)
                _createdViews.TryGetValue(dimPlan.ViewId, out plannedView);

            // -1 marks an unknown count: the planned view does not exist, so a before/after
            // comparison is impossible.
            int annotationsBefore = plannedView != null ? CountViewAnnotations(plannedView) : -1;
            string failure = null;
            // Both placement side channels are cleared before each dimension so a diagnostic or
            // redirected view from the previous dimension cannot leak into this outcome.
            _lastPlacementDiagnostic = null;
            _lastPlacementView = null;

            try
            {
                PlaceDimension(dimPlan);
            }
            catch (Exception ex)
            {
                failure = "exception: " + ex.Message;
                PluginLog.WriteLine($"Dimension failed for {dimPlan.Id}: {ex.Message}");
            }

            // The placement routine may have annotated a different view than planned.
            bool placedInOtherView = failure == null && _lastPlacementView != null;
            // The after-count is taken only when the planned view was the target. If placement
            // moved to another view, this view's count says nothing.
            int annotationsAfter = !placedInOtherView && plannedView != null ? CountViewAnnotations(plannedView) : -1;

            // The cases are checked in order: redirected, no view, exception, count unknown, count
            // grew, count unchanged. Example: 12 annotations before and 13 after gives created. 12
            // and 12 gives dropped, with the routine's diagnostic or a generated reason.
            bool created;
            string detail;
            if (placedInOtherView)
            {
                created = true;
                detail = "created in '" + SafeViewName(_lastPlacementView) + "' — the planned view '" +
                    dimPlan.ViewId + "' does not project this measurement";
            }
            else if (plannedView == null)
            {
                created = false;
                detail = failure ?? "planned view '" + dimPlan.ViewId + "' was never created, so this dimension had nowhere to go";
            }
            else if (failure != null)
            {
                created = false;
                detail = failure;
            }
            else if (annotationsBefore < 0 || annotationsAfter < 0)
            {
                // Without counts, success is inferred only from the absence of a diagnostic from
                // the placement path.
                created = string.IsNullOrEmpty(_lastPlacementDiagnostic);
                detail = created ? "created (annotation count unavailable, no failure reported)" : _lastPlacementDiagnostic;
            }
            else if (annotationsAfter > annotationsBefore)
            {
                created = true;
                detail = "created";
            }
            else
            {
                created = false;
                detail = _lastPlacementDiagnostic ??
                    "no annotation appeared in view '" + SafeViewName(plannedView) +
                    "' and the placement path reported no reason (type=" + dimPlan.Type + ", " +
                    $"target={dimPlan.Target}, value={dimPlan.Value})";
            }

            DimensionOutcomes.Add(new DimensionOutcome
            {
                DimensionId = dimPlan.Id,
                Type = dimPlan.Type,
                Target = dimPlan.Target,
                ViewId = dimPlan.ViewId,
                ViewName = plannedView?.Name,
                Value = dimPlan.Value.GetValueOrDefault(),
                Created = created,
                Detail = detail
            });
        }

        if (hasPlanDims)
        {
            // Every planned dimension gets exactly one outcome, so created = total outcomes minus
            // dropped.
            var dropped = DimensionOutcomes.FindAll(o => !o.Created);
            if (dropped.Count > 0)
            {
                PluginLog.WriteLine($"[DrawAI] DIMENSION RECONCILIATION: {plan.Dimensions.Count} planned, " +
                    $"{DimensionOutcomes.Count - dropped.Count} created, {dropped.Count} DROPPED.");
                foreach (var outcome in dropped)
                {
                    PluginLog.WriteLine("[DrawAI]   DROPPED " + outcome.DimensionId + " type=" + outcome.Type + " " +
                        $"target={outcome.Target} value={outcome.Value} view={outcome.ViewName ?? outcome.ViewId}: {outcome.Detail}");
                }
            }
            else
            {
                PluginLog.WriteLine($"[DrawAI] Dimension reconciliation OK: all {plan.Dimensions.Count} " +
                    "planned dimension(s) created.");
            }
        }

        // Plan dimensions and native import are mutually exclusive. With plan dimensions, model
        // items and AutoDimension are never run, even if the preference is on.
        if (hasPlanDims)
        {
            PluginLog.WriteLine($"[DrawAI] Plan carries {plan.Dimensions.Count} dimension(s); " +
                "skipping native model-dim import / AutoDimension (plan is source of truth).");
        }
        else
        {
            PluginLog.WriteLine("[DrawAI] Plan carries no dimensions; running native import gap-filler.");
            InsertModelDimensions();
            TryInsertModelItems2();
            if (prefs.AutoDimension)
                AutoDimensionViews();
            else
                PluginLog.WriteLine("[DrawAI] AutoDimension disabled by user preference, skipping");
        }

        // plan.Annotations and plan.Notes are enumerated without a null check, so the plan must
        // supply them, even if empty. Each item's failure is logged and the loop continues.
        foreach (var annPlan in plan.Annotations)
        {
            try { PlaceAnnotation(annPlan); }
            catch (Exception ex)
            {
                PluginLog.WriteLine($"Annotation failed for {annPlan.Id}: {ex.Message}");
            }
        }

        PruneDuplicateDowelSymbols(plan);

        // An empty name activates the sheet itself rather than a view, so the notes that follow
        // are placed at sheet level.
        _drawDoc.ActivateView("");
        foreach (var notePlan in plan.Notes)
        {
            try { PlaceNote(notePlan); }
            catch (Exception ex)
            {
                PluginLog.WriteLine($"Note failed: {ex.Message}");
            }
        }

        // Overall dimensions and de-duplication run only in fallback mode. Plan-driven drawings
        // get exactly the planned set.
        if (!hasPlanDims)
        {
            EnsureOverallDimensions(false);
            DeduplicateFallbackDimensionsByIdentity();
        }

        if (prefs.AutoCenterlines)
            AutoInsertCenterlines();
        else
            PluginLog.WriteLine("[DrawAI] AutoCenterlines disabled by user preference, skipping");

        // Dimensions are arranged before the views are spaced again, and the views are arranged a
        // second time because new dimensions change their footprint.
        ArrangeDimensions();
        ArrangeViewsPostPlacement();
        ProcessUncertainItems(plan);

        // A bill of materials is inserted only when the source document is an assembly.
        if (_sourceModel.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY)
            InsertBomTable();

        // Extra sheets are built last, after sheet 1 is complete, because building them activates
        // each new sheet in turn.
        if (plan.Sheets != null && plan.Sheets.Count > 0)
            ExecuteAdditionalSheets(plan.Sheets, modelPath);

        _drawModel.ForceRebuild3(true);
    }

    private void ExecuteAdditionalSheets(List<SheetPlan> sheets, string modelPath)
    {
        foreach (var sheetPlan in sheets)
        {
            try
            {
                // A missing name comes from the zero-based index: SheetIndex 1 becomes "Sheet2".
                string sheetName = sheetPlan.SheetName ?? $"Sheet{sheetPlan.SheetIndex + 1}";
                string sheetSize = sheetPlan.SheetSize ?? "A3";
                // Sheet sizes come back in millimetres and are converted to the metres that
                // NewSheet3 takes. A size absent from SheetSizeMap still uses these dimensions but
                // the A3 paper enum.
                double sheetWidth = GetSheetWidth(sheetSize) / 1000d;
                double sheetHeight = GetSheetHeight(sheetSize) / 1000d;

                swDwgPaperSizes_e paperSize = swDwgPaperSizes_e.swDwgPaperA3size;
                if (SheetSizeMap.ContainsKey(sheetSize))
                    paperSize = SheetSizeMap[sheetSize];

                // NewSheet3 needs a format file to draw a border and title block. Reuse the
                // format Sheet 1 is using so every sheet in the package is dressed the same
                // way, and fall back to none only if that read-back fails.
                string formatPath = "";
                int templateIn = (int)swDwgTemplates_e.swDwgTemplateNone;
                try
                {
                    // The current sheet is read before any new sheet is activated. During the
                    // first iteration this is sheet 1. After that it is whichever extra sheet was
                    // activated last.
                    var firstSheetObj = (ISheet)_drawDoc.GetCurrentSheet();
                    formatPath = firstSheetObj?.GetTemplateName() ?? "";
                    if (!string.IsNullOrWhiteSpace(formatPath))
                        templateIn = (int)swDwgTemplates_e.swDwgTemplateCustom;
                }
                catch (Exception ex)
                {
                    PluginLog.WriteLine("[DrawAI] Could not read Sheet 1's format for reuse: " + ex.Message);
                }

                // Non-positive scale parts fall back to 1, so a missing scale becomes 1:1.
                bool sheetCreated = _drawDoc.NewSheet3(sheetName, (int)paperSize, templateIn,
                    sheetPlan.ScaleNumerator > 0 ? sheetPlan.ScaleNumerator : 1,
                    sheetPlan.ScaleDenominator > 0 ? sheetPlan.ScaleDenominator : 1,
                    true, formatPath, sheetWidth, sheetHeight, "");

                // If the custom format refused, retry with the built-in none place so
                // the sheet still exists rather than failing outright.
                if (!sheetCreated && templateIn != (int)swDwgTemplates_e.swDwgTemplateNone)
                {
                    PluginLog.WriteLine("[DrawAI] NewSheet3 with format '" + formatPath +
                        "' refused; retrying without a format.");
                    sheetCreated = _drawDoc.NewSheet3(sheetName, (int)paperSize,
                        (int)swDwgTemplates_e.swDwgTemplateNone,
                        sheetPlan.ScaleNumerator > 0 ? sheetPlan.ScaleNumerator : 1,
                        sheetPlan.ScaleDenominator > 0 ? sheetPlan.ScaleDenominator : 1,
                        true, "", sheetWidth, sheetHeight, "");
                }

                // A sheet that could not be created is skipped along with all its views,
                // dimensions and notes.
                if (!sheetCreated)
                {
                    PluginLog.WriteLine($"[DrawAI] Failed to create sheet '{sheetName}'");
                    continue;
                }

                // Activation puts the views created below onto this sheet.
                _drawDoc.ActivateSheet(sheetName);
                PluginLog.WriteLine($"[DrawAI] Created additional sheet '{sheetName}' ({sheetSize})");

                // Create views for this sheet
                var sheetPlanObj = new DrawingPlan
                {
                    ScaleNumerator = sheetPlan.ScaleNumerator > 0 ? sheetPlan.ScaleNumerator : 1,
                    ScaleDenominator = sheetPlan.ScaleDenominator > 0 ? sheetPlan.ScaleDenominator : 1,
                    SheetSize = sheetSize
                };

                int viewsCreated = 0;
                foreach (var viewPlan in sheetPlan.Views)
                {
                    try
                    {
                        CreateView(viewPlan, modelPath, sheetPlanObj);
                        viewsCreated++;
                    }
                    catch (Exception ex)
                    {
                        PluginLog.WriteLine($"[DrawAI] Sheet '{sheetName}' view '{viewPlan.Id}' " +
                            $"({viewPlan.Orientation}/{viewPlan.Type}) FAILED: {ex.GetType().Name}: {ex.Message}");
                    }
                }
                ArrangeViewsPostPlacement();

                // Insert model dimensions for new sheet
                if (sheetPlan.Dimensions == null || sheetPlan.Dimensions.Count == 0)
                {
                    InsertModelDimensions();
                }

                // Place sheet-specific dimensions
                int dimsPlaced = 0, dimsFailed = 0;
                if (sheetPlan.Dimensions != null)
                foreach (var dimPlan in sheetPlan.Dimensions)
                {
                    // Here a dimension counts as placed when PlaceDimension does not throw. Unlike
                    // sheet 1, no annotation count confirms it and no outcome is recorded.
                    try { PlaceDimension(dimPlan); dimsPlaced++; }
                    catch (Exception ex)
                    {
                        dimsFailed++;
                        PluginLog.WriteLine($"[DrawAI] Sheet '{sheetName}' dimension '{dimPlan.Id}' " +
                            $"(type={dimPlan.Type}, view={dimPlan.ViewId}) FAILED: {ex.GetType().Name}: {ex.Message}");
                    }
                }
                int annsPlaced = 0, annsFailed = 0;
                // sheetPlan.Annotations, Notes and Views are enumerated without null checks, so
                // each sheet plan must supply them.
                foreach (var annPlan in sheetPlan.Annotations)
                {
                    try { PlaceAnnotation(annPlan); annsPlaced++; }
                    catch (Exception ex)
                    {
                        annsFailed++;
                        PluginLog.WriteLine($"[DrawAI] Sheet '{sheetName}' annotation '{annPlan.Id}' " +
                            $"(type={annPlan.Type}, view={annPlan.ViewId}) FAILED: {ex.GetType().Name}: {ex.Message}");
                    }
                }
                foreach (var notePlan in sheetPlan.Notes)
                {
                    try { PlaceNote(notePlan); }
                    catch (Exception ex)
                    {
                        PluginLog.WriteLine($"[DrawAI] Sheet '{sheetName}' note FAILED: {ex.GetType().Name}: {ex.Message}");
                    }
                }

                // Per-sheet placement tally.
                PluginLog.WriteLine($"[DrawAI] Sheet '{sheetName}' complete: " +
                    $"views={viewsCreated}/{sheetPlan.Views.Count} created, " +
                    $"dims {dimsPlaced} placed / {dimsFailed} failed (planned {(sheetPlan.Dimensions?.Count ?? 0)}), " +
                    $"annotations {annsPlaced} placed / {annsFailed} failed " +
                    $"(planned {sheetPlan.Annotations.Count})");

                ArrangeDimensions();
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine($"[DrawAI] Additional sheet creation failed: {ex.Message}");
            }
        }

        // Activate Sheet 1
        try
        {
            // The first name that GetSheetNames returns is activated, which leaves the document
            // showing sheet 1. Any failure here is ignored.
            var sheetNames = (string[])_drawDoc.GetSheetNames();
            if (sheetNames != null && sheetNames.Length > 0)
                _drawDoc.ActivateSheet(sheetNames[0]);
        }
        catch { }
    }

    /// <summary>
    /// Priority for the self-correction pass: earlier entries run first.
    /// </summary>
    private static int CorrectionPriority(CorrectionAction c)
    {
        // A null correction or an unknown action name gets 99 and so comes after every listed
        // action.
        switch (c?.Action)
        {
            case "set_display_style": return 0;
            case "set_line_weight":   return 1;
            case "move_balloon":      return 2;
            case "move_hole_table":   return 3;
            case "move_view":         return 4;
            case "delete_dimension":  return 5;
            case "add_dimension":     return 6;
            case "move_dimension":    return 7;
            case "add_note":          return 8;
            case "delete_annotation": return 9;
            case "delete_view":       return 10;
            default:                  return 99;
        }
    }

    /// <summary>
    /// Review → correct → re-review until the drawing is accepted or the pass cap is hit.
    /// Returns how many corrective passes actually ran.
    /// </summary>
    public async Task<int> RunReviewLoopAsync(DrawingPlan plan, Services.CloudService cloudService,
                                              int maxPasses = 6, ModelData modelData = null)
    {
        int passesRun = 0;
        // -1 in the best trackers means no review has been seen yet.
        double bestCompleteness = -1;
        double bestScore = -1;
        int stalePasses = 0;
        bool triedEscalation = false;

        PluginLog.WriteLine($"[DrawAI] Review loop starting (cap = {maxPasses} pass(es)).");

        for (int pass = 0; pass < maxPasses; pass++)
        {
            // A null review ends the loop. Corrections already applied stay in place.
            var review = await cloudService.ReviewDrawingAsync(plan, modelData);
            if (review == null) break;

            // Improvement needs more than one point over the best so far. Best 70 then 71 is
            // stale, and 71.5 is improved. On the first pass the threshold is 0, so only a score
            // above 0 counts as improved.
            bool improved = review.Score > bestScore + 1;
            if (improved) stalePasses = 0;
            else stalePasses++;
            bestScore = Math.Max(bestScore, review.Score);
            LastReviewScore = review.Score;

            string verdict = review.Verdict ??
                (review.IsProductionAccepted ? "accepted" : "needs_work");
            // A contradiction is a rejected verdict or a model agreement of 40 or below. When
            // Verdict is null, it is derived from the production-accepted flag.
            bool contradiction = verdict.Equals("rejected", StringComparison.OrdinalIgnoreCase)
                              || review.ModelAgreement?.AgreementScore is double ag && ag <= 40;

            PluginLog.WriteLine(string.Format(
                "[DrawAI] Review pass {0}/{1}: score={2}, completeness={3:F0}%, verdict={4}",
                pass + 1, maxPasses, review.Score, review.CompletenessPercent, verdict));

            // Acceptance needs both the accepted flag and a score of at least 85. A high score
            // alone does not end the loop.
            if (review.IsProductionAccepted && review.Score >= 85)
            {
                PluginLog.WriteLine("[DrawAI] Drawing accepted by AI review.");
                break;
            }

            // A drop in coverage wins over a high score.
            double completenessNow = review.CompletenessPercent;
            // Coverage counts as dropped only when it falls more than 5 points below the best.
            // Best 80 and now 74 is a drop, but 75 is not, since 75 + 5 is not below 80.
            bool completenessDown  = bestCompleteness >= 0 && completenessNow + 5 < bestCompleteness;
            bestCompleteness = Math.Max(bestCompleteness, completenessNow);
            PluginLog.WriteLine($"[DrawAI] Review pass {pass+1}: score={review.Score}, completeness={completenessNow:F0}% verdict={review.Verdict}");

            if (passesRun >= maxPasses) break;

            // Re-review once the corrections stop moving the score — either a clear
            // contradiction, or two rounds of corrections that improved nothing.
            bool needsRereview = contradiction
                              || (stalePasses >= 2 && bestScore >= 0)
                              || completenessDown;
            if (needsRereview)
            {
                PluginLog.WriteLine($"[DrawAI] Correcting before re-review (stale={stalePasses}, contradiction={contradiction}, completenessDn={completenessDown}).");
            }

            // When improvement has stalled for two consecutive passes, try one deeper
            // reasoning level.
            bool stuck = !improved && bestScore >= 0 && stalePasses >= 2;
            Services.ReasoningLevel? pinned = null;
            if (stuck && !triedEscalation)
            {
                triedEscalation = true;
                var cur = LearningService.Instance.SelectReasoningLevel(review.Score);
                var stronger = cur switch
                {
                    Services.ReasoningLevel.Light => Services.ReasoningLevel.Standard,
                    Services.ReasoningLevel.Standard => Services.ReasoningLevel.Deep,
                    _ => (Services.ReasoningLevel?)null,
                };
                if (stronger.HasValue)
                {
                    pinned = stronger;
                    PluginLog.WriteLine($"[DrawAI] Stalled at score {bestScore} — escalating reasoning {cur} → {stronger}.");
                }
            }

            var correction = await cloudService.CorrectDrawingAsync(plan, review, pin: pinned);
            if (correction == null) break;

            bool resolved = ApplyCorrections(plan, correction);
            // When ApplyCorrections reports false, the loop returns at once with the passes
            // counted so far. The current pass is not counted.
            if (!resolved) return passesRun;

            passesRun++;
            PluginLog.WriteLine($"[DrawAI] Applied corrections (pass {passesRun}).");

            // Re-review whenever the previous one was not clean enough: a missing
            // dimension, a weak review verdict, or a correction pass with work in it.
            needsRereview = review.MissingCriticalDimensions.Count > 0
                         || review.Verdict == "needs_work"
                         || review.Verdict == "rejected"
                         || (correction.Actions?.Count ?? 0) > 0
                         || new[] { correction.Add, correction.Modify, correction.Move,
                                     correction.Delete, correction.Annotation, correction.AddNote }
                                .Any(list => (list?.Count ?? 0) > 0);

            if (!needsRereview || passesRun >= maxPasses) break;
        }

        // The count covers correction passes only. The number of reviews can be one higher, since
        // a review that accepts or fails ends the loop before any correction.
        return passesRun;
    }

    private void ProcessUncertainItems(DrawingPlan plan)
    {
        // Process uncertain items with fallback rules
        if (plan.UncertainItems == null || plan.UncertainItems.Count == 0)
            return;

        foreach (var item in plan.UncertainItems)
        {
            // Confidence falls into three bands: below CONFIDENCE_THRESHOLD goes to the rule
            // fallback, below 0.8 is flagged as it stands, and 0.8 or more is accepted silently.
            // If the threshold is 0.8 or higher, the middle band is empty.
            if (item.Confidence < CONFIDENCE_THRESHOLD)
            {
                // Low confidence: apply rule engine fallback
                ApplyRuleEngineFallback(item, plan);
            }
            else if (item.Confidence < 0.8) // Medium confidence: flag for human review
            {
                NeedsHumanReview.Add(item);
                PluginLog.WriteLine($"[DrawAI] Flagged for review: {item.ItemType}/{item.ItemId} " +
                    $"(confidence={item.Confidence:F2}, reason={item.Reason})");
            }
            // High confidence (>= 0.8): accept as-is
        }

        // The total also includes items added earlier in the run, such as failed views, because
        // NeedsHumanReview is not cleared here.
        if (NeedsHumanReview.Count > 0)
            PluginLog.WriteLine($"[DrawAI] {NeedsHumanReview.Count} items need human review");
    }

    private void ApplyRuleEngineFallback(UncertainItem item, DrawingPlan plan)
    {
        // Apply template-based fallback for uncertain items
        try
        {
            // The item type is compared in lower case, so "Dimension" and "dimension" take the
            // same path. A null type falls to the default branch.
            switch (item.ItemType?.ToLowerInvariant())
            {
                case "dimension":
                    // Flag the uncertain dimension for manual addition
                    PluginLog.WriteLine($"[DrawAI] Rule fallback: removing uncertain dim {item.ItemId}");
                    // A new item is added rather than the original, so the reason shown to the
                    // reviewer states the low confidence. The drawing itself is not changed here.
                    NeedsHumanReview.Add(new UncertainItem
                    {
                        ItemType = item.ItemType,
                        ItemId = item.ItemId,
                        Reason = $"AI confidence too low ({item.Confidence:F2}). Please add manually.",
                        Confidence = item.Confidence
                    });
                    break;

                case "annotation":
                    // Flag the uncertain annotation for manual addition
                    PluginLog.WriteLine($"[DrawAI] Rule fallback: skipping uncertain annotation {item.ItemId}");
                    NeedsHumanReview.Add(new UncertainItem
                    {
                        ItemType = item.ItemType,
                        ItemId = item.ItemId,
                        Reason = $"AI confidence too low ({item.Confidence:F2}). Please add manually.",
                        Confidence = item.Confidence
                    });
                    break;

                case "view":
                    // Views need human review — don't auto-remove
                    NeedsHumanReview.Add(new UncertainItem
                    {
                        ItemType = item.ItemType,
                        ItemId = item.ItemId,
                        Reason = $"View placement uncertain ({item.Confidence:F2}). Verify position.",
                        Confidence = item.Confidence
                    });
                    break;

                default:
                    // Unknown types are added unchanged, with their original reason.
                    NeedsHumanReview.Add(item);
                    break;
            }
        }
        catch (Exception ex)
        {
            PluginLog.WriteLine($"[DrawAI] Rule fallback error: {ex.Message}");
            // On any error the original item is still recorded, so a failing fallback never drops
            // an uncertain item from review.
            NeedsHumanReview.Add(item);
        }
    }
}
