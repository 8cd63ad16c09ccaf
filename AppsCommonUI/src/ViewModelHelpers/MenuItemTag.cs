/*
 * Held in a menu item's Tag. Click passes the stored property name to the view model's
 * ButtonClick, and does nothing when the view model is null.
 */
using System.Diagnostics.CodeAnalysis;

namespace AppsCommon.UI.ViewModelHelpers
{
	public class MenuItemTag
	{
		public MenuItemTag(string propName, IMenuItemViewModel vm)
		{
			this.PropertyName = propName;
			this.ViewModel = vm;
		}

		public IMenuItemViewModel ViewModel { get; private set; }
		public string PropertyName { get; private set; }

		public void Click()
		{
			if (this.ViewModel != null)
			{
				this.ViewModel.ButtonClick(this.PropertyName);
			}
		}
	}
}
