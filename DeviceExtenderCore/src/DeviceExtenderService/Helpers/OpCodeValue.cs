namespace DeviceExtenderService.Helpers
{
  using DalriZoCore;

  /// <summary>
  /// OpCodes are the message control contract between clients and server
  /// </summary>
  public enum OpCodeValue : ushort
  {
    /// <summary>
    /// invalid (full 0) header - not a command, used for underlying state comm
    /// </summary>
    Invalid = 0x0000,

    /// <summary>
    /// Ping
    /// </summary>
    Ping = 0x0001,

    /// <summary>
    /// Client (phone) initialization
    /// </summary>
    ClientInit = 0x0010,

    /// <summary>
    /// Updates the client display name
    /// </summary>
    UpdateClientDisplayName = 0x0011,

    /// <summary>
    /// Informs that the device has been disallowed
    /// </summary>
    DeviceDisallowed = 0x0012,

    /// <summary>
    /// Informs that the device has been allowed
    /// </summary>
    DeviceAllowed = 0x0013,

    /// <summary>
    /// Java -&gt; OS
    /// </summary>
    NotifySmsMessage = 0x0020,

    /// <summary>
    /// Java -&gt; OS
    /// </summary>
    SmsSendStatusUpdate = 0x0021,

    /// <summary>
    /// Java -&gt; OS: informs host that device is receiving a call
    /// </summary>
    NotifyPhoneCall = 0x0030,

    /// <summary>
    /// Java -&gt; OS
    /// </summary>
    NotifyThumbnails = 0x0040,

    /// <summary>
    /// OS -&gt; Java
    /// </summary>
    RequestThumbnails = 0x0041,

    /// <summary>
    /// OS -&gt; Java: request that device silence any current ring noise
    /// </summary>
    SilencePhoneCall = 0x0050,

    /// <summary>
    /// OS -&gt; Java: request that device make a sound so it can be located
    /// </summary>
    LocatePhone = 0x0051,

    /// <summary>
    /// OS -&gt; Java: tells the device to stop the locate sound
    /// </summary>
    FoundPhone = 0x0052,

    /// <summary>
    /// Java -&gt; OS: informs host that a previously silent alarm has begun to ring
    /// </summary>
    NotifySilencedAlarm = 0x0053,

    /// <summary>
    /// Java -&gt; OS: device status report
    /// </summary>
    DeviceStatus = 0x0060,

    /// <summary>
    /// Java -&gt; OS
    /// </summary>
    NotifyContactList = 0x0070,

    /// <summary>
    /// OS -&gt; Java
    /// </summary>
    QueryContactId = 0x0071,

    /// <summary>
    /// Java -&gt; OS
    /// </summary>
    NotifyContactId = 0x0072,

    /// <summary>
    /// Java -&gt; OS
    /// </summary>
    NotifyConversationOverview = 0x0073,

    /// <summary>
    /// OS -&gt; Java
    /// </summary>
    RequestConversationThread = 0x0074,

    /// <summary>
    /// Java -&gt; OS
    /// </summary>
    NotifyConversationThread = 0x0075,

    /// <summary>
    /// OS -&gt; Java
    /// </summary>
    RequestConversationOverview = 0x0076,

    /// <summary>
    /// Java -&gt; OS
    /// </summary>
    NotifyCallHistory = 0x0077,

    /// <summary>
    /// OS -&gt; Java
    /// </summary>
    RequestCallHistory = 0x0078,

    /// <summary>
    /// OS -&gt; Java
    /// </summary>
    NotifyCallHistoryRead = 0x0079,

    /// <summary>
    /// OS -&gt; Java
    /// </summary>
    MarkConversationThreadRead = 0x007A,

    /// <summary>
    /// OS -&gt; Java
    /// </summary>
    RequestContactInfo = 0x007B,

    /// <summary>
    /// Java -&gt; OS
    /// </summary>
    NotifyContactInfo = 0x007C,

    /// <summary>
    /// OS -&gt; Java
    /// </summary>
    RequestConversationRefresh = 0x007D,

    /// <summary>
    /// Java -&gt; OS
    /// </summary>
    NotifyConversationRefreshed = 0x007E,

    /// <summary>
    /// OS -&gt; Java
    /// </summary>
    OpenMap = 0x0080,

    /// <summary>
    /// OS -&gt; Java
    /// </summary>
    OpenNavigation = 0x0081,

    /// <summary>
    /// OS -&gt; Java
    /// </summary>
    RequestGPSFix = 0x0082,

    /// <summary>
    /// Java -&gt; OS
    /// </summary>
    ReturnGPSFix = 0x0083,

    /// <summary>
    /// OS -&gt; Java
    /// </summary>
    AddContact = 0x0090,

    /// <summary>
    /// OS -&gt; Java
    /// </summary>
    RemoveContact = 0x0091,

    /// <summary>
    /// OS -&gt; Java
    /// </summary>
    UpdateContact = 0x0092,


    /// <summary>
    /// Java -&gt; OS: close socket, tell dialog it is ALREADY CONNECTED
    /// </summary>
    RejectAlreadyConnected = 0x0100,

    /// <summary>
    /// Java -&gt; OS: close socket, the version is not supported
    /// </summary>
    RejectBadVersion = 0x0101,

    /// <summary>
    /// Java -&gt; OS: contact list synchronization is complete
    /// </summary>
    NotifyContactListComplete = 0x0200,

    /// <summary>
    /// Search query, invoked by PerformSearch method for device
    /// </summary>
    RequestConversationSearch = 0x0201,

    /// <summary>
    /// Java -&gt; OS: search results
    /// </summary>
    NotifySearchResults = 0x0202,
  }
}
