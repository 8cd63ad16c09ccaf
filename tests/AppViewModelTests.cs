using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AppsCommon.IoC;
using AppsCommon.UI.ViewModels;
using DeviceExtenderService.Helpers;
using PhoneExtender.Interfaces;
using PhoneExtender.Models;
using PhoneExtender.ViewModels;
using PhoneStandIn;
using SoftwareUpdateLib;
using Xunit;

/// <summary>
/// The app's own view models (those that load without WPF) over the real device stack and the phone stand-in:
/// pairing, PC name, device status, phone services, settings toggles, software update status.
/// </summary>
public sealed class AppViewModelTests : IDisposable
{
    private readonly string configHome = Path.Combine(Path.GetTempPath(), "appvm-" + Guid.NewGuid().ToString("N"));
    private readonly string previousConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly SettingsModel settings;

    public AppViewModelTests()
    {
        // SettingsModel keeps its file under the application data folder: a fresh one per test.
        Directory.CreateDirectory(this.configHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", this.configHome);
        this.settings = new SettingsModel();
        IoC.RegisterInstance<ISettingsModel>(this.settings);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", this.previousConfigHome);
        try
        {
            Directory.Delete(this.configHome, true);
        }
        catch (IOException)
        {
        }
    }

    private static Phone NewPhone()
    {
        return new Phone(DeviceStack.PhoneDataFile, TextWriter.Null);
    }

    /// <summary>
    /// Pairing as the main window wires it: the request becomes a PairingViewModel, its Accept / Cancel reach the device access
    /// </summary>
    private static Func<PairingViewModel> ShowPairingRequests(DeviceStack stack)
    {
        PairingViewModel shown = null;
        stack.Access.OnRequestingAuthorization += (connectionId, token) =>
        {
            var request = new PairingViewModel(connectionId, token);
            request.OnAccept += stack.Access.Accept;
            request.OnCancel += stack.Access.Cancel;
            shown = request;
        };
        return () => shown;
    }

    [Fact]
    public void PairingShowsTheTokenAndAcceptConnectsThePhone()
    {
        using (var stack = DeviceStack.Start(autoAccept: false, connectPhone: false))
        using (var phone = NewPhone())
        {
            var pairing = ShowPairingRequests(stack);
            int ready = 0;
            stack.Access.OnDeviceReady += (id, info) => Interlocked.Increment(ref ready);

            Task<bool> connect = Task.Run(() => phone.Connect(stack.PcName, 10000));
            DeviceStack.WaitUntil(() => pairing() != null && phone.Token != null);

            Assert.Equal(phone.Token, pairing().Number1 + pairing().Number2 + pairing().Number3);
            Assert.False(pairing().PairOptionSelected);

            pairing().AcceptTag.Click();

            Assert.True(pairing().AcceptSelected);
            Assert.True(connect.Wait(15000) && connect.Result);
            DeviceStack.WaitUntil(() => ready == 1);
            Assert.Single(stack.Access.ReadyDevices);
        }
    }

    [Fact]
    public void PairingCancelRefusesThePhone()
    {
        using (var stack = DeviceStack.Start(autoAccept: false, connectPhone: false))
        using (var phone = NewPhone())
        {
            var pairing = ShowPairingRequests(stack);
            int ready = 0, failed = 0;
            stack.Access.OnDeviceReady += (id, info) => Interlocked.Increment(ref ready);
            stack.Access.OnDevicePairingFailed += id => Interlocked.Increment(ref failed);

            Task<bool> connect = Task.Run(() => phone.Connect(stack.PcName, 3000));
            DeviceStack.WaitUntil(() => pairing() != null);

            pairing().CancelTag.Click();

            Assert.True(pairing().PairOptionSelected);
            Assert.False(pairing().AcceptSelected);
            DeviceStack.WaitUntil(() => failed == 1);
            Assert.True(connect.Wait(10000));
            Assert.False(connect.Result);
            Assert.Equal(0, ready);
            Assert.Empty(stack.Access.ReadyDevices);
        }
    }

    [Fact]
    public void SavingThePcNameStoresItAndRenamesTheListener()
    {
        using (var stack = DeviceStack.Start(autoAccept: true, connectPhone: false))
        {
            string announced = null;
            this.settings.OnServerNameChange += name => announced = name;
            var view = new SpecifyPcNameViewModel(this.settings, stack.Access);
            string newName = stack.PcName + "-renamed";

            view.PcName = "  " + newName + " ";
            view.SaveTag.Click();

            Assert.Equal(newName, this.settings.GetSetting(SettingKey.PcName, null));
            Assert.Equal(newName, announced);
            Assert.Equal(newName, new OOBEViewModel(this.settings).AdvertisedName);
            using (var phone = NewPhone())
            {
                Assert.True(phone.Connect(newName, 10000));
            }

            // An empty name is not saved
            view.PcName = "  ";
            view.SaveTag.Click();
            Assert.Equal(newName, this.settings.GetSetting(SettingKey.PcName, null));
        }
    }

    [Fact]
    public void DeviceSelectionShowsThePhoneStatusAndBatteryIndicator()
    {
        using (var stack = DeviceStack.Start(autoAccept: true, connectPhone: false))
        {
            this.settings.SaveSettings(SettingKey.PcName, "desk-pc");
            var view = new DeviceSelectionViewModel(new ImmediateDispatcher());
            view.RegisterDeviceAccess(stack.Access);
            Assert.Equal("DESK-PC", view.ComputerName);

            var statusSeen = new AutoResetEvent(false);
            view.PropertyChanged += (s, e) =>
            {
                // IsCharging is the last property a device status sets
                if (e.PropertyName == "IsCharging")
                {
                    statusSeen.Set();
                }
            };

            Phone phone = stack.ConnectPhone();
            DeviceStack.WaitUntil(() => view.IsConnected && view.BatteryLevel == 80);
            Assert.Equal("+15550100999", view.PhoneNumber);
            Assert.False(view.IsCharging);

            var cases = new[]
            {
                Tuple.Create(100, true, BatteryLevelIndicator.Full),
                Tuple.Create(31, false, BatteryLevelIndicator.Green),
                Tuple.Create(30, false, BatteryLevelIndicator.Yellow),
                Tuple.Create(10, false, BatteryLevelIndicator.Red),
            };
            foreach (var c in cases)
            {
                statusSeen.Reset();
                phone.Execute(string.Format("status {0} {1}", c.Item1, c.Item2.ToString().ToLowerInvariant()));
                Assert.True(statusSeen.WaitOne(10000));
                Assert.Equal(c.Item1, view.BatteryLevel);
                Assert.Equal(c.Item2, view.IsCharging);
                Assert.Equal(c.Item3, view.BatteryWarningLevel);
            }

            stack.Access.Disconnect(stack.Access.GetActiveConnectionId());
            DeviceStack.WaitUntil(() => !view.IsConnected);
            Assert.Equal(string.Empty, view.PhoneNumber);
            Assert.Equal(-1, view.BatteryLevel);
            Assert.Equal(BatteryLevelIndicator.Green, view.BatteryWarningLevel);
            Assert.False(view.IsCharging);
        }
    }

    [Fact]
    public void PhoneServicesReachThePhone()
    {
        using (var stack = DeviceStack.Start())
        {
            var requests = new BlockingCollection<Tuple<OpCodeValue, string>>();
            stack.Phone.OnRequest += (code, payload) => requests.Add(Tuple.Create((OpCodeValue)code.Value, payload));
            var view = new SettingsViewModel(stack.Access);
            Func<Tuple<OpCodeValue, string>> next = () =>
            {
                Tuple<OpCodeValue, string> request;
                Assert.True(requests.TryTake(out request, 10000));
                return request;
            };

            view.PhoneLocatorTag.Click();
            Assert.Equal(OpCodeValue.LocatePhone, next().Item1);
            Assert.True(view.IsLocating);

            view.PhoneLocatorCancelTag.Click();
            Assert.Equal(OpCodeValue.FoundPhone, next().Item1);
            Assert.False(view.IsLocating);

            // A blank address is not sent
            view.MapsAddress = "   ";
            view.MapsTag.Click();
            view.NavigationTag.Click();

            view.MapsAddress = " 1 Main Street, Springfield ";
            view.MapsTag.Click();
            var map = next();
            Assert.Equal(OpCodeValue.OpenMap, map.Item1);
            Assert.Equal("1 Main Street, Springfield", Newtonsoft.Json.JsonConvert.DeserializeObject<DeviceExtenderCore.DataClasses.RequestMapPacket>(map.Item2).Address);

            view.NavigationTag.Click();
            var navigation = next();
            Assert.Equal(OpCodeValue.OpenNavigation, navigation.Item1);
            Assert.Equal("1 Main Street, Springfield", Newtonsoft.Json.JsonConvert.DeserializeObject<DeviceExtenderCore.DataClasses.RequestNavigationPacket>(navigation.Item2).Address);
        }
    }

    [Fact]
    public void SettingsWindowSavesTheTogglesAndAutostart()
    {
        var autoStart = new AutoStartDouble();
        IoC.RegisterInstance<IAutoStartManager>(autoStart);
        var view = new SettingsWindowViewModel();
        bool closed = false;
        view.OnClose += () => closed = true;

        // Notifications are on until switched off (NotificationWindowViewModel's default)
        Assert.True(view.DisplayCallNotifications);
        Assert.True(view.DisplaySmsNotifications);
        Assert.False(view.AutoStartEnabled);

        view.CallNotificationsTag.Click(false);
        view.SmsNotificationsTag.Click(false);
        view.AutoStartTag.Click(true);

        bool value;
        Assert.True(bool.TryParse(this.settings.GetSetting(SettingKey.DisplayCallNotifications, null), out value) && !value);
        Assert.True(bool.TryParse(this.settings.GetSetting(SettingKey.DisplaySmsNotifications, null), out value) && !value);
        Assert.False(new SettingsWindowViewModel().DisplayCallNotifications);
        Assert.True(autoStart.Enabled && view.AutoStartEnabled);

        view.SmsNotificationsTag.Click(true);
        Assert.True(view.DisplaySmsNotifications);
        Assert.False(view.DisplayCallNotifications);

        view.CloseTag.Click();
        Assert.True(closed);
    }

    [Fact]
    public void SoftwareUpdateViewMapsTheUpdateStatus()
    {
        var model = new UpdateModelDouble();
        var view = new SWUpdateViewModel(model, new ImmediateDispatcher());
        Assert.True(model.CheckStarted);
        Assert.Equal(UpdateStatus.Checking, view.SWUpdateStatus);

        var cases = new[]
        {
            Tuple.Create(SoftwareUpdateStatus.UpToDate, UpdateStatus.UpToDate),
            Tuple.Create(SoftwareUpdateStatus.Error, UpdateStatus.CheckError),
            Tuple.Create(SoftwareUpdateStatus.DownloadFailed, UpdateStatus.DownloadFailed),
            Tuple.Create(SoftwareUpdateStatus.InvalidPackage, UpdateStatus.InvalidPackage),
            Tuple.Create(SoftwareUpdateStatus.ReadyToInstall, UpdateStatus.ReadyToInstall),
        };
        foreach (var c in cases)
        {
            model.Report(c.Item1, 0);
            Assert.Equal(c.Item2, view.SWUpdateStatus);
        }

        model.UpdateVersion = "2.0.0.0";
        model.Report(SoftwareUpdateStatus.NewUpdateAvailable, 0);
        Assert.Equal(UpdateStatus.Available, view.SWUpdateStatus);
        Assert.Equal("2.0.0.0", view.LatestVersion);

        view.DownloadButtonTag.Click();
        Assert.True(model.DownloadStarted);
        model.Report(SoftwareUpdateStatus.Downloading, 42.7);
        Assert.Equal(UpdateStatus.Downloading, view.SWUpdateStatus);
        Assert.Equal(42, view.ProgressValue);

        // The model's own status changes are shown too
        model.ChangeStatus(UpdateStatus.Checking);
        Assert.Equal(UpdateStatus.Checking, view.SWUpdateStatus);

        // An install that does not start is shown as cancelled, unless the package was found invalid
        view.UpdateButtonTag.Click();
        Assert.True(view.InstallRequested);
        Assert.Equal(UpdateStatus.InstallCanceled, view.SWUpdateStatus);
        model.Report(SoftwareUpdateStatus.InvalidPackage, 100);
        view.UpdateButtonTag.Click();
        Assert.Equal(UpdateStatus.InvalidPackage, view.SWUpdateStatus);

        // A started install closes the view and the application
        bool closed = false;
        view.OnClose += () => closed = true;
        model.InstallStarts = true;
        view.UpdateButtonTag.Click();
        Assert.True(closed && model.UpdaterShutDown && model.ApplicationShutDown);

        // Once closed the view no longer follows the model
        model.Report(SoftwareUpdateStatus.UpToDate, 0);
        Assert.Equal(UpdateStatus.InvalidPackage, view.SWUpdateStatus);
    }

    private sealed class ImmediateDispatcher : IDispatcherViewModel
    {
        public void BeginInvoke(Delegate method)
        {
            method.DynamicInvoke();
        }
    }

    private sealed class AutoStartDouble : IAutoStartManager
    {
        public bool Enabled { get; private set; }

        public void UpdateAutoStart(bool enabled)
        {
            this.Enabled = enabled;
        }

        public bool IsAutoStartEnabled()
        {
            return this.Enabled;
        }
    }

    private sealed class UpdateModelDouble : IUpdateModel
    {
        public event Action<UpdateStatusArgs> OnStatusUpdate = e => { };

        public event Action<UpdateStatus> OnStatusChanged = s => { };

        public UpdateStatus UpdateStatus
        {
            get { return UpdateStatus.Checking; }
        }

        public string UpdateVersion { get; set; }

        public bool CheckStarted { get; private set; }

        public bool DownloadStarted { get; private set; }

        public bool InstallStarts { get; set; }

        public bool UpdaterShutDown { get; private set; }

        public bool ApplicationShutDown { get; private set; }

        public void Report(SoftwareUpdateStatus status, double percent)
        {
            this.OnStatusUpdate(new UpdateStatusArgs(status, percent));
        }

        public void ChangeStatus(UpdateStatus status)
        {
            this.OnStatusChanged(status);
        }

        public void BeginPerformCheck()
        {
            this.CheckStarted = true;
        }

        public void BeginDownloadUpdate()
        {
            this.DownloadStarted = true;
        }

        public bool BeginInstallUpdate()
        {
            return this.InstallStarts;
        }

        public void ShutdownApplication()
        {
            this.ApplicationShutDown = true;
        }

        public void ShutdownUpdater()
        {
            this.UpdaterShutDown = true;
        }

        public void LaunchUpdater()
        {
        }
    }
}
