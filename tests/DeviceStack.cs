// Test fixture: the device stack as App.xaml.cs joins it (DalriZoService, DeviceAccess, IoC), with the phone stand-in.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using AppsCommon.IoC;
using DalriZoCore;
using DeviceExtenderCore.DeviceAccess;
using DeviceExtenderCore.Helpers;
using DeviceExtenderCore.Interfaces;
using DeviceExtenderService.DeviceAccess;
using DeviceExtenderService.Interfaces;
using PhoneStandIn;
using Xunit;

/// <summary>
/// A DalriZoService with its SDK initialized in a temporary IAP_STANDIN_DIR, the DeviceAccess over it listening under a
/// unique PC name and registered in IoC as App.xaml.cs registers it, and optionally the phone stand-in connected to it.
/// </summary>
public sealed class DeviceStack : IDisposable
{
    private readonly List<Phone> phones = new List<Phone>();
    private string folder;

    private DeviceStack()
    {
    }

    public DalriZoService Service { get; private set; }

    public DeviceAccess Access { get; private set; }

    /// <summary>
    /// The phone connected by Start, null when connectPhone was false
    /// </summary>
    public Phone Phone { get; private set; }

    public string PcName { get; private set; }

    /// <summary>
    /// The phone stand-in's data file (copied beside the Phone assembly; else the one in stubs/Phone)
    /// </summary>
    internal static string PhoneDataFile
    {
        get
        {
            string beside = Path.Combine(Path.GetDirectoryName(typeof(Phone).Assembly.Location), "phone-data.json");
            if (File.Exists(beside))
            {
                return beside;
            }

            for (DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, "stubs", "Phone", "phone-data.json");
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            throw new FileNotFoundException("phone-data.json of the phone stand-in not found");
        }
    }

    public static DeviceStack Start(bool autoAccept = true, bool connectPhone = true)
    {
        DeviceStack stack = new DeviceStack();
        try
        {
            stack.Open(autoAccept);
            if (connectPhone)
            {
                stack.ConnectPhone();
            }
        }
        catch
        {
            stack.Dispose();
            throw;
        }

        return stack;
    }

    /// <summary>
    /// Starts a phone stand-in, connects it to this PC and waits until OnDeviceReady fired for it
    /// </summary>
    public Phone ConnectPhone()
    {
        Phone phone = new Phone(PhoneDataFile, TextWriter.Null);
        lock (this.phones)
        {
            this.phones.Add(phone);
        }

        int ready = 0;
        DeviceReadyHandler onReady = (connectionId, info) => Interlocked.Exchange(ref ready, 1);
        this.Access.OnDeviceReady += onReady;
        try
        {
            Assert.True(phone.Connect(this.PcName, 10000), "The phone stand-in did not connect to " + this.PcName);
            WaitUntil(() => ready == 1);
        }
        finally
        {
            this.Access.OnDeviceReady -= onReady;
        }

        if (this.Phone == null)
        {
            this.Phone = phone;
        }

        return phone;
    }

    /// <summary>
    /// Polls condition until it holds; fails the test when it does not within timeoutMs
    /// </summary>
    public static void WaitUntil(Func<bool> condition, int timeoutMs = 10000)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > timeoutMs)
            {
                Assert.True(condition(), "Condition not met within " + timeoutMs + " ms");
                return;
            }

            Thread.Sleep(20);
        }
    }

    public void Dispose()
    {
        lock (this.phones)
        {
            foreach (Phone phone in this.phones)
            {
                Try(phone.Dispose);
            }

            this.phones.Clear();
        }

        if (this.Access != null)
        {
            Try(this.Access.Close);
        }
        else if (this.Service != null)
        {
            Try(this.Service.Destroy);
        }

        if (this.folder != null)
        {
            Try(() => Directory.Delete(this.folder, true));
        }
    }

    private static void Try(Action action)
    {
        try
        {
            action();
        }
        catch (Exception)
        {
        }
    }

    private void Open(bool autoAccept)
    {
        string id = Guid.NewGuid().ToString("N").Substring(0, 8);
        this.folder = Path.Combine(Path.GetTempPath(), "devicestack-" + id);
        Directory.CreateDirectory(this.folder);
        Environment.SetEnvironmentVariable("IAP_STANDIN_DIR", this.folder);

        this.Service = new DalriZoService("teleportext", Path.Combine(this.folder, "server.config"));
        Assert.Equal(ServerStartStatus.Success, this.Service.SdkInitialize("IntelTeleportExtender"));

        IoC.RegisterSingleton<IThumbCache, ThumbCache>();

        this.Access = new DeviceAccess(this.Service);
        this.PcName = "TestPC-" + id;
        Assert.Equal(ServerStartStatus.Success, this.Access.Initialize(this.PcName));
        if (autoAccept)
        {
            this.Access.OnRequestingAuthorization += (connectionId, authToken) => this.Access.Accept(connectionId);
        }

        IoC.RegisterInstance<IReadyDeviceAccess>(this.Access);
        IoC.RegisterInstance<IDeviceAccess>(this.Access);
        IoC.RegisterInstance<IDeviceCalls>(this.Access);
        IoC.RegisterInstance<IDeviceMessaging>(this.Access);
        IoC.RegisterInstance<IDeviceServices>(this.Access);
        IoC.RegisterInstance<IDeviceContacts>(this.Access);
    }
}
