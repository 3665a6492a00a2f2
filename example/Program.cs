// The library's example: what the installer's database step does, against the SQL Server named on
// the command line.
//   mono Example.exe SERVER [PRODUCT_VERSION] [LANGUAGE]
using System;
using System.IO;
using System.Text.RegularExpressions;
using BRAVEBEX;
using RENTETIA;

/// <summary>
/// Runs an installer's database step against the SQL Server named in args, then upgrades its
/// databases. The step's parameters are written under "DBCreate"/"Params" and read back, and every
/// later call uses the read-back copy. ConnectionStrings.Initialize is called with that server
/// before any Database call. If no databases exist, an earlier install is first built from
/// previousVersion.sql. The upgrade and the calls after it run only when the state is
/// ExistsUpgradeable.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory;

        // The installer hands the step its parameters through the registry; the step reads them back.
        new ProcessParams.IDBCreateNT
        {
            DatabaseName = Database.cwwDatabase,
            SQLServerName = args.Length > 0 ? args[0] : "(local)",
            ProductVersion = args.Length > 1 ? args[1] : "4.0.0",
            ProductLanguage = args.Length > 2 ? args[2] : "en-US",
            CreateDB = true
        }.Write("DBCreate", "Params");
        ProcessParams.IDBCreateNT step = ProcessParams.IDBCreateNT.ReadAndCreate("DBCreate", "Params");

        ConnectionStrings.Initialize(step.SQLServerName);
        string error;
        DatabaseStateType state = Database.CWWDatabasesExist(out error);
        Console.WriteLine("Databases: " + state);
        if (state == DatabaseStateType.DoesNotExist)
        {
            // An earlier install's databases, made from the example's own script.
            string master = "server=" + step.SQLServerName + ";Integrated Security=SSPI;database=master";
            string script = File.ReadAllText(Path.Combine(folder, "previousVersion.sql"));
            // With Multiline, a line holding only GO, in any case, splits the script; blank
            // batches are skipped and the first failing batch throws with its error.
            foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                if (batch.Trim().Length > 0 && !new UpgradeDatabase().ExecuteSQLCommand(master, batch, out error))
                    throw new ApplicationException(error);
            // Re-read so that the check below sees the databases just made.
            state = Database.CWWDatabasesExist(out error);
            Console.WriteLine("Earlier install made: " + state);
        }
        Console.WriteLine("Version before: " + Database.GetCWWVersion());
        // Any other state prints the old version and ends here.
        if (state != DatabaseStateType.ExistsUpgradeable) return;

        UpgradeDatabase.UpgradeCWWDatabases(Path.Combine(folder, "packages"), step.ProductLanguage, step.ProductVersion);
        Database.SetVersion(step.ProductVersion);
        Database.SchedulePostInstallEvent();
        Database.SetProxy();
        Database.SetXDM(true);
        // The bin path is given with a trailing separator.
        Database.CallCWWLibUpdateGroupFilterExpressionTable(Path.Combine(folder, "bin") + Path.DirectorySeparatorChar, step.ProductLanguage);
        Console.WriteLine("Databases: " + Database.CWWDatabasesExist(out error));
        Console.WriteLine("Version after: " + Database.GetCWWVersion());
    }
}
