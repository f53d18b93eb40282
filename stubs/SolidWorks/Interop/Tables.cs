// Stand-in for SolidWorks: drawing tables. A hole table lists the holes of the selected faces
// (and edges) with their position from the selected datum; a bill of materials lists the parts
// of an assembly view with their quantity.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.StandIn
{
    public partial class ViewImpl
    {
        public const int HoleChart = (int)swTableAnnotationType_e.swTableAnnotation_HoleChart, BillOfMaterials = 2;

        // Datum: the entity selected with mark 1; holes: the circles of the faces selected with mark 2
        // and the circular edges selected with it. (x, y) is the table's top-left corner.
        public HoleTableAnnotation InsertHoleTable2(bool useAnchor, double x, double y, int tagStyle, string template, string configuration)
        {
            // useAnchor, template and configuration are ignored here, so the table always sits at
            // (x, y) with fixed columns, unlike SolidWorks, which can place it at the view's
            // anchor point and build it from a template.
            if (Data == null) return null;
            var marked = _doc.Selection.Where(s => (s.Key as ISheetEntity)?.View == this || (s.Key as ViewFace)?.View == this).ToList();
            var datum = marked.Where(s => s.Value == 1).Select(s => s.Key).OfType<ISheetEntity>().FirstOrDefault();
            if (datum == null) return null;
            var holes = marked.Where(s => s.Value == 2).Select(s => s.Key).OfType<ViewFace>()
                .SelectMany(f => ((object[])f.GetEdges()).OfType<ViewEdge>())
                .Concat(marked.Where(s => s.Value == 2).Select(s => s.Key).OfType<ViewEdge>())
                .Where(IsHole).ToList();
            _doc.Change();
            var table = _doc.NewAnnotation("table", "Hole Table", Name, x, y);
            table.TableType = HoleChart;
            table.TagStyle = tagStyle == 1 || tagStyle == 3 ? tagStyle : 2;
            table.Origin = datum.Center;
            table.Cells = new List<List<string>> { new List<string> { "TAG", "XLOC", "YLOC", "SIZE" } };
            double[] at = ToSheet(datum.Center);
            var origin = _doc.NewAnnotation("datumorigin", "DetailItem", Name, at[0], at[1]);
            origin.Table = table.Id;
            foreach (var hole in holes) AddHoleRow(table, hole);
            _doc.ClearSelection2(true);
            _doc.ItemAdded(DrawingDocument.AnnotationItem, table.Name);
            return (HoleTableAnnotation)_doc.Annotation(table.Id).GetSpecificAnnotation();
        }

        internal bool IsHole(ViewEdge edge) =>
            edge.IsCircle && Vec.Dist(edge.Start, edge.End) < 1e-9 && Math.Abs(Vec.Dot(edge.Axis, Normal)) > 0.95;

        // One row (and its tag on the view) per hole centre; a hole already listed is skipped.
        internal bool AddHoleRow(AnnotationData table, ViewEdge hole)
        {
            double[] c = Project(hole.Center), o = Project(table.Origin);
            string X(double v) => (v * 1000).ToString("0.##", CultureInfo.InvariantCulture);
            string xloc = X(c[0] - o[0]), yloc = X(c[1] - o[1]);
            if (table.Cells.Skip(1).Any(r => r[1] == xloc && r[2] == yloc)) return false;
            table.Cells.Add(new List<string> { "", xloc, yloc, "Ø" + X(2 * hole.Radius) });
            double[] at = ToSheet(hole.Center);
            double offset = hole.Radius * Scale * 0.8;
            var tag = _doc.NewAnnotation("note", "DetailItem", Name, at[0] + offset, at[1] + offset);
            tag.Table = table.Id;
            tag.Entities.Add("E" + (hole.Index + 1) + "@" + Name);
            Retag(table);
            return true;
        }

        /// <summary>Writes the tags in row order: A, B, ... or 1, 2, ... from the starting value.</summary>
        internal void Retag(AnnotationData table)
        {
            var tags = _doc.SheetOf(table)?.Annotations.Where(a => a.Kind == "note" && a.Table == table.Id).ToList() ?? new List<AnnotationData>();
            int.TryParse(table.StartingValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out int start);
            if (start < 1) start = 1;
            for (int r = 1; r < table.Cells.Count; r++)
            {
                int n = start + r - 1;
                string tag = table.TagStyle == 3 ? table.Cells[r][0] : table.TagStyle == 1 ? Letters(n) : n.ToString(CultureInfo.InvariantCulture);
                table.Cells[r][0] = tag;
                if (r - 1 < tags.Count) tags[r - 1].Text = tag;
            }
        }

        private static string Letters(int n)
        {
            string s = "";
            for (; n > 0; n = (n - 1) / 26) s = (char)('A' + (n - 1) % 26) + s;
            return s;
        }

        // A bill of materials of an assembly view: one row per part, with its quantity.
        public TableAnnotation InsertBomTable4(bool useAnchor, double x, double y, int anchorType, int bomType, string configuration, string template, bool hidden, int numbering, bool detailedCutList)
        {
            // anchorType, bomType, hidden, numbering, detailedCutList, template and configuration
            // are ignored here, so every BOM is one flat list of unsuppressed components grouped
            // by file path, unlike SolidWorks, where bomType chooses top-level, parts-only or
            // indented layouts.
            if (Data == null || !(_doc.Model(Data.ModelPath) is AssemblyDocument assembly)) return null;
            var parts = assembly.Data.Components.Where(c => !c.Suppressed)
                .GroupBy(c => c.Path ?? "", StringComparer.OrdinalIgnoreCase).ToList();
            if (parts.Count == 0) return null;
            _doc.Change();
            var table = _doc.NewAnnotation("table", "Bill of Materials", Name, x, y);
            table.TableType = BillOfMaterials;
            table.Cells = new List<List<string>> { new List<string> { "ITEM NO.", "PART NUMBER", "DESCRIPTION", "QTY." } };
            int item = 0;
            foreach (var part in parts)
            {
                var doc = assembly.Part(part.First());
                string description = "";
                if (doc != null && doc.Data.Properties.TryGetValue("", out var properties)) properties.TryGetValue("Description", out description);
                table.Cells.Add(new List<string>
                {
                    (++item).ToString(CultureInfo.InvariantCulture),
                    System.IO.Path.GetFileNameWithoutExtension(part.Key),
                    description ?? "",
                    part.Count().ToString(CultureInfo.InvariantCulture),
                });
            }
            _doc.ItemAdded(DrawingDocument.AnnotationItem, table.Name);
            return (TableAnnotation)_doc.Annotation(table.Id).GetSpecificAnnotation();
        }

        // The stand-in's parts have no weldment cut lists.
        public WeldmentCutListAnnotation InsertWeldmentTable(bool useAnchor, double x, double y, int anchorType, string configuration, string template) => null;
    }

    public partial class TableImpl : TableAnnotation, HoleTableAnnotation, WeldmentCutListAnnotation, IAnnotationItem
    {
        private readonly AnnotationImpl _annotation;
        private HoleTableImpl _holeTable;

        public TableImpl(AnnotationImpl annotation) { _annotation = annotation; }

        public int Id => _annotation.Id;
        internal AnnotationData Data => _annotation.Data;
        private List<List<string>> Cells => Data?.Cells ?? new List<List<string>>();
        internal ViewImpl View => _annotation.Document.View(Data?.View);

        public Annotation GetAnnotation() => _annotation;
        public int Type => Data?.TableType ?? 0;
        public HoleTable HoleTable => Type == ViewImpl.HoleChart ? _holeTable ?? (_holeTable = new HoleTableImpl(this)) : null;

        public int RowCount => Cells.Count;
        public int TotalRowCount => Cells.Count;
        public int ColumnCount => Cells.Count == 0 ? 0 : Cells[0].Count;
        public int TotalColumnCount => ColumnCount;

        public string get_Text(int row, int column) =>
            row >= 0 && row < Cells.Count && column >= 0 && column < Cells[row].Count ? Cells[row][column] : "";

        /// <summary>
        /// The width is estimated from the longest cell's character count, not measured from
        /// rendered text as SolidWorks does.
        /// </summary>
        public double GetColumnWidth(int column)
        {
            if (column < 0 || column >= ColumnCount) return 0;
            return Cells.Max(r => r[column].Length) * Data.CharHeight * 0.75 + 0.003;
        }

        public double GetRowHeight(int row) => row >= 0 && row < Cells.Count ? Data.CharHeight * 1.5 : 0;

        public bool DeleteRow(int row)
        {
            if (Data == null || row < 1 || row >= Cells.Count) return false;
            var doc = _annotation.Document;
            doc.Change();
            Cells.RemoveAt(row);
            var tags = doc.SheetOf(Data).Annotations.Where(a => a.Kind == "note" && a.Table == Id).ToList();
            if (row - 1 < tags.Count) doc.SheetOf(Data).Annotations.Remove(tags[row - 1]);
            if (Type == ViewImpl.HoleChart) View?.Retag(Data);
            return true;
        }

        public bool DeleteColumn(int column)
        {
            if (Data == null || column < 0 || column >= ColumnCount) return false;
            _annotation.Document.Change();
            foreach (var r in Cells) r.RemoveAt(column);
            return true;
        }

        // Moves a column to the given index.
        public bool MoveColumn(int column, int where, int index)
        {
            // The where argument is ignored here, and the column always ends up at index, unlike
            // SolidWorks, where it sets whether the column goes before or after the reference
            // column.
            if (Data == null || column < 0 || column >= ColumnCount || index < 0 || index >= ColumnCount) return false;
            _annotation.Document.Change();
            foreach (var r in Cells)
            {
                string cell = r[column];
                r.RemoveAt(column);
                r.Insert(index, cell);
            }
            return true;
        }

        public bool SetColumnTitle(int column, string title)
        {
            if (Data == null || column < 0 || column >= ColumnCount) return false;
            _annotation.Document.Change();
            Cells[0][column] = title ?? "";
            return true;
        }

        public string Title
        {
            get => Data?.Title ?? "";
            set
            {
                if (Data == null) return;
                _annotation.Document.Change();
                Data.Title = value;
            }
        }

        public bool TitleVisible
        {
            get => Data?.TitleVisible ?? false;
            set
            {
                if (Data == null) return;
                _annotation.Document.Change();
                Data.TitleVisible = value;
            }
        }
    }

    public partial class HoleTableImpl : HoleTable
    {
        private readonly TableImpl _table;
        public HoleTableImpl(TableImpl table) { _table = table; }

        private AnnotationData Data => _table.Data;
        private DrawingDocument Doc => ((AnnotationImpl)_table.GetAnnotation()).Document;

        public object GetTableAnnotations() => Data == null ? new object[0] : new object[] { _table };

        // Adds a row for each selected hole of the table's view; the number of rows added.
        public int AddHole()
        {
            var view = _table.View;
            if (Data == null || view?.Data == null) return 0;
            var holes = Doc.Selected().OfType<ViewEdge>().Where(e => e.View == view && view.IsHole(e)).ToList();
            if (holes.Count == 0) return 0;
            Doc.Change();
            return holes.Count(h => view.AddHoleRow(Data, h));
        }

        /// <summary>
        /// Setting this only stores the flag and no rows are merged, unlike SolidWorks, which
        /// combines the tags of holes of the same size.
        /// </summary>
        public bool CombineSameSize
        {
            get => Data?.CombineSameSize ?? false;
            set
            {
                if (Data == null) return;
                Doc.Change();
                Data.CombineSameSize = value;
            }
        }

        public string StartingValue
        {
            get => Data?.StartingValue ?? "";
            set
            {
                if (Data == null) return;
                Doc.Change();
                Data.StartingValue = value ?? "1";
                _table.View?.Retag(Data);
            }
        }

        public int TagStyle
        {
            get => Data?.TagStyle ?? 0;
            set
            {
                if (Data == null || value < 1 || value > 3) return;
                Doc.Change();
                Data.TagStyle = value;
                _table.View?.Retag(Data);
            }
        }
    }
}
