using System;
using System.Configuration;
using System.IO;

namespace FlexNetWatcher
{
    /// <summary>
    /// The program's settings: the appSettings of one config file per user, in the GALRORA folder
    /// under ApplicationData. The check loops and the UI thread use it at once, so every access
    /// holds one lock.
    /// </summary>
    static class GTConfiguration
    {
        public static KeyValueConfigurationCollection GetConfig()
        {
            lock (_lock)
            {
                return Open().AppSettings.Settings;
            }
        }

        public static void SaveConfig(string key, string value)
        {
            lock (_lock)
            {
                System.Configuration.Configuration config = Open();
                if (config.AppSettings.Settings[key] == null)
                    config.AppSettings.Settings.Add(key, value);
                else
                    config.AppSettings.Settings[key].Value = value;

                config.Save(ConfigurationSaveMode.Modified);
            }
        }

        private static System.Configuration.Configuration Open()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GALRORA");
            // The folder also holds the updater's flag file.
            Directory.CreateDirectory(folder);

            ExeConfigurationFileMap map = new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(folder, "GENIUS_TOOLS_FlexNetWatcher.config") };
            return ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
        }

        private static readonly object _lock = new object();
    }
}
