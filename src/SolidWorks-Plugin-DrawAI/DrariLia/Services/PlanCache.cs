using System;
using DrariLia.Models;

namespace DrariLia.Services
{
    /// <summary>
    /// Plans already received for a model, kept with the score their drawing
    /// reached, keyed by model hash and preferences.
    /// </summary>
    public static class PlanCache
    {
        public static DrawingPlan TryGet(string modelHash, DrawingPreferences prefs, out double? score, out TimeSpan age)
        {
            throw new NotImplementedException("[drawing] PlanCache.TryGet");
        }

        public static void Store(string modelHash, DrawingPreferences prefs, DrawingPlan plan)
        {
            throw new NotImplementedException("[drawing] PlanCache.Store");
        }

        public static void UpdateScore(string modelHash, DrawingPreferences prefs, double score)
        {
            throw new NotImplementedException("[drawing] PlanCache.UpdateScore");
        }
    }
}
