namespace DeviceExtenderCore.DataClasses
{
  /// <summary>
  /// Enumeration of possible call notification types
  /// </summary>
  public enum CallNotificationType
  {
    /// <summary>
    /// Invalid/no call.
    /// </summary>
    None = 0,

    /// <summary>
    /// Idle/hang up
    /// </summary>
    Idle = 1,

    /// <summary>
    /// Ringing :)
    /// </summary>
    Ringing = 2,

    /// <summary>
    /// Call in progress
    /// </summary>
    OffHook = 3,
  }
}
