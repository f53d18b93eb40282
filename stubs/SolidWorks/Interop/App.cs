// Stand-in for SolidWorks: the application object. Open documents, the active document, user
// preferences, the math utility, the command manager and task panes an add-in asks for, and the
// add-in callbacks SolidWorks calls by name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.StandIn
{
    public partial class SldWorksApp : SldWorks
    {
        private readonly List<ModelDocBase> _documents = new List<ModelDocBase>();
        private readonly Dictionary<int, string> _stringPreferences = new Dictionary<int, string>
        {
            [(int)swUserPreferenceStringValue_e.swDefaultTemplatePart] = "Part.prtdot",
            [(int)swUserPreferenceStringValue_e.swDefaultTemplateAssembly] = "Assembly.asmdot",
            [10] = "Drawing.drwdot",
        };
        private readonly Dictionary<int, bool> _toggles = new Dictionary<int, bool>();
        private int _newCount;

        public SldWorksApp()
        {
            Files = new DocumentFiles(this);
            AddIns["SWDesignChecker.SWDesignCheck"] = new DesignCheckerImpl(this);
        }

        public DocumentFiles Files { get; }
        public ModelDocBase Active { get; private set; }
        public IReadOnlyList<ModelDocBase> Documents => _documents;
        public object AddinCallbackTarget { get; private set; }
        public List<CommandManagerImpl> CommandManagers { get; } = new List<CommandManagerImpl>();
        public List<TaskpaneViewImpl> TaskPanes { get; } = new List<TaskpaneViewImpl>();
        public Dictionary<string, object> AddIns { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Raised when the active document changes (the host's window listens).</summary>
        public event Action ActiveDocumentChanged;

        public void Activate(ModelDocBase doc)
        {
            Active = doc;
            ActiveDocumentChanged?.Invoke();
        }

        public ModelDocBase Add(ModelDocBase doc)
        {
            _documents.Add(doc);
            Activate(doc);
            return doc;
        }

        public ModelDocBase Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return _documents.FirstOrDefault(d => string.Equals(d.PathName, name, StringComparison.OrdinalIgnoreCase))
                ?? _documents.FirstOrDefault(d => string.Equals(d.Title, name, StringComparison.OrdinalIgnoreCase))
                ?? _documents.FirstOrDefault(d => string.Equals(Path.GetFileNameWithoutExtension(d.Title), Path.GetFileNameWithoutExtension(name), StringComparison.OrdinalIgnoreCase)
                    && (Path.GetExtension(d.Title) == "" || Path.GetExtension(name) == "" || string.Equals(Path.GetExtension(d.Title), Path.GetExtension(name), StringComparison.OrdinalIgnoreCase)));
        }

        public object NextDocument(ModelDocBase doc)
        {
            int i = _documents.IndexOf(doc);
            return i >= 0 && i + 1 < _documents.Count ? _documents[i + 1] : null;
        }

        public ModelDocBase Create(string type, string title)
        {
            var data = new DocumentData { Type = type };
            switch (type)
            {
                case "assembly": return new AssemblyDocument(this, title, data);
                case "drawing": return CreateDrawing?.Invoke(this, title, data);
                default: return new PartDocument(this, title, data);
            }
        }

        /// <summary>Makes drawing documents, where the stand-in has them.</summary>
        public static Func<SldWorksApp, string, DocumentData, ModelDocBase> CreateDrawing { get; set; }

        // ---- ISldWorks
        public object ActiveDoc => Active;

        public object ActivateDoc(string name)
        {
            var doc = Find(name);
            if (doc != null) Activate(doc);
            return doc;
        }

        public object ActivateDoc3(string name, bool silent, int option, ref int errors)
        {
            var doc = ActivateDoc(name);
            errors = doc == null ? 1 : 0;
            return doc;
        }

        public void CloseDoc(string name)
        {
            var doc = Find(name);
            if (doc == null) return;
            (doc as IClosingDocument)?.OnClosing();
            _documents.Remove(doc);
            if (Active == doc) Activate(_documents.LastOrDefault());
        }

        public object GetDocuments() => _documents.Cast<object>().ToArray();
        public object GetFirstDocument() => _documents.FirstOrDefault();
        public ModelDoc2 IGetFirstDocument2() => _documents.FirstOrDefault();
        public object GetOpenDocumentByName(string name) => Find(name);
        public object GetMathUtility() => new MathUtilityImpl();
        /// <summary>
        /// A fixed string here; SolidWorks reports the revision of its installed release.
        /// </summary>
        public string RevisionNumber() => "32.1.0";
        public object GetAddInObject(string progId) => AddIns.TryGetValue(progId ?? "", out var addIn) ? addIn : null;

        public string GetUserPreferenceStringValue(int preference) =>
            _stringPreferences.TryGetValue(preference, out var value) ? value : "";

        public void SetUserPreferenceToggle(int preference, bool value) => _toggles[preference] = value;

        public object NewDocument(string template, int paperSize, object width, object height)
        {
            // The template file is never read: the kind of document comes from words in its name,
            // and a drawing exists only if CreateDrawing is set; SolidWorks builds the document
            // from the template file itself.
            string t = (template ?? "").ToLowerInvariant();
            string type = t.EndsWith(".asmdot") || t.Contains("assem") ? "assembly"
                : t.EndsWith(".drwdot") || t.Contains("draw") ? "drawing" : "part";
            string prefix = type == "assembly" ? "Assem" : type == "drawing" ? "Draw" : "Part";
            var doc = Create(type, prefix + (++_newCount));
            if (doc == null) return null;
            (doc as ISheetSized)?.SetSheet(paperSize, Convert.ToDouble(width ?? 0.0), Convert.ToDouble(height ?? 0.0));
            return Add(doc);
        }

        // The open document when it is this file; refused (swFileWithSameTitleAlreadyOpen) when an
        // open document of the same title comes from another folder.
        public ModelDoc2 OpenDoc6(string path, int type, int options, string configuration, ref int errors, ref int warnings)
        {
            // Type, options and configuration are ignored, so the document opens in whatever state
            // its file holds; SolidWorks uses them for the document type, the open options and the
            // configuration to activate.
            var open = Find(path);
            if (open != null && !string.Equals(open.PathName, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)) { errors = 65536; return null; }
            if (open != null) { Activate(open); return open; }
            var doc = Files.Open(path, ref errors);
            return doc == null ? null : Add(doc);
        }

        public ModelDoc2 LoadFile4(string path, string arguments, object importData, ref int errors)
        {
            var doc = Files.Import(path, importData as ImportDxfDwgDataImpl, ref errors);
            return doc == null ? null : Add(doc);
        }

        public object GetImportFileData(string path) => new ImportDxfDwgDataImpl();

        public bool SetAddinCallbackInfo2(int instance, object callbacks, int cookie)
        {
            // One callback object serves every add-in and the cookie is ignored, so a later
            // add-in's call replaces an earlier one's; SolidWorks keeps callbacks per add-in
            // cookie.
            AddinCallbackTarget = callbacks;
            return true;
        }

        public CommandManager GetCommandManager(int cookie)
        {
            var manager = new CommandManagerImpl(this);
            CommandManagers.Add(manager);
            return manager;
        }

        public TaskpaneView CreateTaskpaneView3(string icon, string title)
        {
            var view = new TaskpaneViewImpl(this, icon, title);
            TaskPanes.Add(view);
            return view;
        }

        /// <summary>Calls an add-in callback by its name, as SolidWorks does for command items.</summary>
        public object InvokeCallback(string name)
        {
            if (AddinCallbackTarget == null || string.IsNullOrEmpty(name)) return null;
            MethodInfo method = AddinCallbackTarget.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            return method?.Invoke(AddinCallbackTarget, null);
        }
    }

    /// <summary>Documents that react when they are closed (drawings tell their listeners).</summary>
    public interface IClosingDocument
    {
        void OnClosing();
    }

    /// <summary>Documents made with a sheet size (drawings).</summary>
    public interface ISheetSized
    {
        void SetSheet(int paperSize, double width, double height);
    }

    public partial class ImportDxfDwgDataImpl : ImportDxfDwgData
    {
        public Dictionary<string, object> Settings { get; } = new Dictionary<string, object>();
        public void set_AddSketchConstraints(string sheet, bool value) => Settings["constraints"] = value;
        public void set_ImportDimensions(string sheet, bool value) => Settings["dimensions"] = value;
        public void set_ImportMethod(string sheet, int value) => Settings["method"] = value;
    }
}
