using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DrariLia.Models
{
    /// <summary>
    /// Drawing summary sent as final_state in a CorrectionReport. JsonProperty fixes the snake_case
    /// keys, so renaming a property leaves the wire format unchanged.
    /// </summary>
    public class DrawingState
    {
        /// <summary>
        /// Nothing in this type ties these counts to the lengths of the Views and Dimensions lists
        /// below.
        /// </summary>
        [JsonProperty("view_count")]
        public int ViewCount { get; set; }

        [JsonProperty("dimension_count")]
        public int DimensionCount { get; set; }

        [JsonProperty("annotation_count")]
        public int AnnotationCount { get; set; }

        [JsonProperty("note_count")]
        public int NoteCount { get; set; }

        /// <summary>
        /// Starts empty, so a payload without this key deserializes to an empty list rather than
        /// null.
        /// </summary>
        [JsonProperty("views")]
        public List<ViewSnapshot> Views { get; set; } = new List<ViewSnapshot>();

        [JsonProperty("dimensions")]
        public List<DimensionState> Dimensions { get; set; } = new List<DimensionState>();
    }

    public class ViewSnapshot
    {
        [JsonProperty("orientation")]
        public string Orientation { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("position_x")]
        public double PositionX { get; set; }

        [JsonProperty("position_y")]
        public double PositionY { get; set; }

        [JsonProperty("scale")]
        public double Scale { get; set; }
    }

    public class DrawingChange
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("timestamp")]
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// These have no initializer, unlike the lists above, so they stay null when absent from
        /// the payload.
        /// </summary>
        [JsonProperty("original")]
        public Dictionary<string, object> Original { get; set; }

        [JsonProperty("corrected")]
        public Dictionary<string, object> Corrected { get; set; }
    }

    /// <summary>
    /// The report shape posted to the corrections endpoint. Its keys are the snake_case names given
    /// here.
    /// </summary>
    public class CorrectionReport
    {
        [JsonProperty("plan_id")]
        public string PlanId { get; set; }

        [JsonProperty("model_hash")]
        public string ModelHash { get; set; }

        [JsonProperty("company_id")]
        public string CompanyId { get; set; }

        [JsonProperty("timestamp")]
        public DateTime Timestamp { get; set; }

        [JsonProperty("time_to_complete_seconds")]
        public int TimeToCompleteSeconds { get; set; }

        [JsonProperty("total_edits")]
        public int TotalEdits { get; set; }

        [JsonProperty("changes")]
        public List<DrawingChange> Changes { get; set; } = new List<DrawingChange>();

        [JsonProperty("final_state")]
        public DrawingState FinalState { get; set; }
    }
}
