/*
 * Reads and writes an app.config-style file at a given path. It handles plain appSettings entries
 * and values kept AES-encrypted through EncryptionHelper in one of two custom sections. The file
 * is opened on first use, and that one Configuration object and its cached sections are reused.
 * Values set through the setters therefore stay in memory until SaveConfig writes them to disk.
 */
using System;
using System.Configuration;

namespace lanleRa.Installer.Custom
{
    public class AppConfigHelper
    {
        private Configuration _config;
        private AppSettingsSection _sqlSection;
        private AppSettingsSection _sqlTestSection;

        public string FileLocation { get; set; }

        private Configuration AppConfig
        {
            get
            {
                // The file is opened once, so changing FileLocation after the first access does
                // not change which file is used.
                if (_config == null)
                {
                    var exeConfigFileMap = new ExeConfigurationFileMap
                    {
                        ExeConfigFilename = FileLocation
                    };
                    _config = ConfigurationManager.OpenMappedExeConfiguration(exeConfigFileMap,
                        ConfigurationUserLevel.None);
                }
                return _config;
            }
        }

        /// <summary>
        /// Parses the UseProduction entry's text, so "true" in any case makes GetEncryptedValue
        /// read the production section and "false" makes it read the test section.
        /// </summary>
        private bool UseProduction => Convert.ToBoolean(GetAppSettingsValue("UseProduction"));

        private AppSettingsSection EncryptedProductionSection =>
            _sqlSection ?? (_sqlSection = (AppSettingsSection) AppConfig.GetSection("EncryptedProductionSection"));

        private AppSettingsSection EncryptedTestSection =>
            _sqlTestSection ?? (_sqlTestSection = (AppSettingsSection) AppConfig.GetSection("EncryptedTestSection"));

        public AppConfigHelper(string configurationLocation)
        {
            FileLocation = configurationLocation;
        }

        public string GetAppSettingsValue(string key)
        {
            return AppConfig.AppSettings.Settings[key].Value;
        }

        public void SetAppSettingsValue(string key, string value)
        {
            AppConfig.AppSettings.Settings[key].Value = value;
        }

        public string GetEncryptedValue(string key)
        {
            //get the config default from the computer and then decrypt
            var encrypted = string.Empty;
            // The section is chosen again on every call, and only the decryption sits inside the
            // try, so an absent key still throws out of this method.
            var configSetting = UseProduction
                ? EncryptedProductionSection.Settings[key].Value
                : EncryptedTestSection.Settings[key].Value;
            try
            {
                encrypted = EncryptionHelper.DecryptStringAES(configSetting);
            }
            catch (Exception)
            {
                //we can eat this because if this is not set, then the setting is missing or the application isn't installed - so empty string will be perfect for initial setup
            }
            return encrypted;
        }

        /// <summary>
        /// The flag picks the section directly and ignores the file's UseProduction entry;
        /// EncryptStringAES throws on null or empty text, so blank values cannot be stored.
        /// </summary>
        public void SetEncryptedValue(bool production, string key, string value)
        {
            //encrypt the string and set the configuration value
            if (production)
                EncryptedProductionSection.Settings[key].Value = EncryptionHelper.EncryptStringAES(value);
            else
                EncryptedTestSection.Settings[key].Value = EncryptionHelper.EncryptStringAES(value);
        }

        public void SaveConfig()
        {
            AppConfig.Save();
        }
    }
}
