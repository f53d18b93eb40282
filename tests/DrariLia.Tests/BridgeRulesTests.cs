/*
 * Tests the router's refusal rules one at a time, with handlers registered directly and no bridge
 * server in between. The cases are an unknown command, a second timeout-gated command while one
 * runs, a mutating command the CAD thread never took, a handler that throws, and argument lookup
 * through BridgeArgs. Most tests use a ComDispatcher built with null. One uses a real control so
 * that a thread has to take the call.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DrariLia.Copilot;
using Xunit;

namespace DrariLia.Tests
{
    public class BridgeRulesTests
    {
        private static CopilotCommandRouter NewRouter() => new CopilotCommandRouter(new ComDispatcher(null));

        private static BridgeRequest Request(string command, Dictionary<string, object> args = null) =>
            new BridgeRequest { Command = command, RequestId = "r1", Args = args ?? new Dictionary<string, object>() };

        [Fact]
        public void UnknownCommandIsRefusedWithItsCodeAndTheKnownNames()
        {
            var router = NewRouter();
            // ping is registered so the unknown-command error can be shown to list the known
            // names.
            router.Register("ping", _ => "pong", mutates: false);

            var response = router.Execute(Request("nope"));

            Assert.False(response.Ok);
            Assert.Equal("unknown_command", response.ErrorCode);
            Assert.Contains("ping", response.Error);
        }

        [Fact]
        public void SecondExclusiveCommandIsRefusedBusyWhileTheFirstRuns()
        {
            var router = NewRouter();
            var started = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            // The handler signals that it has started, then blocks on release for up to 5 s. This
            // holds the first call inside the exclusive slot while the second arrives.
            router.Register("long", _ => { started.Set(); release.Wait(5000); return "done"; },
                mutates: false, timeoutGate: true);

            var first = Task.Run(() => router.Execute(Request("long")));
            Assert.True(started.Wait(5000));
            var second = router.Execute(Request("long"));
            release.Set();

            Assert.False(second.Ok);
            Assert.Equal("busy", second.ErrorCode);
            Assert.True(first.Result.Ok);
            // Once the first call returns, the slot is free and the same command runs again.
            Assert.True(router.Execute(Request("long")).Ok);
        }

        [Fact]
        public void ACommandTheCadThreadDidNotTakeInTimeIsBusyAndNeverRunsLater()
        {
            // The CAD thread is this one, and it pumps no messages until the caller has given up.
            var cadThread = new System.Windows.Forms.Control();
            // Reading Handle creates the control's window, which gives the dispatcher a thread to
            // hand calls to.
            Assert.NotEqual(System.IntPtr.Zero, cadThread.Handle);
            var router = new CopilotCommandRouter(new ComDispatcher(cadThread, timeoutMs: 200));
            int runs = 0;
            router.Register("change", _ => ++runs, mutates: true, timeoutGate: true);

            // The test thread blocks on Result without pumping, so the 200 ms dispatcher timeout
            // passes and Execute answers busy. DoEvents then runs any queued call, and runs
            // staying 0 shows it was dropped rather than run late.
            var response = Task.Run(() => router.Execute(Request("change"))).Result;
            System.Windows.Forms.Application.DoEvents();

            Assert.Equal("busy", response.ErrorCode);
            Assert.Equal(0, runs);
            cadThread.Dispose();
        }

        [Fact]
        public void HandlerFailureOtherThanARefusalIsExecutionFailed()
        {
            var router = NewRouter();
            router.Register("crash", _ => throw new System.InvalidOperationException("boom"), mutates: false);

            var crashed = router.Execute(Request("crash"));

            // Any exception that is not a BridgeCommandException is reported as execution_failed,
            // with the exception's message as the error.
            Assert.Equal("execution_failed", crashed.ErrorCode);
            Assert.Equal("boom", crashed.Error);
        }

        [Fact]
        public void MissingRequiredArgumentIsBadRequestAndFallbacksApply()
        {
            var args = new BridgeArgs(new Dictionary<string, object> { ["depth_mm"] = "12.5" });

            // The value is stored as the string "12.5" and is still read as a double.
            Assert.Equal(12.5, args.GetDouble("depth_mm"));
            Assert.Equal(3.0, args.GetDouble("width_mm", 3.0));
            // With no fallback given, a missing key throws bad_request and names the key.
            var ex = Assert.Throws<BridgeCommandException>(() => args.GetDouble("width_mm"));
            Assert.Equal("bad_request", ex.Code);
            Assert.Contains("width_mm", ex.Message);
        }
    }
}
