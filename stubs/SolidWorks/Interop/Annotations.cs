// Stand-in for SolidWorks: drawing annotations. Dimensions take their value from the entities
// selected in a view (distance between parallel lines, point and centre distances, circle
// diameter or radius, angle between lines), measured in the view's plane in model units; notes,
// balloons, centre marks, centre lines, geometric tolerances and surface-finish symbols are
// placed where asked and attached to the selected entity.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.StandIn
{
    /// <summary>Anything that is one annotation of a drawing.</summary>
    internal interface IAnnotationItem
    {
        int Id { get; }
    }

    public partial class DrawingDocument
    {
        /// <summary>The selected entities of views, in selection order.</summary>
        internal List<ISheetEntity> SelectedEntities() => Selected().OfType<ISheetEntity>().ToList();

        private static string Ref(ISheetEntity e) => (e.IsPoint ? "V" : "E") + e.Name.Substring(e.IsPoint ? 6 : 4) + "@" + e.View.Name;

        internal AnnotationData Add(string kind, string prefix, string view, double x, double y, IEnumerable<ISheetEntity> attached)
        {
            var annotation = NewAnnotation(kind, prefix, view, x, y);
            annotation.Entities.AddRange(attached.Select(Ref));
            return annotation;
        }

        internal object Resolve(string reference)
        {
            string[] parts = reference.Split('@');
            if (parts.Length < 2 || FindView(parts[1]) == null || !int.TryParse(parts[0].Substring(1), out int n)) return null;
            var geometry = View(parts[1]).Geometry;
            if (parts[0][0] == 'V') return n >= 1 && n <= geometry.Vertices.Count ? geometry.Vertices[n - 1] : null;
            return n >= 1 && n <= geometry.Edges.Count ? geometry.Edges[n - 1] : null;
        }

        // ---- dimensions
        public override object AddDimension2(double x, double y, int z) => AddMeasuredDimension(x, y, -1);
        public override object AddHorizontalDimension2(double x, double y, int z) => AddMeasuredDimension(x, y, 0);
        public override object AddVerticalDimension2(double x, double y, int z) => AddMeasuredDimension(x, y, 1);

        // axis -1: the dimension the selection implies; 0: along the sheet's x; 1: along its y.
        private DisplayDimensionImpl AddMeasuredDimension(double x, double y, int axis)
        {
            var entities = SelectedEntities();
            if (entities.Count == 0 || entities.Count > 2 || entities.Any(e => e.View != entities[0].View)) return null;
            var view = entities[0].View;
            var shapes = entities.Select(e => Shape.Of(e, view)).ToList();
            var measured = axis < 0 ? Shape.Smart(shapes, view.FromSheet(x, y)) : Shape.Along(shapes, axis);
            if (measured == null) return null;
            Change();
            var annotation = Add("dimension", "RD", view.Name, x, y, entities);
            annotation.DimKind = measured.Item1;
            annotation.Value = measured.Item2;
            ClearSelection2(true);
            ItemAdded(DimensionItem, annotation.Name);
            return (DisplayDimensionImpl)Annotation(annotation.Id).GetSpecificAnnotation();
        }

        // type 3: horizontal run, 2: vertical run. The first selected entity is zero, every
        // further one gets its distance from it along the run.
        public int AddOrdinateDimension2(int type, double x, double y, int z)
        {
            var entities = SelectedEntities();
            if (entities.Count < 2 || entities.Any(e => e.View != entities[0].View) || (type != 2 && type != 3)) return 1;
            var view = entities[0].View;
            int axis = type == 3 ? 0 : 1;
            double zero = Shape.Of(entities[0], view).Reference[axis];
            Change();
            foreach (var entity in entities)
            {
                double along = Shape.Of(entity, view).Reference[axis];
                double[] at = view.ToSheet(entity.Center);
                var annotation = Add("dimension", "RD", view.Name, axis == 0 ? at[0] : x, axis == 0 ? y : at[1], new[] { entity });
                annotation.DimKind = axis == 0 ? "ordinate_h" : "ordinate_v";
                annotation.Value = Math.Abs(along - zero);
                ItemAdded(DimensionItem, annotation.Name);
            }
            ClearSelection2(true);
            return 0;
        }

        /// <summary>
        /// In this stub the callout is a plain diameter dimension with the suffix " THRU", whatever
        /// the hole's depth. In SolidWorks, a hole callout takes its text from the hole feature,
        /// depth included.
        /// </summary>
        public DisplayDimension IAddHoleCallout2(double x, double y, double z)
        {
            var entities = SelectedEntities();
            if (entities.Count != 1 || !entities[0].IsCircle) return null;
            var view = entities[0].View;
            Change();
            var annotation = Add("dimension", "RD", view.Name, x, y, entities);
            annotation.DimKind = "diameter";
            annotation.Value = 2 * entities[0].Radius;
            // Every callout gets " THRU" as its suffix here. SolidWorks writes a blind hole's
            // depth instead.
            annotation.Texts[6] = " THRU";
            ClearSelection2(true);
            ItemAdded(DimensionItem, annotation.Name);
            return (DisplayDimensionImpl)Annotation(annotation.Id).GetSpecificAnnotation();
        }

        // Auto-dimensioning and model-item import: the stand-in's models carry no dimensions
        // marked for drawings, so there is nothing to bring in.
        public int AutoDimension(int entities, int horizontalScheme, int horizontalPlacement, int verticalScheme, int verticalPlacement) => 1;
        public object InsertModelAnnotations3(int source, int types, bool allViews, bool duplicates, bool hidden, bool usePlacement) => new object[0];

        // Lines up the selected dimensions of each view in rows and columns outside its outline,
        // shortest nearest, spaced by the given gap.
        public override bool AlignDimensions(int how, double gap)
        {
            var chosen = Selected().OfType<AnnotationImpl>().Select(a => a.Data).Where(a => a?.Kind == "dimension" && FindView(a.View) != null).ToList();
            // The how argument is never read: every call lays the dimensions out in rings around
            // the outline. SolidWorks arranges them according to the alignment type passed in.
            if (chosen.Count < 2 || gap <= 0) return false;
            Change();
            foreach (var group in chosen.GroupBy(a => a.View))
            {
                var view = View(group.Key);
                var outline = (double[])view.GetOutline();
                var data = view.Data;
                foreach (var side in group.GroupBy(a => Math.Abs(a.Y) >= Math.Abs(a.X) ? (a.Y >= 0 ? 0 : 1) : (a.X < 0 ? 2 : 3)))
                {
                    int ring = 0;
                    foreach (var a in side.OrderBy(a => a.Value))
                    {
                        ring++;
                        var p = AbsolutePosition(a);
                        switch (side.Key)
                        {
                            case 0: SetAbsolutePosition(a, p[0], outline[3] + gap * ring); break;
                            case 1: SetAbsolutePosition(a, p[0], outline[1] - gap * ring); break;
                            case 2: SetAbsolutePosition(a, outline[0] - gap * ring, p[1]); break;
                            default: SetAbsolutePosition(a, outline[2] + gap * ring, p[1]); break;
                        }
                    }
                }
            }
            return true;
        }

        // ---- notes and symbols
        private double[] DefaultPosition(IEnumerable<ISheetEntity> attached)
        {
            var first = attached.FirstOrDefault();
            if (first != null) return first.View.ToSheet(first.Center);
            var view = FindView(ActiveViewName);
            return view != null ? new[] { view.X, view.Y } : new[] { CurrentSheet.Width / 2, CurrentSheet.Height / 2 };
        }

        public override object InsertNote(string text)
        {
            var attached = SelectedEntities().Take(1).ToList();
            string view = attached.FirstOrDefault()?.View.Name ?? ActiveViewName;
            var at = DefaultPosition(attached);
            Change();
            var annotation = Add("note", "DetailItem", view, at[0], at[1], attached);
            annotation.Text = text ?? "";
            ClearSelection2(true);
            ItemAdded(NoteItem, annotation.Name);
            return Annotation(annotation.Id).GetSpecificAnnotation();
        }

        public override Gtol IInsertGtol()
        {
            var attached = SelectedEntities().Take(1).ToList();
            var at = DefaultPosition(attached);
            Change();
            var annotation = Add("gtol", "DetailItem", attached.FirstOrDefault()?.View.Name ?? ActiveViewName, at[0], at[1], attached);
            annotation.Text = "";
            ClearSelection2(true);
            ItemAdded(AnnotationItem, annotation.Name);
            return (Gtol)Annotation(annotation.Id).GetSpecificAnnotation();
        }

        public override SFSymbol InsertSurfaceFinishSymbol3(int symbol, int leaderType, double x, double y, double z, int lay, int arrow, string machining, string other, string production, string sampling, string maxRoughness, string minRoughness, string spacing)
        {
            var attached = leaderType > 0 ? SelectedEntities().Take(1).ToList() : new List<ISheetEntity>();
            Change();
            var annotation = Add("sfsymbol", "DetailItem", attached.FirstOrDefault()?.View.Name ?? ActiveViewName, x, y, attached);
            // Only maxRoughness is kept, as the symbol's text. The symbol, lay, machining,
            // production, sampling, minimum roughness and spacing arguments are dropped, whereas
            // SolidWorks stores each of them on the symbol.
            annotation.Text = maxRoughness ?? "";
            ClearSelection2(true);
            ItemAdded(AnnotationItem, annotation.Name);
            return (SFSymbol)Annotation(annotation.Id).GetSpecificAnnotation();
        }

        public override BalloonOptions CreateBalloonOptions() => new BalloonOptionsImpl();

        public override Note InsertBOMBalloon2(BalloonOptions options)
        {
            var attached = SelectedEntities().Take(1).ToList();
            if (attached.Count == 0) return null;
            var at = DefaultPosition(attached);
            Change();
            var annotation = Add("note", "DetailItem", attached[0].View.Name, at[0] + 0.01, at[1] + 0.01, attached);
            annotation.DimKind = "balloon";
            annotation.Text = options?.UpperTextContent == (int)swBalloonTextContent_e.swBalloonTextCustom && !string.IsNullOrEmpty(options.UpperText)
                ? options.UpperText : BomItemOf(attached[0]);
            ClearSelection2(true);
            ItemAdded(NoteItem, annotation.Name);
            return (Note)Annotation(annotation.Id).GetSpecificAnnotation();
        }

        // The item number of the entity's part in the view's bill of materials (parts in order).
        private string BomItemOf(ISheetEntity entity)
        {
            var model = Model(entity.View.Data.ModelPath) as AssemblyDocument;
            string path = (entity as ViewEdge)?.Component?.Data.Path ?? (entity as ViewVertex)?.Component?.Data.Path;
            if (model == null || path == null) return "1";
            var parts = model.Data.Components.Where(c => !c.Suppressed).Select(c => c.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return (parts.FindIndex(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)) + 1).ToString(CultureInfo.InvariantCulture);
        }

        // Centre marks on the selected circles, or on every circle seen face-on in the selected view.
        public CenterMark InsertCenterMark2(int style, bool propagate)
        {
            var circles = SelectedEntities().Where(e => e.IsCircle).ToList();
            if (circles.Count == 0)
            {
                var view = Selected().OfType<ViewImpl>().FirstOrDefault(v => v.Data != null);
                if (view != null) circles = view.Geometry.Edges.Where(e => e.IsCircle).Cast<ISheetEntity>().ToList();
            }
            circles = circles.Where(c => Math.Abs(Vec.Dot(c.Axis, c.View.Normal)) > 0.95).ToList();
            if (circles.Count == 0) return null;
            Change();
            var first = AddCenterMarks(circles).FirstOrDefault();
            ClearSelection2(true);
            return first == null ? null : (CenterMark)Annotation(first.Id).GetSpecificAnnotation();
        }

        internal List<AnnotationData> AddCenterMarks(IEnumerable<ISheetEntity> circles)
        {
            var added = new List<AnnotationData>();
            foreach (var circle in circles)
            {
                var view = circle.View;
                double[] at = view.ToSheet(circle.Center);
                bool marked = AllAnnotations.Any(a => a.Kind == "centermark" && a.View == view.Name
                    && Math.Abs(AbsolutePosition(a)[0] - at[0]) < 1e-6 && Math.Abs(AbsolutePosition(a)[1] - at[1]) < 1e-6);
                if (marked) continue;
                var annotation = Add("centermark", "DetailItem", view.Name, at[0], at[1], new[] { circle });
                added.Add(annotation);
                ItemAdded(AnnotationItem, annotation.Name);
            }
            return added;
        }

        // A centre line between two selected lines, or along every cylinder the selected view sees
        // from the side.
        public bool InsertCenterLine()
        {
            var lines = SelectedEntities().Where(e => !e.IsCircle && !e.IsPoint).ToList();
            var added = new List<AnnotationData>();
            if (lines.Count == 2 && lines[0].View == lines[1].View)
            {
                Change();
                var view = lines[0].View;
                double[] mid = view.ToSheet(Vec.Mul(Vec.Add(Vec.Add(lines[0].Start, lines[0].End), Vec.Add(lines[1].Start, lines[1].End)), 0.25));
                added.Add(Add("centerline", "DetailItem", view.Name, mid[0], mid[1], lines));
            }
            else if (Selected().OfType<ViewImpl>().FirstOrDefault(v => v.Data != null) is ViewImpl view)
            {
                var axes = new List<double[]>();
                foreach (var circle in view.Geometry.Edges.Where(e => e.IsCircle && Math.Abs(Vec.Dot(e.Axis, view.Normal)) < 0.05))
                {
                    double[] c = view.Project(circle.Center);
                    double[] d = view.Project(circle.Axis);
                    // One line per axis: circles on the same axis line share it.
                    if (axes.Any(a => Math.Abs((c[0] - a[0]) * d[1] - (c[1] - a[1]) * d[0]) < 1e-6)) continue;
                    if (added.Count == 0) Change();
                    axes.Add(c);
                    double[] at = view.ToSheet(circle.Center);
                    added.Add(Add("centerline", "DetailItem", view.Name, at[0], at[1], new[] { (ISheetEntity)circle }));
                }
            }
            foreach (var a in added) ItemAdded(AnnotationItem, a.Name);
            ClearSelection2(true);
            return added.Count > 0;
        }

        // ---- walking the annotations
        public override object GetFirstAnnotation2()
        {
            var first = AllAnnotations.FirstOrDefault();
            return first == null ? null : Annotation(first.Id);
        }

        internal AnnotationImpl NextAnnotation(int id)
        {
            var all = AllAnnotations.ToList();
            int i = all.FindIndex(a => a.Id == id);
            return i >= 0 && i + 1 < all.Count ? Annotation(all[i + 1].Id) : null;
        }
    }

    /// <summary>An entity as the view shows it, in the view's plane and model units.</summary>
    internal class Shape
    {
        public string Kind;            // point, line, circle
        public double[] A, B, C;       // line ends, centre (or point)
        public double R;
        public bool Full;

        public double[] Reference => Kind == "line" ? new[] { (A[0] + B[0]) / 2, (A[1] + B[1]) / 2 } : C;

        public static Shape Of(ISheetEntity e, ViewImpl view)
        {
            if (e.IsPoint) return new Shape { Kind = "point", C = view.Project(e.Start) };
            if (e.IsCircle)
            {
                double along = Math.Abs(Vec.Dot(e.Axis, view.Normal));
                if (along < 0.05)
                {
                    // Seen edge-on a circle is a line one diameter long.
                    double[] d = Vec.Mul(Vec.Unit(Vec.Cross(e.Axis, view.Normal)), e.Radius);
                    return new Shape { Kind = "line", A = view.Project(Vec.Sub(e.Center, d)), B = view.Project(Vec.Add(e.Center, d)), C = view.Project(e.Center) };
                }
                return new Shape { Kind = "circle", C = view.Project(e.Center), R = e.Radius, Full = Vec.Dist(e.Start, e.End) < 1e-9 };
            }
            var a = view.Project(e.Start);
            var b = view.Project(e.End);
            return new Shape { Kind = "line", A = a, B = b, C = new[] { (a[0] + b[0]) / 2, (a[1] + b[1]) / 2 } };
        }

        private double[] Direction
        {
            get
            {
                double dx = B[0] - A[0], dy = B[1] - A[1], l = Math.Sqrt(dx * dx + dy * dy);
                return new[] { dx / l, dy / l };
            }
        }

        private static double Distance(double[] p, double[] q) => Math.Sqrt((p[0] - q[0]) * (p[0] - q[0]) + (p[1] - q[1]) * (p[1] - q[1]));

        private static double ToLine(double[] p, Shape line)
        {
            var d = line.Direction;
            return Math.Abs((p[0] - line.A[0]) * d[1] - (p[1] - line.A[1]) * d[0]);
        }

        /// <summary>What a smart dimension on these shapes measures: kind and value (metres or
        /// radians). text is where the dimension text goes, in the same plane.</summary>
        public static Tuple<string, double> Smart(List<Shape> s, double[] text)
        {
            if (s.Count == 1)
            {
                if (s[0].Kind == "circle") return s[0].Full ? Tuple.Create("diameter", 2 * s[0].R) : Tuple.Create("radius", s[0].R);
                if (s[0].Kind == "line") return Tuple.Create("linear", Distance(s[0].A, s[0].B));
                return null;
            }
            Shape a = s[0], b = s[1];
            if (a.Kind == "line" && b.Kind == "line")
            {
                double[] da = a.Direction, db = b.Direction;
                double cross = da[0] * db[1] - da[1] * db[0];
                if (Math.Abs(cross) <= 0.05) return Tuple.Create("linear", ToLine(b.C, a));
                // The angle of the sector between the two lines in which the text sits.
                double t = ((b.A[0] - a.A[0]) * db[1] - (b.A[1] - a.A[1]) * db[0]) / cross;
                double[] corner = { a.A[0] + t * da[0], a.A[1] + t * da[1] };
                double[] toText = { text[0] - corner[0], text[1] - corner[1] };
                if (da[0] * toText[0] + da[1] * toText[1] < 0) da = new[] { -da[0], -da[1] };
                if (db[0] * toText[0] + db[1] * toText[1] < 0) db = new[] { -db[0], -db[1] };
                return Tuple.Create("angular", Math.Acos(Math.Max(-1, Math.Min(1, da[0] * db[0] + da[1] * db[1]))));
            }
            if (a.Kind == "line") return Tuple.Create("linear", ToLine(b.C, a));
            if (b.Kind == "line") return Tuple.Create("linear", ToLine(a.C, b));
            return Tuple.Create("linear", Distance(a.C, b.C));
        }

        /// <summary>A dimension along one axis of the sheet (0 = x, 1 = y).</summary>
        public static Tuple<string, double> Along(List<Shape> s, int axis)
        {
            if (s.Count == 1)
            {
                if (s[0].Kind == "circle") return Tuple.Create("linear", 2 * s[0].R);
                if (s[0].Kind == "line") return Tuple.Create("linear", Math.Abs(s[0].B[axis] - s[0].A[axis]));
                return null;
            }
            return Tuple.Create("linear", Math.Abs(s[1].Reference[axis] - s[0].Reference[axis]));
        }
    }

    public partial class AnnotationImpl : Annotation, IAnnotationItem
    {
        private readonly DrawingDocument _doc;
        private object _specific;

        public AnnotationImpl(DrawingDocument doc, int id)
        {
            _doc = doc;
            Id = id;
        }

        public int Id { get; }
        public AnnotationData Data => _doc.FindAnnotation(Id);
        public DrawingDocument Document => _doc;

        int IAnnotation.GetType()
        {
            switch (Data?.Kind)
            {
                case "dimension": return (int)swAnnotationType_e.swDisplayDimension;
                case "note": return (int)swAnnotationType_e.swNote;
                case "gtol": return (int)swAnnotationType_e.swGTol;
                case "sfsymbol": return (int)swAnnotationType_e.swSFSymbol;
                case "centermark": return (int)swAnnotationType_e.swCenterMarkSym;
                case "centerline": return (int)swAnnotationType_e.swCenterLine;
                case "datumorigin": return (int)swAnnotationType_e.swDatumOrigin;
                case "table": return (int)swAnnotationType_e.swTableAnnotation;
                default: return 0;
            }
        }

        public object GetSpecificAnnotation()
        {
            if (_specific != null || Data == null) return _specific;
            switch (Data.Kind)
            {
                case "dimension": _specific = new DisplayDimensionImpl(this); break;
                case "note": _specific = new NoteImpl(this); break;
                case "gtol": _specific = new GtolImpl(this); break;
                case "sfsymbol": _specific = new SFSymbolImpl(this); break;
                case "centermark": _specific = new CenterMarkImpl(this); break;
                case "datumorigin": _specific = new DatumOriginImpl(this); break;
                case "table": _specific = new TableImpl(this); break;
                default: _specific = this; break;
            }
            return _specific;
        }

        public object GetAttachedEntities() => Data?.Entities.Select(_doc.Resolve).Where(e => e != null).ToArray();
        public object GetAttachedEntities2() => GetAttachedEntities();
        public object GetAttachedEntities3() => GetAttachedEntities();

        public int GetLeaderCount()
        {
            var a = Data;
            return a != null && a.Entities.Count > 0 && a.Kind != "dimension" && a.Kind != "centermark" && a.Kind != "centerline" ? 1 : 0;
        }

        public string GetName() => Data?.Name ?? "";
        public object GetNext() => _doc.NextAnnotation(Id);

        public object GetPosition()
        {
            var a = Data;
            if (a == null) return null;
            var p = _doc.AbsolutePosition(a);
            return new[] { p[0], p[1], 0.0 };
        }

        public bool SetPosition(double x, double y, int z) => SetPosition2(x, y, z);

        public bool SetPosition2(double x, double y, object z)
        {
            var a = Data;
            if (a == null) return false;
            _doc.Change();
            _doc.SetAbsolutePosition(a, x, y);
            return true;
        }

        public object GetTextFormat(int index) => Data == null ? null : new TextFormatImpl { CharHeight = Data.CharHeight };

        public bool SetTextFormat(int index, bool useDocument, ITextFormat format)
        {
            if (Data == null || format == null || format.CharHeight <= 0) return false;
            _doc.Change();
            Data.CharHeight = format.CharHeight;
            return true;
        }

        public bool Select3(bool append, object data) => Data != null && _doc.Select(this, append, (data as SelectData)?.Mark ?? 0);
        /// <summary>
        /// No leader setting is stored; the result only says whether the annotation still exists.
        /// SolidWorks changes the annotation's leader with this call.
        /// </summary>
        public bool SetLeader3(int style, int side, bool smart, bool perpendicular, bool multiJog, bool underline) => Data != null;

        public int Visible
        {
            get => Data?.Visible ?? 0;
            set
            {
                if (Data == null) return;
                _doc.Change();
                Data.Visible = value;
            }
        }
    }

    public partial class TextFormatImpl : TextFormat
    {
        public double CharHeight { get; set; }
    }

    public partial class DisplayDimensionImpl : DisplayDimension, IAnnotationItem
    {
        private readonly AnnotationImpl _annotation;
        private DimensionImpl _dimension;

        public DisplayDimensionImpl(AnnotationImpl annotation) { _annotation = annotation; }

        public int Id => _annotation.Id;
        internal AnnotationData Data => _annotation.Data;

        public object GetAnnotation() => _annotation;
        public object GetDimension() => IGetDimension();
        public Dimension GetDimension2(int index) => IGetDimension();
        public Dimension IGetDimension() => Data == null ? null : _dimension ?? (_dimension = new DimensionImpl(this));

        public DisplayDimension GetNext5()
        {
            var a = Data;
            var view = a == null ? null : _annotation.Document.View(a.View ?? _annotation.Document.State.ActiveSheet);
            var dims = view == null ? new List<DisplayDimensionImpl>() : view.DisplayDimensions();
            int i = dims.FindIndex(d => d.Id == Id);
            return i >= 0 && i + 1 < dims.Count ? dims[i + 1] : null;
        }

        public int Type2
        {
            get
            {
                switch (Data?.DimKind)
                {
                    case "ordinate_h": return (int)swDimensionType_e.swHorOrdinateDimension;
                    case "ordinate_v": return (int)swDimensionType_e.swVertOrdinateDimension;
                    case "angular": return (int)swDimensionType_e.swAngularDimension;
                    case "radius": return (int)swDimensionType_e.swRadialDimension;
                    case "diameter": return (int)swDimensionType_e.swDiameterDimension;
                    default: return (int)swDimensionType_e.swLinearDimension;
                }
            }
        }

        /// <summary>The value as SolidWorks writes it: millimetres, degrees, with Ø or R.</summary>
        public string ValueText
        {
            get
            {
                var a = Data;
                if (a == null) return "";
                if (a.DimKind == "angular") return (a.Value * 180 / Math.PI).ToString("0.##", CultureInfo.InvariantCulture) + "°";
                string mm = (a.Value * 1000).ToString("0.##", CultureInfo.InvariantCulture);
                return a.DimKind == "diameter" ? "<MOD-DIAM>" + mm : a.DimKind == "radius" ? "R" + mm : mm;
            }
        }

        // 0 and 1: the whole text; 2 prefix; 3 above; 4 the value; 5 and 6 suffix; 7 below.
        private static int Part(int part) => part == 5 ? 6 : part == 1 ? 0 : part;

        public string GetText(int part)
        {
            var a = Data;
            if (a == null) return "";
            part = Part(part);
            if (part == (int)swDimensionTextParts_e.swDimensionTextCalculatedValue) return ValueText;
            if (a.Texts.TryGetValue(part, out var text)) return text;
            if (part != 0) return "";
            string all = (a.Texts.TryGetValue(2, out var prefix) ? prefix : "") + ValueText + (a.Texts.TryGetValue(6, out var suffix) ? suffix : "");
            return a.Parenthesis ? "(" + all + ")" : all;
        }

        public void SetText(int part, string text)
        {
            var a = Data;
            part = Part(part);
            if (a == null || part == (int)swDimensionTextParts_e.swDimensionTextCalculatedValue) return;
            _annotation.Document.Change();
            a.Texts[part] = text ?? "";
        }

        public bool ShowParenthesis
        {
            get => Data?.Parenthesis ?? false;
            set
            {
                if (Data == null) return;
                _annotation.Document.Change();
                Data.Parenthesis = value;
            }
        }
    }

    public partial class DimensionImpl : Dimension
    {
        private readonly DisplayDimensionImpl _display;
        public DimensionImpl(DisplayDimensionImpl display) { _display = display; }

        private AnnotationData Data => _display.Data;
        private bool Angular => Data?.DimKind == "angular";

        // Drawing dimensions are driven by the model.
        public int DrivenState => (int)swDimensionDrivenState_e.swDimensionDriven;
        /// <summary>
        /// Setting Name does nothing in this stub, whereas in SolidWorks it renames the dimension.
        /// </summary>
        public string Name { get => Data?.Name ?? ""; set { } }
        public string FullName => Data == null ? "" : Data.Name + "@" + (Data.View ?? "");
        public double SystemValue => Data?.Value ?? 0;
        public double Value => Angular ? SystemValue * 180 / Math.PI : SystemValue * 1000;
        public object GetSystemValue3(int option, object configurations) => new[] { SystemValue };
        /// <summary>
        /// The value passed in is never stored, so the dimension keeps its measured value. In
        /// SolidWorks this call sets the dimension's value.
        /// </summary>
        public int SetSystemValue3(double value, int option, object configurations) => 1;
        public DimensionTolerance Tolerance => Data == null ? null : new ToleranceImpl(_display);

        int IDimension.GetType() => Angular ? (int)swDimensionParamType_e.swDimensionParamTypeDoubleAngular : (int)swDimensionParamType_e.swDimensionParamTypeDoubleLinear;
    }

    public partial class ToleranceImpl : DimensionTolerance
    {
        private readonly DisplayDimensionImpl _display;
        public ToleranceImpl(DisplayDimensionImpl display) { _display = display; }
        private AnnotationData Data => _display.Data;

        public int Type
        {
            get => Data?.TolType ?? (int)swTolType_e.swTolNONE;
            set
            {
                if (Data == null) return;
                ((AnnotationImpl)_display.GetAnnotation()).Document.Change();
                Data.TolType = value;
            }
        }

        public bool SetValues(double min, double max)
        {
            if (Data == null) return false;
            ((AnnotationImpl)_display.GetAnnotation()).Document.Change();
            Data.TolMax = max;
            Data.TolMin = min;
            return true;
        }

        public bool GetMaxValue2(out double value) { value = Data?.TolMax ?? 0; return Data != null; }
        public bool GetMinValue2(out double value) { value = Data?.TolMin ?? 0; return Data != null; }
        /// <summary>
        /// Both fit values are always empty here, even when Type has been set to a fit tolerance.
        /// SolidWorks returns the hole and shaft fit classes set on the tolerance.
        /// </summary>
        public string GetHoleFitValue() => "";
        public string GetShaftFitValue() => "";
    }

    public partial class NoteImpl : Note, IAnnotationItem
    {
        private readonly AnnotationImpl _annotation;
        public NoteImpl(AnnotationImpl annotation) { _annotation = annotation; }

        public int Id => _annotation.Id;
        public object GetAnnotation() => _annotation;
        public Annotation IGetAnnotation() => _annotation;
        public string GetText() => _annotation.Data?.Text ?? "";
        public string PropertyLinkedText => GetText();
        /// <summary>
        /// Justification is not stored; the call only reports whether the note still exists.
        /// SolidWorks changes the note's text justification.
        /// </summary>
        public bool SetTextJustification(int justification) => _annotation.Data != null;

        public bool SetBalloon(int style, int size)
        {
            // Style and size are ignored, and the note is only marked as a balloon. SolidWorks
            // applies the given balloon style and size.
            if (_annotation.Data == null) return false;
            _annotation.Document.Change();
            _annotation.Data.DimKind = "balloon";
            return true;
        }

        public bool SetBomBalloonText(int upperType, string upperText, int lowerType, string lowerText)
        {
            // Only the upper text is kept. The text types and the lower text are dropped, whereas
            // SolidWorks sets both the upper and lower balloon texts.
            if (_annotation.Data == null) return false;
            _annotation.Document.Change();
            _annotation.Data.Text = upperText ?? "";
            return true;
        }
    }

    public partial class GtolImpl : Gtol, IAnnotationItem
    {
        private readonly AnnotationImpl _annotation;
        public GtolImpl(AnnotationImpl annotation) { _annotation = annotation; }

        public int Id => _annotation.Id;
        public Annotation IGetAnnotation() => _annotation;

        // The frame as text: |symbol|tolerance|datums|.
        public string[] GetTextAll() => (_annotation.Data?.Text ?? "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

        public bool SetFrameSymbols2(int frame, string symbol, bool diameter, string symbol2, bool diameter2, string materialCondition, string materialCondition2, string datum1, string datum2)
        {
            // The material conditions and the datum arguments are dropped; only the symbol and the
            // diameter flag reach the frame. SolidWorks stores them on the frame.
            var a = _annotation.Data;
            if (a == null) return false;
            _annotation.Document.Change();
            a.Texts[frame * 10] = symbol ?? "";
            a.Texts[frame * 10 + 1] = diameter ? "<MOD-DIAM>" : "";
            a.Text = Frames(a);
            return true;
        }

        public bool SetFrameValues2(int frame, string tolerance1, string tolerance2, string datum1, string datum2, string datum3)
        {
            var a = _annotation.Data;
            if (a == null) return false;
            _annotation.Document.Change();
            a.Texts[frame * 10 + 2] = tolerance1 ?? "";
            a.Texts[frame * 10 + 3] = string.Join("|", new[] { datum1, datum2, datum3 }.Where(d => !string.IsNullOrEmpty(d)));
            a.Text = Frames(a);
            return true;
        }

        private static string Frames(AnnotationData a)
        {
            string Part(int key) => a.Texts.TryGetValue(key, out var t) ? t : "";
            return string.Join("\n", a.Texts.Keys.Select(k => k / 10).Distinct().OrderBy(f => f).Select(f =>
                "|" + Part(f * 10) + "|" + Part(f * 10 + 1) + Part(f * 10 + 2) + "|" + (Part(f * 10 + 3).Length > 0 ? Part(f * 10 + 3) + "|" : "")));
        }
    }

    public partial class SFSymbolImpl : SFSymbol, IAnnotationItem
    {
        private readonly AnnotationImpl _annotation;
        public SFSymbolImpl(AnnotationImpl annotation) { _annotation = annotation; }

        public int Id => _annotation.Id;
        public string Symbol => "Ra " + (_annotation.Data?.Text ?? "");

        public double MaxRoughness => double.TryParse(_annotation.Data?.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double r) ? r : 0;
    }

    public partial class CenterMarkImpl : CenterMark, IAnnotationItem
    {
        private readonly AnnotationImpl _annotation;
        public CenterMarkImpl(AnnotationImpl annotation) { _annotation = annotation; }
        public int Id => _annotation.Id;
    }

    public partial class DatumOriginImpl : DatumOrigin, IAnnotationItem
    {
        private readonly AnnotationImpl _annotation;
        public DatumOriginImpl(AnnotationImpl annotation) { _annotation = annotation; }
        public int Id => _annotation.Id;

        public HoleTable Table
        {
            get
            {
                var a = _annotation.Data;
                var table = a == null ? null : _annotation.Document.FindAnnotation(a.Table);
                return table == null ? null : ((TableImpl)_annotation.Document.Annotation(table.Id).GetSpecificAnnotation()).HoleTable;
            }
        }
    }

    public partial class BalloonOptionsImpl : BalloonOptions
    {
        public string LowerText { get; set; } = "";
        public int LowerTextContent { get; set; }
        public bool ShowQuantity { get; set; }
        public int Size { get; set; }
        public int Style { get; set; } = (int)swBalloonStyle_e.swBS_Circular;
        public string UpperText { get; set; } = "";
        public int UpperTextContent { get; set; }
    }

    public partial class ViewImpl
    {
        // The view's own annotations (the sheet's, for the sheet), tables apart.
        internal List<AnnotationData> OwnAnnotations()
        {
            var sheet = Sheet;
            if (sheet == null) return new List<AnnotationData>();
            string owner = Data == null ? null : Name;
            return sheet.Annotations.Where(a => a.View == owner).ToList();
        }

        public object GetAnnotations() => OwnAnnotations().Where(a => a.Kind != "table").Select(a => (object)_doc.Annotation(a.Id)).ToArray();

        public object GetAnnotationsByType(int type) =>
            OwnAnnotations().Select(a => _doc.Annotation(a.Id)).Where(a => ((IAnnotation)a).GetType() == type).Cast<object>().ToArray();

        internal List<DisplayDimensionImpl> DisplayDimensions() =>
            OwnAnnotations().Where(a => a.Kind == "dimension").Select(a => (DisplayDimensionImpl)_doc.Annotation(a.Id).GetSpecificAnnotation()).ToList();

        public object GetDisplayDimensions() => DisplayDimensions().Cast<object>().ToArray();
        public DisplayDimension GetFirstDisplayDimension5() => DisplayDimensions().FirstOrDefault();
        public object GetNotes() => OwnAnnotations().Where(a => a.Kind == "note").Select(a => _doc.Annotation(a.Id).GetSpecificAnnotation()).ToArray();

        public object GetTableAnnotations() => OwnAnnotations().Where(a => a.Kind == "table").Select(a => _doc.Annotation(a.Id).GetSpecificAnnotation()).ToArray();
        public int GetTableAnnotationCount() => OwnAnnotations().Count(a => a.Kind == "table");

        // Centre marks on every hole the view sees round.
        public bool AutoInsertCenterMarks2(int kinds, int options, bool a, bool b, bool c, int d, int e, bool f, bool g, int h)
        {
            if (Data == null) return false;
            // Every option argument is ignored, so marks go on each full circle seen face-on.
            // SolidWorks chooses holes, fillets or slots, and the mark style, from these options.
            var circles = Geometry.Edges.Where(x => x.IsCircle && Vec.Dist(x.Start, x.End) < 1e-9 && Math.Abs(Vec.Dot(x.Axis, Normal)) > 0.95).Cast<ISheetEntity>().ToList();
            if (circles.Count == 0) return false;
            _doc.Change();
            return _doc.AddCenterMarks(circles).Count > 0;
        }
    }
}
