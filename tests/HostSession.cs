using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SsmsHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolreNor.Ssms.Tests
{
    /// <summary>
    /// The stand-in SSMS host with the add-in loaded, as the start command runs it, on one UI thread shared
    /// by the run; the test acts on it as a person would, from the test thread.
    /// </summary>
    internal sealed class HostSession : IDisposable
    {
        private static Control _ui;

        private HostSession()
        {
            ClearHistory();
        }

        /// <summary>
        /// The history and log live under LocalApplicationData, which the test command points at a
        /// temporary directory; each test starts with no history.
        /// </summary>
        public static void ClearHistory()
        {
            Assert.StartsWith(Path.GetTempPath().TrimEnd('/'), Log.DataFolder);
            if (Directory.Exists(TabHistoryStore.Folder))
                Directory.Delete(TabHistoryStore.Folder, true);
        }

        public HostWindow Window { get; private set; }

        public static HostSession Start(Action beforeLoad = null)
        {
            StartUiThread();
            var session = new HostSession();
            beforeLoad?.Invoke();
            session.Ui(() =>
            {
                session.Window = new HostWindow();
                session.Window.Show();
            });
            session.Ui(() => session.Window.LoadPackageAsync()).Wait();
            return session;
        }

        public T Ui<T>(Func<T> func)
        {
            return (T)_ui.Invoke(func);
        }

        public void Ui(Action action)
        {
            _ui.Invoke(action);
        }

        /// <summary>Starts an action that may open a modal dialog; the task ends when the action does.</summary>
        public Task Post(Action action)
        {
            var done = new TaskCompletionSource<bool>();
            _ui.BeginInvoke((Action)(() =>
            {
                try
                {
                    action();
                    done.SetResult(true);
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            }));
            return done.Task;
        }

        public Task Menu(string text)
        {
            return Post(() => Window.Tools.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == text).PerformClick());
        }

        public Task ChangeConnection() => Menu("Change Connection for Multiple Tabs...");

        /// <summary>The open dialog of that type, once it shows.</summary>
        public T Dialog<T>() where T : Form
        {
            return Until(() => Ui(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && f.Modal)));
        }

        public static T Until<T>(Func<T> probe) where T : class
        {
            for (DateTime end = DateTime.Now.AddSeconds(20); DateTime.Now < end; Thread.Sleep(50))
            {
                T found = probe();
                if (found != null)
                    return found;
            }
            throw new TimeoutException("Waited in vain for " + typeof(T).Name);
        }

        public static T Find<T>(Control root, Func<T, bool> match = null) where T : Control
        {
            return root.Controls.OfType<T>().FirstOrDefault(c => match == null || match(c))
                ?? root.Controls.Cast<Control>().Select(c => Find(c, match)).FirstOrDefault(c => c != null);
        }

        public void Click(Form form, string text)
        {
            Post(() => Find<Button>(form, b => b.Text == text).PerformClick());
        }

        /// <summary>Answers the Connect dialog.</summary>
        public void Connect(string server, string database = null)
        {
            Form dialog = Until(() => Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == "Connect to Server")));
            Ui(() =>
            {
                Find<ComboBox>(dialog, c => c.Name == "server").Text = server;
                Find<ComboBox>(dialog, c => c.Name == "database").Text = database ?? "<default>";
            });
            Click(dialog, "Connect");
        }

        /// <summary>Reads the message box that is open and presses one of its buttons.</summary>
        public string Answer(string button = "OK")
        {
            Form box = Until(() => Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.GetType().Name == "MessageForm")));
            string text = Ui(() => Find<Label>(box).Text);
            Click(box, button);
            Until(() => Ui(() => box.Visible ? null : box));
            return text;
        }

        /// <summary>File > New Query, on the server given for the first tab, then the database picked in the toolbar box.</summary>
        public QueryWindowFrame OpenTab(string database, string text = null, string server = "SQL01")
        {
            bool first = Ui(() => Window.Frames.Count == 0);
            Task opened = Post(() => Window.NewQuery());
            if (first)
                Connect(server);
            opened.Wait();
            return Ui(() =>
            {
                QueryWindowFrame frame = Window.ActiveFrame;
                Window.DatabaseBox.SelectedItem = database;
                if (text != null)
                    frame.Editor.Text = text;
                return frame;
            });
        }

        /// <summary>Checks exactly the rows of those tabs in the picker.</summary>
        public void Check(Form picker, params QueryWindowFrame[] frames)
        {
            Ui(() =>
            {
                foreach (ListViewItem item in Find<ListView>(picker).Items)
                    item.Checked = frames.Any(f => f.Moniker == item.Text);
            });
        }

        public string Where(QueryWindowFrame frame)
        {
            return Ui(() => frame.Editor.QueryExecutor.ConnectionStrategy.Connection.Server.Name + "." + frame.Editor.QueryExecutor.ConnectionStrategy.Connection.Database);
        }

        public void Dispose()
        {
            // Whatever a failed test left open goes first, so the window can close.
            for (int i = 0; i < 10 && Ui(() => Application.OpenForms.Cast<Form>().Any(f => f.Modal)); i++)
            {
                Ui(() => Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList().ForEach(f => f.Close()));
                Thread.Sleep(100);
            }
            Ui(() => Window.Close());
        }

        private static void StartUiThread()
        {
            if (_ui != null)
                return;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                _ui = new Control();
                _ui.CreateControl();
                _ = _ui.Handle;
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
        }
    }
}
