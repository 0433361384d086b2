/*
 * Holds channel-identifier, temperature, interval, time-mode and data-folder defaults, with one
 * shared instance created lazily through Setting. A static Configuration opened from App.Config
 * under the user's ApplicationData\DAQTest folder backs the language and skin-style values. The
 * getters read the "Language" and "SkinStyle" app settings and fall back to defaults, while
 * SetMappedExeConfigValue writes both and saves. A stored language of 0 or 1 is used as is;
 * anything else is chosen from the installed UI culture.
 */
using System;
using System.IO;
using System.Configuration;
using System.Globalization;

namespace MelviRix.Test.Base
{
    public class SystemSetting
    {
        /// <summary>
        /// Created on the first read of Setting and kept for the life of the process.
        /// </summary>
        private static SystemSetting setting = null;
        /// <summary>
        /// Opened once when the type initializes; every static read and write uses this object, so
        /// saved values are seen without reopening the file.
        /// </summary>
        private static Configuration mappedExeConfig = GetMappedExeConfig();

        public Int64 ID { get; set; }
        public ChannelIdentifiers ChIdentifier { get; set; }
        public double DefaultBaseTemperature { get; set; }
        public double DefaultInterval { get; set; }
        public TrendTimeMode TimeMode { get; set; }
        public string DataFolder { get; set; }

        public static SystemSetting Setting 
        { 
            get
            {
                if (setting == null)
                {
                    setting = new SystemSetting();
                }

                return setting;
            }
        }

        public SystemSetting()
        {
            ID = -1;
            ChIdentifier = ChannelIdentifiers.Channel;
            DefaultBaseTemperature = 25.0;
            DefaultInterval = 30.0;
            TimeMode = TrendTimeMode.Absolute;
        }

        /// <summary>
        /// Returns a separate instance with the same six property values; changes to it do not
        /// reach Setting.
        /// </summary>
        public SystemSetting Clone()
        {
            SystemSetting clone = new SystemSetting();

            clone.ID = this.ID;
            clone.ChIdentifier = this.ChIdentifier;
            clone.DefaultBaseTemperature = this.DefaultBaseTemperature;
            clone.DefaultInterval = this.DefaultInterval;
            clone.TimeMode = this.TimeMode;
            clone.DataFolder = this.DataFolder;

            return clone;
        }


        public SystemLanguage GetSystemLanguage()
        {
            int iCh = 0;
            int sel;

            string sLanguage = mappedExeConfig?.AppSettings.Settings["Language"]?.Value;
            // Examples: "1" gives 1; "5", "abc" or a missing key give 0 on a zh-CN installed UI
            // culture and 1 otherwise.
            if (!string.IsNullOrEmpty(sLanguage) && int.TryParse(sLanguage, out sel))
            {
                iCh = sel;
                if (iCh < 0 || iCh > 1)
                {
                    if (CultureInfo.InstalledUICulture.Name == "zh-CN")
                    {
                        iCh = 0;
                    }
                    else
                    {
                        iCh = 1;
                    }
                }
            }
            else if (CultureInfo.InstalledUICulture.Name == "zh-CN")
            {
                iCh = 0;
            }
            else
            {
                iCh = 1;
            }

            return (SystemLanguage)iCh;
        }

        public int GetSystemLCID()
        {
            int lcid = 0x804;

            // Goes through the shared Setting rather than this instance; the result is the same
            // because the language depends only on the static configuration.
            if (SystemSetting.Setting.GetSystemLanguage() == SystemLanguage.English)
            {
                lcid = 0x409;
            }

            return lcid;
        }

        /// <summary>
        /// Get config file path, default config file is ApplicationData\DAQTest\App.Config
        /// </summary>
        /// <returns></returns>
        public static string GetMappedExeConfigFilePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DAQTest", "App.Config");
        }

        private static Configuration GetMappedExeConfig()
        {
            
            var configFileMap = new ExeConfigurationFileMap();
            configFileMap.ExeConfigFilename = GetMappedExeConfigFilePath();
            var config = ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None);
            return config;
        }

        public static void SetMappedExeConfigValue(int skinStyle, int language)
        {
            try
            {
                if (mappedExeConfig != null)
                {
                    // If either key is absent the indexer returns null and the exception is
                    // swallowed; when only Language is missing, SkinStyle changes in memory but is
                    // not saved.
                    mappedExeConfig.AppSettings.Settings["SkinStyle"].Value = skinStyle.ToString();
                    mappedExeConfig.AppSettings.Settings["Language"].Value = language.ToString();

                    mappedExeConfig.Save();
                }
            }
            catch
            {
            }
        }

        public static int GetConfigSkinStyle()
        {
            // Default used when the key is missing or not an integer; any parsed integer is
            // returned without a range check.
            int skinStyle = 1;

            int sel;
            string sSkinStyle = mappedExeConfig?.AppSettings.Settings["SkinStyle"]?.Value;
            if (!string.IsNullOrEmpty(sSkinStyle) && int.TryParse(sSkinStyle, out sel))
            {
                skinStyle = sel;
            }

            return skinStyle;
        }
    }
}
