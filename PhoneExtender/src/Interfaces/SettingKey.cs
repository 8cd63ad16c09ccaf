namespace PhoneExtender.Interfaces
{
    /// <summary>
    /// Keys of the settings kept by the settings model
    /// </summary>
    public enum SettingKey
    {
        /// <summary>
        /// The name the PC is advertised under
        /// </summary>
        PcName,

        /// <summary>
        /// How many times the running-in-background warning was shown
        /// </summary>
        RunningWarningCount,

        /// <summary>
        /// Whether incoming calls are shown in a notification
        /// </summary>
        DisplayCallNotifications,

        /// <summary>
        /// Whether incoming SMS messages are shown in a notification
        /// </summary>
        DisplaySmsNotifications,

        /// <summary>
        /// Path of the software update feed file
        /// </summary>
        UpdateFeed,
    }
}
