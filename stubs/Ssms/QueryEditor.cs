// Stand-in for SSMS's query editor: a query window's editor control, under SSMS's type and member names
// and with just the members the add-in reads (its text, its query executor and connection strategy, the
// connection info), over the stand-in SQL Server. The stand-in host shows its dialogs.
using System;
using System.Collections.Specialized;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.Smo.RegSvrEnum;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using SsmsHost;

namespace Microsoft.SqlServer.Management.Smo.RegSvrEnum
{
    /// <summary>Where a query window connects: server, login and, in its options, the database.</summary>
    public sealed class UIConnectionInfo
    {
        public string ServerName { get; set; }

        /// <summary>Empty for Windows Authentication.</summary>
        public string UserName { get; set; }

        /// <summary>"DATABASE" names the database to connect to; none means the server's default.</summary>
        public NameValueCollection AdvancedOptions { get; } = new NameValueCollection();

        public UIConnectionInfo Copy()
        {
            var copy = new UIConnectionInfo { ServerName = ServerName, UserName = UserName };
            copy.AdvancedOptions.Add(AdvancedOptions);
            return copy;
        }
    }
}

namespace Microsoft.SqlServer.Management.UI.VSIntegration.Editors
{
    /// <summary>A query window's editor: the query text above, the results below.</summary>
    public sealed class SqlScriptEditorControl : UserControl
    {
        private readonly TextBox _query;
        private readonly TextBox _results;

        /// <param name="promptForConnection">The host's Connect dialog, filled from the info given; null when cancelled.</param>
        /// <param name="ask">The host's message box, with the buttons given.</param>
        public SqlScriptEditorControl(Func<UIConnectionInfo, UIConnectionInfo> promptForConnection, Func<string, OLEMSGBUTTON, DialogResult> ask)
        {
            QueryExecutor = new QueryExecutor(new ConnectionStrategy(promptForConnection, ask));
            _query = new TextBox { Name = "query", Multiline = true, AcceptsReturn = true, AcceptsTab = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, MaxLength = 0 };
            _results = new TextBox { Name = "results", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Bottom, Height = 140 };
            _query.TextChanged += (s, e) => TextBuffer.Text = _query.Text;
            Controls.Add(_query);
            Controls.Add(new Splitter { Dock = DockStyle.Bottom });
            Controls.Add(_results);
        }

        public QueryExecutor QueryExecutor { get; }

        /// <summary>The document data: the window's text as the running document table hands it out.</summary>
        public QueryTextBuffer TextBuffer { get; } = new QueryTextBuffer();

        public override string Text
        {
            get { return TextBuffer.Text; }
            set { _query.Text = value; }
        }

        /// <summary>Runs the window's text as one batch in the background; the window is executing until it ends.</summary>
        public void Execute()
        {
            ServerConnection session = QueryExecutor.ConnectionStrategy.Connection;
            if (QueryExecutor.IsExecuting)
                return;
            if (session == null || session.State != ConnectionState.Open)
            {
                _results.Text = "Not connected.";
                return;
            }
            var command = (ServerCommand)session.CreateCommand();
            command.CommandText = Text;
            QueryExecutor.Start(command);
            _results.Text = "Executing query...";
            // The results come back through this control's own message queue, which needs its window.
            if (!IsHandleCreated)
                CreateHandle();
            _ = Task.Run(() =>
            {
                string results = Format(command);
                BeginInvoke((Action)(() =>
                {
                    QueryExecutor.Stop();
                    _results.Text = results;
                }));
            });
        }

        public void CancelExecution()
        {
            QueryExecutor.Cancel();
        }

        private static string Format(ServerCommand command)
        {
            var text = new StringBuilder();
            try
            {
                using (command)
                using (IDataReader reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount == 0)
                            continue;
                        text.AppendLine(string.Join("\t", Enumerable.Range(0, reader.FieldCount).Select(reader.GetName)));
                        while (reader.Read())
                            text.AppendLine(string.Join("\t", Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? "NULL" : reader.GetValue(i).ToString())));
                        text.AppendLine();
                    }
                    while (reader.NextResult());
                }
                return text.Append("Commands completed successfully.").ToString();
            }
            catch (DbException e)
            {
                return text.Append("Msg " + ((SqlServerException)e).Number + ": " + e.Message).ToString();
            }
        }
    }

    public sealed class QueryExecutor
    {
        private ServerCommand _running;

        internal QueryExecutor(ConnectionStrategy connectionStrategy)
        {
            ConnectionStrategy = connectionStrategy;
        }

        public ConnectionStrategy ConnectionStrategy { get; }

        public bool IsExecuting => _running != null;

        internal void Start(ServerCommand command)
        {
            _running = command;
        }

        internal void Stop()
        {
            _running = null;
        }

        internal void Cancel()
        {
            _running?.Cancel();
        }
    }

    /// <summary>A query window's connection: its connection info and its open session.</summary>
    public sealed class ConnectionStrategy
    {
        private readonly Func<UIConnectionInfo, UIConnectionInfo> _promptForConnection;
        private readonly Func<string, OLEMSGBUTTON, DialogResult> _ask;
        private UIConnectionInfo _prompted;

        internal ConnectionStrategy(Func<UIConnectionInfo, UIConnectionInfo> promptForConnection, Func<string, OLEMSGBUTTON, DialogResult> ask)
        {
            _promptForConnection = promptForConnection;
            _ask = ask;
        }

        public UIConnectionInfo UIConnectionInfo { get; private set; }

        public ServerConnection Connection { get; private set; }

        /// <summary>The Connect dialog, filled from the current connection; null when cancelled.</summary>
        public UIConnectionInfo PromptForConnectionInfo()
        {
            return _prompted = _promptForConnection(UIConnectionInfo);
        }

        /// <summary>
        /// Connects the window with that info. A failed connection throws and leaves the old session as it
        /// was, and when the info came from the Connect dialog the user is told why; an open transaction
        /// is committed or rolled back first, as the user answers, and Cancel keeps the old session and
        /// returns false.
        /// </summary>
        public bool SetConnectionInfo(UIConnectionInfo info)
        {
            var session = new ServerConnection(info.ServerName, info.AdvancedOptions["DATABASE"]);
            try
            {
                session.Open();
            }
            catch (DbException e) when (info == _prompted)
            {
                // SSMS's Connect dialog says why a connection failed before its caller hears of it.
                _ask(e.Message, OLEMSGBUTTON.OLEMSGBUTTON_OK);
                throw;
            }
            if (Connection != null && Connection.TransactionCount > 0)
            {
                DialogResult answer = _ask("There are uncommitted transactions. Do you wish to commit these transactions before changing the connection?", OLEMSGBUTTON.OLEMSGBUTTON_YESNOCANCEL);
                if (answer == DialogResult.Cancel)
                {
                    session.Close();
                    return false;
                }
                using (IDbCommand end = Connection.CreateCommand())
                {
                    end.CommandText = answer == DialogResult.Yes ? "COMMIT" : "ROLLBACK";
                    end.ExecuteNonQuery();
                }
            }
            Connection?.Close();
            Connection = session;
            UIConnectionInfo = info;
            return true;
        }
    }

    /// <summary>The window's text as a text buffer, the way the running document table hands out document data.</summary>
    public sealed class QueryTextBuffer : IVsTextLines
    {
        public string Text { get; set; } = "";

        public int GetLastLineIndex(out int piLine, out int piIndex)
        {
            int lastBreak = Text.LastIndexOf('\n');
            piLine = Text.Count(c => c == '\n');
            piIndex = Text.Length - lastBreak - 1;
            return VSConstants.S_OK;
        }

        public int GetLineText(int iStartLine, int iStartIndex, int iEndLine, int iEndIndex, out string pbstrBuf)
        {
            int start = LineStart(iStartLine) + iStartIndex;
            pbstrBuf = Text.Substring(start, LineStart(iEndLine) + iEndIndex - start);
            return VSConstants.S_OK;
        }

        private int LineStart(int line)
        {
            int position = 0;
            for (int i = 0; i < line; i++)
                position = Text.IndexOf('\n', position) + 1;
            return position;
        }
    }
}
