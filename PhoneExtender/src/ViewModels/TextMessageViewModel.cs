/*
 * Holds one text message's sender display text and body, with SendTime fixed at creation as the
 * local time formatted by the current culture.
 */
namespace PhoneExtender.ViewModels
{
    using System;
    public class TextMessageViewModel
    {
        public TextMessageViewModel()
        {
            this.SendTime = DateTime.Now.ToString();
        }

        public string SendTime
        {
            get;
            private set;
        }

        public string FromDisplay
        {
            get;
            set;
        }

        public string Message
        {
            get;
            set;
        }
    }
}
