/*
 * xUnit tests that drive Database, UpgradeDatabase and ConnectionStrings against the server held
 * by a StandIn instance, then read the results back with raw SQL through that same instance. xUnit
 * builds a new class instance for each test, so each test gets its own server and Dispose tears it
 * down afterwards. Tests seed the CWW database at a chosen version with Cww, call the code under
 * test, then check globalSettings rows, database owners or returned states.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using BRAVEBEX;
using Xunit;

namespace BackEnd.Tests
{
    public class DatabaseTests : IDisposable
    {
        /// <summary>
        /// Every test reaches the server through this field; Sql runs a statement against a named
        /// database and returns a single value.
        /// </summary>
        readonly StandIn server = new StandIn();

        public void Dispose() { server.Dispose(); }

        /// <summary>
        /// Reads one globalSettings value. The "as string" cast gives null when no row matches,
        /// which lets tests assert that a setting was removed or never written.
        /// </summary>
        string Setting(string name)
        {
            return server.Sql("TalriraDBCWW", "SELECT gs_value FROM globalSettings WHERE gs_name = '" + name + "'") as string;
        }

        [Fact]
        public void TestConnectionOpensOrGivesTheError()
        {
            string error;
            // A working connection returns true and sets the error to the empty string, not null.
            Assert.True(Database.TestConnection(server.Integrated("master"), out error));
            Assert.Equal("", error);
            // A failing open returns false and passes the server's message out through error.
            Assert.False(Database.TestConnection(server.Integrated("Missing"), out error));
            Assert.Contains("Cannot open database \"Missing\"", error);
        }

        [Fact]
        public void CwwDatabaseStateFollowsItsVersion()
        {
            string error;
            server.Cww("3.6.2");
            // A database at 3.6.2 is reported as upgradeable; raising gs_version to 3.7.0 makes
            // the same database not upgradeable.
            Assert.Equal(DatabaseStateType.ExistsUpgradeable, Database.CWWDatabasesExist(out error));
            server.Sql("TalriraDBCWW", "UPDATE globalSettings SET gs_value = '3.7.0' WHERE gs_name = 'gs_version'");
            Assert.Equal(DatabaseStateType.ExistsNotUpgradeable, Database.CWWDatabasesExist(out error));
            Assert.Equal(new Version(3, 7, 0), Database.GetCWWVersion());
        }

        [Fact]
        public void SetXdmKeepsOnlyOneOfProAndAdr()
        {
            server.Cww("4.0.0");
            // True writes gs_pro as "True" and removes gs_adr; false does the reverse, so at most
            // one of the two rows exists afterwards.
            Database.SetXDM(true);
            Assert.Equal("True", Setting("gs_pro"));
            Assert.Null(Setting("gs_adr"));
            Database.SetXDM(false);
            Assert.Null(Setting("gs_pro"));
            Assert.Equal("True", Setting("gs_adr"));
        }

        [Fact]
        public void SetVersionAndSchedulePostInstallEventUpdateTheirRows()
        {
            server.Cww("3.6.0");
            Database.SetVersion("4.1.0");
            Database.SchedulePostInstallEvent();
            Assert.Equal("4.1.0", Setting("gs_version"));
            // The PostInstall row in the event table gets an interval of 1.
            Assert.Equal(1, Convert.ToInt32(server.Sql("TalriraDBCWW", "SELECT e_interval FROM [event] WHERE e_eventName = 'PostInstall'")));
        }

        [Fact]
        public void SetProxyTakesOldDatabaseValuesElseTheUsersProxy()
        {
            server.Cww("3.6.0");
            // The stored "host:port" value is split, so the server row keeps only "oldproxy" and
            // the port goes to its own row.
            server.Sql("TalriraDBCWW", "INSERT INTO globalSettings VALUES ('gs_proxyServerHttp', 'oldproxy:8080', 'String', 1)");
            Database.SetProxy();
            Assert.Equal("oldproxy", Setting("gs_proxyServerHttp"));
            // The port had no row: UpdateGS inserted it.
            Assert.Equal("8080", Setting("gs_proxyPortHttp"));
            // Taking the old database values gives mode 2 and writes no bypass row.
            Assert.Equal("2", Setting("gs_proxyMode"));
            Assert.Null(Setting("gs_proxyServerBypassForLocalAddresses"));

            server.Sql("TalriraDBCWW", "DELETE FROM globalSettings WHERE gs_name LIKE 'gs_proxy%'");
            // The finally block clears http_proxy even when SetProxy throws, so later tests do not
            // pick up this proxy.
            Environment.SetEnvironmentVariable("http_proxy", "http://userproxy:3128");
            try { Database.SetProxy(); }
            finally { Environment.SetEnvironmentVariable("http_proxy", null); }
            // Taken from the user's proxy, the host lands in the Https server row, the port in
            // gs_proxyPortHttp, the mode becomes 3 and bypass is written as "False".
            Assert.Equal("userproxy", Setting("gs_proxyServerHttps"));
            Assert.Equal("3128", Setting("gs_proxyPortHttp"));
            Assert.Equal("3", Setting("gs_proxyMode"));
            Assert.Equal("False", Setting("gs_proxyServerBypassForLocalAddresses"));
        }
    
        [Fact]
        public void TableExistsFindsOnlyUserTables()
        {
            server.Cww("3.6.0");
            server.Sql("TalriraDBCWW", "CREATE VIEW settings AS SELECT * FROM globalSettings");
            string cww = server.Integrated("TalriraDBCWW");
            // Lookup ignores case ("GLOBALSETTINGS" matches globalSettings), and a view such as
            // settings does not count as a table.
            Assert.True(Database.TableExists(cww, "GLOBALSETTINGS"));
            Assert.False(Database.TableExists(cww, "settings"));
            Assert.False(Database.TableExists(cww, "missing"));
        }

        [Fact]
        public void AttachDetachedDatabaseTakesTheFileBesideMaster()
        {
            server.Cww("3.6.0", "Seed");
            // Seed already exists, so attaching it succeeds too.
            Assert.True(Database.AttachDetachedDatabase("Seed"));
            // Copy.mdf is placed in the server's data folder, and attaching the name "Copy" finds
            // it there; the attached copy still holds version 3.6.0.
            File.Copy(Path.Combine(server.Data, "Seed.mdf"), Path.Combine(server.Data, "Copy.mdf"));
            Assert.True(Database.AttachDetachedDatabase("Copy"));
            Assert.Equal("3.6.0", server.Sql("Copy", "SELECT gs_value FROM globalSettings"));

            // Local: a file that cannot be attached stops setup; no file lets it go on.
            File.WriteAllText(Path.Combine(server.Data, "Broken.mdf"), new string('x', 4096));
            Assert.Throws<ApplicationException>(() => Database.AttachDetachedDatabase("Broken"));
            Assert.False(Database.AttachDetachedDatabase("Absent"));
            // A "localhost,port" server name is still treated as local, so the broken file still
            // throws.
            ConnectionStrings.Initialize("localhost," + server.Port);
            Assert.Throws<ApplicationException>(() => Database.AttachDetachedDatabase("Broken"));

            // Remote (a name that is neither this machine's nor a local one): only a refused
            // access stops setup.
            ConnectionStrings.Initialize("tcp:127.0.0.1," + server.Port);
            // A directory at the .mdf path makes the attach fail with "Access is denied", which is
            // the one failure that throws for a remote server.
            Directory.CreateDirectory(Path.Combine(server.Data, "Locked.mdf"));
            Assert.Contains("Access is denied", Assert.Throws<ApplicationException>(() => Database.AttachDetachedDatabase("Locked")).Message);
            // Against a remote server, a file that cannot be attached returns false instead of
            // throwing.
            Assert.False(Database.AttachDetachedDatabase("Broken"));
        }

        [Fact]
        public void CwwDatabasesAreAttachedOrReportedMissing()
        {
            string error;
            // With no CWW database and no file to attach, the state is DoesNotExist.
            Assert.Equal(DatabaseStateType.DoesNotExist, Database.CWWDatabasesExist(out error));
            server.Cww("3.6.0", "Seed");
            // Once TalriraDBCWW.mdf is in the data folder, the check attaches it and reports its
            // 3.6.0 version as upgradeable.
            File.Copy(Path.Combine(server.Data, "Seed.mdf"), Path.Combine(server.Data, "TalriraDBCWW.mdf"));
            Assert.Equal(DatabaseStateType.ExistsUpgradeable, Database.CWWDatabasesExist(out error));
        }

        [Fact]
        public void ChangeDBOwnerDropsTheUserAndSetsTheOwnerOfBothDatabases()
        {
            server.Cww("3.6.0");
            server.Sql("master", "CREATE DATABASE [TalriraDBDiscovery]");
            Database.AddUserLogin("owner", "pw");
            // A database user with the same name as the login is added first, so the test can
            // check that ChangeDBOwner removes it.
            server.Sql("TalriraDBCWW", "INSERT INTO sysusers VALUES ('owner')");
            Database.ChangeDBOwner("owner");
            // Both Talrira databases, CWW and Discovery, end up owned by the login.
            Assert.Equal("owner|owner", server.Sql("master", "SELECT group_concat(owner, '|') FROM sysdatabases WHERE name LIKE 'Talrira%'"));
            Assert.Null(server.Sql("TalriraDBCWW", "SELECT name FROM sysusers"));
        }

        [Fact]
        public void GetDBEngineMajorVersionReadsXpMsver()
        {
            Assert.Equal(10, Database.GetDBEngineMajorVersion(server.Server, "sa", StandIn.SaPassword));
            // A wrong password surfaces as a SqlException numbered 18456, SQL Server's
            // login-failure error, rather than as a return value.
            Assert.Equal(18456, Assert.Throws<SqlException>(() => Database.GetDBEngineMajorVersion(server.Server, "sa", "wrong")).Number);
        }

        [Fact]
        public void AddUserLoginCreatesThenResetsThePassword()
        {
            // Pooling=false makes every TestConnection open a new connection, so the password is
            // checked again each time instead of a pooled connection being reused.
            string error, login = "server=" + server.Server + ";database=master;Pooling=false;user id=app;password=";
            Database.AddUserLogin("app", "first");
            Assert.True(Database.TestConnection(login + "first", out error));
            // Calling AddUserLogin again for an existing login resets its password instead of
            // failing, so only the new password works.
            Database.AddUserLogin("app", "second");
            Assert.False(Database.TestConnection(login + "first", out error));
            Assert.True(Database.TestConnection(login + "second", out error));
        }

        [Fact]
        public void CheckExistingAccountTellsMissingWrongAndRight()
        {
            var upgrade = new UpgradeDatabase();
            string error;
            // Return codes: 0 when the login does not exist, 1 when it exists but the password is
            // wrong (with the login error passed out), 2 when it works and -1 when the admin
            // credentials fail.
            Assert.Equal(0, upgrade.CheckExistingAccount(server.Server, "sa", StandIn.SaPassword, "app", "pw", out error));
            Database.AddUserLogin("app", "pw");
            Assert.Equal(1, upgrade.CheckExistingAccount(server.Server, "sa", StandIn.SaPassword, "app", "other", out error));
            Assert.Contains("Login failed for user 'app'", error);
            Assert.Equal(2, upgrade.CheckExistingAccount(server.Server, "sa", StandIn.SaPassword, "app", "pw", out error));
            Assert.Equal(-1, upgrade.CheckExistingAccount(server.Server, "sa", "wrong", "app", "pw", out error));
        }

        [Fact]
        public void AppVersionIsSetAndComparedThroughStoredProcedures()
        {
            server.Cww("3.6.0");
            // The siteSettings table is created before the script runs, so the procedures can be
            // created and later used on this database.
            server.Sql("TalriraDBCWW", "CREATE TABLE siteSettings(ss_id nvarchar(50), ss_value nvarchar(100), ss_companyID int)");
            // The procedure script is loaded from the packages folder beside the test binaries.
            Assert.True(UpgradeDatabase.ExecuteSqlScript(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "packages", "createProcedures.sql"), "TalriraDBCWW", "99.99.99"));
            var upgrade = new UpgradeDatabase();
            string error;
            Assert.True(upgrade.SetAppVersion("4.0.0", server.Server, "sa", StandIn.SaPassword, "TalriraDBCWW", out error));
            Assert.True(upgrade.CheckDBCompatibility("4.0.0", server.Server, "sa", StandIn.SaPassword, "TalriraDBCWW", out error));
            // A different version makes CheckDBCompatibility return false while the error stays
            // empty, so a mismatch is not reported as an error.
            Assert.False(upgrade.CheckDBCompatibility("4.0.1", server.Server, "sa", StandIn.SaPassword, "TalriraDBCWW", out error));
            Assert.Equal("", error);
        }
    }
}
