/*
 * Adds verbs to the CadCommandExecutor partial class: assembly mates (add, limit, delete), reading
 * mate and constraint state, an empirical free-motion probe, interference and explode, and
 * document file operations (new, open, save, export, material, custom properties). Each verb reads
 * BridgeArgs, checks that a suitable document is bound, calls SolidWorks through interop and
 * returns a result dictionary, turning failures into BridgeCommandException codes such as
 * bad_request and execution_failed. Many verbs rebuild with EditRebuild3 and ignore rebuild
 * exceptions. MatesInternal walks the feature tree and feeds asm.mates, asm.mate_errors and the
 * error count returned by asm.mate. part.new_part and part.open clear the handle, sketch-plan and
 * pending-sketch state so nothing recorded for the previous document is reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrariLia.Core;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.sldworks;

namespace DrariLia.Copilot
{
    public partial class CadCommandExecutor
    {
        // ------------------------------------------------------------ mates

        [CadVerb("asm.mate", "Add a mate between two references: coincident, concentric, distance, parallel, perpendicular, angle, tangent, lock.",
            ReportsGeometry = false,
            Doc = "References are @face/@edge handles from asm.find_face, 'Comp-1:Front' (a component's plane/axis by name), or a bare component name (lock). In a coincident mate 'align' decides whether the assembly is physically possible: 'closest' lets SolidWorks pick, 'aligned'/'anti_aligned' force it. swAddMateError_NoError is 1; an angle mate reports over-defined even when created - that is reported as 'status', not as a failure. Check asm.mate_errors and asm.free_dof afterwards.")]
        [VerbParam("a", "string", "First reference.", Required = true)]
        [VerbParam("b", "string", "Second reference.", Required = true)]
        [VerbParam("kind", "string", "", Default = "coincident",
            Enum = "coincident,concentric,distance,parallel,perpendicular,angle,tangent,lock")]
        [VerbParam("align", "string", "", Default = "closest", Enum = "closest,aligned,anti_aligned")]
        [VerbParam("distance_mm", "number", "For distance mates.", Default = "0")]
        [VerbParam("angle_deg", "number", "For angle mates.", Default = "0")]
        [VerbParam("flip", "boolean", "Flip the dimension side.", Default = "false")]
        Dictionary<string, object> VerbMate(BridgeArgs args)
        {
            // The assembly wrapper returned here is used both to resolve the two references and to
            // create the mate, so both references are resolved before any mate is attempted.
            var asm = RequireAssembly();
            var a = ResolveMateRef(asm, args.GetString("a"), "asm.mate");
            var b = ResolveMateRef(asm, args.GetString("b"), "asm.mate");
            string status;
            string name;
            try
            {
                // The out status carries a note that is not a failure, such as an over-defined
                // angle mate; it is added to the result only when non-null.
                name = asm.AddMateBetween(a, b, args.GetString("kind", "coincident"),
                    args.GetString("align", "closest"), args.GetBool("flip", false),
                    args.GetDouble("distance_mm", 0), args.GetDouble("angle_deg", 0), out status);
            }
            catch (InvalidOperationException ex)
            {
                // Only InvalidOperationException is mapped to execution_failed, keeping its
                // message; any other exception type from AddMateBetween propagates unchanged.
                throw new BridgeCommandException("execution_failed", ex.Message);
            }

            // The rebuild runs before the error count below, so the solver state includes the new
            // mate; a failing rebuild is ignored so the created mate name is still returned.
            try { _document.EditRebuild3(); } catch { }
            var result = new Dictionary<string, object>
            {
                { "mate", name },
                { "kind", args.GetString("kind", "coincident") },
            };
            if (status != null)
                result["status"] = status;
            // The count covers every mate in error across the whole document, not only the one
            // just added, and it costs a full feature-tree walk through MatesInternal.
            result["mate_errors"] = MateErrorsInternal().Count;
            return result;
        }

        [CadVerb("asm.mate_planes", "Mate two components by NAMED reference planes or axes (robust: no face picking).",
            ReportsGeometry = false,
            Doc = "Named datums (Front/Top/Right or planes/axes you created in the part) make assembly mates robust to geometry edits. kind as in asm.mate.")]
        [VerbParam("component_a", "string", "", Required = true)]
        [VerbParam("ref_a", "string", "Plane/axis name on a.", Required = true)]
        [VerbParam("component_b", "string", "", Required = true)]
        [VerbParam("ref_b", "string", "Plane/axis name on b.", Required = true)]
        [VerbParam("kind", "string", "", Default = "coincident",
            Enum = "coincident,concentric,distance,parallel,perpendicular,angle")]
        [VerbParam("align", "string", "", Default = "closest", Enum = "closest,aligned,anti_aligned")]
        [VerbParam("distance_mm", "number", "", Default = "0")]
        [VerbParam("angle_deg", "number", "", Default = "0")]
        Dictionary<string, object> VerbMatePlanes(BridgeArgs args)
        {
            // Builds the 'Component:Plane' reference form that asm.mate accepts, e.g. component_a
            // 'Bracket-1' with ref_a 'Front' gives 'Bracket-1:Front'. No 'flip' key is passed, so
            // VerbMate uses its default of false.
            var a = new Dictionary<string, object>
            {
                { "a", args.GetString("component_a") + ":" + args.GetString("ref_a") },
                { "b", args.GetString("component_b") + ":" + args.GetString("ref_b") },
                { "kind", args.GetString("kind", "coincident") },
                { "align", args.GetString("align", "closest") },
                { "distance_mm", args.GetDouble("distance_mm", 0) },
                { "angle_deg", args.GetDouble("angle_deg", 0) },
            };
            // Delegates entirely to VerbMate, so its reference resolution, error mapping, rebuild
            // and mate-error count apply unchanged.
            return VerbMate(new BridgeArgs(a));
        }

        [CadVerb("asm.limit_mate", "Limit a distance or angle between two references to a range instead of locking it (travel limits).",
            ReportsGeometry = false)]
        [VerbParam("a", "string", "", Required = true)]
        [VerbParam("b", "string", "", Required = true)]
        [VerbParam("kind", "string", "", Default = "distance", Enum = "distance,angle")]
        [VerbParam("min", "number", "Lower limit (mm or deg).", Required = true)]
        [VerbParam("max", "number", "Upper limit (mm or deg).", Required = true)]
        [VerbParam("align", "string", "", Default = "closest", Enum = "closest,aligned,anti_aligned")]
        Dictionary<string, object> VerbLimitMate(BridgeArgs args)
        {
            var asm = RequireAssembly();
            var a = ResolveMateRef(asm, args.GetString("a"), "asm.limit_mate");
            var b = ResolveMateRef(asm, args.GetString("b"), "asm.limit_mate");
            // Both limits are required and read without a default; they are passed on in the units
            // the caller gave (mm or degrees, by kind).
            double lo = args.GetDouble("min");
            double hi = args.GetDouble("max");
            // Checked before any mate is created; min equal to max is accepted and gives a
            // zero-width range.
            if (hi < lo)
                throw new BridgeCommandException("bad_request", "max must be >= min.");
            string name;
            try
            {
                name = asm.AddLimitMate(a, b, args.GetString("kind", "distance"), lo, hi,
                    args.GetString("align", "closest"));
            }
            catch (InvalidOperationException ex)
            {
                throw new BridgeCommandException("execution_failed", ex.Message);
            }
            try { _document.EditRebuild3(); } catch { }
            return new Dictionary<string, object>
                { { "mate", name }, { "kind", args.GetString("kind", "distance") }, { "min", lo }, { "max", hi } };
        }

        [CadVerb("asm.delete_mate", "Delete a mate by name.")]
        [VerbParam("name", "string", "Mate feature name (from asm.mates).", Required = true)]
        Dictionary<string, object> VerbDeleteMate(BridgeArgs args)
        {
            // The returned assembly is not needed; the call only rejects a bound document that is
            // not an assembly.
            RequireAssembly();
            var name = args.GetString("name");
            bool notFound;
            // notFound separates a missing name (bad_request) from SolidWorks refusing the delete
            // (execution_failed), and the exception message reflects the same split.
            if (!DeleteTreeEntry(_document, name, out notFound))
                throw new BridgeCommandException(notFound ? "bad_request" : "execution_failed",
                    notFound ? "No mate named '" + name + "'." : "SolidWorks refused to delete '" + name + "'.");
            try { _document.EditRebuild3(); } catch { }
            return new Dictionary<string, object> { { "deleted", name } };
        }

        // ---------------------------------------------- mates / constraint state
        //
        // SolidWorks has no single "is this assembly valid" answer. These verbs give the agent
        // what the mates are (from the document, including mates nobody in this session made),
        // which of them failed and why, and which rigid-body motions are still open.

        static string MateTypeName(int type)
        {
            // Enum.GetName returns null for a value the enum does not define. swMateCOINCIDENT
            // becomes 'coincident', while an undefined type such as 99 becomes 'type_99'.
            string name = null;
            try { name = Enum.GetName(typeof(swMateType_e), type); } catch { }
            return !string.IsNullOrEmpty(name) ? name.Replace("swMate", "").ToLowerInvariant() : ("type_" + type);
        }

        /// <summary>Every mate in the document's tree, not just the ones this session
        /// recorded.</summary>
        List<Dictionary<string, object>> MatesInternal(string onlyComponent = null)
        {
            // Any exception during the walk is logged and the mates gathered so far are still
            // returned, so callers can get a partial list.
            var list = new List<Dictionary<string, object>>();
            try
            {
                // Only top-level features are walked via GetNextFeature; mates are reached solely
                // through the MateGroup folder's sub-features.
                var root = _document.FirstFeature() as IFeature;
                while (root != null)
                {
                    // Mates live in the MateGroup folder; walk its sub-features.
                    if (SafeTypeName(root) == "MateGroup")
                    {
                        var sub = root.GetFirstSubFeature() as IFeature;
                        while (sub != null)
                        {
                            var mate = sub.GetSpecificFeature2() as IMate2;
                            // Sub-features that are not mates (GetSpecificFeature2 does not give
                            // an IMate2) are skipped without an entry.
                            if (mate != null)
                            {
                                var info = new Dictionary<string, object> { { "name", SafeGetString(() => sub.Name) } };
                                // Each property is read in its own try so one failing call leaves
                                // the others intact; a failed read leaves that key absent, except
                                // status, which defaults to 'ok'.
                                try { info["type"] = MateTypeName(mate.Type); } catch { }
                                try
                                {
                                    // Any alignment value other than ALIGNED or ANTI_ALIGNED is
                                    // reported as 'closest'.
                                    info["alignment"] = mate.Alignment == (int)swMateAlign_e.swMateAlignALIGNED
                                        ? "aligned"
                                        : (mate.Alignment == (int)swMateAlign_e.swMateAlignANTI_ALIGNED ? "anti_aligned" : "closest");
                                }
                                catch { }
                                var components = new List<string>();
                                try
                                {
                                    // Component names come from each mate entity's reference
                                    // component; empty names are dropped, and Distinct below
                                    // collapses two entities on the same component into one name.
                                    int n = mate.GetMateEntityCount();
                                    for (int i = 0; i < n; i++)
                                    {
                                        var ent = mate.MateEntity(i);
                                        var comp = SafeGetString(() => ent?.ReferenceComponent?.Name2);
                                        if (!string.IsNullOrEmpty(comp)) components.Add(comp);
                                    }
                                }
                                catch { }
                                info["components"] = components.Distinct().ToList();

                                // Why a status is bad. A non-zero error code with warning=true is
                                // a warning; with warning=false the mate is in error.
                                int err = 0; bool warning = false;
                                try { err = sub.GetErrorCode2(out warning); } catch { }
                                // With err 0 the status is 'ok'; otherwise it is prefixed
                                // 'warning: ' or 'error: ' and followed by DescribeErrorCode's
                                // text, which is what MateErrorsInternal filters on.
                                info["status"] = err == 0
                                    ? "ok"
                                    : (warning ? "warning: " : "error: ") + DescribeErrorCode(err);
                                try { info["suppressed"] = sub.IsSuppressed(); } catch { }

                                // Signed distance / angle values the verbs care about.
                                try
                                {
                                    // A value is read only for distance and angle mates, from the
                                    // first dimension of the first display dimension.
                                    if (mate.Type == (int)swMateType_e.swMateDISTANCE
                                        || mate.Type == (int)swMateType_e.swMateANGLE)
                                    {
                                        var dim = mate.get_DisplayDimension2(0) as IDisplayDimension;
                                        var d = dim?.GetDimension2(0);
                                        if (d != null)
                                        {
                                            // SolidWorks system units are metres and radians, so
                                            // 0.0125 m becomes 12.5 (mm) and 0.5236 rad becomes
                                            // 30.0 (deg), each rounded to three decimals.
                                            double systemValue = DimensionSystemValue(d);
                                            info["value"] = mate.Type == (int)swMateType_e.swMateANGLE
                                                ? Math.Round(systemValue * 180.0 / Math.PI, 3)
                                                : Math.Round(systemValue * 1000.0, 3);
                                        }
                                    }
                                }
                                catch { }

                                // The component filter is case-insensitive; when a filter is
                                // given, a mate whose components could not be read is left out.
                                if (onlyComponent == null
                                    || components.Any(c => string.Equals(c, onlyComponent, StringComparison.OrdinalIgnoreCase)))
                                    list.Add(info);
                            }
                            // Advancing happens outside the IMate2 check so non-mate sub-features
                            // do not stop the walk.
                            sub = sub.GetNextSubFeature() as IFeature;
                        }
                    }
                    root = root.GetNextFeature() as IFeature;
                }
            }
            catch (Exception ex) { PluginLog.WriteLine("[Copilot] asm.mates walk failed: " + ex.Message); }
            return list;
        }

        /// <summary>Mates whose status is an error - the ones that say the assembly is not valid.</summary>
        List<Dictionary<string, object>> MateErrorsInternal()
        {
            // Only statuses beginning with 'error' count; 'warning: ...' entries and entries with
            // no string status are excluded.
            return MatesInternal().Where(m =>
            {
                var s = m["status"] as string;
                return !string.Equals(s, "ok", StringComparison.Ordinal) && (s ?? "").StartsWith("error");
            }).ToList();
        }

        [CadVerb("asm.mates", "List every mate (including ones made outside this session): type, alignment, components, value, status.",
            Mutates = false,
            Doc = "Together with asm.free_dof this answers 'why can this part still move'. Status carries SolidWorks' own error name.")]
        [VerbParam("component", "string", "Only mates touching this component.")]
        Dictionary<string, object> VerbMates(BridgeArgs args)
        {
            RequireAssembly();
            // Without a 'component' argument, null is passed and every mate is listed.
            var list = MatesInternal(args.Has("component") ? args.GetString("component") : null);
            return new Dictionary<string, object> { { "count", list.Count }, { "mates", list } };
        }

        [CadVerb("asm.mate_errors", "Mates in error (over-defined, failing, dangling) with SolidWorks' error names.",
            Mutates = false,
            Doc = "Zero errors is one of the two mechanical quality gates (the other is asm.interferences). Run after every few mates.")]
        Dictionary<string, object> VerbMateErrors(BridgeArgs args)
        {
            RequireAssembly();
            // Rebuilding first makes the error codes reflect the current solve rather than a stale
            // one.
            try { _document.EditRebuild3(); } catch { }
            var errors = MateErrorsInternal();
            // Distinct drops repeated component objects among the dictionary values so each
            // component is reported once.
            var states = _asm.Components.Values.Distinct().Select(c => new Dictionary<string, object>
            {
                { "component", SafeGetString(() => c.Name2) },
                { "status", AssemblyExecutor.ConstrainedStatusName(c) },
            }).ToList();
            return new Dictionary<string, object>
            {
                { "count", errors.Count }, { "errors", errors },
                { "valid", errors.Count == 0 },
                { "components", states },
                { "over_constrained", states.Where(s => (string)s["status"] == "over_constrained"
                    || (string)s["status"] == "no_solution").Select(s => s["component"]).ToList() },
            };
        }

        [CadVerb("asm.free_dof", "Measure which translations and rotations a component can still make (empirically, by nudging it and letting the solver answer).",
            Mutates = false,
            Doc = "Moves the component a little along each assembly axis / about each axis, rebuilds, reads where it ended up, then puts it back. A pin with a concentric + a face mate comes back with free_rotations ['y']. (GetRemainingDOFs does not marshal through automation, so this measures instead.) Fixed or fully constrained components report nothing free.")]
        [VerbParam("component", "string", "", Required = true)]
        [VerbParam("delta_mm", "number", "Nudge distance.", Default = "3")]
        [VerbParam("delta_deg", "number", "Nudge angle.", Default = "10")]
        Dictionary<string, object> VerbFreeDof(BridgeArgs args)
        {
            var asm = RequireAssembly();
            var comp = RequireComponent(asm, args.GetString("component"), "asm.free_dof");
            // d is added to translation entries of the transform array, so it is in the same units
            // as those entries, not millimetres.
            double d = Mm(args.GetPositiveDouble("delta_mm", 3.0));
            double degrees = args.GetPositiveDouble("delta_deg", 10.0);
            var result = new Dictionary<string, object>
            {
                { "component", SafeGetString(() => comp.Name2) },
                { "status", AssemblyExecutor.ConstrainedStatusName(comp) },
            };
            bool fixedComp = false;
            try { fixedComp = comp.IsFixed(); } catch { }
            // A fixed component skips the probe; in this early return the 'fully_constrained' key
            // is not set.
            if (fixedComp)
            {
                result["free_translations"] = new string[0];
                result["free_rotations"] = new string[0];
                return result;
            }

            var math = (IMathUtility)_swApp.GetMathUtility();
            // The transform array holds a row-major 3x3 rotation in entries 0-8 and the
            // translation in entries 9-11, which is what the indexing below relies on.
            var original = comp.Transform2;
            if (original == null)
                throw new BridgeCommandException("execution_failed", "Could not read the component transform.");
            double[] origin = (double[])original.ArrayData;

            // The move-and-check only works if SolidWorks is showing this document;
            // otherwise every nudge moves something else.
            asm.ActivateDocument();

            var translations = new List<string>();
            var rotations = new List<string>();
            string[] axisNames = { "x", "y", "z" };
            try
            {
                for (int axis = 0; axis < 3; axis++)
                {
                    // Translation along the assembly axis.
                    var moved = (double[])origin.Clone();
                    // Only the translation entry for this axis changes; the rotation block stays
                    // as in the original.
                    moved[9 + axis] += d;
                    comp.Transform2 = math.CreateTransform(moved);
                    try { _document.EditRebuild3(); } catch { }
                    var now = (double[])comp.Transform2.ArrayData;
                    // The half-nudge threshold tells a free axis from one the solver pulled back:
                    // with a 3 mm nudge, staying about 3 mm away means free, while ending 1 mm
                    // away (under 1.5 mm) means held.
                    if (Math.Abs(now[9 + axis] - origin[9 + axis]) > d * 0.5)
                        translations.Add(axisNames[axis]);
                    // Restoring and rebuilding after each axis makes every test start from the
                    // original placement, so one axis's result cannot leak into the next.
                    comp.Transform2 = math.CreateTransform((double[])origin.Clone());
                    try { _document.EditRebuild3(); } catch { }
                }

                for (int axis = 0; axis < 3; axis++)
                {
                    // Rotation about that axis through the component origin.
                    double a = degrees * Math.PI / 180.0;
                    double c = Math.Cos(a), s = Math.Sin(a);
                    double[] rot;
                    switch (axis)
                    {
                        // One row-major 3x3 rotation per axis: x, y and z in turn.
                        case 0: rot = new[] { 1, 0, 0, 0, c, s, 0, -s, c }; break;
                        case 1: rot = new[] { c, 0, -s, 0, 1, 0, s, 0, c }; break;
                        default: rot = new[] { c, s, 0, -s, c, 0, 0, 0, 1 }; break;
                    }
                    // new rotation block = origin block x rot
                    var block = (double[])origin.Clone();
                    // Row-major product block[i][j] = sum over k of origin[i][k] times rot[k][j];
                    // translation entries keep the cloned values, so the rotation is about the
                    // component origin.
                    for (int i = 0; i < 3; i++)
                        for (int j = 0; j < 3; j++)
                            block[i * 3 + j] = origin[i * 3] * rot[j] + origin[i * 3 + 1] * rot[3 + j] + origin[i * 3 + 2] * rot[6 + j];
                    comp.Transform2 = math.CreateTransform(block);
                    try { _document.EditRebuild3(); } catch { }
                    var after = (double[])comp.Transform2.ArrayData;
                    double delta = 0;
                    // The sum of absolute differences over the nine rotation entries is compared
                    // with EndpointSnapMm; a solver that snaps the part back leaves this sum near
                    // zero.
                    for (int i = 0; i < 9; i++) delta += Math.Abs(after[i] - origin[i]);
                    if (delta > EndpointSnapMm) rotations.Add(axisNames[axis]);
                    comp.Transform2 = math.CreateTransform((double[])origin.Clone());
                    try { _document.EditRebuild3(); } catch { }
                }
            }
            finally
            {
                // Always put the component back where it was.
                try { comp.Transform2 = math.CreateTransform((double[])origin.Clone()); _document.EditRebuild3(); } catch { }
            }

            result["free_translations"] = translations;
            result["free_rotations"] = rotations;
            // True only when no axis moved freely in either loop.
            result["fully_constrained"] = translations.Count == 0 && rotations.Count == 0;
            return result;
        }

        // ------------------------------------------------------------ interferences

        [CadVerb("asm.interferences", "Interference check across all components (zero overlap is the quality gate).",
            Mutates = false,
            Doc = "Coincident faces are not counted as interference. Reports pairs with the overlap volume.")]
        Dictionary<string, object> VerbInterferences(BridgeArgs args)
        {
            var asm = RequireAssembly();
            // Rebuilt first so the interference check works on the current geometry.
            try { _document.EditRebuild3(); } catch { }
            return asm.InterferencesVerb();
        }

        // ------------------------------------------------------------ exploded view

        [CadVerb("asm.explode", "Create an exploded view (SolidWorks AutoExplode) or collapse it.",
            Doc = "method='auto' uses SolidWorks' own planner (nested parts can stay inside each other - inspect the render). collapse=true folds the current exploded view back.")]
        [VerbParam("collapse", "boolean", "Collapse instead of explode.", Default = "false")]
        Dictionary<string, object> VerbExplode(BridgeArgs args)
        {
            RequireAssembly();
            // The document is cast directly; RequireAssembly above is what ensures the cast target
            // is an assembly.
            var asm = (IAssemblyDoc)_document;
            bool collapse = args.GetBool("collapse", false);
            try
            {
                // The 'exploded' flag returned below is derived from the request, not read back
                // from the document.
                if (collapse) asm.ViewExplodeAssembly();  // toggles exploded off when active
                else asm.AutoExplode();
            }
            catch (Exception ex) { throw new BridgeCommandException("execution_failed", (collapse ? "Collapse" : "Explode") + " failed: " + ex.Message); }
            try { _document.ViewZoomtofit2(); } catch { }
            return new Dictionary<string, object>
                { { "document", SafeTitle(_document) }, { "exploded", !collapse } };
        }

        // ------------------------------------------------------------ assembly saving

        [CadVerb("asm.save", "Save the assembly (save-as when a path or name is given).")]
        [VerbParam("path", "string", "Absolute .SLDASM path.")]
        [VerbParam("folder", "string", "")]
        [VerbParam("name", "string", "")]
        Dictionary<string, object> VerbSaveAssembly(BridgeArgs args)
        {
            RequireAssembly();
            // Reuses part.save; with an assembly bound, VerbSave picks the .SLDASM extension when
            // it generates the file name.
            return VerbSave(args);
        }

        // ------------------------------------------------------------ part file

        [CadVerb("part.new_part", "Create a new part document from the default template and bind this session to it.",
            Doc = "Call once at the start of a new part. Every later verb in the session acts on this document until another part.new_part / part.open. Returns the document title you pass as 'document' to cad_verb.")]
        [VerbParam("name", "string", "Display name recorded for the part (the file name is chosen at part.save).")]
        [VerbParam("material", "string", "SolidWorks material name, e.g. 'AISI 304', 'Plain Carbon Steel'.")]
        Dictionary<string, object> VerbNewPart(BridgeArgs args)
        {
            // Without 'name' the recorded name is 'Part'; material is null when not given.
            var name = args.GetString("name", "Part");
            var material = args.Has("material") ? args.GetString("material") : null;
            var r = BeginPart(name, material);
            // Everything the previous part recorded is now stale.
            _handles.Clear();
            _verbSketchPlans.Clear();
            _pendingSketch = null;
            r["message"] = "New part bound. Sketch on Front/Top/Right (sketch.begin) and extrude/revolve to make the base body.";
            return r;
        }

        [CadVerb("part.open", "Open an existing part file and bind this session to it.",
            Doc = "For modifying a saved part. Read inspect.model_summary before changing anything.")]
        [VerbParam("path", "string", "Absolute path of the .SLDPRT file.", Required = true)]
        Dictionary<string, object> VerbOpenPart(BridgeArgs args)
        {
            var path = args.GetString("path");
            int err = 0, warn = 0;
            // Opened silently as a part; the empty string selects no named configuration, and err
            // feeds the failure message.
            var doc = _swApp.OpenDoc6(path, (int)swDocumentTypes_e.swDocPART,
                (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref err, ref warn);
            if (doc == null) throw new BridgeCommandException("execution_failed",
                "SolidWorks could not open '" + path + "' (error " + err + ").");
            // Binding comes before clearing the session state, and the geometry report is added to
            // the result after binding.
            Bind(doc);
            _handles.Clear();
            _verbSketchPlans.Clear();
            _pendingSketch = null;
            var r = new Dictionary<string, object> { { "document", SafeTitle(doc) }, { "path", path } };
            GeometryReport(doc, r);
            return r;
        }

        [CadVerb("part.save", "Save the bound document (save-as when a path or name is given).",
            Doc = "Needed before an assembly can reference the part and before export. Without 'path', saves into the generated-files folder under 'name'. A document that is already saved is saved in place.")]
        [VerbParam("path", "string", "Absolute target path (.SLDPRT). Overrides folder/name.")]
        [VerbParam("folder", "string", "Target folder; omit for the generated-files folder.")]
        [VerbParam("name", "string", "File name without extension; omit for the document title.")]
        Dictionary<string, object> VerbSave(BridgeArgs args)
        {
            var model = RequireBound();
            // Any open sketch is exited before saving, as in part.export.
            ExitActiveSketch(model);
            string saved;
            // Three cases: an explicit path does a save-as there; an already-saved document with
            // no name or folder saves in place; anything else goes through SaveDocument with a
            // generated path.
            if (args.Has("path"))
            {
                saved = args.GetString("path");
                int err = 0, warn = 0;
                if (!model.Extension.SaveAs3(saved,
                        (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                        (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, null, ref err, ref warn))
                    throw new BridgeCommandException("execution_failed",
                        "SolidWorks could not save '" + saved + "' (error " + err + ").");
            }
            else
            {
                string existing = SafeGetString(() => model.GetPathName());
                if (!string.IsNullOrEmpty(existing) && !args.Has("name") && !args.Has("folder"))
                {
                    int err = 0, warn = 0;
                    if (!model.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref err, ref warn))
                        throw new BridgeCommandException("execution_failed",
                            "SolidWorks could not save '" + existing + "' (error " + err + ").");
                    saved = existing;
                }
                else
                {
                    // The extension follows the document type, so assemblies saved through
                    // asm.save get .SLDASM.
                    string ext = DocTypeName(model) == "assembly" ? ".SLDASM" : ".SLDPRT";
                    // A null folder lets SaveDocument choose its default; the name falls back to
                    // the document title, then to 'part'.
                    saved = AssemblyExecutor.SaveDocument(model,
                        args.Has("folder") ? args.GetString("folder") : null,
                        args.Has("name") ? args.GetString("name") : (SafeTitle(model) ?? "part"), ext);
                }
            }
            return new Dictionary<string, object> { { "document", SafeTitle(model) }, { "saved_path", saved } };
        }

        [CadVerb("part.export", "Export the bound document to STEP / IGES / STL / Parasolid by file extension.",
            Doc = "The document must be saved first (part.save). Format follows the extension: .step/.stp, .igs/.iges, .stl, .x_t.")]
        [VerbParam("path", "string", "Absolute target path with the format's extension.", Required = true)]
        Dictionary<string, object> VerbExport(BridgeArgs args)
        {
            var model = RequireBound();
            var path = args.GetString("path");
            ExitActiveSketch(model);
            int err = 0, warn = 0;
            // SaveAs3 picks the export format from the path's extension, so an unsupported
            // extension surfaces as a false return and the error code.
            if (!model.Extension.SaveAs3(path,
                    (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                    (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, null, ref err, ref warn))
                throw new BridgeCommandException("execution_failed",
                    "Export to '" + path + "' failed (error " + err + "). Is the part saved?");
            return new Dictionary<string, object> { { "document", SafeTitle(model) }, { "exported_path", path } };
        }

        // --------------------------------------------------- material / metadata

        [CadVerb("part.set_material", "Assign a SolidWorks material to the bound part.",
            Doc = "Names as in the SolidWorks Materials library ('AISI 1020', 'Aluminum 6061-T6').")]
        [VerbParam("material", "string", "Material name.", Required = true)]
        [VerbParam("database", "string", "Material database file.", Default = "SOLIDWORKS Materials.sldmat")]
        Dictionary<string, object> VerbSetMaterial(BridgeArgs args)
        {
            var model = RequireBound();
            // Rejects assemblies and other non-part documents before any material is touched.
            var part = model as IPartDoc
                ?? throw new BridgeCommandException("wrong_document_type", "Materials apply to parts.");
            var name = args.GetString("material");
            part.SetMaterialPropertyName2("",
                args.GetString("database", "SOLIDWORKS Materials.sldmat"), name);
            string applied = null;
            try { string db; applied = part.GetMaterialPropertyName2("", out db); } catch { }
            // The material is read back and compared case-insensitively, because a name the
            // library does not know leaves the material unchanged. An empty or different value
            // throws, and the message shows what is applied now.
            if (string.IsNullOrEmpty(applied) || !string.Equals(applied, name, StringComparison.OrdinalIgnoreCase))
                throw new BridgeCommandException("execution_failed",
                    "SolidWorks did not accept material '" + name + "' (now '" + applied + "'). Check the exact library name.");
            return new Dictionary<string, object> { { "document", SafeTitle(model) }, { "material", applied } };
        }

        [CadVerb("part.set_property", "Write a custom property (title block metadata) on the bound document.",
            Doc = "Properties such as Description, Material, PartNo feed the drawing title block. Overwrites an existing value.")]
        [VerbParam("name", "string", "Property name.", Required = true)]
        [VerbParam("value", "string", "Property value (text).", Required = true)]
        [VerbParam("configuration", "string", "Configuration name; empty for the document-level property.", Default = "")]
        Dictionary<string, object> VerbSetProperty(BridgeArgs args)
        {
            var model = RequireBound();
            // An empty configuration name selects the document-level property manager.
            var cpm = model.Extension.get_CustomPropertyManager(args.GetString("configuration", ""));
            var name = args.GetString("name");
            var value = args.GetString("value");
            // ReplaceValue overwrites an existing property of the same name; the return code is
            // passed back as 'status' without interpretation.
            int rc = cpm.Add3(name, (int)swCustomInfoType_e.swCustomInfoText, value,
                (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
            // Read back what SolidWorks resolved.
            string resolved = null, raw = null; bool wasResolved;
            // The reported value prefers the resolved text, then the raw text, then the input, so
            // a failed read still returns something.
            try { cpm.Get5(name, false, out raw, out resolved, out wasResolved); } catch { }
            return new Dictionary<string, object>
                { { "document", SafeTitle(model) }, { "name", name }, { "value", resolved ?? raw ?? value }, { "status", rc } };
        }

        // ------------------------------------------------------- plumbing helpers

        SketchPlan RequirePendingSketch(string verb)
        {
            // Verbs that add to a sketch fail with bad_request here instead of acting on a null
            // plan.
            if (_pendingSketch == null)
                throw new BridgeCommandException("bad_request",
                    verb + ": no sketch is open. Call sketch.begin first.");
            return _pendingSketch;
        }

        /// <summary>
        /// Reads a required number by name with no default.
        /// </summary>
        static double Num(BridgeArgs args, string name) { return args.GetDouble(name); }
    }
}
