/*
 * Wraps one contact record for display, building a child view model for each phone number and each
 * email address. Each phone child's send and edit events are subscribed here and re-raised with
 * this contact's Id added, so listeners subscribe to this object alone. ClearContactInfo detaches
 * those subscriptions. Mouse-down events are forwarded to OnMouseDown subscribers, and the
 * thumbnail can be replaced later with change notification.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Collections.ObjectModel;

using AppsCommon.UI.ViewModelHelpers;

using PhoneExtender.Models;

namespace PhoneExtender.ViewModels
{
    public delegate void SendSmsToContactHandler(string contactId, string phoneNumber);
    /// <summary>
    /// Raised when a phone number edit is saved, with the type and number both before and after the
    /// edit; the types arrive as ints cast from PhoneType.
    /// </summary>
    public delegate void ContactDataUpdatedHandler(string contactId, int previousPhoneType, int newPhoneType, string previousPhoneNumber, string newPhoneNumber);

    public class ContactInfoViewModel : ViewModelBase<ContactInfoViewModel>, ITouchScrollViewModel
    {
        /// <summary>
        /// Each handler field starts as an empty delegate, so raising it with no subscribers runs
        /// nothing instead of throwing a null reference exception.
        /// </summary>
        private MouseDownHandler mouseDownHandler = delegate { };
        public event MouseDownHandler OnMouseDown
        {
            add { mouseDownHandler += value; }
            remove { mouseDownHandler -= value; }
        }

        private SendSmsToContactHandler sendSmsToContactHandler = delegate { };
        public event SendSmsToContactHandler OnSendSmsToContact
        {
            add { sendSmsToContactHandler += value; }
            remove { sendSmsToContactHandler -= value; }
        }

        private ContactDataUpdatedHandler phoneNumberUpdatedHandler = delegate { };
        public event ContactDataUpdatedHandler OnPhoneNumberUpdated
        {
            add { phoneNumberUpdatedHandler += value; }
            remove { phoneNumberUpdatedHandler -= value; }
        }
        
        public ContactInfoViewModel(ContactDetailModel contact, byte[] thumbData)
        {
            DisplayName = contact.DisplayName;
            Id = contact.Id;
            HasPhoto = contact.HasPhoto;
            DeviceId = contact.DeviceId;
            ThumbnailData = thumbData;
            PhoneNumbers = new ObservableCollection<PhoneDataInfoViewModel>();
            EmailAddresses = new ObservableCollection<EmailDataInfoViewModel>();
            // The dictionary keys are the number strings themselves and become each child's Data;
            // the value only supplies the phone type. Every child subscribed here is unsubscribed
            // again by ClearContactInfo.
            foreach (KeyValuePair<string, ContactDataModel> item in contact.PhoneNumbers)
            {
                PhoneDataInfoViewModel numberViewModel = new PhoneDataInfoViewModel(item.Value.GetPhoneType(), item.Key);
                numberViewModel.OnSendMsg += new ContactSelectedHandler(OnSendSmsToPhone);
                numberViewModel.OnEditNumber += new DataUpdatedHandler(OnEditPhoneNumber);
                PhoneNumbers.Add(numberViewModel);
            }
            // Email children get no event subscriptions, so ClearContactInfo has nothing to detach
            // for them.
            foreach (KeyValuePair<string, ContactDataModel> item in contact.EmailAddresses)
            {
                EmailAddresses.Add(new EmailDataInfoViewModel(item.Value.GetEmailType(), item.Key));
            }
            // Registers this view model as the handler behind the "ContactScroll" tag; of its
            // mouse callbacks, only MouseDown acts.
            ContactScrollTag = new TouchScrollTag("ContactScroll", this);
        }

        public string Id { get; private set; }
        public string DisplayName { get; private set; }
        public bool HasPhoto { get; private set; }
        public string DeviceId { get; private set; }
        public byte[] ThumbnailData { get; private set; }

        /// <summary>
        /// Attached bool property with default false; any change on an element is passed to
        /// TouchScrollViewHandler.Callback.
        /// </summary>
        public static readonly DependencyProperty TouchScrollViewHandlerProperty =
            DependencyProperty.RegisterAttached("TouchScrollViewHandler", typeof(bool), typeof(ContactInfoViewModel),
            new UIPropertyMetadata(false, TouchScrollViewHandler.Callback));
        public static bool GetTouchScrollViewHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(TouchScrollViewHandlerProperty);
        }
        public static void SetTouchScrollViewHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(TouchScrollViewHandlerProperty, value);
        }

        /// <summary>
        /// Starts true; the setter raises a change notification on every assignment, even when the
        /// value is unchanged.
        /// </summary>
        private bool visible = true;
        public bool Visible
        {
            get { return visible; }
            set
            {
                visible = value;
                NotifyPropertyChanged(p => Visible);
            }
        }

        public ObservableCollection<PhoneDataInfoViewModel> PhoneNumbers { get; private set; }
        public ObservableCollection<EmailDataInfoViewModel> EmailAddresses { get; private set; }

        public void UpdateThumbnail(byte[] data)
        {
            ThumbnailData = data;
            NotifyPropertyChanged(p => p.ThumbnailData);
        }

        public void Link(string propertyName, IFrameworkElement frameworkElem)
        {
        }

        public void MouseMove(FrameworkElement elem, MouseEventArgs e)
        {
        }

        public void MouseUp(FrameworkElement elem, MouseEventArgs e)
        {
        }

        public void MouseDown(FrameworkElement elem, MouseEventArgs e)
        {
            mouseDownHandler(elem, e);
        }

        public TouchScrollTag ContactScrollTag { get; private set; }

        /// <summary>
        /// Removing a newly created delegate works because delegate equality compares target and
        /// method, so these match the ones added in the constructor. The children stay in
        /// PhoneNumbers; only their links back to this contact are cut.
        /// </summary>
        public void ClearContactInfo()
        {
            foreach (PhoneDataInfoViewModel item in PhoneNumbers)
            {
                item.OnSendMsg -= new ContactSelectedHandler(OnSendSmsToPhone);
                item.OnEditNumber -= new DataUpdatedHandler(OnEditPhoneNumber);
            }
        }

        /// <summary>
        /// Prefixes the number the child supplies (its saved Data) with this contact's Id; edits
        /// below are forwarded the same way.
        /// </summary>
        private void OnSendSmsToPhone(string contactAddress)
        {
            sendSmsToContactHandler(Id, contactAddress);
        }

        private void OnEditPhoneNumber(int previousType, int newType, string previousNumber, string newNumber)
        {
            phoneNumberUpdatedHandler(Id, previousType, newType, previousNumber, newNumber);
        }
    }
}
