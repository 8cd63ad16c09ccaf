/*
 * Implemented by view models whose menu items hold a MenuItemTag; the tag passes the property
 * name it was made with.
 */
namespace AppsCommon.UI.ViewModelHelpers
{
	public interface IMenuItemViewModel
	{
		void ButtonClick(string propertyName);
	}
}
