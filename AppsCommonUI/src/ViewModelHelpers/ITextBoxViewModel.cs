/*
 * Implemented by view models whose text boxes hold a TextBoxTag: key presses and focus changes
 * arrive with the tag's property name.
 */
using System.Windows.Input;

namespace AppsCommon.UI.ViewModelHelpers
{
	public interface ITextBoxViewModel
	{
		void KeyPress(string propertyName, Key e);

		void UpdateFocus(string propertyName, bool focused);
	}
}
