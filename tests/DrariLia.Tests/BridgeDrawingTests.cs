/*
 * Drives the drawing commands end to end through the router of a connected add-in. Each test gets
 * a fresh temp folder holding a copy of the sample plate, a CloudServer on a free port whose URL
 * and key are saved with PluginConfig, and an add-in connected to a new SldWorksApp. Requests are
 * serialized to JSON and read back into BridgeRequest, so arguments arrive shaped as the bridge
 * delivers them. Generation finishes asynchronously, so tests poll the add-in's private
 * IsDrawingGenerationActive property while pumping messages. Dispose disconnects, stops the
 * server, turns AutoInstall back on and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DrariLia.Copilot;
using DrariLia.Models;
using GarteVel.Cloud;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.StandIn;
using Xunit;

namespace DrariLia.Tests
{
    // The drawing commands as the sidecar sends them: the add-in connected as SolidWorks
    // starts it, the cloud stand-in in-process and named in config.json, the plate copied
    // into a folder of its own.
    public class BridgeDrawingTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format gives each test instance its own folder, which Dispose removes
        /// recursively.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "bridge-drawing-" + Guid.NewGuid().ToString("N"));
        private readonly CloudServer _cloud;
        private readonly SldWorksApp _app = new SldWorksApp();
        private readonly SwAddin _addin = new SwAddin();
        private readonly CopilotCommandRouter _router;

        public BridgeDrawingTests()
        {
            // Generation resumes where its awaited cloud calls end, not on a context an earlier
            // test's controls left (Mono posts those to the thread of the process's first control).
            WindowsFormsSynchronizationContext.AutoInstall = false;
            // Clearing the current context makes awaited cloud calls resume on pool threads, as
            // the comment above requires.
            SynchronizationContext.SetSynchronizationContext(null);
            Directory.CreateDirectory(_dir);
            File.Copy(AddinHostTests.SamplePart, Path.Combine(_dir, "plate.sldprt"));
            // The cloud server and the saved config must agree on this port, or the add-in talks
            // to nothing.
            int port = AddinHostTests.FreePort();
            _cloud = new CloudServer(port, Path.Combine(_dir, "cloud")).Start();
            // Save writes a config that every test in the assembly shares. The assembly-wide
            // CollectionBehavior keeps tests from writing it at the same time.
            new PluginConfig { ApiBaseUrl = "http://127.0.0.1:" + port, ApiKey = "company-key" }.Save();
            // The config is written before ConnectToSW, so it is in place by the time the add-in
            // connects.
            Assert.True(_addin.ConnectToSW(_app, 1));
            // The router is pulled out after connecting, because the add-in only holds a host once
            // ConnectToSW has run.
            _router = AddinHostTests.Router(_addin);
        }

        public void Dispose()
        {
            // The add-in is disconnected before the server stops and before the folder, with its
            // plate and cloud data, is deleted.
            _addin.DisconnectFromSW();
            _cloud.Stop();
            WindowsFormsSynchronizationContext.AutoInstall = true;
            Directory.Delete(_dir, true);
        }

        // The request as the bridge receives it: JSON read into a BridgeRequest.
        private JObject Run(string command, object args = null) => JObject.FromObject(_router.Execute(
            JsonConvert.DeserializeObject<BridgeRequest>(JsonConvert.SerializeObject(new { command, args = args ?? new { }, request_id = "t" }))));

        // From a bridge thread, while this (the CAD) thread runs its messages.
        private JObject RunFromBridge(string command, object args)
        {
            // The command runs on a pool thread while this thread calls DoEvents every 5 ms until
            // it completes. Work the router hands back to this thread can then run instead of
            // waiting forever.
            var call = Task.Run(() => Run(command, args));
            while (!call.IsCompleted)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
            // Result rethrows a handler's exception wrapped in an AggregateException.
            return call.Result;
        }

        private static JToken Result(JObject response)
        {
            // The failure message joins error_code and error, so a refused command shows its
            // reason in the test output.
            Assert.True((bool)response["ok"], (string)response["error_code"] + ": " + (string)response["error"]);
            return response["result"];
        }

        private PartDocument OpenPlate()
        {
            int errors = 0, warnings = 0;
            return (PartDocument)_app.OpenDoc6(Path.Combine(_dir, "plate.sldprt"), 1, 0, "", ref errors, ref warnings);
        }

        private void WaitForGeneration()
        {
            // Polls every 10 ms for up to 60 s. It returns after the timeout even if generation is
            // still active, so a hang shows up as a later assertion failure rather than here.
            var active = typeof(SwAddin).GetProperty("IsDrawingGenerationActive", BindingFlags.NonPublic | BindingFlags.Instance);
            var clock = Stopwatch.StartNew();
            while ((bool)active.GetValue(_addin) && clock.ElapsedMilliseconds < 60000)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // One more DoEvents runs messages queued just as generation ended.
            Application.DoEvents();
        }

        private DrawingDocument Generate()
        {
            Assert.True((bool)Result(Run("generate_drawing"))["started"]);
            WaitForGeneration();
            // The newest drawing document is taken as the one generation produced.
            return _app.Documents.OfType<DrawingDocument>().Last();
        }

        [Fact]
        public void GenerateDrawingRunsThePipelineShowsItInStatusAndRefusesASecondRun()
        {
            // With nothing open, generation refuses before any cloud call.
            Assert.Equal("no_active_document", (string)Run("generate_drawing")["error_code"]);
            var plate = OpenPlate();

            var started = Result(Run("generate_drawing"));
            // The status is captured right after starting, while generation is still in its first
            // phases.
            var running = _router.GetStatus();
            // Activating the plate again keeps the second request from being refused for the
            // active document's type, so its busy code can only come from the running generation.
            _app.Activate(plate);
            var second = Run("generate_drawing");
            // Verify is refused as busy as well, so the exclusive slot covers different commands,
            // not only a repeat of the same one.
            var verify = Run("verify_drawing");
            WaitForGeneration();

            Assert.Equal("plate.sldprt", started["document"]);
            Assert.Equal("generate_drawing", running.Operation);
            Assert.NotEqual("finished", running.Progress["phase"]);
            Assert.Equal("busy", (string)second["error_code"]);
            Assert.Equal("busy", (string)verify["error_code"]);
            var finished = _router.GetStatus().Progress;
            Assert.True((bool)finished["done"] && (bool)finished["success"]);
            // Single also proves the refused second request did not create a drawing.
            Assert.Equal(4, _app.Documents.OfType<DrawingDocument>().Single().AllViews.Count());
        }

        [Fact]
        public void BatchSavesOneDrawingPerModelAndSkipsModelsThatHaveOne()
        {
            // A second model. Its drawing must be named after it and point at it, not at the plate
            // it was copied from.
            File.Copy(AddinHostTests.SamplePart, Path.Combine(_dir, "bracket.sldprt"));
            // The "~$" name must be skipped: the summary counts two models and the output holds
            // only two drawings.
            File.Copy(AddinHostTests.SamplePart, Path.Combine(_dir, "~$plate.sldprt"));
            string output = Path.Combine(_dir, "drawings");
            var args = new { folder = _dir, output_folder = output };

            var first = Result(RunFromBridge("generate_drawings_batch", args));
            // The second run finds both drawings already in the output folder, so it processes 0
            // and skips 2.
            var again = Result(RunFromBridge("generate_drawings_batch", args));

            Assert.Equal("2 generated, 0 failed, 0 skipped (already had drawings)", (string)first["summary"]);
            Assert.Equal(new[] { "bracket.SLDDRW", "plate.SLDDRW" }, Directory.GetFiles(output).Select(Path.GetFileName).OrderBy(n => n));
            // The batch closes every document it opened, including the drawings it saved.
            Assert.Empty(_app.Documents);
            int errors = 0;
            var saved = (DrawingDocument)_app.Files.Open(Path.Combine(output, "bracket.SLDDRW"), ref errors);
            // Every view of the saved drawing references bracket.sldprt in the source folder.
            Assert.All(saved.AllViews, v => Assert.Equal(Path.Combine(_dir, "bracket.sldprt"), v.ModelPath));
            Assert.Equal(new object[] { 0, 2 }, new object[] { (int)again["processed"], (int)again["skipped"] });
        }

        [Fact]
        public void BatchCountsOnlyTheChosenModelTypesAgainstItsLimitOfAHundred()
        {
            // The batch refuses before it opens anything, so the files' contents do not matter.
            string mixed = Path.Combine(_dir, "mixed"), many = Path.Combine(_dir, "many");
            // Worked case: with recursive set and file_types limited to parts, a.sldprt, b.SLDPRT
            // and sub/d.sldprt match, giving 3. c.sldasm (another type), ~$a.sldprt and notes.txt
            // do not count, and 3 exceeds max_files 2.
            Directory.CreateDirectory(Path.Combine(mixed, "sub"));
            Directory.CreateDirectory(many);
            foreach (string name in new[] { "a.sldprt", "b.SLDPRT", "~$a.sldprt", "c.sldasm", "notes.txt", "sub/d.sldprt" })
                File.WriteAllText(Path.Combine(mixed, name), "");
            // 101 parts, with max_files 500 requested, are still refused at 100, so the requested
            // limit cannot rise above 100.
            for (int i = 0; i < 101; i++) File.WriteAllText(Path.Combine(many, "p" + i + ".sldprt"), "");

            var parts = Run("generate_drawings_batch", new { folder = mixed, recursive = true, file_types = new[] { "part" }, max_files = 2 });
            var tooMany = Run("generate_drawings_batch", new { folder = many, max_files = 500 });

            Assert.Equal("bad_request", (string)parts["error_code"]);
            Assert.Contains("has 3 matching documents, above the batch-drawing limit of 2", (string)parts["error"]);
            Assert.Contains("has 101 matching documents, above the batch-drawing limit of 100", (string)tooMany["error"]);
        }

        [Fact]
        public void DrawingContextReadsTheActiveDrawingAndASavedOneWithItsModel()
        {
            var plate = OpenPlate();
            // While a part is active, get_drawing_context refuses it as the wrong document type.
            Assert.Equal("wrong_document_type", (string)Run("get_drawing_context")["error_code"]);
            var drawing = Generate();
            var context = Result(Run("get_drawing_context"));
            string saved = Path.Combine(_dir, "plate.slddrw");
            int errors = 0, warnings = 0;
            // The drawing is saved and both documents are closed, so open_document must load the
            // drawing from disk and find its model on its own.
            Assert.True(drawing.SaveAs4(saved, 0, 1, ref errors, ref warnings));
            _app.CloseDoc(drawing.GetTitle());
            _app.CloseDoc(plate.GetTitle());

            var opened = Result(Run("open_document", new { path = saved }))["drawing"];

            var views = context["views"];
            Assert.Equal(new[] { "Front (Front)", "Top (Top)", "Right (Right)", "Isometric (Isometric/oblique)" }, views.Select(v => (string)v["orientation"]));
            // The dimension values from all views are flattened and sorted, so the check does not
            // depend on which view holds which dimension.
            Assert.Equal(new[] { 10.0, 80.0, 120.0 }, views.SelectMany(v => v["dimensions"]).Select(d => (double)d["value_mm"]).OrderBy(v => v));
            Assert.Equal(6, context["tables"].Single()["rows"].Count());
            Assert.NotEmpty((string)context["image_base64"]);
            Assert.All(views, v => Assert.NotEmpty((string)v["image_base64"]));
            string platePath = Path.Combine(_dir, "plate.sldprt");
            // Both the live context and the reopened file name the plate in the temp folder as
            // their only referenced model.
            Assert.Equal(new[] { platePath }, context["referenced_models"].Select(p => (string)p));
            Assert.Equal(new[] { platePath }, opened["referenced_models"].Select(p => (string)p));
            Assert.Equal(120.0, (double)opened["referenced_model_geometry"][0]["bounding_box_mm"]["width"]);
            // The open_document result carries no image, unlike the active-drawing context.
            Assert.Null(opened["image_base64"]);
        }

        [Fact]
        public void VerifyGradesTheDrawingWithoutChangingIt()
        {
            OpenPlate();
            var drawing = Generate();
            // The drawing's state is serialized before and after verifying. Equal strings show
            // that verify with the generated profile changed nothing.
            string before = JsonConvert.SerializeObject(drawing.State);

            var generated = Result(Run("verify_drawing", new { profile = "generated" }));
            string after = JsonConvert.SerializeObject(drawing.State);
            drawing.FindView("Drawing View3").X = 0.41;   // a drafter dragged the side view off the sheet
            // Without a profile the review reports itself as foreign. include_image false leaves
            // image_base64 null.
            var foreign = Result(Run("verify_drawing", new { include_image = false }));

            Assert.False((bool)generated["mutated"]);
            Assert.Equal(before, after);
            Assert.Equal(new object[] { "generated", true }, new object[] { (string)generated["review"]["review_profile"], (bool)generated["review"]["pass_review"] });
            Assert.NotEmpty((string)generated["image_base64"]);
            Assert.Equal("foreign", (string)foreign["review"]["review_profile"]);
            Assert.False((bool)foreign["review"]["pass_review"]);
            // The views_on_sheet check anchors exactly one view, the one that was moved.
            var offSheet = foreign["review"]["checklist"].Single(c => (string)c["id"] == "views_on_sheet");
            Assert.Equal("Drawing View3", (string)offSheet["anchors"].Single()["view"]);
            Assert.Null(foreign["image_base64"]);
        }

        [Fact]
        public void ADxfImportedAsADrawingIsReadWithItsTexts()
        {
            string dxf = Path.Combine(_dir, "flange.dxf");
            // The file is written as DXF group-code/value lines: an ENTITIES section with two
            // LINEs, a CIRCLE and a TEXT whose string must come back as a sheet note.
            File.WriteAllText(dxf, string.Join("\n", "0", "SECTION", "2", "ENTITIES",
                "0", "LINE", "10", "0", "20", "0", "11", "300", "21", "0", "0", "LINE", "10", "300", "20", "0", "11", "300", "21", "200",
                "0", "CIRCLE", "10", "150", "20", "100", "40", "20", "0", "TEXT", "10", "5", "20", "5", "40", "3.5", "1", "FLANGE 300x200",
                "0", "ENDSEC", "0", "EOF"));

            var imported = Result(Run("import_dxf_dwg", new { path = dxf, target = "drawing", screenshot = false }));

            // The document is named after the file without its extension.
            Assert.Equal(new[] { "drawing", "flange" }, new[] { (string)imported["target"], (string)imported["document"] });
            Assert.Equal(new[] { "FLANGE 300x200" }, imported["drawing"]["sheet_notes"].Select(n => (string)n));
            // Importing with target drawing leaves a drawing as the active document.
            Assert.IsType<DrawingDocument>(_app.Active);
        }
    }
}
