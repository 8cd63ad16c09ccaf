namespace PhoneExtender.Interfaces
{
    using System;
    using System.Collections.Generic;

    using PhoneExtender.Models;

    /// <summary>
    /// Fresh details of a contact arrived from the device
    /// </summary>
    /// <param name="contactId">Unique contact id</param>
    public delegate void ContactRefreshHandler(string contactId);

    /// <summary>
    /// The contact list of a device arrived
    /// </summary>
    /// <param name="deviceKey">Unique device key</param>
    /// <param name="contactIds">Ids of the contacts in the list</param>
    public delegate void ContactListUpdateHandler(string deviceKey, List<string> contactIds);

    /// <summary>
    /// Thumbnails of a device's contacts arrived
    /// </summary>
    /// <param name="deviceKey">Unique device key</param>
    public delegate void ThumbnailListUpdateHandler(string deviceKey);

    /// <summary>
    /// The contacts of the connected devices
    /// </summary>
    public interface IContactsModel
    {
        /// <summary>
        /// Raised when the contact list has been fully sent up
        /// </summary>
        event Action OnCompleteContactList;

        /// <summary>
        /// Raised when fresh details of a contact arrived
        /// </summary>
        event ContactRefreshHandler OnRefreshContact;

        /// <summary>
        /// Raised when a contact list arrived
        /// </summary>
        event ContactListUpdateHandler OnUpdateContactList;

        /// <summary>
        /// Raised when thumbnails arrived
        /// </summary>
        event ThumbnailListUpdateHandler OnUpdateThumbnails;

        /// <summary>
        /// Returns the contacts of a device
        /// </summary>
        /// <param name="deviceKey">Unique device key</param>
        /// <returns>The contacts, null when none are known for the device</returns>
        List<ContactDetailModel> GetContactDetailsByDevice(string deviceKey);

        /// <summary>
        /// Returns the id of the contact holding a phone number
        /// </summary>
        /// <param name="phone">Phone number</param>
        /// <returns>Unique contact id, empty when no contact holds the number</returns>
        string GetContactIdFromPhone(string phone);

        /// <summary>
        /// Tries to retrieve a contact's display name
        /// </summary>
        bool TryGetContactName(string contactId, string deviceId, out string contactName);

        /// <summary>
        /// Tries to retrieve a contact's first, middle and last name
        /// </summary>
        bool TryGetFullContactName(string contactId, string deviceId, out string firstName, out string middleName, out string lastName);

        /// <summary>
        /// Tries to retrieve a contact, asking the device for fresh details if requested and not yet done
        /// </summary>
        bool TryGetContact(string contactId, string deviceId, bool requestFresh, out ContactDetailModel details);

        /// <summary>
        /// Sends a change of a contact's phone number and type to the device
        /// </summary>
        void SendContactDataUpdate(string deviceKey, string contactId, int previousType, int newType, string previousData, string newData);
    }
}
