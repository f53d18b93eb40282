/*
 * Builds a dark WinForms pane laid out as a five-row table: a header with a status line, three
 * action buttons, a progress area, a colored read-only log, and a result summary that starts
 * hidden. Clicks on Generate and Settings are passed outward as events, while the Clear button is
 * handled inside the control. Every public method checks InvokeRequired and, when called off the
 * UI thread, re-posts itself with BeginInvoke and returns, so all control changes happen on the UI
 * thread. Callers of the result display must call SetGenerationComplete before SetResultDetails,
 * because the former overwrites and blanks the labels the latter fills.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace DrariLia.UI
{
    /// <summary>
    /// All child controls are created once in InitializeUI and kept in these fields; later calls
    /// only change their text, colors, values and visibility, never rebuild them.
    /// </summary>
    public class TaskPaneControl : UserControl, IProgressLogger
    {
        // UI Controls
        private RichTextBox _logBox;
        private ProgressBar _progressBar;
        private Label _statusLabel;
        private Label _progressLabel;
        private Panel _headerPanel;
        private Panel _actionPanel;
        private Button _generateBtn;
        private Button _settingsBtn;
        private Button _clearLogBtn;
        private Panel _resultPanel;
        private Label _resultLabel;
        private Label _confidenceLabel;
        private Label _viewCountLabel;
        private Label _correctionLabel;

        /// <summary>
        /// Raised from the Generate button's click handler with this control as sender and empty
        /// args; the null-conditional call means a click with no subscribers does nothing.
        /// </summary>
        public event EventHandler GenerateClicked;
        public event EventHandler SettingsClicked;

        /// <summary>
        /// The whole control tree is built here, synchronously, so every field is set before any
        /// logging method can run.
        /// </summary>
        public TaskPaneControl()
        {
            InitializeUI();
        }

        private void InitializeUI()
        {
            this.BackColor = Color.FromArgb(37, 37, 38); // Dark modern background
            this.Dock = DockStyle.Fill;
            this.Padding = new Padding(0);

            var mainPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 5,
                ColumnCount = 1,
                BackColor = Color.FromArgb(37, 37, 38),
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            // The three top rows are fixed at 50, 45 and 40 px, the bottom row at 90 px, and the
            // log row takes whatever is left; in a 600 px tall pane the log gets roughly
            // 600-50-45-40-90 = 375 px.
            mainPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            mainPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
            mainPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            mainPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            mainPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 90));
            mainPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // Header
            _headerPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(0, 122, 204),
                Padding = new Padding(10, 8, 10, 8)
            };
            var headerLabel = new Label
            {
                Text = "GarteVel Draw AI",
                Font = new Font("Segoe UI Semibold", 12, FontStyle.Bold),
                ForeColor = Color.White,
                Dock = DockStyle.Top,
                AutoSize = true
            };
            _statusLabel = new Label
            {
                Text = "Ready",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(200, 220, 255),
                Dock = DockStyle.Bottom,
                AutoSize = true
            };
            // Inside the 50 px header the status text docks to the bottom and the title to the
            // top.
            _headerPanel.Controls.Add(_statusLabel);
            _headerPanel.Controls.Add(headerLabel);
            mainPanel.Controls.Add(_headerPanel, 0, 0);

            // Action buttons
            _actionPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(45, 45, 48),
                Padding = new Padding(8, 6, 8, 6)
            };

            // The buttons use absolute Locations rather than docking: x = 8, 145 and 227 with
            // widths 130, 75 and 50 leave a 7 px gap after each (8+130=138, then 145; 145+75=220,
            // then 227).
            _generateBtn = new Button
            {
                Text = "Generate Drawing",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(0, 122, 204),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Size = new Size(130, 30),
                Location = new Point(8, 6),
                Cursor = Cursors.Hand
            };
            _generateBtn.FlatAppearance.BorderSize = 0;
            _generateBtn.Click += (s, e) => GenerateClicked?.Invoke(this, EventArgs.Empty);

            _settingsBtn = new Button
            {
                Text = "Settings",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(62, 62, 66),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9),
                Size = new Size(75, 30),
                Location = new Point(145, 6),
                Cursor = Cursors.Hand
            };
            _settingsBtn.FlatAppearance.BorderSize = 1;
            _settingsBtn.FlatAppearance.BorderColor = Color.FromArgb(80, 80, 84);
            _settingsBtn.Click += (s, e) => SettingsClicked?.Invoke(this, EventArgs.Empty);

            _clearLogBtn = new Button
            {
                Text = "Clear",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(62, 62, 66),
                ForeColor = Color.FromArgb(180, 180, 180),
                Font = new Font("Segoe UI", 8),
                Size = new Size(50, 30),
                Location = new Point(227, 6),
                Cursor = Cursors.Hand
            };
            _clearLogBtn.FlatAppearance.BorderSize = 1;
            _clearLogBtn.FlatAppearance.BorderColor = Color.FromArgb(80, 80, 84);
            // Clear resets the pane's own state directly instead of raising an event, so no
            // subscriber is involved.
            _clearLogBtn.Click += (s, e) => Clear();

            _actionPanel.Controls.AddRange(new Control[] { _generateBtn, _settingsBtn, _clearLogBtn });
            mainPanel.Controls.Add(_actionPanel, 0, 1);

            // Progress
            var progressPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(37, 37, 38),
                Padding = new Padding(8, 4, 8, 4)
            };

            _progressLabel = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 8),
                ForeColor = Color.FromArgb(180, 180, 180),
                Dock = DockStyle.Top,
                Height = 16
            };
            // Hidden at first; SetProgress and SetGenerating(true) show it, and Clear and
            // SetGenerationComplete hide it again.
            _progressBar = new ProgressBar
            {
                Dock = DockStyle.Bottom,
                Height = 14,
                Style = ProgressBarStyle.Continuous,
                Visible = false
            };

            progressPanel.Controls.Add(_progressBar);
            progressPanel.Controls.Add(_progressLabel);
            mainPanel.Controls.Add(progressPanel, 0, 2);

            // Log
            _logBox = new RichTextBox
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(30, 30, 30),
                ForeColor = Color.FromArgb(212, 212, 212),
                Font = new Font("Consolas", 8.5f),
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                ScrollBars = RichTextBoxScrollBars.Vertical,
                Margin = new Padding(0)
            };
            mainPanel.Controls.Add(_logBox, 0, 3);

            // Result Panel
            _resultPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(45, 45, 48),
                Padding = new Padding(10, 6, 10, 6),
                Visible = false
            };

            // The four result labels sit at fixed y offsets of 6, 26, 44 and 62, which fit inside
            // the 90 px bottom row.
            _resultLabel = new Label
            {
                Text = "Generation Complete",
                Font = new Font("Segoe UI Semibold", 9, FontStyle.Bold),
                ForeColor = Color.FromArgb(78, 201, 176),
                Location = new Point(10, 6),
                AutoSize = true
            };
            _confidenceLabel = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(180, 180, 180),
                Location = new Point(10, 26),
                AutoSize = true
            };
            _viewCountLabel = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(180, 180, 180),
                Location = new Point(10, 44),
                AutoSize = true
            };
            _correctionLabel = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(180, 180, 180),
                Location = new Point(10, 62),
                AutoSize = true
            };

            _resultPanel.Controls.AddRange(new Control[] { _resultLabel, _confidenceLabel, _viewCountLabel, _correctionLabel });
            mainPanel.Controls.Add(_resultPanel, 0, 4);

            this.Controls.Add(mainPanel);
        }

        // === IProgressLogger Implementation ===

        public void Log(string message, LogLevel level = LogLevel.Info)
        {
            // Off the UI thread the call is queued with BeginInvoke and returns at once, so the
            // line appears later and the caller does not wait for it.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => Log(message, level)));
                return;
            }

            string timestamp = DateTime.Now.ToString("HH:mm:ss");
            string prefix;
            Color color;

            // Info and any level not listed here fall through to the default, which gives the
            // light-gray [INFO] prefix.
            switch (level)
            {
                case LogLevel.Success:
                    prefix = "[OK]";
                    color = Color.FromArgb(78, 201, 176);
                    break;
                case LogLevel.Warning:
                    prefix = "[WARN]";
                    color = Color.FromArgb(206, 145, 52);
                    break;
                case LogLevel.Error:
                    prefix = "[ERR]";
                    color = Color.FromArgb(244, 71, 71);
                    break;
                case LogLevel.Progress:
                    prefix = "[...]";
                    color = Color.FromArgb(86, 156, 214);
                    break;
                default:
                    prefix = "[INFO]";
                    color = Color.FromArgb(212, 212, 212);
                    break;
            }

            // Placing an empty selection at the end makes each SelectionColor apply to the text
            // appended next, so the timestamp is written in dim gray and the prefix and message in
            // the level's color, giving a line such as "14:05:09 [WARN] message".
            _logBox.SelectionStart = _logBox.TextLength;
            _logBox.SelectionLength = 0;
            _logBox.SelectionColor = Color.FromArgb(100, 100, 100);
            _logBox.AppendText(timestamp + " ");
            _logBox.SelectionColor = color;
            _logBox.AppendText(prefix + " " + message + "\n");
            // Moves the view to the newest line after each append.
            _logBox.ScrollToCaret();
        }

        public void SetProgress(int current, int total, string label)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => SetProgress(current, total, label)));
                return;
            }

            // Maximum is set before Value, and Value is clamped to total, so a call like (7, 5)
            // fills the bar instead of exceeding Maximum. Only the upper bound is clamped, so
            // current and total are expected to be non-negative.
            _progressBar.Visible = true;
            _progressBar.Maximum = total;
            _progressBar.Value = Math.Min(current, total);
            // The label shows the raw numbers, so the clamped (7, 5) case still reads "(7/5)".
            _progressLabel.Text = $"{label} ({current}/{total})";
        }

        public void SetStatus(string status)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => SetStatus(status)));
                return;
            }
            // This updates the status line in the header, not the progress label.
            _statusLabel.Text = status;
        }

        public void Clear()
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(Clear));
                return;
            }

            // Clearing returns the pane to its starting look: an empty log, hidden progress and
            // result areas, and the status "Ready". The nested SetStatus runs directly because
            // this code is already on the UI thread.
            _logBox.Clear();
            _progressBar.Visible = false;
            _progressBar.Value = 0;
            _progressLabel.Text = "";
            _resultPanel.Visible = false;
            SetStatus("Ready");
        }

        /// <summary>
        /// There are three outcomes. Success with releaseReady shows a green "Generation Complete",
        /// success without it shows an amber "Review Required", and failure shows a red "Failed".
        /// releaseReady is ignored on failure.
        /// </summary>
        public void SetGenerationComplete(bool success, string summary, bool releaseReady = true)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => SetGenerationComplete(success, summary, releaseReady)));
                return;
            }

            // Hides the progress bar and shows the result panel, so the summary takes the place of
            // the progress display.
            _progressBar.Visible = false;
            _progressLabel.Text = "";
            _resultPanel.Visible = true;

            if (success)
            {
                if (releaseReady)
                {
                    _resultLabel.Text = "Generation Complete";
                    _resultLabel.ForeColor = Color.FromArgb(78, 201, 176);
                    SetStatus("Done - Drawing ready");
                }
                else
                {
                    _resultLabel.Text = "Generated - Review Required";
                    _resultLabel.ForeColor = Color.FromArgb(255, 193, 7);
                    SetStatus("Not release-ready");
                }
            }
            else
            {
                _resultLabel.Text = "Generation Failed";
                _resultLabel.ForeColor = Color.FromArgb(244, 71, 71);
                SetStatus("Failed");
            }

            // The summary goes into the confidence label, and the other two labels are blanked so
            // details from an earlier run do not linger. A later SetResultDetails call replaces
            // the summary.
            _confidenceLabel.Text = summary;
            _viewCountLabel.Text = "";
            _correctionLabel.Text = "";
        }

        /// <summary>
        /// This method never changes the result panel's visibility, so its text is only seen after
        /// SetGenerationComplete has shown the panel.
        /// </summary>
        public void SetResultDetails(double confidence, int viewCount, int dimCount, int corrections, int humanReview)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => SetResultDetails(confidence, viewCount, dimCount, corrections, humanReview)));
                return;
            }

            // The P0 format shows a fraction as a whole percentage: 0.874 appears as about 87
            // percent, with spacing and symbol set by the current culture.
            _confidenceLabel.Text = $"Confidence: {confidence:P0}";
            _viewCountLabel.Text = $"Views: {viewCount}  |  Dimensions: {dimCount}";

            // A corrections count of zero or less reads as "No corrections needed". The review
            // part is appended only when humanReview is positive, so (0, 2) gives "No corrections
            // needed  |  Needs review: 2" and (3, 0) gives "Auto-corrections: 3".
            string corrStr = corrections > 0 ? $"Auto-corrections: {corrections}" : "No corrections needed";
            if (humanReview > 0) corrStr += $"  |  Needs review: {humanReview}";
            _correctionLabel.Text = corrStr;
        }

        public void SetGenerating(bool generating)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => SetGenerating(generating)));
                return;
            }

            // A disabled button raises no Click, so GenerateClicked cannot fire again until
            // SetGenerating(false) re-enables it.
            _generateBtn.Enabled = !generating;
            _generateBtn.Text = generating ? "Generating..." : "Generate Drawing";

            // Only the start of a run resets the progress display and hides the results.
            // SetGenerating(false) changes just the button, so a completion view already shown by
            // SetGenerationComplete stays visible.
            if (generating)
            {
                _progressBar.Value = 0;
                _progressBar.Visible = true;
                _progressLabel.Text = "Starting...";
                _resultPanel.Visible = false;
            }
        }
    }
}
