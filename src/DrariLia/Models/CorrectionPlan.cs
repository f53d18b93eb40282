/*
 * Newtonsoft.Json data classes for a drawing review result. They cover per-dimension and
 * per-annotation snapshots, a correction plan with its list of actions, and a per-criterion
 * checklist. JsonProperty attributes bind each property to a snake_case key, so the attribute
 * strings, not the C# names, define the wire format. CorrectionPlan.ToReport flattens the plan and
 * its checklist into a plain dictionary and counts failed criteria by severity.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DrariLia.Models
{
    /// <summary>
    /// Snapshot of one dimension. The tolerance bounds are nullable, so an absent bound stays
    /// distinct from a bound of zero.
    /// </summary>
    public class DimensionState
    {
        [JsonProperty("full_name")]
        public string FullName { get; set; }

        [JsonProperty("display_text")]
        public string DisplayText { get; set; }

        [JsonProperty("value")]
        public double Value { get; set; }

        [JsonProperty("position_x")]
        public double PositionX { get; set; }

        [JsonProperty("position_y")]
        public double PositionY { get; set; }

        [JsonProperty("dimension_type")]
        public string DimensionType { get; set; }

        [JsonProperty("tolerance_type")]
        public string ToleranceType { get; set; }

        [JsonProperty("tolerance_upper")]
        public double? ToleranceUpper { get; set; }

        [JsonProperty("tolerance_lower")]
        public double? ToleranceLower { get; set; }

        [JsonProperty("fit_designation")]
        public string FitDesignation { get; set; }

        [JsonProperty("is_driven")]
        public bool IsDriven { get; set; }

        [JsonProperty("measurand_key")]
        public string MeasurandKey { get; set; }

        [JsonProperty("specification_key")]
        public string SpecificationKey { get; set; }

        /// <summary>
        /// Starts as an empty list, so it is non-null when the key is absent from the JSON.
        /// </summary>
        [JsonProperty("attached_entity_keys")]
        public List<string> AttachedEntityKeys { get; set; } = new List<string>();
    }

    /// <summary>
    /// Snapshot of one annotation. Fields such as DatumLabel, GtolFrameText and SurfaceFinishValue
    /// stay null when the JSON omits them.
    /// </summary>
    public class AnnotationState
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("content")]
        public string Content { get; set; }

        [JsonProperty("position_x")]
        public double PositionX { get; set; }

        [JsonProperty("position_y")]
        public double PositionY { get; set; }

        [JsonProperty("attached_to_feature")]
        public string AttachedToFeature { get; set; }

        [JsonProperty("has_leader")]
        public bool HasLeader { get; set; }

        [JsonProperty("datum_label")]
        public string DatumLabel { get; set; }

        [JsonProperty("gtol_frame_text")]
        public string GtolFrameText { get; set; }

        [JsonProperty("surface_finish_value")]
        public string SurfaceFinishValue { get; set; }
    }

    /// <summary>
    /// Result of a review pass: the actions to apply, score and pass flags, review metadata, and
    /// the checklist that ToReport summarizes.
    /// </summary>
    public class CorrectionPlan
    {
        [JsonProperty("corrections")]
        public List<CorrectionAction> Corrections { get; set; } = new List<CorrectionAction>();

        [JsonProperty("issues_found")]
        public int IssuesFound { get; set; }

        [JsonProperty("quality_score")]
        public double QualityScore { get; set; }

        /// <summary>
        /// The C# name differs from the key. ToReport writes it back out under the same
        /// "pass_review" key.
        /// </summary>
        [JsonProperty("pass_review")]
        public bool Pass { get; set; }

        [JsonProperty("release_ready")]
        public bool ReleaseReady { get; set; }

        [JsonProperty("review_failed")]
        public bool ReviewFailed { get; set; }

        [JsonProperty("forced_pass_reason")]
        public string ForcedPassReason { get; set; }

        // ToReport defaults it to "correct".
        [JsonProperty("review_mode")]
        public string ReviewMode { get; set; }

        // ToReport defaults it to "generated".
        [JsonProperty("review_profile")]
        public string ReviewProfile { get; set; }

        [JsonProperty("critical_found")]
        public int CriticalFound { get; set; }

        [JsonProperty("review_model")]
        public string ReviewModel { get; set; }

        /// <summary>
        /// These nullable values pass through ToReport unchanged, so an absent value appears there
        /// as null rather than 0.
        /// </summary>
        [JsonProperty("elapsed_seconds")]
        public double? ElapsedSeconds { get; set; }

        [JsonProperty("accept_threshold")]
        public double? AcceptThreshold { get; set; }

        [JsonProperty("sheet_width")]
        public double? SheetWidth { get; set; }

        [JsonProperty("sheet_height")]
        public double? SheetHeight { get; set; }

        // Build the per-criterion verification report. stale marks a
        // result the user has since edited, so the verdict may be out of
        // date.
        public Dictionary<string, object> ToReport(bool stale, string document = null)
        {
            List<object> items = new List<object>();
            int fail = 0;
            int advisory = 0;
            int critical = 0;
            // A null Checklist yields an empty checklist array with all three counters at 0.
            if (Checklist != null)
            {
                foreach (KeyValuePair<string, ChecklistItem> kv in Checklist)
                {
                    // A null entry is replaced by an empty item. It then reports status "",
                    // severity "minor", source "vision" and empty text fields.
                    ChecklistItem item = kv.Value ?? new ChecklistItem();
                    string status = (item.Status ?? "").ToLowerInvariant();
                    string severity = string.IsNullOrEmpty(item.Severity)
                        ? "minor"
                        : item.Severity.ToLowerInvariant();
                    // Legacy severity "fail" is treated as minor.
                    if (severity == "fail") severity = "minor";
                    // Only a status of "fail" is counted, and the case-folding above makes "FAIL"
                    // match. An advisory failure counts only toward advisory. A critical failure
                    // counts toward both failed and critical. For example, failed items with
                    // severities critical, minor and advisory give failed 2, advisory 1, critical
                    // 1.
                    if (status == "fail")
                    {
                        if (severity == "advisory") advisory++;
                        else fail++;
                        if (severity == "critical") critical++;
                    }
                    // Each entry keeps its dictionary key as id and has every string replaced by a
                    // default when null, so consumers always see all eight fields.
                    items.Add(new Dictionary<string, object>
                    {
                        { "id", kv.Key },
                        { "status", status },
                        { "severity", severity },
                        { "source", item.Source ?? "vision" },
                        { "label", item.Label ?? "" },
                        { "rule", item.Rule ?? "" },
                        { "evidence", item.Evidence ?? "" },
                        { "anchors", item.Anchors ?? new List<Dictionary<string, object>>() }
                    });
                }
            }
            // The "o" format writes the UTC time as a round-trip ISO 8601 string. The stale and
            // document arguments are copied through unchanged.
            return new Dictionary<string, object>
            {
                { "score", QualityScore },
                { "pass_review", Pass },
                { "issues_found", IssuesFound },
                { "failed", fail },
                { "advisory", advisory },
                { "critical", critical },
                { "stale", stale },
                { "review_mode", ReviewMode ?? "correct" },
                { "review_profile", ReviewProfile ?? "generated" },
                { "forced_pass_reason", ForcedPassReason },
                { "review_failed", ReviewFailed },
                { "review_model", ReviewModel },
                { "elapsed_seconds", ElapsedSeconds },
                { "accept_threshold", AcceptThreshold },
                { "sheet_width", SheetWidth },
                { "sheet_height", SheetHeight },
                { "checklist", items },
                { "document", document },
                { "generated_at", DateTime.UtcNow.ToString("o") }
            };
        }

        /// <summary>
        /// Starts as an empty list, so it is non-null when the key is absent from the JSON.
        /// </summary>
        [JsonProperty("views_needing_work")]
        public List<string> ViewsNeedingWork { get; set; } = new List<string>();

        // Per-criterion verification of the produced drawing, keyed by
        // criterion id.
        [JsonProperty("checklist")]
        public Dictionary<string, ChecklistItem> Checklist { get; set; } =
            new Dictionary<string, ChecklistItem>();
    }

    /// <summary>
    /// One criterion's outcome. ToReport compares Status and Severity case-insensitively and fills
    /// defaults for every null field.
    /// </summary>
    public class ChecklistItem
    {
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("evidence")]
        public string Evidence { get; set; }

        [JsonProperty("severity")]
        public string Severity { get; set; }

        [JsonProperty("source")]
        public string Source { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }

        [JsonProperty("rule")]
        public string Rule { get; set; }

        [JsonProperty("anchors")]
        public List<Dictionary<string, object>> Anchors { get; set; } =
            new List<Dictionary<string, object>>();
    }

    /// <summary>
    /// One edit to apply to the drawing. Value, NewX, NewY and LineWeightMm are non-nullable, so a
    /// key missing from the JSON reads as 0 and cannot be told apart from an explicit 0.
    /// </summary>
    public class CorrectionAction
    {
        [JsonProperty("action")]
        public string Action { get; set; }

        [JsonProperty("view_name")]
        public string ViewName { get; set; }

        [JsonProperty("dimension_id")]
        public string DimensionId { get; set; }

        [JsonProperty("measurand_key")]
        public string MeasurandKey { get; set; }

        [JsonProperty("specification_key")]
        public string SpecificationKey { get; set; }

        [JsonProperty("target")]
        public string Target { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("value")]
        public double Value { get; set; }

        [JsonProperty("new_x")]
        public double NewX { get; set; }

        [JsonProperty("new_y")]
        public double NewY { get; set; }

        [JsonProperty("placement")]
        public string Placement { get; set; }

        [JsonProperty("reason")]
        public string Reason { get; set; }

        [JsonProperty("criterion")]
        public string Criterion { get; set; }

        [JsonProperty("display_style")]
        public string DisplayStyle { get; set; }

        [JsonProperty("line_weight_mm")]
        public double LineWeightMm { get; set; }
    }
}
