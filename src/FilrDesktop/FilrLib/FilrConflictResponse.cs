using Newtonsoft.Json;

namespace FilrLib
{
    /// <summary>
    /// The sync application's reply to resolve_conflict: the item and its sync state after it.
    /// </summary>
    public class FilrConflictResponse
    {
        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }

        /// <summary>
        /// Broken JSON, or JSON of another shape such as an array, gives null instead of throwing.
        /// Fields missing from the reply stay null.
        /// </summary>
        public static FilrConflictResponse ConvertToFilrConflictResponse(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<FilrConflictResponse>(json);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
