using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DrariLia.Core;

namespace DrariLia.Copilot
{
    /// <summary>
    /// Maps bridge command names to handlers.
    ///
    /// Every handler registered as CAD-dependent is invoked through <see cref="ComDispatcher"/> so the
    /// SolidWorks COM API is only ever touched from the main GUI thread, regardless of which thread
    /// the bridge happened to be handling the request on.
    ///
    /// Exclusive commands are single-flight: while one is running, a second call is refused with a
    /// "busy" error instead of queueing up behind it.
    /// </summary>
    public class CopilotCommandRouter
    {
        private readonly ComDispatcher _dispatcher;
        /// <summary>
        /// Command names match regardless of case. Registering a name again replaces the earlier
        /// handler.
        /// </summary>
        private readonly Dictionary<string, Registration> _handlers =
            new Dictionary<string, Registration>(StringComparer.OrdinalIgnoreCase);
        private Func<BridgeStatus> _statusProvider;
        private int _exclusiveInFlight;
        private volatile string _currentExclusive;

        public CopilotCommandRouter(ComDispatcher dispatcher)
        {
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        }

        public void SetStatusProvider(Func<BridgeStatus> provider)
        {
            _statusProvider = provider;
        }

        /// <param name="timeoutGate">
        /// True when at most one such command may be in flight at a time; a second call is refused
        /// with a "busy" error instead of queuing up.
        /// </param>
        /// <param name="description">One-line human description, stored with the registration.</param>
        public void Register(string name, Func<BridgeRequest, object> handler,
            bool mutates = true, bool timeoutGate = false, string description = null)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentNullException(nameof(name));
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));
            // The mutates flag sets RequiresCadThread and timeoutGate sets Exclusive.
            _handlers[name] = new Registration
            {
                Name = name,
                Handler = handler,
                RequiresCadThread = mutates,
                Exclusive = timeoutGate,
                Description = description ?? ""
            };
        }

        public IEnumerable<string> CommandNames => _handlers.Keys.OrderBy(k => k);

        /// <summary>True while an exclusive command is running; further exclusive calls are refused.</summary>
        public bool IsBusy => Volatile.Read(ref _exclusiveInFlight) != 0;

        public BridgeStatus GetStatus()
        {
            // Connected stays false unless the status provider supplies a status.
            var status = new BridgeStatus
            {
                Connected = false,
                Busy = IsBusy,
                Commands = CommandNames.ToList()
            };
            if (_statusProvider == null)
                return status;

            try
            {
                // The provider runs on the CAD thread, so this can block up to the dispatcher
                // timeout and can throw TimeoutException.
                var cad = _dispatcher.Invoke(_statusProvider);
                if (cad != null)
                {
                    // Busy and Commands always reflect the router's own view, not the provider's.
                    cad.Busy = IsBusy;
                    cad.Commands = status.Commands;
                    return cad;
                }
            }
            catch (Exception ex)
            {
                // The failure reason is carried in the SolidWorksVersion field.
                status.SolidWorksVersion = "unavailable: " + ex.Message;
            }
            return status;
        }

        public BridgeResponse Execute(BridgeRequest request)
        {
            if (!_handlers.TryGetValue(request.Command, out var registration))
            {
                return BridgeResponse.Failure(
                    request.RequestId,
                    "unknown_command",
                    "Unknown command '" + request.Command + "'. Known commands: " + string.Join(", ", CommandNames));
            }

            // Only the call that won the flag may release it. A refused call returns with this
            // still false, so the finally block leaves the other command's flag set.
            bool holdingExclusive = false;
            try
            {
                if (registration.Exclusive)
                {
                    // Single-lane: a second exclusive command running concurrently would race the
                    // same mutable workflow state. Refuse rather than queue, so a command never runs
                    // against state another command changed after it was planned.
                    if (Interlocked.CompareExchange(ref _exclusiveInFlight, 1, 0) != 0)
                    {
                        return BridgeResponse.Failure(
                            request.RequestId,
                            "busy",
                            "SolidWorks is already running '" + (_currentExclusive ?? "another operation") +
                            "'. Wait for it to finish before sending another instruction.");
                    }
                    holdingExclusive = true;
                    // Refused callers read this name for their busy message. It can briefly be
                    // null, which shows as "another operation".
                    _currentExclusive = registration.Name;
                }

                // The command name is logged at start and completion, so the log shows how long
                // each command took, including the hop onto the CAD thread (see ComDispatcher.Invoke).
                PluginLog.WriteLine("[Copilot] Bridge command '" + registration.Name + "' started.");

                // Handlers not flagged for the CAD thread run directly on the bridge thread.
                object result = registration.RequiresCadThread
                    ? _dispatcher.Invoke(() => registration.Handler(request))
                    : registration.Handler(request);

                PluginLog.WriteLine("[Copilot] Bridge command '" + registration.Name + "' completed.");
                return BridgeResponse.Success(request.RequestId, result);
            }
            catch (BridgeCommandException bcex)
            {
                // The code comes from the handler; a null code defaults to "execution_failed".
                PluginLog.WriteLine("[Copilot] Command '" + registration.Name + "' refused: " + bcex.Message);
                return BridgeResponse.Failure(request.RequestId, bcex.Code, bcex.Message);
            }
            catch (TimeoutException tex)
            {
                // SolidWorks did not respond within our deadline (usually a modal dialog).
                // Report as busy so the client can wait or retry.
                return BridgeResponse.Failure(request.RequestId, "busy", tex.Message);
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[Copilot] Command '" + registration.Name + "' FAILED: " + ex);
                return BridgeResponse.Failure(request.RequestId, "execution_failed", ex.Message);
            }
            finally
            {
                if (holdingExclusive)
                {
                    // The name is cleared before the flag is released. Otherwise the next command
                    // could win the flag, set its name, and have it wiped here.
                    _currentExclusive = null;
                    Interlocked.Exchange(ref _exclusiveInFlight, 0);
                }
            }
        }

        private class Registration
        {
            public string Name;
            public Func<BridgeRequest, object> Handler;
            public bool RequiresCadThread;
            public bool Exclusive;
            public string Description;
        }
    }

    /// <summary>
    /// Thrown by a handler to produce a structured refusal. The router converts it into a
    /// BridgeResponse failure carrying the supplied code, rather than the generic "execution_failed".
    /// </summary>
    public class BridgeCommandException : Exception
    {
        public string Code { get; }

        public BridgeCommandException(string code, string message) : base(message)
        {
            Code = code ?? "execution_failed";
        }
    }
}
