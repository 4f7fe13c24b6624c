using System;
using System.Collections.Specialized;
using System.Data;
using System.Data.Common;
using System.Reflection;

namespace SolreNor.Ssms
{
    /// <summary>How a tab's connection change ended.</summary>
    internal enum ReconnectOutcome
    {
        /// <summary>The tab is connected with the new connection info.</summary>
        Connected,
        /// <summary>The Connect dialog was cancelled.</summary>
        Cancelled,
        /// <summary>Connecting failed.</summary>
        Failed,
        /// <summary>The tab had an open transaction and the commit prompt was cancelled, so it keeps its old session.</summary>
        Declined
    }

    /// <summary>
    /// One query window's editor: the frame's doc view when that is SSMS's SQL query editor.
    /// </summary>
    /// <remarks>
    /// SSMS's editor assemblies are not referenced, so the add-in loads whatever SSMS build is installed;
    /// the editor, its query executor, connection strategy and connection info are reached by reflection,
    /// by SSMS's own member names. The open connection itself is plain System.Data.
    /// </remarks>
    internal sealed class SqlEditor
    {
        private const string EditorTypeName = "Microsoft.SqlServer.Management.UI.VSIntegration.Editors.SqlScriptEditorControl";
        private const BindingFlags InstanceMembers = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private readonly object _control;

        private SqlEditor(object control)
        {
            _control = control;
        }

        /// <summary>A wrapper for a SQL query editor; null for null and for every other doc view.</summary>
        public static SqlEditor TryCreate(object docView)
        {
            return docView != null && docView.GetType().FullName == EditorTypeName ? new SqlEditor(docView) : null;
        }

        /// <summary>An instance property's value, public or not; null for a null target, a missing property or a getter that throws.</summary>
        public static object GetProperty(object target, string name)
        {
            PropertyInfo property = target == null ? null : FindProperty(target.GetType(), name);
            try
            {
                return property?.GetValue(target, null);
            }
            catch (TargetInvocationException)
            {
                return null;
            }
        }

        /// <summary>A separate copy of an editor's connection info, so no two tabs share one instance.</summary>
        public static object CopyConnectionInfo(object connectionInfo)
        {
            return Invoke(connectionInfo, "Copy");
        }

        public object PrimaryConnectionInfo => GetProperty(Strategy, "UIConnectionInfo");

        public bool IsConnected => OpenConnection != null;

        public bool IsExecuting => GetProperty(GetProperty(_control, "QueryExecutor"), "IsExecuting") as bool? == true;

        public string ServerName => IsConnected ? GetProperty(PrimaryConnectionInfo, "ServerName") as string : null;

        public string CurrentDatabase => OpenConnection?.Database;

        /// <summary>The login as the picker shows it; null when not connected.</summary>
        public string LoginDisplay
        {
            get
            {
                if (!IsConnected)
                    return null;
                // No user name means the tab connected with the Windows account.
                string user = GetProperty(PrimaryConnectionInfo, "UserName") as string;
                return string.IsNullOrEmpty(user) ? "Windows Authentication" : user;
            }
        }

        /// <summary>The whole text of the query window.</summary>
        public string Text
        {
            get { return GetProperty(_control, "Text") as string; }
            set { FindProperty(_control.GetType(), "Text").SetValue(_control, value, null); }
        }

        // The editor's connection strategy, which holds its connection info and its open connection.
        private object Strategy => GetProperty(GetProperty(_control, "QueryExecutor"), "ConnectionStrategy");

        private IDbConnection OpenConnection =>
            GetProperty(Strategy, "Connection") is IDbConnection connection && connection.State == ConnectionState.Open ? connection : null;

        /// <summary>
        /// With null, SSMS's Change Connection with its Connect dialog over this tab; otherwise this tab
        /// connects with (a copy of) that info and no dialog.
        /// </summary>
        public ReconnectOutcome Reconnect(object connectionInfo)
        {
            object strategy = Strategy;
            object info = connectionInfo == null ? Invoke(strategy, "PromptForConnectionInfo") : CopyConnectionInfo(connectionInfo);
            if (info == null)
                return ReconnectOutcome.Cancelled;
            try
            {
                // False is the commit prompt cancelled: the old session, and its transaction, stay.
                if (!(bool)Invoke(strategy, "SetConnectionInfo", info))
                    return ReconnectOutcome.Declined;
            }
            catch (TargetInvocationException)
            {
                return ReconnectOutcome.Failed;
            }
            return IsConnected && ReferenceEquals(PrimaryConnectionInfo, info) ? ReconnectOutcome.Connected : ReconnectOutcome.Failed;
        }

        /// <summary>
        /// What the tab's connection can tell about a database, in one query with the name as a parameter;
        /// null when the connection is not open.
        /// </summary>
        public DatabaseProbe ProbeDatabase(string database)
        {
            IDbConnection connection = OpenConnection;
            if (connection == null)
                return null;
            using (IDbCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT SERVERPROPERTY('EngineEdition'), DB_ID(@name), HAS_DBACCESS(@name), DB_NAME()";
                IDbDataParameter name = command.CreateParameter();
                name.ParameterName = "@name";
                name.Value = database;
                command.Parameters.Add(name);
                using (IDataReader reader = command.ExecuteReader())
                {
                    reader.Read();
                    return new DatabaseProbe(
                        Convert.ToInt32(reader.GetValue(0)),
                        !reader.IsDBNull(1),
                        reader.IsDBNull(2) ? (bool?)null : Convert.ToInt32(reader.GetValue(2)) == 1,
                        reader.IsDBNull(3) ? null : reader.GetString(3));
                }
            }
        }

        /// <summary>
        /// Switch the tab's session to a database; <paramref name="via"/> names the way taken. True when the
        /// tab is then on that database.
        /// </summary>
        public bool TrySetCurrentDatabase(string database, bool isAzureSqlDatabase, out string via)
        {
            // Azure SQL Database can't switch an open session to another database, so there the tab
            // reconnects with the database in a copy of its connection info.
            via = isAzureSqlDatabase ? "reconnect" : "ChangeDatabase";
            try
            {
                if (isAzureSqlDatabase)
                {
                    object info = CopyConnectionInfo(PrimaryConnectionInfo);
                    if (GetProperty(info, "AdvancedOptions") is NameValueCollection options)
                        options["DATABASE"] = database;
                    Invoke(Strategy, "SetConnectionInfo", info);
                }
                else
                {
                    OpenConnection?.ChangeDatabase(database);
                }
            }
            catch (Exception e) when (e is TargetInvocationException || e is DbException)
            {
                // The tab stays where it was, which the check below reports.
            }
            return string.Equals(CurrentDatabase, database, StringComparison.OrdinalIgnoreCase);
        }

        // Walks up from the object's own type, so a non-public property of a base class is found too.
        private static PropertyInfo FindProperty(Type type, string name)
        {
            for (; type != null; type = type.BaseType)
            {
                PropertyInfo property = type.GetProperty(name, InstanceMembers);
                if (property != null && property.GetIndexParameters().Length == 0)
                    return property;
            }
            return null;
        }

        private static object Invoke(object target, string name, params object[] args)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(name, InstanceMembers);
                if (method != null)
                    return method.Invoke(target, args);
            }
            throw new MissingMethodException(target.GetType().FullName, name);
        }
    }
}
