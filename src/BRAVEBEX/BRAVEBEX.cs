using System;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using RENTETIA;

namespace BRAVEBEX
{
    /// <summary>
    /// Static helpers the setup steps call to find, attach, check and change the product databases.
    /// Every method except GetDBEngineMajorVersion and TestConnection reads its connection string
    /// from ConnectionStrings, so ConnectionStrings.Initialize must run first.
    /// </summary>
    public class Database
    {
        public Database()
        {
        }


        public const string cwwDatabase = "TalriraDBCWW";
        public const string discoveryDatabase = "TalriraDBDiscovery";

        public const int COMMAND_TIMEOUT = 300;


        /// <summary>
        /// Tests the existence of the table in the integrated database that the connection is open on/to.
        /// </summary>
        /// <param name="connectionString">The connection string used to open the connection.</param>
        /// <param name="tableName">The table name to check for existance.</param>
        /// <returns></returns>
        public static bool TableExists(string connectionString, string tableName)
        {
            Log.Output("tableName=" + tableName);

            bool exists = true;
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = connectionString;
            try
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand("select * from dbo.sysobjects where id = object_id(@objectName) and OBJECTPROPERTY(id, N'IsUserTable') = 1", conn);
                // The name is wrapped as [dbo].[name] so object_id looks only in the dbo schema.
                cmd.Parameters.AddWithValue("@objectName", "[dbo].[" + tableName + "]");
                cmd.CommandTimeout = COMMAND_TIMEOUT;
                SqlDataReader rdr = cmd.ExecuteReader();
                if (!rdr.Read())
                    exists = false;
            }
            catch (SqlException e)
            {
                Log.Output("Benign SQL Exception (just keep swimming):" + e.Message);
                exists = false;
            }
            catch (Exception e)
            {
                Log.Output("Benign System Exception (just keep swimming):" + e.Message);
                exists = false;
            }
            finally
            {
                conn.Close();
            }
            return exists;
        }

        /// <summary>
        /// Attempt to attach the specified database.  Returns false if database does not exist and cannot be attached.
        /// 
        /// First tries to attach over the master connection.
        /// If that fails then tries to attach again with integrated authentication.
        /// If that fails too, throws an exception if the server is local and the database file exists,
        /// or if the server is remote and access was denied; otherwise returns false.
        /// </summary>
        /// <param name="databaseName"></param>
        /// <returns></returns>
        public static bool AttachDetachedDatabase(string databaseName)
        {
            Log.Output("[AttachDetachedDatabase]");
            Log.Output("databaseName=" + databaseName);

            using (SqlConnection conn = new SqlConnection(ConnectionStrings.Master))
            {
                conn.Open();

                // An already attached database counts as success, and nothing more is done.
                if (DBExists(conn, databaseName))
                {
                    Log.Output("DB exists, no reason to attach.");
                    return true;
                }

                //Instead of assuming that the db's are in the same folder as master (and failing every time), 
                //we'll do this instead
                string str = "";
                string sqlQuery = "select filename from sysaltfiles where name = 'master'";
                SqlCommand cmd = new SqlCommand(sqlQuery, conn);
                cmd.CommandTimeout = COMMAND_TIMEOUT;

                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
                    if (rdr.Read())
                    {
                        str = rdr.GetString(0);
                        //trim our '\0' and directory {file}.mdf, .ldf
                        str = str.Trim();
                        // The filename may come back with a trailing NUL. It is removed before
                        // Path.GetDirectoryName, which rejects invalid path characters.
                        if (str.EndsWith("\0") == true)
                            str = str.Substring(0, str.Length - 1);
                        // For example, "C:\Data\master.mdf" becomes "C:\Data". The database files
                        // are then looked for next to master.
                        str = Path.GetDirectoryName(str);
                    }
                }
                
                // An empty string means no row came back for master. Without a folder no attach
                // path can be built, so the method reports that it cannot attach.
                if (str.Length == 0)
                {
                    Log.Output("Could not get the path to the master db.");
                    return false;
                }

                // Only the .mdf is named in the attach. For example, "C:\Data" and TalriraDBCWW
                // give "C:\Data\TalriraDBCWW.mdf".
                string databasePath = Path.Combine(str, databaseName + ".mdf");


                try
                {
                    // The name cannot be a parameter in CREATE DATABASE, so it is bracket-quoted
                    // with "]" doubled. For example, a]b becomes [a]]b]. Single quotes in the path
                    // are doubled for the same reason.
                    string quotedName = "[" + (databaseName ?? string.Empty).Replace("]", "]]") + "]";
                    sqlQuery = @"CREATE DATABASE " + quotedName + " ON (FILENAME = '" + databasePath.Replace("'", "''") + "')FOR ATTACH";
                    SqlCommand masterCmd = new SqlCommand(sqlQuery, conn);
                    masterCmd.CommandTimeout = COMMAND_TIMEOUT;
                    masterCmd.ExecuteNonQuery();
                }
                catch (SqlException e)
                {
                    Log.Output("Info: Could not attach db, it does not exist. Exact error is: " + e.Message);

                    Log.Output("Attempting db attach with Integrated authentication.");
                    try
                    {
                        using (SqlConnection conn2 = new SqlConnection(ConnectionStrings.MasterIntegrated))
                        {
                            conn2.Open();

                            // The retry runs the same CREATE DATABASE text over a master
                            // connection with only integrated security.
                            SqlCommand masterCmd2 = new SqlCommand(sqlQuery, conn2);
                            masterCmd2.CommandTimeout = COMMAND_TIMEOUT;
                            masterCmd2.ExecuteNonQuery();
                            Log.Output("Successfully attached db with Integrated authentication.");
                        }
                    }
                    catch (SqlException e2)
                    {
                        Log.Output("Failed db attach with Integrated authentication: " + e2.Message);

                        if (ServerIsLocal())
                        {
                            // With a local server the file's presence tells a damaged attach apart
                            // from a first install. Only the first case stops setup.
                            if (File.Exists(databasePath))
                            {
                                Log.Output("SQL Server is local server and file exists, throwing exception.");
                                throw new ApplicationException(String.Format("Database {0} exists, but could not attach: {1}", databaseName, e2.Message));
                            }
                            else
                            {
                                Log.Output("SQL Server is local server and file does not exist. Installation shall proceed without the pre-existing db.");
                                return false;
                            }
                        }
                        else
                        {
                            // The remote case decides on the first attempt's error, the one from
                            // the master connection, not the integrated retry. Only number 5120
                            // with "Access" in its message stops setup; any other failure lets
                            // setup continue without the database.
                            if (e.Number == 5120 && e.Message.Contains("Access"))
                            {
                                Log.Output("SQL Server is remote server and received a permission exception, throwing exception.");
                                throw new ApplicationException(String.Format("Database {0} exists, but could not attach: {1}", databaseName, e.Message));
                            }
                            else
                            {
                                Log.Output("SQL Server is remote server. Installation shall proceed without the pre-existing db.");
                                return false;
                            }
                        }
                    }
                }

                Log.Output("Info: db is now attached.");
                return true;
            }
        }

        /// <summary>
        /// Evaluate all major bases for detecting a machine that has local access to the sql server, basically;
        /// (local), localhost, hostname, hostname\instance, IP, IP\instance, hostname,port, IP,port.
        /// </summary>
        /// <returns></returns>
        private static bool ServerIsLocal()
        {
            string str = ConnectionStrings.server.ToLower();

            if (str.Contains(@"\"))
                str = str.Substring(0, str.IndexOf(@"\"));
            else
                if (str.Contains(","))
                    str = str.Substring(0, str.IndexOf(","));

            if (str == "(local)" || str == "localhost")
            {
                return true;
            }
            else if (str == System.Environment.MachineName.ToLower())
                return true;
            //For some reason NetBios (nbns) is not working in lab... attempt to evaluate IP's manually.
            else
            {
                System.Net.IPAddress ip;
                // Only a literal IP is compared against addresses, and only against the first
                // address DNS returns for this machine.
                if (System.Net.IPAddress.TryParse(str, out ip))
                {
                    System.Net.IPHostEntry localHostEntry = System.Net.Dns.GetHostEntry(System.Environment.MachineName);

                    if (localHostEntry != null && localHostEntry.AddressList.Length > 0)
                    {
                        string localAddress = localHostEntry.AddressList[0].ToString();

                        if (ip.ToString() == localAddress)
                            return true;
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Checks the connected database table for the existance of the object in question.
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="databaseName"></param>
        /// <returns></returns>
        private static bool DBExists(SqlConnection conn, string databaseName)
        {
            Log.Output("[DBExists]");
            Log.Output("databaseName=" + databaseName);

            // The name is matched exactly against sysdatabases; a null name is sent as an empty
            // string.
            string sqlStr = "SELECT name FROM master.dbo.sysdatabases WHERE name = @name";
            SqlCommand chk_db = new SqlCommand(sqlStr, conn);
            chk_db.Parameters.AddWithValue("@name", databaseName ?? string.Empty);
            chk_db.CommandTimeout = COMMAND_TIMEOUT;
            using (SqlDataReader dbChecks = chk_db.ExecuteReader())
            {
                if (dbChecks.Read())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Changes the owner of the CWW and Discovery databases to the specified login.
        /// </summary>
        /// <param name="newownername"></param>
        public static void ChangeDBOwner(string newownername)
        {
            Log.Output("[ChangeDBOwner]");
            Log.Output("newownername=" + newownername);
            // CWW is changed before Discovery. A failure on CWW does not stop the Discovery
            // change, since errors are swallowed inside.
            ChangeDBOwner(newownername, ConnectionStrings.CWW);
            ChangeDBOwner(newownername, ConnectionStrings.Discovery);
            Log.Output("ChangeDBOwner success");
        }
        private static void ChangeDBOwner(string newownername, string connectionString)
        {
            Log.Output("[ChangeDBOwner]");
            Log.Output("newownername=" + newownername);
            using (SqlConnection conn = new SqlConnection())
            {
                conn.ConnectionString = connectionString;
                conn.Open();


                // Any existing database user with the new owner's name is dropped first, because
                // sp_changedbowner refuses a login that is already a user in the database.
                string sqlStr = @" 
                    DECLARE @CNT INT SELECT @CNT=COUNT(*) FROM sysusers WHERE name = @name

                    IF @CNT > 0 
                     BEGIN	
	                    exec sp_dropuser @name
                     END";

                // Both steps ignore their errors. So the public ChangeDBOwner logs success even
                // when the owner did not change.
                try
                {
                    SqlCommand chk_sys = new SqlCommand(sqlStr, conn);
                    chk_sys.Parameters.AddWithValue("@name", newownername ?? string.Empty);
                    // This uses a 90 second limit rather than COMMAND_TIMEOUT.
                    chk_sys.CommandTimeout = 90;
                    chk_sys.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    //catch any exceptions and continue as we are just finding out whether the sys user
                    //exists or not..if the sys user exists there is no issue and ignore exception
                    // if the sys user exists there is no issue and should ignore exception
                    // if the sys user does not exits, we can ignore this exception too cos we are just trying to drop the user
                    Log.Output("Caught error, ignoring: " + e.ToString());
                }

                // Ignore any exception in this statement
                try
                {
                    sqlStr = "exec sp_changedbowner @name";
                    SqlCommand changeowner = new SqlCommand(sqlStr, conn);
                    changeowner.Parameters.AddWithValue("@name", newownername ?? string.Empty);
                    changeowner.CommandTimeout = 90;
                    changeowner.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    Log.Output("Caught error, ignoring: " + e.ToString());
                }
                Log.Output("ChangeDBOwner success");
            }
        }

        /// <summary>
        /// Using a temporary connection string and default master database, we return the valid SQL Server major version we are connecting to.  Basically 2000 = 8, 2005 = 9, and 2008 = 10.
        /// </summary>
        /// <param name="server"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static int GetDBEngineMajorVersion(string server, string username, string password)
        {
            Log.Output("[GetDBMajorVersion]");
            Log.Output("server=" + server);
            Log.Output("username=" + username);

            string version = null;
            int maj_version = 0;

            using (SqlConnection conn = new SqlConnection())
            {
                // This opens its own connection with SQL authentication, independent of
                // ConnectionStrings.
                conn.ConnectionString = "server=" + server + ";user id=" + username + ";password=" + password + ";database=master;Connection Timeout=45";
                conn.Open();
                SqlCommand chk_row = new SqlCommand("exec xp_msver ProductVersion", conn);
                chk_row.CommandTimeout = COMMAND_TIMEOUT;
                SqlDataReader row = chk_row.ExecuteReader();

                if (row.Read())
                {
                    // xp_msver returns the version text in the Character_Value column.
                    version = (string)row["Character_Value"];
                    if (version != null && version.Length > 0 && version.Contains("."))
                    {
                        // Only the part before the first dot is kept. For example, "10.50.1600.1"
                        // gives 10. The result is 0 when no row comes back or the value has no
                        // dot, and int.Parse throws if that part is not numeric.
                        version = version.Split('.')[0];
                        maj_version = int.Parse(version);
                    }
                }
                Log.Output("GetDBEngineMajorVersion success: " + version);
            }

            return maj_version;
        }

        /// <summary>
        /// Checks the sql server for a login owner - if exists, it sets the password to what's passed in.
        /// If it doesn't exist, then we create with what's passed in.
        /// This will commit the specified changes.
        /// </summary>
        /// <param name="newusername"></param>
        /// <param name="userpassword"></param>
        public static void AddUserLogin(string newusername, string userpassword)
        {
            Log.Output("[AddUserLogin]");
            Log.Output("newusername=" + newusername);
            using (SqlConnection conn = new SqlConnection())
            {
                conn.ConnectionString = ConnectionStrings.Master;
                conn.Open();

                // An existing login gets its password reset. Otherwise a new login is created with
                // that password, so the call can be repeated.
                string sqlStr = @" 
                    SET LANGUAGE us_english
                    DECLARE @CNT INT
                    SELECT @CNT=COUNT(*) FROM [MASTER].[DBO].[SYSLOGINS] WHERE LOGINNAME = @name

                    IF @CNT > 0 
                     BEGIN
	                    exec [MASTER].[DBO].sp_password NULL, @password, @name
                     END
                    ELSE
                     BEGIN
	                    exec [MASTER].[DBO].sp_addlogin @name, @password
                     END
                    ";

                SqlCommand chk_login = new SqlCommand(sqlStr, conn);
                chk_login.Parameters.AddWithValue("@name", newusername ?? string.Empty);
                chk_login.Parameters.AddWithValue("@password", userpassword ?? string.Empty);
                chk_login.CommandTimeout = COMMAND_TIMEOUT;
                chk_login.ExecuteNonQuery();

                Log.Output("AddUserLogin success.");

            }
        }

        /// <summary>
        /// This sets the format select screen preview service to use (either xdm or adr) for the selecting of formats.
        /// This will commit the specified changes.
        /// </summary>
        /// <param name="xdm">bool whether to use xdm or not</param>
        public static void SetXDM(bool xdm)
        {
            Log.Output("SetXDM()");
            Log.Output("xdm=" + xdm);
            using (SqlConnection conn = new SqlConnection())
            {
                conn.ConnectionString = ConnectionStrings.CWW;
                conn.Open();
                SqlCommand cmd;

                // The two settings are kept mutually exclusive. Afterwards exactly one of gs_pro
                // or gs_adr exists. An existing row is left with its current value rather than
                // reset to True.
                if (xdm == false)
                {
                    cmd = new SqlCommand("DELETE FROM globalSettings WHERE gs_name ='gs_pro'", conn);
                    cmd.CommandTimeout = 90;
                    cmd.ExecuteNonQuery();
                    SqlCommand insertCmd = new SqlCommand("Select * From globalSettings Where gs_name='gs_adr'", conn);
                    insertCmd.CommandTimeout = COMMAND_TIMEOUT;
                    if (insertCmd.ExecuteScalar() == null)
                    {
                        SqlCommand cmd2 = new SqlCommand(@"INSERT INTO globalSettings(gs_name, gs_value, gs_type, gs_restorable)
														VALUES ('gs_adr', 'True', 'Boolean', 1)", conn);
                        cmd2.CommandTimeout = COMMAND_TIMEOUT;
                        cmd2.ExecuteNonQuery();
                    }
                }
                else
                {
                    SqlCommand insertCmd = new SqlCommand("Select * From globalSettings Where gs_name='gs_pro'", conn);
                    insertCmd.CommandTimeout = COMMAND_TIMEOUT;
                    if (insertCmd.ExecuteScalar() == null)
                    {
                        cmd = new SqlCommand(@"INSERT INTO globalSettings(gs_name, gs_value, gs_type, gs_restorable) 
												VALUES ('gs_pro', 'True', 'Boolean', 1)", conn);
                        cmd.CommandTimeout = COMMAND_TIMEOUT;
                        cmd.ExecuteNonQuery();
                    }
                    SqlCommand cmd2 = new SqlCommand("DELETE FROM globalSettings WHERE gs_name ='gs_adr'", conn);
                    cmd2.CommandTimeout = COMMAND_TIMEOUT;
                    cmd2.ExecuteNonQuery();
                }
                Log.Output("Set gs_pro and gs_adr successfully");
            }
        }

        /// <summary>
        /// This should always be executed after we do updates.  It sets the version in the database to be the current version of the product.
        /// </summary>
        /// <param name="version"></param>
        public static void SetVersion(string version)
        {
            Log.Output("[SetVersion]");
            Log.Output("version=" + version);
            using (SqlConnection conn = new SqlConnection())
            {
                conn.ConnectionString = ConnectionStrings.CWW;
                conn.Open();
                // Only an existing gs_version row is updated. If the row is missing, nothing is
                // written.
                SqlCommand cmd = new SqlCommand("UPDATE [globalSettings] set gs_value = @version WHERE gs_name = 'gs_version'", conn);
                cmd.Parameters.AddWithValue("@version", version ?? string.Empty);
                cmd.CommandTimeout = COMMAND_TIMEOUT;
                cmd.ExecuteNonQuery();
                Log.Output("Set gs_version successfully");
            }
        }
        /// <summary>
        /// This should always be executed after we do updates. 
        /// This method is to change PostInstall interval 
        /// Post Install (e_intervalx)
        /// Start 60 (1,2)
        /// </summary>
        public static void SchedulePostInstallEvent()
        {
            Log.Output("[SchedulePostInstallEvent]");
            using (SqlConnection conn = new SqlConnection())
            {
                conn.ConnectionString = ConnectionStrings.CWW;
                conn.Open();
                // Only an existing PostInstall event row is changed; its interval becomes 1.
                SqlCommand cmd = new SqlCommand("UPDATE [event] set e_interval = 1 WHERE e_eventName = 'PostInstall'", conn);
                cmd.CommandTimeout = COMMAND_TIMEOUT;
                cmd.ExecuteNonQuery();
                Log.Output("Scheduled PostInstall Event successfully");
            }
        }

        /// <summary>
        /// This sets the proxy gs_xxxx settings from the database or the current user's proxy settings.  This will commit the specified changes.
        /// </summary>
        public static void SetProxy()
        {
            try
            {
                Log.Output("[SetProxy] Begin");
                using (SqlConnection conn = new SqlConnection())
                {
                    conn.ConnectionString = ConnectionStrings.CWW;
                    conn.Open();

                    string proxyHost = string.Empty;
                    string proxyPort = string.Empty;
                    string proxyHostHttps = string.Empty;
                    string proxyPortHttps = string.Empty;
                    // Mode 2 is the fallback when the database holds no mode. Mode 3 is written
                    // only when settings come from the current user.
                    string proxyMode = "2"; //default to Use Browser Settings

                    bool proxyBypassOnLocal = false;
                    bool getBrowserSettings = false;
                    bool setBrowserSettings = false;

                    // Determine if any migration of old proxy settings is needed and
                    // use new ones if they exist
                    Log.Output("Setup of Proxy Server: Attempting to get current proxy settings from the database");
                    SqlCommand chk_http = new SqlCommand("select gs_value from [globalSettings] WHERE gs_name = 'gs_proxyServerHttp'", conn);
                    chk_http.CommandTimeout = COMMAND_TIMEOUT;
                    object tmp = chk_http.ExecuteScalar();
                    if (tmp != null && tmp is string && ((string)tmp).Length > 0)
                    {
                        getBrowserSettings = true;
                        if (((string)tmp).Contains(":"))
                        {
                            System.Net.WebProxy wp = new System.Net.WebProxy((string)tmp);
                            proxyHost = wp.Address.Host;
                            proxyPort = wp.Address.Port.ToString();
                        }
                    }
                    else
                        Log.Output("Upgrading from older style proxy settings.  Could not find or no value for gs_proxyServerHttp");

                    SqlCommand chk_https = new SqlCommand("select gs_value from [globalSettings] WHERE gs_name = 'gs_proxyServerHttps'", conn);
                    chk_https.CommandTimeout = COMMAND_TIMEOUT;
                    tmp = chk_https.ExecuteScalar();
                    if (tmp != null && tmp is string && ((string)tmp).Length > 0)
                    {
                        getBrowserSettings = true;
                        if (((string)tmp).Contains(":"))
                        {
                            System.Net.WebProxy wp = new System.Net.WebProxy((string)tmp);
                            proxyHostHttps = wp.Address.Host;
                            proxyPortHttps = wp.Address.Port.ToString();
                        }
                    }
                    else
                        Log.Output("Upgrading from older style proxy settings.  Could not find or no value for gs_proxyServerHttps");

                    SqlCommand chk_mode = new SqlCommand("select gs_value from [globalSettings] WHERE gs_name = 'gs_proxyMode'", conn);
                    chk_mode.CommandTimeout = COMMAND_TIMEOUT;
                    tmp = chk_mode.ExecuteScalar();
                    if (tmp != null && tmp is string && ((string)tmp).Length > 0)
                    {
                        proxyMode = (string)tmp;
                    }
                    else
                        Log.Output("Upgrading from older style proxy settings.  Could not find or no value for gs_proxyMode");
                    // Now read from IE proxy settings if Upgrade Situation not found
                    if (!getBrowserSettings)
                    {
                        Log.Output("Setup of Proxy Server: Attempting to get current user's proxy settings");
                        System.Net.WebProxy wp = System.Net.WebProxy.GetDefaultProxy();
                        if (wp != null)
                        {
                            if (wp.Address != null)
                            {
                                proxyHost = wp.Address.Host;
                                proxyPort = wp.Address.Port.ToString();

                                proxyHostHttps = proxyHost;
                                proxyPortHttps = proxyPort;

                                proxyBypassOnLocal = wp.BypassProxyOnLocal;

                                proxyMode = "3";
                                setBrowserSettings = true;
                            }
                        }
                    }
                    // Now set all the gs_proxyServerXX values
                    if (proxyHost.Length > 0 || proxyHostHttps.Length > 0)
                    {
                        UpdateGS(conn, "gs_proxyServerHttp", proxyHost, "String");
                        UpdateGS(conn, "gs_proxyPortHttp", proxyPort, "String");

                        UpdateGS(conn, "gs_proxyServerHttps", proxyHostHttps, "String");
                        UpdateGS(conn, "gs_proxyPortHttps", proxyPortHttps, "String");

                        UpdateGS(conn, "gs_proxyMode", proxyMode, "Int32");

                        if (setBrowserSettings)
                        {
                            // The bypass flag is written only when the values came from the
                            // current user's settings.
                            UpdateGS(conn, "gs_proxyServerBypassForLocalAddresses", proxyBypassOnLocal.ToString(), "Boolean");
                        }
                        Log.Output("Setup of Proxy Server: Changes made");
                    }
                    else
                    {
                        Log.Output("Setup of Proxy Server: No changes made");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Output("Setup of Proxy Server failed: " + ex.Message);
            }
            finally
            {
                Log.Output("[SetProxy] End");
            }
        }

        /// <summary>
        /// Inserts or sets the value specified in the SQL server global settings table.
        /// This will commit the specified changes.
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="gsName"></param>
        /// <param name="gsValue"></param>
        /// <param name="gsType"></param>
        private static void UpdateGS(SqlConnection conn, string gsName, string gsValue, string gsType)
        {
            string sqlStr = "UPDATE globalSettings SET gs_value = @value WHERE (gs_name = @name)";
            SqlCommand cmd2 = new SqlCommand(sqlStr, conn);
            cmd2.Parameters.AddWithValue("@value", gsValue);
            cmd2.Parameters.AddWithValue("@name", gsName);
            // This uses a 900 second limit, unlike the other commands.
            cmd2.CommandTimeout = 900;
            // Update first, then insert if no row matched, so a deleted setting is recreated with
            // gs_restorable 1. A count other than 1, such as 2 for duplicate names, is only
            // logged.
            int rows = cmd2.ExecuteNonQuery();
            if (rows == 0)
            {
                // IMPORTANT: There is not a trigger preventing the Solution Administrator from deleting the globalSettings.
                // If the updateGS fails (because the Solution Administrator has deleted the respective globalSettings), the
                // cmd below will successfully add the respective globalSetting back to the database.
                sqlStr = @"INSERT INTO globalSettings(gs_name, gs_value, gs_type, gs_restorable)
							VALUES (@name, @value, @type, 1)";
                cmd2 = new SqlCommand(sqlStr, conn);
                cmd2.Parameters.AddWithValue("@name", gsName);
                cmd2.Parameters.AddWithValue("@value", gsValue);
                cmd2.Parameters.AddWithValue("@type", gsType);
                cmd2.CommandTimeout = 900;
                rows = cmd2.ExecuteNonQuery();
            }
            if (rows != 1)
                Log.Output(String.Format("WARNING: UpdateGS updated {0} rows: name='{1}', value='{2}'", rows, gsName, gsValue));
        }

        /// <summary>
        /// Runs CWWLib's groupFilterUtil method to regenerate the
        /// groupFilterExpressions table, based on the contents of
        /// groupFilterValues and groupFilterExpressionsTemplate.
        /// The version of the CWWLib code must match the database
        /// contents, so it must be live in the CWW folder we are
        /// updating.
        /// </summary>
        /// <param name="binPath"></param>
        /// <param name="langID"></param>
        public static void CallCWWLibUpdateGroupFilterExpressionTable(string binPath, string langID)
        {
            Log.Output("CallCWWLibUpdateGroupFilterExpressionTable()");
            // binPath is joined by plain concatenation, so it must end with a directory separator.
            Assembly cwwLib = Assembly.LoadFrom(binPath + @"Obrefen.CWW.CWWLib.dll");
            // The type and members are found by name through reflection. If any is missing, a null
            // result makes a later line throw rather than being skipped.
            object groupFilters = cwwLib.CreateInstance("Obrefen.CWW.CWWLib.groupFilterUtil");

            // This sets the global connection
            PropertyInfo gsProperty = groupFilters.GetType().GetProperty("GS");
            // get this value from gs_globalSettings object
            object globalSettings = gsProperty.GetValue(groupFilters, null);

            // do a lookup in the object for its reference to the varible you need to set before calling the method.
            PropertyInfo dsnProperty = globalSettings.GetType().GetProperty("Dsn");
            string dsn = ConnectionStrings.CWW;
            // set the value of the connection string for the this object 
            dsnProperty.SetValue(globalSettings, dsn, null);

            // call the method
            MethodInfo method = groupFilters.GetType().GetMethod("UpdateGroupFilterExpressionTable", new Type[] { });
            method.Invoke(groupFilters, null);
        }

        public static DatabaseStateType CWWDatabasesExist(out string error)
        {
            error = "";

            // To verify the db's actually exist, we need to be able to connect to the cww database.
            bool existsNtAndSql = TestConnection(ConnectionStrings.CWW, out error);

            // Attaching is tried only when the CWW connection fails, and the connection is then
            // tested again. The error from the second test replaces the first.
            if (!existsNtAndSql)
            {
                // A database that cannot be attached is reported as missing rather than as an
                // error, unless AttachDetachedDatabase throws.
                if (! AttachDetachedDatabase(cwwDatabase))
                    return DatabaseStateType.DoesNotExist;

                existsNtAndSql = TestConnection(ConnectionStrings.CWW, out error);
            }

            DatabaseStateType state = DatabaseStateType.DoesNotExist;

            if (existsNtAndSql)
            {
                // the database exists, versions 3.6.n and later major versions are upgradeable; everything before is not,
                // including NULL version.
                Version v = GetCWWVersion();

                // Within major 3 only minor 6 qualifies. So 3.6.2 and 4.0 are upgradeable, while
                // 3.5.9 and 3.7.0 are not. A missing gs_version comes back as 0.0 and is not
                // upgradeable.
                if (v.Major > 3 || (v.Major == 3 && v.Minor == 6))
                {
                    state = DatabaseStateType.ExistsUpgradeable;
                }
                else state = DatabaseStateType.ExistsNotUpgradeable;
            }

            return state;
        }


        /// <summary>
        /// Gets the version from the LBPM database, returning a defalt version object if the
        /// version can't be obtained.
        /// <br></br>
        /// The use of Version instead of String makes it impossible to parse version parts
        /// incorrectly, such as comparing strings, which simply can't work properly when the
        /// numbers are converted into characters; thus a version of 3.10.x would be "less than"
        /// 3.6.y if we just compared the first characters (because 1 is less than 6).
        /// </summary>
        /// <returns></returns>
        public static Version GetCWWVersion()
        {
            Log.Output("[GetCWWVersion]");
            // Version() is 0.0. That is the value returned when gs_version is absent or not a
            // string.
            Version ret = new Version();

            using (SqlConnection conn = new SqlConnection())
            {
                conn.ConnectionString = ConnectionStrings.CWW;
                conn.Open();

                SqlCommand chk_sys = new SqlCommand("select gs_value from [globalSettings] WHERE gs_name = 'gs_version'", conn);
                chk_sys.CommandTimeout = COMMAND_TIMEOUT;
                object tmp = chk_sys.ExecuteScalar();

                if (tmp is string)
                {
                    ret = new Version((string)tmp);

                    return ret;
                }

                Log.Output("Could not find gs_version");
            }

            return ret;
        }

        /// <summary>
        /// Tests to make sure that a database connection can be made
        /// </summary>
        /// <returns></returns>
        public static bool TestConnection(string connectionString, out string error)
        {
            // This only opens and closes a connection. On failure the message is returned through
            // error and the exception is not rethrown.
            bool exists = true;
            error = "";
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = connectionString;
            try
            {
                conn.Open();
            }
            catch (SqlException e)
            {
                error = e.Message;
                exists = false;
            }
            catch (Exception e)
            {
                error = e.Message;
                exists = false;
            }
            finally
            {
                conn.Close();
            }
            return exists;
        }
    }

    /// <summary>
    /// Holds the connection strings shared by Database. All getters throw until Initialize has run,
    /// and a later Initialize replaces every string.
    /// </summary>
    public class ConnectionStrings
    {
        public ConnectionStrings()
        {
        }

        internal static string server;
        internal static string username;
        internal static string password;
        private static string cww;
        private static string discovery;
        private static string master;
        private static string masterIntegrated;
        private static bool initialized = false;

        public static int ConnectionTimeout = 45;

        public static void Initialize(string server_)
        {
            Initialize(server_, false);
        }

        public static void Initialize(string server_, bool enablePooling)
        {
            server = server_;
            // All strings except masterIntegrated use integrated security, the given timeout and,
            // by default, no pooling.
            string baseString = "server=" + server + ";Integrated Security=SSPI;";
            baseString = baseString + ";Connection Timeout=" + ConnectionTimeout.ToString();
            if (!enablePooling)
                baseString += ";Pooling='false';";
            cww = baseString + ";database=" + Database.cwwDatabase;
            discovery = baseString + ";database=" + Database.discoveryDatabase;
            master = baseString + ";database=master";
            // This string is built separately and has no timeout or pooling settings. It serves as
            // the second attempt in AttachDetachedDatabase.
            masterIntegrated = "server=" + server + ";database=master;Integrated Security=SSPI;";
            initialized = true;
        }

        internal static string CWW
        {
            get
            {
                if (!initialized)
                    throw new ApplicationException("Initialize must be called first!");
                return cww;
            }
        }

        internal static string Discovery
        {
            get
            {
                if (!initialized)
                    throw new ApplicationException("Initialize must be called first!");
                return discovery;
            }
        }

        internal static string Master
        {
            get
            {
                if (!initialized)
                    throw new ApplicationException("Initialize must be called first!");
                return master;
            }
        }

        internal static string MasterIntegrated
        {
            get
            {
                if (!initialized)
                    throw new ApplicationException("Initialize must be called first!");
                return masterIntegrated;
            }
        }
    }
}
