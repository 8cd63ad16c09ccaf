/*
 * Declares DeviceDb, which implements IDeviceDb through an AddDevice method that takes a device ID
 * and a display name.
 */
namespace DeviceExtenderCore.DeviceAccess
{
  #region Using Declarations

  using System.Security.Cryptography;
  using DeviceExtenderCore.DataClasses;
  using DeviceExtenderService.DataClasses;
  using DeviceExtenderService.Helpers;
  using DeviceExtenderService.Interfaces;
  using DalriZoCore;

  #endregion

  public class DeviceDb : IDeviceDb
  {
    public void AddDevice(string deviceId, string displayName)
    {
    }
  }
}
