/*
 * Holds one client command after JSON deserialization: its name, its argument map and a request
 * id, each starting empty rather than null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DrariLia.Copilot
{
    /// <summary>One command received from the client.</summary>
    public class BridgeRequest
    {
        [JsonProperty("command")]
        public string Command { get; set; } = "";

        /// <summary>
        /// Values arrive as Newtonsoft tokens, which BridgeArgs unwraps.
        /// </summary>
        [JsonProperty("args")]
        public Dictionary<string, object> Args { get; set; } = new Dictionary<string, object>();

        [JsonProperty("request_id")]
        public string RequestId { get; set; } = "";
    }
}
