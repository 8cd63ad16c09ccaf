namespace DeviceExtenderCore.DataClasses
{
  /// <summary>
  /// Enum used to request a specific field in an update contact request
  /// </summary>
  public enum ContactField
  {
    DisplayName = 0,
    FirstName = 1,
    MiddleName = 2,
    LastName = 3,
    PhoneNumber = 4,
    PhoneType = 5,
    EmailAddress = 6,
    EmailType = 7,
    Thumbnail = 8,
  }

  /// <summary>
  /// Enum defining what to do with a specific field when requesting a contact update
  /// </summary>
  public enum UpdateCommand
  {
    CreateField = 0,
    DeleteField = 1,
    UpdateField = 2,
  }
}
