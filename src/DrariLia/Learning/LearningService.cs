using DrariLia.Services;

namespace DrariLia.Learning
{
    /// <summary>Chooses how hard the correction pass should reason, from the
    /// review score the drawing reached.</summary>
    public class LearningService
    {
        public static LearningService Instance { get; } = new LearningService();

        /// <param name="score">Review score, 0-100; 85 is the pass mark.</param>
        public ReasoningLevel SelectReasoningLevel(double score)
        {
            // Thresholds are inclusive and checked top-down: 85 gives Light, 65 gives Standard,
            // and 64.9 gives Deep.
            if (score >= 85) return ReasoningLevel.Light;
            if (score >= 65) return ReasoningLevel.Standard;
            return ReasoningLevel.Deep;
        }
    }
}
