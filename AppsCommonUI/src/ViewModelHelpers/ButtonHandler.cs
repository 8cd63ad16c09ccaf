/*
 * An attached boolean property for Button controls: setting it true subscribes a shared static
 * Click handler, and setting it false removes it. On each click the handler reads the button's Tag
 * and, if it is a ButtonTag, forwards the click to it. Other controls and other Tag types are
 * ignored.
 */
using System.Windows;
using System.Windows.Controls;

namespace AppsCommon.UI.ViewModelHelpers
{
	public static class ButtonHandler
	{
		public static readonly DependencyProperty ButtonHandlerProperty =
			DependencyProperty.RegisterAttached("ButtonHandler",
												typeof(bool),
												typeof(ButtonHandler),
												new UIPropertyMetadata(false, ButtonHandler.Callback));

		public static PropertyChangedCallback Callback
		{
			get
			{
				return new PropertyChangedCallback(Handler);
			}
		}

		public static bool GetButtonHandler(DependencyObject obj)
		{
			return (bool)obj.GetValue(ButtonHandler.ButtonHandlerProperty);
		}

		public static void SetButtonHandler(DependencyObject obj, bool value)
		{
			obj.SetValue(ButtonHandler.ButtonHandlerProperty, value);
		}

		public static void Handler(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			Button button = d as Button;

			if (button != null)
			{
				if ((bool)e.NewValue)
				{
					button.Click += new RoutedEventHandler(OnClick);
				}
				else
				{
					// Removal works even with a new delegate, because delegates to the same static
					// method compare equal.
					button.Click -= new RoutedEventHandler(OnClick);
				}
			}
		}


		private static void OnClick(object sender, RoutedEventArgs e)
		{
			Button btn = sender as Button;

			if (btn != null)
			{
				ButtonTag bTag = btn.Tag as ButtonTag;
				if (bTag != null)
				{
					bTag.Click();
				}
			}
		}
	}
}
