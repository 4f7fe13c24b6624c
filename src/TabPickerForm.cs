/*
 * Builds a dialog for choosing which open query tabs get a new connection, showing each tab's
 * server, database and login. Rows start checked from the shared LinkedTabGroup when it holds any
 * tabs, otherwise only the active tab is checked, and a tab with a running query can never be
 * checked. Shortcut buttons check all, none, or every tab on a highlighted row's server, while
 * Link and Unlink write to the LinkedTabGroup at once, whether or not the dialog later ends in OK.
 * After OK the caller reads CheckedTabs and KeepDatabase; UpdateButtons keeps the buttons and link
 * status in step with every check change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SolreNor.Ssms
{
    /// Which query tabs to change the connection for, with the tabs' servers visible.
    internal sealed class TabPickerForm : Form
    {
        private readonly ListView _list;
        private readonly CheckBox _keepDatabase;
        private readonly Button _ok, _link, _unlink;
        private readonly Label _linkStatus;
        /// <summary>
        /// Link and Unlink change this caller-supplied group directly, and Cancel does not undo
        /// those changes.
        /// </summary>
        private readonly LinkedTabGroup _linkedTabs;
        /// <summary>
        /// Index into each item's SubItems: index 0 holds the Tab text, so 1 is the Linked column,
        /// and this must follow the column order added below.
        /// </summary>
        private const int LinkedColumn = 1;

        /// Checks the linked group if one is saved from an earlier use of the dialog,
        /// otherwise the active tab.
        public TabPickerForm(IReadOnlyList<QueryTab> tabs, QueryTab activeTab, LinkedTabGroup linkedTabs)
        {
            _linkedTabs = linkedTabs;

            Text = BulkConnectionChanger.Title;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.Font;
            Font = SystemFonts.MessageBoxFont;
            ClientSize = new Size(920, 440);
            MinimumSize = new Size(560, 300);

            var info = new Label
            {
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = 40,
                Padding = new Padding(10, 10, 10, 0),
                Text = "Check the tabs to move to another server. The Connect dialog opens "
                     + "once for the first checked tab; the other checked tabs then use the same "
                     + "server and login. Link Tabs saves the checked tabs so they come back "
                     + "checked next time."
            };

            _list = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                CheckBoxes = true,
                FullRowSelect = true,
                GridLines = true,
                HideSelection = false,
                MultiSelect = true,
                ShowItemToolTips = true
            };
            _list.Columns.Add("Tab", 230);
            _list.Columns.Add("Linked", 60);
            _list.Columns.Add("Server", 230);
            _list.Columns.Add("Database", 170);
            _list.Columns.Add("Login", 190);
            foreach (var tab in tabs)
            {
                var editor = tab.Editor;
                // Read once per tab and used for the check state, the Login text and the grey
                // colour.
                var executing = editor.IsExecuting;
                // Checked is set here, before the ItemCheck handler below is attached, so the
                // running-query test must be part of this expression. For example, with two tabs
                // linked both start checked and the active tab only if it is one of them; with
                // nothing linked, the active tab alone is checked.
                var item = new ListViewItem(tab.Name ?? "(untitled)")
                {
                    Tag = tab,
                    ToolTipText = tab.Caption ?? tab.Name,

                    // A running query's connection cannot be changed, so its tab is not
                    // checked. The restored (linked) group, if there is one, else the
                    // active tab.
                    Checked = !executing && (linkedTabs.Count > 0
                        ? linkedTabs.Contains(tab)
                        : activeTab != null && ReferenceEquals(tab, activeTab))
                };
                // Same text RefreshLinkedColumn writes, so the column reads alike before and after
                // linking.
                item.SubItems.Add(linkedTabs.Contains(tab) ? "linked" : "");
                item.SubItems.Add(editor.ServerName ?? "(not connected)");
                item.SubItems.Add(editor.CurrentDatabase ?? "");
                item.SubItems.Add(executing ? "(query running - can't change)" : (editor.LoginDisplay ?? ""));
                if (executing) item.ForeColor = SystemColors.GrayText;
                _list.Items.Add(item);
            }
            // A running tab can't be checked, not even by clicking on its row.
            _list.ItemCheck += (s, e) =>
            {
                // ItemCheck fires before the state changes, so forcing NewValue back to Unchecked
                // vetoes it; this also covers Check All, Check Same Server and the Space handler,
                // which set Checked in code.
                if (e.NewValue == CheckState.Checked
                    && ((QueryTab)_list.Items[e.Index].Tag).Editor.IsExecuting)
                    e.NewValue = CheckState.Unchecked;
            };
            // ItemChecked fires after each change and keeps the OK and Link buttons current.
            _list.ItemChecked += (s, e) => UpdateButtons();
            _list.KeyDown += (s, e) =>
            {
                // With more than one row highlighted, Space sets them all to the opposite of the
                // first highlighted row's state, e.g. a checked first row and two unchecked ones
                // all become unchecked. The key is handled and suppressed so the list doesn't
                // toggle them again.
                if (e.KeyCode == Keys.Space && _list.SelectedItems.Count > 1)
                {
                    var check = !_list.SelectedItems[0].Checked;
                    foreach (ListViewItem item in _list.SelectedItems) item.Checked = check;
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
            };

            var checkAll = MakeButton("Check &All", (s, e) => SetAllChecked(true));
            var checkNone = MakeButton("Check &None", (s, e) => SetAllChecked(false));
            var checkSame = MakeButton("Check Same &Server", (s, e) => CheckSameServerAsSelected());
            _link = MakeButton("&Link Tabs", (s, e) => LinkCheckedTabs());
            _unlink = MakeButton("&Unlink", (s, e) => UnlinkTabs());
            _linkStatus = new Label
            {
                AutoSize = true,
                Margin = new Padding(8, 9, 3, 3),
                ForeColor = SystemColors.GrayText
            };
            var tips = new ToolTip();
            tips.SetToolTip(checkSame, "Check every tab on the same server as the highlighted row(s).");
            tips.SetToolTip(_link, "Remember the checked tabs as a group. They come back checked each time "
                                 + "this dialog opens, until you unlink them or close them. The dialog "
                                 + "stays open so you can continue.");
            tips.SetToolTip(_unlink, "Forget the linked group.");

            _keepDatabase = new CheckBox
            {
                Text = "&Keep each tab's current database (when it exists on the new server)",
                Checked = true,
                AutoSize = true,
                Margin = new Padding(3, 8, 3, 3)
            };

            // Like Cancel, OK only closes the dialog; the caller reads the result.
            _ok = MakeButton("&Change Connection...", (s, e) => { DialogResult = DialogResult.OK; Close(); });
            var cancel = MakeButton("Cancel", (s, e) => { DialogResult = DialogResult.Cancel; Close(); });
            AcceptButton = _ok;
            CancelButton = cancel;

            // Checking tabs one at a time is the slow way when they share a server, so the
            // usual ones are one click each along the top.
            var commonFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                Padding = new Padding(7, 4, 7, 0),
                FlowDirection = FlowDirection.LeftToRight
            };
            // An empty fixed-width label spaces the link buttons apart from the check buttons.
            var gap = new Label { AutoSize = false, Width = 16 };
            commonFlow.Controls.AddRange(new Control[] { checkAll, checkNone, checkSame, gap, _link, _unlink, _linkStatus });

            var buttons = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 3,
                RowCount = 1,
                Padding = new Padding(10, 8, 10, 10)
            };
            // The first column takes all spare width, pushing OK and Cancel to the right edge.
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _keepDatabase.Anchor = AnchorStyles.Left;
            _ok.Anchor = AnchorStyles.Right;
            cancel.Anchor = AnchorStyles.Right;
            buttons.Controls.Add(_keepDatabase, 0, 0);
            buttons.Controls.Add(_ok, 1, 0);
            buttons.Controls.Add(cancel, 2, 0);

            var listPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(10, 6, 10, 0)
            };
            listPanel.Controls.Add(_list);

            // Docking is applied from the last added control back: buttons take the bottom, info
            // the top, commonFlow the strip under info, and listPanel fills the rest.
            Controls.Add(listPanel);
            Controls.Add(commonFlow);
            Controls.Add(info);
            Controls.Add(buttons);

            // Needed once by hand because the ItemChecked handler was attached after the initial
            // check states were set.
            UpdateButtons();
        }

        /// <summary>
        /// Reflects the checkbox, which starts checked.
        /// </summary>
        public bool KeepDatabase { get { return _keepDatabase.Checked; } }

        /// <summary>The checked tabs, in the order they are listed.</summary>
        public List<QueryTab> CheckedTabs
        {
            get { return _list.Items.Cast<ListViewItem>().Where(i => i.Checked).Select(i => (QueryTab)i.Tag).ToList(); }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The first checked row is highlighted, focused and scrolled into view so keyboard use
            // starts there; with none checked only the list gets focus.
            var first = _list.Items.Cast<ListViewItem>().FirstOrDefault(i => i.Checked);
            if (first != null)
            {
                first.Selected = true;
                first.Focused = true;
                first.EnsureVisible();
            }
            _list.Focus();
        }

        private static Button MakeButton(string text, EventHandler onClick)
        {
            var b = new Button { Text = text, AutoSize = true, MinimumSize = new Size(90, 26) };
            b.Click += onClick;
            return b;
        }

        private void SetAllChecked(bool check)
        {
            // Each changed item still raises ItemCheck, so running tabs stay unchecked, and
            // ItemChecked, so the buttons refresh.
            _list.BeginUpdate();
            foreach (ListViewItem item in _list.Items) item.Checked = check;
            _list.EndUpdate();
        }

        private void CheckSameServerAsSelected()
        {
            // Servers come from the highlighted rows plus the focused row, compared without case,
            // with null names dropped; e.g. a highlighted tab on sql01 leads to every tab whose
            // server is SQL01 being checked.
            var servers = new HashSet<string>(
                _list.SelectedItems.Cast<ListViewItem>()
                     .Concat(_list.FocusedItem != null ? new[] { _list.FocusedItem } : new ListViewItem[0])
                     .Select(i => ((QueryTab)i.Tag).Editor.ServerName)
                     .Where(s => s != null),
                StringComparer.OrdinalIgnoreCase);
            // Nothing highlighted, or only unconnected tabs, leaves every check as it was.
            if (servers.Count == 0) return;
            _list.BeginUpdate();
            foreach (ListViewItem item in _list.Items)
                if (servers.Contains(((QueryTab)item.Tag).Editor.ServerName ?? "")) item.Checked = true;
            _list.EndUpdate();
        }

        private void LinkCheckedTabs()
        {
            // Hands the checked tabs, in list order, to the group, then redraws the Linked column
            // and the status text.
            _linkedTabs.Set(CheckedTabs);
            RefreshLinkedColumn();
        }

        private void UnlinkTabs()
        {
            _linkedTabs.Clear();
            RefreshLinkedColumn();
        }

        private void RefreshLinkedColumn()
        {
            _list.BeginUpdate();
            foreach (ListViewItem item in _list.Items)
                item.SubItems[LinkedColumn].Text = _linkedTabs.Contains((QueryTab)item.Tag) ? "linked" : "";
            _list.EndUpdate();
            // Button and label state depend on the group's count, so they are refreshed after the
            // column.
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            var checkedCount = _list.CheckedItems.Count;
            // OK needs at least one checked tab.
            _ok.Enabled = checkedCount > 0;

            // A group needs at least two checked tabs.
            _link.Enabled = checkedCount > 1;
            // Unlink and the status label follow the saved group, not the current checks; e.g.
            // three linked tabs read "3 tabs linked" even when none is checked now.
            _unlink.Enabled = _linkedTabs.Count > 0;
            _linkStatus.Text = _linkedTabs.Count > 0 ? _linkedTabs.Count + " tabs linked" : "No tabs linked";
        }
    }
}
