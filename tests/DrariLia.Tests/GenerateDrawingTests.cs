/*
 * Runs drawing generation end to end inside a simulated CAD host. The constructor writes a
 * standards file with two checks, starts a local cloud server on a free port, saves a PluginConfig
 * naming both, connects the add-in and opens the sample part. Dispose undoes these steps in
 * reverse. Some tests click Generate Drawing and read the result from the drawing, the task pane's
 * private controls, the plugin log or the correction reports. Others build a DrawingPlan by hand
 * and run DrawingExecutor directly to check single placement rules.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DrariLia.Copilot;
using DrariLia.Core;
using DrariLia.Models;
using DrariLia.Services;
using DrariLia.UI;
using GarteVel.Cloud;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.StandIn;
using Xunit;

namespace DrariLia.Tests
{
    // Generate Drawing as the host joins the add-in: the plate open, the cloud
    // stand-in in-process and named in config.json.
    public class GenerateDrawingTests : IDisposable
    {
        /// <summary>
        /// A fresh folder per test instance keeps the standards file, cloud data and correction
        /// reports of one test apart from the others.
        /// </summary>
        private readonly string _data = Path.Combine(Path.GetTempPath(), "drarilia-generate-" + Guid.NewGuid().ToString("N"));
        private readonly CloudServer _cloud;
        private readonly SldWorksApp _app = new SldWorksApp();
        private readonly SwAddin _addin = new SwAddin();

        public GenerateDrawingTests()
        {
            Directory.CreateDirectory(_data);
            string standards = Path.Combine(_data, "drawing.swstd");
            File.WriteAllText(standards, "<Standards><Check Type=\"MinimumDimensions\" Value=\"3\" />" +
                "<Check Type=\"RequiredProperty\" Value=\"CheckedBy\" Description=\"The drawing names its checker\" /></Standards>");
            int port = AddinHostTests.FreePort();
            _cloud = new CloudServer(port, _data).Start();
            new PluginConfig
            {
                ApiBaseUrl = "http://127.0.0.1:" + port,
                ApiKey = "company-key",
                Preferences = new DrawingPreferences { StandardsFilePath = standards },
            }.Save();
            // The config is saved before the add-in connects, so the connection reads the cloud
            // URL, key and standards path written just above.
            Assert.True(_addin.ConnectToSW(_app, 1));
            int errors = 0, warnings = 0;
            _app.OpenDoc6(AddinHostTests.SamplePart, 1, 0, "", ref errors, ref warnings);
        }

        public void Dispose()
        {
            // The add-in disconnects before the cloud server stops and the folder is deleted,
            // because the folder holds the cloud server's data.
            _addin.DisconnectFromSW();
            _cloud.Stop();
            Directory.Delete(_data, true);
        }

        // Generation is async void: the add-in's own flag says when it is over. Its
        // continuations run on the thread pool; the task pane's updates come back here.
        private DrawingDocument Generate()
        {
            // With no synchronization context, the generation's awaits do not capture this thread.
            SynchronizationContext.SetSynchronizationContext(null);
            _addin.OnGenerateDrawing();
            var active = typeof(SwAddin).GetProperty("IsDrawingGenerationActive", BindingFlags.NonPublic | BindingFlags.Instance);
            var clock = Stopwatch.StartNew();
            // The private flag is read by reflection and polled for up to 60 s. DoEvents pumps
            // messages so that task pane updates sent back to this thread are applied while the
            // flag is polled.
            while ((bool)active.GetValue(_addin) && clock.ElapsedMilliseconds < 60000)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // This extra pump applies any pane updates posted just before the flag cleared.
            Application.DoEvents();
            // Last() takes the newest drawing, which is the one this generation created.
            return _app.Documents.OfType<DrawingDocument>().Last();
        }

        private string Pane(string field)
        {
            // Single() requires exactly one task pane. The named private field of TaskPaneControl
            // is read by reflection and its Text is returned.
            var pane = _app.TaskPanes.Single().Content;
            return ((Control)typeof(TaskPaneControl).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pane)).Text;
        }

        private static double[] DimensionsMm(DrawingDocument drawing) =>
            drawing.AllAnnotations.Where(a => a.Kind == "dimension").Select(a => Math.Round(a.Value * 1000, 2)).OrderBy(v => v).ToArray();

        [Fact]
        public void GenerateDrawingPlacesThePlannedViewsWithMeasuredDimensions()
        {
            // The chamfer goes through the router's cad_verb before generation, so the part being
            // drawn carries it.
            var chamfer = AddinHostTests.Router(_addin).Execute(new BridgeRequest
            {
                Command = "cad_verb",
                Args = new Dictionary<string, object> { ["document"] = "plate", ["name"] = "part.chamfer", ["params"] = JObject.FromObject(new { distance_mm = 1.5, selector = "vertical_edges" }) },
            });
            Assert.True(chamfer.Ok, chamfer.Error);

            // A second click while the first run is still going is turned away.
            SynchronizationContext.SetSynchronizationContext(null);
            // This first call starts a run. The call inside Generate() is the second click, made
            // while that run is still active.
            _addin.OnGenerateDrawing();
            var drawing = Generate();
            // Only one drawing exists, so the second click created none.
            Assert.Single(_app.Documents.OfType<DrawingDocument>());

            Assert.Equal(new[] { "*Front", "*Top", "*Right", "*Isometric" }, drawing.AllViews.Select(v => v.Orientation));
            Assert.Equal(new[] { 10.0, 80.0, 120.0 }, DimensionsMm(drawing));
            var table = drawing.AllAnnotations.Single(a => a.Kind == "table");
            // The first row of Cells is the header, so the table holds 5 hole rows.
            Assert.Equal(5, table.Cells.Count - 1);
            Assert.Equal("Generation Complete", Pane("_resultLabel"));
            Assert.Equal("Views: 4  |  Dimensions: 3", Pane("_viewCountLabel"));
            // This violation comes from the RequiredProperty check in the standards file written
            // by the constructor.
            Assert.Contains("Standards violation: The drawing names its checker: custom property 'CheckedBy' is missing", Pane("_logBox"));
            // The table's rows are where the plan put its holes, from the planned datum hole; the two
            // hole sizes the table gives and the chamfer have no dimension.
            string log = File.ReadAllText(PluginLog.LogPath);
            Assert.Contains("Hole table audit on '" + table.View + "': table matches the plan.", log);
            Assert.Contains("Completeness check found 3 missing dimensions", log);
        }

        [Fact]
        public void DeletingADimensionAndSavingSendsTheCorrectionReport()
        {
            var drawing = Generate();
            void DeleteFirstDimension()
            {
                // The first sub-feature of the drawing's first feature is selected and deleted,
                // which removes one dimension per call.
                var annotations = ((IFeature)drawing.FirstFeature()).GetFirstSubFeature() as IFeature;
                Assert.True(annotations.Select2(false, 0));
                ((IModelDoc2)drawing).EditDelete();
            }
            string folder = Path.Combine(_data, "corrections");
            JObject Report(int count)
            {
                // This waits up to 10 s for at least count files, then takes the count-th file in
                // name order. The second report must therefore sort after the first.
                var clock = Stopwatch.StartNew();
                while (!(Directory.Exists(folder) && Directory.GetFiles(folder).Length >= count) && clock.ElapsedMilliseconds < 10000)
                    Thread.Sleep(20);
                return JObject.Parse(File.ReadAllText(Directory.GetFiles(folder).OrderBy(f => f).ElementAt(count - 1)));
            }
            DeleteFirstDimension();
            // A dimension dragged 10 mm is reported moved; the others are not, though one was deleted.
            var moved = (IAnnotation)drawing.AllViews.Select(v => ((IView)drawing.View(v.Name)).GetFirstDisplayDimension5()).First(d => d != null).GetAnnotation();
            var at = (double[])moved.GetPosition();
            // X grows by 0.01 m, which is the 10 mm move the report should show.
            moved.SetPosition2(at[0] + 0.01, at[1], 0);
            int errors = 0, warnings = 0;
            Assert.True(((IModelDoc2)drawing).SaveAs4(Path.Combine(_data, "plate.slddrw"), 0, 1, ref errors, ref warnings));

            var report = Report(1);
            Assert.Equal("item_deleted_dimension", (string)report["changes"][0]["type"]);
            // Three dimensions were generated and one was deleted, so 2 remain.
            Assert.Equal(2, (int)report["final_state"]["dimension_count"]);
            var move = report["changes"].Single(c => (string)c["type"] == "dimension_moved");
            // The corrected x is in mm. For example, a start at 0.05 m gives 50 + 10 = 60.0,
            // compared to 6 decimal places.
            Assert.Equal(at[0] * 1000 + 10, (double)move["corrected"]["x"], 6);

            // Closing the drawing after a further deletion sends that one too.
            DeleteFirstDimension();
            _app.CloseDoc(((IModelDoc2)drawing).GetTitle());
            report = Report(2);
            Assert.Equal("item_deleted_dimension", (string)report["changes"][0]["type"]);
            // A second deletion leaves 1 of the original three.
            Assert.Equal(1, (int)report["final_state"]["dimension_count"]);
        }

        [Fact]
        public void AReviewPassKeepsTheCorrectionsThatComeFirst()
        {
            // Six planned values no edge measures and the side view dragged off the sheet: the
            // review asks for the six dimensions, then the move; a pass runs five, the move first.
            var plan = Plan(View("front", "front", 120, 120), View("right", "right", 250, 120));
            // Six dimensions, d1 to d6, have values 51 to 56 on the "step" target.
            for (int i = 1; i <= 6; i++)
                plan.Dimensions.Add(new DimensionPlan { Id = "d" + i, Type = "linear", ViewId = "front", Target = "step", Value = 50 + i });
            var executor = Execute(plan);
            var drawing = _app.Documents.OfType<DrawingDocument>().Single();
            // X is set in metres and moves the second view, "Drawing View2", to 0.41.
            drawing.FindView("Drawing View2").X = 0.41;

            SynchronizationContext.SetSynchronizationContext(null);
            // The context is cleared so Wait() on the async loop cannot block a continuation that
            // would need this thread.
            executor.RunReviewLoopAsync(plan, 1, new CloudService(PluginConfig.Load().ApiBaseUrl, "company-key")).Wait();

            // Index 2 of the outline is taken as the view's right edge. Staying within 0.42 m
            // shows that the move ran in the single pass.
            Assert.InRange(((double[])((IView)drawing.View("Drawing View2")).GetOutline())[2], 0, 0.42);
        }

        // ---- the placement rules generation rests on, with plans made here

        private DrawingExecutor Execute(DrawingPlan plan)
        {
            // Views are placed first, because dimensions and annotations refer to them by ViewId.
            var executor = new DrawingExecutor(_app);
            executor.ExecuteViews((IModelDoc2)_app.Active, plan);
            executor.ExecuteDimensionsAndAnnotations(plan);
            return executor;
        }

        /// <summary>
        /// All hand-made plans use A3 at 1:1, third-angle projection, in mm.
        /// </summary>
        private static DrawingPlan Plan(params ViewPlan[] views) => new DrawingPlan
        {
            SheetSize = "A3", ScaleNumerator = 1, ScaleDenominator = 1, ProjectionAngle = "3rd-angle", Units = "mm", Views = views.ToList(),
        };

        private static ViewPlan View(string id, string orientation, double x, double y) =>
            new ViewPlan { Id = id, Type = "base", Orientation = orientation, PositionX = x, PositionY = y };

        /// <summary>
        /// Every hole has Y 10 and diameter 10. Only X and Z vary between calls.
        /// </summary>
        private static HolePointRef Hole(double x, double z) => new HolePointRef { X = x, Y = 10, Z = z, Diameter = 10 };

        [Fact]
        public void APlannedDimensionStaysOnlyWhenTheGeometryMeasuresItsValue()
        {
            var plan = Plan(View("front", "front", 120, 120), View("top", "top", 120, 200));
            plan.Dimensions.Add(new DimensionPlan { Id = "width", Type = "linear", ViewId = "front", Target = "length", Value = 120 });
            plan.Dimensions.Add(new DimensionPlan { Id = "none", Type = "linear", ViewId = "front", Target = "step", Value = 55 });
            plan.Dimensions.Add(new DimensionPlan { Id = "edge", Type = "hole_location", ViewId = "top", Axis = "X", Value = 15, PointA = Hole(-45, 25) });
            plan.Dimensions.Add(new DimensionPlan { Id = "edge2", Type = "hole_location", ViewId = "top", Axis = "X", Value = 15, PointA = Hole(45, -25) });
            // The holes at X −45 and 45 are 90 apart, so "pitch" is measured and kept.
            plan.Dimensions.Add(new DimensionPlan { Id = "pitch", Type = "datum_offset", ViewId = "top", Axis = "X", Value = 90, PointA = Hole(-45, 25), PointB = Hole(45, 25) });
            // "wrong" asks for 91 across the same 90 mm pair. It is not placed; it becomes a
            // manual note and is listed for human review.
            plan.Dimensions.Add(new DimensionPlan { Id = "wrong", Type = "datum_offset", ViewId = "top", Axis = "X", Value = 91, PointA = Hole(-45, 25), PointB = Hole(45, 25) });

            var executor = Execute(plan);

            var none = executor.DimensionOutcomes.Single(o => o.DimensionId == "none");
            Assert.False(none.Created);
            Assert.Contains("could be selected for target=step value=55", none.Detail);
            var drawing = _app.Documents.OfType<DrawingDocument>().Single();
            // Two dimensions of one value are two measurements, not duplicates.
            Assert.Equal(0, new DrawingModifier(_app, drawing, drawing, new Dictionary<string, IView>()).DeleteAllDuplicateDimensions());
            // The result holds width 120, both 15 mm edge distances and the 90 pitch. "none" and
            // "wrong" are absent.
            Assert.Equal(new[] { 15.0, 15.0, 90.0, 120.0 }, DimensionsMm(drawing));
            Assert.Contains(drawing.AllAnnotations, a => a.Kind == "note" && a.Text.StartsWith("[ADD DIM MANUALLY] 91.00 IN X"));
            Assert.Contains(executor.NeedsHumanReview, u => u.ItemId == "wrong");
        }

        [Fact]
        public void EdgePairsAndHolesSeenEdgeOnAreReadOnTheSheet()
        {
            // In the front view: the thickness between two edges parallel on the sheet, and the
            // 20 mm hole, seen there edge-on, called out beside the view level with the hole.
            var plan = Plan(View("front", "front", 120, 120));
            // The bilateral tolerance is +0.1 / −0.05 mm.
            plan.Dimensions.Add(new DimensionPlan { Id = "t", Type = "linear", ViewId = "front", Target = "step", Value = 10, ToleranceType = "bilateral", ToleranceUpper = 0.1, ToleranceLower = -0.05 });
            plan.Dimensions.Add(new DimensionPlan { Id = "d", Type = "diameter", ViewId = "front", Target = "hole", Value = 20 });

            Execute(plan);

            var drawing = _app.Documents.OfType<DrawingDocument>().Single();
            Assert.Equal(new[] { 10.0, 20.0 }, DimensionsMm(drawing));
            // A value of 0.015 m separates the 20 mm hole from the 10 mm thickness.
            var dia = drawing.AllAnnotations.Single(a => a.Kind == "dimension" && a.Value > 0.015);
            Assert.True(dia.X > 0.06 && Math.Abs(dia.Y) < 0.006);   // the view spans x ±0.06, y ±0.005 about its centre
            var thickness = drawing.AllAnnotations.Single(a => a.Kind == "dimension" && a.Value < 0.015);
            // The tolerances come back in metres: −0.05 mm is −0.00005 and 0.1 mm is 0.0001.
            Assert.Equal(new[] { -0.00005, 0.0001 }, new[] { thickness.TolMin, thickness.TolMax });
        }

        [Fact]
        public void ASecondHoleTableOnAViewReplacesTheFirstWithItsTags()
        {
            var plan = Plan(View("front", "front", 120, 120), View("top", "top", 120, 200));
            // Two identical hole tables are planned for the same view at the same spot.
            for (int i = 0; i < 2; i++)
                plan.Annotations.Add(new AnnotationPlan { Id = "holes" + i, Type = "hole_table", ViewId = "top", ExpectedHoleCount = 5, PositionX = 260, PositionY = 280 });

            Execute(plan);

            var drawing = _app.Documents.OfType<DrawingDocument>().Single();
            var table = drawing.AllAnnotations.Single(a => a.Kind == "table");
            // Only one table survives. The first column of its rows after the header is tagged 1
            // to 5.
            Assert.Equal(new[] { "1", "2", "3", "4", "5" }, table.Cells.Skip(1).Select(r => r[0]));
            // Each tag note points at the surviving table's Id, and there are five of them.
            Assert.Equal(5, drawing.AllAnnotations.Count(a => a.Kind == "note" && a.Table == table.Id));
            Assert.Single(drawing.AllAnnotations, a => a.Kind == "datumorigin");
        }

        [Fact]
        public void ViewsPlannedOverEachOtherOrOffTheSheetEndUpApartOnIt()
        {
            // The two views are planned 10 mm apart in each direction, so they overlap, and both
            // sit near the sheet's right edge.
            var plan = Plan(View("front", "front", 390, 150), View("right", "right", 380, 160));

            Execute(plan);

            var drawing = _app.Documents.OfType<DrawingDocument>().Single();
            var outlines = drawing.AllViews.Select(v => (double[])((IView)drawing.View(v.Name)).GetOutline()).ToList();
            // Every view outline must lie within x 0.008–0.412 m and y 0.068–0.289 m.
            Assert.All(outlines, o => Assert.True(o[0] >= 0.008 && o[1] >= 0.068 && o[2] <= 0.412 && o[3] <= 0.289));
            // The views count as apart when at least 0.02 m separates them on either axis.
            Assert.True(outlines[0][2] + 0.02 <= outlines[1][0] || outlines[1][2] + 0.02 <= outlines[0][0]
                || outlines[0][3] + 0.02 <= outlines[1][1] || outlines[1][3] + 0.02 <= outlines[0][1]);
        }
    }
}
