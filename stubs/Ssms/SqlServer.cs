// Stand-in for SQL Server: the servers listed in servers.txt beside this program, reached through
// System.Data's IDbConnection and IDbCommand. It runs a small T-SQL subset and computes every answer
// from the server's databases, the session's state and the command's parameters.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace SsmsHost
{
    /// <summary>One server of servers.txt: its engine edition and databases, and which of them the login may use.</summary>
    public sealed class Server
    {
        private static List<Server> _all;

        private Server(string name, int edition, List<string> databases, HashSet<string> denied)
        {
            Name = name;
            Edition = edition;
            Databases = databases;
            Denied = denied;
        }

        public string Name { get; }
        public int Edition { get; }

        /// <summary>The databases in the order listed; the first is where a connection lands by default.</summary>
        public List<string> Databases { get; }

        private HashSet<string> Denied { get; }

        public static IReadOnlyList<Server> All
        {
            get
            {
                if (_all == null)
                    _all = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(typeof(Server).Assembly.Location), "servers.txt"))
                        .Select(line => line.Trim())
                        .Where(line => line.Length > 0 && !line.StartsWith("#"))
                        .Select(Parse)
                        .ToList();
                return _all;
            }
        }

        public static Server Find(string name)
        {
            return All.FirstOrDefault(s => string.Equals(s.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public string Database(string name)
        {
            return Databases.FirstOrDefault(d => string.Equals(d, name, StringComparison.OrdinalIgnoreCase));
        }

        public bool MayUse(string database)
        {
            return Database(database) != null && !Denied.Contains(database);
        }

        private static Server Parse(string line)
        {
            string[] fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            List<string> databases = fields.Skip(2).Select(f => f.TrimStart('!')).ToList();
            var denied = new HashSet<string>(fields.Skip(2).Where(f => f.StartsWith("!")).Select(f => f.Substring(1)), StringComparer.OrdinalIgnoreCase);
            return new Server(fields[0], int.Parse(fields[1]), databases, denied);
        }
    }

    /// <summary>An error the server raises, with SQL Server's error number.</summary>
    public sealed class SqlServerException : DbException
    {
        public SqlServerException(int number, string message) : base(message)
        {
            Number = number;
        }

        public int Number { get; }
    }

    /// <summary>One session on a stand-in server.</summary>
    public sealed class ServerConnection : IDbConnection
    {
        private readonly string _serverName;
        private Server _server;
        private string _database;

        public ServerConnection(string serverName, string database)
        {
            _serverName = serverName;
            _database = database;
        }

        public Server Server => _server;
        public string Database => _database;
        public ConnectionState State { get; private set; } = ConnectionState.Closed;

        /// <summary>How many transactions are open in the session (BEGIN TRAN nests).</summary>
        public int TransactionCount { get; internal set; }

        public string ConnectionString
        {
            get { return "Data Source=" + _serverName + ";Initial Catalog=" + _database; }
            set { throw new NotSupportedException("ConnectionString"); }
        }

        public int ConnectionTimeout => 15;

        public void Open()
        {
            // Calling Open on a session that is already open looks the server up again and reopens
            // it, where SqlConnection throws InvalidOperationException.
            _server = Server.Find(_serverName);
            if (_server == null)
                throw new SqlServerException(53, "A network-related error occurred: the server '" + _serverName + "' was not found.");
            string database = string.IsNullOrEmpty(_database) ? _server.Databases[0] : _database;
            if (!_server.MayUse(database))
                throw new SqlServerException(4060, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
            _database = _server.Database(database);
            State = ConnectionState.Open;
        }

        public void ChangeDatabase(string databaseName)
        {
            if (_server.Edition == 5)
                throw new SqlServerException(40508, "USE statement is not supported to switch between databases. Use a new connection to connect to a different database.");
            if (_server.Database(databaseName) == null)
                throw new SqlServerException(911, "Database '" + databaseName + "' does not exist. Make sure that the name is entered correctly.");
            if (!_server.MayUse(databaseName))
                throw new SqlServerException(916, "The server principal is not able to access the database '" + databaseName + "' under the current security context.");
            _database = _server.Database(databaseName);
        }

        /// <summary>Closing a session rolls back what it left open.</summary>
        public void Close()
        {
            TransactionCount = 0;
            State = ConnectionState.Closed;
        }

        public IDbCommand CreateCommand()
        {
            return new ServerCommand { Connection = this };
        }

        public IDbTransaction BeginTransaction()
        {
            throw new NotSupportedException("BeginTransaction; run BEGIN TRAN instead");
        }

        public IDbTransaction BeginTransaction(IsolationLevel il)
        {
            return BeginTransaction();
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>Whether the session can see a database: on Azure SQL Database only its own, except from master.</summary>
        internal bool Sees(string database)
        {
            return _server.Database(database) != null
                && (_server.Edition != 5 || string.Equals(_database, "master", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(_database, database, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// A batch for the stand-in server: statements separated by semicolons or line breaks, each one of
    /// SELECT of SERVERPROPERTY('EngineEdition'), DB_NAME(), DB_ID(x), HAS_DBACCESS(x) (x a parameter or
    /// a quoted name); USE [db]; BEGIN TRAN; COMMIT; ROLLBACK; WAITFOR DELAY 'hh:mm:ss'.
    /// </summary>
    public sealed class ServerCommand : IDbCommand
    {
        private readonly ManualResetEventSlim _cancelled = new ManualResetEventSlim();

        public IDbConnection Connection { get; set; }
        public string CommandText { get; set; }
        public IDataParameterCollection Parameters { get; } = new ParameterList();
        public IDbTransaction Transaction { get; set; }
        /// <summary>
        /// Nothing reads this value, so a WAITFOR runs its full delay whatever it is set to, unlike
        /// SqlCommand, which defaults to 30 seconds and stops a command that runs longer.
        /// </summary>
        public int CommandTimeout { get; set; }
        public CommandType CommandType { get; set; } = CommandType.Text;
        public UpdateRowSource UpdatedRowSource { get; set; }

        public IDbDataParameter CreateParameter()
        {
            return new Parameter();
        }

        /// <summary>Stops a running WAITFOR, from another thread.</summary>
        public void Cancel()
        {
            // The event stays set once signalled, so a Cancel made before or between executions
            // makes this command's next WAITFOR fail at once, whereas SqlCommand.Cancel does
            // nothing when no command is running.
            _cancelled.Set();
        }

        public IDataReader ExecuteReader()
        {
            List<DataTable> results = Run();
            return results.Count > 0 ? new DataTableReader(results.ToArray()) : new DataTable().CreateDataReader();
        }

        public IDataReader ExecuteReader(CommandBehavior behavior)
        {
            // The behavior is ignored, so CloseConnection leaves the session open when the reader
            // closes, unlike SqlCommand.
            return ExecuteReader();
        }

        public int ExecuteNonQuery()
        {
            Run();
            return -1;
        }

        public object ExecuteScalar()
        {
            List<DataTable> results = Run();
            return results.Count > 0 ? results[0].Rows[0][0] : null;
        }

        public void Prepare()
        {
        }

        public void Dispose()
        {
            _cancelled.Dispose();
        }

        private List<DataTable> Run()
        {
            var session = (ServerConnection)Connection;
            if (session.State != ConnectionState.Open)
                throw new InvalidOperationException("The connection is not open.");
            var results = new List<DataTable>();
            // Line breaks end a statement here, so a statement written over several lines reaches
            // the checks below in pieces and fails with 102, whereas SQL Server reads it as one.
            foreach (string statement in Regex.Split(CommandText ?? "", @"[;\r\n]+").Select(s => s.Trim()).Where(s => s.Length > 0))
            {
                Match match;
                if ((match = Regex.Match(statement, @"^SELECT\s+(.+)$", RegexOptions.IgnoreCase)).Success)
                    results.Add(Select(session, match.Groups[1].Value));
                else if ((match = Regex.Match(statement, @"^USE\s+\[?([^\]]+?)\]?$", RegexOptions.IgnoreCase)).Success)
                    session.ChangeDatabase(match.Groups[1].Value);
                else if (Regex.IsMatch(statement, @"^BEGIN\s+TRAN(SACTION)?$", RegexOptions.IgnoreCase))
                    session.TransactionCount++;
                else if (Regex.IsMatch(statement, @"^COMMIT(\s+TRAN(SACTION)?)?$", RegexOptions.IgnoreCase))
                    session.TransactionCount = session.TransactionCount > 0 ? session.TransactionCount - 1
                        : throw new SqlServerException(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                else if (Regex.IsMatch(statement, @"^ROLLBACK(\s+TRAN(SACTION)?)?$", RegexOptions.IgnoreCase))
                    session.TransactionCount = session.TransactionCount > 0 ? 0
                        : throw new SqlServerException(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                else if ((match = Regex.Match(statement, @"^WAITFOR\s+DELAY\s+'(\d+:\d\d:\d\d)'$", RegexOptions.IgnoreCase)).Success)
                {
                    if (_cancelled.Wait(TimeSpan.Parse(match.Groups[1].Value)))
                        throw new SqlServerException(0, "Query was cancelled by user.");
                }
                else
                    throw new SqlServerException(102, "The stand-in SQL Server does not run: " + statement);
            }
            return results;
        }

        private DataTable Select(ServerConnection session, string list)
        {
            var table = new DataTable();
            var row = new List<object>();
            foreach (string expression in list.Split(',').Select(e => e.Trim()))
            {
                Match call = Regex.Match(expression, @"^(\w+)\(\s*(.*?)\s*\)$");
                string function = call.Success ? call.Groups[1].Value.ToUpperInvariant() : "";
                string name = call.Success ? Argument(call.Groups[2].Value) : null;
                object value;
                // A DB_ID is the database's place on its server's line of servers.txt, counting
                // from 1 (the third listed gives 3), not the id SQL Server keeps in sys.databases.
                if (function == "SERVERPROPERTY" && string.Equals(name, "EngineEdition", StringComparison.OrdinalIgnoreCase))
                    value = session.Server.Edition;
                else if (function == "DB_NAME" && call.Groups[2].Value.Length == 0)
                    value = session.Database;
                else if (function == "DB_ID" && name != null)
                    value = session.Sees(name) ? (object)(session.Server.Databases.IndexOf(session.Server.Database(name)) + 1) : DBNull.Value;
                else if (function == "HAS_DBACCESS" && name != null)
                    value = session.Sees(name) ? (object)(session.Server.MayUse(name) ? 1 : 0) : DBNull.Value;
                else
                    throw new SqlServerException(102, "The stand-in SQL Server does not run: SELECT " + expression);
                // Each value gets a made-up name, Column1, Column2 and so on, whereas
                // SqlDataReader gives an empty name for an unnamed column.
                table.Columns.Add("Column" + (table.Columns.Count + 1), value is DBNull ? typeof(object) : value.GetType());
                row.Add(value);
            }
            table.Rows.Add(row.ToArray());
            return table;
        }

        // A parameter's value by its name, or a quoted name; null for anything else.
        private string Argument(string text)
        {
            if (text.StartsWith("@"))
                return (Parameters as ParameterList).Find(text)?.Value as string;
            Match quoted = Regex.Match(text, @"^N?'(.*)'$");
            return quoted.Success ? quoted.Groups[1].Value : null;
        }
    }

    public sealed class Parameter : IDbDataParameter
    {
        public DbType DbType { get; set; } = DbType.String;
        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public bool IsNullable => true;
        public string ParameterName { get; set; }
        public string SourceColumn { get; set; }
        public DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;
        public object Value { get; set; }
        public byte Precision { get; set; }
        public byte Scale { get; set; }
        public int Size { get; set; }
    }

    public sealed class ParameterList : ArrayList, IDataParameterCollection
    {
        public object this[string parameterName]
        {
            // A name not in the list gives null here, where SqlParameterCollection throws
            // IndexOutOfRangeException.
            get { return Find(parameterName); }
            set { this[IndexOf(parameterName)] = value; }
        }

        public IDataParameter Find(string parameterName)
        {
            return this.Cast<IDataParameter>().FirstOrDefault(p => string.Equals(p.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase));
        }

        public bool Contains(string parameterName)
        {
            return Find(parameterName) != null;
        }

        public int IndexOf(string parameterName)
        {
            return IndexOf(Find(parameterName));
        }

        public void RemoveAt(string parameterName)
        {
            // Removing a name not in the list does nothing here, where SqlParameterCollection
            // throws IndexOutOfRangeException.
            Remove(Find(parameterName));
        }
    }
}
