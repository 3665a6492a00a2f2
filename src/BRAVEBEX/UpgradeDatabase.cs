/*
 * Upgrades the application's SQL Server databases from delta scripts and handles the related
 * registry, login and version-setting chores. UpgradeCWWDatabases drives the sequence: a
 * pre-upgrade hook in a reflectively loaded library, the discovery and main delta scripts, a
 * language-string reload, stored procedures, then a post-upgrade hook. Each script goes through
 * ExecuteSqlScript to ExecuteSqlScript1, which parses marker comments, skips blocks at or below
 * the stored database version and runs each batch at a GO line. CreateDSNRegistryKey and
 * UpgradeCWWDatabases share the static disabledEncryption flag, so the registry step must run
 * first for encryption to be switched back on afterwards.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace BRAVEBEX
{
	public class UpgradeDatabase
	{
		/// <summary>
		/// Script base names: callers add the packages folder in front and ".sql" after.
		/// </summary>
		public const string cwwDeltaScript="BraveBexDelta";
		public const string discDeltaScript="TalriraDiscoDBDelta";
		public const string langScript="langins";
		public const string storedProcScript="createProcedures";

		/// <summary>
		/// Registry location under HKLM that holds the DSN values and the Encryption_Enabled flag.
		/// </summary>
		public const string REGKEY_BASE = @"Software\Obrefen\CentreWare Web";
		public const string DSN_VALUE = "newCwwDSN";
		public const string DSN_VALUE_DICOVERY = "newDiscoDSN";

		/// <param name="packagesPath">path to package folder for final location of upgraded dbs</param>
		/// <param name="langID">application language</param>
		public static bool UpgradeCWWDatabases(string packagesPath, string langID, string version)
		{
			RENTETIA.Log.Output("UpgradeCWWDatabases()");
			RENTETIA.Log.Output("packagesPath=" + packagesPath);
			RENTETIA.Log.Output("langID=" + langID);
			RENTETIA.Log.Output("application version=" + version);
			// Stays true; this method returns false only when a script call returns false, and
			// other failures surface as exceptions.
			bool functionReturnValue = true;

			//path to package folder
			//AND assumes the sql files are here

			if(packagesPath.EndsWith("\\") == false) packagesPath = packagesPath + "\\";

			// The helper library is loaded from the bin folder beside the packages folder, so
			// packagesPath needs its trailing backslash from the step above.
			string installPath = packagesPath + @"..\bin\";
			
			CallCWWLibPreUpgrade(installPath, langID);

			//upgrade discover
			if(ExecuteSqlScript(packagesPath + UpgradeDatabase.discDeltaScript + ".sql", Database.discoveryDatabase, version) == false)  return false;
			
			//upgrade cww
			if(ExecuteSqlScript(packagesPath + UpgradeDatabase.cwwDeltaScript + ".sql", Database.cwwDatabase, version) == false)  return false;

			//remove and reinstall the language strings
			UpgradeDatabase.DeleteLanguageStrings();

			// "99.99.99" becomes 99990099 in GetVersion, so the app-version ceiling does not stop
			// these scripts; blocks at or below the stored database version are still skipped.
			if(ExecuteSqlScript(packagesPath + UpgradeDatabase.langScript + ".sql", Database.cwwDatabase, "99.99.99") == false)  return false;
			if(ExecuteSqlScript(packagesPath + UpgradeDatabase.storedProcScript + ".sql", Database.cwwDatabase, "99.99.99") == false)  return false;

			// Rebuilds connection strings after the scripts have run, before the post-upgrade hook
			// uses the database.
			ConnectionStrings.Initialize(ConnectionStrings.server, true);
			
			CallCWWLibPostUpgrade(installPath, langID);

			// Set only by CreateDSNRegistryKey, so encryption is restored only if that method
			// turned it off earlier in the same process.
			if (UpgradeDatabase.disabledEncryption)
			{
				UpgradeDatabase.EnableEncryption();
			}

			return functionReturnValue ;
		}

		public static void EnableEncryption()
		{
			// Opens the key writable and stores the integer 1; if the key is absent, OpenSubKey
			// returns null and SetValue then throws.
			RegistryKey hklm = Microsoft.Win32.Registry.LocalMachine;   
			hklm = hklm.OpenSubKey(REGKEY_BASE, true);
			hklm.SetValue("Encryption_Enabled", 1);
		}

		/// <summary>
		/// Shared between CreateDSNRegistryKey, which sets it, and UpgradeCWWDatabases, which reads
		/// it; it is never reset to false here.
		/// </summary>
		public static bool disabledEncryption = false;

		public static void CreateDSNRegistryKey(string connString, string connStringDiscovery)
		{   
			RegistryKey hklm = Microsoft.Win32.Registry.LocalMachine;   
			try
			{
				// Walks the path one level at a time, creating each missing subkey, so the write
				// succeeds on a machine where the key does not exist yet.
				hklm = hklm.OpenSubKey("Software", true);  
				RegistryKey tmphklm = hklm.OpenSubKey("Obrefen", true);
				if(tmphklm == null) 
					hklm = hklm.CreateSubKey("Obrefen");
				else
					hklm = tmphklm;
				tmphklm = hklm.OpenSubKey("CentreWare Web", true);
				if(tmphklm == null) 
					hklm = hklm.CreateSubKey("CentreWare Web"); 
				else
					hklm = tmphklm; 
				hklm.SetValue(UpgradeDatabase.DSN_VALUE,connString);
				hklm.SetValue(UpgradeDatabase.DSN_VALUE_DICOVERY,connStringDiscovery);

				// Encryption is turned off only when the stored value prints as "1"; a missing
				// value or any other value leaves it alone and the flag stays false.
				object encryptionState = hklm.GetValue("Encryption_Enabled");

				if( encryptionState != null && encryptionState.ToString().Equals("1"))
				{
					disabledEncryption = true;
					hklm.SetValue("Encryption_Enabled", 0);
				}
			}
			catch(Exception exp)
			{
				RENTETIA.Log.Output("CreateDSNRegistryKey failed:" +  exp.ToString());
				// Logged, then rethrown so the caller still sees the failure.
				throw(exp);
			}         
		}

		public static void CallCWWLibPreUpgrade(string binPath, string langID)
		{
			RENTETIA.Log.Output("CallCWWLibPreUpgrade()");
			// Loads the helper assembly by path and calls its PreUpgrade by reflection, so a
			// missing DLL, type or method fails here with an exception.
			Assembly mylib = Assembly.LoadFrom(binPath + "Obrefen.CWW.CWWLib.dll");
			object myObject = mylib.CreateInstance("Obrefen.CWW.CWWLib.Upgrade");
			MethodInfo mif = myObject.GetType().GetMethod("PreUpgrade");
				
			string errMsg = "";
			// The first argument is read back after Invoke; reflection copies a by-ref parameter's
			// new value into this array, so it carries the library's error text.
			object[] methodArguments = new object[] {
				errMsg,  
				langID		// string  
			};
			bool result = (bool)mif.Invoke(
				myObject,		// Invoke method on myObject  
				methodArguments
				);
			errMsg = (string)methodArguments[0];
				
			if(result == false)
			{
				// A false result from the library stops the upgrade before any script runs.
				throw new System.ApplicationException(errMsg);
			}
		}

		public static void CallCWWLibPostUpgrade(string binPath, string langID)
		{
			RENTETIA.Log.Output("CallCWWLibPostUpgrade()");
			Assembly mylib = Assembly.LoadFrom(binPath + "Obrefen.CWW.CWWLib.dll");
			object myObject = mylib.CreateInstance("Obrefen.CWW.CWWLib.Upgrade");
			// Same reflective call as the pre-upgrade hook, but to PostUpgrade; a failure is also
			// logged before it is thrown.
			MethodInfo mif = myObject.GetType().GetMethod("PostUpgrade");
				
			string errMsg = "";
			object[] methodArguments = new object[] {
				errMsg,  
				langID		// string  
			};
			bool result = (bool)mif.Invoke(
				myObject,		// Invoke method on myObject  
				methodArguments
				);
			errMsg = (string)methodArguments[0];
				
			if(result == false)
			{
				RENTETIA.Log.Output("CallCWWLibPostUpgrade failed with error: " + errMsg );
				throw new Exception(errMsg);
			}
		}

		public static void DeleteLanguageStrings()
		{
			RENTETIA.Log.Output("DeleteLanguageStrings()");
			using (SqlConnection sqlConn = new SqlConnection())
			{
				// Uses the master connection with a three-part table name, so it does not depend
				// on the connection's default database.
				sqlConn.ConnectionString =  ConnectionStrings.Master ;
				SqlCommand cmd = new SqlCommand("", sqlConn);	
				sqlConn.Open();
				// The LIKE class [1-5] keeps only the rows named SDE_CUSTPROP_1 through
				// SDE_CUSTPROP_5; every other language row is removed before the language script
				// reinserts them.
				cmd.CommandText = "delete from [TalriraDBCWW].[dbo].[language] where l_enumName not like ('SDE_CUSTPROP_[1-5]')";
				cmd.CommandTimeout = 900;
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Returns 0 when the login is absent, 1 when it exists but its password fails, 2 when it
		/// exists and the password works, and -1 on any other error, with the message in error.
		/// </summary>
		public int CheckExistingAccount(string server, string username, string password, string AppAccount, string AppPW , out string error)
		{
			error = "";
			SqlConnection sqlConn = new SqlConnection();
			// Pooling is off, so each Open makes a new server login rather than reusing a pooled
			// connection; the second open then really tests AppAccount's password.
			sqlConn.ConnectionString = "server=" + server + ";user id=" + username + ";password=" + password + 
				";database=" + "master" + ";Pooling='false'";
			try
			{
				sqlConn.Open();
				string strSQL = "SELECT count(*) FROM [master].[dbo].[sysxlogins] Where [name]=@name";
				SqlCommand cmd = new SqlCommand(strSQL , sqlConn);
				// A null account name is sent as an empty string, which matches no login and so
				// returns 0.
				cmd.Parameters.AddWithValue("@name", AppAccount ?? "");
				cmd.CommandTimeout= 240;
				string strCount = cmd.ExecuteScalar().ToString();
				if(strCount == "0")
				{
					sqlConn.Close();
					return 0;
				}
				else
				{
					sqlConn.Close();
					sqlConn.ConnectionString = "server=" + server + ";user id=" + AppAccount + ";password=" + AppPW + 
						";database=" + "master" + ";Pooling='false'";
					try
					{
						// Any SqlException from this open is taken as a wrong password; the outer
						// catch is not reached for it.
						sqlConn.Open();
					}
					catch (SqlException err)
					{
						error = err.Message;
						return  1; // account exists but password is incorrect
					}
					sqlConn.Close();
					return 2;  // AppAccount Exists and password is the correct
				}
			}
			catch(SqlException err)
			{
				error = err.Message;
				return  -1;
			}
			catch(Exception OverallExp)
			{
				error = OverallExp.Message;
				return -1;
			}
			finally
			{
				sqlConn.Close();
			}
		}		

		/// <summary>
		/// Runs the script in single-user mode by default.
		/// </summary>
		public static bool ExecuteSqlScript(string sqlScript, string databaseName, string appVersion)
		{
			return ExecuteSqlScript(sqlScript, databaseName, appVersion, true);
		}

		public static bool ExecuteSqlScript(string sqlScript, string databaseName, string appVersion, bool singleUserMode)
		{
			bool retVal = true;
			RENTETIA.Log.Output("ExecuteSqlScript()");
			RENTETIA.Log.Output("sqlscript-" + sqlScript);
			RENTETIA.Log.Output("databaseName-" + databaseName);
			try
			{
				using(SqlConnection sqlConn = new SqlConnection())
				{
					// Always connects through the master connection string; the target database
					// comes from the script itself and databaseName.
					sqlConn.ConnectionString =  ConnectionStrings.Master ;

					sqlConn.Open();
					RENTETIA.Log.Output("Successfully opened Connection:" + sqlConn.DataSource);
					retVal = ExecuteSqlScript1(sqlConn, databaseName, sqlScript, appVersion, singleUserMode);
				}
			}
			catch(Exception e)
			{
				RENTETIA.Log.Output("Caught exception running script: " + sqlScript + " exception: " + e.ToString());
				// Logged with the script path, then rethrown unchanged.
				throw(e);
			}
			return retVal;
		}

		/// <summary>
		/// Appends "", "1", "2", … up to "998" to UniqueKey until the HKLM key does not exist.
		/// Example: with Foo and Foo1 present, x=1 finds Foo, x=2 finds Foo1, x=3 finds Foo2 absent
		/// and sets UniqueKey to Foo2.
		/// </summary>
		public bool ReturnUniqueRegKey(string regkey, ref string UniqueKey, out string error)
		{
			int x;
			string strx  = "";
			error = "";

			try
			{
				for (x = 1;x < 1000;x++)
				{
					if(Registry.LocalMachine.OpenSubKey(regkey + UniqueKey + strx) != null)
					{
						strx = x.ToString();
					}
					else
					{
						UniqueKey = UniqueKey + strx;
						return true;
					}
				}
				// Reached when all 999 candidates exist; the catch turns it into false with the
				// message in error.
				throw(new Exception("Unique Key Not Found"));
			}
			catch(Exception e)
			{
				error = "Exception: ReturnUniqueRegKey - " + e.Message;
				return false;
			}
		}

		/// <summary>
		/// IsRegKey is true when the HKLM key is absent; the return value is false only if opening
		/// the key throws.
		/// </summary>
		public bool IsUniqueRegKey(string regkey, out bool IsRegKey)
		{
			IsRegKey = false;
			try
			{
				if(Registry.LocalMachine.OpenSubKey(regkey) == null) IsRegKey = true;

			}
			catch
			{
				return false;
			}
			return true;
		}
		public static bool ExecuteSqlScript1(SqlConnection conn, string databaseName, string sqlScript, string appVersion)
		{
			return ExecuteSqlScript1(conn, databaseName, sqlScript, appVersion, true);
		}
		/// <summary>
		/// Packs major.minor.build into one comparable integer: minor is padded to 2 digits and
		/// build to 4. Example: "4.3.12" becomes "4"+"03"+"0012" = 4030012. Fewer than three parts
		/// throws an index exception.
		/// </summary>
		public static int GetVersion(string version)
		{
			string[] Ver = version.Split(new Char[]{'.'});
			int val = Ver[1].Length;
			for(;val < 2;val++) Ver[1] = "0" + Ver[1];
			val = Ver[2].Length;
			for(;val < 4;val++) Ver[2] = "0" + Ver[2];
			return System.Convert.ToInt32(Ver[0] +  Ver[1] +  Ver[2]);
		}
		public static bool ExecuteSqlScript1(SqlConnection conn, string databaseName, string sqlScript, string appVersion, bool singleUserMode)
		{
			RENTETIA.Log.Output("ExecuteSqlScript1()");
			RENTETIA.Log.Output("sqlscript-" + sqlScript);
			RENTETIA.Log.Output("databaseName-" + databaseName);
			RENTETIA.Log.Output("appVersion-" + appVersion);
		
			bool functionReturnValue = true;
			bool flgRepStr = false , flgIgnoreError= false, flgIgnoredConst=false;
			string repStr = "", errMode="";
			StreamReader SqlFile;
			string line;
			StringBuilder cmd = new StringBuilder();
			// -1 stays until the stored version is read; the later check against -0.5 sends users
			// off only once a real version is known.
			int dbScriptVersion = -1;
			// Target version of the current script block; 0 before the first --DBVersion= marker,
			// so lines above it run only if the stored version is below 0.
			int dbScriptTargetVersion = 0;
			int appSettingVersion = 0;
			string strDBScriptVersion = "";
			RENTETIA.Log.Output("ExecuteSqlScript open db script" + sqlScript);
			// Scripts are read as Windows-1252 text.
			SqlFile = new StreamReader(sqlScript, System.Text.Encoding.GetEncoding(1252));

			try
			{
				appSettingVersion = GetVersion(appVersion);
				RENTETIA.Log.Output("ExecuteSqlScript- Upgrade DB Version to: " + appSettingVersion.ToString());

				if(SqlFile.Peek() == -1)
				{
					//close the sql file
					SqlFile.Close();

					//show invalid db package
					RENTETIA.Log.Output("ExecuteSqlScript open db script failed");
					// An empty script is treated as an invalid package; the finally block still
					// runs, including leaving single-user mode.
					throw(new System.ArgumentNullException());
				}

				RENTETIA.Log.Output("Script Creation Date: " + new FileInfo(sqlScript).CreationTime.ToString());
				RENTETIA.Log.Output("Script Last Write Date: " + new FileInfo(sqlScript).LastWriteTime.ToString());

				// Get current CWW db verions.
				RENTETIA.Log.Output("ExecuteSqlScript- Getting DB Version");
				SqlCommand cmdGetDBVersion = new SqlCommand("", conn);
				cmdGetDBVersion.CommandTimeout = 900;
				cmdGetDBVersion.CommandText = "Select [gs_Value] FROM [TalriraDBCWW].[dbo].[GlobalSettings] WHERE gs_name='gs_version'";
				// The current version is always read from TalriraDBCWW, whatever databaseName is.
				// The discovery delta script is therefore gated by the CWW version too.
				strDBScriptVersion = cmdGetDBVersion.ExecuteScalar().ToString();
				dbScriptVersion = GetVersion(strDBScriptVersion);
				RENTETIA.Log.Output("ExecuteSqlScript- Current DB Version is: " + dbScriptVersion.ToString());
				if (singleUserMode)
				{
					// Kick all db users off only if the dbScriptVersion is not -1.
					if(dbScriptVersion > -0.5)
					{
						//Handle running clients/asp.net
						try
						{
							RENTETIA.Log.Output("ExecuteSqlScript- Kick all db users off start");
							KickOffUsers x = new KickOffUsers();
							x.KickAllDBUsersOff(conn, databaseName);
							RENTETIA.Log.Output("ExecuteSqlScript- Kick all db users off finish");
						}
						catch
						{      
							throw(new System.Exception("Database could not put in single use mode"));
						}
					}
				}

				int cx = 0;
				RENTETIA.Log.Output("ExecuteSqlScript-Start Reading File");
				// Log lines are queued (size 50) while reading; the queue is reset at each version
				// marker and after each batch, and flushed in the finally block.
				RENTETIA.Log.EnableQueue();
				RENTETIA.Log.QueueSize = 50;
				while (SqlFile.Peek() != -1)
				{
					line = SqlFile.ReadLine();
					RENTETIA.Log.Output("Line " + cx.ToString() + "] " + line);
					cx++;
					// Marker lines are handled before the version checks, so they take effect even
					// inside blocks that are skipped.
					if(line.Trim().StartsWith("--DBVersion="))
					{
                        //We want db version to be obtained from DB Upgrade File Settings instead of file name
                        strDBScriptVersion = line.Trim().Replace("--DBVersion=", "");
                        dbScriptTargetVersion = GetVersion(strDBScriptVersion);
						RENTETIA.Log.ResetQueue();
						RENTETIA.Log.Output("Setting dbScriptVersion=" + dbScriptTargetVersion.ToString());
					}
					else if(line.Trim().StartsWith("--<REP FROM=\""))
					{
						// Between REP markers, every occurrence of the FROM text in later lines is
						// replaced with databaseName.
						repStr = line.Trim().Replace ("--<REP FROM=\"","");
						repStr = repStr.Replace("\">","");
						flgRepStr = true;
						RENTETIA.Log.Output("Setting flgRepStr=true and repStr=" + repStr);
					}
					else if(line.Trim().StartsWith("--</REP"))
					{
						RENTETIA.Log.Output("Setting flgRepStr=false");
						flgRepStr = false;
					}
					else if(line.Trim().StartsWith("--<TRAPERROR MODE=\""))
					{
						// Between TRAPERROR markers, SQL errors are logged and ignored instead of
						// thrown; in SKIP mode, once an error has been ignored, remaining lines in
						// that section are dropped.
						errMode = line.Trim().Replace ("--<TRAPERROR MODE=\"","");
						errMode = errMode.Replace("\">","");
						flgIgnoreError = true;
						RENTETIA.Log.Output("Setting flgIgnoreError=true and errMode=" + errMode);
					}
					else if(line.Trim().StartsWith("--</TRAPERROR>"))
					{
						RENTETIA.Log.Output("Setting flgIgnoreError=false");
						flgIgnoreError = false;
					}
					else
					{
						if((flgIgnoreError && errMode == "SKIP")&&flgIgnoredConst) continue;

						if(flgRepStr)
						{
							RENTETIA.Log.Output("Replacing " + repStr + "With " + databaseName);
							line = line.Replace(repStr , databaseName);
						}

						// Skips blocks the database already has; once a block's target exceeds the
						// application version, reading stops and the rest of the file is left.
						if(dbScriptTargetVersion <= dbScriptVersion) continue;

						if(dbScriptTargetVersion > appSettingVersion){break;}

						if (line.ToUpper().Trim() == "GO")
						{
							// A GO with nothing accumulated is a no-op.
							if(cmd.Length == 0 || cmd.ToString().Trim().Length == 0) continue; //no more commands here
							RENTETIA.Log.Output("Execute SQL");
							cmd.Replace(cmd.ToString(),cmd.ToString().Trim());
							if(cmd.ToString().Trim().Length > 0)
							{
								//handle create database alter file name case
								int dbStrIndex = cmd.ToString().IndexOf("CREATE DATABASE",0);
								if(dbStrIndex >= 0)
								{
									RENTETIA.Log.Output("Execute SQL - CREATE DATABASE - Handle Special Case");
									// The name is taken between the first [ and ] after "CREATE
									// DATABASE", which is 15 characters long.
									int nameStart = cmd.ToString().IndexOf("[",dbStrIndex+15);
									int nameEnd = cmd.ToString().IndexOf("]",dbStrIndex+15);
									string strDBName = cmd.ToString().Substring(nameStart+1,nameEnd-nameStart-1);
									string strCurDBName = strDBName;

									string tExecCommand = cmd.ToString();
									string tstrCommand = tExecCommand; 
									RENTETIA.Log.Output("Execute SQL - CREATE DATABASE - tExecCommand:");
									RENTETIA.Log.Output(tstrCommand);
									// On name clashes the command is retried with a numbered name
									// and renamed back afterwards; x reaches 25 after 24 failed
									// attempts, which ends the loop with an exception.
									int x = 1; // the goal is to make this database name unique so there are no conflicts; a number is added to the end of it
									while(true)
									{
										SqlCommand cmd1 = new SqlCommand(tstrCommand, conn);
										cmd1.CommandTimeout = 900;
										try
										{

											cmd1.ExecuteNonQuery();

											//fix the dbname

											if(tstrCommand != tExecCommand)
											{
												// Runs only after a numbered name was used: the new
												// database takes the original name, while its
												// changed file names stay.
												cmd1.CommandText = "sp_renamedb '" + strCurDBName + "','" + strDBName + "'";
												RENTETIA.Log.Output("Executeing sp_renamedb '" + strCurDBName + "','" + strDBName + "'");
												cmd1.ExecuteNonQuery();
											}
											break;
										}
										catch(SqlException err)
										{
											// Error 5170 means a database file cannot be created
											// because it already exists; Replace changes every
											// occurrence of the name in the command, file names
											// included, so the retry uses new files.
											if(err.Number == 5170)
											{
												RENTETIA.Log.Output("err.Number==5170");	
												strCurDBName = strDBName + x.ToString();
												tstrCommand = tExecCommand.Replace(strDBName,strCurDBName);
											}
											else if(err.Number == 1801 ) 
											{//already exists 
												RENTETIA.Log.Output("Logical Name Exists - err.Number==1801");

												// Name clash on a numbered attempt: move to the next
												// number. Example: after "Db1" clashes with x=2, the
												// retry uses "Db2".
												if(strCurDBName != strDBName)
												{
													RENTETIA.Log.Output("Handle situation where next name exists");
													strCurDBName = strDBName + x.ToString();
													tstrCommand = tExecCommand.Replace(strDBName, strCurDBName);
												}
												else if(flgIgnoreError)
												{
													RENTETIA.Log.Output("Error Ignore - (i.e. ASPState)");
													// Recording an ignored error lets SKIP mode drop the
													// rest of the section; the flag is not cleared
													// afterwards.
													flgIgnoredConst = true;
													break;
												}
												else
												{
													RENTETIA.Log.Output("Error DA:9995 " + err.Message);
													throw(new System.Exception(" DA:9995" + err.Message));
												}
											}
											else if(flgIgnoreError)
											{
												RENTETIA.Log.Output(err.Message);
												flgIgnoredConst = true;
												break;
											}
											else
											{
												RENTETIA.Log.Output(" DA:9997" + err.Message);
												throw(new System.Exception(" DA:9997" + err.Message));
											}
										}
										cmd1.Dispose();
										x++;//go up one
										if(x >= 25) 
										{
											RENTETIA.Log.Output(" DA:9995 - DB Limit Exceeded");
											throw(new System.Exception(" DA:9995 - DB Limit Exceeded"));
										}
									} 
								}
								else
								{
									RENTETIA.Log.Output("Executing SQL:");
									RENTETIA.Log.Output(cmd.ToString());
									SqlCommand cmd1 = new SqlCommand(cmd.ToString(), conn);
									// Timeout 0 means no limit for ordinary batches, unlike the
									// 900 seconds used for CREATE DATABASE.
									cmd1.CommandTimeout =0;
									if(flgIgnoreError)
									{
										try
										{
											cmd1.ExecuteNonQuery();
										}
										catch(Exception E)
										{
											RENTETIA.Log.Output("Ignored Error: " + E.Message);
											flgIgnoredConst = true;
										}
									}
									else
									{
										cmd1.ExecuteNonQuery();
									}
									cmd1.Dispose();
								}
								// Empties the builder so the next batch starts fresh.
								cmd.Replace(cmd.ToString(),null);
								RENTETIA.Log.ResetQueue();
							}
						}
						else
						{
							cmd.Append(line);
							cmd.Append('\n');
						}
					}
				}
			}
			finally
			{
				RENTETIA.Log.FlushQueue();
				RENTETIA.Log.DisableQueue();
				SqlFile.Close();
				// Leaves single-user mode whenever it was requested, even if the script failed
				// partway.
				if (singleUserMode)
				{
					KickOffUsers x = new KickOffUsers();
					x.TakeOutOfSingleUser(conn, databaseName);
				}
			}

			RENTETIA.Log.Output("SUCCESS=" + functionReturnValue);
			// Always true here; failures leave as exceptions.
			return functionReturnValue;

		}

		public bool SetAppVersion(string version, string server, string username, string password, string database, out string error)
		{
			bool retVal = true;
			error = "";
			SqlConnection sqlConn = new SqlConnection();
			sqlConn.ConnectionString = "server=" + server + ";user id=" + username + ";password=" + password + 
				";database=" + database;
			try
			{
				sqlConn.Open();
				// Stores the version through the SiteSetting_Update stored procedure under the key
				// AppVersion for company 1; any error gives false with the message in error.
				SqlCommand cmd = new SqlCommand("SiteSetting_Update", sqlConn);
				
				cmd.Parameters.Add("@SiteSettingID", "AppVersion");
				cmd.Parameters.Add("@SiteSettingValue", version);
				cmd.Parameters.Add("@CompanyID", 1);
				cmd.CommandTimeout = 900;
				cmd.CommandType = CommandType.StoredProcedure;

				cmd.ExecuteNonQuery();
			}
			catch (SqlException err)
			{
				error = err.Message;
				retVal = false;
			}
			catch(Exception ex)
			{
				error = ex.Message;
				retVal = false;
			}
			finally
			{
				sqlConn.Close();
			}
			return retVal;
		}

		public bool CheckDBCompatibility(string version, string server, string username, string password, string database, out string error)
		{
			bool retVal = true;
			error = "";
			SqlConnection sqlConn = new SqlConnection();
			sqlConn.ConnectionString = "server=" + server + ";user id=" + username + ";password=" + password + 
				";database=" + database;
			try
			{
				sqlConn.Open();
				SqlCommand cmd = new SqlCommand("SiteSetting_GetValue", sqlConn);

				cmd.Parameters.Add("@SiteSettingID", "AppVersion");

				// Receives the stored AppVersion, up to 100 characters, as an output parameter.
				SqlParameter outVar = new SqlParameter("@SiteSettingValue", SqlDbType.NVarChar, 100);
				outVar.Direction = ParameterDirection.Output;
				cmd.Parameters.Add(outVar);
				cmd.CommandTimeout = 900;
				cmd.CommandType = CommandType.StoredProcedure;

				cmd.ExecuteNonQuery();
				// Compatible only on an exact, case-sensitive string match; a NULL output throws
				// on ToString and gives false.
				retVal = (version == outVar.Value.ToString());
			}
			catch (SqlException err)
			{
				error = err.Message;
				retVal = false;
			}
			catch(Exception ex)
			{
				error = ex.Message;
				retVal = false;
			}
			finally
			{
				sqlConn.Close();
			}
			return retVal;
		}

		/// <summary>
		/// Runs one arbitrary command with a 900-second timeout; returns false with the message in
		/// error instead of throwing.
		/// </summary>
		public bool ExecuteSQLCommand(string connstr, string command, out string error)
		{
			bool retVal = true;
			error = "";
			try
			{
				using (SqlConnection sqlConn = new SqlConnection(connstr))
				{
					sqlConn.Open();

					SqlCommand cmd = new SqlCommand(command, sqlConn);
					cmd.CommandTimeout = 900;
					cmd.ExecuteNonQuery();
				}
			}
			catch (SqlException err)
			{
				error = err.Message;
				retVal = false;
			}
			catch(Exception ex)
			{
				error = ex.Message;
				retVal = false;
			}

			return retVal;
		}

	}
	/// <summary>
	/// Values start at 0 and increase by one in declaration order.
	/// </summary>
	public enum OperationType{
								 Create = 0,
								 Upgrade,
								 CheckExists,
								 Install,
								 Remove
							 };
	/// <summary>
	/// Values start at 0 and increase by one in declaration order.
	/// </summary>
	public enum DatabaseStateType{
									 DoesNotExist=0,
									 ExistsNotUpgradeable,
									 ExistsUpgradeable
								 };

}
