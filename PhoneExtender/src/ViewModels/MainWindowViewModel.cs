namespace PhoneExtender.ViewModels
{
    using System;
    using System.Threading;
    using System.Windows;
    using AppsCommon.IoC;
    using AppsCommon.Logging;
    using AppsCommon.UI.Settings;
    using AppsCommon.UI.ViewModelHelpers;
    using AppsCommon.UI.ViewModels;
    using DeviceExtenderCore.DataClasses;
    using DeviceExtenderCore.DeviceAccess;
    using DeviceExtenderCore.Interfaces;
    using DeviceExtenderService.DataClasses;
    using DeviceExtenderService.Interfaces;
    using PhoneExtender.Interfaces;
    using PhoneExtender.Views;

    /// <summary>
    /// View model of the main window: the device header, the contacts, call log, conversations and phone services tabs,
    /// the pairing view while a device asks to pair, the awaiting-connection view (first use instructions) while no device is ready,
    /// and the window's size. It is also the window manager that opens the other windows.
    /// </summary>
    public class MainWindowViewModel : ViewModelBase<MainWindowViewModel>, IWindowManager, IWindowViewModel
    {
        /// <summary>
        /// Index of the call log tab
        /// </summary>
        public const int CallLogTab = 1;

        /// <summary>
        /// Index of the conversations tab
        /// </summary>
        public const int ConversationsTab = 2;

        private readonly IDispatcherViewModel dispatcher;
        private readonly IDeviceAccess deviceAccess;
        private readonly IReadyDeviceAccess readyDevices;
        private readonly IMessagingModel messagingModel;
        private readonly ISettingsModel settingsModel;
        private readonly IWindowSettings windowSettings;

        private PairingViewModel pairing;
        private bool deviceReady;
        private int selectedTab;
        private SettingsWindow settingsWindow;
        private SearchWindow searchWindow;

        public MainWindowViewModel(IDispatcherViewModel dispatch, IDeviceAccess access, IReadyDeviceAccess ready, IMessagingModel messaging, IDeviceServices services)
        {
            this.dispatcher = dispatch;
            this.deviceAccess = access;
            this.readyDevices = ready;
            this.messagingModel = messaging;
            this.settingsModel = IoC.Resolve<ISettingsModel>();
            this.windowSettings = IoC.Resolve<IWindowSettings>();

            this.DeviceSelection = new DeviceSelectionViewModel(dispatch);
            this.DeviceSelection.RegisterDeviceAccess(ready);
            this.Contacts = new ContactsViewModel(dispatch, ready, IoC.Resolve<IContactsModel>(), IoC.Resolve<IDeviceContacts>(), IoC.Resolve<IThumbCache>());
            this.CallLog = new CallLogViewModel(dispatch, ready, IoC.Resolve<ICallLogModel>(), IoC.Resolve<IThumbCache>(), IoC.Resolve<IContactsModel>());
            this.Conversations = new ConversationOverviewViewModel(dispatch, messaging);
            this.PhoneServices = new SettingsViewModel(services);
            this.Oobe = new OOBEViewModel(this.settingsModel);
            this.PcName = new SpecifyPcNameViewModel(this.settingsModel, access);
            this.WindowSize = new WindowSizeViewModel();
            this.WindowTag = new WindowOpenCloseHandler.WindowOCTag(this);

            this.Contacts.OnSendSmsToContact += this.LaunchSendSms;
            this.CallLog.OnSendSms += this.LaunchSendSms;
            this.settingsModel.OnServerNameChange += this.OnServerNameChange;
            this.deviceAccess.OnRequestingAuthorization += this.OnRequestingAuthorization;
            this.deviceAccess.OnDevicePairingFailed += this.OnPairingEnded;
            this.deviceAccess.OnPairingSucceeded += this.OnPairingSucceeded;
            this.readyDevices.OnDeviceReady += this.OnDeviceReady;
            this.readyDevices.OnDeviceDisconnected += this.OnDeviceDisconnected;

            this.IsDeviceReady = this.readyDevices.ReadyDevices.Count > 0;
            this.Oobe.IsVisible = !this.IsDeviceReady;

            IoC.RegisterInstance<IWindowManager>(this);
        }

        /// <summary>
        /// Raised when the window was closed by the user and is now hidden
        /// </summary>
        public event Action OnWindowHiding = () => { };

        /// <summary>
        /// Raised when the window should be shown and brought to the front
        /// </summary>
        public event Action OnActivateRequested = () => { };

        public DeviceSelectionViewModel DeviceSelection { get; private set; }

        public ContactsViewModel Contacts { get; private set; }

        public CallLogViewModel CallLog { get; private set; }

        public ConversationOverviewViewModel Conversations { get; private set; }

        public SettingsViewModel PhoneServices { get; private set; }

        public OOBEViewModel Oobe { get; private set; }

        public SpecifyPcNameViewModel PcName { get; private set; }

        public WindowSizeViewModel WindowSize { get; private set; }

        public WindowOpenCloseHandler.WindowOCTag WindowTag { get; private set; }

        /// <summary>
        /// Gets the pairing request shown, null when none
        /// </summary>
        public PairingViewModel Pairing
        {
            get
            {
                return this.pairing;
            }

            private set
            {
                this.pairing = value;
                this.NotifyPropertyChanged(p => p.Pairing);
                this.NotifyPropertyChanged(p => p.IsPairing);
            }
        }

        /// <summary>
        /// Gets whether a device asks to pair
        /// </summary>
        public bool IsPairing
        {
            get { return this.pairing != null; }
        }

        /// <summary>
        /// Gets whether a device is ready (the tabs are shown)
        /// </summary>
        public bool IsDeviceReady
        {
            get
            {
                return this.deviceReady;
            }

            private set
            {
                this.deviceReady = value;
                this.NotifyPropertyChanged(p => p.IsDeviceReady);
            }
        }

        /// <summary>
        /// Gets / sets the selected tab; selecting the call log marks the calls read
        /// </summary>
        public int SelectedTab
        {
            get
            {
                return this.selectedTab;
            }

            set
            {
                this.selectedTab = value;
                this.NotifyPropertyChanged(p => p.SelectedTab);
                if (value == CallLogTab)
                {
                    this.CallLog.ResetCallLogCount();
                }
            }
        }

        /// <summary>
        /// Hides the window instead of closing it
        /// </summary>
        public void WindowHiding()
        {
            this.OnWindowHiding();
        }

        /// <summary>
        /// Detaches from the device access on application exit
        /// </summary>
        public void Close()
        {
            this.settingsModel.OnServerNameChange -= this.OnServerNameChange;
            this.deviceAccess.OnRequestingAuthorization -= this.OnRequestingAuthorization;
            this.deviceAccess.OnDevicePairingFailed -= this.OnPairingEnded;
            this.deviceAccess.OnPairingSucceeded -= this.OnPairingSucceeded;
            this.readyDevices.OnDeviceReady -= this.OnDeviceReady;
            this.readyDevices.OnDeviceDisconnected -= this.OnDeviceDisconnected;
        }

        #region IWindowManager

        public void LaunchSettings()
        {
            if (this.settingsWindow == null)
            {
                this.settingsWindow = new SettingsWindow();
                this.settingsWindow.Closed += (s, e) => this.settingsWindow = null;
            }

            this.settingsWindow.Show();
            this.settingsWindow.Activate();
        }

        public void LaunchSearch()
        {
            if (this.searchWindow == null)
            {
                this.searchWindow = new SearchWindow();
                this.searchWindow.DataContext = new SearchWindowViewModel(this.messagingModel, new DispatcherViewModel(this.searchWindow.Dispatcher));
                this.searchWindow.Closed += (s, e) => this.searchWindow = null;
            }

            this.searchWindow.Show();
            this.searchWindow.Activate();
        }

        public void LaunchConversation(string contactId, string address)
        {
            this.SelectedTab = ConversationsTab;
            this.Conversations.SelectConversation(contactId, address);
            this.OnActivateRequested();
        }

        #endregion

        #region IWindowViewModel

        public void WindowOpen()
        {
            this.WindowSize.Top = this.windowSettings.Top;
            this.WindowSize.Left = this.windowSettings.Left;
            this.WindowSize.Width = double.IsNaN(this.windowSettings.Width) ? 800 : this.windowSettings.Width;
            this.WindowSize.Height = double.IsNaN(this.windowSettings.Height) ? 600 : this.windowSettings.Height;
            this.WindowSize.State = this.windowSettings.State;
        }

        public void WindowClose(Rect restore, Rect actual)
        {
            if (!restore.IsEmpty)
            {
                this.windowSettings.Top = restore.Top;
                this.windowSettings.Left = restore.Left;
                this.windowSettings.Width = restore.Width;
                this.windowSettings.Height = restore.Height;
            }

            this.windowSettings.State = this.WindowSize.State == WindowState.Minimized ? WindowState.Normal : this.WindowSize.State;
        }

        #endregion

        private void LaunchSendSms(string contactId, string address)
        {
            this.dispatcher.BeginInvoke(new ThreadStart(() => new SendSmsView(contactId, address).Show()));
        }

        private void OnServerNameChange(string serverName)
        {
            this.DeviceSelection.UpdateComputerName(serverName);
        }

        private void OnRequestingAuthorization(string connectionId, string authToken)
        {
            Log.LogInformation("Pairing requested by " + connectionId);
            this.dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                var request = new PairingViewModel(connectionId, authToken);
                request.OnAccept += this.deviceAccess.Accept;
                request.OnCancel += this.OnPairingCancel;
                this.Pairing = request;
            }));
        }

        private void OnPairingCancel(string connectionId)
        {
            this.deviceAccess.Cancel(connectionId);
            this.OnPairingEnded(connectionId);
        }

        private void OnPairingSucceeded(string connectionId)
        {
            this.dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                if (this.Pairing != null && this.Pairing.ConnectionId == connectionId)
                {
                    this.Pairing.SetPairingCompleted();
                }
            }));
            this.OnPairingEnded(connectionId);
        }

        private void OnPairingEnded(string connectionId)
        {
            this.dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                if (this.Pairing != null && this.Pairing.ConnectionId == connectionId)
                {
                    this.Pairing = null;
                }
            }));
        }

        private void OnDeviceReady(string connectionId, DeviceInfo info)
        {
            this.dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                this.IsDeviceReady = true;
                this.Oobe.IsVisible = false;
            }));
        }

        private void OnDeviceDisconnected(string connectionId)
        {
            this.dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                if (this.readyDevices.ReadyDevices.Count == 0)
                {
                    this.IsDeviceReady = false;
                    this.Oobe.IsVisible = true;
                }
            }));
        }
    }
}
