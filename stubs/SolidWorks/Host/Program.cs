// Stand-in for SolidWorks: the host program. It does the host's part and no more: registers an
// add-in assembly the way regasm would, loads the add-ins SolidWorks would load at startup, calls
// ConnectToSW, shows the task panes and command items they added, opens and saves documents,
// deletes the item picked in the document's tree, runs the Windows Forms message loop and calls
// DisconnectFromSW on exit.
//
//   SwHost --addin <path to add-in dll> [--unregister] [document ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.StandIn;
using SolidWorks.Interop.swpublished;

namespace SwHost
{
    public static class Program
    {
        private const string AddinsKey = @"SOFTWARE\SolidWorks\Addins";
        private const string StartupKey = @"Software\SolidWorks\AddInsStartup";

        [STAThread]
        public static int Main(string[] args)
        {
            string addinPath = null;
            bool unregister = false;
            var documents = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--addin" && i + 1 < args.Length) addinPath = args[++i];
                else if (args[i] == "--unregister") unregister = true;
                else documents.Add(args[i]);
            }

            if (addinPath != null)
            {
                if (unregister)
                {
                    Unregister(addinPath);
                    return 0;
                }
                Register(addinPath);
            }

            Application.EnableVisualStyles();
            var app = new SldWorksApp();
            var addins = LoadAddins(app);
            using (var window = new HostWindow(app))
            {
                foreach (var path in documents)
                {
                    int errors = 0, warnings = 0;
                    if (app.OpenDoc6(Path.GetFullPath(path), 0, 0, "", ref errors, ref warnings) == null)
                        Console.WriteLine("[host] Could not open " + path + " (error " + errors + ")");
                }
                window.FormClosing += (s, e) =>
                {
                    foreach (var addin in addins)
                        Console.WriteLine("[host] DisconnectFromSW returned " + addin.DisconnectFromSW());
                    Console.WriteLine("[host] Command groups left: " + app.CommandManagers.Sum(m => m.Groups.Count)
                        + ", task panes left: " + app.TaskPanes.Count);
                };
                Application.Run(window);
            }
            return 0;
        }

        private static IEnumerable<Type> AddinTypes(Assembly assembly) =>
            assembly.GetTypes().Where(t => t.IsClass && t.IsPublic && typeof(ISwAddin).IsAssignableFrom(t)
                && t.GetCustomAttribute<ComVisibleAttribute>()?.Value == true && t.GetCustomAttribute<GuidAttribute>() != null);

        private static void CallRegistration<TAttribute>(Type type) where TAttribute : Attribute
        {
            foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                .Where(m => m.GetCustomAttribute<TAttribute>() != null))
                method.Invoke(null, new object[] { type });
        }

        /// <summary>What regasm /codebase does: the class's COM entry, then its own register function.</summary>
        public static void Register(string path)
        {
            var assembly = Assembly.LoadFrom(Path.GetFullPath(path));
            foreach (var type in AddinTypes(assembly))
            {
                string clsid = "{" + type.GUID.ToString().ToUpperInvariant() + "}";
                // Only the Class, Assembly and CodeBase values are written, under the current
                // user's classes; regasm /codebase writes to HKEY_CLASSES_ROOT and also sets the
                // server default value, threading model and runtime version, and registers the
                // ProgId.
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\CLSID\" + clsid + @"\InprocServer32"))
                {
                    key.SetValue("Class", type.FullName);
                    key.SetValue("Assembly", assembly.FullName);
                    key.SetValue("CodeBase", new Uri(assembly.Location).AbsoluteUri);
                }
                CallRegistration<ComRegisterFunctionAttribute>(type);
                Console.WriteLine("[host] Registered " + type.FullName + " " + clsid);
            }
        }

        public static void Unregister(string path)
        {
            var assembly = Assembly.LoadFrom(Path.GetFullPath(path));
            foreach (var type in AddinTypes(assembly))
            {
                CallRegistration<ComUnregisterFunctionAttribute>(type);
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\CLSID\{" + type.GUID.ToString().ToUpperInvariant() + "}", false);
                Console.WriteLine("[host] Unregistered " + type.FullName);
            }
        }

        /// <summary>The add-ins registered to load at startup, connected to the application.</summary>
        public static List<ISwAddin> LoadAddins(SldWorksApp app)
        {
            var loaded = new List<ISwAddin>();
            using (var addins = Registry.LocalMachine.OpenSubKey(AddinsKey))
            {
                foreach (string guid in addins?.GetSubKeyNames() ?? new string[0])
                {
                    using (var startup = Registry.CurrentUser.OpenSubKey(StartupKey + @"\" + guid))
                    {
                        if (startup == null || Convert.ToInt32(startup.GetValue(null, 0)) != 1) continue;
                    }
                    using (var server = Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID\" + guid.ToUpperInvariant() + @"\InprocServer32"))
                    {
                        if (server == null) continue;
                        // The add-in is built by reflection from the CodeBase file, unlike
                        // SolidWorks, which creates it through COM from the class registration.
                        var assembly = Assembly.LoadFrom(new Uri((string)server.GetValue("CodeBase")).LocalPath);
                        var addin = (ISwAddin)Activator.CreateInstance(assembly.GetType((string)server.GetValue("Class"), true));
                        bool connected = addin.ConnectToSW(app, loaded.Count + 1);
                        Console.WriteLine("[host] ConnectToSW " + guid + " returned " + connected);
                        if (connected) loaded.Add(addin);
                    }
                }
            }
            return loaded;
        }
    }

    /// <summary>Stands in for the SolidWorks window: menus, the document's tree and the task pane.</summary>
    public class HostWindow : Form
    {
        private readonly SldWorksApp _app;
        private readonly MenuStrip _menu = new MenuStrip();
        private readonly TreeView _tree = new TreeView { Dock = DockStyle.Fill };
        private readonly Panel _pane = new Panel { Dock = DockStyle.Right, Width = 360 };

        public HostWindow(SldWorksApp app)
        {
            _app = app;
            Text = "SolidWorks (stand-in)";
            Width = 1100;
            Height = 750;
            Controls.Add(_tree);
            Controls.Add(_pane);
            Controls.Add(_menu);
            MainMenuStrip = _menu;

            var file = new ToolStripMenuItem("&File");
            file.DropDownItems.Add("&Open...", null, (s, e) => OpenFile());
            file.DropDownItems.Add("&Save As...", null, (s, e) => SaveFile());
            file.DropDownItems.Add("&Close Document", null, (s, e) => { if (_app.Active != null) _app.CloseDoc(_app.Active.Title); });
            file.DropDownItems.Add("E&xit", null, (s, e) => Close());
            _menu.Items.Add(file);

            // The document's tree item selected, then deleted; a rebuild shows the tree anew.
            var edit = new ToolStripMenuItem("&Edit");
            edit.DropDownItems.Add(new ToolStripMenuItem("&Delete", null, (s, e) => DeleteSelected(), Keys.Delete));
            edit.DropDownItems.Add(new ToolStripMenuItem("&Rebuild", null, (s, e) => { _app.Active?.EditRebuild3(); ShowDocument(); }, Keys.Control | Keys.B));
            _menu.Items.Add(edit);

            // Menus are built once, here, from groups with HasMenu, whether or not Activate was
            // called and whatever item types were given; SolidWorks shows a group only once it is
            // activated, and puts an item on a menu only where its type asks for a menu item.
            // Toolbars and command tabs are not shown.
            foreach (var group in _app.CommandManagers.SelectMany(m => m.Groups).Where(g => g.HasMenu))
            {
                var menu = new ToolStripMenuItem(group.Title);
                foreach (var item in group.Items)
                {
                    var entry = new ToolStripMenuItem(item.Name) { ToolTipText = item.Tooltip };
                    entry.Click += (s, e) => _app.InvokeCallback(item.Callback);
                    menu.DropDownItems.Add(entry);
                }
                // Each item is enabled as its enable callback says, asked when the menu opens.
                menu.DropDownOpening += (s, e) =>
                {
                    // Only a returned 1, or no callback at all, enables an item here; SolidWorks
                    // also treats 3 as enabled and checked, and 2 as checked but disabled, so here
                    // 3 disables the item and nothing is ever checked.
                    for (int i = 0; i < group.Items.Count; i++)
                        menu.DropDownItems[i].Enabled = Convert.ToInt32(_app.InvokeCallback(group.Items[i].EnableCallback) ?? 1) == 1;
                };
                _menu.Items.Add(menu);
            }

            foreach (var pane in _app.TaskPanes.ToList())
            {
                pane.Changed += ShowPanes;
            }
            ShowPanes();
            _app.ActiveDocumentChanged += ShowDocument;
            ShowDocument();
        }

        private void OpenFile()
        {
            using (var dialog = new OpenFileDialog { Filter = "SolidWorks documents|*.sldprt;*.sldasm;*.slddrw|All files|*.*" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                int errors = 0, warnings = 0;
                if (_app.OpenDoc6(dialog.FileName, 0, 0, "", ref errors, ref warnings) == null)
                    MessageBox.Show(this, "Could not open " + dialog.FileName, Text);
            }
        }

        private void SaveFile()
        {
            var doc = _app.Active;
            if (doc == null) return;
            string ext = doc.DocumentType == (int)SolidWorks.Interop.swconst.swDocumentTypes_e.swDocDRAWING ? ".slddrw"
                : doc.DocumentType == (int)SolidWorks.Interop.swconst.swDocumentTypes_e.swDocASSEMBLY ? ".sldasm" : ".sldprt";
            using (var dialog = new SaveFileDialog { FileName = Path.GetFileNameWithoutExtension(doc.Title) + ext, Filter = "SolidWorks documents|*" + ext })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                int errors = 0, warnings = 0;
                if (!doc.SaveAs4(dialog.FileName, 0, 1, ref errors, ref warnings))
                    MessageBox.Show(this, "Could not save " + dialog.FileName, Text);
                ShowDocument();
            }
        }

        private void DeleteSelected()
        {
            if (!(_tree.SelectedNode?.Tag is IFeature feature) || _app.Active == null) return;
            if (feature.Select2(false, 0)) _app.Active.EditDelete();
            ShowDocument();
        }

        private void ShowPanes()
        {
            _pane.Controls.Clear();
            foreach (var pane in _app.TaskPanes.Where(p => p.Content != null && !p.Content.IsDisposed))
            {
                pane.Content.Dock = DockStyle.Fill;
                _pane.Controls.Add(pane.Content);
            }
            _pane.Visible = _pane.Controls.Count > 0;
        }

        private void ShowDocument()
        {
            _tree.Nodes.Clear();
            var doc = _app.Active;
            Text = "SolidWorks (stand-in)" + (doc == null ? "" : " - " + doc.Title);
            if (doc == null) return;
            var root = _tree.Nodes.Add(doc.Title);
            for (var f = doc.FirstFeature() as IFeature; f != null; f = f.GetNextFeature() as IFeature)
            {
                var node = root.Nodes.Add(f.Name + " (" + f.GetTypeName2() + ")");
                node.Tag = f;
                for (var sub = f.GetFirstSubFeature() as IFeature; sub != null; sub = sub.GetNextSubFeature() as IFeature)
                    node.Nodes.Add(sub.Name + " (" + sub.GetTypeName2() + ")").Tag = sub;
            }
            foreach (var c in doc.Data.Components)
                root.Nodes.Add(c.Name);
            var body = doc.Body;
            if (body != null && !body.IsEmpty)
                root.Nodes.Add(string.Format("Body: {0:0.###} x {1:0.###} x {2:0.###} mm, {3:0.##} mm³, {4} faces, {5} edges",
                    (body.Max[0] - body.Min[0]) * 1000, (body.Max[1] - body.Min[1]) * 1000, (body.Max[2] - body.Min[2]) * 1000,
                    body.Volume * 1e9, body.Faces.Count, body.Edges.Count));
            root.Expand();
        }
    }
}
