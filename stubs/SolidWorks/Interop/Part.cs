// Stand-in for SolidWorks: part documents. The feature tree (standard planes, sketches, features)
// is kept as data and replayed into a body; sketches are drawn through the sketch manager and
// features added through the feature manager.
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.StandIn
{
    public partial class PartDocument : ModelDocBase, PartDoc
    {
        private static readonly string[] StandardPlanes = { "Front Plane", "Top Plane", "Right Plane" };
        private BodyGeometry _body;
        private SketchData _activeSketch;

        public PartDocument(SldWorksApp app, string title, DocumentData data) : base(app, title, data)
        {
            data.Type = "part";
        }

        public override int DocumentType => (int)swDocumentTypes_e.swDocPART;

        public override BodyGeometry Body
        {
            get
            {
                if (_body == null)
                {
                    _body = BodyGeometry.Replay(Data.Features, Data.Sketches, Wrap);
                    _body.Document = this;
                }
                return _body;
            }
        }

        public override void Changed() => _body = null;

        public SketchData ActiveSketch => _activeSketch;

        /// <summary>The tree as SolidWorks shows it: origin, the three planes, then the features.</summary>
        public List<FeatureData> Tree()
        {
            var tree = new List<FeatureData> { new FeatureData { Name = "Origin", Type = "OriginProfileFeature" } };
            tree.AddRange(StandardPlanes.Select(p => new FeatureData { Name = p, Type = "RefPlane", Plane = PlaneData.Standard(p) }));
            tree.AddRange(Data.Features);
            return tree;
        }

        public FeatureImpl Wrap(FeatureData data) => data == null ? null : new FeatureImpl(this, data);

        public override object FirstFeature() => Wrap(Tree()[0]);

        public FeatureImpl NextFeature(FeatureData data)
        {
            var tree = Tree();
            int i = tree.FindIndex(f => f.Name == data.Name);
            return i >= 0 && i + 1 < tree.Count ? Wrap(tree[i + 1]) : null;
        }

        public string NextName(string prefix)
        {
            int n = 1;
            while (Data.Features.Any(f => f.Name == prefix + n)) n++;
            return prefix + n;
        }

        public FeatureData AddFeature(FeatureData feature)
        {
            Remember();
            Data.Features.Add(feature);
            Changed();
            return feature;
        }

        protected override object FindByName(string name, string type, double x, double y, double z)
        {
            if (type == "FACE" || type == "EDGE")
            {
                double[] p = { x, y, z };
                if (type == "FACE")
                    return Body.Faces.OrderBy(f => DistanceToFace(f, p)).FirstOrDefault(f => DistanceToFace(f, p) < 1e-4);
                return Body.Edges.OrderBy(e => DistanceToEdge(e, p)).FirstOrDefault(e => DistanceToEdge(e, p) < 1e-4);
            }
            string bare = name.Split('@')[0];
            var feature = Tree().FirstOrDefault(f => string.Equals(f.Name, bare, StringComparison.OrdinalIgnoreCase));
            return Wrap(feature);
        }

        private static double DistanceToFace(FaceImpl f, double[] p)
        {
            double[] d = Vec.Sub(p, f.Origin);
            if (f.Kind == "plane")
            {
                var box = (double[])f.GetBox();
                bool inside = Enumerable.Range(0, 3).All(i => p[i] >= box[i] - 1e-6 && p[i] <= box[i + 3] + 1e-6);
                return inside ? Math.Abs(Vec.Dot(d, f.Axis)) : double.MaxValue;
            }
            double along = Vec.Dot(d, f.Axis);
            return Math.Abs(Vec.Len(Vec.Sub(d, Vec.Mul(f.Axis, along))) - f.Radius);
        }

        private static double DistanceToEdge(EdgeImpl e, double[] p)
        {
            if (e.IsCircle)
            {
                double[] d = Vec.Sub(p, e.Center);
                double h = Vec.Dot(d, e.Axis);
                double r = Vec.Len(Vec.Sub(d, Vec.Mul(e.Axis, h)));
                return Math.Sqrt(h * h + (r - e.Radius) * (r - e.Radius));
            }
            double[] ab = Vec.Sub(e.End, e.Start);
            double t = Math.Max(0, Math.Min(1, Vec.Dot(Vec.Sub(p, e.Start), ab) / Math.Max(1e-18, Vec.Dot(ab, ab))));
            return Vec.Dist(p, Vec.Add(e.Start, Vec.Mul(ab, t)));
        }

        public override bool DeleteSelection2(int options)
        {
            var names = Selected().OfType<FeatureImpl>().Select(f => f.Data.Name).ToList();
            if (names.Count == 0) return false;
            Remember();
            Data.Features.RemoveAll(f => names.Contains(f.Name) || (options != 0 && names.Contains(f.Sketch)));
            Data.Sketches.RemoveAll(s => names.Contains(s.Name));
            ClearSelection2(true);
            Changed();
            return true;
        }

        public override object GetActiveSketch2() => _activeSketch == null ? null : new SketchImpl(this, _activeSketch);
        public override SketchManager SketchManager => new SketchManagerImpl(this);
        public override FeatureManager FeatureManager => new FeatureManagerImpl(this);

        /// <summary>Opens a sketch on the selected plane or planar face (the Front plane when
        /// nothing is selected), or closes the open one into the tree.</summary>
        public void ToggleSketch()
        {
            if (_activeSketch != null)
            {
                AddFeature(new FeatureData { Name = _activeSketch.Name, Type = "ProfileFeature", Sketch = _activeSketch.Name });
                _activeSketch = null;
                return;
            }
            var selected = Selected().FirstOrDefault();
            PlaneData plane = PlaneData.Standard("Front");
            if (selected is FeatureImpl f && f.Data.Type == "RefPlane") plane = f.Data.Plane ?? plane;
            else if (selected is FaceImpl face && face.Kind == "plane") plane = PlaneOfFace(face);
            int n = 1;
            while (Data.Sketches.Any(s => s.Name == "Sketch" + n)) n++;
            Remember();
            _activeSketch = new SketchData { Name = "Sketch" + n, Plane = plane };
            Data.Sketches.Add(_activeSketch);
            ClearSelection2(true);
        }

        private static PlaneData PlaneOfFace(FaceImpl face)
        {
            double[] n = Vec.Unit(face.Axis);
            double[] x = Math.Abs(n[1]) > 0.9 ? new double[] { 1, 0, 0 } : Vec.Unit(Vec.Cross(new double[] { 0, 1, 0 }, n));
            double[] y = Vec.Cross(n, x);
            return new PlaneData { Origin = Vec.Mul(n, Vec.Dot(face.Origin, n)), XDir = x, YDir = y };
        }

        // ---- IPartDoc
        public object GetBodies2(int type, bool visibleOnly) => Body.IsEmpty ? null : new object[] { new BodyImpl(Body) };
        public object GetPartBox(bool visibleOnly) => Body.Box;
        public Feature IFeatureByName(string name) => Wrap(Tree().FirstOrDefault(f => f.Name == name));

        public string GetMaterialPropertyName2(string configuration, out string database)
        {
            database = string.IsNullOrEmpty(Data.Material) ? "" : "SOLIDWORKS Materials";
            return Data.Material ?? "";
        }

        public void SetMaterialPropertyName2(string configuration, string database, string name)
        {
            Remember();
            Data.Material = name ?? "";
        }
    }

    public partial class FeatureImpl : Feature, Entity
    {
        private readonly PartDocument _part;

        public FeatureImpl(PartDocument part, FeatureData data)
        {
            _part = part;
            Data = data;
        }

        public FeatureData Data { get; }

        public string Name
        {
            get => Data.Name;
            set
            {
                foreach (var f in _part.Data.Features.Where(f => f.Sketch == Data.Name)) f.Sketch = value;
                foreach (var s in _part.Data.Sketches.Where(s => s.Name == Data.Name)) s.Name = value;
                Data.Name = value;
            }
        }

        public string GetTypeName2() => Data.Type;
        public bool IsSuppressed() => Data.Suppressed;
        public object GetNextFeature() => _part.NextFeature(Data);
        public object GetFirstSubFeature() => Data.Type != "ProfileFeature" && Data.Sketch != null
            ? _part.Wrap(_part.Data.Features.FirstOrDefault(f => f.Name == Data.Sketch && f.Type == "ProfileFeature"))
            : null;
        public object GetNextSubFeature() => null;
        public Feature GetOwnerFeature() => null;
        public object GetFirstDisplayDimension() => FirstDisplayDimension();
        public object GetNextDisplayDimension(IDisplayDimension current) => NextDisplayDimension(current);

        public int GetErrorCode2(out bool isWarning)
        {
            var body = _part.Body;
            isWarning = false;
            return Data.Error == null ? (int)swFeatureError_e.swFeatureErrorNone : 1;
        }

        public object GetFaces() => _part.Body.Faces.Where(f => ReferenceEquals((f.GetFeature() as FeatureImpl)?.Data, Data)).Cast<object>().ToArray();

        public object GetSpecificFeature2()
        {
            if (Data.Type == "ProfileFeature")
            {
                var sketch = _part.Data.Sketches.FirstOrDefault(s => s.Name == Data.Sketch);
                return sketch == null ? null : new SketchImpl(_part, sketch);
            }
            if (Data.Type == "RefPlane") return new RefPlaneImpl(Data.Plane ?? new PlaneData());
            return null;
        }

        public bool Select2(bool append, int mark) => _part.Select(this, append, mark);
        public object GetComponent() => null;
        public bool Select4(bool append, SelectData data) => _part.Select(this, append, data?.Mark ?? 0);
        public bool SelectByMark(bool append, int mark) => _part.Select(this, append, mark);
    }

    public partial class RefPlaneImpl : RefPlane
    {
        private readonly PlaneData _plane;
        public RefPlaneImpl(PlaneData plane) { _plane = plane; }

        public MathTransform Transform
        {
            get
            {
                double[] x = _plane.XDir, y = _plane.YDir, n = _plane.Normal, o = _plane.Origin;
                return new MathTransformImpl(new[] { x[0], x[1], x[2], y[0], y[1], y[2], n[0], n[1], n[2], o[0], o[1], o[2], 1, 0, 0, 0 });
            }
        }
    }

    public partial class SketchImpl : Sketch
    {
        private readonly PartDocument _part;
        public SketchImpl(PartDocument part, SketchData data) { _part = part; Data = data; }
        public SketchData Data { get; }

        public int GetConstrainedStatus() => 2;
        public object GetSketchSegments() => Data.Segments.Where(s => s.Kind != "point").Select(s => (object)new SketchSegmentImpl(_part, Data, s)).ToArray();
        public object GetSketchPoints2() => Data.Segments.Where(s => s.Kind == "point").Select(s => (object)new SketchPointImpl(s.X1, s.Y1)).ToArray();
        public object GetSketchRegions() => BodyGeometry.Loops(Data.Segments).Select(l => (object)new SketchRegionImpl()).ToArray();
        public SketchRelationManager RelationManager => new SketchRelationManagerImpl();
    }

    public partial class SketchRegionImpl : SketchRegion
    {
        public bool Select2(bool append, SelectData data) => true;
    }

    public partial class SketchRelationManagerImpl : SketchRelationManager
    {
        public object GetRelations(int filter) => new object[0];
    }

    public partial class SketchSegmentImpl : SketchSegment, SketchLine, SketchArc
    {
        private readonly PartDocument _part;
        private readonly SketchData _sketch;

        public SketchSegmentImpl(PartDocument part, SketchData sketch, SegmentData data)
        {
            _part = part;
            _sketch = sketch;
            Data = data;
        }

        public SegmentData Data { get; }

        public bool ConstructionGeometry => Data.Construction;
        public double GetLength() => Data.Length();
        public string GetName() => Data.Kind.Substring(0, 1).ToUpperInvariant() + Data.Kind.Substring(1) + (_sketch.Segments.IndexOf(Data) + 1);

        int ISketchSegment.GetType()
        {
            switch (Data.Kind)
            {
                case "arc":
                case "circle": return (int)swSketchSegments_e.swSketchARC;
                case "ellipse": return (int)swSketchSegments_e.swSketchELLIPSE;
                case "spline": return (int)swSketchSegments_e.swSketchSPLINE;
                default: return (int)swSketchSegments_e.swSketchLINE;
            }
        }

        public bool Select4(bool append, SelectData data) => _part.Select(this, append, data?.Mark ?? 0);
        public object GetStartPoint2() => new SketchPointImpl(Data.Kind == "circle" ? Data.Cx + Data.R : Data.X1, Data.Kind == "circle" ? Data.Cy : Data.Y1);
        public object GetEndPoint2() => new SketchPointImpl(Data.Kind == "circle" ? Data.Cx + Data.R : Data.X2, Data.Kind == "circle" ? Data.Cy : Data.Y2);
        public object GetCenterPoint2() => new SketchPointImpl(Data.Cx, Data.Cy);
        public double GetRadius() => Data.R;
        public int IsCircle() => Data.Kind == "circle" ? 1 : 0;
    }

    public partial class SketchPointImpl : SketchPoint
    {
        public SketchPointImpl(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public int Type => 0;
        public bool Select4(bool append, object data) => true;
    }
}
