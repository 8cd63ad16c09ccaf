// Stand-in for the maker's software update library: checks an update feed file, copies its package with progress, checks and starts it.
namespace SoftwareUpdateLib
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Security.Cryptography;
    using System.Xml.Linq;

    /// <summary>
    /// Checks the update feed (an XML file: UpdateFeed with Version, Package - a path, relative to the feed's folder or absolute -
    /// and optional Size in bytes and Sha256 in hex), copies the package into a download folder and starts it to install.
    /// Every outcome is reported through OnStatusUpdate on the calling thread.
    /// </summary>
    public class SoftwareUpdater
    {
        private const int ChunkSize = 64 * 1024;

        private readonly string feedPath;
        private readonly Version runningVersion;
        private readonly string downloadFolder;
        private Feed feed;
        private string package;
        private volatile bool cancel;

        /// <param name="feedPath">Path of the update feed file</param>
        /// <param name="runningVersion">Version of the running application</param>
        /// <param name="downloadFolder">Folder the package is copied into</param>
        public SoftwareUpdater(string feedPath, Version runningVersion, string downloadFolder)
        {
            this.feedPath = feedPath;
            this.runningVersion = runningVersion;
            this.downloadFolder = downloadFolder;
        }

        /// <summary>
        /// Raised for every status report
        /// </summary>
        public event Action<UpdateStatusArgs> OnStatusUpdate = e => { };

        /// <summary>
        /// The version the feed offers, null before the feed was read
        /// </summary>
        public string LatestVersion { get; private set; }

        /// <summary>
        /// Reads the feed and reports NewUpdateAvailable when it offers a newer version than the running one, else UpToDate;
        /// Error when the feed can't be read
        /// </summary>
        public void CheckForUpdate()
        {
            if (this.ReadFeed())
            {
                this.Report(this.feed.Version > this.runningVersion ? SoftwareUpdateStatus.NewUpdateAvailable : SoftwareUpdateStatus.UpToDate, 0);
            }
        }

        /// <summary>
        /// Copies the feed's package, reporting Downloading with its progress, then ReadyToInstall, or InvalidPackage when the copy
        /// doesn't match the feed's size or hash, or DownloadFailed when it can't be copied. Nothing is reported after Cancel.
        /// </summary>
        public void DownloadUpdate()
        {
            this.cancel = false;
            this.package = null;
            if (!this.ReadFeed())
            {
                return;
            }

            string target = Path.Combine(this.downloadFolder, Path.GetFileName(this.feed.Package));
            try
            {
                Directory.CreateDirectory(this.downloadFolder);
                using (var source = File.OpenRead(this.feed.Package))
                using (var copy = File.Create(target))
                {
                    long length = source.Length;
                    long done = 0;
                    int reported = 0;
                    var buffer = new byte[ChunkSize];
                    int read;
                    this.Report(SoftwareUpdateStatus.Downloading, 0);
                    while (!this.cancel && (read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        copy.Write(buffer, 0, read);
                        done += read;
                        int percent = (int)(done * 100 / length);
                        if (percent != reported)
                        {
                            reported = percent;
                            this.Report(SoftwareUpdateStatus.Downloading, percent);
                        }
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                Delete(target);
                this.Report(SoftwareUpdateStatus.DownloadFailed, 0);
                return;
            }

            if (this.cancel)
            {
                Delete(target);
                return;
            }

            if (!this.Matches(target))
            {
                Delete(target);
                this.Report(SoftwareUpdateStatus.InvalidPackage, 100);
                return;
            }

            this.package = target;
            this.Report(SoftwareUpdateStatus.ReadyToInstall, 100);
        }

        /// <summary>
        /// Starts the copied package after checking it against the feed again (InvalidPackage when it no longer matches,
        /// Error when it can't be started)
        /// </summary>
        /// <returns>true when the package was started</returns>
        public bool InstallUpdate()
        {
            if (this.package == null || !File.Exists(this.package))
            {
                return false;
            }

            if (!this.Matches(this.package))
            {
                this.Report(SoftwareUpdateStatus.InvalidPackage, 100);
                return false;
            }

            try
            {
                Process.Start(new ProcessStartInfo(this.package) { UseShellExecute = true });
                return true;
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception || e is InvalidOperationException || e is IOException)
            {
                this.Report(SoftwareUpdateStatus.Error, 100);
                return false;
            }
        }

        /// <summary>
        /// Stops a running copy; the partial copy is deleted
        /// </summary>
        public void Cancel()
        {
            this.cancel = true;
        }

        private static void Delete(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
            }
        }

        private void Report(SoftwareUpdateStatus status, double percentage)
        {
            this.OnStatusUpdate(new UpdateStatusArgs(status, percentage));
        }

        /// <summary>
        /// Reads the feed into this.feed and LatestVersion; reports Error and returns false when it can't be read
        /// </summary>
        private bool ReadFeed()
        {
            try
            {
                XElement root = XDocument.Load(this.feedPath).Root;
                var read = new Feed
                {
                    Version = Version.Parse((string)root.Element("Version")),
                    Package = (string)root.Element("Package"),
                    Size = (long?)root.Element("Size"),
                    Sha256 = (string)root.Element("Sha256"),
                };
                if (string.IsNullOrWhiteSpace(read.Package))
                {
                    throw new InvalidDataException("The update feed names no package");
                }

                read.Package = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(this.feedPath)), read.Package.Trim());
                this.feed = read;
                this.LatestVersion = read.Version.ToString();
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is System.Xml.XmlException
                || e is ArgumentException || e is FormatException || e is OverflowException || e is NotSupportedException)
            {
                this.Report(SoftwareUpdateStatus.Error, 0);
                return false;
            }
        }

        /// <summary>
        /// Whether a copied package has the feed's size and hash (each where the feed gives it)
        /// </summary>
        private bool Matches(string path)
        {
            if (this.feed.Size.HasValue && new FileInfo(path).Length != this.feed.Size.Value)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(this.feed.Sha256))
            {
                using (var sha = SHA256.Create())
                using (var stream = File.OpenRead(path))
                {
                    string hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
                    return hash.Equals(this.feed.Sha256.Trim(), StringComparison.OrdinalIgnoreCase);
                }
            }

            return true;
        }

        private class Feed
        {
            public Version Version;
            public string Package;
            public long? Size;
            public string Sha256;
        }
    }
}
