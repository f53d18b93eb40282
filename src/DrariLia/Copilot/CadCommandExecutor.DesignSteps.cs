using DrariLia.Core;

using SolidWorks.Interop.sldworks;

using System;
using System.Collections.Generic;
using System.Linq;

namespace DrariLia.Copilot
{
    public partial class CadCommandExecutor
    {
        // --- per-step state -------------------------------------------------------------

        /// <summary>
        /// Build one design step into the bound document. The whole step is recorded as one
        /// undo object, and the tree entries it created are remembered so <see cref="UndoStep"/>
        /// can remove exactly those.
        /// </summary>
        public Dictionary<string, object> ApplyStep(string stepId, FeatureGraphPlan fragment)
        {
            if (_document == null)
                throw new BridgeCommandException("bad_request",
                    "No document is bound; call begin_design_part first.");
            if (fragment == null || fragment.Features == null || fragment.Features.Count == 0)
                throw new BridgeCommandException("bad_request", "The step contains no features.");

            var model = _document;
            // Taken before any feature is built. The first feature can only be abandoned as a
            // failed base feature when the part had no body beforehand.
            bool hadBody = BodyBox(model) != null;
            var outcomes = new List<FeatureBuildOutcome>();
            // The tree is snapshotted case-insensitively. Whatever names appear afterwards, and
            // only those, are credited to this step and become what UndoStep deletes.
            var treeBefore = new HashSet<string>(TreeFeatureNames(model), StringComparer.OrdinalIgnoreCase);
            // Runs before undo recording starts, so removing a previous attempt's sketches is not
            // part of this step's undo object and is not brought back by undoing it.
            DiscardLeftoverSketches(model, fragment);

            string undoName = "Design step " + stepId;
            bool recording = false;
            try
            {
                model.Extension.StartRecordingUndoObject();
                recording = true;
            }
            catch { }

            try
            {
                foreach (FeaturePlan plan in fragment.Features)
                {
                    var outcome = new FeatureBuildOutcome { FeatureId = plan.Id, Type = plan.Type };
                    double? volumeBefore = BodyVolumeMm3(model);
                    try
                    {
                        IFeature feature = BuildFeature(model, fragment, plan);
                        if (feature == null)
                        {
                            outcome.Ok = false;
                            outcome.Error = WithWhatsWrong(model,
                                "SolidWorks did not create the feature (invalid profile or geometry that cannot be built).");
                        }
                        else
                        {
                            string problem = RebuildProblem(feature);
                            if (problem != null)
                            {
                                outcome.Ok = false;
                                outcome.SolidWorksError = WhatsWrongText(model, false);
                                outcome.Error = "Built with a rebuild error: " + problem
                                    + (outcome.SolidWorksError != null ? " — " + outcome.SolidWorksError : "");
                                try { outcome.SolidWorksName = feature.Name; } catch { }
                                // A feature that rebuilt with an error is removed again.
                                try
                                {
                                    model.ClearSelection2(true);
                                    if (((IEntity)feature).Select4(false, null))
                                        model.EditDelete();
                                }
                                catch { }
                            }
                            else
                            {
                                // Stored under the plan id here and under the SolidWorks name
                                // below, so either spelling resolves later through ResolveEntity's
                                // session fallback.
                                _built[plan.Id] = feature;
                                outcome.Ok = true;
                                try { outcome.SolidWorksName = feature.Name; } catch { }
                                string type = (plan.Type ?? "").ToLowerInvariant();
                                if (type == "extrude" || type == "revolve" || type == "sweep" || type == "loft")
                                    RecordHeightAxis(fragment, plan);
                                try
                                {
                                    if (!string.IsNullOrEmpty(feature.Name))
                                        _built[feature.Name] = feature;
                                }
                                catch { }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        outcome.Ok = false;
                        outcome.Error = ex.Message;
                        PluginLog.WriteLine("[Copilot] Step " + stepId + " feature '" + plan.Id + "' ("
                            + plan.Type + ") failed: " + ex.Message);
                        // Closes any sketch a failed builder left open, so the next feature is not
                        // created inside it.
                        ExitActiveSketch(model);
                    }

                    double? volumeAfter = BodyVolumeMm3(model);
                    if (volumeBefore.HasValue && volumeAfter.HasValue)
                        outcome.VolumeDeltaMm3 = Math.Round(volumeAfter.Value - volumeBefore.Value, 1);

                    // A cut that is reported Ok but changed the volume by more than -0.5 mm³ keeps
                    // Ok true and only gains an Error text. For example, a delta of -0.3 is
                    // flagged and a delta of -2.0 is not.
                    if (outcome.Ok && outcome.VolumeDeltaMm3.HasValue && IsCutType(plan.Type)
                        && outcome.VolumeDeltaMm3.Value > -0.5)
                    {
                        outcome.Error = "Built, but removed no material (volume delta "
                            + outcome.VolumeDeltaMm3.Value.ToString("0.#")
                            + " mm³): the cut lies in empty space — its sketch is off the body or its depth does not reach it.";
                    }

                    outcomes.Add(outcome);
                    // Without a body nothing after a failed base feature can succeed.
                    if (!outcome.Ok && !hadBody && outcomes.Count == 1)
                    {
                        PluginLog.WriteLine("[Copilot] Step " + stepId + ": base feature failed; abandoning the rest of the step.");
                        break;
                    }
                }
                model.EditRebuild3();
                model.ViewZoomtofit2();
            }
            finally
            {
                // The undo object is finished only if StartRecordingUndoObject succeeded. Because
                // this is in finally, the recording is closed even when an exception escapes the
                // loop.
                if (recording)
                {
                    try { model.Extension.FinishRecordingUndoObject2(undoName, true); } catch { }
                    _stepUndoNames[stepId] = undoName;
                }
                try
                {
                    _stepCreated[stepId] = TreeFeatureNames(model).Where(n => !treeBefore.Contains(n)).ToList();
                }
                catch { }
            }

            var report = BuildReport(model, fragment, outcomes, false);
            report["step_id"] = stepId;
            report["mode"] = "step";
            // ToDictionary throws on a repeated key, so plan ids must be unique among the
            // successful features of a fragment.
            report["feature_names"] = outcomes
                .Where(o => o.Ok && o.SolidWorksName != null)
                .ToDictionary(o => o.FeatureId, o => (object)o.SolidWorksName);
            if (_stepCreated.TryGetValue(stepId, out var created))
                report["tree_entries_created"] = created.ToArray();
            return report;
        }

        /// <summary>
        /// Undo one step by deleting the tree entries it created, newest first. An unrecorded
        /// step falls back to a single EditUndo2 — except a verb step, which is refused.
        /// </summary>
        public Dictionary<string, object> UndoStep(string stepId)
        {
            if (_document == null)
                throw new BridgeCommandException("bad_request", "No document is bound.");

            bool undone = false;
            int deleted = 0;
            int alreadyGone = 0;
            var notRemoved = new List<string>();
            ExitActiveSketch(_document);

            bool recorded = _stepCreated.TryGetValue(stepId, out var created);
            // A step that created nothing still counts as undone, and its record is cleared.
            if (recorded && created.Count == 0)
            {
                _stepCreated.Remove(stepId);
                undone = true;
                PluginLog.WriteLine("[Copilot] Undo " + stepId + ": nothing was created, nothing to undo.");
            }
            else if (recorded)
            {
                // Absorbed entries (e.g. a sketch under its feature) go with their owner.
                var absorbed = new List<string>();
                // Walked newest first, so features that depend on earlier ones are deleted before
                // the ones they depend on.
                foreach (string name in Enumerable.Reverse(created))
                {
                    IFeature feature = FindTreeFeature(_document, name);
                    if (feature == null)
                    {
                        alreadyGone++;
                    }
                    else if (IsAbsorbed(feature))
                    {
                        // Owned entries are deferred rather than deleted. Removing the owner
                        // usually takes them along, and the second pass confirms this.
                        absorbed.Add(name);
                    }
                    else
                    {
                        if (DeleteTreeEntry(_document, name, out bool missing)) deleted++;
                        else if (missing) alreadyGone++;
                        else notRemoved.Add(name);
                    }
                }

                // Second pass: whatever is still in the tree gets one more attempt.
                foreach (string name in absorbed.Concat(notRemoved.ToList()))
                {
                    if (FindTreeFeature(_document, name) == null)
                    {
                        notRemoved.Remove(name);
                    }
                    else if (DeleteTreeEntry(_document, name, out _))
                    {
                        deleted++;
                        notRemoved.Remove(name);
                    }
                    else if (!notRemoved.Contains(name))
                    {
                        notRemoved.Add(name);
                    }
                }

                undone = notRemoved.Count == 0;
                // The record is dropped even when some entries remain. Calling UndoStep again for
                // this id therefore takes the refusal or EditUndo2 branch.
                _stepCreated.Remove(stepId);
                PluginLog.WriteLine("[Copilot] Undo " + stepId + ": deleted " + deleted + " tree entr"
                    + (deleted == 1 ? "y" : "ies")
                    + (alreadyGone > 0 ? ", " + alreadyGone + " already gone" : "")
                    + (notRemoved.Count > 0 ? ", could not remove: " + string.Join(", ", notRemoved) : ""));
            }
            else if (stepId.StartsWith("verb:", StringComparison.OrdinalIgnoreCase))
            {
                PluginLog.WriteLine("[Copilot] Undo " + stepId + ": step not recorded; refusing the EditUndo2 fallback for a verb step.");
            }
            else
            {
                try
                {
                    // Reverts the most recent undo entry in the document, whichever step produced
                    // it.
                    _document.EditUndo2(1);
                    undone = true;
                }
                catch (Exception ex)
                {
                    PluginLog.WriteLine("[Copilot] Undo failed: " + ex.Message);
                }
            }

            // Runs on every branch, so cached references to deleted features and sketches are
            // dropped whatever path the undo took.
            ForgetMissingFeatures(_document);
            try
            {
                _document.ClearSelection2(true);
                _document.EditRebuild3();
            }
            catch { }

            var result = new Dictionary<string, object>
            {
                ["step_id"] = stepId,
                ["undone"] = undone,
                ["deleted"] = deleted,
            };
            if (notRemoved.Count > 0)
                result["not_removed"] = notRemoved.ToArray();

            double[] box = BodyBox(_document);
            if (box != null)
            {
                // BodyBox gives min xyz then max xyz in metres. For example, 0.0125 becomes 12.5
                // mm.
                result["bbox_min_mm"] = box.Take(3).Select(v => Math.Round(v * 1000.0, 3)).ToArray();
                result["bbox_max_mm"] = box.Skip(3).Take(3).Select(v => Math.Round(v * 1000.0, 3)).ToArray();
            }
            try { result["census"] = BodyCensus(_document); } catch { }
            return result;
        }

        private static bool IsAbsorbed(IFeature feature)
        {
            try
            {
                // Any owner with a readable name counts as absorbed. If the call throws, the entry
                // is treated as standalone and deleted directly.
                IFeature owner = feature.GetOwnerFeature();
                return owner != null && !string.IsNullOrEmpty(owner.Name);
            }
            catch
            {
                return false;
            }
        }

        private static void ExitActiveSketch(IModelDoc2 model)
        {
            try
            {
                // InsertSketch toggles sketch mode, so it is called only while a sketch is open;
                // calling it with none open would start a new one.
                if (model.SketchManager.ActiveSketch != null)
                    model.SketchManager.InsertSketch(true);
            }
            catch { }
            try { model.ClearSelection2(true); } catch { }
        }

        /// <summary>
        /// Delete one feature-tree entry by name. <paramref name="missing"/> is set when the
        /// entry was not in the tree to begin with.
        /// </summary>
        private static bool DeleteTreeEntry(IModelDoc2 model, string name, out bool missing)
        {
            missing = false;
            IFeature feature = FindTreeFeature(model, name);
            if (feature == null)
            {
                missing = true;
                return false;
            }
            try
            {
                model.ClearSelection2(true);
                bool selected = false;
                // Direct selection is tried first. SelectByID2 by name is the fallback, with the
                // type string taken from the feature type, and unknown types are tried as body
                // features.
                try { selected = feature.Select2(false, 0); } catch { }
                if (!selected)
                {
                    string typeName = feature.GetTypeName2();
                    string selectType = typeName == "ProfileFeature" ? "SKETCH"
                                      : typeName == "RefPlane" ? "PLANE"
                                      : typeName == "RefAxis" ? "AXIS"
                                      : typeName == "Helix" ? "REFERENCECURVES"
                                      : "BODYFEATURE";
                    selected = model.Extension.SelectByID2(name, selectType, 0, 0, 0, false, 0, null, 0);
                }
                if (!selected) return false;

                int options = 3;
                // EditDelete is the fallback when DeleteSelection2 reports failure.
                if (!model.Extension.DeleteSelection2(options))
                    model.EditDelete();
                // Success is judged by the tree, not by the delete calls' return values.
                return FindTreeFeature(model, name) == null;
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[Copilot] Could not delete '" + name + "': " + ex.Message);
                return false;
            }
            finally
            {
                // The selection is always cleared, so a half-done delete does not leave entities
                // selected for the next command.
                try { model.ClearSelection2(true); } catch { }
            }
        }

        /// <summary>
        /// Remove sketches a previous attempt at the same step left behind, so the retry does
        /// not build on top of them.
        /// </summary>
        private void DiscardLeftoverSketches(IModelDoc2 model, FeatureGraphPlan fragment)
        {
            if (fragment?.Sketches == null) return;
            ExitActiveSketch(model);
            foreach (SketchPlan sketch in fragment.Sketches)
            {
                if (string.IsNullOrEmpty(sketch.Id) || !_sketches.TryGetValue(sketch.Id, out var old))
                    continue;

                string name = null;
                try { name = old?.Name; } catch { }
                if (!string.IsNullOrEmpty(name) && FindTreeFeature(model, name) != null)
                {
                    // A sketch that is now owned by a feature is left alone, and its per-sketch
                    // state is kept too.
                    if (IsAbsorbed(old)) continue;
                    bool removed = DeleteTreeEntry(model, name, out _);
                    PluginLog.WriteLine("[Copilot] Leftover sketch '" + name + "' from a previous attempt "
                        + (removed ? "removed." : "could NOT be removed."));
                }
                // Reached when the old sketch was deleted, when it is missing from the tree, or
                // when its name could not be read. In each case the stale state for this sketch id
                // is cleared.
                _sketches.Remove(sketch.Id);
                _frames.Remove(sketch.Id);
                _centrelines.Remove(sketch.Id);
                _sketchStats.Remove(sketch.Id);
            }
        }

        /// <summary>Names of every top-level feature and sub-feature in the tree.</summary>
        private static List<string> TreeFeatureNames(IModelDoc2 model)
        {
            var names = new List<string>();
            try
            {
                // Each name read has its own try, so one unreadable feature or sub-feature does
                // not stop the walk. Duplicate names are kept as found.
                for (var f = model.FirstFeature() as IFeature; f != null; f = f.GetNextFeature() as IFeature)
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(f.Name)) names.Add(f.Name);
                    }
                    catch { }
                    try
                    {
                        for (var sub = f.GetFirstSubFeature() as IFeature; sub != null; sub = sub.GetNextSubFeature() as IFeature)
                        {
                            try
                            {
                                if (!string.IsNullOrEmpty(sub.Name)) names.Add(sub.Name);
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[Copilot] Could not walk the feature tree: " + ex.Message);
            }
            return names;
        }

        /// <summary>First feature or sub-feature whose name matches, ignoring case.</summary>
        private static IFeature FindTreeFeature(IModelDoc2 model, string name)
        {
            try
            {
                for (var f = model.FirstFeature() as IFeature; f != null; f = f.GetNextFeature() as IFeature)
                {
                    try
                    {
                        // Case-insensitive. A top-level feature is checked before its own
                        // sub-features, and the first match wins.
                        if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) return f;
                    }
                    catch { }
                    try
                    {
                        for (var sub = f.GetFirstSubFeature() as IFeature; sub != null; sub = sub.GetNextSubFeature() as IFeature)
                        {
                            try
                            {
                                if (string.Equals(sub.Name, name, StringComparison.OrdinalIgnoreCase)) return sub;
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        /// <summary>The feature's rebuild error, or null when it has none (warnings do not count).</summary>
        private static string RebuildProblem(IFeature feature)
        {
            try
            {
                int code = feature.GetErrorCode2(out bool isWarning);
                // Warnings are not treated as errors. If reading the code throws, the feature
                // counts as having no error.
                if (code != 0 && !isWarning)
                    return DescribeErrorCode(code);
            }
            catch { }
            return null;
        }

        private static bool IsCutType(string type)
        {
            string t = (type ?? "").Trim().ToLowerInvariant();
            // Hole wizard features are treated as cuts for the removed-material check.
            return t == "cut" || t == "revolve_cut" || t == "sweep_cut" || t == "loft_cut" || t == "hole_wizard";
        }

        private static bool FeatureExists(IFeature feature)
        {
            try
            {
                return feature != null && !string.IsNullOrEmpty(feature.Name);
            }
            catch
            {
                return false;
            }
        }

        private static bool FeatureInTree(IModelDoc2 model, IFeature feature)
        {
            if (!FeatureExists(feature)) return false;
            string name;
            try { name = feature.Name; }
            catch { return false; }
            return !string.IsNullOrEmpty(name) && FindTreeFeature(model, name) != null;
        }

        /// <summary>
        /// Drop every remembered feature and sketch that is no longer in the tree, together
        /// with the per-sketch state kept for it.
        /// </summary>
        private void ForgetMissingFeatures(IModelDoc2 model)
        {
            var treeNames = new HashSet<string>(TreeFeatureNames(model), StringComparer.OrdinalIgnoreCase);

            bool IsInTree(IFeature feature)
            {
                try { return feature != null && treeNames.Contains(feature.Name ?? ""); }
                catch { return false; }
            }

            // The keys are listed first because removing entries while enumerating a dictionary
            // would throw.
            foreach (string key in _built.Where(kv => !IsInTree(kv.Value)).Select(kv => kv.Key).ToList())
                _built.Remove(key);

            foreach (string key in _sketches.Where(kv => !IsInTree(kv.Value)).Select(kv => kv.Key).ToList())
            {
                _sketches.Remove(key);
                _frames.Remove(key);
                _centrelines.Remove(key);
                _sketchStats.Remove(key);
                _verbSketchPlans.Remove(key);
            }

            // Also drops verb sketch plans whose sketch id was never in _sketches.
            foreach (string key in _verbSketchPlans.Keys.Where(k => !_sketches.ContainsKey(k)).ToList())
                _verbSketchPlans.Remove(key);
        }

        public HandleTable Handles => _handles;

        private IModelDoc2 RequireBound()
        {
            if (_document == null)
                throw new BridgeCommandException("bad_request",
                    "No document is bound to this executor. Call part.new_part, or run the "
                    + "verb with an open part active.");
            return _document;
        }

        // --- handle liveness ------------------------------------------------------------
        //
        // A handle is a live SolidWorks object held by the executor. When it goes stale its
        // identity is re-derived from the recorded description.

        /// <summary>
        /// Probe an entity and, if COM has parted company with it (a rebuild consumed the
        /// face/edge out from under the handle), re-derive its identity from the recorded
        /// description and re-point the handle.
        ///
        /// A face is re-identified by surface kind, cylinder diameter and nearest centroid; an
        /// edge by its endpoints. If nothing matches, the handle is left untouched and a clear
        /// error is raised — a stale reference is never used silently.
        /// </summary>
        private object RefreshHandle(IModelDoc2 model, string handle, object entity, string purpose)
        {
            bool live = true;
            try
            {
                // These reads only probe liveness. A COM exception means the face or edge no
                // longer exists after a rebuild. Other entity types are always returned unchanged.
                if (entity is IFace2 f) _ = f.GetArea();
                else if (entity is IEdge e) _ = e.GetCurveParams2();
            }
            catch { live = false; }
            if (live) return entity;

            var desc = _handles.Describe(handle);
            object rebuilt = null;
            if (entity is IFace2 && desc != null)        rebuilt = RefindFace(model, desc);
            else if (entity is IEdge && desc != null)    rebuilt = RefindEdge(model, desc);

            // Also reached when there is no recorded description, or when the entity is neither a
            // face nor an edge.
            if (rebuilt == null)
                throw new BridgeCommandException("bad_request",
                    purpose + ": handle '" + handle + "' no longer points at live geometry "
                    + "(the body was rebuilt and the matching face/edge could not be re-identified). "
                    + "Re-run inspect.find_face / inspect.edges and use the new handle.");

            _handles.Replace(handle, rebuilt);
            PluginLog.WriteLine("[Copilot] Handle " + handle + " re-resolved after a rebuild.");
            return rebuilt;
        }

        private IFace2 RefindFace(IModelDoc2 model, Dictionary<string, object> desc)
        {
            string kind = desc.TryGetValue("kind", out var kv) ? kv as string : null;
            double[] centre = ToDoubles(desc.TryGetValue("centre_mm", out var cv) ? cv : null);
            double? dia = desc.TryGetValue("diameter_mm", out var dv) && dv is double dd ? dd : (double?)null;

            IFace2 best = null;
            double bestDist = double.MaxValue;
            foreach (IFace2 f in AllFaces(model))
            {
                try
                {
                    var s = f.GetSurface() as ISurface;
                    if (s == null) continue;
                    string fk = s.IsPlane() ? "plane" : s.IsCylinder() ? "cylinder"
                              : s.IsCone() ? "cone" : s.IsTorus() ? "torus" : "other";
                    if (kind != null && fk != kind) continue;
                    if (dia.HasValue && s.IsCylinder())
                    {
                        var cp = s.CylinderParams as double[];
                        // CylinderParams holds the radius in metres at index 6, so ×2000 gives the
                        // diameter in mm. For example, 0.004 becomes 8 mm.
                        if (cp == null || Math.Abs(cp[6] * 2000.0 - dia.Value) > EndpointSnapMm) continue;
                    }
                    var b = f.GetBox() as double[];
                    // Without a recorded centre or a face box, the first face that passes the kind
                    // and diameter filters is kept, and no distance limit applies.
                    if (b == null || centre == null) { if (best == null) best = f; continue; }
                    var c = CentreOf(b);
                    double d = Math.Sqrt(Math.Pow(c[0] - centre[0], 2) + Math.Pow(c[1] - centre[1], 2) + Math.Pow(c[2] - centre[2], 2));
                    if (d < bestDist) { bestDist = d; best = f; }
                }
                catch { }
            }
            // A face THIS far away is a different face, not the old one in a new place — the
            // whole point of the description is that identity survives small moves, not that
            // any face of the right kind is acceptable.
            return (centre == null || bestDist <= 2.0) ? best : null;
        }

        private IEdge RefindEdge(IModelDoc2 model, Dictionary<string, object> desc)
        {
            double[] a = ToDoubles(desc.TryGetValue("start_mm", out var av) ? av : null);
            double[] b = ToDoubles(desc.TryGetValue("end_mm", out var bv) ? bv : null);
            if (a == null || b == null) return null;

            IEdge best = null;
            double bestScore = double.MaxValue;
            foreach (IEdge e in AllEdges(model))
            {
                try
                {
                    var cp = e.GetCurveParams2() as double[];
                    if (cp == null || cp.Length < 6) continue;
                    var s = RoundMm(new[] { cp[0], cp[1], cp[2] }, 2);
                    var t = RoundMm(new[] { cp[3], cp[4], cp[5] }, 2);
                    // Endpoint order is a convention, not identity.
                    double fwd = Dist3(s, a) + Dist3(t, b);
                    double rev = Dist3(s, b) + Dist3(t, a);
                    // Taking the smaller of the two pairings means reversed endpoints match
                    // equally well.
                    double score = Math.Min(fwd, rev);
                    if (score < bestScore) { bestScore = score; best = e; }
                }
                catch { }
            }
            // The limit applies to the sum of both endpoint distances, not to each endpoint alone.
            return bestScore <= 1.0 ? best : null;
        }

        private static double Dist3(double[] a, double[] b)
            => Math.Sqrt(Math.Pow(a[0] - b[0], 2) + Math.Pow(a[1] - b[1], 2) + Math.Pow(a[2] - b[2], 2));

        private static double[] ToDoubles(object value)
        {
            // At least three values are required. An array of two values yields null.
            if (value is double[] d) return d.Length >= 3 ? d : null;
            // Strings are excluded because a string enumerates as characters.
            if (value is System.Collections.IEnumerable en && !(value is string))
            {
                var list = new List<double>();
                foreach (object o in en)
                {
                    // Elements that cannot be converted are skipped, so ["x", 1, 2, 3] yields [1,
                    // 2, 3].
                    try { list.Add(Convert.ToDouble(o)); } catch { }
                }
                if (list.Count >= 3) return list.ToArray();
            }
            return null;
        }

        private static IFeature DefaultPlaneByName(IModelDoc2 model, string name)
        {
            // "Front Plane", "front" and " TOP " all map to a key. Any other name returns null, so
            // the lookup falls through to tree names.
            string s = (name ?? "").Trim().ToLowerInvariant().Replace(" plane", "");
            int key = s == "front" ? 0
                    : s == "top"   ? 1
                    : s == "right" ? 2
                    : -1;
            return key >= 0 ? FindDefaultPlane(model, key) : null;
        }

        /// <summary>
        /// Resolve one entity reference: <c>@face_N</c>/<c>@edge_N</c> through the handle table,
        /// a default plane name, or a feature-tree name.
        /// </summary>
        private object ResolveEntity(IModelDoc2 model, string token, string purpose)
        {
            if (string.IsNullOrWhiteSpace(token))
                throw new BridgeCommandException("bad_request",
                    purpose + ": an empty entity reference was given.");
            string t = token.Trim();

            if (HandleTable.IsHandle(t))
            {
                object e = _handles.Resolve(t);
                if (e == null)
                    throw new BridgeCommandException("bad_request",
                        purpose + ": unknown handle '" + t + "'. Handles come from inspect.find_face "
                        + "/ inspect.faces / inspect.edges in THIS session; re-run the query to get a fresh one.");
                return RefreshHandle(model, t, e, purpose);
            }

            // Default plane names are checked before tree names, so a feature named "Front" is
            // shadowed by the default plane.
            var plane = DefaultPlaneByName(model, t);
            if (plane != null) return plane;

            var named = FindTreeFeature(model, t);
            if (named != null) return named;

            // Fall back to a name this session built, in case the tree walk missed a nested node.
            if (_built.TryGetValue(t, out var built) && built != null) return built;
            if (_sketches.TryGetValue(t, out var sk) && sk != null) return sk;

            throw new BridgeCommandException("bad_request",
                purpose + ": '" + t + "' is neither a handle (@face_N / @edge_N) nor a "
                + "feature-tree name. Use inspect.list_features for names, inspect.faces / "
                + "inspect.edges for handles.");
        }

        /// <summary>Select one resolved entity. The kernel's <c>Select...</c> verbs take a mark.</summary>
        private static bool SelectEntity(IModelDoc2 model, object entity, bool append, int mark = 0)
        {
            try
            {
                if (entity is IFeature fe) return fe.Select2(append, mark);
                if (entity is IEntity en)
                {
                    SelectData sd = null;
                    // A SelectData is created only for a non-zero mark. If creating it fails, the
                    // entity is still selected without a mark.
                    if (mark != 0)
                    {
                        try
                        {
                            sd = (SelectData)((SelectionMgr)model.SelectionManager).CreateSelectData();
                            sd.Mark = mark;
                        }
                        catch { sd = null; }
                    }
                    return en.Select4(append, sd);
                }
            }
            catch { }
            // Also returned for objects that are neither features nor entities.
            return false;
        }

        private bool SelectEntities(IModelDoc2 model, List<string> tokens, string purpose, int mark = 0)
        {
            // The first token replaces the selection and later tokens append to it. Failing on one
            // token throws and leaves the earlier tokens selected. An empty list just clears the
            // selection.
            model.ClearSelection2(true);
            bool first = true;
            foreach (string token in tokens)
            {
                object e = ResolveEntity(model, token, purpose);
                if (!SelectEntity(model, e, !first, mark))
                    throw new BridgeCommandException("execution_failed",
                        purpose + ": SolidWorks could not select '" + token + "'. If it is a handle, "
                        + "the geometry may have been consumed by a later feature; re-run the inspect "
                        + "query to get a current handle.");
                first = false;
            }
            return true;
        }

        // --- evidence primitives -------------------------------------------------------

        /// <summary>
        /// The measured body state, in place, into the caller's report: bounding box, size,
        /// census and whatever errors SolidWorks itself reports.
        /// </summary>
        private Dictionary<string, object> GeometryReport(
            IModelDoc2 model, Dictionary<string, object> into = null)
        {
            var report = into ?? new Dictionary<string, object>();
            try
            {
                var box = BodyBox(model);
                if (box != null)
                {
                    report["bbox_min_mm"] = new[] { Math.Round(box[0] * 1000.0, 3),
                                                    Math.Round(box[1] * 1000.0, 3),
                                                    Math.Round(box[2] * 1000.0, 3) };
                    report["bbox_max_mm"] = new[] { Math.Round(box[3] * 1000.0, 3),
                                                    Math.Round(box[4] * 1000.0, 3),
                                                    Math.Round(box[5] * 1000.0, 3) };
                    // Size is max minus min, converted to mm. For example, x from -0.01 to 0.03
                    // gives 40 mm.
                    report["size_mm"] = new[] { Math.Round((box[3] - box[0]) * 1000.0, 3),
                                                Math.Round((box[4] - box[1]) * 1000.0, 3),
                                                Math.Round((box[5] - box[2]) * 1000.0, 3) };
                }
                report["census"] = BodyCensus(model);

                // What SolidWorks already knows is wrong — the text it shows in its OWN dialogs.
                // Read here while the document is live.
                var wrong = WhatsWrongText(model, false);
                if (wrong != null) report["solidworks_errors"] = wrong;
            }
            catch (Exception ex)
            {
                // Keys already written before the failure stay in the report, next to the error
                // text.
                report["geometry_report_error"] = ex.Message;
            }
            return report;
        }
    }
}
