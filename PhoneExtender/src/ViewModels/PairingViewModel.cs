/*
 * Backs the pairing prompt for one device connection. It shows a six-character token as three
 * two-character groups and reports the user's Accept or Cancel choice through events that carry
 * the connection id. Callers mark the end of pairing with SetPairingCompleted.
 */
namespace PhoneExtender.ViewModels
{
    using AppsCommon.UI.ViewModelHelpers;

    /// <summary>
    /// Raised with the connection id of the device whose pairing was accepted or cancelled.
    /// </summary>
    public delegate void AcceptDenyHandler(string connectionId);

    public class PairingViewModel : ViewModelBase<PairingViewModel>, IButtonViewModel
    {
        private const string AcceptTagId = "Accept";
        private const string CancelTagId = "Cancel";

        private string number1;
        private string number2;
        private string number3;
        private bool pairingCompleted;

        public PairingViewModel(string connectionId, string token)
        {
            this.ConnectionId = connectionId;
            this.AuthToken = token;

            this.CancelTag = new ButtonTag(PairingViewModel.CancelTagId, this);
            this.AcceptTag = new ButtonTag(PairingViewModel.AcceptTagId, this);
            
            // Setup the all important validation token
            if (token.Length != 6)
            {
                return;
            }

            this.number1 = token.Substring(0, 2);
            this.number2 = token.Substring(2, 2);
            this.number3 = token.Substring(4, 2);
        }

        /// <summary>
        /// Both events start with an empty handler, so the null checks in ButtonClick pass unless
        /// every handler has been removed.
        /// </summary>
        public event AcceptDenyHandler OnCancel = c => { };
        public event AcceptDenyHandler OnAccept = c => { };

        public string Number1 
        { 
            get
            {
                return this.number1;
            }

            set
            {
                this.number1 = value;
                this.NotifyPropertyChanged(p => p.Number1);
            }
        }

        public string Number2
        {
            get
            {
                return this.number2;
            }

            set
            {
                this.number2 = value;
                this.NotifyPropertyChanged(p => p.Number2);
            }
        }

        public string Number3
        {
            get
            {
                return this.number3;
            }

            set
            {
                this.number3 = value;
                this.NotifyPropertyChanged(p => p.Number3);
            }
        }

        public ButtonTag CancelTag { get; private set; }

        public ButtonTag AcceptTag { get; private set; }

        public string ConnectionId { get; private set; }

        public string AuthToken { get; private set; }

        /// <summary>
        /// Turns true on the first button click and is not reset anywhere in this class.
        /// </summary>
        public bool PairOptionSelected { get; private set; }

        public bool AcceptSelected { get; private set; }

        public bool IsPairingCompleted
        {
            get
            {
                return this.pairingCompleted;
            }

            private set
            {
                this.pairingCompleted = value;
                this.NotifyPropertyChanged(p => p.IsPairingCompleted);
            }
        }

        public void SetPairingCompleted()
        {
            this.IsPairingCompleted = true;
        }

        /// <summary>
        /// Accept sets AcceptSelected before raising OnAccept, so handlers already see it as true,
        /// and the change notice for it follows the event. Any click, even one with an unknown tag,
        /// sets PairOptionSelected.
        /// </summary>
        public void ButtonClick(string propertyName)
        {
            switch (propertyName)
            {
                case AcceptTagId:
                if (this.OnAccept != null)
                {
                    this.AcceptSelected = true;
                    this.OnAccept(this.ConnectionId);
                        this.NotifyPropertyChanged(x => x.AcceptSelected);
                }

                break;

                case CancelTagId:
                    if (this.OnCancel != null)
                {
                        this.OnCancel(this.ConnectionId);
                    }

                    break;

                default:
                    break;
            }

            this.PairOptionSelected = true;
            this.NotifyPropertyChanged(x => x.PairOptionSelected);
        }
    }
}
