// The 004 models (contacts, call log, settings, running warning count, auto start, software update), composed with IoC as
// App.xaml.cs composes them, over DeviceAccess, DalriZoService and the phone stand-in (DeviceStack).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using AppsCommon.IoC;
using DalriZoCore;
using DeviceExtenderCore.DataClasses;
using DeviceExtenderCore.Interfaces;
using DeviceExtenderService.DataClasses;
using DeviceExtenderService.Helpers;
using Microsoft.Win32;
using PhoneExtender.Interfaces;
using PhoneExtender.Models;
using PhoneStandIn;
using SoftwareUpdateLib;
using Xunit;

public sealed class ModelTests : IDisposable
{
    private const string DeviceKey = "standin-phone-0001";
    private readonly string previousConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string folder = Path.Combine(Path.GetTempPath(), "modeltests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Every test starts with an empty application data folder (the settings the models write go there under Mono)
    /// </summary>
    public ModelTests()
    {
        Directory.CreateDirectory(this.folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(this.folder, "config"));
        IoC.RegisterSingleton<ISettingsModel, SettingsModel>();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", this.previousConfigHome);
        try
        {
            Directory.Delete(this.folder, true);
        }
        catch (IOException)
        {
        }
    }

    [Fact]
    public void ContactsModelListsThePhonesContactsFindsThemByNumberAndGetsFreshDetailsOnce()
    {
        using (DeviceStack stack = DeviceStack.Start(connectPhone: false))
        {
            IContactsModel model = ResolveContactsModel();
            int complete = 0;
            var refreshed = new List<string>();
            model.OnCompleteContactList += () => complete++;
            model.OnRefreshContact += id => { lock (refreshed) { refreshed.Add(id); } };
            Phone phone = stack.ConnectPhone();
            var infoRequests = new List<string>();
            phone.OnRequest += (code, payload) => { if (code.Value == (ushort)OpCodeValue.RequestContactInfo) { lock (infoRequests) { infoRequests.Add(payload); } } };
            DeviceStack.WaitUntil(() => complete == 1);

            Assert.Equal(new[] { "1001r1", "1002r2", "1003r3", "1004r4", "1005r5" }, model.GetContactDetailsByDevice(DeviceKey).Select(c => c.Id));
            Assert.Equal("1002r2", model.GetContactIdFromPhone("+1 (555) 010-0112"));
            Assert.Equal(string.Empty, model.GetContactIdFromPhone("+15550100999"));

            string name, first, middle, last;
            Assert.True(model.TryGetContactName("1001r1", DeviceKey, out name));
            Assert.Equal("Alice Archer", name);
            Assert.True(model.TryGetFullContactName("1003r3", DeviceKey, out first, out middle, out last));
            Assert.Equal(new[] { "Carol", string.Empty, "Chén" }, new[] { first, middle, last });
            Assert.False(model.TryGetContactName("nobody", DeviceKey, out name));

            ContactDetailModel details;
            Assert.True(model.TryGetContact("1004r4", DeviceKey, true, out details));
            DeviceStack.WaitUntil(() => details.RefreshDone && infoRequests.Count == 1);
            Assert.Equal(new[] { "1004r4" }, refreshed);
            Assert.Contains("1004r4", infoRequests.Single());
            Assert.Equal(PhoneType.Work, details.PhoneNumbers["+15550100104"].GetPhoneType());
            Assert.Equal(EmailType.Home, details.EmailAddresses["dan@example.org"].GetEmailType());

            // Once fresh, the details are not asked for again.
            Assert.True(model.TryGetContact("1004r4", DeviceKey, true, out details));
            System.Threading.Thread.Sleep(300);
            Assert.Single(infoRequests);
        }
    }

    [Fact]
    public void ContactsModelSendsChangesToThePhoneAndAppliesWhatThePhoneSendsBack()
    {
        using (DeviceStack stack = DeviceStack.Start(connectPhone: false))
        {
            IContactsModel model = ResolveContactsModel();
            int complete = 0;
            var refreshed = new List<string>();
            model.OnCompleteContactList += () => complete++;
            model.OnRefreshContact += id => { lock (refreshed) { refreshed.Add(id); } };
            Phone phone = stack.ConnectPhone();
            var updates = new List<UpdateContact>();
            phone.OnRequest += (code, payload) => { if (code.Value == (ushort)OpCodeValue.UpdateContact) { lock (updates) { updates.Add(UpdateContact.Parse(payload)); } } };
            DeviceStack.WaitUntil(() => complete == 1);
            ContactDetailModel bob = model.GetContactDetailsByDevice(DeviceKey).Single(c => c.Id == "1002r2");

            // A phone number and its type changed in the contacts view: one update per field, by the number's row.
            model.SendContactDataUpdate(DeviceKey, "1002r2", (int)PhoneType.Mobile, (int)PhoneType.Work, "+15550100102", "+15550100122");
            DeviceStack.WaitUntil(() => updates.Count == 2 && refreshed.Count == 2);
            Assert.Equal(
                new[] { "1201 UpdateField PhoneType 2 3", "1201 UpdateField PhoneNumber +15550100102 +15550100122" },
                updates.Select(u => string.Join(" ", u.RowId, (UpdateCommand)u.Command, (ContactField)u.Field, u.CurrentValue, u.ProposedValue)));
            Assert.Equal(PhoneType.Work, bob.PhoneNumbers["+15550100122"].GetPhoneType());
            Assert.False(bob.PhoneNumbers.ContainsKey("+15550100102"));

            // A number edited to one the contact already has takes its place.
            stack.Access.UpdateContact("1002r2", "1202", (int)UpdateCommand.UpdateField, (int)ContactField.PhoneNumber, "+15550100112", "+15550100122");
            Assert.Equal(1202, bob.PhoneNumbers["+15550100122"].Row);
            Assert.False(bob.PhoneNumbers.ContainsKey("+15550100112"));

            // Edits sent through the device (as the edit view does) are applied to the model at once ...
            ContactDetailModel alice = model.GetContactDetailsByDevice(DeviceKey).Single(c => c.Id == "1001r1");
            stack.Access.UpdateContact("1001r1", "1102", (int)UpdateCommand.DeleteField, (int)ContactField.EmailAddress, "alice@example.com", string.Empty);
            Assert.Empty(alice.EmailAddresses);
            DeviceStack.WaitUntil(() => { lock (refreshed) { return refreshed.Contains("1001r1"); } });
            stack.Access.UpdateContact("1001r1", "1001r1", (int)UpdateCommand.UpdateField, (int)ContactField.FirstName, "Alice", "Alicia");
            Assert.Equal("Alicia", alice.FirstName);

            // ... and the contact the phone sends back replaces it (the phone names it from its new first name).
            string name;
            DeviceStack.WaitUntil(() => model.TryGetContactName("1001r1", DeviceKey, out name) && name == "Alicia Archer");
            Assert.True(alice.RefreshDone);
        }
    }

    [Fact]
    public void CallLogModelLoadsHistoryCountsNewIncomingCallsAndAsksOnlyForNewerCallsOnReconnect()
    {
        using (DeviceStack stack = DeviceStack.Start(connectPhone: false))
        {
            IoC.RegisterSingleton<IContactsModel, ContactsModel>();
            IoC.RegisterSingleton<ICallLogModel, CallLogModel>();
            ICallLogModel model = IoC.Resolve<ICallLogModel>();
            var added = new List<List<ICallLogItem>>();
            int refreshes = 0;
            model.CallLogItemListAdded += items => { lock (added) { added.Add(items); } };
            model.OnRefreshCallHistory += () => refreshes++;
            Phone phone = stack.ConnectPhone();
            var historyRequests = new List<CallDataRequest>();
            phone.OnRequest += (code, payload) => { if (code.Value == (ushort)OpCodeValue.RequestCallHistory) { lock (historyRequests) { historyRequests.Add(Newtonsoft.Json.JsonConvert.DeserializeObject<CallDataRequest>(payload)); } } };

            // The whole history on the first connect; it is not counted as unread.
            DeviceStack.WaitUntil(() => added.Count == 1);
            Assert.Equal(1, refreshes);
            Assert.Equal(6, model.CallHistory.Count());
            Assert.Equal(
                new[] { "IncomingCall", "OutgoingCall", "MissedCall", "IncomingCall", "MissedCall", "OutgoingCall" },
                model.CallHistory.Select(c => c.Type.ToString()));
            ICallLogItem first = model.CallHistory.First();
            Assert.Equal(
                new object[] { "+15550100101", "1001r1", DeviceKey, TimeSpan.FromSeconds(125), DateTimeOffset.FromUnixTimeMilliseconds(1796001000000).LocalDateTime },
                new object[] { first.PhoneNumber, first.ContactId, first.DeviceKey, first.Duration, first.Timestamp });
            Assert.Equal(0u, model.UnreadCalls);

            // A call that ends brings a request for the calls after the newest one; the new incoming call is unread.
            // A reader part way through the history meanwhile reads on undisturbed.
            IEnumerator<ICallLogItem> reading = model.CallHistory.GetEnumerator();
            Assert.True(reading.MoveNext());
            phone.Execute("ring +15550100105");
            phone.Execute("hangup +15550100105");
            DeviceStack.WaitUntil(() => added.Count == 2);
            int read = 1;
            while (reading.MoveNext())
            {
                read++;
            }

            Assert.Equal(6, read);
            Assert.Equal(1796006000000UL, historyRequests.Single(r => !r.InitialRequest).AllCallsAfter);
            Assert.Equal("+15550100105", added[1].Single().PhoneNumber);
            Assert.Equal(1u, model.UnreadCalls);
            model.MarkCallHistoryRead();
            Assert.Equal(0u, model.UnreadCalls);

            // The same phone reconnecting (the stand-in starts again from its data file): no call is loaded twice.
            phone.Dispose();
            DeviceStack.WaitUntil(() => stack.Access.ReadyDevices.Count == 0);
            stack.ConnectPhone();
            DeviceStack.WaitUntil(() => added.Count == 3);
            Assert.Equal(2, refreshes);
            Assert.Empty(added[2]);
            Assert.Equal(7, model.CallHistory.Count());
            Assert.Equal(0u, model.UnreadCalls);
        }
    }

    [Fact]
    public void SettingsAreKeptAcrossInstancesAndSavingThePcNameAnnouncesIt()
    {
        var names = new List<string>();
        var first = new SettingsModel();
        first.OnServerNameChange += n => names.Add(n);
        Assert.Equal("default", first.GetSetting(SettingKey.PcName, "default"));

        first.SaveSettings(SettingKey.DisplaySmsNotifications, bool.FalseString);
        first.SaveSettings(SettingKey.PcName, "Study <&> \"PC\"");

        Assert.Equal(new[] { "Study <&> \"PC\"" }, names);
        var second = new SettingsModel();
        Assert.Equal("Study <&> \"PC\"", second.GetSetting(SettingKey.PcName, string.Empty));
        Assert.Equal(bool.FalseString, second.GetSetting(SettingKey.DisplaySmsNotifications, bool.TrueString));
    }

    [Fact]
    public void RunningWarningCountLoadsMissingBadAndNegativeValuesAsZero()
    {
        var settings = IoC.Resolve<ISettingsModel>();
        var model = new RunningWarningCountModel();
        Assert.Equal(0, model.LoadSettings());

        model.SaveSettings(2);
        Assert.Equal(2, new RunningWarningCountModel().LoadSettings());

        settings.SaveSettings(SettingKey.RunningWarningCount, "abc");
        Assert.Equal(0, model.LoadSettings());
        settings.SaveSettings(SettingKey.RunningWarningCount, "-3");
        Assert.Equal(0, model.LoadSettings());
    }

    [Fact]
    public void AutoStartWritesAndRemovesTheRunValueWithTheSilentSwitch()
    {
        // The run value names the entry assembly's exe (the test host's, when xunit runs the tests in its AppDomain).
        Assert.True(System.Reflection.Assembly.GetEntryAssembly() != null, "No entry assembly: run the tests with xunit's appDomain denied");
        // Named as AutoStartManager names it (Mono keeps unsaved values per key name).
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run\";
        Func<object> runValue = () =>
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                return key.GetValue("TelePortExtender");
            }
        };
        Registry.CurrentUser.CreateSubKey(RunKey).Close();
        object previous = runValue();
        try
        {
            IoC.RegisterType<IAutoStartManager, AutoStartManager>();
            IAutoStartManager manager = IoC.Resolve<IAutoStartManager>();
            manager.UpdateAutoStart(false);
            Assert.False(manager.IsAutoStartEnabled());

            manager.UpdateAutoStart(true);
            Assert.True(IoC.Resolve<IAutoStartManager>().IsAutoStartEnabled());
            Assert.EndsWith(".exe\" /s", (string)runValue());

            manager.UpdateAutoStart(false);
            Assert.Null(runValue());
            Assert.False(manager.IsAutoStartEnabled());
        }
        finally
        {
            if (previous != null)
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, true))
                {
                    key.SetValue("TelePortExtender", previous);
                }
            }
        }
    }

    [Fact]
    public void UpdateModelChecksTheFeedNamedInTheSettings()
    {
        var version = typeof(UpdateModel).Assembly.GetName().Version;
        Assert.NotEqual(new Version(0, 0, 0, 0), version);
        IUpdateModel model = this.ResolveUpdateModel();
        var changes = new List<UpdateStatus>();
        model.OnStatusChanged += s => { lock (changes) { changes.Add(s); } };

        // No feed yet: the check fails.
        Assert.Equal(SoftwareUpdateStatus.Error, Check(model));
        Assert.Equal(UpdateStatus.CheckError, model.UpdateStatus);
        Assert.Equal(UpdateStatus.Checking, changes.First());

        this.WriteFeed(version.ToString(), new byte[10], null, null);
        Assert.Equal(SoftwareUpdateStatus.UpToDate, Check(model));
        Assert.Equal(UpdateStatus.UpToDate, model.UpdateStatus);

        var newer = new Version(version.Major, version.Minor, version.Build, version.Revision + 1).ToString();
        this.WriteFeed(newer, new byte[10], null, null);
        Assert.Equal(SoftwareUpdateStatus.NewUpdateAvailable, Check(model));
        Assert.Equal(UpdateStatus.Available, model.UpdateStatus);
        Assert.Equal(newer, model.UpdateVersion);
    }

    [Fact]
    public void UpdateModelDownloadsThePackageWithProgressAndRejectsOneThatDiffersFromTheFeed()
    {
        var package = new byte[300 * 1024];
        new Random(5).NextBytes(package);
        string hash;
        using (var sha = SHA256.Create())
        {
            hash = BitConverter.ToString(sha.ComputeHash(package)).Replace("-", string.Empty);
        }

        IUpdateModel model = this.ResolveUpdateModel();
        string copy = Path.Combine(Path.GetTempPath(), "PhoneExtender.Update", "package.bin");
        try
        {
            this.WriteFeed("99.0", package, package.Length, hash);
            Assert.Equal(SoftwareUpdateStatus.NewUpdateAvailable, Check(model));
            List<UpdateStatusArgs> reports = Download(model);
            Assert.Equal(SoftwareUpdateStatus.ReadyToInstall, reports.Last().Status);
            Assert.Equal(100, reports.Last(r => r.Status == SoftwareUpdateStatus.Downloading).DownloadCompletionPercentage);
            Assert.Equal(UpdateStatus.ReadyToInstall, model.UpdateStatus);
            Assert.Equal(package, File.ReadAllBytes(copy));

            // The feed's hash (or size) does not match the package: the copy is rejected and nothing is installed.
            this.WriteFeed("99.0", package, package.Length, new string('0', 64));
            Assert.Equal(SoftwareUpdateStatus.InvalidPackage, Download(model).Last().Status);
            Assert.Equal(UpdateStatus.InvalidPackage, model.UpdateStatus);
            Assert.False(File.Exists(copy));
            Assert.False(model.BeginInstallUpdate());
        }
        finally
        {
            File.Delete(copy);
        }
    }

    private static IContactsModel ResolveContactsModel()
    {
        IoC.RegisterSingleton<IContactsModel, ContactsModel>();
        return IoC.Resolve<IContactsModel>();
    }

    private static SoftwareUpdateStatus Check(IUpdateModel model)
    {
        return Run(model, model.BeginPerformCheck, 1).Single().Status;
    }

    private static List<UpdateStatusArgs> Download(IUpdateModel model)
    {
        return Run(model, model.BeginDownloadUpdate, 0);
    }

    /// <summary>
    /// Starts an update operation and collects its reports until a final one (or count reports) arrived
    /// </summary>
    private static List<UpdateStatusArgs> Run(IUpdateModel model, Action start, int count)
    {
        var reports = new List<UpdateStatusArgs>();
        Action<UpdateStatusArgs> collect = e => { lock (reports) { reports.Add(e); } };
        model.OnStatusUpdate += collect;
        try
        {
            start();
            DeviceStack.WaitUntil(() => { lock (reports) { return count > 0 ? reports.Count >= count : reports.Any(r => r.Status != SoftwareUpdateStatus.Downloading); } });
            lock (reports)
            {
                return reports.ToList();
            }
        }
        finally
        {
            model.OnStatusUpdate -= collect;
        }
    }

    private IUpdateModel ResolveUpdateModel()
    {
        IoC.RegisterSingleton<IUpdateModel, UpdateModel>();
        return IoC.Resolve<IUpdateModel>();
    }

    /// <summary>
    /// Writes the package and the feed naming it (relative to the feed's folder) and names the feed in the settings
    /// </summary>
    private void WriteFeed(string version, byte[] package, long? size, string sha256)
    {
        File.WriteAllBytes(Path.Combine(this.folder, "package.bin"), package);
        var feed = new XElement("UpdateFeed", new XElement("Version", version), new XElement("Package", "package.bin"));
        if (size.HasValue)
        {
            feed.Add(new XElement("Size", size.Value));
        }

        if (sha256 != null)
        {
            feed.Add(new XElement("Sha256", sha256));
        }

        string path = Path.Combine(this.folder, "feed.xml");
        feed.Save(path);
        IoC.Resolve<ISettingsModel>().SaveSettings(SettingKey.UpdateFeed, path);
    }
}
