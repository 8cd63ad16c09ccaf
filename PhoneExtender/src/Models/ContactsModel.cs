/*
 * Keeps a per-device cache of contact models built from the contact lists a connected device
 * sends, plus a map from scrubbed phone numbers to contact lookup keys. Handlers subscribed in the
 * constructor fill and change this cache: a device-ready notice empties that device's list and the
 * number map, a list receipt fills them and requests missing thumbnails, and detail and update
 * notices change single entries. Public lookups read the cache under contactDictionaryLock, and
 * callers can ask for fresh details or push phone field edits back to the device. Where both locks
 * are taken, contactDictionaryLock is always acquired before contactNumberLock.
 */
namespace PhoneExtender.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using AppsCommon.Debug;
    using AppsCommon.Logging;
    using DeviceExtenderCore.DataClasses;
    using DeviceExtenderCore.DeviceAccess;
    using DeviceExtenderCore.Interfaces;
    using DeviceExtenderService.DataClasses;
    using DeviceExtenderService.Interfaces;
    using PhoneExtender.Interfaces;

    /// <summary>
    /// Contact model class
    /// </summary>
    public class ContactsModel : IContactsModel
    {
        private IReadyDeviceAccess deviceAccess;
        private IDeviceContacts deviceContacts;
        /// <summary>
        /// Maps a scrubbed phone number to the lookup key of the contact owning it, across all
        /// devices; guarded by contactNumberLock and emptied whenever any device becomes ready.
        /// </summary>
        private Dictionary<string, string> contactNumberMap = new Dictionary<string, string>();
        private IThumbCache thumbCache;
        /// <summary>
        /// Device key to that device's cached contacts; guarded by contactDictionaryLock, and a key
        /// once added is never removed, only its list emptied.
        /// </summary>
        private Dictionary<string, List<ContactDetailModel>> contactDictionary;
        private object contactDictionaryLock = new object();
        private object contactNumberLock = new object();
        private string lastDeviceKey = string.Empty;
        private List<string> thumbRequestList = new List<string>();
        /// <summary>
        /// Each event field starts as a no-op delegate, so the handlers below can call Invoke
        /// without a null check, even after every subscriber has been removed.
        /// </summary>
        private Action onCompleteContactList = new Action(() => { });
        private ContactRefreshHandler onRefreshContact = new ContactRefreshHandler((string c) => { });
        private ContactListUpdateHandler onUpdateContactList = new ContactListUpdateHandler((string c, List<string> e) => { });
        private ThumbnailListUpdateHandler onUpdateThumbnails = new ThumbnailListUpdateHandler((string c) => { });

        /// <summary>
        /// Initializes a new instance of the ContactsModel class
        /// </summary>
        public ContactsModel(IReadyDeviceAccess readyDevices, IThumbCache cache, IDeviceContacts contacts)
        {
            // The three dependencies are required because the constructor subscribes to their
            // events straight away.
            Contract.Assert(readyDevices != null, "readyDevices must not be null");
            Contract.Assert(cache != null, "thumbnail cache must not be null");
            Contract.Assert(contacts != null, "IDeviceContacts must not be null");

            this.deviceContacts = contacts;
            this.deviceAccess = readyDevices;
            this.thumbCache = cache;
            this.contactDictionary = new Dictionary<string, List<ContactDetailModel>>();

            // From here on the cache is filled only through these notifications; nothing is loaded
            // when the instance is built.
            this.deviceContacts.OnContactListNotification += this.OnContactListReceipt;
            this.deviceContacts.OnThumbnailListNotification += this.OnThumbnailListReceipt;
            this.deviceAccess.OnDeviceReady += this.OnDeviceReady;
            this.deviceContacts.OnContactUpdateSent += this.OnContactUpdated;
            this.deviceContacts.OnContactInfoReceived += this.OnContactDetailsReceived;
            this.deviceContacts.OnContactListComplete += this.OnContactListComplete;
        }

        /// <summary>
        /// Event handler fired when contact list has been fully sent up
        /// </summary>
        public event Action OnCompleteContactList
        {
            add
            {
                this.onCompleteContactList = (Action)Delegate.Combine(this.onCompleteContactList, value);
            }

            remove
            {
                this.onCompleteContactList = (Action)Delegate.Remove(this.onCompleteContactList, value);
            }
        }

        /// <summary>
        /// Event handler to refresh contact
        /// </summary>
        public event ContactRefreshHandler OnRefreshContact
        {
            add
            {
                this.onRefreshContact = (ContactRefreshHandler)Delegate.Combine(this.onRefreshContact, value);
            }

            remove
            {
                this.onRefreshContact = (ContactRefreshHandler)Delegate.Remove(this.onRefreshContact, value);
            }
        }

        /// <summary>
        /// Event handler to update contact list
        /// </summary>
        public event ContactListUpdateHandler OnUpdateContactList
        {
            add
            {
                this.onUpdateContactList = (ContactListUpdateHandler)Delegate.Combine(this.onUpdateContactList, value);
            }

            remove
            {
                this.onUpdateContactList = (ContactListUpdateHandler)Delegate.Remove(this.onUpdateContactList, value);
            }
        }

        /// <summary>
        /// Event fired when thumbnail list has been updated
        /// </summary>
        public event ThumbnailListUpdateHandler OnUpdateThumbnails
        {
            add
            {
                this.onUpdateThumbnails = (ThumbnailListUpdateHandler)Delegate.Combine(this.onUpdateThumbnails, value);
            }

            remove
            {
                this.onUpdateThumbnails = (ThumbnailListUpdateHandler)Delegate.Remove(this.onUpdateThumbnails, value);
            }
        }

        /// <summary>
        /// Returns list of contact models associated with connected device
        /// </summary>
        /// <param name="deviceKey">device ID</param>
        /// <returns>List of contact models</returns>
        public List<ContactDetailModel> GetContactDetailsByDevice(string deviceKey)
        {
            // Returns a new list holding the same model objects, so callers may enumerate it
            // freely, but edits to a contact are seen by the cache; an unknown device key gives
            // null, not an empty list.
            lock (this.contactDictionaryLock)
            {
                if (this.contactDictionary.ContainsKey(deviceKey))
                {
                    var contactList = new List<ContactDetailModel>();
                    var list = this.contactDictionary[deviceKey];
                    foreach (var contact in list)
                    {
                        contactList.Add(contact);
                    }

                    return contactList;
                }
            }

            return null;
        }

        /// <summary>
        /// Get contact string id from phone number
        /// </summary>
        /// <param name="phone">phone number</param>
        /// <returns>unique contact id</returns>
        public string GetContactIdFromPhone(string phone)
        {
            // Scrubbing happens here as well as when the map is built, so differently formatted
            // versions of the same number resolve to the same key; an unknown number gives an
            // empty string.
            lock (this.contactNumberLock)
            {
                var number = PhoneNumberScrubber.Scrub(phone);

                if (this.contactNumberMap.ContainsKey(number))
                {
                    return this.contactNumberMap[number];
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Try to retrieve contact name
        /// </summary>
        /// <param name="contactId">unique contact id</param>
        /// <param name="deviceId">unique device id</param>
        /// <param name="contactName">out contact name</param>
        /// <returns>true if name retrieved, false otherwise</returns>
        public bool TryGetContactName(string contactId, string deviceId, out string contactName)
        {
            bool ret = false;
            contactName = string.Empty;

            Contract.Assert(this.contactDictionary != null, "Contact dictionary must not be null");

            try
            {
                lock (this.contactDictionaryLock)
                {
                    // The new list is only a placeholder; TryGetValue overwrites it, with null
                    // when the device is absent.
                    var list = new List<ContactDetailModel>();
                    if (this.contactDictionary.TryGetValue(deviceId, out list))
                    {
                        // SingleOrDefault throws if two entries share the id; the catch below then
                        // logs it and the method returns false with an empty name.
                        var contact = list.SingleOrDefault(c => c.Id.Equals(contactId) && c.DeviceId.Equals(deviceId));
                        if (contact != null)
                        {
                            contactName = contact.DisplayName;
                            ret = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex, string.Format("Failure to retrieve contact name for contact {0}, device {1}", contactId, deviceId));
            }

            return ret;
        }

        /// <summary>
        /// Try to retrieve contact name
        /// </summary>
        /// <param name="contactId">unique contact id</param>
        /// <param name="deviceId">unique device id</param>
        /// <param name="firstName">first name</param>
        /// <param name="middleName">middle name</param>
        /// <param name="lastName">last name</param>
        /// <returns>true if name retrieved, false otherwise</returns>
        public bool TryGetFullContactName(string contactId, string deviceId, out string firstName, out string middleName, out string lastName)
        {
            bool ret = false;

            Contract.Assert(this.contactDictionary != null, "Contact dictionary must not be null");

            // Out parameters are set to empty before the lookup, so a false return always leaves
            // all three names empty.
            firstName = string.Empty;
            middleName = string.Empty;
            lastName = string.Empty;

            try
            {
                lock (this.contactDictionaryLock)
                {
                    var list = new List<ContactDetailModel>();
                    if (this.contactDictionary.TryGetValue(deviceId, out list))
                    {
                        // Same lookup as TryGetContactName: no match gives false, a duplicate id
                        // throws and is logged, and the names are copied from the cached model.
                        var contact = list.SingleOrDefault(c => c.Id.Equals(contactId) && c.DeviceId.Equals(deviceId));
                        if (contact != null)
                        {
                            firstName = contact.FirstName;
                            middleName = contact.MiddleName;
                            lastName = contact.LastName;
                            ret = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex, string.Format("Failure to retrieve contact full name details for contact {0}, device {1}", contactId, deviceId));
            }

            return ret;
        }

        /// <summary>
        /// Retrieve a contact detail
        /// </summary>
        /// <param name="contactId">contact id</param>
        /// <param name="deviceId">device id</param>
        /// <param name="requestFresh">whether to retrieve fresh or not</param>
        /// <param name="details">out contact detail</param>
        /// <returns>true if retrieved, false otherwise</returns>
        public bool TryGetContact(string contactId, string deviceId, bool requestFresh, out ContactDetailModel details)
        {
            bool ret = false;

            Contract.Assert(this.contactDictionary != null, "Contact dictionary must not be null");

            // Details point at the live cached model, so a later refresh done by
            // OnContactDetailsReceived changes the same object the caller holds.
            details = null;

            try
            {
                lock (this.contactDictionaryLock)
                {
                    var list = new List<ContactDetailModel>();
                    if (this.contactDictionary.TryGetValue(deviceId, out list))
                    {
                        var contact = list.SingleOrDefault(c => c.Id.Equals(contactId) && c.DeviceId.Equals(deviceId));
                        if (contact != null)
                        {
                            details = contact;
                            ret = true;
                            // A fresh request is sent only when this contact has not yet been
                            // refreshed and the caller asked for it; the reply arrives through
                            // OnContactDetailsReceived, which sets RefreshDone and stops later
                            // repeat requests.
                            if (!contact.RefreshDone)
                            {
                                // request fresh contact details
                                if (requestFresh)
                                {
                                    // If this send throws, details and ret are already set, so the
                                    // method still returns true after logging the error.
                                    this.deviceContacts.SendContactInfoRequest(contact.Id);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex, string.Format("Failure to retrieve contact details for contact {0}, device {1}", contactId, deviceId));
            }

            return ret;
        }

        /// <summary>
        /// Send contact update to primary
        /// </summary>
        /// <param name="deviceKey">unique device key</param>
        /// <param name="contactId">unique contact id</param>
        /// <param name="previousType">prev field type</param>
        /// <param name="newType">new field type</param>
        /// <param name="previousData">prev field value</param>
        /// <param name="newData">new field value</param>
        public void SendContactDataUpdate(string deviceKey, string contactId, int previousType, int newType, string previousData, string newData)
        {
            // GetContactDetailsByDevice takes the same lock again; Monitor locks are reentrant on
            // the same thread, so this does not block.
            lock (this.contactDictionaryLock)
            {
                var list = this.GetContactDetailsByDevice(deviceKey);
                // Matches on contact id alone; an unknown device gives a null list and nothing is
                // sent, and unlike the TryGet methods a duplicate id throws out of this method.
                var contact = list?.SingleOrDefault(c => c.Id.Equals(contactId));
                if (contact != null)
                {
                    long rowId = -1;
                    // The row is found by the old number, so previousData must match a number
                    // stored on the cached contact; if no row is found, nothing is sent.
                    var ret = contact.TryGetRowDataId(previousData, true, out rowId);
                    if (ret)
                    {
                        // only update if changed
                        if (previousType != newType)
                        {
                            this.deviceContacts.UpdateContact(contactId, rowId.ToString(), (int)UpdateCommand.UpdateField, (int)ContactField.PhoneType, previousType.ToString(), newType.ToString());
                        }

                        // The number comparison ignores case, so data differing only in letter
                        // case sends no PhoneNumber update.
                        if (ret && !previousData.ToLower().Equals(newData.ToLower()))
                        {
                            // The cached model is not changed here; it changes when the contacts
                            // service raises OnContactUpdateSent and OnContactUpdated applies the
                            // edit.
                            this.deviceContacts.UpdateContact(contactId, rowId.ToString(), (int)UpdateCommand.UpdateField, (int)ContactField.PhoneNumber, previousData, newData);
                        }
                    }
                }
            }
        }

        private void OnContactListComplete()
        {
            // Only forwards the notice; the cache is not touched when the list is complete.
            this.onCompleteContactList.Invoke();
        }

        private void OnDeviceReady(string connectionId, DeviceInfo deviceInfo)
        {
            lock (this.contactDictionaryLock)
            {
                this.lastDeviceKey = deviceInfo.DeviceKey;
                // The number map holds entries for every device, so it is cleared in full, not
                // just the entries of the device now ready.
                this.thumbRequestList.Clear();
                lock (this.contactNumberLock)
                {
                    contactNumberMap.Clear();
                }

                // The device's list is emptied but its key is kept, so the next list receipt
                // appends to an empty list; without this, a resent list would duplicate every
                // contact and make the SingleOrDefault lookups throw.
                if (this.contactDictionary.ContainsKey(deviceInfo.DeviceKey))
                {
                    this.contactDictionary[deviceInfo.DeviceKey].Clear();
                }
            }
        }

        private void OnContactDetailsReceived(string uniqueConnectionId, string deviceKey, ContactInfo contact)
        {
            lock (this.contactDictionaryLock)
            {
                try
                {
                    Log.LogInformation("Executing OnContactDetailsReceived");
                    var list = new List<ContactDetailModel>();
                    if (this.contactDictionary.TryGetValue(deviceKey, out list))
                    {
                        // Replies are matched by the contact's LookupKey, the same value stored as
                        // the model's Id when the list was received; a reply for an unknown
                        // contact or device is dropped.
                        var refreshContact = list.SingleOrDefault(c => c.Id.Equals(contact.LookupKey));
                        if (refreshContact != null)
                        {
                            // RefreshDone is set before the data is copied, and subscribers are
                            // notified with the lookup key while the lock is still held.
                            refreshContact.RefreshDone = true;
                            refreshContact.RefreshContact(contact);
                            this.onRefreshContact.Invoke(contact.LookupKey);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.LogError(ex, "Exception occurred in OnContactDetailsReceived");
                }
            }
        }

        private void OnContactListReceipt(string uniqueConnectionId, string deviceKey, IEnumerable<ContactInfo> contactList)
        {
            // A null list is logged and ignored, so the cache and subscribers stay as they were.
            if (contactList == null)
            {
                Log.LogError("Contact list passed to ContactsModel OnContactListReceipt was null");
                return;
            }

            lock (this.contactDictionaryLock)
            {
                try
                {
                    Log.LogInformation("Executing OnContactListReceipt");
                    // The first list for a device creates its entry; later lists append to it,
                    // which depends on OnDeviceReady having emptied it first.
                    if (!this.contactDictionary.ContainsKey(deviceKey))
                    {
                        this.contactDictionary.Add(deviceKey, new List<ContactDetailModel>());
                    }

                    Log.LogInformation("populating contact info");
                    (contactList as List<ContactInfo>).ForEach(c =>
                    {
                        this.contactDictionary[deviceKey].Add(new ContactDetailModel(c, deviceKey));
                        lock (this.contactNumberLock)
                        {
                            // Every number of the new model is scrubbed and mapped to its contact;
                            // a number shared by two contacts ends up pointing at the later one in
                            // the list.
                            this.contactDictionary[deviceKey].Last().PhoneNumbers.Keys.ToList().ForEach(n => this.contactNumberMap[PhoneNumberScrubber.Scrub(n)] = c.LookupKey);
                        }
                    });

                    // Subscribers get the lookup keys of this batch only, in list order, not of
                    // every contact cached for the device.
                    List<string> ids = new List<string>();
                    (contactList as List<ContactInfo>).ForEach(p =>
                    {
                        ids.Add(p.LookupKey);
                    });

                    Log.LogInformation("Notifiying OnContactUpdate");
                    this.onUpdateContactList.Invoke(deviceKey, ids);

                    Log.LogInformation("Sending thumbnail request");
                    var requestList = new List<string>();
                    var path = string.Empty;
                    (contactList as List<ContactInfo>).ForEach(c =>
                    {
                        // A thumbnail is requested only for contacts with a positive ImageId that
                        // the cache does not already hold; the cached path itself is not used.
                        if ((c.ImageId > 0) && !this.thumbCache.GetImagePath(c.LookupKey, deviceKey, out path))
                        {
                            requestList.Add(c.LookupKey);
                        }
                    });

                    // All missing thumbnails go out as one request, and none is sent when every
                    // image is cached or absent.
                    if (requestList.Count > 0)
                    {
                        this.deviceContacts.SendThumbnailRequest(requestList);
                    }

                    Log.LogInformation("Completing OnContactListReceipt");
                }
                catch (Exception e)
                {
                    // Unlike the other handlers, this one rethrows after logging, so the failure
                    // reaches whoever raised the notification.
                    Log.LogError(e, "Exception occurred in OnContactListReceipt");
                    throw;
                }
            }
        }

        private void OnThumbnailListReceipt(string uniqueConnectionId, string deviceKey, ThumbnailList thumbnailList)
        {
            // The thumbnail payload is not read here; subscribers get only the device key and are
            // left to query the thumbnail cache.
            this.onUpdateThumbnails.Invoke(deviceKey);
        }

        private void OnContactUpdated(string uniqueConnectionId, string deviceKey, string contactId, string rowId, UpdateCommand command, ContactField field, string currentValue, string proposedValue)
        {
            lock (this.contactDictionaryLock)
            {
                // The reentrant lock lets this nested call take contactDictionaryLock again; an
                // unknown device or contact means the update is ignored.
                var list = this.GetContactDetailsByDevice(deviceKey);
                var contact = list?.SingleOrDefault(c => c.Id.Equals(contactId));

                if (contact != null)
                {
                    switch (command)
                    {
                        // Create commands leave the cache unchanged, as does any command value not
                        // listed here.
                        case UpdateCommand.CreateField:
                            break;

                        case UpdateCommand.UpdateField:
                            // The row id, field and both values are handed to the model, which
                            // changes the cached entry in place.
                            contact.UpdateContactDetail(field, rowId, currentValue, proposedValue);
                            break;

                        case UpdateCommand.DeleteField:
                            contact.DeleteContactDetail(field, currentValue);
                            break;
                    }
                }
            }
        }
    }
}
