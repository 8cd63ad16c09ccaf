/*
 * An attached boolean property for TextBox controls that keeps a view model informed as the user
 * types. Setting it true subscribes static handlers for Initialized, Unloaded, KeyDown and
 * TextChanged, and setting it false removes them. Each handler acts only when the box's Tag is a
 * LiveTextBoxTag. Initialized links the view model to the box through a WpfFrameworkElement
 * wrapper, and Unloaded unlinks it by passing null. Text and key events push the Text binding to
 * its source before the tag notifies the view model.
 */
using System.Windows;
using System.Windows.Controls;
using System;
using System.Windows.Input;

namespace AppsCommon.UI.ViewModelHelpers
{
	public static class LiveTextBoxHandler
	{
		public static readonly DependencyProperty LiveTextBoxHandlerProperty =
			DependencyProperty.RegisterAttached("LiveTextBoxHandler",
												typeof(bool),
												typeof(LiveTextBoxHandler),
												new UIPropertyMetadata(false, LiveTextBoxHandler.Callback));

		public static PropertyChangedCallback Callback
		{
			get
			{
				return new PropertyChangedCallback(Handler);
			}
		}


		public static bool GetLiveTextBoxHandler(DependencyObject obj)
		{
			return (bool)obj.GetValue(LiveTextBoxHandler.LiveTextBoxHandlerProperty);
		}


		public static void SetLiveTextBoxHandler(DependencyObject obj, bool value)
		{
			obj.SetValue(LiveTextBoxHandler.LiveTextBoxHandlerProperty, value);
		}


		public static void Handler(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			TextBox txtBox = d as TextBox;

			if (txtBox != null)
			{
				if ((bool)e.NewValue)
				{
					// Initialized is raised once per element, so the link is made only if the
					// property is set before the box finishes initializing, as it is when set in
					// XAML.
					txtBox.Initialized += CtrlInitialized;
					txtBox.Unloaded += CtrlUnloaded;

					// We need to manage the Binding update here (I am doing
					// it again on the textChanged event just to be safeS
					txtBox.KeyDown += KeyDown;
					txtBox.TextChanged += TextChanged;
				}
				else
				{
					txtBox.Initialized -= CtrlInitialized;
					txtBox.Unloaded -= CtrlUnloaded;
					txtBox.KeyDown -= KeyDown;
					txtBox.TextChanged -= TextChanged;
				}
			}
		}

		private static void TextChanged(object sender, RoutedEventArgs e)
		{
			TextBox txtBox = sender as TextBox;

			if (txtBox != null)
			{
				LiveTextBoxTag ltTag = txtBox.Tag as LiveTextBoxTag;
				if (ltTag != null)
				{
					// This is a pain but really needed to solve a 
					// UpdateSource problem I was having
					txtBox.GetBindingExpression(TextBox.TextProperty).UpdateSource();

					// The binding source is updated first, so the view model already holds the new
					// text when TextChange reaches it.
					ltTag.TextChange();
				}
			}
		}

		private static void KeyDown(object sender, KeyEventArgs e)
		{
			TextBox txtBox = sender as TextBox;

			if (txtBox != null)
			{
				LiveTextBoxTag ltTag = txtBox.Tag as LiveTextBoxTag;
				if (ltTag != null)
				{
					// Only Enter forces a source update here; all keys are still passed on to the
					// tag below.
					if (e.Key == Key.Enter)
					{
						// This is a pain but really needed to solve a 
						// UpdateSource problem I was having
						txtBox.GetBindingExpression(TextBox.TextProperty).UpdateSource();
					}

					ltTag.KeyDown(e.Key);
				}
			}
		}

		private static void CtrlInitialized(object sender, EventArgs e)
		{
			FrameworkElement txtBox = sender as FrameworkElement;

			if (txtBox != null)
			{
				LiveTextBoxTag ltTag = txtBox.Tag as LiveTextBoxTag;
				if (ltTag != null)
				{
					ltTag.Link(new WpfFrameworkElement(txtBox));
				}
			}
		}

		private static void CtrlUnloaded(object sender, RoutedEventArgs e)
		{
			FrameworkElement txtBox = sender as FrameworkElement;

			if (txtBox != null)
			{
				LiveTextBoxTag ltTag = txtBox.Tag as LiveTextBoxTag;
				if (ltTag != null)
				{
					// Passing null drops the wrapper link made at Initialized.
					ltTag.Link(null);
				}
			}
		}
	}
}
