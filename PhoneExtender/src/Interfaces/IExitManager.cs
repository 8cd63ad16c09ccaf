namespace PhoneExtender.Interfaces
{
    /// <summary>
    /// Ends the application
    /// </summary>
    public interface IExitManager
    {
        /// <summary>
        /// Exits the application
        /// </summary>
        void ExitApplication();
    }
}
