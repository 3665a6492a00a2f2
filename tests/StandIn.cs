/*
 * Runs SqlServer.exe under mono as a child process with its own data folder, and gives tests a
 * server name plus helpers that run SQL in it. The constructor blocks until the process prints its
 * first line and takes the port from it, and only then initializes ConnectionStrings. Cww builds
 * the minimal product database that the upgrade code reads. Dispose kills the process before
 * deleting its folder.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using BRAVEBEX;

namespace BackEnd.Tests
{
    /// <summary>
    /// Starts the stand-in SQL Server on a free loopback port with a new data folder, and points
    /// ConnectionStrings at it as "(local),PORT".
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public const string SaPassword = "sa-secret";
        /// <summary>
        /// The GUID suffix gives each instance its own data folder.
        /// </summary>
        public readonly string Data = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        readonly Process process;

        public StandIn()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // The variable is set in this process before Process.Start, so the child process
            // inherits it.
            Environment.SetEnvironmentVariable("NTLM_USER_FILE", Path.Combine(bin, "ntlm_user"));
            // The executable path and the data folder are each quoted, so paths with spaces stay
            // single arguments.
            process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "SqlServer.exe") + "\" \"" + Data + "\" 0 " + SaPassword + " 10.50.1600.1")
            { UseShellExecute = false, RedirectStandardOutput = true });
            string line = process.StandardOutput.ReadLine();
            // The port is whatever follows the last comma, so a line ending ",51234" gives 51234.
            // int.Parse throws if that part is not a number.
            Port = int.Parse(line.Substring(line.LastIndexOf(',') + 1));
            ConnectionStrings.Initialize(Server);
        }

        public string Server { get { return "(local)," + Port; } }

        public string Integrated(string database)
        {
            // With pooling off, disposing a SqlConnection closes the server session instead of
            // keeping it in a pool.
            return "server=" + Server + ";Integrated Security=SSPI;database=" + database + ";Pooling=false";
        }

        /// <summary>Runs SQL in the database and returns the first value.</summary>
        public object Sql(string database, string sql)
        {
            using (var conn = new SqlConnection(Integrated(database)))
            {
                conn.Open();
                // ExecuteScalar returns null when there are no rows, and callers ignore its result
                // for CREATE and INSERT.
                return new SqlCommand(sql, conn).ExecuteScalar();
            }
        }

        /// <summary>The product's database with its settings, language strings and events.</summary>
        public void Cww(string version, string database = "TalriraDBCWW")
        {
            // The stored version lives in the gs_version row of globalSettings, which the upgrade
            // tests compare against the application version.
            Sql("master", "CREATE DATABASE [" + database + "]");
            Sql(database, "CREATE TABLE globalSettings(gs_name nvarchar(100), gs_value nvarchar(400), gs_type nvarchar(20), gs_restorable int)");
            Sql(database, "INSERT INTO globalSettings VALUES ('gs_version', '" + version + "', 'String', 0)");
            Sql(database, "CREATE TABLE [event](e_eventName nvarchar(50), e_interval int)");
            Sql(database, "INSERT INTO [event] VALUES ('PostInstall', 60)");
        }

        public void Dispose()
        {
            // Kill throws if the process has already exited. The empty catch lets the wait and the
            // folder deletion still run.
            try { process.Kill(); } catch { }
            process.WaitForExit();
            Directory.Delete(Data, true);
        }
    }
}
