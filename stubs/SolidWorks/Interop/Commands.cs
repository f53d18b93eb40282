// Stand-in for SolidWorks: the command manager, command groups and tabs, and task pane views.
// They record what the add-in asks for, so the host can show it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.StandIn
{
    public partial class CommandManagerImpl : CommandManager
    {
        private readonly SldWorksApp _app;
        public CommandManagerImpl(SldWorksApp app) { _app = app; }

        public List<CommandGroupImpl> Groups { get; } = new List<CommandGroupImpl>();
        public List<CommandTabImpl> Tabs { get; } = new List<CommandTabImpl>();

        public CommandGroup CreateCommandGroup2(int id, string title, string tooltip, string hint, int position, bool ignorePrevious, ref int errors)
        {
            Groups.RemoveAll(g => g.Id == id);
            var group = new CommandGroupImpl(id, title);
            Groups.Add(group);
            errors = 0;
            return group;
        }

        public bool RemoveCommandGroup2(int id, bool runtimeOnly) => Groups.RemoveAll(g => g.Id == id) > 0;

        public CommandTab AddCommandTab(int documentType, string title)
        {
            var tab = new CommandTabImpl(documentType, title);
            Tabs.Add(tab);
            return tab;
        }

        public CommandTab GetCommandTab(int documentType, string title) =>
            Tabs.FirstOrDefault(t => t.DocumentType == documentType && t.Title == title);

        public bool RemoveCommandTab(CommandTab tab) => Tabs.Remove(tab as CommandTabImpl);
    }

    public partial class CommandItem
    {
        public string Name;
        public string Hint;
        public string Tooltip;
        public string Callback;
        public string EnableCallback;
        public int Types;
        public int CommandId;
    }

    public partial class CommandGroupImpl : CommandGroup
    {
        private static int _nextCommandId = 1000;

        public CommandGroupImpl(int id, string title)
        {
            Id = id;
            Title = title;
        }

        public int Id { get; }
        public string Title { get; }
        public bool Activated { get; private set; }
        public List<CommandItem> Items { get; } = new List<CommandItem>();
        public bool HasMenu { get; set; }
        public bool HasToolbar { get; set; }

        public int AddCommandItem2(string name, int position, string hint, string tooltip, int imageIndex,
            string callback, string enableCallback, int userId, int types)
        {
            Items.Add(new CommandItem
            {
                Name = name, Hint = hint, Tooltip = tooltip, Callback = callback,
                EnableCallback = enableCallback, Types = types, CommandId = _nextCommandId++,
            });
            return Items.Count - 1;
        }

        public int get_CommandID(int index) => index >= 0 && index < Items.Count ? Items[index].CommandId : -1;

        public bool Activate()
        {
            // Only records the call, and the host's menus never check it; SolidWorks creates the
            // group's menus and toolbars when Activate is called.
            Activated = true;
            return true;
        }
    }

    public partial class CommandTabImpl : CommandTab
    {
        public CommandTabImpl(int documentType, string title)
        {
            DocumentType = documentType;
            Title = title;
        }

        public int DocumentType { get; }
        public string Title { get; }
        public List<CommandTabBoxImpl> Boxes { get; } = new List<CommandTabBoxImpl>();

        public CommandTabBox AddCommandTabBox()
        {
            var box = new CommandTabBoxImpl();
            Boxes.Add(box);
            return box;
        }
    }

    public partial class CommandTabBoxImpl : CommandTabBox
    {
        public List<int> CommandIds { get; } = new List<int>();

        public bool AddCommands(int[] ids, int[] textDisplay)
        {
            CommandIds.AddRange(ids ?? new int[0]);
            return true;
        }
    }

    public partial class TaskpaneViewImpl : TaskpaneView
    {
        private readonly SldWorksApp _app;

        public TaskpaneViewImpl(SldWorksApp app, string icon, string title)
        {
            _app = app;
            Icon = icon;
            Title = title;
        }

        public string Icon { get; }
        public string Title { get; }
        public Control Content { get; private set; }
        public bool Deleted { get; private set; }

        /// <summary>Raised when the pane gets its content or is deleted (the host's window listens).</summary>
        public event Action Changed;

        public bool DisplayWindowFromHandlex64(long handle)
        {
            // Control.FromHandle finds only a Windows Forms control of this process, so a native
            // window gives null content; SolidWorks hosts any window handle.
            Content = Control.FromHandle(new IntPtr(handle));
            Changed?.Invoke();
            return Content != null;
        }

        public object AddControl(string progIdOrHandle, string license)
        {
            long handle;
            // Only a number, taken as a window handle, gives content; SolidWorks creates the
            // ActiveX control that a ProgID names, which here leaves Content as it was.
            if (long.TryParse(progIdOrHandle, out handle)) DisplayWindowFromHandlex64(handle);
            return Content;
        }

        public bool DeleteView()
        {
            Deleted = true;
            _app.TaskPanes.Remove(this);
            Changed?.Invoke();
            return true;
        }
    }
}
