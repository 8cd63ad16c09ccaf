/*
 * Looks up a resource by key in the running WPF application's resources and returns it as a
 * string. It returns an empty string when there is no current application or the key is not found.
 */
using System.Windows;
using System.Diagnostics.CodeAnalysis;

namespace AppsCommon.UI.App
{
	/// <summary>
	/// Static class to manange the Application resources
	/// </summary>
	public static class AppResourceResolver
	{
		/// <summary>
		/// return the resource string given the a resource index
		/// </summary>
		/// <param name="resourceIndex"></param>
		/// <returns></returns>
		public static string GetApplicationResource(string resourceIndex)
		{
			object resource = System.Windows.Application.Current == null ? null : System.Windows.Application.Current.TryFindResource(resourceIndex);

			return resource != null ? (string)resource : string.Empty;
		}
	}
}
