using System;
using System.IO;

namespace DrariLia.Core
{
    /// <summary>
    /// Session diagnostics file for the plugin.
    ///
    ///   - a file is opened AT THE START of every run and written line by line
    ///   - the path is `%UserProfile%\Documents\GarteVel_DrawAI\logs\`
    ///   - every line is timestamped
    ///   - a write failure (disk gone, profile read-only, file locked) is
    ///     SILENTLY swallowed: a logging failure must never take the add-in
    ///     down.
    /// </summary>
    public static class PluginLog
    {
        /// <summary>
        /// A single lock guards the path and both flags, and every public entry point takes it.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>Full path to the current session's log file, or null.</summary>
        public static string LogPath
        {
            get { lock (_lock) { return _logPath; } }
        }
        private static string _logPath;
        private static bool _disabled;
        private static bool _opening;

        /// <summary>Keep at most this many plugin_*.txt files. Oldest are pruned.</summary>
        private const int KEEP_LOGS = 20;

        /// <summary>
        /// Open a brand-new log file for this run, named by the model, so
        /// every run is self-contained and easy to map back to its model.
        /// </summary>
        public static void StartRun(string modelName)
        {
            lock (_lock)
            {
                // A failed write earlier in the session is forgiven here, and a fresh file is
                // opened even if one is already in use.
                _disabled = false;
                OpenLogFile(modelName);
            }
        }

        public static void WriteLine(string message)
        {
            lock (_lock)
            {
                // Once disabled, nothing is written until the next StartRun.
                if (_disabled) return;
                // Safety net: any code path that forgot to call StartRun
                // still gets a log rather than a crash or silence.
                if (_logPath == null) { OpenLogFile(null); if (_logPath == null) return; }
                try
                {
                    File.AppendAllText(_logPath,
                        $"{DateTime.Now:HH:mm:ss.fff}  {message}{Environment.NewLine}",
                        System.Text.Encoding.UTF8);
                }
                catch
                {
                    // Silent by design — see class doc.
                    _disabled = true;
                }
            }
        }

        /// <summary>
        /// Visually distinct section header, so the log reads as a set of
        /// clearly delineated chunks instead of one long scroll.
        /// </summary>
        public static void Section(string title)
        {
            // This pads the header to about 65 characters: a 10-character title gets 50 '=', and
            // titles of 57 or more characters get 3.
            var rule = new string('=', Math.Max(3, 60 - (title ?? "").Length));
            // A blank line separates each section from the previous output.
            WriteLine("");
            WriteLine("=== " + title + " " + rule);
        }

        /// <summary>
        /// Write a one-block run summary at the very end of a generation, so
        /// the file's LAST lines are always the headline a developer scans
        /// first when something looks off.
        /// </summary>
        public static void EndRun(string summary = null)
        {
            // A null or empty summary writes nothing, not even the divider.
            if (string.IsNullOrEmpty(summary)) return;
            WriteLine(new string('-', 78));
            WriteLine(summary);
        }

        /// <summary>
        /// Open a brand-new log file for this generation run, named
        /// plugin_&lt;timestamp&gt;_&lt;model&gt;.txt.
        /// </summary>
        private static void OpenLogFile(string modelName)
        {
            // Guard against re-entrancy while the file is being opened.
            if (_opening) return;
            // Monitor locks are reentrant, so the same thread could re-enter through the lock;
            // this flag is what stops that.
            _opening = true;
            try
            {
                var doc = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (string.IsNullOrEmpty(doc))
                {
                    // Without a Documents folder, logging stays off until the next StartRun.
                    _disabled = true;
                    return;
                }

                var dir = Path.Combine(doc, "GarteVel_DrawAI", "logs");
                Directory.CreateDirectory(dir);
                // Pruning runs before the new file is created, so up to KEEP_LOGS + 1 files can
                // exist afterwards.
                PruneOldLogs(dir);

                // The name has one-second resolution, so two runs of the same model within one
                // second share a name and WriteAllText overwrites the first file.
                var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                var safeModel = SanitiseForFileName(modelName);
                var fileName = $"plugin_{stamp}" + (safeModel.Length == 0 ? "" : "_" + safeModel) + ".txt";
                var path = Path.Combine(dir, fileName);

                File.WriteAllText(path,
                    "GarteVel DrawAI — plugin diagnostics"       + Environment.NewLine
                  + $"Run started : {DateTime.Now:yyyy-MM-dd HH:mm:ss}" + Environment.NewLine
                  + $"Model       : " + (string.IsNullOrEmpty(modelName) ? "(not started yet)" : modelName) + Environment.NewLine
                  + $"Plugin DLL  : " + AssemblyBuildStamp()       + Environment.NewLine
                  + new string('-', 78) + Environment.NewLine,
                    System.Text.Encoding.UTF8);
                // The path changes only once the header is on disk. If opening fails, logging is
                // disabled and the old path is kept.
                _logPath = path;
            }
            catch
            {
                _disabled = true;
            }
            finally
            {
                _opening = false;
            }
        }

        /// <summary>
        /// Delete the oldest plugin_*.txt files so that at most KEEP_LOGS
        /// remain. A failure deleting one file is skipped — the same
        /// best-effort, never-throws philosophy as the writer itself.
        /// </summary>
        private static void PruneOldLogs(string dir)
        {
            try
            {
                var files = new System.IO.DirectoryInfo(dir).GetFiles("plugin_*.txt");
                if (files.Length <= KEEP_LOGS) return;
                // Files are sorted newest first, so indexes from KEEP_LOGS onward are the oldest.
                Array.Sort(files, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                for (int i = KEEP_LOGS; i < files.Length; i++)
                {
                    try { files[i].Delete(); } catch { }
                }
            }
            catch { }
        }

        private static string SanitiseForFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "";
            try
            {
                var sb = new System.Text.StringBuilder();
                // Any folder and extension are dropped, so "Bracket 01.SLDDRW" becomes
                // "Bracket_01".
                var baseName = Path.GetFileNameWithoutExtension(name);
                foreach (var ch in baseName)
                {
                    sb.Append(char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' ? ch : '_');
                    // The model part of the file name is capped at 40 characters.
                    if (sb.Length >= 40) break;
                }
                return sb.ToString();
            }
            catch { return ""; }
        }

        /// <summary>
        /// File's last-write timestamp = the build time. Lets a log reader
        /// tell at a glance whether the DLL that produced this log is the
        /// build they think is loaded.
        /// </summary>
        private static string AssemblyBuildStamp()
        {
            try
            {
                var path = typeof(PluginLog).Assembly.Location;
                // Location is empty for an assembly loaded from bytes.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return "(location unavailable)";
                return Path.GetFileName(path) + " built " + File.GetLastWriteTime(path).ToString("yyyy-MM-dd HH:mm:ss");
            }
            catch { return "(unknown)"; }
        }
    }
}
