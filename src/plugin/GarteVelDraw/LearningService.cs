using System;
using DrariLia.Services;

namespace DrariLia.Learning
{
    /// <summary>Chooses how hard the correction pass should reason, from the
    /// review score the drawing reached.</summary>
    public class LearningService
    {
        public static LearningService Instance { get; } = new LearningService();

        public ReasoningLevel SelectReasoningLevel(double score)
        {
            throw new NotImplementedException("[drawing] LearningService.SelectReasoningLevel");
        }
    }
}
