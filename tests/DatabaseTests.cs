using System;
using BRAVEBEX;
using Xunit;

namespace BackEnd.Tests
{
    public class DatabaseTests : IDisposable
    {
        readonly StandIn server = new StandIn();

        public void Dispose() { server.Dispose(); }

        string Setting(string name)
        {
            return server.Sql("TalriraDBCWW", "SELECT gs_value FROM globalSettings WHERE gs_name = '" + name + "'") as string;
        }

        [Fact]
        public void TestConnectionOpensOrGivesTheError()
        {
            string error;
            Assert.True(Database.TestConnection(server.Integrated("master"), out error));
            Assert.Equal("", error);
            Assert.False(Database.TestConnection(server.Integrated("Missing"), out error));
            Assert.Contains("Cannot open database \"Missing\"", error);
        }

        [Fact]
        public void CwwDatabaseStateFollowsItsVersion()
        {
            string error;
            server.Cww("3.6.2");
            Assert.Equal(DatabaseStateType.ExistsUpgradeable, Database.CWWDatabasesExist(out error));
            server.Sql("TalriraDBCWW", "UPDATE globalSettings SET gs_value = '3.7.0' WHERE gs_name = 'gs_version'");
            Assert.Equal(DatabaseStateType.ExistsNotUpgradeable, Database.CWWDatabasesExist(out error));
            Assert.Equal(new Version(3, 7, 0), Database.GetCWWVersion());
        }

        [Fact]
        public void SetXdmKeepsOnlyOneOfProAndAdr()
        {
            server.Cww("4.0.0");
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
            Assert.Equal(1, Convert.ToInt32(server.Sql("TalriraDBCWW", "SELECT e_interval FROM [event] WHERE e_eventName = 'PostInstall'")));
        }

        [Fact]
        public void SetProxyTakesOldDatabaseValuesElseTheUsersProxy()
        {
            server.Cww("3.6.0");
            server.Sql("TalriraDBCWW", "INSERT INTO globalSettings VALUES ('gs_proxyServerHttp', 'oldproxy:8080', 'String', 1)");
            Database.SetProxy();
            Assert.Equal("oldproxy", Setting("gs_proxyServerHttp"));
            // The port had no row: UpdateGS inserted it.
            Assert.Equal("8080", Setting("gs_proxyPortHttp"));
            Assert.Equal("2", Setting("gs_proxyMode"));
            Assert.Null(Setting("gs_proxyServerBypassForLocalAddresses"));

            server.Sql("TalriraDBCWW", "DELETE FROM globalSettings WHERE gs_name LIKE 'gs_proxy%'");
            Environment.SetEnvironmentVariable("http_proxy", "http://userproxy:3128");
            try { Database.SetProxy(); }
            finally { Environment.SetEnvironmentVariable("http_proxy", null); }
            Assert.Equal("userproxy", Setting("gs_proxyServerHttps"));
            Assert.Equal("3128", Setting("gs_proxyPortHttp"));
            Assert.Equal("3", Setting("gs_proxyMode"));
            Assert.Equal("False", Setting("gs_proxyServerBypassForLocalAddresses"));
        }
    }
}
