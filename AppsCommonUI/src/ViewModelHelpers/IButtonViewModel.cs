/*
 * Implemented by view models whose buttons hold a ButtonTag; the tag passes the property name it
 * was made with.
 */
namespace AppsCommon.UI.ViewModelHelpers
{
	public interface IButtonViewModel
	{
		void ButtonClick(string propertyName);
	}
}
