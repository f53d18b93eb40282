/*
 * The sketch verbs let a caller describe a sketch in pieces. sketch.begin checks its arguments and
 * stores a SketchPlan in _pendingSketch. The entity verbs then append SketchEntityPlan records to
 * that plan. sketch.end is the only place here that calls CreateSketch to build the buffered plan
 * in SolidWorks. On success it records the result in _sketches and _verbSketchPlans and clears the
 * pending slot. sketch.draw runs begin, entity expansion and end in one call, and only one sketch
 * can be pending at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace DrariLia.Copilot
{
    /// <summary>
    /// Executes planned CAD commands against a local SolidWorks instance.
    /// </summary>
    public partial class CadCommandExecutor
    {
        [CadVerb("sketch.begin",
            "Start describing a sketch on a datum plane (with optional offset/angle) or on a face.",
            Doc = "Opens a buffered sketch; add entities with sketch.line/rect/circle/arc/polyline/" +
                  "slot/polygon/point/centerline/ellipse/spline, then sketch.end creates it. " +
                  "Coordinates are 2D sketch mm. Plane 'front': x->model X, y->model Y, forward +Z. " +
                  "'top': x->X, y->Z, forward +Y. 'right': x->Z, y->Y, forward +X. On a face " +
                  "(on='@face_N' or on='top|bottom|front|back|left|right') the frame is the datum " +
                  "parallel to that face and the sketch lands exactly on it. Use 'on' with a @face " +
                  "handle from inspect.find_face to sketch on real geometry (a boss top, a pocket " +
                  "floor) - it cannot miss. Prefer sketch.draw (one call) unless you need to see " +
                  "intermediate state.")]
        [VerbParam("id", "string", "Your id for the sketch (referenced by feature verbs). Auto-generated when omitted.")]
        [VerbParam("plane", "string", "Datum plane.", Default = "front", Enum = "front,top,right")]
        [VerbParam("offset_mm", "number", "Signed offset of the sketch plane along the datum's forward axis.", Default = "0")]
        [VerbParam("on", "string", "Sketch on a face instead: a @face_N handle, or a side name (top|bottom|front|back|left|right).")]
        [VerbParam("of", "string", "With a side name in 'on': restrict the face search to this feature.")]
        [VerbParam("angle_deg", "number", "Rotate the plane about its own sketch axis (angled plane).", Default = "0")]
        [VerbParam("angle_axis", "string", "Sketch axis the angled plane rotates about.", Default = "x", Enum = "x,y")]
        private Dictionary<string, object> VerbSketchBegin(BridgeArgs args)
        {
            var doc = RequireBound();
            // Only one plan can be buffered. Replacing it would silently drop the entities already
            // added to the open sketch, so the request is rejected instead.
            if (_pendingSketch != null)
            {
                throw new BridgeCommandException("bad_request",
                    "Sketch '" + _pendingSketch.Id + "' is still open; call sketch.end (or sketch.discard) first.");
            }

            // Auto ids come from a shared counter: the first is "s1", then "s2". The counter is
            // bumped before the duplicate check, so if "s3" collides and throws, the next omitted
            // id tries "s4".
            var id = args.Has("id")
                ? args.GetString("id")
                : "s" + (++_verbSketchCounter);
            // A first hit in either table is not final. ForgetMissingFeatures is called on the
            // document and the lookup repeated, and only a second hit is rejected.
            if (_verbSketchPlans.ContainsKey(id) || _sketches.ContainsKey(id))
            {
                ForgetMissingFeatures(doc);
                if (_verbSketchPlans.ContainsKey(id) || _sketches.ContainsKey(id))
                {
                    throw new BridgeCommandException("bad_request",
                        "A sketch with id '" + id + "' already exists (" +
                        (SafeGetString(() => _sketches.TryGetValue(id, out var f) ? f.Name : null) ?? "in the tree") +
                        "); pick another id or delete it first.");
                }
            }

            // The plane is trimmed and lowercased, so " Top" is accepted as "top". angle_axis is
            // stored as given, with no normalisation or check in this method.
            var plan = new SketchPlan
            {
                Id = id,
                Plane = args.GetString("plane", "front").Trim().ToLowerInvariant(),
                PlaneOffset = args.GetDouble("offset_mm", 0),
                PlaneAngle = args.GetDouble("angle_deg", 0),
                PlaneAngleAxis = args.GetString("angle_axis", "x")
            };
            // This check runs before 'on' is considered, so an invalid plane argument is rejected
            // even when a face is given.
            if (plan.Plane != "front" && plan.Plane != "top" && plan.Plane != "right")
            {
                throw new BridgeCommandException("bad_request", "plane must be front, top or right.");
            }
            if (args.Has("on"))
            {
                var on = args.GetString("on").Trim();
                // A handle is resolved now and must be an IFace2. A side name is kept only as a
                // FaceRefPlan description, with the optional 'of' feature, and no face is looked
                // up in this method.
                if (HandleTable.IsHandle(on))
                {
                    var face = ResolveEntity(doc, on, "sketch.begin");
                    if (!(face is IFace2))
                    {
                        throw new BridgeCommandException("bad_request", "'on' must be a @face handle, got " + on + ".");
                    }
                    plan.ExplicitFace = face;
                }
                else
                {
                    plan.OnFace = new FaceRefPlan
                    {
                        Side = on.ToLowerInvariant(),
                        Of = args.Has("of") ? args.GetString("of") : null
                    };
                    // For a side name, the datum that FaceSidePlane maps it to replaces the plane
                    // argument, so the reported plane matches the face orientation. An explicit
                    // @face handle leaves Plane as the argument gave it.
                    plan.Plane = FaceSidePlane(plan.OnFace.Side, out _);
                }
            }
            _pendingSketch = plan;
            // on_face echoes the raw handle text for an explicit face and the lowercased side name
            // for a side. It is null when 'on' was not given.
            return new Dictionary<string, object>
            {
                ["sketch"] = id,
                ["plane"] = plan.Plane,
                ["offset_mm"] = plan.PlaneOffset,
                ["on_face"] = plan.ExplicitFace != null ? args.GetString("on") : (plan.OnFace?.Side),
                ["message"] = "Add entities, then sketch.end."
            };
        }

        /// <summary>
        /// Only clears the buffer, so it is marked non-mutating. When nothing is open it still
        /// succeeds and reports a null id.
        /// </summary>
        [CadVerb("sketch.discard", "Drop the open (buffered) sketch without creating it.", Mutates = false)]
        private Dictionary<string, object> VerbSketchDiscard(BridgeArgs args)
        {
            var id = _pendingSketch?.Id;
            _pendingSketch = null;
            return new Dictionary<string, object> { ["discarded"] = id };
        }

        /// <summary>
        /// Shared tail of the single-entity verbs: it requires an open plan, appends the entity and
        /// reports the running count. The verb name passed to RequirePendingSketch is built from
        /// the entity type, so a rectangle gives "sketch.rectangle" although its verb is
        /// sketch.rect.
        /// </summary>
        private Dictionary<string, object> AddEntity(SketchEntityPlan entity)
        {
            var plan = RequirePendingSketch("sketch." + entity.Type);
            plan.Entities.Add(entity);
            return new Dictionary<string, object>
            {
                ["sketch"] = plan.Id,
                ["entities"] = plan.Entities.Count,
                ["added"] = entity.Type
            };
        }

        [CadVerb("sketch.line", "Add a line from (x1,y1) to (x2,y2).",
            Doc = "Lines and arcs must join end-to-end into a closed loop for a profile.")]
        [VerbParam("x1", "number", "", Required = true)]
        [VerbParam("y1", "number", "", Required = true)]
        [VerbParam("x2", "number", "", Required = true)]
        [VerbParam("y2", "number", "", Required = true)]
        private Dictionary<string, object> VerbSketchLine(BridgeArgs a) => AddEntity(new SketchEntityPlan
        { Type = "line", X1 = Num(a, "x1"), Y1 = Num(a, "y1"), X2 = Num(a, "x2"), Y2 = Num(a, "y2") });

        [CadVerb("sketch.centerline", "Add a construction line (the revolve axis when it lies on the sketch x or y axis).")]
        [VerbParam("x1", "number", "", Required = true)]
        [VerbParam("y1", "number", "", Required = true)]
        [VerbParam("x2", "number", "", Required = true)]
        [VerbParam("y2", "number", "", Required = true)]
        private Dictionary<string, object> VerbSketchCenterline(BridgeArgs a) => AddEntity(new SketchEntityPlan
        { Type = "centerline", X1 = Num(a, "x1"), Y1 = Num(a, "y1"), X2 = Num(a, "x2"), Y2 = Num(a, "y2") });

        [CadVerb("sketch.rect", "Add a rectangle by opposite corners.")]
        [VerbParam("x1", "number", "", Required = true)]
        [VerbParam("y1", "number", "", Required = true)]
        [VerbParam("x2", "number", "", Required = true)]
        [VerbParam("y2", "number", "", Required = true)]
        private Dictionary<string, object> VerbSketchRect(BridgeArgs a) => AddEntity(new SketchEntityPlan
        { Type = "rectangle", X1 = Num(a, "x1"), Y1 = Num(a, "y1"), X2 = Num(a, "x2"), Y2 = Num(a, "y2") });

        [CadVerb("sketch.circle", "Add a circle by centre and diameter.")]
        [VerbParam("cx", "number", "", Required = true)]
        [VerbParam("cy", "number", "", Required = true)]
        [VerbParam("diameter_mm", "number", "", Required = true)]
        private Dictionary<string, object> VerbSketchCircle(BridgeArgs a) => AddEntity(new SketchEntityPlan
        { Type = "circle", Cx = Num(a, "cx"), Cy = Num(a, "cy"), Diameter = a.GetPositiveDouble("diameter_mm") });

        [CadVerb("sketch.arc",
            "Add an arc: by centre + angles, by end points + centre, or by end points + radius.",
            Doc = "Three forms. (1) cx, cy, radius_mm, start_angle, end_angle: counter-clockwise from " +
                  "start to end when end_angle > start_angle (write 300 -> 420 to pass through 0 deg), " +
                  "clockwise when end_angle < start_angle. (2) x1, y1, x2, y2, cx, cy: arc from the " +
                  "start point to the end point about the centre (direction ccw|cw). (3) x1, y1, x2, y2, " +
                  "radius_mm: the arc through both points with that radius; direction ccw|cw, large=true " +
                  "for the major arc. PREFER forms 2/3 when the arc joins lines - give the line's end " +
                  "point verbatim and the chain closes exactly. Never compute tangent points by hand: " +
                  "use sketch.polyline with corner radii instead.")]
        [VerbParam("cx", "number", "Centre x (forms 1, 2).")]
        [VerbParam("cy", "number", "Centre y (forms 1, 2).")]
        [VerbParam("radius_mm", "number", "Radius (forms 1, 3).")]
        [VerbParam("start_angle", "number", "Degrees (form 1).")]
        [VerbParam("end_angle", "number", "Degrees (form 1).")]
        [VerbParam("x1", "number", "Start point x (forms 2, 3).")]
        [VerbParam("y1", "number", "Start point y.")]
        [VerbParam("x2", "number", "End point x (forms 2, 3).")]
        [VerbParam("y2", "number", "End point y.")]
        [VerbParam("direction", "string", "Sense from start to end (forms 2, 3).", Default = "ccw", Enum = "ccw,cw")]
        [VerbParam("large", "boolean", "Major arc instead of minor (form 3).", Default = "false")]
        private Dictionary<string, object> VerbSketchArc(BridgeArgs a)
        {
            // Only the fields actually supplied are set, so whichever of the three forms was given
            // stays distinguishable. Large is always set and defaults to false. NormaliseArc runs
            // before AddEntity, so any change it makes to the entity is in place when it is
            // buffered.
            var e = new SketchEntityPlan { Type = "arc" };
            if (a.Has("cx")) e.Cx = Num(a, "cx");
            if (a.Has("cy")) e.Cy = Num(a, "cy");
            if (a.Has("radius_mm")) e.Radius = a.GetPositiveDouble("radius_mm");
            if (a.Has("start_angle")) e.StartAngle = Num(a, "start_angle");
            if (a.Has("end_angle")) e.EndAngle = Num(a, "end_angle");
            if (a.Has("x1")) e.X1 = Num(a, "x1");
            if (a.Has("y1")) e.Y1 = Num(a, "y1");
            if (a.Has("x2")) e.X2 = Num(a, "x2");
            if (a.Has("y2")) e.Y2 = Num(a, "y2");
            if (a.Has("direction")) e.Direction = a.GetString("direction");
            e.Large = a.GetBool("large", false);
            NormaliseArc(e);
            return AddEntity(e);
        }

        [CadVerb("sketch.polyline",
            "Add a closed (or open) chain of straight edges through points, with optional rounded corners.",
            Doc = "points: [[x, y], [x, y, r], ...]. A third number is that corner's fillet radius; " +
                  "corner_radius_mm rounds every corner. Tangent points are computed here, so the " +
                  "outline ALWAYS closes - this is how to draw brackets, lugs, plates with rounded " +
                  "corners, L/T/U profiles, keyways with radiused ends. The last point joins the " +
                  "first when closed=true. Raises if a radius does not fit its edges.")]
        [VerbParam("points", "array", "List of [x, y] or [x, y, corner_radius] (3+ for a closed outline).", Required = true)]
        [VerbParam("corner_radius_mm", "number", "Uniform corner radius (0 = sharp).", Default = "0")]
        [VerbParam("closed", "boolean", "", Default = "true")]
        private Dictionary<string, object> VerbSketchPolyline(BridgeArgs a)
        {
            // The open-sketch check runs before the points are read. Calling without an open
            // sketch therefore fails the same way whatever the points look like.
            var plan = RequirePendingSketch("sketch.polyline");
            var points = new List<List<double>>();
            // Each inner array with at least two values is kept, truncated to three (x, y,
            // radius). Shorter items and non-arrays are skipped silently. Example:
            // [[0,0],[40,0,5],[40,20,1,9]] gives [0,0], [40,0,5] and [40,20,1].
            if (a.Has("points") && JToken.FromObject(ArgRaw(a, "points")) is JArray arr)
            {
                foreach (var p in arr)
                {
                    if (p is JArray pair && pair.Count >= 2)
                    {
                        points.Add(pair.Take(3).Select(v => v.ToObject<double>()).ToList());
                    }
                }
            }
            // CornerRadius stays null when the argument is omitted, so "not given" remains
            // distinct from an explicit 0.
            var entity = new SketchEntityPlan
            {
                Type = "polyline",
                Points = points,
                Closed = a.GetBool("closed", true),
                CornerRadius = a.Has("corner_radius_mm") ? a.GetDouble("corner_radius_mm") : (double?)null
            };
            // The polyline is expanded into plain segments before buffering, and each segment is
            // added on its own. The plan therefore never holds a "polyline" entity, and the
            // reported entity count is the plan total, not the segment count.
            var segs = ExpandPolyline(entity);
            foreach (var s in segs)
            {
                plan.Entities.Add(s);
            }
            return new Dictionary<string, object>
            {
                ["sketch"] = plan.Id,
                ["entities"] = plan.Entities.Count,
                ["added"] = "polyline (" + segs.Count + " segments)"
            };
        }

        [CadVerb("sketch.slot", "Add a straight slot by its two end-centres and width (keyways, elongated holes).",
            Doc = "Overall length = centre distance + width. Never draw a rectangle plus half-width " +
                  "fillets instead.")]
        [VerbParam("x1", "number", "", Required = true)]
        [VerbParam("y1", "number", "", Required = true)]
        [VerbParam("x2", "number", "", Required = true)]
        [VerbParam("y2", "number", "", Required = true)]
        [VerbParam("width_mm", "number", "", Required = true)]
        private Dictionary<string, object> VerbSketchSlot(BridgeArgs a) => AddEntity(new SketchEntityPlan
        {
            Type = "slot",
            X1 = Num(a, "x1"), Y1 = Num(a, "y1"), X2 = Num(a, "x2"), Y2 = Num(a, "y2"),
            Width = a.GetPositiveDouble("width_mm")
        });

        [CadVerb("sketch.polygon", "Add a regular polygon by centre, circumscribed diameter and side count (hex for nuts).")]
        [VerbParam("cx", "number", "", Required = true)]
        [VerbParam("cy", "number", "", Required = true)]
        [VerbParam("diameter_mm", "number", "Circumscribed circle diameter.", Required = true)]
        [VerbParam("sides", "integer", "", Default = "6")]
        private Dictionary<string, object> VerbSketchPolygon(BridgeArgs a) => AddEntity(new SketchEntityPlan
        {
            Type = "polygon",
            Cx = Num(a, "cx"), Cy = Num(a, "cy"),
            Diameter = a.GetPositiveDouble("diameter_mm"),
            Sides = a.GetInt("sides", 6)
        });

        [CadVerb("sketch.ellipse", "Add an ellipse by centre and semi-axes.")]
        [VerbParam("cx", "number", "", Required = true)]
        [VerbParam("cy", "number", "", Required = true)]
        [VerbParam("rx", "number", "", Required = true)]
        [VerbParam("ry", "number", "", Required = true)]
        [VerbParam("rotation", "number", "Degrees.", Default = "0")]
        private Dictionary<string, object> VerbSketchEllipse(BridgeArgs a) => AddEntity(new SketchEntityPlan
        {
            Type = "ellipse",
            Cx = Num(a, "cx"), Cy = Num(a, "cy"),
            Rx = a.GetPositiveDouble("rx"), Ry = a.GetPositiveDouble("ry"),
            Rotation = a.GetDouble("rotation", 0)
        });

        [CadVerb("sketch.spline", "Add a spline through points [[x,y],...], open or closed.")]
        [VerbParam("points", "array", "List of [x, y] pairs (at least 3).", Required = true)]
        [VerbParam("closed", "boolean", "", Default = "false")]
        private Dictionary<string, object> VerbSketchSpline(BridgeArgs a)
        {
            // ReadPointList keeps only x and y. The three-point minimum is counted after
            // filtering, so [[0,0],[5],[10,0]] keeps just two points and is rejected.
            var pts = ReadPointList(a, "points");
            if (pts.Count < 3)
            {
                throw new BridgeCommandException("bad_request", "A spline needs at least 3 points.");
            }
            return AddEntity(new SketchEntityPlan { Type = "spline", Points = pts, Closed = a.GetBool("closed", false) });
        }

        [CadVerb("sketch.point", "Add a sketch point (hole centres for part.hole_wizard, pattern references).")]
        [VerbParam("x", "number", "", Required = true)]
        [VerbParam("y", "number", "", Required = true)]
        private Dictionary<string, object> VerbSketchPoint(BridgeArgs a) => AddEntity(new SketchEntityPlan
        { Type = "point", Cx = Num(a, "x"), Cy = Num(a, "y") });

        /// <summary>
        /// Unlike the polyline parser, this drops any third value, so a radius given in a spline
        /// point is ignored. Items with fewer than two values are skipped.
        /// </summary>
        private static List<List<double>> ReadPointList(BridgeArgs args, string name)
        {
            var pts = new List<List<double>>();
            if (args.Has(name) && JToken.FromObject(ArgRaw(args, name)) is JArray arr)
            {
                foreach (var p in arr)
                {
                    if (p is JArray pair && pair.Count >= 2)
                    {
                        pts.Add(new List<double> { pair[0].ToObject<double>(), pair[1].ToObject<double>() });
                    }
                }
            }
            return pts;
        }

        /// <summary>
        /// The argument is read as a JToken, so nested arrays and objects keep their JSON shape for
        /// the point parsers and for forwarding to sketch.begin.
        /// </summary>
        private static object ArgRaw(BridgeArgs args, string name) => args.GetObject<JToken>(name);

        [CadVerb("sketch.end",
            "Create the buffered sketch in SolidWorks and report what it really contains.",
            ReportsGeometry = false,
            Doc = "Returns the sketch's SolidWorks name, its closed-contour / open-path counts (a profile " +
                  "needs >= 1 closed contour) and its segments with names (Line1, Arc2...) for " +
                  "sketch.relation / sketch.dimension. If the loop does not close, fix the coordinates " +
                  "and redraw rather than extruding.")]
        [VerbParam("revolve_axis", "string", "Add an implicit centreline along this sketch axis for a later revolve.", Enum = "x,y")]
        private Dictionary<string, object> VerbSketchEnd(BridgeArgs args)
        {
            // Creates the buffered plan, registers it under its id and reports the contour counts
            // and segment names. It needs a bound document and an open plan.
            var doc = RequireBound();
            var plan = RequirePendingSketch("sketch.end");
            // An empty plan is rejected while it is still pending, so the caller can add entities
            // and call sketch.end again.
            if (plan.Entities.Count == 0)
            {
                throw new BridgeCommandException("bad_request",
                    "Sketch '" + plan.Id + "' has no entities; add some or sketch.discard.");
            }
            // The axis is lowercased here but not checked against x or y in this method. It is
            // passed to CreateSketch, or null when absent.
            var revolveAxis = args.Has("revolve_axis") ? args.GetString("revolve_axis").ToLowerInvariant() : null;

            // ExitActiveSketch is called before creation and again in the failure path, so both
            // outcomes run it on the document.
            ExitActiveSketch(doc);
            IFeature created;
            try
            {
                created = CreateSketch(doc, plan, revolveAxis);
            }
            catch (Exception e)
            {
                // A failed creation also discards the plan. Leaving it pending would block every
                // later sketch.begin with "still open". The original error text is kept and
                // wrapped as execution_failed.
                _pendingSketch = null;
                ExitActiveSketch(doc);
                throw new BridgeCommandException("execution_failed",
                    e.Message + " (The buffered sketch was discarded; redraw it with corrected inputs.)");
            }
            // Both tables are written only after a successful creation. They are the tables
            // sketch.begin checks for duplicate ids.
            _sketches[plan.Id] = created;
            _verbSketchPlans[plan.Id] = plan;
            _pendingSketch = null;

            var result = new Dictionary<string, object>
            {
                ["sketch"] = plan.Id,
                ["solidworks_name"] = SafeGetString(() => created.Name),
                ["contours"] = SketchContourReport(plan.Id)
            };
            // Counts are reported only when _sketchStats has an entry for this id. The warning
            // needs open paths and no closed contour, so a sketch with no paths at all, such as
            // points only, gets no warning.
            if (_sketchStats.TryGetValue(plan.Id, out var stats))
            {
                result["closed_contours"] = stats.ClosedContours;
                result["open_paths"] = stats.OpenPaths;
                if (stats.ClosedContours == 0 && stats.OpenPaths > 0)
                {
                    result["warning"] = "No closed contour: the chain does not join end-to-end. " +
                                        "Extrude/revolve will fail on this sketch.";
                }
            }
            try
            {
                // The segment listing is fetched through VerbSketch using the created feature's
                // SolidWorks name. Any failure there is swallowed and the result simply lacks
                // "entities".
                var detail = VerbSketch(new BridgeArgs(new Dictionary<string, object>
                {
                    ["name"] = created.Name,
                    ["include"] = new List<string> { "entities" }
                }));
                result["entities"] = detail["entities"];
            }
            catch
            {
                // segment listing is advisory
            }
            return result;
        }

        [CadVerb("sketch.draw",
            "One-shot sketch: begin + entities + end in a single call.",
            Doc = "entities is a list of objects like the entity verbs' parameters plus a 'type': " +
                  "{type:'rect',x1,y1,x2,y2}, {type:'circle',cx,cy,diameter_mm}, {type:'line',...}, " +
                  "{type:'polyline',points:[[x,y],[x,y,r],...],corner_radius_mm,closed} " +
                  "(ANY straight-edged outline with rounded corners - brackets, lugs, plates; tangent " +
                  "points are computed for you so it always closes), " +
                  "{type:'arc',x1,y1,x2,y2,radius_mm|cx,cy,direction:'ccw'|'cw'} or " +
                  "{type:'arc',cx,cy,radius_mm,start_angle,end_angle}, " +
                  "{type:'slot',x1,y1,x2,y2,width_mm}, {type:'polygon',cx,cy,diameter_mm,sides}, " +
                  "{type:'point',x,y}, {type:'centerline',...}, " +
                  "{type:'turned_profile', od_steps:[[x0,x1,d],...], bore_steps:[[x0,x1,d],...], axis:'x'}, " +
                  "{type:'pcd',cx,cy,diameter,count,start_angle,hole_diameter}. " +
                  "Closed contours MAY overlap (a circle on a rectangle makes a lug): the extrude " +
                  "unions them. Line/arc end points within 0.05 mm are merged automatically. " +
                  "Fewer round trips than the step-by-step verbs. Coordinates are 2D sketch mm. " +
                  "Plane 'front': x->model X, y->model Y, forward +Z. 'top': x->X, y->Z, forward +Y. " +
                  "'right': x->Z, y->Y, forward +X. On a face (on='@face_N' or " +
                  "on='top|bottom|front|back|left|right') the frame is the datum parallel to that face " +
                  "and the sketch lands exactly on it.")]
        [VerbParam("id", "string", "Sketch id (auto when omitted).")]
        [VerbParam("plane", "string", "", Default = "front", Enum = "front,top,right")]
        [VerbParam("offset_mm", "number", "", Default = "0")]
        [VerbParam("on", "string", "@face handle or side name to sketch on.")]
        [VerbParam("of", "string", "Feature restricting the side-name face search.")]
        [VerbParam("angle_deg", "number", "", Default = "0")]
        [VerbParam("angle_axis", "string", "", Default = "x", Enum = "x,y")]
        [VerbParam("entities", "array", "Entity objects (see doc).", Required = true)]
        [VerbParam("revolve_axis", "string", "Implicit centreline axis for a later revolve.", Enum = "x,y")]
        private Dictionary<string, object> VerbSketchDraw(BridgeArgs args)
        {
            // This is checked before anything is copied or begun, so an open sketch is never
            // touched by a failed draw.
            if (_pendingSketch != null)
            {
                throw new BridgeCommandException("bad_request",
                    "Sketch '" + _pendingSketch.Id + "' is still open; sketch.end or sketch.discard it first.");
            }
            var beginArgs = new Dictionary<string, object>();
            // Only the begin parameters are copied, as raw tokens so their JSON types survive.
            // entities and revolve_axis are handled separately below.
            foreach (var key in new[] { "id", "plane", "offset_mm", "on", "of", "angle_deg", "angle_axis" })
            {
                if (args.Has(key))
                {
                    beginArgs[key] = ArgRaw(args, key);
                }
            }
            // If begin itself throws, nothing has been made pending, so the exception propagates
            // with no cleanup needed.
            VerbSketchBegin(new BridgeArgs(beginArgs));
            try
            {
                // Only the type tag is normalised, and t is trimmed and lowercased just for
                // comparison. "Rect" becomes "rectangle", while an unaliased "Circle" keeps its
                // original text.
                var entities = args.GetObject<List<SketchEntityPlan>>("entities") ?? new List<SketchEntityPlan>();
                foreach (var e in entities)
                {
                    var t = (e.Type ?? "").Trim().ToLowerInvariant();
                    if (t == "rect") e.Type = "rectangle";
                    if (t == "centreline" || t == "construction_line") e.Type = "centerline";
                }
                // Every item ExpandCompositeEntities yields is appended directly to the pending
                // plan.
                foreach (var expanded in ExpandCompositeEntities(entities))
                {
                    _pendingSketch.Entities.Add(expanded);
                }
            }
            catch (Exception)
            {
                // Any parse or expansion failure drops the half-filled plan, so a retry is not
                // blocked by "still open".
                _pendingSketch = null;
                throw;
            }
            // Only revolve_axis is forwarded to sketch.end. If creation fails, sketch.end clears
            // the pending plan itself.
            var endArgs = new Dictionary<string, object>();
            if (args.Has("revolve_axis"))
            {
                endArgs["revolve_axis"] = args.GetString("revolve_axis");
            }
            return VerbSketchEnd(new BridgeArgs(endArgs));
        }
    }
}
