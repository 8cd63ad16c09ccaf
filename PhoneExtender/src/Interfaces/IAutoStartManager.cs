namespace PhoneExtender.Interfaces
{
    /// <summary>
    /// Starting the application when the user logs on
    /// </summary>
    public interface IAutoStartManager
    {
        /// <summary>
        /// Turns starting with the user's logon on or off
        /// </summary>
        /// <param name="enabled">true to start with the logon</param>
        void UpdateAutoStart(bool enabled);

        /// <summary>
        /// Returns whether the application starts with the user's logon
        /// </summary>
        bool IsAutoStartEnabled();
    }
}
