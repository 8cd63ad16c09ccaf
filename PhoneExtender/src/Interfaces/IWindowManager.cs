namespace PhoneExtender.Interfaces
{
    /// <summary>
    /// Opens the application's secondary windows and brings views to the front.
    /// </summary>
    public interface IWindowManager
    {
        /// <summary>
        /// Opens the settings window.
        /// </summary>
        void LaunchSettings();

        /// <summary>
        /// Opens the message search window.
        /// </summary>
        void LaunchSearch();

        /// <summary>
        /// Shows the main window with the conversation of the given contact / address selected.
        /// </summary>
        /// <param name="contactId">Contact id of the conversation, may be empty</param>
        /// <param name="address">Phone number of the conversation</param>
        void LaunchConversation(string contactId, string address);
    }
}
