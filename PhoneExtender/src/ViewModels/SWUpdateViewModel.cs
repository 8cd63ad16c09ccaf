/*
 * Shows software update state and drives check, download, install and close for the UI. The
 * constructor copies the model's current status and version, reads the running assembly's version,
 * subscribes to the model's two status events and then starts a check. Model events turn library
 * or model statuses into SWUpdateStatus, LatestVersion and ProgressValue, and each setter raises a
 * change notification. Button clicks are routed by tag name. Cancel, and a successful install, go
 * through ShutdownViewModel, which raises OnClose, unsubscribes and shuts the updater down.
 */
namespace PhoneExtender.ViewModels
{
    using AppsCommon.UI.ViewModelHelpers;
    using PhoneExtender.Interfaces;

    public class SWUpdateViewModel : ViewModelBase<SWUpdateViewModel>, IButtonViewModel
    {
        private IUpdateModel updateModel;
        private AppsCommon.UI.ViewModels.IDispatcherViewModel dispatcher;
        private string latestVersion;
        private UpdateStatus status;
        private int progressValue;
        /// <summary>
        /// Set to true when Update is clicked, and not cleared again in this class.
        /// </summary>
        private bool installRequested;

        public SWUpdateViewModel(IUpdateModel model, AppsCommon.UI.ViewModels.IDispatcherViewModel dispatch)
        {
            this.dispatcher = dispatch;
            this.updateModel = model;

            // The names passed here must match the strings compared in ButtonClick, or the button
            // will do nothing.
            this.DownloadButtonTag = new ButtonTag("Download", this);
            this.UpdateButtonTag = new ButtonTag("Update", this);
            this.CancelButtonTag = new ButtonTag("Cancel", this);
            this.InstallRequested = false;
            // The initial values come from the model before any event arrives, so the view has a
            // status and version to show straight away.
            this.SWUpdateStatus = updateModel.UpdateStatus;
            this.CurrentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            this.LatestVersion = updateModel.UpdateVersion;
            // The subscriptions come before BeginPerformCheck so that status events raised by the
            // check are received.
            updateModel.OnStatusUpdate += this.OnStatusUpdate;
            updateModel.OnStatusChanged += this.OnStatusChanged;

            updateModel.BeginPerformCheck();
        }

        /// <summary>
        /// Starting with an empty handler means ShutdownViewModel can invoke OnClose with no
        /// subscribers without a null check.
        /// </summary>
        public event System.Action OnClose = () => { };

        public int ProgressValue
        {
            get
            {
                return this.progressValue;
            }

            set
            {
                this.progressValue = value;
                this.NotifyPropertyChanged(p => p.ProgressValue);
            }
        }

        public string CurrentVersion
        {
            get;
            private set;
        }

        public string LatestVersion
        {
            get
            {
                return this.latestVersion;
            }

            set
            {
                this.latestVersion = value;
                this.NotifyPropertyChanged(p => p.LatestVersion);
            }
        }

        public UpdateStatus SWUpdateStatus
        {
            get
            {
                return this.status;
            }

            set
            {
                this.status = value;
                this.NotifyPropertyChanged(p => p.SWUpdateStatus);
            }
        }

        public ButtonTag DownloadButtonTag { get; set; }

        public ButtonTag UpdateButtonTag { get; set; }

        public ButtonTag CancelButtonTag { get; set; }

        public bool InstallRequested
        {
            get
            {
                return this.installRequested;
            }

            set
            {
                this.installRequested = value;
                this.NotifyPropertyChanged(p => p.InstallRequested);
            }
        }

        /// <summary>
        /// The three ifs are separate case-sensitive Equals checks, so at most one matches and an
        /// unknown name does nothing; a null name throws NullReferenceException.
        /// </summary>
        public void ButtonClick(string propertyName)
        {
            if (propertyName.Equals("Download"))
            {
                dispatcher.BeginInvoke(new System.Threading.ThreadStart(delegate() 
                {
                    updateModel.BeginDownloadUpdate();
                }));
            }

            if (propertyName.Equals("Update"))
            {
                // Set before the install is queued, so the request is visible before the install
                // result is known.
                this.InstallRequested = true;

                dispatcher.BeginInvoke(new System.Threading.ThreadStart(delegate() 
                {
                    // On success the view model closes and then the application shuts down. On
                    // failure an InvalidPackage status already set by OnStatusUpdate is kept, and
                    // any other status becomes InstallCanceled.
                    if (updateModel.BeginInstallUpdate())
                    {
                        ShutdownViewModel();
                        updateModel.ShutdownApplication();
                    }
                    else
                    {
                        if (this.SWUpdateStatus != UpdateStatus.InvalidPackage)
                        {
                            this.SWUpdateStatus = UpdateStatus.InstallCanceled;
                        }
                    }
                }));
            }

            if (propertyName.Equals("Cancel"))
            {
                ShutdownViewModel();
            }
        }

        /// <summary>
        /// OnClose is raised first, then both handlers are removed so no later status event updates
        /// this instance, and only then is the updater shut down.
        /// </summary>
        private void ShutdownViewModel()
        {
            this.OnClose();

            updateModel.OnStatusUpdate -= this.OnStatusUpdate;
            updateModel.OnStatusChanged -= this.OnStatusChanged;

            updateModel.ShutdownUpdater();
        }

        /// <summary>
        /// Each library status is mapped to one UpdateStatus, and Error becomes CheckError. A
        /// status not listed leaves the current state unchanged. For Downloading, the progress is
        /// set before the status and the cast truncates, so 42.7 becomes 42.
        /// </summary>
        private void OnStatusUpdate(SoftwareUpdateLib.UpdateStatusArgs e)
        {
            if (e.Status == SoftwareUpdateLib.SoftwareUpdateStatus.UpToDate)
            {
                this.SWUpdateStatus = UpdateStatus.UpToDate;
            }

            if (e.Status == SoftwareUpdateLib.SoftwareUpdateStatus.NewUpdateAvailable)
            {
                this.SWUpdateStatus = UpdateStatus.Available;
                this.LatestVersion = updateModel.UpdateVersion;
            }

            if (e.Status == SoftwareUpdateLib.SoftwareUpdateStatus.Downloading)
            {
                this.ProgressValue = (int)e.DownloadCompletionPercentage;
                this.SWUpdateStatus = UpdateStatus.Downloading;
            }

            if (e.Status == SoftwareUpdateLib.SoftwareUpdateStatus.Error)
            {
                this.SWUpdateStatus = UpdateStatus.CheckError;
            }

            if (e.Status == SoftwareUpdateLib.SoftwareUpdateStatus.ReadyToInstall)
            {
                this.SWUpdateStatus = UpdateStatus.ReadyToInstall;
            }

            if (e.Status == SoftwareUpdateLib.SoftwareUpdateStatus.InvalidPackage)
            {
                this.SWUpdateStatus = UpdateStatus.InvalidPackage;
            }

            if (e.Status == SoftwareUpdateLib.SoftwareUpdateStatus.DownloadFailed)
            {
                this.SWUpdateStatus = UpdateStatus.DownloadFailed;
            }
        }

        /// <summary>
        /// Takes an UpdateStatus directly. LatestVersion is refreshed only when an update is
        /// Available.
        /// </summary>
        private void OnStatusChanged(UpdateStatus updateStatus)
        {
            this.SWUpdateStatus = updateStatus;
            if (this.SWUpdateStatus == UpdateStatus.Available)
            {
                this.LatestVersion = updateModel.UpdateVersion;
            }
        }
    }
}
