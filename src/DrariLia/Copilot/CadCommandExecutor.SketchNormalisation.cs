using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using DrariLia.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Newtonsoft.Json;

namespace DrariLia.Copilot
{
    public partial class CadCommandExecutor
    {
        /// <summary>
        /// Validate a plan's polyline and expand its corner radii into explicit entities the
        /// executor already knows how to build: per edge the trimmed line, and per rounded corner
        /// a tangential arc between the trimmed lines that meet there. Input the polyline does not
        /// define (too few points, coincident points, a radius on a straight run, radii longer than
        /// their edge) is refused before the part is touched.
        /// </summary>
        private static List<SketchEntityPlan> ExpandPolyline(SketchEntityPlan e)
        {
            // Points with fewer than two coordinates are dropped silently, so a two-point minimum
            // is checked only on the usable ones.
            List<List<double>> all = (e.Points ?? new List<List<double>>())
                .Where(p => p != null && p.Count >= 2).ToList();
            if (all.Count < 2) throw new BridgeCommandException("bad_request",
                "polyline needs at least 2 points: [[x, y], [x, y, corner_radius?], ...].");
            // A repeated closing vertex only adds a zero-length edge: drop it, as long as more
            // than two points are left.
            if (all.Count > 2)
            {
                List<double> l = all[0], r = all[all.Count - 1];
                if (Math.Abs(l[0] - r[0]) < 1e-9 && Math.Abs(l[1] - r[1]) < 1e-9) all.RemoveAt(all.Count - 1);
            }
            int n = all.Count;
            // Two points cannot enclose anything, so a closed flag on them yields an open
            // two-point line.
            bool closed = e.Closed && n >= 3;
            double uniform = e.CornerRadius ?? 0;
            // A third coordinate on a point overrides the uniform CornerRadius for that corner
            // only, and an explicit 0 there gives a sharp corner even when a uniform radius is
            // set.
            var pts = all.Select(p => (x: p[0], y: p[1],
                rad: p.Count >= 3 ? p[2] : uniform)).ToList();
            // The first and last point may coincide on an open polyline, since no edge joins them
            // there. On a closed one they share the closing edge.
            for (int i = 0; i < n; i++)                                   // duplicate vertices: the edge
                for (int j = i + 1; j < n; j++)                           // between them is zero length
                    if (Math.Abs(pts[i].x - pts[j].x) < 1e-9 && Math.Abs(pts[i].y - pts[j].y) < 1e-9
                        && (closed || i != 0 || j != n - 1))
                        throw new BridgeCommandException("bad_request", "polyline points " + i +
                            " and " + j + " coincide at (" + pts[i].x + ", " + pts[i].y + ").");
            var t = new (double x, double y)[n];    // where point i's trimmed line ends
            var h = new (double x, double y)[n];    // where it resumes after its arc
            var arc = new SketchEntityPlan[n];
            var used = new double[n];               // tangent length consumed at each corner
            for (int i = 0; i < n; i++)
            {
                // t and h start at the vertex itself, so a sharp corner, or either end of an open
                // polyline, chains its two lines straight through the point.
                t[i] = h[i] = (pts[i].x, pts[i].y);
                // On an open polyline the end points have a single edge and no corner, so any
                // radius given there is ignored.
                if ((closed || (i > 0 && i < n - 1)) && pts[i].rad > 1e-9)
                {
                    // the turn is measured AT the corner, so the two edges are traversed away
                    // from it — toward the preceding and following points (for a closed curve
                    // the neighbours wrap: "previous"/"next" is cyclic)
                    var prev = pts[((i - 1) + n) % n]; var nxt = pts[(i + 1) % n];
                    double ux = prev.x - pts[i].x, uy = prev.y - pts[i].y;
                    double lu = Math.Sqrt(ux * ux + uy * uy);
                    double vx = nxt.x - pts[i].x, vy = nxt.y - pts[i].y;
                    double lv = Math.Sqrt(vx * vx + vy * vy);
                    // lu and lv are non-zero here because coincident points were refused above.
                    ux /= lu; uy /= lu; vx /= lv; vy /= lv;
                    // Rounding can push the dot product of two unit vectors slightly past ±1,
                    // where Acos returns NaN, so it is clamped first.
                    double phi = Math.Acos(Math.Max(-1, Math.Min(1, ux * vx + uy * vy)));
                    // phi near π is a straight run, where tan(phi/2) is infinite and the arc
                    // vanishes. phi near 0 folds an edge back onto the other, where the tangent
                    // length is unbounded.
                    if (phi < Eps || Math.Abs(phi - Math.PI) < Eps)
                        throw new BridgeCommandException("bad_request", "polyline point " + i +
                            " is collinear with its neighbours; a corner radius there has no " +
                            "meaning (set it to 0).");
                    // Worked example: a 90° corner gives phi = π/2 and tan(π/4) = 1, so a 5 mm
                    // radius trims 5 mm off each edge. Sharper corners trim more.
                    double d = pts[i].rad / Math.Tan(phi / 2.0);     // tangent length
                    used[i] = d;
                    t[i] = (pts[i].x + ux * d, pts[i].y + uy * d);
                    h[i] = (pts[i].x + vx * d, pts[i].y + vy * d);
                    // The sum of the two unit vectors points into the corner and halves it. Its
                    // length is non-zero because phi is never π here.
                    double bx = ux + vx, by = uy + vy;               // bisector of the corner
                    double lb = Math.Sqrt(bx * bx + by * by);
                    // Worked example: for the same 90° corner, sin(π/4) ≈ 0.7071, so the centre
                    // lies 5 / 0.7071 ≈ 7.07 mm from the corner along the bisector.
                    double rc = pts[i].rad / Math.Sin(phi / 2.0);    // centre's distance from corner
                    double cx = pts[i].x + bx / lb * rc, cy = pts[i].y + by / lb * rc;
                    double s0 = Math.Atan2(t[i].y - cy, t[i].x - cx);
                    // The raw difference of two Atan2 results can be off by a full turn. Once it
                    // is wrapped into (-π, π], its sign gives the direction, and the corner arc's
                    // sweep of π − phi is always the shorter one.
                    double da = Math.Atan2(h[i].y - cy, h[i].x - cx) - s0;
                    // the shorter sweep is the corner arc
                    while (da <= -Math.PI) da += 2.0 * Math.PI;
                    while (da > Math.PI) da -= 2.0 * Math.PI;
                    arc[i] = new SketchEntityPlan
                    {
                        Type = "arc", Cx = cx, Cy = cy, Radius = pts[i].rad,
                        X1 = t[i].x, Y1 = t[i].y, X2 = h[i].x, Y2 = h[i].y,
                        Direction = da >= 0 ? "ccw" : "cw"
                    };
                }
            }
            // two radii squeezing one edge by more than its length would cross on it — say so
            // rather than hand the API a crossing pair of segments
            int merge = closed ? n : n - 1;
            for (int i = 0; i < merge; i++)
            {
                int j = (i + 1) % n;
                double edge = Math.Sqrt(Math.Pow(pts[j].x - pts[i].x, 2) + Math.Pow(pts[j].y - pts[i].y, 2));
                // Open ends have used = 0, so only interior radii count against an edge. Eps
                // allows radii that consume the edge exactly.
                if (used[i] + used[j] > edge + Eps)
                    throw new BridgeCommandException("bad_request",
                        "polyline: the corner radii at points " + i + " and " + j + " need " +
                        (used[i] + used[j]).ToString("0.##") + " mm of edge but the edge between " +
                        "them is only " + edge.ToString("0.##") + " mm long. Reduce the radii.");
            }
            // Example: a closed 10 × 10 square with a radius of 2 at every corner gives four 6 mm
            // lines and four quarter arcs.
            var flat = new List<SketchEntityPlan>();
            for (int i = 0; i < merge; i++)       // edge i..i+1: from i's arc end to i+1's arc start
            {
                int next = (i + 1) % n;
                var start = h[i];                 // chain the trimmed lines through the arcs
                var end = t[next];
                // When the radii use up the whole edge, no zero-length line is emitted and the two
                // arcs meet directly.
                if (Math.Abs(start.x - end.x) > 1e-9 || Math.Abs(start.y - end.y) > 1e-9)
                    flat.Add(new SketchEntityPlan { Type = "line", X1 = start.x, Y1 = start.y,
                        X2 = end.x, Y2 = end.y });
                // the corner arc at `next` follows the edge that leads into it
                if (arc[next] != null && (closed || next != 0)) flat.Add(arc[next]);
            }
            if (!closed && arc[0] != null) flat.Insert(0, arc[0]);
            return flat;
        }

        /// <summary>
        /// Complete an arc given in one of its accepted forms so that it carries end points,
        /// centre, radius, direction and angles:
        ///  • start + end + centre                    -> radius (mean distance of the ends from the centre)
        ///  • start + end + radius        (no centre) -> centre of the circle through both ends
        ///  • centre + radius + start/end angle       -> end coordinates
        /// Input that defines no arc is refused with the reason.
        /// </summary>
        private static void NormaliseArc(SketchEntityPlan e)
        {
            bool haveTraj = e.X1 != null && e.Y1 != null && e.X2 != null && e.Y2 != null;
            bool haveCentre = e.Cx != null && e.Cy != null;
            double r = e.EffectiveRadiusMm();
            // counterclockwise from start to end unless "cw" is given
            bool ccw = !string.Equals((e.Direction ?? "ccw").Trim(), "cw", StringComparison.OrdinalIgnoreCase);

            if (haveTraj && haveCentre)
            {
                // End points and centre given: both ends must lie on one circle about the
                // centre; the radius becomes their mean distance from it.
                double radStart = Math.Pow(e.X1.Value - e.Cx.Value, 2)
                                + Math.Pow(e.Y1.Value - e.Cy.Value, 2);
                double radEnd = Math.Pow(e.X2.Value - e.Cx.Value, 2)
                              + Math.Pow(e.Y2.Value - e.Cy.Value, 2);
                // The two end distances may differ by up to 0.1 mm and still count as one circle.
                bool consistent = Math.Abs(Math.Sqrt(radStart) - Math.Sqrt(radEnd)) <= 0.1;
                if (!consistent)
                {
                    throw new BridgeCommandException("bad_request",
                        $"arc: the end points are {Math.Sqrt(radStart):0.###} and "
                        + $"{Math.Sqrt(radEnd):0.###} mm from the centre; they must lie on the "
                        + "same circle (give the radius instead of the centre to let me place it).");
                }
                e.Radius = (Math.Sqrt(radStart) + Math.Sqrt(radEnd)) / 2.0;
                // Diameter is cleared so that only Radius carries the size from here on.
                e.Diameter = null;
            }
            else if (haveTraj && r > 0)
            {
                // Both ends and a radius, no centre: solve the circle through both ends. The
                // centre lies on the chord's perpendicular bisector, on the side given by the
                // direction (and flipped for a "large" arc). A radius below half the chord has
                // no such circle.
                double mx = (e.X1.Value + e.X2.Value) / 2.0, my = (e.Y1.Value + e.Y2.Value) / 2.0;
                double dx = e.X2.Value - e.X1.Value, dy = e.Y2.Value - e.Y1.Value;
                double chord = Math.Sqrt(dx * dx + dy * dy);
                if (chord < 1e-9)
                    throw new BridgeCommandException("bad_request",
                        "arc: start and end points coincide.");
                double halfChord = chord / 2.0;
                if (r < halfChord - Eps)
                    throw new BridgeCommandException("bad_request",
                        $"arc: radius {r} mm is smaller than half the chord ({halfChord:0.###} mm);"
                        + " the end points cannot lie on such a circle.");
                // Eps lets r fall marginally below half the chord. Max(0, …) then keeps the root
                // real, and the centre sits on the chord midpoint, giving a half circle.
                double h = Math.Sqrt(Math.Max(0, r * r - halfChord * halfChord));  // centre depth
                // (−dy, dx)/chord is the left-hand normal of start→end. A counterclockwise short
                // arc has its centre on that side.
                double ux = -dy / chord, uy = dx / chord;                 // unit, start->end left
                double sign = (ccw ? 1 : -1) * (e.Large ? -1 : 1);        // "large" = far-side centre
                // Worked example: start (0,0), end (10,0), r = 13, ccw gives h = √(169 − 25) = 12
                // and a centre at (5, 12). With r = 5, h = 0 and the centre is (5, 0).
                e.Cx = mx + sign * h * ux;
                e.Cy = my + sign * h * uy;
                e.Radius = r;
                e.Diameter = null;
            }
            else if (haveCentre && r > 0 && e.StartAngle != null && e.EndAngle != null)
            {
                // Centre, radius and angles given: derive the end coordinates.
                e.X1 = e.Cx.Value + r * Math.Cos(Deg2Rad(e.StartAngle.Value));
                e.Y1 = e.Cy.Value + r * Math.Sin(Deg2Rad(e.StartAngle.Value));
                e.X2 = e.Cx.Value + r * Math.Cos(Deg2Rad(e.EndAngle.Value));
                e.Y2 = e.Cy.Value + r * Math.Sin(Deg2Rad(e.EndAngle.Value));
                // A direction the caller gave is kept as written. Otherwise it follows the order
                // of the angles.
                if (string.IsNullOrEmpty(e.Direction))
                    e.Direction = e.EndAngle.Value >= e.StartAngle.Value ? "ccw" : "cw";
                // Returning here keeps the caller's angles as given. The Atan2 step below would
                // map them into (−180°, 180°].
                return;
            }
            else
            {
                throw new BridgeCommandException("bad_request", "arc needs one of: "
                    + "{cx, cy, radius_mm, start_angle, end_angle} | "
                    + "{x1, y1, x2, y2, cx, cy} | "
                    + "{x1, y1, x2, y2, radius_mm[, direction: ccw|cw, large]}.");
            }

            // Compute the angular sweep from the endpoints + centre using atan2.
            e.Direction = ccw ? "ccw" : "cw";
            // Atan2 yields degrees in (−180°, 180°], so EndAngle can be below StartAngle on a ccw
            // arc. The sweep is not simply their difference.
            e.StartAngle = Math.Atan2(e.Y1.Value - e.Cy.Value, e.X1.Value - e.Cx.Value) * 180.0 / Math.PI;
            e.EndAngle = Math.Atan2(e.Y2.Value - e.Cy.Value, e.X2.Value - e.Cx.Value) * 180.0 / Math.PI;
        }

        /// <summary>
        /// Both end points of every line and arc, with the entity, which end (1 = start,
        /// 2 = end) and where it is. Arcs are normalised first (see <see cref="NormaliseArc"/>);
        /// an arc that cannot be normalised is skipped.
        /// </summary>
        private static IEnumerable<(SketchEntityPlan entity, int end, double x, double y)>
            ChainEndpoints(List<SketchEntityPlan> entities)
        {
            foreach (var e in entities)
            {
                string type = (e.Type ?? "").Trim().ToLowerInvariant();
                if (type != "line" && type != "arc") continue;
                if (type == "arc")
                {
                    // Normalising writes back into the entity, so enumerating this sequence also
                    // completes the arcs in the caller's list.
                    try { NormaliseArc(e); }
                    catch { continue; } // a malformed arc has no usable end points here
                }
                if (e.X1 != null && e.Y1 != null) yield return (e, 1, e.X1.Value, e.Y1.Value);
                if (e.X2 != null && e.Y2 != null) yield return (e, 2, e.X2.Value, e.Y2.Value);
            }
        }

        /// <summary>
        /// Move each line end point onto the nearest end point of another line or arc that lies
        /// within <see cref="EndpointSnapMm"/> of it, so that a contour whose ends were written a
        /// hair apart closes. Only lines are moved. Returns the number of end points moved.
        /// </summary>
        private static int SnapLineEndpoints(List<SketchEntityPlan> entities)
        {
            // Materialising once normalises every arc a single time. The moving line's own
            // position comes from this snapshot, while candidates are read live below, so an end
            // moved earlier is a target at its new place.
            var ends = ChainEndpoints(entities).ToList();
            int closed = 0;
            foreach (var (line, end, lx, ly) in ends.Where(p => (p.entity.Type ?? "").ToLowerInvariant() == "line"))
            {
                // Every end point of another entity is a candidate, and the nearest one within
                // range wins.
                var best = ends.Where(p => !ReferenceEquals(p.entity, line))
                               .Select(p => (p.entity, p.end,
                                   x: p.end == 1 ? p.entity.X1.Value : p.entity.X2.Value,
                                   y: p.end == 1 ? p.entity.Y1.Value : p.entity.Y2.Value))
                               .Select(p => (p.entity, p.end, p.x, p.y, dist: Math.Sqrt(
                                   (p.x - lx) * (p.x - lx) + (p.y - ly) * (p.y - ly))))
                               .Where(p => p.dist > 1e-9 && p.dist <= EndpointSnapMm)
                               // An arc's end point is preferred: the line moves onto it and
                               // the arc stays as it is.
                               .OrderBy(p => (p.entity.Type ?? "").ToLowerInvariant() == "arc" ? 0 : 1)
                               .ThenBy(p => p.dist)
                               .FirstOrDefault();
                if (best.entity != null)
                {
                    if (end == 1) { line.X1 = best.x; line.Y1 = best.y; }
                    else { line.X2 = best.x; line.Y2 = best.y; }
                    closed++;
                }
            }
            return closed;
        }

        /// <summary>
        /// Add coincident relations between end points of different segments of the active
        /// sketch that lie within <paramref name="toleranceMm"/> of each other without already
        /// coinciding. Construction geometry and whole circles are left out, and each point joins
        /// at most one pair. Returns the number of relations added.
        /// </summary>
        private static int MergeNearEndpoints(IModelDoc2 model, double toleranceMm)
        {
            var pts = new List<(ISketchPoint pt, int seg, double x, double y)>();
            try
            {
                var skMgr = model.SketchManager as ISketchManager;
                ISketch sk = skMgr == null ? null : skMgr.ActiveSketch as ISketch;
                var segs = sk == null ? null : sk.GetSketchSegments() as object[];
                if (segs == null) return 0;
                // s counts skipped segments too, so it identifies a segment by position and starts
                // at 1.
                int s = 0;
                foreach (var seg in segs.OfType<ISketchSegment>())
                {
                    s++;
                    // If the construction flag cannot be read, the segment is treated as ordinary
                    // geometry.
                    bool construction = false; try { construction = seg.ConstructionGeometry; } catch { }
                    if (construction) continue;
                    ISketchPoint a = null, b = null;
                    int kind = seg.GetType();
                    if (kind == (int)swSketchSegments_e.swSketchLINE)
                    {
                        var ln = (ISketchLine)seg;
                        a = ln.GetStartPoint2() as ISketchPoint; b = ln.GetEndPoint2() as ISketchPoint;
                    }
                    else if (kind == (int)swSketchSegments_e.swSketchARC)
                    {
                        var ar = (ISketchArc)seg;
                        bool iscircle = false; try { iscircle = ar.IsCircle() != 0; } catch { }
                        if (iscircle) continue;   // a whole circle has no open ends to join
                        a = ar.GetStartPoint2() as ISketchPoint; b = ar.GetEndPoint2() as ISketchPoint;
                    }
                    if (a != null) pts.Add((a, s, a.X, a.Y));
                    if (b != null) pts.Add((b, s, b.X, b.Y));
                }
            }
            catch (Exception ex)
            {
                DrariLia.Core.PluginLog.WriteLine(
                    "[Copilot] Endpoint merge: could not read sketch points: " + ex.Message);
                return 0;
            }
            // Stored coordinates and tol are in the same units. The log below scales d by 1000 to
            // report millimetres.
            double tol = Mm(toleranceMm);
            int merged = 0;
            var done = new HashSet<int>();
            for (int i = 0; i < pts.Count; i++)
            {
                // Positions were read before any relation is added, so every distance uses
                // pre-merge coordinates. Pairing is first-found in list order, not nearest.
                if (done.Contains(i)) continue;                 // a point joins ONE pair: no chained
                for (int j = i + 1; j < pts.Count; j++)         // joins, no re-visiting a settled one
                {
                    if (done.Contains(j)) continue;
                    if (pts[i].seg == pts[j].seg) continue;     // a segment is never joined to itself
                    double d = Math.Sqrt(Math.Pow(pts[i].x - pts[j].x, 2) + Math.Pow(pts[i].y - pts[j].y, 2));
                    // An already coincident pair does not settle i. The search goes on to other
                    // points.
                    if (d <= 1e-9 || d > tol) continue;         // already coincident, or out of range
                    try
                    {
                        // The selection is cleared first so that the coincident relation applies
                        // to exactly these two points: the first Select4 replaces the selection
                        // and the second appends to it.
                        model.ClearSelection2(true);
                        bool selected = pts[i].pt.Select4(false, null)
                            && pts[j].pt.Select4(true, null);
                        if (selected)
                        {
                            model.SketchAddConstraints("sgCOINCIDENT"); merged++; done.Add(i); done.Add(j);
                            Core.PluginLog.WriteLine("[Copilot] Endpoint merge: joined two end points " +
                                (d * 1000.0).ToString("0.###") + " mm apart.");
                        }
                    }
                    catch (Exception ex) { Core.PluginLog.WriteLine("[Copilot] Endpoint merge failed: " + ex.Message); }
                    break;                                      // point i is settled either way
                }
            }
            // Nothing is left selected for later commands, even after a failed join.
            try { model.ClearSelection2(true); } catch { }
            return merged;
        }

        /// <summary>Returns the currently bound SolidWorks document.</summary>
        public IModelDoc2 Document { get { return _document; } }

        /// <summary>
        /// Create a new part from the default template. Returns a summary dict.
        /// </summary>
        public Dictionary<string, object> BeginPart(string partName, string material)
        {
            _document = CreateNewPart();
            try { if (!string.IsNullOrWhiteSpace(material)) TrySetMaterial(_document, material); }
            catch { }
            // Remember what the template already contains — Reset removes only what the model
            // built since, never the origin planes (or whatever else the template ships with).
            _baselineTree = new HashSet<string>(TreeFeatureNames(_document), StringComparer.OrdinalIgnoreCase);
            return new Dictionary<string, object> { { "document", SafeTitle(_document) }, { "part_name", partName } };
        }

        /// <summary>
        /// Bind the executor to an already-active SolidWorks document (reconnect path).
        /// Indexes user-built features/sketches so later actions can reference them.
        /// </summary>
        public void Bind(IModelDoc2 model)
        {
            _document = model ?? throw new ArgumentNullException(nameof(model));
            // Existing features are indexed before the baseline is taken, and both read the same
            // tree.
            IndexExistingFeatures(model);
            _baselineTree = new HashSet<string>(TreeFeatureNames(model), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Clear the bound part back to the state it had when it was bound — the baseline
        /// <see cref="_baselineTree"/> captured by <see cref="BeginPart"/> (template planes) or
        /// <see cref="Bind"/> (whatever the user already had built). Every tree entry added since
        /// is deleted, youngest first; entries that still resist are retried, then once more
        /// after a rebuild, and whatever remains is reported. The executor's caches are cleared,
        /// the material is reapplied, and the part is rebuilt and zoomed to fit.
        /// </summary>
        public Dictionary<string, object> ResetPart(string material)
        {
            if (_document == null)
                throw new BridgeCommandException("bad_request", "No document is bound; call begin_design_part first.");
            var model = _document;
            ExitActiveSketch(model);
            // Without a recorded baseline, every tree entry is a candidate for removal.
            var baseline = _baselineTree ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var victims = TreeFeatureNames(model).Where(n => !baseline.Contains(n)).ToList();
            int removed = 0;
            var stubborn = new List<string>();

            // Group the whole reset into one undo entry where the document allows recording;
            // otherwise the removals still happen, just not grouped.
            bool recording = false;
            try
            {
                ((IModelDocExtension)model.Extension).StartRecordingUndoObject();
                recording = true;
            }
            catch { /* no recording available: removal still works, just not grouped */ }
            try
            {
                // Pass 1: try every user entry in reverse build order. An entry absorbed into
                // another feature waits for pass 2.
                var deferred = new List<string>();
                // Reverse tree order deletes dependants before the entries they build on.
                foreach (string name in victims.AsEnumerable().Reverse())
                {
                    var f = FindTreeFeature(model, name);
                    if (f == null) continue;     // already gone (e.g. a child of a deleted sketch)
                    if (IsAbsorbed(f)) { deferred.Add(name); continue; }
                    bool absorbed;
                    if (DeleteTreeEntry(model, name, out absorbed)) { removed++; continue; }
                    if (!absorbed) stubborn.Add(name);
                }
                // Pass 2: the deferred and the resisting entries once more.
                foreach (string name in deferred.Concat(stubborn.ToList()))
                {
                    if (FindTreeFeature(model, name) == null) { stubborn.Remove(name); continue; }
                    bool ignored;
                    if (DeleteTreeEntry(model, name, out ignored)) { removed++; stubborn.Remove(name); }
                    else if (!stubborn.Contains(name)) stubborn.Add(name);
                }
                // A rebuild can release entries that resisted both passes, so they get one more
                // try afterwards.
                if (stubborn.Count > 0) { try { model.EditRebuild3(); } catch { }
                    // After a rebuild, a last try at whatever still resists.
                    foreach (string name in stubborn.ToList())
                        if (FindTreeFeature(model, name) == null || DeleteTreeEntry(model, name, out _)) { stubborn.Remove(name); ++removed; } }
            }
            finally
            {
                // Finishing in finally closes the undo group even when a deletion throws.
                if (recording) { try { ((IModelDocExtension)model.Extension).FinishRecordingUndoObject2("Design Copilot: reset part", true); } catch { } }
            }

            // Clear every cache of built entities and per-document state.
            _built.Clear(); _sketches.Clear(); _frames.Clear(); _centrelines.Clear(); _offsetPlanes.Clear();
            _sketchStats.Clear(); _axes.Clear(); _angledPlanes.Clear(); _helices.Clear();
            _stepUndoNames.Clear(); _stepCreated.Clear();
            _heightAxis = null; _normalConventionFlipped = false;
            _cutDirectionInverted = true;
            // Re-index what remains of the document when a baseline was recorded.
            if (baseline.Count > 0) IndexExistingFeatures(model);
            try { if (!string.IsNullOrWhiteSpace(material)) TrySetMaterial(model, material); }
            catch { }

            try { model.ClearSelection2(true); model.EditRebuild3(); model.ViewZoomtofit2(); } catch { }
            // Clean needs both conditions: no entry resisted removal, and BodyBox reports nothing.
            bool clean = stubborn.Count == 0 && BodyBox(model) == null;
            Core.PluginLog.WriteLine("[Copilot] Reset part '" + SafeTitle(model) + "': removed " + removed +
                " tree entr" + (removed == 1 ? "y" : "ies") +
                (stubborn.Count > 0 ? ", could not remove: " + string.Join(", ", stubborn) : "") +
                (clean ? " — document is clean." : " — document is NOT clean."));
            var res = new Dictionary<string, object>
            {
                { "document", SafeTitle(model) }, { "removed", removed }, { "clean", clean }
            };
            // not_removed appears only when something remains.
            if (stubborn.Count > 0) res["not_removed"] = stubborn.ToArray();
            return res;
        }
    }
}
