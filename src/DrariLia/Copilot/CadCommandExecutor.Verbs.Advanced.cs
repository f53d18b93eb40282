/*
 * Turns bridge arguments into SolidWorks part features for mechanical shapes: revolves, sweeps,
 * lofts, helices, ribs, edge treatments, threads, shells, drafts, holes, patterns and mirrors,
 * plus dimension and delete edits. Most verbs read their arguments into a FeaturePlan and pass it,
 * with the verb name, to RunFeature. Fillet and chamfer first build their edge choice in
 * EdgeFeaturePlan, shell resolves face handles up front, and hole wizard takes its drill face from
 * the stored plan of its sketch. Cosmetic thread, set/get dimension and delete feature work on the
 * model from RequireBound directly. Argument problems raise BridgeCommandException "bad_request";
 * SolidWorks refusals raise "execution_failed".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace DrariLia.Copilot
{
    // Verbs aimed at mechanical parts rather than generic features: revolved
    // shafts/housings, grooves, swept handles/coils, lofted transitions, helices,
    // ribs, edge treatments, threads, shells, drafts, hole wizard, patterns and edit verbs.
    public partial class CadCommandExecutor
    {
        // --- revolve / revolve-cut ---

        [CadVerb("part.revolve", "Revolve a half-profile sketch about its x or y sketch axis into a boss.",
                 ReportsGeometry = true,
                 Doc = "The profile must lie on ONE side of the axis and be closed. Draw it with "
                       + "sketch.draw using a turned_profile entity (od_steps/bore_steps) for any shaft/"
                       + "bushing/housing; pass revolve_axis to sketch.draw/sketch.end or draw a centerline "
                       + "on the axis.")]
        [VerbParam("sketch", "string", "", Required = true)]
        [VerbParam("angle_deg", "number", "", Default = "360")]
        [VerbParam("axis", "string", "Sketch axis of revolution.", Default = "x", Enum = "x,y")]
        [VerbParam("merge", "boolean", "", Default = "true")]
        [VerbParam("id", "string", "")]
        Dictionary<string, object> VerbRevolve(BridgeArgs args)
        {
            // The boss variant of the shared revolve plan; RunFeature gets the verb name so its
            // results and errors are reported under part.revolve.
            return RunFeature(RevolvePlan(args, cut: false), "part.revolve");
        }

        [CadVerb("part.revolve_cut", "Revolve-cut a profile out of the body (grooves, undercuts, chamfered bores).",
                 ReportsGeometry = true,
                 Doc = "For a groove: a small rectangle straddling the outer surface, revolved about the same "
                       + "axis as the body.")]
        [VerbParam("sketch", "string", "", Required = true)]
        [VerbParam("angle_deg", "number", "", Default = "360")]
        [VerbParam("axis", "string", "", Default = "x", Enum = "x,y")]
        [VerbParam("id", "string", "")]
        Dictionary<string, object> VerbRevolveCut(BridgeArgs args)
        {
            // Same plan builder as part.revolve with cut set, so both verbs read identical
            // arguments; only the plan type differs.
            return RunFeature(RevolvePlan(args, cut: true), "part.revolve_cut");
        }

        /// <summary>
        /// Builds the plan for both revolve verbs. The axis is lower-cased, so "X" and "x" are
        /// treated alike, and the angle defaults to a full 360 degrees. Merge is read even for a
        /// cut, since the same plan shape serves both; part.revolve_cut simply declares no merge
        /// parameter.
        /// </summary>
        FeaturePlan RevolvePlan(BridgeArgs args, bool cut)
        {
            // Type "revolve_cut" or "revolve" is the only field the cut flag changes.
            return new FeaturePlan
            {
                Id = args.GetString("id", ""),
                Type = cut ? "revolve_cut" : "revolve",
                Sketch = SketchRef(args, "sketch"),
                Angle = args.GetDouble("angle_deg", 360),
                Axis = args.GetString("axis", "x").ToLowerInvariant(),
                Merge = args.GetBool("merge", true),
            };
        }

        // --- sweep ---

        [CadVerb("part.sweep", "Sweep a closed profile sketch along an open path sketch or a helix (pipes, handles, threads).",
                 ReportsGeometry = true,
                 Doc = "The path sketch lies on a plane perpendicular to the profile's and starts where the "
                       + "profile is. path may be a helix feature id from part.helix.")]
        [VerbParam("profile", "string", "Closed profile sketch id.", Required = true)]
        [VerbParam("path", "string", "Open path sketch id or helix feature id.", Required = true)]
        [VerbParam("cut", "boolean", "Sweep-cut instead of boss.", Default = "false")]
        [VerbParam("id", "string", "")]
        Dictionary<string, object> VerbSweep(BridgeArgs args)
        {
            // Profile and path both go through SketchRef; the cut flag only switches the plan type
            // between "sweep_cut" and "sweep".
            var plan = new FeaturePlan
            {
                Id = args.GetString("id", ""),
                Type = args.GetBool("cut", false) ? "sweep_cut" : "sweep",
                Sketch = SketchRef(args, "profile"),
                Path = SketchRef(args, "path"),
            };
            return RunFeature(plan, "part.sweep");
        }

        // --- loft ---

        [CadVerb("part.loft", "Loft through 2+ closed profile sketches on parallel planes.",
                 ReportsGeometry = true,
                 Doc = "Profiles must be on the same datum at different offsets (sketch.begin offset_mm), in order.")]
        [VerbParam("profiles", "array", "Ordered sketch ids (2+).", Required = true)]
        [VerbParam("cut", "boolean", "", Default = "false")]
        [VerbParam("id", "string", "")]
        Dictionary<string, object> VerbLoft(BridgeArgs args)
        {
            // The list keeps the caller's order, which is the order the profiles are lofted
            // through.
            var profiles = args.GetStringList("profiles");
            // Rejected before any plan is built: a single id such as ["s1"] or an empty list gives
            // bad_request and touches nothing in the model.
            if (profiles.Count < 2)
                throw new BridgeCommandException("bad_request", "A loft needs at least two profile sketches.");
            return RunFeature(new FeaturePlan
            {
                Id = args.GetString("id", ""),
                Type = args.GetBool("cut", false) ? "loft_cut" : "loft",
                Profiles = profiles,
            }, "part.loft");
        }

        // --- helix ---

        [CadVerb("part.helix", "Create a helix curve from a sketch holding exactly one circle (then sweep along it).",
                 ReportsGeometry = false)]
        [VerbParam("sketch", "string", "Sketch with one circle.", Required = true)]
        [VerbParam("pitch_mm", "number", "", Required = true)]
        [VerbParam("height_mm", "number", "Height (or give revolutions).")]
        [VerbParam("revolutions", "number", "")]
        [VerbParam("clockwise", "boolean", "", Default = "true")]
        [VerbParam("taper_deg", "number", "", Default = "0")]
        [VerbParam("id", "string", "")]
        Dictionary<string, object> VerbHelix(BridgeArgs args)
        {
            // At least one of height_mm or revolutions must be present; both may be given, and
            // then both are carried on the plan.
            if (!args.Has("height_mm") && !args.Has("revolutions"))
                throw new BridgeCommandException("bad_request",
                    "A helix needs height_mm or revolutions.");
            // Height and Revolutions stay null when their argument is absent, so a missing value
            // is distinguishable from a given one. Taper defaults to 0 and clockwise to true.
            var plan = new FeaturePlan
            {
                Id = args.GetString("id", ""),
                Type = "helix",
                Sketch = SketchRef(args, "sketch"),
                Pitch = args.GetPositiveDouble("pitch_mm"),
                Height = args.Has("height_mm") ? args.GetPositiveDouble("height_mm") : (double?)null,
                Revolutions = args.Has("revolutions") ? args.GetPositiveDouble("revolutions") : (double?)null,
                Clockwise = args.GetBool("clockwise", true),
                TaperAngle = args.GetDouble("taper_deg", 0),
            };
            return RunFeature(plan, "part.helix");
        }

        // --- rib ---

        [CadVerb("part.rib", "Add a rib from an open line/arc sketch cutting through the part's interior.",
                 ReportsGeometry = true,
                 Doc = "Material fills from the sketch line to the body; thickness is centred on the line. "
                       + "Stiffeners, webs.")]
        [VerbParam("sketch", "string", "Open sketch.", Required = true)]
        [VerbParam("thickness_mm", "number", "", Required = true)]
        [VerbParam("id", "string", "")]
        Dictionary<string, object> VerbRib(BridgeArgs args)
        {
            // Thickness is the full rib width, centred on the sketch line according to the verb's
            // Doc text.
            return RunFeature(new FeaturePlan
            {
                Id = args.GetString("id", ""),
                Type = "rib",
                Sketch = SketchRef(args, "sketch"),
                Thickness = args.GetPositiveDouble("thickness_mm"),
            }, "part.rib");
        }

        // --- selectors shared by fillet / chamfer ---

        static FaceRefPlan FaceRef(string side, string of)
        {
            // Null and empty scopes are both stored as null, so "no feature restriction" has one
            // representation in the plan.
            return new FaceRefPlan { Side = side, Of = string.IsNullOrEmpty(of) ? null : of };
        }

        // Attach the edge spec to a feature plan: explicit @edge handles win; else a typed
        // filter (of/face/kind/along/length); else the named EdgeSelector.
        FeaturePlan EdgeFeaturePlan(IModelDoc2 model, BridgeArgs args, string type, string verb)
        {
            // Only id and type are set here; the caller adds the size values (radius or distance
            // and angle) afterwards.
            var f = new FeaturePlan { Id = args.GetString("id", ""), Type = type };
            // Explicit @edge handles are tried first and, when resolved, take precedence over
            // every filter and selector argument.
            f.ExplicitEdges = ResolveHandleList(model, args, "edges", verb, typeof(IEdge));
            // Only without handles do the filter and named-selector paths apply.
            if (f.ExplicitEdges == null)
            {
                // Any one of these keys switches to the typed filter. max_length_mm alone does not
                // pick this branch; it is only read once one of the listed keys is present.
                if (args.Has("of") || args.Has("face") || args.Has("kind")
                    || args.Has("along") || args.Has("min_length_mm"))
                {
                    // Each filter field is set only when its key is present, except kind, which
                    // defaults to "all". The face side carries the same of scope, so face=top with
                    // of=Boss1 means the top face of that feature.
                    f.Edges = new EdgeFilterPlan
                    {
                        Of = args.Has("of") ? args.GetString("of", null) : null,
                        Face = args.Has("face") ? FaceRef(args.GetString("face", null),
                            args.Has("of") ? args.GetString("of", null) : null) : null,
                        Kind = args.GetString("kind", "all"),
                        Along = args.Has("along") ? args.GetString("along", null) : null,
                        MinLengthMm = args.Has("min_length_mm") ? args.GetDouble("min_length_mm") : (double?)null,
                        MaxLengthMm = args.Has("max_length_mm") ? args.GetDouble("max_length_mm") : (double?)null,
                    };
                }
                else
                {
                    // Without handles or filter keys, the named selector applies, "all_edges" by
                    // default.
                    f.EdgeSelector = args.GetString("selector", "all_edges");
                    if (f.EdgeSelector == "feature_edges")
                        f.Seed = args.GetString("of", "");
                }
            }
            // Exactly one of ExplicitEdges, Edges or EdgeSelector is meaningful on the returned
            // plan, by the precedence above.
            return f;
        }

        /// <summary>
        /// The Doc text is what callers see; the three ways of picking edges it lists map onto the
        /// three branches of EdgeFeaturePlan.
        /// </summary>
        [CadVerb("part.fillet", "Round selected edges with a constant radius.",
                 ReportsGeometry = true,
                 Doc = "Pick edges three ways: edges=[@edge_N,...] from inspect.edges / inspect.find_edge "
                       + "(exact, preferred); a filter (of=<feature>, face=<side>, kind=straight|circular, "
                       + "along=x|y|z, min/max_length_mm); or selector=all_edges|vertical_edges|top_face_edges|"
                       + "bottom_face_edges|circular_edges|feature_edges(+of). Tangent seams are skipped. "
                       + "Keep the size below half the shortest selected edge and below a quarter of the thinnest wall.")]
        [VerbParam("radius_mm", "number", "", Required = true)]
        [VerbParam("edges", "array", "@edge handles.")]
        [VerbParam("of", "string", "Feature whose edges to consider.")]
        [VerbParam("face", "string", "Face side whose edges to consider.", Enum = "top,bottom,front,back,left,right")]
        [VerbParam("kind", "string", "", Enum = "all,straight,circular")]
        [VerbParam("along", "string", "", Enum = "x,y,z")]
        [VerbParam("min_length_mm", "number", "")]
        [VerbParam("max_length_mm", "number", "")]
        [VerbParam("selector", "string", "Named selector when no handles/filter given.", Default = "all_edges")]
        [VerbParam("id", "string", "")]
        Dictionary<string, object> VerbFillet(BridgeArgs args)
        {
            // Edge resolution needs the bound model because @edge handles are turned into live
            // IEdge objects here, before RunFeature runs.
            var plan = EdgeFeaturePlan(RequireBound(), args, "fillet", "part.fillet");
            // The radius is added after edge selection; a missing or invalid radius_mm therefore
            // fails after the edges have been resolved.
            plan.Radius = args.GetPositiveDouble("radius_mm");
            return RunFeature(plan, "part.fillet");
        }

        [CadVerb("part.chamfer", "Chamfer selected edges (distance + angle).",
                 ReportsGeometry = true,
                 Doc = "Pick edges three ways: edges=[@edge_N,...] from inspect.edges / inspect.find_edge "
                       + "(exact, preferred); a filter (of=<feature>, face=<side>, kind=straight|circular, "
                       + "along=x|y|z, min/max_length_mm); or selector=all_edges|vertical_edges|top_face_edges|"
                       + "bottom_face_edges|circular_edges|feature_edges(+of). Tangent seams are skipped. "
                       + "Keep the size below half the shortest selected edge and below a quarter of the thinnest wall.")]
        [VerbParam("distance_mm", "number", "", Required = true)]
        [VerbParam("angle_deg", "number", "", Default = "45")]
        [VerbParam("edges", "array", "@edge handles.")]
        [VerbParam("of", "string", "")]
        [VerbParam("face", "string", "", Enum = "top,bottom,front,back,left,right")]
        [VerbParam("kind", "string", "", Enum = "all,straight,circular")]
        [VerbParam("along", "string", "", Enum = "x,y,z")]
        [VerbParam("min_length_mm", "number", "")]
        [VerbParam("max_length_mm", "number", "")]
        [VerbParam("selector", "string", "", Default = "all_edges")]
        [VerbParam("id", "string", "")]
        Dictionary<string, object> VerbChamfer(BridgeArgs args)
        {
            // Shares the edge-picking logic with part.fillet; only the plan type and size fields
            // differ.
            var plan = EdgeFeaturePlan(RequireBound(), args, "chamfer", "part.chamfer");
            plan.Distance = args.GetPositiveDouble("distance_mm");
            // The angle defaults to 45 degrees, giving an equal-distance chamfer for a given
            // distance_mm.
            plan.ChamferAngle = args.GetDouble("angle_deg", 45);
            return RunFeature(plan, "part.chamfer");
        }

        // --- cosmetic thread (the right answer for threaded designs, not a helical sweep cut) ---

        [CadVerb("part.cosmetic_thread", "Mark a cylinder as threaded with a cosmetic thread + callout "
                                         + "(how real parts and drawings show threads).",
                 ReportsGeometry = false,
                 Doc = "USE THIS FOR THREADS. A helical sweep-cut is slow, fragile and never what a "
                       + "drawing needs; a cosmetic thread carries the designation ('M12x1.75-6g', "
                       + "'5/8-24 UNEF-2A') onto the model and the drawing callout. Pass the circular EDGE "
                       + "where the thread starts (inspect.edges kind=circle, or inspect.find_edge) - the "
                       + "end-face edge of the shank for an external thread, the mouth edge of a hole for an "
                       + "internal one. depth_mm is the thread length along the axis (end_condition "
                       + "through for a fully threaded length). Only model helical geometry if the user "
                       + "explicitly asks for a modelled thread.")]
        [VerbParam("edge", "string", "@edge handle of the circular edge where the thread starts.", Required = true)]
        [VerbParam("callout", "string", "Thread designation shown as the callout.", Required = true)]
        [VerbParam("depth_mm", "number", "Thread length along the axis (blind / up_to_next).")]
        [VerbParam("end_condition", "string", "", Default = "blind", Enum = "blind,through,up_to_next")]
        [VerbParam("internal", "boolean", "The edge is the mouth of a hole (internal thread).", Default = "false")]
        [VerbParam("other_diameter_mm", "number",
                   "External thread: minor diameter; internal: major diameter. Default 0.85x / 1.15x the edge diameter.")]
        Dictionary<string, object> VerbCosmeticThread(BridgeArgs args)
        {
            // These three end-condition codes come from the SolidWorks enum; the end_condition
            // string is mapped onto them below.
            const int EndBlind = (int)swCosmeticEndConditions_e.swCosmeticEndConditionBlind;
            const int EndUpToNext = (int)swCosmeticEndConditions_e.swCosmeticEndConditionUpToNext;
            const int EndThroughAll = (int)swCosmeticEndConditions_e.swCosmeticEndConditionThrough;

            // Unlike the RunFeature verbs, this one drives the SolidWorks API itself.
            IModelDoc2 model = RequireBound();
            // The handle must resolve to an edge; any other entity type becomes null through the
            // cast and is rejected.
            var edge = ResolveEntity(model, args.GetString("edge", null),
                                     "part.cosmetic_thread") as IEdge;
            if (edge == null)
                throw new BridgeCommandException("bad_request",
                    "part.cosmetic_thread: 'edge' must be a @edge handle of a circular edge.");
            // Circle parameters are read only when the curve reports itself as a circle, so lines
            // and splines leave circle null.
            var curve = edge.GetCurve() as ICurve;
            double[] circle = null;
            if (curve != null && curve.IsCircle())
            {
                circle = curve.CircleParams as double[];
            }
            // Seven values are needed because the radius is taken from index 6 below.
            if (circle == null || circle.Length < 7)
                throw new BridgeCommandException("bad_request",
                    "part.cosmetic_thread: that edge is not circular. Use inspect.edges kind=circle "
                    + "to find the thread start edge.");
            // CircleParams holds the centre, the axis and then the radius in metres; radius times
            // 2000 gives the diameter in mm. Example: radius 0.006 m gives 0.006 × 2000 = 12 mm.
            double edgeDiameterMm = circle[6] * 2000.0;

            bool @internal = args.GetBool("internal", false);
            // The default other diameter scales the edge diameter: a 12 mm external edge gives 12
            // × 0.85 = 10.2 mm minor, and a 12 mm internal edge gives 12 × 1.15 = 13.8 mm major.
            double otherDiameterMm = args.Has("other_diameter_mm")
                ? args.GetPositiveDouble("other_diameter_mm")
                : edgeDiameterMm * (@internal ? 1.15 : 0.85);

            // Trimmed and lower-cased so " Through " matches; the normalised string is also what
            // the result echoes.
            string end = args.GetString("end_condition", "blind").Trim().ToLowerInvariant();
            // Any value other than "through" or "up_to_next", including an unknown word, falls
            // back to blind.
            int endCondition = end == "through" ? EndThroughAll
                             : end == "up_to_next" ? EndUpToNext
                             : EndBlind;
            // Blind and up_to_next need a length; only through may omit depth_mm.
            if (endCondition != EndThroughAll && !args.Has("depth_mm"))
                throw new BridgeCommandException("bad_request",
                    "part.cosmetic_thread: depth_mm is required unless end_condition is 'through'.");
            // Through with no depth passes 0 as the length.
            double depthMm = args.Has("depth_mm") ? args.GetPositiveDouble("depth_mm") : 0;
            string callout = args.GetString("callout", null).Trim();

            // The order matters: leave any open sketch, clear the selection, then select only the
            // start edge, because the thread is inserted on whatever is selected.
            ExitActiveSketch(model);
            model.ClearSelection2(true);
            // Append is false, so this selection replaces any other; a false return usually means
            // the handle points at geometry that no longer exists.
            if (!((IEntity)edge).Select4(false, null))
                throw new BridgeCommandException("execution_failed",
                    "Could not select the edge (stale handle? re-run inspect.edges).");

            FeatureManager fm = model.FeatureManager;
            // The last feature before insertion is captured so a thread that was created despite a
            // null return or an exception can still be found.
            IFeature before = LastFeature(model);
            IFeature created = null;
            try
            {
                // The diameter and depth are passed through Mm together with the end-condition
                // code and the callout text.
                created = fm.InsertCosmeticThread3(
                    -2, "", "", Mm(otherDiameterMm), endCondition, Mm(depthMm), callout);
            }
            catch (Exception ex)
            {
                // The exception is only logged; the fallback search below decides whether the call
                // actually succeeded.
                DrariLia.Core.PluginLog.WriteLine("[Copilot] InsertCosmeticThread3 threw: " + ex.Message);
            }
            // Searches the tree for a CosmeticThread feature newer than the one captured before
            // the call.
            if (created == null)
                created = FindNewFeatureOfType(model, "CosmeticThread", before);
            // The edge selection is cleared whether or not the thread was created, so later verbs
            // start from an empty selection.
            model.ClearSelection2(true);

            // The message quotes the edge size, for example "Ø12" for a 12 mm edge, formatted with
            // at most two decimals.
            if (created == null)
                throw new BridgeCommandException("execution_failed",
                    WithWhatsWrong(model,
                        "SolidWorks did not create the cosmetic thread on a Ø"
                        + edgeDiameterMm.ToString("0.##")
                        + " edge. The edge must bound a cylindrical face (an end-face circle, "
                        + "not a fillet seam) and depth_mm must not exceed the cylinder length."));

            // Rebuild errors are ignored here; a cosmetic thread does not change geometry.
            try { model.EditRebuild3(); } catch { }
            // feature and solidworks_name both hold the SolidWorks feature name, since this verb
            // registers no separate id. Diameters are rounded to 3 decimals; depth is echoed as
            // given.
            return new Dictionary<string, object>
            {
                { "feature", SafeGetString(() => created.Name) },
                { "solidworks_name", SafeGetString(() => created.Name) },
                { "callout", callout },
                { "edge_diameter_mm", Math.Round(edgeDiameterMm, 3) },
                { "other_diameter_mm", Math.Round(otherDiameterMm, 3) },
                { "depth_mm", depthMm },
                { "end_condition", end },
                { "internal", @internal },
                { "note", "Cosmetic: no geometry changed (volume unchanged is expected). "
                          + "The callout appears on drawings." },
            };
        }

        // --- shell ---

        [CadVerb("part.shell", "Hollow the body to a wall thickness, optionally removing faces to open it.",
                 ReportsGeometry = true,
                 Doc = "faces: @face handles or side names (top|bottom|...) to remove. Thickness must be well below "
                       + "the thinnest external dimension or the shell fails.")]
        [VerbParam("thickness_mm", "number", "", Required = true)]
        [VerbParam("faces", "array", "Faces to remove (handles or side names).")]
        [VerbParam("outward", "boolean", "Shell outward.", Default = "false")]
        [VerbParam("id", "string", "")]
        Dictionary<string, object> VerbShell(BridgeArgs args)
        {
            // The model is needed up front so @face handles can be resolved to live entities
            // before RunFeature runs.
            IModelDoc2 model = RequireBound();
            var plan = new FeaturePlan
            {
                Id = args.GetString("id", ""),
                Type = "shell",
                Thickness = args.GetPositiveDouble("thickness_mm"),
            };
            // Without faces, neither face list is filled and the body is shelled closed.
            if (args.Has("faces"))
            {
                plan.ExplicitFaces = new List<object>();
                foreach (string face in args.GetStringList("faces"))
                {
                    // Each entry is classified separately, so handles and side names may be mixed,
                    // e.g. ["@face_3", "top"].
                    if (HandleTable.IsHandle(face))
                        plan.ExplicitFaces.Add(ResolveEntity(model, face, "part.shell"));
                    else
                        plan.Faces.Add(FaceRef(face.ToLowerInvariant(), null));
                }
            }
            // Thickness must be positive; removed faces, if any, travel in ExplicitFaces and
            // Faces.
            return RunFeature(plan, "part.shell");
        }

        // --- draft ---

        [CadVerb("part.draft", "Taper faces about a neutral face by an angle (castings, moulded parts).",
                 ReportsGeometry = true)]
        [VerbParam("angle_deg", "number", "", Required = true)]
        [VerbParam("neutral_face", "string", "Side name of the neutral plane.", Required = true,
                   Enum = "top,bottom,front,back,left,right")]
        [VerbParam("faces", "array", "Side names of faces to taper.", Required = true)]
        [VerbParam("of", "string", "Feature restricting the face search.")]
        [VerbParam("id", "string", "")]
        Dictionary<string, object> VerbDraft(BridgeArgs args)
        {
            // One of scope is shared by the neutral face and every tapered face.
            string of = args.Has("of") ? args.GetString("of", null) : null;
            // The same angle is stored in both Angle and DraftAngle; side names are lower-cased so
            // "Top" matches "top".
            var plan = new FeaturePlan
            {
                Id = args.GetString("id", ""),
                Type = "draft",
                Angle = args.GetPositiveDouble("angle_deg"),
                DraftAngle = args.GetPositiveDouble("angle_deg"),
                NeutralFace = FaceRef(args.GetString("neutral_face", null).ToLowerInvariant(), of),
                Faces = args.GetStringList("faces").Select(s => FaceRef(s.ToLowerInvariant(), of)).ToList(),
            };
            // The neutral face and tapered faces are still side names here; matching them to real
            // faces happens in RunFeature.
            return RunFeature(plan, "part.draft");
        }

        // --- hole wizard ---

        [CadVerb("part.hole_wizard", "Standard holes (clearance, tapped, counterbore, countersink) at the "
                                     + "points of a sketch on a face.",
                 ReportsGeometry = true,
                 Doc = "The sketch must contain point entities placed ON the face to drill "
                       + "(sketch.begin on=<face>). size like 'M6', 'M10', '1/4-20'. Prefer this over plain "
                       + "circle cuts for fastener holes.")]
        [VerbParam("sketch", "string", "Sketch of point entities on the drill face.", Required = true)]
        [VerbParam("hole_type", "string", "", Default = "clearance",
                   Enum = "clearance,tapped,counterbore,countersink,simple")]
        [VerbParam("size", "string", "Fastener size.", Required = true)]
        [VerbParam("standard", "string", "", Default = "iso",
                   Enum = "iso,ansi_metric,ansi_inch,din,jis")]
        [VerbParam("end_condition", "string", "", Default = "through_all",
                   Enum = "through_all,blind,up_to_next")]
        [VerbParam("depth_mm", "number", "Blind depth.")]
        [VerbParam("face", "string", "Side of the face to drill (defaults to the sketch face).",
                   Enum = "top,bottom,front,back,left,right")]
        [VerbParam("id", "string", "")]
        Dictionary<string, object> VerbHoleWizard(BridgeArgs args)
        {
            // The resolved sketch reference is kept because it is also the key for looking up the
            // stored sketch plan below.
            string sketch = SketchRef(args, "sketch");
            // Hole type, standard and end condition are passed as given, without lower-casing;
            // depth stays null unless depth_mm is present.
            var plan = new FeaturePlan
            {
                Id = args.GetString("id", ""),
                Type = "hole_wizard",
                Sketch = sketch,
                HoleType = args.GetString("hole_type", "clearance"),
                Size = args.GetString("size", null),
                Standard = args.GetString("standard", "iso"),
                EndCondition = args.GetString("end_condition", "through_all"),
                Depth = args.Has("depth_mm")
                    ? args.GetPositiveDouble("depth_mm") : (double?)null,
            };
            // The drill face: explicit, else the sketch's own face.
            string face = args.Has("face") ? args.GetString("face", null)
                : (_verbSketchPlans.TryGetValue(sketch, out SketchPlan sp) ? sp.OnFace?.Side : null);
            // With no explicit face and no recorded sketch face, Faces gets nothing added and the
            // drill face is left to RunFeature.
            if (!string.IsNullOrEmpty(face))
                plan.Faces.Add(FaceRef(face.ToLowerInvariant(), null));
            // Size is required by the verb metadata and is read with a null default here.
            return RunFeature(plan, "part.hole_wizard");
        }

        // --- patterns ---

        [CadVerb("part.pattern_linear", "Linear pattern of a feature along a model axis (optionally a second direction).",
                 ReportsGeometry = true,
                 Doc = "seed is a feature id or SolidWorks name (Cut-Extrude1). All instances must land on the body.")]
        [VerbParam("seed", "string", "", Required = true)]
        [VerbParam("count", "integer", "Instances including the seed.", Required = true)]
        [VerbParam("spacing_mm", "number", "", Required = true)]
        [VerbParam("axis", "string", "Model axis.", Default = "x", Enum = "x,y,z")]
        [VerbParam("count2", "integer", "Second direction count.")]
        [VerbParam("spacing2_mm", "number", "")]
        [VerbParam("axis2", "string", "", Enum = "x,y,z")]
        [VerbParam("id", "string", "")]
        Dictionary<string, object> VerbPatternLinear(BridgeArgs args)
        {
            // The second-direction count, spacing and axis are each read only if present and are
            // independent of one another; the first axis defaults to x.
            var plan = new FeaturePlan
            {
                Id = args.GetString("id", ""),
                Type = "linear_pattern",
                Seed = args.GetString("seed", null),
                Count = args.GetInt("count"),
                Spacing = args.GetPositiveDouble("spacing_mm"),
                Axis = args.GetString("axis", "x").ToLowerInvariant(),
                Count2 = args.Has("count2") ? args.GetInt("count2") : (int?)null,
                Spacing2 = args.Has("spacing2_mm") ? args.GetPositiveDouble("spacing2_mm") : (double?)null,
                Axis2 = args.Has("axis2") ? args.GetString("axis2", null).ToLowerInvariant() : null,
            };
            // Count includes the seed, so count 4 with spacing 10 mm gives the seed plus three
            // copies.
            return RunFeature(plan, "part.pattern_linear");
        }

        /// <summary>
        /// The axis parameter has no default; when it is omitted the plan carries null and the axis
        /// is chosen further on.
        /// </summary>
        [CadVerb("part.pattern_circular", "Circular pattern of a feature about a model axis through the origin.",
                 ReportsGeometry = true,
                 Doc = "The seed must be off-axis. axis defaults to the part's height axis "
                       + "(base extrude direction / revolve axis).")]
        [VerbParam("seed", "string", "", Required = true)]
        [VerbParam("count", "integer", "", Required = true)]
        [VerbParam("axis", "string", "Model rotation axis.", Enum = "x,y,z")]
        [VerbParam("angle_deg", "number", "Total angle.", Default = "360")]
        [VerbParam("id", "string", "")]
        Dictionary<string, object> VerbPatternCircular(BridgeArgs args)
        {
            // Axis is null when not given; angle_deg is the total sweep of the pattern, 360 by
            // default.
            var plan = new FeaturePlan
            {
                Id = args.GetString("id", ""),
                Type = "circular_pattern",
                Seed = args.GetString("seed", null),
                Count = args.GetInt("count"),
                Axis = args.Has("axis") ? args.GetString("axis", null).ToLowerInvariant() : null,
                Angle = args.GetDouble("angle_deg", 360),
            };
            // The seed may be a plan id or a SolidWorks name such as Cut-Extrude1, per the Doc
            // text.
            return RunFeature(plan, "part.pattern_circular");
        }

        // --- mirror ---

        [CadVerb("part.mirror", "Mirror a feature (or the whole body) about a datum plane through the origin.",
                 ReportsGeometry = true)]
        [VerbParam("seed", "string", "Feature to mirror (omit with bodies=true).")]
        [VerbParam("plane", "string", "", Default = "right", Enum = "front,top,right")]
        [VerbParam("bodies", "boolean", "Mirror the whole body.", Default = "false")]
        [VerbParam("id", "string", "")]
        Dictionary<string, object> VerbMirror(BridgeArgs args)
        {
            // Whole-body mirroring does not need a seed; a seed may still be given alongside
            // bodies=true and is then carried on the plan.
            bool bodies = args.GetBool("bodies", false);
            // Without bodies=true, a seed feature is the only thing to mirror, so its absence is a
            // bad request.
            if (!bodies && !args.Has("seed"))
                throw new BridgeCommandException("bad_request",
                    "part.mirror needs a seed feature or bodies=true.");
            // The plane defaults to right and is lower-cased before it is matched against front,
            // top or right.
            return RunFeature(new FeaturePlan
            {
                Id = args.GetString("id", ""),
                Type = "mirror",
                Seed = args.Has("seed") ? args.GetString("seed", null) : null,
                Plane = args.GetString("plane", "right").ToLowerInvariant(),
                Bodies = bodies,
            }, "part.mirror");
        }

        // --- set / get dimension, delete feature ---

        const int AngularDimensionParamType = (int)swDimensionParamType_e.swDimensionParamTypeDoubleAngular;

        /// <summary>
        /// The CadVerb Doc tells callers to take exact names from inspect.dimensions, since the
        /// lookup below matches the full name only.
        /// </summary>
        [CadVerb("part.set_dimension", "Change one driving dimension by its full name and rebuild.",
                 ReportsGeometry = true,
                 Doc = "Names come from inspect.dimensions ('D1@Sketch1', 'Length@Sketch_s1'). The objective way "
                       + "to resize a part you (or the user) already built - no re-sketching. Fails cleanly on a "
                       + "driven dimension or an equation.")]
        [VerbParam("name", "string", "Full dimension name.", Required = true)]
        [VerbParam("value_mm", "number", "New value (mm, or degrees for an angle).", Required = true)]
        [VerbParam("rebuild", "boolean", "", Default = "true")]
        Dictionary<string, object> VerbSetDimension(BridgeArgs args)
        {
            IModelDoc2 model = RequireBound();
            // Surrounding whitespace is trimmed before the lookup; the name must match the full
            // "Dim@Feature" form.
            string name = args.GetString("name", null).Trim();
            double value = args.GetDouble("value_mm");
            // Parameter returns an object; anything that is not an IDimension, including an
            // unknown name, becomes null and is rejected.
            object param = model.Parameter(name);
            var dim = param as IDimension;
            if (dim == null)
                throw new BridgeCommandException("bad_request",
                    "No dimension named '" + name + "'. inspect.dimensions lists the exact names.");
            // The old value is read in system units (metres or radians) and converted back for the
            // result.
            double before = DimensionSystemValue(dim);
            bool isAngle = false;
            // If the type query throws, the dimension is treated as linear.
            try { isAngle = dim.GetType() == AngularDimensionParamType; } catch { }
            // SetSystemValue3 takes metres for linear, radians for angular.
            double wantSw = isAngle ? value * Math.PI / 180.0 : value / 1000.0;
            // The value is set in all configurations; any status other than success is reported
            // with its numeric code and nothing is rebuilt.
            int status = dim.SetSystemValue3(wantSw, (int)swSetValueInConfiguration_e.swSetValue_InAllConfigurations, null);
            if (status != (int)swSetValueReturnStatus_e.swSetValue_Successful)
                throw new BridgeCommandException("execution_failed",
                    "SolidWorks refused " + value + " for '" + name + "' (status " + status
                    + "): driven dimension, equation-controlled, or out of range.");
            // before is converted to mm or degrees and rounded to 4 decimals; after echoes the
            // requested value unconverted. Example: 0.025 m before becomes 25.
            var result = new Dictionary<string, object>
            {
                { "name", name },
                { "before", Math.Round(isAngle ? before * 180.0 / Math.PI : before * 1000.0, 4) },
                { "after", value },
                { "unit", isAngle ? "deg" : "mm" },
            };
            // With rebuild=false, the value is set but no geometry report or rebuild errors are
            // returned.
            if (args.GetBool("rebuild", true))
            {
                // An open sketch is left before rebuilding, so the rebuild covers the whole part.
                ExitActiveSketch(model);
                try { model.EditRebuild3(); } catch { }
                GeometryReport(model, result);
                // Rebuild errors are added only when there are any, so a clean rebuild has no
                // rebuild_errors key.
                var errs = CollectRebuildErrors(model);
                if (errs.Count > 0) result["rebuild_errors"] = errs;
            }
            return result;
        }

        /// <summary>
        /// Mutates = false marks this as a read-only verb; it neither exits a sketch nor rebuilds.
        /// </summary>
        [CadVerb("part.get_dimension", "Read one driving dimension's current value.", Mutates = false)]
        [VerbParam("name", "string", "Full dimension name.", Required = true)]
        Dictionary<string, object> VerbGetDimension(BridgeArgs args)
        {
            IModelDoc2 model = RequireBound();
            string name = args.GetString("name", null).Trim();
            var dim = model.Parameter(name) as IDimension;
            if (dim == null)
                throw new BridgeCommandException("bad_request", "No dimension named '" + name + "'.");
            // Read in system units and converted like set_dimension: 0.0254 m gives 25.4 mm, and
            // 0.5236 rad gives 30 degrees, rounded to 4 decimals.
            double value = DimensionSystemValue(dim);
            bool isAngle = false;
            try { isAngle = dim.GetType() == AngularDimensionParamType; } catch { }
            return new Dictionary<string, object>
            {
                { "name", name },
                { "value", Math.Round(isAngle ? value * 180.0 / Math.PI : value * 1000.0, 4) },
                { "unit", isAngle ? "deg" : "mm" },
            };
        }

        [CadVerb("part.delete_feature", "Delete a feature (and its absorbed sketch) by name or id.",
                 ReportsGeometry = true,
                 Doc = "Dependents (patterns, fillets on its edges) go with it. Use to back out a wrong feature "
                       + "before redoing it.")]
        [VerbParam("name", "string", "Feature id or SolidWorks name.", Required = true)]
        Dictionary<string, object> VerbDeleteFeature(BridgeArgs args)
        {
            // The name may be a plan id or a SolidWorks feature name.
            IModelDoc2 model = RequireBound();
            string target = args.GetString("name", null).Trim();
            // The raw name is used as the SolidWorks name unless one of the id tables maps it.
            string sw = target;
            // Built feature ids are checked before sketch ids; if the live name cannot be read,
            // the given name is used as is.
            if (_built.TryGetValue(target, out IFeature feat) && feat != null)
                sw = SafeGetString(() => feat.Name) ?? target;
            else if (_sketches.TryGetValue(target, out IFeature sk) && sk != null)
                sw = SafeGetString(() => sk.Name) ?? target;
            // An open sketch is left first so the tree entry can be deleted.
            ExitActiveSketch(model);
            // notFound distinguishes a name absent from the tree (bad_request) from a deletion
            // SolidWorks refused (execution_failed).
            if (!DeleteTreeEntry(model, sw, out bool notFound))
            {
                if (notFound)
                    throw new BridgeCommandException("bad_request",
                        "No feature named '" + target + "'. inspect.list_features shows the current tree; a "
                        + "failed feature verb leaves nothing behind, so there is nothing to delete after a "
                        + "failure.");
                throw new BridgeCommandException("execution_failed",
                    "SolidWorks refused to delete '" + sw + "'.");
            }
            // Keep the id tables honest so a new feature can reuse the now-free name.
            ForgetMissingFeatures(model);
            // Rebuild failures are ignored; the geometry report below reflects whatever state
            // remains.
            try { model.EditRebuild3(); } catch { }
            // The result carries the SolidWorks name actually deleted, which can differ from the
            // id passed in.
            return GeometryReport(model, new Dictionary<string, object> { { "deleted", sw } });
        }
    }
}
