using System;
using System.Data.SqlClient;
using System.IO;
using BRAVEBEX;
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
            return server.Sql("TalriraDBCWW", "SELECT group_concat(entry, '|') FROM log") as string;
        }

        [Fact]
        public void ScriptRunsNewerSectionsInBatchesAtGoInSingleUserMode()
        {
            server.Cww("3.6.0");
            server.Sql("TalriraDBCWW", "CREATE TABLE log(entry nvarchar(100))");
            File.WriteAllText(Path.Combine(server.Data, "Extra.mdf"), "");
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
            Assert.Equal("3.6.0", server.Sql("TalriraDBCWW", "SELECT gs_value FROM globalSettings"));
        }

        [Fact]
        public void DeleteLanguageStringsKeepsCustomProperties1To5()
        {
            server.Cww("3.6.0");
            server.Sql("TalriraDBCWW", "CREATE TABLE [language](l_enumName nvarchar(100), l_text nvarchar(400))");
            foreach (string name in new[] { "SDE_CUSTPROP_1", "SDE_CUSTPROP_5", "SDE_CUSTPROP_6", "SDE_TITLE" })
                server.Sql("TalriraDBCWW", "INSERT INTO [language] VALUES ('" + name + "', 'text')");
            UpgradeDatabase.DeleteLanguageStrings();
            Assert.Equal("SDE_CUSTPROP_1|SDE_CUSTPROP_5", server.Sql("TalriraDBCWW", "SELECT group_concat(l_enumName, '|') FROM [language]"));
        }

        [Fact]
        public void ExecuteSqlCommandGivesTheServersError()
        {
            var upgrade = new UpgradeDatabase();
            string error;
            Assert.True(upgrade.ExecuteSQLCommand(server.Integrated("master"), "CREATE DATABASE [Made]", out error));
            Assert.False(upgrade.ExecuteSQLCommand(server.Integrated("master"), "CREATE DATABASE [Made]", out error));
            Assert.Contains("'Made' already exists", error);
        }
    }
}
