namespace PhoneExtender.ViewModels
{
    using AppsCommon.UI.ViewModelHelpers;
    using DeviceExtenderService.Interfaces;
    using PhoneExtender.Interfaces;

    /// <summary>
    /// View model of the PC name view: the name phones find this PC under.
    /// </summary>
    public class SpecifyPcNameViewModel : ViewModelBase<SpecifyPcNameViewModel>, IButtonViewModel
    {
        private const string SaveTagId = "Save";

        private readonly ISettingsModel settingsModel;
        private readonly IDeviceAccess deviceAccess;
        private string pcName;

        public SpecifyPcNameViewModel(ISettingsModel settings, IDeviceAccess access)
        {
            this.settingsModel = settings;
            this.deviceAccess = access;
            this.pcName = settings.GetSetting(SettingKey.PcName, string.Empty);
            this.SaveTag = new ButtonTag(SaveTagId, this);
        }

        public ButtonTag SaveTag { get; private set; }

        /// <summary>
        /// Gets / sets the name being edited
        /// </summary>
        public string PcName
        {
            get
            {
                return this.pcName;
            }

            set
            {
                this.pcName = value;
                this.NotifyPropertyChanged(p => p.PcName);
            }
        }

        public void ButtonClick(string propertyName)
        {
            if (propertyName != SaveTagId || string.IsNullOrEmpty((this.PcName ?? string.Empty).Trim()))
            {
                return;
            }

            this.PcName = this.PcName.Trim();
            this.settingsModel.SaveSettings(SettingKey.PcName, this.PcName);
            this.deviceAccess.UpdateServerName(this.PcName);
        }
    }
}
