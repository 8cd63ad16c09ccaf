/*
 * Finds services of one type on the local domain through the pairing library's Browser and keeps
 * each discovered instance keyed by its serviceId attribute. Pair wraps the chosen instance in a
 * ClientConnection and re-raises that connection's events to this class's own subscribers.
 * Initialize must run first: it loads the settings, makes sure a store and identity exist, then
 * starts browsing. Pair must then come before PairingAllow, TryPasscode or SendPacket, which all
 * forward to that connection.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using Intel.ApplicationPairing;
using AppsCommon.Logging;

namespace DalriZoCore
{
    public class ClientBrowser : IClientBrowser
    {
        /// <summary>
        /// Every event starts with an empty handler, so the wrappers below can raise it without a
        /// null check even when nobody has subscribed.
        /// </summary>
        public event NotifyInstanceChanged OnNotifyInstanceChanged = (e, p, x) => { };

        public event PairRequestHandler OnPairRequest = (e,p) => { };

        public event Action OnClientConnected = () => { };

        public event Action OnClientDisconnected = () => { };

        public event NewPacketHandler OnNewPacket = (e, p) => { };

        public event Action OnEnterPin = () => { };

        public void Initialize(String serviceId, string configPath)
        {
            // The settings are loaded first because InitializeStorage reads and writes the store
            // and identity monikers through them.
            config = new ClientConfig(configPath);
            // Without a valid store and identity nothing is browsed, so Pair is never reached.
            if (!this.InitializeStorage())
            {
                return;
            }

            // All handlers are attached before Start, so instances found as soon as browsing
            // begins are recorded.
            browser = new Browser();
            browser.OnError += this.OnBrowserError;
            browser.OnServiceAdded += this.OnInstanceAdd;
            browser.OnServiceRemoved += this.OnInstanceRemove;
            browser.OnServiceUpdated += this.OnInstanceUpdate;

            browser.AddServiceType(serviceId, Domains.Local);
            browser.Start();
        }

        public void Close()
        {
            // Both checks let Close be called before Pair or Initialize has run.
            if (clientConnection != null)
            {
                clientConnection.Close();
            }

            if (browser != null)
            {
               browser.Stop();
            }
        }

        public void SendPacket(DalriZoCore.OpCodeBase code, string payload)
        {
            // Pair must have created clientConnection before this is called.
            clientConnection.SendPacket(code, payload);
        }

        /// <summary>
        /// OnInstanceAdd fills this, OnInstanceRemove trims it and Pair reads it. The key is the
        /// instance's serviceId attribute, the same value subscribers receive as the id.
        /// </summary>
        Dictionary<string, Intel.ApplicationPairing.ServiceInstance> serviceInstances = new Dictionary<string, Intel.ApplicationPairing.ServiceInstance>();
        EventWaitHandle closeEvent = new EventWaitHandle(false, EventResetMode.ManualReset);

        public void Pair(String id)
        {
            // The indexer throws KeyNotFoundException when the id is not currently listed, for
            // instance after its service was removed.
            Intel.ApplicationPairing.ServiceInstance instance = serviceInstances[id];
            // A connection from an earlier Pair is detached and closed, so its events stop.
            if (clientConnection != null)
            {
                clientConnection.OnNewPacket -= ClientConnection_OnNewPacket;
                clientConnection.OnPairRequest -= ClientConnection_OnPairRequest;
                clientConnection.OnClientConnected -= ClientConnection_OnClientConnected;
                clientConnection.OnClientDisconnected -= ClientConnection_OnClientDisconnected;
                clientConnection.OnEnterPin -= ClientConnection_OnEnterPin;
                clientConnection.Close();
            }
            // The connection uses the identity moniker that InitializeStorage made sure exists.
            clientConnection = new ClientConnection(config.IdentityMoniker, instance);
            clientConnection.OnNewPacket += ClientConnection_OnNewPacket;
            clientConnection.OnPairRequest += ClientConnection_OnPairRequest;
            clientConnection.OnClientConnected += ClientConnection_OnClientConnected;
            clientConnection.OnClientDisconnected += ClientConnection_OnClientDisconnected;
            clientConnection.OnEnterPin += ClientConnection_OnEnterPin;
        }

        public void PairingAllow()
        {
            clientConnection.PairingAllow();
        }

        public void TryPasscode(String pin)
        {
            clientConnection.TryPasscode(pin);
        }

        private void ClientConnection_OnClientDisconnected()
        {
            this.OnClientDisconnected();
        }

        private void ClientConnection_OnClientConnected()
        {
            this.OnClientConnected();
        }

        private void ClientConnection_OnPairRequest(String clientId, String authToken)
        {
            this.OnPairRequest(clientId, authToken);
        }

        private void ClientConnection_OnEnterPin()
        {
            this.OnEnterPin();
        }

        /// <summary>
        /// The clientId is dropped; subscribers receive only the opcode and payload.
        /// </summary>
        private void ClientConnection_OnNewPacket(String clientId, DalriZoCore.OpCodeBase packetType, string payload)
        {
            this.OnNewPacket(packetType, payload);
        }

        ClientConfig config;

        Browser browser;

        ClientConnection clientConnection;

        /// <summary>
        /// Returns true once a valid store is current and a valid identity exists, creating and
        /// saving either one when it is missing. Any exception is logged and turned into false.
        /// </summary>
        bool InitializeStorage()
        {
            try
            {
                // Create the store if it doesn't exist
                if (!Storage.IsValidStore(config.StoreMoniker))
                {
                    // We have not created a store before (check the storage).
                    // Create a new one.
                    Guid storeMoniker = Storage.CreateStore("PhoneExtenderClient", String.Empty, String.Empty);

                    // Save it so we don't delete our own store
                    config.StoreMoniker = storeMoniker;
                }
                // The store is made current on every run, whether it was just created or read from
                // the settings, before the identity is checked.
                Storage.SetStore(config.StoreMoniker); // Set the current store

                // Create an Identity
                if (!Storage.IsValidIdentity(config.IdentityMoniker))
                {
                    config.IdentityMoniker = Storage.CreateIdentity();
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Exception creating storage");
                Trace.WriteLine(ex);
                return false;
            }
        }

        void NotifyInstanceChanged(InstanceChangeType changeType, ServiceInstance svc)
        {
            this.OnNotifyInstanceChanged(changeType, svc["serviceId"], svc.InstanceName);
        }

        #region Notification wrappers
        void OnInstanceUpdate(object sender, BrowserEventArgs e)
        {
            this.NotifyInstanceChanged(InstanceChangeType.Update, e.ServiceInstance);
        }

        void OnInstanceRemove(object sender, BrowserEventArgs e)
        {
            // Dictionary.Remove returns false rather than throwing when the serviceId was never
            // added.
            serviceInstances.Remove(e.ServiceInstance["serviceId"]);
            this.NotifyInstanceChanged(InstanceChangeType.Remove, e.ServiceInstance);
        }

        void OnBrowserError(object sender, BrowserEventArgs e)
        {
            this.NotifyInstanceChanged(InstanceChangeType.Remove, e.ServiceInstance);
        }

        void OnInstanceAdd(object sender, BrowserEventArgs e)
        {
            // An instance reported again under a serviceId already held replaces the earlier one.
            serviceInstances[e.ServiceInstance["serviceId"]] = e.ServiceInstance;
            this.NotifyInstanceChanged(InstanceChangeType.Add, e.ServiceInstance);
        }
        #endregion Notification wrappers
    }
}
