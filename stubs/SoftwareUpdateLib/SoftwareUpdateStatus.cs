// Stand-in for the maker's software update library: the status values it reports.
namespace SoftwareUpdateLib
{
    /// <summary>
    /// What the update library reports
    /// </summary>
    public enum SoftwareUpdateStatus
    {
        /// <summary>
        /// The running version is the latest in the feed
        /// </summary>
        UpToDate,

        /// <summary>
        /// The feed offers a newer version
        /// </summary>
        NewUpdateAvailable,

        /// <summary>
        /// The package is being copied (DownloadCompletionPercentage tells how far)
        /// </summary>
        Downloading,

        /// <summary>
        /// The package is copied, checked and can be installed
        /// </summary>
        ReadyToInstall,

        /// <summary>
        /// The copied package does not match the feed's size or hash
        /// </summary>
        InvalidPackage,

        /// <summary>
        /// The package could not be copied
        /// </summary>
        DownloadFailed,

        /// <summary>
        /// The feed could not be read, or the package could not be started
        /// </summary>
        Error,
    }
}
