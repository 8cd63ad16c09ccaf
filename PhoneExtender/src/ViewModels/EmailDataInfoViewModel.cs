/*
 * Holds one email address and its type as values set once in the constructor, with no events or
 * editing.
 */
using AppsCommon.UI.ViewModelHelpers;
using PhoneExtender.Models;


namespace PhoneExtender.ViewModels
{
    public class EmailDataInfoViewModel: ViewModelBase<EmailDataInfoViewModel>
    {
        public EmailDataInfoViewModel(EmailType type, string data)
        {
            Type = type;
            Data = data;
        }

        public EmailType Type { get; private set; }
        public string Data { get; private set; }
    }
}
