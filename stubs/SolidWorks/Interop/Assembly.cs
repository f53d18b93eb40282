// Stand-in for SolidWorks: assembly documents. Components are parts placed with a transform,
// mates are recorded with a status, interference comes from overlapping component boxes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.StandIn
{
    public partial class ComponentData
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public double[] Transform { get; set; } = { 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0 };
        public bool Fixed { get; set; }
        public bool Suppressed { get; set; }
    }

    public partial class MateData
    {
        public string Name { get; set; }
        public int Type { get; set; }
        public int Alignment { get; set; }
        public double Value { get; set; }
        public List<string> Components { get; set; } = new List<string>();
    }

    public partial class AssemblyDocument : ModelDocBase, AssemblyDoc
    {
        public AssemblyDocument(SldWorksApp app, string title, DocumentData data) : base(app, title, data)
        {
            data.Type = "assembly";
        }

        public override int DocumentType => (int)swDocumentTypes_e.swDocASSEMBLY;

        public ComponentImpl Wrap(ComponentData data) => data == null ? null : new ComponentImpl(this, data);

        public ModelDocBase Part(ComponentData c)
        {
            var doc = App.Find(c.Path);
            if (doc != null) return doc;
            int errors = 0;
            return App.Files.Open(c.Path, ref errors);
        }

        protected override object FindByName(string name, string type, double x, double y, double z)
        {
            string bare = name.Split('@')[0];
            return Wrap(Data.Components.FirstOrDefault(c => string.Equals(c.Name, bare, StringComparison.OrdinalIgnoreCase)));
        }

        public Component2 AddComponent5(string path, int configOption, string configuration, bool useConfigForPartReferences, string newConfiguration, double x, double y, double z)
        {
            if (string.IsNullOrEmpty(path) || (App.Find(path) == null && !File.Exists(path))) return null;
            string baseName = Path.GetFileNameWithoutExtension(path);
            int n = 1;
            while (Data.Components.Any(c => c.Name == baseName + "-" + n)) n++;
            Remember();
            var data = new ComponentData { Name = baseName + "-" + n, Path = path, Fixed = Data.Components.Count == 0 };
            data.Transform[9] = x; data.Transform[10] = y; data.Transform[11] = z;
            Data.Components.Add(data);
            return Wrap(data);
        }

        public Mate2 AddMate5(int type, int alignment, bool flip, object distance, object distanceUpper, object distanceLower, int gearNumerator, int gearDenominator, object angle, object angleUpper, object angleLower, bool forPositioningOnly, bool lockRotation, int widthOption, out int error)
        {
            var components = Selected().Select(ComponentOf).Where(c => c != null).Distinct().ToList();
            if (components.Count < 2 && Selected().Count() < 2)
            {
                error = (int)swAddMateError_e.swAddMateError_NoError + 1;
                return null;
            }
            Remember();
            var mate = new MateData
            {
                Name = "Mate" + (Data.Mates.Count + 1),
                Type = type,
                Alignment = alignment,
                Value = type == (int)swMateType_e.swMateANGLE ? Convert.ToDouble(angle ?? 0.0) : Convert.ToDouble(distance ?? 0.0),
                Components = components,
            };
            Data.Mates.Add(mate);
            ClearSelection2(true);
            error = (int)swAddMateError_e.swAddMateError_NoError;
            return new MateImpl(this, mate);
        }

        private string ComponentOf(object selected)
        {
            if (selected is ComponentImpl c) return c.Data.Name;
            return ((selected as Entity)?.GetComponent() as ComponentImpl)?.Data.Name;
        }

        public object GetComponents(bool topLevelOnly) => Data.Components.Select(c => (object)Wrap(c)).ToArray();

        public object GetBox(int options)
        {
            var boxes = Data.Components.Where(c => !c.Suppressed).Select(c => Wrap(c).WorldBox()).Where(b => b != null).ToList();
            if (boxes.Count == 0) return new double[6];
            return new[] { boxes.Min(b => b[0]), boxes.Min(b => b[1]), boxes.Min(b => b[2]), boxes.Max(b => b[3]), boxes.Max(b => b[4]), boxes.Max(b => b[5]) };
        }

        public void FixComponent() => SetFixed(true);
        public void UnfixComponent() => SetFixed(false);

        private void SetFixed(bool value)
        {
            foreach (var c in Selected().OfType<ComponentImpl>()) c.Data.Fixed = value;
        }

        public bool AutoExplode() => Data.Components.Count > 1;
        public void ViewExplodeAssembly() { }
        public InterferenceDetectionMgr InterferenceDetectionManager => new InterferenceDetectionMgrImpl(this);
    }

    public partial class ComponentImpl : Component2, Entity
    {
        private readonly AssemblyDocument _assembly;

        public ComponentImpl(AssemblyDocument assembly, ComponentData data)
        {
            _assembly = assembly;
            Data = data;
        }

        public ComponentData Data { get; }
        public string Name2 => Data.Name;
        public bool IsFixed() => Data.Fixed;
        public bool IsSuppressed() => Data.Suppressed;
        public string GetPathName() => Data.Path;
        public object GetModelDoc2() => _assembly.Part(Data);

        public IFeature FirstFeature() => (_assembly.Part(Data) as ModelDocBase)?.FirstFeature() as IFeature;

        public object GetBodies3(int type, out object bodyInfo)
        {
            bodyInfo = null;
            var body = _assembly.Part(Data)?.Body;
            return body == null || body.IsEmpty ? null : new object[] { new BodyImpl(body) };
        }

        public double[] WorldBox()
        {
            var body = _assembly.Part(Data)?.Body;
            if (body == null || body.IsEmpty) return null;
            var t = new MathTransformImpl(Data.Transform);
            var corners = Enumerable.Range(0, 8).Select(i => t.ApplyPoint(new[]
            {
                (i & 1) == 0 ? body.Min[0] : body.Max[0], (i & 2) == 0 ? body.Min[1] : body.Max[1], (i & 4) == 0 ? body.Min[2] : body.Max[2],
            })).ToList();
            return new[] { corners.Min(p => p[0]), corners.Min(p => p[1]), corners.Min(p => p[2]), corners.Max(p => p[0]), corners.Max(p => p[1]), corners.Max(p => p[2]) };
        }

        public object GetBox(bool includeRefGeometry, bool tight) => WorldBox();

        public int GetConstrainedStatus()
        {
            if (Data.Fixed) return (int)swConstrainedStatus_e.swFullyConstrained;
            int mates = _assembly.Data.Mates.Count(m => m.Components.Contains(Data.Name));
            return mates >= 3 ? (int)swConstrainedStatus_e.swFullyConstrained : (int)swConstrainedStatus_e.swUnderConstrained;
        }

        public object GetCorresponding(object entity) => entity;

        public MathTransform Transform2
        {
            get => new MathTransformImpl(Data.Transform);
            set { if (value is MathTransformImpl t) Data.Transform = (double[])t.Data.Clone(); }
        }

        public bool Select4(bool append, SelectData data, bool showPopup) => _assembly.Select(this, append, data?.Mark ?? 0);
        public bool Select4(bool append, SelectData data) => _assembly.Select(this, append, data?.Mark ?? 0);
        public object GetComponent() => this;
        public bool SelectByMark(bool append, int mark) => _assembly.Select(this, append, mark);
    }

    public partial class MateImpl : Mate2, Feature
    {
        private readonly AssemblyDocument _assembly;

        public MateImpl(AssemblyDocument assembly, MateData data)
        {
            _assembly = assembly;
            Data = data;
        }

        public MateData Data { get; }
        public int Type => Data.Type;
        public int Alignment => Data.Alignment;
        public int GetMateEntityCount() => Data.Components.Count;
        public MateEntity2 MateEntity(int index) => index < Data.Components.Count ? new MateEntityImpl(_assembly, Data.Components[index]) : null;
        public object get_DisplayDimension2(int index) => null;

        public string Name { get => Data.Name; set => Data.Name = value; }
        public string GetTypeName2() => "MateCoincident";
        public int GetErrorCode2(out bool isWarning) { isWarning = false; return (int)swFeatureError_e.swFeatureErrorNone; }
        public object GetFaces() => null;
        public object GetFirstDisplayDimension() => null;
        public object GetFirstSubFeature() => null;
        public object GetNextDisplayDimension(IDisplayDimension current) => null;
        public object GetNextFeature() => null;
        public object GetNextSubFeature() => null;
        public Feature GetOwnerFeature() => null;
        public object GetSpecificFeature2() => this;
        public bool IsSuppressed() => false;
        public bool Select2(bool append, int mark) => _assembly.Select(this, append, mark);
    }

    public partial class MateEntityImpl : MateEntity2
    {
        private readonly AssemblyDocument _assembly;
        private readonly string _component;
        public MateEntityImpl(AssemblyDocument assembly, string component) { _assembly = assembly; _component = component; }
        public Component2 ReferenceComponent => _assembly.Wrap(_assembly.Data.Components.FirstOrDefault(c => c.Name == _component));
    }

    public partial class InterferenceDetectionMgrImpl : InterferenceDetectionMgr
    {
        private readonly AssemblyDocument _assembly;
        public InterferenceDetectionMgrImpl(AssemblyDocument assembly) { _assembly = assembly; }

        public bool TreatCoincidenceAsInterference { get; set; }
        public bool TreatSubAssembliesAsComponents { get; set; }
        public void Done() { }

        // Pairs of components whose boxes overlap, with the volume of the overlap.
        public object GetInterferences()
        {
            var parts = _assembly.Data.Components.Where(c => !c.Suppressed).Select(c => _assembly.Wrap(c)).ToList();
            var found = new List<object>();
            for (int i = 0; i < parts.Count; i++)
                for (int j = i + 1; j < parts.Count; j++)
                {
                    double[] a = parts[i].WorldBox(), b = parts[j].WorldBox();
                    if (a == null || b == null) continue;
                    double volume = 1;
                    for (int k = 0; k < 3; k++)
                    {
                        double overlap = Math.Min(a[k + 3], b[k + 3]) - Math.Max(a[k], b[k]);
                        volume *= overlap > 1e-9 || (TreatCoincidenceAsInterference && overlap >= 0) ? Math.Max(overlap, 0) : -1;
                        if (volume < 0) break;
                    }
                    if (volume > 0 || (volume == 0 && TreatCoincidenceAsInterference))
                        found.Add(new InterferenceImpl(new object[] { parts[i], parts[j] }, volume));
                }
            return found.ToArray();
        }
    }

    public partial class InterferenceImpl : Interference
    {
        public InterferenceImpl(object components, double volume) { Components = components; Volume = volume; }
        public object Components { get; }
        public double Volume { get; }
    }
}
