/*
 * Held in a combo box's Tag. SelectionChange passes the stored property name to the view model,
 * and does nothing when the view model is null.
 */
using System.Diagnostics.CodeAnalysis;

namespace AppsCommon.UI.ViewModelHelpers
{
	public class ComboBoxTag
	{
		public ComboBoxTag(string propName, IComboBoxHandler vm)
		{
			this.PropertyName = propName;
			this.ViewModel = vm;
		}

		public IComboBoxHandler ViewModel { get; private set; }
		public string PropertyName { get; private set; }

		public void SelectionChange()
		{
			if (this.ViewModel != null)
			{
				this.ViewModel.SelectionChange(this.PropertyName);
			}
		}
	}
}
