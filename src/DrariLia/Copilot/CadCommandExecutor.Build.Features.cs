/*
 * Turns each planned feature into a SolidWorks feature on the open part, picking a builder from
 * the feature's type string. Every builder follows the same pattern: it makes sure the needed
 * sketches exist, clears the selection, and selects sketches, faces or planes with the marks the
 * FeatureManager call expects. It then calls FeatureManager and throws InvalidOperationException
 * with a diagnostic message when nothing is created. The extrude and cut path also shares two
 * learned direction flags, _cutDirectionInverted and _normalConventionFlipped, across calls, so a
 * correction made on one feature changes the starting direction of every later one. Because each
 * FeatureManager call acts on the current selection, that selection must be rebuilt right before
 * every attempt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrariLia.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace DrariLia.Copilot
{
    public partial class CadCommandExecutor
    {
        // ------------------------------------------------------------------ dispatch

        private IFeature BuildFeature(IModelDoc2 model, FeatureGraphPlan plan, FeaturePlan feature)
        {
            // The type is trimmed and lowercased, so " Revolve_Cut " dispatches to BuildRevolve
            // with cut set. A null type becomes "" and reaches the default branch, which throws.
            switch ((feature.Type ?? "").Trim().ToLowerInvariant())
            {
                case "extrude": return BuildExtrude(model, plan, feature, cut: false);
                case "cut":     return BuildExtrude(model, plan, feature, cut: true);
                case "revolve": return BuildRevolve(model, plan, feature, cut: false);
                case "revolve_cut": return BuildRevolve(model, plan, feature, cut: true);
                case "sweep":     return BuildSweep(model, plan, feature, cut: false);
                case "sweep_cut": return BuildSweep(model, plan, feature, cut: true);
                case "loft":      return BuildLoft(model, plan, feature, cut: false);
                case "loft_cut":  return BuildLoft(model, plan, feature, cut: true);
                case "helix":   return BuildHelix(model, plan, feature);
                case "rib":     return BuildRib(model, plan, feature);
                case "hole_wizard": return BuildHoleWizard(model, plan, feature);
                case "draft":   return BuildDraft(model, feature);
                case "fillet":  return BuildFillet(model, plan, feature);
                case "chamfer": return BuildChamfer(model, plan, feature);
                case "shell":   return BuildShell(model, feature);
                case "linear_pattern": return BuildLinearPattern(model, feature);
                case "circular_pattern": return BuildCircularPattern(model, plan, feature);
                // The Bodies flag alone chooses between a body mirror and a feature mirror. The
                // mirror plane name is read inside each builder.
                case "mirror": return feature.Bodies ? BuildMirrorBody(model, feature) : BuildMirror(model, feature);
                default:
                    throw new InvalidOperationException("Unsupported feature type '" + feature.Type + "'.");
            }
        }

        /// <summary>
        /// Covers plain extrudes, thin extrudes and cuts in five stages: work out the direction,
        /// try once, retry in the opposite direction, retry with the sketch regions selected, and
        /// for a first body check which way it actually grew.
        /// </summary>
        private IFeature BuildExtrude(IModelDoc2 model, FeatureGraphPlan plan, FeaturePlan feature, bool cut)
        {
            var sketchFeature = EnsureSketch(model, plan, feature.Sketch, revolveAxis: null);
            // Runs after EnsureSketch, so the contour check sees the sketch that was just ensured.
            RequireClosedContour(feature.Sketch, "the " + (cut ? "cut" : "extrude") + " '" + feature.Id + "'");
            SketchFrame frame;
            // The frame stays null when none was recorded for this sketch. With a null frame,
            // SwReverseFlag treats the normal as forward, and both the body-side correction and
            // the calibration step are skipped.
            _frames.TryGetValue(feature.Sketch, out frame);
            SketchPlan sketch = FindSketchPlan(plan, feature.Sketch);

            int endCondition = MapEndCondition(feature.EndCondition);
            // A missing depth is passed as 0.
            double depth = Mm(feature.Depth ?? 0);
            bool bothDirections = string.Equals(feature.Direction, "both", StringComparison.OrdinalIgnoreCase);
            bool midPlane = string.Equals(feature.EndCondition, "mid_plane", StringComparison.OrdinalIgnoreCase);

            // irSign is +1 for forward and -1 when "reverse" is asked. It is then multiplied by
            // the sketch's own sign, so "reverse" (-1) on a sketch whose IrForwardSign is -1 ends
            // up as +1.
            int irSign = string.Equals(feature.Direction, "reverse", StringComparison.OrdinalIgnoreCase) ? -1 : 1;
            irSign *= IrForwardSign(sketch);
            // Only non-cut features with a positive thickness become thin extrudes; a cut ignores
            // Thickness.
            bool thin = !cut && feature.Thickness.HasValue && feature.Thickness.Value > 0;
            double thickness = thin ? Mm(feature.Thickness.Value) : 0;
            // Only the size of the start offset is used; its sign is dropped.
            double startOffset = Mm(Math.Abs(feature.StartOffset));

            // A cut must point INTO the body: when the body lies on the other side of the sketch plane
            // than requested, cut towards the body instead.
            bool hasBody = BodyBox(model) != null;
            if (cut && frame != null && hasBody && !bothDirections && !midPlane)
            {
                // A return of 0 leaves the requested direction unchanged. Any other value is
                // compared with irSign, for example bodySide -1 against irSign +1 switches irSign
                // to -1.
                int bodySide = BodySideOfPlane(model, frame, out _, out _);
                if (bodySide != 0 && bodySide != irSign)
                {
                    PluginLog.WriteLine("[Copilot] Cut '" + feature.Id + "': body is on the " + (bodySide > 0 ? "forward" : "reverse") + " side of sketch '" + feature.Sketch + "', cutting that way.");
                    irSign = bodySide;
                }
            }

            // A through-all cut is made to run in both directions, so it goes through the body
            // whichever side of the plane the body is on.
            bool throughAll = cut && endCondition == (int)swEndConditions_e.swEndCondThroughAll;
            if (throughAll)
            {
                bothDirections = true;
            }
            // MapEndCondition already returns mid-plane here. Clearing bothDirections keeps the
            // single-direction flag set for the API call and also rules out the later retries and
            // calibration.
            if (midPlane)
            {
                endCondition = (int)swEndConditions_e.swEndCondMidPlane;
                bothDirections = false;
            }
            // The angle's size gives the draft and its sign gives the side: -3 becomes a 3° draft
            // with draftOutward false, and 0 disables the draft.
            double draft = Deg2Rad(Math.Abs(feature.DraftAngle));
            bool draftOutward = feature.DraftAngle > 0;
            bool reverse = SwReverseFlag(frame, irSign);
            // Once a cut has succeeded only in the flipped direction, every later cut starts from
            // the flipped flag.
            if (cut && _cutDirectionInverted)
            {
                reverse = !reverse;
            }

            // A cut keeps its both-directions setting on every attempt; an extrude drops it on retries.
            IFeature Attempt(bool swReverse, bool extrudeBoth)
            {
                if (cut) return TryCut(model, endCondition, depth, swReverse, bothDirections, draft, draftOutward, startOffset);
                if (thin) return TryExtrudeThin(model, endCondition, depth, swReverse, extrudeBoth, draft, draftOutward, feature.Merge, thickness, startOffset);
                return TryExtrude(model, endCondition, depth, swReverse, extrudeBoth, draft, draftOutward, feature.Merge, startOffset);
            }

            // The FeatureManager calls act on the current selection, so it must hold only the
            // sketch.
            model.ClearSelection2(true);
            if (!((IEntity)sketchFeature).Select4(false, null))
            {
                throw new InvalidOperationException("Could not select sketch '" + feature.Sketch + "'.");
            }
            IFeature createdFeature = Attempt(reverse, bothDirections);

            // Mid-plane features are never retried. Extrudes that asked for both directions are
            // not retried either, while cuts are. The retry runs single-direction with the reverse
            // flag inverted.
            if (createdFeature == null && !midPlane && (!bothDirections || cut))
            {
                PluginLog.WriteLine("[Copilot] " + (cut ? "Cut" : "Extrude") + " '" + feature.Id + "' failed; retrying in the opposite direction.");
                model.ClearSelection2(true);
                // The sketch is selected again before the retry, so the second call starts from
                // the same selection as the first.
                if (((IEntity)sketchFeature).Select4(false, null))
                {
                    createdFeature = Attempt(!reverse, false);
                    // A cut that works only when flipped toggles the learned convention.
                    // Through-all is excluded because it runs both ways and so says nothing about
                    // direction.
                    if (createdFeature != null && cut && !throughAll)
                    {
                        _cutDirectionInverted = !_cutDirectionInverted;
                        PluginLog.WriteLine("[Copilot] Cut direction convention learned: inverted=" + _cutDirectionInverted.ToString());
                    }
                }
            }

            int regions;
            // This fallback runs only when the sketch splits into at least two regions.
            // SelectSketchRegions replaces the whole-sketch selection with those regions.
            if (createdFeature == null && SelectSketchRegions(model, sketchFeature, out regions) && regions >= 2)
            {
                PluginLog.WriteLine("[Copilot] " + (cut ? "Cut" : "Extrude") + " '" + feature.Id + "': whole-sketch attempt failed; retrying with its " + regions.ToString() + " sketch regions selected.");
                // The region selection is first tried with the original direction settings.
                createdFeature = Attempt(reverse, bothDirections);
                // The regions are selected again before the flipped single-direction attempt,
                // unless the feature is mid-plane.
                if (createdFeature == null && !midPlane && SelectSketchRegions(model, sketchFeature, out _))
                {
                    createdFeature = Attempt(!reverse, false);
                }
            }

            if (createdFeature == null)
            {
                model.ClearSelection2(true);
                // The selection is cleared first, then the profile diagnosis is wrapped by
                // WithWhatsWrong into the exception text.
                throw new InvalidOperationException(WithWhatsWrong(model, DescribeProfileFailure(model, plan, feature, frame, cut)));
            }
            // Calibration runs only for the first solid (there was no body beforehand), with a
            // known frame and a single direction. After that, body-side checks are what keep cuts
            // pointing the right way.
            if (!cut && !hasBody && frame != null && !bothDirections && !midPlane)
            {
                createdFeature = CalibrateDirection(model, feature, frame, irSign, createdFeature);
            }
            return createdFeature;
        }

        /// <summary>
        /// Returns true when at least one region was selected and reports how many in regions. A
        /// region that fails or throws is skipped. Any other exception is logged and gives false
        /// with the count at its last value. When no regions are found, the selection is left
        /// untouched.
        /// </summary>
        private static bool SelectSketchRegions(IModelDoc2 model, IFeature sketchFeature, out int regions)
        {
            regions = 0;
            try
            {
                var sketchRegions = (sketchFeature.GetSpecificFeature2() as ISketch)?.GetSketchRegions() as object[];
                if (sketchRegions == null || sketchRegions.Length == 0)
                {
                    return false;
                }
                model.ClearSelection2(true);
                SelectData data = ((ISelectionMgr)model.SelectionManager).CreateSelectData();
                // Mark 0 is used for every region, so all of them are selected as one plain group.
                data.Mark = 0;
                foreach (ISketchRegion region in sketchRegions.OfType<ISketchRegion>())
                {
                    try
                    {
                        if (region.Select2(true, data))
                        {
                            regions++;
                        }
                    }
                    catch
                    {
                    }
                }
                return regions > 0;
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[Copilot] Sketch region selection failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Gives the API's reverse flag. With a forward normal, irSign +1 gives false and -1 gives
        /// true; with a reversed normal the results swap. The learned _normalConventionFlipped flag
        /// inverts the normal before that comparison.
        /// </summary>
        private bool SwReverseFlag(SketchFrame frame, int irSign)
        {
            bool normalForward = frame == null || frame.NormalIsForward;
            if (_normalConventionFlipped)
            {
                normalForward = !normalForward;
            }
            return (irSign > 0) != normalForward;
        }

        /// <summary>
        /// Checks which side of the sketch plane the first body ended up on. If that side disagrees
        /// with irSign, it toggles the shared normal convention, deletes the feature and rebuilds
        /// it. If that rebuild fails, it restores the flag and rebuilds once more with the old
        /// direction. Any exception is logged and the feature passed in is returned.
        /// </summary>
        private IFeature CalibrateDirection(IModelDoc2 model, FeaturePlan feature, SketchFrame frame, int irSign, IFeature created)
        {
            try
            {
                int bodySide = BodySideOfPlane(model, frame, out _, out _);
                // A return of 0, or agreement with the request, means the body is kept as built.
                if (bodySide == 0 || bodySide == irSign)
                {
                    return created;
                }
                // Repeats BuildExtrude's parameters in single-direction form, choosing the thin
                // variant under the same positive-thickness rule.
                IFeature Rebuild(bool swReverse) => feature.Thickness.HasValue && feature.Thickness.Value > 0
                    ? TryExtrudeThin(model, MapEndCondition(feature.EndCondition), Mm(feature.Depth ?? 0), swReverse, false, Deg2Rad(Math.Abs(feature.DraftAngle)), feature.DraftAngle > 0, feature.Merge, Mm(feature.Thickness.Value), Mm(Math.Abs(feature.StartOffset)))
                    : TryExtrude(model, MapEndCondition(feature.EndCondition), Mm(feature.Depth ?? 0), swReverse, false, Deg2Rad(Math.Abs(feature.DraftAngle)), feature.DraftAngle > 0, feature.Merge, Mm(Math.Abs(feature.StartOffset)));
                PluginLog.WriteLine("[Copilot] Base extrude '" + feature.Id + "' went " + (bodySide > 0 ? "forward" : "reverse") + " but IR asked for " + (irSign > 0 ? "forward" : "reverse") + " — flipping the direction convention and rebuilding.");
                // The flag lives on the executor, so it changes the reverse flag of every later
                // extrude and cut that goes through SwReverseFlag.
                _normalConventionFlipped = !_normalConventionFlipped;
                model.ClearSelection2(true);
                if (((IEntity)created).Select4(false, null))
                {
                    model.EditDelete();
                }
                IFeature sketchFeature;
                // The sketch feature is looked up in _sketches by its plan id, because selecting
                // it again is required before a rebuild.
                if (_sketches.TryGetValue(feature.Sketch, out sketchFeature))
                {
                    model.ClearSelection2(true);
                    if (((IEntity)sketchFeature).Select4(false, null))
                    {
                        IFeature rebuilt = Rebuild(SwReverseFlag(frame, irSign));
                        if (rebuilt != null)
                        {
                            return rebuilt;
                        }
                    }
                    // Restores the earlier convention, so a failed flip leaves no lasting effect
                    // on later features.
                    _normalConventionFlipped = !_normalConventionFlipped;
                    model.ClearSelection2(true);
                    if (((IEntity)sketchFeature).Select4(false, null))
                    {
                        IFeature restored = Rebuild(SwReverseFlag(frame, irSign));
                        if (restored != null)
                        {
                            return restored;
                        }
                    }
                }
                return created;
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[Copilot] Direction calibration skipped: " + ex.Message);
                return created;
            }
        }

        private static int StartCondition(double startOffset)
        {
            // Offsets above 1e-9 start from an offset; 0 (or anything smaller) starts on the
            // sketch plane. Callers pass values already made non-negative.
            return startOffset > 1e-9 ? (int)swStartConditions_e.swStartOffset : (int)swStartConditions_e.swStartSketchPlane;
        }

        private static IFeature TryExtrude(IModelDoc2 model, int endCondition, double depth, bool reverse, bool bothDirections, double draft, bool draftOutward, bool merge, double startOffset = 0)
        {
            // The first argument is the single-direction flag. The second direction copies the
            // first end condition and depth only when extruding both ways; otherwise it is blind
            // with 0 depth. The draft is enabled only when draft is above 0.
            return model.FeatureManager.FeatureExtrusion3(!bothDirections, false, reverse, endCondition, bothDirections ? endCondition : (int)swEndConditions_e.swEndCondBlind, depth, bothDirections ? depth : 0, draft > 0, false, draftOutward, false, draft, 0, false, false, false, false, merge, true, true, StartCondition(startOffset), startOffset, false);
        }

        private static IFeature TryExtrudeThin(IModelDoc2 model, int endCondition, double depth, bool reverse, bool bothDirections, double draft, bool draftOutward, bool merge, double thickness, double startOffset = 0)
        {
            // Same direction handling as TryExtrude. The thickness goes into the first
            // wall-thickness slot and the remaining thin options are 0.
            return model.FeatureManager.FeatureExtrusionThin2(!bothDirections, false, reverse, endCondition, bothDirections ? endCondition : (int)swEndConditions_e.swEndCondBlind, depth, bothDirections ? depth : 0, draft > 0, false, draftOutward, false, draft, 0, false, false, false, false, merge, thickness, 0, 0, 0, 0, false, 0, true, true, StartCondition(startOffset), startOffset, false);
        }

        private static IFeature TryCut(IModelDoc2 model, int endCondition, double depth, bool reverse, bool bothDirections, double draft, bool draftOutward, double startOffset = 0)
        {
            // Same direction, draft and start-offset handling as TryExtrude, with no merge
            // argument.
            return model.FeatureManager.FeatureCut4(!bothDirections, false, reverse, endCondition, bothDirections ? endCondition : (int)swEndConditions_e.swEndCondBlind, depth, bothDirections ? depth : 0, draft > 0, false, draftOutward, false, draft, 0, false, false, false, false, false, true, true, false, false, false, StartCondition(startOffset), startOffset, false, true);
        }

        /// <summary>
        /// Builds a readable reason for a failed extrude or cut. For cuts it compares the sketch's
        /// extent with the body's bounding box and checks the blind depth against the gap to the
        /// body. If nothing is found, it falls back to hints about the sketch. Any exception during
        /// the geometric checks is swallowed, so reasons found before it are kept.
        /// </summary>
        private string DescribeProfileFailure(IModelDoc2 model, FeatureGraphPlan plan, FeaturePlan feature, SketchFrame frame, bool cut)
        {
            var reasons = new List<string>();
            SketchPlan sketch = FindSketchPlan(plan, feature.Sketch);
            try
            {
                double[] box = BodyBox(model);
                if (cut && box == null)
                {
                    reasons.Add("there is no body to cut from");
                }
                else if (cut && frame != null && sketch != null)
                {
                    double minX, minY, maxX, maxY;
                    SketchExtentMm(sketch, out minX, out minY, out maxX, out maxY);
                    // Only two opposite corners are mapped into model space; the loop takes min
                    // and max per axis because the mapping can swap them.
                    double[] low = frame.ToModel(minX, minY);
                    double[] high = frame.ToModel(maxX, maxY);
                    var misses = new List<string>();
                    string[] axisNames = { "X", "Y", "Z" };
                    for (int axis = 0; axis < 3; axis++)
                    {
                        // The axis along the sketch normal (a Forward component above 0.5) is
                        // skipped, leaving the two in-plane axes.
                        if (Math.Abs(frame.Forward[axis]) > 0.5)
                        {
                            continue;
                        }
                        double profileMin = Math.Min(low[axis], high[axis]) * 1000.0;
                        double profileMax = Math.Max(low[axis], high[axis]) * 1000.0;
                        // The box holds the three minima followed by the three maxima, and the
                        // code scales them by 1000 into millimetres.
                        double bodyMin = box[axis] * 1000.0;
                        double bodyMax = box[axis + 3] * 1000.0;
                        // A miss needs the profile to lie wholly beyond the body, with 0.01 mm of
                        // slack. For example, profile X 60..80 against body 0..50 is reported.
                        if (profileMax < bodyMin + 0.01 || profileMin > bodyMax - 0.01)
                        {
                            misses.Add(axisNames[axis] + " " + profileMin.ToString("0.#") + ".." + profileMax.ToString("0.#") + "mm vs body " + bodyMin.ToString("0.#") + ".." + bodyMax.ToString("0.#") + "mm");
                        }
                    }
                    if (misses.Count > 0)
                    {
                        reasons.Add("the profile lies outside the body's footprint (" + string.Join("; ", misses) + ")");
                    }
                    double nearSide, farSide;
                    int bodySide = BodySideOfPlane(model, frame, out nearSide, out farSide);
                    double depthMm = feature.Depth ?? 0;
                    if ((feature.EndCondition ?? "blind").ToLowerInvariant() == "blind" && bodySide != 0)
                    {
                        // The gap is the nearer of the two distances in mm. If the body starts 12
                        // mm away and the depth is 10, a blind cut cannot reach it.
                        double gap = Math.Min(Math.Abs(nearSide), Math.Abs(farSide)) * 1000.0;
                        if (gap > depthMm)
                        {
                            reasons.Add("the body starts " + gap.ToString("0.#") + "mm away from the sketch plane, further than the " + depthMm.ToString() + "mm cut depth (use through_all, or a plane_offset on the face)");
                        }
                    }
                }
            }
            catch
            {
            }

            int entityCount = sketch?.Entities?.Count ?? 0;
            // The sketch-based hints are used only when no geometric reason was found.
            if (reasons.Count == 0 && entityCount > 1)
            {
                reasons.Add("possible cause: the sketch's " + entityCount.ToString() + " entities overlap or intersect each other (ambiguous contour)");
            }
            if (reasons.Count == 0 && sketch?.Entities != null && sketch.Entities.Any(e =>
            {
                string type = (e.Type ?? "").ToLowerInvariant();
                return type == "line" || type == "arc";
            }))
            {
                reasons.Add("lines/arcs must form a closed loop");
            }
            string message = "SolidWorks did not create the " + (cut ? "cut" : "extrude") + " from sketch '" + feature.Sketch + "'";
            if (reasons.Count != 0)
            {
                return message + ": " + string.Join("; ", reasons) + ".";
            }
            return message + " (invalid profile or geometry that cannot be built).";
        }

        private static int MapEndCondition(string endCondition)
        {
            // Null means blind. Any other unknown value, such as "up_to_surface", also falls back
            // to blind.
            switch ((endCondition ?? "blind").Trim().ToLowerInvariant())
            {
                case "through_all": return (int)swEndConditions_e.swEndCondThroughAll;
                case "up_to_next":  return (int)swEndConditions_e.swEndCondUpToNext;
                case "mid_plane":   return (int)swEndConditions_e.swEndCondMidPlane;
                default:            return (int)swEndConditions_e.swEndCondBlind;
            }
        }

        /// <summary>
        /// The axis is "y" only when asked for; anything else, including null, means "x". It is
        /// passed to EnsureSketch with the sketch id. A missing angle means a full 360° turn. The
        /// recorded centreline is added to the selection with mark 16; if selecting it fails, the
        /// call goes ahead without it.
        /// </summary>
        private IFeature BuildRevolve(IModelDoc2 model, FeatureGraphPlan plan, FeaturePlan feature, bool cut)
        {
            string axis = string.Equals(feature.Axis, "y", StringComparison.OrdinalIgnoreCase) ? "y" : "x";
            IFeature sketchFeature = EnsureSketch(model, plan, feature.Sketch, axis);
            RequireClosedContour(feature.Sketch, "the revolve '" + feature.Id + "'");
            double angle = Deg2Rad(feature.Angle ?? 360.0);
            model.ClearSelection2(true);
            if (!((IEntity)sketchFeature).Select4(false, null))
            {
                throw new InvalidOperationException("Could not select sketch '" + feature.Sketch + "'.");
            }
            ISketchSegment centreline;
            if (_centrelines.TryGetValue(feature.Sketch, out centreline) && centreline != null)
            {
                SelectData axisData = ((ISelectionMgr)model.SelectionManager).CreateSelectData();
                axisData.Mark = 16;
                if (!centreline.Select4(true, axisData))
                {
                    PluginLog.WriteLine("[Copilot] Could not select the revolve centreline; relying on inference.");
                }
            }
            // One direction and a solid body, with the cut flag choosing between a boss and a cut;
            // the angle is the only sweep amount.
            IFeature revolve = model.FeatureManager.FeatureRevolve2(true, true, false, cut, false, false, 0, 0, angle, 0, false, false, 0, 0, 0, 0, 0, feature.Merge, true, true);
            if (revolve == null)
            {
                model.ClearSelection2(true);
                throw new InvalidOperationException(DescribeRevolveFailure(model, plan, feature, axis, cut));
            }
            return revolve;
        }

        /// <summary>
        /// Collects reasons for a failed revolve: the contour report, whether the profile crosses
        /// the axis, a missing centreline and a missing body. It then adds closing advice that
        /// depends on which reasons were found.
        /// </summary>
        private string DescribeRevolveFailure(IModelDoc2 model, FeatureGraphPlan plan, FeaturePlan feature, string axis, bool cut)
        {
            var reasons = new List<string>();
            string contour = SketchContourReport(feature.Sketch);
            if (contour != null)
            {
                reasons.Add("sketch holds " + contour);
            }
            SketchPlan sketch = FindSketchPlan(plan, feature.Sketch);
            if (sketch != null)
            {
                try
                {
                    double minX, minY, maxX, maxY;
                    SketchExtentMm(sketch, out minX, out minY, out maxX, out maxY);
                    // For the x axis the y extent is what matters, and the other way round. A
                    // profile spanning y -5..10 crosses the axis, while 2..10 does not.
                    double low = axis == "x" ? minY : minX;
                    double high = axis == "x" ? maxY : maxX;
                    string across = axis == "x" ? "y" : "x";
                    if (low < -0.01 && high > 0.01)
                    {
                        reasons.Add("the profile spans " + across + " = " + low.ToString("0.##") + ".." + high.ToString("0.##") + "mm and so CROSSES the " + axis + " axis");
                    }
                    else
                    {
                        reasons.Add("the profile lies on one side of the " + axis + " axis (" + across + " " + low.ToString("0.##") + ".." + high.ToString("0.##") + "mm), so the axis is not the problem");
                    }
                }
                catch
                {
                }
            }
            if (!_centrelines.ContainsKey(feature.Sketch))
            {
                reasons.Add("no centreline was recorded for the sketch");
            }
            if (cut && BodyBox(model) == null)
            {
                reasons.Add("there is no body to cut from");
            }
            string message = "The revolve" + (cut ? "-cut" : "") + " of sketch '" + feature.Sketch + "' failed";
            if (reasons.Count > 0)
            {
                message = message + ": " + string.Join("; ", reasons);
            }
            // For a cut with neither a crossing nor a missing body, the advice assumes no material
            // was removed. Every other case gets the closed-loop advice.
            if (cut && !reasons.Any(r => r.Contains("CROSSES") || r.Contains("no body")))
            {
                message += ". The contour and axis look fine, so most likely this cut removes NO material: the profile lies where there is already no material (inside the bore, outside the OD, or exactly where a previous attempt of this cut already removed it). Check the profile against the MEASURED body (bore/OD radii over its axial span) and place it across real material";
            }
            else
            {
                message += ". A revolve needs ONE closed loop of lines/arcs entirely on one side of its axis; a stepped part is easiest as a 'turned_profile' entity (diameter steps), which cannot come out open";
            }
            message += ".";
            return WithWhatsWrong(model, message);
        }

        /// <summary>
        /// A missing or non-positive thickness throws before anything is selected. Faces come from
        /// three sources, each added to the selection: face handles, resolved face references and
        /// an extreme open face. A face that cannot be found or selected is only logged, so the
        /// shell may be built with fewer openings.
        /// </summary>
        private IFeature BuildShell(IModelDoc2 model, FeaturePlan feature)
        {
            double thickness = Mm(feature.Thickness ?? 0);
            if (thickness <= 0)
            {
                throw new InvalidOperationException("A shell needs a positive wall thickness.");
            }
            model.ClearSelection2(true);
            if (feature.ExplicitFaces != null)
            {
                foreach (IFace2 face in feature.ExplicitFaces.OfType<IFace2>())
                {
                    if (!((IEntity)face).Select4(true, null))
                    {
                        PluginLog.WriteLine("[Copilot] Could not select a shell face handle.");
                    }
                }
            }
            if (feature.Faces != null)
            {
                foreach (FaceRefPlan faceRef in feature.Faces)
                {
                    IFace2 face = ResolveFace(model, faceRef);
                    if (face == null)
                    {
                        PluginLog.WriteLine("[Copilot] No planar face found for shell face '" + faceRef.Side + "'.");
                    }
                    else if (!((IEntity)face).Select4(true, null))
                    {
                        PluginLog.WriteLine("[Copilot] Could not select the shell face '" + faceRef.Side + "'.");
                    }
                }
            }
            if (!string.IsNullOrEmpty(feature.OpenFace))
            {
                IFace2 openFace = FindExtremeFace(model, feature.OpenFace);
                if (openFace == null)
                {
                    PluginLog.WriteLine("[Copilot] No planar face found for open_face '" + feature.OpenFace + "'; shelling closed.");
                }
                else if (!((IEntity)openFace).Select4(true, null))
                {
                    PluginLog.WriteLine("[Copilot] Could not select the face to open for the shell.");
                }
            }
            // The shell call does not return the feature, so success is detected by the last
            // feature's name changing.
            string previousName = SafeName(LastFeature(model));
            model.InsertFeatureShell(thickness, false);
            IFeature shell = LastFeature(model);
            // SafeName gives null for both a missing feature and one whose Name throws, so two
            // nulls compare equal and are treated as failure.
            if (shell == null || SafeName(shell) == previousName)
            {
                throw new InvalidOperationException("The shell failed. A wall of " + feature.Thickness.ToString() + "mm may be too thick for this body.");
            }
            return shell;
        }

        private IFeature BuildMirror(IModelDoc2 model, FeaturePlan feature)
        {
            // Plane names map as front to 0, top to 1, and anything else (including null, shown as
            // "right") to 2.
            IFeature seed = ResolveSeed(feature);
            int planeIndex;
            switch ((feature.Plane ?? "right").Trim().ToLowerInvariant())
            {
                case "front": planeIndex = 0; break;
                case "top":   planeIndex = 1; break;
                default:      planeIndex = 2; break;
            }
            IFeature plane = FindDefaultPlane(model, planeIndex);
            if (plane == null)
            {
                throw new InvalidOperationException("Could not find the mirror plane.");
            }
            model.ClearSelection2(true);
            var selectionManager = (ISelectionMgr)model.SelectionManager;
            SelectData planeData = selectionManager.CreateSelectData();
            // The plane is selected with mark 2 and the seed with mark 1, which is how the mirror
            // call tells the two selections apart.
            planeData.Mark = 2;
            if (!((IEntity)plane).Select4(true, planeData))
            {
                throw new InvalidOperationException("Could not select the mirror plane.");
            }
            SelectData seedData = selectionManager.CreateSelectData();
            seedData.Mark = 1;
            if (!((IEntity)seed).Select4(true, seedData))
            {
                throw new InvalidOperationException("Could not select the feature to mirror.");
            }
            IFeature before = LastFeature(model);
            // If the call itself returns null, the feature tree is searched for a MirrorPattern
            // feature newer than the one recorded before the call.
            IFeature mirror = model.FeatureManager.InsertMirrorFeature2(false, false, true, false, 0);
            if (mirror == null)
            {
                mirror = FindNewFeatureOfType(model, "MirrorPattern", before);
            }
            if (mirror == null)
            {
                model.ClearSelection2(true);
                throw new InvalidOperationException("The mirror of '" + feature.Seed + "' about the " + (feature.Plane ?? "right") + " plane failed — the mirrored copy may overlap the original or fall outside the body.");
            }
            return mirror;
        }

        private static string SafeName(IFeature feature)
        {
            try
            {
                return feature != null ? feature.Name : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The path is looked up in order: a sketch in the plan, then a built helix, then any built
        /// feature with that id. The profile is selected with mark 1 and the path with mark 4. The
        /// twist control keeps the profile normal constant unless FollowPath is set. Only a non-cut
        /// sweep can be thin.
        /// </summary>
        private IFeature BuildSweep(IModelDoc2 model, FeatureGraphPlan plan, FeaturePlan feature, bool cut)
        {
            IFeature profile = EnsureSketch(model, plan, feature.Sketch, null);
            IFeature path;
            IFeature helix;
            IFeature built;
            if (FindSketchPlan(plan, feature.Path) != null)
            {
                path = EnsureSketch(model, plan, feature.Path, null);
            }
            else if (_helices.TryGetValue(feature.Path ?? "", out helix) && helix != null)
            {
                path = helix;
            }
            else if (_built.TryGetValue(feature.Path ?? "", out built) && built != null)
            {
                path = built;
            }
            else
            {
                throw new InvalidOperationException("Sweep path '" + feature.Path + "' is neither a sketch in the graph nor a built helix.");
            }

            bool thin = feature.Thickness.HasValue && feature.Thickness.Value > 0 && !cut;
            int twistControl = feature.FollowPath ? (int)swTwistControlType_e.swTwistControlFollowPath : (int)swTwistControlType_e.swTwistControlKeepNormalConstant;
            model.ClearSelection2(true);
            var selectionManager = (ISelectionMgr)model.SelectionManager;
            SelectData profileData = selectionManager.CreateSelectData();
            profileData.Mark = 1;
            SelectData pathData = selectionManager.CreateSelectData();
            pathData.Mark = 4;
            if (!((IEntity)profile).Select4(true, profileData))
            {
                throw new InvalidOperationException("Could not select the sweep profile '" + feature.Sketch + "'.");
            }
            if (!((IEntity)path).Select4(true, pathData))
            {
                throw new InvalidOperationException("Could not select the sweep path '" + feature.Path + "'.");
            }
            IFeature sweep = cut
                ? model.FeatureManager.InsertCutSwept5(false, false, twistControl, false, false, 0, 0, false, 0, 0, 0, 0, true, true, 0, false, false, false, false, false, 0, 0)
                : model.FeatureManager.InsertProtrusionSwept4(false, false, twistControl, false, false, 0, 0, thin, thin ? Mm(feature.Thickness.Value) : 0, 0, 0, 0, feature.Merge, true, true, 0, false, false, 0, 0);
            if (sweep == null)
            {
                model.ClearSelection2(true);
                throw new InvalidOperationException("The sweep of profile '" + feature.Sketch + "' along '" + feature.Path + "' failed. The profile must be a closed loop on a plane perpendicular to the path at the path's start, and the path must not bend tighter than the profile's half-width.");
            }
            return sweep;
        }

        /// <summary>
        /// Needs at least two profile ids; a null list counts as empty. All sketches are ensured
        /// first, before the selection is cleared, so creating them cannot disturb it. They are
        /// then selected in list order, each with mark 1.
        /// </summary>
        private IFeature BuildLoft(IModelDoc2 model, FeatureGraphPlan plan, FeaturePlan feature, bool cut)
        {
            List<string> profiles = feature.Profiles ?? new List<string>();
            if (profiles.Count < 2)
            {
                throw new InvalidOperationException("A loft needs at least two profile sketches.");
            }
            List<IFeature> profileSketches = profiles.Select(id => EnsureSketch(model, plan, id, null)).ToList();
            model.ClearSelection2(true);
            var selectionManager = (ISelectionMgr)model.SelectionManager;
            foreach (IFeature profileSketch in profileSketches)
            {
                SelectData data = selectionManager.CreateSelectData();
                data.Mark = 1;
                if (!((IEntity)profileSketch).Select4(true, data))
                {
                    throw new InvalidOperationException("Could not select a loft profile.");
                }
            }
            // Both loft variants use the same profile selection, and only the protrusion takes the
            // Merge flag.
            IFeature loft = cut
                ? model.FeatureManager.InsertCutBlend(false, false, false, 1.0, (short)0, (short)0, false, 0, 0, (short)0, true, true)
                : model.FeatureManager.InsertProtrusionBlend2(false, false, false, 1.0, (short)0, (short)0, 1.0, 1.0, false, false, false, 0, 0, (short)0, feature.Merge, true, true, 0);
            if (loft == null)
            {
                model.ClearSelection2(true);
                throw new InvalidOperationException("The loft through " + string.Join(", ", profiles) + " failed. Each profile must be a single closed loop on parallel planes at different offsets, roughly aligned over each other.");
            }
            return loft;
        }
    }
}
