/*
 * Tests two pieces of the add-in's plumbing: reading a sheet size out of a template path, and the
 * progress relay. The relay forwards each logger call to a primary sink and to a secondary sink
 * fetched through a factory. The two test loggers either record every call or throw on every call.
 * That shows what reached the primary and whether a throwing or absent secondary disturbs it.
 */
using System;
using System.Collections.Generic;
using DrariLia;
using DrariLia.UI;
using Xunit;

namespace DrariLia.Tests
{
    public class ConfigAndLoggingTests
    {
        /// <summary>
        /// A size counts only as a whole token of the name. "A3" between underscores and "ANSI_B"
        /// before a space match, while "A40" gives null, as does an empty path.
        /// </summary>
        [Theory]
        [InlineData(@"C:\templates\Company_A3_landscape.drwdot", "A3")]
        [InlineData("/t/ANSI_B Tabloid.drwdot", "ANSI_B")]
        [InlineData("/t/sheet_A40.drwdot", null)]
        [InlineData("", null)]
        public void SheetSizeIsReadFromTheTemplateName(string path, string expected)
        {
            Assert.Equal(expected, PluginConfig.SheetSizeFromTemplateName(path));
        }

        /// <summary>
        /// Each call becomes one line in a fixed shape, such as "Warning:hello" or "2/7 Views", so
        /// a test can compare the whole call sequence at once.
        /// </summary>
        private class RecordingLogger : IProgressLogger
        {
            public readonly List<string> Lines = new List<string>();
            public void Log(string message, LogLevel level = LogLevel.Info) => Lines.Add(level + ":" + message);
            public void SetProgress(int current, int total, string label) => Lines.Add($"{current}/{total} {label}");
            public void SetStatus(string status) => Lines.Add("status:" + status);
            public void Clear() => Lines.Add("clear");
            public void SetGenerationComplete(bool success, string summary, bool releaseReady = true) =>
                Lines.Add($"done:{success}:{releaseReady}:{summary}");
        }

        private class FailingLogger : IProgressLogger
        {
            public void Log(string message, LogLevel level = LogLevel.Info) => throw new InvalidOperationException();
            public void SetProgress(int current, int total, string label) => throw new InvalidOperationException();
            public void SetStatus(string status) => throw new InvalidOperationException();
            public void Clear() => throw new InvalidOperationException();
            public void SetGenerationComplete(bool success, string summary, bool releaseReady = true) => throw new InvalidOperationException();
        }

        [Fact]
        public void FailingSecondarySinkNeverBreaksThePrimary()
        {
            var primary = new RecordingLogger();
            IProgressLogger relay = new ProgressRelay(primary, () => new FailingLogger());

            relay.Log("hello", LogLevel.Warning);
            relay.SetProgress(2, 7, "Views");
            // The expected "done:True:False:ok" line shows this call reaching the primary with
            // releaseReady as False.
            relay.SetGenerationComplete(true, "ok", isFatalError: false);

            Assert.Equal(new[] { "Warning:hello", "2/7 Views", "done:True:False:ok" }, primary.Lines);
        }

        [Fact]
        public void SecondarySinkIsResolvedOnEveryCall()
        {
            var primary = new RecordingLogger();
            RecordingLogger secondary = null;
            // The factory returns null until the local is set, so the first call must go through
            // with no secondary at all.
            var relay = new ProgressRelay(primary, () => secondary);

            relay.SetStatus("before");
            secondary = new RecordingLogger();
            relay.SetStatus("after");

            // Only "after" arrives, because the factory is asked again on each call rather than
            // once at construction.
            Assert.Equal(new[] { "status:after" }, secondary.Lines);
        }
    }
}
