using System;
using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SolreNor.Ssms
{
    /// <summary>
    /// The add-in's shared trail for the ways things go wrong without being visible, such as a tab
    /// history file that cannot be written.
    /// </summary>
    /// <remarks>
    /// <b>It never holds data the user is working with.</b> Query text, table contents and connection
    /// strings are not passed in - a caller that wants to say something about them gives a length, a
    /// line count or a hash. Server and database names are pseudonymised; <see cref="Id"/> does not
    /// reverse.
    ///
    /// One file, under <c>%LOCALAPPDATA%\SolreNor-SSMS\SolreNor-SSMS.log</c> (not
    /// alongside the assembly: Program Files is not writable for a normal user, and the tab history
    /// lives in that folder already). Rolls to one backup at 1 MB.
    /// </remarks>
    internal static class Log
    {
        /// <summary>
        /// Rolling is checked before each write, so the file can go somewhat past 1 MB by the last
        /// line appended.
        /// </summary>
        private const long MaxBytes = 1024 * 1024;
        private static readonly object Sync = new object();

        /// <summary>%LOCALAPPDATA%\SolreNor-SSMS, which the log and the tab history share.</summary>
        public static string DataFolder { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SolreNor-SSMS");

        public static string FilePath { get; } = Path.Combine(DataFolder, "SolreNor-SSMS.log");

        /// <summary>Append one line. Never throws: a logger that can take a feature down is worse than none.</summary>
        public static void Write(string message)
        {
            try
            {
                lock (Sync)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    var info = new FileInfo(FilePath);
                    if (info.Exists && info.Length > MaxBytes)
                    {
                        string backup = FilePath + ".1";
                        // Only one backup is kept: the older .1 is deleted before the current log
                        // replaces it.
                        if (File.Exists(backup))
                            File.Delete(backup);
                        File.Move(FilePath, backup);
                    }
                    File.AppendAllText(FilePath,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" +
                        System.Diagnostics.Process.GetCurrentProcess().Id + "] " +
                        message + Environment.NewLine);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A stable pseudonym for a name, <c>kind:hhhhhh</c> with <paramref name="kind"/> spelled out by the
        /// caller (<c>srv</c>, <c>db</c>): the same name always comes out as the same six hex characters,
        /// case-insensitively, without the name appearing at all. An empty name comes out as
        /// <c>kind:-</c> - the absence of a database name is worth knowing.
        /// </summary>
        public static string Id(string kind, string name)
        {
            if (string.IsNullOrEmpty(name))
                return kind + ":-";
            using (SHA256 sha = SHA256.Create())
            {
                // Upper-casing before hashing makes "Prod" and "PROD" give the same pseudonym.
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(name.ToUpperInvariant()));
                // Three digest bytes give six hex characters, 16,777,216 possible values, so two
                // different names can collide.
                return kind + ":" + BitConverter.ToString(digest, 0, 3).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// What an exception should say about itself and nothing about the user's session: its type and,
        /// for a database error, its error number, never <c>Message</c> (which may echo the connection or
        /// the query).
        /// </summary>
        public static string Describe(Exception ex)
        {
            // Any exception type with a Number property is reported with its number, whether or
            // not it derives from DbException.
            object number = ex.GetType().GetProperty("Number")?.GetValue(ex, null);
            // A DbException without a Number property prints an empty number, as "(error )".
            if (ex is DbException || number != null)
                return ex.GetType().Name + " (error " + number + ")";
            return ex.GetType().Name;
        }

        /// <summary>The SSMS build, for a header line; "?" if the process module will not say.</summary>
        public static string SsmsVersion()
        {
            try
            {
                // Reading MainModule can throw when the process information is denied, hence the
                // catch.
                return System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileVersionInfo.ProductVersion ?? "?";
            }
            catch
            {
                return "?";
            }
        }
    }
}
