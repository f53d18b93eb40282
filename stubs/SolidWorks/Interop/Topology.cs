// Stand-in for SolidWorks: faces, edges, curves, surfaces, vertices and the body of a part.
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.StandIn
{
    public partial class FaceImpl : Face2, Entity
    {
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
        public double Area { get; set; }
        public double[] [] Extent { get; set; }
        public List<EdgeImpl> Edges { get; } = new List<EdgeImpl>();
        public ModelDocBase Document => _body.Document;

        public bool FaceInSurfaceSense() => !Reversed;
        public double GetArea() => Area;

        public object GetBox()
        {
            var pts = Extent ?? Edges.SelectMany(e => new[] { e.Start, e.End }).ToArray();
            if (pts.Length == 0) return new double[6];
            return new[] { pts.Min(p => p[0]), pts.Min(p => p[1]), pts.Min(p => p[2]), pts.Max(p => p[0]), pts.Max(p => p[1]), pts.Max(p => p[2]) };
        }

        public object GetEdges() => Edges.Cast<object>().ToArray();
        public object GetFeature() => _feature;
        public object GetSurface() => new SurfaceImpl(this);
        public object GetUVBounds() => new double[] { 0, 1, 0, 1 };
        public object Normal => Kind == "plane" ? (double[])Axis.Clone() : new double[] { 0, 0, 0 };

        public object GetComponent() => null;
        public bool Select4(bool append, SelectData data) => Document?.Select(this, append, data?.Mark ?? 0) ?? false;
        public bool SelectByMark(bool append, int mark) => Document?.Select(this, append, mark) ?? false;
    }

    public partial class SurfaceImpl : Surface
    {
        private readonly FaceImpl _face;
        public SurfaceImpl(FaceImpl face) { _face = face; }

        public bool IsPlane() => _face.Kind == "plane";
        public bool IsCylinder() => _face.Kind == "cylinder";
        public bool IsCone() => false;
        public bool IsSphere() => false;
        public bool IsTorus() => false;

        // Plane: normal then root point. Cylinder: origin, axis, radius. As SolidWorks lays them out.
        public object PlaneParams => IsPlane() ? new[] { _face.Axis[0], _face.Axis[1], _face.Axis[2], _face.Origin[0], _face.Origin[1], _face.Origin[2] } : null;
        public object CylinderParams => IsCylinder() ? new[] { _face.Origin[0], _face.Origin[1], _face.Origin[2], _face.Axis[0], _face.Axis[1], _face.Axis[2], _face.Radius } : null;
        public object ConeParams => null;

        public object Evaluate(double u, double v, int nu, int nv) => new[] { _face.Origin[0], _face.Origin[1], _face.Origin[2] };

        public object EvaluateAtPoint(double x, double y, double z)
        {
            double[] p = { x, y, z };
            double[] normal = _face.Axis;
            if (IsCylinder())
            {
                double[] d = Vec.Sub(p, _face.Origin);
                normal = Vec.Unit(Vec.Sub(d, Vec.Mul(_face.Axis, Vec.Dot(d, _face.Axis))));
            }
            return new[] { x, y, z, normal[0], normal[1], normal[2] };
        }
    }

    public partial class EdgeImpl : Edge, Entity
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

        public bool IsCircle { get; }
        public double[] Start { get; }
        public double[] End { get; }
        public double[] Center { get; }
        public double[] Axis { get; }
        public double Radius { get; }
        public double Length { get; }
        public List<FaceImpl> AdjacentFaces { get; } = new List<FaceImpl>();

        public object Evaluate(double t)
        {
            double[] p = Vec.Add(Start, Vec.Mul(Vec.Sub(End, Start), t));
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

        public object GetComponent() => null;
        public bool Select4(bool append, SelectData data) => _body.Document?.Select(this, append, data?.Mark ?? 0) ?? false;
        public bool SelectByMark(bool append, int mark) => _body.Document?.Select(this, append, mark) ?? false;
    }

    public partial class CurveImpl : Curve
    {
        private readonly EdgeImpl _edge;
        public CurveImpl(EdgeImpl edge) { _edge = edge; }

        public bool IsCircle() => _edge.IsCircle;
        public bool IsLine() => !_edge.IsCircle;
        public bool IsEllipse() => false;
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

        public string Name => "Body1";
        public object GetBodyBox() => _body.Box;
        public object GetEdges() => _body.Edges.Cast<object>().ToArray();
        public object GetFaces() => _body.Faces.Cast<object>().ToArray();
    }
}
