// Stand-in for SolidWorks: part documents. The feature tree (standard planes, sketches, features)
// is kept as data and replayed into a body; sketches are drawn through the sketch manager (and
// edited again, with relations), features added through the feature manager, reference axes
// where two selected planes meet.
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.StandIn
{
    // IModelDoc2 is named again so that EditSketch can be given its part behaviour.
    public partial class PartDocument : ModelDocBase, PartDoc, IModelDoc2
    {
        private static readonly string[] StandardPlanes = { "Front Plane", "Top Plane", "Right Plane" };
        private BodyGeometry _body;
        private SketchData _activeSketch;
        private bool _editingSketch;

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

        /// <summary>The tree as SolidWorks shows it: origin, the three planes, then the features;
        /// a sketch a feature consumed sits under that feature, not in the tree itself.</summary>
        public List<FeatureData> Tree()
        {
            var tree = new List<FeatureData> { new FeatureData { Name = "Origin", Type = "OriginProfileFeature" } };
            tree.AddRange(StandardPlanes.Select(p => new FeatureData { Name = p, Type = "RefPlane", Plane = PlaneData.Standard(p) }));
            tree.AddRange(Data.Features.Where(f => OwnerOf(f) == null));
            return tree;
        }

        /// <summary>Every feature of the tree, consumed sketches too.</summary>
        public IEnumerable<FeatureData> AllFeatures() => Tree().Concat(Data.Features.Where(f => OwnerOf(f) != null));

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
            if (type == "SKETCHSEGMENT" || type == "SKETCHPOINT")
            {
                int at = name.IndexOf('@');
                var sketch = at < 0 ? _activeSketch : Data.Sketches.FirstOrDefault(k => string.Equals(k.Name, name.Substring(at + 1), StringComparison.OrdinalIgnoreCase));
                if (sketch == null) return null;
                var segment = sketch.Segments.FirstOrDefault(g => string.Equals(SketchSegmentImpl.NameOf(sketch, g), bare, StringComparison.OrdinalIgnoreCase)
                    && (g.Kind == "point") == (type == "SKETCHPOINT"));
                if (segment == null) return null;
                return segment.Kind == "point" ? (object)new SketchPointImpl(this, sketch, segment) : SketchSegmentImpl.Of(this, sketch, segment);
            }
            if (type == "SOLIDBODY")
                return Body.IsEmpty || !string.Equals(bare, "Body1", StringComparison.OrdinalIgnoreCase) ? null : new BodyImpl(Body);
            var feature = AllFeatures().FirstOrDefault(f => string.Equals(f.Name, bare, StringComparison.OrdinalIgnoreCase));
            return Wrap(feature);
        }

        public static double DistanceToFace(FaceImpl f, double[] p)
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

        /// <summary>Deletes the selected features; with swDelete_Absorbed also the sketches they
        /// consumed (when nothing else uses them), with swDelete_Children also the features built
        /// on a deleted sketch.</summary>
        public override bool DeleteSelection2(int options)
        {
            // Only selected features are deleted. Selected sketch segments, points, faces or edges
            // stay in place, whereas SolidWorks deletes whatever is selected.
            var names = new HashSet<string>(Selected().OfType<FeatureImpl>().Select(f => f.Data.Name));
            if (names.Count == 0) return false;
            Remember();
            if ((options & (int)swDeleteSelectionOptions_e.swDelete_Children) != 0)
                foreach (var f in Data.Features.Where(f => f.Sketch != null && f.Sketch != f.Name && names.Contains(f.Sketch)).ToList())
                    names.Add(f.Name);
            if ((options & (int)swDeleteSelectionOptions_e.swDelete_Absorbed) != 0)
                foreach (var f in Data.Features.Where(f => names.Contains(f.Name) && f.Sketch != null && f.Sketch != f.Name).ToList())
                    if (!Data.Features.Any(o => o.Sketch == f.Sketch && o.Name != f.Sketch && !names.Contains(o.Name)))
                        names.Add(f.Sketch);
            Data.Features.RemoveAll(f => names.Contains(f.Name));
            Data.Sketches.RemoveAll(s => names.Contains(s.Name));
            ClearSelection2(true);
            Changed();
            return true;
        }

        /// <summary>A shell of the body: recorded with the faces it opens; the body is kept.</summary>
        public override void InsertFeatureShell(double thickness, bool outward)
        {
            if (Body.IsEmpty || thickness <= 0) return;
            var data = new FeatureData { Name = NextName("Shell"), Type = "Shell" };
            data.Params["thickness"] = thickness;
            data.Params["outward"] = outward;
            data.Params["faces"] = Selected().OfType<FaceImpl>().Count();
            AddFeature(data);
            ClearSelection2(true);
        }

        /// <summary>The feature that consumed a sketch, or null.</summary>
        public FeatureImpl OwnerOf(FeatureData sketch) => sketch.Type != "ProfileFeature" ? null
            : Wrap(Data.Features.FirstOrDefault(f => f.Sketch == sketch.Name && f.Name != sketch.Name));

        /// <summary>A reference axis where the two selected planes meet.</summary>
        public override bool InsertAxis2(bool autoSize)
        {
            var planes = Selected().Select(o => o is FeatureImpl f && f.Data.Type == "RefPlane" ? f.Data.Plane
                : o is FaceImpl face && face.Kind == "plane" ? PlaneOfFace(face) : null).Where(p => p != null).ToList();
            // Only reference planes and planar faces count. A selected cylindrical face, edge or
            // pair of points, which SolidWorks also accepts for an axis, leaves too few planes and
            // gives false.
            if (planes.Count < 2) return false;
            double[] n1 = planes[0].Normal, n2 = planes[1].Normal, along = Vec.Cross(n1, n2);
            if (Vec.Len(along) < 1e-9) return false;
            along = Vec.Unit(along);
            // The point of the line nearest the origin: on both planes and perpendicular to the line.
            double d1 = Vec.Dot(n1, planes[0].Origin), d2 = Vec.Dot(n2, planes[1].Origin);
            double[] origin = Vec.Mul(Vec.Add(Vec.Mul(Vec.Cross(n2, along), d1), Vec.Mul(Vec.Cross(along, n1), d2)), 1.0 / Vec.Dot(Vec.Cross(n1, n2), along));
            var data = new FeatureData { Name = NextName("Axis"), Type = "RefAxis" };
            data.Params["origin"] = origin;
            data.Params["direction"] = along;
            AddFeature(data);
            ClearSelection2(true);
            return true;
        }

        public static double[] Vector(object value) =>
            value is double[] d ? d : ((System.Collections.IEnumerable)value).Cast<object>().Select(Convert.ToDouble).ToArray();

        public override object CreateMeasure() => new MeasureImpl(this);

        public override object GetActiveSketch2() => _activeSketch == null ? null : new SketchImpl(this, _activeSketch);
        public override SketchManager SketchManager => new SketchManagerImpl(this);
        public override FeatureManager FeatureManager => new FeatureManagerImpl(this);

        /// <summary>Opens a sketch on the selected plane or planar face (the Front plane when
        /// nothing is selected), or closes the open one into the tree.</summary>
        public void ToggleSketch()
        {
            if (_activeSketch != null)
            {
                if (!_editingSketch)
                    AddFeature(new FeatureData { Name = _activeSketch.Name, Type = "ProfileFeature", Sketch = _activeSketch.Name });
                _activeSketch = null;
                _editingSketch = false;
                Changed();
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

        /// <summary>Opens the selected sketch again for editing.</summary>
        void IModelDoc2.EditSketch()
        {
            var feature = Selected().OfType<FeatureImpl>().FirstOrDefault(f => f.Data.Type == "ProfileFeature");
            var sketch = feature == null ? null : Data.Sketches.FirstOrDefault(k => k.Name == feature.Data.Sketch);
            if (sketch == null || _activeSketch != null) return;
            Remember();
            _activeSketch = sketch;
            _editingSketch = true;
            ClearSelection2(true);
        }

        /// <summary>Records a relation between the selected entities of the open sketch.</summary>
        public override void SketchAddConstraints(string relation)
        {
            if (_activeSketch == null) return;
            var entities = Selected().Select(o => o is SketchSegmentImpl g ? g.Data : (o as SketchPointImpl)?.Segment)
                .Where(g => g != null && _activeSketch.Segments.Contains(g)).ToList();
            int type = SketchRelationImpl.TypeOf(relation);
            if (entities.Count == 0 || type == 0) return;
            Remember();
            // The relation is only recorded, and the entities keep their coordinates. SolidWorks
            // solves the sketch and moves the entities to satisfy it.
            _activeSketch.Relations.Add(new SketchRelationData { Type = type, Entities = entities.Select(g => _activeSketch.Segments.IndexOf(g)).ToList() });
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
        public Feature IFeatureByName(string name) => Wrap(AllFeatures().FirstOrDefault(f => f.Name == name));

        public string GetMaterialPropertyName2(string configuration, out string database)
        {
            database = string.IsNullOrEmpty(Data.Material) ? "" : "SOLIDWORKS Materials";
            return Data.Material ?? "";
        }

        public void SetMaterialPropertyName2(string configuration, string database, string name)
        {
            // The configuration and database arguments are ignored, so the part has one material
            // for all configurations, unlike SolidWorks, where the material is set per
            // configuration.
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
                // Names are unique in a tree, as in SolidWorks.
                if (value != Data.Name && _part.AllFeatures().Any(f => string.Equals(f.Name, value, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("The name '" + value + "' is already used in this part.");
                foreach (var f in _part.Data.Features.Where(f => f.Sketch == Data.Name)) f.Sketch = value;
                foreach (var s in _part.Data.Sketches.Where(s => s.Name == Data.Name)) s.Name = value;
                Data.Name = value;
            }
        }

        public string GetTypeName2() => Data.Type;
        public bool IsSuppressed() => Data.Suppressed;
        public object GetNextFeature()
        {
            var next = _part.NextFeature(Data);
            if (next != null) next.Component = Component;
            return next;
        }

        /// <summary>Set when the feature is seen through an assembly component: then it is
        /// selected in the assembly and lies where the component puts it.</summary>
        public ComponentImpl Component { get; set; }
        public object GetFirstSubFeature() => Data.Type != "ProfileFeature" && Data.Sketch != null
            ? _part.Wrap(_part.Data.Features.FirstOrDefault(f => f.Name == Data.Sketch && f.Type == "ProfileFeature"))
            : null;
        /// <summary>
        /// Always null, so a feature shows at most its one consumed sketch. In SolidWorks this
        /// walks on to further sub-features.
        /// </summary>
        public object GetNextSubFeature() => null;
        public Feature GetOwnerFeature() => _part.OwnerOf(Data);
        public object GetFirstDisplayDimension() => _part.DimensionsOf(Data).FirstOrDefault()?.Display;

        public object GetNextDisplayDimension(IDisplayDimension current)
        {
            var dims = _part.DimensionsOf(Data);
            int i = dims.FindIndex(d => current is PartDisplayDimension p && p.Dimension.Name == d.Name);
            return i >= 0 && i + 1 < dims.Count ? dims[i + 1].Display : null;
        }

        public int GetErrorCode2(out bool isWarning)
        {
            var body = _part.Body;
            // Warnings are never reported here, and an error maps only to no intersection or an
            // open profile. SolidWorks reports many more error codes and sets isWarning for
            // warnings.
            isWarning = false;
            if (Data.Error == null) return (int)swFeatureError_e.swFeatureErrorNone;
            return Data.Error.Contains("does not intersect") ? (int)swFeatureError_e.swFeatureErrorNoIntersection
                : (int)swFeatureError_e.swFeatureErrorProfileNotClosed;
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

        private ModelDocBase Owner => (ModelDocBase)Component?.Assembly ?? _part;
        public bool Select2(bool append, int mark) => Owner.Select(this, append, mark);
        public object GetComponent() => Component;
        public bool Select4(bool append, SelectData data) => Owner.Select(this, append, data?.Mark ?? 0);
        public bool SelectByMark(bool append, int mark) => Owner.Select(this, append, mark);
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

        /// <summary>1 under, 2 fully, 3 over defined: the degrees of freedom of the sketch's
        /// points, circle sizes and arc radii against its relations and dimensions.</summary>
        public int GetConstrainedStatus()
        {
            var points = new List<double[]>();
            int freedom = 0;
            void Point(double x, double y)
            {
                if (!points.Any(p => Math.Abs(p[0] - x) < 1e-9 && Math.Abs(p[1] - y) < 1e-9)) { points.Add(new[] { x, y }); freedom += 2; }
            }
            foreach (var g in Data.Segments)
            {
                if (g.Kind == "circle") { Point(g.Cx, g.Cy); freedom += 1; continue; }
                if (g.Kind == "point") { Point(g.X1, g.Y1); continue; }
                Point(g.X1, g.Y1);
                Point(g.X2, g.Y2);
                if (g.Kind == "arc") Point(g.Cx, g.Cy);
                else if (g.Kind != "line") freedom += 1;
            }
            // A point on the sketch origin is held by it.
            if (points.Any(p => Math.Abs(p[0]) < 1e-9 && Math.Abs(p[1]) < 1e-9)) freedom -= 2;
            // A count stands in for the SolidWorks sketch solver. Relations and dimensions are
            // weighed against free coordinates without checking which entities they hold, so a
            // sketch can read as fully defined while parts of it can still move.
            int held = Data.Dimensions.Count + Data.Relations.Sum(r => SketchRelationImpl.Weight(r, Data));
            return held < freedom ? 1 : held == freedom ? 2 : 3;
        }

        public object GetSketchSegments() => Data.Segments.Where(s => s.Kind != "point").Select(s => (object)SketchSegmentImpl.Of(_part, Data, s)).ToArray();
        public object GetSketchPoints2() => Data.Segments.Where(s => s.Kind == "point").Select(s => (object)new SketchPointImpl(_part, Data, s)).ToArray();
        public object GetSketchRegions() => BodyGeometry.Loops(Data.Segments).Select(l => (object)new SketchRegionImpl()).ToArray();
        public SketchRelationManager RelationManager => new SketchRelationManagerImpl(_part, Data);

        /// <summary>Model to sketch coordinates: onto the sketch plane's axes, from its origin.</summary>
        public MathTransform ModelToSketchTransform
        {
            get
            {
                double[] x = Data.Plane.XDir, y = Data.Plane.YDir, n = Data.Plane.Normal, o = Data.Plane.Origin;
                return new MathTransformImpl(new[]
                {
                    x[0], y[0], n[0], x[1], y[1], n[1], x[2], y[2], n[2],
                    -Vec.Dot(o, x), -Vec.Dot(o, y), -Vec.Dot(o, n), 1, 0, 0, 0,
                });
            }
        }
    }

    public partial class SketchRegionImpl : SketchRegion
    {
        /// <summary>
        /// Returns true without selecting anything, whereas SolidWorks adds the region to the
        /// selection.
        /// </summary>
        public bool Select2(bool append, SelectData data) => true;
    }

    public partial class SketchRelationManagerImpl : SketchRelationManager
    {
        private readonly PartDocument _part;
        private readonly SketchData _sketch;
        public SketchRelationManagerImpl(PartDocument part, SketchData sketch) { _part = part; _sketch = sketch; }

        public object GetRelations(int filter) => _sketch.Relations.Select(r => (object)new SketchRelationImpl(_part, _sketch, r)).ToArray();
    }

    public partial class SketchRelationData
    {
        public int Type { get; set; }
        public List<int> Entities { get; set; } = new List<int>();
    }

    public partial class SketchRelationImpl : SketchRelation
    {
        private readonly PartDocument _part;
        private readonly SketchData _sketch;
        private readonly SketchRelationData _data;

        public SketchRelationImpl(PartDocument part, SketchData sketch, SketchRelationData data) { _part = part; _sketch = sketch; _data = data; }

        public int GetRelationType() => _data.Type;

        public object GetEntities() => _data.Entities.Where(i => i >= 0 && i < _sketch.Segments.Count).Select(i => _sketch.Segments[i])
            .Select(g => g.Kind == "point" ? (object)new SketchPointImpl(_part, _sketch, g) : SketchSegmentImpl.Of(_part, _sketch, g)).ToArray();

        /// <summary>The relation type for SolidWorks' constraint name (sgHORIZONTAL2D ...), 0 when unknown.</summary>
        public static int TypeOf(string relation)
        {
            switch ((relation ?? "").ToUpperInvariant())
            {
                case "SGHORIZONTAL2D": return (int)swConstraintType_e.swConstraintType_HORIZONTAL;
                case "SGVERTICAL2D": return (int)swConstraintType_e.swConstraintType_VERTICAL;
                case "SGCOINCIDENT": return (int)swConstraintType_e.swConstraintType_COINCIDENT;
                case "SGCONCENTRIC": return (int)swConstraintType_e.swConstraintType_CONCENTRIC;
                case "SGTANGENT": return (int)swConstraintType_e.swConstraintType_TANGENT;
                case "SGPARALLEL": return (int)swConstraintType_e.swConstraintType_PARALLEL;
                case "SGPERPENDICULAR": return (int)swConstraintType_e.swConstraintType_PERPENDICULAR;
                case "SGSAMELENGTH": return (int)swConstraintType_e.swConstraintType_SAMELENGTH;
                case "SGCOLINEAR": return (int)swConstraintType_e.swConstraintType_COLINEAR;
                case "SGATMIDDLE": return (int)swConstraintType_e.swConstraintType_ATMIDDLE;
                case "SGSYMMETRIC": return (int)swConstraintType_e.swConstraintType_SYMMETRIC;
                case "SGFIXED": return (int)swConstraintType_e.swConstraintType_FIXED;
                case "SGCORADIAL": return (int)swConstraintType_e.swConstraintType_CORADIAL;
                case "SGATINTERSECT": return (int)swConstraintType_e.swConstraintType_ATINTERSECT;
                default: return 0;
            }
        }

        /// <summary>How many degrees of freedom a relation takes away.</summary>
        public static int Weight(SketchRelationData relation, SketchData sketch)
        {
            switch ((swConstraintType_e)relation.Type)
            {
                case swConstraintType_e.swConstraintType_COINCIDENT:
                case swConstraintType_e.swConstraintType_CONCENTRIC:
                case swConstraintType_e.swConstraintType_ATMIDDLE:
                case swConstraintType_e.swConstraintType_SYMMETRIC:
                case swConstraintType_e.swConstraintType_ATINTERSECT:
                    return 2;
                case swConstraintType_e.swConstraintType_CORADIAL:
                    return 3;
                case swConstraintType_e.swConstraintType_FIXED:
                    return relation.Entities.Where(i => i >= 0 && i < sketch.Segments.Count).Sum(i =>
                        sketch.Segments[i].Kind == "point" ? 2 : sketch.Segments[i].Kind == "line" ? 4 : sketch.Segments[i].Kind == "circle" ? 3 : 5);
                default:
                    return Math.Max(1, relation.Entities.Count - 1);
            }
        }
    }

    public partial class SketchSegmentImpl : SketchSegment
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

        /// <summary>The entity as SolidWorks hands it out: a line, an arc (circles too), or another kind of segment.</summary>
        public static SketchSegmentImpl Of(PartDocument part, SketchData sketch, SegmentData data) =>
            data.Kind == "line" ? new SketchLineImpl(part, sketch, data)
            : data.Kind == "arc" || data.Kind == "circle" ? new SketchArcImpl(part, sketch, data)
            : new SketchSegmentImpl(part, sketch, data);

        public bool ConstructionGeometry => Data.Construction;
        public double GetLength() => Data.Length();
        public string GetName() => NameOf(_sketch, Data);

        /// <summary>SolidWorks' names: Line1, Arc1 (circles too), Point1, ... numbered per kind.</summary>
        public static string NameOf(SketchData sketch, SegmentData segment)
        {
            string Prefix(SegmentData g) => g.Kind == "circle" || g.Kind == "arc" ? "Arc"
                : char.ToUpperInvariant(g.Kind[0]) + g.Kind.Substring(1);
            string prefix = Prefix(segment);
            int n = sketch.Segments.TakeWhile(g => g != segment).Count(g => Prefix(g) == prefix) + 1;
            return prefix + n;
        }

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
    }

    public partial class SketchLineImpl : SketchSegmentImpl, SketchLine
    {
        public SketchLineImpl(PartDocument part, SketchData sketch, SegmentData data) : base(part, sketch, data) { }

        /// <summary>
        /// Points made without a part, like these end points and the one CreatePoint returns,
        /// report success on Select4 without being selected. In SolidWorks such a point is really
        /// selected.
        /// </summary>
        public object GetStartPoint2() => new SketchPointImpl(Data.X1, Data.Y1);
        public object GetEndPoint2() => new SketchPointImpl(Data.X2, Data.Y2);
    }

    public partial class SketchArcImpl : SketchSegmentImpl, SketchArc
    {
        public SketchArcImpl(PartDocument part, SketchData sketch, SegmentData data) : base(part, sketch, data) { }

        public object GetStartPoint2() => new SketchPointImpl(Data.Kind == "circle" ? Data.Cx + Data.R : Data.X1, Data.Kind == "circle" ? Data.Cy : Data.Y1);
        public object GetEndPoint2() => new SketchPointImpl(Data.Kind == "circle" ? Data.Cx + Data.R : Data.X2, Data.Kind == "circle" ? Data.Cy : Data.Y2);
        public object GetCenterPoint2() => new SketchPointImpl(Data.Cx, Data.Cy);
        public double GetRadius() => Data.R;
        public int IsCircle() => Data.Kind == "circle" ? 1 : 0;
    }

    public partial class SketchPointImpl : SketchPoint
    {
        private readonly PartDocument _part;

        public SketchPointImpl(double x, double y) { X = x; Y = y; }

        /// <summary>A sketch point entity (type 1, user point), selectable in its part.</summary>
        public SketchPointImpl(PartDocument part, SketchData sketch, SegmentData point) : this(point.X1, point.Y1)
        {
            _part = part;
            Segment = point;
            Type = 1;
        }

        public SegmentData Segment { get; }
        public double X { get; }
        public double Y { get; }
        public int Type { get; }
        public bool Select4(bool append, object data) => _part == null || _part.Select(this, append, (data as SelectData)?.Mark ?? 0);
    }
}
