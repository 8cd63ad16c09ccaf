namespace DeviceExtenderCore.Helpers
{
  #region Using Declarations

  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Diagnostics.CodeAnalysis;
  using System.IO;
  using AppsCommon.Logging;
  using DeviceExtenderCore.DataClasses;
  using DeviceExtenderCore.Interfaces;

  #endregion

  /// <summary>
  /// Thumbnail cache class. Thumbnails/images are stored permanently in the local data directory, keyed by
  /// contact ID and device ID.
  /// </summary>
  public class ThumbCache : IThumbCache
  {
    #region Private Data Members

    /// <summary>
    /// Path to root directory that contains all device image cache directories
    /// </summary>
    private string thumbDirectory;

    /// <summary>
    /// Names of the cached images (contact IDs), keyed by device ID.
    /// </summary>
    private Dictionary<string, HashSet<string>> cacheData = new Dictionary<string, HashSet<string>>();

    #endregion

    #region Public Methods

    /// <summary>
    /// Creates a new ThumbCache instance.
    /// </summary>
    public ThumbCache()
    {
      Initialize();
    }
    
    /// <summary>
    /// Initializes the cache.
    /// </summary>
    public void Initialize()
    {
      thumbDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                    @"Intel\Intel TelePort Extender\Thumbnails\");
      if (Directory.Exists(thumbDirectory))
      {
        // if the cache folder already exists, let's build the cache by going through the data structure of
        // the folders.
        string[] deviceDirectories = Directory.GetDirectories(thumbDirectory);

        foreach (string directory in deviceDirectories)
        {
          lock (this)
          {
            DirectoryInfo dirInfo = new DirectoryInfo(directory);
            string deviceId = dirInfo.Name;
            cacheData.Add(dirInfo.Name, new HashSet<string>());
          
            FileInfo[] images = dirInfo.GetFiles();
            foreach (FileInfo image in images)
            {
              cacheData[deviceId].Add(image.Name.Substring(0, image.Name.Length - 4));                      
            }
          }
        }
      }
      else
      {
        // if it doesn't exist, we should create it so we don't have to check for it later, then leave
        // our cache empty since there's no data.
        lock (this)
        {
          Directory.CreateDirectory(thumbDirectory);
        }
      }
    }

    public void PrintCache()
    {
      Trace.WriteLine("CACHE DUMP \n{");
      foreach (string deviceId in cacheData.Keys)
      {
        Trace.WriteLine(deviceId);
        HashSet<string> contactIds = cacheData[deviceId];
        foreach (string contactId in contactIds)
        {
          Trace.WriteLine(" " + contactId);
        }
      }
      Trace.WriteLine("}");
    }

    /// <summary>
    /// Suppression due to false positive for "do not dispose multiple times". In this context, we only
    /// dispose once, since this object will never be acquired outside of this function.
    /// </summary>
    /// <param name="contactId">Cache key consisting of contact ID or id range key</param>
    /// <param name="deviceId">Cache key consisting of unique device ID</param>
    /// <param name="imageData">Image data, thumbnail data, image in bytes</param>
    [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times",
      Justification = "Not disposed twice")]
    public void AddImage(string contactId, string deviceId, byte[] imageData)
    {
      try
      {
        // quick validation on input data
        if (string.IsNullOrEmpty(contactId) ||
          string.IsNullOrEmpty(deviceId) ||
          imageData == null || imageData.Length <= 0)
        {
          return;
        }

        lock (this)
        {
          // first, we make sure the device thumb directory exists (it'll create if necessary)
          string deviceDirectory = Path.Combine(thumbDirectory, deviceId);
          string imageFile = Path.Combine(deviceDirectory, contactId + ".jpg");
          if (!IsWithin(thumbDirectory, deviceDirectory) || !IsWithin(deviceDirectory, imageFile))
          {
            Log.LogError("Invalid device ID {0} or contact ID {1} for thumbnail cache", deviceId, contactId);
            return;
          }

          Directory.CreateDirectory(deviceDirectory);

          // and create-or-overwrite the file since we presumably already failed to get it from the cache.
          FileStream fileStream = File.Open(imageFile, FileMode.Create);
          using (fileStream)
          {
            fileStream.Write(imageData, 0, imageData.Length);
            fileStream.Close();
          }

          // lastly, we update our cache accordingly.
          if (cacheData.ContainsKey(deviceId) == false)
          {
            cacheData.Add(deviceId, new HashSet<string>());
          }

          cacheData[deviceId].Add(contactId);
        }
      }
      catch (Exception ex)
      {
        Log.LogError(ex, string.Format("Exception thrown while adding image to cache for contactID {0}, device {1}", contactId, deviceId));
      }
    }

    /// <summary>
    /// Gets the image by an id and device key.
    /// </summary>
    /// <param name="contactId">Unique contact ID or contactid key</param>
    /// <param name="deviceId">Unique device ID</param>
    /// <param name="imagePath">Out. file path</param>
    /// <returns>Returns true if the image is listed in the cache and found on disk. False if no image
    /// could be found.</returns>
    public bool GetImagePath(string contactId, string deviceId, out string imagePath)
    {
      lock (this)
      {
        imagePath = string.Empty;

        if (string.IsNullOrEmpty(contactId) || string.IsNullOrEmpty(deviceId))
          return false;

        // otherwise, we check to see if the cache lists the image.
        if (cacheData.ContainsKey(deviceId))
        {
          if (cacheData[deviceId].Contains(contactId))
          {
            string deviceDirectory = Path.Combine(thumbDirectory, deviceId);
            string imageFullPath = Path.Combine(deviceDirectory, contactId + ".jpg");
            if (!IsWithin(thumbDirectory, deviceDirectory) || !IsWithin(deviceDirectory, imageFullPath))
            {
              return false;
            }

            // make sure the image file is still on disk.
            if (File.Exists(imageFullPath))
            {
              imagePath = imageFullPath;
              return true;
            }
            else
            {
              // there is no such file, and it was listed in the cache (by file name).
              // this should never happen, but if it does, or if folks randomly mess with our saved images, then
              // we want to return false and throw the image out of the cache, so new requests will repropagate
              cacheData[deviceId].Remove(contactId);
              Log.LogError("Cache doesn't contain a thumbnail for device {0}, contactID {1}", deviceId, contactId);
              return false;
            }
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Gets the image by an id and device key.
    /// </summary>
    /// <param name="contactId">Unique contact ID or contactid key</param>
    /// <param name="deviceId">Unique device ID</param>
    /// <param name="imageData">Out. Byte array</param>
    /// <returns>Returns true if the image is there and found, reading it from disk. False otherwise.</returns>
    [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times",
      Justification = "Not disposed multiple times.")]
    public bool GetImageData(string contactId, string deviceId, out byte[] imageData)
    {
      imageData = null;
      string imagePath = string.Empty;
      bool success = false;

      // if the image exists, copy the data to a new array to return via imageData.
      try
      {
        if (GetImagePath(contactId, deviceId, out imagePath))
        {
          using (FileStream inputFile = new FileStream(imagePath, FileMode.Open, FileAccess.Read))
          {
            if (inputFile != null && inputFile.Length > 0)
            {
              using (var binaryReader = new BinaryReader(inputFile))
              {
                // load the byte array from disk
                imageData = binaryReader.ReadBytes((int)inputFile.Length);
                success = true;
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        Log.LogError(ex, string.Format("Failure while loading thumbnail data for contact ID {0} and device {1} from path {2}", contactId, deviceId, imagePath));
      }

      return success;
    }

    /// <summary>
    /// Removes a contact image (and cache reference) from a specific device.
    /// </summary>
    /// <param name="contactId">Image contact ID</param>
    /// <param name="deviceId">Image device ID</param>
    public void Remove(string contactId, string deviceId)
    {
      lock (this)
      {
        if (string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(contactId))
        {
          Log.LogError("Could not remove image. Null or empty device ID or contact ID provided.");
        }
        else
        {
          try
          {
            // delete the file from disk
            string deviceDirectory = Path.Combine(thumbDirectory, deviceId);
            string imageFile = Path.Combine(deviceDirectory, contactId + ".jpg");
            if (!IsWithin(thumbDirectory, deviceDirectory) || !IsWithin(deviceDirectory, imageFile))
            {
              Log.LogError("Could not remove image. Invalid device ID or contact ID provided.");
              return;
            }

            File.Delete(imageFile);

            // remove the file from the cache
            if (cacheData.ContainsKey(deviceId))
            {
              cacheData[deviceId].Remove(contactId);
            }
          }
          catch (Exception ex)
          {
            Log.LogError(ex, string.Format("Exception thrown while attempting to remove contact {0} image for device {1}", contactId, deviceId));
          }
        }
      }
    }

    /// <summary>
    /// Removes all image data (and cache reference) from a specific device.
    /// </summary>
    /// <param name="deviceId">Device ID to remove files and cache data for</param>
    public void RemoveDevice(string deviceId)
    {
      lock (this)
      {
        if (string.IsNullOrEmpty(deviceId))
        {
          Log.LogError("Could not remove device. Null or empty device ID provided.");
        }
        else
        {
          try
          {
            // delete all files within device directory
            string deviceDirectory = Path.Combine(thumbDirectory, deviceId);
            if (!IsWithin(thumbDirectory, deviceDirectory))
            {
              Log.LogError("Could not remove device. Invalid device ID provided.");
              return;
            }

            Directory.Delete(deviceDirectory, true);

            // clear from cache
            if (cacheData.ContainsKey(deviceId))
            {
              cacheData.Remove(deviceId);
            }
          }
          catch (Exception ex)
          {
            Log.LogError(ex, "Exception thrown while removing device " + deviceId);
          }
        }
      }
    }

    /// <summary>
    /// Destroys all cache data.
    /// </summary>
    public void DestroyCache()
    {
      lock (this)
      {
        cacheData.Clear();
      }
    }
    #endregion

    /// <summary>
    /// Returns true if the path resolves to a location below the given base directory.
    /// </summary>
    private static bool IsWithin(string baseDirectory, string path)
    {
      string fullBase = Path.GetFullPath(baseDirectory);
      if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
      {
        fullBase += Path.DirectorySeparatorChar;
      }

      return Path.GetFullPath(path).StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
    }
  }

  /// <summary>
  /// ThumbnailFolder class. this class reads a folder of thumbnails and converts it to a collection of Thumbnail,
  /// and provides a method to serialize the object as JSON using a thumbnail protocol.
  /// </summary>
  public class ThumbnailFolder
  {
    private string[] files;

    public ThumbnailFolder(string thumbsDir)
    {
      files = Directory.GetFiles(thumbsDir, "*.jpg");
    }

    public string ToJson()
    {
      ThumbnailList outList = new ThumbnailList();
      foreach (string file in files)
      {
        FileInfo fi = new FileInfo(file);
        Thumbnail entry = new Thumbnail();
        entry.ContactId = fi.Name.Substring(0, fi.Name.Length - 4);
        entry.ImageData = Convert.ToBase64String(File.ReadAllBytes(file));
        outList.Add(entry);
      }
      return outList.ToJsonString();
    }
  }
}
