namespace DrariLia.UI
{
    public enum LogLevel
    {
        Info,
        Success,
        Warning,
        Error,
        Progress
    }

    // What a generation run reports to: the task pane, the Copilot status feed,
    // or a relay of both.
    public interface IProgressLogger
    {
        void Log(string message, LogLevel level = LogLevel.Info);
        void SetProgress(int current, int total, string label);
        void SetStatus(string status);
        void Clear();
        /// <summary>
        /// Callers reporting a non-fatal failure must pass false explicitly, because isFatalError
        /// defaults to true.
        /// </summary>
        void SetGenerationComplete(bool success, string summary, bool isFatalError = true);
    }
}
