/*
 * The authorization tables of a connection. AuthorizationCommands is filled by native code with
 * the commands that answer a pairing request (allow, deny, cancel, try a passcode); each takes the
 * raw connection handle. AuthorizationListener is filled by the caller with the callbacks native
 * code raises while pairing. Both are marshalled as C structs of function pointers, in field
 * order.
 */
using System;
using System.Runtime.InteropServices;

namespace Intel.ApplicationPairing
{
    public delegate IapStatus AllowT(IntPtr connection);
    public delegate IapStatus DenyT(IntPtr connection);
    public delegate IapStatus CancelT(IntPtr connection);
    public delegate IapStatus TryPasscodeT(IntPtr connection, [MarshalAs(UnmanagedType.LPWStr)] string passcode);

    public delegate void OnVisualT([MarshalAs(UnmanagedType.LPWStr)] string data);
    public delegate void OnVisualPendingT([MarshalAs(UnmanagedType.LPWStr)] string data);
    public delegate void OnPasscodeDisplayT([MarshalAs(UnmanagedType.LPWStr)] string passcode);
    public delegate void OnPasscodeDisplayPendingT([MarshalAs(UnmanagedType.LPWStr)] string passcode);
    public delegate void OnPasscodeEntryPendingT([MarshalAs(UnmanagedType.LPWStr)] string code);
    public delegate void OnLoginT([MarshalAs(UnmanagedType.LPWStr)] string username, int attempt, int attemptLimit, [MarshalAs(UnmanagedType.Bool)] bool remember);

    /// <summary>Why a pairing failed.</summary>
    public enum AuthorizationError : int
    {
        /// <summary>The peer closed the connection before the pairing was decided.</summary>
        ConnectionLost = 1,
    }

    /// <summary>State of a connection, reported by progress events.</summary>
    public enum ConnectionState : int
    {
        Closed = 0,
        Open = 1,
    }

    /// <summary>State of a listener, reported by progress events.</summary>
    public enum ListenerState : int
    {
        Stopped = 0,
        Listening = 1,
    }

    /// <summary>The domains a browser searches.</summary>
    public enum Domains : int
    {
        Local = 0,
    }

    /// <summary>The commands that answer a pairing request on a connection. Native code fills
    /// them in; each is called with the raw connection handle.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public sealed class AuthorizationCommands
    {
        public AllowT Allow;
        public DenyT Deny;
        public CancelT Cancel;
        public TryPasscodeT TryPasscode;
    }

    /// <summary>The callbacks native code raises while a connection pairs. Slots left null are
    /// not called.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public sealed class AuthorizationListener
    {
        public OnVisualPendingT OnVisualPending;
        public OnVisualT OnVisual;
        public OnPasscodeDisplayPendingT OnPasscodeDisplayPending;
        public OnPasscodeDisplayT OnPasscodeDisplay;
        public OnPasscodeEntryPendingT OnPasscodeEntryPending;
        public OnPasscodeEntryT OnPasscodeEntry;
        public OnLoginT OnLogin;
        public OnSuccessT OnSuccess;
        public OnFailedT OnFailed;
        public OnDeniedT OnDenied;
        public OnCanceledT OnCanceled;
    }
}
