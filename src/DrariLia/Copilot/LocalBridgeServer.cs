using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using DrariLia.Core;
using Newtonsoft.Json;

namespace DrariLia.Copilot
{
    /// <summary>
    /// Serves the Copilot router to the desktop sidecar over HTTP on 127.0.0.1.
    ///
    /// Each POST / carries a <see cref="BridgeRequest"/> JSON body and is answered with a
    /// <see cref="BridgeResponse"/> JSON body. "status" is answered from the router's status
    /// snapshot; every other command goes through <see cref="CopilotCommandRouter.Execute"/>.
    /// A request that carries an Origin header comes from a web page and is refused with 403.
    /// Every request is handled on its own background thread, so status polls are answered
    /// while a long command runs.
    /// </summary>
    public sealed class LocalBridgeServer : IDisposable
    {
        private const int DefaultPort = 17463;

        private readonly CopilotCommandRouter _router;
        private HttpListener _listener;

        public LocalBridgeServer(ComDispatcher dispatcher, CopilotCommandRouter router)
        {
            _router = router;
        }

        public bool IsRunning { get; private set; }

        public int Port { get; private set; }

        public bool Start()
        {
            var listener = new HttpListener();
            try
            {
                listener.Prefixes.Add("http://127.0.0.1:" + DefaultPort + "/");
                listener.Start();
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[Copilot] Could not listen on 127.0.0.1:" + DefaultPort + "; the Design Copilot bridge is not started: " + ex.Message);
                try { listener.Close(); } catch { }
                return false;
            }

            _listener = listener;
            Port = DefaultPort;
            IsRunning = true;
            new Thread(() => AcceptLoop(listener)) { IsBackground = true, Name = "Copilot bridge" }.Start();
            PluginLog.WriteLine("[Copilot] Bridge listening on http://127.0.0.1:" + Port + "/");
            return true;
        }

        private void AcceptLoop(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    // Stop/Close ends a pending GetContext with an exception.
                    break;
                }
                new Thread(() => Serve(context)) { IsBackground = true, Name = "Copilot bridge request" }.Start();
            }
        }

        private void Serve(HttpListenerContext context)
        {
            try
            {
                if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath != "/")
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    return;
                }
                // A web page's request carries an Origin header; the sidecar's plain POST has none.
                if (context.Request.Headers["Origin"] != null)
                {
                    context.Response.StatusCode = 403;
                    context.Response.Close();
                    return;
                }

                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }

                var response = Answer(body);
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(response));
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception ex)
            {
                // The client went away or the listener was stopped mid-request.
                PluginLog.WriteLine("[Copilot] Bridge request could not be answered: " + ex.Message);
                try { context.Response.Abort(); } catch { }
            }
        }

        private BridgeResponse Answer(string body)
        {
            BridgeRequest request;
            try
            {
                request = JsonConvert.DeserializeObject<BridgeRequest>(body);
            }
            catch (JsonException ex)
            {
                return BridgeResponse.Failure("", "bad_request", "The request body is not a valid bridge request: " + ex.Message);
            }
            if (request == null || request.Command == null)
            {
                return BridgeResponse.Failure(request?.RequestId, "bad_request", "The request body carries no command.");
            }

            if (string.Equals(request.Command, "status", StringComparison.OrdinalIgnoreCase))
            {
                return BridgeResponse.Success(request.RequestId, _router.GetStatus());
            }
            return _router.Execute(request);
        }

        public void Dispose()
        {
            IsRunning = false;
            var listener = _listener;
            _listener = null;
            try { listener?.Close(); } catch { }
        }
    }
}
