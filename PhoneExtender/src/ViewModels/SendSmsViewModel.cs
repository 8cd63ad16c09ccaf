using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading; 
using System.Windows.Input;

using AppsCommon.Debug;
using AppsCommon.Logging;
using AppsCommon.IoC;
using AppsCommon.UI.Util;
using AppsCommon.UI.ViewModels;
using AppsCommon.UI.ViewModelHelpers;

using PhoneExtender.Models;

using DeviceExtenderCore;
using DeviceExtenderCore.Interfaces;
using DeviceExtenderCore.DeviceAccess;
using DeviceExtenderService.DataClasses;

using PhoneExtender.Interfaces;

namespace PhoneExtender.ViewModels
{
    /// <summary>
    /// Model/view handler for SendSms dialog form
    /// </summary>
    public class SendSmsViewModel : ViewModelBase<SendSmsViewModel>,
        IButtonViewModel, ITextBoxViewModel, ILiveTextBoxViewModel
    {
        #region Constructor
        /// <summary>
        /// Constructor for SendSmsViewModel
        /// </summary>
        public SendSmsViewModel(IDispatcherViewModel dispatch)
        {
            dispatcher = dispatch;
            SendTag = new ButtonTag("Send", this);
            Addresses = new ObservableCollection<SmsAddressItem>();
            ContactNumbers = new SortableObservableCollection<ContactComboItem>();
            contacts = IoC.Resolve<IContactsModel>();
            thumbCache = IoC.Resolve<IThumbCache>();
            access = IoC.Resolve<IReadyDeviceAccess>();
            deviceMessaging = IoC.Resolve<IDeviceMessaging>();
            deviceContacts = IoC.Resolve<IDeviceContacts>();

            deviceMessaging.OnSmsSendStatus += OnUpdateSendStatus;
            deviceContacts.OnContactQueryAnswered += OnContactQueryAnswered;
            SendToAddressTag = new LiveTextBoxTag("SendToAddress", this);
            TextContentTag = new TextBoxTag("SendSms", this);
            SearchItemAddedTag = new ButtonTag("SearchItemAdded", this);
            ClearButtonTag = new ButtonTag("Clear", this);
        }
        #endregion Constructor

        #region Events
        /// <summary>
        /// Event raised to inform the application to close our window
        /// </summary>
        public event Action OnClose = () => { };

        /// <summary>
        /// Event raised to inform the application that the list of addresses we are tracking 
        /// has been updated.
        /// </summary>
        public event Action OnAddressesChanged = () => { };

        /// <summary>
        /// Allow drop-down to request the view to scroll itself up.
        /// </summary>
        public event Action OnDropDownScrollUp = () => { };

        /// <summary>
        /// Allow drop-down to request the view to scroll itself down.
        /// </summary>
        public event Action OnDropDownScrollDown = () => { };
        #endregion

        #region Properties

        /// <summary>
        /// Accessor for current collection of possible send targets 
        /// </summary>
        public SortableObservableCollection<ContactComboItem> ContactNumbers { get; private set; }

        /// <summary>
        /// Accessor for current collection of addresses to be sent to 
        /// </summary>
        public ObservableCollection<SmsAddressItem> Addresses { get; private set; }

        /// <summary>
        /// Message dialog status accessor
        /// </summary>
        public SendingStatus MessageSendStatus
        {
            get
            {
                return msgSendStatus;
            }

            set
            {
                msgSendStatus = value;
                NotifyPropertyChanged(p => p.MessageSendStatus);
            }
        }

        /// <summary>
        /// Is the "add new item" element highlighted?
        /// </summary>
        public bool IsExtraItemHighlighted
        {
            get
            {
                return highlightExtraItem;
            }

            set
            {
                highlightExtraItem = value;
                NotifyPropertyChanged(p => p.IsExtraItemHighlighted);
            }
        }

        /// <summary>
        /// Accessor for last selected index in drop down box 
        /// </summary>
        public int SelectedIndex
        {
            get
            {
                return selectedIndex;
            }

            set
            {
                previousIndex = selectedIndex;
                selectedIndex = value;
                if (selectedIndex >= 0)
                {
                    if (selectedIndex < ContactNumbers.Count)
                    {
                        ContactNumbers[selectedIndex].IsHighlighted = true;
                        IsExtraItemHighlighted = false;
                    }
                    else
                    {
                        IsExtraItemHighlighted = true;
                    }
                }
                if (previousIndex >= 0 && selectedIndex != previousIndex)
                {
                    if (previousIndex < ContactNumbers.Count)
                    {
                        ContactNumbers[previousIndex].IsHighlighted = false;
                    }
                    else
                    {
                        IsExtraItemHighlighted = false;
                    }
                }

                NotifyPropertyChanged(p => p.SelectedIndex);
            }
        }

        /// <summary>
        /// Accessor for the last selected contact 
        /// </summary>
        public ContactComboItem SelectedContact
        {
            get
            {
                return selectedContact;
            }

            set
            {
                selectedContact = value;
                if (selectedContact != null)
                {
                    sendAddress = selectedContact.Name;
                    AddCurrentAddress();
                }
                NotifyPropertyChanged(p => p.SelectedContact);
            }
        }

        /// <summary>
        /// The textbox tag for the sms content.
        /// </summary>
        public TextBoxTag TextContentTag { get; private set; }

        /// <summary>
        /// The live textbox tag for the send-to address.
        /// </summary>
        public LiveTextBoxTag SendToAddressTag { get; private set; }

        /// <summary>
        /// We always send to a new address, this is how
        /// the dialog knows what to use.
        /// </summary>
        public string SendAddress
        {
            get
            {
                return sendAddress;
            }

            set
            {
                sendAddress = value;
                NotifyPropertyChanged(p => p.SendAddress);
            }
        }

        /// <summary>
        /// Controls whether or not the dialog forms message content is enabled.
        /// </summary>
        public bool EnableSend
        {
            get
            {
                return enableSendButton;
            }

            set
            {
                enableSendButton = value;
                NotifyPropertyChanged(p => p.EnableSend);
            }
        }

        /// <summary>
        /// The actual message to send.
        /// </summary>
        public string SmsMessage
        {
            get;
            set;
        }

        /// <summary>
        /// Send button tag.
        /// </summary>
        public ButtonTag SendTag { get; private set; }

        /// <summary>
        /// Button for the first target of the dialog when no initial target has been specified.
        /// </summary>
        public ButtonTag SearchItemAddedTag { get; private set; }

        /// <summary>
        /// Clear button tag.
        /// </summary>
        public ButtonTag ClearButtonTag { get; private set; }
        #endregion Properties

        #region Methods

        /// <summary>
        /// Tell the model that we are opening the dialog for a specific target
        /// </summary>
        /// <param name="contactId">The id of the contact we want to add.</param>
        /// <param name="address">The number within the contact that we are opening for.</param>
        public void AddInitialTarget(string contactId, string address)
        {
            List<ContactDetailModel> contactList = contacts.GetContactDetailsByDevice(access.GetActiveConnectionKey());

            // Get the contact detail from the account that holds the id specified.
            ContactDetailModel contact = contactList == null ? null :
                contactList.SingleOrDefault(c => c.Id == contactId);
            if (contact != null)
            {
                // Found the contact, does it have the initial number we are sending to?
                foreach (string number in contact.PhoneNumbers.Keys)
                {
                    if (PhoneNumberScrubber.Scrub(address) == PhoneNumberScrubber.Scrub(number))
                    {
                        SendAddress = contact.DisplayName;
                        byte[] image = contact.HasPhoto ? 
                            GetThumbnail(contactId, access.GetActiveConnectionKey()) : null;
                        selectedContact = new ContactComboItem(
                            contact.DisplayName, 
                            contactId,
                           address,
                           PhoneType.Other,
                           image
                            );
                        AddCurrentAddress();
                        return;
                    }
                }
            }
            SendAddress = address;
            AddCurrentAddress();
        }

        /// <summary>
        /// Text box content has changed. If it's the search box it means a
        /// new search should be started.
        /// </summary>
        /// <param name="propertyName">The property bound to the live textbox that changed.</param>
        public void TextChange(string propertyName)
        {
            if (propertyName.Equals("SendToAddress"))
            {
                dispatcher.BeginInvoke(new ThreadStart(() =>
                {
                    // Begin by clearing the contact numbers collection
                    foreach (ContactComboItem item in ContactNumbers)
                    {
                        item.OnTargetSelected -= OnAddressSelected;
                    }
                    ContactNumbers.Clear();
                }));
                
                // Search for name if its in the TextBox
                if (!string.IsNullOrEmpty(sendAddress))
                {
                    // Add contacts who have a field containing the search term 
                    Dictionary<string, ContactComboItem> numbersAdded =
                        new Dictionary<string, ContactComboItem>();
                    string device = access.GetActiveConnectionKey();
                    if (string.IsNullOrEmpty(device))
                    {
                        return;
                    }
                    List<ContactDetailModel> contactList;
                    contactList = contacts.GetContactDetailsByDevice(device);
                    if (contactList != null)
                    {
                        // Order contact results by Name
                        contactList = contactList.OrderBy(p => p.DisplayName).ToList();

                        foreach (var contact in contactList)
                        {
                            if (contact.DisplayName.ToLower().Contains(sendAddress.ToLower()))
                            {
                                foreach (var number in contact.PhoneNumbers.Keys)
                                {
                                    if (!string.IsNullOrEmpty(number))
                                    {
                                        if (numbersAdded.Count <= 5
                                           && !numbersAdded.ContainsKey(number + contact.DisplayName))
                                        {
                                            byte[] image = contact.HasPhoto ?
                                                GetThumbnail(contact.Id, device) : null;
                                            ContactComboItem comboItem = new ContactComboItem(contact.DisplayName, contact.Id,
                                                number, contact.PhoneNumbers[number].GetPhoneType(), image);
                                            comboItem.OnTargetSelected += OnAddressSelected;
                                            numbersAdded.Add(comboItem.Number + comboItem.Name, comboItem);
                                        }
                                    }
                                }
                            }
                        }
                        List<ContactComboItem> sortedList = numbersAdded.Values.OrderBy(p => p.Name).ToList();

                        dispatcher.BeginInvoke(new ThreadStart(() =>
                        {
                            // Add the items we've found to the update list to fill the drop down
                            ContactNumbers.AddRange(sortedList);
                            SelectedIndex = 0;
                        }));
                    }
                }
            }
        }

        /// <summary>
        /// Specifies the contact number to activate in the drop-down box, indicating that it was
        /// used in a context menu "ReplyTo" action.
        /// </summary>
        /// <param name="contactNumber">The number we wish to select in the drop-down.</param>
        public void SetIndex(string contactNumber)
        {
            var item = ContactNumbers.FirstOrDefault(c => c.Number.Equals(contactNumber));
            if (item != null)
            {
                SelectedIndex = ContactNumbers.IndexOf(item);
            }
        }

        /// <summary>
        /// Extra add button logic
        /// </summary>
        /// <param name="propertyName">Property name of button clicked.</param>
        public void ButtonClick(string propertyName)
        {
            switch (propertyName)
            {
                case "Send":
                    PerformSend();
                    break;

                case "SearchItemAdded":
                    SelectedContact = null;
                    AddCurrentAddress();
                    break;

                case "Clear":
                    SendAddress = string.Empty;
                    break;
            }
        }

        /// <summary>
        /// Perform action that should happen in response to a key being pressed.
        /// </summary>
        /// <param name="propertyName">The attached property of the linked element.</param>
        /// <param name="e">The key that was pressed.</param>
        public void KeyPress(string propertyName, Key e)
        {
            switch (propertyName)
            {
                case "SendToAddress":
                    if (e == Key.Return)
                    {
                        // Enter key when textbox is focused means select first item in combobox
                        if (SelectedIndex >= 0 && SelectedIndex < ContactNumbers.Count)
                        {
                            SelectedContact = ContactNumbers[SelectedIndex];
                        }
                        else
                        {
                            SelectedContact = null;
                            AddCurrentAddress();
                        }
                    }
                    if (e == Key.Tab)
                    {
                        UpdateFocus("SendSms", true);
                        SelectedIndex = -1;
                    }

                    break;
            }
        }

        /// <summary>
        /// We just grab the content when the control loses focus.
        /// </summary>
        /// <param name="propertyName">The name attached property tied to the item that 
        /// changed focus.</param>
        /// <param name="focused">True if the item gained focus, false if it lost focus.</param>
        public void UpdateFocus(string propertyName, bool focused)
        {
            if (propertyName.Equals("SendSms"))
            {
                if (focused)
                {                                       
                    if (SelectedIndex >= 0 && SelectedIndex < ContactNumbers.Count)
                    {
                        SelectedContact = ContactNumbers[SelectedIndex];
                    }
                    else
                    {
                        if (SelectedIndex == ContactNumbers.Count)
                        {
                            SelectedContact = null;
                            AddCurrentAddress();

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Link is required by the interface, SendToAddress linking happens in the constructor, so
        /// it will not get hit for our usage.
        /// </summary>
        /// <param name="propertyName">The property we are linking to.</param>
        /// <param name="element">The IFrameworkElement that represents the element we are linking to.</param>
        public void Link(string propertyName, IFrameworkElement element)
        {
        }

        /// <summary>
        /// Grab the thumbnail for a contact id.
        /// </summary>
        /// <param name="contactId">The contact id to grab an image for.</param>
        /// <param name="device">The device that the contact id belongs to.</param>
        /// <returns>Byte[] of image data if it exists, null otherwise.</returns>
        private byte[] GetThumbnail(string contactId, string device)
        {
            byte[] data = null;
            Contract.Assert(thumbCache != null, "ThumbCache must not be null");
            Contract.Assert(!string.IsNullOrEmpty(device), "deviceId must not be null or empty");
            if (string.IsNullOrEmpty(contactId))
            {
                return null;
            }
            try
            {
                if (!thumbCache.GetImageData(contactId, device, out data))
                {
                    data = null;
                    Log.LogError("Image thumbnail retrieval from cache failed for contact ID {0}, device {1}",
                        contactId, device);
                }
            }
            catch (Exception e)
            {
                Log.LogError(e, string.Format("Failure while loading thumbnail for contact ID {0} and device {1}",
                    contactId, device));
            }
            return data;
        }

        /// <summary>
        /// Send the SMS message.
        /// </summary>
        private void PerformSend()
        {
            AddCurrentAddress();
            if (Addresses.Count == 0)
            {
                return;
            }
            if (string.IsNullOrEmpty((SmsMessage ?? string.Empty).Trim()))
            {
                return;
            }
            EnableSend = false;
            MessageSendStatus = SendingStatus.Sending;
            List<ContactQuery> contactQueryList = new List<ContactQuery>();
            foreach (SmsAddressItem item in Addresses)
            {
                if (string.IsNullOrEmpty(item.ContactId))
                {
                    // no contact ID - have to query
                    contactQueryList.Add(new ContactQuery
                    {
                        ContactId = item.ContactId,
                        DisplayName = item.DisplayName,
                        PhoneNumber = item.Address,
                    });
                }
                else
                {
                    // have contact ID - no query required
                    // (recorded under the lock before its send status can be handled)
                    lock (this)
                    {
                        uint codeToSend = deviceMessaging.SendSms(item.ContactId, item.Address, SmsMessage);
                        requestCodeMap.Add(codeToSend, item.Address);
                    }
                }
            }

            if (contactQueryList.Count > 0)
            {
                uint contactQueryRequestId;
                lock (this)
                {
                    // sent under the lock, so the answer finds the query recorded
                    contactQueryRequestId = deviceContacts.SendContactQuery(contactQueryList);
                    contactQueryDictionary.Add(contactQueryRequestId, contactQueryList);
                }
                // wait for up to 5 seconds for a response
                queryAnswerWait.WaitOne(5000);
                bool answered;
                lock (this)
                {
                    answered = contactQueryDictionary.TryGetValue(contactQueryRequestId, out contactQueryList);
                }
                if (answered)
                {
                    foreach (ContactQuery query in contactQueryList)
                    {
                        string address = query.PhoneNumber;
                        lock (this)
                        {
                            uint codeToSend = deviceMessaging.SendSms(query.ContactId, address, SmsMessage);
                            requestCodeMap.Add(codeToSend, address);
                        }
                    }
                    lock (this)
                    {
                        contactQueryDictionary.Remove(contactQueryRequestId);
                    }
                }
            }
        }

        /// <summary>
        /// Called when the dialog receives a response from the device to a contact query.
        /// </summary>
        /// <param name="uniqueConnectionId">The device that the query was sent to</param>
        /// <param name="contactQueryList">The query results which include the serial number</param>
        /// <param name="requestId">The request ID.</param>
        private void OnContactQueryAnswered(string uniqueConnectionId, List<ContactQuery> contactQueryList, uint requestId)
        {
            // under the lock, so it waits until a query being sent is recorded
            lock (this)
            {
                if (contactQueryDictionary.ContainsKey(requestId))
                {
                    contactQueryDictionary[requestId] = contactQueryList;
                    // signal the sending thread
                    queryAnswerWait.Set();
                }
            }
        }

        /// <summary>
        /// Handles a send status under the lock that records each send, so that a status never arrives before its
        /// request id is known.
        /// </summary>
        private void OnUpdateSendStatus(string uniqueConnectionId, uint requestId, SendStatus sendStatus)
        {
            lock (this)
            {
                UpdateSendStatus(uniqueConnectionId, requestId, sendStatus);
            }
        }

        /// <summary>
        /// Event to handle updates to the sms send status.
        /// </summary>
        /// <param name="uniqueConnectionId">The device the sms message was sent to.</param>
        /// <param name="requestId">The send request id (assigned when the sms message was sent).</param>
        /// <param name="sendStatus">The send status of the message.</param>
        private void UpdateSendStatus(string uniqueConnectionId, uint requestId, SendStatus sendStatus)
        {
            if (requestCodeMap.ContainsKey(requestId))
            {
                Log.LogInformation("Send SMS view model received text message send status, Connection Id: {0}, Request Id: {1}, Send Status {2}",
                    uniqueConnectionId, requestId, sendStatus);

                if (MessageSendStatus == SendingStatus.Sent || MessageSendStatus == SendingStatus.Sending)
                {
                    switch (sendStatus)
                    {
                        case SendStatus.MessageSent:
                            MessageSendStatus = SendingStatus.Sent;
                            break;

                        case SendStatus.FailedToSend:
                            MessageSendStatus = SendingStatus.FailedToSend;
                            break;

                        case SendStatus.FailedToSendTooLong:
                            MessageSendStatus = SendingStatus.FailedToSendTooLong;
                            EnableSend = true;
                            break;

                        case SendStatus.FailedToSendNoService:
                            MessageSendStatus = SendingStatus.FailedToSendNoService;
                            break;

                        case SendStatus.FailedToSendRadioOff:
                            MessageSendStatus = SendingStatus.FailedToSendRadioOff;
                            break;
                    }
                }
            }

            // Close the window on a successful send, allow 
            // the user to read results on failure.
            requestCodeMap.Remove(requestId);
            if(requestCodeMap.Keys.Count == 0 && MessageSendStatus == SendingStatus.Sent )
            {
                CloseView();
            }
        }

        /// <summary>
        /// Helper method to add the current display name as an address to the target list.
        /// </summary>
        private void AddCurrentAddress()
        {
            if (SendAddress != null && !string.IsNullOrEmpty(SendAddress.Trim()))
            {
                string newAddress = SendAddress.Trim();

                var address = selectedContact != null ? new SmsAddressItem
                {
                    ContactId = selectedContact.Id,
                    DisplayName = selectedContact.Name,
                    Address = selectedContact.Number
                } : new SmsAddressItem
                {
                    ContactId = string.Empty,
                    DisplayName = newAddress,
                    Address = newAddress
                };

                // a selected contact is added once; what is typed afterwards is a number of its own
                selectedContact = null;

                if (!Addresses.Contains(address))
                {
                    Addresses.Add(address);
                    address.OnRemoveAddress += () =>
                    {
                        Addresses.Remove(address);
                        OnAddressesChanged();
                    };

                    SendAddress = string.Empty;
                }
                if (!EnableSend && MessageSendStatus != SendingStatus.Sent)
                {
                    EnableSend = true;
                }
            }
            OnAddressesChanged();
        }

        /// <summary>
        /// Handler invoked when the selected item is chosen in the drop-down list.
        /// </summary>
        /// <param name="id">The id of the "selected" contact</param>
        /// <param name="name">The name of the "selected" contact</param>
        /// <param name="number">The number of the "selected" contact</param>
        private void OnAddressSelected(string id, string name, string number)
        {
            var contact = ContactNumbers.SingleOrDefault(c => c.Id.Equals(id) && 
                c.Number.Equals(number) && c.Name.Equals(name));
            if (contact != null)
            {
                SelectedContact = contact;
            }
        }

        /// <summary>
        /// Closes window
        /// </summary>
        private void CloseView()
        {
            dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                // Begin by clearing the contact numbers collection
                foreach (ContactComboItem item in ContactNumbers)
                {
                    item.OnTargetSelected -= OnAddressSelected;
                }
            }));       
            deviceMessaging.OnSmsSendStatus -= OnUpdateSendStatus;
            deviceContacts.OnContactQueryAnswered -= OnContactQueryAnswered;
            OnClose();
        }
               
        #endregion Methods

        #region Fields
        /// <summary>
        /// Dispatcher used to change UI collection from another thread.
        /// </summary>
        private IDispatcherViewModel dispatcher;

        /// <summary>
        /// Status of SMS send attempt
        /// </summary>
        private SendingStatus msgSendStatus;

        /// <summary>
        /// Target of initial Sms Send
        /// </summary>
        private string sendAddress = string.Empty;

        /// <summary>
        /// Whether or not the send button is enabled.
        /// </summary>
        private bool enableSendButton = true;

        /// <summary>
        /// Last selected item in the contact list. Set by textbox or dropdown
        /// </summary>
        private ContactComboItem selectedContact;

        /// <summary>
        /// Currently selected contact list item
        /// </summary>
        private int selectedIndex = -1;

        /// <summary>
        /// Previously selected contact list item
        /// </summary>
        private int previousIndex = -1;

        /// <summary>
        /// Indicates whether we should highlight the "extraItem" element
        /// </summary>
        private bool highlightExtraItem;

        /// <summary>
        /// Service object for accessing ready device node
        /// </summary>
        private IReadyDeviceAccess access;

        /// <summary>
        /// Contacts provider
        /// </summary>
        private IContactsModel contacts;

        /// <summary>
        /// Thumbnail cache
        /// </summary>
        private IThumbCache thumbCache;

        /// <summary>
        /// Messaging provider
        /// </summary>
        private IDeviceMessaging deviceMessaging;

        /// <summary>
        /// Contacts service
        /// </summary>
        private IDeviceContacts deviceContacts;

        /// <summary>
        /// Map of ongoing contact queries
        /// </summary>
        private Dictionary<uint, List<ContactQuery>> contactQueryDictionary = new Dictionary<uint,List<ContactQuery>>();

        /// <summary>
        /// Map of request codes to reply addresses
        /// </summary>
        private Dictionary<uint, string> requestCodeMap = new Dictionary<uint, string>();

        /// <summary>
        /// Handle used for waiting for contact query results
        /// </summary>
        private EventWaitHandle queryAnswerWait = new EventWaitHandle(false, EventResetMode.AutoReset);
        #endregion Fields
    }
}
