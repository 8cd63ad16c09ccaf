// Stand-in playing the phone: the phone's data (device, contacts, thumbnails, calls, conversations), loaded from phone-data.json.
namespace PhoneStandIn
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using DeviceExtenderCore.DataClasses;
    using DeviceExtenderService.DataClasses;
    using Newtonsoft.Json;

    /// <summary>
    /// Everything the stand-in phone knows, in 002's data classes
    /// </summary>
    internal class PhoneData
    {
        public DeviceInfo Device { get; set; }

        public int SignalStrength { get; set; }

        public int BatteryLevel { get; set; }

        public bool Charging { get; set; }

        public List<ContactInfo> Contacts { get; set; }

        public List<Thumbnail> Thumbnails { get; set; }

        public List<CallData> Calls { get; set; }

        public List<Conversation> Conversations { get; set; }

        /// <summary>
        /// Loads the data file and makes every list a mutable List, and fills each message with its
        /// conversation's address, contact id, thread id and display name.
        /// </summary>
        /// <param name="path">Path of the JSON data file</param>
        /// <returns>The loaded data</returns>
        public static PhoneData Load(string path)
        {
            PhoneData data = JsonConvert.DeserializeObject<PhoneData>(File.ReadAllText(path));
            data.Device = data.Device ?? new DeviceInfo();
            data.Contacts = data.Contacts ?? new List<ContactInfo>();
            data.Thumbnails = data.Thumbnails ?? new List<Thumbnail>();
            data.Calls = data.Calls ?? new List<CallData>();
            data.Conversations = data.Conversations ?? new List<Conversation>();

            foreach (ContactInfo contact in data.Contacts)
            {
                contact.RawContacts = (contact.RawContacts ?? new List<RawContact>()).ToList();
                foreach (RawContact raw in contact.RawContacts)
                {
                    raw.PhoneNumbers = (raw.PhoneNumbers ?? new List<ContactData>()).ToList();
                    raw.EmailAddresses = (raw.EmailAddresses ?? new List<ContactData>()).ToList();
                }
            }

            foreach (Conversation conversation in data.Conversations)
            {
                conversation.Messages = conversation.Messages ?? new List<ConversationThreadItem>();
                foreach (ConversationThreadItem message in conversation.Messages)
                {
                    data.FillMessage(conversation, message);
                }
            }

            return data;
        }

        /// <summary>
        /// The id the PC knows a conversation by: its contact's lookup key, or its address when no contact has it
        /// </summary>
        /// <param name="conversation">The conversation</param>
        /// <returns>Contact id or address</returns>
        public static string ConversationKey(Conversation conversation)
        {
            return string.IsNullOrEmpty(conversation.ContactId) ? conversation.Address : conversation.ContactId;
        }

        /// <summary>
        /// Compares two phone numbers by their digits; numbers of seven digits or more also match when one
        /// ends with the other (a local number against its international form).
        /// </summary>
        public static bool NumbersMatch(string a, string b)
        {
            string da = new string((a ?? string.Empty).Where(char.IsDigit).ToArray());
            string db = new string((b ?? string.Empty).Where(char.IsDigit).ToArray());
            if (da.Length == 0 || db.Length == 0)
            {
                return false;
            }

            if (da == db)
            {
                return true;
            }

            return da.Length >= 7 && db.Length >= 7 && (da.EndsWith(db) || db.EndsWith(da));
        }

        public ContactInfo FindContact(string lookupKey)
        {
            return this.Contacts.FirstOrDefault(c => c.LookupKey == lookupKey);
        }

        public ContactInfo FindContactByNumber(string number)
        {
            return this.Contacts.FirstOrDefault(c => c.RawContacts.Any(r => r.PhoneNumbers.Any(p => NumbersMatch(p.Data, number))));
        }

        public ContactInfo FindContactByRow(long rowId)
        {
            return this.Contacts.FirstOrDefault(c => c.RawContacts.Any(
                r => r.PhoneNumbers.Any(p => p.RowId == rowId) || r.EmailAddresses.Any(e => e.RowId == rowId)));
        }

        /// <summary>
        /// Finds a conversation by the contact id the PC uses for it, or by a phone number
        /// </summary>
        public Conversation FindConversation(string contactIdOrNumber)
        {
            if (string.IsNullOrEmpty(contactIdOrNumber))
            {
                return null;
            }

            return this.Conversations.FirstOrDefault(c => c.ContactId == contactIdOrNumber)
                ?? this.Conversations.FirstOrDefault(c => c.Address == contactIdOrNumber)
                ?? this.Conversations.FirstOrDefault(c => NumbersMatch(c.Address, contactIdOrNumber));
        }

        /// <summary>
        /// Finds the conversation with a number, or starts a new one
        /// </summary>
        public Conversation GetOrAddConversation(string contactId, string number)
        {
            Conversation conversation = this.FindConversation(contactId) ?? this.FindConversation(number);
            if (conversation == null)
            {
                ContactInfo contact = string.IsNullOrEmpty(contactId) ? this.FindContactByNumber(number) : this.FindContact(contactId);
                conversation = new Conversation
                {
                    ThreadId = this.Conversations.Count == 0 ? 1 : this.Conversations.Max(c => c.ThreadId) + 1,
                    Address = number,
                    ContactId = contact != null ? contact.LookupKey : string.Empty,
                    Messages = new List<ConversationThreadItem>()
                };
                this.Conversations.Add(conversation);
            }

            return conversation;
        }

        /// <summary>
        /// Copies the conversation's fields into one of its messages
        /// </summary>
        public void FillMessage(Conversation conversation, ConversationThreadItem message)
        {
            ContactInfo contact = this.FindContact(conversation.ContactId);
            message.Address = conversation.Address;
            message.ContactId = ConversationKey(conversation);
            message.ThreadId = conversation.ThreadId;
            message.DisplayName = contact != null ? contact.DisplayName : conversation.Address;
        }

        /// <summary>
        /// A row id no phone number or email address uses yet
        /// </summary>
        public long NextRowId()
        {
            IEnumerable<long> rows = this.Contacts.SelectMany(c => c.RawContacts)
                .SelectMany(r => r.PhoneNumbers.Concat(r.EmailAddresses)).Select(d => d.RowId);
            return rows.DefaultIfEmpty(0).Max() + 1;
        }
    }

    /// <summary>
    /// One SMS conversation with its messages (002's ConversationThreadItem)
    /// </summary>
    internal class Conversation
    {
        public int ThreadId { get; set; }

        public string Address { get; set; }

        public string ContactId { get; set; }

        public List<ConversationThreadItem> Messages { get; set; }
    }
}
