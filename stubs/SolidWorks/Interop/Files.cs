// Stand-in for SolidWorks: files. Saving writes the stand-in's own JSON whatever the SolidWorks
// extension, and opening reads it back; an image export writes a blank picture of the asked size;
// other export formats write a plain text file naming the format and listing the geometry. DXF
// import reads LINE, CIRCLE and ARC entities of an ASCII DXF into a sketch; STEP/IGES import
// gives an empty part named after the file.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.StandIn
{
    public partial class DocumentFiles
    {
        private static readonly string[] NativeExtensions = { ".sldprt", ".sldasm", ".slddrw", ".prtdot", ".asmdot", ".drwdot" };
        private readonly SldWorksApp _app;

        public DocumentFiles(SldWorksApp app) { _app = app; }

        public bool Save(ModelDocBase doc, string path, ref int errors, int width = 800, int height = 600)
        {
            try
            {
                string ext = Path.GetExtension(path ?? "").ToLowerInvariant();
                string dir = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                if (NativeExtensions.Contains(ext))
                {
                    (doc as ISavingDocument)?.OnSaving();
                    File.WriteAllText(path, JsonConvert.SerializeObject(doc.Data, Formatting.Indented));
                    doc.PathName = Path.GetFullPath(path);
                    doc.Title = Path.GetFileName(path);
                    doc.Dirty = false;
                    (doc as ISavingDocument)?.OnSaved(doc.PathName);
                }
                else if (ext == ".png" || ext == ".bmp" || ext == ".jpg" || ext == ".jpeg" || ext == ".tif")
                {
                    using (var bitmap = new Bitmap(Math.Max(1, width), Math.Max(1, height)))
                    {
                        using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.White);
                        bitmap.Save(path, ext == ".bmp" ? ImageFormat.Bmp : ext == ".png" ? ImageFormat.Png : ext == ".tif" ? ImageFormat.Tiff : ImageFormat.Jpeg);
                    }
                }
                else
                {
                    File.WriteAllText(path, Describe(doc, ext.TrimStart('.').ToUpperInvariant()));
                }
                errors = 0;
                return true;
            }
            catch
            {
                errors = 1;
                return false;
            }
        }

        // A plain text export: the format, the document and its geometry.
        private static string Describe(ModelDocBase doc, string format)
        {
            var text = new StringBuilder();
            text.AppendLine(format + " export of " + doc.Title);
            var body = doc.Body;
            if (body != null && !body.IsEmpty)
            {
                text.AppendLine("box_m " + string.Join(" ", body.Box.Select(v => v.ToString("R", CultureInfo.InvariantCulture))));
                text.AppendLine("volume_m3 " + body.Volume.ToString("R", CultureInfo.InvariantCulture));
                foreach (var f in body.Faces)
                    text.AppendLine("face " + f.Kind + " area_m2 " + f.Area.ToString("R", CultureInfo.InvariantCulture));
                foreach (var e in body.Edges)
                    text.AppendLine("edge " + (e.IsCircle ? "circle r " + e.Radius.ToString("R", CultureInfo.InvariantCulture) : "line length " + e.Length.ToString("R", CultureInfo.InvariantCulture)));
            }
            foreach (var c in doc.Data.Components) text.AppendLine("component " + c.Name + " " + c.Path);
            return text.ToString();
        }

        public ModelDocBase Open(string path, ref int errors)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) { errors = 2; return null; }
                var data = JsonConvert.DeserializeObject<DocumentData>(File.ReadAllText(path));
                var doc = _app.Create(data.Type, Path.GetFileName(path));
                if (doc == null) { errors = 1; return null; }
                doc.Data = data;
                doc.PathName = Path.GetFullPath(path);
                doc.Changed();
                errors = 0;
                return doc;
            }
            catch
            {
                errors = 1;
                return null;
            }
        }

        public ModelDocBase Import(string path, ImportDxfDwgDataImpl options, ref int errors)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) { errors = 2; return null; }
            string ext = Path.GetExtension(path).ToLowerInvariant();
            string title = Path.GetFileNameWithoutExtension(path);
            if (options != null && options.Settings.TryGetValue("method", out object method) && Equals(method, 1)
                && (ext == ".dxf" || ext == ".dwg")) return ImportDrawing(path, ref errors);
            // Outside the drawing import method, a DWG file gives an empty part here, as STEP and
            // IGES do, whereas SolidWorks imports the file's content.
            var part = (PartDocument)_app.Create("part", title);
            if (ext == ".dxf")
            {
                var sketch = new SketchData { Name = "Sketch1", Plane = PlaneData.Standard("Front") };
                sketch.Segments.AddRange(ReadDxf(path));
                part.Data.Sketches.Add(sketch);
                part.Data.Features.Add(new FeatureData { Name = sketch.Name, Type = "ProfileFeature", Sketch = sketch.Name });
            }
            else if (ext != ".step" && ext != ".stp" && ext != ".igs" && ext != ".iges" && ext != ".dwg")
            {
                errors = 1;
                return null;
            }
            errors = 0;
            return part;
        }

        // LINE, CIRCLE and ARC entities of an ASCII DXF, in millimetres, as sketch entities in metres.
        public static List<SegmentData> ReadDxf(string path)
        {
            // Units named in the DXF header are not read, so every coordinate is divided by 1000,
            // whatever unit the file uses; SolidWorks takes the units from the file or the import
            // options.
            var lines = File.ReadAllLines(path).Select(l => l.Trim()).ToList();
            var segments = new List<SegmentData>();
            for (int i = 0; i + 1 < lines.Count; i += 2)
            {
                if (lines[i] != "0" || (lines[i + 1] != "LINE" && lines[i + 1] != "CIRCLE" && lines[i + 1] != "ARC")) continue;
                string kind = lines[i + 1];
                var codes = new Dictionary<string, double>();
                int j = i + 2;
                for (; j + 1 < lines.Count && lines[j] != "0"; j += 2)
                {
                    if (double.TryParse(lines[j + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                        codes[lines[j]] = v;
                }
                double G(string code) => codes.TryGetValue(code, out double v) ? v / 1000.0 : 0;
                if (kind == "LINE")
                    segments.Add(new SegmentData { Kind = "line", X1 = G("10"), Y1 = G("20"), X2 = G("11"), Y2 = G("21") });
                else if (kind == "CIRCLE")
                    segments.Add(new SegmentData { Kind = "circle", Cx = G("10"), Cy = G("20"), R = G("40") });
                else
                {
                    double cx = G("10"), cy = G("20"), r = G("40");
                    double a1 = (codes.TryGetValue("50", out double s) ? s : 0) * Math.PI / 180, a2 = (codes.TryGetValue("51", out double e) ? e : 0) * Math.PI / 180;
                    segments.Add(new SegmentData
                    {
                        Kind = "arc", Cx = cx, Cy = cy, R = r, Dir = 1,
                        X1 = cx + r * Math.Cos(a1), Y1 = cy + r * Math.Sin(a1), X2 = cx + r * Math.Cos(a2), Y2 = cy + r * Math.Sin(a2),
                    });
                }
                i = j - 2;
            }
            return segments;
        }
    }

    /// <summary>Documents that react to being saved (drawings tell their listeners).</summary>
    public interface ISavingDocument
    {
        void OnSaving();
        void OnSaved(string path);
    }
}
