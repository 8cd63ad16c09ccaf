/*
 * Edit-mode view model for one contact. It copies the selected contact's fields, looks up its
 * first, middle and last name, and wraps each phone number and email in an editable child view
 * model whose delete and edit events it handles. Name changes stay in the properties until the
 * EditName button is pressed, then go to the device as field updates. Phone and email edits and
 * deletes first resolve the device row id for the value through the contacts model. Every change
 * leaves through SendUpdate and IDeviceContacts.UpdateContact, and the Done button raises
 * OnEditDone for subscribers.
 */
namespace PhoneExtender.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Collections.ObjectModel;
    using System.Windows.Input;
    using AppsCommon.IoC;
    using DeviceExtenderCore.DataClasses;
    using DeviceExtenderCore.DeviceAccess;
    using DeviceExtenderCore.Interfaces;
    using AppsCommon.UI.ViewModelHelpers;
    using PhoneExtender.Interfaces;
    using PhoneExtender.Models;

    public class EditContactViewModel : ViewModelBase<EditContactViewModel>, IButtonViewModel, ILiveTextBoxViewModel 
    {
        /// <summary>
        /// Resolved by the field initializer, which runs before the constructor body, so it is
        /// ready for the name lookup there.
        /// </summary>
        private IContactsModel contactsModel = IoC.Resolve<IContactsModel>();
        
        // Access to the children for use in the main pane
        private IReadyDeviceAccess access;
        private IDeviceContacts deviceContacts;

        /// <summary>
        /// The previous* fields hold the values last sent to the device; they serve as the "current
        /// value" in updates and as the baseline for detecting a name change.
        /// </summary>
        private string previousDisplayName;
        private string previousFirstName;
        private string previousMiddleName;
        private string previousLastName;
        private bool editNameOn;

        // Raised when editing is done
        public event Action OnEditDone = () => { };

        #region Contact Properties

        public string Id
        {
            get;
            private set;
        }

        public string DisplayName
        {
            get;
            set;
        }

        public string FirstName
        {
            get;
            set;
        }

        public string MiddleName
        {
            get;
            set;
        }

        public string LastName
        {
            get;
            set;
        }

        public bool HasPhoto
        {
            get;
            private set;
        }

        public string DeviceId
        {
            get;
            private set;
        }

        public byte[] ThumbnailData
        {
            get;
            set;
        }

        public ObservableCollection<EditPhoneDataInfoViewModel> PhoneNumbers
        {
            get;
            set;
        }

        public ObservableCollection<EditEmailDataInfoViewModel> EmailAddresses
        {
            get;
            set;
        }

        #endregion

        #region ViewModels for Name/EditName Modes

        public bool InEditNameMode
        {
            get
            {
                return editNameOn;
            }

            set
            {
                editNameOn = value;
                NotifyPropertyChanged(p => p.InEditNameMode);
            }
        }

        public LiveTextBoxTag EditFirstNameBox
        {
            get;
            private set;
        }

        public LiveTextBoxTag EditMiddleNameBox
        {
            get;
            private set;
        }

        public LiveTextBoxTag EditLastNameBox
        {
            get;
            private set;
        }

        #endregion

        public ButtonTag EditNameTag
        {
            get;
            private set;
        }

        public ButtonTag AddPhoneTag
        {
            get;
            private set;
        }

        public ButtonTag AddEmailTag
        {
            get;
            private set;
        }

        public ButtonTag EditThumbnailTag
        {
            get;
            private set;
        }

        public ButtonTag DoneEditTag
        {
            get;
            private set;
        }

        public EditContactViewModel(
            ContactInfoViewModel selectedContact,
            IReadyDeviceAccess readyDevices,
            IDeviceContacts contacts)
        {
            // Register services
            deviceContacts = contacts;
            access = readyDevices;

            previousDisplayName = selectedContact.DisplayName;

            Id = selectedContact.Id;
            HasPhoto = selectedContact.HasPhoto;
            DisplayName = selectedContact.DisplayName;
            DeviceId = selectedContact.DeviceId;
            ThumbnailData = selectedContact.ThumbnailData;

            previousFirstName = string.Empty;
            previousMiddleName = string.Empty;
            previousLastName = string.Empty;
            // The out values become both the editable name properties and the baseline that
            // EditName compares against; the boolean result is not checked.
            contactsModel.TryGetFullContactName(Id, DeviceId, out previousFirstName, out previousMiddleName, out previousLastName);
            FirstName = previousFirstName;
            MiddleName = previousMiddleName;
            LastName = previousLastName;

            // Convert the incoming phone list to a list of edit view models
            PhoneNumbers = new ObservableCollection<EditPhoneDataInfoViewModel>();

            EditPhoneDataInfoViewModel phoneModel;
            // Each child starts from the contact's stored type and value and reports deletes and
            // edits back to the handlers below.
            foreach (PhoneDataInfoViewModel phone in selectedContact.PhoneNumbers)
            {
                phoneModel = new EditPhoneDataInfoViewModel(phone.Type, phone.Data);
                PhoneNumbers.Add(phoneModel);
                phoneModel.OnPhoneDeleted += OnPhoneDeleted;
                phoneModel.OnPhoneEdited += OnPhoneEdited;
            }

            EmailAddresses = new ObservableCollection<EditEmailDataInfoViewModel>();

            EditEmailDataInfoViewModel emailModel;
            foreach (EmailDataInfoViewModel email in selectedContact.EmailAddresses)
            {
                emailModel = new EditEmailDataInfoViewModel(email.Type, email.Data);
                EmailAddresses.Add(emailModel);
                emailModel.OnEmailDeleted += OnEmailDeleted;
                emailModel.OnEmailEdited += OnEmailEdited;
            }

            // Initialize ViewModels for Textboxes
            EditFirstNameBox = new LiveTextBoxTag("EditFirstName", this);
            // Any of these text boxes reports through TextChange, which turns on name edit mode
            // whichever box changed.
            EditMiddleNameBox = new LiveTextBoxTag("EditMiddleName", this);
            EditLastNameBox = new LiveTextBoxTag("EditLastName", this);

            // Initialize ViewModels for Buttons
            EditNameTag = new ButtonTag("EditName", this);
            // These tag names come back as propertyName in ButtonClick and must match its case
            // labels.
            AddPhoneTag = new ButtonTag("AddPhone", this);
            AddEmailTag = new ButtonTag("AddEmail", this);
            EditThumbnailTag = new ButtonTag("EditThumbnail", this);
            DoneEditTag = new ButtonTag("Done", this);
        }

        /// <summary>
        /// Nothing is linked; the interface requires the method.
        /// </summary>
        public void Link(string propertyName, IFrameworkElement element)
        {
            return;
        }

        /// <summary>
        /// Dispatches on the tag name given to each ButtonTag in the constructor; unknown names do
        /// nothing.
        /// </summary>
        public void ButtonClick(string propertyName)
        {
            switch (propertyName)
            {
                // Name related actions
                case ("EditName"):

                    // Comparison ignores case in the current culture, so changing only "ann" to
                    // "Ann" sends nothing. The first and last baselines are called as instances
                    // and must be non-null; the middle name uses static string.Equals, which
                    // accepts null.
                    if (!previousFirstName.Equals(FirstName, StringComparison.CurrentCultureIgnoreCase) ||
                        !string.Equals(previousMiddleName, MiddleName, StringComparison.CurrentCultureIgnoreCase) ||
                        !previousLastName.Equals(LastName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Built from the parts, skipping empty ones: first "Ann", middle "", last
                        // "Lee" gives "Ann Lee".
                        this.DisplayName = FirstName;
                        this.DisplayName += !String.IsNullOrEmpty(MiddleName) ? " " + MiddleName : String.Empty;
                        this.DisplayName += !String.IsNullOrEmpty(LastName) ? " " + LastName : String.Empty;

                        // All four fields are sent in this order whenever any one differs, each
                        // with the contact Id as the row id.
                        SendUpdate(Id, UpdateCommand.UpdateField, ContactField.DisplayName, previousDisplayName, this.DisplayName);
                        SendUpdate(Id, UpdateCommand.UpdateField, ContactField.FirstName, previousFirstName, FirstName);
                        SendUpdate(Id, UpdateCommand.UpdateField, ContactField.MiddleName, previousMiddleName, MiddleName);
                        SendUpdate(Id, UpdateCommand.UpdateField, ContactField.LastName, previousLastName, LastName);

                        // Remember current name for next loop
                        previousDisplayName = this.DisplayName;
                        // The baseline moves only after sending, so the next press compares
                        // against what the device was last told.
                        previousFirstName = FirstName;
                        previousMiddleName = MiddleName;
                        previousLastName = LastName;
                    }

                    // Edit mode ends whether or not anything was sent.
                    InEditNameMode = false;

                    break;

                case ("AddPhone"):
                    
                    break;

                case ("AddEmail"):

                    break;

                case ("EditThumbnail"):

                    break;
                
                case ("Done"):
                    // The no-op initial handler lets this call run even with no subscribers.
                    OnEditDone();
                    
                    break;
            }
        }

        public void KeyPress(string propertyName, Key e)
        {
            return;
        }

        /// <summary>
        /// Called for every text box on this view; the name only reaches the device when EditName
        /// is pressed.
        /// </summary>
        public void TextChange(string propertyName)
        {
            this.InEditNameMode = true;
        }

        /// <summary>
        /// Looks up this device's contact list and finds this contact by Id; SingleOrDefault throws
        /// if two entries share the Id. If the contact or the address row is not found, nothing is
        /// sent or removed. Otherwise a DeleteField goes out keyed by the row id, and the matching
        /// child is dropped from EmailAddresses. That lookup uses exact, case-sensitive Data
        /// equality.
        /// </summary>
        private void OnEmailDeleted(int type, string data)
        {
            List<ContactDetailModel> list = contactsModel.GetContactDetailsByDevice(this.DeviceId);
            ContactDetailModel model = list.SingleOrDefault(c => c.Id.Equals(this.Id));

            if (model != null)
            {
                long dataid = 0;
                bool rc = model.TryGetRowDataId(data, false /* isPhoneNumber */, out dataid);

                if (rc)
                {
                    // Send DELETE DB call
                    SendUpdate(dataid.ToString(), UpdateCommand.DeleteField, ContactField.EmailAddress /* field type doesn't matter for deletes */, data, data);

                    // Delete from email collection
                    EditEmailDataInfoViewModel vm = EmailAddresses.SingleOrDefault(e => e.Data.Equals(data));
                    if (vm != null)
                    {
                        EmailAddresses.Remove(vm);
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as the email delete, but the row lookup treats the value as a phone number and
        /// the child is removed from PhoneNumbers.
        /// </summary>
        private void OnPhoneDeleted(int type, string data)
        {
            List<ContactDetailModel> list = contactsModel.GetContactDetailsByDevice(this.DeviceId);
            ContactDetailModel model = list.SingleOrDefault(c => c.Id.Equals(this.Id));

            if (model != null)
            {
                long dataid = 0;
                bool rc = model.TryGetRowDataId(data, true /* isPhoneNumber */, out dataid);

                if (rc)
                {
                    // Send DELETE DB call
                    SendUpdate(dataid.ToString(), UpdateCommand.DeleteField, ContactField.PhoneNumber /* field type doesn't matter for deletes */, data, data);

                    // Delete from phone number collection
                    EditPhoneDataInfoViewModel vm = PhoneNumbers.SingleOrDefault(p => p.Data.Equals(data));
                    if (vm != null)
                    {
                        PhoneNumbers.Remove(vm);
                    }
                }
            }
        }

        private void OnEmailEdited(int curType, int newType, string curData, string newData)
        {
            List<ContactDetailModel> list = contactsModel.GetContactDetailsByDevice(this.DeviceId);
            ContactDetailModel model = list.SingleOrDefault(c => c.Id.Equals(this.Id));

            if (model != null)
            {
                long dataid = 0;
                bool rc = model.TryGetRowDataId(curData, false /* isPhoneNumber */, out dataid);

                // Only update if row is successfully found
                if (rc)
                {
                    // Send data type update if changed
                    if (curType != newType)
                    {
                        SendUpdate(dataid.ToString(), UpdateCommand.UpdateField, ContactField.EmailType, curType.ToString(), newType.ToString());
                    }

                    // Send data string update if changed
                    if (!curData.ToLower().Equals(newData.ToLower()))
                    {
                        SendUpdate(dataid.ToString(), UpdateCommand.UpdateField, ContactField.EmailAddress, curData, newData);
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors the email edit: the row is found from the old number, and a type change and a
        /// number change are each sent only when they differ, with the number compared
        /// case-insensitively.
        /// </summary>
        private void OnPhoneEdited(int curType, int newType, string curData, string newData)
        {
            List<ContactDetailModel> list = contactsModel.GetContactDetailsByDevice(this.DeviceId);
            ContactDetailModel model = list.SingleOrDefault(c => c.Id.Equals(this.Id));

            if (model != null)
            {
                long dataid = 0;
                bool rc = model.TryGetRowDataId(curData, true /* isPhoneNumber */, out dataid);

                // Only update if row is successfully found
                if (rc)
                {
                    // Send data type update if changed
                    if (curType != newType)
                    {
                        SendUpdate(dataid.ToString(), UpdateCommand.UpdateField, ContactField.PhoneType, curType.ToString(), newType.ToString());
                    }

                    // Send data string update if changed
                    if (!curData.ToLower().Equals(newData.ToLower()))
                    {
                        SendUpdate(dataid.ToString(), UpdateCommand.UpdateField, ContactField.PhoneNumber, curData, newData);
                    }
                }
            }
        }

        // Send update to the device
        private void SendUpdate(string rowId, UpdateCommand command, ContactField field, string currentValue, string newValue)
        {
            // The contact id is always this.Id. rowId is the contact Id for name fields and the
            // data row id for phone and email rows; command and field are sent as their integer
            // enum values.
            deviceContacts.UpdateContact(this.Id, rowId, (int)command, (int)field, currentValue, newValue);
        }
    }
}
