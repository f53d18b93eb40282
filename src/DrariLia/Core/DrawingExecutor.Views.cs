using System;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using DrariLia.Models;

namespace DrariLia.Core
{
    public partial class DrawingExecutor
    {
        private void CreateView(ViewPlan viewPlan, string modelPath, DrawingPlan plan)
        {
            IView createdView = null;
            // The plan holds millimetres and the API takes sheet metres. Example: 150 mm becomes
            // 0.15.
            double posX = viewPlan.PositionX / 1000.0;
            double posY = viewPlan.PositionY / 1000.0;

            string viewType = viewPlan.Type;
            // A null orientation is treated as empty. Any orientation containing "iso" is built as
            // an independent model view, even if planned as projected. wantsIso is kept so that
            // later steps skip the pictorial warning and record the name in _isoViewNames.
            bool wantsIso = (viewPlan.Orientation ?? "").ToLowerInvariant().Contains("iso");
            if (wantsIso && viewType != "base")
            {
                PluginLog.WriteLine("[DrawAI] View " + viewPlan.Id + ": iso orientation planned as '" + viewType + "', forcing base model view creation");
                viewType = "base";
            }

            switch (viewType)
            {
                case "base":
                    if (string.Equals(viewPlan.Orientation, "flat_pattern", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            // The exception is caught so that a throw and a null return both go
                            // through the same null check below.
                            createdView = _drawDoc.CreateFlatPatternViewFromModelView3(modelPath, "", posX, posY, 0, false, false);
                        }
                        catch (Exception ex)
                        {
                            PluginLog.WriteLine("[DrawAI] CreateFlatPatternViewFromModelView3 threw: " + ex.Message);
                        }
                        if (createdView == null)
                        {
                            PluginLog.WriteLine("[DrawAI] View " + viewPlan.Id + ": SolidWorks could not create a flat-pattern view (no Flat-Pattern feature, or the part is not sheet metal). View skipped.");
                            NeedsHumanReview.Add(new UncertainItem
                            {
                                ItemType = "view",
                                ItemId = viewPlan.Id,
                                Confidence = 0.3,
                                Reason = "FLAT PATTERN view could not be created by SolidWorks."
                            });
                            // Returns without throwing, so the drawing continues. The view is
                            // never registered, so any child naming it is built as an independent
                            // view or skipped.
                            return;
                        }
                        PluginLog.WriteLine("[DrawAI] Flat-pattern view '" + SafeViewName(createdView) + "' created for " + viewPlan.Id + ".");
                        break;
                    }
                    string orientationName = GetViewName(viewPlan.Orientation);
                    createdView = _drawDoc.CreateDrawViewFromModelView3(modelPath, orientationName, posX, posY, 0);

                    // The alternate names are tried only for exactly "isometric" or
                    // "iso_top_right" (case-sensitive). Other orientations containing "iso", which
                    // are forced to base above, get no alternates.
                    if ((viewPlan.Orientation == "isometric" || viewPlan.Orientation == "iso_top_right") && createdView == null)
                    {
                        string[] altIsoNames = new[] { "*Isometric", "*Trimetric", "*Dimetric" };
                        foreach (string alt in altIsoNames)
                        {
                            // Skips the name that the first attempt already used.
                            if (alt == orientationName)
                                continue;
                            createdView = _drawDoc.CreateDrawViewFromModelView3(modelPath, alt, posX, posY, 0);
                            if (createdView != null)
                            {
                                PluginLog.WriteLine("[DrawAI] Isometric view created using alternate name '" + alt + "'");
                                break;
                            }
                        }
                    }
                    break;

                case "projected":
                    // A missing or unknown parent does not fail the view. It falls back to an
                    // independent view with the same orientation name.
                    if (viewPlan.ParentViewId != null && _createdViews.ContainsKey(viewPlan.ParentViewId))
                    {
                        IView parentView = _createdViews[viewPlan.ParentViewId];
                        // CreateUnfoldedViewAt3 unfolds from the selected view, so the parent must
                        // be selected first.
                        _drawModel.Extension.SelectByID2(parentView.Name, "DRAWINGVIEW", 0, 0, 0, false, 0, null, 0);

                        double hintX;
                        double hintY;
                        AxialDropHint(parentView, posX, posY, out hintX, out hintY);
                        createdView = _drawDoc.CreateUnfoldedViewAt3(hintX, hintY, 0, false);
                        if (createdView == null)
                        {
                            PluginLog.WriteLine("[DrawAI] CreateUnfoldedViewAt3 (aligned) failed for " + viewPlan.Id + ", trying with NotAligned=true...");
                            // The parent is selected again so the second attempt starts from the
                            // same selection as the first.
                            _drawModel.Extension.SelectByID2(parentView.Name, "DRAWINGVIEW", 0, 0, 0, false, 0, null, 0);
                            createdView = _drawDoc.CreateUnfoldedViewAt3(hintX, hintY, 0, true);
                        }
                        if (createdView == null)
                        {
                            PluginLog.WriteLine("[DrawAI] All projected view methods failed for " + viewPlan.Id + ", falling back to independent view");
                            createdView = _drawDoc.CreateDrawViewFromModelView3(modelPath, GetViewName(viewPlan.Orientation), posX, posY, 0);
                        }
                    }
                    else
                    {
                        PluginLog.WriteLine("[DrawAI] View " + viewPlan.Id + " (" + viewPlan.Orientation + ") is 'projected' but its parent '" +
                            (viewPlan.ParentViewId ?? "(none)") + "' does not exist yet — created as an independent named view instead.");
                        createdView = _drawDoc.CreateDrawViewFromModelView3(modelPath, GetViewName(viewPlan.Orientation), posX, posY, 0);
                    }
                    break;

                case "section":
                    createdView = CreateSectionView(viewPlan, modelPath);
                    break;

                case "detail":
                    createdView = CreateDetailView(viewPlan, modelPath);
                    break;

                case "auxiliary":
                    createdView = CreateAuxiliaryView(viewPlan);
                    break;

                // An unknown type leaves createdView null, which throws below.
                default:
                    break;
            }

            if (createdView != null)
            {
                // The override is a ratio used as override:1. Example: 0.5 pins the ratio {0.5,
                // 1}.
                if (viewPlan.ScaleOverride.HasValue && viewPlan.ScaleOverride.Value > 0.0)
                {
                    PinViewScale(createdView, viewPlan.ScaleOverride.Value, 1.0);
                }
                else if (plan != null)
                {
                    // A non-positive part of the plan scale becomes 1. Example: 0:2 is pinned as
                    // 1:2.
                    double vSn = plan.ScaleNumerator > 0 ? plan.ScaleNumerator : 1.0;
                    double vSd = plan.ScaleDenominator > 0 ? plan.ScaleDenominator : 1.0;
                    PinViewScale(createdView, vSn, vSd);
                }
                else
                {
                    PluginLog.WriteLine("[DrawAI] View " + viewPlan.Id +
                        ": no plan context (secondary sheet) — inheriting sheet scale.");
                }
                SetViewDisplayStyle(createdView, viewPlan.DisplayStyle);
                ApplyViewConfiguration(createdView, viewPlan);
                // Runs after the scale and configuration are set, because both change the outline
                // that the centre is measured from.
                AlignViewToPlannedCentre(createdView, viewPlan);
                // Registered only after success. Later projected, section and detail views look
                // their parent up here, so a parent must be planned before its children. A
                // repeated Id overwrites the earlier entry.
                _createdViews[viewPlan.Id] = createdView;

                // Warns only for projected views that were not meant to be pictorial.
                if (!wantsIso && viewType == "projected" && IsPictorialProjection(createdView))
                {
                    PluginLog.WriteLine("[DrawAI] WARNING: view " + viewPlan.Id + " ('" + viewPlan.Orientation + "', '" + SafeViewName(createdView) +
                        "') was created as a PICTORIAL/isometric projection rather than a flat one. It shows holes as ellipses, so any hole dimension planned for it cannot attach and will be dropped. " +
                        "This happens when the drop hint is diagonal from the parent view (see AxialDropHint).");
                }

                // Keyed by the SolidWorks view name. A view with an empty name or orientation is
                // not recorded.
                if (!string.IsNullOrEmpty(createdView.Name) && !string.IsNullOrEmpty(viewPlan.Orientation))
                {
                    _planOrientationByViewName[createdView.Name] = viewPlan.Orientation;
                }

                if (wantsIso)
                    _isoViewNames.Add(createdView.Name);
            }
            else
            {
                // Every null result ends here, including section and detail views skipped for
                // missing data. A failed flat pattern returns earlier and does not throw.
                throw new InvalidOperationException("View '" + viewPlan.Id + "' (type=" + viewPlan.Type + ", orientation=" + viewPlan.Orientation + ") returned null from SolidWorks API. The view could not be placed on the drawing.");
            }
        }

        /// <summary>
        /// True when the drawn view is a pictorial (isometric) projection rather than
        /// an orthographic one.
        ///
        /// A pictorial view shows holes as ellipses, so hole dimensions planned for it
        /// cannot attach.
        ///
        /// An orthographic projection's view axes each lie along (close to) a model axis, so
        /// a row of its rotation matrix has one dominant component and the other two small.
        /// A pictorial view mixes all three model axes into every view axis.
        /// </summary>
        private bool IsPictorialProjection(IView view)
        {
            double[] rows = ViewInPlaneRows(view);
            // With no rows the view is treated as flat, so no warning is logged.
            if (rows == null || rows.Length < 6) return false;

            // k takes the values 0 and 3, checking the view's x row and then its y row. Either row
            // failing is enough.
            for (int k = 0; k <= 3; k += 3)
            {
                // An orthographic row such as (1,0,0) passes. The rows of an isometric view have
                // components near 0.58 to 0.82, all below 0.9. The 0.9 limit tolerates an axis
                // tilted by up to about 26 degrees.
                double maxComponent = Math.Max(Math.Abs(rows[k]), Math.Max(Math.Abs(rows[k + 1]), Math.Abs(rows[k + 2])));
                // Not a single-axis projection. Allow a little slack
                // for genuine orthographic views of non-axis-aligned parts.
                if (maxComponent < 0.9) return true;
            }
            return false;
        }

        /// <summary>
        /// Make SolidWorks' automatic projection choice follow the plan.
        ///
        /// "Projected" views do not get an independent direction: they are built by dragging a
        /// new view off an existing one, and the hint position we pass decides which way.
        /// A diagonal hint makes SolidWorks build a pictorial view instead of a flat one.
        ///
        /// CreateUnfoldedViewAt3 measures the hint from the CENTRE of the parent view's outline.
        /// The projection direction is the dominant axis of (plan hint - parent outline centre),
        /// and the hint is snapped onto that axis.
        /// </summary>
        private void AxialDropHint(IView parentView, double plannedX, double plannedY, out double hintX, out double hintY)
        {
            // The outputs start as the planned point, so an early return or a caught exception
            // leaves the plan position unchanged.
            hintX = plannedX;
            hintY = plannedY;

            try
            {
                double[] outline = parentView != null ? parentView.GetOutline() as double[] : null;
                if (outline == null || outline.Length < 4) return;

                double cx = (outline[0] + outline[2]) / 2.0;
                double cy = (outline[1] + outline[3]) / 2.0;

                double dx = plannedX - cx;
                double dy = plannedY - cy;

                // A hint exactly on the parent centre gives no direction, so it is passed through
                // unchanged.
                if (Math.Abs(dx) < 1e-9 && Math.Abs(dy) < 1e-9) return;

                // A tie goes horizontal. Example: parent centre (0.20,0.15) m and planned
                // (0.35,0.18) m give dx=0.15 and dy=0.03, so the hint becomes (0.35,0.15) and the
                // drop is straight right.
                if (Math.Abs(dx) >= Math.Abs(dy))
                {
                    hintX = plannedX;
                    hintY = cy;
                }
                else
                {
                    hintX = cx;
                    hintY = plannedY;
                }

                if (Math.Abs(hintX - plannedX) > 1e-6 || Math.Abs(hintY - plannedY) > 1e-6)
                {
                    PluginLog.WriteLine("[DrawAI] Projection hint snapped to the parent's axis: " +
                        string.Format("({0:F1},{1:F1}) -> ", plannedX * 1000.0, plannedY * 1000.0) +
                        string.Format("({0:F1},{1:F1})mm, relative to ", hintX * 1000.0, hintY * 1000.0) +
                        "'" + SafeViewName(parentView) + "' centred at " + string.Format("({0:F1},{1:F1})mm. A ", cx * 1000.0, cy * 1000.0) +
                        "diagonal drop hint makes SolidWorks build an ISOMETRIC view instead of a flat one, which shows holes as ellipses and so cannot carry their dimensions.");
                }
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] AxialDropHint failed: " + ex.Message);
            }
        }

        private void AlignViewToPlannedCentre(IView view, ViewPlan viewPlan)
        {
            if (view == null || viewPlan == null)
                return;
            // A planned position of exactly (0,0) means "no position", so a view planned at the
            // sheet origin is never moved.
            if (Math.Abs(viewPlan.PositionX) < 1e-9 && Math.Abs(viewPlan.PositionY) < 1e-9)
                return;

            try
            {
                double targetX = viewPlan.PositionX / 1000.0;
                double targetY = viewPlan.PositionY / 1000.0;

                // Two passes: move the view, then verify the result.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    // Both values are read again on each pass, because the move in pass 0 changes
                    // them and pass 1 must measure the result.
                    double[] position = (double[])view.Position;
                    double[] outline = (double[])view.GetOutline();
                    if (position == null || position.Length < 2 || outline == null || outline.Length < 4)
                        return;

                    double centerX = (outline[0] + outline[2]) / 2.0;
                    double centerY = (outline[1] + outline[3]) / 2.0;
                    double errX = targetX - centerX;
                    double errY = targetY - centerY;
                    double errLen = Math.Sqrt(errX * errX + errY * errY);

                    if (errLen <= VIEW_POSITION_TOL_M)
                    {
                        if (attempt > 0)
                            PluginLog.WriteLine("[DrawAI] View " + viewPlan.Id + ": centred on plan position " +
                                string.Format("({0:F1},{1:F1})mm", viewPlan.PositionX, viewPlan.PositionY));
                        return;
                    }

                    if (attempt == 0)
                    {
                        PluginLog.WriteLine("[DrawAI] View " + viewPlan.Id + ": drawn centre " +
                            string.Format("({0:F1},{1:F1})mm differs from planned ", centerX * 1000.0, centerY * 1000.0) +
                            string.Format("({0:F1},{1:F1})mm — ", viewPlan.PositionX, viewPlan.PositionY) +
                            string.Format("correcting by ({0:F1},{1:F1})mm", errX * 1000.0, errY * 1000.0));
                        // Position is the view origin, which need not be the outline centre.
                        // Shifting the origin by the error shifts the centre by the same amount.
                        // Example: centre x 190 mm, target 200 mm, origin 185 mm gives a new
                        // origin of 195 mm.
                        view.Position = new double[] { position[0] + errX, position[1] + errY };
                    }
                    else
                    {
                        // There is no third attempt. A residual after one correction is only
                        // logged and sent for review.
                        PluginLog.WriteLine("[DrawAI] View " + viewPlan.Id + ": position could not be honoured — " +
                            string.Format("residual ({0:F1},{1:F1})mm after correction ", errX * 1000.0, errY * 1000.0) +
                            "(type=" + viewPlan.Type + ", orientation=" + viewPlan.Orientation + ")");
                        NeedsHumanReview.Add(new UncertainItem
                        {
                            ItemType = "view",
                            ItemId = view.Name,
                            Reason = string.Format("View sits {0:F0}mm from its ", errLen * 1000.0) +
                                "planned position; SolidWorks constrained the move (aligned projection). Check spacing and projection side.",
                            Confidence = 0.4
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("AlignViewToPlannedCentre failed for " + viewPlan.Id + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Pins a placed view to an explicit scale instead of inheriting the sheet scale.
        ///
        /// A single-sheet drawing has one scale and it lives on the sheet, so every view
        /// shows UseSheetScale=true. The placement check only measures geometry once a view
        /// carries a custom scale, so each view is given the plan's scale explicitly.
        /// If SolidWorks does not accept the custom scale, the view falls back to the
        /// sheet scale.
        /// </summary>
        private void PinViewScale(IView view, double scaleNum, double scaleDen)
        {
            // A non-positive numerator or denominator leaves the view's scale untouched.
            if (view == null || scaleNum <= 0.0 || scaleDen <= 0.0) return;

            double target = scaleNum / scaleDen;
            try
            {
                // The sheet scale is switched off before the ratio is written, so that the view
                // uses its own ratio.
                view.UseSheetScale = 0;
                view.ScaleRatio = new double[] { scaleNum, scaleDen };

                // Rebuild so the read-back reflects what SolidWorks kept. A failed rebuild is
                // ignored, and the check below decides.
                try { _drawModel.EditRebuild3(); } catch { }

                double[] actual = view.ScaleRatio as double[];
                // The ratios are compared as quotients, so a stored 2:4 satisfies a requested 1:2
                // (tolerance 1e-6).
                if (actual != null && actual.Length >= 2 && actual[1] > 0.0 && Math.Abs(actual[0] / actual[1] - target) < 1e-6)
                {
                    PluginLog.WriteLine("[DrawAI] View '" + view.Name + "' scale pinned to " + scaleNum + ":" + scaleDen);
                    return;
                }

                // SolidWorks refused the custom scale. Fall back to inheriting the sheet
                // scale and say so.
                view.UseSheetScale = 1;
                try { _drawModel.EditRebuild3(); } catch { }
                PluginLog.WriteLine("[DrawAI] View '" + view.Name + "' custom scale did not stick; falling back to sheet scale inheritance (sheet scale is locked to plan scale).");
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] PinViewScale failed for '" + (view != null ? view.Name : null) + "': " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes a sketch segment that was used to build a section view and then
        /// abandoned. SolidWorks leaves these behind as real line segments on the
        /// sheet. Called once the outcome of a view build is known, so it never deletes
        /// anything the view actually owns.
        /// </summary>
        private void DeleteSketchSegment(ISketchSegment segment, string why)
        {
            if (segment == null) return;
            try
            {
                // The selection is cleared before and after, so that Select4(false) selects only
                // this segment and nothing stays selected for the next operation.
                _drawModel.ClearSelection2(true);
                bool selected = segment.Select4(false, null);
                // Deletion is attempted only when the selection succeeded.
                bool deleted = selected && _drawModel.Extension.DeleteSelection2((int)swDeleteSelectionOptions_e.swDelete_Absorbed);
                if (deleted)
                    PluginLog.WriteLine("[DrawAI] Removed leftover section line (" + why + ").");
                else
                    PluginLog.WriteLine("[DrawAI] Leftover section line could NOT be removed (" + why + ") — it will appear on the sheet as a stray line.");
                _drawModel.ClearSelection2(true);
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] DeleteSketchSegment failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Counts the sketch segments that already exist in the active sketch BEFORE a
        /// section's cut line is drawn.
        ///
        /// A segment left behind by an earlier attempt is still a real line on the sheet,
        /// it is just not part of any view. Logging the count shows whether the sheet
        /// already carries line segments before the new cut line is added.
        /// </summary>
        private void LogPreExistingSketchSegments(string viewPlanId, string label)
        {
            try
            {
                _drawDoc.GetCurrentSheet();
                ISketch activeSketch = _drawModel.GetActiveSketch2() as ISketch;
                // With no active sketch nothing is logged.
                if (activeSketch == null) return;
                object[] segments = activeSketch.GetSketchSegments() as object[];
                if (segments != null && segments.Length > 0)
                {
                    PluginLog.WriteLine("[DrawAI] Section view '" + viewPlanId + "' (label '" + label + "'): " +
                        segments.Length + " sketch segment(s) ALREADY exist here before the cut line is drawn. " +
                        "These are leftovers from an earlier section attempt that could not be retracted, and they " +
                        "will appear on the sheet as stray lines with their own arrows/labels.");
                }
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] Pre-existing sketch segment check failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads back where SolidWorks actually placed the cut line, and compares it against
        /// the two spaces the drawing code works in.
        ///
        /// The write path adds the parent view's position to the planned coordinates, so a
        /// displacement equal to the parent's sheet centre is the difference between sheet
        /// space and view-local space. Rather than assuming, this logs both and names the
        /// one that matches what was intended.
        /// </summary>
        private void LogSketchLineActualPosition(ISketchSegment segment,
            double intendedStartX, double intendedStartY, double intendedEndX, double intendedEndY,
            double parentCentreX, double parentCentreY)
        {
            try
            {
                ISketchLine line = segment as ISketchLine;
                if (line == null)
                {
                    PluginLog.WriteLine("[DrawAI] Section line read-back unavailable: the segment is not an ISketchLine, so its space cannot be confirmed.");
                    return;
                }

                ISketchPoint start = line.GetStartPoint2() as ISketchPoint;
                ISketchPoint end = line.GetEndPoint2() as ISketchPoint;
                if (start == null || end == null)
                {
                    PluginLog.WriteLine("[DrawAI] Section line read-back unavailable: no sketch points.");
                    return;
                }

                // Error against each space. The write path adds the parent centre, so the two
                // expectations differ by exactly that centre.
                double dxSheet = (start.X - intendedStartX) * 1000.0;
                double dySheet = (start.Y - intendedStartY) * 1000.0;
                // Example: parent centre (0.20,0.10) and intended start (0.25,0.12) give a
                // view-local expectation of (0.05,0.02).
                double dxLocal = (start.X - (intendedStartX - parentCentreX)) * 1000.0;
                double dyLocal = (start.Y - (intendedStartY - parentCentreY)) * 1000.0;

                string verdict;
                // Tolerance 0.5 mm. Sheet space is tested first, so when the parent centre is
                // within 0.5 mm of the origin both spaces match and the sheet verdict wins.
                if (Math.Abs(dxSheet) < 0.5 && Math.Abs(dySheet) < 0.5)
                    verdict = "SHEET-ABSOLUTE (read-back matches intent; a displaced line on the sheet is NOT this coordinate transform)";
                else if (Math.Abs(dxLocal) < 0.5 && Math.Abs(dyLocal) < 0.5)
                    verdict = "VIEW-LOCAL (read-back is short by exactly the parent view position — the parentCentre term is being counted twice)";
                else
                    verdict = "UNEXPECTED (matches neither space; see the offsets)";

                PluginLog.WriteLine(
                    string.Format("[DrawAI] Section line read-back: actual ({0:F1},{1:F1})", start.X * 1000.0, start.Y * 1000.0) +
                    string.Format("->({0:F1},{1:F1})mm, ", end.X * 1000.0, end.Y * 1000.0) +
                    string.Format("intended ({0:F1},{1:F1})", intendedStartX * 1000.0, intendedStartY * 1000.0) +
                    string.Format("->({0:F1},{1:F1})mm, ", intendedEndX * 1000.0, intendedEndY * 1000.0) +
                    string.Format("delta=({0:F1},{1:F1})mm. Space looks {2}.", dxSheet, dySheet, verdict));
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] Section line read-back failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes a view by name, used to take back a view that produced no usable output.
        /// Returns false rather than throwing, because the caller should keep going.
        /// </summary>
        private bool DeleteViewByName(string viewName)
        {
            try
            {
                _drawModel.ClearSelection2(true);
                bool selected = _drawModel.Extension.SelectByID2(viewName, "DRAWINGVIEW", 0, 0, 0, false, 0, null, 0);
                // An empty or unknown name cannot be selected, so the method returns false.
                if (!selected) return false;
                bool deleted = _drawModel.Extension.DeleteSelection2((int)swDeleteSelectionOptions_e.swDelete_Absorbed);
                _drawModel.ClearSelection2(true);
                return deleted;
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] DeleteViewByName('" + viewName + "') failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// SolidWorks assigns section letters by its own counter, so the name it returns is
        /// the authoritative record of the label in use.
        /// </summary>
        /// <returns>The letter from a name like "SECTION A-A", or null if it is not a section name.</returns>
        private static string ParseSectionLabel(string viewName)
        {
            // A null or blank name gives null, which AcceptSectionView treats as no mismatch.
            if (string.IsNullOrWhiteSpace(viewName)) return null;
            // The pattern matches a letter, a hyphen and the same letter at the end, with optional
            // spaces. "SECTION b-B" gives "B". "SECTION A-B" and "DETAIL C" give null.
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(
                viewName, @"([A-Za-z])\s*-\s*\1\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.ToUpperInvariant() : null;
        }

        /// <summary>
        /// Reduction factor of a view: model-space lengths multiply by this to reach
        /// sheet space. A custom scale (1:4 -> 0.25) shrinks the geometry, so any check
        /// that compares drawing positions in millimetres must apply it.
        /// </summary>
        private double ViewScale(IView view)
        {
            try
            {
                // A view with its own scale uses its ratio. Otherwise the sheet scale is read from
                // GetProperties2, whose items 2 and 3 are the sheet scale's numerator and
                // denominator.
                double[] vr = view.ScaleRatio as double[];
                if (view.UseSheetScale == 0 && vr != null && vr.Length >= 2 && vr[1] != 0.0)
                    return vr[0] / vr[1];

                ISheet sh = _drawDoc.GetCurrentSheet() as ISheet;
                double[] props = sh != null ? sh.GetProperties2() as double[] : null;
                if (props != null && props.Length >= 4 && props[3] != 0.0)
                    return props[2] / props[3];

                // As a last resort the view's stored ratio is used, even when the view follows the
                // sheet.
                if (vr != null && vr.Length >= 2 && vr[1] != 0.0)
                    return vr[0] / vr[1];
            }
            catch
            {
            }
            // Any failure or zero denominator ends at 1.0, meaning no reduction.
            return 1.0;
        }

        /// <summary>
        /// True if at least one edge of the view has a mid-point inside its interior bounding box.
        /// SolidWorks will happily emit a section view from a cut plane that misses the model,
        /// in which case the "section" is just the uncut profile relabelled, with the
        /// step-depth callouts pointing at nothing.
        /// </summary>
        private bool ViewHasInteriorGeometry(IView view)
        {
            try
            {
                double[] outline = view.GetOutline() as double[];
                // Uncertain data keeps the view. Only a positive finding of no interior geometry
                // removes a section.
                if (outline == null || outline.Length < 4) return true;

                // The box is inset by 1.5 mm so that silhouette edges lying on the outline do not
                // count as interior. A 100 mm wide outline leaves a 97 mm band.
                double minX = Math.Min(outline[0], outline[2]) + 1.5e-3;
                double maxX = Math.Max(outline[0], outline[2]) - 1.5e-3;
                double minY = Math.Min(outline[1], outline[3]) + 1.5e-3;
                double maxY = Math.Max(outline[1], outline[3]) - 1.5e-3;
                // A view less than 3 mm across cannot be tested and is kept.
                if (maxX <= minX || maxY <= minY) return true;

                double[] rows = ViewInPlaneRows(view);
                double s = ViewScale(view);
                double[] origin = view.Position as double[];
                if (rows == null || origin == null || origin.Length < 2) return true;

                object[] edges = GetViewEdges(view);
                // No edges at all counts as no interior geometry, so the section is removed.
                if (edges == null || edges.Length == 0) return false;

                foreach (object edgeObj in edges)
                {
                    IEdge edge = edgeObj as IEdge;
                    if (edge == null) continue;

                    double[] mid = EdgeSamplePoint(edge);
                    if (mid == null) continue;

                    // Model-space mid-point -> view-local (in-plane rows) -> sheet space.
                    double lx = (rows[0] * mid[0] + rows[1] * mid[1] + rows[2] * mid[2]) * s;
                    double ly = (rows[3] * mid[0] + rows[4] * mid[1] + rows[5] * mid[2]) * s;
                    // Position is taken as the sheet location of the view's model origin, in
                    // metres.
                    double sx = lx + origin[0];
                    double sy = ly + origin[1];

                    // Strict bounds. One interior sample is enough to keep the view.
                    if (sx > minX && sx < maxX && sy > minY && sy < maxY) return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] ViewHasInteriorGeometry failed: " + ex.Message);
                // Failures keep the view.
                return true;
            }
        }

        /// <summary>
        /// Best-effort mid-point of a projected edge, in model space. Straight edges give the
        /// vertex midpoint; arcs and circles give their centre. Edges with neither
        /// return null and are skipped.
        /// </summary>
        private static double[] EdgeSamplePoint(IEdge edge)
        {
            try
            {
                ICurve curve = edge.GetCurve() as ICurve;
                if (curve == null) return null;

                // For an arc this is its centre, which does not lie on the arc itself.
                if (curve.IsCircle())
                {
                    double[] cp = curve.CircleParams as double[];
                    return (cp != null && cp.Length >= 3) ? new double[] { cp[0], cp[1], cp[2] } : null;
                }

                // Other curves use the midpoint of their end vertices, which may lie off the
                // curve. Closed curves without vertices return null.
                IVertex v1 = edge.GetStartVertex() as IVertex;
                IVertex v2 = edge.GetEndVertex() as IVertex;
                if (v1 == null || v2 == null) return null;

                double[] p1 = v1.GetPoint() as double[];
                double[] p2 = v2.GetPoint() as double[];
                if (p1 == null || p2 == null || p1.Length < 3 || p2.Length < 3) return null;

                return new double[]
                {
                    (p1[0] + p2[0]) / 2.0,
                    (p1[1] + p2[1]) / 2.0,
                    (p1[2] + p2[2]) / 2.0
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Accepts a created section view, or rejects it for a missing cut.
        /// When SolidWorks keeps its own letter counter the returned view's name may carry a different
        /// label from the one the plan requested. The plan and the review must name the cut that
        /// exists, not the one that was merely asked for.
        /// </summary>
        /// <returns>True if the view was kept; false if it was removed for having no geometry.</returns>
        private bool AcceptSectionView(IView sectionView, ViewPlan viewPlan, string requestedLabel)
        {
            string actualName = SafeViewName(sectionView);

            string assigned = ParseSectionLabel(actualName);
            if (!string.IsNullOrEmpty(assigned) &&
                !string.Equals(assigned, requestedLabel, StringComparison.OrdinalIgnoreCase))
            {
                PluginLog.WriteLine("[DrawAI] Section label mismatch: the plan asked for '" +
                    requestedLabel + "' but SolidWorks assigned '" + assigned + "' (view '" + actualName + "'). " +
                    "Adopting the assigned letter so the sheet, the plan and the review name the same cut.");

                // The plan is changed in place. Label is rewritten only when it was already set.
                viewPlan.SectionLine.Label = assigned;
                if (!string.IsNullOrEmpty(viewPlan.Label))
                    viewPlan.Label = "SECTION " + assigned + "-" + assigned;

                NeedsHumanReview.Add(new UncertainItem
                {
                    ItemType = "view",
                    ItemId = actualName,
                    Reason = "Section is labelled " + assigned + "-" + assigned + ", not the planned " + requestedLabel + "-" + requestedLabel +
                        ". SolidWorks keeps its own letter counter; check any note that names the cut.",
                    Confidence = 0.5
                });
            }

            // The label is adopted before the geometry check, so the plan keeps the new letter
            // even if the view is then removed.
            if (ViewHasInteriorGeometry(sectionView)) return true;

            PluginLog.WriteLine("[DrawAI] Section view '" + actualName + "' shows NO interior geometry — " +
                "the cut plane missed the material, so this is the uncut profile rather than a section. " +
                "Removing it instead of shipping a view that looks like a plain side view while carrying " +
                "step-depth callouts that point at nothing.");
            // A view that could not be removed is reported with confidence 0.
            if (!DeleteViewByName(actualName))
            {
                NeedsHumanReview.Add(new UncertainItem
                {
                    ItemType = "view",
                    ItemId = actualName,
                    Reason = "Section view shows no cut geometry (the cut plane missed the material) and could not be removed automatically. " +
                        "Delete it, or move the section line onto the features it should reveal.",
                    Confidence = 0.0
                });
            }
            return false;
        }

        private IView CreateSectionView(ViewPlan viewPlan, string modelPath)
        {
            // Returning null here makes CreateView throw for this view.
            if (viewPlan.SectionLine == null || viewPlan.ParentViewId == null)
            {
                PluginLog.WriteLine("[DrawAI] Section view '" + viewPlan.Id + "' skipped: missing SectionLine or ParentViewId");
                return null;
            }
            if (!_createdViews.ContainsKey(viewPlan.ParentViewId))
            {
                PluginLog.WriteLine("[DrawAI] Section view '" + viewPlan.Id + "' skipped: parent view '" + viewPlan.ParentViewId + "' not found");
                return null;
            }

            double posX = viewPlan.PositionX / 1000.0;
            double posY = viewPlan.PositionY / 1000.0;
            IView parentView = _createdViews[viewPlan.ParentViewId];
            // A null label falls back to "A". SolidWorks may still assign a different letter,
            // which AcceptSectionView adopts.
            string label = (viewPlan.SectionLine.Label ?? "A");

            // Any segment this method creates on the sheet must eventually either become
            // part of an accepted section view or be deleted. Leaving one behind draws a
            // real line segment on the sheet with no view attached, which reads as noise.
            ISketchSegment cutLineSegment = null;
            try
            {
                // The parent view is activated so the cut-line sketch belongs to that view.
                _drawDoc.ActivateView(parentView.Name);
                _drawModel.ClearSelection2(true);

                LogPreExistingSketchSegments(viewPlan.Id, label);

                double[] parentPos = (double[])parentView.Position;
                double parentCenterX = parentPos[0];
                double parentCenterY = parentPos[1];
                double pScale = ViewScale(parentView);

                // The plan holds the cut line in parent-view-centre-relative millimetres.
                // The drawing API works in sheet metres, so scale by the parent's reduction
                // factor and add the parent position.
                double sStartX = parentCenterX + (viewPlan.SectionLine.StartX / 1000.0) * pScale;
                // Example: parent at (0.20,0.15) m, pScale 0.5 and StartX -60 mm give sStartX =
                // 0.20 + (-0.06 x 0.5) = 0.17 m.
                double sStartY = parentCenterY + (viewPlan.SectionLine.StartY / 1000.0) * pScale;
                double sEndX = parentCenterX + (viewPlan.SectionLine.EndX / 1000.0) * pScale;
                double sEndY = parentCenterY + (viewPlan.SectionLine.EndY / 1000.0) * pScale;

                // Keep the cut inside the parent view's outline (plus a small margin). A cut
                // that then spans less than half the view would not cross the part.
                double[] parentOutline = (double[])parentView.GetOutline();
                // Each endpoint is clamped independently to the outline plus 5 mm, which can
                // shorten the line and change its angle.
                if (parentOutline != null && parentOutline.Length >= 4)
                {
                    double margin = 0.005;
                    double minX = Math.Min(parentOutline[0], parentOutline[2]) - margin;
                    double minY = Math.Min(parentOutline[1], parentOutline[3]) - margin;
                    double maxX = Math.Max(parentOutline[0], parentOutline[2]) + margin;
                    double maxY = Math.Max(parentOutline[1], parentOutline[3]) + margin;
                    sStartX = Math.Max(minX, Math.Min(sStartX, maxX));
                    sStartY = Math.Max(minY, Math.Min(sStartY, maxY));
                    sEndX = Math.Max(minX, Math.Min(sEndX, maxX));
                    sEndY = Math.Max(minY, Math.Min(sEndY, maxY));

                    double cutLength = Math.Sqrt((sEndX - sStartX) * (sEndX - sStartX) + (sEndY - sStartY) * (sEndY - sStartY));
                    // The shorter side of the padded outline is used. Example: an 80 mm tall view
                    // becomes a 90 mm span with the margin, so the cut must reach 45 mm.
                    double viewSpan = Math.Min(maxX - minX, maxY - minY);
                    if (cutLength < 0.5 * viewSpan)
                    {
                        PluginLog.WriteLine("[DrawAI] Section view '" + viewPlan.Id + "' skipped: after clamping to view '" + SafeViewName(parentView) +
                            "' the cut line spans only " +
                            string.Format("{0:F1}mm across a {1:F1}mm view, so it ", cutLength * 1000.0, viewSpan * 1000.0) +
                            "would not cross the part. The planned coordinates fall outside the parent view.");
                        // The line is not drawn yet, so the finally block has nothing to delete.
                        return null;
                    }
                }

                PluginLog.WriteLine(
                    string.Format("[DrawAI] Section line for '{0}': sheet coords ({1:F1},{2:F1})->({3:F1},{4:F1})mm, ", label,
                        sStartX * 1000.0, sStartY * 1000.0, sEndX * 1000.0, sEndY * 1000.0) +
                    string.Format("parentCenter=({0:F1},{1:F1})mm, scale={2:F3}",
                        parentCenterX * 1000.0, parentCenterY * 1000.0, pScale));

                // InsertSketch(true) opens the sketch here and closes it after the line is
                // created.
                _drawModel.SketchManager.InsertSketch(true);
                SketchSegment cutLine = _drawModel.SketchManager.CreateLine(
                    sStartX, sStartY, 0, sEndX, sEndY, 0);
                _drawModel.SketchManager.InsertSketch(true);
                // Recorded before the null check so that every later early return, and any
                // exception, reaches the finally block with the segment still set and deletes it.
                cutLineSegment = cutLine;
                if (cutLine == null)
                {
                    PluginLog.WriteLine("[DrawAI] Section view '" + viewPlan.Id + "': CreateLine returned nothing.");
                    return null;
                }

                // Read back where SolidWorks actually put the line, in both candidate spaces.
                LogSketchLineActualPosition(cutLineSegment,
                    sStartX, sStartY, sEndX, sEndY,
                    parentCenterX, parentCenterY);

                _drawModel.ClearSelection2(true);
                bool selected = false;
                try
                {
                    if (cutLineSegment != null)
                    {
                        selected = cutLineSegment.Select4(false, null);
                    }
                }
                catch (Exception selEx)
                {
                    PluginLog.WriteLine("[DrawAI] Section line select via ISketchSegment failed: " + selEx.Message);
                }

                // Runs only when the direct Select4 failed or threw.
                if (!selected)
                {
                    // Selecting by pick point is the positional, name-independent route:
                    // the midpoint is on the segment, so it identifies exactly this line.
                    selected = _drawModel.Extension.SelectByID2("", "SKETCHSEGMENT",
                        (sStartX + sEndX) / 2.0, (sStartY + sEndY) / 2.0, 0, false, 0, null, 0);
                }

                if (!selected)
                {
                    PluginLog.WriteLine("[DrawAI] Section view '" + viewPlan.Id + "': the cut line could not be selected, so CreateSectionViewAt5 was not called.");
                    return null;
                }

                IView sectionView = _drawDoc.CreateSectionViewAt5(
                    posX, posY, 0,
                    label,
                    0,
                    null, 0
                );

                if (sectionView == null)
                {
                    PluginLog.WriteLine("[DrawAI] Section view '" + label + "' could not be created (CreateSectionViewAt5 returned null).");
                    return null;
                }

                // Cleared the moment SolidWorks returns a view, because the line now belongs to
                // that view. This happens before AcceptSectionView, so a view rejected there is
                // removed through DeleteViewByName and not by the finally block.
                cutLineSegment = null;   // owned by the view now; never delete it

                if (!AcceptSectionView(sectionView, viewPlan, label))
                    return null;

                PluginLog.WriteLine("[DrawAI] Section view '" + SafeViewName(sectionView) + "' created successfully");
                return sectionView;
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] Section view creation exception: " + ex.Message);
            }
            finally
            {
                // Runs on every exit path. When cutLineSegment is null (the view was created, or
                // no line was drawn) DeleteSketchSegment does nothing.
                DeleteSketchSegment(cutLineSegment, "section '" + label + "' was not created");
            }
            return null;
        }

        private IView CreateDetailView(ViewPlan viewPlan, string modelPath)
        {
            if (viewPlan.DetailCircle == null || viewPlan.ParentViewId == null)
                return null;
            if (!_createdViews.ContainsKey(viewPlan.ParentViewId))
                return null;

            double posX = viewPlan.PositionX / 1000.0;
            double posY = viewPlan.PositionY / 1000.0;
            IView parentView = _createdViews[viewPlan.ParentViewId];
            string label = viewPlan.DetailCircle.Label ?? "B";

            try
            {
                _drawDoc.ActivateView(parentView.Name);

                // Plan millimetres converted to metres. The circle is sketched while the parent
                // view is active.
                double circCx = viewPlan.DetailCircle.CenterX / 1000.0;
                double circCy = viewPlan.DetailCircle.CenterY / 1000.0;
                double circRad = viewPlan.DetailCircle.Radius / 1000.0;
                double detScale = viewPlan.DetailCircle.Scale;

                // The detail boundary is a circle sketched inside the parent view.
                _drawModel.SketchManager.InsertSketch(true);
                SketchSegment boundary = _drawModel.SketchManager.CreateCircle(circCx, circCy, 0, circCx + circRad, circCy, 0);
                _drawModel.SketchManager.InsertSketch(true);

                _drawModel.ClearSelection2(true);
                // If no boundary was created, nothing is selected when CreateDetailViewAt4 is
                // called.
                if (boundary != null)
                    boundary.Select4(false, null);

                IView detailView = (IView)_drawDoc.CreateDetailViewAt4(
                    posX, posY, 0,
                    0,
                    detScale,
                    1,
                    label,
                    (int)swDetCircleShowType_e.swDetCircleCIRCLE,
                    true,
                    true,
                    false,
                    0
                );

                return detailView;
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("Detail view creation failed: " + ex.Message);
                // A null here makes CreateView throw for this view.
                return null;
            }
        }
    }
}
