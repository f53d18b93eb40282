// Stand-in for SolidWorks: faces, edges, curves, surfaces, vertices and the body of a part, and
// the measure tool: lengths, areas, radii, distances and angles of one or two selected entities.
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.StandIn
{
    public partial class FaceImpl : Face2, Entity
    {
        /// <summary>
        /// Only planes and cylinders are modelled in this stub; SolidWorks faces can also be cones,
        /// spheres, tori and freeform surfaces.
        /// </summary>
        private readonly BodyGeometry _body;
        private readonly object _feature;

        public FaceImpl(BodyGeometry body, object feature, string kind)
        {
            _body = body;
            _feature = feature;
            Kind = kind;
        }

        public string Kind { get; }            // plane or cylinder
        public double[] Origin { get; set; }
        public double[] Axis { get; set; }     // plane normal, or cylinder axis
        public double Radius { get; set; }
        public bool Inward { get; set; }       // a cylinder whose material is outside it (a hole)
        public double Area { get; set; }
        public double[] [] Extent { get; set; }
        public List<EdgeImpl> Edges { get; } = new List<EdgeImpl>();
        public ModelDocBase Document => _body.Document;

        public bool FaceInSurfaceSense() => !Inward;
        public double GetArea() => Area;

        public object GetBox()
        {
            var pts = Extent ?? Edges.SelectMany(e => e.Points()).ToArray();
            if (pts.Length == 0) return new double[6];
            return new[] { pts.Min(p => p[0]), pts.Min(p => p[1]), pts.Min(p => p[2]), pts.Max(p => p[0]), pts.Max(p => p[1]), pts.Max(p => p[2]) };
        }

        public object GetEdges() => Edges.Cast<object>().ToArray();
        public object GetFeature() => _feature;
        public object GetSurface() => new SurfaceImpl(this);
        /// <summary>
        /// Always gives a fixed range of 0 to 1 in u and v in this stub, unlike SolidWorks, which
        /// gives the face's own parameter bounds.
        /// </summary>
        public object GetUVBounds() => new double[] { 0, 1, 0, 1 };
        public object Normal => Kind == "plane" ? (double[])Axis.Clone() : new double[] { 0, 0, 0 };

        /// <summary>Set on a copy of a part's face placed in an assembly by its component.</summary>
        public ComponentImpl Component { get; set; }
        public object GetComponent() => Component;
        public bool Select4(bool append, SelectData data) => Document?.Select(this, append, data?.Mark ?? 0) ?? false;
        public bool SelectByMark(bool append, int mark) => Document?.Select(this, append, mark) ?? false;

        /// <summary>This face moved by a component's transform, belonging to the assembly body, with
        /// its edges placed once for all the faces that share them.</summary>
        public FaceImpl Placed(BodyGeometry assemblyBody, ComponentImpl component, MathTransformImpl t, Dictionary<EdgeImpl, EdgeImpl> placedEdges = null)
        {
            var face = new FaceImpl(assemblyBody, _feature, Kind)
            {
                Origin = t.ApplyPoint(Origin),
                Axis = Vec.Unit(t.ApplyVector(Axis)),
                Radius = Radius,
                Inward = Inward,
                Area = Area,
                Extent = (Extent ?? Edges.SelectMany(e => e.Points()).ToArray()).Select(t.ApplyPoint).ToArray(),
                Component = component,
            };
            placedEdges = placedEdges ?? new Dictionary<EdgeImpl, EdgeImpl>();
            foreach (var e in Edges)
            {
                if (!placedEdges.TryGetValue(e, out var placed)) assemblyBody.Edges.Add(placedEdges[e] = placed = e.Placed(assemblyBody, t));
                placed.AdjacentFaces.Add(face);
                face.Edges.Add(placed);
            }
            return face;
        }
    }

    public partial class SurfaceImpl : Surface
    {
        private readonly FaceImpl _face;
        public SurfaceImpl(FaceImpl face) { _face = face; }

        public bool IsPlane() => _face.Kind == "plane";
        public bool IsCylinder() => _face.Kind == "cylinder";
        /// <summary>
        /// These three always answer false in this stub, which only builds planes and cylinders;
        /// SolidWorks answers by the face's real surface type.
        /// </summary>
        public bool IsCone() => false;
        public bool IsSphere() => false;
        public bool IsTorus() => false;

        // Plane: normal then root point. Cylinder: origin, axis, radius. As SolidWorks lays them out.
        public object PlaneParams => IsPlane() ? new[] { _face.Axis[0], _face.Axis[1], _face.Axis[2], _face.Origin[0], _face.Origin[1], _face.Origin[2] } : null;
        public object CylinderParams => IsCylinder() ? new[] { _face.Origin[0], _face.Origin[1], _face.Origin[2], _face.Axis[0], _face.Axis[1], _face.Axis[2], _face.Radius } : null;
        /// <summary>
        /// Always null in this stub, because no cone faces exist here.
        /// </summary>
        public object ConeParams => null;

        // A point of the face with its surface normal: for a cylinder the point at angle u around
        // the axis, v along it, with the normal away from the axis whichever way the face looks.
        public object Evaluate(double u, double v, int nu, int nv)
        {
            // For a plane, u and v are ignored here and the root point with the normal comes back,
            // and nu and nv are never read for any face; in SolidWorks the returned point moves
            // with u and v.
            if (!IsCylinder()) return new[] { _face.Origin[0], _face.Origin[1], _face.Origin[2], _face.Axis[0], _face.Axis[1], _face.Axis[2] };
            double[] a = Vec.Unit(_face.Axis);
            double[] x = Vec.Unit(Vec.Cross(Math.Abs(a[0]) < 0.9 ? new double[] { 1, 0, 0 } : new double[] { 0, 1, 0 }, a));
            double[] y = Vec.Cross(a, x);
            double[] radial = Vec.Add(Vec.Mul(x, Math.Cos(u)), Vec.Mul(y, Math.Sin(u)));
            double[] p = Vec.Add(_face.Origin, Vec.Add(Vec.Mul(radial, _face.Radius), Vec.Mul(a, v)));
            return new[] { p[0], p[1], p[2], radial[0], radial[1], radial[2] };
        }

        public object EvaluateAtPoint(double x, double y, double z)
        {
            double[] p = { x, y, z };
            double[] normal = _face.Axis;
            if (IsCylinder())
            {
                double[] d = Vec.Sub(p, _face.Origin);
                normal = Vec.Unit(Vec.Sub(d, Vec.Mul(_face.Axis, Vec.Dot(d, _face.Axis))));
            }
            // The normal first, as SolidWorks returns it (then the principal directions and curvatures).
            return new[] { normal[0], normal[1], normal[2], 0, 0, 0, 0, 0, 0, 0, 0 };
        }
    }

    public partial class EdgeImpl : Edge, Entity, ICurveSource
    {
        private readonly BodyGeometry _body;

        public EdgeImpl(BodyGeometry body, SegmentData segment, PlaneData plane, double offset)
        {
            _body = body;
            double[] shift = Vec.Mul(plane.Normal, offset);
            IsCircle = segment.Kind != "line";
            Center = Vec.Add(plane.ToModel(segment.Cx, segment.Cy), shift);
            Axis = plane.Normal;
            Radius = segment.R;
            Start = segment.Kind == "circle"
                ? Vec.Add(plane.ToModel(segment.Cx + segment.R, segment.Cy), shift)
                : Vec.Add(plane.ToModel(segment.X1, segment.Y1), shift);
            End = segment.Kind == "circle" ? Start : Vec.Add(plane.ToModel(segment.X2, segment.Y2), shift);
            Length = segment.Length();
        }

        /// <summary>A straight edge between two model points.</summary>
        public EdgeImpl(BodyGeometry body, double[] start, double[] end)
        {
            _body = body;
            Start = start;
            End = end;
            Center = Vec.Mul(Vec.Add(start, end), 0.5);
            Axis = Vec.Unit(Vec.Sub(end, start));
            Length = Vec.Dist(start, end);
        }

        /// <summary>This edge moved by a component's transform, belonging to the assembly body.</summary>
        public EdgeImpl Placed(BodyGeometry assemblyBody, MathTransformImpl t) =>
            new EdgeImpl(assemblyBody, t.ApplyPoint(Start), t.ApplyPoint(End))
            {
                IsCircle = IsCircle, Center = t.ApplyPoint(Center), Axis = Vec.Unit(t.ApplyVector(Axis)), Radius = Radius, Length = Length,
            };

        public bool IsCircle { get; private set; }

        /// <summary>Points along the edge: its ends, or points round a circle.</summary>
        public IEnumerable<double[]> Points()
        {
            if (!IsCircle) return new[] { Start, End };
            double[] a = Vec.Unit(Axis), x = Vec.Unit(Vec.Sub(Start, Center)), y = Vec.Cross(a, x);
            return Enumerable.Range(0, 16).Select(i => Vec.Add(Center, Vec.Mul(Vec.Add(Vec.Mul(x, Math.Cos(i * Math.PI / 8)), Vec.Mul(y, Math.Sin(i * Math.PI / 8))), Radius)));
        }

        public double[] Start { get; }
        public double[] End { get; }
        public double[] Center { get; private set; }
        public double[] Axis { get; private set; }
        public double Radius { get; private set; }
        public double Length { get; private set; }
        public List<FaceImpl> AdjacentFaces { get; } = new List<FaceImpl>();

        // The point at curve parameter t, which runs from 0 to the edge's length (GetCurveParams2).
        public object Evaluate(double t)
        {
            double[] p = Vec.Add(Start, Vec.Mul(Vec.Unit(Vec.Sub(End, Start)), t));
            if (IsCircle)
            {
                double[] a = Vec.Unit(Axis), x = Vec.Unit(Vec.Sub(Start, Center)), y = Vec.Cross(a, x);
                double angle = Radius > 0 ? t / Radius : 0;
                p = Vec.Add(Center, Vec.Mul(Vec.Add(Vec.Mul(x, Math.Cos(angle)), Vec.Mul(y, Math.Sin(angle))), Radius));
            }
            return new[] { p[0], p[1], p[2] };
        }

        public Body2 GetBody() => new BodyImpl(_body);
        public object GetCurve() => new CurveImpl(this);
        public Curve IGetCurve() => new CurveImpl(this);
        public object GetCurveParams2() => new[] { Start[0], Start[1], Start[2], End[0], End[1], End[2], 0.0, Length, 0.0, 0.0, 0.0 };
        public object GetStartVertex() => new VertexImpl(Start);
        public object GetEndVertex() => new VertexImpl(End);
        public Vertex IGetStartVertex() => new VertexImpl(Start);
        public Vertex IGetEndVertex() => new VertexImpl(End);
        public object GetTwoAdjacentFaces2() => AdjacentFaces.Cast<object>().ToArray();

        /// <summary>
        /// Always null in this stub, even for an edge placed into an assembly by FaceImpl.Placed,
        /// unlike SolidWorks, which gives the component an assembly edge belongs to.
        /// </summary>
        public object GetComponent() => null;
        public bool Select4(bool append, SelectData data) => _body.Document?.Select(this, append, data?.Mark ?? 0) ?? false;
        public bool SelectByMark(bool append, int mark) => _body.Document?.Select(this, append, mark) ?? false;
    }

    /// <summary>What a curve is read from: a body's edge or an edge seen in a drawing view.</summary>
    public interface ICurveSource
    {
        bool IsCircle { get; }
        double[] Start { get; }
        double[] End { get; }
        double[] Center { get; }
        double[] Axis { get; }
        double Radius { get; }
        double Length { get; }
    }

    public partial class CurveImpl : Curve
    {
        private readonly ICurveSource _edge;
        public CurveImpl(ICurveSource edge) { _edge = edge; }

        public bool IsCircle() => _edge.IsCircle;
        public bool IsLine() => !_edge.IsCircle;
        public bool IsEllipse() => false;
        /// <summary>
        /// The start and end parameters are ignored here, and the whole edge length is returned;
        /// SolidWorks measures only between the two parameters.
        /// </summary>
        public double GetLength2(double start, double end) => _edge.Length;

        // Line: root point and direction. Circle: centre, axis, radius.
        public object LineParams
        {
            get
            {
                double[] d = Vec.Unit(Vec.Sub(_edge.End, _edge.Start));
                return new[] { _edge.Start[0], _edge.Start[1], _edge.Start[2], d[0], d[1], d[2] };
            }
        }

        public object CircleParams => new[] { _edge.Center[0], _edge.Center[1], _edge.Center[2], _edge.Axis[0], _edge.Axis[1], _edge.Axis[2], _edge.Radius };
    }

    public partial class VertexImpl : Vertex
    {
        private readonly double[] _p;
        public VertexImpl(double[] p) { _p = p; }
        public object GetPoint() => new[] { _p[0], _p[1], _p[2] };
    }

    public partial class BodyImpl : Body2
    {
        private readonly BodyGeometry _body;
        public BodyImpl(BodyGeometry body) { _body = body; }

        /// <summary>
        /// Every body is named Body1 in this stub, whereas SolidWorks gives each body its own name.
        /// </summary>
        public string Name => "Body1";
        public object GetBodyBox() => _body.Box;
        public object GetEdges() => _body.Edges.Cast<object>().ToArray();
        public object GetFaces() => _body.Faces.Cast<object>().ToArray();
    }

    /// <summary>The measure tool over the current selection (faces, edges, reference planes and
    /// axes). Quantities that do not apply to the selection read as NaN.</summary>
    public partial class MeasureImpl : Measure
    {
        private readonly ModelDocBase _doc;
        private readonly Dictionary<string, double> _values = new Dictionary<string, double>();

        public MeasureImpl(ModelDocBase doc) { _doc = doc; }

        public int ArcOption { get; set; }
        public bool IsParallel { get; private set; }
        public bool IsIntersect { get; private set; }

        private class Shape
        {
            public string Kind;                 // plane, cylinder, line, circle, axis
            public double[] Point, Direction, Centre, Start, End;
            public double Radius, Area = double.NaN, Length = double.NaN;
            public double[][] Extent;
        }

        private static Shape ShapeOf(object entity)
        {
            switch (entity)
            {
                case FaceImpl f:
                    var box = (double[])f.GetBox();
                    var centre = new[] { (box[0] + box[3]) / 2, (box[1] + box[4]) / 2, (box[2] + box[5]) / 2 };
                    return new Shape { Kind = f.Kind, Point = f.Origin, Direction = Vec.Unit(f.Axis), Radius = f.Radius, Area = f.Area, Centre = centre,
                        Extent = Enumerable.Range(0, 8).Select(i => new[] { box[(i & 1) * 3], box[1 + (i & 2) / 2 * 3], box[2 + (i & 4) / 4 * 3] }).ToArray(),
                        Length = f.Kind == "plane" ? f.Edges.Sum(e => e.Length) : double.NaN };
                case EdgeImpl e when e.IsCircle:
                    return new Shape { Kind = "circle", Point = e.Center, Direction = Vec.Unit(e.Axis), Radius = e.Radius, Length = e.Length, Centre = e.Center };
                case EdgeImpl e:
                    return new Shape { Kind = "line", Point = e.Start, Start = e.Start, End = e.End, Direction = Vec.Unit(Vec.Sub(e.End, e.Start)), Length = e.Length,
                        Centre = Vec.Mul(Vec.Add(e.Start, e.End), 0.5) };
                case FeatureImpl r when r.Data.Type == "RefPlane" && r.Data.Plane != null:
                    return new Shape { Kind = "plane", Point = r.Data.Plane.Origin, Direction = r.Data.Plane.Normal, Centre = r.Data.Plane.Origin };
                case FeatureImpl a when a.Data.Type == "RefAxis":
                    var o = PartDocument.Vector(a.Data.Params["origin"]);
                    return new Shape { Kind = "axis", Point = o, Direction = PartDocument.Vector(a.Data.Params["direction"]), Centre = o };
            }
            return null;
        }

        /// <summary>
        /// The entities argument is never read here, and the document's current selection is always
        /// measured; SolidWorks measures the given entities and uses the selection only when none
        /// are passed.
        /// </summary>
        public bool Calculate(object entities)
        {
            _values.Clear();
            var shapes = _doc.Selected().Select(ShapeOf).ToList();
            // Only one or two entities are measured here, and any other count gives false.
            if (shapes.Count < 1 || shapes.Count > 2 || shapes.Any(x => x == null)) return false;
            var a = shapes[0];
            if (shapes.Count == 1)
            {
                Put("Area", a.Area);
                Put("Length", a.Length);
                Put(a.Kind == "plane" ? "Perimeter" : "none", a.Length);
                if (a.Kind == "cylinder" || a.Kind == "circle") { Put("Radius", a.Radius); Put("Diameter", 2 * a.Radius); }
                return true;
            }

            var b = shapes[1];
            double cos = Math.Min(1, Math.Abs(Vec.Dot(a.Direction, b.Direction)));
            bool aPlane = a.Kind == "plane", bPlane = b.Kind == "plane";
            // Angle between planes by their normals, between a plane and an axis-like shape by the axis.
            double angle = aPlane == bPlane ? Math.Acos(cos) : Math.Asin(cos);
            Put("Angle", angle);
            IsParallel = angle < 1e-6;
            double[] delta = Vec.Sub(b.Centre, a.Centre);
            Put("DeltaX", delta[0]); Put("DeltaY", delta[1]); Put("DeltaZ", delta[2]);
            Put("CenterDistance", Vec.Len(delta));
            Put("TotalArea", a.Area + b.Area);
            Put("TotalLength", a.Length + b.Length);

            double centre = double.NaN, radii = 0;
            if (aPlane && bPlane)
            {
                if (IsParallel) { centre = Math.Abs(Vec.Dot(Vec.Sub(b.Point, a.Point), a.Direction)); Put("NormalDistance", centre); }
                else { centre = 0; IsIntersect = true; }
            }
            else if (aPlane || bPlane)
            {
                var plane = aPlane ? a : b;
                var other = aPlane ? b : a;
                if (other.Kind == "line")
                    centre = Math.Min(Math.Abs(Vec.Dot(Vec.Sub(other.Start, plane.Point), plane.Direction)), Math.Abs(Vec.Dot(Vec.Sub(other.End, plane.Point), plane.Direction)));
                else if (Math.Abs(Vec.Dot(other.Direction, plane.Direction)) < 1e-6)
                {
                    centre = Math.Abs(Vec.Dot(Vec.Sub(other.Point, plane.Point), plane.Direction));
                    radii = other.Radius;
                }
                else if (other.Extent != null)
                {
                    // Crossing the plane, or standing on it, is no distance at all.
                    var along = other.Extent.Select(p => Vec.Dot(Vec.Sub(p, plane.Point), plane.Direction)).ToList();
                    centre = along.Min() <= 1e-9 && along.Max() >= -1e-9 ? 0 : along.Min(Math.Abs);
                    IsIntersect = centre == 0;
                }
                else
                    centre = Math.Abs(Vec.Dot(Vec.Sub(other.Centre, plane.Point), plane.Direction));
            }
            else if (IsParallel && a.Kind != "line" && b.Kind != "line")
            {
                double[] d = Vec.Sub(b.Point, a.Point);
                centre = Vec.Len(Vec.Sub(d, Vec.Mul(a.Direction, Vec.Dot(d, a.Direction))));
                radii = a.Radius + b.Radius;
            }
            else
                centre = Vec.Len(delta);

            double distance = ArcOption == 1 ? Math.Max(0, centre - radii) : ArcOption == 2 ? centre + radii : centre;
            Put("Distance", distance);
            return true;
        }

        private void Put(string key, double value)
        {
            if (!double.IsNaN(value)) _values[key] = value;
        }

        private double Get(string key) => _values.TryGetValue(key, out var v) ? v : double.NaN;

        public double Angle => Get("Angle");
        public double Area => Get("Area");
        public double CenterDistance => Get("CenterDistance");
        public double DeltaX => Get("DeltaX");
        public double DeltaY => Get("DeltaY");
        public double DeltaZ => Get("DeltaZ");
        public double Diameter => Get("Diameter");
        public double Distance => Get("Distance");
        public double Length => Get("Length");
        public double NormalDistance => Get("NormalDistance");
        public double Perimeter => Get("Perimeter");
        public double Radius => Get("Radius");
        public double TotalArea => Get("TotalArea");
        public double TotalLength => Get("TotalLength");
    }
}
