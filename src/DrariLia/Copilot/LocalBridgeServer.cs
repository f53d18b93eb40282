using System;

namespace DrariLia.Copilot
{
    /// <summary>
    /// Serves the Copilot router to the desktop sidecar over HTTP on 127.0.0.1.
    /// </summary>
    public sealed class LocalBridgeServer : IDisposable
    {
        private readonly ComDispatcher _dispatcher;
        private readonly CopilotCommandRouter _router;

        public LocalBridgeServer(ComDispatcher dispatcher, CopilotCommandRouter router)
        {
            _dispatcher = dispatcher;
            _router = router;
        }

        public bool IsRunning { get; private set; }

        public int Port { get; private set; }

        public bool Start()
        {
            throw new NotImplementedException("[bridge] LocalBridgeServer.Start");
        }

        public void Dispose()
        {
            IsRunning = false;
        }
    }
}
