/*
 * Runs the bulk-connection command. It lists open query tabs, drops closed tabs from the linked
 * group, logs each tab's state and lets the user choose tabs in `TabPickerForm`. The first chosen
 * tab is reconnected through the connection dialog. A copy of its resulting connection info is
 * then passed to each remaining tab, so no further dialogs appear. When the user asked to keep
 * databases, `RestoreDatabase` probes the new server and decides whether to switch each tab back
 * to the database it had. Every tab that is skipped or fails adds a line to `problems`, and these
 * are shown together in one warning box after a status-bar summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace SolreNor.Ssms
{
    /// <summary>The menu action: pick query tabs, then repoint their connections.</summary>
    internal sealed class BulkConnectionChanger
    {
        /// <summary>
        /// Used as the caption of this class's message boxes and, via the package, of the box shown
        /// when the command throws.
        /// </summary>
        internal const string Title = "Change Connection for Multiple Tabs";

        private readonly Microsoft.VisualStudio.Shell.AsyncPackage _package;
        private readonly LinkedTabGroup _linkedTabs;

        public BulkConnectionChanger(Microsoft.VisualStudio.Shell.AsyncPackage package, LinkedTabGroup linkedTabs)
        {
            _package = package;
            _linkedTabs = linkedTabs;
        }

        /// <summary>
        /// Must be called on the UI thread; the package's command handler checks this before
        /// calling.
        /// </summary>
        public void Run()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            List<QueryTab> tabs = QueryTab.GetOpenTabs();
            Log.Write($"--- change connection: SSMS {Log.SsmsVersion()}, {tabs.Count} query tab(s) open, "
                      + $"{_linkedTabs.Count} linked before pruning");

            // With no open tabs the method returns before `Prune`, so the linked group keeps its
            // old entries.
            if (tabs.Count == 0)
            {
                ShowMessage("There are no open query tabs.", OLEMSGICON.OLEMSGICON_INFO);
                return;
            }

            // A tab closed since the last run must not be reconnected.
            _linkedTabs.Prune(tabs);

            IVsWindowFrame activeFrame = Shell.GetActiveDocumentFrame();
            // `sourceTab` is null when the active document is not one of the query tabs; it is
            // passed to the picker as is.
            QueryTab sourceTab = tabs.FirstOrDefault(t => t.IsSameFrame(activeFrame));

            // Labels follow list position, e.g. the third tab in `tabs` becomes "tab 3"; every
            // later log line looks tabs up here.
            var position = tabs.Select((t, i) => new
            {
                t,
                i
            })
                .ToDictionary(x => x.t, x => $"tab {x.i + 1}");   // SSMS tab order, used only in the log

            foreach (QueryTab tab in tabs)
                Log.Write(position[tab] + ": " + Log.Id("srv", tab.Editor.ServerName) + " " + Log.Id("db", tab.Editor.CurrentDatabase) + " "
                          + $"connected={tab.Editor.IsConnected} executing={tab.Editor.IsExecuting} linked={_linkedTabs.Contains(tab)}");

            List<QueryTab> chosen;
            bool restoreDatabase;
            // The picker may change `_linkedTabs`, as the next log line shows; its results are
            // read before it is disposed.
            using (var picker = new TabPickerForm(tabs, sourceTab, _linkedTabs))
            {
                DialogResult result = picker.ShowDialog(Shell.MainWindow());
                Log.Write($"picker closed: {result}, linked now {_linkedTabs.Count}");
                // Any result other than OK ends the run with no connection changed.
                if (result != DialogResult.OK)
                    return;

                chosen = picker.CheckedTabs;
                restoreDatabase = picker.KeepDatabase;
            }

            // An OK with nothing checked ends silently, without a message.
            if (chosen.Count == 0)
                return;

            Log.Write($"selected: {string.Join(", ", chosen.Select(t => position[t]))}; keep database={restoreDatabase}");

            // Captured before anything changes, because connecting the first tab changes the other
            // tabs' session database too. Captured per tab, because the context-menu path can target
            // more than one database.
            var databaseBefore = chosen.ToDictionary(t => t, t => t.Editor.CurrentDatabase);

            var problems = new List<string>();

            // First tab goes through the connection dialog exactly once. Every later tab reuses its
            // connection string, with no dialog.
            QueryTab first = chosen[0];
            // A busy first tab stops the whole run, because every other tab depends on its
            // connection; later busy tabs are only skipped.
            if (first.Editor.IsExecuting)
            {
                Log.Write(position[first] + ": first tab is executing; stopped");
                ShowMessage("\"" + first.Name + "\" is running a query. Wait for it to finish, then try again.",
                            OLEMSGICON.OLEMSGICON_WARNING);
                return;
            }

            // Brings the first tab to the front before its connection dialog opens.
            first.Frame.Show();
            // Passing null makes `Reconnect` show the dialog; any outcome other than `Connected`
            // ends the run with no summary or report.
            ReconnectOutcome firstOutcome = first.Editor.Reconnect(null);
            Log.Write($"{position[first]}: connect dialog -> {firstOutcome}, now {Log.Id("srv", first.Editor.ServerName)} {Log.Id("db", first.Editor.CurrentDatabase)}");
            if (firstOutcome != ReconnectOutcome.Connected)
                return;

            object parameters = first.Editor.PrimaryConnectionInfo;
            if (parameters == null)
            {
                Log.Write(position[first] + ": no connection info after connecting; stopped");
                return;
            }

            // The first tab keeps the original instance; each later reconnect is given this copy.
            parameters = SqlEditor.CopyConnectionInfo(parameters);   // never hand the same instance to two tabs
            string targetServer = first.Editor.ServerName;
            // Counts the first tab as already changed. For example, with 4 tabs chosen, where one
            // is busy and one declines, the summary reads "Changed 2 of 4".
            int changed = 1;

            // The first tab's database is restored before any other tab reconnects.
            if (restoreDatabase)
                RestoreDatabase(first, position[first], databaseBefore[first], problems);

            foreach (QueryTab tab in chosen.Skip(1))
            {
                if (tab.Editor.IsExecuting)
                {
                    Log.Write(position[tab] + ": executing; skipped");
                    problems.Add(tab.Name + ": skipped, a query is running.");
                    continue;
                }

                ReconnectOutcome outcome;
                // A throw from one tab is recorded and the loop moves on, so the other tabs are
                // still tried.
                try
                {
                    outcome = tab.Editor.Reconnect(parameters);
                }
                catch (Exception e)
                {
                    Log.Write(position[tab] + ": reconnect threw " + Log.Describe(e));
                    problems.Add(tab.Name + ": " + e.Message);
                    continue;
                }

                Log.Write($"{position[tab]}: reconnect -> {outcome}, now {Log.Id("srv", tab.Editor.ServerName)} {Log.Id("db", tab.Editor.CurrentDatabase)}");
                switch (outcome)
                {
                    case ReconnectOutcome.Connected:
                        changed++;
                        if (restoreDatabase)
                            RestoreDatabase(tab, position[tab], databaseBefore[tab], problems);
                        break;
                    // `Declined` is reported as an uncommitted open transaction keeping the old
                    // connection.
                    case ReconnectOutcome.Declined:
                        problems.Add(tab.Name + ": left on its old connection (open transaction not committed).");
                        break;
                    default:
                        problems.Add(tab.Name + ": left on its old connection (connection cancelled or failed).");
                        break;
                }
            }

            // Bring back the tab that was active when the command started.
            if (activeFrame != null && !first.IsSameFrame(activeFrame))
            {
                // `first.Frame.Show()` moved focus, so the tab that was active at the start is
                // shown again, unless it was the first tab itself.
                activeFrame.Show();
            }

            string summary = $"Changed {changed} of {chosen.Count} tab(s) to {targetServer}.";
            Log.Write($"done: changed {changed} of {chosen.Count}, {problems.Count} problem(s)");
            Shell.SetStatusBarText(summary);

            // The message box appears only when something went wrong; otherwise the status bar is
            // the only feedback.
            if (problems.Count > 0)
            {
                var report = new System.Text.StringBuilder(summary).AppendLine().AppendLine();
                foreach (string problem in problems)
                    report.AppendLine(problem);
                report.AppendLine().Append("Details: ").Append(Log.FilePath);
                ShowMessage(report.ToString(), OLEMSGICON.OLEMSGICON_WARNING);
            }
        }

        /// <summary>
        /// Catches every exception and reports problems only through `problems`, so one tab's
        /// failure cannot stop the loop in `Run`. Checks run in this order: no earlier database,
        /// already there, probe missing, database missing from a complete list, access explicitly
        /// denied, then the switch itself.
        /// </summary>
        private static void RestoreDatabase(QueryTab tab, string label, string database, List<string> problems)
        {
            SqlEditor editor = tab.Editor;
            string id = Log.Id("db", database);
            if (string.IsNullOrEmpty(database))
            {
                Log.Write(label + ": restore skipped, tab had no database before");
                return;
            }

            // The comparison ignores case, so "Sales" and "SALES" count as the same database and
            // nothing is switched.
            if (string.Equals(editor.CurrentDatabase, database, StringComparison.OrdinalIgnoreCase))
            {
                Log.Write(label + ": already in " + id);
                return;
            }

            try
            {
                // A null probe means the tab's connection is not open.
                DatabaseProbe probe = editor.ProbeDatabase(database);
                if (probe == null)
                {
                    Log.Write(label + ": restore " + id + " skipped, connection not open");
                    problems.Add(tab.Name + ": not connected, so database [" + database + "] wasn't restored.");
                    return;
                }

                Log.Write(label + ": probe " + id + $": engineEdition={probe.EngineEdition} azureSqlDb={probe.IsAzureSqlDatabase} "
                          + $"listed={probe.Listed} hasAccess={probe.HasAccess?.ToString() ?? "null"} "
                          + $"in {Log.Id("db", probe.CurrentDatabase)} canSeeAll={probe.CanSeeAllDatabases}");

                // Only claim "doesn't exist" from a list that is known to be complete. A contained
                // user with just enough rights to connect sees only their own database here.
                if (!probe.Listed && probe.CanSeeAllDatabases)
                {
                    Log.Write(label + ": decision: " + id + " not on server, staying in " + Log.Id("db", editor.CurrentDatabase));
                    problems.Add(tab.Name + ": database [" + database + "] doesn't exist on the new server; using ["
                                 + editor.CurrentDatabase + "].");
                    return;
                }

                // An Azure SQL Database session can't switch database at all. HAS_DBACCESS also
                // returns 1 for system databases the login can't really use, so it isn't trusted there.
                if (!probe.IsAzureSqlDatabase && probe.HasAccess == false)
                {
                    // `HasAccess` is nullable; only an explicit false stops here, while null goes
                    // on to try the switch.
                    Log.Write(label + ": decision: no access to " + id + ", staying in " + Log.Id("db", editor.CurrentDatabase));
                    problems.Add(tab.Name + ": no access to database [" + database + "] on the new server; using ["
                                 + editor.CurrentDatabase + "].");
                    return;
                }

                // The Azure flag is passed on so the switch can pick its method; `via` names the
                // method used and goes only to the log.
                bool ok = editor.TrySetCurrentDatabase(database, probe.IsAzureSqlDatabase, out string via);
                Log.Write(label + ": decision: switch to " + id + " via " + via + " -> " + (ok ? "ok" : "failed")
                          + ", now " + Log.Id("db", editor.CurrentDatabase));
                // After a failed switch the tab stays in whatever database it now has, and the
                // report names that database.
                if (!ok)
                {
                    problems.Add(tab.Name + ": couldn't switch to database [" + database + "]; using ["
                                 + editor.CurrentDatabase + "].");
                }
            }
            catch (Exception e)
            {
                // Exceptions from the probe or the switch end up here and are reported with their
                // message only.
                Log.Write(label + ": restore " + id + " threw " + Log.Describe(e));
                problems.Add(tab.Name + ": couldn't switch to database [" + database + "]: " + e.Message);
            }
        }

        private void ShowMessage(string text, OLEMSGICON icon)
        {
            // Routes through `Shell.ShowMessage` with the package and `Title` as the caption.
            Shell.ShowMessage(_package, Title, text, icon);
        }
    }
}
