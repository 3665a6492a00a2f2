/*
 * Checks UpgradeDatabase and Database against a fresh server for each test. xUnit builds a new
 * class instance per Fact, so the field initializers start a server and reserve a temp script
 * file, and Dispose removes both. Most tests first build the product database with Cww at version
 * 3.6.0, then check script execution, failure handling, language-string cleanup, error reporting,
 * a full upgrade from the packages folder, a refused upgrade, and group filter regeneration.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using BRAVEBEX;
using Microsoft.Win32;
using Xunit;

namespace BackEnd.Tests
{
    public class UpgradeDatabaseTests : IDisposable
    {
        readonly StandIn server = new StandIn();
        readonly string script = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(script);
            server.Dispose();
        }

        string Log()
        {
            // Joins the log rows with '|' so a whole table compares as one string. The as-cast
            // gives null when there is no value.
            return server.Sql("TalriraDBCWW", "SELECT group_concat(entry, '|') FROM log") as string;
        }

        [Fact]
        public void ScriptRunsNewerSectionsInBatchesAtGoInSingleUserMode()
        {
            server.Cww("3.6.0");
            server.Sql("TalriraDBCWW", "CREATE TABLE log(entry nvarchar(100))");
            // An empty Extra.mdf placed in the data folder makes CREATE DATABASE [Extra] meet an
            // existing file.
            File.WriteAllText(Path.Combine(server.Data, "Extra.mdf"), "");
            // Stored version 3.6.0 and application version 4.0.0 mean only the 3.7.0 section runs.
            // The REP block swaps TARGETDB for the database name, and the two inserts before " go
            // " form one batch. The trapped failure skips the rest of its block, and the insert
            // without a closing GO never runs.
            File.WriteAllText(script, @"INSERT INTO [TalriraDBCWW].[dbo].[log] VALUES ('before any version')
GO
--DBVersion=3.6.0
INSERT INTO [TalriraDBCWW].[dbo].[log] VALUES ('stored version')
GO
--DBVersion=3.7.0
USE [TalriraDBCWW]
GO
--<REP FROM=""TARGETDB"">
INSERT INTO log VALUES ('TARGETDB')
--</REP>
INSERT INTO log VALUES ('two lines,')
INSERT INTO log VALUES ('one batch')
 go 
--<TRAPERROR MODE=""SKIP"">
INSERT INTO missing VALUES (1)
GO
INSERT INTO log VALUES ('after the trapped error')
GO
--</TRAPERROR>
CREATE DATABASE [Extra]
GO
INSERT INTO log VALUES ('no closing GO')
--DBVersion=5.0.0
INSERT INTO log VALUES ('above the application version')
GO
");
            using (var other = new SqlConnection(server.Integrated("TalriraDBCWW")))
            {
                other.Open();
                Assert.True(UpgradeDatabase.ExecuteSqlScript(script, "TalriraDBCWW", "4.0.0"));
                // The script runs in single-user mode, so a session opened before the run no
                // longer works afterwards.
                Assert.ThrowsAny<Exception>(() => new SqlCommand("SELECT 1", other).ExecuteScalar());
            }
            Assert.Equal("TalriraDBCWW|two lines,|one batch", Log());
            // Extra.mdf was in the way (5170): the database was made as Extra1 and renamed back.
            Assert.EndsWith("Extra1.mdf", (string)server.Sql("master", "SELECT filename FROM sysdatabases WHERE name = 'Extra'"));
        }

        [Fact]
        public void FailedBatchStopsTheScriptAndLeavesSingleUserMode()
        {
            server.Cww("3.6.0");
            File.WriteAllText(script, "--DBVersion=3.6.1\nUPDATE [TalriraDBCWW].[dbo].[missing] SET a = 1\nGO\n");
            var e = Assert.Throws<SqlException>(() => UpgradeDatabase.ExecuteSqlScript(script, "TalriraDBCWW", "4.0.0"));
            Assert.Equal(208, e.Number);
            // The SqlException reaches the caller instead of a false return, and gs_version keeps
            // 3.6.0 because the section failed.
            Assert.Equal("3.6.0", server.Sql("TalriraDBCWW", "SELECT gs_value FROM globalSettings"));
        }

        [Fact]
        public void DeleteLanguageStringsKeepsCustomProperties1To5()
        {
            server.Cww("3.6.0");
            server.Sql("TalriraDBCWW", "CREATE TABLE [language](l_enumName nvarchar(100), l_text nvarchar(400))");
            foreach (string name in new[] { "SDE_CUSTPROP_1", "SDE_CUSTPROP_5", "SDE_CUSTPROP_6", "SDE_TITLE" })
                server.Sql("TalriraDBCWW", "INSERT INTO [language] VALUES ('" + name + "', 'text')");
            // DeleteLanguageStrings takes no connection and uses the ConnectionStrings set by
            // StandIn. Only SDE_CUSTPROP_1 through _5 remain.
            UpgradeDatabase.DeleteLanguageStrings();
            Assert.Equal("SDE_CUSTPROP_1|SDE_CUSTPROP_5", server.Sql("TalriraDBCWW", "SELECT group_concat(l_enumName, '|') FROM [language]"));
        }

        [Fact]
        public void ExecuteSqlCommandGivesTheServersError()
        {
            var upgrade = new UpgradeDatabase();
            string error;
            Assert.True(upgrade.ExecuteSQLCommand(server.Integrated("master"), "CREATE DATABASE [Made]", out error));
            // A server error gives false, and its message is returned in error.
            Assert.False(upgrade.ExecuteSQLCommand(server.Integrated("master"), "CREATE DATABASE [Made]", out error));
            Assert.Contains("'Made' already exists", error);
        }

        static string Packages { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "packages"); } }

        [Fact]
        public void UpgradeRunsEveryScriptAndSwitchesEncryptionBackOn()
        {
            server.Cww("3.6.0");
            server.Sql("master", "CREATE DATABASE [TalriraDBDiscovery]");
            server.Sql("TalriraDBCWW", "CREATE TABLE [language](l_enumName nvarchar(100), l_text nvarchar(400))");
            server.Sql("TalriraDBCWW", "INSERT INTO [language] VALUES ('SDE_CUSTPROP_1', 'Asset tag')");
            server.Sql("TalriraDBCWW", "INSERT INTO [language] VALUES ('SDE_TITLE', 'Printers')");
            Registry.LocalMachine.CreateSubKey(UpgradeDatabase.REGKEY_BASE).SetValue("Encryption_Enabled", 1);
            try
            {
                // This switches encryption off, so the check at the end shows that
                // UpgradeCWWDatabases turned it back on.
                UpgradeDatabase.CreateDSNRegistryKey("cww", "discovery");
                Assert.True(UpgradeDatabase.UpgradeCWWDatabases(Packages, "en-US", "4.0.0"));
                Assert.Equal("1", Registry.LocalMachine.OpenSubKey(UpgradeDatabase.REGKEY_BASE).GetValue("Encryption_Enabled").ToString());
            }
            finally
            {
                UpgradeDatabase.disabledEncryption = false;
                Registry.LocalMachine.DeleteSubKeyTree(UpgradeDatabase.REGKEY_BASE);
            }
            Assert.True(Database.TableExists(server.Integrated("TalriraDBDiscovery"), "discoveryRanges"));
            Assert.True(Database.TableExists(server.Integrated("TalriraDBCWW"), "siteSettings"));
            // The custom property keeps its text, while the other texts come from the language
            // strings that the package scripts write.
            Assert.Equal("Asset tag|Devices|Upgraded",
                server.Sql("TalriraDBCWW", "SELECT group_concat(l_text, '|') FROM [language]"));
            string error;
            Assert.True(new UpgradeDatabase().SetAppVersion("4.0.0", server.Server, "sa", StandIn.SaPassword, "TalriraDBCWW", out error));
        }

        [Fact]
        public void PreUpgradeRefusalStopsTheUpgradeBeforeAnyScript()
        {
            server.Cww("3.6.0");
            // An empty language ID throws before any script runs, so the siteSettings table
            // created by the upgrade is still missing.
            Assert.Contains("No language ID", Assert.Throws<ApplicationException>(() => UpgradeDatabase.UpgradeCWWDatabases(Packages, "", "4.0.0")).Message);
            Assert.False(Database.TableExists(server.Integrated("TalriraDBCWW"), "siteSettings"));
        }

        [Fact]
        public void GroupFilterExpressionsAreRegeneratedFromTheValues()
        {
            server.Cww("3.6.0");
            // The delta script creates the group filter tables that the inserts below need.
            UpgradeDatabase.ExecuteSqlScript(Path.Combine(Packages, "BraveBexDelta.sql"), "TalriraDBCWW", "4.0.0");
            server.Sql("TalriraDBCWW", "INSERT INTO groupFilterValues VALUES ('model', 'Phaser 8560')");
            server.Sql("TalriraDBCWW", "INSERT INTO groupFilterExpressions VALUES ('model', 'gone', 'stale')");
            // Regeneration drops the stale row and builds one expression per value. The first
            // expression comes from a value already present after the delta script.
            Database.CallCWWLibUpdateGroupFilterExpressionTable(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin") + Path.DirectorySeparatorChar, "en-US");
            Assert.Equal("p_model = 'Phaser 6180'|p_model = 'Phaser 8560'",
                server.Sql("TalriraDBCWW", "SELECT group_concat(gfe_expression, '|') FROM groupFilterExpressions"));
        }
    }
}
