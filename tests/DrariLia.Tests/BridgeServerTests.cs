/*
 * Drives LocalBridgeServer over real HTTP on loopback. Each test builds a CopilotCommandRouter,
 * starts a server on its fixed port, posts JSON bodies through one shared HttpClient and reads the
 * replies as JObjects. The first test holds a command open with two events to show that a status
 * request is answered meanwhile. The second checks the refusals for a malformed body, an
 * unregistered command and a request carrying an Origin header.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DrariLia.Copilot;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DrariLia.Tests
{
    // The bridge listens on one fixed port, so these tests run one after another (one class).
    public class BridgeServerTests
    {
        /// <summary>
        /// With UseProxy off, the loopback POSTs go straight to the listener and not through any
        /// configured proxy.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler { UseProxy = false });

        private static JObject Post(LocalBridgeServer server, string body)
        {
            // This blocks on Result and parses the body as JSON, so it suits only requests the
            // server answers with JSON. The Origin case is sent separately because its 403 carries
            // no body.
            var reply = Client.PostAsync("http://127.0.0.1:" + server.Port + "/", new StringContent(body)).Result;
            return JObject.Parse(reply.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void StatusAnswersWhileALongExclusiveCommandRuns()
        {
            var router = new CopilotCommandRouter(new ComDispatcher(null));
            var started = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            // The handler sets started and then blocks up to 10 s on release, which keeps the
            // command in progress. Its return value, the "part" argument, becomes the long reply's
            // result.
            router.Register("long", r => { started.Set(); release.Wait(10000); return BridgeArgs.From(r).GetString("part"); },
                mutates: false, timeoutGate: true);

            using (var server = new LocalBridgeServer(new ComDispatcher(null), router))
            {
                Assert.True(server.Start());
                // This runs on the pool so the test thread can go on while the handler holds this
                // POST open.
                var longReply = Task.Run(() => Post(server, "{\"command\":\"long\",\"args\":{\"part\":\"shaft\"},\"request_id\":\"7\"}"));
                Assert.True(started.Wait(10000));

                // This is sent only after started is set, so the router reports busy and lists
                // "long". release is set right after, and longReply.Result then waits for the long
                // command to finish.
                var status = Post(server, "{\"command\":\"status\",\"args\":{},\"request_id\":\"8\"}");
                release.Set();

                Assert.True((bool)status["ok"]);
                Assert.Equal("8", (string)status["request_id"]);
                Assert.True((bool)status["result"]["busy"]);
                Assert.Equal("long", (string)status["result"]["commands"][0]);
                Assert.Equal("shaft", (string)longReply.Result["result"]);
                Assert.Equal("7", (string)longReply.Result["request_id"]);
            }
        }

        [Fact]
        public void MalformedBodyIsBadRequestAndUnknownCommandIsNamed()
        {
            var router = new CopilotCommandRouter(new ComDispatcher(null));
            using (var server = new LocalBridgeServer(new ComDispatcher(null), router))
            {
                Assert.True(server.Start());

                var malformed = Post(server, "{\"command\": ");
                var unknown = Post(server, "{\"command\":\"explode\",\"request_id\":\"3\"}");
                var fromPage = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:" + server.Port + "/") { Content = new StringContent("{\"command\":\"status\"}") };
                fromPage.Headers.Add("Origin", "http://example.com");

                Assert.False((bool)malformed["ok"]);
                Assert.Equal("bad_request", (string)malformed["error_code"]);
                Assert.Equal("unknown_command", (string)unknown["error_code"]);
                Assert.Equal("3", (string)unknown["request_id"]);
                Assert.Equal(403, (int)Client.SendAsync(fromPage).Result.StatusCode);
            }
        }
    }
}
