/*
 * Wraps one pairing-library connection. A constructor builds the Connection, and Initialize hooks
 * its events, offers visual pairing and starts Pair. The library then calls back through the
 * authorization listener and the connected, error and progress handlers. Those callbacks become
 * this class's events (OnPairRequest, OnEnterPin, OnPairingFailed), and the UI answers through
 * Accept, Deny, CancelAuthentication, PairingAllow or TryPasscode. Once the connection completes,
 * the stream is fetched and a dedicated read thread parses length-prefixed packets and raises
 * OnNewPacket, while SendPacket writes the same framing under a lock. Close detaches the listener,
 * closes the connection, waits briefly for the read thread and nulls the connection.
 */
namespace DalriZoCore
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;

    using AppsCommon.Logging;
    using Intel.ApplicationPairing;

    /// <summary>
    /// Base class for the opposite side of a connection from the server view
    /// </summary>
    public class ClientConnection
    {
        /// <summary>
        /// Encapsulated connection object used
        /// </summary>
        private Connection connection;

        /// <summary>
        /// IAP Data Stream
        /// </summary>
        private DataStream dataStream;

        /// <summary>
        /// Instance of read thread
        /// </summary>
        private Thread readThread;

        /// <summary>
        /// IAP Authorization listener
        /// </summary>
        private AuthorizationListener authListener;

        /// <summary>
        /// Lock object used in send packet for thread safety
        /// </summary>
        private object dataStreamLock = new object();
        
        /// <summary>
        /// Event for when we enter a pin
        /// </summary>
        public event Action OnEnterPin = delegate
        {
        };
        
        /// <summary>
        /// Event for when there is a login visual pending. Passes along pin
        /// </summary>
        public event ClientPairHandler OnPairRequest = delegate
        { 
        };
        
        /// <summary>
        /// Event for when the client connects
        /// </summary>
        public event Action OnClientConnected = delegate
        {
        };

        /// <summary>
        /// Event for when the client disconnects
        /// </summary>
        public event Action OnClientDisconnected = delegate
        {
        };

        /// <summary>
        /// Event for when the pairing fails
        /// </summary>
        public event Action OnPairingFailed = delegate
        {
        };

        /// <summary>
        /// Event for when a new packet has been recieved from the client
        /// </summary>
        public event ClientNewPacketHandler OnNewPacket = delegate
        {
        };

        /// <summary>
        /// Gets a value indicating whether the connection is waiting on an authentication method
        /// </summary>
        public bool IsPendingAuthentication
        {
            // Becomes true when the library asks for authorization and false once the connection
            // completes; nothing else in this class changes it, so it stays true after a failed or
            // cancelled pairing.
            get;
            private set;
        }

        /// <summary>
        /// Gets the handle id of the connection
        /// </summary>
        public IntPtr HandleId { get; private set; }

        /// <summary>
        /// Gets the generated id for the connection
        /// </summary>
        public string GeneratedId { get; private set; }

        /// <summary>
        /// Default constructor
        /// </summary>
        public ClientConnection()
        {
        }

        /// <summary>
        /// Creates a new ClientConnection, this side should be the server side initaliter, so that it binds 
        /// to a local port.
        /// </summary>
        /// <param name="identity">Indentity moniker of the connection</param>
        /// <param name="serviceInstance">Service instance used to connect n the connection</param>
        public ClientConnection(Guid identity, ServiceInstance serviceInstance)
        {
            Log.LogInformation("Client connection created with identity: " + identity);
            try
            {
                // A fresh GeneratedId per instance tags every log line and is the id handed to
                // OnPairRequest and OnNewPacket subscribers, so listeners can tell connections
                // apart.
                this.GeneratedId = Guid.NewGuid().ToString();
                this.connection = new Connection(identity, serviceInstance);
                Log.LogInformation("New client connection uses generated id of: " + this.GeneratedId);

                // Initialize ends by calling Pair, so pairing is already under way when the
                // constructor returns.
                this.Initialize(false);
            }
            catch (Exception e)
            {
                // Any failure, whether from the Connection constructor, Initialize or Pair, is
                // logged and rethrown unchanged, so the caller never receives a half-built object;
                // a connection already created is closed first.
                Log.LogError(e);
                this.Close();
                throw;
            }
        }

        /// <summary>
        /// Creates a new ClientConnection, this side should be the client side initaliter
        /// </summary>
        /// <param name="handle">Connection handle to use</param>
        public ClientConnection(ConnectionHandle handle)
        {
            Log.LogInformation("Client connection created from ConnectionHandle");

            // Unlike the other constructor, exceptions here propagate without being logged.
            this.connection = new Connection(handle);
            this.GeneratedId = Guid.NewGuid().ToString();
            Log.LogInformation("New client connection uses generated connection id of: " + this.GeneratedId);

            try
            {
                this.Initialize(true);
            }
            catch
            {
                // the connection created above is closed before the exception propagates
                this.Close();
                throw;
            }
        }

        /// <summary>
        /// Close the connection
        /// </summary>
        public void Close()
        {
            // Locking on the instance serialises concurrent Close calls; a second caller finds
            // connection already null and returns without work.
            lock (this)
            {
                Log.LogInformation("ClientConnection Close called: " + this.GeneratedId);

                if (this.connection != null)
                {
                    // Detaching the listener before closing means the connection no longer holds
                    // authorization callbacks into this object during teardown.
                    this.connection.SetAuthorizationListener(null);

                    Log.LogInformation("Closing WC Connection: " + this.GeneratedId);

                    this.connection.Close();

                    Log.LogInformation("WC Connection close completed: " + this.GeneratedId);

                    if (this.readThread != null)
                    {
                        Log.LogInformation("Waiting for readthread on connection to join: " + this.GeneratedId);
                        // Join waits at most 1000 ms for BlockingRead to return; if it has not,
                        // the thread is aborted, which surfaces in BlockingRead's catch as a
                        // logged exception and a queued OnClientDisconnected.
                        if (!this.readThread.Join(1000))
                        {
                            Log.LogError("Unable to join read thread in a timely manner. aborting it: " + this.GeneratedId);
                            this.readThread.Abort();
                            Log.LogError("Done aborting read thread: " + this.GeneratedId);
                        }

                        Log.LogInformation("Read thread joined successfully: " + this.GeneratedId);
                    }

                    // Nulling the connection makes a repeated Close, and later Accept, Deny or
                    // CancelAuthentication calls, do nothing.
                    this.connection = null;
                }
            }
        }

        /// <summary>
        /// Accept the authorization method that is currently allowed
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.Runtime.InteropServices.SafeHandle.DangerousGetHandle", Justification = "Required by API")]
        public void Accept()
        {
            Log.LogInformation("Accept called on connection");

            if (this.connection != null)
            {
                // Both the command object and the handle are checked because Allow needs the raw
                // handle value taken from ConnectionHandle.
                if (this.connection.AuthorizationCommands != null && this.connection.ConnectionHandle != null)
                {
                    // Allow runs on a pool thread, so Accept returns at once; unlike Deny and
                    // CancelAuthentication it leaves the listener attached, and
                    // Connection_OnConnectionComplete detaches it later.
                    ThreadPool.QueueUserWorkItem(x =>
                        this.connection.AuthorizationCommands.Allow(this.connection.ConnectionHandle.DangerousGetHandle()));
                }
                else
                {
                    Log.LogError("Authorization command object or connection handle was null - accept operation canceled.");
                }
            }
        }
        
        /// <summary>
        /// Deny the the server any authorization method
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.Runtime.InteropServices.SafeHandle.DangerousGetHandle", Justification = "Required by API")]
        public void Deny()
        {
            Log.LogInformation("Deny called on connection");

            if (this.connection != null)
            {
                if (this.connection.AuthorizationCommands != null && this.connection.ConnectionHandle != null)
                {
                    Log.LogInformation("sending deny to sdk");
                    // Deny runs synchronously on the caller's thread, and the listener is then
                    // detached so no further authorization callbacks are routed into this object.
                    this.connection.AuthorizationCommands.Deny(this.connection.ConnectionHandle.DangerousGetHandle());
                    this.connection.SetAuthorizationListener(null);
                }
                else
                {
                    Log.LogError("Authorizaton command object, or connection handle was null, not performing deny");
                }
            }
        }

        /// <summary>
        /// Cancel our current authentication method
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.Runtime.InteropServices.SafeHandle.DangerousGetHandle", Justification = "Required by API")]
        public void CancelAuthentication()
        {
            Log.LogInformation("Cancel authentication called");

            if (this.connection != null)
            {
                if (this.connection.AuthorizationCommands != null && this.connection.ConnectionHandle != null)
                {
                    Log.LogInformation("sending cancel auth request to sdk");
                    // Same sequence as Deny but with Cancel, again detaching the listener
                    // afterwards.
                    this.connection.AuthorizationCommands.Cancel(this.connection.ConnectionHandle.DangerousGetHandle());
                    this.connection.SetAuthorizationListener(null);
                }
                else
                {
                    Log.LogError("Authorizaton command object, or connection handle was null, not performing deny");
                }
            }
        }

        /// <summary>
        /// Call the allow function from the IAP Data
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.Runtime.InteropServices.SafeHandle.DangerousGetHandle", Justification = "SDK Issue")]
        public void PairingAllow()
        {
            // No null checks here, so this must only be called while connection is set (after a
            // parameterised constructor and before Close), or it throws NullReferenceException;
            // unlike Accept it runs synchronously.
            this.connection.AuthorizationCommands.Allow(this.connection.ConnectionHandle.DangerousGetHandle());
        }

        /// <summary>
        /// Try a passcode which a user entered when a login visual was pending
        /// </summary>
        /// <param name="pin">The recieved pin</param>
        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.Runtime.InteropServices.SafeHandle.DangerousGetHandle", Justification = "SDK Issue")]
        public void TryPasscode(string pin)
        {
            Log.LogInformation("ClientConnection:TryPasscode invoked");
            // Answers OnEnterPin: the pin goes to the library as typed, with the raw handle, on
            // the caller's thread; like PairingAllow it assumes the connection has not been
            // closed.
            this.connection.AuthorizationCommands.TryPasscode(
                this.connection.ConnectionHandle.DangerousGetHandle(),
                pin);
        }

        /// <summary>
        /// Sends a new packet over the data stream
        /// </summary>
        /// <param name="code">OPCode for the packet</param>
        /// <param name="payload">payload data</param>
        /// <returns>Returns a value indicating success or failure to write to the data stream</returns>
        public bool SendPacket(OpCodeBase code, String payload)
        {
            try
            {
                // The payload is encoded first because the header carries its byte count, not its
                // character count: "héllo" is 5 characters but 6 UTF-8 bytes, so Length is 6.
                byte[] buffer = Encoding.UTF8.GetBytes(payload);
                // Sent packets always carry Version 1; BlockingRead uses only the opcode and
                // Length of received headers.
                PacketHeader packet = new PacketHeader() { Version = 1, PacketOpcode = code.Value, Length = (uint)buffer.Length};
                
                // The lock keeps one packet's header and body adjacent on the stream when several
                // threads send at once; otherwise two packets could interleave and the reader
                // would take body bytes as a header.
                lock (this.dataStreamLock)
                {
                    this.dataStream.Write(packet.GetBytes());
                    // An empty payload sends only the header with Length 0, which BlockingRead
                    // turns back into an empty string.
                    if (buffer.Length > 0)
                    {
                        this.dataStream.Write(buffer);
                    }

                    this.dataStream.Flush();
                }
                
                return true;
            }
            catch (Exception e)
            {
                // A write failure, or a null dataStream before the connection has completed, is
                // logged with the payload's byte size and reported as false instead of being
                // thrown.
                Log.LogError(e, "Exception sending packet: " + code + " Payload: " + Encoding.UTF8.GetByteCount(payload) + " bytes");
            }
            
            return false;
        }

        /// <summary>
        /// Called during the constructors, initalizes the ClientConnection, above for an explaination of
        /// the serverMode paramater
        /// </summary>
        /// <param name="server">Whether or not it is server mode intilization</param>
        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.Runtime.InteropServices.SafeHandle.DangerousGetHandle", Justification = "SDK Requirement")]
        private void Initialize(bool server)
        {
            PairingMethod[] methods = null;
            if (server)
            {
                methods = new PairingMethod[] { PairingMethod.Visual };
            }
            else
            {
                methods = new PairingMethod[] { PairingMethod.Visual };
            }

            // HandleId captures the raw handle value once, before pairing, so it remains readable
            // after Close nulls the connection.
            this.HandleId = this.connection.ConnectionHandle.DangerousGetHandle();
            // Pairing methods are set before Pair is called; both branches above offer only the
            // visual method.
            this.connection.SetPairingMethods(methods);

            // All handlers are attached before Pair, so every connection event raised during
            // pairing has a handler.
            this.connection.OnAuthorizationRequired += new EventHandler<EventArgs>(Connection_OnAuthorizationRequired);
            this.connection.OnConnected += new EventHandler<ConnectionStatusEventArgs>(Connection_OnConnectionComplete);
            this.connection.OnError += new EventHandler<ConnectionStatusEventArgs>(Connection_OnConnectionError);
            this.connection.OnProgress += new EventHandler<ConnectionProgressEventArgs>(Connection_OnConnectionProgress);

            // From here the lifecycle continues in the handlers: authorization required, then
            // either connected or error.
            this.connection.Pair();
        }

        /// <summary>
        /// Read thread used for listening for incoming packets
        /// </summary>
        private void BlockingRead()
        {
            try
            {
                // Each pass reads one whole packet, header then body, and the loop ends only by
                // returning on a zero-byte read or by an exception.
                while (true)
                {
                    byte[] headerbuffer = new byte[PacketHeader.HeaderLength];
                    // Read waits for all 7 bytes, however they arrive, and returns fewer only when
                    // the stream ends first; a short header is therefore treated as the end of the
                    // stream, never parsed.
                    int headerBytesRead = this.dataStream.Read(headerbuffer);

                    if (headerbuffer == null || headerBytesRead < headerbuffer.Length)
                    {
                        Log.LogError("Blocking read for connection has returned empty buffer for client: " + this.GeneratedId);
                        // Disconnect is raised on a pool thread rather than here, so a handler
                        // that calls Close does not make Close join the thread it is running on.
                        ThreadPool.QueueUserWorkItem(e => this.OnClientDisconnected());
                        return;
                    }
                    else
                    {
                        // ToPacketHeader turns the raw bytes into the opcode and the payload
                        // Length that drives the body loop below.
                        PacketHeader header = PacketHeader.ToPacketHeader(headerbuffer);
                        Log.LogInformation(string.Format("Received raw packet header from server, opcode: {0} length: {1}", header.PacketOpcode, header.Length));
                        
                        string payload = string.Empty;
                        if (header.Length > 0)
                        {
                            uint receivedBytes = 0;
                            // The chunk buffer is capped at 8192 bytes so a large Length does not
                            // allocate one array of that size up front; smaller payloads get an
                            // exact-size buffer.
                            byte[] chunkBuffer = new byte[Math.Min(header.Length, 8192u)];

                            using (MemoryStream payloadStream = new MemoryStream())
                            {
                                while (receivedBytes < header.Length)
                                {
                                    // Each read asks for no more than the bytes still owed, so the
                                    // body never consumes bytes of the next header; for Length
                                    // 20000 the requests are 8192, 8192, then 3616.
                                    int toRead = (int)Math.Min((uint)chunkBuffer.Length, header.Length - receivedBytes);
                                    // Read may return fewer bytes than requested, so
                                    // receivedBytes, not the number of reads, decides when the
                                    // body is complete.
                                    uint read = (uint)this.dataStream.Read(chunkBuffer, 0, toRead);
                                    // A zero-byte read mid-body means the stream ended inside a
                                    // packet; the partial payload is dropped and a disconnect is
                                    // reported.
                                    if (read == 0)
                                    {
                                        Log.LogError("Blocking read for connection body has returned empty buffer for client: " + this.GeneratedId);
                                        ThreadPool.QueueUserWorkItem(e => this.OnClientDisconnected());
                                        return;
                                    }
                                    else
                                    {
                                        payloadStream.Write(chunkBuffer, 0, (int)read);
                                        receivedBytes += read;
                                    }
                                }

                                // Decoding once after the whole body is buffered keeps a
                                // multi-byte character split across two chunks intact; GetBuffer
                                // is bounded by Length because its array can be larger than the
                                // data written.
                                payload = Encoding.UTF8.GetString(payloadStream.GetBuffer(), 0, (int)payloadStream.Length);
                            }
                            if (!string.IsNullOrEmpty(payload))
                            {
                                Log.LogInformation("Recevied payload from client, length: " + payload.Length);
                            }
                        }

                        Log.LogInformation("Firing OnNewPacket event from background thread for opcode: " + header.PacketOpcode);
                        // OnNewPacket runs synchronously on the read thread, so no further packet
                        // is read until every handler returns; a handler that calls Close from
                        // here waits out the 1000 ms join and then aborts its own thread.
                        this.OnNewPacket(this.GeneratedId, new OpCodeBase(header.PacketOpcode), payload);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including the abort from Close, ends the loop and reports a
                // disconnect on a pool thread.
                Log.LogError(e, "Exception on read thread: " + this.GeneratedId);
                ThreadPool.QueueUserWorkItem(x => this.OnClientDisconnected());
            }
        }

        /// <summary>
        /// On connection progress handler
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">Event args contain useful information on progress</param>
        private void Connection_OnConnectionProgress(object sender, ConnectionProgressEventArgs e)
        {
            Log.LogInformation("Connection Progress: " + e.Status);
        }

        /// <summary>
        /// On connection errpr handler
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">Event args contain useful information on progress</param>
        private void Connection_OnConnectionError(object sender, ConnectionStatusEventArgs e)
        {
            Log.LogError("Connection error: " + e.Error + " : " + e.Status);
            // A connection error is reported as a disconnect synchronously on whatever thread
            // raised OnError, unlike the pool-thread raise in BlockingRead.
            this.OnClientDisconnected();
            if (this.connection != null)
            {
                try
                {
                    // Only IapStatusException from detaching the listener is caught here; the
                    // connection is not closed, which is left to Close.
                    this.connection.SetAuthorizationListener(null);
                }
                catch (IapStatusException x)
                {
                    Log.LogError(x, "IAP Status Exception occurred");
                }
            }
        }

        /// <summary>
        /// On connection complete handler
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">Event args contain useful information on progress</param>
        private void Connection_OnConnectionComplete(object sender, EventArgs e)
        {
            Log.LogInformation("Connection complete: " + this.GeneratedId);

            // Authentication is over once the connection completes.
            this.IsPendingAuthentication = false;

            // The listener is not needed after connecting and is detached before the stream is
            // taken.
            this.connection.SetAuthorizationListener(null);
            // The stream must be assigned before the read thread starts, since BlockingRead uses
            // dataStream at once; from here on SendPacket can also succeed.
            this.dataStream = this.connection.GetStream();
            // IsBackground is left false, so this counts as a foreground thread until BlockingRead
            // returns.
            this.readThread = new Thread(this.BlockingRead);
            Log.LogInformation("Calling start on read thread: " + this.GeneratedId);
            this.readThread.Start();
            Log.LogInformation("Done Calling start on read thread: " + this.GeneratedId);

            // Subscribers hear of the connection only after the read thread is running, so
            // OnNewPacket can fire before OnClientConnected handlers have run.
            this.OnClientConnected();
        }

        /// <summary>
        /// On Authorization required handler
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">Event args contain useful information on progress</param>
        private void Connection_OnAuthorizationRequired(object sender, EventArgs e)
        {
            Log.LogInformation("OnAuthorizationRequired fired");

            this.IsPendingAuthentication = true;
            // A new listener is built on each authorization request and kept in authListener, so
            // it and its delegates stay referenced while the connection holds them.
            this.authListener = new AuthorizationListener();

            // Every callback slot is filled, including ones that only log, so each authorization
            // state the listener reports has a handler here.
            this.authListener.OnPasscodeDisplayPending = new OnPasscodeDisplayPendingT(this.OnPasscodeDisplayPendingT);
            this.authListener.OnPasscodeDisplay = new OnPasscodeDisplayT(this.OnPasscodeDisplayT); 
            this.authListener.OnLogin = new OnLoginT(this.OnLoginT);
            this.authListener.OnVisual = new OnVisualT(this.OnVisualT);
            this.authListener.OnVisualPending = new OnVisualPendingT(this.OnVisualPendingT);
            this.authListener.OnFailed = new OnFailedT(this.OnFailedT);
            this.authListener.OnSuccess = new OnSuccessT(this.OnSuccessT);
            this.authListener.OnCanceled = new OnCanceledT(this.OnCancelledT);
            this.authListener.OnPasscodeEntry = new OnPasscodeEntryT(this.OnPasscodeEntryT);
            this.authListener.OnPasscodeEntryPending = new OnPasscodeEntryPendingT(this.OnPasscodeEntryPendingT);
            this.authListener.OnDenied = new OnDeniedT(this.OnDeniedT);

            // Attaching the listener last means it is fully wired before the connection can call
            // into it.
            this.connection.SetAuthorizationListener(this.authListener);
        }
        
        /// <summary>
        /// Called when we recead a visual
        /// </summary>
        /// <param name="data">data parameter</param>
        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.Runtime.InteropServices.SafeHandle.DangerousGetHandle", Justification = "SDK Requirement")]
        private void OnVisualT(string data) 
        {
            Log.LogInformation("OnVisualT called");
            // The visual data is forwarded unchanged, tagged with GeneratedId, for subscribers to
            // show.
            this.OnPairRequest(this.GeneratedId, data);
        }

        /// <summary>
        /// Called when we recieve the passcode while it is pending
        /// </summary>
        /// <param name="passcode">recieved passcode</param>
        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.Runtime.InteropServices.SafeHandle.DangerousGetHandle", Justification = "SDK Requirement")]
        private void OnPasscodeDisplayPendingT([In, Out, MarshalAs(UnmanagedType.LPWStr)] string passcode) 
        {
            Log.LogInformation("OnPasscodeDisplayPending called");
            // A pending passcode display is allowed automatically on a pool thread; the passcode
            // argument is not used here, only in OnPasscodeDisplayT.
            ThreadPool.QueueUserWorkItem(x => this.connection.AuthorizationCommands.Allow(this.connection.ConnectionHandle.DangerousGetHandle()));
        }

        /// <summary>
        /// Called when we recieve the passcode to display
        /// </summary>
        /// <param name="passcode">recieved passcode</param>
        private void OnPasscodeDisplayT([In, Out, MarshalAs(UnmanagedType.LPWStr)] string passcode) 
        {
            Log.LogInformation("OnPassodeDisplay called");
            // Shares OnPairRequest with OnVisualT, so subscribers receive either visual data or a
            // passcode through the same event.
            this.OnPairRequest(this.GeneratedId, passcode);
        }

        private void CompletePin()
        {
        }

        /// <summary>
        /// Called when the server explicitly denies us
        /// </summary>
        private void OnDeniedT() 
        {
            // Denial only logs and raises no event of its own.
            Log.LogInformation("OnDenied called");
        }

        /// <summary>
        /// Called when the pairing request is cancelled
        /// </summary>
        private void OnCancelledT() 
        {
            Log.LogError("Authorization was cancelled");
            // Cancellation maps to OnPairingFailed, and IsPendingAuthentication is not reset.
            this.OnPairingFailed();
        }

        /// <summary>
        /// Called when the authorization fails
        /// </summary>
        /// <param name="error">The error that occured</param>
        private void OnFailedT(AuthorizationError error) 
        {
            Log.LogError("Authorization failed: " + error);
            // Failure also maps to OnPairingFailed; the error value is only logged, not passed to
            // subscribers.
            this.OnPairingFailed();
        }

        /// <summary>
        /// Called when the pairing is a success
        /// </summary>
        private void OnSuccessT() 
        {
            // Success only logs; the connected state is reported through
            // Connection_OnConnectionComplete.
            Log.LogInformation("Pairing Success called");
        }

        /// <summary>
        /// Called when login is pending, may be the same as OnVisualPending
        /// </summary>
        /// <param name="username">Username of the login</param>
        /// <param name="attempt">Current attempt number</param>
        /// <param name="attemptLimit">Max attempts</param>
        /// <param name="remember">Whether or not to remember it</param>
        private void OnLoginT(string username, int attempt, int attemptLimit, bool remember) 
        {
            Log.LogInformation("OnLogin called");
        }

        /// <summary>
        /// Called when a visual is pending
        /// </summary>
        /// <param name="data">Data passed in</param>
        private void OnVisualPendingT(string data) 
        {
            Log.LogInformation("OnVisualPending Called");
        }

        /// <summary>
        /// Called when a passcode entry request is recieved
        /// </summary>
        /// <param name="attempt">Attempt number</param>
        /// <param name="attemptLimit">Max number of attempts</param>
        private void OnPasscodeEntryT(int attempt, int attemptLimit) 
        {
            Log.LogInformation("OnPasscodeEntry called");
            // The attempt counts are not passed on; a subscriber answers by calling TryPasscode
            // with the entered pin.
            this.OnEnterPin();
        }

        /// <summary>
        /// Called when there is a pending call to root a passcode entry
        /// </summary>
        /// <param name="code">Passcode entered</param>
        private void OnPasscodeEntryPendingT(string code) 
        {
            Log.LogInformation("OnPasscodeEntryPending called");
        }
    }
}
