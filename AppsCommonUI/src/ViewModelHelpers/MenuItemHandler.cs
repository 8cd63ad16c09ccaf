/*
 * An attached boolean property for MenuItem controls: setting it true subscribes a static Click
 * handler, and setting it false removes it. On each click the menu item's Tag, if it is a
 * MenuItemTag, forwards the click to its view model. Other Tag types are ignored.
 */
using System.Windows;
using System.Windows.Controls;

namespace AppsCommon.UI.ViewModelHelpers
{
	public static class MenuItemHandler
	{
		public static readonly DependencyProperty MenuItemHandlerProperty =
			DependencyProperty.RegisterAttached("MenuItemHandler",
												typeof(bool),
												typeof(MenuItemHandler),
												new UIPropertyMetadata(false, MenuItemHandler.Callback));

		public static PropertyChangedCallback Callback
		{
			get
			{
				return new PropertyChangedCallback(Handler);
			}
		}


		public static bool GetMenuItemHandler(DependencyObject obj)
		{
			return (bool)obj.GetValue(MenuItemHandlerProperty);
		}


		public static void SetMenuItemHandler(DependencyObject obj, bool value)
		{
			obj.SetValue(MenuItemHandlerProperty, value);
		}


		public static void Handler(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			MenuItem menuItem = d as MenuItem;

			if (menuItem != null)
			{
				if ((bool)e.NewValue)
				{
					menuItem.Click += new RoutedEventHandler(OnClick);
				}
				else
				{
					// A delegate to the same static method compares equal, so this removes the one
					// added above.
					menuItem.Click -= new RoutedEventHandler(OnClick);
				}
			}
		}


		private static void OnClick(object sender, RoutedEventArgs e)
		{
			MenuItem menuItem = sender as MenuItem;

			if (menuItem != null)
			{
				MenuItemTag mTag = menuItem.Tag as MenuItemTag;
				if (mTag != null)
				{
					mTag.Click();
				}
			}
		}
	}
}
