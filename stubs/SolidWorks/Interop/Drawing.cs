// Stand-in for SolidWorks: drawing documents. A drawing holds sheets (size, scale, projection),
// views of a part or assembly, and annotations (dimensions measured from the selected view
// entities, notes, symbols, tables). Its state is plain data kept in DocumentData.Drawing when the
// drawing changes or is saved, so undo and a saved .slddrw bring it back. The drawing raises the
// events SolidWorks' DrawingDoc raises: file save, destroy, item added and item deleted.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.StandIn
{
    /// <summary>Everything a drawing holds, as it is saved.</summary>
    public partial class DrawingData
    {
        public List<SheetData> Sheets { get; set; } = new List<SheetData>();
        public string ActiveSheet { get; set; }
        public int LastView { get; set; }
        public int LastItem { get; set; }
    }

    public partial class SheetData
    {
        public string Name { get; set; }
        public int PaperSize { get; set; } = (int)swDwgPaperSizes_e.swDwgPaperA3size;
        public double Width { get; set; } = 0.420;
        public double Height { get; set; } = 0.297;
        public double ScaleNum { get; set; } = 1;
        public double ScaleDen { get; set; } = 1;
        public bool FirstAngle { get; set; }
        public string Template { get; set; } = "";
        public List<ViewData> Views { get; set; } = new List<ViewData>();
        public List<AnnotationData> Annotations { get; set; } = new List<AnnotationData>();
    }

    public partial class ViewData
    {
        public string Name { get; set; }
        public int Type { get; set; }                  // 7 named view, 4 projected view
        public string Orientation { get; set; }        // *Front, *Top, ... (projected views: computed)
        public string ModelPath { get; set; }
        public string Configuration { get; set; } = "";
        public double[] XAxis { get; set; }            // sheet x axis in model space
        public double[] YAxis { get; set; }            // sheet y axis in model space
        public double X { get; set; }                  // centre of the view on the sheet, metres
        public double Y { get; set; }
        public double ScaleNum { get; set; } = 1;
        public double ScaleDen { get; set; } = 1;
        public bool UseSheetScale { get; set; } = true;
        public int DisplayMode { get; set; } = 2;
        public string Parent { get; set; }
    }

    /// <summary>One annotation: a dimension, note, symbol or table.</summary>
    public partial class AnnotationData
    {
        public int Id { get; set; }
        public string Kind { get; set; }               // dimension, note, gtol, sfsymbol, centermark, centerline, datumorigin, table
        public string Name { get; set; }
        public string View { get; set; }               // owning view, null on the sheet
        public double X { get; set; }                  // view annotations: offset from the view's centre
        public double Y { get; set; }
        public string Text { get; set; }
        public double CharHeight { get; set; } = 0.0035;
        public int Visible { get; set; } = 1;
        public List<string> Entities { get; set; } = new List<string>();   // "E3" edge, "V2" vertex, "F1" face of the view

        // dimensions
        public string DimKind { get; set; }            // linear, angular, diameter, radius, ordinate_h, ordinate_v
        public double Value { get; set; }              // metres or radians
        public Dictionary<int, string> Texts { get; set; } = new Dictionary<int, string>();
        public bool Parenthesis { get; set; }
        public int TolType { get; set; } = (int)swTolType_e.swTolNONE;
        public double TolMax { get; set; }
        public double TolMin { get; set; }

        // tables
        public int TableType { get; set; }
        public List<List<string>> Cells { get; set; }
        public string Title { get; set; }
        public bool TitleVisible { get; set; }
        public int TagStyle { get; set; } = 2;
        public string StartingValue { get; set; } = "1";
        public bool CombineSameSize { get; set; }
        public double[] Origin { get; set; }           // hole tables: the datum point, model metres
        public int Table { get; set; }                 // datum origins: their table
    }

    public partial class SldWorksApp
    {
        static SldWorksApp()
        {
            CreateDrawing = (app, title, data) => new DrawingDocument(app, title, data);
        }
    }

    public partial class DrawingDocument : ModelDocBase, DrawingDoc, IClosingDocument, ISavingDocument, ISheetSized
    {
        // Entity types the add/delete notifications carry.
        public const int ViewItem = 12, DimensionItem = 14, NoteItem = 15, AnnotationItem = 16;

        private static readonly Dictionary<int, double[]> PaperSizes = new Dictionary<int, double[]>
        {
            [(int)swDwgPaperSizes_e.swDwgPaperA0size] = new[] { 1.189, 0.841 },
            [(int)swDwgPaperSizes_e.swDwgPaperA1size] = new[] { 0.841, 0.594 },
            [(int)swDwgPaperSizes_e.swDwgPaperA2size] = new[] { 0.594, 0.420 },
            [(int)swDwgPaperSizes_e.swDwgPaperA3size] = new[] { 0.420, 0.297 },
            [(int)swDwgPaperSizes_e.swDwgPaperA4size] = new[] { 0.297, 0.210 },
            [(int)swDwgPaperSizes_e.swDwgPaperAsize] = new[] { 0.2794, 0.2159 },
            [(int)swDwgPaperSizes_e.swDwgPaperBsize] = new[] { 0.4318, 0.2794 },
            [(int)swDwgPaperSizes_e.swDwgPaperCsize] = new[] { 0.5588, 0.4318 },
            [(int)swDwgPaperSizes_e.swDwgPaperDsize] = new[] { 0.8636, 0.5588 },
        };

        private readonly Dictionary<string, ViewImpl> _viewObjects = new Dictionary<string, ViewImpl>();
        private readonly Dictionary<int, AnnotationImpl> _annotationObjects = new Dictionary<int, AnnotationImpl>();
        private readonly Dictionary<string, ModelDocBase> _models = new Dictionary<string, ModelDocBase>(StringComparer.OrdinalIgnoreCase);
        private string _activeView = "";

        public DrawingDocument(SldWorksApp app, string title, DocumentData data) : base(app, title, data)
        {
            data.Type = "drawing";
            Load();
        }

        public DrawingData State { get; private set; }
        public override int DocumentType => (int)swDocumentTypes_e.swDocDRAWING;

        public event DDrawingDocEvents_FileSaveNotifyEventHandler FileSaveNotify;
        public event DDrawingDocEvents_DestroyNotify2EventHandler DestroyNotify2;
        public event DDrawingDocEvents_AddItemNotifyEventHandler AddItemNotify;
        public event DDrawingDocEvents_DeleteItemNotifyEventHandler DeleteItemNotify;

        // After undo or opening, the state comes back from the document's data.
        public override void Changed() => Load();

        // A drawing has nothing to replay: its views read their model when asked.
        public override bool EditRebuild3() => true;

        private void Load()
        {
            State = Data.Drawing?.ToObject<DrawingData>() ?? new DrawingData();
            if (State.Sheets.Count == 0) State.Sheets.Add(new SheetData { Name = "Sheet1" });
            if (State.Sheets.All(s => s.Name != State.ActiveSheet)) State.ActiveSheet = State.Sheets[0].Name;
            foreach (var view in _viewObjects.Values) view.Forget();
        }

        /// <summary>Keeps the state before a change, so the change can be undone.</summary>
        public void Change()
        {
            Data.Drawing = JObject.FromObject(State);
            Remember();
        }

        public SheetData CurrentSheet => State.Sheets.First(s => s.Name == State.ActiveSheet);

        public IEnumerable<ViewData> AllViews => State.Sheets.SelectMany(s => s.Views);
        public IEnumerable<AnnotationData> AllAnnotations => State.Sheets.SelectMany(s => s.Annotations);

        public ViewData FindView(string name) => AllViews.FirstOrDefault(v => v.Name == name);
        public SheetData SheetOf(ViewData view) => State.Sheets.First(s => s.Views.Contains(view));
        public AnnotationData FindAnnotation(int id) => AllAnnotations.FirstOrDefault(a => a.Id == id);

        public SheetData SheetOf(AnnotationData annotation) => State.Sheets.FirstOrDefault(s => s.Annotations.Contains(annotation));

        public ViewImpl View(string name)
        {
            if (name == null) return null;
            if (!_viewObjects.TryGetValue(name, out var view)) _viewObjects[name] = view = new ViewImpl(this, name);
            return view;
        }

        public AnnotationImpl Annotation(int id)
        {
            if (!_annotationObjects.TryGetValue(id, out var annotation)) _annotationObjects[id] = annotation = new AnnotationImpl(this, id);
            return annotation;
        }

        public double[] PaperSize(int paperSize) => PaperSizes.TryGetValue(paperSize, out var size) ? size : PaperSizes[(int)swDwgPaperSizes_e.swDwgPaperA3size];

        // ---- hooks of the stand-in application
        public void SetSheet(int paperSize, double width, double height)
        {
            var sheet = CurrentSheet;
            sheet.PaperSize = PaperSizes.ContainsKey(paperSize) ? paperSize : (int)swDwgPaperSizes_e.swDwgPaperA3size;
            var size = PaperSize(sheet.PaperSize);
            sheet.Width = width > 0 ? width : size[0];
            sheet.Height = height > 0 ? height : size[1];
        }

        public void OnSaving() => Data.Drawing = JObject.FromObject(State);
        public void OnSaved(string path) => FileSaveNotify?.Invoke(path);
        /// <summary>
        /// The destroy notification always carries 0 here, whereas SolidWorks passes a destroy type
        /// that tells a document being closed apart from one that is only being hidden.
        /// </summary>
        public void OnClosing() => DestroyNotify2?.Invoke(0);

        public void ItemAdded(int type, string name) => AddItemNotify?.Invoke(type, name);

        // ---- annotations shared by every kind
        public AnnotationData NewAnnotation(string kind, string prefix, string view, double x, double y)
        {
            var annotation = new AnnotationData { Id = ++State.LastItem, Kind = kind, View = view };
            annotation.Name = prefix + annotation.Id;
            var owner = FindView(view);
            (owner == null ? CurrentSheet : SheetOf(owner)).Annotations.Add(annotation);
            SetAbsolutePosition(annotation, x, y);
            return annotation;
        }

        /// <summary>The view the next annotation goes into: the active one, else the sheet.</summary>
        public string ActiveViewName => FindView(_activeView) != null ? _activeView : null;

        public double[] AbsolutePosition(AnnotationData annotation)
        {
            var view = FindView(annotation.View);
            return view == null ? new[] { annotation.X, annotation.Y } : new[] { view.X + annotation.X, view.Y + annotation.Y };
        }

        public void SetAbsolutePosition(AnnotationData annotation, double x, double y)
        {
            var view = FindView(annotation.View);
            annotation.X = view == null ? x : x - view.X;
            annotation.Y = view == null ? y : y - view.Y;
        }

        public static int ItemType(AnnotationData annotation) =>
            annotation.Kind == "dimension" ? DimensionItem : annotation.Kind == "note" ? NoteItem : AnnotationItem;

        public void Delete(AnnotationData annotation)
        {
            var sheet = SheetOf(annotation);
            if (sheet == null) return;
            sheet.Annotations.Remove(annotation);
            // A table takes its datum-origin marker and its hole tags with it.
            if (annotation.Kind == "table") sheet.Annotations.RemoveAll(a => a.Table == annotation.Id);
            DeleteItemNotify?.Invoke(ItemType(annotation), annotation.Name);
        }

        public void Delete(ViewData view)
        {
            var sheet = SheetOf(view);
            foreach (var annotation in sheet.Annotations.Where(a => a.View == view.Name).ToList()) Delete(annotation);
            sheet.Views.Remove(view);
            foreach (var child in AllViews.Where(v => v.Parent == view.Name)) child.Parent = null;
            if (_activeView == view.Name) _activeView = "";
            DeleteItemNotify?.Invoke(ViewItem, view.Name);
        }

        // ---- selection
        protected override object FindByName(string name, string type, double x, double y, double z)
        {
            switch (type)
            {
                case "DRAWINGVIEW":
                    if (FindView(name) != null) return View(name);
                    var sheet = State.Sheets.FirstOrDefault(s => s.Name == name);
                    return sheet == null ? null : View(sheet.Name);
                case "SHEET":
                    return State.Sheets.Any(s => s.Name == name) ? new SheetImpl(this, name) : null;
                case "EDGE":
                case "VERTEX":
                    return FindEntity(name, type, x, y);
                default:
                    var annotation = AllAnnotations.FirstOrDefault(a => a.Name == (name ?? "").Split('@')[0]);
                    return annotation == null ? null : Annotation(annotation.Id);
            }
        }

        // An edge or vertex by its name ("Edge3" in the active view, "Edge3@Drawing View1"),
        // else the one nearest the sheet point (x, y) within 2 mm.
        private object FindEntity(string name, string type, double x, double y)
        {
            string[] parts = (name ?? "").Split('@');
            var views = parts.Length > 1 ? new[] { FindView(parts[1]) }.Where(v => v != null).ToList()
                : (ActiveViewName != null ? new List<ViewData> { FindView(ActiveViewName) } : CurrentSheet.Views.ToList());
            object best = null;
            double bestDistance = 0.002;
            foreach (var view in views)
            {
                var geometry = View(view.Name).Geometry;
                IEnumerable<ISheetEntity> candidates = type == "EDGE" ? geometry.Edges.Cast<ISheetEntity>() : geometry.Vertices;
                foreach (var entity in candidates)
                {
                    if (parts[0].Length > 0)
                    {
                        if (entity.Name == parts[0]) return entity;
                        continue;
                    }
                    double d = View(view.Name).SheetDistance(entity, x, y);
                    if (d < bestDistance) { bestDistance = d; best = entity; }
                }
            }
            return best;
        }

        /// <summary>
        /// The options argument is ignored. SolidWorks reads it to decide whether children and
        /// absorbed items are deleted too, while this stub always deletes a selected view together
        /// with every annotation placed in it and detaches its child views.
        /// </summary>
        public override bool DeleteSelection2(int options)
        {
            bool deleted = false;
            var selected = Selected().ToList();
            if (selected.Count > 0) Change();
            foreach (var item in selected)
            {
                object target = item is DrawingFeature feature ? feature.Target : item;
                if (target is IAnnotationItem a && FindAnnotation(a.Id) is AnnotationData annotation)
                {
                    Delete(annotation);
                    deleted = true;
                }
                else if (target is ViewImpl v && FindView(v.Name) is ViewData view)
                {
                    Delete(view);
                    deleted = true;
                }
            }
            ClearSelection2(true);
            return deleted;
        }

        // ---- IDrawingDoc: sheets and views
        public bool ActivateSheet(string name)
        {
            if (State.Sheets.All(s => s.Name != name)) return false;
            State.ActiveSheet = name;
            _activeView = "";
            return true;
        }

        public bool ActivateView(string name)
        {
            if (string.IsNullOrEmpty(name) || State.Sheets.Any(s => s.Name == name))
            {
                _activeView = "";
                return true;
            }
            if (FindView(name) == null) return false;
            _activeView = name;
            return true;
        }

        public object GetCurrentSheet() => new SheetImpl(this, State.ActiveSheet);
        public object GetSheetNames() => State.Sheets.Select(s => s.Name).ToArray();

        // The first "view" is the sheet itself; its next view is the first model view.
        public object GetFirstView() => View(State.ActiveSheet);

        /// <summary>
        /// templateIn and propertyView are ignored, so no standard template is applied from
        /// templateIn as SolidWorks would. A paper size missing from the table, such as a
        /// user-defined one, is recorded as A3, while a positive width and height are still kept.
        /// </summary>
        public bool NewSheet3(string name, int paperSize, int templateIn, object scale1, object scale2, bool firstAngle, string template, double width, double height, string propertyView)
        {
            if (string.IsNullOrEmpty(name) || State.Sheets.Any(s => s.Name == name)) return false;
            Change();
            var size = PaperSize(paperSize);
            State.Sheets.Add(new SheetData
            {
                Name = name,
                PaperSize = PaperSizes.ContainsKey(paperSize) ? paperSize : (int)swDwgPaperSizes_e.swDwgPaperA3size,
                Width = width > 0 ? width : size[0],
                Height = height > 0 ? height : size[1],
                ScaleNum = Convert.ToDouble(scale1 ?? 1.0),
                ScaleDen = Convert.ToDouble(scale2 ?? 1.0),
                FirstAngle = firstAngle,
                Template = template ?? "",
            });
            State.ActiveSheet = name;
            _activeView = "";
            return true;
        }

        public View CreateDrawViewFromModelView3(string modelPath, string viewName, double x, double y, int z)
        {
            var model = Model(modelPath);
            var axes = ViewImpl.StandardAxes(viewName);
            if (model == null || axes == null) return null;
            return AddView(new ViewData
            {
                Type = 7,
                Orientation = "*" + viewName.TrimStart('*'),
                ModelPath = model.PathName.Length > 0 ? model.PathName : model.Title,
                XAxis = axes[0],
                YAxis = axes[1],
                X = x,
                Y = y,
            });
        }

        // A view projected from the selected view towards (x, y): above it, below it or beside it,
        // seen from that side (third angle) or from the opposite side (first angle).
        public View CreateUnfoldedViewAt3(double x, double y, int z, bool notAligned)
        {
            var parentObject = Selected().OfType<ViewImpl>().FirstOrDefault(v => v.Data != null);
            if (parentObject == null) return null;
            var parent = parentObject.Data;
            var outline = (double[])parentObject.GetOutline();
            double dx = x - (outline[0] + outline[2]) / 2, dy = y - (outline[1] + outline[3]) / 2;
            if (Math.Abs(dx) < 1e-9 && Math.Abs(dy) < 1e-9) return null;
            bool vertical = Math.Abs(dy) > Math.Abs(dx);
            double toward = (vertical ? Math.Sign(dy) : Math.Sign(dx)) * (SheetOf(parent).FirstAngle ? -1 : 1);
            double[] px = parent.XAxis, py = parent.YAxis, pn = Vec.Cross(px, py);
            double[] xAxis, yAxis;
            if (vertical)
            {
                // Seen from the parent's top (toward > 0) or bottom.
                xAxis = px;
                yAxis = Vec.Mul(pn, -toward);
            }
            else
            {
                // Seen from the parent's right (toward > 0) or left.
                xAxis = Vec.Mul(pn, -toward);
                yAxis = py;
            }
            var view = new ViewData
            {
                Type = 4,
                ModelPath = parent.ModelPath,
                Configuration = parent.Configuration,
                XAxis = xAxis,
                YAxis = yAxis,
                // An aligned view stays in line with its parent.
                X = vertical && !notAligned ? parent.X : x,
                Y = !vertical && !notAligned ? parent.Y : y,
                ScaleNum = parent.ScaleNum,
                ScaleDen = parent.ScaleDen,
                UseSheetScale = parent.UseSheetScale,
                DisplayMode = parent.DisplayMode,
                Parent = parent.Name,
            };
            view.Orientation = ViewImpl.OrientationName(xAxis, yAxis);
            return AddView(view);
        }

        private ViewImpl AddView(ViewData view)
        {
            Change();
            view.Name = "Drawing View" + (++State.LastView);
            CurrentSheet.Views.Add(view);
            ClearSelection2(true);
            ItemAdded(ViewItem, view.Name);
            return View(view.Name);
        }

        /// <summary>
        /// Auxiliary views cannot be made in this stub: the call always gives null, while
        /// SolidWorks builds one from the selected edge.
        /// </summary>
        public View CreateAuxiliaryViewAt2(double x, double y, double z, bool notAligned, string arrowLabel, bool flipArrow, bool connected) => null;
        /// <summary>
        /// Detail views likewise always give null here, while SolidWorks builds one from a selected
        /// sketch circle or profile.
        /// </summary>
        public View CreateDetailViewAt4(double x, double y, int z, int style, double scale1, int scale2, string label, int showType, bool fullOutline, bool jaggedOutline, bool noOutline, int shapeIntensity) => null;
        /// <summary>
        /// Flat-pattern views always give null here, while SolidWorks creates one from a
        /// sheet-metal model.
        /// </summary>
        public View CreateFlatPatternViewFromModelView3(string modelPath, string configuration, double x, double y, int z, bool hideBendLines, bool flip) => null;
        /// <summary>
        /// Section views always give null here, while SolidWorks creates one from a selected
        /// section line.
        /// </summary>
        public View CreateSectionViewAt5(double x, double y, int z, string label, int options, object excluded, int depth) => null;

        /// <summary>The model a view shows: an open document, else read once from its file.</summary>
        public ModelDocBase Model(string path)
        {
            var doc = App.Find(path);
            if (doc != null || string.IsNullOrEmpty(path)) return doc;
            if (!_models.TryGetValue(path, out doc))
            {
                int errors = 0;
                _models[path] = doc = App.Files.Open(path, ref errors);
            }
            return doc;
        }

        // ---- the feature tree: the annotations folder, then each sheet with its views
        public override object FirstFeature() => TopFeatures().FirstOrDefault();

        public List<DrawingFeature> TopFeatures()
        {
            var list = new List<DrawingFeature> { new DrawingFeature(this, null, "Annotations", "DetailCabinet", null) };
            list.AddRange(State.Sheets.Select(s => new DrawingFeature(this, null, s.Name, "DrSheet", View(s.Name))));
            return list;
        }

        public List<DrawingFeature> SubFeatures(string parent)
        {
            if (parent == "Annotations")
                return AllAnnotations.Where(a => a.Kind != "table").Select(a => new DrawingFeature(this, parent, a.Name, FeatureType(a), Annotation(a.Id).GetSpecificAnnotation())).ToList();
            var sheet = State.Sheets.FirstOrDefault(s => s.Name == parent);
            if (sheet == null) return new List<DrawingFeature>();
            var list = sheet.Views.Select(v => new DrawingFeature(this, parent, v.Name, "DrawingView", View(v.Name))).ToList();
            list.AddRange(sheet.Annotations.Where(a => a.Kind == "table").Select(a => new DrawingFeature(this, parent, a.Name, a.TableType == 1 ? "HoleTable" : "BomFeat", Annotation(a.Id).GetSpecificAnnotation())));
            return list;
        }

        private static string FeatureType(AnnotationData annotation)
        {
            switch (annotation.Kind)
            {
                case "dimension": return "DisplayDimension";
                case "note": return "NoteFeature";
                case "centermark": return "CenterMark";
                case "centerline": return "Centerline";
                case "gtol": return "GTol";
                case "sfsymbol": return "SFSymbol";
                default: return "DatumOrigin";
            }
        }
    }

    /// <summary>An entry of the drawing's feature tree.</summary>
    public partial class DrawingFeature : Feature
    {
        private readonly DrawingDocument _doc;
        private readonly string _parent;
        private readonly string _type;

        public DrawingFeature(DrawingDocument doc, string parent, string name, string type, object target)
        {
            _doc = doc;
            _parent = parent;
            Name = name;
            _type = type;
            Target = target;
        }

        public object Target { get; }
        public string Name { get; set; }

        private List<DrawingFeature> Siblings => _parent == null ? _doc.TopFeatures() : _doc.SubFeatures(_parent);

        private DrawingFeature Next()
        {
            var siblings = Siblings;
            int i = siblings.FindIndex(f => f.Name == Name);
            return i >= 0 && i + 1 < siblings.Count ? siblings[i + 1] : null;
        }

        public string GetTypeName2() => _type;
        public object GetNextFeature() => _parent == null ? Next() : null;
        public object GetFirstSubFeature() => _doc.SubFeatures(Name).FirstOrDefault();
        public object GetNextSubFeature() => _parent == null ? null : Next();
        public object GetSpecificFeature2() => Target;
        /// <summary>
        /// This always gives null in this stub, unlike SolidWorks, which returns a feature-data
        /// object for feature types that have one.
        /// </summary>
        public object GetDefinition() => null;
        public bool Select2(bool append, int mark) => Target != null && _doc.Select(this, append, mark);
        /// <summary>
        /// No rebuild error or warning is ever reported here, while SolidWorks returns the
        /// feature's actual error code and warning flag.
        /// </summary>
        public int GetErrorCode2(out bool isWarning) { isWarning = false; return 0; }
        public object GetFaces() => null;
        public object GetFirstDisplayDimension() => null;
        public object GetNextDisplayDimension(IDisplayDimension current) => null;
        public Feature GetOwnerFeature() => null;
        public bool IsSuppressed() => false;
    }
}
