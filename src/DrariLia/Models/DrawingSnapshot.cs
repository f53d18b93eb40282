/*
 * Records the state of a drawing as found: sheet metadata, per-view state with outlines and the
 * dimensions and annotations in each view, overall counts and issue strings. It also holds
 * per-item outcomes for planned dimensions and hole tables. Property names map to snake_case keys
 * through JsonProperty, the same key style as the plan models. Outcomes point back to plan items
 * only through the DimensionId and AnnotationId strings, and nothing here checks those links.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace DrariLia.Models
{
    /// <summary>
    /// When keys are absent, the scale defaults to 1 over 1 and the sheet to 420 by 297, so a
    /// snapshot read from sparse JSON still has a nonzero scale ratio. The scale is double here,
    /// unlike the int scale in DrawingPlan.
    /// </summary>
    public class DrawingSnapshot
    {
        [JsonProperty("sheet_name")]
        public string SheetName { get; set; }
        [JsonProperty("template_name")]
        public string TemplateName { get; set; }
        [JsonProperty("scale_numerator")]
        public double ScaleNumerator { get; set; } = 1;
        [JsonProperty("scale_denominator")]
        public double ScaleDenominator { get; set; } = 1;
        [JsonProperty("sheet_width")]
        public double SheetWidth { get; set; } = 420;
        [JsonProperty("sheet_height")]
        public double SheetHeight { get; set; } = 297;
        [JsonProperty("views")]
        public List<ViewState> Views { get; set; } = new List<ViewState>();
        /// <summary>
        /// Stored counts that are not computed from Views, so they can differ from the sum of each
        /// view's lists.
        /// </summary>
        [JsonProperty("total_dimensions")]
        public int TotalDimensions { get; set; }
        [JsonProperty("total_annotations")]
        public int TotalAnnotations { get; set; }
        [JsonProperty("detected_issues")]
        public List<string> DetectedIssues { get; set; } = new List<string>();

        // ═══════════════════════════════════════════
        // View NAME list
        // ═══════════════════════════════════════════
        [JsonProperty("view_names")]
        public List<string> ViewNames { get; set; } = new List<string>();

        // ═══════════════════════════════════════════
        // Per-dimension and hole table execution outcomes:
        // which items were created and which failed.
        // ═══════════════════════════════════════════
        [JsonProperty("dimension_outcomes")]
        public List<DimensionOutcome> DimensionOutcomes { get; set; } = new List<DimensionOutcome>();
        /// <summary>
        /// Holds one outcome per hole-table annotation, matched back to the plan by AnnotationId.
        /// </summary>
        [JsonProperty("hole_table_outcomes")]
        public List<HoleTableOutcome> HoleTableOutcomes { get; set; } = new List<HoleTableOutcome>();
    }

    /// <summary>
    /// The outcome of one hole table. ExpectedRows, RenderedRows, UnmatchedRows and MissingPlanned
    /// are independent ints. None is derived from Rows.Count or from another count here.
    /// </summary>
    public class HoleTableOutcome
    {
        [JsonProperty("annotation_id")]
        public string AnnotationId { get; set; }
        [JsonProperty("view_name")]
        public string ViewName { get; set; }
        [JsonProperty("created")]
        public bool Created { get; set; }
        [JsonProperty("expected_rows")]
        public int ExpectedRows { get; set; }
        [JsonProperty("rendered_rows")]
        public int RenderedRows { get; set; }
        [JsonProperty("has_zero_row")]
        public bool HasZeroRow { get; set; }
        [JsonProperty("datum_is_planned")]
        public bool DatumIsPlanned { get; set; }
        [JsonProperty("rows")]
        public List<string> Rows { get; set; } = new List<string>();
        [JsonProperty("unmatched_rows")]
        public int UnmatchedRows { get; set; }
        [JsonProperty("missing_planned")]
        public int MissingPlanned { get; set; }
        /// <summary>
        /// Copied as a plain int and not tied to AnnotationPlan.TagStart's default of 1, so an
        /// absent key reads as 0 here.
        /// </summary>
        [JsonProperty("tag_start")]
        public int TagStart { get; set; }
        [JsonProperty("detail")]
        public string Detail { get; set; }
    }

    /// <summary>
    /// The outcome of one planned dimension. Value is a non-nullable double, so a plan dimension
    /// with a null value can only appear here as 0.
    /// </summary>
    public class DimensionOutcome
    {
        [JsonProperty("dimension_id")]
        public string DimensionId { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("target")]
        public string Target { get; set; }
        [JsonProperty("view_id")]
        public string ViewId { get; set; }
        [JsonProperty("view_name")]
        public string ViewName { get; set; }
        [JsonProperty("value")]
        public double Value { get; set; }
        [JsonProperty("created")]
        public bool Created { get; set; }
        [JsonProperty("detail")]
        public string Detail { get; set; }
    }

    /// <summary>
    /// The state of one view. The four outline bounds are separate doubles, and nothing enforces
    /// left ≤ right or bottom ≤ top.
    /// </summary>
    public class ViewState
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("orientation")]
        public string Orientation { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }  // front, top, right, isometric, etc.
        [JsonProperty("position_x")]
        public double PositionX { get; set; }
        [JsonProperty("position_y")]
        public double PositionY { get; set; }
        [JsonProperty("outline_left")]
        public double OutlineLeft { get; set; }
        [JsonProperty("outline_bottom")]
        public double OutlineBottom { get; set; }
        [JsonProperty("outline_right")]
        public double OutlineRight { get; set; }
        [JsonProperty("outline_top")]
        public double OutlineTop { get; set; }
        /// <summary>
        /// Scale defaults to 1 and HasModel to true when their keys are absent, so only an explicit
        /// false marks a view as having no model.
        /// </summary>
        [JsonProperty("scale")]
        public double Scale { get; set; } = 1;
        [JsonProperty("has_model")]
        public bool HasModel { get; set; } = true;
        [JsonProperty("dimensions")]
        public List<DimensionState> Dimensions { get; set; } = new List<DimensionState>();
        [JsonProperty("annotations")]
        public List<AnnotationState> Annotations { get; set; } = new List<AnnotationState>();
    }
}
