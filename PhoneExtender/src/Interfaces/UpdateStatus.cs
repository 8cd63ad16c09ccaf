namespace PhoneExtender.Interfaces
{
    /// <summary>
    /// State of the software update
    /// </summary>
    public enum UpdateStatus
    {
        /// <summary>
        /// Checking the update feed
        /// </summary>
        Checking,

        /// <summary>
        /// The running version is the latest
        /// </summary>
        UpToDate,

        /// <summary>
        /// A newer version is available
        /// </summary>
        Available,

        /// <summary>
        /// The update feed could not be read
        /// </summary>
        CheckError,

        /// <summary>
        /// The update package is being downloaded
        /// </summary>
        Downloading,

        /// <summary>
        /// The update package could not be downloaded
        /// </summary>
        DownloadFailed,

        /// <summary>
        /// The downloaded package does not match the update feed
        /// </summary>
        InvalidPackage,

        /// <summary>
        /// The update package is downloaded and can be installed
        /// </summary>
        ReadyToInstall,

        /// <summary>
        /// The install did not start
        /// </summary>
        InstallCanceled,
    }
}
