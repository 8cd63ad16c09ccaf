namespace DeviceExtenderCore.Interfaces
{
  using System.Linq;
  using DeviceExtenderCore.DataClasses;

  public interface IThumbCache
  {
    /// <param name="contactId">Unique id or idRange key</param>
    /// <param name="deviceId">Unique device id key</param>
    /// <param name="imageData">Image byte array</param>
    /// <summary>
    /// Adds an image to the thumbnail cache
    /// </summary>
    void AddImage(string contactId, string deviceId, byte[] imageData);

    /// <param name="contactId">Unique id or idRange key</param>
    /// <param name="deviceId">Unique device id key</param>
    /// <param name="imagePath">Out. Image path</param>
    /// <returns>Returns true if the image is there and found, whether from cache or from disk.
    /// Returns false if no image could be found.</returns>
    bool GetImagePath(
      string contactId,
      string deviceId,
      out string imagePath);

    /// <param name="contactId">Unique id or idRange key</param>
    /// <param name="deviceId">Unique device id key</param>
    /// <param name="imageData">Out. Image data byte array</param>
    /// <returns>Returns true if the image is there and found, whether from cache or from disk.
    /// Returns false if no image could be found.</returns>
    bool GetImageData(
      string contactId,
      string deviceId,
      out byte[] imageData);
  }
}
