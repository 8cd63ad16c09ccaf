/*
 * Lists ready devices, gives the active connection and its key, and disconnects; events announce
 * devices becoming ready or leaving.
 */
using System.Collections.Generic;
using DeviceExtenderService.Interfaces;
using DalriZoCore;

namespace DeviceExtenderCore.DeviceAccess
{
  public interface IReadyDeviceAccess
  {
    event DeviceReadyHandler OnDeviceReady;
    event ConnectionIdHandler OnDeviceDisconnected;
    List<string> ReadyDevices { get; }
    string GetActiveConnectionId();
    string GetActiveConnectionKey();
    void Disconnect(string connectionId);
  }
}
