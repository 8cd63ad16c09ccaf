// Stand-in for the maker's software update library: one status report.
namespace SoftwareUpdateLib
{
    /// <summary>
    /// A status report of the update library
    /// </summary>
    public class UpdateStatusArgs
    {
        public UpdateStatusArgs(SoftwareUpdateStatus status, double downloadCompletionPercentage)
        {
            this.Status = status;
            this.DownloadCompletionPercentage = downloadCompletionPercentage;
        }

        /// <summary>
        /// The reported status
        /// </summary>
        public SoftwareUpdateStatus Status { get; private set; }

        /// <summary>
        /// How much of the package is copied, 0 to 100
        /// </summary>
        public double DownloadCompletionPercentage { get; private set; }
    }
}
