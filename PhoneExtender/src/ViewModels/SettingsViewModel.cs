namespace PhoneExtender.ViewModels
{
    using AppsCommon.UI.ViewModelHelpers;
    using DeviceExtenderCore.Interfaces;

    /// <summary>
    /// View model of the phone services view: locate the phone, open a map of an address or start navigation to it.
    /// </summary>
    public class SettingsViewModel : ViewModelBase<SettingsViewModel>, IButtonViewModel
    {
        private const string LocateTagId = "Locate";
        private const string LocateCancelTagId = "LocateCancel";
        private const string MapsTagId = "Maps";
        private const string NavigationTagId = "Navigation";

        private readonly IDeviceServices deviceServices;
        private string mapsAddress = string.Empty;
        private bool locating;

        public SettingsViewModel(IDeviceServices services)
        {
            this.deviceServices = services;

            this.PhoneLocatorTag = new ButtonTag(LocateTagId, this);
            this.PhoneLocatorCancelTag = new ButtonTag(LocateCancelTagId, this);
            this.MapsTag = new ButtonTag(MapsTagId, this);
            this.NavigationTag = new ButtonTag(NavigationTagId, this);
        }

        public ButtonTag PhoneLocatorTag { get; private set; }

        public ButtonTag PhoneLocatorCancelTag { get; private set; }

        public ButtonTag MapsTag { get; private set; }

        public ButtonTag NavigationTag { get; private set; }

        /// <summary>
        /// Gets / sets the address to show on a map or navigate to
        /// </summary>
        public string MapsAddress
        {
            get
            {
                return this.mapsAddress;
            }

            set
            {
                this.mapsAddress = value ?? string.Empty;
                this.NotifyPropertyChanged(p => p.MapsAddress);
            }
        }

        /// <summary>
        /// Gets whether a locate request is running (its cancel is offered)
        /// </summary>
        public bool IsLocating
        {
            get
            {
                return this.locating;
            }

            private set
            {
                this.locating = value;
                this.NotifyPropertyChanged(p => p.IsLocating);
            }
        }

        public void ButtonClick(string propertyName)
        {
            switch (propertyName)
            {
                case LocateTagId:
                    this.deviceServices.SendLocatePhoneRequest();
                    this.IsLocating = true;
                    break;

                case LocateCancelTagId:
                    this.deviceServices.SendLocatePhoneCancel();
                    this.IsLocating = false;
                    break;

                case MapsTagId:
                    if (!string.IsNullOrEmpty(this.MapsAddress.Trim()))
                    {
                        this.deviceServices.SendMapsRequest(this.MapsAddress.Trim());
                    }

                    break;

                case NavigationTagId:
                    if (!string.IsNullOrEmpty(this.MapsAddress.Trim()))
                    {
                        this.deviceServices.SendNavigationRequest(this.MapsAddress.Trim());
                    }

                    break;
            }
        }
    }
}
