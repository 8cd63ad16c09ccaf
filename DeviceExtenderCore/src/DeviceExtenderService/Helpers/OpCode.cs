/*
 * Wraps each OpCodeValue in an OpCodeBase that the DalriZo service can send. Each static property
 * calls Create on every read, so two reads give distinct objects that compare equal only through
 * Equals, which looks at Value alone. DeviceAccess passes these objects to SendPacket, and for
 * incoming packets it casts the base Value back to OpCodeValue instead of comparing objects.
 */
namespace DeviceExtenderService.Helpers
{
  using DalriZoCore;

  // Summary:
  //     Holds an opcode
  public class OpCode : OpCodeBase
  {
    /// <summary>
    /// Passes 0, the number OpCodeValue.Invalid uses, to the base; Create relies on this
    /// constructor and then sets Value in its initializer.
    /// </summary>
    public OpCode()
      : base(0)
    {
    }

    /// <summary>
    /// Sent by PerformSearch; results come back under the separate NotifySearchResults opcode.
    /// </summary>
    public static OpCodeBase RequestConversationSearch
    {
      get { return Create(OpCodeValue.RequestConversationSearch); }
    }

    public static OpCodeBase RejectAlreadyConnected
    {
      get { return Create(OpCodeValue.RejectAlreadyConnected); }
    }

    public static OpCodeBase RejectBadVersion
    {
      get { return Create(OpCodeValue.RejectBadVersion); }
    }

    public static OpCodeBase Invalid
    {
      get { return Create(OpCodeValue.Invalid); }
    }

    /// <summary>
    /// Sent by SendPing to an explicit connection; an incoming Ping has no case in HandlePacket and
    /// is logged as unhandled.
    /// </summary>
    public static OpCodeBase Ping
    {
      get { return Create(OpCodeValue.Ping); }
    }

    /// <summary>
    /// The incoming packet that makes a connection ready and active in DeviceAccess.
    /// </summary>
    public static OpCodeBase ClientInit
    {
      get { return Create(OpCodeValue.ClientInit); }
    }

    /// <summary>
    /// Sent by UpdateDeviceDisplayName to an explicit connection rather than to the active one.
    /// </summary>
    public static OpCodeBase UpdateClientDisplayName
    {
      get { return Create(OpCodeValue.UpdateClientDisplayName); }
    }

    public static OpCodeBase DeviceDisallowed
    {
      get { return Create(OpCodeValue.DeviceDisallowed); }
    }

    public static OpCodeBase DeviceAllowed
    {
      get { return Create(OpCodeValue.DeviceAllowed); }
    }

    /// <summary>
    /// Used both ways: SendSms sends it, and HandlePacket splits incoming ones into received and
    /// sent texts by SenderAddress.
    /// </summary>
    public static OpCodeBase NotifySmsMessage
    {
      get { return Create(OpCodeValue.NotifySmsMessage); }
    }

    public static OpCodeBase SmsSendStatusUpdate
    {
      get { return Create(OpCodeValue.SmsSendStatusUpdate); }
    }

    public static OpCodeBase NotifyPhoneCall
    {
      get { return Create(OpCodeValue.NotifyPhoneCall); }
    }

    public static OpCodeBase NotifyThumbnails
    {
      get { return Create(OpCodeValue.NotifyThumbnails); }
    }

    public static OpCodeBase RequestThumbnails
    {
      get { return Create(OpCodeValue.RequestThumbnails); }
    }

    /// <summary>
    /// Also used both ways: SilenceCall sends it, and an incoming one raises OnCallIgnored.
    /// </summary>
    public static OpCodeBase SilencePhoneCall
    {
      get { return Create(OpCodeValue.SilencePhoneCall); }
    }

    public static OpCodeBase LocatePhone
    {
      get { return Create(OpCodeValue.LocatePhone); }
    }

    /// <summary>
    /// Sent by SendLocatePhoneCancel to stop a locate request.
    /// </summary>
    public static OpCodeBase FoundPhone
    {
      get { return Create(OpCodeValue.FoundPhone); }
    }

    public static OpCodeBase NotifySilencedAlarm
    {
      get { return Create(OpCodeValue.NotifySilencedAlarm); }
    }

    public static OpCodeBase DeviceStatus
    {
      get { return Create(OpCodeValue.DeviceStatus); }
    }

    public static OpCodeBase NotifyContactList
    {
      get { return Create(OpCodeValue.NotifyContactList); }
    }

    public static OpCodeBase QueryContactId
    {
      get { return Create(OpCodeValue.QueryContactId); }
    }

    public static OpCodeBase NotifyContactId
    {
      get { return Create(OpCodeValue.NotifyContactId); }
    }

    public static OpCodeBase RequestContactInfo
    {
      get { return Create(OpCodeValue.RequestContactInfo); }
    }

    public static OpCodeBase NotifyContactInfo
    {
      get { return Create(OpCodeValue.NotifyContactInfo); }
    }

    public static OpCodeBase RequestConversationRefresh
    {
      get { return Create(OpCodeValue.RequestConversationRefresh); }
    }

    public static OpCodeBase NotifyConversationRefreshed
    {
      get { return Create(OpCodeValue.NotifyConversationRefreshed); }
    }

    public static OpCodeBase NotifyConversationOverview
    {
      get { return Create(OpCodeValue.NotifyConversationOverview); }
    }

    public static OpCodeBase RequestConversationThread
    {
      get { return Create(OpCodeValue.RequestConversationThread); }
    }

    public static OpCodeBase NotifyConversationThread
    {
      get { return Create(OpCodeValue.NotifyConversationThread); }
    }

    public static OpCodeBase MarkConversationThreadRead
    {
      get { return Create(OpCodeValue.MarkConversationThreadRead); }
    }

    public static OpCodeBase RequestConversationOverview
    {
      get { return Create(OpCodeValue.RequestConversationOverview); }
    }

    public static OpCodeBase NotifyCallHistory
    {
      get { return Create(OpCodeValue.NotifyCallHistory); }
    }

    public static OpCodeBase NotifyCallHistoryRead
    {
      get { return Create(OpCodeValue.NotifyCallHistoryRead); }
    }

    public static OpCodeBase RequestCallHistory
    {
      get { return Create(OpCodeValue.RequestCallHistory); }
    }

    public static OpCodeBase OpenMap
    {
      get { return Create(OpCodeValue.OpenMap); }
    }

    public static OpCodeBase OpenNavigation
    {
      get { return Create(OpCodeValue.OpenNavigation); }
    }

    public static OpCodeBase RequestGPSFix
    {
      get { return Create(OpCodeValue.RequestGPSFix); }
    }

    public static OpCodeBase ReturnGPSFix
    {
      get { return Create(OpCodeValue.ReturnGPSFix); }
    }

    public static OpCodeBase AddContact
    {
      get { return Create(OpCodeValue.AddContact); }
    }

    public static OpCodeBase RemoveContact
    {
      get { return Create(OpCodeValue.RemoveContact); }
    }

    /// <summary>
    /// Sent by UpdateContact; its payload holds the row id, the command, the field and both values,
    /// but not the contact id.
    /// </summary>
    public static OpCodeBase UpdateContact
    {
      get { return Create(OpCodeValue.UpdateContact); }
    }

    /// <summary>
    /// Creates an OpCode Structure from an OpCodeValue
    /// </summary>
    /// <param name="value">Value to create</param>
    /// <returns>The correctly created OpCode structure</returns>
    public static OpCode Create(OpCodeValue value)
    {
      // The cast keeps the exact number because OpCodeValue is backed by ushort; for example
      // Create(OpCodeValue.UpdateContact) yields Value 0x0092.
      return new OpCode { Value = (ushort)value };
    }

    // Summary:
    //     Determines whether the specified object is equal to the current object.
    //
    // Parameters:
    //   obj:
    //     The object to compare with the current object.
    //
    // Returns:
    //     true if the specified object is equal to the current object; otherwise, false.
    public override bool Equals(object obj)
    {
      if (obj == null)
        return false;

      // Another OpCodeBase type with the same Value is not equal.
      if ((obj is OpCode) == false)
        return false;

      // Example: OpCode.Ping.Equals(OpCode.Create(OpCodeValue.Ping)) is true although the two are
      // separate instances, since only Value is compared.
      return base.Value == (obj as OpCode).Value;
    }

    // Summary:
    //     Serves as a hash function for a particular type.
    //
    // Returns:
    //     A hash code for the current System.Object.
    public override int GetHashCode()
    {
      // Hashing is left to OpCodeBase.
      return base.GetHashCode();
    }
  }
}
