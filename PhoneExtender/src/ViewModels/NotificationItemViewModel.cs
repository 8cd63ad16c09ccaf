using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using AppsCommon.IoC;
using AppsCommon.UI.ViewModelHelpers;
using DeviceExtenderService.DataClasses;
using PhoneExtender.Interfaces;

namespace PhoneExtender.ViewModels
{
    /// <summary>
    /// A single message shown in a notification.
    /// </summary>
    public class MessageSegment
    {
        #region Property regions

        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        /// <value>The message.</value>
        public string Message { get; set; }

        #endregion // Property regions
    }

    /// <summary>
    /// Raised when the user replies to a notification.
    /// </summary>
    public delegate void ReplyTextHandler(string messageId, string deviceKey, string senderId, string senderAddress, string message);

    /// <summary>
    /// Raised with the id of a notification.
    /// </summary>
    public delegate void NotificationIdHandler(string notificationId);

    /// <summary>
    /// View model for a single incoming message notification.
    /// </summary>
    public class NotificationItemViewModel 
        : ViewModelBase<NotificationItemViewModel>, IButtonViewModel, ITextBoxViewModel
    {
        #region Tags and names

        /// <summary>
        /// The button tag name for dismiss
        /// </summary>
        public const string DismissTagName = "Dismiss";

        /// <summary>
        /// The button tag name for reply
        /// </summary>
        public const string ReplyTagName = "Reply";

        /// <summary>
        /// The button tag name for the messages area
        /// </summary>
        public const string MessageTagName = "Message";

        /// <summary>
        /// Gets the message button tag.
        /// </summary>
        /// <value>The message tag.</value>
        public ButtonTag MessageTag { get; private set; }
        #endregion // Tags and names

        #region Fields

        private ReplyTextHandler _onRepliedHandler = delegate { };
        private NotificationIdHandler _onDismissHandler = delegate { };
        private string deviceKey = null;
        private DateTime sendTime = DateTime.MinValue;
        private DateTime lastReceiveTime = DateTime.MinValue;
        private bool visible = false;
        #endregion // Fields

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="NotificationItemViewModel"/> class.
        /// </summary>
        /// <param name="notificationId">The notification id.</param>
        /// <param name="deviceKey">The device key.</param>
        /// <param name="thumb">The thumbnail, or null if there is none.</param>
        public NotificationItemViewModel(string notificationId, string deviceKey, byte[] thumb)
        {
            this.deviceKey = deviceKey;

            ReplyButtonTag = new ButtonTag(ReplyTagName, this);
            DismissButtonTag = new ButtonTag(DismissTagName, this);
            ReplyTextTag = new TextBoxTag(ReplyTagName, this);
            MessageTag = new ButtonTag(MessageTagName, this);
            ReplyText = string.Empty;
            MessageList = new ObservableCollection<MessageSegment>();
            SenderDisplayName = string.Empty;
            SenderAddress = string.Empty;
            NotificationId = notificationId;

            Thumbnail = thumb;
            if (thumb != null)
            {
                IsThumbVisible = true;
            }
        }
        #endregion Constructor

        #region Events

        /// <summary>
        /// Occurs when [on replied].
        /// </summary>
        public event ReplyTextHandler OnReply
        {
            add
            {
                _onRepliedHandler += value;
            }
            remove
            {
                _onRepliedHandler -= value;
            }
        }

        /// <summary>
        /// Occurs when [on dismiss].
        /// </summary>
        public event NotificationIdHandler OnDismiss
        {
            add
            {
                _onDismissHandler += value;
            }
            remove
            {
                _onDismissHandler -= value;
            }
        }

        #endregion // Events

        #region Public Properties

        /// <summary>
        /// Gets a value indicating whether this instance has fade started.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance has fade started; otherwise, <c>false</c>.
        /// </value>
        public bool HasFadeStarted { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance is fade complete.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is fade complete; otherwise, <c>false</c>.
        /// </value>
        public bool IsFadeComplete { get; set; }

        /// <summary>
        /// Gets the notification id.
        /// </summary>
        /// <value>The notification id.</value>
        public string NotificationId { get; private set; }

        /// <summary>
        /// Gets the reply button tag.
        /// </summary>
        /// <value>The reply tag.</value>
        public ButtonTag ReplyButtonTag { get; private set; }

        /// <summary>
        /// Gets the dismiss button tag.
        /// </summary>
        /// <value>The dismiss tag.</value>
        public ButtonTag DismissButtonTag { get; private set; }

        /// <summary>
        /// Gets the reply text box tag.
        /// </summary>
        /// <value>The reply text tag.</value>
        public TextBoxTag ReplyTextTag { get; private set; }

        /// <summary>
        /// Gets or sets the name of the sender.
        /// </summary>
        /// <value>The name of the sender.</value>
        public string SenderDisplayName { get; set; }

        /// <summary>
        /// Gets or sets the sender id.
        /// </summary>
        /// <value>The sender id.</value>
        public string SenderId { get; set; }

        /// <summary>
        /// Gets or sets the from.
        /// </summary>
        /// <value>From.</value>
        public string SenderAddress { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance is thumb visible.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is thumb visible; otherwise, <c>false</c>.
        /// </value>
        public bool IsThumbVisible { get; private set; }

        /// <summary>
        /// Gets or sets the message segment.
        /// </summary>
        /// <value>The message segment.</value>
        public ObservableCollection<MessageSegment> MessageList { get; set; }

        /// <summary>
        /// Gets or sets the create time for the notification
        /// </summary>
        /// <value>The notification create time.</value>
        public DateTime CreateTime { get; set; }
        
        /// <summary>
        /// Gets or sets the reply message.
        /// </summary>
        /// <value>The reply text.</value>
        public string ReplyText { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [reply sending].
        /// </summary>
        /// <value><c>true</c> if [reply sending]; otherwise, <c>false</c>.</value>
        public bool ReplySending { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is focused.
        /// </summary>
        /// <value><c>true</c> if this instance is focused; otherwise, <c>false</c>.</value>
        public bool IsFocused { get; set; }

        /// <summary>
        /// Gets the thumbnail.
        /// </summary>
        /// <value>The thumbnail.</value>
        public byte[] Thumbnail { get; private set; }

        /// <summary>
        /// Gets or sets the sending status.
        /// </summary>
        /// <value>The sending status.</value>
        public SendingStatus SendingStatus { get; set; }
        #endregion // Public Properties
        #region Auto-fade Properties and Methods
        /// <summary>
        /// Gets or sets the display time.
        /// </summary>
        /// <value>The display time.</value>
        public DateTime DisplayTime { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is shrinking.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is shrinking; otherwise, <c>false</c>.
        /// </value>
        public bool IsShrinking { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [notification visible].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [notification visible]; otherwise, <c>false</c>.
        /// </value>
        public bool NotificationVisible
        {
            get
            {
                return visible;
            }
            set
            {
                visible = value;
                NotifyPropertyChanged(p => p.NotificationVisible);
            }
        }
        #endregion // Auto-fade Properties and Methods
        #region Methods


        /// <summary>
        /// Adds the message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void AddMessage(string message)
        {
            lastReceiveTime = DateTime.Now;
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            message = message.Replace(Environment.NewLine, " ").Replace("\n", " ").Trim();
            MessageList.Add(new MessageSegment { Message = message });

            // Limit the text.
            // When exceeding 5, remove 1.
            if (MessageList.Count > 5)
            {
                MessageList.RemoveAt(0);
            }
        }

        /// <summary>
        /// Notifies the sending status.
        /// </summary>
        /// <param name="status">The status.</param>
        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", 
            MessageId = "System.Windows.Threading.Dispatcher.#BeginInvoke(System.Delegate,System.Object[])",
            Justification = ".Net 3.5 SP1")]
        public void NotifySendingStatus(SendStatus status)
        {
            switch (status)
            {
                case SendStatus.MessageSent:
                    if (lastReceiveTime < sendTime)
                    {
                        Application.Current.Dispatcher.BeginInvoke(
                            new ThreadStart(() =>
                            {
                                _onDismissHandler(NotificationId);
                            }));
                    }
                    break;
                case SendStatus.FailedToSend:
                case SendStatus.FailedToSendTooLong:
                    SendingStatus = SendingStatus.FailedToSend;
                    NotifyPropertyChanged(x => x.SendingStatus);
                    break;
                case SendStatus.FailedToSendNoService:
                    SendingStatus = SendingStatus.FailedToSendNoService;
                    NotifyPropertyChanged(x => x.SendingStatus);
                    break;
                case SendStatus.FailedToSendRadioOff:
                    SendingStatus = SendingStatus.FailedToSendRadioOff;
                    NotifyPropertyChanged(x => x.SendingStatus);
                    break;
            }
        }

        /// <summary>
        /// Starts the fade.
        /// </summary>
        public void StartFade()
        {
            this.HasFadeStarted = true;
            IsShrinking = true;
            NotifyPropertyChanged(p => p.IsShrinking);

            IsFadeComplete = true;
        }

        #endregion // Methods

        #region IButtonViewModel implementation

        /// <summary>
        /// Handles the dismiss, reply and message buttons.
        /// </summary>
        public void ButtonClick(string propertyName)
        {
            if (propertyName == DismissTagName)
            {
                _onDismissHandler(NotificationId);
            }
            if (propertyName == ReplyTagName)
            {
                this.DisplayTime = DateTime.Now;
                if (!string.IsNullOrEmpty((ReplyText ?? string.Empty).Trim()))
                {
                    SendReply(NotificationId, deviceKey, SenderId, SenderAddress, ReplyText);
                }
            }
            if (propertyName == MessageTagName)
            {
                IoC.Resolve<IWindowManager>().LaunchConversation(this.SenderId, this.SenderAddress);
            }
        }

        /// <summary>
        /// Called when [key press].
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <param name="e">The e.</param>
        public void KeyPress(string propertyName, Key e)
        {
            if (e == System.Windows.Input.Key.Return)
            {
                if (!string.IsNullOrEmpty((ReplyText ?? string.Empty).Trim()))
                    SendReply(NotificationId, deviceKey, SenderId, SenderAddress, ReplyText);
            }
            this.DisplayTime = DateTime.Now;
        }

        #endregion // IButtonViewModel implementation
        
        #region IFocusObserver interface implementation
            
        /// <summary>
        /// Sets the focused.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <param name="focused">if set to <c>true</c> [focused].</param>
        public void UpdateFocus(string propertyName, bool focused)
        {
            IsFocused = focused;
            this.DisplayTime = DateTime.Now;
        }

        #endregion // IFocusObserver

        #region Helper Methods

        /// <summary>
        /// Sends the reply.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="replyText">The reply text.</param>
        private void SendReply(string id, string deviceKeyValue,
            string senderId, string senderAddress, string replyText) 
        {
            sendTime = DateTime.Now;
            _onRepliedHandler(
                NotificationId,
                deviceKeyValue,
                senderId,
                senderAddress,
                replyText);

            ReplySending = true;
            SendingStatus = PhoneExtender.Interfaces.SendingStatus.Sending;
            NotifyPropertyChanged(x => x.SendingStatus);
            NotifyPropertyChanged(x => x.ReplySending);
        }

        #endregion // Helper Methods
    }
}
