/*
 * Checks AppConfigHelper and EncryptionHelper, each test against its own copy of sample.config
 * named by a new GUID in the temp folder. Config checks write through one helper and read through
 * a new one, so only what reached the file counts. Encryption checks are round trips: the result
 * must differ from the text and decrypt back to it.
 */
using lanleRa.Installer.Custom;
using System;
using System.IO;
using Xunit;

namespace Tests
{
    public class HelperTests
    {
        private readonly string _file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".config");

        public HelperTests()
        {
            File.Copy("sample.config", _file);
        }

        [Fact]
        public void AppSettings_ReachTheFileOnlyBySaveConfig()
        {
            var config = new AppConfigHelper(_file);
            config.SetAppSettingsValue("UseProduction", "false");
            // A second helper still reads the copied "true", because the change lives only in the
            // first helper until SaveConfig.
            Assert.Equal("true", new AppConfigHelper(_file).GetAppSettingsValue("UseProduction"));

            config.SaveConfig();
            Assert.Equal("false", new AppConfigHelper(_file).GetAppSettingsValue("UseProduction"));
        }

        [Fact]
        public void GetEncryptedValue_ReadsTheSectionUseProductionPicks()
        {
            Assert.Equal(string.Empty, new AppConfigHelper(_file).GetEncryptedValue("SqlServer"));

            var config = new AppConfigHelper(_file);
            // The flag picks the production or the test section, so each can hold its own
            // SqlServer value. The copied UseProduction of "true" makes the read below give
            // "production".
            config.SetEncryptedValue(true, "SqlServer", "production");
            config.SetEncryptedValue(false, "SqlServer", "test");
            config.SaveConfig();
            Assert.Equal("production", new AppConfigHelper(_file).GetEncryptedValue("SqlServer"));

            // Mono's Save drops the sections a helper has read and not changed since, so a new one
            // changes the flag.
            config = new AppConfigHelper(_file);
            config.SetAppSettingsValue("UseProduction", "false");
            config.SaveConfig();
            // With UseProduction saved as "false", the same key now reads from the test section.
            Assert.Equal("test", new AppConfigHelper(_file).GetEncryptedValue("SqlServer"));
        }

        [Fact]
        public void EncryptText_RoundTrips()
        {
            var encrypted = EncryptionHelper.EncryptText("sa password");
            Assert.NotEqual("sa password", encrypted);
            Assert.Equal("sa password", EncryptionHelper.DecryptText(encrypted));
        }

        [Fact]
        public void Encrypt_RoundTripsWithDefaultDes()
        {
            var helper = new EncryptionHelper();
            var encrypted = helper.Encrypt("sa password");
            Assert.NotEqual("sa password", encrypted);
            Assert.Equal("sa password", helper.Decrypt(encrypted));
        }

        [Fact]
        public void EncryptStringAES_RoundTripsAndRefusesEmpty()
        {
            var encrypted = EncryptionHelper.EncryptStringAES("sa password");
            Assert.NotEqual("sa password", encrypted);
            Assert.Equal("sa password", EncryptionHelper.DecryptStringAES(encrypted));
            // An empty string is refused with ArgumentNullException rather than encrypted.
            Assert.Throws<ArgumentNullException>(() => EncryptionHelper.EncryptStringAES(string.Empty));
        }
    }
}
