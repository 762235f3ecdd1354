using System.Collections.Generic;
using Newtonsoft.Json;

namespace FilrLib
{
    /// <summary>
    /// The sync application's reply to get_local_changes: the paths under the folder with changes not yet synced.
    /// </summary>
    public class PendingChangesResponse
    {
        /// <summary>
        /// This stays null when the reply has no "changes" field, so check it as well as the
        /// response.
        /// </summary>
        [JsonProperty("changes")]
        public List<string> Changes { get; set; }

        /// <summary>
        /// Broken JSON, or a "changes" value that is not a list of strings, gives null instead of
        /// throwing.
        /// </summary>
        public static PendingChangesResponse ConvertToPendingChangesResponse(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<PendingChangesResponse>(json);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
