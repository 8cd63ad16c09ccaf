/*
 * Takes a device id and display name; DeviceAccess calls AddDevice on each ClientInit.
 */
namespace DeviceExtenderCore.DeviceAccess
{
  public interface IDeviceDb
  {
    void AddDevice(string deviceId, string displayName);
  }
}
