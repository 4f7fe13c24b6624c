/*
 * Tests the closed-tab history. TabHistoryRecorder saves a closing tab's text, and TabHistoryStore
 * keeps each entry as a .sql and .meta file pair in its Folder and lists, reads and deletes
 * entries. The host's Tab History and Reopen Closed Tab commands open an entry in a new query.
 * Tests that start a host rely on HostSession clearing the folder; the store-only tests call
 * ClearHistory themselves.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using SsmsHost;
using Xunit;

namespace SolreNor.Ssms.Tests
{
    public sealed class HistoryTests
    {
        [Fact]
        public void AClosedQueryTabIsSavedWithItsServerAndDatabase()
        {
            using (var s = HostSession.Start())
            {
                // Two lines of text, so the meta file is expected to record lines=2.
                QueryWindowFrame tab = s.OpenTab("Sales", "SELECT DB_NAME()\nSELECT 1");
                s.Ui(() => s.Window.CloseFrame(tab));

                // Exactly one entry must exist, and its text file shares the meta file's base
                // name.
                string meta = Directory.GetFiles(TabHistoryStore.Folder, "*.meta").Single();
                Assert.Equal("SELECT DB_NAME()\nSELECT 1", File.ReadAllText(Path.ChangeExtension(meta, ".sql")));
                // Subset checks only these keys, so the meta file may hold other lines as well.
                Assert.Subset(File.ReadAllLines(meta).ToHashSet(), new[] { "path=SQLQuery1.sql", "server=SQL01", "database=Sales", "lines=2" }.ToHashSet());
            }
        }

        [Fact]
        public void HistoryDialogSearchesAndOpensTheChosenEntryInANewQuery()
        {
            using (var s = HostSession.Start())
            {
                // Two tabs with text are closed; Archive stays open with no text and adds no
                // entry.
                QueryWindowFrame sales = s.OpenTab("Sales", "SELECT 'sales report'"), finance = s.OpenTab("Finance", "SELECT 'payroll'");
                s.OpenTab("Archive");
                s.Ui(() => s.Window.CloseFrame(sales));
                s.Ui(() => s.Window.CloseFrame(finance));

                Task run = s.Menu("Tab History...");
                TabHistoryForm form = s.Dialog<TabHistoryForm>();
                ListView list = s.Ui(() => HostSession.Find<ListView>(form));
                Assert.Equal(2, s.Ui(() => list.Items.Count));
                // The search box is the only editable TextBox; "REPORT" matching "sales report"
                // shows that the search ignores case.
                s.Ui(() => HostSession.Find<TextBox>(form, t => !t.ReadOnly).Text = "REPORT");
                // The list may filter after the text change, so the test polls until a single row
                // is left.
                HostSession.Until(() => s.Ui(() => list.Items.Count == 1 ? list : null));
                s.Click(form, "&Open in New Query");
                run.Wait();

                Assert.Equal("SELECT 'sales report'", s.Ui(() => s.Window.ActiveFrame.Editor.Text));
                string status = s.Ui(() => s.Window.StatusText);
                Assert.StartsWith("Reopened SQLQuery1.sql from ", status);
                Assert.EndsWith(" (was on SQL01.Sales).", status);
            }
        }

        [Fact]
        public void ReopenClosedTabBringsBackTheNewestOrSaysThereIsNone()
        {
            using (var s = HostSession.Start())
            {
                QueryWindowFrame older = s.OpenTab("Sales", "SELECT 'older'");
                // With empty history the command only shows a message box and finishes once it is
                // answered.
                Task run = s.Menu("Reopen Closed Tab");
                Assert.Equal("No closed tabs have been saved yet.", s.Answer());
                run.Wait();

                QueryWindowFrame newer = s.OpenTab("Sales", "SELECT 'newer'");
                // Older closes before newer, so newer is the most recent entry and is the one
                // reopened.
                s.Ui(() => s.Window.CloseFrame(older));
                s.Ui(() => s.Window.CloseFrame(newer));
                s.OpenTab("Sales");
                s.Menu("Reopen Closed Tab").Wait();

                Assert.Equal("SELECT 'newer'", s.Ui(() => s.Window.ActiveFrame.Editor.Text));
            }
        }

        [Fact]
        public void StartupRemovesOldEntriesAndOrphanTextButKeepsFreshOnes()
        {
            // The old entry's meta dates its closing 61 days back, and the orphan .sql has no
            // .meta and a write time two hours back.
            string folder = TabHistoryStore.Folder, old = Path.Combine(folder, "20200101-000000-000-1"), orphan = Path.Combine(folder, "20200102-000000-000-1.sql");
            TabHistoryEntry fresh = null;
            // The files are written in beforeLoad, after HostSession clears the folder and before
            // the package loads, so startup finds them.
            using (var s = HostSession.Start(() =>
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(old + ".sql", "old");
                File.WriteAllText(old + ".meta", "closedAt=" + DateTime.Now.AddDays(-61).ToString("o") + "\nlines=1\n");
                File.WriteAllText(orphan, "orphan");
                File.SetLastWriteTime(orphan, DateTime.Now.AddHours(-2));
                fresh = new TabHistoryStore().Save("SQLQuery9.sql", "SQL01", "Sales", "fresh");
            }))
            {
                // Cleanup may finish after load, so this polls until both the old meta file and
                // the orphan are gone.
                HostSession.Until(() => File.Exists(old + ".meta") || File.Exists(orphan) ? null : folder);
                Assert.False(File.Exists(old + ".sql"));
                Assert.True(File.Exists(fresh.TextFile) && File.Exists(fresh.MetaFile));
            }
        }

        [Fact]
        public void StoreSkipsBlankAndUnchangedTextListsNewestFirstAndDeletes()
        {
            HostSession.ClearHistory();
            var store = new TabHistoryStore();
            // Text made only of whitespace saves nothing and returns null.
            Assert.Null(store.Save("a.sql", "SQL01", "Sales", " \r\n\t"));
            TabHistoryEntry first = store.Save("a.sql", "SQL01", "Sales", "SELECT 1");
            // The same text under the same path in other letter case counts as unchanged, so no
            // entry is added.
            Assert.Null(store.Save("A.SQL", "SQL01", "Sales", "SELECT 1"));
            TabHistoryEntry second = store.Save("a.sql", "SQL01", "Sales", "SELECT 2");
            // List gives the newest entry first.
            Assert.Equal(new[] { second.Id, first.Id }, store.List().Select(e => e.Id));

            store.Delete(second);
            Assert.Equal(new[] { first.Id }, store.List().Select(e => e.Id));
            Assert.False(File.Exists(second.TextFile));

            // Tabs that close in one burst, inside one clock tick, each keep their own files.
            var burst = Enumerable.Range(0, 10).Select(i => store.Save("b" + i + ".sql", "SQL01", "Sales", "SELECT " + i)).ToList();
            // Each save reads back its own text, so no two entries in the burst share files.
            Assert.Equal(Enumerable.Range(0, 10).Select(i => "SELECT " + i), burst.Select(store.ReadText));
        }

        [Fact]
        public void MetaWithEmptyValuesReadsBackAsMissing()
        {
            HostSession.ClearHistory();
            Directory.CreateDirectory(TabHistoryStore.Folder);
            // Every key is present but has an empty value.
            File.WriteAllText(Path.Combine(TabHistoryStore.Folder, "20260101-000000-000-1.meta"), "closedAt=\npath=\nserver=\ndatabase=\nlines=\n");

            TabHistoryEntry entry = new TabHistoryStore().List().Single();
            // An empty path reads as "(untitled)", empty server and database as null, and empty
            // lines as 0.
            Assert.Equal("(untitled)", entry.Name);
            Assert.Null(entry.Server);
            Assert.Null(entry.Database);
            Assert.Equal(0, entry.Lines);
        }

        [Fact]
        public void RecorderSavesOnlyWhenTheLastLockGoesAndSkipsOversizedText()
        {
            using (var s = HostSession.Start())
            {
                QueryWindowFrame tab = s.OpenTab("Sales", "SELECT 1");
                var store = new TabHistoryStore();
                // A separate recorder is built on the UI thread over a fresh store, so its unlock
                // handler can be called directly.
                TabHistoryRecorder recorder = s.Ui(() => new TabHistoryRecorder(store));
                // With the third argument at 1 nothing is saved; the next call, with it at 0, is
                // the last unlock and writes one entry.
                s.Ui(() => recorder.OnBeforeLastDocumentUnlock(tab.Cookie, 0, 1, 0));
                Assert.Empty(store.List());
                s.Ui(() => recorder.OnBeforeLastDocumentUnlock(tab.Cookie, 0, 0, 0));
                Assert.Single(store.List());
                s.Ui(() => recorder.Dispose());

                QueryWindowFrame big = s.OpenTab("Sales");
                // One character past 20 × 1024 × 1024 makes the text oversized, so closing the tab
                // adds no entry and the count stays at one.
                s.Ui(() => big.Editor.TextBuffer.Text = new string('x', 20 * 1024 * 1024 + 1));
                s.Ui(() => s.Window.CloseFrame(big));
                Assert.Single(store.List());
            }
        }
    }
}
