/*
 * Adds read-only verbs that report an existing sketch's geometry, dimensions, relations and the
 * session handle table, plus the asm.* verbs that create or open an assembly, insert, list and fix
 * components, and locate component faces and mate references. Every assembly verb goes through
 * RequireAssembly, which rebuilds the shared _asm executor whenever the bound document changes,
 * and component lookups go through RequireComponent, which rescans once on a miss.
 * asm.new_assembly and asm.open replace _document and clear _handles, so handles from the earlier
 * document stop resolving. The API reports lengths in metres; the verbs multiply by 1000 to report
 * millimetres.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace DrariLia.Copilot
{
    // ── Comprehension + assembly verbs ──────────────────────────────────────
    //
    //   - Comprehension: inspect.sketch, inspect.handles — read what a document already contains.
    //   - Assemblies: the asm.* verb family.

    public partial class CadCommandExecutor
    {
        // ── Comprehension ───────────────────────────────────────────────────────

        // inspect.sketch: the coordinates of an existing sketch, in sketch space (mm), plus its
        // dimensions, relations and defined state.
        [CadVerb("inspect.sketch",
            "Read an existing sketch: entities with mm coordinates, dimensions, relations and its defined state.",
            Mutates = false,
            Doc = "Coordinates are in the sketch's own 2D space (sketch x, y). Relations are listed by kind with the entity names "
            + "they bind (Line1, Arc2, Point3). 'state' is under_defined | fully_defined | over_defined. Use it to understand "
            + "a sketch you did not draw before editing its dimensions with part.set_dimension.")]
        [VerbParam("name", "string", "Sketch feature name (e.g. 'Sketch1', 'Sketch_s1'). Omit for the open sketch.")]
        [VerbParam("include", "array", "Subset of entities, dimensions, relations.", Default = "entities,dimensions,relations")]
        private Dictionary<string, object> VerbSketch(BridgeArgs args)
        {
            var doc = RequireBound();
            var name = args.GetString("name", "");
            // The include filter defaults to all three sections and ignores case, so "Entities"
            // matches; a name other than the three checked below has no effect.
            var include = new HashSet<string>(args.Has("include") ? args.GetStringList("include") : new List<string> { "entities", "dimensions", "relations" }, StringComparer.OrdinalIgnoreCase);

            IFeature feature = null;
            ISketch sketch = null;
            if (string.IsNullOrWhiteSpace(name))
            {
                // A throwing SketchManager is treated like no open sketch, so both cases surface
                // as the same bad_request below.
                try { sketch = doc.SketchManager?.ActiveSketch; } catch { }
                if (sketch == null) throw new BridgeCommandException("bad_request", "No sketch is open; give the sketch 'name'.");
                // When the active sketch cannot be cast to IFeature, the last feature stands in;
                // if both fail, feature stays null and the dimensions section is skipped.
                try { feature = sketch as IFeature ?? LastFeature(doc); } catch { }
            }
            else
            {
                // The feature tree is searched first; the _sketches dictionary is the fallback.
                feature = FindTreeFeature(doc, name) ?? (_sketches.TryGetValue(name, out var tracked) ? tracked : null);
                if (feature == null) throw new BridgeCommandException("bad_request", $"No sketch named '{name}'. inspect.list_features lists them (type ProfileFeature).");
                // GetSpecificFeature2 yields an ISketch only for sketch features, so any other
                // feature type is rejected with its type name.
                sketch = feature.GetSpecificFeature2() as ISketch;
                if (sketch == null) throw new BridgeCommandException("bad_request", $"'{name}' is not a sketch (type {SafeTypeName(feature)}).");
            }

            // The reported name comes from the feature when one was resolved, otherwise from the
            // argument, which is empty for the open sketch.
            var result = new Dictionary<string, object> { ["name"] = SafeGetString(() => feature?.Name) ?? name };
            // A failing status read leaves "state" out rather than failing the verb.
            try { result["state"] = ConstrainedStatusName(sketch.GetConstrainedStatus()); } catch { }

            if (include.Contains("entities"))
            {
                var entities = new List<Dictionary<string, object>>();
                try
                {
                    // Segments are listed first and standalone points after them, all in one
                    // "entities" list.
                    var segs = sketch.GetSketchSegments() as object[] ?? Array.Empty<object>();
                    foreach (var s in segs.OfType<ISketchSegment>())
                        entities.Add(DescribeSegment(s));
                }
                catch { }
                try
                {
                    var pts = sketch.GetSketchPoints2() as object[] ?? Array.Empty<object>();
                    foreach (var p in pts.OfType<ISketchPoint>())
                    {
                        // Only points whose Type is 1 are listed; if reading Type throws, the
                        // catch lets the point through and it is still listed.
                        try { if (p.Type != 1) continue; } catch { }
                        // Sketch coordinates come in metres: X = 0.0125 becomes 12.5 after ×1000
                        // and rounding to 3 decimals.
                        entities.Add(new Dictionary<string, object> { ["type"] = "point", ["at_mm"] = new[] { Math.Round(p.X * 1000, 3), Math.Round(p.Y * 1000, 3) } });
                    }
                }
                catch { }
                result["entities"] = entities;
            }

            // Dimensions are read from the feature, so they are omitted whenever no feature was
            // resolved.
            if (include.Contains("dimensions") && feature != null)
            {
                var dims = new List<Dictionary<string, object>>();
                CollectDims(feature, dims, 200);
                result["dimensions"] = dims;
            }

            if (include.Contains("relations"))
            {
                var rels = new List<Dictionary<string, object>>();
                try
                {
                    var relMgr = sketch.RelationManager;
                    var raw = relMgr?.GetRelations(0) as object[]; // 0 = all
                    if (raw != null)
                        foreach (var r in raw.OfType<ISketchRelation>())
                        {
                            var entry = new Dictionary<string, object>();
                            // A relation whose type cannot be read still appears, only without
                            // "kind".
                            try { entry["kind"] = RelationName(r.GetRelationType()); } catch { }
                            var ents = new List<string>();
                            try
                            {
                                if (r.GetEntities() is object[] es)
                                    foreach (var e in es)
                                    {
                                        // Each bound entity is named by kind: a segment by its own
                                        // name (or "segment" if that fails), a point by its
                                        // coordinates rounded to 2 decimals in mm, anything else
                                        // as "external".
                                        if (e is ISketchSegment seg) { string n = null; try { n = seg.GetName(); } catch { } ents.Add(n ?? "segment"); }
                                        else if (e is ISketchPoint pt) ents.Add($"point({Math.Round(pt.X * 1000, 2)},{Math.Round(pt.Y * 1000, 2)})");
                                        else ents.Add("external");
                                    }
                            }
                            catch { }
                            entry["entities"] = ents;
                            rels.Add(entry);
                        }
                }
                catch (Exception ex) { result["relations_error"] = ex.Message; }
                result["relations"] = rels;
            }
            return result;
        }

        /// <summary>
        /// Each getter has its own try, so one failing property drops only its own key;
        /// type-specific keys depend on the segment kind.
        /// </summary>
        private static Dictionary<string, object> DescribeSegment(ISketchSegment seg)
        {
            var d = new Dictionary<string, object>();
            try { d["name"] = seg.GetName(); } catch { }
            try { d["construction"] = seg.ConstructionGeometry; } catch { }
            try
            {
                switch (seg.GetType())
                {
                    case (int)swSketchSegments_e.swSketchLINE:
                    {
                        var l = (ISketchLine)seg;
                        var s = l.GetStartPoint2() as ISketchPoint;
                        var e = l.GetEndPoint2() as ISketchPoint;
                        d["type"] = "line";
                        if (s != null) d["start_mm"] = new[] { Math.Round(s.X * 1000, 3), Math.Round(s.Y * 1000, 3) };
                        if (e != null) d["end_mm"] = new[] { Math.Round(e.X * 1000, 3), Math.Round(e.Y * 1000, 3) };
                    }
                    break;
                    case (int)swSketchSegments_e.swSketchARC:
                    {
                        var a = (ISketchArc)seg;
                        var c = a.GetCenterPoint2() as ISketchPoint;
                        bool circle = false;
                        // IsCircle returns non-zero for a full circle, which has no start or end
                        // point, so those keys are only read for arcs.
                        try { circle = a.IsCircle() != 0; } catch { }
                        d["type"] = circle ? "circle" : "arc";
                        if (c != null) d["centre_mm"] = new[] { Math.Round(c.X * 1000, 3), Math.Round(c.Y * 1000, 3) };
                        try { d["radius_mm"] = Math.Round(a.GetRadius() * 1000, 3); } catch { }
                        if (!circle)
                        {
                            var s = a.GetStartPoint2() as ISketchPoint;
                            var e = a.GetEndPoint2() as ISketchPoint;
                            if (s != null) d["start_mm"] = new[] { Math.Round(s.X * 1000, 3), Math.Round(s.Y * 1000, 3) };
                            if (e != null) d["end_mm"] = new[] { Math.Round(e.X * 1000, 3), Math.Round(e.Y * 1000, 3) };
                        }
                    }
                    break;
                    case (int)swSketchSegments_e.swSketchELLIPSE:
                        d["type"] = "ellipse";
                        break;
                    case (int)swSketchSegments_e.swSketchSPLINE:
                        d["type"] = "spline";
                        break;
                    case (int)swSketchSegments_e.swSketchTEXT:
                        d["type"] = "text";
                        break;
                    case (int)swSketchSegments_e.swSketchPARABOLA:
                        d["type"] = "parabola";
                        break;
                    // An unlisted segment type is reported with its numeric value, e.g. "segment_"
                    // followed by the number.
                    default:
                        d["type"] = "segment_" + seg.GetType();
                        break;
                }
                // Length is read for every type, but it sits inside the outer try, so an error in
                // the switch skips it and sets describe_error instead.
                try { d["length_mm"] = Math.Round(seg.GetLength() * 1000, 3); } catch { }
            }
            catch (Exception ex) { d["describe_error"] = ex.Message; }
            return d;
        }

        /// <summary>
        /// Maps a constraint type to its enum name without the prefix, lower-cased:
        /// swConstraintType_HORIZONTAL becomes "horizontal"; a value with no enum name, such as
        /// 999, becomes "relation_999".
        /// </summary>
        private static string RelationName(int type)
        {
            string n = null;
            try { n = System.Enum.GetName(typeof(swConstraintType_e), type); } catch { }
            if (string.IsNullOrEmpty(n)) return "relation_" + type;
            return n.Replace("swConstraintType_", "").ToLowerInvariant();
        }

        // inspect.handles: the session handle table.
        [CadVerb("inspect.handles", "List the @handles issued in this session with their descriptions.", Mutates = false, Doc = "Handles are valid for this document and session only. A rebuild may invalidate the underlying face/edge; if a verb rejects a handle, re-run the inspect query.")]
        private Dictionary<string, object> VerbHandles(BridgeArgs args) => new Dictionary<string, object> { ["count"] = _handles.Count, ["handles"] = _handles.List() };

        // ── Assemblies ──────────────────────────────────────────────────────────

        // The assembly executor, bound to the active doc.
        private AssemblyExecutor RequireAssembly()
        {
            // Only an assembly document is accepted; a part or drawing fails with
            // wrong_document_type naming the bound type.
            var doc = RequireBound();
            if (DocTypeName(doc) != "assembly")
                throw new BridgeCommandException("wrong_document_type", $"This verb needs an assembly; the bound document is a {DocTypeName(doc)}. Use asm.new_assembly or asm.open.");
            // The executor is rebuilt when it is absent or bound to a different document object,
            // so a document switch never reuses the old component table.
            if (_asm == null || !ReferenceEquals(_asm.Document, doc))
            {
                _asm = new AssemblyExecutor(_swApp);
                _asm.BindAssembly(doc);
            }
            return _asm;
        }

        // Resolve a component by name with a fresh-scan fallback (the tracked dict is empty
        // whenever an assembly was opened mid-session rather than built by asm.new_assembly).
        private IComponent2 RequireComponent(AssemblyExecutor asm, string token, string verb)
        {
            // The first lookup uses the executor's current table; on a miss the table is refreshed
            // from the document and the lookup is retried once.
            var comp = asm.FindComponent(token);
            if (comp == null) { asm.RefreshComponents(); comp = asm.FindComponent(token); }
            if (comp == null) throw new BridgeCommandException("bad_request", $"{verb}: no component '{token}'. asm.components lists them (use the exact name, e.g. 'Bracket-1').");
            return comp;
        }

        private static Dictionary<string, object> DescribeComponent(AssemblyExecutor asm, IComponent2 comp)
        {
            // Each property is read separately, so a failing getter omits only its key.
            var d = new Dictionary<string, object> { ["name"] = SafeGetString(() => comp.Name2) };
            try { d["path"] = comp.GetPathName(); } catch { }
            try { d["fixed"] = comp.IsFixed(); } catch { }
            try { d["suppressed"] = comp.IsSuppressed(); } catch { }
            d["status"] = AssemblyExecutor.ConstrainedStatusName(comp);
            try
            {
                // In the component transform, elements 9–11 hold the translation in metres; an x
                // of 0.05 is reported as 50.0 mm.
                var xf = comp.Transform2?.ArrayData as double[];
                if (xf != null && xf.Length >= 12) d["position_mm"] = new[] { Math.Round(xf[9] * 1000, 2), Math.Round(xf[10] * 1000, 2), Math.Round(xf[11] * 1000, 2) };
            }
            catch { }
            return d;
        }

        [CadVerb("asm.new_assembly", "Create a new assembly document and bind this session to it.",
            Doc = "Then asm.add_component for each saved part (parts must be saved with part.save first), then mates.")]
        private Dictionary<string, object> VerbNewAssembly(BridgeArgs args)
        {
            // Creating an assembly replaces the executor and the bound document together.
            _asm = new AssemblyExecutor(_swApp);
            _document = _asm.NewAssembly();
            // Handles belong to the previous document, so they are cleared.
            _handles.Clear();
            // The tree feature names present right after creation are stored in _baselineTree,
            // compared without regard to case.
            _baselineTree = new HashSet<string>(TreeFeatureNames(_document), StringComparer.OrdinalIgnoreCase);
            return new Dictionary<string, object> { ["document"] = SafeTitle(_document), ["message"] = "Assembly bound. Insert saved parts with asm.add_component." };
        }

        [CadVerb("asm.open", "Open an assembly file and bind this session to it.")]
        [VerbParam("path", "string", "Absolute .SLDASM path.", Required = true)]
        private Dictionary<string, object> VerbOpenAssembly(BridgeArgs args)
        {
            var path = args.GetString("path", null);
            int err = 0, warn = 0;
            // The file opens silently; on failure the err value from OpenDoc6 is put in the
            // message.
            var d = _swApp.OpenDoc6(path, (int)swDocumentTypes_e.swDocASSEMBLY, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref err, ref warn);
            if (d == null) throw new BridgeCommandException("execution_failed", $"Could not open '{path}' (error {err}).");
            _document = d;
            _handles.Clear();
            _asm = new AssemblyExecutor(_swApp);
            _asm.BindAssembly(d);
            // The count comes from the executor's component table after BindAssembly.
            return new Dictionary<string, object> { ["document"] = SafeTitle(d), ["components"] = _asm.Components.Keys.Distinct().Count() };
        }

        [CadVerb("asm.add_component", "Insert a saved part (or sub-assembly) file at a position; optionally fixed.",
            Doc = "The file is preloaded first (AddComponent5 silently returns nothing for a document that is not loaded). Fix exactly ONE grounding "
            + "component; mate the rest - mating a part to all three assembly planes over-defines it. Returns the component name to use in mates "
            + "(e.g. 'Bracket-1').")]
        [VerbParam("path", "string", "Absolute path of the saved .SLDPRT/.SLDASM.", Required = true)]
        [VerbParam("position_mm", "array", "[x, y, z] placement.", Default = "[0,0,0]")]
        [VerbParam("fixed", "boolean", "Ground this component.", Default = "false")]
        [VerbParam("id", "string", "Your id for the component (defaults to its SolidWorks name).")]
        private Dictionary<string, object> VerbAddComponent(BridgeArgs args)
        {
            var asm = RequireAssembly();
            // With no position_mm the component is placed at the origin.
            var pos = ReadPointList3(args, "position_mm") ?? new[] { 0.0, 0.0, 0.0 };
            // The caller's id is passed only when given; otherwise null goes through.
            var comp = asm.InsertComponentVerb(args.Has("id") ? args.GetString("id", null) : null, args.GetString("path", null), pos, args.GetBool("fixed", false));
            // A failing rebuild is ignored and the component is still described.
            try { _document.EditRebuild3(); } catch { }
            var desc = DescribeComponent(asm, comp);
            desc["component"] = desc["name"];
            // Counting distinct values means a component stored under more than one key counts
            // once.
            desc["components"] = asm.Components.Values.Distinct().Count();
            return desc;
        }

        private static double[] ReadPointList3(BridgeArgs args, string name)
        {
            if (!args.Has(name)) return null;
            // Each element is parsed with the invariant culture, so "12.5" parses under any locale
            // and a non-numeric entry throws a FormatException.
            var v = args.GetStringList(name).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            // Exactly three values are required; [1,2] or [1,2,3,4] is a bad_request.
            if (v.Length != 3) throw new BridgeCommandException("bad_request", $"'{name}' must be [x, y, z].");
            return v;
        }

        [CadVerb("asm.components", "List the assembly's top-level components with name, fixed/suppressed state, constraint status and position.", Mutates = false)]
        private Dictionary<string, object> VerbComponents(BridgeArgs args)
        {
            var asm = RequireAssembly();
            // The table is refreshed first so components of an assembly opened mid-session are
            // listed too.
            asm.RefreshComponents();
            var list = asm.Components.Values.Distinct().Select(c => DescribeComponent(asm, c)).ToList();
            return new Dictionary<string, object> { ["document"] = SafeTitle(_document), ["count"] = list.Count, ["components"] = list };
        }

        [CadVerb("asm.fix", "Fix (ground) or float a component.")]
        [VerbParam("component", "string", "Component name.", Required = true)]
        [VerbParam("fixed", "boolean", "true = fix, false = float.", Default = "true")]
        private Dictionary<string, object> VerbFixComponent(BridgeArgs args)
        {
            var asm = RequireAssembly();
            var comp = RequireComponent(asm, args.GetString("component", null), "asm.fix");
            bool fix = args.GetBool("fixed", true);
            var assy = (IAssemblyDoc)_document;
            // FixComponent and UnfixComponent act on the current selection, so the document is
            // activated and the selection cleared before the component is selected alone.
            asm.ActivateDocument();
            _document.ClearSelection2(true);
            // With append set to false, Select4 makes this component the only selection.
            if (!comp.Select4(false, null, false))
                throw new BridgeCommandException("execution_failed", "Could not select the component.");
            if (fix) assy.FixComponent(); else assy.UnfixComponent();
            // The selection is cleared again afterwards, so the next selection-based call starts
            // empty.
            _document.ClearSelection2(true);
            return DescribeComponent(asm, comp);
        }

        // asm.find_face: locate a face of ONE component and hand back a handle usable with
        // asm.mate. It reads the COMPONENT's own bodies in assembly coordinates, so the answer
        // reflects where the part actually sits.
        [CadVerb("asm.find_face", "Find a face OF A COMPONENT (plane by normal, or cylinder by radius) and return a handle usable in mates.",
            Mutates = false,
            Doc = "Same rules as inspect.find_face but scoped to one component and expressed in ASSEMBLY coordinates. Concentric mates take two "
            + "cylinder handles; coincident/distance mates take two plane handles.")]
        [VerbParam("component", "string", "Component name.", Required = true)]
        [VerbParam("kind", "string", "", Default = "plane", Enum = "plane,cylinder")]
        [VerbParam("axis", "string", "Assembly axis of the plane normal / cylinder axis. For cylinders this is a PREFERENCE: if no cylinder of "
            + "that radius runs along it, the best match on any axis is returned (the component may be rotated).", Default = "y", Enum = "x,y,z")]
        [VerbParam("want_max", "boolean", "Plane: furthest in +axis (true) or -axis.", Default = "true")]
        [VerbParam("radius_mm", "number", "Cylinder radius to match (or give diameter_mm).")]
        [VerbParam("diameter_mm", "number", "Cylinder diameter to match (alternative to radius_mm).")]
        [VerbParam("hole_or_boss", "string", "", Default = "any", Enum = "any,hole,boss")]
        private Dictionary<string, object> VerbAsmFindFace(BridgeArgs args)
        {
            var asm = RequireAssembly();
            var comp = RequireComponent(asm, args.GetString("component", null), "asm.find_face");
            var kind = args.GetString("kind", "plane").ToLowerInvariant();
            var axis = args.GetString("axis", "y").ToLowerInvariant();
            // x maps to 0 and y to 1; any other value, including z, maps to 2, which indexes the
            // face bounding box.
            int axisIndex = axis == "x" ? 0 : axis == "y" ? 1 : 2;
            var axisVec = AxisVector(axis);
            bool wantMax = args.GetBool("want_max", true);

            var faces = ComponentFaces(comp);
            IFace2 best = null; double bestKey = double.MaxValue;
            // Fallback for cylinders: the best match on ANY axis, returned with a note — a
            // rotated component's holes do not run along its asm axes.
            IFace2 fallback = null;
            var sizes = new List<string>();

            // The radius is kept in metres: radius_mm 5 and diameter_mm 10 both give 0.005; with
            // neither, every cylinder is only recorded in sizes.
            double? radius = args.Has("radius_mm") ? args.GetPositiveDouble("radius_mm") / 1000.0
                           : args.Has("diameter_mm") ? args.GetPositiveDouble("diameter_mm") / 2000.0
                           : (double?)null;
            string holeOrBoss = args.GetString("hole_or_boss", "any").ToLowerInvariant();

            foreach (var face in faces)
            {
                try
                {
                    var surf = face.GetSurface() as ISurface;
                    if (surf == null) continue;

                    // A face counts only when its surface matches the requested kind; any other
                    // kind value matches nothing and ends in the error below.
                    if (kind == "plane" && surf.IsPlane())
                    {
                        var normal = face.Normal as double[];
                        if (normal == null) continue;
                        // normal is unit length already; dot with the assembly axis.
                        double dot = Dot(normal, axisVec);
                        // The unit normal must be within about 8° of the axis (dot ≥ 0.99) for
                        // want_max, or of the opposite direction (dot ≤ -0.99) otherwise.
                        if (wantMax ? dot < 0.99 : dot > -0.99) continue;
                        var box = face.GetBox() as double[];
                        if (box == null) continue;
                        // The box is [minx, miny, minz, maxx, maxy, maxz], so this is the face's
                        // midpoint along the chosen axis.
                        double mid = (box[axisIndex] + box[axisIndex + 3]) / 2.0;
                        // Negating the midpoint for want_max lets one "smallest key wins" rule
                        // serve both directions: planes at y = 0.01 and 0.04 give keys -0.01 and
                        // -0.04, so the 0.04 face wins.
                        double key = wantMax ? -mid : mid;
                        if (key < bestKey) { bestKey = key; best = face; }
                    }
                    else if (kind == "cylinder" && surf.IsCylinder())
                    {
                        // CylinderParams holds the origin in 0–2, the axis direction in 3–5 and
                        // the radius in 6, all in metres.
                        var cp = surf.CylinderParams as double[];
                        if (cp == null) continue;
                        var axis3 = new[] { cp[3], cp[4], cp[5] };
                        string along = PrincipalAxis(axis3);
                        // Every cylinder is recorded here, whatever its radius, to list in the
                        // error message: a radius of 0.004 shows as "Ø8 along" its axis.
                        sizes.Add("Ø" + (cp[6] * 2000).ToString("0.##") + " along " + along);
                        if (radius == null) continue;
                        // The radius must agree within 1e-4 m, i.e. 0.1 mm: 5.05 mm matches a
                        // request for 5, while 5.2 does not.
                        if (Math.Abs(cp[6] - radius.Value) > 1e-4) continue;
                        if (holeOrBoss != "any")
                        {
                            string cls = ClassifyRoundFace(face, surf, cp);
                            // A face the classifier cannot decide (null) is kept rather than
                            // filtered out.
                            if (cls != null && cls != holeOrBoss) continue;
                        }
                        // Among matching cylinders, the first along the requested axis wins and
                        // the first off-axis match is kept as a fallback; later matches of either
                        // kind are ignored.
                        if (along == axis) { if (best == null) { best = face; bestKey = 0; } }
                        else { if (fallback == null) fallback = face; }
                    }
                }
                catch { /* malformed face: skip */ }
            }

            bool notAxisAligned = false;
            // The off-axis match is used only when no aligned cylinder matched, and the result
            // then carries a note.
            if (best == null && fallback != null) { best = fallback; notAxisAligned = true; }

            // The error text differs by kind: for cylinders it lists the requested radius and
            // every cylinder seen; for planes it names the direction searched.
            if (best == null)
                throw new BridgeCommandException(
                    "bad_request",
                    $"No {kind} face matched on {args.GetString("component", null)}"
                    + (kind == "cylinder"
                        ? $" for radius {(radius.HasValue ? (radius.Value * 1000).ToString("0.###") + " mm" : "(none given)")}"
                          + ". Cylinders present (assembly axes): [" + string.Join(", ", sizes.Distinct()) + "]. Use asm.faces to list everything with handles."
                        : $" facing {(wantMax ? "+" : "-")}{axis}. Use asm.faces to list its faces."));

            // The chosen face goes through DescribeAndRegisterFace, and the result is tagged with
            // the component name and assembly coordinates.
            var resultCyl = DescribeAndRegisterFace(best);
            resultCyl["component"] = SafeGetString(() => comp.Name2);
            resultCyl["coordinates"] = "assembly";
            if (notAxisAligned)
                resultCyl["note"] = "No cylinder of that radius runs along " + axis + " in assembly space (the component is rotated); returned the match along " + resultCyl["axis"] + ".";
            return resultCyl;
        }

        // All faces of a component across its solid bodies.
        private static List<IFace2> ComponentFaces(IComponent2 comp)
        {
            var result = new List<IFace2>();
            try
            {
                // Only solid bodies are read; a failure here becomes execution_failed instead of
                // an empty list.
                var bodies = comp.GetBodies3((int)swBodyType_e.swSolidBody, out _) as object[] ?? Array.Empty<object>();
                foreach (var b in bodies.OfType<IBody2>())
                    result.AddRange((b.GetFaces() as object[] ?? Array.Empty<object>()).OfType<IFace2>());
            }
            catch (Exception ex) { throw new BridgeCommandException("execution_failed", "Could not read the component's bodies: " + ex.Message); }
            return result;
        }

        [CadVerb("asm.faces", "List ONE component's faces (planes and cylinders) as handles, in ASSEMBLY coordinates - one call instead of many asm.find_face guesses.",
            Mutates = false,
            Doc = "Each entry has kind, normal/side or diameter+axis+hole_or_boss, centre_mm and size_mm in assembly space, plus a @face handle you can "
            + "pass straight to asm.mate. Read this once per component before mating.")]
        [VerbParam("component", "string", "Component name.", Required = true)]
        [VerbParam("kind", "string", "", Default = "all", Enum = "all,plane,cylinder")]
        [VerbParam("max_items", "integer", "", Default = "40")]
        private Dictionary<string, object> VerbAsmFaces(BridgeArgs args)
        {
            var asm = RequireAssembly();
            var comp = RequireComponent(asm, args.GetString("component", null), "asm.faces");
            var kind = args.GetString("kind", "all").ToLowerInvariant();
            var entries = new List<Dictionary<string, object>>();
            foreach (var face in ComponentFaces(comp))
            {
                // DescribeAndRegisterFace runs for every face before the kind filter, including
                // faces that are then filtered out.
                var e = DescribeAndRegisterFace(face);
                if (kind != "all" && !string.Equals(e["kind"] as string, kind, StringComparison.OrdinalIgnoreCase)) continue;
                entries.Add(e);
            }
            // max_items below 1 is raised to 1; "count" is every matching face, "returned" only
            // those kept after sorting by area, largest first.
            int max = Math.Max(1, args.GetInt("max_items", 40));
            var shown = entries.OrderByDescending(e => e.ContainsKey("area_mm2") ? Convert.ToDouble(e["area_mm2"]) : 0).Take(max).ToList();
            // Bounding box of the whole component, so the agent can place mates before choosing faces.
            double[] box = null;
            try { box = comp.GetBox(false, false) as double[]; } catch { }
            var result = new Dictionary<string, object> { ["component"] = SafeGetString(() => comp.Name2), ["coordinates"] = "assembly", ["count"] = entries.Count, ["returned"] = shown.Count, ["faces"] = shown };
            if (box != null && box.Length >= 6)
            {
                // Min and max are taken per axis, so the result does not depend on which corner
                // the box lists first.
                result["bbox_min_mm"] = RoundMm(new[] { Math.Min(box[0], box[3]), Math.Min(box[1], box[4]), Math.Min(box[2], box[5]) }, 2);
                result["bbox_max_mm"] = RoundMm(new[] { Math.Max(box[0], box[3]), Math.Max(box[1], box[4]), Math.Max(box[2], box[5]) }, 2);
            }
            return result;
        }

        // Accept a handle, "Part1" or "Part1:Front Plane" — the component part of the path selects
        // which component to search, the rest names a reference plane or axis.
        private object ResolveMateRef(AssemblyExecutor asm, string token, string verb)
        {
            // Resolution tries a handle first, then "component:reference" split at the last colon,
            // then a bare component name.
            if (string.IsNullOrWhiteSpace(token)) throw new BridgeCommandException("bad_request", $"{verb}: empty mate reference.");
            var t = token.Trim();
            if (HandleTable.IsHandle(t)) return ResolveEntity(_document, t, verb);
            // Splitting at the last colon lets the component part contain colons:
            // "Sub-1:Part-1:Top" gives component "Sub-1:Part-1" and reference "Top"; a leading
            // colon (colon = 0) falls through to the bare-name lookup.
            int colon = t.LastIndexOf(':');
            if (colon > 0)
            {
                var compName = t.Substring(0, colon);
                var comp = RequireComponent(asm, compName, verb);
                var refName = t.Substring(colon + 1).Trim();
                var found = ComponentReference(comp, refName);
                if (found == null) throw new BridgeCommandException("bad_request", $"{verb}: component '{compName}' has no reference named '{refName}' (try Front, Top, Right, or a named plane/axis).");
                return found;
            }
            return RequireComponent(asm, t, verb);
        }

        // Find a reference plane/axis inside a component: "Front"/"Top"/"Right" (by RefPlane
        // order) or by name.
        private static object ComponentReference(IComponent2 comp, string refName)
        {
            // "Front Plane" and "front" both become "front"; Front, Top and Right select the
            // first, second and third RefPlane met in tree order, and any other name gets index
            // -1.
            string canonical = refName.ToLowerInvariant().Replace(" plane", "");
            int wantedPlane = canonical == "front" ? 0 : canonical == "top" ? 1 : canonical == "right" ? 2 : -1;
            try
            {
                var feature = comp.FirstFeature();
                int planeIndex = 0;
                while (feature != null)
                {
                    // Features are walked in tree order, counting only RefPlane features toward
                    // the index.
                    string tn = SafeTypeName(feature), name = SafeGetString(() => feature.Name) ?? "";
                    if (tn == "RefPlane")
                    {
                        // The positional match is checked before the name match, so "Top" returns
                        // the second RefPlane even if a later plane is named "Top".
                        if (wantedPlane >= 0 && planeIndex == wantedPlane) return feature;
                        planeIndex++;
                    }
                    // A name match compares the untouched refName, so "Datum A" finds a plane or
                    // axis named "Datum A" regardless of case.
                    if ((tn == "RefPlane" || tn == "RefAxis") && string.Equals(name, refName, StringComparison.OrdinalIgnoreCase)) return feature;
                    feature = feature.GetNextFeature() as IFeature;
                }
            }
            catch { }
            // A walk that throws or finds nothing returns null, which ResolveMateRef reports as
            // bad_request.
            return null;
        }
    }
}
