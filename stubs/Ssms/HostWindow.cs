// Stand-in SSMS host: the main window with its document well of query tabs, its menus and status bar,
// and the shell services the add-in asks for. It loads BrillPackage as the shell does and does SSMS's
// part around it, no more.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.SqlServer.Management.Smo.RegSvrEnum;
using Microsoft.SqlServer.Management.UI.VSIntegration.Editors;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.PlatformUI.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using SolreNor.Ssms;

namespace SsmsHost
{
    public sealed class HostWindow : Form, IServiceProvider, IVsUIShell, IVsMonitorSelection, IVsStatusbar, IVsRunningDocumentTable, EnvDTE.DTE
    {
        // Not a tab stop: Mono's TabControl fails when the focus moves to it as its last page goes.
        private readonly TabControl _well = new TabControl { Dock = DockStyle.Fill, TabStop = false };
        private readonly ToolStripStatusLabel _status = new ToolStripStatusLabel { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        private readonly ToolStripComboBox _databases = new ToolStripComboBox { Name = "databases", DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly List<QueryWindowFrame> _frames = new List<QueryWindowFrame>();
        private readonly Dictionary<uint, IVsRunningDocTableEvents> _sinks = new Dictionary<uint, IVsRunningDocTableEvents>();
        private QueryWindowFrame _shown;
        private uint _nextCookie = 1;
        private int _nextQuery = 1;
        private bool _fillingDatabases;

        public HostWindow()
        {
            Text = "SQL Server Management Studio (stand-in)";
            ClientSize = new System.Drawing.Size(1000, 700);

            var file = new ToolStripMenuItem("&File");
            file.DropDownItems.Add(new ToolStripMenuItem("&New Query", null, (s, e) => NewQuery(), Keys.Control | Keys.N));
            file.DropDownItems.Add(new ToolStripMenuItem("&Close", null, (s, e) => CloseFrame(ActiveFrame), Keys.Control | Keys.F4));
            file.DropDownItems.Add(new ToolStripMenuItem("E&xit", null, (s, e) => Close()));
            var query = new ToolStripMenuItem("&Query");
            query.DropDownItems.Add(new ToolStripMenuItem("&Execute", null, (s, e) => ActiveFrame?.Editor.Execute(), Keys.F5));
            query.DropDownItems.Add(new ToolStripMenuItem("Cancel Executing &Query", null, (s, e) => ActiveFrame?.Editor.CancelExecution(), Keys.Alt | Keys.Pause));
            Tools = new ToolStripMenuItem("&Tools");
            AddPackageCommands(Tools, Path.Combine(Path.GetDirectoryName(typeof(HostWindow).Assembly.Location), "BrillPackage.vsct"));
            var menu = new MenuStrip();
            menu.Items.AddRange(new ToolStripItem[] { file, query, Tools });

            var toolbar = new ToolStrip();
            toolbar.Items.Add(new ToolStripLabel("Available databases:"));
            toolbar.Items.Add(_databases);
            _databases.SelectedIndexChanged += (s, e) => UseDatabase(_databases.SelectedItem as string);

            var statusBar = new StatusStrip();
            statusBar.Items.Add(_status);

            Controls.Add(_well);
            Controls.Add(toolbar);
            Controls.Add(menu);
            Controls.Add(statusBar);
            MainMenuStrip = menu;

            _well.SelectedIndexChanged += (s, e) => ShowSelected();
            Application.Idle += RefreshActiveTab;
            ViewManager.Instance.WindowProfile = new DocumentWell(_well);
        }

        public BrillPackage Package { get; private set; }

        public ToolStripMenuItem Tools { get; }

        public string StatusText => _status.Text;

        /// <summary>The available-databases box for the active tab.</summary>
        public ToolStripComboBox DatabaseBox => _databases;

        public IReadOnlyList<QueryWindowFrame> Frames => _frames;

        public QueryWindowFrame ActiveFrame => _frames.FirstOrDefault(f => f.Page == _well.SelectedTab);

        /// <summary>Loads the add-in as the shell does: creates the package, sites it and awaits its initialization on this, the UI thread.</summary>
        public async Task LoadPackageAsync()
        {
            Package = new BrillPackage();
            try
            {
                await Package.LoadAsync(this, CancellationToken.None);
            }
            catch (Exception e)
            {
                Ask(Text, "The add-in failed to load: " + e, OLEMSGBUTTON.OLEMSGBUTTON_OK);
            }
        }

        /// <summary>File > New Query: a tab connected like the active one, or through the Connect dialog when there is none.</summary>
        public QueryWindowFrame NewQuery()
        {
            UIConnectionInfo info = ActiveFrame != null ? ActiveFrame.Editor.QueryExecutor.ConnectionStrategy.UIConnectionInfo?.Copy() : Connect(null);
            var editor = new SqlScriptEditorControl(Connect, (text, buttons) => Ask(Text, text, buttons)) { Dock = DockStyle.Fill };
            var frame = new QueryWindowFrame(this, _nextCookie++, "SQLQuery" + _nextQuery++ + ".sql", editor);
            if (info != null)
            {
                try
                {
                    editor.QueryExecutor.ConnectionStrategy.SetConnectionInfo(info);
                }
                catch (DbException e)
                {
                    Ask(Text, e.Message, OLEMSGBUTTON.OLEMSGBUTTON_OK);
                }
            }
            _frames.Add(frame);
            // As SSMS does by default, a new tab opens at the left of the document well.
            _well.TabPages.Insert(0, frame.Page);
            Activate(frame);
            return frame;
        }

        /// <summary>Closes a query window; the running document table hears of it first.</summary>
        public void CloseFrame(QueryWindowFrame frame)
        {
            if (frame == null)
                return;
            // A closing window is hidden first, then its document's last lock goes.
            foreach (IVsRunningDocTableEvents sink in _sinks.Values.ToList())
            {
                sink.OnAfterDocumentWindowHide(frame.Cookie, frame);
                sink.OnBeforeLastDocumentUnlock(frame.Cookie, 0, 0, 0);
            }
            if (_shown == frame)
                _shown = null;
            _frames.Remove(frame);
            _well.TabPages.Remove(frame.Page);
            frame.Editor.CancelExecution();
            frame.Editor.QueryExecutor.ConnectionStrategy.Connection?.Close();
            frame.Editor.Dispose();
            ShowSelected();
        }

        internal void Activate(QueryWindowFrame frame)
        {
            _well.SelectedTab = frame.Page;
            ShowSelected();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing the shell closes every document, so each query tab goes through the table's events.
            while (_frames.Count > 0)
                CloseFrame(_frames[0]);
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Application.Idle -= RefreshActiveTab;
            Package?.Dispose();
            base.OnFormClosed(e);
        }

        // Tools menu items from the add-in's command table: each button's text, command set and id.
        private void AddPackageCommands(ToolStripMenuItem tools, string vsctFile)
        {
            XNamespace ns = "http://schemas.microsoft.com/VisualStudio/2005-10-18/CommandTable";
            XDocument table = XDocument.Load(vsctFile);
            var guids = table.Descendants(ns + "GuidSymbol").ToDictionary(g => (string)g.Attribute("name"), g => new Guid((string)g.Attribute("value")));
            var ids = table.Descendants(ns + "IDSymbol").ToDictionary(
                i => (string)i.Parent.Attribute("name") + "." + (string)i.Attribute("name"),
                i => Convert.ToInt32((string)i.Attribute("value"), 16));
            foreach (XElement button in table.Descendants(ns + "Button"))
            {
                string set = (string)button.Attribute("guid");
                var command = new CommandID(guids[set], ids[set + "." + (string)button.Attribute("id")]);
                tools.DropDownItems.Add(new ToolStripMenuItem((string)button.Descendants(ns + "ButtonText").First(), null, (s, e) => RunCommand(command)));
            }
        }

        private void RunCommand(CommandID command)
        {
            (Package?.GetService(typeof(IMenuCommandService)) as IMenuCommandService)?.GlobalInvoke(command);
        }

        private UIConnectionInfo Connect(UIConnectionInfo current)
        {
            using (var dialog = new ConnectDialog(current))
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.ConnectionInfo : null;
        }

        private DialogResult Ask(string title, string text, OLEMSGBUTTON buttons)
        {
            using (var box = new MessageForm(title, text, buttons))
                return box.ShowDialog(this);
        }

        // The shown tab changed: the table hears of the one hidden and the one shown.
        private void ShowSelected()
        {
            // Mono's TabControl shows a page only when its selected index changes, which an insert before the
            // shown page or the shown page's removal doesn't do; so the well shows the selected page itself.
            foreach (Control page in _well.TabPages)
                page.Visible = page == _well.SelectedTab;
            QueryWindowFrame active = ActiveFrame;
            if (active == _shown)
                return;
            QueryWindowFrame hidden = _shown;
            _shown = active;
            foreach (IVsRunningDocTableEvents sink in _sinks.Values.ToList())
            {
                if (hidden != null)
                    sink.OnAfterDocumentWindowHide(hidden.Cookie, hidden);
                if (active != null)
                    sink.OnBeforeDocumentWindowShow(active.Cookie, active.FirstShow ? 1 : 0, active);
            }
            if (active != null)
            {
                active.FirstShow = false;
                // The shown editor takes the keyboard; otherwise typing goes on into the hidden one.
                active.Editor.Controls["query"].Focus();
            }
            RefreshActiveTab(this, EventArgs.Empty);
        }

        // Keeps the tab captions and the available-databases box in step with the sessions.
        private void RefreshActiveTab(object sender, EventArgs e)
        {
            foreach (QueryWindowFrame frame in _frames)
                if (frame.Page.Text != frame.Caption)
                    frame.Page.Text = frame.Caption;
            ServerConnection session = ActiveFrame?.Editor.QueryExecutor.ConnectionStrategy.Connection;
            string[] databases = session?.State == System.Data.ConnectionState.Open ? session.Server.Databases.ToArray() : new string[0];
            _fillingDatabases = true;
            if (!databases.SequenceEqual(_databases.Items.Cast<string>()))
            {
                _databases.Items.Clear();
                _databases.Items.AddRange(databases);
            }
            if (session != null && !Equals(_databases.SelectedItem, session.Database))
                _databases.SelectedItem = session.Database;
            _fillingDatabases = false;
        }

        private void UseDatabase(string database)
        {
            ServerConnection session = ActiveFrame?.Editor.QueryExecutor.ConnectionStrategy.Connection;
            if (_fillingDatabases || database == null || session == null)
                return;
            try
            {
                session.ChangeDatabase(database);
            }
            catch (DbException e)
            {
                Ask(Text, e.Message, OLEMSGBUTTON.OLEMSGBUTTON_OK);
            }
            RefreshActiveTab(this, EventArgs.Empty);
        }

        object IServiceProvider.GetService(Type serviceType)
        {
            // Only these five services are offered and any other type gives null in this stub,
            // while the real shell provides many more services through the same provider.
            if (serviceType == typeof(SVsUIShell) || serviceType == typeof(SVsShellMonitorSelection) || serviceType == typeof(SVsStatusbar)
                || serviceType == typeof(SVsRunningDocumentTable) || serviceType == typeof(EnvDTE.DTE))
                return this;
            return null;
        }

        // IVsUIShell: frames in the order they were opened.
        public int GetDocumentWindowEnum(out IEnumWindowFrames ppenum)
        {
            ppenum = new FrameEnumerator(_frames.ToArray());
            return VSConstants.S_OK;
        }

        public int GetDialogOwnerHwnd(out IntPtr phwnd)
        {
            phwnd = Handle;
            return VSConstants.S_OK;
        }

        public int ShowMessageBox(uint dwCompRole, ref Guid rclsidComp, string pszTitle, string pszText, string pszHelpFile,
            uint dwHelpContextID, OLEMSGBUTTON msgbtn, OLEMSGDEFBUTTON msgdefbtn, OLEMSGICON msgicon, int fSysAlert, out int pnResult)
        {
            // The help file, help context, default button, icon and system-alert arguments are
            // ignored here, unlike the shell's message box, which uses them.
            pnResult = (int)Ask(pszTitle, pszText, msgbtn);
            return VSConstants.S_OK;
        }

        // IVsMonitorSelection: the active tab's frame.
        public int GetCurrentElementValue(uint elementid, out object pvarValue)
        {
            // Only the document frame element is answered; every other element id gives null with
            // S_OK in this stub, while the real selection service tracks more elements, such as
            // the window frame.
            pvarValue = elementid == (uint)VSConstants.VSSELELEMID.SEID_DocumentFrame ? ActiveFrame : null;
            return VSConstants.S_OK;
        }

        // IVsStatusbar
        public int SetText(string pszText)
        {
            _status.Text = pszText;
            return VSConstants.S_OK;
        }

        // IVsRunningDocumentTable
        public int AdviseRunningDocTableEvents(IVsRunningDocTableEvents pSink, out uint pdwCookie)
        {
            pdwCookie = (uint)_sinks.Count + 1;
            while (_sinks.ContainsKey(pdwCookie))
                pdwCookie++;
            _sinks.Add(pdwCookie, pSink);
            return VSConstants.S_OK;
        }

        public int UnadviseRunningDocTableEvents(uint dwCookie)
        {
            _sinks.Remove(dwCookie);
            return VSConstants.S_OK;
        }

        /// <summary>The document's moniker and its text buffer as the doc data, an IUnknown the caller releases.</summary>
        public int GetDocumentInfo(uint docCookie, out uint pgrfRDTFlags, out uint pdwReadLocks, out uint pdwEditLocks,
            out string pbstrMkDocument, out IVsHierarchy ppHier, out uint pitemid, out IntPtr ppunkDocData)
        {
            QueryWindowFrame frame = _frames.FirstOrDefault(f => f.Cookie == docCookie);
            // Flags, lock counts and item id are always zero and the hierarchy null in this stub,
            // while the real running document table reports each document's actual flags, locks
            // and hierarchy.
            pgrfRDTFlags = pdwReadLocks = pdwEditLocks = pitemid = 0;
            pbstrMkDocument = frame?.Moniker;
            ppHier = null;
            ppunkDocData = frame != null ? Marshal.GetIUnknownForObject(frame.Editor.TextBuffer) : IntPtr.Zero;
            return frame != null ? VSConstants.S_OK : VSConstants.E_FAIL;
        }

        // EnvDTE.DTE
        public void ExecuteCommand(string CommandName, string CommandArgs = "")
        {
            // Only File.NewQuery runs here, and every other name throws an ArgumentException,
            // while DTE runs any command the shell has by its name.
            if (CommandName != "File.NewQuery")
                throw new ArgumentException("Command \"" + CommandName + "\" is not available.", nameof(CommandName));
            NewQuery();
        }

        private sealed class FrameEnumerator : IEnumWindowFrames
        {
            private readonly QueryWindowFrame[] _frames;
            private int _next;

            public FrameEnumerator(QueryWindowFrame[] frames)
            {
                _frames = frames;
            }

            public int Next(uint celt, IVsWindowFrame[] rgelt, out uint pceltFetched)
            {
                pceltFetched = 0;
                while (pceltFetched < celt && _next < _frames.Length)
                    rgelt[pceltFetched++] = _frames[_next++];
                return pceltFetched == celt ? VSConstants.S_OK : 1;
            }
        }

        // The window layout as the shell's view manager has it: the tabs' views, in the order shown.
        private sealed class DocumentWell
        {
            private readonly TabControl _well;

            public DocumentWell(TabControl well)
            {
                _well = well;
            }

            public IEnumerable Children => _well.TabPages;
        }
    }

    /// <summary>One query window: its tab page in the document well, its editor and its document cookie.</summary>
    public sealed class QueryWindowFrame : IVsWindowFrame
    {
        private readonly HostWindow _host;

        internal QueryWindowFrame(HostWindow host, uint cookie, string moniker, SqlScriptEditorControl editor)
        {
            _host = host;
            Cookie = cookie;
            Moniker = moniker;
            Editor = editor;
            Page = new TabPage(moniker);
            Page.Controls.Add(editor);
        }

        public uint Cookie { get; }
        public string Moniker { get; }
        public SqlScriptEditorControl Editor { get; }
        public TabPage Page { get; }
        internal bool FirstShow { get; set; } = true;

        /// <summary>The frame's view in the document well's layout.</summary>
        internal object FrameView => Page;

        public string Caption
        {
            get
            {
                ConnectionStrategy strategy = Editor.QueryExecutor.ConnectionStrategy;
                ServerConnection session = strategy.Connection;
                if (session == null || session.State != System.Data.ConnectionState.Open)
                    return Moniker + " - not connected";
                string login = string.IsNullOrEmpty(strategy.UIConnectionInfo.UserName) ? "Windows" : strategy.UIConnectionInfo.UserName;
                return Moniker + " - " + session.Server.Name + "." + session.Database + " (" + login + ")" + (Editor.QueryExecutor.IsExecuting ? " Executing..." : "");
            }
        }

        public int Show()
        {
            _host.Activate(this);
            return VSConstants.S_OK;
        }

        public int GetProperty(int propid, out object pvar)
        {
            // Only these four properties are answered; every other property id gives E_FAIL in
            // this stub, while a real window frame answers many more.
            switch ((__VSFPROPID)propid)
            {
                case __VSFPROPID.VSFPROPID_DocView:
                    pvar = Editor;
                    break;
                case __VSFPROPID.VSFPROPID_Caption:
                    pvar = Caption;
                    break;
                case __VSFPROPID.VSFPROPID_pszMkDocument:
                    pvar = Moniker;
                    break;
                case __VSFPROPID.VSFPROPID_DocCookie:
                    pvar = Cookie;
                    break;
                default:
                    pvar = null;
                    return VSConstants.E_FAIL;
            }
            return VSConstants.S_OK;
        }
    }
}
