/*
 * Collects the state reported by the status command, and each property maps to a fixed JSON key.
 * Where no default is set, values stay null or false until a caller fills them.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DrariLia.Copilot
{
    /// <summary>
    /// The status snapshot returned by the <c>status</c> command. Field names are the
    /// protocol's and must not be renamed.
    /// </summary>
    public class BridgeStatus
    {
        [JsonProperty("connected")]
        public bool Connected { get; set; }

        /// <summary>
        /// This is the only version field with a default, "1.0", which stays in place unless it is
        /// overwritten.
        /// </summary>
        [JsonProperty("bridge_version")]
        public string BridgeVersion { get; set; } = "1.0";

        /// <summary>
        /// The three active-document fields have no default, so they serialize as null when left
        /// unset.
        /// </summary>
        [JsonProperty("active_document")]
        public string ActiveDocument { get; set; }

        [JsonProperty("active_document_type")]
        public string ActiveDocumentType { get; set; }

        [JsonProperty("active_document_path")]
        public string ActiveDocumentPath { get; set; }

        [JsonProperty("addin_title")]
        public string AddinTitle { get; set; } = "";

        [JsonProperty("solidworks_version")]
        public string SolidWorksVersion { get; set; } = "";

        [JsonProperty("busy")]
        public bool Busy { get; set; }

        /// <summary>
        /// Operation and Progress have no default either, so both stay null unless Busy work sets
        /// them.
        /// </summary>
        [JsonProperty("operation")]
        public string Operation { get; set; }

        [JsonProperty("progress")]
        public Dictionary<string, object> Progress { get; set; }

        /// <summary>
        /// Starts as an empty list, so it serializes as [] rather than null.
        /// </summary>
        [JsonProperty("commands")]
        public List<string> Commands { get; set; } = new List<string>();
    }
}
