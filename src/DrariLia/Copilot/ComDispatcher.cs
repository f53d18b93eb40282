using System;
using System.Threading;
using System.Windows.Forms;
using DrariLia.Core;

namespace DrariLia.Copilot
{
    /// <summary>
    /// Hops arbitrary work onto the SolidWorks main thread.
    ///
    /// The Copilot bridge handles commands on background threads, so every CAD operation
    /// must be marshaled through here. Work is posted with BeginInvoke on a marshaling
    /// control and the caller waits for it with a timeout.
    ///
    /// The marshaling control is either the one supplied by the caller or, when that is
    /// missing, a dedicated hidden control (see <see cref="EnsureMarshaller"/>).
    /// Invoke() throws when no usable marshaller is available.
    /// </summary>
    public class ComDispatcher
    {
        private Control _marshaller;
        private bool _ownsMarshaller;
        private readonly int _timeoutMs;

        // Legacy COM APIs can block for a long time when a modal dialog is open or COM STA
        // contention occurs, so slow CAD operations get a generous deadline.
        public const int DefaultTimeoutMs = 600000; // 10 minutes

        public ComDispatcher(Control marshaller, int timeoutMs = DefaultTimeoutMs)
        {
            _marshaller = marshaller;
            // A zero or negative timeout falls back to the default, so 0 or -1 becomes 600000 ms.
            _timeoutMs = timeoutMs > 0 ? timeoutMs : DefaultTimeoutMs;
        }

        /// <summary>
        /// Makes sure a handle-backed marshaling control exists. When the supplied control is
        /// missing or disposed, a dedicated hidden Control is created on the calling thread and
        /// used as the marshaling target, so this must be called from the SolidWorks main thread.
        /// Returns false only when even the hidden Control cannot be created.
        /// </summary>
        public bool EnsureMarshaller()
        {
            try
            {
                if (_marshaller != null && !_marshaller.IsDisposed)
                {
                    // Force handle creation: Invoke() must target a handle-backed control.
                    if (!_marshaller.IsHandleCreated)
                    {
                        // Reading Handle creates the window handle on the calling thread. The
                        // value itself is not used.
                        IntPtr handle = _marshaller.Handle;
                    }
                    // Handle creation can still fail. In that case this falls through to the
                    // hidden control instead of returning a control Invoke cannot target.
                    if (_marshaller.IsHandleCreated)
                        return true;
                }

                // A new Control's handle belongs to the thread that creates it, which is why this
                // must run on the main thread.
                var control = new Control();
                IntPtr h = control.Handle;
                if (h == IntPtr.Zero)
                    return false;

                _marshaller = control;
                // Only a control created here is disposed by Dispose. A caller-supplied control is
                // never disposed.
                _ownsMarshaller = true;
                PluginLog.WriteLine("[Copilot] No task-pane window available (common on SolidWorks Education Edition); using a dedicated hidden control to marshal CAD calls onto the main thread.");
                return true;
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[Copilot] Could not establish a CAD marshalling target: " + ex.Message);
                return false;
            }
        }

        public void Dispose()
        {
            if (!_ownsMarshaller)
                return;
            try { _marshaller?.Dispose(); } catch { }
            _marshaller = null;
            _ownsMarshaller = false;
        }

        public bool IsAvailable
        {
            get
            {
                try
                {
                    // Any exception while probing the control counts as unavailable rather than
                    // escaping.
                    return _marshaller != null && !_marshaller.IsDisposed && _marshaller.IsHandleCreated;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Runs <paramref name="work"/> on the SolidWorks GUI thread and returns its result, blocking
        /// the caller until it completes. Any exception thrown by <paramref name="work"/> is rethrown
        /// on the calling thread.
        /// </summary>
        public T Invoke<T>(Func<T> work)
        {
            if (work == null)
                throw new ArgumentNullException(nameof(work));
            if (!IsAvailable)
                throw new InvalidOperationException("The SolidWorks CAD thread is not available. Restart SolidWorks with the GarteVel add-in enabled.");

            // Already on the owning thread, so run inline. Posting and then waiting here would
            // deadlock, because the posted delegate could only run after this thread stopped
            // waiting.
            if (!_marshaller.InvokeRequired)
                return work();

            // Control.Invoke relies on SendMessage between threads, which can hang. BeginInvoke
            // posts asynchronously and the caller waits on an event with a timeout instead.
            Exception captured = null;
            T result = default(T);
            // Both sides change state with CompareExchange from 0, so exactly one of "run" or
            // "abandon" wins.
            int state = 0; // 0 = queued, 1 = running, 2 = abandoned
            using (var done = new ManualResetEventSlim(false))
            {
                _marshaller.BeginInvoke(new MethodInvoker(() =>
                {
                    // If the caller already abandoned the call after a timeout, the delegate does
                    // nothing when it is finally pumped.
                    if (Interlocked.CompareExchange(ref state, 1, 0) != 0)
                        return;
                    try { result = work(); }
                    catch (Exception ex) { captured = ex; }
                    finally { try { done.Set(); } catch { } }
                }));

                if (!done.Wait(_timeoutMs))
                {
                    // Only a call that is still queued can be abandoned. One that is already
                    // running is waited on without a deadline.
                    if (Interlocked.CompareExchange(ref state, 2, 0) == 0)
                    {
                        // Seconds are rounded down: 600000 ms logs as 600s.
                        PluginLog.WriteLine("[Copilot] ComDispatcher timed out after " + (_timeoutMs / 1000) + "s waiting for the SolidWorks main thread. A modal dialog is probably open in SolidWorks.");
                        throw new TimeoutException("SolidWorks did not respond within " + (_timeoutMs / 1000) + " seconds. Close any open SolidWorks dialog and try again.");
                    }
                    // The work has already started on the main thread; it cannot be abandoned.
                    done.Wait();
                }
            }

            if (captured != null)
            {
                PluginLog.WriteLine("[Copilot] Marshaled CAD call failed: " + captured);
                // A BridgeCommandException passes through unwrapped so the router can report its
                // own code. Other exceptions are wrapped but keep their message.
                if (captured is BridgeCommandException) throw captured;
                throw new InvalidOperationException(captured.Message, captured);
            }
            return result;
        }

        /// <summary>Void overload of <see cref="Invoke{T}"/>.</summary>
        public void Invoke(Action work)
        {
            if (work == null)
                throw new ArgumentNullException(nameof(work));
            // The void call returns a null object result, which is discarded.
            Invoke<object>(() => { work(); return null; });
        }
    }
}
