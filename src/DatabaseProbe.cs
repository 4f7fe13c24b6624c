using System;

namespace SolreNor.Ssms
{
    /// <summary>
    /// What is known about one database: its engine edition, whether it was listed, whether the login
    /// has access to it, and which database the query tab it was probed through was on at the time.
    /// </summary>
    internal sealed class DatabaseProbe
    {
        public DatabaseProbe(int engineEdition, bool listed, bool? hasAccess, string currentDatabase)
        {
            EngineEdition = engineEdition;
            Listed = listed;
            HasAccess = hasAccess;
            CurrentDatabase = currentDatabase;
        }

        public int EngineEdition { get; }

        /// <summary>Whether the database was listed at the moment of the probe.</summary>
        public bool Listed { get; }

        /// <summary>Whether the login has access to the database; <c>null</c> if that is not known.</summary>
        public bool? HasAccess { get; }

        /// <summary>The database the probed query tab was on.</summary>
        public string CurrentDatabase { get; }

        /// <summary>
        /// The check is against engine edition 5 only.
        /// </summary>
        public bool IsAzureSqlDatabase => EngineEdition == 5;

        /// <summary>Whether this tab may see the other databases of the server: always off Azure SQL Database, and there only from master.</summary>
        public bool CanSeeAllDatabases => !IsAzureSqlDatabase || string.Equals(CurrentDatabase, "master", StringComparison.OrdinalIgnoreCase);
    }
}
