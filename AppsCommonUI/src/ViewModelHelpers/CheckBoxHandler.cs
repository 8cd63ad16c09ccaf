/*
 * An attached boolean property for CheckBox controls: setting it true subscribes a static Click
 * handler, and setting it false removes it. Each click reads the box's Tag and, when it is a
 * CheckBoxTag, passes the check state to it.
 */
using System.Windows;
using System.Windows.Controls;

namespace AppsCommon.UI.ViewModelHelpers
{
	public static class CheckBoxHandler
	{
		public static readonly DependencyProperty CheckBoxHandlerProperty =
			DependencyProperty.RegisterAttached("CheckBoxHandler",
												typeof(bool),
												typeof(CheckBoxHandler),
												new UIPropertyMetadata(false, CheckBoxHandler.Callback));

		public static PropertyChangedCallback Callback
		{
			get
			{
				return new PropertyChangedCallback(Handler);
			}
		}

		public static bool GetCheckBoxHandler(DependencyObject obj)
		{
			return (bool)obj.GetValue(CheckBoxHandler.CheckBoxHandlerProperty);
		}

		public static void SetCheckBoxHandler(DependencyObject obj, bool value)
		{
			obj.SetValue(CheckBoxHandler.CheckBoxHandlerProperty, value);
		}

		public static void Handler(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			CheckBox checkBox = d as CheckBox;

			if (checkBox != null)
			{
				if ((bool)e.NewValue)
				{
					checkBox.Click += new RoutedEventHandler(OnClick);
				}
				else
				{
					// As with the subscribe above, a delegate to the same static method compares
					// equal, so this removes it.
					checkBox.Click -= new RoutedEventHandler(OnClick);
				}
			}
		}


		private static void OnClick(object sender, RoutedEventArgs e)
		{
			CheckBox checkBox = sender as CheckBox;

			if (checkBox != null)
			{
				CheckBoxTag cbTag = checkBox.Tag as CheckBoxTag;
				if (cbTag != null)
				{
					// Click is raised after the toggle, so this is the new state. An indeterminate
					// (null) state is reported as true.
					cbTag.Click(checkBox.IsChecked ?? true);
				}
			}
		}
	}
}
