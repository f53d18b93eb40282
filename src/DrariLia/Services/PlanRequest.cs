using System.Collections.Generic;
using DrariLia.Models;

namespace DrariLia.Services
{
    /// <summary>
    /// The body of a plan request: the extracted model and the preferences that shape the plan.
    /// </summary>
    public class PlanRequest
    {
        public ModelData ModelData { get; set; }

        public PlanPreferences Preferences { get; set; }
    }

    /// <summary>
    /// A field here that can change the plan should also be part of PlanCache.Key. If it isn't, a
    /// plan cached under the old value is reused after the value changes.
    /// </summary>
    public class PlanPreferences
    {
        public string SheetSize { get; set; }

        public string Standard { get; set; }

        public string Scale { get; set; }

        /// <summary>
        /// The bool fields read as false when a sender leaves them out.
        /// </summary>
        public bool IncludeIsometric { get; set; }

        public bool IncludeSectionView { get; set; }

        public bool IncludeHoleTable { get; set; }

        public bool ShowHiddenLines { get; set; }

        public bool AutoDimension { get; set; }

        public bool AutoCenterlines { get; set; }

        public string ProjectionAngle { get; set; }

        public string ToleranceClass { get; set; }

        public string DimensionStyle { get; set; }

        public string Units { get; set; }

        public string EdgeTreatment { get; set; }

        public string SurfaceFinish { get; set; }

        public string TemplateName { get; set; }

        public string DrawnBy { get; set; }

        public string CheckedBy { get; set; }

        public string Revision { get; set; }

        public string DrawingNumber { get; set; }

        public string KnowledgeBase { get; set; }

        public string WeldmentTemplate { get; set; }

        public bool IncludeCutList { get; set; }

        public bool ProductionDrawing { get; set; }

        public string GeneralToleranceNote { get; set; }

        public string GeometricalToleranceNote { get; set; }

        public string DefaultThreadClass { get; set; }
    }
}
