/*
 * Debug-time checks. Assert reports a false condition with its message through the debug
 * listeners, as System.Diagnostics.Debug.Assert does; in a release build of this library it does
 * nothing.
 */
namespace AppsCommon.Debug
{
	/// <summary>
	/// Code contract helpers
	/// </summary>
	public static class Contract
	{
		/// <summary>
		/// Reports message when condition is false
		/// </summary>
		/// <param name="condition">the condition expected to hold</param>
		/// <param name="message">what is reported when it does not</param>
		public static void Assert(bool condition, string message)
		{
			System.Diagnostics.Debug.Assert(condition, message);
		}
	}
}
