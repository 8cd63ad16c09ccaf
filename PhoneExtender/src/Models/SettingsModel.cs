/*
 * Persists app settings as string key/value pairs in a config file under the user's application
 * data folder. The folder is created when the model is constructed if it does not exist. The enum
 * overloads store each entry under the enum member's name, and the string overloads write to the
 * same store.
 */
using System;
using System.IO;
using AppsCommon;
using PhoneExtender.Interfaces;

namespace PhoneExtender.Models
{
    public class SettingsModel : ISettingsModel
    {
        #region Events

        public event ServerNameChangeHandler OnServerNameChange = (c) => { };

        #endregion

        #region Members

        private Config basicSettings;

        #endregion
        
        public SettingsModel()
        {
            var dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Intel\\Intel TelePort Extender");
            
            if(!Directory.Exists(dataFolder))
            {
                // Created here so that the config file can later be written into the folder.
                Directory.CreateDirectory(dataFolder);
            }

            var dataPath = Path.Combine(dataFolder, "app.config");
            
            basicSettings = new Config(dataPath);
        }

        public void SaveSettings(SettingKey key, string value)
        {
            basicSettings.SetSetting(key.ToString(), value);

            // Only this enum overload raises the event; SaveSettings("PcName", value) writes the
            // same entry silently.
            if (key == SettingKey.PcName)
            {
                OnServerNameChange(value);
            }
        }

        public string GetSetting(SettingKey key, string defaultValue)
        {
            return basicSettings.GetSetting(key.ToString(), defaultValue);
        }

        public void SaveSettings(string key, string value)
        {
            basicSettings.SetSetting(key, value);
        }

        public string GetSetting(string key, string defaultValue)
        {
            return basicSettings.GetSetting(key, defaultValue);
        }
    }
}
