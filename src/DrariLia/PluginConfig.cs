using System;
using System.IO;
using Newtonsoft.Json;

namespace DrariLia
{
    /// <summary>User settings (API key + prefs).</summary>
    public class PluginConfig
    {
        public string ApiBaseUrl { get; set; } = "https://api.drawservice.example";
        public string ApiKey { get; set; } = "";
        public string CompanyId { get; set; } = "";

        // ---- Desktop sign-in session ----
        public string SignedInEmail { get; set; } = "";
        /// <summary>
        /// Kept as text and not parsed or checked in this class.
        /// </summary>
        public string TokenExpiresAt { get; set; } = "";  // ISO
        public string DesktopVersion { get; set; } = "";

        /// <summary>
        /// This is computed from other fields, so it is kept out of config.json and never read back
        /// from it.
        /// </summary>
        [JsonIgnore]
        public bool IsDesktopSession => !string.IsNullOrEmpty(SignedInEmail)
                                     && !string.IsNullOrEmpty(ApiKey)
                                     && !ApiKey.StartsWith("mdi_", StringComparison.Ordinal);

        public DrawingPreferences Preferences { get; set; } = new DrawingPreferences();

        /// <summary>
        /// Per-user AppData, so each Windows user has a separate config.
        /// </summary>
        private static readonly string ConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DrariLia", "config.json");

        public static PluginConfig Load()
        {
            try
            {
                if (File.Exists(ConfigPath))
                    return JsonConvert.DeserializeObject<PluginConfig>(File.ReadAllText(ConfigPath)) ?? new PluginConfig();
            }
            catch { }
            // A missing, unreadable or malformed file gives default settings instead of an
            // exception.
            return new PluginConfig();
        }

        public void Save()
        {
            // WriteAllText fails if the folder is absent, so the folder is created first. This is
            // a no-op when it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            var json = JsonConvert.SerializeObject(this, Formatting.Indented);
            // The whole file is overwritten with the current state of this object.
            File.WriteAllText(ConfigPath, json);
        }

        /// <summary>Sheet size to use: taken from the chosen template's file name when
        ///  recognisable, otherwise the preferred sheet size, otherwise A3.</summary>
        public string EffectiveSheetSize()
        {
            // 1) A specific template was picked — derive sheet size from that file name.
            var fromTemplate = SheetSizeFromTemplateName(Preferences?.DrawingTemplate);
            // A recognisable template name always wins, even over a SheetSize the user set
            // explicitly.
            if (!string.IsNullOrEmpty(fromTemplate)) return fromTemplate;

            // 2) Caller override, 3) default A3.
            if (!string.IsNullOrWhiteSpace(Preferences?.SheetSize)) return Preferences.SheetSize;
            // Reached only when Preferences is null or SheetSize is blank.
            return "A3";
        }

        /// <summary>Parse a template file name into its sheet size token
        ///  (ANSI_A/B/C/D or A0..A4). Returns null when unrecognised.
        ///
        ///  ANSI and ISO sizes differ:
        ///    ANSI A (Letter)  = 8.5 x 11    ANSI B (Tabloid)  = 11  x 17
        ///    ANSI C           = 17  x 22    ANSI D            = 22  x 34
        ///    A4               = 210 x 297   A3                = 297 x 420
        ///    A2               = 420 x 594   A1                = 594 x 841   A0 = 841 x 1189</summary>
        public static string SheetSizeFromTemplateName(string templatePath)
        {
            // Null, empty or whitespace input returns null rather than throwing, and
            // EffectiveSheetSize relies on that.
            if (string.IsNullOrWhiteSpace(templatePath)) return null;
            string name;
            // Any exception from parsing the path yields null, so the caller falls back to the
            // preferred sheet size.
            try { name = Path.GetFileNameWithoutExtension(templatePath); }
            catch { return null; }
            if (string.IsNullOrEmpty(name)) return null;
            // Upper-casing with an invariant culture plus the ordinal search lets
            // "bracket_a3.slddrt" match "A3" on any system locale.
            var upper = name.ToUpperInvariant();
            // Check longest tokens first so "ANSI_" doesn't get its "A"-suffix grabbed.
            foreach (var token in new[] { "ANSI_A", "ANSI_B", "ANSI_C", "ANSI_D", "A0", "A1", "A2", "A3", "A4" })
            {
                // Only the first occurrence is tested. For example, "PLATE_A40" contains "A4"
                // followed by the digit '0', so it is rejected; no other token matches, so the
                // result is null.
                if (upper.IndexOf(token, StringComparison.Ordinal) >= 0)
                {
                    int after = upper.IndexOf(token, StringComparison.Ordinal) + token.Length;
                    // Reject "A4" matching inside "A40" by requiring end of name or a non-digit after.
                    if (after >= upper.Length || !char.IsDigit(upper[after])) return token;
                }
            }
            return null;
        }
    }

    /// <summary>Drawing presets.</summary>
    public class DrawingPreferences
    {
        public string SheetSize { get; set; } = "A3";
        public string Standard { get; set; } = "ASME";
        public string Scale { get; set; } = "auto";
        /// <summary>auto | third | first — drawing projection method.</summary>
        public string ProjectionAngle { get; set; } = "auto";
        /// <summary>Deviation letter applied when a feature has no explicit
        /// tolerance: "h" fit, "m" medium default.</summary>
        public string ToleranceClass { get; set; } = "m";
        /// <summary>How tolerances are dimensioned: "direct" = symmetric hole diameters →
        /// Ø36.6 (as drawn); "basic" = basic size + each hole's own signed limits →
        /// Ø36.5 +0.1/+0.1 (engineering callout).</summary>
        public string DimensionStyle { get; set; } = "direct";
        public bool IncludeSectionView { get; set; } = false;
        public bool AutoDimension { get; set; } = true;
        public bool AutoCenterlines { get; set; } = true;
        public string Units { get; set; } = "mm";
        public string DrawingTemplate { get; set; } = "";
        public string HoleTableTemplate { get; set; } = "";
        public string WeldmentBomTemplate { get; set; } = "";
        public bool ShowHiddenLines { get; set; } = false;
        public bool IncludeIsometric { get; set; } = true;
        public bool IncludeHoleTable { get; set; } = true;
        public bool IncludeCutList { get; set; } = false;
        public string WeldmentTemplate { get; set; } = "";
        public string EdgeTreatment { get; set; } = "";
        public string SurfaceFinish { get; set; } = "";
        public string TemplateName { get; set; } = "";
        public string DrawnBy { get; set; } = "";
        public string CheckedBy { get; set; } = "";
        public string Revision { get; set; } = "";
        public string DrawingNumber { get; set; } = "";

        // --- Standards & knowledge preferences ---
        public string StandardsFilePath { get; set; } = "";
        public string ActivePreset { get; set; } = "Manufacturing"; // Manufacturing | DesignReview | ClientSubmission
        /// <summary>
        /// The presets set 3 for Manufacturing, 2 for ClientSubmission and 1 for DesignReview.
        /// </summary>
        public int ReviewStrictness { get; set; } = 2;              // 1..3
        public bool ProductionDrawing { get; set; } = false;
        public string GeneralToleranceNote { get; set; } = "";      // free-text title block note
        public string GeometricalToleranceNote { get; set; } = "";
        public string DefaultThreadClass { get; set; } = "";        // 6H | 6g | h | ...
        public bool AlwaysRegeneratePlan { get; set; } = false;
        public bool VerifyAfterGenerate { get; set; } = false;
        public string KnowledgeBase { get; set; } = "";
    }

    /// <summary>Preference bundles applied when the user picks a standards preset.</summary>
    public static class PreferencesPresets
    {
        /// <summary>
        /// Only the fields listed here are overwritten. Scale, Units, templates and title-block
        /// fields keep their values.
        /// </summary>
        public static void ApplyManufacturing(DrawingPreferences prefs)
        {
            prefs.ActivePreset = "Manufacturing";
            prefs.AutoDimension = true;
            prefs.AutoCenterlines = true;
            prefs.IncludeIsometric = true;
            prefs.ShowHiddenLines = false;
            prefs.ToleranceClass = "m";
            prefs.DimensionStyle = "direct";
            prefs.EdgeTreatment = "all";
            prefs.SurfaceFinish = "all";
            prefs.ReviewStrictness = 3;
            prefs.ProductionDrawing = true;
        }

        public static void ApplyDesignReview(DrawingPreferences prefs)
        {
            prefs.ActivePreset = "DesignReview";
            prefs.AutoDimension = true;
            prefs.AutoCenterlines = true;
            prefs.IncludeIsometric = true;
            prefs.ShowHiddenLines = false;
            prefs.ToleranceClass = "none";
            prefs.DimensionStyle = "key_only";
            prefs.EdgeTreatment = "";
            prefs.SurfaceFinish = "";
            prefs.ReviewStrictness = 1;
            prefs.ProductionDrawing = false;
        }

        /// <summary>
        /// This matches Manufacturing except for ActivePreset and ReviewStrictness, which is 2
        /// rather than 3.
        /// </summary>
        public static void ApplyClientSubmission(DrawingPreferences prefs)
        {
            prefs.ActivePreset = "ClientSubmission";
            prefs.AutoDimension = true;
            prefs.AutoCenterlines = true;
            prefs.IncludeIsometric = true;
            prefs.ShowHiddenLines = false;
            prefs.ToleranceClass = "m";
            prefs.DimensionStyle = "direct";
            prefs.EdgeTreatment = "all";
            prefs.SurfaceFinish = "all";
            prefs.ReviewStrictness = 2;
            prefs.ProductionDrawing = true;
        }

        public static void ApplyPreset(DrawingPreferences prefs, string presetName)
        {
            // Matching ignores case. A null or unknown name matches no case and leaves prefs
            // unchanged.
            switch (presetName?.ToLowerInvariant())
            {
                case "manufacturing": ApplyManufacturing(prefs); break;
                case "designreview":
                case "design_review": ApplyDesignReview(prefs); break;
                case "clientsubmission":
                case "client_submission": ApplyClientSubmission(prefs); break;
            }
        }
    }
}
