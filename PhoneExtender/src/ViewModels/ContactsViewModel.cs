using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AppsCommon.Debug;
using AppsCommon.Logging;
using AppsCommon.UI.Util;
using AppsCommon.UI.ViewModelHelpers;
using AppsCommon.UI.ViewModels;
using DeviceExtenderCore.DeviceAccess;
using DeviceExtenderCore.Interfaces;
using DeviceExtenderService.DataClasses;
using DeviceExtenderService.Interfaces;
using Microsoft.Win32;
using PhoneExtender.Interfaces;
using PhoneExtender.Models;

namespace PhoneExtender.ViewModels
{
    /// <summary>
    /// Class to represent a Contacts ViewModel
    /// </summary>
    public class ContactsViewModel: ViewModelBase<ContactsViewModel>, IButtonViewModel, ILiveTextBoxViewModel, ITouchScrollViewModel
    {
        /// <summary>
        /// Thumbnail image cache used to access and store images for this device
        /// </summary>
        private IThumbCache thumbCache;

        /// <summary>
        /// Lock used to prevent multiple threads altering ContactList
        /// </summary>
        private object contactListLock = new Object();

        /// <summary>
        /// Whether or not Contacts is still loading
        /// </summary>
        private bool contactsLoading = true;

        private IDispatcherViewModel dispatcher;

        private IReadyDeviceAccess deviceAccess;

        private IContactsModel model;

        private string deviceId;

        private string currentConnectionId = string.Empty;

        private string searchText;

        private bool sorting;

        private bool editingSelectedContact = false;

        private double verticalMousePosition = -1;

        private ContactInfoViewModel selectedContact;

        private EditContactViewModel editViewModel;

        private IDeviceContacts deviceContacts;

        private ScrollViewer scroller;

        private int visibleContactsCount;

        private bool contactFilterVisible;

        /// <summary>
        /// The current search filter. Used to restore the search filter between connections
        /// </summary>
        private string currentSearchFilter = string.Empty;

        /// <summary>
        /// Scroll view handler property.
        /// </summary>
        public static readonly DependencyProperty TouchScrollViewHandlerProperty =
            DependencyProperty.RegisterAttached("TouchScrollViewHandler", typeof(bool), typeof(ContactsViewModel),
                new UIPropertyMetadata(false, AppsCommon.UI.ViewModelHelpers.TouchScrollViewHandler.Callback));

        /// <summary>
        /// Initializes a new instance of the ContactsViewModel class
        /// </summary>
        /// <param name="dispatch">The IDispatch implementation which can be used to update the UI in a background thread</param>
        /// <param name="readyDevices">ReadyDeviceAccess instance in use</param>
        /// <param name="contactModel">An IContactsModel used to interface with the model</param>
        /// <param name="contacts">Device Contacts</param>
        /// <param name="thumbnailCache">ThumbCache to use with this view model</param>
        public ContactsViewModel(IDispatcherViewModel dispatch, IReadyDeviceAccess readyDevices, IContactsModel contactModel, IDeviceContacts contacts, IThumbCache thumbnailCache)
        {
            Contract.Assert(readyDevices != null, "readyDevices must not be null");
            deviceContacts = contacts;
            dispatcher = dispatch;
            model = contactModel;
            deviceAccess = readyDevices;
            deviceId = string.Empty;
            thumbCache = thumbnailCache;
            ContactList = new SortableObservableCollection<ContactInfoViewModel>();
            ClearButtonTag = new ButtonTag("Clear", this);
            SearchBoxTag = new LiveTextBoxTag("Search", this);
            EditContactTag = new ButtonTag("Edit", this);
            ContactListScrollTag = new TouchScrollTag("ContactListScroll", this);

            deviceAccess.OnDeviceReady += OnDeviceConnected;
            deviceAccess.OnDeviceDisconnected += OnDeviceDisconnected;
            model.OnUpdateContactList += OnUpdateContactList;
            model.OnUpdateThumbnails += OnUpdateThumbnails;
            model.OnRefreshContact += RefreshSelectedContact;
            model.OnCompleteContactList += OnCompleteContactList;
        }

        /// <summary>
        /// Event to fire when the ViewModel has completed filtering
        /// </summary>
        public event Action OnScrollToTop = () => { };

        /// <summary>
        /// Event to fire when the user has chosen to send a SMS to a given contact.
        /// </summary>
        public event SendSmsToContactHandler OnSendSmsToContact = (String c, String e) => { };

        /// <summary>
        /// Gets or sets whether the contact filter button is current visible
        /// </summary>
        public bool IsContactFilterVisible
        {
            get { return contactFilterVisible; }
            set
            {
                contactFilterVisible = value;
                NotifyPropertyChanged(p => p.IsContactFilterVisible);
            }
        }

        /// <summary>
        /// Gets or sets the number of visible contacts in the current contact list
        /// </summary>
        public int VisibleContactCount
        {
            get { return visibleContactsCount; }
            set 
            { 
                visibleContactsCount = value;
                NotifyPropertyChanged(p => p.VisibleContactCount);
            }
        }

        /// <summary>
        /// Gets whether the edit configuration should be visible
        /// </summary>
        public bool IsEditVisible 
        { 
            get 
            {
                try
                {
                    RegistryKey hkcu = Registry.CurrentUser;
                    RegistryKey key = hkcu.OpenSubKey("SOFTWARE\\Intel\\TelePortExtender\\Debug");
                    if (key != null)
                    {
                        object value = key.GetValue("EditContacts");
                        if (value != null)
                        {
                            return true;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.LogError(e, "Exception reading edit contacts debug flag");
                }

                return false; 
            }
        }

        /// <summary>
        /// Gets or sets whether or not contacts is currently loading data
        /// </summary>
        public bool ContactsLoading
        {
            get { return contactsLoading; }
            set
            {
                contactsLoading = value;
                NotifyPropertyChanged(p => p.ContactsLoading);
            }
        }

        /// <summary>
        /// Gets or sets whether the user is editing the selected contact
        /// </summary>
        public bool IsEditingSelectedContact
        {
            get { return editingSelectedContact; }
            set
            {
                editingSelectedContact = value;
                NotifyPropertyChanged(p => p.IsEditingSelectedContact);
            }
        }

        /// <summary>
        /// Gets or sets an EditContactViewModel to be used for altering a contact
        /// </summary>
        public EditContactViewModel EditViewModel
        {
            get { return editViewModel; }
            set
            {
                editViewModel = value;
                NotifyPropertyChanged(p => p.EditViewModel);
            }
        }

        /// <summary>
        /// Gets the List of ContactInfoViewModels used to display contact information
        /// </summary>
        public SortableObservableCollection<ContactInfoViewModel> ContactList { get; private set; }

        /// <summary>
        /// Gets or sets the currently selected contact info
        /// </summary>
        public ContactInfoViewModel SelectedContact 
        {
            get { return selectedContact; }
            set
            {
                // The code here prevents sorting of the list from causing a unnecessary modal window to appear.
                if (sorting)
                {
                    return;
                }

                selectedContact = value;
                NotifyPropertyChanged(p => p.SelectedContact);

                // Ask the device for the selected contact's fresh details; RefreshSelectedContact shows them when they arrive
                ContactDetailModel freshDetails;
                if (value != null)
                {
                    model.TryGetContact(value.Id, deviceId, true, out freshDetails);
                }

                if (IsEditingSelectedContact)
                {
                    OnEditDone();
                }
            }
        }

        /// <summary>
        /// Gets or sets a LiveTextBoxTag used for bubbling specified changes to the UI side
        /// </summary>
        public LiveTextBoxTag SearchBoxTag { get; private set; }
        
        /// <summary>
        /// Gets or sets a ButtonTag used for bubbling Button events to the UI Side
        /// </summary>
        public ButtonTag ClearButtonTag { get; private set; }
        
        /// <summary>
        /// Gets or sets a ButtonTag to be used specifically with the Edit button
        /// </summary>
        public ButtonTag EditContactTag { get; private set; }

        /// <summary>
        /// Gets the property used for bubbling Scrolling events into the ViewModel
        /// </summary>
        public TouchScrollTag ContactListScrollTag { get; private set; }

        /// <summary>
        /// Gets or sets a property with the text to search for
        /// </summary>
        public string SearchText
        {
            get { return searchText; }
            set
            {
                searchText = value;
                NotifyPropertyChanged(p => p.SearchText);
            }
        }

        /// <summary>
        /// Gets the scrollview handler property. Impliment this interface
        /// to create a get function for the property.
        /// </summary>
        /// <param name="obj">Dependency object</param>
        /// <returns>return true if property is set.</returns>
        public static bool GetTouchScrollViewHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(TouchScrollViewHandlerProperty);
        }

        /// <summary>
        /// Sets the scrollview handler property. Impliment this interface
        /// to create a set function for this property.
        /// </summary>
        /// <param name="obj">Dependency object</param>
        /// <param name="value">Property value to set</param>
        public static void SetTouchScrollViewHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(TouchScrollViewHandlerProperty, value);
        }

        /// <summary>
        /// Method used to notify ViewModel that the specified Button has been clicked on the UI side
        /// </summary>
        /// <param name="propertyName">The Name of the Button that has been clicked</param>
        public void ButtonClick(string propertyName)
        {
            switch (propertyName)
            {
                case "Clear":
                    // Clears out the search text
                    SearchText = string.Empty;
                    break;

                case "Edit":
                    IsEditingSelectedContact = true;
                    if (EditViewModel != null)
                    {
                        EditViewModel.OnEditDone -= OnEditDone;
                    }

                    EditViewModel = new EditContactViewModel(SelectedContact, deviceAccess, deviceContacts);
                    EditViewModel.OnEditDone += OnEditDone;
                    break;
            }
        }

        /// <summary>
        /// Method used to notify ViewModel that a Live TextBox has been altered in some way that is important to the ViewModel
        /// </summary>
        /// <param name="propertyName">The specific live textbox that has been altered</param>
        public void TextChange(string propertyName)
        {
            if (propertyName.Equals("Search"))
            {
                Log.LogInformation("Contacts filter text change occurred");
                OnFilterContacts(searchText);
            }
        }

        /// <summary>
        /// Method used to notify the ViewModel that the given Key has been pressed on the given specified textbox
        /// </summary>
        /// <param name="propertyName">A string representing which TextBox has been interacted with</param>
        /// <param name="e">A key representing which Key has been pressed in the TextBox</param>
        public void KeyPress(string propertyName, Key e)
        {
        }

        /// <summary>
        /// Handler to filter the current contact list based on a search param
        /// </summary>
        /// <param name="searchArgs">A string containing the search string</param>
        public void OnFilterContacts(string searchArgs)
        {
            // Set Invariant on our search args parameter
            if (searchArgs != null)
            {
                searchArgs = searchArgs.ToLower();
            }

            // Update the current search filter
            currentSearchFilter = searchArgs;

            // Keep track of our visible contact count
            int visibleCount = 0;

            // Modify our collection
            lock (contactListLock)
            {
                if (ContactList == null)
                {
                    Log.LogError("Contact List was null in OnFilterContacts");
                    return;
                }

                foreach (ContactInfoViewModel contact in ContactList)
                {
                    if (contact != null && contact.DisplayName != null)
                    {
                        if (contact.DisplayName.ToLower().Contains(searchArgs))
                        {
                            contact.Visible = true;
                            visibleCount++;
                        }
                        else
                        {
                            contact.Visible = false;
                        }
                    }
                }
            }

            VisibleContactCount = visibleCount;
            OnScrollToTop();

            // Ensure that the selected contact is visible, if not deselect it.
            if (SelectedContact != null && !SelectedContact.Visible)
            {
                SelectedContact = null;
            }
        }

        /// <summary>
        /// Handler to track who the UI side scroller is.  Used for accurately tracking scroll mouse events.
        /// </summary>
        /// <param name="propertyName">Property Name to be Linked.</param>
        /// <param name="frameworkElem">FrameWork Object (in this case a scroller)</param>
        public void Link(string propertyName, IFrameworkElement frameworkElem)
        {
            scroller = frameworkElem as ScrollViewer;
        }

        /// <summary>
        /// Handler to respond to any mouse moves when they become live on the UI.  Used for all tracking
        /// how far of a mouse scroll occurs on the UI side
        /// </summary>
        /// <param name="elem">Framework element holding the moves, in this case ScrollViewer.</param>
        /// <param name="e">Mouse event args.</param>
        public void MouseMove(FrameworkElement elem, MouseEventArgs e)
        {
            if (scroller == null)
            {
                scroller = elem as ScrollViewer;
            }

            if (scroller == null)
            {
                return;
            }

            if (verticalMousePosition > 0)
            {
                double relativePosition = e.GetPosition(elem).Y;
                double movedAmount = relativePosition - verticalMousePosition;
                double currentOffset = scroller.ContentVerticalOffset;
                double newOffset = currentOffset - movedAmount;
                scroller.ScrollToVerticalOffset(newOffset);
                verticalMousePosition = relativePosition;
            }
        }

        /// <summary>
        /// Method used to notify the ViewModel that the mouse has been lifted off of the given specified UI element
        /// </summary>
        /// <param name="elem">Framework Element Tag has been added too</param>
        /// <param name="e">Mouse Args from the Corresponding Event</param>
        public void MouseUp(FrameworkElement elem, MouseEventArgs e)
        {
            verticalMousePosition = -1;
        }

        /// <summary>
        /// Method used to notify the ViewModel that the mouse has been pressed on the given specified UI element
        /// </summary>
        /// <param name="elem">Framework Element Tag has been added too</param>
        /// <param name="e">Mouse Args from the Corresponding Event</param>
        public void MouseDown(FrameworkElement elem, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Handler that fires that complete contacts load has finished
        /// </summary>
        private void OnCompleteContactList()
        {
            IsContactFilterVisible = true;
        }

        /// <summary>
        /// Handler that fires when the mouse is clicked down on a contact entry
        /// </summary>
        /// <param name="elem">Framework element Mouse will be over</param>
        /// <param name="e">mouse event args</param>
        private void OnMouseDown(FrameworkElement elem, MouseEventArgs e)
        {
            verticalMousePosition = e.GetPosition(scroller).Y;
        }

        /// <summary>
        /// Handler for when the editing of a contact as finished
        /// </summary>
        private void OnEditDone()
        {
            IsEditingSelectedContact = false;
            OnFilterContacts(searchText);
        }

        /// <summary>
        /// Handler for when the Device gets connected so we can properly handle the adding of contacts
        /// on the UI side
        /// </summary>
        /// <param name="connectionId">Connection Id of the Device</param>
        /// <param name="info">information about the Device itself</param>
        private void OnDeviceConnected(string connectionId, DeviceInfo info)
        {
            currentConnectionId = connectionId;
            deviceId = info.DeviceKey;
            SelectedContact = null;
            SearchText = string.Empty;
        }

        /// <summary>
        /// Handler Called Once our Device has been Disconnect
        /// </summary>
        /// <param name="connectionId">Connection Id of the Device</param>
        private void OnDeviceDisconnected(string connectionId)
        {
            if (connectionId == currentConnectionId)
            {
                this.SelectedContact = null;
                this.VisibleContactCount = 0;

                lock (contactListLock)
                {
                    foreach (ContactInfoViewModel contact in ContactList)
                    {
                        contact.OnSendSmsToContact -= OnSendSmsToContact;
                        contact.OnPhoneNumberUpdated -= OnPhoneNumberUpdated;
                        contact.OnMouseDown -= OnMouseDown;
                        contact.ClearContactInfo();
                    }

                    IsContactFilterVisible = false;
                }

                dispatcher.BeginInvoke(new ThreadStart(() =>
                {
                    lock (contactListLock)
                    {
                        ContactList.Clear();
                    }
                }));

                // Clear the filter string.
                SearchText = string.Empty;

                // Set contacts loading to true for subsequent loads.
                ContactsLoading = true;
            }
        }        

        /// <summary>
        /// Handler Called Once an Update to the Device Needs to be Made in some way
        /// </summary>
        /// <param name="deviceKey">The Key of the Device</param>
        private void OnUpdateThumbnails(string deviceKey)
        {
            Contract.Assert(!string.IsNullOrEmpty(deviceKey), "deviceKey should not be null or empty.");
            if (deviceId.Equals(deviceKey))
            {
                Dictionary<string, byte[]> updateDictionary = new Dictionary<string, byte[]>();
                List<ContactDetailModel> newContacts = model.GetContactDetailsByDevice(deviceKey);
                if (newContacts != null)
                {
                    Log.LogInformation("Iterating items from contact list obtained from model");
                    foreach (ContactDetailModel contact in newContacts)
                    {
                        if (!string.IsNullOrEmpty(contact.Id))
                        {
                            byte[] image = contact.HasPhoto ? GetThumbnail(contact.Id, contact.DeviceId) : null;
                            if (image != null && !updateDictionary.ContainsKey(contact.Id))
                            {
                                updateDictionary.Add(contact.Id, image);
                            }
                        }
                    }
                }
                
                if (updateDictionary.Count > 0)
                {
                    dispatcher.BeginInvoke(new ThreadStart(() =>
                    {
                        lock (contactListLock)
                        {
                            for (int i = 0; i < ContactList.Count; i++)
                            {
                                string id = ContactList[i].Id;
                                if (updateDictionary.ContainsKey(id))
                                {
                                    ContactList[i].UpdateThumbnail(updateDictionary[id]);
                                }
                            }
                        }
                    }));
                }
            }
        }
        
        /// <summary>
        /// Handler to be called when our ViewModel's Contact List needs to be updated in some way
        /// </summary>
        /// <param name="deviceKey">Key to let us know which device we should care about</param>
        /// <param name="contactIds">Ids of any contacts that need to be updated</param>
        private void OnUpdateContactList(string deviceKey, List<string> contactIds)
        {
            Contract.Assert(!string.IsNullOrEmpty(deviceKey), "deviceKey should not be null or empty.");
            if (deviceId.Equals(deviceKey))
            {
                // Keep track of our visible contacts
                int visibleCount = 0;

                ContactDetailModel contactDetails;
                byte[] photoByte;
                ContactInfoViewModel contactViewModel;

                List<ContactInfoViewModel> listToAdd = new List<ContactInfoViewModel>();

                // Gather all of our IDs
                foreach (string id in contactIds)
                {
                    if (model.TryGetContact(id, deviceId, false, out contactDetails))
                    {
                        // ContactDetail should contain contact photoID
                        photoByte = contactDetails.HasPhoto ? GetThumbnail(contactDetails.Id, deviceKey) : null;

                        // Create contact info
                        contactViewModel = new ContactInfoViewModel(contactDetails, photoByte);
                        contactViewModel.OnSendSmsToContact += OnSendSmsToContact;
                        contactViewModel.OnPhoneNumberUpdated += OnPhoneNumberUpdated;
                        contactViewModel.OnMouseDown += OnMouseDown;

                        // If we do not match our filter, make us invisible
                        if (!contactViewModel.DisplayName.ToLower().Contains(currentSearchFilter))
                        {
                            contactViewModel.Visible = false;
                        }
                        else
                        {
                            visibleCount++;
                        }

                        listToAdd.Add(contactViewModel);
                    }
                }

                VisibleContactCount += visibleCount;

                // Sort the new contacts by display name before adding them to the list.
                listToAdd = listToAdd.OrderBy(p => p.DisplayName).ToList();

                if (listToAdd.Count > 0)
                {
                    dispatcher.BeginInvoke(new ThreadStart(() =>
                    {
                        lock (contactListLock)
                        {
                            bool selectFirst = ContactList.Count == 0;

                            // Check if we need to re-sort by comparing the first and last items
                            bool requiresSorting = false;
                            if (ContactList.Count > 0)
                            {
                                var lastContactInList = ContactList.LastOrDefault();
                                var firstContactInNewList = listToAdd.FirstOrDefault();
                                if (lastContactInList != null && firstContactInNewList != null)
                                {
                                    string lastDisplayName = lastContactInList.DisplayName ?? string.Empty;
                                    string firstDisplayName = firstContactInNewList.DisplayName ?? string.Empty;
                                    if (firstDisplayName.CompareTo(lastDisplayName) < 0)
                                    {
                                        requiresSorting = true;
                                    }
                                }
                            }
                            
                            ContactList.AddRange(listToAdd);

                            // Sort if necessary
                            if (ContactList.Count > 0)
                            {
                                if (requiresSorting)
                                {
                                    // Flag to prevent outside handlers, until this is complete
                                    sorting = true;

                                    // While the flag is set, changes to SelectedContact caused by the sort are ignored.
                                    ContactList.Sort(p => p.DisplayName, ListSortDirection.Ascending);

                                    sorting = false;
                                }
                            }

                            if (selectFirst)
                            {
                                SelectedContact = ContactList[0];
                            }
                        }
                    }));
                }
            }

            ContactsLoading = false;
        }

        /// <summary>
        /// Handler to refresh the selected contact
        /// </summary>
        /// <param name="contactId">The id of the contact needing refreshing.</param>
        private void RefreshSelectedContact(string contactId)
        {
            if (selectedContact == null)
            {
                return;
            }

            if (selectedContact.Id.Equals(contactId))
            {
                ContactDetailModel updatedContactDetail = new ContactDetailModel();
                if (model.TryGetContact(contactId, deviceId, true, out updatedContactDetail))
                {
                    ContactInfoViewModel refreshedContact = new ContactInfoViewModel(updatedContactDetail, selectedContact.ThumbnailData);

                    // The fresh view model sends SMS requests and number edits as the listed one does
                    refreshedContact.OnSendSmsToContact += OnSendSmsToContact;
                    refreshedContact.OnPhoneNumberUpdated += OnPhoneNumberUpdated;
                    SelectedContact = refreshedContact;
                }
            }
        }

        /// <summary>
        /// Handler to grab the Thumbnail we need to show on the UI side of things.
        /// </summary>
        /// <param name="contactId">Contact Id we need to grab the image for</param>
        /// <param name="device">Device the contact belongs too</param>
        /// <returns>Byte data representing the image data.</returns>
        private byte[] GetThumbnail(string contactId, string device)
        {
            byte[] newImage = null;
            Contract.Assert(thumbCache != null, "ThumbCache must not be null");
            Contract.Assert(!string.IsNullOrEmpty(device), "deviceId must not be null or empty");

            if (string.IsNullOrEmpty(contactId))
            {
                return null;
            }

            try
            {
                if (!thumbCache.GetImageData(contactId, device, out newImage))
                {
                    newImage = null;
                }
            }
            catch (Exception e)
            {
                Log.LogError(e, string.Format("Failure while loading thumbnail for contact ID {0} and device {1}", contactId, device));
            }

            return newImage;
        }

        /// <summary>
        /// Event Handler to Notify the Model About a Phone Number Update.
        /// </summary>
        /// <param name="contactId">Id of the contact containing the phone number</param>
        /// <param name="previousType">Number type before the change</param>
        /// <param name="newType">Number type after the change</param>
        /// <param name="previousNumber">Number before the chagne</param>
        /// <param name="newNumber">New number</param>
        private void OnPhoneNumberUpdated(string contactId, int previousType, int newType, string previousNumber, string newNumber)
        {
            model.SendContactDataUpdate(deviceId, contactId, previousType, newType, previousNumber, newNumber);
        }
    }
}
