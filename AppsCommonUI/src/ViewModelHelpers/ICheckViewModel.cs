/*
 * Implemented by view models whose check boxes hold a CheckBoxTag; the tag passes the property
 * name it was made with and the new check state.
 */
namespace AppsCommon.UI.ViewModelHelpers
{
	public interface ICheckViewModel
	{
		void CheckToggle(string propertyName, bool checkOn);
	}
}
