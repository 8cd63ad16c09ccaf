/*
 * Editable row for one phone number inside the contact editor. It keeps the type and number last
 * reported to its owner, and any text or type selection change switches it into edit mode. On the
 * EditPhone button it reports the old and new values through OnPhoneEdited and then adopts the new
 * ones as its baseline. DeletePhone reports the baseline through OnPhoneDeleted.
 */
namespace PhoneExtender.ViewModels
{
    using System.Collections.ObjectModel;
    using System.Windows.Input;
    using AppsCommon.UI.ViewModelHelpers;
    using AppsCommon.Debug;
    using PhoneExtender.Models;

    /// <summary>
    /// Arguments are the type as an integer and the value being removed.
    /// </summary>
    public delegate void DataDeletedHandler(int type, string data);

    public class EditPhoneDataInfoViewModel : ViewModelBase<EditPhoneDataInfoViewModel>, IButtonViewModel, ILiveTextBoxViewModel, IComboBoxHandler
    {
        // Cached previous values
        private int previousType;
        /// <summary>
        /// Baseline values last reported to the owner; the owner uses them to find the device row.
        /// </summary>
        private string previousData;
        private bool editModeOn;

        // Keep track of changes
        public event DataUpdatedHandler OnPhoneEdited = (curType, newType, curData, newData) => { };
        /// <summary>
        /// Both events start with a no-op handler, so raising them works without subscribers.
        /// </summary>
        public event DataDeletedHandler OnPhoneDeleted = (type, data) => { };

        public EditPhoneDataInfoViewModel(PhoneType type, string data)
        {
            previousType = (int)type;
            previousData = data;

            this.Data = data;
            DeletePhoneTag = new ButtonTag("DeletePhone", this);
            EditPhoneTag = new ButtonTag("EditPhone", this);
            EditPhoneBox = new LiveTextBoxTag("EditPhone", this);
            EditPhoneTypeCombo = new ComboBoxTag("EditPhoneType", this);

            PhoneTypeList = new ObservableCollection<PhoneType>() 
            {
                PhoneType.Other, PhoneType.Mobile, PhoneType.Work, PhoneType.Home
            };

            // A type outside the four listed shows as Other while previousType keeps the original,
            // so the first EditPhone press reports a type change from the original value to Other.
            Type = PhoneType.Other;
            if (PhoneTypeList.Contains(type))
            {
                Type = type;
            }
        }

        public PhoneType Type
        {
            get;
            set;
        }

        public string Data
        {
            get;
            set;
        }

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
            }
        }

        public ButtonTag DeletePhoneTag
        {
            get;
            private set;
        }

        public ButtonTag EditPhoneTag
        {
            get;
            private set;
        }

        public LiveTextBoxTag EditPhoneBox
        {
            get;
            private set;
        }

        public ComboBoxTag EditPhoneTypeCombo
        {
            get;
            private set;
        }

        public ObservableCollection<PhoneType> PhoneTypeList
        {
            get;
            private set;
        }

        public void Link(string propertyName, IFrameworkElement element)
        {
        }

        public void ButtonClick(string propertyName)
        {
            if (propertyName.Equals("DeletePhone"))
            {
                // Reports the baseline rather than the edited Data, so the owner looks up the row
                // still stored on the device.
                OnPhoneDeleted(previousType, previousData);
            }
            else if (propertyName.Equals("EditPhone"))
            {
                // Must be raised before the baseline is overwritten; otherwise old and new values
                // would be identical.
                OnPhoneEdited(previousType, (int)Type, previousData, Data);

                // Save for next loop
                previousType = (int)Type;
                previousData = Data;
                InEditMode = false;
            }
        }

        public void KeyPress(string propertyName, Key e)
        {
        }

        public void TextChange(string propertyName)
        {
            this.InEditMode = true;
        }

        /// <summary>
        /// Called by the type combo box, so choosing a type also enters edit mode.
        /// </summary>
        public void SelectionChange(string propertyName)
        {
            this.InEditMode = true;
        }
    }
}
