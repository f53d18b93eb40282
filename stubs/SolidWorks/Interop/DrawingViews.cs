// Stand-in for SolidWorks: drawing sheets and views. A view shows its model's edges projected
// along its orientation, at its scale, centred on its position (hidden edges too; edges seen
// end-on are left out); the edges, faces and vertices it shows are selectable in the drawing,
// and the model-to-view transform maps model points onto the sheet.
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.StandIn
{
    public partial class SheetImpl : Sheet
    {
        private readonly DrawingDocument _doc;

        public SheetImpl(DrawingDocument doc, string name)
        {
            _doc = doc;
            Name = name;
        }

        public string Name { get; }
        private SheetData Data => _doc.State.Sheets.FirstOrDefault(s => s.Name == Name);

        public string GetName() => Name;
        public string GetTemplateName() => Data?.Template ?? "";
        public object GetViews() => Data?.Views.Select(v => (object)_doc.View(v.Name)).ToArray();

        // paper size, template, scale numerator and denominator, first angle, width, height, same custom properties
        public object GetProperties2()
        {
            var s = Data;
            // The template slot is always 0 and the last slot, same custom properties, is always 1
            // in this stub, whereas SolidWorks reports the sheet's own template and setting.
            return s == null ? null : new double[] { s.PaperSize, 0, s.ScaleNum, s.ScaleDen, s.FirstAngle ? 1 : 0, s.Width, s.Height, 1 };
        }

        public int GetSize(ref double width, ref double height)
        {
            var s = Data;
            if (s == null) return 0;
            width = s.Width;
            height = s.Height;
            return s.PaperSize;
        }

        /// <summary>
        /// This stub ignores templateIn and sameCustomProps, so a template change is not kept,
        /// unlike SolidWorks, which applies them; here width and height are kept only when both are
        /// positive.
        /// </summary>
        public bool SetProperties2(int paperSize, int templateIn, double scale1, double scale2, bool firstAngle, double width, double height, bool sameCustomProps)
        {
            var s = Data;
            if (s == null || scale1 <= 0 || scale2 <= 0) return false;
            _doc.Change();
            s.PaperSize = paperSize;
            s.ScaleNum = scale1;
            s.ScaleDen = scale2;
            s.FirstAngle = firstAngle;
            if (width > 0 && height > 0)
            {
                s.Width = width;
                s.Height = height;
            }
            return true;
        }

        /// <summary>
        /// firstAngle and thirdAngle are ignored here, so the sheet's projection stays as it was;
        /// SolidWorks sets the projection type from them.
        /// </summary>
        public bool SetScale(double scale1, double scale2, bool firstAngle, bool thirdAngle)
        {
            var s = Data;
            if (s == null || scale1 <= 0 || scale2 <= 0) return false;
            _doc.Change();
            s.ScaleNum = scale1;
            s.ScaleDen = scale2;
            return true;
        }
    }

    /// <summary>What the measuring code needs of any selectable entity of a view.</summary>
    internal interface ISheetEntity
    {
        string Name { get; }
        ViewImpl View { get; }
        bool IsCircle { get; }
        bool IsPoint { get; }
        double[] Start { get; }
        double[] End { get; }
        double[] Center { get; }
        double[] Axis { get; }
        double Radius { get; }
    }

    /// <summary>The edges, faces and vertices a view shows, read from its model.</summary>
    internal partial class ViewGeometry
    {
        public List<object> Bodies = new List<object>();
        public List<ViewEdge> Edges = new List<ViewEdge>();
        public List<ViewFace> Faces = new List<ViewFace>();
        public List<ViewVertex> Vertices = new List<ViewVertex>();
        public double[] Centre = { 0, 0, 0 };
        public bool IsEmpty = true;
    }

    public partial class ViewImpl : View
    {
        private static readonly Dictionary<string, double[][]> Standard = new Dictionary<string, double[][]>(StringComparer.OrdinalIgnoreCase)
        {
            ["Front"] = new[] { new double[] { 1, 0, 0 }, new double[] { 0, 1, 0 } },
            ["Back"] = new[] { new double[] { -1, 0, 0 }, new double[] { 0, 1, 0 } },
            ["Top"] = new[] { new double[] { 1, 0, 0 }, new double[] { 0, 0, -1 } },
            ["Bottom"] = new[] { new double[] { 1, 0, 0 }, new double[] { 0, 0, 1 } },
            ["Right"] = new[] { new double[] { 0, 0, -1 }, new double[] { 0, 1, 0 } },
            ["Left"] = new[] { new double[] { 0, 0, 1 }, new double[] { 0, 1, 0 } },
            ["Isometric"] = new[] { Vec.Unit(new double[] { 1, 0, -1 }), Vec.Unit(new double[] { -1, 2, -1 }) },
        };

        private readonly DrawingDocument _doc;
        private ViewGeometry _geometry;

        public ViewImpl(DrawingDocument doc, string name)
        {
            _doc = doc;
            Name = name;
        }

        public string Name { get; }
        public DrawingDocument Document => _doc;
        public ViewData Data => _doc.FindView(Name);
        private SheetData Sheet => Data != null ? _doc.SheetOf(Data) : _doc.State.Sheets.FirstOrDefault(s => s.Name == Name);

        /// <summary>The sheet axes of a standard orientation ("*Front", "Top", "*Isometric"...).</summary>
        public static double[][] StandardAxes(string viewName)
        {
            string name = (viewName ?? "").TrimStart('*');
            if (name.Equals("Trimetric", StringComparison.OrdinalIgnoreCase) || name.Equals("Dimetric", StringComparison.OrdinalIgnoreCase))
                name = "Isometric";
            return Standard.TryGetValue(name, out var axes) ? axes : null;
        }

        public static string OrientationName(double[] xAxis, double[] yAxis)
        {
            foreach (var entry in Standard)
            {
                if (Vec.Dist(entry.Value[0], xAxis) < 1e-6 && Vec.Dist(entry.Value[1], yAxis) < 1e-6)
                    return "*" + entry.Key;
            }
            return "";
        }

        /// <summary>Sheet length per model length.</summary>
        public double Scale
        {
            get
            {
                var view = Data;
                if (view == null) return 1;
                return view.UseSheetScale ? Sheet.ScaleNum / Sheet.ScaleDen : view.ScaleNum / view.ScaleDen;
            }
        }

        public double[] Normal => Vec.Cross(Data.XAxis, Data.YAxis);

        /// <summary>A model point in the view's plane, unscaled (metres of the model).</summary>
        public double[] Project(double[] p) => new[] { Vec.Dot(p, Data.XAxis), Vec.Dot(p, Data.YAxis) };

        /// <summary>A model point on the sheet.</summary>
        public double[] ToSheet(double[] p)
        {
            var view = Data;
            double[] d = Vec.Sub(p, Geometry.Centre);
            return new[] { view.X + Scale * Vec.Dot(d, view.XAxis), view.Y + Scale * Vec.Dot(d, view.YAxis) };
        }

        /// <summary>A sheet point in the view's plane, unscaled, as Project gives it.</summary>
        public double[] FromSheet(double x, double y)
        {
            var view = Data;
            double[] c = Project(Geometry.Centre);
            return new[] { c[0] + (x - view.X) / Scale, c[1] + (y - view.Y) / Scale };
        }

        // ---- the model's geometry as this view shows it
        internal ViewGeometry Geometry
        {
            get
            {
                var bodies = Bodies();
                if (_geometry == null || !_geometry.Bodies.SequenceEqual(bodies.Select(b => (object)b.Item1)))
                    _geometry = Build(bodies);
                return _geometry;
            }
        }

        internal void Forget() => _geometry = null;

        // The bodies of the referenced part, or of each component of the referenced assembly.
        private List<Tuple<BodyGeometry, MathTransformImpl, ComponentImpl>> Bodies()
        {
            var list = new List<Tuple<BodyGeometry, MathTransformImpl, ComponentImpl>>();
            var view = Data;
            var model = view == null ? null : _doc.Model(view.ModelPath);
            if (model is AssemblyDocument assembly)
            {
                foreach (var c in assembly.Data.Components.Where(c => !c.Suppressed))
                {
                    var body = assembly.Part(c)?.Body;
                    if (body != null && !body.IsEmpty) list.Add(Tuple.Create(body, new MathTransformImpl(c.Transform), assembly.Wrap(c)));
                }
            }
            else if (model?.Body != null && !model.Body.IsEmpty)
            {
                list.Add(Tuple.Create(model.Body, (MathTransformImpl)null, (ComponentImpl)null));
            }
            return list;
        }

        private ViewGeometry Build(List<Tuple<BodyGeometry, MathTransformImpl, ComponentImpl>> bodies)
        {
            var geometry = new ViewGeometry();
            geometry.Bodies.AddRange(bodies.Select(b => (object)b.Item1));
            double[] n = Normal;
            var min = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
            var max = new[] { double.MinValue, double.MinValue, double.MinValue };
            foreach (var (body, xf, component) in bodies)
            {
                double[] P(double[] p) => xf == null ? p : xf.ApplyPoint(p);
                double[] V(double[] v) => xf == null ? v : Vec.Unit(xf.ApplyVector(v));
                var faces = new Dictionary<FaceImpl, ViewFace>();
                foreach (var face in body.Faces)
                {
                    // Planar faces turned to the viewer; cylinders unless seen end-on.
                    bool facing = face.Kind == "cylinder" ? Math.Abs(Vec.Dot(V(face.Axis), n)) < 0.99 : Vec.Dot(V(face.Axis), n) > 1e-6;
                    if (facing) faces[face] = new ViewFace(this, geometry.Faces.Count, face, component);
                    if (facing) geometry.Faces.Add(faces[face]);
                }
                var lines = new List<ViewEdge>();
                void Add(ViewEdge edge)
                {
                    foreach (var p in new[] { edge.Start, edge.End })
                        for (int i = 0; i < 3; i++) { min[i] = Math.Min(min[i], p[i]); max[i] = Math.Max(max[i], p[i]); }
                    if (edge.IsCircle)
                    {
                        for (int i = 0; i < 3; i++)
                        {
                            double reach = edge.Radius * Math.Sqrt(Math.Max(0, 1 - edge.Axis[i] * edge.Axis[i]));
                            min[i] = Math.Min(min[i], edge.Center[i] - reach); max[i] = Math.Max(max[i], edge.Center[i] + reach);
                        }
                    }
                    // An edge seen end-on is a point in this view.
                    else if (Dist2(Project(edge.End), Project(edge.Start)) < 1e-7) return;
                    if (!edge.IsCircle && lines.Any(l => (Vec.Dist(l.Start, edge.Start) < 1e-9 && Vec.Dist(l.End, edge.End) < 1e-9)
                        || (Vec.Dist(l.Start, edge.End) < 1e-9 && Vec.Dist(l.End, edge.Start) < 1e-9))) return;
                    if (!edge.IsCircle) lines.Add(edge);
                    geometry.Edges.Add(edge);
                }
                foreach (var e in body.Edges)
                {
                    var edge = new ViewEdge(this, geometry.Edges.Count, e.IsCircle, P(e.Start), P(e.End), P(e.Center), V(e.Axis), e.Radius, e, component);
                    edge.Faces.AddRange(e.AdjacentFaces.Where(faces.ContainsKey).Select(f => faces[f]));
                    Add(edge);
                }
                // The straight edges where two side faces of an extrusion meet.
                foreach (var face in body.Faces.Where(f => f.Kind == "plane" && f.Extent != null && f.Extent.Length == 4))
                {
                    for (int k = 0; k < 4; k += 2)
                        Add(new ViewEdge(this, geometry.Edges.Count, false, P(face.Extent[k]), P(face.Extent[k + 1]), null, null, 0, null, component));
                }
            }
            foreach (var edge in geometry.Edges.Where(e => !e.IsCircle || Vec.Dist(e.Start, e.End) > 1e-9))
            {
                foreach (var p in new[] { edge.Start, edge.End })
                {
                    if (geometry.Vertices.All(v => Vec.Dist(v.Point, p) > 1e-9))
                        geometry.Vertices.Add(new ViewVertex(this, geometry.Vertices.Count, p, edge.Component));
                }
            }
            geometry.IsEmpty = geometry.Edges.Count == 0;
            if (!geometry.IsEmpty) geometry.Centre = new[] { (min[0] + max[0]) / 2, (min[1] + max[1]) / 2, (min[2] + max[2]) / 2 };
            return geometry;
        }

        /// <summary>How far a sheet point lies from an entity as drawn.</summary>
        internal double SheetDistance(ISheetEntity entity, double x, double y)
        {
            double[] p = { x, y };
            if (entity.IsPoint) return Dist2(ToSheet(entity.Start), p);
            if (entity.IsCircle && Math.Abs(Vec.Dot(entity.Axis, Normal)) > 0.95)
                return Math.Abs(Dist2(ToSheet(entity.Center), p) - entity.Radius * Scale);
            double[] a = ToSheet(entity.IsCircle ? Vec.Sub(entity.Center, Vec.Mul(Vec.Unit(Vec.Cross(entity.Axis, Normal)), entity.Radius)) : entity.Start);
            double[] b = ToSheet(entity.IsCircle ? Vec.Add(entity.Center, Vec.Mul(Vec.Unit(Vec.Cross(entity.Axis, Normal)), entity.Radius)) : entity.End);
            double[] ab = { b[0] - a[0], b[1] - a[1] };
            double t = Math.Max(0, Math.Min(1, ((p[0] - a[0]) * ab[0] + (p[1] - a[1]) * ab[1]) / Math.Max(1e-18, ab[0] * ab[0] + ab[1] * ab[1])));
            return Dist2(new[] { a[0] + t * ab[0], a[1] + t * ab[1] }, p);
        }

        private static double Dist2(double[] a, double[] b) => Math.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]));

        // ---- IView: placement
        public int Type => Data?.Type ?? 1;

        public object Position
        {
            get => Data == null ? new double[] { 0, 0 } : new[] { Data.X, Data.Y };
            set
            {
                var p = value as double[];
                if (Data == null || p == null || p.Length < 2) return;
                _doc.Change();
                Data.X = p[0];
                Data.Y = p[1];
            }
        }

        public object ScaleRatio
        {
            get
            {
                var view = Data;
                if (view == null) return new[] { Sheet?.ScaleNum ?? 1, Sheet?.ScaleDen ?? 1 };
                return view.UseSheetScale ? new[] { Sheet.ScaleNum, Sheet.ScaleDen } : new[] { view.ScaleNum, view.ScaleDen };
            }
            set
            {
                var s = value as double[];
                if (Data == null || s == null || s.Length < 2 || s[0] <= 0 || s[1] <= 0) return;
                _doc.Change();
                Data.ScaleNum = s[0];
                Data.ScaleDen = s[1];
            }
        }

        public int UseSheetScale
        {
            get => Data == null || Data.UseSheetScale ? 1 : 0;
            set
            {
                if (Data == null) return;
                _doc.Change();
                Data.UseSheetScale = value != 0;
            }
        }

        public object GetOutline()
        {
            var view = Data;
            if (view == null) return Sheet == null ? null : new[] { 0, 0, Sheet.Width, Sheet.Height };
            var geometry = Geometry;
            if (geometry.IsEmpty) return new[] { view.X - 0.01, view.Y - 0.01, view.X + 0.01, view.Y + 0.01 };
            double[] box = { double.MaxValue, double.MaxValue, double.MinValue, double.MinValue };
            foreach (var edge in geometry.Edges)
            {
                IEnumerable<double[]> points = new[] { edge.Start, edge.End };
                if (edge.IsCircle)
                {
                    double[] u = Vec.Unit(Math.Abs(edge.Axis[0]) < 0.9 ? Vec.Cross(edge.Axis, new double[] { 1, 0, 0 }) : Vec.Cross(edge.Axis, new double[] { 0, 1, 0 }));
                    double[] w = Vec.Cross(edge.Axis, u);
                    points = Enumerable.Range(0, 32).Select(i => Vec.Add(edge.Center, Vec.Add(Vec.Mul(u, edge.Radius * Math.Cos(i * Math.PI / 16)), Vec.Mul(w, edge.Radius * Math.Sin(i * Math.PI / 16)))));
                }
                foreach (var p in points)
                {
                    double[] s = ToSheet(p);
                    box[0] = Math.Min(box[0], s[0]); box[1] = Math.Min(box[1], s[1]);
                    box[2] = Math.Max(box[2], s[0]); box[3] = Math.Max(box[3], s[1]);
                }
            }
            return box;
        }

        public MathTransform ModelToViewTransform
        {
            get
            {
                var view = Data;
                if (view == null) return null;
                double s = Scale;
                double[] x = view.XAxis, y = view.YAxis, n = Normal, c = Geometry.Centre;
                return new MathTransformImpl(new[]
                {
                    x[0], y[0], n[0], x[1], y[1], n[1], x[2], y[2], n[2],
                    view.X - s * Vec.Dot(c, x), view.Y - s * Vec.Dot(c, y), 0, s, 0, 0, 0,
                });
            }
        }

        public string GetOrientationName() => Data?.Orientation ?? "";
        public string GetReferencedModelName() => Data?.ModelPath ?? "";
        public ModelDoc2 ReferencedDocument => Data == null ? null : _doc.Model(Data.ModelPath);

        public string ReferencedConfiguration
        {
            get
            {
                var view = Data;
                if (view == null) return "";
                return view.Configuration.Length > 0 ? view.Configuration : _doc.Model(view.ModelPath)?.Data.Configurations.FirstOrDefault() ?? "";
            }
            set
            {
                var view = Data;
                var model = view == null ? null : _doc.Model(view.ModelPath);
                if (model == null || !model.Data.Configurations.Contains(value ?? "")) return;
                _doc.Change();
                view.Configuration = value;
            }
        }

        public int GetDisplayMode() => Data?.DisplayMode ?? 0;
        public int GetDisplayMode2() => Data?.DisplayMode ?? 0;

        /// <summary>
        /// Only mode is kept; useParent, facetted and edges are ignored in this stub, while
        /// SolidWorks applies them to the view's display.
        /// </summary>
        public bool SetDisplayMode3(bool useParent, int mode, bool facetted, bool edges)
        {
            if (Data == null) return false;
            _doc.Change();
            Data.DisplayMode = mode;
            return true;
        }

        /// <summary>
        /// Nothing changes in this stub: it only reports whether the view exists, whereas
        /// SolidWorks breaks the view's alignment with its parent.
        /// </summary>
        public bool RemoveAlignment() => Data != null;

        /// <summary>
        /// The type argument is passed on but never used as a filter, so every dependent view
        /// counts whatever its type, unlike SolidWorks, which counts only views of the asked type.
        /// </summary>
        public int GetDependentViewCount(bool recursive, int type)
        {
            var children = _doc.AllViews.Where(v => v.Parent == Name).ToList();
            return children.Count + (recursive ? children.Sum(c => _doc.View(c.Name).GetDependentViewCount(true, type)) : 0);
        }

        public object GetNextView()
        {
            var views = Sheet?.Views;
            if (views == null) return null;
            if (Data == null) return views.Count > 0 ? _doc.View(views[0].Name) : null;
            int i = views.IndexOf(Data);
            return i >= 0 && i + 1 < views.Count ? _doc.View(views[i + 1].Name) : null;
        }

        // ---- IView: what the view shows
        public object GetVisibleEntities2(Component2 component, int entityType)
        {
            if (Data == null) return null;
            var geometry = Geometry;
            string only = (component as ComponentImpl)?.Data.Name;
            IEnumerable<object> items;
            switch (entityType)
            {
                case (int)swViewEntityType_e.swViewEntityType_Edge: items = geometry.Edges.Where(e => only == null || e.Component?.Data.Name == only); break;
                case (int)swViewEntityType_e.swViewEntityType_Face: items = geometry.Faces.Where(f => only == null || f.Component?.Data.Name == only); break;
                case (int)swViewEntityType_e.swViewEntityType_Vertex: items = geometry.Vertices.Where(v => only == null || v.Component?.Data.Name == only); break;
                default: items = new object[0]; break;
            }
            return items.ToArray();
        }

        public object GetVisibleComponents()
        {
            if (Data == null || !(_doc.Model(Data.ModelPath) is AssemblyDocument assembly)) return null;
            return assembly.Data.Components.Where(c => !c.Suppressed).Select(c => (object)assembly.Wrap(c)).ToArray();
        }

        /// <summary>
        /// No annotations are inserted in this stub: any existing view gives true, while SolidWorks
        /// inserts the asked model items into the view.
        /// </summary>
        public bool ImportAnnotations(bool design, bool dimensions, bool notes, bool threads, bool hidden) => Data != null;
    }

    public partial class ViewEdge : Edge, Entity, ISheetEntity, ICurveSource
    {
        private readonly ViewImpl _view;

        public ViewEdge(ViewImpl view, int index, bool isCircle, double[] start, double[] end, double[] center, double[] axis, double radius, EdgeImpl source, ComponentImpl component)
        {
            _view = view;
            Index = index;
            IsCircle = isCircle;
            Start = start;
            End = end;
            Center = center ?? Vec.Mul(Vec.Add(start, end), 0.5);
            Axis = axis ?? Vec.Unit(Vec.Sub(end, start));
            Radius = radius;
            Source = source;
            Component = component;
        }

        public int Index { get; }
        public string Name => "Edge" + (Index + 1);
        public ViewImpl View => _view;
        public bool IsCircle { get; }
        public bool IsPoint => false;
        public double[] Start { get; }
        public double[] End { get; }
        public double[] Center { get; }
        public double[] Axis { get; }
        public double Radius { get; }
        public EdgeImpl Source { get; }
        public ComponentImpl Component { get; }
        public List<ViewFace> Faces { get; } = new List<ViewFace>();
        public double Length => IsCircle ? (Source?.Length ?? 2 * Math.PI * Radius) : Vec.Dist(Start, End);

        public object Evaluate(double t)
        {
            double[] p = Vec.Add(Start, Vec.Mul(Vec.Sub(End, Start), t));
            return new[] { p[0], p[1], p[2] };
        }

        public Body2 GetBody() => Source?.GetBody();
        public object GetCurve() => new CurveImpl(this);
        public Curve IGetCurve() => new CurveImpl(this);
        public object GetCurveParams2() => new[] { Start[0], Start[1], Start[2], End[0], End[1], End[2], 0.0, Length, 0.0, 0.0, 0.0 };
        public object GetStartVertex() => new VertexImpl(Start);
        public object GetEndVertex() => new VertexImpl(End);
        public Vertex IGetStartVertex() => new VertexImpl(Start);
        public Vertex IGetEndVertex() => new VertexImpl(End);
        public object GetTwoAdjacentFaces2() => Faces.Cast<object>().ToArray();

        public object GetComponent() => Component;
        public bool Select4(bool append, SelectData data) => _view.Document.Select(this, append, data?.Mark ?? 0);
        public bool SelectByMark(bool append, int mark) => _view.Document.Select(this, append, mark);
    }

    public partial class ViewFace : Face2, Entity
    {
        private readonly ViewImpl _view;

        public ViewFace(ViewImpl view, int index, FaceImpl source, ComponentImpl component)
        {
            _view = view;
            Index = index;
            Source = source;
            Component = component;
        }

        public int Index { get; }
        public ViewImpl View => _view;
        public FaceImpl Source { get; }
        public ComponentImpl Component { get; }

        public bool FaceInSurfaceSense() => Source.FaceInSurfaceSense();
        public double GetArea() => Source.GetArea();
        public object GetBox() => Source.GetBox();
        public object GetFeature() => Source.GetFeature();
        public object GetSurface() => Source.GetSurface();
        public object GetUVBounds() => Source.GetUVBounds();
        public object Normal => Source.Normal;

        // The face's edges as this view shows them.
        public object GetEdges() => _view.Geometry.Edges.Where(e => e.Source != null && Source.Edges.Contains(e.Source)).Cast<object>().ToArray();

        public object GetComponent() => Component;
        public bool Select4(bool append, SelectData data) => _view.Document.Select(this, append, data?.Mark ?? 0);
        public bool SelectByMark(bool append, int mark) => _view.Document.Select(this, append, mark);
    }

    public partial class ViewVertex : Vertex, Entity, ISheetEntity
    {
        private readonly ViewImpl _view;

        public ViewVertex(ViewImpl view, int index, double[] point, ComponentImpl component)
        {
            _view = view;
            Index = index;
            Point = point;
            Component = component;
        }

        public int Index { get; }
        public string Name => "Vertex" + (Index + 1);
        public double[] Point { get; }
        public ComponentImpl Component { get; }
        public ViewImpl View => _view;
        public bool IsCircle => false;
        public bool IsPoint => true;
        public double[] Start => Point;
        public double[] End => Point;
        public double[] Center => Point;
        public double[] Axis => new double[] { 0, 0, 1 };
        public double Radius => 0;

        public object GetPoint() => new[] { Point[0], Point[1], Point[2] };
        public object GetComponent() => Component;
        public bool Select4(bool append, SelectData data) => _view.Document.Select(this, append, data?.Mark ?? 0);
        public bool SelectByMark(bool append, int mark) => _view.Document.Select(this, append, mark);
    }
}
