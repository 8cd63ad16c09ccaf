/*
 * A window's position, size and state, kept between runs.
 */
using System.Windows;

namespace AppsCommon.UI.Settings
{
	public interface IWindowSettings
	{
		double Top { get; set; }

		double Left { get; set; }

		double Width { get; set; }

		double Height { get; set; }

		WindowState State { get; set; }
	}
}
