/*
 * Lets the user bring back query tabs recorded in TabHistoryStore, either the first entry the
 * store lists or one picked in a searchable dialog. ShowHistory runs TabHistoryForm modally and
 * reads its chosen entry before the form is disposed, while ReopenLast takes the first entry
 * straight from the store. Both end in Reopen, which reads the saved text, runs the New Query
 * command and writes the text into the window that became active, falling back to the clipboard
 * when no new window appears. The form keeps its own copy of the store's entries, refilters it
 * after a short typing pause, caches each entry's text by Id for searching and preview, and
 * deletes through the store. The command methods check that they run on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using ErrorHandler = Microsoft.VisualStudio.ErrorHandler;

namespace SolreNor.Ssms
{
    /// The tab history commands, plus the history form they open.
    internal sealed class TabHistory
    {
        /// <summary>
        /// Caption of the history form and of every message box shown by both classes.
        /// </summary>
        internal const string Title = "Tab History";

        private readonly AsyncPackage _package;
        private readonly TabHistoryStore _store;

        public TabHistory(AsyncPackage package, TabHistoryStore store)
        {
            _package = package;
            _store = store;
        }

        /// Search the saved tabs and reopen the chosen one.
        public void ShowHistory()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ShowHistory));
            TabHistoryEntry chosen;
            // ChosenEntry reads the list's selection, so it is taken inside the using block before
            // the form is disposed; the reopen itself happens only after the dialog is gone.
            using (var form = new TabHistoryForm(_store))
            {
                // Parent the dialog on the main window.
                if (form.ShowDialog(Shell.MainWindow()) != DialogResult.OK) return;
                chosen = form.ChosenEntry;
            }

            // An OK with no selected row leaves chosen null, so nothing is reopened.
            if (chosen != null) Reopen(chosen);
        }

        /// Put the most recently closed tab back, without a dialog.
        public void ReopenLast()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ReopenLast));
            // An empty store gives null here, and the user only gets a message.
            var last = _store.List().FirstOrDefault();
            if (last == null)
            {
                Shell.ShowMessage(_package, Title, "No closed tabs have been saved yet.", OLEMSGICON.OLEMSGICON_INFO);
                return;
            }
            Reopen(last);
        }

        /// Opens the saved text in a new query window and tells in the status bar where
        /// the tab was connected.
        private void Reopen(TabHistoryEntry entry)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Reopen));

            // A null result is treated as a missing text file, and no window is opened in that
            // case.
            var text = _store.ReadText(entry);
            if (text == null)
            {
                Shell.ShowMessage(_package, Title, "That entry's text file is missing.", OLEMSGICON.OLEMSGICON_WARNING);
                return;
            }

            // File > New Query, then take whichever window is active afterwards.
            var before = Shell.GetActiveDocumentFrame();
            // If the DTE service can't be had, the command is skipped, and any exception from it
            // is only logged; either way the frame check below finds no new window and the
            // clipboard fallback runs.
            try
            {
                if (ServiceProvider.GlobalProvider.GetService(typeof(EnvDTE.DTE)) is EnvDTE.DTE dte)
                    dte.ExecuteCommand("File.NewQuery", "");
            }
            catch (Exception e)
            {
                Log.Write("tab history: New Query threw " + Log.Describe(e));
            }

            // A new window counts only when the active frame is non-null and differs from the one
            // captured before, by reference and by Equals. For example, if New Query failed and
            // the same query tab is still active, editor stays null.
            var frame = Shell.GetActiveDocumentFrame();
            SqlEditor editor = null;
            if (frame != null && !ReferenceEquals(frame, before) && !Equals(frame, before))
            {
                // The document view is fetched only when GetProperty succeeds; a null from
                // TryCreate also ends in the fallback below.
                if (ErrorHandler.Succeeded(frame.GetProperty((int)__VSFPROPID.VSFPROPID_DocView, out var view)))
                    editor = SqlEditor.TryCreate(view);
            }

            if (editor == null)
            {
                // The reopen didn't land in a tab we can reach. The text isn't lost - put it
                // on the clipboard so Ctrl+V gets it back. Clipboard.SetText rejects an empty text.
                if (text.Length > 0) Clipboard.SetText(text);
                Log.Write("tab history: reopen " + entry.Id + ": no new query window, copied to clipboard");
                Shell.ShowMessage(_package, Title,
                    "No new query window was opened, so the text of \"" + entry.Name
                    + "\" was copied to the clipboard instead.", OLEMSGICON.OLEMSGICON_INFO);
                return;
            }

            // Reached only with a fresh window, so the saved text never replaces the contents of a
            // tab the user already had open.
            editor.Text = text;
            Log.Write("tab history: reopened " + entry.Id + " into a new query window");

            // Server "SQL01" with database "Sales" gives " (was on SQL01.Sales)", a server with no
            // database gives " (was on SQL01)", and no server gives nothing, whatever the
            // database.
            var from = string.IsNullOrEmpty(entry.Server)
                ? ""
                : " (was on " + entry.Server + (string.IsNullOrEmpty(entry.Database) ? "" : "." + entry.Database) + ")";
            // The {1:g} format prints ClosedAt as the current culture's short date and short time.
            Shell.SetStatusBarText(string.Format("Reopened {0} from {1:g}{2}.", entry.Name, entry.ClosedAt, from));
        }
    }

    /// Every saved close, newest first, searchable, with a preview and one-click reopen.
    internal sealed class TabHistoryForm : Form
    {
        private readonly TabHistoryStore _store;
        /// <summary>
        /// The form's own copy of the entries, taken once from the store; deletions remove from it,
        /// so refiltering never lists the store again.
        /// </summary>
        private readonly List<TabHistoryEntry> _entries;
        private readonly TextBox _search;
        private readonly Label _count;
        private readonly ListView _list;
        private readonly TextBox _preview;
        private readonly Button _open, _copy, _delete;
        /// <summary>
        /// Text per entry Id, including null for a missing or unreadable file, so each file is read
        /// at most once while the form is open.
        /// </summary>
        private readonly Dictionary<string, string> _textCache = new Dictionary<string, string>();
        /// <summary>
        /// Debounce for the search box: each keystroke restarts this 250 ms timer, so the list is
        /// refiltered only once typing pauses.
        /// </summary>
        private readonly Timer _searchDelay = new Timer { Interval = 250 };

        public TabHistoryForm(TabHistoryStore store)
        {
            _store = store;
            _entries = store.List();

            Text = TabHistory.Title;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.Font;
            Font = SystemFonts.MessageBoxFont;
            ClientSize = new Size(1000, 620);
            MinimumSize = new Size(600, 400);

            var searchLabel = new Label { Text = "&Search:", AutoSize = true, Anchor = AnchorStyles.Left };
            _search = new TextBox { Dock = DockStyle.Fill };
            _count = new Label { AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = SystemColors.GrayText };
            var searchRow = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 3,
                Padding = new Padding(10, 10, 10, 4)
            };
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            searchRow.Controls.Add(searchLabel, 0, 0);
            searchRow.Controls.Add(_search, 1, 0);
            searchRow.Controls.Add(_count, 2, 0);
            new ToolTip().SetToolTip(_search, "Matches the tab name, server, database or anywhere in the text.");

            _list = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                HideSelection = false,
                MultiSelect = true,
                ShowItemToolTips = true
            };
            _list.Columns.Add("Closed", 130);
            _list.Columns.Add("Tab", 220);
            _list.Columns.Add("Server", 200);
            _list.Columns.Add("Database", 150);
            _list.Columns.Add("Lines", 60, HorizontalAlignment.Right);

            _preview = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ReadOnly = true,
                WordWrap = false,
                ScrollBars = ScrollBars.Both,
                Font = new Font("Consolas", 10),
                BackColor = SystemColors.Window
            };

            // The list on top and its preview underneath, with a draggable divider.
            var split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Horizontal   // panels stacked, divider between them
            };
            split.Panel1.Controls.Add(_list);
            split.Panel2.Controls.Add(_preview);

            var listPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(10, 4, 10, 0)
            };
            listPanel.Controls.Add(split);

            // Open only sets OK and closes; the caller reads ChosenEntry afterwards, so the form
            // itself never reopens anything.
            _open = MakeButton("&Open in New Query", (s, e) => { DialogResult = DialogResult.OK; Close(); });
            _copy = MakeButton("&Copy", (s, e) => CopySelected());
            _delete = MakeButton("&Delete", (s, e) => DeleteSelected());
            var folder = MakeButton("Open &Folder", (s, e) => OpenFolder());
            var close = MakeButton("Close", (s, e) => { DialogResult = DialogResult.Cancel; Close(); });
            // With Open as AcceptButton, Enter in the search box opens the top match, which Fill
            // selects automatically.
            AcceptButton = _open;
            CancelButton = close;

            var retention = new Label
            {
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                ForeColor = SystemColors.GrayText,
                Text = string.Format("Kept for {0} days.", TabHistoryStore.KeepDays)
            };
            var buttonRow = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 6,
                RowCount = 1,
                Padding = new Padding(10, 8, 10, 10)
            };
            buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Column 0 takes all spare width, so the retention note stays left and the five
            // buttons, each sized to its text, line up on the right.
            for (var i = 0; i < 5; i++) buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            buttonRow.Controls.Add(retention, 0, 0);
            buttonRow.Controls.Add(folder, 1, 0);
            buttonRow.Controls.Add(_delete, 2, 0);
            buttonRow.Controls.Add(_copy, 3, 0);
            buttonRow.Controls.Add(_open, 4, 0);
            buttonRow.Controls.Add(close, 5, 0);

            // Docking is laid out from the last added control back to the first, so buttonRow and
            // searchRow take their bottom and top strips before listPanel, added first, fills what
            // is left.
            Controls.Add(listPanel);
            Controls.Add(searchRow);
            Controls.Add(buttonRow);

            _search.TextChanged += (s, e) => { _searchDelay.Stop(); _searchDelay.Start(); };
            // The tick stops the timer first, so it fires once per pause instead of every 250 ms.
            _searchDelay.Tick += (s, e) => { _searchDelay.Stop(); Fill(); };
            _search.KeyDown += (s, e) =>
            {
                // Down arrow hands focus from the search box to the list, and is marked handled so
                // the box doesn't act on it too.
                if (e.KeyCode == Keys.Down && _list.Items.Count > 0)
                {
                    _list.Focus();
                    e.Handled = true;
                }
            };
            _list.SelectedIndexChanged += (s, e) => ShowSelected();
            _list.DoubleClick += (s, e) =>
            {
                // A double-click with no row selected does nothing.
                if (ChosenEntry != null)
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
            };
            _list.KeyDown += (s, e) =>
            {
                // The Delete key goes through the same confirmation as the Delete button.
                if (e.KeyCode == Keys.Delete) DeleteSelected();
            };

            // The first fill runs with an empty search, so every entry is listed.
            Fill();
        }

        /// The entry to reopen, or null.
        public TabHistoryEntry ChosenEntry
        {
            // With several rows selected, the first selected row is the one opened, copied and
            // previewed, while Delete acts on all of them.
            get { return _list.SelectedItems.Count > 0 ? (TabHistoryEntry)_list.SelectedItems[0].Tag : null; }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Focus starts in the search box so the user can type at once.
            _search.Focus();
        }

        protected override void Dispose(bool disposing)
        {
            // The timer belongs to this form alone and is released with it.
            if (disposing) _searchDelay.Dispose();
            base.Dispose(disposing);
        }

        private void Fill()
        {
            // The search text splits on spaces and an entry is kept only if every term matches it;
            // e.g. "prod orders" keeps an entry on server PROD01 whose text contains ORDERS. With
            // no terms, All is true for every entry, so the whole list shows.
            var terms = _search.Text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var shown = _entries.Where(entry => terms.All(term => Matches(entry, term))).ToList();

            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var entry in shown)
            {
                // The date uses a fixed year-month-day pattern whatever the culture, and the entry
                // rides on Tag so a selected row maps back to it.
                var item = new ListViewItem(entry.ClosedAt.ToString("yyyy-MM-dd HH:mm")) { Tag = entry, ToolTipText = entry.Path };
                item.SubItems.Add(entry.Name);
                item.SubItems.Add(entry.Server ?? "");
                item.SubItems.Add(entry.Database ?? "");
                // N0 adds group separators, e.g. 12345 shows as 12,345 in an English culture.
                item.SubItems.Add(entry.Lines.ToString("N0"));
                _list.Items.Add(item);
            }
            _list.EndUpdate();

            // With no terms the label shows the total, e.g. "42 saved"; otherwise matches against
            // the total, e.g. "3 of 42".
            _count.Text = terms.Length == 0
                ? string.Format("{0} saved", _entries.Count)
                : string.Format("{0} of {1}", shown.Count, _entries.Count);

            // Selecting the top row raises SelectedIndexChanged, which updates the preview; the
            // explicit call after it still resets the preview and buttons when the filter leaves
            // the list empty.
            if (_list.Items.Count > 0) _list.Items[0].Selected = true;
            ShowSelected();
        }

        private bool Matches(TabHistoryEntry entry, string term)
        {
            // A term matches when it occurs anywhere in a field, compared ordinally without case,
            // and null fields never match. The text is tested last, so its file is read only when
            // name, server and database all miss.
            bool Has(string value) { return value != null && value.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0; }
            return Has(entry.Name) || Has(entry.Server) || Has(entry.Database) || Has(TextOf(entry));
        }

        private string TextOf(TabHistoryEntry entry)
        {
            if (!_textCache.TryGetValue(entry.Id, out var t))
            {
                // Any exception from the read is swallowed and cached as null, so a failing file
                // shows as missing and isn't retried.
                try { t = _store.ReadText(entry); }
                catch { t = null; }
                _textCache[entry.Id] = t;
            }
            return t;
        }

        private void ShowSelected()
        {
            var entry = ChosenEntry;
            // An entry with null text shows a placeholder, and no selection clears the preview.
            _preview.Text = entry != null ? (TextOf(entry) ?? "(text file missing)") : "";
            _open.Enabled = _copy.Enabled = entry != null;
            _delete.Enabled = _list.SelectedItems.Count > 0;
        }

        private void CopySelected()
        {
            var text = ChosenEntry == null ? null : TextOf(ChosenEntry);
            // Nothing is copied when no entry is chosen or its text is missing or empty.
            if (!string.IsNullOrEmpty(text)) Clipboard.SetText(text);
        }

        private void DeleteSelected()
        {
            // All selected rows are collected before asking; the question names the entry when
            // there is one and gives a count otherwise.
            var chosen = _list.SelectedItems.Cast<ListViewItem>().Select(i => (TabHistoryEntry)i.Tag).ToList();
            if (chosen.Count == 0) return;

            var message = chosen.Count == 1
                ? "Delete \"" + chosen[0].Name + "\" from the history?"
                : string.Format("Delete {0} entries from the history?", chosen.Count);
            if (MessageBox.Show(this, message, TabHistory.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // Each entry leaves both the store and the form's list, then Fill rebuilds the view
            // with the current search text still applied.
            foreach (var entry in chosen)
            {
                _store.Delete(entry);
                _entries.Remove(entry);
            }
            Fill();
        }

        /// Opens the history folder in Explorer.
        private static void OpenFolder()
        {
            // The folder is created first so Explorer can open it even before any tab was saved,
            // and the path is quoted so spaces in it stay one argument.
            System.IO.Directory.CreateDirectory(TabHistoryStore.Folder);
            System.Diagnostics.Process.Start("explorer.exe", "\"" + TabHistoryStore.Folder + "\"");
        }

        private static Button MakeButton(string text, EventHandler onClick)
        {
            // Buttons grow to fit their caption but never shrink below 90 by 26.
            var b = new Button { Text = text, AutoSize = true, MinimumSize = new Size(90, 26) };
            b.Click += onClick;
            return b;
        }
    }
}
