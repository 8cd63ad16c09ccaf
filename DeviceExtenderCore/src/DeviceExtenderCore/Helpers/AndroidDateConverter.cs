namespace DeviceExtenderCore.Helpers
{
  #region Using  Declarations

  using System;

  #endregion

  public static class AndroidDateConverter
  {
    /// <summary>
    /// This method converts a date from the java/android format to a .net DateTime.  It's not pretty, but it
    /// does the job.
    /// </summary>
    /// <param name="value">The double value to convert to a .net DateTime</param>
    /// <returns>Returns a DateTime value.</returns>
    public static DateTime Convert(double value)
    {
      return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(value).ToLocalTime();
    }
  }
}
