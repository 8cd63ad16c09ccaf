/*
 * Declares the callback signatures and enums for an application pairing API. Internal delegates
 * pair an IapStatus with a raw IntPtr context, and often a service or client handle, which is the
 * shape of unmanaged callbacks. The public delegates carry only managed values such as an attempt
 * count or an AuthorizationError. Their types are fixed here, so changing a parameter list changes
 * the contract for every implementer.
 */
namespace Intel.ApplicationPairing {
    internal delegate void OnAuthorizationRequiredT(IapStatus status, System.IntPtr context);
    internal delegate void OnBrowseErrorT(IapStatus status, System.IntPtr serviceInstance, System.IntPtr context);
    internal delegate void OnBrowseUICanceledT(System.IntPtr context);
    internal delegate void OnBrowseUIErrorT(IapStatus status, System.IntPtr context);
    internal delegate void OnBrowseUIServiceSelectedT(IapStatus status, System.IntPtr serviceInstance, System.IntPtr context);
    public delegate void OnCanceledT();
    internal delegate void OnClientAddedT(IapStatus status, System.IntPtr handle, System.IntPtr context);
    internal delegate void OnClientDroppedT(IapStatus status, System.IntPtr handle, System.IntPtr context);
    internal delegate void OnConnectionCompleteT(IapStatus status, System.IntPtr context);
    internal delegate void OnConnectionErrorT(IapStatus status, int error, System.IntPtr context);
    internal delegate void OnConnectionProgressT(IapStatus status, ConnectionState state, System.IntPtr context);
    public delegate void OnDeniedT();
    public delegate void OnFailedT(AuthorizationError error);
    internal delegate void OnListenerErrorT(IapStatus status, int error, System.IntPtr context);
    internal delegate void OnListenerProgressT(IapStatus status, ListenerState state, System.IntPtr context);
    public delegate void OnPasscodeEntryT(int attempt, int attemptLimit);
    internal delegate void OnPropertyChangedT(string ns, string propname, string newpropvalue, string oldpropvalue, System.IntPtr context);
    /// <summary>
    /// The MarshalAs attribute makes the `more` flag cross the boundary as a 4-byte Win32 BOOL,
    /// where any nonzero value reads as true. The two delegates after it repeat this, so all three
    /// must stay alike.
    /// </summary>
    internal delegate void OnServiceAddedT(IapStatus status, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)] bool more, System.IntPtr serviceInstance, System.IntPtr context);
    internal delegate void OnServiceRemovedT(IapStatus status, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)] bool more, System.IntPtr serviceInstance, System.IntPtr context);
    internal delegate void OnServiceUpdatedT(IapStatus status, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)] bool more, System.IntPtr serviceInstance, System.IntPtr context);
    internal delegate void OnStartedT(IapStatus status, System.IntPtr context);
    internal delegate void OnStoppedT(IapStatus status, System.IntPtr context);
    public delegate void OnSuccessT();
    /// <summary>
    /// Every member has an explicit value, so the numbers themselves form the contract. Casting an
    /// unlisted int such as 2 gives an unnamed PairingMethod, not an error.
    /// </summary>
    public enum PairingMethod : int {
        Invalid = 0,
        Visual = 1,
        PasscodeDisplay = 3,
        PasscodeEntry = 5,
        Login = 7,
        NoUser = 255,
    }
    public delegate void PairingWatcherT(System.IntPtr context);
    /// <summary>
    /// A default PropertyEvents leaves OnPropertyChanged null, so callers must assign it before
    /// invoking it.
    /// </summary>
    internal struct PropertyEvents {
        internal Intel.ApplicationPairing.OnPropertyChangedT OnPropertyChanged;
    }
    [System.FlagsAttribute]
    public enum ServiceDescriptionPropertyType : int {
        ServiceType = 0,
        ServiceName = 1,
        Port = 2,
        MaxConnections = 3,
    }
}
