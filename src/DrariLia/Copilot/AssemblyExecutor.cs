using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using DrariLia.Core;

namespace DrariLia.Copilot
{
    /// <summary>
    /// Builds a real SolidWorks assembly document from a planned list of components and mates,
    /// and offers single-step assembly verbs (insert, mate, limit mate, interference) against a
    /// bound assembly document.
    /// </summary>
    public class AssemblyExecutor
    {
        private readonly ISldWorks _swApp;
        /// <summary>
        /// This is null until Create, NewAssembly or BindAssembly sets it. The session verbs throw
        /// bad_request while it is null.
        /// </summary>
        private IModelDoc2? _document;
        /// <summary>
        /// Keys are case-insensitive, so "Bracket" and "bracket" name the same component, and a
        /// later insert under the same id replaces the earlier entry.
        /// </summary>
        private readonly Dictionary<string, IComponent2> _components = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Plans exist only for components inserted through this class. Components found by
        /// RefreshComponents have none.
        /// </summary>
        private readonly Dictionary<string, AssemblyComponentPlan> _plans = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>The Document this executor created (null until <see cref="Create"/> runs).</summary>
        public IModelDoc2? Document => _document;

        // Progress milestones go to the plugin log so a slow create is explainable without debugging.
        private static void Step(string what) => PluginLog.WriteLine("[Copilot] create_assembly: " + what);

        /// <summary>
        /// Load a component's part file into SolidWorks BEFORE asking the assembly to insert it,
        /// so AddComponent5 does not have to load it implicitly. Failure here is NOT fatal —
        /// AddComponent5 still gets to try on its own — it's logged and the insert proceeds.
        /// </summary>
        private void PreloadComponentDocument(string path)
        {
            // An empty path skips preloading, and AddComponent5 then receives the same path.
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }
            try
            {
                // Already open? Nothing to do — AddComponent5 will just reuse the open document.
                object open = _swApp.GetOpenDocumentByName(path);
                if (open != null)
                {
                    return;
                }

                // OpenDoc6's SwDocumentTypes_e is SwDocPART (1) for .sldprt, SwDocASSEMBLY (2) for
                // .sldasm — picked from the actual file extension rather than hardcoded.
                int docType = path.EndsWith(".sldasm", StringComparison.OrdinalIgnoreCase)
                    ? (int)swDocumentTypes_e.swDocASSEMBLY
                    : (int)swDocumentTypes_e.swDocPART;
                int errs = 0;
                int warns = 0;
                // The Silent option suppresses dialogs. A null result is only logged and is not
                // treated as a failure.
                IModelDoc2 doc = _swApp.OpenDoc6(path, docType, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errs, ref warns);
                if (doc == null)
                {
                    PluginLog.WriteLine("[Copilot] Preload of '" + path + "' returned nothing (OpenDoc6 error " + errs + ").");
                }
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[Copilot] Preload of '" + path + "' failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Make the assembly document the live model document before driving it. If it is not
        /// already the active document, ActivateDoc3 switches to it explicitly.
        /// </summary>
        private void Activate(IModelDoc2 model)
        {
            try
            {
                string title = model.GetTitle();
                IModelDoc2 active = _swApp.ActiveDoc as IModelDoc2;
                // Titles are compared case-insensitively. A title that cannot be read counts as a
                // different document, which forces ActivateDoc3.
                if (active != null && string.Equals(SafeGet<string>(() => active.GetTitle()), title, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                int activateErrors = 0;
                // Activation does not rebuild. Every failure is logged and swallowed, so callers
                // carry on against whatever document is active.
                _swApp.ActivateDoc3(title, false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref activateErrors);
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[Copilot] Could not activate the assembly document: " + ex.Message);
            }
        }

        public AssemblyExecutor(ISldWorks swApp) =>
            _swApp = swApp ?? throw new ArgumentNullException(nameof(swApp));

        // ------------------------------------------------------------------ helpers

        /// <summary>
        /// SolidWorks works in metres. The plan speaks millimetres like every other number in this
        /// plugin, so conversion happens in exactly one place rather than at every call site.
        /// </summary>
        private static double Mm(double millimetres) => millimetres / 1000.0;

        /// <summary>
        /// For example, 90 degrees becomes π/2, about 1.5708.
        /// </summary>
        private static double Deg2Rad(double degrees) => degrees * Math.PI / 180.0;

        /// <summary>Per-run output folder, never the source data's directory.</summary>
        public static string OutputFolder(string subfolder)
        {
            // The root is Documents\GarteVel\Generated; for example, subfolder "run 1" gives
            // ...\Generated\run 1. CreateDirectory does nothing if the folder already exists.
            string root = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                "GarteVel", "Generated");
            // The subfolder passes through SafeFileName, so any separators in it become '_' and
            // the folder stays one level deep.
            string folder = string.IsNullOrWhiteSpace(subfolder)
                ? root
                : System.IO.Path.Combine(root, SafeFileName(subfolder));
            System.IO.Directory.CreateDirectory(folder);
            return folder;
        }

        public static string SafeFileName(string name)
        {
            char[] invalid = System.IO.Path.GetInvalidFileNameChars();
            // Null becomes "part", each invalid character becomes '_', and the result is trimmed.
            // So "a/b " gives "a_b", and all-blank input falls back to "part".
            string safe = new string((name ?? "part").Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
            return safe.Length > 0 ? safe : "part";
        }

        public static string SaveDocument(IModelDoc2 model, string? folder, string name, string extension)
        {
            // A null folder, as ResolvePartPath passes, saves into the root output folder.
            string path = System.IO.Path.Combine(OutputFolder(folder), SafeFileName(name) + extension);
            int errors = 0;
            int warnings = 0;
            bool saved = model.Extension.SaveAs3(
                path,
                (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                (int)swSaveAsOptions_e.swSaveAsOptions_Silent,
                null!,
                null!,
                ref errors,
                ref warnings);
            if (!saved)
            {
                throw new BridgeCommandException("execution_failed", $"SolidWorks could not save '{path}' (error {errors}).");
            }
            return path;
        }

        // ------------------------------------------------------------------ entry point

        public Dictionary<string, object?> Create(
            string? assemblyName,
            string? folder,
            List<AssemblyComponentPlan> components,
            List<MatePlan> mates,
            bool checkInterference)
        {
            if (components == null || components.Count == 0)
            {
                throw new BridgeCommandException("bad_request", "The assembly has no components.");
            }

            Step("checking part files");
            // Resolve part files before anything touches SolidWorks, so a bad path fails clearly.
            foreach (AssemblyComponentPlan plan in components)
            {
                plan.Path = ResolvePartPath(plan);
            }

            Step("creating assembly document");
            IModelDoc2 model = CreateNewAssembly();
            _document = model;
            IAssemblyDoc assembly = (IAssemblyDoc)model;

            var received = new Dictionary<string, object?>
            {
                ["assembly_name"] = assemblyName
            };

            // SolidWorks anchors components against a fixed first one; if the plan named none,
            // fix the first so the rest have something to mate against.
            var insertOutcomes = new List<Dictionary<string, object?>>();
            // This mutates the caller's plan list. When no plan sets Fixed, component 0 becomes
            // fixed, and InsertComponent then fixes it in SolidWorks.
            if (!components.Any(c => c.Fixed))
            {
                components[0].Fixed = true;
            }

            foreach (AssemblyComponentPlan plan in components)
            {
                var outcome = new Dictionary<string, object?>
                {
                    ["component_id"] = plan.Id,
                    ["part"] = plan.Part
                };

                try
                {
                    Step($"inserting component '{plan.Id}' from {plan.Path}");
                    IComponent2 component = InsertComponent(model, assembly, plan);

                    // Key by the PLAN's id — mates reference components by this name.
                    _components[plan.Id] = component;
                    _plans[plan.Id] = plan;
                    outcome["ok"] = true;
                    outcome["name"] = SafeGet(() => component.Name2);
                    outcome["planned_mm"] = (plan.Position ?? new List<double> { 0, 0, 0 })
                        .Select(v => Math.Round(v, 3))
                        .ToArray();
                    // Measured ground truth: where the component actually landed (never claimed
                    // from the plan), plus a verdict so a placement that failed to stick cannot
                    // pass unnoticed.
                    if (plan.PlacedMm != null)
                    {
                        outcome["placed_mm"] = plan.PlacedMm;
                        // Euclidean distance in millimetres between the measured and planned
                        // positions. For example, placed (100.3, 0, 0.4) against planned (100, 0,
                        // 0) gives exactly 0.5, which fails the strict less-than test.
                        double drift = Math.Sqrt(Enumerable.Range(0, 3)
                            .Sum(i => Math.Pow(plan.PlacedMm[i] - (plan.Position ?? new List<double> { 0, 0, 0 })[i], 2)));
                        // Sub-0.5 mm of rounding-level error is expected; anything past 0.5 mm is not.
                        outcome["placed_ok"] = drift < 0.5;
                    }
                    else
                    {
                        outcome["placed_ok"] = false;
                    }
                }
                catch (Exception ex)
                {
                    outcome["ok"] = false;
                    outcome["error"] = ex.Message;
                    PluginLog.WriteLine($"[Copilot] Component '{plan.Id}' failed: {ex.Message}");
                }

                insertOutcomes.Add(outcome);
            }

            received["components"] = insertOutcomes;
            // The cast holds because both the success branch and the catch branch set "ok" on
            // every outcome.
            received["components_inserted"] = insertOutcomes.Count(o => (bool)o["ok"]!);

            // Make sure the new assembly is the active document before any mate is added.
            Step("rebuilding after component insertion");
            Activate(model);
            // A rebuild failure is ignored, and the mates are still attempted.
            try { model.EditRebuild3(); } catch { /* best effort */ }

            var mateOutcomes = new List<Dictionary<string, object?>>();
            foreach (MatePlan mate in mates ?? new List<MatePlan>())
            {
                var outcome = new Dictionary<string, object?>
                {
                    ["mate_id"] = mate.Id,
                    ["type"] = mate.Type
                };
                try
                {
                    Step($"mate '{mate.Id}' ({mate.Type})");
                    string solidworksName = AddMate(model, assembly, mate);
                    outcome["ok"] = true;
                    outcome["solidworks_name"] = solidworksName;
                    if (!string.IsNullOrEmpty(mate.StatusNote))
                    {
                        // Applied but NOT at swAddMateError_NoError — reported back rather than dropped.
                        outcome["status"] = mate.StatusNote;
                    }
                }
                catch (Exception ex)
                {
                    outcome["ok"] = false;
                    outcome["error"] = ex.Message;
                    PluginLog.WriteLine($"[Copilot] Mate '{mate.Id}' failed: {ex.Message}");
                }
                mateOutcomes.Add(outcome);
            }

            received["mates"] = mateOutcomes;
            received["mates_applied"] = mateOutcomes.Count(o => (bool)o["ok"]!);

            // Final solve + evaluation.
            Step("final rebuild");
            // Leftover selections from the last mate are cleared before the final rebuild. Each of
            // these three steps ignores its own failure so that measuring still runs.
            try { model.ClearSelection2(true); } catch { /* best effort */ }
            try { model.EditRebuild3(); } catch { /* best effort */ }
            try { model.ViewZoomtofit2(); } catch { /* best effort */ }

            Step("constraint status");
            // Constraint status per component (fixed / under / fully / over-constrained)
            var constraintRows = new List<Dictionary<string, object?>>();
            foreach (var cmp in _components)
            {
                string status = "unknown";
                try
                {
                    // A fixed component reports "fixed" without consulting the solver status. Any
                    // exception leaves the status as "unknown".
                    if (cmp.Value.IsFixed()) status = "fixed";
                    else
                    {
                        switch ((swConstrainedStatus_e)cmp.Value.GetConstrainedStatus())
                        {
                            case swConstrainedStatus_e.swFullyConstrained: status = "fully_constrained"; break;
                            case swConstrainedStatus_e.swUnderConstrained: status = "under_constrained"; break;
                            case swConstrainedStatus_e.swOverConstrained: status = "over_constrained"; break;
                            case swConstrainedStatus_e.swNoSolution: status = "no_solution"; break;
                            case swConstrainedStatus_e.swInvalidSolution: status = "invalid_solution"; break;
                            default: status = "unknown"; break;
                        }
                    }
                }
                catch { }
                constraintRows.Add(new Dictionary<string, object?> { ["component_id"] = cmp.Key, ["status"] = status });
            }
            received["constraint_status"] = constraintRows;
            received["under_constrained"] = constraintRows
                .Where(c => (string)c["status"]! == "under_constrained")
                .Select(c => (string)c["component_id"]!).ToList();

            if (checkInterference)
            {
                Step("interference check");
                received["interference"] = CheckInterference(assembly);
            }

            // Measured ground truth: report what SolidWorks says the assembly actually is rather
            // than echoing request values back.
            Step("measuring");
            double[]? box = AssemblyBox(assembly);
            if (box != null)
            {
                // GetBox is in metres. For example, min (-0.05, 0, 0) and max (0.05, 0.02, 0.01)
                // report as [-50, 0, 0] and [50, 20, 10], with a size of [100, 20, 10] mm.
                received["bbox_min_mm"] = box.Take(3).Select(v => Math.Round(v * 1000.0, 3)).ToArray();
                received["bbox_max_mm"] = box.Skip(3).Take(3).Select(v => Math.Round(v * 1000.0, 3)).ToArray();
                received["actual_bbox_mm"] = new[]
                {
                    Math.Round(Math.Abs(box[3] - box[0]) * 1000.0, 3),
                    Math.Round(Math.Abs(box[4] - box[1]) * 1000.0, 3),
                    Math.Round(Math.Abs(box[5] - box[2]) * 1000.0, 3)
                };
            }

            Step("saving");
            try
            {
                received["saved_path"] = SaveDocument(model, folder, assemblyName ?? "assembly", ".SLDASM");
            }
            catch (Exception ex)
            {
                // A failed save is reported in the result rather than thrown, so the measured data
                // is still returned.
                received["save_error"] = ex.Message;
            }

            received["document"] = SafeGet(() => model.GetTitle());
            Step("done");
            return received;
        }

        // ------------------------------------------------------------------ steps

        private IModelDoc2 CreateNewAssembly()
        {
            string template = _swApp.GetUserPreferenceStringValue((int)swUserPreferenceStringValue_e.swDefaultTemplateAssembly);
            // A missing default template stops Create before any component is inserted.
            if (string.IsNullOrEmpty(template))
            {
                throw new BridgeCommandException("execution_failed",
                    "SolidWorks has no default assembly template configured (Tools > Options > Default Templates).");
            }
            IModelDoc2 model = (IModelDoc2)_swApp.NewDocument(template, (int)swDwgPaperSizes_e.swDwgPaperAsize, 0, 0);
            if (model == null)
            {
                throw new BridgeCommandException("execution_failed", "SolidWorks could not create a new assembly.");
            }
            return model;
        }

        private IComponent2 InsertComponent(IModelDoc2 model, IAssemblyDoc assembly, AssemblyComponentPlan plan)
        {
            string path = plan.Path!;
            var position = plan.Position ?? new List<double> { 0.0, 0.0, 0.0 };
            // The position is passed to AddComponent5, then applied explicitly through Transform2
            // and read back, so the insert position alone is never trusted.
            double[] translation = position.Select(Mm).ToArray();
            // Fewer than three position values leaves the component at the origin rather than
            // padding the list. For example, [5, 5] becomes (0, 0, 0), while [100, 0, 25] becomes
            // (0.1, 0, 0.025).
            if (translation.Length < 3)
            {
                translation = new double[3];
            }

            PreloadComponentDocument(path);
            Activate(model);

            IComponent2 component = assembly.AddComponent5(
                path,
                (int)swAddComponentConfigOptions_e.swAddComponentConfigOptions_CurrentSelectedConfig,
                "",
                false,
                "",
                translation[0], translation[1], translation[2]);

            // The second attempt repeats the same call after another preload, activation and
            // rebuild. A second null throws.
            if (component == null)
            {
                // Try once more after preloading again and a full rebuild.
                PreloadComponentDocument(path);
                Activate(model);
                try { model.EditRebuild3(); } catch { /* best effort */ }
                component = assembly.AddComponent5(
                    path,
                    (int)swAddComponentConfigOptions_e.swAddComponentConfigOptions_CurrentSelectedConfig,
                    "",
                    false,
                    "",
                    translation[0], translation[1], translation[2]);
            }

            if (component == null)
            {
                throw new InvalidOperationException($"SolidWorks could not insert '{path}' (AddComponent5 returned nothing even after preloading the part).");
            }

            List<double> rotation = plan.Rotation ?? new List<double> { 0.0, 0.0, 0.0 };
            // The same rule applies to rotation: fewer than three angles means no rotation at all.
            if (rotation.Count < 3)
            {
                rotation = new List<double> { 0, 0, 0 };
            }
            double[]? placedMm = null;
            // There are at most two passes. Pass 0 applies the transform and accepts the read-back
            // only if it lies within 0.5 mm of the plan; otherwise it rebuilds and loops. Pass 1
            // reapplies the transform, rebuilds, and accepts whatever it reads back, even if that
            // is far off. If both passes throw, placedMm stays null and the component is reported
            // as at an unknown position.
            for (int attempt = 0; attempt < 2 && placedMm == null; attempt++)
            {
                try
                {
                    MathTransform transform = (MathTransform)BuildTransform(rotation, translation);
                    component.Transform2 = transform;
                    // Rebuild on the second attempt so a settled read-back can confirm it.
                    if (attempt == 1)
                    {
                        try { model.EditRebuild3(); } catch { /* best effort */ }
                    }
                    double[]? readBack = ReadTranslation(component);
                    // Both sides are in metres here, and Mm(0.5) is 0.0005. A read-back of
                    // (0.1003, 0, 0) against a plan of (0.1, 0, 0) is 0.3 mm off and is accepted.
                    if (readBack != null && Distance(readBack, translation) < Mm(0.5))
                    {
                        placedMm = readBack;
                    }
                    else if (attempt == 1)
                    {
                        placedMm = readBack;
                    }
                    else
                    {
                        // First attempt didn't settle before the read-back; rebuild and retry once.
                        try { model.EditRebuild3(); } catch { /* best effort */ }
                    }
                }
                catch (Exception ex)
                {
                    PluginLog.WriteLine($"[Copilot] Placement of '{plan.Id}' attempt {attempt + 1} failed: {ex.Message}");
                }
            }

            // Reported back in millimetres so a caller can tell the planned position apart from
            // where the component actually landed.
            plan.PlacedMm = placedMm?.Select(v => Math.Round(v * 1000.0, 3)).ToArray();

            // Off-target or unknown placements are only logged here; the caller sees them through
            // PlacedMm and placed_ok.
            if (placedMm == null || Distance(placedMm, translation) >= Mm(0.5))
            {
                string where = placedMm == null
                    ? "an unknown position"
                    : "(" + string.Join(", ", placedMm.Select(v => (v * 1000.0).ToString("0.#"))) + ") mm";
                PluginLog.WriteLine($"[Copilot] Component '{plan.Id}' is at {where} instead of the planned ({string.Join(", ", translation.Select(v => (v * 1000.0).ToString("0.#")))}) mm.");
            }

            // Only toggle the fixed state when it differs from the plan.
            bool alreadyFixed = false;
            try
            {
                // If IsFixed throws, a plan with Fixed false makes no change, and a plan with
                // Fixed true still fixes the component.
                alreadyFixed = component.IsFixed();
            }
            catch { /* IsFixed unavailable; treat as not fixed */ }
            // FixComponent and UnfixComponent act on the current selection, so the component is
            // selected alone first and the selection is cleared afterwards. If Select4 fails, the
            // fixed state is left as it was.
            if (alreadyFixed != plan.Fixed)
            {
                Activate(model);
                model.ClearSelection2(true);
                if (component.Select4(false, null, false))
                {
                    if (plan.Fixed)
                    {
                        assembly.FixComponent();
                    }
                    else
                    {
                        assembly.UnfixComponent();
                    }
                }
                model.ClearSelection2(true);
            }

            return component;
        }

        /// <summary>
        /// A planned path may name a part file that does not exist. Then we fall back to any open
        /// document whose title matches, saving it first if needed, since AddComponent5 only
        /// loads from disk.
        /// </summary>
        private string ResolvePartPath(AssemblyComponentPlan plan)
        {
            // An existing file on disk always wins over an open document of the same name.
            if (!string.IsNullOrEmpty(plan.Path) && System.IO.File.Exists(plan.Path!))
            {
                return plan.Path!;
            }

            if (!string.IsNullOrEmpty(plan.Document))
            {
                IModelDoc2 open = FindOpenDocument(plan.Document!);
                if (open != null)
                {
                    string savedPath = SafeGet(() => open.GetPathName()) ?? "";
                    if (!string.IsNullOrEmpty(savedPath) && System.IO.File.Exists(savedPath))
                    {
                        return savedPath;
                    }
                    // The open document is saved to a file in the output folder, named after Part
                    // or else the Document title, because AddComponent5 needs the part on disk.
                    return SaveDocument(open, null, plan.Part ?? plan.Document!, ".SLDPRT");
                }
            }

            throw new InvalidOperationException(
                $"Part file for component '{plan.Id}' ({plan.Path ?? plan.Document ?? plan.Part}) was not found.");
        }

        /// <summary>Walk of the SolidWorks document list, matched loosely on title.</summary>
        private IModelDoc2 FindOpenDocument(string title)
        {
            try
            {
                IModelDoc2 doc = (IModelDoc2)_swApp.GetFirstDocument();
                while (doc != null)
                {
                    string docTitle = SafeGet(() => doc.GetTitle()) ?? "";
                    // Matches the title as is or without its extension, so "Bracket" finds a
                    // document titled "Bracket.SLDPRT".
                    if (string.Equals(docTitle, title, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(System.IO.Path.GetFileNameWithoutExtension(docTitle), title, StringComparison.OrdinalIgnoreCase))
                    {
                        return doc;
                    }
                    doc = (IModelDoc2)doc.GetNext();
                }
            }
            catch { /* treat as not open */ }
            return null;
        }

        private static double[]? ReadTranslation(IComponent2 component)
        {
            try
            {
                // Reads back from the same 16-value array that BuildTransform writes; the
                // translation sits at indices 9–11, in metres.
                IMathTransform t = (IMathTransform)component.Transform2;
                // swMathTransform layout: 9 rotation values then 3 translation values.
                var data = t?.ArrayData as double[];
                if (data == null || data.Length < 12)
                {
                    return null;
                }
                return new[] { data[9], data[10], data[11] };
            }
            catch { return null; }
        }

        private IMathTransform BuildTransform(List<double> rotationDeg, double[] translationM)
        {
            IMathUtility math = (IMathUtility)_swApp.GetMathUtility();

            // Intrinsic X -> Y -> Z Euler rotation, composed in that application order.
            double rx = Deg2Rad(rotationDeg[0]), ry = Deg2Rad(rotationDeg[1]), rz = Deg2Rad(rotationDeg[2]);
            double cx = Math.Cos(rx), sx = Math.Sin(rx);
            double cy = Math.Cos(ry), sy = Math.Sin(ry);
            double cz = Math.Cos(rz), sz = Math.Sin(rz);

            // Rz*Ry*Rx, row by row.
            double[] m = {
                cz * cy,
                cz * sy * sx - sz * cx,
                cz * sy * cx + sz * sx,
                sz * cy,
                sz * sy * sx + cz * cx,
                sz * sy * cx - cz * sx,
                -sy,
                cy * sx,
                cy * cx
            };

            // The 3×3 block is written column by column, which is the transpose of m's row layout:
            // m[0], m[3], m[6] is the first column. Next come 3 translation values in metres, then
            // scale 1, then three unused slots, 16 values in all. ReadTranslation relies on this
            // layout, reading the translation from indices 9–11.
            double[] data = {
                m[0], m[3], m[6], m[1], m[4], m[7], m[2], m[5], m[8],
                translationM[0], translationM[1], translationM[2],
                1,      // scale
                0, 0, 0 // unused
            };
            return (IMathTransform)math.CreateTransform(data);
        }

        /// <summary>min xyz then max xyz, metres, as SolidWorks reports it with positions applied.</summary>
        private static double[]? AssemblyBox(IAssemblyDoc assembly)
        {
            try
            {
                // No extra bounding-box options.
                var box = assembly.GetBox(0) as double[];
                // Fewer than six values counts as no box, so the bbox keys are left out of the
                // result.
                return box != null && box.Length >= 6 ? box : null;
            }
            catch { return null; }
        }

        private Dictionary<string, object?> CheckInterference(IAssemblyDoc assembly)
        {
            var result = new Dictionary<string, object?> { ["checked"] = false, ["count"] = 0 };

            // With fewer than two registered components there is nothing to pair. The result
            // reports checked with count 0 without querying SolidWorks.
            if (_components.Count < 2)
            {
                result["checked"] = true;
                return result;
            }

            // Only a manager that was actually handed to us is released.
            IInterferenceDetectionMgr manager = null;
            try
            {
                manager = assembly.InterferenceDetectionManager;
                if (manager == null)
                {
                    result["error"] = "interference manager unavailable";
                    return result;
                }

                // Touching faces are not interfering; only real overlap counts.
                manager.TreatCoincidenceAsInterference = false;
                // A sub-assembly is treated as one component when pairing interferences.
                manager.TreatSubAssembliesAsComponents = true;

                var found = new List<Dictionary<string, object?>>();
                if (manager.GetInterferences() is object[] list)
                {
                    foreach (IInterference item in list.OfType<IInterference>())
                    {
                        List<IComponent2> pair = (item.Components as object[])?.OfType<IComponent2>().ToList()
                                                 ?? new List<IComponent2>();
                        found.Add(new Dictionary<string, object?>
                        {
                            ["a"] = pair.Count > 0 ? IdOf(pair[0]) : "?",
                            ["b"] = pair.Count > 1 ? IdOf(pair[1]) : "?",
                            ["volume_mm3"] = Math.Round(SafeVolume(item) * 1e9, 3) // m^3 -> mm^3
                        });
                    }
                }

                result["checked"] = true;
                result["count"] = found.Count;
                result["pairs"] = found;
            }
            catch (Exception ex)
            {
                result["error"] = ex.Message;
            }
            finally
            {
                try
                {
                    if (manager != null)
                    {
                        // Done releases the manager whether the query succeeded or threw.
                        manager.Done();
                    }
                }
                catch
                {
                    // Already released / no longer valid — nothing left to clean up.
                }
            }

            return result;
        }

        private static double SafeVolume(IInterference interference)
        {
            try { return interference.Volume; }
            catch { return 0; }
        }

        private string IdOf(IComponent2 component)
        {
            if (component == null) return "?";
            // Registry key whose component carries the same SolidWorks name, else the name itself.
            string name = SafeGet(() => component.Name2);
            // The first registry key whose component has the same SolidWorks name wins. When
            // InsertComponentVerb registered both an id and the tree name, either one may be
            // returned.
            foreach (var kv in _components)
            {
                if (string.Equals(SafeGet(() => kv.Value.Name2), name, StringComparison.OrdinalIgnoreCase))
                {
                    return kv.Key;
                }
            }
            return name ?? "?";
        }

        private static T? SafeGet<T>(Func<T?> getter) where T : class
        {
            try { return getter(); } catch { return null; }
        }

        // ------------------------------------------------------------------ mates

        private string AddMate(IModelDoc2 model, IAssemblyDoc assembly, MatePlan mate)
        {
            if (mate.A == null || mate.B == null)
            {
                throw new InvalidOperationException("A mate needs both sides.");
            }

            int type = MapMateType(mate.Type);

            // swMateLOCK takes two whole components rather than resolved geometry.
            if (type == (int)swMateType_e.swMateLOCK)
            {
                return AddLockMate(model, assembly, mate);
            }

            object entityA = ResolveEntity(mate.A, "a"); // returns in-assembly references
            object entityB = ResolveEntity(mate.B, "b");
            int align = MapAlignment(mate.Alignment);
            double distance = Mm(mate.Distance ?? 0.0);
            double angle = Deg2Rad(mate.Angle ?? 0.0);

            // Select both references (Mark = 1) before calling AddMate5.
            Activate(model);
            model.ClearSelection2(true);
            SelectData selData = ((ISelectionMgr)model.SelectionManager).CreateSelectData();
            selData.Mark = 1;

            if (!SelectForMate(entityA, selData))
            {
                throw new InvalidOperationException($"Could not select side 'a' ({Describe(mate.A)}) in the assembly.");
            }
            if (!SelectForMate(entityB, selData))
            {
                throw new InvalidOperationException($"Could not select side 'b' ({Describe(mate.B)}) in the assembly.");
            }

            int errors = 0;
            // The distance is passed as value, upper limit and lower limit alike, and the angle
            // likewise. For example, Distance 12.5 becomes 0.0125 m in all three slots.
            IMate2 created = assembly.AddMate5(type, align, mate.Flip, distance, distance, distance,
                1, 1, angle, angle, angle, false, false, 0, out errors);

            // Closest alignment can fail against a particular reference pair; try the explicit ones.
            if (created == null && align == (int)swMateAlign_e.swMateALIGN_CLOSEST)
            {
                // Each retry reselects both sides because ClearSelection2 dropped them. errors
                // ends up holding the status of the last attempt only.
                foreach (int a in new[] { (int)swMateAlign_e.swMateALIGN_ANTI_ALIGNED, (int)swMateAlign_e.swMateALIGN_ALIGNED })
                {
                    model.ClearSelection2(true);
                    SelectForMate(entityA, selData);
                    SelectForMate(entityB, selData);

                    created = assembly.AddMate5(type, a, mate.Flip, distance, distance, distance,
                        1, 1, angle, angle, angle, false, false, 0, out errors);
                    if (created != null) break;
                }
            }

            model.ClearSelection2(true);

            if (created == null)
            {
                throw new InvalidOperationException(
                    $"{mate.Type} mate between {Describe(mate.A)} and {Describe(mate.B)} failed (SolidWorks: {MateStatusName(errors)}) — the geometry is probably over-constrained by an earlier mate or the two references are not compatible.");
            }

            if (errors != (int)swAddMateError_e.swAddMateError_NoError)
            {
                PluginLog.WriteLine($"[Copilot] Mate {mate.Id} ({mate.Type}) created with status {MateStatusName(errors)}.");
                // Surfaced to the caller, not just logged, so an adjusted mate can't read as cleanly applied.
                mate.StatusNote = MateStatusName(errors);
            }
            try
            {
                return ((IFeature)created).Name ?? mate.Type;
            }
            catch
            {
                return mate.Type;
            }
        }

        private string AddLockMate(IModelDoc2 model, IAssemblyDoc assembly, MatePlan mate)
        {
            // The "" substitute keeps a null component name from throwing inside TryGetValue; a
            // missing component stops the mate before anything is selected.
            if (!_components.TryGetValue(mate.A!.Component ?? "", out IComponent2 componentA) || componentA == null)
            {
                throw new InvalidOperationException($"Lock mate names component '{mate.A!.Component}', which was not inserted.");
            }
            if (!_components.TryGetValue(mate.B!.Component ?? "", out IComponent2 componentB) || componentB == null)
            {
                throw new InvalidOperationException($"Lock mate names component '{mate.B!.Component}', which was not inserted.");
            }

            // Select BOTH COMPONENTS, not any feature of them.
            Activate(model);
            model.ClearSelection2(true);
            SelectData selData = ((ISelectionMgr)model.SelectionManager).CreateSelectData();
            selData.Mark = 1;
            bool selectedA = false, selectedB = false;
            try { selectedA = componentA.Select4(true, selData, false); } catch { /* best effort */ }
            try { selectedB = componentB.Select4(true, selData, false); } catch { /* best effort */ }

            int errors = 0;
            IMate2 created = null;
            // AddMate5 is called only if both components were selected; otherwise errors stays 0
            // in the log and in the exception text.
            if (selectedA && selectedB)
            {
                created = assembly.AddMate5(
                    (int)swMateType_e.swMateLOCK,
                    (int)swMateAlign_e.swMateALIGN_CLOSEST,
                    false, 0, 0, 0,
                    1, 1, 0, 0, 0,
                    false, false,
                    0,
                    out errors);
            }
            model.ClearSelection2(true);

            if (created != null)
            {
                try
                {
                    return ((IFeature)created).Name ?? "Lock";
                }
                catch
                {
                    return "Lock";
                }
            }

            // The lock mate was refused: fall back to fixing the first component in place.
            PluginLog.WriteLine($"[Copilot] Lock mate {mate.Id} could not be created (selected a={selectedA} b={selectedB}, status {errors}); fixing '{mate.A.Component}' in place instead.");
            // Only side 'a' is fixed; side 'b' stays free. A successful fix is returned as a
            // normal result, so Create counts this mate as applied.
            model.ClearSelection2(true);
            bool fixedInPlace = false;
            try
            {
                if (componentA.Select4(false, null, false))
                {
                    assembly.FixComponent();
                    fixedInPlace = componentA.IsFixed();
                }
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine($"[Copilot] FixComponent fallback failed for '{mate.A.Component}': {ex.Message}");
            }
            model.ClearSelection2(true);

            if (fixedInPlace)
            {
                return "Fixed in place (lock mate unavailable)";
            }

            throw new InvalidOperationException(
                $"lock mate between components {mate.A.Component} and {mate.B.Component} failed (SolidWorks status {errors}) and the component could not be fixed in place either.");
        }

        // ------------------------------------------------------------------ live-session verbs

        // Session verbs insert one component and mate a pair per request. These reuse the entity
        // resolution and transform maths above; only the document binding and component registry
        // are session state.

        /// <summary>Component ids → components in the current session document.</summary>
        internal IReadOnlyDictionary<string, IComponent2> Components => _components;

        /// <summary>Create a new assembly document and bind it as the session's target.</summary>
        internal IModelDoc2 NewAssembly()
        {
            _document = CreateNewAssembly();
            // Both registries are cleared so names from a previously bound document cannot resolve
            // against the new one.
            _components.Clear();
            _plans.Clear();
            return _document;
        }

        /// <summary>
        /// Bind an existing assembly document and rebuild the component registry from the
        /// document's actual components, so later verbs can reference them by their tree name.
        /// </summary>
        internal void BindAssembly(IModelDoc2 model)
        {
            _document = model ?? throw new ArgumentNullException(nameof(model));
            _components.Clear();
            _plans.Clear();
            RefreshComponents();
        }

        /// <summary>Rebuild the component registry from the live document (e.g. after the user inserts parts).</summary>
        internal void RefreshComponents()
        {
            var assembly = _document as IAssemblyDoc;
            if (assembly is null)
            {
                return;
            }
            try
            {
                // true asks for top-level components only.
                if (assembly.GetComponents(true) is object[] all)
                {
                    foreach (IComponent2 comp in all.OfType<IComponent2>())
                    {
                        string name = SafeGet(() => comp.Name2) ?? "";
                        // Components already registered under any key are skipped, so a session id
                        // and its tree name do not produce a second entry for the same component.
                        if (!string.IsNullOrEmpty(name) && !_components.Values.Any(c => c == comp))
                        {
                            _components[name] = comp;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[Copilot] Could not enumerate components: " + ex.Message);
            }
        }

        /// <summary>Insert one part as a session component.</summary>
        internal IComponent2 InsertComponentVerb(string? id, string path, double[] xyzMm, bool fixedComponent)
        {
            if (_document == null) throw new BridgeCommandException("bad_request", "No assembly is bound; call asm.new_assembly or asm.open first.");
            var assembly = (IAssemblyDoc)_document;
            var plan = new AssemblyComponentPlan
            {
                Id = id,
                Path = path,
                Fixed = fixedComponent,
                Position = (xyzMm ?? new double[] { 0, 0, 0 }).ToList()
            };
            IComponent2 component = InsertComponent(_document, assembly, plan);
            // Without an id, the SolidWorks name is the key, and "component" is used if even that
            // cannot be read.
            string key = !string.IsNullOrEmpty(id) ? id! : SafeGet(() => component.Name2) ?? "component";
            _components[key] = component;
            string? solidName = SafeGet(() => component.Name2);
            // The component is registered under both the caller's id and SolidWorks' own name, so
            // FindComponent resolves either.
            if (!string.IsNullOrEmpty(solidName)) _components[solidName] = component;
            _plans[key] = plan;
            return component;
        }

        /// <summary>Resolve a session component id to its SolidWorks component (case-insensitive, prefix fallback).</summary>
        internal IComponent2? FindComponent(string? token)
        {
            if (string.IsNullOrWhiteSpace(token)) return null;
            // The registry's comparer already makes this lookup case-insensitive. An entry
            // registered as null falls through to the prefix search.
            if (_components.TryGetValue(token!.Trim(), out var exact) && exact != null) return exact;
            string t = token.Trim().ToLowerInvariant();
            // Falls back to lowercase equality, or to a prefix followed by "-" or "<". So
            // "bracket" matches "Bracket-1" or "bracket<1>", and the first match in enumeration
            // order wins. With no match, FirstOrDefault yields a default pair whose Value is null.
            return _components.FirstOrDefault(kv => kv.Key.ToLowerInvariant() == t
                                                     || kv.Key.ToLowerInvariant().StartsWith(t + "-")
                                                     || kv.Key.ToLowerInvariant().StartsWith(t + "<")).Value;
        }

        /// <summary>
        /// Mate two already-resolved entities (IFace2/IFeature/IComponent2/etc) using AddMate5,
        /// against the session's live assembly. Returns the created feature's name; throws with
        /// a SolidWorks-named status on failure.
        /// </summary>
        internal string AddMateBetween(object entityA, object entityB, string type, string alignment,
            bool flip, double distanceMm, double angleDeg, out string? statusNote)
        {
            if (_document == null) throw new BridgeCommandException("bad_request", "No assembly is bound.");
            var model = _document;
            var assembly = (IAssemblyDoc)model;
            int mateType = MapMateType(type);
            int align = MapAlignment(alignment);
            double distance = Mm(distanceMm);
            double angle = Deg2Rad(angleDeg);
            statusNote = null;

            // Select BOTH entities before calling AddMate5.
            Activate(model);
            model.ClearSelection2(true);
            SelectData selData = ((ISelectionMgr)model.SelectionManager).CreateSelectData();
            selData.Mark = 1;
            // Uses the same selection rule as AddMate: both sides must be selected, with mark 1,
            // before AddMate5 is called.
            if (!SelectForMate(entityA, selData))
            {
                throw new InvalidOperationException("Could not select the first mate entity in the assembly.");
            }
            if (!SelectForMate(entityB, selData))
            {
                throw new InvalidOperationException("Could not select the second mate entity in the assembly.");
            }

            int errors = 0;
            IMate2 mate = assembly.AddMate5(mateType, align, flip, distance, distance, distance, 1, 1, angle, angle, angle, false, false, 0, out errors);

            // Same alignment retry AddMate does: closest alignment can fail against a particular pair.
            if (mate == null && align == (int)swMateAlign_e.swMateALIGN_CLOSEST)
            {
                foreach (int a in new[] { (int)swMateAlign_e.swMateALIGN_ANTI_ALIGNED, (int)swMateAlign_e.swMateALIGN_ALIGNED })
                {
                    model.ClearSelection2(true);
                    SelectForMate(entityA, selData);
                    SelectForMate(entityB, selData);
                    mate = assembly.AddMate5(mateType, a, flip, distance, distance, distance, 1, 1, angle, angle, angle, false, false, 0, out errors);
                    if (mate != null) break;
                }
            }

            model.ClearSelection2(true);
            if (mate == null)
            {
                throw new InvalidOperationException($"{type} mate failed (SolidWorks: {MateStatusName(errors)}). The references may be incompatible for this mate type, or an earlier mate already fixes this degree of freedom.");
            }
            if (errors != (int)swAddMateError_e.swAddMateError_NoError)
            {
                statusNote = MateStatusName(errors);
            }
            try
            {
                return ((IFeature)mate).Name ?? type;
            }
            catch
            {
                return type;
            }
        }

        /// <summary>
        /// Select one mate operand for AddMate5: a feature via IFeature.Select2, a whole component
        /// via IComponent2.Select4, or an in-assembly face/edge via IEntity.Select4.
        /// </summary>
        private static bool SelectForMate(object entity, SelectData data)
        {
            try
            {
                if (entity is IFeature feature)
                {
                    // Features are selected directly with append true and mark 1. Components and
                    // entities get the same mark through selData. Any other type returns false.
                    return feature.Select2(true, 1);
                }
                if (entity is IComponent2 component)
                {
                    return component.Select4(true, data, false);
                }
                if (entity is IEntity entityRef)
                {
                    return entityRef.Select4(true, data);
                }
            }
            catch
            {
                return false;
            }
            return false;
        }

        /// <summary>Add a distance or angle limit mate between two assembly entities (or two features).</summary>
        internal string AddLimitMate(object entityA, object entityB, string kind, double minValue, double maxValue, string alignment)
        {
            if (_document == null) throw new BridgeCommandException("bad_request", "No assembly is bound.");
            var model = _document;
            var assembly = (IAssemblyDoc)model;
            // Any kind other than "angle" makes a distance limit.
            bool angle = string.Equals(kind, "angle", StringComparison.OrdinalIgnoreCase);
            int mateType = angle
                ? (int)swMateType_e.swMateANGLE
                : (int)swMateType_e.swMateDISTANCE;
            int align = MapAlignment(alignment);
            double min = angle ? Deg2Rad(minValue) : Mm(minValue);
            double max = angle ? Deg2Rad(maxValue) : Mm(maxValue);
            // The midpoint of the range is the nominal value. For example, a distance limit of
            // 10–30 mm becomes min 0.01, max 0.03 and centre 0.02 m.
            double center = (min + max) / 2.0;

            // Same selection flow as AddMateBetween: always select BOTH entities.
            Activate(model);
            model.ClearSelection2(true);
            SelectData selData = ((ISelectionMgr)model.SelectionManager).CreateSelectData();
            selData.Mark = 1;
            // The check short-circuits: side 'b' is not selected at all if side 'a' fails.
            if (!SelectForMate(entityA, selData) || !SelectForMate(entityB, selData))
            {
                throw new InvalidOperationException("Could not select the two entities for the limit mate.");
            }

            int errors = 0;
            // For a distance limit the distance slots carry the values; for an angle limit the
            // angle slots do. The unused group is zero.
            IMate2 mate = assembly.AddMate5(mateType, align, false,
                angle ? 0 : center, angle ? 0 : max, angle ? 0 : min,
                1, 1,
                angle ? center : 0, angle ? max : 0, angle ? min : 0,
                false, false, 0, out errors);

            model.ClearSelection2(true);
            if (mate == null)
            {
                throw new InvalidOperationException($"Limit {kind} mate failed (SolidWorks: {MateStatusName(errors)}).");
            }
            try
            {
                return ((IFeature)mate).Name ?? "Limit";
            }
            catch
            {
                return "Limit";
            }
        }

        /// <summary>
        /// Document-bound wrapper around CheckInterference: refreshes the component registry
        /// first, then delegates.
        /// </summary>
        internal Dictionary<string, object?> InterferencesVerb()
        {
            if (_document == null) throw new BridgeCommandException("bad_request", "No assembly is bound.");
            // The registry is refreshed first so that parts added since binding get ids in the
            // reported pairs.
            RefreshComponents();
            return CheckInterference((IAssemblyDoc)_document);
        }

        /// <summary>Component id for an arbitrary IComponent2 already in the live assembly (registry lookup-by-name, falling back to SolidWorks' own name).</summary>
        internal string ComponentId(IComponent2 component) => IdOf(component);

        internal static string ConstrainedStatusName(IComponent2 component)
        {
            try
            {
                // Uses the same strings and the same order as the per-component loop in Create.
                if (component.IsFixed())
                {
                    return "fixed";
                }
                switch ((swConstrainedStatus_e)component.GetConstrainedStatus())
                {
                    case swConstrainedStatus_e.swFullyConstrained: return "fully_constrained";
                    case swConstrainedStatus_e.swUnderConstrained: return "under_constrained";
                    case swConstrainedStatus_e.swOverConstrained: return "over_constrained";
                    case swConstrainedStatus_e.swNoSolution: return "no_solution";
                    case swConstrainedStatus_e.swInvalidSolution: return "invalid_solution";
                }
            }
            catch { }
            return "unknown";
        }

        /// <summary>Make the bound assembly document the live model doc (no-op if it already is).</summary>
        internal void ActivateDocument()
        {
            if (_document != null)
            {
                Activate(_document);
            }
        }

        /// <summary>Name a swAddMateError_e value for logs and reports.</summary>
        internal static string MateStatusName(int status)
        {
            string? name = null;
            try
            {
                name = Enum.GetName(typeof(swAddMateError_e), status);
            }
            catch { }
            // Strips the enum prefix and appends the number; a value with no enum name reads as
            // "status N".
            return string.IsNullOrEmpty(name) ? "status " + status : name!.Replace("swAddMateError_", "") + " (" + status + ")";
        }

        /// <summary>
        /// The type is trimmed and lowercased; null or any unrecognised word becomes coincident.
        /// </summary>
        private static int MapMateType(string? type) => (type ?? "coincident").Trim().ToLowerInvariant() switch
        {
            "concentric" => (int)swMateType_e.swMateCONCENTRIC,
            "distance" => (int)swMateType_e.swMateDISTANCE,
            "parallel" => (int)swMateType_e.swMatePARALLEL,
            "perpendicular" => (int)swMateType_e.swMatePERPENDICULAR,
            "angle" => (int)swMateType_e.swMateANGLE,
            "tangent" => (int)swMateType_e.swMateTANGENT,
            "width" => (int)swMateType_e.swMateWIDTH,
            "lock" => (int)swMateType_e.swMateLOCK,
            _ => (int)swMateType_e.swMateCOINCIDENT
        };

        /// <summary>
        /// Only "aligned" and "anti_aligned" are explicit; anything else, including null, is
        /// closest.
        /// </summary>
        private static int MapAlignment(string? alignment) => (alignment ?? "closest").Trim().ToLowerInvariant() switch
        {
            "aligned" => (int)swMateAlign_e.swMateALIGN_ALIGNED,
            "anti_aligned" => (int)swMateAlign_e.swMateALIGN_ANTI_ALIGNED,
            _ => (int)swMateAlign_e.swMateALIGN_CLOSEST
        };

        /// <summary>
        /// A human-readable name for a mate reference, used only to make failure messages say
        /// what geometry was asked for.
        /// </summary>
        private static string Describe(MateRefPlan? r)
        {
            if (r == null) return "?";
            return (r.Kind ?? "face").ToLowerInvariant() switch
            {
                "cylinder" => $"{r.Component}: cylinder of {r.Of}" + (r.At == null ? "" : " near [" + string.Join(",", r.At) + "]"),
                "plane" => $"{r.Component}: {r.Name} plane",
                "origin" => $"{r.Component}: origin",
                _ => $"{r.Component}: {r.Side} face" + (string.IsNullOrEmpty(r.Of) ? "" : " of " + r.Of)
            };
        }

        /// <summary>
        /// Resolve a mate side against the part's own SolidWorks geometry — faces, cylinders,
        /// planes, the Origin feature — and map it into assembly space via
        /// IComponent2.GetCorresponding.
        /// </summary>
        private object ResolveEntity(MateRefPlan reference, string sideName)
        {
            // The "" substitute keeps a null component name from throwing inside TryGetValue.
            if (!_components.TryGetValue(reference.Component ?? "", out IComponent2? component) || component == null)
            {
                throw new InvalidOperationException($"Side '{sideName}' names component '{reference.Component}', which was not inserted.");
            }
            // plan stays null for components registered from the live document, so feature ids are
            // then used as raw SolidWorks names.
            _plans.TryGetValue(reference.Component!, out AssemblyComponentPlan? plan);

            IModelDoc2? partDoc = component.GetModelDoc2() as IModelDoc2;
            if (partDoc == null)
            {
                throw new InvalidOperationException($"Component '{reference.Component}' has no loaded part document.");
            }

            object entity;
            switch ((reference.Kind ?? "face").Trim().ToLowerInvariant())
            {
                case "plane":
                    entity = FindDefaultPlane(partDoc, PlaneIndex(reference.Name))
                        ?? throw new InvalidOperationException(Describe(reference) + ": datum plane not found.");
                    break;

                case "origin":
                    entity = FindOriginFeature(partDoc)
                        ?? throw new InvalidOperationException(Describe(reference) + ": origin feature not found.");
                    break;

                case "cylinder":
                    entity = FindCylinder(partDoc, plan, reference);
                    break;

                default: // "face"
                    entity = FindPlanarFace(partDoc, plan, reference);
                    break;
            }

            // The assembly-space twin of a part feature/face is obtained via
            // IComponent2.GetCorresponding on the part-space entity.
            object mapped = component.GetCorresponding(entity);
            if (mapped == null)
            {
                throw new InvalidOperationException(Describe(reference) + ": could not map the part geometry into the assembly.");
            }
            return mapped;
        }

        /// <summary>
        /// Null or any unrecognised name gives 0, the first reference plane.
        /// </summary>
        private static int PlaneIndex(string? name) => (name ?? "front").Trim().ToLowerInvariant() switch
        {
            "top" => 1,
            "right" => 2,
            _ => 0
        };

        /// <summary>The part's (index)th standard datum plane, in the feature tree's own order.</summary>
        private static IFeature? FindDefaultPlane(IModelDoc2 model, int index)
        {
            int seen = 0;
            for (IFeature f = (IFeature)model.FirstFeature(); f != null; f = (IFeature)f.GetNextFeature())
            {
                if (f.GetTypeName2() == "RefPlane")
                {
                    // Only RefPlane features are counted, so index 1 is the second reference plane
                    // in tree order, whatever it is named.
                    if (seen == index) return f;
                    seen++;
                }
            }
            return null;
        }

        private static IFeature? FindOriginFeature(IModelDoc2 model)
        {
            for (IFeature f = (IFeature)model.FirstFeature(); f != null; f = (IFeature)f.GetNextFeature())
            {
                if (f.GetTypeName2() == "OriginProfileFeature")
                {
                    return f;
                }
            }
            return null;
        }

        /// <summary>
        /// Every face of the part's solid bodies, or the faces of one named feature if
        /// <paramref name="irFeatureId"/> is given.
        /// </summary>
        private static IEnumerable<IFace2> CandidateFaces(IModelDoc2 partDoc, AssemblyComponentPlan? plan, string? irFeatureId)
        {
            if (!string.IsNullOrEmpty(irFeatureId))
            {
                string? swName = null;
                // Plan feature ids are translated to SolidWorks feature names through
                // FeatureNames. With no plan, or no entry for the id, the id itself is used as the
                // feature name.
                plan?.FeatureNames?.TryGetValue(irFeatureId!, out swName);
                IFeature? feature = FindFeatureByName(partDoc, swName ?? irFeatureId!);
                if (feature == null)
                {
                    throw new InvalidOperationException($"Feature '{irFeatureId}' ({swName ?? "no SolidWorks name"}) was not found in the part.");
                }
                if (feature.GetFaces() is object[] faces)
                {
                    return faces.OfType<IFace2>();
                }
                return Enumerable.Empty<IFace2>();
            }
            return AllFaces(partDoc);
        }

        private static IEnumerable<IFace2> AllFaces(IModelDoc2 model)
        {
            // Only parts have bodies, so an assembly or any other document yields no faces.
            if (model is not IPartDoc part || part.GetBodies2((int)swBodyType_e.swSolidBody, true) is not object[] bodies)
            {
                yield break;
            }
            foreach (var body in bodies)
            {
                if ((body as IBody2)?.GetFaces() is object[] faces)
                {
                    foreach (IFace2 f in faces.OfType<IFace2>())
                    {
                        yield return f;
                    }
                }
            }
        }

        private static IFeature? FindFeatureByName(IModelDoc2 model, string name)
        {
            for (IFeature f = (IFeature)model.FirstFeature(); f != null; f = (IFeature)f.GetNextFeature())
            {
                if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return f;
                }
            }
            return null;
        }

        /// <summary>
        /// The planar face whose normal points along the requested side, and which lies farthest
        /// out in that direction.
        /// </summary>
        private static IFace2 FindPlanarFace(IModelDoc2 partDoc, AssemblyComponentPlan? plan, MateRefPlan reference)
        {
            double[] wanted = CadCommandExecutor.FaceSideNormal(reference.Side);
            IFace2? best = null;
            // Starting at double.MinValue lets the first qualifying face win even when every score
            // is negative.
            double bestScore = double.MinValue; // dot(face centre, wanted): highest for the outermost face
            foreach (IFace2 face in CandidateFaces(partDoc, plan, reference.Of))
            {
                try
                {
                    ISurface? surface = face.GetSurface() as ISurface;
                    if (surface == null || !surface.IsPlane())
                    {
                        continue;
                    }
                    double[]? normal = face.Normal as double[];
                    // A threshold of 0.99 admits normals within about 8.1 degrees of the requested
                    // side (acos 0.99). Faces tilted further are skipped.
                    if (normal == null || Dot(normal, wanted) < 0.99)
                    {
                        continue;
                    }
                    double[]? box = face.GetBox() as double[];
                    // Projects the face's bounding-box centre onto the side direction. For side
                    // +Z, a face centred at z = 0.02 m beats one at z = 0. A score within 1e-7 m
                    // of the best keeps the earlier face.
                    double score = Dot(Centre(box), wanted);
                    if (best == null || score > bestScore + 1e-7)
                    {
                        best = face;
                        bestScore = score;
                    }
                }
                catch { /* a face that won't answer is simply skipped */ }
            }
            if (best == null)
            {
                throw new InvalidOperationException(Describe(reference) + ": no planar face faces that way" + (string.IsNullOrEmpty(reference.Of) ? "." : " on that feature."));
            }
            return best;
        }

        private static IFace2 FindCylinder(IModelDoc2 partDoc, AssemblyComponentPlan? plan, MateRefPlan reference)
        {
            if (string.IsNullOrEmpty(reference.Of))
            {
                throw new InvalidOperationException(Describe(reference) + ": a cylinder reference needs 'of'.");
            }
            var candidates = new List<KeyValuePair<IFace2, double[]>>(); // (face, part-space centre)
            foreach (IFace2 face in CandidateFaces(partDoc, plan, reference.Of))
            {
                try
                {
                    ISurface? surface = face.GetSurface() as ISurface;
                    if (surface == null || !surface.IsCylinder())
                    {
                        continue;
                    }
                    double[]? box = face.GetBox() as double[];
                    candidates.Add(new KeyValuePair<IFace2, double[]>(face, Centre(box)));
                }
                catch { }
            }
            if (candidates.Count == 0)
            {
                throw new InvalidOperationException(Describe(reference) + ": feature has no cylindrical face.");
            }

            if (reference.Internal.HasValue)
            {
                // The hole/boss filter is applied only if it leaves at least one face; otherwise
                // it is ignored rather than failing the lookup.
                var matching = candidates.Where(c => IsInternal(c.Key) == reference.Internal.Value).ToList();
                if (matching.Count > 0)
                {
                    candidates = matching;
                }
            }

            if (reference.At != null && reference.At.Count >= 3)
            {
                // At is given in part-space millimetres. For example, [10, 0, 5] becomes (0.01, 0,
                // 0.005), which is compared with each face's bounding-box centre.
                double[] want = reference.At.Take(3).Select(Mm).ToArray();
                return candidates.OrderBy(c => Distance(c.Value, want)).First().Key;
            }
            // No tie-breaker given: the candidate nearest the part origin wins.
            return candidates.OrderBy(c => Distance(c.Value, new double[] { 0, 0, 0 })).First().Key;
        }

        /// <summary>
        /// Whether a cylindrical face is internal (a hole rather than a boss), judged from its
        /// normal against the direction to the cylinder axis and the face's surface sense.
        /// </summary>
        private static bool IsInternal(IFace2 face)
        {
            try
            {
                ISurface? surface = face.GetSurface() as ISurface;
                double[]? p = surface?.CylinderParams as double[];
                // Fewer than seven cylinder parameters, or any exception, counts as not internal.
                if (p == null || p.Length < 7)
                {
                    return false;
                }
                return CadCommandExecutor.ClassifyRoundFace(face, surface, p) == "hole";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A missing or short box gives the origin. Such a face then scores 0 in FindPlanarFace and
        /// sits at distance 0 from the origin in FindCylinder.
        /// </summary>
        private static double[] Centre(double[]? box) =>
            box != null && box.Length >= 6 ? new[] { (box![0] + box[3]) / 2.0, (box[1] + box[4]) / 2.0, (box[2] + box[5]) / 2.0 } : new[] { 0.0, 0, 0 };

        private static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

        private static double Distance(double[] a, double[] b) =>
            Math.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]) + (a[2] - b[2]) * (a[2] - b[2]));
    }
}
