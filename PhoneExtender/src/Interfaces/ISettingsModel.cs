namespace PhoneExtender.Interfaces
{
    /// <summary>
    /// The name the PC is advertised under was changed
    /// </summary>
    /// <param name="serverName">The new name</param>
    public delegate void ServerNameChangeHandler(string serverName);

    /// <summary>
    /// The application's persisted settings
    /// </summary>
    public interface ISettingsModel
    {
        /// <summary>
        /// Raised when the PcName setting is saved
        /// </summary>
        event ServerNameChangeHandler OnServerNameChange;

        /// <summary>
        /// Saves a setting
        /// </summary>
        /// <param name="key">Setting key</param>
        /// <param name="value">Value to save</param>
        void SaveSettings(SettingKey key, string value);

        /// <summary>
        /// Reads a setting
        /// </summary>
        /// <param name="key">Setting key</param>
        /// <param name="defaultValue">Value returned when the setting was never saved</param>
        /// <returns>The saved value, or defaultValue</returns>
        string GetSetting(SettingKey key, string defaultValue);
    }
}
