// Stand-in for SolidWorks: documents. What all documents share (title, path, selection, custom
// properties, preferences, undo, saving), the extension object, selection objects and mass
// properties. Parts, assemblies and drawings add their own parts in their files.
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.StandIn
{
    /// <summary>Everything a stand-in document file holds.</summary>
    public partial class DocumentData
    {
        public string Type { get; set; } = "part";           // part, assembly, drawing
        public string Material { get; set; } = "";
        public Dictionary<string, Dictionary<string, string>> Properties { get; set; } =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        public List<string> Configurations { get; set; } = new List<string> { "Default" };
        public List<SketchData> Sketches { get; set; } = new List<SketchData>();
        public List<FeatureData> Features { get; set; } = new List<FeatureData>();
        public List<ComponentData> Components { get; set; } = new List<ComponentData>();
        public List<MateData> Mates { get; set; } = new List<MateData>();
        public Newtonsoft.Json.Linq.JObject Drawing { get; set; }
    }

    public abstract partial class ModelDocBase : ModelDoc2, ModelDocExtension
    {
        private readonly List<KeyValuePair<object, int>> _selection = new List<KeyValuePair<object, int>>();
        private readonly Stack<string> _undo = new Stack<string>();
        private int _undoMark = -1;
        private readonly Dictionary<string, object> _preferences = new Dictionary<string, object>();

        protected ModelDocBase(SldWorksApp app, string title, DocumentData data)
        {
            App = app;
            Title = title;
            Data = data;
        }

        public SldWorksApp App { get; }
        public string Title { get; set; }
        public string PathName { get; set; } = "";
        public DocumentData Data { get; set; }
        public abstract int DocumentType { get; }
        public bool Dirty { get; set; }

        // ---- what subclasses supply
        public virtual BodyGeometry Body => null;
        public virtual object FirstFeature() => null;
        public virtual object Parameter(string name) => null;

        // ---- selection
        public bool Select(object entity, bool append, int mark)
        {
            if (entity == null) return false;
            if (!append) _selection.Clear();
            _selection.Add(new KeyValuePair<object, int>(entity, mark));
            return true;
        }

        public IList<KeyValuePair<object, int>> Selection => _selection;
        public IEnumerable<object> Selected(int mark = -1) =>
            _selection.Where(s => mark < 0 || s.Value == mark).Select(s => s.Key);

        public void ClearSelection2(bool all) => _selection.Clear();
        public SelectionMgr SelectionManager => new SelectionMgrImpl(this);

        public virtual bool SelectByID2(string name, string type, object x, object y, object z, bool append, int mark, object callout, int option)
        {
            object found = FindByName(name ?? "", (type ?? "").ToUpperInvariant(), ToDouble(x), ToDouble(y), ToDouble(z));
            if (found == null) return false;
            return Select(found, append, mark);
        }

        protected virtual object FindByName(string name, string type, double x, double y, double z) => null;

        protected static double ToDouble(object o) => o == null ? 0 : Convert.ToDouble(o);

        // ---- undo: each change keeps the state before it
        public void Remember()
        {
            _undo.Push(Newtonsoft.Json.JsonConvert.SerializeObject(Data));
            Dirty = true;
        }

        public void StartRecordingUndoObject() => _undoMark = _undo.Count;

        public bool FinishRecordingUndoObject2(string name, bool hidden)
        {
            // Everything since the start becomes one undo step.
            if (_undoMark >= 0)
            {
                var keep = new List<string>(_undo.Reverse());
                if (keep.Count > _undoMark + 1)
                {
                    string first = keep[_undoMark];
                    keep.RemoveRange(_undoMark, keep.Count - _undoMark);
                    keep.Add(first);
                    _undo.Clear();
                    foreach (var s in keep) _undo.Push(s);
                }
            }
            _undoMark = -1;
            return true;
        }

        public void EditUndo2(int steps)
        {
            for (int i = 0; i < steps && _undo.Count > 0; i++)
                Data = Newtonsoft.Json.JsonConvert.DeserializeObject<DocumentData>(_undo.Pop());
            Changed();
        }

        /// <summary>Called after the document's data changed, so derived state is rebuilt.</summary>
        public virtual void Changed() { }

        // ---- IModelDoc2
        public object ActiveView => null;
        public ModelDocExtension Extension => this;
        public virtual FeatureManager FeatureManager => null;
        public virtual SketchManager SketchManager => null;
        public string GetTitle() => Title;
        public string GetPathName() => PathName;
        int IModelDoc2.GetType() => DocumentType;
        public object GetNext() => App.NextDocument(this);
        public virtual bool EditRebuild3() { Changed(); return true; }
        public bool ForceRebuild3(bool topOnly) => EditRebuild3();
        public virtual void EditDelete() => DeleteSelection2(0);
        /// <summary>
        /// EditSketch and the view calls below do nothing, and ActiveView above is null; SolidWorks
        /// opens the selected sketch for editing, redraws and moves the view, and returns a
        /// ModelView.
        /// </summary>
        public void EditSketch() { }
        public virtual object GetActiveSketch2() => null;
        public virtual object GetFirstAnnotation2() => null;
        public void GraphicsRedraw2() { }
        public void SetPickMode() { }
        public void ShowNamedView2(string name, int id) { }
        public void ViewZoomTo2(double x1, double y1, int z1, double x2, double y2, int z2) { }
        public void ViewZoomtofit2() { }
        public virtual void SketchAddConstraints(string relation) { }
        public virtual object AddDimension2(double x, double y, int z) => null;
        public virtual object AddHorizontalDimension2(double x, double y, int z) => null;
        public virtual object AddVerticalDimension2(double x, double y, int z) => null;
        public DisplayDimension IAddHorizontalDimension2(double x, double y, int z) => AddHorizontalDimension2(x, y, z) as DisplayDimension;
        public DisplayDimension IAddVerticalDimension2(double x, double y, int z) => AddVerticalDimension2(x, y, z) as DisplayDimension;
        public virtual Gtol IInsertGtol() => null;
        public virtual object InsertNote(string text) => null;
        public virtual bool InsertAxis2(bool autoSize) => false;
        public virtual void InsertFeatureShell(double thickness, bool outward) { }

        public bool Save3(int options, ref int errors, ref int warnings)
        {
            if (string.IsNullOrEmpty(PathName)) { errors = 1; return false; }
            return App.Files.Save(this, PathName, ref errors);
        }

        public bool SaveAs4(string path, int version, int options, ref int errors, ref int warnings) => App.Files.Save(this, path, ref errors);
        public bool SaveAs(string path, int version, int options, object exportData, ref int errors, ref int warnings) => App.Files.Save(this, path, ref errors);
        public bool SaveAs3(string path, int version, int options, object exportData, object advanced, ref int errors, ref int warnings) => App.Files.Save(this, path, ref errors);
        public bool SaveBMP(string path, int width, int height) { int e = 0; return App.Files.Save(this, path, ref e, width, height); }

        // ---- IModelDocExtension
        public virtual bool DeleteSelection2(int options) => false;
        public virtual bool AlignDimensions(int how, double tolerance) => false;
        public virtual BalloonOptions CreateBalloonOptions() => null;
        public virtual Note InsertBOMBalloon2(BalloonOptions options) => null;
        public virtual SFSymbol InsertSurfaceFinishSymbol3(int a, int b, double c, double d, double e, int f, int g, string h, string i, string j, string k, string l, string m, string n) => null;
        public MassProperty CreateMassProperty() => Body == null ? null : new MassPropertyImpl(this);
        public virtual object CreateMeasure() => null;

        public object GetMassProperties2(int accuracy, out object status, bool useSystemUnits)
        {
            status = 0;
            var m = CreateMassProperty() as MassPropertyImpl;
            if (m == null) { status = 1; return null; }
            // Moments of inertia stay zero, and accuracy and useSystemUnits are ignored;
            // SolidWorks computes the moments too.
            var c = (double[])m.CenterOfMass;
            return new[] { c[0], c[1], c[2], m.Volume, m.SurfaceArea, m.Mass, 0, 0, 0, 0, 0, 0, 0 };
        }

        public CustomPropertyManager get_CustomPropertyManager(string configuration) => new CustomPropertyManagerImpl(this, configuration ?? "");

        public bool GetUserPreferenceToggle(int preference, int option) =>
            _preferences.TryGetValue("t" + preference, out var v) && (bool)v;
        public bool SetUserPreferenceToggle(int preference, int option, bool value) { _preferences["t" + preference] = value; return true; }
        public bool SetUserPreferenceInteger(int preference, int option, int value) { _preferences["i" + preference] = value; return true; }
        public bool SetUserPreferenceDouble(int preference, int option, double value) { _preferences["d" + preference] = value; return true; }

        public double Density
        {
            get
            {
                // Density is guessed from words in the material name, not read from a material
                // database as in SolidWorks: "AISI 304" gives 7850 through "aisi", "Stainless
                // Steel" gives 8000 because stainless is tested before steel, and a name that
                // matches nothing gives 1000.
                string m = (Data.Material ?? "").ToLowerInvariant();
                if (m.Contains("alu") || m.Contains("6061") || m.Contains("7075")) return 2700;
                if (m.Contains("stainless")) return 8000;
                if (m.Contains("steel") || m.Contains("iron") || m.Contains("aisi")) return 7850;
                if (m.Contains("brass")) return 8500;
                if (m.Contains("copper")) return 8900;
                if (m.Contains("titan")) return 4430;
                if (m.Contains("abs") || m.Contains("nylon") || m.Contains("pla") || m.Contains("plastic")) return 1050;
                return 1000;
            }
        }
    }

    public partial class SelectionMgrImpl : SelectionMgr
    {
        private readonly ModelDocBase _doc;
        public SelectionMgrImpl(ModelDocBase doc) { _doc = doc; }
        public SelectData CreateSelectData() => new SelectDataImpl();

        public object GetSelectedObject6(int index, int mark)
        {
            var items = _doc.Selected(mark).ToList();
            return index >= 1 && index <= items.Count ? items[index - 1] : null;
        }
    }

    public partial class SelectDataImpl : SelectData
    {
        public int Mark { get; set; }
    }

    public partial class CustomPropertyManagerImpl : CustomPropertyManager
    {
        private readonly ModelDocBase _doc;
        private readonly string _configuration;

        public CustomPropertyManagerImpl(ModelDocBase doc, string configuration)
        {
            _doc = doc;
            _configuration = configuration;
        }

        private Dictionary<string, string> Values
        {
            get
            {
                if (!_doc.Data.Properties.TryGetValue(_configuration, out var values))
                    _doc.Data.Properties[_configuration] = values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                return values;
            }
        }

        // 0 = added or changed, 1 = not changed (only if new, and it exists).
        public int Add3(string name, int type, string value, int option)
        {
            // The type argument is ignored and every value is kept as text; SolidWorks keeps each
            // property's type, such as text, number, date or yes or no.
            if (string.IsNullOrEmpty(name)) return 1;
            if (Values.ContainsKey(name) && option == (int)swCustomPropertyAddOption_e.swCustomPropertyOnlyIfNew) return 1;
            _doc.Remember();
            Values[name] = value ?? "";
            return 0;
        }

        public int Set2(string name, string value)
        {
            if (!Values.ContainsKey(name)) return 1;
            _doc.Remember();
            Values[name] = value ?? "";
            return 0;
        }

        public int Get5(string name, bool useCached, out string value, out string resolved, out bool wasResolved)
        {
            // Returns 1 for a missing name and never evaluates links or expressions, so resolved
            // always equals value; SolidWorks returns 2 (not present) there, uses 1 to mean a
            // resolved value, and evaluates expressions.
            bool found = Values.TryGetValue(name ?? "", out value);
            resolved = value;
            wasResolved = found;
            return found ? 0 : 1;
        }

        public object GetNames() => Values.Count == 0 ? null : Values.Keys.ToArray();
    }

    public partial class MassPropertyImpl : MassProperty
    {
        private readonly ModelDocBase _doc;
        public MassPropertyImpl(ModelDocBase doc) { _doc = doc; }

        public double Volume => _doc.Body?.Volume ?? 0;
        public double SurfaceArea => _doc.Body?.Area ?? 0;
        public double Density => _doc.Density;
        public double Mass => Volume * Density;

        public object CenterOfMass
        {
            get
            {
                var b = _doc.Body;
                if (b == null || b.IsEmpty || b.Volume <= 0) return new double[3];
                return Vec.Mul(b.Moment, 1 / b.Volume);
            }
        }
    }
}
