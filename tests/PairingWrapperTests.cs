using System;
using System.Collections.Concurrent;
using System.IO;
using Intel.ApplicationPairing;
using Xunit;

/// <summary>
/// The pairing wrapper's own public calls: the SDK version check and resolving a browsed instance.
/// </summary>
public class PairingWrapperTests
{
    [Fact]
    public void ScopedSdkInstance_AcceptsTheLibraryVersion_RejectsAnother_WithoutUninitializing()
    {
        using (new ScopedSdkInstance(1, 0))
        {
        }

        SdkInstance.Initialize();
        var e = Assert.Throws<IapStatusException>(() => new ScopedSdkInstance(2, 0));
        Assert.Equal(IapStatus.Incompatible, e.Status);

        // The rejected instance never initialized the SDK, so its finalizer must not uninitialize it:
        // the Initialize above still has its own Uninitialize to match.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        SdkInstance.Uninitialize();
    }

    [Fact]
    public void Resolver_ResolvesALiveInstance_AndRejectsOneThatVanished()
    {
        string dir = Path.Combine(Path.GetTempPath(), "wrapper-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("IAP_STANDIN_DIR", dir);
        try
        {
            using (new ScopedSdkInstance(1, 0))
            using (var resolver = new Resolver())
            {
                Storage.SetStore(Storage.CreateStore("PairingWrapperTests", string.Empty, string.Empty));
                var listener = new Listener(Storage.CreateIdentity(), Storage.CreateServiceDescription("wrappertest", string.Empty, 0, 1));
                listener.InstanceName = "resolve-me";
                listener.Start();

                var added = new BlockingCollection<ServiceInstance>();
                var browser = new Browser();
                browser.OnServiceAdded += (sender, args) => added.Add(args.ServiceInstance);
                browser.AddServiceType("wrappertest", Domains.Local);
                browser.Start();
                try
                {
                    ServiceInstance instance;
                    Assert.True(added.TryTake(out instance, 10000), "the listener was not browsed");
                    Assert.Equal("resolve-me", instance.InstanceName);

                    resolver.Resolve(instance);

                    listener.Stop();
                    Assert.Throws<IapStatusException>(() => resolver.Resolve(instance));
                }
                finally
                {
                    browser.Stop();
                    listener.Stop();
                }
            }
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
