using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SolreNor.Ssms
{
    /// <summary>
    /// One saved version of a query tab.
    /// </summary>
    internal sealed class TabHistoryEntry
    {
        /// <summary>
        /// The Id is built from local time to the millisecond and the process id, so sorting Ids as
        /// text matches closing order within one process.
        /// </summary>
        public string Id { get; set; }              // also the name of the .sql and .meta files, minus the extension
        public DateTime ClosedAt { get; set; }
        public string Name { get; set; }            // the file name of the tab's document
        public string Path { get; set; }            // the tab's document moniker
        public string Server { get; set; }
        public string Database { get; set; }
        public string Hash { get; set; }
        public int Lines { get; set; }

        internal string TextFile { get; set; }
        internal string MetaFile { get; set; }
    }

    /// <summary>
    /// Tab history, one text file per saved version: <c>&lt;LocalApplicationData&gt;\SolreNor-SSMS\TabHistory\
    /// yyyyMMdd-HHmmss-fff-pid.sql</c> with a small <c>.meta</c> file next to it.
    /// </summary>
    internal sealed class TabHistoryStore
    {
        public const int KeepDays = 60;

        public static string Folder { get; } = Path.Combine(Log.DataFolder, "TabHistory");

        // The hash of the last version stored per document path, so a tab that was re-shown before it
        // went away is not saved again and again.
        private readonly Dictionary<string, string> _lastHashByPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly object _sync = new object();
        // The time of the last Id given out, so saves inside one clock tick still get Ids of their own.
        private DateTime _lastSavedAt;

        /// <summary>Store one version. Returns null for a blank document or one identical to the last saved of the same tab.</summary>
        public TabHistoryEntry Save(string path, string server, string database, string text)
        {
            // Whitespace-only text returns before the hash is recorded, so it never counts as the
            // last saved version.
            if (string.IsNullOrWhiteSpace(text))
                return null;
            string hash = HashOf(text);
            // Null and empty paths share one key, so untitled tabs are compared against each other
            // for duplicates.
            string key = path ?? string.Empty;
            string previous;
            DateTime now;
            lock (_sync)
            {
                if (_lastHashByPath.TryGetValue(key, out previous) && previous == hash)
                    return null;
                // The hash is recorded before the files are written; if the write then throws, the
                // previous hash is put back, so the same text is saved next time.
                _lastHashByPath[key] = hash;
                // Ids go to the millisecond, so each save is at least one millisecond after the last.
                now = DateTime.Now;
                if (now < _lastSavedAt.AddMilliseconds(1))
                    now = _lastSavedAt.AddMilliseconds(1);
                _lastSavedAt = now;
            }

            var entry = new TabHistoryEntry
            {
                // fff keeps two tabs closing in the same second apart, and a list that stays sorted.
                Id = now.ToString("yyyyMMdd-HHmmss-fff") + "-" + System.Diagnostics.Process.GetCurrentProcess().Id,
                ClosedAt = now,
                Name = string.IsNullOrEmpty(path) ? "(untitled)" : System.IO.Path.GetFileName(path),
                Path = path,
                Server = server,
                Database = database,
                Hash = hash,
                Lines = CountLines(text),
            };
            entry.TextFile = System.IO.Path.Combine(Folder, entry.Id + ".sql");
            entry.MetaFile = System.IO.Path.Combine(Folder, entry.Id + ".meta");

            try
            {
                Directory.CreateDirectory(Folder);
                // The .sql file is written before the .meta, so a crash between them leaves a text
                // file without metadata, which Prune clears after an hour.
                File.WriteAllText(entry.TextFile, text, new UTF8Encoding(true));
                File.WriteAllLines(entry.MetaFile, new[]
                {
                    "closedAt=" + now.ToString("o", CultureInfo.InvariantCulture),
                    "path=" + OneLine(path),
                    "server=" + OneLine(server),
                    "database=" + OneLine(database),
                    "hash=" + hash,
                    "lines=" + entry.Lines.ToString(CultureInfo.InvariantCulture),
                }, Encoding.UTF8);
            }
            catch
            {
                lock (_sync)
                {
                    if (previous == null)
                        _lastHashByPath.Remove(key);
                    else
                        _lastHashByPath[key] = previous;
                }
                throw;
            }
            return entry;
        }

        /// <summary>Every saved version that has a <c>.meta</c> file, newest first.</summary>
        public List<TabHistoryEntry> List()
        {
            var result = new List<TabHistoryEntry>();
            if (!Directory.Exists(Folder))
                return result;

            foreach (string metaFile in Directory.EnumerateFiles(Folder, "*.meta"))
            {
                TabHistoryEntry entry = TryRead(metaFile);
                if (entry != null)
                    result.Add(entry);
            }
            // Ties on ClosedAt fall back to the Id compared ordinally, so the order is stable.
            return result.OrderByDescending(e => e.ClosedAt).ThenByDescending(e => e.Id, StringComparer.Ordinal).ToList();
        }

        /// <summary>The saved text, or null if the file is gone.</summary>
        public string ReadText(TabHistoryEntry entry)
        {
            if (!File.Exists(entry.TextFile))
                return null;
            return File.ReadAllText(entry.TextFile);
        }

        public void Delete(TabHistoryEntry entry)
        {
            // The .meta goes first: once it is gone the version is no longer listed, even if the
            // text file cannot be deleted.
            DeleteQuietly(entry.MetaFile);
            DeleteQuietly(entry.TextFile);
        }

        /// <summary>Delete versions closed longer ago than <see cref="KeepDays"/>, and any text file left
        /// without a .meta for more than an hour. Returns how many versions and files were removed.</summary>
        public int Prune()
        {
            if (!Directory.Exists(Folder))
                return 0;
            DateTime cutoff = DateTime.Now.AddDays(-KeepDays);
            int removed = 0;
            foreach (TabHistoryEntry entry in List().Where(e => e.ClosedAt < cutoff))
            {
                Delete(entry);
                removed++;
            }
            foreach (string textFile in Directory.EnumerateFiles(Folder, "*.sql").ToList())
            {
                // The one-hour grace keeps a text file whose .meta is still being written by a
                // concurrent Save from being deleted.
                if (!File.Exists(Path.ChangeExtension(textFile, ".meta")) && File.GetLastWriteTime(textFile) < DateTime.Now.AddHours(-1))
                {
                    DeleteQuietly(textFile);
                    removed++;
                }
            }
            return removed;
        }

        private static TabHistoryEntry TryRead(string metaFile)
        {
            try
            {
                var values = File.ReadAllLines(metaFile)
                    .Select(line => line.Split(new[] { '=' }, 2))
                    .Where(parts => parts.Length == 2)
                    .GroupBy(parts => parts[0], StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First()[1], StringComparer.OrdinalIgnoreCase);
                // Empty values read back as null, so a field written from null by OneLine returns
                // as null rather than "".
                string Value(string key) { string v; return values.TryGetValue(key, out v) && v.Length > 0 ? v : null; }

                string id = System.IO.Path.GetFileNameWithoutExtension(metaFile);
                string path = Value("path");
                DateTime closedAt;
                int lines;
                return new TabHistoryEntry
                {
                    Id = id,
                    ClosedAt = DateTime.TryParse(Value("closedAt"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out closedAt) ? closedAt : File.GetLastWriteTime(metaFile),
                    Name = string.IsNullOrEmpty(path) ? "(untitled)" : System.IO.Path.GetFileName(path),
                    Path = path,
                    Server = Value("server"),
                    Database = Value("database"),
                    Hash = Value("hash"),
                    Lines = int.TryParse(Value("lines"), NumberStyles.Integer, CultureInfo.InvariantCulture, out lines) ? lines : 0,
                    TextFile = System.IO.Path.ChangeExtension(metaFile, ".sql"),
                    MetaFile = metaFile,
                };
            }
            catch (IOException)
            {
                // Other exceptions, such as access denied, are not caught here and propagate out
                // of List.
                return null;                                 // removed between the listing and the read
            }
        }

        private static string HashOf(string text)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", string.Empty).ToLowerInvariant();
        }

        private static int CountLines(string text)
        {
            // Counts '\n' plus one: "a\nb" is 2 lines, and a trailing newline adds a line.
            int lines = 1;
            foreach (char c in text)
                if (c == '\n')
                    lines++;
            return lines;
        }

        private static string OneLine(string value)
        {
            return value == null ? string.Empty : value.Replace('\r', ' ').Replace('\n', ' ');
        }

        private static void DeleteQuietly(string file)
        {
            try
            {
                if (file != null && File.Exists(file))
                    File.Delete(file);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
