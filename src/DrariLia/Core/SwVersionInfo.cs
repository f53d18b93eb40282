using System;
using SolidWorks.Interop.sldworks;

namespace DrariLia.Core
{
    /// <summary>
    /// Detects the running SolidWorks version and exposes version-specific capabilities,
    /// so callers can check these flags and pick the right code path instead of
    /// hardcoding version numbers.
    /// </summary>
    public class SwVersionInfo
    {
        private readonly ISldWorks _swApp;
        private readonly int _majorVersion;
        private readonly int _minorVersion;
        private readonly int _swYear;

        public SwVersionInfo(ISldWorks swApp)
        {
            _swApp = swApp;
            try
            {
                // "32.1.0" gives major 32 and minor 1. A null app or a non-numeric part throws,
                // which leaves all three values at 0.
                string[] parts = swApp.RevisionNumber().Split('.');
                _majorVersion = parts.Length > 0 ? int.Parse(parts[0]) : 0;
                _minorVersion = parts.Length > 1 ? int.Parse(parts[1]) : 0;
                // SolidWorks major version N corresponds to calendar year N+1992
                // (e.g. SW 2024 = major 32, SW 2025 = major 33).
                _swYear = _majorVersion + 1992;
            }
            catch
            {
                _majorVersion = 0;
                _minorVersion = 0;
                // With major 0, every capability flag below is false.
                _swYear = 0;
            }
        }

        public int MajorVersion => _majorVersion;
        public int MinorVersion => _minorVersion;
        public int Year => _swYear;

        /// <summary>SolidWorks 2023 or newer (major 31+).</summary>
        public bool Is2023OrLater => _majorVersion >= 31;
        /// <summary>SolidWorks 2024 or newer (major 32+).</summary>
        public bool Is2024OrLater => _majorVersion >= 32;
        /// <summary>SolidWorks 2025 or newer (major 33+).</summary>
        public bool Is2025OrLater => _majorVersion >= 33;

        // ---------------------------------------------------------------
        // Capability flags — query these instead of hardcoding version numbers.
        // ---------------------------------------------------------------

        /// <summary>SolidWorks 2025 or newer.</summary>
        public bool SupportsImportAnnotations => Is2025OrLater;

        /// <summary>SolidWorks 2025 or newer.</summary>
        public bool SupportsInsertBomTable6 => Is2025OrLater;

        /// <summary>SolidWorks 2023 or newer.</summary>
        public bool SupportsAutoInsertCenterMarks2 => Is2023OrLater;

        /// <summary>SolidWorks 2023 or newer.</summary>
        public bool SupportsSaveAs3 => Is2023OrLater;

        /// <summary>Major version 30 or newer.</summary>
        public bool SupportsCreateSectionViewAt5 => _majorVersion >= 30;

        /// <summary>Major version 27 or newer.</summary>
        public bool SupportsUndoGrouping => _majorVersion >= 27;

        /// <summary>
        /// An undetected version prints "SolidWorks 0 (rev 0.0)".
        /// </summary>
        public override string ToString() => $"SolidWorks {_swYear} (rev {_majorVersion}.{_minorVersion})";
    }
}
