/*
 * Tests ProcessParams, which passes values between installer steps through the registry under
 * ParamsKey. The first test round-trips a typed IDBCreateNT object and shows that reading consumes
 * it, deleting the whole key once nothing is left. The second test shows that plain strings lose
 * their line breaks and are read once, and that another step's data keeps the tree alive. Both
 * tests end with ClearAllInstallerRuntimeParameter, so the next test starts without the key.
 */
using Microsoft.Win32;
using RENTETIA;
using Xunit;

namespace BackEnd.Tests
{
    public class ProcessParamsTests
    {
        const string ParamsKey = @"SOFTWARE\Obrefen\InstallRuntimeParams";

        [Fact]
        public void WrittenParamsAreReadBackOnceAndThenCleared()
        {
            try
            {
                // The fields mix strings, a bool and an int, so each kind is checked through the
                // registry round trip.
                var written = new ProcessParams.IDBCreateNT
                {
                    DatabaseName = "TalriraDBCWW",
                    ProductVersion = "4.1.2",
                    SQLServerName = "(local)",
                    CreateDB = true,
                    ErrCode = 7
                };
                written.Write("DBCreate", "Params");
                // Write also stores a ProcessParamsVersion value at the root of ParamsKey.
                Assert.NotNull(Registry.LocalMachine.OpenSubKey(ParamsKey).GetValue("ProcessParamsVersion"));

                ProcessParams.IDBCreateNT read = ProcessParams.IDBCreateNT.ReadAndCreate("DBCreate", "Params");
                Assert.Equal("TalriraDBCWW", read.DatabaseName);
                Assert.Equal("4.1.2", read.ProductVersion);
                Assert.True(read.CreateDB);
                Assert.Equal(7, read.ErrCode);

                // The read consumed the value, and with it the whole runtime params tree.
                Assert.Null(Registry.LocalMachine.OpenSubKey(ParamsKey));
                // Once the value has been consumed, a second typed read throws instead of
                // returning defaults.
                Assert.ThrowsAny<System.Exception>(() => ProcessParams.IDBCreateNT.ReadAndCreate("DBCreate", "Params"));
            }
            finally
            {
                ProcessParams.ClearAllInstallerRuntimeParameter();
            }
        }

        [Fact]
        public void StringsOutsideObrefenGoUnderRuntimeParamsAndOtherStepsKeepTheTree()
        {
            try
            {
                var version = new ProcessParams.IDBVersionDetectNT { DBDeltaVersion = "3.6.1" };
                version.Write("Detect", "Params");
                ProcessParams.WriteString("Step", "Name", "line1\r\nline2");
                // Reading by full path with false leaves the value in place. This shows it is
                // stored under ParamsKey\Step, and the CR LF comes back removed.
                Assert.Equal("line1line2", ProcessParams.ReadString(ParamsKey + @"\Step", "Name", false));

                Assert.Equal("line1line2", ProcessParams.ReadString("Step", "Name"));
                // The two-argument ReadString consumes the value: it returns the value once, then
                // null rather than throwing as the typed read does.
                Assert.Null(ProcessParams.ReadString("Step", "Name"));
                // Detect still holds its parameters, so the tree stays.
                var read = (ProcessParams.IDBVersionDetectNT)version.Read("Detect", "Params");
                Assert.Equal("3.6.1", read.DBDeltaVersion);

                ProcessParams.WriteString("Custom", "Name", "x");
                // ClearCustomParameter removes the values of one step by name.
                ProcessParams.ClearCustomParameter("Custom");
                Assert.Null(ProcessParams.ReadString("Custom", "Name"));
            }
            finally
            {
                ProcessParams.ClearAllInstallerRuntimeParameter();
            }
        }
    }
}
