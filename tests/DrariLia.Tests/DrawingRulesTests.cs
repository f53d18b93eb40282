/*
 * Tests the static plan cache, which stores drawing plans under a model hash and drawing
 * preferences. It also checks how a score set later decides whether a stored plan is handed back.
 */
using System;
using System.Collections.Generic;
using DrariLia.Models;
using DrariLia.Services;
using Xunit;

namespace DrariLia.Tests
{
    public class DrawingRulesTests
    {
        private static DrawingPlan PlanWithOneView() =>
            new DrawingPlan { PlanId = "p1", Views = new List<ViewPlan> { new ViewPlan { Id = "front" } } };

        [Fact]
        public void CachedPlanComesBackForItsModelAndPreferencesWithItsScore()
        {
            // The cache is static and shared, so a fresh GUID hash keeps this test's entry apart
            // from others.
            string hash = Guid.NewGuid().ToString("N");
            var prefs = new DrawingPreferences { Standard = "ISO" };
            PlanCache.Store(hash, prefs, PlanWithOneView());

            // A separate preferences object with the same standard still hits, so the key follows
            // the preference values.
            var hit = PlanCache.TryGet(hash, new DrawingPreferences { Standard = "ISO" }, out double? score, out _);
            Assert.Equal("p1", hit?.PlanId);
            Assert.Null(score);
            Assert.Null(PlanCache.TryGet(hash, new DrawingPreferences { Standard = "ASME" }, out _, out _));

            PlanCache.UpdateScore(hash, prefs, 0.9);
            Assert.NotNull(PlanCache.TryGet(hash, prefs, out score, out _));
            Assert.Equal(0.9, score);

            PlanCache.UpdateScore(hash, prefs, 0.6);
            // At 0.6 the plan is withheld, yet the out score still reports 0.6; at 0.9 it was
            // returned.
            Assert.Null(PlanCache.TryGet(hash, prefs, out score, out _));
            Assert.Equal(0.6, score);
        }
    }
}
