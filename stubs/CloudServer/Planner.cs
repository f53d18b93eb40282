// Stand-in for the GarteVel cloud backend: the drawing planner. Lays out a
// DrawingPlan from the posted model data and preferences.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DrariLia.Models;
using DrariLia.Services;

namespace GarteVel.Cloud
{
    internal static class Planner
    {
        private const double Margin = 20;      // sheet border, mm
        private const double TitleBlock = 50;  // title block strip along the bottom, mm
        private const double Gap = 25;         // room for dimensions around each view, mm

        private static readonly int[][] StandardScales =
        {
            new[] { 5, 1 }, new[] { 2, 1 }, new[] { 1, 1 }, new[] { 1, 2 }, new[] { 1, 5 },
            new[] { 1, 10 }, new[] { 1, 20 }, new[] { 1, 50 }, new[] { 1, 100 }
        };

        private static readonly Dictionary<string, double[]> SheetSizes = new Dictionary<string, double[]>
        {
            ["A4"] = new[] { 297.0, 210.0 }, ["A3"] = new[] { 420.0, 297.0 }, ["A2"] = new[] { 594.0, 420.0 },
            ["A1"] = new[] { 841.0, 594.0 }, ["A0"] = new[] { 1189.0, 841.0 },
            ["ANSI_A"] = new[] { 279.4, 215.9 }, ["ANSI_B"] = new[] { 431.8, 279.4 },
            ["ANSI_C"] = new[] { 558.8, 431.8 }, ["ANSI_D"] = new[] { 863.6, 558.8 }
        };

        private class Hole
        {
            public string ViewId;
            public double Diameter;
            public Point3D Center;
            public double U, V;  // position in the view's plane
            public readonly List<string> Entities = new List<string>();
        }

        public static DrawingPlan Plan(PlanRequest request)
        {
            ModelData model = request?.ModelData ?? new ModelData();
            PlanPreferences prefs = request?.Preferences ?? new PlanPreferences();
            var plan = new DrawingPlan
            {
                PlanId = "plan_" + Guid.NewGuid().ToString("N").Substring(0, 12),
                Standard = string.IsNullOrEmpty(prefs.Standard) ? "ASME" : prefs.Standard,
                Units = string.IsNullOrEmpty(prefs.Units) ? "mm" : prefs.Units,
                ProductionDrawing = prefs.ProductionDrawing,
                SheetSize = SheetSizes.ContainsKey(prefs.SheetSize ?? "") ? prefs.SheetSize : "A3"
            };
            if (plan.SheetSize != prefs.SheetSize)
                plan.Warnings.Add("Unknown sheet size '" + prefs.SheetSize + "', planned on A3");
            string angle = (prefs.ProjectionAngle ?? "").ToLowerInvariant();
            bool firstAngle = angle.Contains("1st") || angle.Contains("first")
                || (!angle.Contains("3rd") && !angle.Contains("third") && plan.Standard.ToUpperInvariant() == "ISO");
            plan.ProjectionAngle = firstAngle ? "1st-angle" : "3rd-angle";

            double sheetW = SheetSizes[plan.SheetSize][0], sheetH = SheetSizes[plan.SheetSize][1];
            BoundingBoxData bb = model.BoundingBox;
            double w = Extent(bb?.Width, bb?.Min?.X, bb?.Max?.X);
            double h = Extent(bb?.Height, bb?.Min?.Y, bb?.Max?.Y);
            double d = Extent(bb?.Depth, bb?.Min?.Z, bb?.Max?.Z);
            Point3D min = bb?.Min ?? new Point3D();
            bool hasBox = w > 0 || h > 0 || d > 0;
            int wanted = 0, planned = 0;

            // Views: front, top and right (and isometric) in a two-by-two grid.
            double isoW = (w + d) / Math.Sqrt(2), isoH = (w + d + 2 * h) / Math.Sqrt(6);
            double colB = prefs.IncludeIsometric ? Math.Max(d, isoW) : d;
            double rowB = prefs.IncludeIsometric ? Math.Max(d, isoH) : d;
            double areaW = sheetW - 2 * Margin, areaH = sheetH - 2 * Margin - TitleBlock;
            Func<double, bool> fits = s => (w + colB) * s + 3 * Gap <= areaW && (h + rowB) * s + 3 * Gap <= areaH;
            int[] scale = ParseScale(prefs.Scale) ?? StandardScales.FirstOrDefault(sc => fits((double)sc[0] / sc[1]))
                ?? StandardScales[StandardScales.Length - 1];
            double k = (double)scale[0] / scale[1];
            plan.ScaleNumerator = scale[0];
            plan.ScaleDenominator = scale[1];
            if (!fits(k))
                Uncertain(plan, "sheet", plan.SheetSize, 0.4, "The views do not fit on " + plan.SheetSize +
                    " at " + scale[0] + ":" + scale[1]);
            if (!hasBox)
                Uncertain(plan, "model", model.ModelName, 0.2, "No bounding box: views are not sized and overall dimensions are not planned");

            double x0 = Margin + (areaW - ((w + colB) * k + 3 * Gap)) / 2 + Gap;
            double y0 = Margin + TitleBlock + (areaH - ((h + rowB) * k + 3 * Gap)) / 2 + Gap;
            double frontX = firstAngle ? x0 + colB * k + Gap + w * k / 2 : x0 + w * k / 2;
            double frontY = firstAngle ? y0 + rowB * k + Gap + h * k / 2 : y0 + h * k / 2;
            double sideX = firstAngle ? x0 + colB * k / 2 : x0 + w * k + Gap + colB * k / 2;
            double topY = firstAngle ? y0 + rowB * k / 2 : y0 + h * k + Gap + rowB * k / 2;
            string style = prefs.ShowHiddenLines ? "hidden_line" : "hidden_line_removed";
            AddView(plan, "front", "base", "front", frontX, frontY, null, style);
            AddView(plan, "top", "projected", "top", frontX, topY, "front", style);
            AddView(plan, "right", "projected", "right", sideX, frontY, "front", style);
            if (prefs.IncludeIsometric)
                AddView(plan, "isometric", "base", "isometric", sideX, topY, null, "shaded");
            wanted += plan.Views.Count;
            planned += plan.Views.Count;
            if (prefs.IncludeSectionView)
            {
                wanted++;
                Uncertain(plan, "view", "section", 0.3, "Section view asked for but not planned: add it by hand");
            }

            // Overall dimensions from the box.
            wanted += 3;
            if (hasBox)
            {
                planned += AddDimension(plan, "overall_length", "linear", "front", "overall_length", w, "X", "above");
                planned += AddDimension(plan, "overall_height", "linear", "front", "overall_height", h, "Y", "left");
                planned += AddDimension(plan, "overall_depth", "linear", "right", "overall_depth", d, "Z", "below");
            }

            // Holes: one diameter callout per size and one location per distinct
            // position, or a hole table on a view with five holes or more.
            List<Hole> holes = FindHoles(model, min, plan);
            foreach (var view in holes.GroupBy(x => x.ViewId))
            {
                var sizes = view.GroupBy(x => Math.Round(x.Diameter, 2)).ToList();
                wanted += sizes.Count;
                planned += sizes.Count;
                if (prefs.IncludeHoleTable && view.Count() >= 5)
                {
                    // The table's X0/Y0 is its datum: the smallest hole, the one nearest the corner of several.
                    Hole datum = view.OrderBy(x => Math.Round(x.Diameter, 2)).ThenBy(x => x.U + x.V).First();
                    plan.Annotations.Add(new AnnotationPlan
                    {
                        Id = "hole_table_" + view.Key,
                        Type = "hole_table",
                        ViewId = view.Key,
                        Title = "HOLE TABLE",
                        ExpectedHoleCount = view.Count(),
                        DatumHole = new DatumHolePlan
                        {
                            Axis = view.Key == "front" ? "Z" : view.Key == "top" ? "Y" : "X",
                            AxisSign = 1,
                            Diameter = datum.Diameter,
                            PointRef = new HolePointRef { X = datum.Center.X, Y = datum.Center.Y, Z = datum.Center.Z, Diameter = datum.Diameter }
                        },
                        ExpectedHoles = view.Select(x => new TableHolePosition { X = Math.Round(x.U - datum.U, 2), Y = Math.Round(x.V - datum.V, 2) }).ToList(),
                        EntityNames = view.SelectMany(x => x.Entities).ToList(),
                        PositionX = Margin + 5,
                        PositionY = sheetH - Margin - 5
                    });
                    continue;
                }
                foreach (var size in sizes)
                {
                    int n = size.Count();
                    var dim = NewDimension(plan, "hole_dia_" + Mm(size.Key), "diameter", view.Key, "hole_dia_" + Mm(size.Key), size.Key, null, "right");
                    dim.CountPrefix = n > 1 ? n + "×" : null;
                    dim.EntityNames = size.SelectMany(x => x.Entities).ToList();
                }
                string[] axes = view.Key == "front" ? new[] { "X", "Y" } : view.Key == "top" ? new[] { "X", "Z" } : new[] { "Z", "Y" };
                for (int a = 0; a < 2; a++)
                {
                    foreach (var at in view.GroupBy(x => Math.Round(a == 0 ? x.U : x.V, 2)).Where(g => g.Key > 0.01))
                    {
                        Hole hole = at.First();
                        var dim = NewDimension(plan, "hole_pos_" + view.Key + "_" + axes[a] + "_" + Mm(at.Key), "hole_location",
                            view.Key, "hole_position", at.Key, axes[a], a == 0 ? "below" : "right");
                        dim.PointA = new HolePointRef { X = hole.Center.X, Y = hole.Center.Y, Z = hole.Center.Z, Diameter = hole.Diameter };
                    }
                }
            }

            // Title block and tolerance notes from the preferences.
            string drawingNumber = string.IsNullOrEmpty(prefs.DrawingNumber) ? model.DrawingNumber : prefs.DrawingNumber;
            AddTitleBlockNote(plan, "DrawnBy", prefs.DrawnBy, sheetW);
            AddTitleBlockNote(plan, "CheckedBy", prefs.CheckedBy, sheetW);
            AddTitleBlockNote(plan, "Revision", prefs.Revision, sheetW);
            AddTitleBlockNote(plan, "DrawingNo", drawingNumber, sheetW);
            foreach (string text in new[] { prefs.GeneralToleranceNote, prefs.GeometricalToleranceNote }.Where(t => !string.IsNullOrWhiteSpace(t)))
                plan.Notes.Add(new NotePlan
                {
                    Text = text.Trim(),
                    PositionX = Margin + 5,
                    PositionY = Margin + TitleBlock + 5 + 6 * plan.Notes.Count(n => !n.IsTitleBlock)
                });

            if (plan.ProductionDrawing)
            {
                if (string.IsNullOrWhiteSpace(drawingNumber)) plan.ReleaseBlockers.Add("No drawing number");
                if (string.IsNullOrWhiteSpace(prefs.GeneralToleranceNote)) plan.ReleaseBlockers.Add("No general tolerance note");
            }
            plan.ManufacturingReady = plan.ProductionDrawing && plan.ReleaseBlockers.Count == 0 && plan.UncertainItems.Count == 0;
            plan.SelfCritiquePassed = plan.UncertainItems.Count == 0;
            plan.Confidence = wanted == 0 ? 0 : Math.Round((double)planned / wanted, 2);
            return plan;
        }

        private static List<Hole> FindHoles(ModelData model, Point3D min, DrawingPlan plan)
        {
            var found = new List<(double dia, Point3D at, Vector3D axis, string entity)>();
            foreach (var f in model.CylindricalFaces.Where(f => f.IsInternal && f.AxisOrigin != null && f.AxisDirection != null))
                found.Add((f.Diameter, f.AxisOrigin, f.AxisDirection, f.EntityId));
            // Without faces, full circular edges stand for the holes.
            if (found.Count == 0)
                foreach (var e in model.CircularEdges.Where(e => e.SweepDeg >= 359 && e.Center != null && e.Normal != null))
                    found.Add((e.Diameter, e.Center, e.Normal, e.EntityId));

            var holes = new List<Hole>();
            foreach (var c in found)
            {
                double len = Math.Sqrt(c.axis.X * c.axis.X + c.axis.Y * c.axis.Y + c.axis.Z * c.axis.Z);
                double ax = Math.Abs(c.axis.X) / len, ay = Math.Abs(c.axis.Y) / len, az = Math.Abs(c.axis.Z) / len;
                var hole = new Hole { Diameter = c.dia, Center = c.at };
                if (az > 0.999) { hole.ViewId = "front"; hole.U = c.at.X - min.X; hole.V = c.at.Y - min.Y; }
                else if (ay > 0.999) { hole.ViewId = "top"; hole.U = c.at.X - min.X; hole.V = c.at.Z - min.Z; }
                else if (ax > 0.999) { hole.ViewId = "right"; hole.U = c.at.Z - min.Z; hole.V = c.at.Y - min.Y; }
                else
                {
                    Uncertain(plan, "hole", c.entity, 0.3, "Hole Ø" + Mm(c.dia) + " has an oblique axis: no standard view shows it round");
                    continue;
                }
                // The faces and edges of one hole share its axis and size.
                Hole same = holes.FirstOrDefault(x => x.ViewId == hole.ViewId && Math.Abs(x.Diameter - hole.Diameter) < 0.01
                    && Math.Abs(x.U - hole.U) < 0.05 && Math.Abs(x.V - hole.V) < 0.05);
                if (same == null)
                    holes.Add(same = hole);
                if (!string.IsNullOrEmpty(c.entity))
                    same.Entities.Add(c.entity);
            }
            return holes;
        }

        private static double Extent(double? size, double? lo, double? hi)
        {
            if (size.HasValue && size.Value > 0) return size.Value;
            return lo.HasValue && hi.HasValue ? Math.Abs(hi.Value - lo.Value) : 0;
        }

        private static int[] ParseScale(string scale)
        {
            string[] parts = (scale ?? "").Split(':');
            return parts.Length == 2 && int.TryParse(parts[0].Trim(), out int n) && int.TryParse(parts[1].Trim(), out int m)
                && n > 0 && m > 0 ? new[] { n, m } : null;
        }

        private static void AddView(DrawingPlan plan, string id, string type, string orientation, double x, double y, string parent, string style)
        {
            plan.Views.Add(new ViewPlan
            {
                Id = id,
                Type = type,
                Orientation = orientation,
                PositionX = Math.Round(x, 1),
                PositionY = Math.Round(y, 1),
                ParentViewId = parent,
                DisplayStyle = style
            });
        }

        private static int AddDimension(DrawingPlan plan, string id, string type, string view, string target, double value, string axis, string placement)
        {
            if (value < 0.01) return 0;
            NewDimension(plan, id, type, view, target, value, axis, placement);
            return 1;
        }

        private static DimensionPlan NewDimension(DrawingPlan plan, string id, string type, string view, string target, double value, string axis, string placement)
        {
            var dim = new DimensionPlan
            {
                Id = id,
                Type = type,
                ViewId = view,
                Target = target,
                Value = Math.Round(value, 3),
                Axis = axis,
                Placement = placement
            };
            plan.Dimensions.Add(dim);
            return dim;
        }

        private static void AddTitleBlockNote(DrawingPlan plan, string field, string text, double sheetW)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            plan.Notes.Add(new NotePlan
            {
                Text = text.Trim(),
                IsTitleBlock = true,
                TitleBlockField = field,
                PositionX = sheetW - Margin - 80,
                PositionY = Margin + TitleBlock - 10 - 8 * plan.Notes.Count(n => n.IsTitleBlock)
            });
        }

        private static void Uncertain(DrawingPlan plan, string type, string id, double confidence, string reason)
        {
            plan.UncertainItems.Add(new UncertainItem { ItemType = type, ItemId = id, Confidence = confidence, Reason = reason });
            plan.Warnings.Add(reason);
        }

        private static string Mm(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
