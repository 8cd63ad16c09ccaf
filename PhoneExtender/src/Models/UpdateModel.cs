namespace PhoneExtender.Models
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using System.Windows;

    using AppsCommon.IoC;
    using AppsCommon.Logging;

    using PhoneExtender.Interfaces;
    using PhoneExtender.Views;

    using SoftwareUpdateLib;

    /// <summary>
    /// Software update over the update library: the feed it checks is named by the UpdateFeed setting
    /// </summary>
    public class UpdateModel : IUpdateModel
    {
        private readonly object operationLock = new object();
        private readonly ISettingsModel settings;
        private SoftwareUpdater updater;
        private UpdateStatus status = UpdateStatus.Checking;
        private string updateVersion = string.Empty;
        // The open SWUpdateView, held as object so that the model loads where WPF can't (the tests under Mono).
        private object updaterWindow;

        public UpdateModel(ISettingsModel settings)
        {
            this.settings = settings;
        }

        /// <summary>
        /// Raised for every status report of the update library
        /// </summary>
        public event Action<UpdateStatusArgs> OnStatusUpdate = e => { };

        /// <summary>
        /// Raised when the model itself changes the update status
        /// </summary>
        public event Action<UpdateStatus> OnStatusChanged = s => { };

        public UpdateStatus UpdateStatus
        {
            get { return this.status; }
        }

        public string UpdateVersion
        {
            get { return this.updateVersion; }
        }

        /// <summary>
        /// Checks the feed on a worker thread
        /// </summary>
        public void BeginPerformCheck()
        {
            this.ChangeStatus(UpdateStatus.Checking);
            ThreadPool.QueueUserWorkItem(x =>
            {
                lock (this.operationLock)
                {
                    this.updater = this.CreateUpdater();
                    this.updater.CheckForUpdate();
                }
            });
        }

        /// <summary>
        /// Copies the package on a worker thread
        /// </summary>
        public void BeginDownloadUpdate()
        {
            ThreadPool.QueueUserWorkItem(x =>
            {
                lock (this.operationLock)
                {
                    if (this.updater == null)
                    {
                        this.updater = this.CreateUpdater();
                    }

                    this.updater.DownloadUpdate();
                    if (this.status == UpdateStatus.Downloading)
                    {
                        // The download was cancelled: the update can be downloaded again.
                        this.ChangeStatus(UpdateStatus.Available);
                    }
                }
            });
        }

        public bool BeginInstallUpdate()
        {
            lock (this.operationLock)
            {
                return this.updater != null && this.updater.InstallUpdate();
            }
        }

        public void ShutdownApplication()
        {
            IoC.Resolve<IExitManager>().ExitApplication();
        }

        /// <summary>
        /// The update window closed: a running download stops
        /// </summary>
        public void ShutdownUpdater()
        {
            var current = this.updater;
            if (current != null)
            {
                current.Cancel();
            }

            this.updaterWindow = null;
        }

        /// <summary>
        /// Shows the update window, or brings the open one to the front
        /// </summary>
        public void LaunchUpdater()
        {
            if (this.updaterWindow == null)
            {
                var window = new SWUpdateView();
                window.Closed += (s, e) => this.updaterWindow = null;
                this.updaterWindow = window;
                window.Show();
            }

            ((Window)this.updaterWindow).Activate();
        }

        private SoftwareUpdater CreateUpdater()
        {
            var feed = this.settings.GetSetting(SettingKey.UpdateFeed, string.Empty);
            var downloadFolder = Path.Combine(Path.GetTempPath(), "PhoneExtender.Update");
            var updater = new SoftwareUpdater(feed, Assembly.GetExecutingAssembly().GetName().Version, downloadFolder);
            updater.OnStatusUpdate += this.OnUpdaterStatus;
            return updater;
        }

        private void OnUpdaterStatus(UpdateStatusArgs e)
        {
            switch (e.Status)
            {
                case SoftwareUpdateStatus.UpToDate:
                    this.status = UpdateStatus.UpToDate;
                    break;
                case SoftwareUpdateStatus.NewUpdateAvailable:
                    this.updateVersion = this.updater.LatestVersion;
                    this.status = UpdateStatus.Available;
                    break;
                case SoftwareUpdateStatus.Downloading:
                    this.status = UpdateStatus.Downloading;
                    break;
                case SoftwareUpdateStatus.ReadyToInstall:
                    this.status = UpdateStatus.ReadyToInstall;
                    break;
                case SoftwareUpdateStatus.InvalidPackage:
                    this.status = UpdateStatus.InvalidPackage;
                    break;
                case SoftwareUpdateStatus.DownloadFailed:
                    this.status = UpdateStatus.DownloadFailed;
                    break;
                case SoftwareUpdateStatus.Error:
                    this.status = UpdateStatus.CheckError;
                    break;
            }

            Log.LogInformation("Software update status: " + e.Status);
            this.OnStatusUpdate(e);
        }

        private void ChangeStatus(UpdateStatus newStatus)
        {
            this.status = newStatus;
            this.OnStatusChanged(newStatus);
        }
    }
}
