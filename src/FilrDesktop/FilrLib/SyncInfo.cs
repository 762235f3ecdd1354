using Newtonsoft.Json;

namespace FilrLib
{
    /// <summary>
    /// The sync application's reply to get_sync_info: the item and its sync state.
    /// </summary>
    public class SyncInfo
    {
        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }

        /// <summary>
        /// Broken or wrongly shaped JSON gives null instead of throwing. Path or State stays null
        /// when the reply lacks it.
        /// </summary>
        public static SyncInfo ConvertToSyncInfoResponse(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<SyncInfo>(json);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
