using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Text;

namespace Intel.ApplicationPairing
{
    internal static class NativeMethods
    {
        internal const string IntelAppPairNativeDll = "Intel.AppPairingNative.dll";



        #region IApBrowserUI Exports


        /// <summary>
        /// Create a Browser UI object
        /// </summary>
        /// <param name="browserUI">D: Valid browser object handle</param>
        /// <returns>SUCCESS if initialized in the current process</returns>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapBrowserUICreate(out BrowserUIHandle browserUI);

        /// <summary>
        /// Destroy the specified browser.
        /// </summary>
        /// <param name="browserUI">The browser to destroy</param>
        /// <returns>SUCCESS if initialized in the current process</returns>
        [DllImport(IntelAppPairNativeDll)]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        internal static extern IapStatus IapBrowserUIDestroy([In] IntPtr browserUI);

        ///<summary>
        /// Display the Browser UI
        /// </summary>
        /// <param name="browserUI">The browser to show</param>
        /// <param name="hParent">Window handle to the parent for this dialog.</param>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapBrowserUIShow(BrowserUIHandle browserUI, IntPtr hParent);

        ///<summary>
        /// Add a search string
        /// </summary>
        /// <param name="browserUI">The browser to add</param>
        /// <param name="search">The search argument.</param>
        /// <param name="handle">The filter handle</param>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapBrowserUIAddSearch(BrowserUIHandle browserUI, [In][MarshalAs(UnmanagedType.LPWStr)] string search, out BrowserUISearch handle);

        ///<summary>
        /// Remove a search string
        /// </summary>
        /// <param name="browserUI">The browser UI handle.</param>
        /// <param name="handle">The filter handle to remove from browserUI</param>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapBrowserUIRemoveSearch(BrowserUIHandle browserUI, IntPtr handle);


        ///<summary>
        /// Subscribe to events on the browser UI
        /// </summary>
        /// <param name="browserUI">The UI to subscribe</param>
        /// <param name="subscriber">Structure of delegates to subscribe</param>
        /// <param name="context">User context</param>
        /// <param name="handle">Out handle to the subscription.</param>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapBrowserUISubscribe([In] BrowserUIHandle browserUI, [In]ref BrowserUIEvents subscriber, [In]IntPtr context, out BrowserUISubscription handle);

        ///<summary>
        /// Unsubscribe to events on the browser UI
        /// </summary>
        /// <param name="browserUI">The UI to unsubscribe</param>
        /// <param name="handle">The subscription returned by IapBrowserUISubscribe</param>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapBrowserUIUnsubscribe(BrowserUIHandle browserUI, IntPtr handle);

        ///<summary>
        /// Initialize the browser.
        /// <para>
        /// This operation must be called before any other operation in this API. This call can be called
        /// only once per process. Matching Uninitialize call must be made.
        /// </para>
        /// </summary>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapInitialize();

        ///<summary>
        /// Uninitialize the browser.
        /// <para>
        /// This must be called exactly one time to terminate the browser.
        /// </para>
        /// </summary>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapUninitialize();

        ///<summary>
        /// Check to see if the version is supported.
        /// <para>
        /// This method must be called after the IapInitialize method during startup to ensure that the MSEG protocol
        /// version is supported by the runtime library.
        /// </para>
        /// <para>If this method returns SUCCESS, the current version of the MSEG protocol</para>
        /// <para>is supported by the underlying framework and can be safely used for testing</para>
        /// </summary>
        /// <param name="version">The version</param>
        /// <returns>SUCCESS if the version is supported</returns>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapVersionIsSupported(int version);

        /// <summary>
        /// Get the version number for the underlying runtime.
        /// </summary>
        /// <returns>liboneAPI version number </returns>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern int IapVersion();

        #endregion // IAppPairing Exports    

        #region IAdvertiser Exports
        /// <summary>
        /// Create an advertiser
        /// </summary>
        /// <param name="advertiser">D: A valid advertiser handle</param>
        /// <returns>SUCCESS if initialized in the current process</returns>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapAdvertiserCreate(out AdvertiserHandle advertiser);

        /// <summary>
        /// Destroy an advertiser object
        /// </summary>
        /// <param name="advertiser">D: A valid advertiser</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        internal static extern IapStatus IapAdvertiserDestroy([In] IntPtr advertiser);

        /// <summary>
        ///  Subscribe to the set of events that can be triggered by the underlying Advertiser
        /// </summary>
        /// <param name="advertiser">D: A valid advertiser</param>
        /// <param name="subscriber">D: An Advertiser subscriber</param>
        /// <param name="context">Used for internal purposes only, NULL passed from managed wrapper object</param>
        /// <param name="handle">Out handle for unsubscribe operation </param>
        /// <returns>Success</returns>
        [DllImport(IntelAppPairNativeDll, CharSet = CharSet.Ansi)]
        internal static extern IapStatus IapAdvertiserSubscribe([In] AdvertiserHandle advertiser, [In] ref AdvertiserEvents subscriber,
          [In] IntPtr context, out AdvertiserSubscription handle);

        /// <summary>
        /// Unsubscribe the Advertiser object from funtion call back bindings
        /// </summary>
        /// <param name="advertiser">D: A valid advertiser</param>
        /// <param name="handle">D: A valid handle</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapAdvertiserUnsubscribe(AdvertiserHandle advertiser, IntPtr handle);

        /// <summary>
        ///  Add service object
        /// </summary>
        /// <param name="advertiser">D: A valid advertiser</param>
        /// <param name="applicationProtocol">D: The service type/application protocol.</param>
        /// <param name="port">D: The port.</param>
        /// <param name="instanceName">D: The instance name.</param>
        /// <param name="serviceId">D: The service id.</param>
        /// <param name="handle">Out the service object</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapAdvertiserAddRequest(
            [In] AdvertiserHandle advertiser,
            [In][MarshalAs(UnmanagedType.LPWStr)] string applicationProtocol,
            [In] int port,
            [In][MarshalAs(UnmanagedType.LPWStr)] string instanceName,
            [In] Guid serviceId,
            out AdvertiserRequest handle);

        /// <summary>
        /// Remove a service object
        /// </summary>
        /// <param name="advertiser">D: A valid advertiser</param>
        /// <param name="handle">D: The object managed by AddService</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapAdvertiserRemoveRequest(AdvertiserHandle advertiser, IntPtr handle);

        /// <summary>
        /// Stop the advertisment
        /// </summary>
        /// <param name="advertiser">D: A valid advertiser</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapAdvertiserStop(AdvertiserHandle advertiser);
        /// <summary>
        /// Start the advertisment
        /// </summary>
        /// <param name="advertiser">D: A valid advertiser</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapAdvertiserStart(AdvertiserHandle advertiser);
        #endregion //ApAdvertiser Exports

        #region IApBrowser Exports
        /// <summary>
        /// Create a browser object
        /// </summary>
        /// <param name="browser">D: A valid browser</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapBrowserCreate(
          out BrowserHandle browser);

        /// <summary>
        ///  Destroy a browser object
        /// </summary>
        /// <param name="browser">D: A valid browser</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapBrowserDestroy(IntPtr browser);

        /// <summary>
        ///  Subscribe the Browser object with function call back bindings
        /// </summary>
        /// <param name="browser">D: A valid browser</param>
        /// <param name="subscriber">D: A browser subscriber</param>
        /// <param name="context">Used for internal purposes only, NULL passed from managed
        /// wrapper object</param>
        /// <param name="handle">Out handle for unsubscribe operation</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll, CharSet = CharSet.Ansi)]
        internal static extern IapStatus IapBrowserSubscribe(
          BrowserHandle browser,
          ref BrowserEvents subscriber,
          IntPtr context,
          out BrowserSubscription handle);

        /// <summary>
        /// Unsubscribe to the old DNSBrowser object
        /// </summary>
        /// <param name="browser">D: A valid browser</param>
        /// <param name="handle">D: A valid handle</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapBrowserUnsubscribe(BrowserHandle browser, IntPtr handle);

        /// <summary>
        /// Add a browser filter for browse operations
        /// </summary>
        /// <param name="browser">D: A valid browser object</param>
        /// <param name="applicationProtocol">service type/application Protocol</param>
        /// <param name="domain">Search Domain one of Intel.ApplicationPairing.Domains</param>
        /// <param name="handle">S: Handle to managed service type object.</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]  
        internal static extern IapStatus IapBrowserAddServiceType(
            BrowserHandle browser, 
            [In][MarshalAs(UnmanagedType.LPWStr)] string applicationProtocol, 
            Domains domain,
            ref IntPtr handle);

        /// <summary>
        /// Remove a service type
        /// </summary>
        /// <param name="browser">D: A valid browser object</param>
        /// <param name="handle">D: A handle returned from IapBrowserAddServiceType method</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]        
        internal static extern IapStatus IapBrowserRemoveServiceType(BrowserHandle browser, IntPtr handle);

        /// <summary>
        ///  Stop browser operation
        /// </summary>
        /// <param name="browser">D: A valid browser object</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]        
        internal static extern IapStatus IapBrowserStop(BrowserHandle browser);
        /// <summary>
        ///  Start browser operation.  May not be effective until first filter is applied.
        /// </summary>
        /// <param name="browser">D: A valid browser object</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]        
        internal static extern IapStatus IapBrowserStart(BrowserHandle browser);
        #endregion //IApBrowser Exports
        #region IApResolver Exports
        /// <summary>
        ///  Create a resolver object
        /// </summary>
        /// <param name="resolver">D: A valid resolver object handle</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]        
        internal static extern IapStatus IapResolverCreate(out ResolverHandle resolver);

        /// <summary>
        /// Destroy the resolver object
        /// </summary>
        /// <param name="resolver">D: A valid resolver object handle</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]        
        internal static extern IapStatus IapResolverDestroy(IntPtr resolver);

        /// <summary>
        ///  Find information about the service type
        /// </summary>
        /// <param name="resolver">D: A valid resolver object handle</param>
        /// <param name="sihandle">D: A valid service instance handle</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]        
        internal static extern IapStatus IapResolverResolve(ResolverHandle resolver, IntPtr sihandle);
        #endregion //IApResolver Exports
        #region IApListener Exports


        /// <summary>
        /// Create a new Listener object to manage service connections
        /// </summary>
        /// <param name="listener">D: A valid listener object</param>
        /// <param name="identityMoniker">D: A valid Intel.ApplicationPairing.OneAppPairing2.Identity.IdentityObject moniker</param>
        /// <param name="serviceDescriptionMoniker">D: A valid IApServiceDescription object</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]        
        internal static extern IapStatus IapListenerCreate(
            out ListenerHandle listener,
            [In] Guid identityMoniker,
            [In] Guid serviceDescriptionMoniker);

        /// <summary>
        /// Destroy Listener object
        /// </summary>
        /// <param name="listener">D: An existing listener</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]        
        internal static extern IapStatus IapListenerDestroy(IntPtr listener);

        /// <summary>
        ///  Subscribe to ServiceConnectionListener events
        /// </summary>
        /// <param name="listener">D: A valid listener object handle</param>
        /// <param name="subscriber">D: A ServiceConnectionListenerEvent subscriber</param>
        /// <param name="context">Used for internal purposes only, NULL passed from managed
        /// wrapper object</param>
        /// <param name="handle">Out subscriber handle for unsubscribe operation</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]        
        internal static extern IapStatus IapListenerSubscribe(
          ListenerHandle listener,
          ref ListenerEvents subscriber,
          IntPtr context,
          out ListenerSubscription handle);

        /// <summary>
        /// Unsubscribe to ServiceConnectionListener events
        /// </summary>
        /// <param name="listener">D: A valid listener handle</param>
        /// <param name="handle">D: ServiceConnectionListener subscription handle</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]        
        internal static extern IapStatus IapListenerUnsubscribe(ListenerHandle listener, IntPtr handle);

        /// <summary>
        /// Stop listener operations
        /// </summary>
        /// <param name="listener">D: A valid listener handle</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]        
        internal static extern IapStatus IapListenerStop(ListenerHandle listener);
        /// <summary>
        /// Start listener operations
        /// </summary>
        /// <param name="listener">D: A valid listener handle</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapListenerStart(ListenerHandle listener);

        /// <summary>
        /// Set the instance name for the listener
        /// </summary>
        /// <param name="listener">The listener to update</param>
        /// <param name="instname">The new name</param>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapListenerSetInstanceName(ListenerHandle listener, [In, MarshalAs(UnmanagedType.LPWStr)] string instname);
        #endregion //IApListener Exports
        #region IApConnection Exports
        /// <summary>
        /// Destroy IApConnection object
        /// </summary>
        /// <param name="connection">D: A valid connection</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]        
        internal static extern IapStatus IapConnectionDestroy(IntPtr connection);
       
        /// <summary>
        ///  Subscribe to ServiceConnection events
        /// </summary>
        /// <param name="connection">D: A valid connection handle</param>
        /// <param name="subscriber">D: A ServiceConnectionEvent subscriber</param>
        /// <param name="context">Used for internal purposes only, NULL passed from managed
        /// wrapper object</param>
        /// <param name="handle">Out subscriber handle for unsubscribe operation</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]        
        internal static extern IapStatus IapConnectionSubscribe(
          ConnectionHandle connection,
          ref ConnectionEvents subscriber,
          IntPtr context,
          out ConnectionSubscription handle);

        /// <summary>
        ///  Unsubscribe to ServiceConnection events
        /// </summary>
        /// <param name="connection">D: A valid connection handle</param>
        /// <param name="handle">D: ServiceConnection subscription handle</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]        
        internal static extern IapStatus IapConnectionUnsubscribe(ConnectionHandle connection, IntPtr handle);
        /// <summary>
        /// Get the stream object for reads/writes on a connection
        /// </summary>
        /// <param name="connection">D: A valid connection</param>
        /// <param name="stream">S: A handle to the stream </param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]        
        internal static extern IapStatus IapConnectionGetStream(ConnectionHandle connection, out DataStreamHandle stream);

        /// <summary>
        /// Tell the pairing authority which methods to use for attempting to 
        /// pair with a remote service.
        /// </summary>
        /// <param name="connection">D: A valid Connection object</param>
        /// <param name="methods">D: List of default pairing methods</param>
        /// <param name="count">D: Count in methods parameter</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]        
        internal static extern IapStatus IapConnectionSetPairingMethods(ConnectionHandle connection,
          [In][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] PairingMethod[] methods, int count);

        /// <summary>
        /// Get authorization commands for a connection
        /// </summary>
        /// <param name="connection">D: A valid Connection object</param>
        /// <param name="authcmds">D: The commands to get.</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]        
        internal static extern IapStatus IapConnectionGetAuthorizationCommands(
          ConnectionHandle connection,
          [In][Out] AuthorizationCommands authcmds);

        /// <summary>
        /// Release authorization commands.
        /// </summary>
        /// <param name="connection">D: A valid connection object</param>
        /// <param name="authcmds">D: Commands returned from IapConnectionGetAuthorizationCommands</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]        
        internal static extern IapStatus IapConnectionReleaseAuthorizationCommands(
          ConnectionHandle connection,
          [In] AuthorizationCommands authcmds);

        /// <summary>
        /// Set the authorization command response listener
        /// </summary>
        /// <param name="connection">D: A valid connection</param>
        /// <param name="authlistener">D: The listener to accept pairing response.</param>
        [DllImport(IntelAppPairNativeDll)]        
        internal static extern IapStatus IapConnectionSetAuthorizationListener(
            [In] ConnectionHandle connection,
            [In] AuthorizationListener authlistener);

        /// <summary>
        /// Start pairing operation with pairing manager
        /// </summary>
        /// <param name="connection">D: A valid connection object</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]        
        internal static extern IapStatus IapConnectionPair(ConnectionHandle connection);

        /// <summary>
        /// Create a new connection object
        /// </summary>
        /// <param name="identityMoniker">D: A valid local identity object moniker</param>
        /// <param name="serviceInstance">D: A valid service description object</param>
        /// <param name="connection">D: A valid connection object</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]        
        internal static extern IapStatus IapConnectionCreate(
          [In] Guid identityMoniker,
          IntPtr serviceInstance,
          out ConnectionHandle connection);

        /// <summary>
        /// Close a valid connection
        /// </summary>
        /// <param name="connection">D: A valid connection</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]        
        internal static extern IapStatus IapConnectionClose(ConnectionHandle connection);
        #endregion //IApConnection Exports.
        #region IApProperty Exports

        [DllImport(IntelAppPairNativeDll, CharSet = CharSet.Unicode)]
        internal static extern IapStatus IapServiceInstanceGetProperty([In] IntPtr serviceInstance, 
            [In, MarshalAs(UnmanagedType.LPWStr)] string nmspace, 
            [In, MarshalAs(UnmanagedType.LPWStr)] string name, 
            [In, Out, MarshalAs(UnmanagedType.LPWStr)]StringBuilder valuebuff, 
            [In, Out] ref int buffsize);


        [DllImport(IntelAppPairNativeDll, CharSet = CharSet.Unicode)]
        internal static extern IapStatus IapServiceInstanceSetProperty([In] IntPtr serviceInstance,
            [In, MarshalAs(UnmanagedType.LPWStr)]string nmspace,
            [In, MarshalAs(UnmanagedType.LPWStr)]string name,
            [In, MarshalAs(UnmanagedType.LPWStr)]string value);

        [DllImport(IntelAppPairNativeDll, CharSet = CharSet.Unicode)]
        internal static extern IapStatus IapServiceInstanceDeleteProperty([In] IntPtr serviceInstance,
            [In, MarshalAs(UnmanagedType.LPWStr)] string nmspace,
            [In, MarshalAs(UnmanagedType.LPWStr)] string name);

        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapServiceInstanceSave([In] IntPtr serviceInstance);


        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapServiceInstanceSubscribe([In] IntPtr serviceInstance, ref PropertyEvents subscriber, IntPtr context, out ServiceInstanceSubscription handle);
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapServiceInstanceUnsubscribe([In] IntPtr serviceInstance, IntPtr handle);


        #endregion

        #region IApAuthorizationUI Exports
        /// <summary>
        ///  Get the list of supported pairing methods.
        /// </summary>
        /// <param name="methods">Filled with supported pairing methods.</param>
        /// <param name="count">In: Size of the array, Out: Entries in the array.</param>
        /// <returns>Success</returns>
        [DllImport(IntelAppPairNativeDll)]        
        internal static extern IapStatus IapClientAuthUIGetSupportedPairingMethods(
            [In] [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] 
            PairingMethod[] methods, 
            ref int count);

        /// <summary>
        /// Initialize the Auth UI and start the connection 
        /// </summary>
        /// <param name="parentWindow">Window handle to the parent windows.</param>
        /// <param name="commands">Valid authorization comamnds </param>
        /// <param name="authlistener">A valid auth response listener</param>
        /// <param name="closeNotify">Notify function for user closed auth UI </param>
        /// <param name="contextCloseNotify">Valid context handle </param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]        
        internal static extern IapStatus IapClientAuthUIInitialize(
            [In] IntPtr parentWindow,
            [In] AuthorizationCommands commands,
            [In][Out] AuthorizationListener authlistener,
            AuthUICloseNotifyT closeNotify,
            [In] IntPtr contextCloseNotify);

        [DllImport(IntelAppPairNativeDll)]        
        internal static extern IapStatus IapClientAuthUIUninitialize();

        /// <summary>
        ///  Get the list of supported pairing methods.
        /// </summary>
        /// <param name="methods">Filled with supported pairing methods.</param>
        /// <param name="count">In: Size of the array, Out: Entries in the array.</param>
        /// <returns>Success</returns>
        [DllImport(IntelAppPairNativeDll)]        
        internal static extern IapStatus IapServerAuthUIGetSupportedPairingMethods(
            [In] [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] PairingMethod[] methods,
            ref int count);

        /// <summary>
        /// Initialize the server auth UI and start the connection 
        /// </summary>
        /// <param name="parentWindow">Window handle to the parent windows.</param>
        /// <param name="commands">Valid authorization comamnds </param>
        /// <param name="authlistener">Response listener</param>
        /// <param name="closeNotify">Notify function for user closed auth UI </param>
        /// <param name="contextCloseNotify">Valid context handle </param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]        
        internal static extern IapStatus IapServerAuthUIInitialize(
            [In] IntPtr parentWindow,
            [In] AuthorizationCommands commands,
            [In] [Out] AuthorizationListener authlistener,
            AuthUICloseNotifyT closeNotify,
            [In] IntPtr contextCloseNotify);

        [DllImport(IntelAppPairNativeDll)]        
        internal static extern IapStatus IapServerAuthUIUninitialize();
        #endregion // IApAuthorizationUI Exports

        #region IApDataStream Exports
        /// <summary>
        /// Get a chunk of data from the data stream
        /// </summary>
        /// <param name="datastream">D: A valid DataStream object</param>
        /// <param name="buffer">S: Data buffer</param>
        /// <param name="offset">D: Offset into the buffer</param>
        /// <param name="size">D: Size of the buffer</param>
        /// <returns>0 if the EOF was reached otherwise the number of bytes buffered.</returns>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern int IapDataStreamRead(DataStreamHandle datastream,
          [Out][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] byte[] buffer,
          int offset, int size);

        /// <summary>
        /// Send a buffer on a specific DataStream object
        /// </summary>
        /// <param name="datastream">D: A valid DataStream Object</param>
        /// <param name="buffer">D: Buffer to send</param>
        /// <param name="offset">D: Offset into the buffer</param>
        /// <param name="size">D: Size of the buffer to send</param>
        /// <returns>Total bytes sent</returns>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern int IapDataStreamWrite(DataStreamHandle datastream,
          [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] byte[] buffer,
          int offset, int size);

        /// <summary>
        /// Destroy a datastream object. 
        /// </summary>
        /// <param name="datastream">D: A valid DataStream object</param>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapDataStreamDestroy(IntPtr datastream);
        #endregion //IApDataStream Exports

        #region Store Methods
        /// <summary>
        /// Create a new IApStore 
        /// </summary>
        /// <param name="storeId">S: A new Guid for this store instance.</param>
        /// <param name="appname">D: The name of the application.</param>
        /// <param name="iconpath">D: The path the to the icon.</param>
        /// <param name="localizediconpath">D: The path to the localized icon.</param>
        [DllImport(IntelAppPairNativeDll, CharSet = CharSet.Unicode)]
        internal static extern IapStatus IapStoreCreate(
            [In] [Out] ref Guid storeId,
            [In, MarshalAs(UnmanagedType.LPWStr)] string appname,
            [In, MarshalAs(UnmanagedType.LPWStr), Optional] string iconpath,
            [In, MarshalAs(UnmanagedType.LPWStr), Optional] string localizediconpath);

        /// <summary>
        /// Make a store set the default store.
        /// </summary>
        /// <param name="storeId">The store to make the default.</param>
        /// <returns>SUCCESS if the storeId is valid</returns>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapStoreSet([In] Guid storeId);

        /// <summary>
        /// Destroy a store.
        /// <para>If storeId is equal to IApId.Store, all services using the default store will also be removed.</para>
        /// <para>If storeId is equal to the ID of a non-default store, all services using the specified store will also be removed.</para>
        /// </summary>
        /// <param name="storeId">D: A valid store ID</param>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapStoreDestroy([In] Guid storeId);

        /// <summary>
        /// Determine if the specified store is valid.
        /// </summary>
        /// <param name="storeId">D:Store ID</param>
        /// <param name="isValid">S: true if the specified store is a valid store.</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapStoreIsValid([In] Guid storeId,
            [In, Out, MarshalAs(UnmanagedType.Bool)] ref bool isValid);
        #endregion // Store Methods

        #region Identity Methods
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapIdentityCreate([In][Out] ref Guid identityMoniker);

        /// <summary>
        /// Renew an identity using 2048-bit RSA cryptographic keys.
        /// </summary>
        /// <param name="identityMoniker">D: A valid local identity object moniker</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapIdentityRenew([In] Guid identityMoniker);

        /// <summary>
        /// Delete the identity from the store. Any private keys are zeroed before the call completes.
        /// This means that the corresponding public key should no longer be valid anywhere.
        /// </summary>
        /// <param name="identityMoniker">D: A valid identity object moniker</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapIdentityDelete([In] Guid identityMoniker);

        /// <summary>
        /// Determine if an identity object is valid
        /// </summary>
        /// <param name="identityMoniker">D: A valid identity object moniker</param>
        /// <param name="isValid">S: Validity</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapIdentityIsValid([In] Guid identityMoniker,
            [In, Out, MarshalAs(UnmanagedType.Bool)] ref bool isValid);
        #endregion // Identity Methods

        #region ServiceDescription Methods
        /// <summary>
        /// Create a new ServiceDescription object
        /// </summary>
        /// <param name="serviceType">D: The service type.</param>
        /// <param name="port">D: The port.</param>
        /// <param name="maxConnections">D: The maximum supported Connections.</param>
        /// <param name="serviceDescriptionMoniker">The new service description moniker.</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapServiceDescriptionCreate(
            [In, MarshalAs(UnmanagedType.LPWStr)] string serviceType,
            [In, MarshalAs(UnmanagedType.LPWStr)] string serviceName,
            int port,
            int maxConnections,
            [In][Out] ref Guid serviceDescriptionMoniker);

        /// <summary>
        /// Modify a service description property 
        /// </summary>
        /// <param name="serviceDescriptionMoniker">D: A valid service description object</param>
        /// <param name="type">D: The type of property to modify</param>
        /// <param name="value">D: The new value of the property being modified.</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapServiceDescriptionUpdateProperty(
          [In] Guid serviceDescriptionMoniker,
          ServiceDescriptionPropertyType type,
          [In, MarshalAs(UnmanagedType.LPWStr)] String value);

        /// <summary>
        /// Get a service description property 
        /// </summary>
        /// <param name="serviceDescriptionMoniker">D: A valid service description object</param>
        /// <param name="type">D:The type of property to query</param>
        /// <param name="value">S:Where to place the query results</param>
        /// <param name="size">D:Size of the value buffer and results.</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapServiceDescriptionGetProperty(
            [In] Guid serviceDescriptionMoniker,
            ServiceDescriptionPropertyType type,
            [In, Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder value,
            [In, Out] ref int size);

        /// <summary>
        /// Delete a service description.
        /// </summary>
        /// <param name="serviceDescriptionMoniker">D: A valid service description object</param>
        /// <returns>SUCCESS.</returns>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapServiceDescriptionDelete(
            [In] Guid serviceDescriptionMoniker);

        /// <summary>
        /// Determine if the service description is valid.
        /// </summary>
        /// <param name="serviceDescriptionMoniker">D: A valid service description object</param>
        /// <param name="isValid">S: validity</param>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapServiceDescriptionIsValid(
            [In] Guid serviceDescriptionMoniker,
            [In, Out, MarshalAs(UnmanagedType.Bool)] ref bool isValid);
        #endregion //IApServiceDescription Moniker Exports

        #region LoginEntry
        /// <summary>
        /// Create a new login entry
        /// </summary>
        /// <param name="username">D: The user name.</param>
        /// <param name="password">D: The unencrypted password.</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll, CharSet = CharSet.Unicode)]
        internal static extern IapStatus IapLoginEntryCreate(
            [In, MarshalAs(UnmanagedType.LPWStr)] string username,
            [In, MarshalAs(UnmanagedType.LPWStr)] string password);

        /// <summary>
        /// Update an existing login entry. This function will update the entry regardless of the state of IApStore::get_IsHashed.
        /// </summary>
        /// <param name="username">D: The username.</param>
        /// <param name="password">D: The new password.</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll, CharSet = CharSet.Unicode)]
        internal static extern IapStatus IapLoginEntryUpdate(
            [In, MarshalAs(UnmanagedType.LPWStr)] string username,
            [In, MarshalAs(UnmanagedType.LPWStr)] string password);

        /// <summary>
        /// Delete the specfied user.
        /// </summary>
        /// <param name="username">The username to delete.</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll, CharSet = CharSet.Unicode)]
        internal static extern IapStatus IapLoginEntryDelete(
            [In, MarshalAs(UnmanagedType.LPWStr)] string username);

        /// <summary>
        /// Verify a username and the associated password. This function will perform as expected
        /// regardless of the value of IApStore::get_IsHashed for the current store.
        /// </summary>
        /// <param name="username">D: The username to verify.</param>
        /// <param name="password">D: The password to verify.</param>
        /// <returns>SUCCESS, if the username and password are correct. Otherwise, IAP_INVALID_ARGUMENT</returns>
        [DllImport(IntelAppPairNativeDll, CharSet = CharSet.Unicode)]
        internal static extern IapStatus IapLoginEntryVerify(
            [In, MarshalAs(UnmanagedType.LPWStr)] string username,
            [In, MarshalAs(UnmanagedType.LPWStr)] string password);

        /// <summary>
        /// Enable or disable the host policy.
        /// </summary>
        /// <param name="enable">D: true to enable and false to disable the host policy.</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapHostEnable([In, MarshalAs(UnmanagedType.Bool)] bool enable);

        /// <summary>
        /// Enable or disable the policy for the specified user.
        /// </summary>
        /// <param name="enable">D: true to enable and false to disable the given user's policy.</param>
        /// <param name="usersid">D: The SID of the user that is to be enabled.</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapUserEnable(
            [In, MarshalAs(UnmanagedType.Bool)] bool enable,
            [In, MarshalAs(UnmanagedType.LPWStr)] string usersid);

        /// <summary>
        /// Test to see if the host policy is enabled.
        /// </summary>
        /// <param name="enabled">S: true if the host policy is enabled.</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapHostIsEnabled([In, Out, MarshalAs(UnmanagedType.Bool)] ref bool enabled);

        /// <summary>
        /// Test to see if the policy for the given user is enabled.
        /// </summary>
        /// <param name="enabled">If true, the policy for the specified user is enabled.</param>
        /// <param name="usersid">D: The SID for the given user.</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapUserIsEnabled(
            [In, Out, MarshalAs(UnmanagedType.Bool)] ref bool enabled,
            [In, MarshalAs(UnmanagedType.LPWStr)] string usersid);
        #endregion // LoginEntry

        #region Pairings
        ///<summary>
        /// Create a pairing watcher that will execute the specified callback whenever one or more
        /// pairings change.
        /// </summary>
        /// <param name="isGlobal">D: true to watch for any pairings, regardless of user session, false to watch only pairings created by the user session of the caller.</param>
        /// <param name="watcher">D: The function to call when a change occurs.</param>
        /// <param name="context">D: The context to pass back to the callback.</param>
        /// <param name="handle">S: The handle that can be used to destroy the watcher.</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll, CharSet = CharSet.Ansi)]
        internal static extern IapStatus IapPairingWatcherCreate(
            [In, MarshalAs(UnmanagedType.Bool)] bool isGlobal,
            [In] PairingWatcherT watcher, [In] IntPtr context, out IntPtr handle);

        ///<summary>
        /// Destroy the watcher specified by the given handle. The watcher will no longer
        /// respond to pairing changes.
        /// </summary>
        /// <param name="handle">D: A handle obtained from IapPairingWatcherCreate.</param>
        [DllImport(IntelAppPairNativeDll)]
        internal static extern IapStatus IapPairingWatcherDestroy([In] IntPtr handle);

        /// <summary>
        /// Read the entire list of pairings as an XML document.
        /// </summary>
        /// <param name="xmlPairings">S: A string that will contain the list of pairings as an XML document.</param>
        /// <param name="size">D: The size of the xmlPairings string.</param>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll, CharSet = CharSet.Unicode)]
        internal static extern IapStatus IapPairingReadAll(
            [In, Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder xmlPairings,
            [In, Out] ref int size);

        /// <summary>
        /// Delete the specified pairing
        /// </summary>
        /// <returns>SUCCESS</returns>
        [DllImport(IntelAppPairNativeDll, CharSet = CharSet.Unicode)]
        internal static extern IapStatus IapPairingDelete(
            [In, MarshalAs(UnmanagedType.LPWStr)] string pairingId);



        #endregion
    }
}
