/*
 * Pairs a contact ID with its image data string, and gathers such pairs in a ThumbnailList that is
 * filled one item at a time or from JSON.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace DeviceExtenderCore.DataClasses
{
    public class Thumbnail
    {
        public Thumbnail(string id, string data)
        {
            ContactId = id;
            ImageData = data;
        }

        /// <summary>
        /// The parameterless constructor lets the JSON deserializer create a Thumbnail and then set
        /// both properties.
        /// </summary>
        public Thumbnail()
        {
        }

        public string ContactId { get; set; }
        public string ImageData { get; set; }
    }

    public class ThumbnailList
    {
        public ThumbnailList()
        {
            ImageList = new List<Thumbnail>();
        }

        /// <summary>
        /// The setter is private, so Parse fills the list the constructor created; by default
        /// Newtonsoft reuses an existing collection.
        /// </summary>
        public List<Thumbnail> ImageList { get; private set; }

        // Convenience member functions
        public static ThumbnailList Parse(string jsonString)
        {
            return JsonConvert.DeserializeObject<ThumbnailList>(jsonString);
        }

        public void Add(Thumbnail t)
        {
            // Locks on the instance so concurrent Add calls do not corrupt the list.
            lock(this)
            {
                ImageList.Add(t);
            }
        }

        public string ToJsonString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
