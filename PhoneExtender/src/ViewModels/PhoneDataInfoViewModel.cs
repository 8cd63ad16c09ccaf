/*
 * Backs one phone number row that is shown either read-only or edited in place. Type and Data hold
 * the saved values, while EditType and EditData hold a working copy bound to the edit controls.
 * ButtonClick, keyed by the tag names created in the constructor, switches modes, commits or
 * reverts the copy, and raises OnSendMsg or OnEditNumber. A saved edit is reported to listeners
 * before the saved values change.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using AppsCommon.UI.ViewModelHelpers;
using PhoneExtender.Models;
using System.Windows;

namespace PhoneExtender.ViewModels
{
    public delegate void ContactSelectedHandler(string contactAddress);
    public delegate void DataUpdatedHandler(int previousType, int newType, string previousNumber, string newNumber);

    public class PhoneDataInfoViewModel : ViewModelBase<PhoneDataInfoViewModel>,
        IButtonViewModel, ILiveTextBoxViewModel, IComboBoxHandler
    {
        /// <summary>
        /// Both handler fields start as empty delegates, so ButtonClick can raise them without a
        /// null check.
        /// </summary>
        private ContactSelectedHandler onSendMsgEventHandler = delegate { };
        public event ContactSelectedHandler OnSendMsg
        {
            add { onSendMsgEventHandler += value; }
            remove { onSendMsgEventHandler -= value; }
        }

        private DataUpdatedHandler onEditNumberEventHandler = delegate { };
        public event DataUpdatedHandler OnEditNumber
        {
            add { onEditNumberEventHandler += value; }
            remove { onEditNumberEventHandler -= value; }
        }

        public PhoneDataInfoViewModel(PhoneType type, string data)
        {
            // Only these four types can be chosen while editing; a number may still arrive with
            // any other PhoneType.
            PhoneTypeList = new ObservableCollection<PhoneType>() 
            {
                PhoneType.Other,
                PhoneType.Mobile,
                PhoneType.Work,
                PhoneType.Home
            };
            readOnlyType = type;
            // A type outside the list shows as Other while editing, but Type keeps the original
            // value.
            editType = PhoneTypeList.Contains(type) ? type : PhoneType.Other;
            readOnlyData = data;
            editData = data;
            SendMessageButtonTag = new ButtonTag("SendSms", this);
            EditNumberButtonTag = new ButtonTag("EditNumber", this);
            SaveNumberButtonTag = new ButtonTag("SaveNumber", this);
            CancelEditButtonTag = new ButtonTag("CancelEdit", this);
            EditPhoneTextTag = new LiveTextBoxTag("EditPhoneText", this);
            EditPhoneTypeTag = new ComboBoxTag("EditPhoneType", this);
        }

        private bool editMode;
        private string editData;
        private string readOnlyData;

        private PhoneType editType;
        private PhoneType readOnlyType;
        
        public PhoneType Type
        {
            get { return readOnlyType; }
            private set
            {
                readOnlyType = value;
                NotifyPropertyChanged(p => p.Type);
            }
        }

        public string Data
        {
            get { return readOnlyData; }
            private set
            {
                readOnlyData = value;
                NotifyPropertyChanged(p => p.Data);
            }
        }

        public PhoneType EditType
        {
            get { return editType; }
            set
            {
                editType = value;
                NotifyPropertyChanged(p => p.EditType);
            }
        }

        public string EditData
        {
            get { return editData; }
            set
            {
                editData = value;
                NotifyPropertyChanged(p => p.EditData);
            }
        }

        public bool EditMode
        {
            get { return editMode; }
            set
            {
                editMode = value;
                NotifyPropertyChanged(p => p.EditMode);
                // Focus is requested on the linked element whenever EditMode is assigned,
                // including when leaving edit mode; before Link is called, nothing is focused.
                if (textElem != null)
                {
                    textElem.SetFocus();
                }
            }
        }

        public ObservableCollection<PhoneType> PhoneTypeList { get; set; }

        public ButtonTag SendMessageButtonTag { get; private set; }
        public ButtonTag EditNumberButtonTag { get; private set; }
        public ButtonTag SaveNumberButtonTag { get; private set; }
        public ButtonTag CancelEditButtonTag { get; private set; }
        public LiveTextBoxTag EditPhoneTextTag { get; private set; }
        public ComboBoxTag EditPhoneTypeTag { get; private set; }
        
        private IFrameworkElement textElem;

        /// <summary>
        /// Stores the element whatever propertyName is, so the most recently linked element is the
        /// one EditMode focuses.
        /// </summary>
        public void Link(string propertyName, IFrameworkElement element)
        {
            textElem = element;
        }

        public void ButtonClick(string propertyName)
        {
            switch (propertyName)
            {
                case "SendSms":
                    // Sends the saved number, not any unsaved edit text.
                    onSendMsgEventHandler(Data);
                    break;
                case "EditNumber":
                    EditMode = true;
                    break;
                case "SaveNumber":
                    // An empty entry is treated as a cancel: the working copy reverts to the saved
                    // values and no event is raised.
                    if (!string.IsNullOrEmpty(EditData))
                    {
                        // Keeps an unlisted original type when the edit type was left on Other.
                        // For example, a Type outside the list with EditType Other gives newType =
                        // Type, while Type Mobile with EditType Work gives Work.
                        PhoneType newType = !PhoneTypeList.Contains(Type) && EditType == PhoneType.Other ? Type : EditType;
                        // Raised before Type and Data are assigned, so handlers receive the old
                        // values as arguments while this object still holds them as well.
                        onEditNumberEventHandler((int)Type, (int)newType, Data, EditData);
                        Type = newType;
                        Data = EditData;
                    }
                    else
                    {
                        EditType = PhoneTypeList.Contains(Type) ? Type : PhoneType.Other;
                        EditData = Data;
                    }
                    // Both save paths leave edit mode.
                    EditMode = false;
                    break;
                case "CancelEdit":
                    // Same revert as an empty save, so the next edit starts from the saved values.
                    EditType = PhoneTypeList.Contains(Type) ? Type : PhoneType.Other;
                    EditData = Data;
                    EditMode = false;
                    break;
            }
        }

        public void KeyPress(string propertyName, Key e)
        {
        }

        public void TextChange(string propertyName)
        {
        }

        public void SelectionChange(string propertyName)
        {
        }
    }
}
