// Tests of the contacts and call log view models that Mono can load: PhoneDataInfoViewModel, EditPhoneDataInfoViewModel and
// EditEmailDataInfoViewModel. ContactsViewModel, ContactInfoViewModel, CallLogViewModel and CallLogItemViewModel implement
// ITouchScrollViewModel (FrameworkElement, MouseEventArgs) and EditContactViewModel is built from a ContactInfoViewModel, so those
// cannot load here; they are followed through the code.
using System;
using System.Collections.Generic;
using System.Linq;
using AppsCommon.IoC;
using DeviceExtenderCore.DataClasses;
using DeviceExtenderCore.Interfaces;
using DeviceExtenderService.Helpers;
using PhoneExtender.Models;
using PhoneExtender.ViewModels;
using Xunit;

namespace Tests
{
    public class ContactsCallLogViewModelTests
    {
        private const string DeviceKey = "standin-phone-0001";

        [Fact]
        public void PhoneNumberEditKeepsTheDeviceTypeAndRevertsEmptyOrCancelledEdits()
        {
            // A type the device knows but the list does not (shown as Other)
            var number = new PhoneDataInfoViewModel((PhoneType)12, "5550100");
            var edits = new List<string>();
            string smsTo = null;
            number.OnEditNumber += (previousType, newType, previousNumber, newNumber) =>
                edits.Add(string.Join(",", previousType, newType, previousNumber, newNumber));
            number.OnSendMsg += address => smsTo = address;
            Assert.Equal(PhoneType.Other, number.EditType);

            number.ButtonClick("SendSms");
            Assert.Equal("5550100", smsTo);

            // Only the number changed: the device's own type is passed on unchanged, so no type update is sent
            number.ButtonClick("EditNumber");
            number.EditData = "5550101";
            number.ButtonClick("SaveNumber");
            Assert.Equal(new[] { "12,12,5550100,5550101" }, edits);
            Assert.Equal("5550101", number.Data);
            Assert.Equal((PhoneType)12, number.Type);

            // An emptied number sends nothing and puts the edit fields back
            number.ButtonClick("EditNumber");
            number.EditType = PhoneType.Work;
            number.EditData = string.Empty;
            number.ButtonClick("SaveNumber");
            Assert.Single(edits);
            Assert.Equal("5550101", number.EditData);
            Assert.Equal(PhoneType.Other, number.EditType);

            // Cancel puts them back too
            number.ButtonClick("EditNumber");
            number.EditType = PhoneType.Home;
            number.EditData = "1";
            number.ButtonClick("CancelEdit");
            Assert.Single(edits);
            Assert.False(number.EditMode);
            Assert.Equal("5550101", number.EditData);
            Assert.Equal(PhoneType.Other, number.EditType);
        }

        [Fact]
        public void EditContactRowsReportTheLastSavedValues()
        {
            var phone = new EditPhoneDataInfoViewModel(PhoneType.Mobile, "5550100");
            var email = new EditEmailDataInfoViewModel(EmailType.Home, "a@example.com");
            var events = new List<string>();
            phone.OnPhoneEdited += (curType, newType, curData, newData) => events.Add(string.Join(",", "phone", curType, newType, curData, newData));
            phone.OnPhoneDeleted += (type, data) => events.Add(string.Join(",", "phone deleted", type, data));
            email.OnEmailEdited += (curType, newType, curData, newData) => events.Add(string.Join(",", "email", curType, newType, curData, newData));
            email.OnEmailDeleted += (type, data) => events.Add(string.Join(",", "email deleted", type, data));

            phone.TextChange("EditPhone");
            Assert.True(phone.InEditMode);
            phone.Data = "5550101";
            phone.ButtonClick("EditPhone");
            Assert.False(phone.InEditMode);
            phone.Type = PhoneType.Work;
            phone.ButtonClick("EditPhone");
            // Delete names the saved entry, not an edit that was never saved
            phone.Data = "5550199";
            phone.Type = PhoneType.Home;
            phone.ButtonClick("DeletePhone");

            email.SelectionChange("EditEmailType");
            Assert.True(email.InEditMode);
            email.Type = EmailType.Work;
            email.ButtonClick("EditEmail");
            email.Data = "b@example.com";
            email.ButtonClick("EditEmail");
            email.Data = "c@example.com";
            email.ButtonClick("DeleteEmail");

            Assert.Equal(
                new[]
                {
                    "phone,2,2,5550100,5550101", "phone,2,3,5550101,5550101", "phone deleted,3,5550101",
                    "email,1,2,a@example.com,a@example.com", "email,2,2,a@example.com,b@example.com", "email deleted,2,b@example.com",
                },
                events);
        }
    }
}
