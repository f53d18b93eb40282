/*
 * Sends each progress call first to a primary logger and then to a secondary logger fetched from a
 * delegate. A null primary is skipped. The secondary lookup and call both run inside one
 * catch-all, so only the primary can throw back to the caller.
 */
using System;

namespace DrariLia.UI
{
    // Relays generation logs/progress to a primary logger and, best-effort,
    // to a secondary logger resolved on every call. Failures of the secondary
    // sink are swallowed (the log must never break generation).
    public sealed class ProgressRelay : IProgressLogger
    {
        private readonly IProgressLogger _primary;
        /// <summary>
        /// The factory is called again on every forwarded call, so the secondary can change or
        /// become null between calls; a null delegate means there is no secondary at all.
        /// </summary>
        private readonly Func<IProgressLogger> _secondary;

        public ProgressRelay(IProgressLogger primary, Func<IProgressLogger> secondary)
        {
            _primary = primary;
            _secondary = secondary;
        }

        public void Log(string message, LogLevel level = LogLevel.Info)
        {
            // The primary call sits outside any try, so if it throws, the exception reaches the
            // caller and the secondary is not reached for that call.
            _primary?.Log(message, level);
            Forward(s => s.Log(message, level));
        }

        public void SetProgress(int current, int total, string label)
        {
            _primary?.SetProgress(current, total, label);
            Forward(s => s.SetProgress(current, total, label));
        }

        public void SetStatus(string status)
        {
            _primary?.SetStatus(status);
            Forward(s => s.SetStatus(status));
        }

        public void Clear()
        {
            _primary?.Clear();
            Forward(s => s.Clear());
        }

        public void SetGenerationComplete(bool success, string summary, bool releaseReady = true)
        {
            _primary?.SetGenerationComplete(success, summary, releaseReady);
            Forward(s => s.SetGenerationComplete(success, summary, releaseReady));
        }

        private void Forward(Action<IProgressLogger> call)
        {
            try
            {
                // Resolving the secondary is inside the try as well, so a factory that throws is
                // swallowed just like a failing sink.
                IProgressLogger secondary = _secondary == null ? null : _secondary();
                if (secondary != null)
                    call(secondary);
            }
            catch
            {
                // ignore — secondary is best-effort
            }
        }
    }
}
