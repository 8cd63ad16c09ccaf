using System;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Input;
using AppsCommon.Debug;
using AppsCommon.UI.ViewModelHelpers;
using PhoneExtender.Interfaces;

namespace PhoneExtender.ViewModels
{
    /// <summary>
    /// Passed into OnMouseDown events.  Helps track scrolling events with a mouse.
    /// </summary>
    /// <param name="elem">Framework Element that is wrapping the given View.</param>
    /// <param name="e">Any Mouse Event Arguments that are passed with the Event.</param>
    public delegate void MouseDownHandler(FrameworkElement elem, MouseEventArgs e);

    /// <summary>
    /// ViewModel for Conversation Items held by the Conversation View Model
    /// </summary>
    public class ConversationItem : 
        ViewModelBase<ConversationItem>, 
        ITouchScrollViewModel
    {
        /// <summary>
        /// Handler to notify when the mouse is pressed on the conversation item
        /// </summary>
        public event MouseDownHandler OnMouseDown = (FrameworkElement c, MouseEventArgs e) => { };

        /// <summary>
        /// model for this conversation item view model
        /// </summary>
        private readonly IMessagingThreadItem threadItem;

        /// <summary>
        /// Visibilty flag for this conversation item
        /// </summary>
        private bool visible = true;
        
        /// <summary>
        /// Unique Identifier for a Given Message (used to identify the actual message TextBox, since
        /// we are replacing that actual spot in ListCollections).  We need this here to properly
        /// handle things that happen in responce to the keyboard events
        /// </summary>
        private readonly Guid messageIdentifier;
        
        /// <summary>
        /// Scroll view handler property.
        /// </summary>
        public static readonly DependencyProperty TouchScrollViewHandlerProperty =
            DependencyProperty.RegisterAttached("TouchScrollViewHandler", typeof(bool), typeof(ConversationItem),
                new UIPropertyMetadata(false, AppsCommon.UI.ViewModelHelpers.TouchScrollViewHandler.Callback));

        /// <summary>
        /// Gets the parent conversation view model of this item.
        /// </summary>
        public ConversationViewModel ParentConversation { get; private set; }

        /// <summary>
        /// Unique Item Identifier.  This is mostly used to track messages on the UI (since we are 
        /// replacing ListViews with ItemsControls, we need something to track the Unique Message
        /// Boxes).
        /// </summary>
        public string ItemUniqueIdentifier { get { return messageIdentifier.ToString(); } }

        /// <summary>
        /// Gets the underlying thread item
        /// </summary>
        public IMessagingThreadItem ThreadItemModel
        {
            get { return this.threadItem; }
        }

        /// <summary>
        /// Gets or sets the message
        /// </summary>
        public string Message
        {
            get { return threadItem.Message; }
            set { }
        }

        /// <summary>
        /// Gets the type of this item
        /// </summary>
        public ThreadItemType ItemType
        {
            get { return threadItem.ItemType; }
        }

        /// <summary>
        /// Gets the timestamp of this item
        /// </summary>
        public DateTime TimeStamp
        {
            get { return threadItem.TimeStamp; }
        }

        /// <summary>
        /// Gets the status of this item
        /// </summary>
        public SendingStatus SendingStatus
        {
            get { return threadItem.SendingStatus; }
        }

        /// <summary>
        /// Gets or sets Conversation item visibility
        /// </summary>
        public bool Visible
        {
            get { return visible; }

            set
            {
                visible = value;
                this.NotifyPropertyChanged(p => p.Visible);
            }
        }
   
        /// <summary>
        /// Gets or sets a DataBindableLiveScrollView property that is used to bubble scrolling information to the View Model
        /// </summary>
        public TouchScrollTag ConversationItemScrollTag { get; private set; }

        /// <summary>
        /// Get Conversation Item Scroll View
        /// </summary>
        /// <param name="obj">Dependency object.</param>
        /// <returns>Bool true if property is set.</returns>
        public static bool GetTouchScrollViewHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(TouchScrollViewHandlerProperty);
        }

        /// <summary>
        /// Set Conversation item scroll view
        /// </summary>
        /// <param name="obj">Dependency Object</param>
        /// <param name="value">Bool value of property</param>
        public static void SetTouchScrollViewHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(TouchScrollViewHandlerProperty, value);
        }

        /// <summary>
        /// Initializes a new instance of a ConversationItemViewModel to wrap our threadItem
        /// </summary>
        /// <param name="threadItem">Thread item we are wrapping</param>
        /// <param name="parentConversation">a reference to the parent ConversationViewModel</param>
        public ConversationItem(IMessagingThreadItem threadItem, ConversationViewModel parentConversation)
        {
            Contract.Assert(threadItem != null, "threadItem must not be null");
            Contract.Assert(parentConversation != null, "parentConversation must not be null");

            this.threadItem = threadItem;
            this.ParentConversation = parentConversation;
            ConversationItemScrollTag = new TouchScrollTag("ConversationItemScroll", this);
            
            messageIdentifier = Guid.NewGuid();
        }

        /// <summary>
        /// Interface method used to update our sending status
        /// </summary>
        public void UpdateSendingStatus()
        {
            NotifyPropertyChanged(x => x.SendingStatus);
        }

        /// <summary>
        /// Method to update our TimeStamp
        /// </summary>
        public void UpdateTimeStamp()
        {
            NotifyPropertyChanged(p => p.TimeStamp);
        }

        /// <summary>
        /// Method to link propertyName to framework element.  Used to track scrolling on the UI.
        /// </summary>
        /// <param name="propertyName">ViewModel property to link.</param>
        /// <param name="frameworkElem">UI framework element to link.</param>
        public void Link(string propertyName, IFrameworkElement frameworkElem)
        {
        }

        /// <summary>
        /// Interface method used to respond to mouse scroll when it event is positive. 
        /// </summary>
        /// <param name="elem">Framework element passed in Event.</param>
        /// <param name="e">Mouse Event Arguments passed in Event.</param>
        public void MouseMove(FrameworkElement elem, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Interface method used to respond mouse scroll up event.
        /// </summary>
        /// <param name="elem">Framework element passed in Event.</param>
        /// <param name="e">Mouse Event Arguments passed in Event.</param>
        public void MouseUp(FrameworkElement elem, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Method used to respond to mouse scroll down event.
        /// </summary>
        /// <param name="elem">Framework UI element passed in the event.</param>
        /// <param name="e">Mouse EventArgs passed in the event.</param>
        public void MouseDown(FrameworkElement elem, MouseEventArgs e)
        {
            OnMouseDown(elem, e);
        }
    }
}
