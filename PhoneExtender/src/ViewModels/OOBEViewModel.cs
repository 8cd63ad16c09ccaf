namespace PhoneExtender.ViewModels
{
    using System.Windows;
    using AppsCommon.IoC;
    using AppsCommon.UI.ViewModelHelpers;
    using PhoneExtender.Interfaces;

    /// <summary>
    /// Represents the backing view model for the OOBE user control, explaining to the user first time use experience
    /// </summary>
    public class OOBEViewModel : ViewModelBase<OOBEViewModel>, IButtonViewModel
    {
        private bool expandInstall;
        private bool expandConnect;
        private bool expandPair;
        private bool visible;
        private ISettingsModel settingsModel;
        public OOBEViewModel(ISettingsModel model)
        {
            this.settingsModel = model;
            this.settingsModel.OnServerNameChange += this.OnServerNameChange;

            this.ShowInstallInstructionTag = new ButtonTag("InstallInstructions", this);
            this.ShowConnectInstructionTag = new ButtonTag("ConnectInstructions", this);
            this.ShowPairInstructionTag = new ButtonTag("PairInstructions", this);
        }

        /// <summary>
        /// Gets / sets whether the OOBE view is visible or not
        /// </summary>
        public bool IsVisible 
        {
            get
            {
                return this.visible;
            }

            set
            {
                this.visible = value;
                this.NotifyPropertyChanged(p => p.IsVisible);
            }
        }

        public string AdvertisedName { get { return settingsModel.GetSetting(SettingKey.PcName, string.Empty); } } 

        /// <summary>
        /// Gets / sets whether the install instructions are expanded and visible to the user
        /// </summary>
        public bool ExpandInstallInstructions
        {
            get
            {
                return this.expandInstall;
            }

            set
            {
                this.expandInstall = value;
                this.NotifyPropertyChanged(p => p.ExpandInstallInstructions);
            }
        }

        /// <summary>
        /// Gets / sets whether the connect instructions are expanded and visible to the user
        /// </summary>
        public bool ExpandConnectInstructions
        {
            get
            {
                return this.expandConnect;
            }

            set
            {
                this.expandConnect = value;
                this.NotifyPropertyChanged(p => p.ExpandConnectInstructions);
            }
        }

        /// <summary>
        /// Gets / sets whether the pair instructions are expanded and visible to the user
        /// </summary>
        public bool ExpandPairInstructions
        {
            get
            {
                return this.expandPair;
            }

            set
            {
                this.expandPair = value;
                this.NotifyPropertyChanged(p => p.ExpandPairInstructions);
            }
        }

        /// <summary>
        /// Gets the tag the user should be taken to when they want to get instructions on downloading the phone software
        /// </summary>
        public ButtonTag ShowInstallInstructionTag { get; private set; }

        /// <summary>
        /// Gets the tag the user should be taken to when they want to get instructions on connecting the phone to the PC
        /// </summary>
        public ButtonTag ShowConnectInstructionTag { get; private set; }

        /// <summary>
        /// Gets the tag the user should be taken to when they want to get instructions on pairing the phone to the PC
        /// </summary>
        public ButtonTag ShowPairInstructionTag { get; private set; }

        public void ButtonClick(string propertyName)
        {
            switch (propertyName)
            {
                case "InstallInstructions":
                    this.ExpandInstallInstructions = !this.ExpandInstallInstructions;
                    break;

                case "ConnectInstructions":
                    this.ExpandConnectInstructions = !this.ExpandConnectInstructions;
                    break;

                case "PairInstructions":
                    this.ExpandPairInstructions = !this.ExpandPairInstructions;
                    break;
            }
        }

        private void OnServerNameChange(string serverName)
        {
            this.NotifyPropertyChanged(p => p.AdvertisedName);
        }
    }
}
