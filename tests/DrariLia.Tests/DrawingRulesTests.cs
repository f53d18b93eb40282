using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DrariLia.Core;
using DrariLia.Models;
using DrariLia.Services;
using Xunit;

namespace System.Runtime.CompilerServices
{
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace DrariLia.Tests
{
    internal static class TestUserFolders
    {
        // Runs before any test: the add-in's application-data files (config.json,
        // the plan cache) go to a fresh folder, never the real user's. Mono takes
        // SpecialFolder.ApplicationData from $XDG_CONFIG_HOME.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Redirect()
        {
            string dir = Path.Combine(Path.GetTempPath(), "drarilia-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            EventHandler removeDir = (s, e) =>
            {
                try { Directory.Delete(dir, true); } catch { }
            };
            AppDomain.CurrentDomain.DomainUnload += removeDir;
            AppDomain.CurrentDomain.ProcessExit += removeDir;
        }
    }

    public class DrawingRulesTests
    {
        private static DrawingPlan PlanWithOneView() =>
            new DrawingPlan { PlanId = "p1", Views = new List<ViewPlan> { new ViewPlan { Id = "front" } } };

        [Fact]
        public void CachedPlanComesBackForItsModelAndPreferencesWithItsScore()
        {
            string hash = Guid.NewGuid().ToString("N");
            var prefs = new DrawingPreferences { Standard = "ISO" };
            PlanCache.Store(hash, prefs, PlanWithOneView());

            var hit = PlanCache.TryGet(hash, new DrawingPreferences { Standard = "ISO" }, out double? score, out _);
            Assert.Equal("p1", hit?.PlanId);
            Assert.Null(score);
            Assert.Null(PlanCache.TryGet(hash, new DrawingPreferences { Standard = "ASME" }, out _, out _));

            PlanCache.UpdateScore(hash, prefs, 0.9);
            Assert.NotNull(PlanCache.TryGet(hash, prefs, out score, out _));
            Assert.Equal(0.9, score);

            PlanCache.UpdateScore(hash, prefs, 0.6);
            Assert.Null(PlanCache.TryGet(hash, prefs, out score, out _));
            Assert.Equal(0.6, score);
        }

        [Fact]
        public void ModelWithoutHashIsNotCached()
        {
            var prefs = new DrawingPreferences();
            PlanCache.Store("", prefs, PlanWithOneView());

            Assert.Null(PlanCache.TryGet("", prefs, out _, out _));
        }

        private static object Call(string name, object target, params object[] args)
        {
            var method = typeof(DrawingExecutor).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            return method.Invoke(target, args);
        }

        [Fact]
        public void ReviewCorrectionsAreCutToTheFiveThatRunFirst()
        {
            var actions = new[] { "add_note", "delete_view", "frobnicate", "move_dimension", "add_dimension",
                                  "move_view", "set_display_style" };
            var corrections = actions.Select(a => new CorrectionAction { Action = a }).ToList();
            var comparison = (Comparison<CorrectionAction>)Delegate.CreateDelegate(typeof(Comparison<CorrectionAction>),
                typeof(DrawingExecutor).GetMethod("PriorityCorrectionComparison", BindingFlags.NonPublic | BindingFlags.Static));

            corrections.Sort(comparison);

            Assert.Equal(new[] { "set_display_style", "move_view", "add_dimension", "move_dimension", "add_note" },
                corrections.Take(5).Select(c => c.Action));
        }

        [Fact]
        public void EdgeOnRimsAreMeasuredOnTheSheetNotInDepth()
        {
            // A view looking along model X: sheet x = model Y, sheet y = model Z.
            double[] rows = { 0, 1, 0, 0, 0, 1 };
            var executor = new DrawingExecutor(null);
            var edgeType = typeof(DrawingExecutor).GetNestedType("EdgeInfo", BindingFlags.NonPublic);
            object Rim(double midX, double midY, double dirZ, double dirX = 0)
            {
                object e = Activator.CreateInstance(edgeType);
                edgeType.GetField("MidX").SetValue(e, midX);
                edgeType.GetField("MidY").SetValue(e, midY);
                edgeType.GetField("DirX").SetValue(e, dirX);
                edgeType.GetField("DirZ").SetValue(e, dirZ);
                return e;
            }
            object small = Rim(0, 0, 1);
            object big = Rim(0.005, 0.002, -1);   // 5 mm deeper, 2 mm along the shaft

            var args = new object[] { small, big, rows, null };
            double distance = (double)Call("InPlanePerpendicularDistance", executor, args);

            Assert.Equal(0.002, distance, 9);
            Assert.True((bool)args[3]);
            Assert.True((bool)Call("InPlaneParallel", executor, small, big, rows));
            Assert.False((bool)Call("InPlaneParallel", executor, small, Rim(0, 0, 0, 1), rows));
            Assert.Equal(new double[] { 1, 0, 0 }, (double[])Call("ViewNormalFromRows", executor, rows));
        }

        [Fact]
        public void OnlyAMissingMemberCountsAsAnUnknownComName()
        {
            bool Unknown(Exception ex) => (bool)Call("IsUnknownComName", null, ex);

            Assert.True(Unknown(new System.Runtime.InteropServices.COMException("x", unchecked((int)0x80020006))));
            Assert.True(Unknown(new MissingMethodException("x")));
            Assert.False(Unknown(new System.Runtime.InteropServices.COMException("x", unchecked((int)0x80004005))));
            Assert.False(Unknown(new TargetInvocationException(new MissingMethodException("x"))));
        }
    }
}
