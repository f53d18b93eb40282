// Stand-in for SolidWorks Design Checker (the SWDesignChecker.SWDesignCheck add-in): checks a
// document against the rules of a standards file, or against rules taken from a reference
// document, and writes an XML report with a <Passed> or <Failed> element per check.
//
// A standards file is XML: <Standards><Check Type="..." Value="..." Description="..."/>...</Standards>
// with the types MinimumDimensions (count), ViewsInsideSheet, AnnotationsInsideSheet,
// RequiredProperty (custom property name), AllowedScales ("1:1,1:2"), MinimumTextHeight (mm) and
// Projection (first or third).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace SolidWorks.StandIn
{
    public partial class DesignCheckerImpl
    {
        private readonly SldWorksApp _app;
        private readonly List<XElement> _checks = new List<XElement>();

        public DesignCheckerImpl(SldWorksApp app)
        {
            _app = app;
        }

        public void LoadStandards(string path)
        {
            _checks.Clear();
            _checks.AddRange(XDocument.Load(path).Root?.Elements("Check") ?? Enumerable.Empty<XElement>());
        }

        // The reference document's custom properties must be present, its sheet's projection and
        // scale are the ones allowed.
        public void CreateChecksFromSWFile(string path)
        {
            _checks.Clear();
            int errors = 0;
            var reference = _app.Find(path) ?? _app.Files.Open(path, ref errors);
            if (reference == null) return;
            foreach (var name in reference.Data.Properties.TryGetValue("", out var properties) ? properties.Keys : Enumerable.Empty<string>())
                _checks.Add(new XElement("Check", new XAttribute("Type", "RequiredProperty"), new XAttribute("Value", name)));
            if (reference is DrawingDocument drawing)
            {
                var sheet = drawing.State.Sheets[0];
                _checks.Add(new XElement("Check", new XAttribute("Type", "Projection"), new XAttribute("Value", sheet.FirstAngle ? "first" : "third")));
                _checks.Add(new XElement("Check", new XAttribute("Type", "AllowedScales"), new XAttribute("Value", Scale(sheet.ScaleNum, sheet.ScaleDen))));
            }
        }

        /// <summary>Checks the document (the active one when no path is given) and writes the
        /// report; returns the number of failed checks.</summary>
        public int RunDesignCheck(string documentPath, string reportPath)
        {
            var doc = string.IsNullOrEmpty(documentPath) ? _app.Active : _app.Find(documentPath);
            if (doc == null) return -1;
            int failed = 0;
            var report = new XElement("DesignCheckReport", new XAttribute("Document", doc.Title));
            foreach (var check in _checks)
            {
                string problem = Check(doc, (string)check.Attribute("Type") ?? "", (string)check.Attribute("Value") ?? "");
                string description = (string)check.Attribute("Description") ?? (string)check.Attribute("Type");
                if (problem != null) failed++;
                report.Add(new XElement(problem == null ? "Passed" : "Failed",
                    new XAttribute("Name", (string)check.Attribute("Type") ?? ""),
                    new XAttribute("Description", problem == null ? description : description + ": " + problem)));
            }
            report.Add(new XAttribute("Checks", _checks.Count), new XAttribute("FailedCount", failed));
            using (var writer = XmlWriter.Create(reportPath, new XmlWriterSettings { Indent = true }))
                report.Save(writer);
            return failed;
        }

        private static string Scale(double num, double den) =>
            num.ToString("0.##", CultureInfo.InvariantCulture) + ":" + den.ToString("0.##", CultureInfo.InvariantCulture);

        private static double Number(string text) =>
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;

        // Why the document fails the check, or null when it passes.
        private static string Check(ModelDocBase doc, string type, string value)
        {
            var drawing = doc as DrawingDocument;
            var sheets = drawing?.State.Sheets ?? new List<SheetData>();
            switch (type)
            {
                case "RequiredProperty":
                    return doc.Data.Properties.TryGetValue("", out var p) && p.TryGetValue(value, out var v) && !string.IsNullOrWhiteSpace(v)
                        ? null : "custom property '" + value + "' is missing";
                case "MinimumDimensions":
                    int count = drawing?.AllAnnotations.Count(a => a.Kind == "dimension") ?? 0;
                    return count >= Number(value) ? null : count + " dimension(s), at least " + value + " required";
                case "ViewsInsideSheet":
                    var outside = sheets.SelectMany(s => s.Views.Select(v2 => new { s, view = drawing.View(v2.Name) }))
                        .Where(x => !Inside((double[])x.view.GetOutline(), x.s)).Select(x => x.view.Name).ToList();
                    return outside.Count == 0 ? null : "outside the sheet: " + string.Join(", ", outside);
                case "AnnotationsInsideSheet":
                    var loose = sheets.SelectMany(s => s.Annotations.Where(a => a.Kind != "table" && a.Kind != "datumorigin")
                        .Where(a => { var at = drawing.AbsolutePosition(a); return !Inside(new[] { at[0], at[1], at[0], at[1] }, s); })
                        .Select(a => a.Name)).ToList();
                    return loose.Count == 0 ? null : "outside the sheet: " + string.Join(", ", loose);
                case "AllowedScales":
                    var allowed = value.Split(',').Select(x => x.Trim()).ToList();
                    var wrong = sheets.Where(s => !allowed.Contains(Scale(s.ScaleNum, s.ScaleDen))).Select(s => s.Name + " at " + Scale(s.ScaleNum, s.ScaleDen)).ToList();
                    return wrong.Count == 0 ? null : "scale not allowed: " + string.Join(", ", wrong);
                case "MinimumTextHeight":
                    double min = Number(value) / 1000;
                    var small = drawing?.AllAnnotations.Where(a => (a.Kind == "note" || a.Kind == "dimension") && a.CharHeight < min - 1e-9).Select(a => a.Name).ToList() ?? new List<string>();
                    return small.Count == 0 ? null : "text lower than " + value + " mm: " + string.Join(", ", small);
                case "Projection":
                    bool first = value.StartsWith("first", StringComparison.OrdinalIgnoreCase) || value.StartsWith("1st", StringComparison.Ordinal);
                    var other = sheets.Where(s => s.FirstAngle != first).Select(s => s.Name).ToList();
                    return other.Count == 0 ? null : "not " + value + "-angle: " + string.Join(", ", other);
                default:
                    return "unknown check";
            }
        }

        private static bool Inside(double[] box, SheetData sheet) =>
            box != null && box[0] >= -1e-9 && box[1] >= -1e-9 && box[2] <= sheet.Width + 1e-9 && box[3] <= sheet.Height + 1e-9;
    }
}
