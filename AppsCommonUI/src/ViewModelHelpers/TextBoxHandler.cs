/*
 * An attached boolean property for TextBox controls: setting it true subscribes shared static
 * KeyDown, GotFocus and LostFocus handlers, and setting it false removes them. Each handler reads
 * the box's Tag and, if it is a TextBoxTag, passes the key, or the focus gained or lost, on to it.
 * Other controls and other Tag types are ignored.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AppsCommon.UI.ViewModelHelpers
{
	public static class TextBoxHandler
	{
		public static readonly DependencyProperty TextBoxHandlerProperty =
			DependencyProperty.RegisterAttached("TextBoxHandler",
												typeof(bool),
												typeof(TextBoxHandler),
												new UIPropertyMetadata(false, TextBoxHandler.Callback));

		public static PropertyChangedCallback Callback
		{
			get
			{
				return new PropertyChangedCallback(Handler);
			}
		}

		public static bool GetTextBoxHandler(DependencyObject obj)
		{
			return (bool)obj.GetValue(TextBoxHandler.TextBoxHandlerProperty);
		}

		public static void SetTextBoxHandler(DependencyObject obj, bool value)
		{
			obj.SetValue(TextBoxHandler.TextBoxHandlerProperty, value);
		}

		public static void Handler(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			TextBox txtBox = d as TextBox;

			if (txtBox != null)
			{
				if ((bool)e.NewValue)
				{
					txtBox.KeyDown += KeyDown;
					txtBox.GotFocus += GotFocus;
					txtBox.LostFocus += LostFocus;
				}
				else
				{
					txtBox.KeyDown -= KeyDown;
					txtBox.GotFocus -= GotFocus;
					txtBox.LostFocus -= LostFocus;
				}
			}
		}

		private static void KeyDown(object sender, KeyEventArgs e)
		{
			TextBox txtBox = sender as TextBox;

			if (txtBox != null)
			{
				TextBoxTag tbTag = txtBox.Tag as TextBoxTag;
				if (tbTag != null)
				{
					tbTag.KeyDown(e.Key);
				}
			}
		}

		private static void GotFocus(object sender, RoutedEventArgs e)
		{
			UpdateFocus(sender, true);
		}

		private static void LostFocus(object sender, RoutedEventArgs e)
		{
			UpdateFocus(sender, false);
		}

		private static void UpdateFocus(object sender, bool focused)
		{
			TextBox txtBox = sender as TextBox;

			if (txtBox != null)
			{
				TextBoxTag tbTag = txtBox.Tag as TextBoxTag;
				if (tbTag != null)
				{
					tbTag.UpdateFocus(focused);
				}
			}
		}
	}
}
