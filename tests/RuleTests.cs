/*
 * Unit checks, run without a host, of helpers used across the add-in: SqlEditor's guarded creation
 * and property reads, Log's pseudonymous ids, its exception descriptions and its size-based file
 * rolling.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.UI.VSIntegration.Editors;
using SsmsHost;
using Xunit;

namespace SolreNor.Ssms.Tests
{
    public sealed class RuleTests
    {
        /// <summary>
        /// The only property throws, to show that GetProperty turns a throwing getter into null.
        /// </summary>
        private sealed class Broken
        {
            private object Value => throw new InvalidOperationException();
        }

        [Fact]
        public void SqlEditorTakesOnlyTheQueryEditorAndGetPropertyAnswersNullForWhatIsNotThere()
        {
            Assert.Null(SqlEditor.TryCreate(null));
            Assert.Null(SqlEditor.TryCreate(new UserControl()));
            Assert.NotNull(SqlEditor.TryCreate(new SqlScriptEditorControl(_ => null, (text, buttons) => DialogResult.Cancel)));
            Assert.Null(SqlEditor.GetProperty(new UserControl(), "FrameView"));
            Assert.Null(SqlEditor.GetProperty(null, "Text"));
            Assert.Null(SqlEditor.GetProperty(new Broken(), "Value"));
        }

        [Fact]
        public void LogIdIsAStableCaseBlindPseudonym()
        {
            string id = Log.Id("srv", "Prod01");
            // An id is the prefix, a colon and six lowercase hex digits; the letter case of the
            // name doesn't change it, and an empty name gives a dash.
            Assert.Matches("^srv:[0-9a-f]{6}$", id);
            Assert.Equal(id, Log.Id("srv", "PROD01"));
            Assert.NotEqual(id, Log.Id("srv", "Prod02"));
            Assert.Equal("db:-", Log.Id("db", ""));
        }

        [Fact]
        public void LogDescribeGivesTypeAndErrorNumberButNoMessage()
        {
            // Only the type name and SQL error number are kept, so message text such as a database
            // name or a query never reaches the log.
            Assert.Equal("SqlServerException (error 916)", Log.Describe(new SqlServerException(916, "database 'Payroll'")));
            Assert.Equal("InvalidOperationException", Log.Describe(new InvalidOperationException("SELECT secret")));
        }

        [Fact]
        public void LogRollsToOneBackupPastOneMegabyte()
        {
            Directory.CreateDirectory(Log.DataFolder);
            File.WriteAllText(Log.FilePath + ".1", "oldest");
            // One byte past a megabyte, so the next Write rolls the log: the full file replaces
            // the .1 backup and a new file starts with the written line.
            File.WriteAllText(Log.FilePath, new string('x', 1024 * 1024 + 1));
            Log.Write("after the roll");

            Assert.Equal(1024 * 1024 + 1, new FileInfo(Log.FilePath + ".1").Length);
            Assert.EndsWith("after the roll" + Environment.NewLine, File.ReadAllText(Log.FilePath));
            Assert.True(new FileInfo(Log.FilePath).Length < 100);
        }
    }
}
