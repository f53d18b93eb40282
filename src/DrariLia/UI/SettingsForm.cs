/*
 * Builds a fixed-size settings dialog in code with absolute coordinates, fills it from the stored
 * plugin configuration, then fills the knowledge-base list asynchronously from the cloud service.
 * Save loads the stored config again and builds a new config from the controls. It carries over
 * the session identity and the preference fields this form does not edit, then saves and closes.
 * Test Connection passes the unsaved URL and key to the cloud service before testing. The layout
 * helpers share one vertical cursor, passed by ref, to stack rows.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DrariLia.Services;

namespace DrariLia.UI
{
    /// <summary>
    /// Plugin settings form with connection settings and drawing preferences.
    /// </summary>
    public class SettingsForm : Form
    {
        /// <summary>
        /// Used only for the knowledge-base fetch and the connection test; the test passes it the
        /// unsaved URL and key through UpdateConfig whether or not the user later saves.
        /// </summary>
        private readonly CloudService _cloudService;

        // Connection fields
        private TextBox _apiUrlTextBox;
        private TextBox _apiKeyTextBox;
        private Label _accountLabel;
        private TextBox _companyIdTextBox;

        // Drawing preference fields
        private ComboBox _sheetSizeCombo;
        private ComboBox _standardCombo;
        private ComboBox _projectionCombo;
        private ComboBox _toleranceClassCombo;
        private ComboBox _dimensionStyleCombo;
        private ComboBox _unitsCombo;
        private ComboBox _knowledgeBaseCombo;
        private TextBox _edgeTreatmentTextBox;
        private TextBox _surfaceFinishTextBox;
        private TextBox _generalToleranceNoteTextBox;
        private TextBox _geometricalToleranceNoteTextBox;
        private TextBox _defaultThreadClassTextBox;
        private TextBox _templateNameTextBox;
        private TextBox _drawnByTextBox;
        private TextBox _checkedByTextBox;
        private TextBox _revisionTextBox;
        private TextBox _drawingNumberTextBox;
        private CheckBox _isometricCheck;
        private CheckBox _sectionViewCheck;
        private CheckBox _holeTableCheck;
        private CheckBox _hiddenLinesCheck;
        private CheckBox _autoDimCheck;
        private CheckBox _autoCenterlinesCheck;
        private CheckBox _productionDrawingCheck;
        private CheckBox _alwaysRegeneratePlanCheck;
        private CheckBox _includeCutListCheck;
        private TextBox _templatePathTextBox;
        private TextBox _weldmentTemplatePathTextBox;
        private TextBox _holeTablePathTextBox;

        // Buttons
        private Button _testConnectionBtn;
        private Button _saveBtn;
        private Button _cancelBtn;
        private Label _statusLabel;

        /// <summary>
        /// InitializeComponent has to run before LoadSettings, because LoadSettings writes into the
        /// controls that InitializeComponent creates.
        /// </summary>
        public SettingsForm(CloudService cloudService)
        {
            _cloudService = cloudService;
            InitializeComponent();
            LoadSettings();
        }

        /// <summary>
        /// Places every control by hand: y is a running cursor that each plain row moves down by 35
        /// px, and section labels and checkboxes move it down by 28 px through ref. Labels sit at x
        /// 20 with width 130, and inputs start at x 160. For example, the Account row lands at y 48
        /// (20 + 28) and API URL lands at 83. Inserting a row means adding its own y step, or the
        /// rows below overlap.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "GarteVel Draw AI - Settings";
            this.Size = new Size(500, 820);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.AutoScroll = true;

            int y = 20;
            int labelX = 20;
            int inputX = 160;
            int inputWidth = 300;

            // === Cloud Connection ===
            AddSectionLabel("Cloud Connection", labelX, ref y);

            AddLabel("Account:", labelX, y);
            _accountLabel = new Label
            {
                Location = new Point(inputX, y + 3),
                Size = new Size(inputWidth, 20),
                Text = "Not signed in — open GarteVel Design Copilot and sign in.",
                AutoEllipsis = true
            };
            this.Controls.Add(_accountLabel);
            y += 35;

            AddLabel("API URL:", labelX, y);
            _apiUrlTextBox = AddTextBox(inputX, y, inputWidth);
            y += 35;

            AddLabel("API Key:", labelX, y);
            _apiKeyTextBox = AddTextBox(inputX, y, inputWidth);
            _apiKeyTextBox.PasswordChar = '•';
            y += 35;

            AddLabel("Company ID:", labelX, y);
            _companyIdTextBox = AddTextBox(inputX, y, inputWidth);
            y += 35;

            _testConnectionBtn = new Button
            {
                Text = "Test Connection",
                Location = new Point(inputX, y),
                Size = new Size(120, 28)
            };
            _testConnectionBtn.Click += TestConnection_Click;
            this.Controls.Add(_testConnectionBtn);

            _statusLabel = new Label
            {
                Location = new Point(inputX + 130, y + 5),
                Size = new Size(200, 20),
                ForeColor = Color.Gray,
                Text = ""
            };
            this.Controls.Add(_statusLabel);
            y += 45;

            // === Drawing Preferences ===
            AddSectionLabel("Drawing Preferences", labelX, ref y);

            AddLabel("Sheet Size:", labelX, y);
            _sheetSizeCombo = new ComboBox
            {
                Location = new Point(inputX, y),
                Size = new Size(150, 25),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            _sheetSizeCombo.Items.AddRange(new object[] { "A4", "A3", "A2", "A1", "A0", "ANSI_A", "ANSI_B", "ANSI_C", "ANSI_D" });
            this.Controls.Add(_sheetSizeCombo);
            y += 35;

            AddLabel("Standard:", labelX, y);
            _standardCombo = new ComboBox
            {
                Location = new Point(inputX, y),
                Size = new Size(150, 25),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            _standardCombo.Items.AddRange(new object[] { "ASME", "ISO" });
            this.Controls.Add(_standardCombo);
            y += 35;

            AddLabel("Projection:", labelX, y);
            _projectionCombo = new ComboBox
            {
                Location = new Point(inputX, y),
                Size = new Size(150, 25),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            _projectionCombo.Items.AddRange(new object[] { "auto", "3rd-angle", "1st-angle" });
            this.Controls.Add(_projectionCombo);
            y += 35;

            AddLabel("Tolerance Class:", labelX, y);
            _toleranceClassCombo = new ComboBox
            {
                Location = new Point(inputX, y),
                Size = new Size(150, 25),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            _toleranceClassCombo.Items.AddRange(new object[] { "f", "m", "c", "v" });
            this.Controls.Add(_toleranceClassCombo);
            y += 35;

            AddLabel("Dimension Style:", labelX, y);
            _dimensionStyleCombo = new ComboBox
            {
                Location = new Point(inputX, y),
                Size = new Size(150, 25),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            _dimensionStyleCombo.Items.AddRange(new object[] { "direct", "chain", "baseline", "ordinate" });
            this.Controls.Add(_dimensionStyleCombo);
            y += 35;

            AddLabel("Units:", labelX, y);
            _unitsCombo = new ComboBox
            {
                Location = new Point(inputX, y),
                Size = new Size(150, 25),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            _unitsCombo.Items.AddRange(new object[] { "mm", "inches" });
            this.Controls.Add(_unitsCombo);
            y += 35;

            AddLabel("Edge Treatment:", labelX, y);
            _edgeTreatmentTextBox = AddTextBox(inputX, y, inputWidth);
            y += 35;

            AddLabel("Surface Finish (Ra):", labelX, y);
            _surfaceFinishTextBox = AddTextBox(inputX, y, 150);
            y += 35;

            AddLabel("General Tol. Note:", labelX, y);
            _generalToleranceNoteTextBox = AddTextBox(inputX, y, inputWidth);
            y += 35;

            AddLabel("Geometric Tol. Note:", labelX, y);
            _geometricalToleranceNoteTextBox = AddTextBox(inputX, y, inputWidth);
            y += 35;

            AddLabel("Default Thread Class:", labelX, y);
            _defaultThreadClassTextBox = AddTextBox(inputX, y, 150);
            y += 35;

            AddLabel("Template Name:", labelX, y);
            _templateNameTextBox = AddTextBox(inputX, y, inputWidth);
            y += 35;

            // === Release Metadata ===
            AddSectionLabel("Release Metadata", labelX, ref y);

            AddLabel("Drawing Number:", labelX, y);
            _drawingNumberTextBox = AddTextBox(inputX, y, inputWidth);
            y += 35;

            AddLabel("Revision:", labelX, y);
            _revisionTextBox = AddTextBox(inputX, y, 100);
            y += 35;

            AddLabel("Drawn By:", labelX, y);
            _drawnByTextBox = AddTextBox(inputX, y, inputWidth);
            y += 35;

            AddLabel("Checked By:", labelX, y);
            _checkedByTextBox = AddTextBox(inputX, y, inputWidth);
            y += 35;

            // === Knowledge Base ===
            AddSectionLabel("Knowledge Base", labelX, ref y);

            AddLabel("Knowledge Base:", labelX, y);
            _knowledgeBaseCombo = new ComboBox
            {
                Location = new Point(inputX, y),
                Size = new Size(inputWidth, 25),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            _knowledgeBaseCombo.Items.Add("(None - use defaults)");
            this.Controls.Add(_knowledgeBaseCombo);
            y += 35;

            // === Options ===
            _isometricCheck = AddCheckBox("Include isometric view", inputX, ref y);
            _sectionViewCheck = AddCheckBox("Include section view", inputX, ref y);
            _holeTableCheck = AddCheckBox("Include hole table (view with 5+ holes)", inputX, ref y);
            _hiddenLinesCheck = AddCheckBox("Show hidden lines", inputX, ref y);
            _autoDimCheck = AddCheckBox("Auto-dimension features", inputX, ref y);
            _autoCenterlinesCheck = AddCheckBox("Auto-add centerlines", inputX, ref y);
            _productionDrawingCheck = AddCheckBox("Final production drawing (tolerances, GD&&T, surface finish)", inputX, ref y);
            _alwaysRegeneratePlanCheck = AddCheckBox("Always regenerate plan (skip cache)", inputX, ref y);
            _includeCutListCheck = AddCheckBox("Weldments: include cut-list table (balloons always)", inputX, ref y);

            AddLabel("Drawing Template:", labelX, y);
            _templatePathTextBox = AddTextBox(inputX, y, inputWidth - 35);
            Button browseBtn = new Button
            {
                Text = "...",
                Location = new Point(inputX + inputWidth - 30, y),
                Size = new Size(30, 25)
            };
            browseBtn.Click += BrowseTemplate_Click;
            this.Controls.Add(browseBtn);
            y += 35;

            AddLabel("Weldment Template:", labelX, y);
            _weldmentTemplatePathTextBox = AddTextBox(inputX, y, inputWidth - 35);
            Button weldmentBrowseBtn = new Button
            {
                Text = "...",
                Location = new Point(inputX + inputWidth - 30, y),
                Size = new Size(30, 25)
            };
            weldmentBrowseBtn.Click += BrowseWeldmentTemplate_Click;
            this.Controls.Add(weldmentBrowseBtn);
            y += 35;

            AddLabel("Hole Table Template:", labelX, y);
            _holeTablePathTextBox = AddTextBox(inputX, y, inputWidth - 35);
            Button htBrowseBtn = new Button
            {
                Text = "...",
                Location = new Point(inputX + inputWidth - 30, y),
                Size = new Size(30, 25)
            };
            htBrowseBtn.Click += BrowseHoleTableTemplate_Click;
            this.Controls.Add(htBrowseBtn);
            y += 50;

            // === Buttons ===
            _saveBtn = new Button
            {
                Text = "Save",
                Location = new Point(280, y),
                Size = new Size(90, 30),
                DialogResult = DialogResult.OK
            };
            _saveBtn.Click += Save_Click;
            this.Controls.Add(_saveBtn);

            _cancelBtn = new Button
            {
                Text = "Cancel",
                Location = new Point(380, y),
                Size = new Size(90, 30),
                DialogResult = DialogResult.Cancel
            };
            this.Controls.Add(_cancelBtn);

            this.AcceptButton = _saveBtn;
            this.CancelButton = _cancelBtn;
        }

        private void LoadSettings()
        {
            var config = PluginConfig.Load();

            _apiUrlTextBox.Text = config.ApiBaseUrl;
            _apiKeyTextBox.Text = config.ApiKey;
            _companyIdTextBox.Text = config.CompanyId;

            // A desktop session shows the signed-in email and locks the API key box. Otherwise the
            // key stays editable, and the label only reports whether a key is stored.
            if (config.IsDesktopSession)
            {
                _accountLabel.Text = "Signed in as " + config.SignedInEmail
                    + " (via desktop app v" + config.DesktopVersion + ")";
                _apiKeyTextBox.ReadOnly = true;
            }
            else if (!string.IsNullOrEmpty(config.ApiKey))
            {
                _accountLabel.Text = "Company API key (machine credential)";
                _apiKeyTextBox.ReadOnly = false;
            }
            else
            {
                _accountLabel.Text = "Not signed in — open GarteVel Design Copilot and sign in.";
                _apiKeyTextBox.ReadOnly = false;
            }
            // The combos are DropDownList, so setting SelectedItem to a value that is not in their
            // items leaves them with no selection. Save then writes that field's fallback, for
            // example "A3" for sheet size.
            _sheetSizeCombo.SelectedItem = config.Preferences.SheetSize;
            _standardCombo.SelectedItem = config.Preferences.Standard;
            _projectionCombo.SelectedItem = config.Preferences.ProjectionAngle;
            _toleranceClassCombo.SelectedItem = config.Preferences.ToleranceClass;
            _dimensionStyleCombo.SelectedItem = config.Preferences.DimensionStyle;
            _unitsCombo.SelectedItem = config.Preferences.Units;
            _edgeTreatmentTextBox.Text = config.Preferences.EdgeTreatment;
            _surfaceFinishTextBox.Text = config.Preferences.SurfaceFinish;
            _generalToleranceNoteTextBox.Text = config.Preferences.GeneralToleranceNote;
            _geometricalToleranceNoteTextBox.Text = config.Preferences.GeometricalToleranceNote;
            _defaultThreadClassTextBox.Text = config.Preferences.DefaultThreadClass;
            _templateNameTextBox.Text = config.Preferences.TemplateName;
            _drawingNumberTextBox.Text = config.Preferences.DrawingNumber;
            _revisionTextBox.Text = config.Preferences.Revision;
            _drawnByTextBox.Text = config.Preferences.DrawnBy;
            _checkedByTextBox.Text = config.Preferences.CheckedBy;
            _isometricCheck.Checked = config.Preferences.IncludeIsometric;
            _sectionViewCheck.Checked = config.Preferences.IncludeSectionView;
            _holeTableCheck.Checked = config.Preferences.IncludeHoleTable;
            _hiddenLinesCheck.Checked = config.Preferences.ShowHiddenLines;
            _autoDimCheck.Checked = config.Preferences.AutoDimension;
            _autoCenterlinesCheck.Checked = config.Preferences.AutoCenterlines;
            _productionDrawingCheck.Checked = config.Preferences.ProductionDrawing;
            _alwaysRegeneratePlanCheck.Checked = config.Preferences.AlwaysRegeneratePlan;
            _includeCutListCheck.Checked = config.Preferences.IncludeCutList;
            _templatePathTextBox.Text = config.Preferences.DrawingTemplate;
            _weldmentTemplatePathTextBox.Text = config.Preferences.WeldmentTemplate;
            _holeTablePathTextBox.Text = config.Preferences.HoleTableTemplate;

            // Load knowledge bases from API
            LoadKnowledgeBases(config.Preferences.KnowledgeBase);
        }

        /// <summary>
        /// This is async void, so all failures must be handled inside; the catch below keeps a
        /// failed fetch from escaping to the UI thread.
        /// </summary>
        private async void LoadKnowledgeBases(string selectedKb)
        {
            try
            {
                var knowledgeBases = await _cloudService.GetKnowledgeBases();
                // The list is rebuilt from scratch, and the placeholder is added back so that
                // index 0 always means no knowledge base.
                _knowledgeBaseCombo.Items.Clear();
                _knowledgeBaseCombo.Items.Add("(None - use defaults)");

                // Index 0 is the placeholder, so an entry at list position i sits at combo index i
                // + 1. For example, with fetched ["A", "B"] and a stored "B", the selection
                // becomes 2. A stored name that is not found leaves 0.
                int selectedIndex = 0;
                if (knowledgeBases != null)
                {
                    for (int i = 0; i < knowledgeBases.Count; i++)
                    {
                        _knowledgeBaseCombo.Items.Add(knowledgeBases[i]);
                        // The match is an exact, case-sensitive string comparison.
                        if (knowledgeBases[i] == selectedKb)
                        {
                            selectedIndex = i + 1; // +1 for the "(None)" item
                        }
                    }
                }

                _knowledgeBaseCombo.SelectedIndex = selectedIndex;
            }
            catch
            {
                // If API fails, just add current selection if it exists
                if (!string.IsNullOrEmpty(selectedKb))
                {
                    // When the fetch itself fails, the combo still holds only the placeholder from
                    // InitializeComponent, so the stored name becomes item 1 and is selected so
                    // that Save writes it back.
                    _knowledgeBaseCombo.Items.Add(selectedKb);
                    _knowledgeBaseCombo.SelectedIndex = 1;
                }
                else
                {
                    _knowledgeBaseCombo.SelectedIndex = 0;
                }
            }
        }

        private void Save_Click(object sender, EventArgs e)
        {
            string selectedKnowledgeBase = "";
            // Index 0 (placeholder) or -1 (nothing selected) saves an empty string.
            if (_knowledgeBaseCombo.SelectedIndex > 0)
            {
                selectedKnowledgeBase = _knowledgeBaseCombo.SelectedItem?.ToString() ?? "";
            }

            // The stored config is read again so that values the form does not show survive the
            // rewrite.
            var current = PluginConfig.Load();

            // Trailing slashes are removed from the URL, so a URL ending in "/v1//" is saved
            // ending in "/v1". Each combo falls back to its own default when nothing is selected.
            // Edge treatment, surface finish, template name, drawing template and hole table path
            // are saved untrimmed, while the other text fields are trimmed.
            var config = new PluginConfig
            {
                ApiBaseUrl = _apiUrlTextBox.Text.TrimEnd('/'),
                ApiKey = _apiKeyTextBox.Text,
                CompanyId = _companyIdTextBox.Text,
                // session identity is carried over from the stored config
                SignedInEmail = current.SignedInEmail,
                TokenExpiresAt = current.TokenExpiresAt,
                DesktopVersion = current.DesktopVersion,
                Preferences = new DrawingPreferences
                {
                    SheetSize = _sheetSizeCombo.SelectedItem?.ToString() ?? "A3",
                    Standard = _standardCombo.SelectedItem?.ToString() ?? "ASME",
                    ProjectionAngle = _projectionCombo.SelectedItem?.ToString() ?? "auto",
                    ToleranceClass = _toleranceClassCombo.SelectedItem?.ToString() ?? "m",
                    DimensionStyle = _dimensionStyleCombo.SelectedItem?.ToString() ?? "direct",
                    Units = _unitsCombo.SelectedItem?.ToString() ?? "mm",
                    EdgeTreatment = _edgeTreatmentTextBox.Text,
                    SurfaceFinish = _surfaceFinishTextBox.Text,
                    GeneralToleranceNote = _generalToleranceNoteTextBox.Text.Trim(),
                    GeometricalToleranceNote = _geometricalToleranceNoteTextBox.Text.Trim(),
                    DefaultThreadClass = _defaultThreadClassTextBox.Text.Trim(),
                    TemplateName = _templateNameTextBox.Text,
                    DrawingNumber = _drawingNumberTextBox.Text.Trim(),
                    Revision = _revisionTextBox.Text.Trim(),
                    DrawnBy = _drawnByTextBox.Text.Trim(),
                    CheckedBy = _checkedByTextBox.Text.Trim(),
                    IncludeIsometric = _isometricCheck.Checked,
                    IncludeSectionView = _sectionViewCheck.Checked,
                    IncludeHoleTable = _holeTableCheck.Checked,
                    ShowHiddenLines = _hiddenLinesCheck.Checked,
                    AutoDimension = _autoDimCheck.Checked,
                    AutoCenterlines = _autoCenterlinesCheck.Checked,
                    ProductionDrawing = _productionDrawingCheck.Checked,
                    AlwaysRegeneratePlan = _alwaysRegeneratePlanCheck.Checked,
                    DrawingTemplate = _templatePathTextBox.Text,
                    HoleTableTemplate = _holeTablePathTextBox.Text,
                    WeldmentTemplate = _weldmentTemplatePathTextBox.Text.Trim(),
                    IncludeCutList = _includeCutListCheck.Checked,
                    // fields not edited on this form carry through unchanged
                    // so Save never silently blanks them
                    WeldmentBomTemplate = current.Preferences.WeldmentBomTemplate,
                    KnowledgeBase = selectedKnowledgeBase,
                    Scale = current.Preferences.Scale,
                    ActivePreset = current.Preferences.ActivePreset,
                    ReviewStrictness = current.Preferences.ReviewStrictness,
                    VerifyAfterGenerate = current.Preferences.VerifyAfterGenerate,
                    StandardsFilePath = current.Preferences.StandardsFilePath
                }
            };

            // The config is saved before Close. The Save button's DialogResult.OK is what reports
            // success to the code that showed the dialog.
            config.Save();
            this.Close();
        }

        /// <summary>
        /// Async void handler, so any failure is caught here and shown in the status label instead
        /// of escaping.
        /// </summary>
        private async void TestConnection_Click(object sender, EventArgs e)
        {
            _statusLabel.Text = "Testing...";
            _statusLabel.ForeColor = Color.Orange;

            try
            {
                // Sends the raw text boxes, without the slash trimming that Save applies, so the
                // test can use a slightly different URL from the one saved.
                _cloudService.UpdateConfig(_apiUrlTextBox.Text, _apiKeyTextBox.Text);
                bool success = await _cloudService.TestConnection();
                // A false result shows "Failed", while an exception shows its message in the catch
                // below.
                _statusLabel.Text = success ? "Connected!" : "Failed";
                _statusLabel.ForeColor = success ? Color.Green : Color.Red;
            }
            catch (Exception ex)
            {
                _statusLabel.Text = "Error: " + ex.Message;
                _statusLabel.ForeColor = Color.Red;
            }
        }

        /// <summary>
        /// The path field changes only when the dialog returns OK, so cancelling keeps the previous
        /// path. The filter lists pairs of label and pattern separated by "|".
        /// </summary>
        private void BrowseTemplate_Click(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Filter = "Drawing Templates|*.drwdot;*.slddrt|All Files|*.*";
                dialog.Title = "Select Drawing Template";

                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    _templatePathTextBox.Text = dialog.FileName;
                }
            }
        }

        /// <summary>
        /// As with the drawing template, only an OK result overwrites the path, and "All Files"
        /// lets the user pick any extension.
        /// </summary>
        private void BrowseHoleTableTemplate_Click(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Filter = "Hole Table Templates|*.sldholtbt|All Files|*.*";
                dialog.Title = "Select Hole Table Template";

                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    _holeTablePathTextBox.Text = dialog.FileName;
                }
            }
        }

        /// <summary>
        /// Picks the weldment sheet format; only an OK result replaces the path, which Save then
        /// trims.
        /// </summary>
        private void BrowseWeldmentTemplate_Click(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Filter = "Sheet Formats|*.slddrt|All Files|*.*";
                dialog.Title = "Select Weldment Sheet Format (split WELDMENT VIEW | MACHINING VIEW)";

                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    _weldmentTemplatePathTextBox.Text = dialog.FileName;
                }
            }
        }

        /// <summary>
        /// Draws a bold heading across the form's width and moves the shared cursor down by 28 px,
        /// so the next row starts below it.
        /// </summary>
        private void AddSectionLabel(string text, int x, ref int y)
        {
            var label = new Label
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(440, 20),
                Font = new Font(this.Font, FontStyle.Bold)
            };
            this.Controls.Add(label);
            y += 28;
        }

        /// <summary>
        /// The label is shifted down by 3 px so its text lines up with the input beside it. It does
        /// not move y, so the caller must add the row step itself.
        /// </summary>
        private void AddLabel(string text, int x, int y)
        {
            var label = new Label
            {
                Text = text,
                Location = new Point(x, y + 3),
                Size = new Size(130, 20)
            };
            this.Controls.Add(label);
        }

        /// <summary>
        /// Returns the box so the caller can keep it in a field; the width is set by the caller,
        /// for example 150 or 100 for short values.
        /// </summary>
        private TextBox AddTextBox(int x, int y, int width)
        {
            var textBox = new TextBox
            {
                Location = new Point(x, y),
                Size = new Size(width, 25)
            };
            this.Controls.Add(textBox);
            return textBox;
        }

        /// <summary>
        /// Each checkbox takes its own row and moves the cursor down by 28 px. Its width of 250 px
        /// is narrower than some of the longer captions.
        /// </summary>
        private CheckBox AddCheckBox(string text, int x, ref int y)
        {
            var checkBox = new CheckBox
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(250, 25)
            };
            this.Controls.Add(checkBox);
            y += 28;
            return checkBox;
        }
    }
}
