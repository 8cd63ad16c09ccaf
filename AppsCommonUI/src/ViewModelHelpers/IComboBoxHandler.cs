/*
 * Implemented by view models whose combo boxes hold a ComboBoxTag; the tag passes the property
 * name it was made with on every selection change.
 */
namespace AppsCommon.UI.ViewModelHelpers
{
	public interface IComboBoxHandler
	{
		void SelectionChange(string propertyName);
	}
}
