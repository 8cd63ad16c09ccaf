namespace PhoneExtender.ViewModels
{
    using System;
    using AppsCommon.IoC;
    using AppsCommon.UI.ViewModelHelpers;
    using PhoneExtender.Interfaces;

    /// <summary>
    /// View model of the settings window: start with Windows and the call / SMS notification toggles.
    /// </summary>
    public class SettingsWindowViewModel : ViewModelBase<SettingsWindowViewModel>, ICheckViewModel, IButtonViewModel
    {
        private const string AutoStartTagId = "AutoStart";
        private const string CallNotificationsTagId = "CallNotifications";
        private const string SmsNotificationsTagId = "SmsNotifications";
        private const string CloseTagId = "Close";

        private readonly IAutoStartManager autoStartManager;
        private readonly ISettingsModel settingsModel;

        public SettingsWindowViewModel()
        {
            this.autoStartManager = IoC.Resolve<IAutoStartManager>();
            this.settingsModel = IoC.Resolve<ISettingsModel>();

            this.AutoStartTag = new CheckBoxTag(AutoStartTagId, this);
            this.CallNotificationsTag = new CheckBoxTag(CallNotificationsTagId, this);
            this.SmsNotificationsTag = new CheckBoxTag(SmsNotificationsTagId, this);
            this.CloseTag = new ButtonTag(CloseTagId, this);
        }

        /// <summary>
        /// Raised when the window is to close
        /// </summary>
        public event Action OnClose = () => { };

        public CheckBoxTag AutoStartTag { get; private set; }

        public CheckBoxTag CallNotificationsTag { get; private set; }

        public CheckBoxTag SmsNotificationsTag { get; private set; }

        public ButtonTag CloseTag { get; private set; }

        /// <summary>
        /// Gets whether the application starts with Windows
        /// </summary>
        public bool AutoStartEnabled
        {
            get { return this.autoStartManager.IsAutoStartEnabled(); }
        }

        /// <summary>
        /// Gets whether incoming calls are shown in a notification
        /// </summary>
        public bool DisplayCallNotifications
        {
            get { return this.GetBool(SettingKey.DisplayCallNotifications); }
        }

        /// <summary>
        /// Gets whether incoming SMS messages are shown in a notification
        /// </summary>
        public bool DisplaySmsNotifications
        {
            get { return this.GetBool(SettingKey.DisplaySmsNotifications); }
        }

        public void CheckToggle(string propertyName, bool checkOn)
        {
            switch (propertyName)
            {
                case AutoStartTagId:
                    this.autoStartManager.UpdateAutoStart(checkOn);
                    this.NotifyPropertyChanged(p => p.AutoStartEnabled);
                    break;

                case CallNotificationsTagId:
                    this.settingsModel.SaveSettings(SettingKey.DisplayCallNotifications, checkOn.ToString());
                    this.NotifyPropertyChanged(p => p.DisplayCallNotifications);
                    break;

                case SmsNotificationsTagId:
                    this.settingsModel.SaveSettings(SettingKey.DisplaySmsNotifications, checkOn.ToString());
                    this.NotifyPropertyChanged(p => p.DisplaySmsNotifications);
                    break;
            }
        }

        public void ButtonClick(string propertyName)
        {
            if (propertyName == CloseTagId)
            {
                this.OnClose();
            }
        }

        /// <summary>
        /// Reads a toggle as NotificationWindowViewModel does: on unless saved as false
        /// </summary>
        private bool GetBool(SettingKey key)
        {
            bool value;
            return !bool.TryParse(this.settingsModel.GetSetting(key, bool.TrueString), out value) || value;
        }
    }
}
