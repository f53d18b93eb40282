// Stand-in for SolidWorks: the feature tree of a part as data (what the stand-in's files hold),
// and its replay into geometry: extrusions of closed sketch profiles (and hole-wizard holes at
// sketch points) give planar and cylindrical faces, line and circle edges, a box, a volume, its
// centre and an area. Other features are kept in the tree with their parameters and leave the
// body unchanged.
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.StandIn
{
    /// <summary>A sketch plane: origin, in-plane axes and normal, in metres.</summary>
    public partial class PlaneData
    {
        public double[] Origin { get; set; } = { 0, 0, 0 };
        public double[] XDir { get; set; } = { 1, 0, 0 };
        public double[] YDir { get; set; } = { 0, 1, 0 };
        public double[] Normal => Vec.Unit(Vec.Cross(XDir, YDir));

        public double[] ToModel(double u, double v) => Vec.Add(Origin, Vec.Add(Vec.Mul(XDir, u), Vec.Mul(YDir, v)));

        public double[] ToSketch(double[] p)
        {
            double[] d = Vec.Sub(p, Origin);
            return new[] { Vec.Dot(d, XDir), Vec.Dot(d, YDir) };
        }

        /// <summary>Rodrigues' rotation of a vector about a unit axis.</summary>
        public static double[] Rotate(double[] v, double[] axis, double angle)
        {
            double[] k = Vec.Unit(axis);
            double c = Math.Cos(angle), s = Math.Sin(angle);
            return Vec.Add(Vec.Add(Vec.Mul(v, c), Vec.Mul(Vec.Cross(k, v), s)), Vec.Mul(k, Vec.Dot(k, v) * (1 - c)));
        }

        // The three standard planes, with SolidWorks' sketch orientation on each.
        public static PlaneData Standard(string name)
        {
            string n = (name ?? "").ToLowerInvariant();
            if (n.StartsWith("top")) return new PlaneData { XDir = new double[] { 1, 0, 0 }, YDir = new double[] { 0, 0, -1 } };
            if (n.StartsWith("right")) return new PlaneData { XDir = new double[] { 0, 0, -1 }, YDir = new double[] { 0, 1, 0 } };
            if (n.StartsWith("front")) return new PlaneData();
            return null;
        }
    }

    /// <summary>One sketch entity in sketch coordinates (metres).</summary>
    public partial class SegmentData
    {
        public string Kind { get; set; } = "line";   // line, arc, circle, ellipse, spline, point
        public double X1 { get; set; }
        public double Y1 { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }
        public double Cx { get; set; }
        public double Cy { get; set; }
        public double R { get; set; }
        public int Dir { get; set; } = 1;            // arcs: +1 counter-clockwise, -1 clockwise
        public bool Construction { get; set; }
        public List<double> Points { get; set; }

        public double Length()
        {
            switch (Kind)
            {
                case "circle": return 2 * Math.PI * R;
                case "arc": return R * Sweep();
                default: return Math.Sqrt((X2 - X1) * (X2 - X1) + (Y2 - Y1) * (Y2 - Y1));
            }
        }

        public double Sweep()
        {
            double a1 = Math.Atan2(Y1 - Cy, X1 - Cx), a2 = Math.Atan2(Y2 - Cy, X2 - Cx);
            double s = Dir >= 0 ? a2 - a1 : a1 - a2;
            while (s <= 1e-12) s += 2 * Math.PI;
            return s;
        }

        // Points along the entity, for areas and boxes.
        public IEnumerable<double[]> Sample()
        {
            if (Kind == "circle")
            {
                for (int i = 0; i < 64; i++)
                    yield return new[] { Cx + R * Math.Cos(i * Math.PI / 32), Cy + R * Math.Sin(i * Math.PI / 32) };
            }
            else if (Kind == "arc")
            {
                double a1 = Math.Atan2(Y1 - Cy, X1 - Cx), sweep = Sweep() * (Dir >= 0 ? 1 : -1);
                for (int i = 0; i < 32; i++)
                    yield return new[] { Cx + R * Math.Cos(a1 + sweep * i / 32), Cy + R * Math.Sin(a1 + sweep * i / 32) };
            }
            else
            {
                yield return new[] { X1, Y1 };
            }
        }
    }

    public partial class SketchData
    {
        public string Name { get; set; }
        public PlaneData Plane { get; set; } = new PlaneData();
        public List<SegmentData> Segments { get; set; } = new List<SegmentData>();
    }

    /// <summary>One entry of the feature tree with its parameters.</summary>
    public partial class FeatureData
    {
        public string Name { get; set; }
        public string Type { get; set; }               // SolidWorks type name: ProfileFeature, Extrusion, Cut, RefPlane, ...
        public string Sketch { get; set; }             // sketch used by an extrusion or cut
        public double Depth { get; set; }              // metres
        public bool ThroughAll { get; set; }
        public bool Flip { get; set; }
        public bool MidPlane { get; set; }
        public bool BothDirections { get; set; }
        public bool Suppressed { get; set; }
        public PlaneData Plane { get; set; }           // reference planes
        public Dictionary<string, object> Params { get; set; } = new Dictionary<string, object>();
        public string Error { get; set; }              // rebuild error, when it cannot be built
    }

    /// <summary>The body that the feature tree replays into.</summary>
    public partial class BodyGeometry
    {
        public ModelDocBase Document { get; set; }
        public List<FaceImpl> Faces { get; } = new List<FaceImpl>();
        public List<EdgeImpl> Edges { get; } = new List<EdgeImpl>();
        public double Volume { get; set; }
        public double[] Moment { get; set; } = new double[3];   // the volume's first moment about the origin
        public double[] Min { get; set; }
        public double[] Max { get; set; }
        public bool IsEmpty => Min == null;

        public double Area => Faces.Sum(f => f.Area);

        public double[] Box => IsEmpty ? new double[6] : new[] { Min[0], Min[1], Min[2], Max[0], Max[1], Max[2] };

        public void Grow(double[] p)
        {
            if (Min == null) { Min = (double[])p.Clone(); Max = (double[])p.Clone(); return; }
            for (int i = 0; i < 3; i++) { Min[i] = Math.Min(Min[i], p[i]); Max[i] = Math.Max(Max[i], p[i]); }
        }

        /// <summary>Replays extrusions and cuts of the tree, in order, into faces, edges, volume and box.</summary>
        public static BodyGeometry Replay(IList<FeatureData> features, IList<SketchData> sketches, Func<FeatureData, object> featureObject)
        {
            var body = new BodyGeometry();
            foreach (var f in features)
            {
                f.Error = null;
                if (f.Suppressed || (f.Type != "Extrusion" && f.Type != "Cut" && f.Type != "HoleWzd")) continue;
                var sketch = sketches.FirstOrDefault(s => s.Name == f.Sketch);
                var loops = sketch == null ? new List<List<SegmentData>>()
                    : f.Type == "HoleWzd" ? HoleLoops(sketch.Segments, f) : Loops(sketch.Segments);
                if (loops.Count == 0)
                {
                    f.Error = f.Type == "HoleWzd" ? "The sketch has no points to drill." : "The sketch has no closed profile.";
                    continue;
                }
                body.Extrude(f, sketch.Plane, loops, featureObject(f));
            }
            return body;
        }

        // Closed loops: circles alone, and chains of lines and arcs whose ends meet.
        public static List<List<SegmentData>> Loops(IEnumerable<SegmentData> segments)
        {
            var loops = new List<List<SegmentData>>();
            var open = new List<SegmentData>();
            foreach (var s in segments.Where(s => !s.Construction))
            {
                if (s.Kind == "circle") loops.Add(new List<SegmentData> { s });
                else if (s.Kind == "line" || s.Kind == "arc") open.Add(s);
            }
            const double tol = 1e-6;
            bool Near(double ax, double ay, double bx, double by) => Math.Abs(ax - bx) < tol && Math.Abs(ay - by) < tol;
            while (open.Count > 0)
            {
                var chain = new List<SegmentData> { open[0] };
                open.RemoveAt(0);
                double sx = chain[0].X1, sy = chain[0].Y1, ex = chain[0].X2, ey = chain[0].Y2;
                bool grew = true;
                while (grew && !Near(sx, sy, ex, ey))
                {
                    grew = false;
                    for (int i = 0; i < open.Count; i++)
                    {
                        var s = open[i];
                        if (Near(s.X1, s.Y1, ex, ey)) { ex = s.X2; ey = s.Y2; }
                        else if (Near(s.X2, s.Y2, ex, ey)) { ex = s.X1; ey = s.Y1; }
                        else continue;
                        chain.Add(s); open.RemoveAt(i); grew = true; break;
                    }
                }
                if (Near(sx, sy, ex, ey) && chain.Count > 1) loops.Add(chain);
            }
            return loops;
        }

        // One circle of the hole's diameter at each sketch point.
        private static List<List<SegmentData>> HoleLoops(IEnumerable<SegmentData> segments, FeatureData hole)
        {
            double r = Convert.ToDouble(hole.Params.TryGetValue("diameter", out var d) ? d : 0.0) / 2;
            return segments.Where(s => s.Kind == "point" && r > 0)
                .Select(s => new List<SegmentData> { new SegmentData { Kind = "circle", Cx = s.X1, Cy = s.Y1, R = r } })
                .ToList();
        }

        // Area of a loop from points sampled along it (chained in order).
        public static double LoopArea(List<SegmentData> loop) =>
            loop.Count == 1 && loop[0].Kind == "circle" ? Math.PI * loop[0].R * loop[0].R : Math.Abs(Shoelace(LoopPoints(loop))[0]);

        // The centre of a loop's area.
        private static double[] LoopCentre(List<SegmentData> loop) =>
            loop.Count == 1 && loop[0].Kind == "circle" ? new[] { loop[0].Cx, loop[0].Cy } : Shoelace(LoopPoints(loop)).Skip(1).ToArray();

        // Signed area and centre of a polygon.
        private static double[] Shoelace(List<double[]> pts)
        {
            double a = 0, x = 0, y = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                var p = pts[i]; var q = pts[(i + 1) % pts.Count];
                double c = p[0] * q[1] - q[0] * p[1];
                a += c; x += (p[0] + q[0]) * c; y += (p[1] + q[1]) * c;
            }
            return new[] { a / 2, x / (3 * a), y / (3 * a) };
        }

        private static List<double[]> LoopPoints(List<SegmentData> loop)
        {
            var pts = new List<double[]>();
            if (loop.Count == 1) return loop[0].Sample().ToList();
            double[] cur = null;
            foreach (var s in loop)
            {
                bool forward = cur == null || (Math.Abs(s.X1 - cur[0]) < 1e-6 && Math.Abs(s.Y1 - cur[1]) < 1e-6);
                var sample = s.Sample().ToList();
                if (s.Kind == "line") sample = new List<double[]> { new[] { s.X1, s.Y1 } };
                if (!forward)
                {
                    sample = s.Kind == "line" ? new List<double[]> { new[] { s.X2, s.Y2 } } : sample.AsEnumerable().Reverse().ToList();
                    cur = new[] { s.X1, s.Y1 };
                }
                else cur = new[] { s.X2, s.Y2 };
                pts.AddRange(sample);
            }
            return pts;
        }

        private static bool Inside(double[] p, List<SegmentData> loop) => InsidePoints(p, LoopPoints(loop));

        private void Extrude(FeatureData f, PlaneData plane, List<List<SegmentData>> loops, object owner)
        {
            bool cut = f.Type == "Cut" || f.Type == "HoleWzd";
            if (cut && IsEmpty) { f.Error = "There is no body to cut."; return; }
            double[] n = plane.Normal;
            // Bosses grow along the normal, cuts go into the material against it; Flip reverses
            // either, and both directions extrude the same way on the other side too.
            double dir = (cut ? -1 : 1) * (f.Flip ? -1 : 1);
            double start = f.BothDirections ? -dir * f.Depth : 0, end = dir * f.Depth;
            if (f.MidPlane) { start = -f.Depth / 2; end = f.Depth / 2; }
            if (cut && (f.ThroughAll || f.Depth <= 0) && !IsEmpty)
            {
                // Through all: as far as the body reaches along the direction of the cut.
                double reach = 0, back = 0;
                foreach (var corner in Corners())
                {
                    reach = Math.Max(reach, dir * Vec.Dot(Vec.Sub(corner, plane.Origin), n));
                    back = Math.Max(back, -dir * Vec.Dot(Vec.Sub(corner, plane.Origin), n));
                }
                end = dir * reach;
                if (f.BothDirections) start = -dir * back;
            }
            double lo = Math.Min(start, end), hi = Math.Max(start, end);
            if (cut && !IsEmpty)
            {
                // Only the part of the cut inside the body removes material.
                double bodyLo = double.MaxValue, bodyHi = double.MinValue;
                foreach (var corner in Corners())
                {
                    double t = Vec.Dot(Vec.Sub(corner, plane.Origin), n);
                    bodyLo = Math.Min(bodyLo, t); bodyHi = Math.Max(bodyHi, t);
                }
                lo = Math.Max(lo, bodyLo); hi = Math.Min(hi, bodyHi);
                if (hi <= lo) { f.Error = "The cut does not intersect the body."; return; }
            }
            double length = hi - lo;

            // Outer loops add area; loops inside another loop are holes in it. The feature adds
            // (or removes) only where the body had no material (or had it) before.
            double area = 0, atX = 0, atY = 0;
            var holes = new HashSet<List<SegmentData>>();
            foreach (var loop in loops)
            {
                var probe = loop[0].Kind == "circle" ? new[] { loop[0].Cx + loop[0].R, loop[0].Cy } : new[] { loop[0].X1, loop[0].Y1 };
                bool isHole = loops.Any(other => other != loop && LoopArea(other) > LoopArea(loop) && Inside(probe, other));
                if (isHole) holes.Add(loop);
                double signed = (isHole ? -1 : 1) * LoopArea(loop);
                var c = LoopCentre(loop);
                area += signed; atX += signed * c[0]; atY += signed * c[1];
            }
            var prism = new Prism { Plane = plane, Lo = lo, Hi = hi, Cut = cut, Outlines = loops.Select(LoopPoints).ToList() };
            double share = Changing(prism, out double[] kept);
            if (cut && share <= 0) { f.Error = "The cut does not intersect the body."; return; }
            double whole = (cut ? -1 : 1) * area * length;
            Volume += whole * share;
            // The prism's centre, less what stays as it was.
            double[] centre = Vec.Add(plane.ToModel(atX / area, atY / area), Vec.Mul(n, (lo + hi) / 2));
            Moment = Vec.Add(Moment, Vec.Mul(Vec.Sub(centre, Vec.Mul(kept, 1 - share)), whole));
            var capLo = cut ? null : new FaceImpl(this, owner, "plane") { Origin = Vec.Add(plane.Origin, Vec.Mul(n, lo)), Axis = Vec.Mul(n, -1), Area = area };
            var capHi = cut ? null : new FaceImpl(this, owner, "plane") { Origin = Vec.Add(plane.Origin, Vec.Mul(n, hi)), Axis = n, Area = area };
            if (capLo != null)
                foreach (var (cap, t) in new[] { (capLo, lo - 1e-6), (capHi, hi + 1e-6) })
                {
                    // Where a boss's end stands on material it merges: that share of its cap, and of
                    // the face it stands on, is inside the body.
                    double buried = area * Beyond(prism, null, t);
                    var under = PlaneAt(Vec.Add(plane.ToModel(atX / area, atY / area), Vec.Mul(n, t)), owner, a => Vec.Dot(a, cap.Axis) < -1 + 1e-9, 1e-5);
                    if (under != null) under.Area -= buried;
                    cap.Area -= buried;
                    if (cap.Area > 1e-12) Faces.Add(cap);
                }
            // Holes the cut shortens count as material where the cut's faces are measured, each
            // of which loses the hole's area exactly where the hole ends on it.
            var trimmed = cut ? Trim(prism) : new List<EdgeImpl>();
            var filled = trimmed.Select(e => e.AdjacentFaces[0]).ToList();
            if (cut) CutAcross(prism, owner);
            // A cut that ends inside the material leaves a floor there, facing back into the cut.
            var floors = new Dictionary<(List<SegmentData>, double), FaceImpl>();
            foreach (var loop in loops.Where(l => cut && !holes.Contains(l)))
                foreach (double t in new[] { lo, hi })
                {
                    double beyond = Beyond(prism, LoopPoints(loop), t == lo ? lo - 1e-6 : hi + 1e-6, filled);
                    if (beyond > 0)
                        Faces.Add(floors[(loop, t)] = new FaceImpl(this, owner, "plane") { Origin = Vec.Add(plane.Origin, Vec.Mul(n, t)), Axis = Vec.Mul(n, t == lo ? 1 : -1), Area = LoopArea(loop) * beyond });
                }

            var sides = new Dictionary<SegmentData, FaceImpl>();
            var spans = new Dictionary<SegmentData, double[]>();
            var pierced = new HashSet<(List<SegmentData>, FaceImpl)>();
            foreach (var (loop, s) in loops.SelectMany(l => l.Select(g => (l, g))))
            {
                double[] a3 = plane.ToModel(s.Kind == "circle" ? s.Cx + s.R : s.X1, s.Kind == "circle" ? s.Cy : s.Y1);
                double[] b3 = plane.ToModel(s.X2, s.Y2);
                // Side faces face out of the material: the body lies inside an outer loop, outside
                // a hole, and outside the void a cut leaves.
                bool materialInside = !cut && !holes.Contains(loop);
                bool line = s.Kind == "line";
                double dx = s.X2 - s.X1, dy = s.Y2 - s.Y1, dl = Math.Sqrt(dx * dx + dy * dy);
                double mx = line ? dy / dl : 0, my = line ? -dx / dl : 0;
                if (line && Inside(new[] { (s.X1 + s.X2) / 2 + mx * 1e-6, (s.Y1 + s.Y2) / 2 + my * 1e-6 }, loop) == materialInside) { mx = -mx; my = -my; }
                bool inward = !line && Inside(new[] { s.Cx, s.Cy }, loop) != materialInside;
                // Sketch points just on the material's side of the entity, a share u along it.
                double a1 = s.Kind == "circle" ? 0 : Math.Atan2(s.Y1 - s.Cy, s.X1 - s.Cx), sweep = s.Kind == "circle" ? 2 * Math.PI : s.Sweep() * s.Dir;
                double r = s.R + (inward ? 1e-6 : -1e-6);
                Func<double, double[]> beside = u => line ? new[] { s.X1 + dx * u - mx * 1e-6, s.Y1 + dy * u - my * 1e-6 }
                    : new[] { s.Cx + r * Math.Cos(a1 + sweep * u), s.Cy + r * Math.Sin(a1 + sweep * u) };
                // A cut's side spans only the material it passes through.
                double[] span = cut ? Span(prism, beside, filled) : new[] { lo, hi, length };
                if (span == null) continue;
                double from = span[0], to = span[1];
                FaceImpl side;
                if (line)
                {
                    side = new FaceImpl(this, owner, "plane")
                    {
                        Origin = Vec.Add(a3, Vec.Mul(n, from)),
                        Axis = Vec.Unit(Vec.Add(Vec.Mul(plane.XDir, mx), Vec.Mul(plane.YDir, my))),
                        Area = s.Length() * span[2],
                    };
                }
                else
                {
                    side = new FaceImpl(this, owner, "cylinder")
                    {
                        Origin = Vec.Add(plane.ToModel(s.Cx, s.Cy), Vec.Mul(n, from)),
                        Axis = n,
                        Radius = s.R,
                        Area = s.Length() * span[2],
                        Inward = inward,
                    };
                }
                side.Extent = new[] { Vec.Add(a3, Vec.Mul(n, from)), Vec.Add(a3, Vec.Mul(n, to)), Vec.Add(b3, Vec.Mul(n, from)), Vec.Add(b3, Vec.Mul(n, to)) };
                if (!line)
                    side.Extent = s.Sample().SelectMany(p => new[] { Vec.Add(plane.ToModel(p[0], p[1]), Vec.Mul(n, from)), Vec.Add(plane.ToModel(p[0], p[1]), Vec.Mul(n, to)) }).ToArray();
                Faces.Add(side);
                sides[s] = side;
                spans[s] = span;

                // The entity's edge at each end of the side, shared with the cap, the floor, or the
                // face of the body it cuts through there.
                foreach (double t in new[] { from, to })
                {
                    var edge = new EdgeImpl(this, s, plane, t);
                    edge.AdjacentFaces.Add(side);
                    FaceImpl floor = null, ownCap = t == lo ? capLo : capHi;
                    var cap = !cut && Faces.Contains(ownCap) ? ownCap : floors.TryGetValue((loop, t), out floor) ? floor
                        : PlaneAt(edge.Start, owner, a => Math.Abs(Vec.Dot(a, n)) > 1 - 1e-9);
                    if (cap != null)
                    {
                        edge.AdjacentFaces.Add(cap);
                        if (cut && floor == null) pierced.Add((loop, cap));
                    }
                    Edges.Add(edge);
                    side.Edges.Add(edge);
                    cap?.Edges.Add(edge);
                }
                if (!cut)
                {
                    foreach (var p in side.Extent) Grow(p);
                }
            }
            foreach (var (loop, face) in pierced) face.Area -= (holes.Contains(loop) ? -1 : 1) * LoopArea(loop);
            // Where two sides of a loop meet, an edge runs the length of the side; where a side meets
            // an entity that lies on a face of the body, the edge runs between the side and that face.
            foreach (var loop in loops.Where(l => l.Count > 1))
                foreach (var s in loop)
                {
                    var other = loop.FirstOrDefault(g => g != s && Math.Abs(g.X2 - s.X1) < 1e-6 && Math.Abs(g.Y2 - s.Y1) < 1e-6)
                        ?? loop.FirstOrDefault(g => g != s && Math.Abs(g.X1 - s.X1) < 1e-6 && Math.Abs(g.Y1 - s.Y1) < 1e-6);
                    var span = sides.ContainsKey(s) ? spans[s] : other != null && sides.ContainsKey(other) ? spans[other] : null;
                    if (span == null) continue;
                    double[] corner = plane.ToModel(s.X1, s.Y1);
                    var edge = new EdgeImpl(this, Vec.Add(corner, Vec.Mul(n, span[0])), Vec.Add(corner, Vec.Mul(n, span[1])));
                    var faces = new[] { s, other }.Where(g => g != null).Select(g => sides.TryGetValue(g, out var side) ? side
                        : PlaneAt(edge.Center, owner, a => Math.Abs(Vec.Dot(a, n)) < 1e-9)).ToList();
                    if (faces.Contains(null)) continue;
                    foreach (var face in faces) { edge.AdjacentFaces.Add(face); face.Edges.Add(edge); }
                    Edges.Add(edge);
                }
            // A hole the cut shortened ends on the cut's face there.
            foreach (var edge in trimmed)
            {
                var face = PlaneAt(edge.Center, null, a => Math.Abs(Vec.Dot(a, edge.Axis)) > 1 - 1e-9);
                if (face == null) continue;
                face.Area -= Math.PI * edge.Radius * edge.Radius;
                face.Edges.Add(edge);
                edge.AdjacentFaces.Add(face);
            }
            _prisms.Add(prism);
            if (cut) Volume = Math.Max(0, Volume);
        }

        // The solid as the prisms the features swept, in order: a point is material when the
        // last prism holding it was a boss.
        private class Prism
        {
            public PlaneData Plane;
            public double Lo, Hi;
            public bool Cut;
            public List<List<double[]>> Outlines;

            public bool Holds(double[] m)
            {
                double t = Vec.Dot(Vec.Sub(m, Plane.Origin), Plane.Normal);
                if (t < Lo - 1e-12 || t > Hi + 1e-12) return false;
                var q = Plane.ToSketch(m);
                return Outlines.Count(o => InsidePoints(q, o)) % 2 == 1;
            }
        }

        private readonly List<Prism> _prisms = new List<Prism>();

        // Whether a point is material; the holes given count as filled where they still run.
        private bool Material(double[] m, List<FaceImpl> filled = null)
        {
            bool inside = false;
            foreach (var p in _prisms)
                if (p.Holds(m)) inside = !p.Cut;
            return inside || filled?.Any(c => Vec.Len(Vec.Cross(Vec.Sub(m, c.Origin), c.Axis)) < c.Radius
                && c.Extent.Any(p => Vec.Dot(Vec.Sub(p, m), c.Axis) > 0) && c.Extent.Any(p => Vec.Dot(Vec.Sub(p, m), c.Axis) < 0)) == true;
        }

        // The share of a new prism where it changes the body: material a cut takes away, or empty
        // space a boss fills, and the centre of the rest. Sampled on a grid through the prism.
        private double Changing(Prism prism, out double[] kept)
        {
            var cuts = Slices(prism);
            double[] n3 = prism.Plane.Normal, sum = new double[3];
            double inside = 0, changing = 0;
            foreach (var q in Grid(prism, prism.Outlines.SelectMany(o => o).ToList()))
                for (int k = 0; k + 1 < cuts.Count; k++)
                {
                    double weight = cuts[k + 1] - cuts[k];
                    var m = Vec.Add(prism.Plane.ToModel(q[0], q[1]), Vec.Mul(n3, (cuts[k] + cuts[k + 1]) / 2));
                    inside += weight;
                    if (Material(m) == prism.Cut) changing += weight;
                    else sum = Vec.Add(sum, Vec.Mul(m, weight));
                }
            kept = inside > changing ? Vec.Mul(sum, 1 / (inside - changing)) : sum;
            return inside <= 0 ? 0 : changing / inside;
        }

        // Points of a grid over the box of the given points that lie inside the prism's outlines.
        private static IEnumerable<double[]> Grid(Prism prism, List<double[]> all)
        {
            double x0 = all.Min(p => p[0]), x1 = all.Max(p => p[0]), y0 = all.Min(p => p[1]), y1 = all.Max(p => p[1]);
            const int n = 24;
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                {
                    var q = new[] { x0 + (x1 - x0) * (i + 0.5) / n, y0 + (y1 - y0) * (j + 0.5) / n };
                    if (prism.Outlines.Count(o => InsidePoints(q, o)) % 2 == 1) yield return q;
                }
        }

        // Where the side of a cut meets material, from sketch points just beside it: its ends along
        // the depth and the depth it covers on average; null where it meets none.
        private double[] Span(Prism prism, Func<double, double[]> beside, List<FaceImpl> filled)
        {
            var cuts = Slices(prism);
            double from = double.MaxValue, to = double.MinValue, covered = 0;
            const int n = 24;
            for (int i = 0; i < n; i++)
            {
                var q = beside((i + 0.5) / n);
                for (int k = 0; k + 1 < cuts.Count; k++)
                    if (Material(Vec.Add(prism.Plane.ToModel(q[0], q[1]), Vec.Mul(prism.Plane.Normal, (cuts[k] + cuts[k + 1]) / 2)), filled))
                    {
                        covered += (cuts[k + 1] - cuts[k]) / n;
                        from = Math.Min(from, cuts[k]);
                        to = Math.Max(to, cuts[k + 1]);
                    }
            }
            return covered > 0 ? new[] { from, to, covered } : null;
        }

        // The body's planar face, of another feature, through a point and with its normal as asked.
        private FaceImpl PlaneAt(double[] p, object owner, Func<double[], bool> normal, double tolerance = 1e-7) =>
            Faces.FirstOrDefault(x => x.Kind == "plane" && x.GetFeature() != owner && normal(x.Axis) && PartDocument.DistanceToFace(x, p) < tolerance);

        // The share of an outline of the prism (or of all of it) with material at depth t.
        private double Beyond(Prism prism, List<double[]> outline, double t, List<FaceImpl> filled = null)
        {
            var points = Grid(prism, outline ?? prism.Outlines.SelectMany(o => o).ToList()).Where(q => outline == null || InsidePoints(q, outline)).ToList();
            return points.Count == 0 ? 0 : points.Count(q => Material(Vec.Add(prism.Plane.ToModel(q[0], q[1]), Vec.Mul(prism.Plane.Normal, t)), filled)) / (double)points.Count;
        }

        // A hole whose whole cross-section the cut takes over part of its length keeps the length
        // still in material: the face it came through gets its area back, and its end moves to
        // where the cut stops taking all of it (the new ends, each with its hole).
        private List<EdgeImpl> Trim(Prism prism)
        {
            var ends = new List<EdgeImpl>();
            foreach (var hole in Faces.Where(x => x.Kind == "cylinder" && x.Inward).ToList())
                foreach (var e in hole.Edges.Where(x => x.IsCircle).ToList())
                {
                    Func<double[], double> at = p => Vec.Dot(Vec.Sub(p, e.Center), hole.Axis);
                    Func<double, bool> covered = t => e.Points().All(p => prism.Holds(Vec.Add(p, Vec.Mul(hole.Axis, t))));
                    double other = hole.Extent.Select(at).OrderBy(Math.Abs).Last(), sign = Math.Sign(other), near = 0, far = other;
                    if (!covered(sign * 1e-7) || covered(other - sign * 1e-7)) continue;
                    for (int i = 0; i < 60; i++)
                    {
                        double mid = (near + far) / 2;
                        if (covered(mid)) near = mid; else far = mid;
                    }
                    foreach (var face in e.AdjacentFaces.Where(x => x != hole))
                    {
                        face.Area += Math.PI * e.Radius * e.Radius;
                        face.Edges.Remove(e);
                    }
                    hole.Edges.Remove(e);
                    Edges.Remove(e);
                    hole.Area -= 2 * Math.PI * hole.Radius * Math.Abs(near);
                    hole.Extent = hole.Extent.Select(p => Vec.Add(p, Vec.Mul(hole.Axis, sign * Math.Max(0, sign * (near - at(p)))))).ToArray();
                    var end = e.Placed(this, new MathTransformImpl(new[] { 1.0, 0, 0, 0, 1, 0, 0, 0, 1 }.Concat(Vec.Mul(hole.Axis, near)).ToArray()));
                    end.AdjacentFaces.Add(hole);
                    hole.Edges.Add(end);
                    Edges.Add(end);
                    ends.Add(end);
                }
            return ends;
        }

        // The faces of the body that run along a cut lose the strip its outlines take across them,
        // and where the cut runs the whole width of a face, the face falls into the pieces beside it.
        private void CutAcross(Prism prism, object owner)
        {
            double[] n = prism.Plane.Normal;
            foreach (var face in Faces.Where(x => x.Kind == "plane" && x.GetFeature() != owner && Math.Abs(Vec.Dot(x.Axis, n)) < 1e-9).ToList())
            {
                // The face's line in the sketch, just inside the material, and where the outlines cross it.
                double nx = Vec.Dot(face.Axis, prism.Plane.XDir), ny = Vec.Dot(face.Axis, prism.Plane.YDir);
                double c = Vec.Dot(Vec.Sub(face.Origin, prism.Plane.Origin), face.Axis) - 1e-6;
                double[] along = Vec.Add(Vec.Mul(prism.Plane.XDir, -ny), Vec.Mul(prism.Plane.YDir, nx));
                var crossings = new List<double>();
                foreach (var o in prism.Outlines)
                    for (int i = 0, j = o.Count - 1; i < o.Count; j = i++)
                    {
                        double gi = nx * o[i][0] + ny * o[i][1] - c, gj = nx * o[j][0] + ny * o[j][1] - c, u = gi / (gi - gj);
                        if ((gi > 0) != (gj > 0)) crossings.Add(-ny * (o[i][0] + (o[j][0] - o[i][0]) * u) + nx * (o[i][1] + (o[j][1] - o[i][1]) * u));
                    }
                crossings.Sort();
                var pts = face.Extent ?? face.Edges.SelectMany(e => e.Points()).ToArray();
                if (pts.Length == 0) continue;
                Func<double[], double> s = p => Vec.Dot(Vec.Sub(p, prism.Plane.Origin), along), t = p => Vec.Dot(Vec.Sub(p, prism.Plane.Origin), n);
                double s0 = pts.Min(s), s1 = pts.Max(s), t0 = pts.Min(t), t1 = pts.Max(t), depth = Math.Min(prism.Hi, t1) - Math.Max(prism.Lo, t0);
                bool across = depth >= t1 - t0 - 1e-9;
                var pieces = new List<double[]>();
                double removed = 0, from = s0;
                for (int k = 0; k + 1 < crossings.Count && depth > 0; k += 2)
                {
                    double a = Math.Max(s0, crossings[k]), b = Math.Min(s1, crossings[k + 1]);
                    if (b <= a) continue;
                    removed += (b - a) * depth;
                    if (across && a > from + 1e-9) pieces.Add(new[] { from, a });
                    from = Math.Max(from, b);
                }
                if (removed <= 0) continue;
                face.Area -= removed;
                if (!across) continue;
                if (s1 > from + 1e-9) pieces.Add(new[] { from, s1 });
                // Each piece takes its share of the face: its width across the face, less the holes in it.
                var inner = face.Edges.Where(e => e.IsCircle && !(Material(Vec.Sub(e.Center, Vec.Mul(face.Axis, 1e-6))) && !Material(Vec.Add(e.Center, Vec.Mul(face.Axis, 1e-6))))).ToList();
                Func<double[], double> share = r => (r[1] - r[0]) * (t1 - t0) - inner.Where(e => s(e.Center) >= r[0] && s(e.Center) <= r[1]).Sum(e => Math.PI * e.Radius * e.Radius);
                double area = face.Area, whole = pieces.Sum(share);
                Func<double[], double[], double[]> clip = (p, range) => Vec.Add(p, Vec.Mul(along, Math.Min(Math.Max(s(p), range[0]), range[1]) - s(p)));
                var faces = new List<FaceImpl>();
                for (int i = 0; i < pieces.Count; i++)
                {
                    var piece = i == 0 ? face : new FaceImpl(this, face.GetFeature(), "plane") { Origin = face.Origin, Axis = face.Axis };
                    piece.Area = area * share(pieces[i]) / whole;
                    piece.Extent = pts.Select(p => clip(p, pieces[i])).ToArray();
                    if (i > 0) Faces.Add(piece);
                    faces.Add(piece);
                }
                // The face's edges go with the pieces they lie on, cut where they run across the gap.
                foreach (var e in face.Edges.ToList())
                {
                    face.Edges.Remove(e);
                    e.AdjacentFaces.Remove(face);
                    var ends = e.IsCircle ? new[] { e.Center } : new[] { e.Start, e.End };
                    double e0 = ends.Min(s), e1 = ends.Max(s);
                    bool kept = false;
                    for (int i = 0; i < pieces.Count; i++)
                    {
                        double a = Math.Max(pieces[i][0], e0), b = Math.Min(pieces[i][1], e1);
                        if (b - a < (e1 - e0 < 1e-9 ? -1e-9 : 1e-9)) continue;
                        var part = a <= e0 + 1e-9 && b >= e1 - 1e-9 ? e : new EdgeImpl(this, clip(e.Start, pieces[i]), clip(e.End, pieces[i]));
                        if (part != e) { part.AdjacentFaces.AddRange(e.AdjacentFaces); e.AdjacentFaces.ForEach(f => f.Edges.Add(part)); Edges.Add(part); }
                        part.AdjacentFaces.Add(faces[i]);
                        faces[i].Edges.Add(part);
                        kept |= part == e;
                    }
                    if (!kept) { Edges.Remove(e); e.AdjacentFaces.ForEach(f => f.Edges.Remove(e)); }
                }
            }
        }

        // Depth slices of a prism, ending where the faces and outline corners of earlier prisms
        // lie, so that sums along the depth are exact for features square to each other.
        private List<double> Slices(Prism prism)
        {
            double[] n3 = prism.Plane.Normal;
            double o3 = Vec.Dot(prism.Plane.Origin, n3);
            var cuts = new List<double> { prism.Lo, prism.Hi };
            for (int k = 1; k < 8; k++) cuts.Add(prism.Lo + (prism.Hi - prism.Lo) * k / 8);
            foreach (var p in _prisms)
                foreach (double t in new[] { p.Lo, p.Hi })
                    foreach (var corner in p.Outlines.SelectMany(o => o))
                    {
                        double at = Vec.Dot(Vec.Add(p.Plane.ToModel(corner[0], corner[1]), Vec.Mul(p.Plane.Normal, t)), n3) - o3;
                        if (at > prism.Lo && at < prism.Hi) cuts.Add(Math.Round(at, 9));
                    }
            return cuts.Distinct().OrderBy(c => c).ToList();
        }

        private static bool InsidePoints(double[] p, List<double[]> pts)
        {
            bool inside = false;
            for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
            {
                if ((pts[i][1] > p[1]) != (pts[j][1] > p[1]) &&
                    p[0] < (pts[j][0] - pts[i][0]) * (p[1] - pts[i][1]) / (pts[j][1] - pts[i][1]) + pts[i][0])
                    inside = !inside;
            }
            return inside;
        }

        private IEnumerable<double[]> Corners()
        {
            for (int i = 0; i < 8; i++)
                yield return new[] { (i & 1) == 0 ? Min[0] : Max[0], (i & 2) == 0 ? Min[1] : Max[1], (i & 4) == 0 ? Min[2] : Max[2] };
        }
    }
}
