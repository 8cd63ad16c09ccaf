/*
 * Backs one editable email row. Text box and combo changes switch it into edit mode. The edit
 * button reports the old and new type and address through OnEmailEdited, then makes the new values
 * the baseline. The delete button reports the baseline through OnEmailDeleted. Focus moves to the
 * text box on InEditMode changes only after Link has given it the element.
 */
using System;
using System.Linq;
using PhoneExtender.Models;
using System.Windows.Input;
using AppsCommon.UI.ViewModelHelpers;
using System.Collections.ObjectModel;

namespace PhoneExtender.ViewModels
{
    /// <summary>
    /// Holds on to information that 
    /// will be bound to the textboxes and combos
    /// for the email addresses.
    /// </summary>
    public class EditEmailDataInfoViewModel :
        ViewModelBase<EditEmailDataInfoViewModel>, IButtonViewModel, ILiveTextBoxViewModel, IComboBoxHandler
    {
        #region Fields

        /// <summary>
        /// previousType and previousData hold the last committed type and address, and both
        /// callbacks report them as the old values.
        /// </summary>
        int previousType;
        string previousData = null;
        bool editModeOn = false;
        IFrameworkElement textElem;
        /// <summary>
        /// The empty delegate lets the handler be invoked with no subscribers without a null check.
        /// </summary>
        private DataUpdatedHandler _onEmailEdited = delegate
        { };
        private DataDeletedHandler _onEmailDeleted = delegate
        { };

        #endregion // Fields

        #region Constructor

        public EditEmailDataInfoViewModel(EmailType type, string data)
        {
            this.previousType = (int)type;
            previousData = data;
            Data = data;

            DeleteEmailTag = new ButtonTag("DeleteEmail", this);
            EditEmailTag = new ButtonTag("EditEmail", this);
            EditEmailBox = new LiveTextBoxTag("EditEmail", this);
            EditEmailTypeCombo = new ComboBoxTag("EditEmailType", this);

            // set up the email type.
            EmailTypeList =
                new ObservableCollection<EmailType>
                  {
                      EmailType.Other,
                      EmailType.Mobile,
                      EmailType.Work,
                      EmailType.Home
                  };
            // Type falls back to Other unless the given type is one of the four listed. For a type
            // outside the list the row shows Other, but previousType keeps the given value, so the
            // first edit reports that value as the old type.
            Type = EmailType.Other;

            if (EmailTypeList.Contains(type))
            {
                Type = type;
            }
        }

        #endregion // Constructor

        #region Events

        public event DataUpdatedHandler OnEmailEdited
        {
            add { _onEmailEdited += value; }
            remove { _onEmailEdited -= value; }
        }

        public event DataDeletedHandler OnEmailDeleted
        {
            add { _onEmailDeleted += value; }
            remove { _onEmailDeleted -= value; }
        }

        #endregion // Events

        /// <summary>
        /// Gets or sets the type of the email address.
        /// </summary>
        /// <value>The type.</value>
        public EmailType Type { get; set; }

        /// <summary>
        /// Gets or sets the email address data.
        /// </summary>
        /// <value>The data.</value>
        public string Data { get; set; }

        public bool InEditMode
        {
            get
            {
                return editModeOn;
            }
            set
            {
                editModeOn = value;
                NotifyPropertyChanged(p => p.InEditMode);

                // Focus is set whenever InEditMode is assigned, whether to true or false, but only
                // once Link has supplied the element.
                if (textElem != null)
                {
                    textElem.SetFocus();
                }
            }
        }

        public ButtonTag DeleteEmailTag { get; private set; }
        public ButtonTag EditEmailTag { get; private set; }
        public LiveTextBoxTag EditEmailBox { get; private set; }
        public ComboBoxTag EditEmailTypeCombo { get; private set; }

        // the email types that can be selected
        public ObservableCollection<EmailType> EmailTypeList { get; private set; }

        #region ILiveTextBoxViewModel

        /// <summary>
        /// propertyName is ignored, so the most recently linked element receives focus.
        /// </summary>
        public void Link(string propertyName, IFrameworkElement element)
        {
            textElem = element;
        }

        #endregion // ILiveTextBoxViewModel

        #region IButtonViewModel

        public void ButtonClick(string propertyName)
        {
            // propertyName must not be null, since Equals is called on it.
            if (propertyName.Equals("DeleteEmail"))
            {
                _onEmailDeleted(previousType, previousData);
            }
            if (propertyName.Equals("EditEmail"))
            {
                // The callback must run before the baseline is updated, so that it receives the
                // pre-edit values as old and the current ones as new.
                _onEmailEdited(
                                previousType,
                                (int)Type,
                                previousData,
                                Data);
                previousType = (int)Type;
                previousData = Data;
                // Leaving edit mode here also moves focus back to the text box.
                InEditMode = false;
            }
        }

        public void KeyPress(string propertyName, Key e)
        {
        }

        #endregion // IButtonViewModel

        #region ILiveTextBoxViewModel

        public void TextChange(string propertyName)
        {
            // Any text change enters edit mode, even when the text ends up matching the baseline.
            InEditMode = true;
        }

        #endregion // ILiveTextBoxViewModel

        #region IComboBoxHandler

        public void SelectionChange(string propertyName)
        {
            // Any selection change, including reselecting the baseline type, enters edit mode.
            InEditMode = true;
        }

        #endregion // IComboBoxHandler
    }
}
