/*
 * An attached boolean property for ComboBox controls: setting it true subscribes a static
 * SelectionChanged handler, and setting it false removes it. On each selection change, if the
 * box's Tag is a ComboBoxTag, the tag notifies its view model. The added and removed items in the
 * event are not passed on, so only the property name reaches the view model.
 */
using System.Windows.Controls;
using System.Windows;

namespace AppsCommon.UI.ViewModelHelpers
{
	public static class ComboBoxHandler
	{
		public static readonly DependencyProperty ComboBoxHandlerProperty =
			DependencyProperty.RegisterAttached("ComboBoxHandler",
												typeof(bool),
												typeof(ComboBoxHandler),
												new UIPropertyMetadata(false, ComboBoxHandler.Callback));

		public static PropertyChangedCallback Callback
		{
			get
			{
				return new PropertyChangedCallback(Handler);
			}
		}

		public static bool GetComboBoxHandler(DependencyObject obj)
		{
			return (bool)obj.GetValue(ComboBoxHandler.ComboBoxHandlerProperty);
		}

		public static void SetComboBoxHandler(DependencyObject obj, bool value)
		{
			obj.SetValue(ComboBoxHandler.ComboBoxHandlerProperty, value);
		}

		public static void Handler(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			ComboBox cmbBox = d as ComboBox;

			if (cmbBox != null)
			{
				if ((bool)e.NewValue)
				{
					cmbBox.SelectionChanged += new SelectionChangedEventHandler(SelectionChanged);
				}
				else
				{
					// A delegate to the same static method compares equal, so this removes the one
					// added above.
					cmbBox.SelectionChanged -= new SelectionChangedEventHandler(SelectionChanged);
				}
			}
		}


		private static void SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			ComboBox cmbBox = sender as ComboBox;

			if (cmbBox != null)
			{
				ComboBoxTag cmbTag = cmbBox.Tag as ComboBoxTag;
				if (cmbTag != null)
				{
					cmbTag.SelectionChange();
				}
			}
		}
	}
}
