// Stand-in for the GarteVel cloud backend: the drawing reviewer. Scores the
// posted drawing snapshot against the plan it was drawn from.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DrariLia.Models;
using Newtonsoft.Json.Linq;

namespace GarteVel.Cloud
{
    internal static class Reviewer
    {
        private const double AcceptThreshold = 0.85;
        private const double Tolerance = 0.05;  // mm between a planned and a drawn value
        private const double SheetMargin = 10;  // mm kept clear when a view is moved back on the sheet

        public static CorrectionPlan Review(JObject request)
        {
            DateTime started = DateTime.UtcNow;
            var planData = request["planData"] as JObject ?? new JObject();
            var snapshot = request["drawingSnapshot"]?.ToObject<DrawingSnapshot>() ?? new DrawingSnapshot();
            string mode = (string)request["reviewMode"];
            var planned = (planData["dimensions"]?.ToObject<List<DimensionPlan>>() ?? new List<DimensionPlan>())
                .Where(d => d.Value > 0).ToList();

            // "planId=SW name" pairs tie the plan's view ids to the drawing's views.
            var viewNames = new Dictionary<string, string>();
            foreach (string pair in snapshot.ViewNames.Where(p => p != null && p.Contains("=")))
                viewNames[pair.Substring(0, pair.IndexOf('='))] = pair.Substring(pair.IndexOf('=') + 1);

            // Planned dimensions, each found by value at most once.
            var drawn = snapshot.Views.SelectMany(v => v.Dimensions).Select(d => d.Value).ToList();
            var missing = new List<DimensionPlan>();
            foreach (DimensionPlan dim in planned)
            {
                int i = drawn.FindIndex(v => Math.Abs(v - dim.Value.Value) <= Tolerance);
                if (i >= 0) drawn.RemoveAt(i);
                else missing.Add(dim);
            }

            // Views with model geometry must lie inside the sheet.
            double sheetW = snapshot.SheetWidth, sheetH = snapshot.SheetHeight;
            var views = snapshot.Views.Where(v => v.HasModel && v.OutlineRight > v.OutlineLeft && v.OutlineTop > v.OutlineBottom).ToList();
            var offSheet = views.Where(v => v.OutlineLeft < 0 || v.OutlineBottom < 0 || v.OutlineRight > sheetW || v.OutlineTop > sheetH).ToList();

            int checks = planned.Count + views.Count;
            double score = checks == 0 ? 0 : (double)(planned.Count - missing.Count + views.Count - offSheet.Count) / checks;
            var result = new CorrectionPlan
            {
                IssuesFound = missing.Count + offSheet.Count,
                CriticalFound = missing.Count,
                QualityScore = Math.Round(score, 3),
                Pass = score >= AcceptThreshold,
                ReviewMode = mode,
                ReviewProfile = (string)request["reviewProfile"],
                ReviewModel = "rules",
                AcceptThreshold = AcceptThreshold,
                SheetWidth = sheetW,
                SheetHeight = sheetH
            };
            result.ReleaseReady = result.Pass && result.IssuesFound == 0;

            result.Checklist["planned_dimensions"] = new ChecklistItem
            {
                Status = missing.Count == 0 ? "pass" : "fail",
                Severity = "critical",
                Source = "rules",
                Label = "Planned dimensions present",
                Rule = "Every planned dimension is on the drawing with its planned value (±" + Mm(Tolerance) + " mm)",
                Evidence = (planned.Count - missing.Count) + " of " + planned.Count + " found" +
                    (missing.Count == 0 ? "" : "; missing: " + string.Join(", ", missing.Select(d => d.Target + " " + Mm(d.Value.Value)))),
                Anchors = missing.Select(d => new Dictionary<string, object> { ["dimension_id"] = d.Id, ["view"] = ViewName(viewNames, d.ViewId), ["value"] = d.Value }).ToList()
            };
            result.Checklist["views_on_sheet"] = new ChecklistItem
            {
                Status = offSheet.Count == 0 ? "pass" : "fail",
                Severity = "major",
                Source = "rules",
                Label = "Views inside the sheet",
                Rule = "Every view lies inside the " + Mm(sheetW) + " x " + Mm(sheetH) + " mm sheet",
                Evidence = (views.Count - offSheet.Count) + " of " + views.Count + " inside" +
                    (offSheet.Count == 0 ? "" : "; outside: " + string.Join(", ", offSheet.Select(v => v.Name))),
                Anchors = offSheet.Select(v => new Dictionary<string, object> { ["view"] = v.Name }).ToList()
            };
            result.ViewsNeedingWork = missing.Select(d => ViewName(viewNames, d.ViewId)).Concat(offSheet.Select(v => v.Name))
                .Where(n => n != null).Distinct().ToList();

            // A report only gives the verdict; the correcting review also says what to do.
            if (mode != "report")
            {
                foreach (DimensionPlan dim in missing)
                    result.Corrections.Add(new CorrectionAction
                    {
                        Action = "add_dimension",
                        ViewName = ViewName(viewNames, dim.ViewId),
                        DimensionId = dim.Id,
                        MeasurandKey = dim.MeasurandKey,
                        SpecificationKey = dim.SpecificationKey,
                        Target = dim.Target,
                        Type = dim.Type,
                        Value = dim.Value.Value,
                        Placement = dim.Placement,
                        Criterion = "planned_dimensions",
                        Reason = "Planned " + dim.Target + " " + Mm(dim.Value.Value) + " mm is not on the drawing"
                    });
                foreach (ViewState view in offSheet)
                    result.Corrections.Add(new CorrectionAction
                    {
                        Action = "move_view",
                        ViewName = view.Name,
                        NewX = Math.Round(view.PositionX + Shift(view.OutlineLeft, view.OutlineRight, sheetW), 1),
                        NewY = Math.Round(view.PositionY + Shift(view.OutlineBottom, view.OutlineTop, sheetH), 1),
                        Criterion = "views_on_sheet",
                        Reason = "View '" + view.Name + "' reaches outside the sheet"
                    });
            }
            result.ElapsedSeconds = (DateTime.UtcNow - started).TotalSeconds;
            return result;
        }

        // How far to move an extent [lo, hi] that leaves [0, size] so it lies inside
        // with a margin; an extent larger than the sheet is centred.
        private static double Shift(double lo, double hi, double size)
        {
            if (lo >= 0 && hi <= size) return 0;
            if (hi - lo > size - 2 * SheetMargin) return size / 2 - (lo + hi) / 2;
            if (lo < SheetMargin) return SheetMargin - lo;
            if (hi > size - SheetMargin) return size - SheetMargin - hi;
            return 0;
        }

        private static string ViewName(Dictionary<string, string> names, string viewId) =>
            viewId != null && names.TryGetValue(viewId, out string name) ? name : null;

        private static string Mm(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
