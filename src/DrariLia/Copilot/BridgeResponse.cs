/*
 * Builds the JSON reply to one request. Success sets ok with an optional result, and Failure sets
 * ok to false with an error code and a message.
 */
using Newtonsoft.Json;

namespace DrariLia.Copilot
{
    public class BridgeResponse
    {
        [JsonProperty("ok")]
        public bool Ok { get; set; }

        [JsonProperty("request_id")]
        public string RequestId { get; set; } = "";

        [JsonProperty("result")]
        public object Result { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        /// <summary>Machine-readable error code.</summary>
        [JsonProperty("error_code")]
        public string ErrorCode { get; set; }

        /// <summary>
        /// A null request id becomes "", so the reply still carries a string id; the result may
        /// stay null.
        /// </summary>
        public static BridgeResponse Success(string requestId, object result = null)
        {
            return new BridgeResponse
            {
                Ok = true,
                RequestId = requestId ?? "",
                Result = result
            };
        }

        /// <summary>
        /// The code is stored unchanged, while a null message becomes "unknown error" so the error
        /// field is never null.
        /// </summary>
        public static BridgeResponse Failure(string requestId, string code, string message)
        {
            return new BridgeResponse
            {
                Ok = false,
                RequestId = requestId ?? "",
                ErrorCode = code,
                Error = message ?? "unknown error"
            };
        }
    }
}
