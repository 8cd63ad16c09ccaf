namespace PhoneExtender.Interfaces
{
    using System;

    using SoftwareUpdateLib;

    /// <summary>
    /// Checks for, downloads and installs software updates
    /// </summary>
    public interface IUpdateModel
    {
        /// <summary>
        /// Raised for every status report of the update library
        /// </summary>
        event Action<UpdateStatusArgs> OnStatusUpdate;

        /// <summary>
        /// Raised when the model itself changes the update status
        /// </summary>
        event Action<UpdateStatus> OnStatusChanged;

        /// <summary>
        /// The current update status
        /// </summary>
        UpdateStatus UpdateStatus { get; }

        /// <summary>
        /// The latest version the update feed offers, empty before a check
        /// </summary>
        string UpdateVersion { get; }

        /// <summary>
        /// Starts checking the update feed
        /// </summary>
        void BeginPerformCheck();

        /// <summary>
        /// Starts downloading the update package
        /// </summary>
        void BeginDownloadUpdate();

        /// <summary>
        /// Starts the install of the downloaded package
        /// </summary>
        /// <returns>true when the install started and the application should exit</returns>
        bool BeginInstallUpdate();

        /// <summary>
        /// Exits the application (for the install)
        /// </summary>
        void ShutdownApplication();

        /// <summary>
        /// Stops a running download; the update window closed
        /// </summary>
        void ShutdownUpdater();

        /// <summary>
        /// Opens the software update window
        /// </summary>
        void LaunchUpdater();
    }
}
