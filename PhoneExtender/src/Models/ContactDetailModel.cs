/*
 * Holds one contact's names and its phone numbers and email addresses. Each dictionary is keyed by
 * the number or address text and maps to a ContactDataModel holding the row id and type code. The
 * data constructor and RefreshContact build this from a ContactInfo, merging all its raw contacts.
 * TryGetRowDataId turns a value back into its row id, and UpdateContactDetail and
 * DeleteContactDetail apply single-field edits in place. Because values are the keys, changing a
 * number or address moves its entry to a new key, while type changes find the entry by row id.
 */
namespace PhoneExtender.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using AppsCommon.Debug;

    using DeviceExtenderCore.DataClasses;

    public class ContactDetailModel
    {
        /// <summary>
        /// Empty contact: every string empty, no photo, no numbers or addresses.
        /// </summary>
        public ContactDetailModel()
        {
            this.Id = string.Empty;
            this.DisplayName = string.Empty;
            this.FirstName = this.DisplayName;
            this.MiddleName = string.Empty;
            this.LastName = string.Empty;
            this.HasPhoto = false;
            this.DeviceId = string.Empty;
            this.RefreshDone = false;

            this.PhoneNumbers = new Dictionary<string, ContactDataModel>();
            this.EmailAddresses = new Dictionary<string, ContactDataModel>();
        }

        public ContactDetailModel(ContactInfo contact, string device)
        {
            Contract.Assert(contact != null, "ContactInfo was null");

            this.Id = contact.LookupKey ?? string.Empty;
            this.DisplayName = contact.DisplayName ?? string.Empty;
            // DisplayName is set first so a missing first name can fall back to it: FirstName null
            // with DisplayName "Support" gives "Support".
            this.FirstName = contact.FirstName ?? this.DisplayName;
            this.MiddleName = contact.MiddleName ?? string.Empty;
            this.LastName = contact.LastName ?? string.Empty;

            // Any positive ImageId counts as a photo; zero or negative means none.
            this.HasPhoto = contact.ImageId > 0;
            this.DeviceId = device ?? string.Empty;
            // RefreshDone starts false and changes only through its public setter.
            this.RefreshDone = false;

            this.PhoneNumbers = new Dictionary<string, ContactDataModel>();
            this.EmailAddresses = new Dictionary<string, ContactDataModel>();
            
            // All raw contacts feed the same two dictionaries, so the contact shows the union of
            // their numbers and addresses.
            if (contact.RawContacts != null)
            {
                foreach (var rawContact in contact.RawContacts)
                {
                    // The lists are cast to List<ContactData> to use ForEach, so they must be that
                    // type at run time. Assigning through the indexer means a value repeated
                    // across raw contacts keeps the last one's row and type instead of throwing.
                    if (rawContact.PhoneNumbers != null)
                    {
                        (rawContact.PhoneNumbers as List<ContactData>).ForEach(
                            p => this.PhoneNumbers[p.Data] = new ContactDataModel{ Row = p.RowId, Data = p.Data, Type = p.Type });
                    }

                    if (rawContact.EmailAddresses != null)
                    {
                        (rawContact.EmailAddresses as List<ContactData>).ForEach(
                            e => this.EmailAddresses[e.Data] = new ContactDataModel{ Row = e.RowId, Data = e.Data, Type = e.Type });
                    }
                }
            }
        }

        public string Id { get; private set; }
 
        public string DisplayName { get; private set; }

        public string FirstName { get; private set; }

        public string MiddleName { get; private set; }

        public string LastName { get; private set; }

        public bool HasPhoto { get; private set; }

        public string DeviceId { get; private set; }

        public bool RefreshDone { get; set; }

        public IDictionary<string, ContactDataModel> PhoneNumbers { get; private set; }

        public IDictionary<string, ContactDataModel> EmailAddresses { get; private set; }

        /// <summary>
        /// Replaces the names and rebuilds both dictionaries from the new details, so entries
        /// missing from them disappear. Id changes too, while HasPhoto, DeviceId and RefreshDone
        /// keep their values.
        /// </summary>
        public void RefreshContact(ContactInfo details)
        {
            Contract.Assert(details != null, "ContactInfo was null");
            this.Id = details.LookupKey ?? string.Empty;
            this.DisplayName = details.DisplayName ?? string.Empty;
            this.FirstName = details.FirstName ?? this.DisplayName;
            this.MiddleName = details.MiddleName ?? string.Empty;
            this.LastName = details.LastName ?? string.Empty;

            // New dictionaries are created instead of clearing the old ones, so anyone still
            // holding the old dictionaries keeps the previous contents.
            this.PhoneNumbers = new Dictionary<string, ContactDataModel>();
            this.EmailAddresses = new Dictionary<string, ContactDataModel>();
            if (details.RawContacts != null)
            {
                foreach (var rawContact in details.RawContacts)
                {
                    if (rawContact.PhoneNumbers != null)
                    {
                        (rawContact.PhoneNumbers as List<ContactData>).ForEach(
                            p => this.PhoneNumbers[p.Data] =  new ContactDataModel{ Row = p.RowId, Data = p.Data, Type = p.Type });
                    }

                    if (rawContact.EmailAddresses != null)
                    {
                        (rawContact.EmailAddresses as List<ContactData>).ForEach(
                            e => this.EmailAddresses[e.Data] = new ContactDataModel{ Row = e.RowId, Data = e.Data, Type = e.Type });
                    }
                }
            }
        }

        /// <summary>
        /// Finds the row id for a number or address by exact key. The lookup is case-sensitive and
        /// must match the stored text, separators included; a miss gives -1 and false.
        /// </summary>
        public bool TryGetRowDataId(string data, bool isPhoneNumber, out long rowId)
        {
            ContactDataModel result = new ContactDataModel();
            if (isPhoneNumber)
            {
                if (this.PhoneNumbers != null &&
                    this.PhoneNumbers.TryGetValue(data, out result))
                {
                    rowId = result.Row;
                    return true;
                }
            }
            else
            {
                if (this.EmailAddresses != null &&
                    this.EmailAddresses.TryGetValue(data, out result))
                {
                    rowId = result.Row;
                    return true;
                }
            }

            rowId = -1;
            return false;
        }

        /// <summary>
        /// Name fields take newValue directly and ignore rowId and oldValue. Number and address
        /// edits find their entry by oldValue, while type edits find it by rowId, and unlisted
        /// fields change nothing.
        /// </summary>
        public void UpdateContactDetail(ContactField field, string rowId, string oldValue, string newValue)
        {
            switch (field)
            {
                case ContactField.DisplayName:
                    this.DisplayName = newValue;
                    break;
                case ContactField.FirstName:
                    this.FirstName = newValue;
                    break;
                case ContactField.MiddleName:
                    this.MiddleName = newValue;
                    break;
                case ContactField.LastName:
                    this.LastName = newValue;
                    break;
                case ContactField.EmailAddress:
                    {
                        var emailData = new ContactDataModel();
                        if (this.EmailAddresses != null &&
                            this.EmailAddresses.TryGetValue(oldValue, out emailData))
                        {
                            // The same object is re-keyed, so its row id and type survive. If
                            // newValue was already a key, that entry is replaced, and an unknown
                            // oldValue changes nothing.
                            emailData.Data = newValue;
                            this.EmailAddresses.Remove(oldValue);
                            this.EmailAddresses[newValue] = emailData;
                        }

                        break;
                    }

                case ContactField.PhoneNumber:
                    {
                        var phoneData = new ContactDataModel();
                        if (this.PhoneNumbers != null &&
                            this.PhoneNumbers.TryGetValue(oldValue, out phoneData))
                        {
                            phoneData.Data = newValue;
                            this.PhoneNumbers.Remove(oldValue);
                            this.PhoneNumbers[newValue] = phoneData;
                        }

                        break;
                    }

                case ContactField.PhoneType:
                    {
                        if (this.PhoneNumbers != null)
                        {
                            // rowId is parsed for each entry compared. A row shared by two entries
                            // makes SingleOrDefault throw, and no match leaves everything as is.
                            var phoneData = this.PhoneNumbers.Values.SingleOrDefault(p => p.Row == Convert.ToInt64(rowId));
                            if (phoneData != null)
                            {
                                // newValue is parsed as the numeric type code: rowId "42" with
                                // newValue "2" sets Type 2 on the entry whose Row is 42.
                                this.PhoneNumbers[phoneData.Data].Type = Convert.ToInt32(newValue);
                            }
                        }

                        break; 
                    }

                case ContactField.EmailType:
                    {
                        if (this.EmailAddresses != null)
                        {
                            var emailData = this.EmailAddresses.Values.SingleOrDefault(e => e.Row == Convert.ToInt64(rowId));
                            if (emailData != null) 
                            {
                                this.EmailAddresses[emailData.Data].Type = Convert.ToInt32(newValue);
                            }
                        }

                        break;
                    }
            }
        }

        /// <summary>
        /// Removes a number or address by its exact text; other fields and unknown values are
        /// ignored.
        /// </summary>
        public void DeleteContactDetail(ContactField field, string value)
        {
            switch (field)
            {
                case ContactField.EmailAddress:
                    {
                        if (this.EmailAddresses != null && this.EmailAddresses.ContainsKey(value))
                        {
                            this.EmailAddresses.Remove(value);
                        }

                        break;
                    }

                case ContactField.PhoneNumber:
                    {
                        if (this.PhoneNumbers != null && this.PhoneNumbers.ContainsKey(value))
                        {
                            this.PhoneNumbers.Remove(value);
                        }

                        break;
                    }
            }
        }
    }

    /// <summary>
    /// One phone or email row: the device row id, the numeric type code and the value itself. The
    /// same Type is read as a PhoneType or an EmailType, so the caller must pick the getter that
    /// matches the dictionary the entry came from.
    /// </summary>
    public class ContactDataModel
    {
        public long Row { get; set; }
        public int Type { get; set; }
        public string Data { get; set; }

        public PhoneType GetPhoneType()
        {
            return (PhoneType)this.Type;
        }

        public EmailType GetEmailType()
        {
            return (EmailType)this.Type;
        }
    }
}
