/*
 * A drop-down entry for one phone number of a contact, holding its name, id, number, phone type
 * and thumbnail bytes. Its button tag is keyed by the number, so when ButtonClick receives that
 * same number it raises OnTargetSelected with id, name and number. Setting IsHighlighted raises a
 * change notification every time, even for an unchanged value.
 */
using System;
using AppsCommon.UI.ViewModelHelpers;
using PhoneExtender.Models;

namespace PhoneExtender.ViewModels
{
    /// <summary>
    /// A contact's number was chosen from the drop-down
    /// </summary>
    public delegate void TargetSelectedHandler(string id, string name, string number);

    public class ContactComboItem : ViewModelBase<ContactComboItem>, IButtonViewModel
    {
        private bool highlightItem;
        /// <summary>
        /// Starting with an empty handler lets the event be raised without a null check when nobody
        /// has subscribed.
        /// </summary>
        public event TargetSelectedHandler OnTargetSelected = (c, e, p) => { };

        public ContactComboItem(string name, string id, string number, PhoneType type, byte[] thumb)
        {
            Name = name;
            Id = id;
            Number = number;
            Type = type;
            ThumbnailData = thumb;
            // The tag is built after Number is assigned because it takes the number as its key,
            // which ButtonClick later matches.
            SelectedButtonTag = new ButtonTag(Number, this);
        }

        public string Name { get; private set; }

        public string Id { get; private set; }

        public byte[] ThumbnailData { get; private set; }

        public PhoneType Type { get; private set; }

        public string Number { get; private set; }

        public ButtonTag SelectedButtonTag { get; private set; }

        public bool IsHighlighted
        {
            get { return highlightItem; }
            set
            {
                highlightItem = value;
                NotifyPropertyChanged(p => p.IsHighlighted);
            }
        }

        public override string ToString()
        {
            return Number;
        }

        public void ButtonClick(string propertyName)
        {
            // The match is exact and case-sensitive, and a null propertyName throws here.
            if (propertyName.Equals(Number))
                OnTargetSelected(Id, Name, Number);
        }
    }
}
