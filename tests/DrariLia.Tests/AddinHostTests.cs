/*
 * Tests the add-in's connect and disconnect against an SldWorksApp, and holds helpers that the
 * other test classes reuse: the sample part path, a free loopback port and the router the bridge
 * calls. Connecting must add exactly one command group, with two items, and one task pane.
 * Disconnecting must leave neither behind. The enable callbacks are checked before and after a
 * document is open.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Linq;
using DrariLia;
using DrariLia.Copilot;
using DrariLia.UI;
using SolidWorks.Interop.sldworks;
using SolidWorks.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrariLia.Tests
{
    public class AddinHostTests
    {
        /// <summary>
        /// Resolved against the test run's base directory, so the Samples folder must sit beside
        /// the test assembly. Tests that change the part copy it into their own folder instead of
        /// using it in place.
        /// </summary>
        public static string SamplePart => Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Samples", "plate.sldprt");

        // The bridge router inside a connected add-in, as the bridge server calls it.
        public static CopilotCommandRouter Router(SwAddin addin)
        {
            // Both private fields are read by reflection. If either is renamed, GetField returns
            // null and the GetValue call throws, which fails every test that needs the router.
            var host = typeof(SwAddin).GetField("_copilotHost", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(addin);
            return (CopilotCommandRouter)typeof(CopilotHost).GetField("_router", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host);
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick an unused loopback port. The listener is stopped at once so
            // the caller can bind that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public void ConnectAddsCommandsAndTaskPaneAndDisconnectRemovesThem()
        {
            var app = new SldWorksApp();
            var addin = new SwAddin();

            Assert.True(addin.ConnectToSW(app, 1));

            // Single fails if connecting registered no group or more than one, across all command
            // managers.
            var group = app.CommandManagers.SelectMany(m => m.Groups).Single();
            Assert.Equal("GarteVel Draw AI", group.Title);
            Assert.Equal(new[] { "Generate Drawing", "Settings" }, group.Items.Select(i => i.Name));
            Assert.True(group.Activated && group.HasMenu);
            Assert.IsType<TaskPaneControl>(app.TaskPanes.Single().Content);

            // Generate Drawing is enabled only while a part or assembly is active.
            Assert.Equal(0, app.InvokeCallback(group.Items[0].EnableCallback));
            int errors = 0, warnings = 0;
            // Opening the sample part supplies the active document that the first item's enable
            // callback waits for.
            Assert.NotNull(app.OpenDoc6(SamplePart, 0, 0, "", ref errors, ref warnings));
            Assert.Equal(1, app.InvokeCallback(group.Items[0].EnableCallback));
            // Settings reports enabled too once a document is open.
            Assert.Equal(1, app.InvokeCallback(group.Items[1].EnableCallback));

            Assert.True(addin.DisconnectFromSW());
            // Disconnect must remove every group and pane that connect added, or these collections
            // are left non-empty.
            Assert.Empty(app.CommandManagers.SelectMany(m => m.Groups));
            Assert.Empty(app.TaskPanes);
        }
    }
}
