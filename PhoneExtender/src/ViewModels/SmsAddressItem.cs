/*
 * An address entry in an SMS recipient list, holding contact id, display name and address; its
 * remove button's click raises OnRemoveAddress.
 */
using System;
using AppsCommon.UI.ViewModelHelpers;

namespace PhoneExtender.ViewModels
{
    public class SmsAddressItem : IButtonViewModel
    {
        public event Action OnRemoveAddress = () => { };

        public SmsAddressItem()
        {
            RemoveButtonTag = new ButtonTag("RemoveAddress", this);
        }

        public string ContactId { get; set; }

        public string DisplayName { get; set; }

        public string Address { get; set; }

        public ButtonTag RemoveButtonTag { get; set; }

        public void ButtonClick(string propertyName)
        {
            // The check uses the same "RemoveAddress" key given to RemoveButtonTag in the
            // constructor.
            if (propertyName.Equals("RemoveAddress"))
                OnRemoveAddress();
        }
    }
}
