/*
 * Held in a button's Tag. Click passes the stored property name to the view model's ButtonClick,
 * and does nothing when the view model is null.
 */
using System.Diagnostics.CodeAnalysis;

namespace AppsCommon.UI.ViewModelHelpers
{
	public class ButtonTag
	{
		public ButtonTag(string propName, IButtonViewModel vm)
		{
			this.PropertyName = propName;
			this.ViewModel = vm;
		}

		public IButtonViewModel ViewModel { get; private set; }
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
