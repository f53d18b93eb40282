/*
 * Carries one correction outcome to and from JSON: Newtonsoft.Json maps each property to a
 * lowercase key, and a missing key leaves the property at its type's default.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DrariLia.Models
{
    public class CorrectionResult
    {
        [JsonProperty("action")]
        public string Action { get; set; }

        [JsonProperty("target")]
        public string Target { get; set; }

        [JsonProperty("value")]
        public double Value { get; set; }

        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("reason")]
        public string Reason { get; set; }

        [JsonProperty("retryable")]
        public bool Retryable { get; set; }
    }
}
