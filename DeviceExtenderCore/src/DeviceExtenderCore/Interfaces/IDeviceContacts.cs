namespace DeviceExtenderCore.Interfaces
{
  #region Using Declarations

  using System; 
  using System.Collections.Generic;
  using System.Linq;
  using DeviceExtenderCore.DataClasses;
  using DeviceExtenderService.DataClasses;

  #endregion

  /// <param name="uniqueConnectionId">Unique connection ID for client stack</param>
  /// <param name="deviceKey">Unique device ID key (tailored for servers, don't use as a unique ID)</param>
  /// <param name="contactList">Enumeration holding a full list of contacts</param>
  /// <summary>
  /// Contact list response
  /// </summary>
  public delegate void ContactListHandler(
    string uniqueConnectionId,
    string deviceKey,
    IEnumerable<ContactInfo> contactList);

  /// <param name="uniqueConnectionId">Connection ID of client stack</param>
  /// <param name="deviceKey">Unique device ID key (tailored for servers, don't use as an ID</param>
  /// <param name="contactId">Unique contact ID</param>
  /// <param name="rowId">Unique row ID</param>
  /// <param name="command">Update command type/action</param>
  /// <param name="field">Contact field being updated</param>
  /// <param name="currentValue">Current value of field</param>
  /// <param name="proposedValue">Proposed (new) value</param>
  /// <summary>
  /// Message indicating that we've received a contact field update from a device.
  /// </summary>
  public delegate void ContactUpdateSentHandler(
    string uniqueConnectionId,
    string deviceKey,
    string contactId,
    string rowId,
    UpdateCommand command,
    ContactField field,
    string currentValue,
    string proposedValue);

  /// <param name="uniqueConnectionId">Unique Connection ID</param>
  /// <param name="deviceKey">Unique device ID key (temporary, specific for server usage, DO NOT USE AS ID)</param>
  /// <param name="thumbnailList">Thumbnail list</param>
  /// <summary>
  /// Thumbnail list handler
  /// </summary>
  public delegate void ThumbnailListHandler(
    string uniqueConnectionId,
    string deviceKey,
    ThumbnailList thumbnailList);

  /// <param name="uniqueConnectionId">Unique connection ID</param>
  /// <param name="contactQueryList">Enumeration of contact queries sent from a device</param>
  /// <param name="requestId">Unique request ID associated with a contact query</param>
  /// <summary>
  /// Contact query handler
  /// </summary>
  public delegate void ContactQueryHandler(
    string uniqueConnectionId,
    List<ContactQuery> contactQueryList,
    uint requestId);

  /// <param name="uniqueConnectionId">Connection ID for device</param>
  /// <param name="deviceKey">Device key</param>
  /// <param name="contact">Contact data for requested contact</param>
  /// <summary>
  /// Contact info handler
  /// </summary>
  public delegate void ContactInfoHandler(
    string uniqueConnectionId,
    string deviceKey,
    ContactInfo contact);

  /// <summary>
  /// Contact interface for accessing contact data on a device
  /// </summary>
  public interface IDeviceContacts
  {
    /// <summary>
    /// Occurs when [on contact update sent].
    /// </summary>
    event ContactUpdateSentHandler OnContactUpdateSent;

    /// <summary>
    /// Occurs when [on contact list notification].
    /// </summary>
    event ContactListHandler OnContactListNotification;

    /// <summary>
    /// Occurs when [on thumbnail list notification].
    /// </summary>
    event ThumbnailListHandler OnThumbnailListNotification;

    /// <summary>
    /// Occurs when [on contact query answered].
    /// </summary>
    event ContactQueryHandler OnContactQueryAnswered;

    /// <summary>
    /// Occurs when [on contact info received].
    /// </summary>
    event ContactInfoHandler OnContactInfoReceived;

    /// <summary>
    /// Event fired when synchronization is complete (always fired after the last ContactListHandler event)
    /// </summary>
    event Action OnContactListComplete;

    /// <summary>
    /// Tell the device to make an update to the contacts list. You must have retrieved a contact list by calling
    /// a UpdateDevice prior to calling this function in order for updates to be accepted by the device.
    /// </summary>
    /// <param name="contactId">Contact Id from the contact list</param>
    /// <param name="rowId">Row Id, may be zero if not relevant or known</param>
    /// <param name="updateCommand">Add, delete or update the value at field and rowId</param>
    /// <param name="field">ContactField type of the field being updated</param>
    /// <param name="currentValue">Expected value in the field. Verify the current value prior to updating phone,
    /// for example, or another client might have changed it since you last received an update. Include the normalized
    /// value of the phone or FormatAsParentheses format value, for example.</param>
    /// <param name="proposedValue">Proposed new value, must be empty when deleting</param>
    void UpdateContact(
      string contactId,
      string rowId,
      int updateCommand,
      int field,
      string currentValue,
      string proposedValue);

    /// <summary>
    /// Send a request to match caller ID for each phone number within the list. The response to this call is
    /// a ContactQueryResponse will an entry per phone number. The entry may include multiple contacts
    /// if more than one contact has the same phone number
    /// </summary>
    /// <param name="contactQueryList">List of contact queries</param>
    /// <returns>Request ID to match up with individual responses</returns>
    uint SendContactQuery(List<ContactQuery> contactQueryList);

    /// <summary>
    /// Requests a contact info response from the device which returns information about the
    /// designated contact.
    /// </summary>
    /// <param name="contactId">Unique contact ID</param>
    /// <returns>Unique requestID to match up call responses with requests</returns>
    uint SendContactInfoRequest(string contactId);

    /// <summary>
    /// Requests that the device send thumbnail images for each contact id requested. If a device replies with an
    /// empty response for any id, the image is no longer available and the caller should stop requesting it.
    /// 
    /// Currently the host device resizes the images to 96 by 96 pixels at the cost of CPU cycles but much less
    /// network bandwidth during each transfer.
    /// </summary>
    /// <param name="imageIdList">Ids of images requested</param>
    void SendThumbnailRequest(List<string> imageIdList);
  }
}
