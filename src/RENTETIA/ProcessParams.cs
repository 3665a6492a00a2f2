using System;
using System.IO;
using System.Xml.Serialization;
using System.Reflection;

using System.Diagnostics;

using System.Xml;
using Microsoft.Win32;

namespace RENTETIA
{

    #region ProcessParams Classes

    /// <summary>
    /// Base class for parameter objects passed between installer steps as XML in HKLM. Only public
    /// fields and properties survive XmlSerializer, so new settings must be public.
    /// </summary>
    public class ProcessParams
    {
        // instance variables that can be used by the Process themselves within the code given the Parameter object.
        public string InstallDir = "";
        public string LogFileLocation = "";
        public int ErrCode = 0;
        public string ErrMsg = "";
        public bool DisplayException = false;
        public bool ThrowException = false;

        public class DBUpgradeReturn : ProcessParams
        {
            public string[] DBVersions;
            /// <summary>
            /// -1 is the default Length when no versions have been set.
            /// </summary>
            public int Length = -1;
            public string[] ValidDBNames;
        }

        public class IDBCreateNT : ProcessParams
        {
            public string DatabaseName; //normally "TalriraXXXX"
            public string DBDeltaVersion; //which version is the db 
            public string ProductLanguage; // Culture code used for install
            public string ProductVersion; //which version is the product

            public string SQLServerName; //which server

            // Allow users to exist and attach if already existing
            public bool CreateDB = false;

            public static ProcessParams.IDBCreateNT ReadAndCreate(string pvRegPath, string pvRegValueName)
            {
                // Reading consumes the value, because ReadString deletes it after reading. A
                // second read of the same name gets nothing.
                return (ProcessParams.IDBCreateNT)ProcessParams.ReadParams(pvRegPath, typeof(ProcessParams.IDBCreateNT), pvRegValueName);
            }
        }

        public class IDBVersionDetectNT : ProcessParams
        {
            public string SQLServerName; //which server
            public string DBDeltaVersion; //which version is the db 
            public string ProductVersion; //which version is the product

            public static ProcessParams.IDBVersionDetectNT ReadAndCreate(string pvRegPath, string pvRegValueName)
            {
                return (ProcessParams.IDBVersionDetectNT)ProcessParams.ReadParams(pvRegPath, typeof(ProcessParams.IDBVersionDetectNT), pvRegValueName);
            }
        }
        #endregion


        #region Important functions to get and set Runtime parameters.

        /// <summary>
        /// Reads the Runtime params passed into the LP executable through registry and returns an IDBCreateNT object.
        /// The class that this user is looking for must be the Runtime param that was set by the PP. 
        /// This will throw an exception in the read/xmldecode processing if the wrong class name is specified.
        /// </summary>
        /// <param name="pvRegPath"></param>
        /// <param name="pvRegValueName"></param>
        /// <returns></returns>
        public object Read(string pvRegPath, string pvRegValueName)
        {
            return ReadParams(pvRegPath, this.GetType(), pvRegValueName);
        }
        /// <summary>
        /// Reads the Runtime params passed into the LP executable through registry and returns an IDBCreateNT object.
        /// The class that this user is looking for must be the Runtime param that was set by the PP. 
        /// This will throw an exception in the read/xmldecode processing if the wrong class name is specified.
        /// </summary>
        /// <param name="pvRegPath"></param>
        /// <param name="pvRegValueName"></param>
        /// <returns></returns>
        public static object ReadParams(string pvRegPath, System.Type objType, string pvRegValueName)
        {
            // The full path is built here. ReadString keeps it unchanged because it already starts
            // with SOFTWARE\Obrefen.
            string ReturnString = ReadString(@"SOFTWARE\Obrefen\InstallRuntimeParams\" + pvRegPath, pvRegValueName);
            XmlDocument doc = new XmlDocument();
            // No external resources are resolved. LoadXml fails on XML that is not well formed
            // before deserializing starts, and a null read result throws here.
            doc.XmlResolver = null;
            doc.LoadXml(ReturnString);
            StringReader st = new StringReader(ReturnString);

            // Get the dynamic class info from the runtime params
            XmlSerializer serializer = new XmlSerializer(objType);
            // The root element must match objType, otherwise Deserialize throws.
            return serializer.Deserialize(st);
        }

        /// <summary>
        /// Read the runtime params via the registry and return the contents.
        /// Delete the enites after reading the data path if the InstallerRuntimeParameter path is used.
        /// Delete all  areas of the Registry that are passed in.
        /// </summary>
        /// <param name="regPath"></param>
        /// <param name="ID"></param>
        /// <returns></returns>
        public static string ReadString(string regPath, string ID)
        {
            return ReadString(regPath, ID, true);
        }

        /// <summary>
        /// Specifically for the registry, so we can use object bindings instead of Path strings.
        /// </summary>
        /// <param name="pvLocation"></param>
        /// <param name="pvName"></param>
        /// <param name="pvDelete"></param>
        /// <returns></returns>
        public static string ReadString(string pvLocation, string pvName, bool pvDelete)
        {
            try
            {
                string f;

                // Default to the installer runtime params
                if (pvLocation == null || pvLocation.Length == 0)
                {
                    f = @"SOFTWARE\Obrefen\" + Assembly.GetExecutingAssembly().GetName().Name;
                }
                else
                {
                    f = pvLocation;
                }

                // The parameters can only be read from the\SOFTWARE\Obrefen location for security 
                // reasons.
                if (!f.ToLower().StartsWith(@"SOFTWARE\Obrefen".ToLower()))
                {
                    // We want the process parameters to be 
                    // in a special area inside the SOFTWARE\Obrefen key for clean up 
                    // purposes.

                    // Add the InstallerRuntimeParameters area to the registry path.
                    f = @"SOFTWARE\Obrefen\InstallRuntimeParams\" + pvLocation;
                }

                // A missing key throws a null reference here, which the outer catch turns into a
                // null return.
                string val;
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(f))
                    val = (string)rk.GetValue(pvName);

                if (pvDelete)
                {
                    // Byebye string value (Keep SubKey)
                    try
                    {
                        bool empty;
                        using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(f, true))
                        {
                            rk.DeleteValue(pvName);

                            // See if the key now has +0 named values.  If 0, lets nuke the key.
                            empty = rk.GetValueNames().Length == 0;
                        }
                        if (empty)
                        {
                            Registry.LocalMachine.DeleteSubKey(f);
                        }
                    }
                    catch { }

                    // Byebye Set ProcessParams if none
                    try
                    {
                        if (f.ToLower().StartsWith(@"SOFTWARE\Obrefen\InstallRuntimeParams".ToLower()))
                        {
                            string[] SubKeys, NVs;
                            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrefen\InstallRuntimeParams", true))
                            {
                                SubKeys = rk.GetSubKeyNames();
                                NVs = rk.GetValueNames();
                            }
                            if (SubKeys.Length == 0)
                            {
                                // Ok..There are no more installer params left.  If there are only PP installer registry entries in here then we should just delete all of this.

                                // Exactly two values, the version and process id markers written
                                // by WriteString, mean no step's parameters are left. Then the
                                // whole tree is removed.
                                if (NVs.Length == 2 && Array.IndexOf(NVs, "ProcessParamsVersion") >= 0)
                                {
                                    // Wacking the runtime params out.
                                    ClearAllInstallerRuntimeParameter();
                                }
                            }
                        }
                    }
                    catch { }
                }
                return val;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Serializes and useful class and returns it in an XML format that can then be
        /// passed to the runtime param set function.
        /// </summary>
        /// <param name="ClassObj"></param>
        /// <returns></returns>
        static string SerializeClass(object ClassObj)
        {
            XmlSerializer serializer = new XmlSerializer(ClassObj.GetType());
            StringWriter st = new StringWriter();
            // The XML is written on one line, and line breaks inside values as character
            // references, so WriteString's stripping of line breaks leaves the values whole.
            using (XmlWriter w = XmlWriter.Create(st, new XmlWriterSettings { NewLineHandling = NewLineHandling.Entitize }))
                serializer.Serialize(w, ClassObj);
            return st.ToString().Replace("\n", "&#xA;");
        }

        /// <summary>
        /// Serialize and then Write the current object to the registry.
        /// </summary>
        /// <param name="pvRegPath"></param>
        /// <param name="pvRegValueName"></param>
        public virtual void Write(string pvRegPath, string pvRegValueName)
        {
            //Save this to registry
            WriteParams(pvRegPath, this, pvRegValueName);
        }
        void WriteParams(string pvRegPath, object ClassObj, string pvRegValueName)
        {
            Log.Output("[WriteParams]");
            // Serialize the object through the XML serializer.
            string text = SerializeClass(ClassObj);
            Log.Output("text=" + text);
            Log.Output("pvRegPath=" + pvRegPath);
            Log.Output("pvRegValueName=" + pvRegValueName);
            // Save these parameters to the registry for the LP to pick these up
            WriteString(@"SOFTWARE\Obrefen\InstallRuntimeParams\" + pvRegPath, pvRegValueName, text);
        }

        /// <summary>
        /// Write the string to the registry on the local machine..pvLocation specifies the 'category' of the parameters, the 'ID' is the variable. 
        /// Added use of the Serializer to simplify parameters.
        /// </summary>
        /// <param name="pvLocation"></param>
        /// <param name="ID"></param>
        /// <param name="pvValue"></param>
        public static void WriteString(string pvLocation, string ID, string pvValue)
        {
            string f = pvLocation;

            if (pvLocation == null || pvLocation.Length == 0)
            {
                f = @"SOFTWARE\Obrefen\" + Assembly.GetExecutingAssembly().GetName().Name;
            }

            // The parameters can only be written in the\SOFTWARE\Obrefen location for security 
            // reasons.
            if (!f.ToLower().StartsWith(@"SOFTWARE\Obrefen".ToLower()))
            {
                // We want the process parameters to be 
                // in a special area inside the SOFTWARE\Obrefen key for clean up 
                // purposes.

                // Add the InstallerRuntimeParameters area to the registry path.
                f = @"SOFTWARE\Obrefen\InstallRuntimeParams\" + pvLocation;
            }

            // Line breaks are stripped so the XML is stored as a single line.
            using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(f))
                rk.SetValue(ID, pvValue.Replace("\n","").Replace("\r",""));

            try
            {
                // The markers are set only for paths inside InstallRuntimeParams. ReadString's
                // cleanup relies on them.
                if (f.ToLower().StartsWith(@"SOFTWARE\Obrefen\InstallRuntimeParams\".ToLower()))
                {
                    using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Obrefen\InstallRuntimeParams"))
                    {
                        rk.SetValue("ProcessParamsVersion", PP_VERSION);
                        rk.SetValue("ProcessParamsProcessID", System.Diagnostics.Process.GetCurrentProcess().Id.ToString());
                    }
                }
            }
            catch { }
        }

        private const string PP_VERSION = "2.0.0.1";

        public static void ClearAllInstallerRuntimeParameter()
        {
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Obrefen\InstallRuntimeParams");
            }
            catch { }
        }

        public static void ClearCustomParameter(string pvLocation)
        {
            string use_this = pvLocation;

            // A path given without the InstallRuntimeParams prefix gets it added; either way the
            // key is deleted.
            if (!pvLocation.ToLower().StartsWith(@"SOFTWARE\Obrefen\InstallRuntimeParams".ToLower()))
            {
                use_this = @"SOFTWARE\Obrefen\InstallRuntimeParams\" + pvLocation;
            }
            Registry.LocalMachine.DeleteSubKey(use_this, false);
        }

        #endregion
    }


}
