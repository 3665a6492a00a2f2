/*
 * Tests registry helpers and version parsing on UpgradeDatabase. The first test shows that writing
 * the two DSN values also sets Encryption_Enabled to 0 and raises the static disabledEncryption
 * flag, and that EnableEncryption then writes 1 back. The flag is reset in finally, because it
 * outlives the test. The second test checks suffix numbering for free key names, and the third
 * checks the integer form of a dotted version.
 */
using BRAVEBEX;
using Microsoft.Win32;
using Xunit;

namespace BackEnd.Tests
{
    public class RegistryJobsTests
    {
        [Fact]
        public void DsnKeySwitchesEncryptionOffAndEnableEncryptionBackOn()
        {
            RegistryKey key = Registry.LocalMachine.CreateSubKey(UpgradeDatabase.REGKEY_BASE);
            // Encryption starts on, so the switch to 0 can be seen.
            key.SetValue("Encryption_Enabled", 1);
            try
            {
                // Clearing the static flag first proves that the true read later was set by
                // CreateDSNRegistryKey.
                UpgradeDatabase.disabledEncryption = false;
                UpgradeDatabase.CreateDSNRegistryKey("cww dsn", "discovery dsn");
                key = Registry.LocalMachine.OpenSubKey(UpgradeDatabase.REGKEY_BASE);
                Assert.Equal("cww dsn", key.GetValue(UpgradeDatabase.DSN_VALUE));
                Assert.Equal("discovery dsn", key.GetValue(UpgradeDatabase.DSN_VALUE_DICOVERY));
                // ToString compares the text whatever kind of value is stored, since an int was
                // written.
                Assert.Equal("0", key.GetValue("Encryption_Enabled").ToString());
                Assert.True(UpgradeDatabase.disabledEncryption);

                UpgradeDatabase.EnableEncryption();
                Assert.Equal("1", Registry.LocalMachine.OpenSubKey(UpgradeDatabase.REGKEY_BASE).GetValue("Encryption_Enabled").ToString());
            }
            finally
            {
                UpgradeDatabase.disabledEncryption = false;
                Registry.LocalMachine.DeleteSubKeyTree(UpgradeDatabase.REGKEY_BASE);
            }
        }

        [Fact]
        public void UniqueRegKeyGetsTheFirstFreeSuffix()
        {
            const string Base = @"SOFTWARE\Obrefen\UniqueTest\";
            Registry.LocalMachine.CreateSubKey(Base + "Site");
            Registry.LocalMachine.CreateSubKey(Base + "Site1");
            try
            {
                var upgrade = new UpgradeDatabase();
                string name = "Site", error;
                // Site and Site1 already exist, so the first free suffix is 2. A name that is not
                // taken comes back unchanged.
                Assert.True(upgrade.ReturnUniqueRegKey(Base, ref name, out error));
                Assert.Equal("Site2", name);
                name = "Other";
                Assert.True(upgrade.ReturnUniqueRegKey(Base, ref name, out error));
                Assert.Equal("Other", name);

                bool free;
                // The return value reports that the check worked, and free reports whether the key
                // is absent.
                Assert.True(upgrade.IsUniqueRegKey(Base + "Site1", out free));
                Assert.False(free);
                Assert.True(upgrade.IsUniqueRegKey(Base + "Site2", out free));
                Assert.True(free);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Obrefen\UniqueTest");
            }
        }

        [Fact]
        public void GetVersionPadsMinorAndBuild()
        {
            // The version is computed as major*1000000 + minor*10000 + build, so 5.3.12 gives
            // 5000000 + 30000 + 12 = 5030012. By the same rule 3.10.0 gives 3100000, which is
            // larger than 3069999 for 3.6.9999.
            Assert.Equal(5030012, UpgradeDatabase.GetVersion("5.3.12"));
            Assert.True(UpgradeDatabase.GetVersion("3.10.0") > UpgradeDatabase.GetVersion("3.6.9999"));
            // A two-part version throws, so all three parts are required.
            Assert.ThrowsAny<System.Exception>(() => UpgradeDatabase.GetVersion("5.3"));
        }
    }
}
