/*
 * Drives the multi-tab Change Connection command end to end through a HostSession, acting from the
 * test thread while the host runs on its UI thread. Each test opens query tabs on SQL01 and starts
 * the command as a posted task. It then checks rows in the TabPickerForm and answers the Connect
 * dialog and any message boxes in the order the command shows them. Finally it waits on the task
 * and reads each tab's server and database, the status text and the report text. The task ends
 * only when the command has returned, so waiting on it before every dialog it opens has been
 * answered blocks the test.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using SsmsHost;
using Xunit;

namespace SolreNor.Ssms.Tests
{
    public sealed class ChangeConnectionTests
    {
        /// <summary>
        /// Caption of the picker button that commits the checked tabs; the ampersand is part of the
        /// Text that Click matches exactly.
        /// </summary>
        private const string Change = "&Change Connection...";
        /// <summary>
        /// A query that runs for a minute, so a tab given this text stays executing after Execute
        /// until the test cancels it.
        /// </summary>
        private const string Wait = "WAITFOR DELAY '00:01:00'";

        // Checks those tabs in the picker, connects through the Connect dialog and reads the problems reported.
        private static string Move(HostSession s, string server, string database, params QueryWindowFrame[] tabs)
        {
            // The command is posted rather than invoked because it blocks inside modal dialogs;
            // the next steps answer them in turn: picker, Connect dialog, then the summary message
            // box.
            Task run = s.ChangeConnection();
            TabPickerForm picker = s.Dialog<TabPickerForm>();
            s.Check(picker, tabs);
            s.Click(picker, Change);
            s.Connect(server, database);
            // Pressing OK on the summary lets the command return, which is why the task is waited
            // on only after this.
            string report = s.Answer();
            run.Wait();
            return report;
        }

        [Fact]
        public void CheckedTabsMoveToTheNewServerBackInTheirDatabases()
        {
            using (var s = HostSession.Start())
            {
                // Tabs get the names SQLQuery1.sql to SQLQuery3.sql in opening order; archive is
                // never checked, so it shows what an untouched tab keeps.
                QueryWindowFrame sales = s.OpenTab("Sales"), finance = s.OpenTab("Finance"), archive = s.OpenTab("Archive");
                // A null database makes Connect choose <default> in the Connect dialog, so each
                // moved tab tries its own database afterwards.
                string report = Move(s, "SQL02", null, sales, finance);

                Assert.Equal("SQL02.Sales", s.Where(sales));
                // Finance can't be used on SQL02, so that tab falls back to master and the report
                // names it by its file name.
                Assert.Equal("SQL02.master", s.Where(finance));
                Assert.Equal("SQL01.Archive", s.Where(archive));
                Assert.Contains("SQLQuery2.sql: no access to database [Finance] on the new server; using [master].", report);
                // The status counts changed tabs over checked tabs; the tab that fell back to
                // master still counts as changed.
                Assert.Equal("Changed 2 of 2 tab(s) to SQL02.", s.Ui(() => s.Window.StatusText));
                // Archive, the last tab opened, was active before the run and is active again
                // after it.
                Assert.Same(archive, s.Ui(() => s.Window.ActiveFrame));
            }
        }

        [Fact]
        public void LinkedTabsComeBackCheckedWithoutTheClosedOne()
        {
            using (var s = HostSession.Start())
            {
                // Three tabs on one database; only the first two are linked, and the third shows
                // that linking is limited to the checked rows.
                QueryWindowFrame one = s.OpenTab("Sales"), two = s.OpenTab("Sales");
                s.OpenTab("Sales");
                Task run = s.ChangeConnection();
                TabPickerForm picker = s.Dialog<TabPickerForm>();
                s.Check(picker, one, two);
                // Link Tabs records the checked set; Cancel then closes the picker without
                // changing any connection, and the link still applies on the next run.
                s.Click(picker, "&Link Tabs");
                s.Click(picker, "Cancel");
                run.Wait();
                // Closing a linked tab has to drop it from the link, which the next picker shows.
                s.Ui(() => s.Window.CloseFrame(two));

                run = s.ChangeConnection();
                picker = s.Dialog<TabPickerForm>();
                // Only the remaining linked tab comes back checked, and the label counts one
                // linked tab instead of two.
                Assert.Equal(new[] { "SQLQuery1.sql" }, s.Ui(() => picker.CheckedTabs.Select(t => t.Name).ToArray()));
                Assert.Equal("1 tabs linked", s.Ui(() => HostSession.Find<Label>(picker, l => l.Text.EndsWith("linked")).Text));
                s.Click(picker, "Cancel");
                run.Wait();
            }
        }

        [Fact]
        public void AzureSqlDatabaseFromMasterSwitchesListedDatabasesAndReportsTheRest()
        {
            using (var s = HostSession.Start())
            {
                QueryWindowFrame archive = s.OpenTab("Archive"), reports = s.OpenTab("Reports"), payroll = s.OpenTab("Payroll");
                // AZ01 is reached with no database, so the tabs start from master and each then
                // tries its own database.
                string report = Move(s, "AZ01", null, archive, reports, payroll);

                Assert.Equal("AZ01.Reports", s.Where(reports));
                // One run gives three outcomes: Reports switches, Archive is reported as not
                // existing and Payroll fails its switch. Both failures fall back to master.
                Assert.Contains("SQLQuery1.sql: database [Archive] doesn't exist on the new server; using [master].", report);
                Assert.Contains("SQLQuery3.sql: couldn't switch to database [Payroll]; using [master].", report);
                Assert.Equal("AZ01.master", s.Where(payroll));
            }
        }

        [Fact]
        public void AzureSqlDatabaseFromAUserDatabaseTriesUnlistedDatabasesAndReportsAFailedSwitch()
        {
            using (var s = HostSession.Start())
            {
                QueryWindowFrame archive = s.OpenTab("Archive"), reports = s.OpenTab("Reports");
                // Starting from AppDb changes the fallback: Archive is tried even though it isn't
                // listed, and when the switch fails the tab stays on AppDb rather than master.
                string report = Move(s, "AZ01", "AppDb", archive, reports);

                Assert.Equal("AZ01.Reports", s.Where(reports));
                Assert.Equal("AZ01.AppDb", s.Where(archive));
                Assert.Contains("SQLQuery1.sql: couldn't switch to database [Archive]; using [AppDb].", report);
            }
        }

        [Fact]
        public void AnExecutingFirstTabStopsTheRunAndALaterOneIsSkipped()
        {
            using (var s = HostSession.Start())
            {
                // Both tabs get the minute-long query, so either one can be made to run at the
                // moment the test needs.
                QueryWindowFrame one = s.OpenTab("Sales", Wait), two = s.OpenTab("Sales", Wait);
                Task run = s.ChangeConnection();
                TabPickerForm picker = s.Dialog<TabPickerForm>();
                s.Check(picker, one, two);
                // Two starts running after it was checked but before Change is pressed.
                s.Ui(() => two.Editor.Execute());
                s.Click(picker, Change);
                // An executing tab at this stage ends the run with this message before any Connect
                // dialog opens, so two stays on SQL01.
                Assert.Equal("\"SQLQuery2.sql\" is running a query. Wait for it to finish, then try again.", s.Answer());
                run.Wait();
                Assert.Equal("SQL01.Sales", s.Where(two));
                s.Ui(() => two.Editor.CancelExecution());
                // Until polls every 50 ms for up to 20 seconds; the probe answers null while the
                // query still runs, so this waits for the cancel to take effect.
                HostSession.Until(() => s.Ui(() => two.Editor.QueryExecutor.IsExecuting ? null : two));

                run = s.ChangeConnection();
                picker = s.Dialog<TabPickerForm>();
                s.Check(picker, one, two);
                // This time one is the running tab. The run reaches the Connect dialog, moves two,
                // and lists one as skipped.
                s.Ui(() => one.Editor.Execute());
                s.Click(picker, Change);
                s.Connect("SQL02");
                string report = s.Answer();
                run.Wait();

                Assert.Contains("Changed 1 of 2 tab(s) to SQL02.", report);
                Assert.Contains("SQLQuery1.sql: skipped, a query is running.", report);
                Assert.Equal("SQL01.Sales", s.Where(one));
                Assert.Equal("SQL02.Sales", s.Where(two));
            }
        }

        [Fact]
        public void ACancelledOrFailedConnectDialogChangesNothingAndADeclinedCommitKeepsTheOldSession()
        {
            using (var s = HostSession.Start())
            {
                // BEGIN TRAN leaves a transaction open on tab one after it runs, which later
                // brings up the uncommitted-transactions prompt.
                QueryWindowFrame one = s.OpenTab("Sales", "BEGIN TRAN"), two = s.OpenTab("Sales");
                s.Ui(() => one.Editor.Execute());
                HostSession.Until(() => s.Ui(() => one.Editor.QueryExecutor.IsExecuting ? null : one));
                Task run = s.ChangeConnection();
                TabPickerForm picker = s.Dialog<TabPickerForm>();
                s.Check(picker, one, two);
                s.Click(picker, Change);
                // The Connect dialog is cancelled directly instead of through Connect; afterwards
                // no tab has moved and the status text stays empty.
                s.Click(HostSession.Until(() => s.Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Connect to Server"))), "Cancel");
                run.Wait();
                Assert.Equal("SQL01.Sales", s.Where(two));
                Assert.True(string.IsNullOrEmpty(s.Ui(() => s.Window.StatusText)));

                // The Connect dialog tells why the server can't be reached; the run then ends as a cancelled one.
                Assert.Contains("the server 'SQL99' was not found", Move(s, "SQL99", null, one, two));
                Assert.Equal("SQL01.Sales", s.Where(one));
                Assert.Equal("SQL01.Sales", s.Where(two));
                Assert.True(string.IsNullOrEmpty(s.Ui(() => s.Window.StatusText)));

                run = s.ChangeConnection();
                picker = s.Dialog<TabPickerForm>();
                s.Check(picker, one, two);
                s.Click(picker, Change);
                s.Connect("SQL02");
                // Answering Cancel declines the commit: tab one keeps its old session, while tab
                // two still moves to SQL02.
                Assert.StartsWith("There are uncommitted transactions.", s.Answer("Cancel"));
                string report = s.Answer();
                run.Wait();

                Assert.Contains("SQLQuery1.sql: left on its old connection (open transaction not committed).", report);
                Assert.Equal("SQL01.Sales", s.Where(one));
                // A TransactionCount of 1 shows that the BEGIN TRAN is still open on the old
                // connection.
                Assert.Equal(1, s.Ui(() => one.Editor.QueryExecutor.ConnectionStrategy.Connection.TransactionCount));
                Assert.Equal("SQL02.Sales", s.Where(two));
            }
        }

        [Fact]
        public void PickerKeepsARunningTabUncheckedAndChecksTabsOnTheSameServer()
        {
            using (var s = HostSession.Start())
            {
                QueryWindowFrame one = s.OpenTab("Sales", Wait), two = s.OpenTab("Sales"), three = s.OpenTab("Sales");
                // No checks are changed here, so the picker's default check on the active tab,
                // three, decides the move: three goes to SQL02 while one and two stay on SQL01.
                Task run = s.ChangeConnection();
                s.Click(s.Dialog<TabPickerForm>(), Change);
                s.Connect("SQL02");
                run.Wait();
                // The active tab comes checked, unless it is running a query.
                s.Ui(() => one.Show());
                s.Ui(() => one.Editor.Execute());

                run = s.ChangeConnection();
                TabPickerForm picker = s.Dialog<TabPickerForm>();
                // One is now active but running, so the picker comes up with nothing checked.
                Assert.Empty(s.Ui(() => picker.CheckedTabs));
                ListViewItem[] rows = s.Ui(() => HostSession.Find<ListView>(picker).Items.Cast<ListViewItem>().ToArray());
                // The fifth column of a row holds its state text, which marks the running tab as
                // not changeable.
                Assert.Equal("(query running - can't change)", s.Ui(() => rows.Single(i => i.Text == one.Moniker).SubItems[4].Text));
                s.Click(picker, "Cancel");
                run.Wait();
                s.Ui(() => one.Editor.CancelExecution());
                HostSession.Until(() => s.Ui(() => one.Editor.QueryExecutor.IsExecuting ? null : one));

                run = s.ChangeConnection();
                picker = s.Dialog<TabPickerForm>();
                // Check with no frames clears every row before the server-based check.
                s.Check(picker);
                s.Ui(() =>
                {
                    ListViewItem row = HostSession.Find<ListView>(picker).Items.Cast<ListViewItem>().Single(i => i.Text == two.Moniker);
                    // Check Same Server starts from the focused, selected row, here the row for
                    // two.
                    row.Selected = row.Focused = true;
                });
                s.Click(picker, "Check Same &Server");
                // One shares SQL01 with two and gets checked; three, on SQL02, stays unchecked.
                Assert.Equal(new[] { two.Moniker, one.Moniker }, s.Ui(() => picker.CheckedTabs.Select(t => t.Name).ToArray()));
                Assert.Equal("SQL02.Sales", s.Where(three));
                s.Click(picker, "Cancel");
                run.Wait();
            }
        }
    }
}
