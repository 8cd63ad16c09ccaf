/*
 * Models a contact as a JSON-mapped tree: a ContactInfo holds RawContact entries, and each
 * RawContact holds phone and email ContactData entries. Each public class here parses from and
 * serializes to JSON with Newtonsoft, so one ContactInfo.Parse fills the whole tree. ParseList
 * reads a batch wrapped in an object with a Contacts array and logs how many arrived.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

using AppsCommon;
using AppsCommon.Logging;

namespace DeviceExtenderCore.DataClasses
{
    public class ContactInfo
    {
        public string DisplayName { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public long ImageId { get; set; }
        public string LookupKey { get; set; }
        public IEnumerable<RawContact> RawContacts { get; set; }

        // Convenience member functions
        public static ContactInfo Parse(string jsonString)
        {
            return JsonConvert.DeserializeObject<ContactInfo>(jsonString);
        }

        // ListOfContacts is purely a helper class to make ParseList work
        private class ListOfContacts
        {
            /// <summary>
            /// The property name matches the JSON key Contacts; Newtonsoft matches names
            /// case-insensitively by default.
            /// </summary>
            public List<ContactInfo> Contacts { get; set; }
        }

        /// <summary>
        /// Expects JSON shaped like {"Contacts":[...]}. Any exception is logged and replaced with
        /// an empty list, so the method never returns null. This covers malformed JSON, and also a
        /// null result or an absent Contacts array, which fail when Count is read.
        /// </summary>
        public static IEnumerable<ContactInfo> ParseList(string jsonString)
        {
            try
            {
                ListOfContacts collection = JsonConvert.DeserializeObject<ListOfContacts>(jsonString);
                Log.LogInformation("Received {0} contacts", collection.Contacts.Count);
                return collection.Contacts;
            }
            catch (System.Exception ex)
            {
                Log.LogError(ex, "Contact list could not be parsed");
                return new List<ContactInfo>();
            }
        }

        public string ToJsonString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    public class RawContact
    {
        public long RawID { get; set; }
        /// <summary>
        /// Phone numbers and email addresses share the ContactData shape; the list holding an entry
        /// tells them apart.
        /// </summary>
        public IEnumerable<ContactData> PhoneNumbers { get; set; }
        public IEnumerable<ContactData> EmailAddresses { get; set; }

        // Convenience member functions
        public static RawContact Parse(string jsonString)
        {
            return JsonConvert.DeserializeObject<RawContact>(jsonString);
        }

        public string ToJsonString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    public class ContactData
    {
        public long RowId { get; set; }
        public string Data { get; set; }
        public int Type { get; set; }

        // Convenience member functions
        public static ContactData Parse(string jsonString)
        {
            return JsonConvert.DeserializeObject<ContactData>(jsonString);
        }

        public string ToJsonString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
