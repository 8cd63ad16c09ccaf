/*
 * Held in a check box's Tag. Click passes the stored property name and the check state to the view
 * model's CheckToggle, unless the view model is null.
 */
using System.Diagnostics.CodeAnalysis;

namespace AppsCommon.UI.ViewModelHelpers
{
	public class CheckBoxTag
	{
		public CheckBoxTag(string propName, ICheckViewModel vm)
		{
			this.PropertyName = propName;
			this.ViewModel = vm;
		}

		public ICheckViewModel ViewModel { get; private set; }
		public string PropertyName { get; private set; }

		public void Click(bool checkOn)
		{
			if (this.ViewModel != null)
			{
				this.ViewModel.CheckToggle(this.PropertyName, checkOn);
			}
		}
	}
}
