/*
 * Carries a list of image entry strings. Parse fills ImageList from a JSON array, leaving it null
 * when the key is absent, and ToJsonString writes it back.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace DeviceExtenderService.DataClasses
{
    public class ThumbnailRequest
    {
        public IList<string> ImageList { get; set; }

        // Convenience member functions
        public static ThumbnailRequest Parse(string jsonString)
        {
            return JsonConvert.DeserializeObject<ThumbnailRequest>(jsonString);
        }

        public string ToJsonString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
