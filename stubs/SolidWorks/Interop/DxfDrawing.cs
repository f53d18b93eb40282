// Stand-in for SolidWorks: a DXF/DWG opened as a drawing (import method 1). The file's
// entities land on the sheet at its origin, so the sheet is the smallest ISO size (A4
// landscape to A0) that holds their extents; TEXT and MTEXT entities become sheet notes.
// A DWG is binary and is not read: it gives an empty A3 sheet.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SolidWorks.Interop.swconst;

namespace SolidWorks.StandIn
{
    public partial class DocumentFiles
    {
        private ModelDocBase ImportDrawing(string path, ref int errors)
        {
            var drawing = (DrawingDocument)_app.Create("drawing", Path.GetFileNameWithoutExtension(path));
            if (Path.GetExtension(path).ToLowerInvariant() == ".dxf")
            {
                var segments = ReadDxf(path);
                double right = 0, top = 0;
                foreach (var s in segments)
                {
                    bool round = s.Kind == "circle" || s.Kind == "arc";
                    right = Math.Max(right, round ? s.Cx + s.R : Math.Max(s.X1, s.X2));
                    top = Math.Max(top, round ? s.Cy + s.R : Math.Max(s.Y1, s.Y2));
                }
                var sizes = new[] { swDwgPaperSizes_e.swDwgPaperA4size, swDwgPaperSizes_e.swDwgPaperA3size, swDwgPaperSizes_e.swDwgPaperA2size,
                    swDwgPaperSizes_e.swDwgPaperA1size, swDwgPaperSizes_e.swDwgPaperA0size };
                var paper = sizes.FirstOrDefault(p => drawing.PaperSize((int)p)[0] >= right && drawing.PaperSize((int)p)[1] >= top);
                drawing.SetSheet((int)(paper == 0 ? swDwgPaperSizes_e.swDwgPaperA0size : paper), 0, 0);
                foreach (var text in ReadDxfTexts(path))
                {
                    var note = drawing.NewAnnotation("note", "DetailItem", null, text.X, text.Y);
                    note.Text = text.Text;
                    if (text.Height > 0) note.CharHeight = text.Height;
                }
            }
            errors = 0;
            return drawing;
        }

        // TEXT and MTEXT entities of an ASCII DXF: insertion point and height in metres, and the text.
        private static List<(double X, double Y, double Height, string Text)> ReadDxfTexts(string path)
        {
            var lines = File.ReadAllLines(path).Select(l => l.Trim()).ToList();
            var texts = new List<(double, double, double, string)>();
            for (int i = 0; i + 1 < lines.Count; i += 2)
            {
                if (lines[i] != "0" || (lines[i + 1] != "TEXT" && lines[i + 1] != "MTEXT")) continue;
                var codes = new Dictionary<string, string>();
                int j = i + 2;
                for (; j + 1 < lines.Count && lines[j] != "0"; j += 2) codes[lines[j]] = lines[j + 1];
                double G(string code) => codes.TryGetValue(code, out string v)
                    && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d / 1000.0 : 0;
                if (codes.TryGetValue("1", out string text) && text.Length > 0) texts.Add((G("10"), G("20"), G("40"), text));
                i = j - 2;
            }
            return texts;
        }
    }
}
