using Newtonsoft.Json;

namespace FilrLib
{
    /// <summary>
    /// The sync application's reply to make_offline, make_online_only and edit_online: the item and its sync state after it.
    /// </summary>
    public class MakeOnlineOfflineResponse
    {
        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }

        /// <summary>
        /// Broken JSON, or JSON of another shape such as an array, gives null instead of throwing.
        /// Fields the reply lacks stay null.
        /// </summary>
        public static MakeOnlineOfflineResponse ConvertToMakeOnlineOfflineResponse(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<MakeOnlineOfflineResponse>(json);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
