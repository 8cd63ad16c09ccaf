using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DalriZoCore;
using Xunit;

/// <summary>
/// DalriZoService (the PC side) and ClientBrowser (the phone side) paired over the pairing stand-in, in one process.
/// </summary>
public class PairingTests
{
    private const int Timeout = 10000;

    [Fact]
    public void ClientFindsRenamedServer_PairsWithSameToken_ExchangesPackets_AndServerDisconnects_ThenSeesItsTwin()
    {
        using (var rig = new Rig())
        {
            var client = rig.NewClient();
            string id = client.WaitForInstance(rig.Name);

            string newName = rig.Name + "-b";
            rig.Server.SetName(newName);
            Assert.Equal(id, client.WaitForInstance(newName, InstanceChangeType.Update));

            client.Browser.Pair(id);
            string connectionId = rig.WaitForAuthorization();
            Assert.Matches("^[0-9]{6}$", rig.Token);
            Assert.True(client.Paired.Wait(Timeout), "client saw no pairing token");
            Assert.Equal(rig.Token, client.Token);

            rig.Server.AcceptPairing(connectionId);
            Assert.True(rig.Connected.Wait(Timeout), "server side not connected");
            Assert.Equal(connectionId, rig.ConnectedId);
            Assert.True(client.Connected.Wait(Timeout), "client side not connected");

            // Over 8192 bytes (read in chunks) and multibyte UTF-8 (header counts bytes, not chars), both ways.
            string big = string.Concat(Enumerable.Range(0, 1500).Select(i => "pkt" + i + "ü€;"));
            string multi = "Grüße 😊 ☀️ 東京";
            Assert.True(Encoding.UTF8.GetByteCount(big) > 8192);
            client.Browser.SendPacket(new OpCodeBase(0x0010), big);
            client.Browser.SendPacket(new OpCodeBase(0x0201), multi);
            Assert.True(rig.Server.SendPacket(connectionId, new OpCodeBase(0x0075), big));
            Assert.True(rig.Server.SendPacket(connectionId, new OpCodeBase(0x0020), multi));

            Assert.Equal(Tuple.Create(connectionId, (ushort)0x0010, big), rig.NextPacket());
            Assert.Equal(Tuple.Create(connectionId, (ushort)0x0201, multi), rig.NextPacket());
            Assert.Equal(Tuple.Create((string)null, (ushort)0x0075, big), client.NextPacket());
            Assert.Equal(Tuple.Create((string)null, (ushort)0x0020, multi), client.NextPacket());

            rig.Server.Disconnect(connectionId);
            rig.WaitForDisconnect(connectionId);
            Assert.True(client.Disconnected.Wait(Timeout), "client not told of the disconnect");

            // A second server on the same settings advertises the same serviceId: the client still reports it.
            var twin = new DalriZoService("teleportext", rig.ConfigPath);
            try
            {
                Assert.Equal(ServerStartStatus.Success, twin.SdkInitialize("PairingTestsApp"));
                Assert.Equal(ServerStartStatus.Success, twin.Initialize(rig.Name + "-twin"));
                Assert.Equal(id, client.WaitForInstance(rig.Name + "-twin"));
            }
            finally
            {
                twin.Destroy();
            }
        }
    }

    [Fact]
    public void DenyPairing_FailsThePairing()
    {
        using (var rig = new Rig())
        {
            var client = rig.NewClient();
            client.Browser.Pair(client.WaitForInstance(rig.Name));
            string connectionId = rig.WaitForAuthorization();

            rig.Server.DenyPairing(connectionId);
            Assert.True(client.Disconnected.Wait(Timeout), "client not failed after DenyPairing");
            rig.WaitForDisconnect(connectionId);
            Assert.False(client.Connected.IsSet);
            Assert.False(rig.Connected.IsSet);
        }
    }

    [Fact]
    public void RememberedPairingReconnectsWithoutAsking_UntilClearStorage_AndDroppedClientIsReported()
    {
        using (var rig = new Rig())
        {
            var first = rig.NewClient();
            first.Browser.Pair(first.WaitForInstance(rig.Name));
            rig.Server.AcceptPairing(rig.WaitForAuthorization());
            Assert.True(first.Connected.Wait(Timeout), "first pairing not connected");
            Assert.True(rig.Connected.Wait(Timeout));
            string firstId = rig.ConnectedId;
            first.Close();
            rig.WaitForDisconnect(firstId);

            rig.Reset();
            var second = rig.NewClient();
            second.Browser.Pair(second.WaitForInstance(rig.Name));
            Assert.True(second.Connected.Wait(Timeout), "remembered pairing did not reconnect");
            Assert.True(rig.Connected.Wait(Timeout));
            Assert.False(rig.AuthorizationAsked.IsSet, "remembered pairing asked again");
            string secondId = rig.ConnectedId;
            Assert.NotEqual(firstId, secondId);
            second.Close();
            rig.WaitForDisconnect(secondId);

            Assert.True(rig.Server.ClearStorage());
            rig.Reset();
            var third = rig.NewClient();
            third.Browser.Pair(third.WaitForInstance(rig.Name));
            rig.WaitForAuthorization();
        }
    }

    /// <summary>
    /// A started DalriZoService under a unique name in its own IAP_STANDIN_DIR, recording its events
    /// </summary>
    private sealed class Rig : IDisposable
    {
        private readonly string dir;
        private readonly BlockingCollection<Tuple<string, ushort, string>> packets = new BlockingCollection<Tuple<string, ushort, string>>();
        private readonly ConcurrentBag<Client> clients = new ConcurrentBag<Client>();
        private readonly ConcurrentDictionary<string, bool> disconnected = new ConcurrentDictionary<string, bool>();

        public Rig()
        {
            this.dir = Path.Combine(Path.GetTempPath(), "pairing-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(this.dir);
            Environment.SetEnvironmentVariable("IAP_STANDIN_DIR", this.dir);

            this.Name = "pc-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            this.Server = new DalriZoService("teleportext", this.ConfigPath);
            this.Server.OnDeviceRequestingAuthorization += (id, token) =>
            {
                this.AuthorizationId = id;
                this.Token = token;
                this.AuthorizationAsked.Set();
            };
            this.Server.OnDeviceConnected += id => { this.ConnectedId = id; this.Connected.Set(); };
            this.Server.OnDeviceDisconnected += id => this.disconnected[id] = true;
            this.Server.OnPacketReceived += (id, code, payload) => this.packets.Add(Tuple.Create(id, code.Value, payload));
            Assert.Equal(ServerStartStatus.Success, this.Server.SdkInitialize("PairingTestsApp"));
            Assert.Equal(ServerStartStatus.Success, this.Server.Initialize(this.Name));
        }

        public DalriZoService Server { get; }

        public string ConfigPath => Path.Combine(this.dir, "server.config");

        public string Name { get; }

        public string Token { get; private set; }

        public string AuthorizationId { get; private set; }

        public string ConnectedId { get; private set; }

        public ManualResetEventSlim AuthorizationAsked { get; } = new ManualResetEventSlim();

        public ManualResetEventSlim Connected { get; } = new ManualResetEventSlim();

        public string WaitForAuthorization()
        {
            Assert.True(this.AuthorizationAsked.Wait(Timeout), "no OnDeviceRequestingAuthorization");
            return this.AuthorizationId;
        }

        public Tuple<string, ushort, string> NextPacket()
        {
            Tuple<string, ushort, string> packet;
            Assert.True(this.packets.TryTake(out packet, Timeout), "no packet at the server");
            return packet;
        }

        public void Reset()
        {
            this.AuthorizationAsked.Reset();
            this.Connected.Reset();
        }

        public void WaitForDisconnect(string connectionId)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(Timeout);
            while (!this.disconnected.ContainsKey(connectionId))
            {
                Assert.True(DateTime.UtcNow < deadline, "no OnDeviceDisconnected for " + connectionId);
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// A browsing ClientBrowser; all clients of a rig share one config, hence one identity
        /// </summary>
        public Client NewClient()
        {
            var client = new Client(Path.Combine(this.dir, "client.config"));
            this.clients.Add(client);
            return client;
        }

        public void Dispose()
        {
            foreach (Client client in this.clients)
            {
                client.Close();
            }

            this.Server.Destroy();
            try
            {
                Directory.Delete(this.dir, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// A ClientBrowser used as the phone uses it: PairingAllow once the token is shown
    /// </summary>
    private sealed class Client
    {
        private readonly BlockingCollection<Tuple<InstanceChangeType, string, string>> instances = new BlockingCollection<Tuple<InstanceChangeType, string, string>>();
        private readonly BlockingCollection<Tuple<string, ushort, string>> packets = new BlockingCollection<Tuple<string, ushort, string>>();
        private bool closed;

        public Client(string configPath)
        {
            this.Browser = new ClientBrowser();
            this.Browser.OnNotifyInstanceChanged += (type, id, name) => this.instances.Add(Tuple.Create(type, id, name));
            this.Browser.OnPairRequest += (id, token) =>
            {
                this.Token = token;
                this.Paired.Set();
                ThreadPool.QueueUserWorkItem(x => this.Browser.PairingAllow());
            };
            this.Browser.OnClientConnected += () => this.Connected.Set();
            this.Browser.OnClientDisconnected += () => this.Disconnected.Set();
            this.Browser.OnNewPacket += (code, payload) => this.packets.Add(Tuple.Create((string)null, code.Value, payload));
            this.Browser.Initialize("teleportext", configPath);
        }

        public ClientBrowser Browser { get; }

        public string Token { get; private set; }

        public ManualResetEventSlim Paired { get; } = new ManualResetEventSlim();

        public ManualResetEventSlim Connected { get; } = new ManualResetEventSlim();

        public ManualResetEventSlim Disconnected { get; } = new ManualResetEventSlim();

        /// <summary>
        /// Waits for the instance advertised under name (added, or renamed to it) and returns its id
        /// </summary>
        public string WaitForInstance(string name, InstanceChangeType type = InstanceChangeType.Add)
        {
            Tuple<InstanceChangeType, string, string> change;
            while (this.instances.TryTake(out change, Timeout))
            {
                if (change.Item1 == type && change.Item3 == name)
                {
                    return change.Item2;
                }
            }

            throw new Xunit.Sdk.XunitException("instance \"" + name + "\" not seen (" + type + ")");
        }

        public Tuple<string, ushort, string> NextPacket()
        {
            Tuple<string, ushort, string> packet;
            Assert.True(this.packets.TryTake(out packet, Timeout), "no packet at the client");
            return packet;
        }

        public void Close()
        {
            if (!this.closed)
            {
                this.closed = true;
                this.Browser.Close();
            }
        }
    }
}
