using System.Collections.Generic;
using DrariLia.Models;

namespace DrariLia.Services
{
    /// <summary>
    /// Light has the underlying value 0, so it is what an unset field of this type holds.
    /// </summary>
    public enum ReasoningLevel
    {
        Light,
        Standard,
        Deep
    }

    public class ReviewResult
    {
        public double Score { get; set; }

        public string Verdict { get; set; }

        public bool IsProductionAccepted { get; set; }

        public double CompletenessPercent { get; set; }

        public ModelAgreement ModelAgreement { get; set; }

        /// <summary>
        /// The lists start empty, so a reply that leaves them out reads as no items rather than
        /// null.
        /// </summary>
        public List<string> MissingCriticalDimensions { get; set; } = new List<string>();

        // The corrections the review proposed, for CorrectDrawingAsync.
        public List<CorrectionAction> Corrections { get; set; } = new List<CorrectionAction>();
    }

    public class ModelAgreement
    {
        /// <summary>
        /// Nullable so that an agreement the reply doesn't give stays apart from a real score of 0.
        /// </summary>
        public double? AgreementScore { get; set; }
    }

    /// <summary>
    /// Each category starts as an empty list, so a response that leaves one out reads as no actions
    /// of that kind.
    /// </summary>
    public class CorrectionResponse
    {
        public List<object> Actions { get; set; } = new List<object>();

        public List<object> Add { get; set; } = new List<object>();

        public List<object> Modify { get; set; } = new List<object>();

        public List<object> Move { get; set; } = new List<object>();

        public List<object> Delete { get; set; } = new List<object>();

        public List<object> Annotation { get; set; } = new List<object>();

        public List<object> AddNote { get; set; } = new List<object>();
    }
}
