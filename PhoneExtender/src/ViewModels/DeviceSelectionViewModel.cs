/*
 * Tracks the single phone shown in the device selection pane and exposes its number, battery and
 * connection state as bindable properties. The constructor takes the computer name from settings
 * and subscribes to status events from IDeviceServices. RegisterDeviceAccess must be called
 * afterwards before ready and disconnect events reach this object. OnDeviceReady records the
 * connection and overwrites the displayed device, OnDeviceDisconnected resets the display only
 * when the shown connection goes away, and OnDeviceStatus maps the battery percentage to a warning
 * level. The ready and disconnect handlers lock on the instance; the status handler does not.
 */
namespace PhoneExtender.ViewModels
{
    using System;
    using System.Globalization;
    using System.Collections.Generic;
    using AppsCommon.UI.ViewModelHelpers;
    using AppsCommon.UI.ViewModels;
    using AppsCommon.Debug;
    using AppsCommon.Logging;
    using AppsCommon.IoC;
    using DeviceExtenderCore.DeviceAccess;
    using DeviceExtenderCore.DataClasses;
    using DeviceExtenderCore.Interfaces;
    using DeviceExtenderService.Interfaces;
    using DeviceExtenderService.DataClasses;
    using PhoneExtender.Interfaces;

    public class DeviceSelectionViewModel : ViewModelBase<DeviceSelectionViewModel>
    {
        private IDispatcherViewModel dispatcher;

        private IReadyDeviceAccess deviceAccess;

        private string phoneNumber = string.Empty;

        /// <summary>
        /// -1 stands for "no reading yet"; the disconnect handler writes it back when the shown
        /// device leaves.
        /// </summary>
        private int batteryLevel = -1;

        private BatteryLevelIndicator batteryWarningLevel = BatteryLevelIndicator.Green;

        private bool charging;

        private bool connected;

        private DateTime connectTime;

        /// <summary>
        /// Id of the connection whose data is on screen; the disconnect handler clears the display
        /// only when its id matches this one.
        /// </summary>
        private string connectionIdDisplayed;

        private string computerName;

        /// <summary>
        /// Connections reported ready and not yet disconnected; being a set, a repeated ready event
        /// for one id keeps a single entry.
        /// </summary>
        private HashSet<string> connections = new HashSet<string>();

        public DeviceSelectionViewModel(IDispatcherViewModel dispatch)
        {
            dispatcher = dispatch;
            // The empty default makes UpdateComputerName fall back to the machine name when no
            // name is stored.
            UpdateComputerName(IoC.Resolve<ISettingsModel>().GetSetting(SettingKey.PcName, string.Empty));
            IoC.Resolve<IDeviceServices>().OnDeviceStatus += OnDeviceStatus;
        }

        public DateTime ConnectTime
        {
            get
            {
                return connectTime;
            }

            private set
            {
                connectTime = value;
                NotifyPropertyChanged(p => p.ConnectTime);
            }
        }

        public bool IsConnected
        {
            get
            {
                return connected;
            }

            set
            {
                connected = value;
                NotifyPropertyChanged(p => p.IsConnected);
            }
        }

        public bool IsCharging
        {
            get
            {
                return charging;
            }

            set
            {
                charging = value;
                NotifyPropertyChanged(p => p.IsCharging);
            }
        }

        public int BatteryLevel
        {
            get
            {
                return batteryLevel;
            }

            set
            {
                batteryLevel = value;
                NotifyPropertyChanged(p => p.BatteryLevel);
            }
        }

        public BatteryLevelIndicator BatteryWarningLevel
        {
            get
            {
                return batteryWarningLevel;
            }

            set
            {
                batteryWarningLevel = value;
                NotifyPropertyChanged(p => p.BatteryWarningLevel);
            }
        }

        public string ComputerName
        {
            get
            {
                return computerName;
            }

            set
            {
                computerName = value;
                NotifyPropertyChanged(p => p.ComputerName);
            }
        }

        public string PhoneNumber
        {
            get
            {
                return phoneNumber;
            }

            set
            {
                // Null is stored as an empty string, so bindings never receive null.
                phoneNumber = value ?? string.Empty;
                NotifyPropertyChanged(p => p.PhoneNumber);
            }
        }

        /// <summary>
        /// The name is upper-cased with the current culture, e.g. "office-pc" becomes "OFFICE-PC";
        /// null or empty uses Environment.MachineName instead.
        /// </summary>
        public void UpdateComputerName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                ComputerName = Environment.MachineName.ToUpper(CultureInfo.CurrentCulture);
            }
            else
            {
                ComputerName = name.ToUpper(CultureInfo.CurrentCulture);
            }
        }

        /// <summary>
        /// Requires a non-null access object; ready and disconnect handlers are attached only here,
        /// so no such events are handled before this call.
        /// </summary>
        public void RegisterDeviceAccess(IReadyDeviceAccess access)
        {
            Contract.Assert(access != null, "IReadyDeviceAccess passed to DeviceSelectionViewModel was null");
            deviceAccess = access;

            deviceAccess.OnDeviceReady += OnDeviceReady;
            deviceAccess.OnDeviceDisconnected += OnDeviceDisconnected;
        }

        private void OnDeviceDisconnected(string connectionId)
        {
            lock (this)
            {
                Contract.Assert(!string.IsNullOrEmpty(connectionId), "Connection Id for OnDeviceDisconnected was empty");

                // Unknown ids are ignored here, but the display check below still runs.
                if (connections.Contains(connectionId))
                {
                    connections.Remove(connectionId);
                }

                // Clean up the UI if the displayed device is the one that disconnected
                if (connectionIdDisplayed == connectionId)
                {
                    // These values match the field initializers, returning the pane to its start
                    // state; ComputerName and ConnectTime are left as they were.
                    PhoneNumber = string.Empty;
                    BatteryLevel = -1;
                    BatteryWarningLevel = BatteryLevelIndicator.Green;
                    IsCharging = false;
                    IsConnected = false;
                }
            }
        }

        private void OnDeviceReady(string connectionId, DeviceInfo info)
        {
            lock (this)
            {
                // HashSet.Add ignores an id that is already present.
                connections.Add(connectionId);

                Contract.Assert(!string.IsNullOrEmpty(connectionId), "Connection Id for OnDeviceReady was empty");
                Log.LogInformation("OnDeviceReady event recevied for connection: " + connectionId);

                deviceAccess.GetActiveConnectionKey();

                Log.LogInformation("Adding device to DeviceSelection list");

                // Only a single device is displayed, so simply overwrite.
                connectionIdDisplayed = connectionId;

                // Update the phone info
                PhoneNumber = info.PhoneNumber;
                IsConnected = true;
                // Local time of the most recent ready event, not of the first connection.
                ConnectTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Applies to whatever device sent the status, independent of connectionIdDisplayed.
        /// Thresholds: 100 gives Full, 31 to 99 stays Green, 11 to 30 gives Yellow, and 10 or less
        /// (including -1) gives Red; for example 25 yields Yellow.
        /// </summary>
        private void OnDeviceStatus(DeviceStatus status)
        {
            BatteryLevel = status.BatteryLevel;
            BatteryWarningLevel = BatteryLevelIndicator.Green;

            if (BatteryLevel == 100)
            {
                BatteryWarningLevel = BatteryLevelIndicator.Full;
            }
            else if (BatteryLevel <= 30 && BatteryLevel > 10)
            {
                BatteryWarningLevel = BatteryLevelIndicator.Yellow;
            }
            else if (BatteryLevel <= 10)
            {
                BatteryWarningLevel = BatteryLevelIndicator.Red;
            }

            // Only a BatteryStatus of 2 sets IsCharging; every other value clears it.
            if (status.BatteryStatus == 2)
            {
                IsCharging = true;
            }
            else
            {
                IsCharging = false;
            }
        }
    }
}
