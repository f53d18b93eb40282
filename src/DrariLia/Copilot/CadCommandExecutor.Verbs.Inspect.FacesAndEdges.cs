/*
 * Implements four read-only inspection verbs that turn a bound model's faces and edges into
 * registered handles carrying designer-style descriptions (facing side, diameter, centre, size,
 * length, direction). Each verb gathers candidates from the whole body, from one feature, or from
 * a resolved @handle, then narrows them by surface or curve type, axis, radius or length. Every
 * face or edge that is described is also registered in the shared _handles registry, so later
 * verbs can address it by handle. Raw SolidWorks geometry is in metres; the descriptions report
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
    /// <summary>
    /// This partial file carries the INSPECTION family: name the geometry
    /// the way a designer does and get an addressable handle back.
    ///
    ///   inspect.faces       - List body faces as handles (kind/normal/centre/size).
    ///   inspect.edges       - List edges of a face or feature as handles.
    ///   inspect.find_face   - Face by kind + axis + (diameter | position).
    ///   inspect.find_edge   - Face-to-extreme edge, or circular edges by radius.
    /// </summary>
    public partial class CadCommandExecutor
    {
        // --- description (the thing that makes handles useful) -------------

        /// <summary>
        /// Describe a face the way a designer names it - normal direction,
        /// diameter, centre, footprint - and register it as a handle.
        /// </summary>
        private Dictionary<string, object> DescribeAndRegisterFace(IFace2 face)
        {
            // Fields are added in stages, so a failure partway through leaves a partial
            // description instead of no description.
            var info = new Dictionary<string, object>();
            try
            {
                // GetBox gives [xmin, ymin, zmin, xmax, ymax, zmax] in metres; it feeds centre_mm
                // and size_mm further down.
                var surface = face.GetSurface() as ISurface;
                var box = face.GetBox() as double[];
                if (surface != null && surface.IsPlane())
                {
                    var n = face.Normal as double[];
                    info["kind"] = "plane";
                    if (n != null) info["normal"] = n.Select(v => Math.Round(v, 3)).ToArray();
                    // The side label is added only when the normal lines up with a model axis; an
                    // oblique normal or a missing normal leaves "side" out.
                    var axis = PrincipalAxis(n);
                    if (axis != "oblique" && n != null)
                    {
                        // Takes the normal component on that axis; its sign picks the name, e.g.
                        // normal (0, -1, 0) with axis "y" gives v = -1 and side "bottom", while +z
                        // gives "front".
                        var v = n[axis == "x" ? 0 : axis == "y" ? 1 : 2];
                        info["side"] = v >= 0
                            ? (axis == "x" ? "right" : axis == "y" ? "top" : "front")
                            : (axis == "x" ? "left" : axis == "y" ? "bottom" : "back");
                    }
                }
                else if (surface != null && surface.IsCylinder())
                {
                    // CylinderParams is [origin x,y,z, axis x,y,z, radius], so the length check
                    // guards the reads of p[6] and p[3..5].
                    var p = surface.CylinderParams as double[];
                    info["kind"] = "cylinder";
                    if (p != null && p.Length >= 7)
                    {
                        // Radius in metres to diameter in millimetres: a radius of 0.004 m gives
                        // 0.004 * 2000 = 8 mm.
                        info["diameter_mm"] = Math.Round(p[6] * 2000.0, 3);
                        info["axis"] = PrincipalAxis(new[] { p[3], p[4], p[5] });
                        info["axis_dir"] = new[] { Math.Round(p[3], 3), Math.Round(p[4], 3), Math.Round(p[5], 3) };
                        info["axis_point_mm"] = RoundMm(new[] { p[0], p[1], p[2] }, 2);
                    }
                    // hole or boss, falling back to the face's surface sense
                    try { info["hole_or_boss"] = ClassifyRoundFace(face, surface, p) ?? (face.FaceInSurfaceSense() ? "boss" : "hole"); }
                    catch { }
                }
                else if (surface != null && surface.IsCone())
                {
                    info["kind"] = "cone";
                    // ConeParams is read as [origin, axis, radius, half-angle in radians]; only
                    // the axis and the half-angle are reported here.
                    var p = surface.ConeParams as double[];
                    if (p != null && p.Length >= 8)
                    {
                        info["axis"] = PrincipalAxis(new[] { p[3], p[4], p[5] });
                        // Radians to degrees, e.g. 0.7854 rad gives 45 degrees.
                        info["half_angle_deg"] = Math.Round(p[7] * 180.0 / Math.PI, 2);
                    }
                }
                else if (surface != null && surface.IsTorus()) info["kind"] = "torus";
                else if (surface != null && surface.IsSphere()) info["kind"] = "sphere";
                else info["kind"] = "other";

                // Every other field depends on the box, so a face without a box gets no centre or
                // size.
                if (box != null && box.Length >= 6)
                {
                    // CentreOf's result is divided by 1000 so it is on the same scale as the raw
                    // metre coordinates that RoundMm receives elsewhere.
                    info["centre_mm"] = RoundMm(CentreOf(box).Select(v => v / 1000.0).ToArray(), 2);
                    // Extent per axis in millimetres. For a planar face normal to an axis the
                    // extent on that axis is 0.
                    info["size_mm"] = new[]
                    {
                        Math.Round((box[3] - box[0]) * 1000.0, 2),
                        Math.Round((box[4] - box[1]) * 1000.0, 2),
                        Math.Round((box[5] - box[2]) * 1000.0, 2)
                    };
                }
                // Square metres to square millimetres: 0.0004 m² gives 400 mm². Each optional
                // field has its own try, so one failing call does not drop the others.
                try { info["area_mm2"] = Math.Round(face.GetArea() * 1e6, 1); } catch { }
                try { info["edges"] = (face.GetEdges() as object[])?.Length ?? 0; } catch { }
                try
                {
                    var feat = face.GetFeature() as IFeature;
                    if (feat != null) info["feature"] = feat.Name;
                }
                catch { }
            }
            catch (Exception ex)
            {
                // The error text is kept in the description instead of being raised, so the caller
                // still gets a usable handle.
                info["describe_error"] = ex.Message;
            }
            // Registration happens even after a describe error, so every call yields a handle
            // stored alongside its description dictionary.
            info["handle"] = _handles.Register(face, "face", info);
            return info;
        }

        /// <summary>
        /// Same approach as the face describer, for edges: kind, length, end points, line direction
        /// or circle centre and radius, and tangency, then registration.
        /// </summary>
        private Dictionary<string, object> DescribeAndRegisterEdge(IEdge edge)
        {
            var info = new Dictionary<string, object>();
            try
            {
                var curve = edge.GetCurve() as ICurve;
                // The type checks run in order, so a curve that is neither a line, a circle nor an
                // ellipse is reported as "curve", and a missing curve as "other".
                info["kind"] = curve == null ? "other"
                    : curve.IsLine() ? "line"
                    : curve.IsCircle() ? "circle"
                    : curve.IsEllipse() ? "ellipse"
                    : "curve";
                info["length_mm"] = Math.Round(EdgeLengthMm(edge), 3);
                // The first six curve parameters are the start and end points in metres.
                var p = edge.GetCurveParams2() as double[];
                if (p != null && p.Length >= 6)
                {
                    info["start_mm"] = RoundMm(new[] { p[0], p[1], p[2] }, 2);
                    info["end_mm"] = RoundMm(new[] { p[3], p[4], p[5] }, 2);
                    if (curve != null && curve.IsLine())
                    {
                        var dx = p[3] - p[0]; var dy = p[4] - p[1]; var dz = p[5] - p[2];
                        var len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                        // Skips closed or degenerate edges whose start and end coincide, where the
                        // direction cannot be normalised.
                        if (len > 1e-12)
                            info["along"] = PrincipalAxis(new[] { dx / len, dy / len, dz / len });
                    }
                }
                if (curve != null && curve.IsCircle())
                {
                    var p2 = curve.CircleParams as double[];
                    if (p2 != null && p2.Length >= 7)
                    {
                        info["centre_mm"] = RoundMm(new[] { p2[0], p2[1], p2[2] }, 2);
                        info["radius_mm"] = Math.Round(p2[6] * 1000.0, 3);
                        info["axis"] = PrincipalAxis(new[] { p2[3], p2[4], p2[5] });
                    }
                }
                // The tangent flag tells callers which edges are smooth blend seams.
                info["tangent"] = IsTangentEdge(edge);
            }
            catch (Exception ex)
            {
                info["describe_error"] = ex.Message;
            }
            info["handle"] = _handles.Register(edge, "edge", info);
            return info;
        }

        // faces of the body, or of one named feature (resolving @refs too)
        private IEnumerable<IFace2> CandidateFaces(IModelDoc2 model, string ofFeature, string purpose)
        {
            // With an empty 'of', the whole body's faces are searched. Otherwise 'of' may name a
            // feature, giving all its faces, or resolve to a single face, giving just that face.
            // Anything else is rejected.
            if (string.IsNullOrWhiteSpace(ofFeature)) return AllFaces(model);
            object entity = ResolveEntity(model, ofFeature, purpose);
            if (entity is IFeature feat)
            {
                var faces = feat.GetFaces() as object[];
                // A feature that reports no faces gives an empty sequence rather than an error.
                return faces == null ? Enumerable.Empty<IFace2>() : faces.OfType<IFace2>();
            }
            if (entity is IFace2 face) return new[] { face };
            throw new BridgeCommandException("bad_request", purpose + ": 'of' must name a feature.");
        }

        // ------------------------------------------------------------------
        //  inspect.faces
        // ------------------------------------------------------------------
        [CadVerb("inspect.faces",
            "List the body's faces (or one feature's) as handles with kind, normal/diameter, centre, size.",
            Mutates = false,
            Doc = "Handles (@face_N) are what sketch.begin(on='@face_N'), part.shell(faces=[...]), "
                + "inspect.measure and asm mates take. Filter by kind to keep the list short. "
                + "For 'the top face' or 'the bore of boss X' prefer inspect.find_face, which "
                + "returns exactly one.")]
        [VerbParam("of", "string", "Only faces of this feature (SolidWorks name or @handle).")]
        [VerbParam("kind", "string", "Filter by surface type.",
            Default = "all", Enum = "all,plane,cylinder,cone,torus,sphere,other")]
        [VerbParam("max_items", "integer", "Cap on returned faces (largest first).", Default = "40")]
        Dictionary<string, object> VerbFaces(BridgeArgs args)
        {
            // The model must already be bound; RequireBound is called before any arguments are
            // read.
            var model = RequireBound();
            string kind = args.GetString("kind", "all").Trim().ToLowerInvariant();
            // Values below 1 are raised to 1, so at least one face is returned when anything
            // matches.
            int max = Math.Max(1, args.GetInt("max_items", 40));
            var faces = new List<Dictionary<string, object>>();
            foreach (var f in CandidateFaces(model, args.GetString("of", ""), "inspect.faces"))
            {
                // Each candidate is described and registered before the kind filter runs, so
                // filtered-out faces still receive handles.
                var d = DescribeAndRegisterFace(f);
                if (kind != "all" && !string.Equals(d["kind"] as string, kind, StringComparison.OrdinalIgnoreCase))
                    continue;
                faces.Add(d);
            }
            // count is the number of matches before the cap; returned is the number after it.
            int total = faces.Count;
            // Largest area first, with faces lacking an area treated as 0. For example, 55
            // matching planes with max_items 40 give count 55 and returned 40.
            faces = faces.OrderByDescending(d => d.ContainsKey("area_mm2") ? Convert.ToDouble(d["area_mm2"]) : 0.0)
                .Take(max).ToList();
            return new Dictionary<string, object>
            {
                ["count"] = total,
                ["returned"] = faces.Count,
                ["faces"] = faces
            };
        }

        // ------------------------------------------------------------------
        //  inspect.find_face
        // ------------------------------------------------------------------
        [CadVerb("inspect.find_face",
            "Find ONE face by what it is: a plane facing an axis, or a cylinder of a given "
            + "radius/axis.",
            Mutates = false,
            Doc = "kind='plane': the planar face whose normal points along axis (x|y|z, sign by "
                + "want_max: true = the face furthest in +axis, i.e. 'top' for y) and that lies "
                + "furthest that way; near_mm narrows to the plane closest to that coordinate "
                + "instead. kind='cylinder': the cylindrical face with that radius_mm (0.05 mm "
                + "tolerance) and, optionally, axis; with several matches the one nearest "
                + "near_point_mm wins. 'of' restricts the search to one feature's faces. Returns "
                + "the face's handle and description. Raises with the candidates when nothing "
                + "matches, so you can pick by hand.")]
        [VerbParam("kind", "string", "plane or cylinder.", Default = "plane",
            Enum = "plane,cylinder,cone")]
        [VerbParam("axis", "string", "Model axis of the plane normal or the cylinder axis.",
            Default = "y", Enum = "x,y,z")]
        [VerbParam("want_max", "boolean", "Plane: furthest in +axis (true) or -axis (false).",
            Default = "true")]
        [VerbParam("radius_mm", "number", "Cylinder/cone radius to match.")]
        [VerbParam("near_mm", "number", "Plane: pick the plane whose position along axis is nearest this coordinate.")]
        [VerbParam("near_point_mm", "array", "Cylinder: [x,y,z] model point; the match nearest it wins.")]
        [VerbParam("of", "string", "Only faces of this feature (SolidWorks name).")]
        [VerbParam("hole_or_boss", "string", "Cylinder: restrict to holes or bosses.",
            Enum = "any,hole,boss", Default = "any")]
        Dictionary<string, object> VerbFindFace(BridgeArgs args)
        {
            var model = RequireBound();
            string kind = args.GetString("kind", "plane").Trim().ToLowerInvariant();
            string axis = args.GetString("axis", "y").Trim().ToLowerInvariant();
            if (axis != "x" && axis != "y" && axis != "z")
                throw new BridgeCommandException("bad_request", "axis must be x, y or z.");
            // Index of the chosen axis in a point or normal, and also in the box, where the max
            // coordinate sits 3 slots later.
            int ai = axis == "x" ? 0 : axis == "y" ? 1 : 2;
            bool wantMax = args.GetBool("want_max", true);
            double[] axv = AxisVector(axis);

            // Materialised once, because both branches walk the list and the face is resolved from
            // it.
            var candidates = CandidateFaces(model, args.GetString("of", ""), "inspect.find_face").ToList();
            IFace2 best = null;
            // Lower is better in both branches; the initial MaxValue lets the first match win.
            double bestScore = double.MaxValue;
            // Records what was found (plane positions or diameters) so the no-match error can list
            // them.
            var seen = new List<string>();

            if (kind == "plane")
            {
                // near_mm is converted to metres so it can be compared with box coordinates.
                double? target = args.Has("near_mm") ? (double?)(args.GetDouble("near_mm", null) / 1000.0) : null;
                foreach (var f in candidates)
                {
                    try
                    {
                        var s = f.GetSurface() as ISurface;
                        if (s == null || !s.IsPlane()) continue;
                        var n = f.Normal as double[];
                        if (n == null) continue;
                        // A dot product of at least 0.99 means the normal lies within about 8
                        // degrees of the axis.
                        double align = Dot(n, axv);
                        // Without near_mm the normal must point the requested way. With near_mm
                        // either direction is accepted, and only closeness to the target matters.
                        if (target == null && !(wantMax ? align >= 0.99 : align <= -0.99)) continue;
                        if (target != null && Math.Abs(align) < 0.99) continue;
                        var box = f.GetBox() as double[];
                        if (box == null) continue;
                        // The midpoint of the box along the axis is the plane's position, since an
                        // axis-normal face has almost equal min and max there.
                        double posAxis = (box[ai] + box[ai + 3]) / 2.0;
                        seen.Add((posAxis * 1000).ToString("0.##"));
                        // Negating the position makes the minimum pick the furthest face: planes
                        // at y = 0 and y = 0.02 give keys 0 and -0.02, so the one at 20 mm wins.
                        // With near_mm = 15 the distances are 0.015 and 0.005, and 20 mm still
                        // wins.
                        double key = target != null ? Math.Abs(posAxis - target.Value) : (wantMax ? -posAxis : posAxis);
                        if (key < bestScore) { bestScore = key; best = f; }
                    }
                    catch { }
                }
                // The message lists each distinct position seen, so the caller can retry with
                // near_mm.
                if (best == null)
                    throw new BridgeCommandException("bad_request",
                        "No planar face with normal " + (wantMax ? "+" : "-") + axis
                        + (args.Has("of") ? " on " + args.GetString("of", null) : "")
                        + ". Planar positions seen along " + axis + ": ["
                        + string.Join(", ", seen.Distinct()) + "] mm. Use inspect.faces to list them.");
            }
            else // cylinder / cone
            {
                // Any kind other than "plane" lands here; a kind that is neither cylinder nor cone
                // matches no face and ends in the no-match error.
                if (!args.Has("radius_mm"))
                    throw new BridgeCommandException("bad_request", "kind='" + kind + "' needs radius_mm.");
                double wantR = args.GetPositiveDouble("radius_mm", null) / 1000.0;
                string hb = args.GetString("hole_or_boss", "any").Trim().ToLowerInvariant();
                // The axis filter applies only when the caller supplied 'axis'. The "y" default is
                // validated above but not enforced here.
                bool checkAxis = args.Has("axis");
                double[] near = null;
                if (args.Has("near_point_mm"))
                {
                    // The point is read in millimetres and converted to metres. A non-numeric
                    // entry makes double.Parse throw, and a list without exactly three values is
                    // ignored.
                    var v = args.GetStringList("near_point_mm")
                        .Select(s => double.Parse(s, CultureInfo.InvariantCulture) / 1000.0).ToArray();
                    if (v.Length == 3) near = v;
                }
                foreach (var f in candidates)
                {
                    try
                    {
                        var s = f.GetSurface() as ISurface;
                        if (s == null) continue;
                        double[] p; double r;
                        if (kind == "cylinder" && s.IsCylinder())
                        {
                            p = s.CylinderParams as double[]; r = p[6];
                        }
                        else if (kind == "cone" && s.IsCone())
                        {
                            // The cone's p[6] is read as its radius, so radius_mm is compared
                            // against it in the same way as for a cylinder.
                            p = s.ConeParams as double[]; r = p[6];
                        }
                        else continue;
                        // The diameter in millimetres is recorded for the error message before the
                        // radius test, so non-matching faces are listed too.
                        seen.Add((r * 2000.0).ToString("0.##"));
                        // Tolerance of 5e-5 m (0.05 mm) on the radius: with radius_mm 5, a face of
                        // radius 0.00504 m differs by 0.00004 and matches.
                        if (Math.Abs(r - wantR) > 5e-5) continue;
                        if (checkAxis && PrincipalAxis(new[] { p[3], p[4], p[5] }) != axis) continue;
                        if (hb != "any")
                        {
                            string actual = ClassifyRoundFace(f, s, p);
                            // An unclassifiable face (null) is kept, not rejected.
                            if (actual != null && actual != hb) continue;
                        }
                        // Without near_point_mm every score is 0, and the strict comparison keeps
                        // the first match in candidate order.
                        double score = 0.0;
                        if (near != null)
                        {
                            var box = f.GetBox() as double[];
                            // Distance is measured from the face's box centre, falling back to the
                            // axis origin point when there is no box.
                            double[] c = box != null
                                ? CentreOf(box).Select(v => v / 1000.0).ToArray()
                                : new[] { p[0], p[1], p[2] };
                            score = Math.Sqrt(Math.Pow(c[0] - near[0], 2) + Math.Pow(c[1] - near[1], 2)
                                + Math.Pow(c[2] - near[2], 2));
                        }
                        if (best == null || score < bestScore) { bestScore = score; best = f; }
                    }
                    catch { }
                }
                if (best == null)
                    throw new BridgeCommandException("bad_request",
                        "No " + kind + " face of radius " + (wantR * 1000.0).ToString("0.###") + " mm"
                        + (checkAxis ? " along " + axis : "")
                        + ". Diameters present: ["
                        + string.Join(", ", seen.Distinct().OrderBy(s => s.Length).ThenBy(s => s)) + "] mm.");
            }
            // The winner is described and registered only now, so a failed search creates no
            // handles.
            return DescribeAndRegisterFace(best);
        }

        // ------------------------------------------------------------------
        //  inspect.edges
        // ------------------------------------------------------------------
        [CadVerb("inspect.edges",
            "List edges as handles, filtered by owning feature, face, kind (line|circle), "
            + "direction and length.",
            Mutates = false,
            Doc = "Handles (@edge_N) feed part.fillet / part.chamfer edges=[...] and inspect.measure. "
                + "Every filter narrows: of (feature name or @face handle), kind, along (model axis "
                + "for straight edges), min/max length. Tangent edges (smooth blend seams) are "
                + "flagged; they cannot be filleted.")]
        [VerbParam("of", "string", "Feature name or @face_N whose edges to list; omit for the whole body.")]
        [VerbParam("kind", "string", "Edge type filter.", Default = "all", Enum = "all,line,circle,curve")]
        [VerbParam("along", "string", "Straight edges parallel to this model axis.", Enum = "x,y,z")]
        [VerbParam("min_length_mm", "number", "Only edges at least this long.")]
        [VerbParam("max_length_mm", "number", "Only edges at most this long.")]
        [VerbParam("max_items", "integer", "Cap on returned edges.", Default = "60")]
        Dictionary<string, object> VerbEdges(BridgeArgs args)
        {
            var model = RequireBound();
            string of = args.GetString("of", "");
            List<IEdge> edges;
            if (string.IsNullOrWhiteSpace(of))
                edges = AllEdges(model);
            else
            {
                // 'of' must resolve to a face, giving its bounding edges, or a feature, giving its
                // edges.
                object entity = ResolveEntity(model, of, "inspect.edges");
                if (entity is IFace2 face)
                    edges = (face.GetEdges() as object[])?.OfType<IEdge>().ToList() ?? new List<IEdge>();
                else if (entity is IFeature feat)
                    edges = EdgesOfFeature(feat);
                else
                    throw new BridgeCommandException("bad_request", "inspect.edges: 'of' must be a feature name or a @face handle.");
            }

            string kind = args.GetString("kind", "all").Trim().ToLowerInvariant();
            // Any other kind value, including "all", leaves the list unfiltered. "curve" means
            // neither straight nor circular.
            if (kind == "line") edges = edges.Where(IsStraight).ToList();
            else if (kind == "circle") edges = edges.Where(IsCircular).ToList();
            else if (kind == "curve") edges = edges.Where(e => !IsStraight(e) && !IsCircular(e)).ToList();

            // Every filter narrows the list produced by the previous one; the order of the filters
            // does not change the result.
            if (args.Has("along"))
            {
                var axis = AxisVector(args.GetString("along", null));
                edges = edges.Where(e => IsLineAlong(e, axis)).ToList();
            }
            if (args.Has("min_length_mm"))
            {
                double lo = args.GetDouble("min_length_mm", null);
                // The length bounds are widened by Eps, so an edge exactly at the limit is not
                // lost to rounding.
                edges = edges.Where(e => EdgeLengthMm(e) >= lo - Eps).ToList();
            }
            if (args.Has("max_length_mm"))
            {
                double hi = args.GetDouble("max_length_mm", null);
                edges = edges.Where(e => EdgeLengthMm(e) <= hi + Eps).ToList();
            }

            int max = Math.Max(1, args.GetInt("max_items", 60));
            // No sorting is done: the first max edges in source order are described, and only
            // those are registered. count still reports the full filtered total.
            var described = edges.Take(max).Select(DescribeAndRegisterEdge).ToList();
            return new Dictionary<string, object>
            {
                ["count"] = edges.Count,
                ["returned"] = described.Count,
                ["edges"] = described
            };
        }

        // ------------------------------------------------------------------
        //  inspect.find_edge
        // ------------------------------------------------------------------
        [CadVerb("inspect.find_edge",
            "Find the straight edge(s) at the extreme of the body along an axis, or the "
            + "circular edges of a hole/boss by radius.",
            Mutates = false,
            Doc = "kind='line': straight edges lying on the face furthest along +axis (want_max) or "
                + "-axis, optionally only those parallel to 'along'. kind='circle': circular edges "
                + "of radius_mm (0.05 mm tolerance). Returns handles.")]
        [VerbParam("kind", "string", "line or circle.", Default = "line", Enum = "line,circle")]
        [VerbParam("axis", "string", "Model axis for the extreme face (line).", Default = "y", Enum = "x,y,z")]
        [VerbParam("want_max", "boolean", "+axis side (true) or -axis side.", Default = "true")]
        [VerbParam("along", "string", "Line: only edges parallel to this axis.", Enum = "x,y,z")]
        [VerbParam("radius_mm", "number", "Circle: radius to match.")]
        Dictionary<string, object> VerbFindEdge(BridgeArgs args)
        {
            var model = RequireBound();
            string kind = args.GetString("kind", "line").Trim().ToLowerInvariant();
            List<IEdge> edges;
            // Circle mode searches every edge of the body, ignoring axis, want_max and along.
            if (kind == "circle")
            {
                if (!args.Has("radius_mm"))
                    throw new BridgeCommandException("bad_request", "kind='circle' needs radius_mm.");
                double r = args.GetPositiveDouble("radius_mm", null) / 1000.0;
                edges = AllEdges(model).Where(e =>
                {
                    try
                    {
                        var c = e.GetCurve() as ICurve;
                        if (c == null || !c.IsCircle()) return false;
                        var p = c.CircleParams as double[];
                        // CircleParams' p[6] is the radius in metres, matched within the same 0.05
                        // mm tolerance used by inspect.find_face. Unreadable edges count as
                        // non-matches.
                        return p != null && Math.Abs(p[6] - r) < 5e-5;
                    }
                    catch { return false; }
                }).ToList();
            }
            else
            {
                string axis = args.GetString("axis", "y").Trim().ToLowerInvariant();
                bool wantMax = args.GetBool("want_max", true);
                // The sign argument is +1 for the +axis side and -1 for the -axis side. Only
                // straight edges of those extreme faces are kept.
                edges = EdgesOfExtremeFaces(model, AxisVector(axis), wantMax ? 1 : -1)
                    .Where(IsStraight).ToList();
                if (args.Has("along"))
                {
                    var along = AxisVector(args.GetString("along", null));
                    edges = edges.Where(e => IsLineAlong(e, along)).ToList();
                }
            }
            // Both modes raise rather than return an empty list. When matches exist, all of them
            // are described and returned, with no item cap.
            if (edges.Count == 0)
                throw new BridgeCommandException("bad_request",
                    "No " + kind + " edge matched. Use inspect.edges to list what exists.");
            return new Dictionary<string, object>
            {
                ["count"] = edges.Count,
                ["edges"] = edges.Select(DescribeAndRegisterEdge).ToList()
            };
        }
    }
}
