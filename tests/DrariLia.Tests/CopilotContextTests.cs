/*
 * Drives the add-in's Copilot command router the way its bridge would, against a plate part opened
 * through the SolidWorks API objects the tests build. It checks what each command reports: part
 * and assembly geometry, context, the model hash, batch status and cancel, opening, importing,
 * saving and screenshots. The constructor gives every test a freshly connected add-in. Dispose
 * disconnects it and removes the temporary folders the test made. Most commands run on the test
 * thread. RunFromBridge and the batch test issue them from a pool thread while this thread pumps
 * messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DrariLia.Copilot;
using DrariLia.Core;
using DrariLia.Models;
using SolidWorks.Interop.sldworks;
using SolidWorks.StandIn;
using Xunit;

namespace DrariLia.Tests
{
    // The add-in as SolidWorks starts it, with the plate open; commands go to the
    // router its Copilot host registered them on.
    public class CopilotContextTests : IDisposable
    {
        private readonly SldWorksApp _app = new SldWorksApp();
        private readonly SwAddin _addin = new SwAddin();
        private readonly CopilotCommandRouter _router;

        /// <summary>
        /// Connecting must succeed before the router is fetched, since the router is taken from the
        /// connected add-in.
        /// </summary>
        public CopilotContextTests()
        {
            Assert.True(_addin.ConnectToSW(_app, 1));
            _router = AddinHostTests.Router(_addin);
        }

        private readonly List<string> _tempDirs = new List<string>();

        public void Dispose()
        {
            // The add-in is disconnected before the folders go; each folder is deleted recursively
            // with whatever the test wrote into it.
            _addin.DisconnectFromSW();
            foreach (var dir in _tempDirs) Directory.Delete(dir, true);
        }

        /// <summary>
        /// Reads a private instance field by name; a misspelt name makes GetField return null and
        /// the call throw NullReferenceException.
        /// </summary>
        private static object Field(object owner, string name) =>
            owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        private PartDocument OpenPlate()
        {
            int errors = 0, warnings = 0;
            // The error and warning counts are filled by OpenDoc6 and then ignored. The cast means
            // the sample must open as a PartDocument.
            return (PartDocument)_app.OpenDoc6(AddinHostTests.SamplePart, 1, 0, "", ref errors, ref warnings);
        }

        /// <summary>
        /// The command name doubles as the request id. A null args becomes an empty dictionary, so
        /// the router always gets one.
        /// </summary>
        private BridgeResponse Run(string command, Dictionary<string, object> args = null) =>
            _router.Execute(new BridgeRequest { Command = command, RequestId = command, Args = args ?? new Dictionary<string, object>() });

        // As the bridge does it: from another thread, while this (the CAD) thread runs its messages.
        private BridgeResponse RunFromBridge(string command, Dictionary<string, object> args)
        {
            // The loop polls every 5 ms and runs DoEvents, so work the router posts back to this
            // thread gets its turn. Result then gives the response, or throws an
            // AggregateException if the call faulted.
            var call = Task.Run(() => Run(command, args));
            while (!call.IsCompleted)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
            return call.Result;
        }

        private string TempFile(string name, string text)
        {
            // Each call makes its own GUID-named folder under the temp path, so two files of the
            // same name never collide. The folder is recorded so Dispose can delete it.
            string dir = Path.Combine(Path.GetTempPath(), "ctx-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            _tempDirs.Add(dir);
            File.WriteAllText(Path.Combine(dir, name), text);
            return Path.Combine(dir, name);
        }

        private static Dictionary<string, object> Result(BridgeResponse response)
        {
            // A refusal fails the test here with its code and message, so later casts only ever
            // see a successful result.
            Assert.True(response.Ok, response.ErrorCode + ": " + response.Error);
            return (Dictionary<string, object>)response.Result;
        }

        [Fact]
        public void GetGeometryDescribesThePlateWithItsHoles()
        {
            OpenPlate();

            var geometry = Result(Run("get_geometry"));

            var box = (Dictionary<string, object>)geometry["bounding_box_mm"];
            // The plate's box is 120 × 10 × 80 mm; 10 mm is its thickness, matching the hole
            // lengths checked in the next test.
            Assert.Equal(new object[] { 120.0, 10.0, 80.0 }, new[] { box["width"], box["height"], box["depth"] });
            Assert.Equal("AISI 1020", geometry["material"]);
            Assert.Equal(0.704, (double)geometry["mass_kg"], 3);
            var holes = (List<Dictionary<string, object>>)geometry["cylindrical_faces"];
            // Five holes, four of 10 mm and one of 20 mm, are sorted so the order the extractor
            // finds them in does not matter.
            Assert.Equal(new[] { 10.0, 10.0, 10.0, 10.0, 20.0 }, holes.Select(h => (double)h["diameter"]).OrderBy(d => d));
            Assert.All(holes, h => Assert.True((bool)h["is_internal"]));
            Assert.All(holes, h => Assert.Equal("Cut-Extrude1", h["parent"]));
            Assert.Contains(((List<Dictionary<string, object>>)geometry["features"]), f => (string)f["name"] == "Boss-Extrude1");

            // Sub-types and instance counts come from each feature's definition.
            Result(Run("modify_feature_graph", new Dictionary<string, object>
            {
                ["document"] = "plate",
                ["graph"] = new
                {
                    sketches = new object[]
                    {
                        new { id = "cb", plane = "top", offset_mm = 10, entities = new[] { new { type = "point", x = -20, y = 0 } } },
                        new { id = "pocket", plane = "top", offset_mm = 10, entities = new[] { new { type = "circle", cx = 20, cy = 0, diameter_mm = 4 } } },
                    },
                    features = new object[]
                    {
                        new { id = "cb", type = "hole_wizard", sketch = "cb", hole_type = "counterbore", size = "M6" },
                        new { id = "pocket", type = "cut", sketch = "pocket", end_condition = "blind", depth_mm = 3 },
                        new { id = "row", type = "linear_pattern", seed = "pocket", count = 4, spacing_mm = 8 },
                    },
                },
            }));
            // Only features with a sub-type or an instance count other than one are kept, so
            // Boss-Extrude1 drops out. The pattern has no sub-type, so its name and count join
            // around an empty string, giving "LPattern1  4" with two spaces.
            var features = ((List<Dictionary<string, object>>)Result(Run("get_context"))["features"])
                .Where(f => f["sub_type"] != null || (int)f["instances"] != 1);
            Assert.Equal(new[] { "Cut-Extrude1 through_all 1", "Hole1 counterbore 1", "Cut-Extrude2 blind 1", "LPattern1  4" },
                features.Select(f => f["name"] + " " + f["sub_type"] + " " + f["instances"]));
        }

        [Fact]
        public void HolePositionsComeOutInModelMillimetres()
        {
            var plate = OpenPlate();
            // The extractor is the add-in's own private instance, read by reflection, so this
            // exercises the same object the commands use.
            var extractor = (FeatureExtractor)Field(_addin, "_featureExtractor");

            var data = extractor.ExtractQuick(plate);
            // The enrichment pass is given the object ExtractQuick returned and fills its
            // cylinders, circular edges and face count in place.
            extractor.ExtractBRepEnrichment(plate, data);

            // The plate lies on the Top plane: sketch (x, y) is model (x, -z), 10 mm thick along +Y.
            var small = data.CylindricalFaces.Where(c => Math.Abs(c.Diameter - 10) < 1e-6)
                .Select(c => (Math.Round(c.AxisOrigin.X, 3), Math.Round(c.AxisOrigin.Z, 3))).OrderBy(p => p);
            Assert.Equal(new[] { (-45.0, -25.0), (-45.0, 25.0), (45.0, -25.0), (45.0, 25.0) }, small);
            Assert.All(data.CylindricalFaces, c => Assert.Equal(10.0, c.Length, 6));
            // Of the 20 mm hole's two round edges, Y > 5 picks the one on the top face at Y = 10.
            var top = data.CircularEdges.Single(e => e.Diameter > 19 && e.Center.Y > 5);
            Assert.Equal(new[] { 0.0, 10.0, 0.0 }, new[] { top.Center.X, top.Center.Y, top.Center.Z }.Select(v => Math.Round(v, 6)));
            // Ten circular edges are the two ends of each of the five holes. Eleven faces are the
            // block's six faces plus the five hole walls.
            Assert.Equal(10, data.CircularEdges.Count);
            Assert.Equal(11, data.FaceCount);
            Assert.Equal("PL-100", data.CustomProperties["PartNo"]);
        }

        [Fact]
        public void ModelHashStaysForTheSamePartAndChangesWhenAHoleMoves()
        {
            var plate = OpenPlate();
            // A local function, so every check goes through the full get_context command instead
            // of a value the test holds.
            string Hash() => (string)Result(Run("get_context"))["model_hash"];
            string first = Hash();
            Assert.Equal(first, Hash());

            // Moving a hole keeps the box, the mass and the counts: only the geometry tells.
            plate.Data.Sketches[1].Segments[0].Cx += 0.005;
            // Changed() follows the direct edit of the sketch data so the plate takes the new
            // position into account before the hash is asked for.
            plate.Changed();
            string moved = Hash();
            Assert.NotEqual(first, moved);

            plate.Data.Sketches[1].Segments[0].Cx -= 0.005;
            plate.Changed();
            // Moving the circle back restores the first hash, so the hash follows the geometry and
            // not how many times the part changed.
            Assert.Equal(first, Hash());
        }
    
        [Fact]
        public void AnAssemblyIsDescribedByItsPlacedComponents()
        {
            var assembly = (AssemblyDocument)_app.NewDocument("Assembly.asmdot", 0, 0, 0);
            assembly.AddComponent5(AddinHostTests.SamplePart, 0, "", false, "", 0, 0, 0);
            // The second copy is placed 0.05 along Y. That is why the assembly box is 60 mm high:
            // a 50 mm offset plus the 10 mm plate.
            assembly.AddComponent5(AddinHostTests.SamplePart, 0, "", false, "", 0, 0.05, 0);

            var geometry = Result(Run("get_geometry"));

            var components = ((List<Dictionary<string, object>>)geometry["features"]).Where(f => (string)f["type"] == "Component");
            Assert.Equal(new[] { "plate-1", "plate-2" }, components.Select(c => (string)c["name"]));
            Assert.Equal(60.0, ((Dictionary<string, object>)geometry["bounding_box_mm"])["height"]);
            // The mass is about twice the single plate's 0.704 kg. The ten cylinders are five from
            // each placed copy.
            Assert.Equal(1.409, (double)geometry["mass_kg"], 3);
            Assert.Equal(10, ((List<Dictionary<string, object>>)geometry["cylindrical_faces"]).Count);
            // The components' edges are placed with their faces: 12 straight and 10 round edges each.
            Assert.Equal(new object[] { 44, 20 }, new[] { geometry["edge_count"], geometry["circular_edge_count"] });
            Assert.All((List<Dictionary<string, object>>)geometry["cylindrical_faces"], c => Assert.Equal(10.0, c["length"]));
            Assert.Equal("AISI 1020", geometry["material"]);
        }

        [Fact]
        public void StatusShowsARunningBatchAndCancelStopsItAfterTheCurrentFile()
        {
            var files = new List<string> { TempFile("a.sldprt", "not a part"), TempFile("b.sldprt", "not a part") };
            // The batch runs on a bridge thread and waits for this thread to open its first file.
            var batch = Task.Run(() => Run("generate_drawings_batch", new Dictionary<string, object> { ["files"] = files }));
            // Waits up to 500 × 10 ms, five seconds, for the router to report the batch. The batch
            // cannot open its file yet, because this thread is not pumping messages.
            for (int i = 0; i < 500 && _router.GetStatus().Operation == null; i++) Thread.Sleep(10);

            var cancel = Result(Run("cancel_operation"));
            // Status is read right after cancel, while the batch still waits on this thread. It
            // must still show the batch as busy with cancel requested.
            var status = _router.GetStatus();
            while (!batch.IsCompleted)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }

            Assert.True((bool)cancel["cancelling"]);
            Assert.Equal("generate_drawings_batch", cancel["operation"]);
            Assert.True(status.Busy);
            Assert.Equal("generate_drawings_batch", status.Operation);
            Assert.True((bool)status.Progress["cancel_requested"]);
            var done = Result(batch.Result);
            Assert.True((bool)done["cancelled"]);
            // The first file opens and fails, since its text is not a part. The cancel then stops
            // the batch before the second file, so exactly one failure is counted.
            Assert.Equal(1, done["failed"]);
            Assert.Null(_router.GetStatus().Operation);
            // With the batch over there is nothing to cancel, so a second cancel reports false.
            Assert.False((bool)Result(Run("cancel_operation"))["cancelling"]);
        }

        [Fact]
        public void OpenAndImportBringFilesInAsActiveDocuments()
        {
            // The DXF text is group-code and value pairs: 0 starts an entity, 10/20 and 11/21 are
            // start and end x/y, 40 is a radius and 50/51 are arc angles. Five lines and an arc
            // centred at (50, 50), radius 10, from 0° to 180°, close a 100 × 50 outline whose arc
            // reaches y = 60. A radius-5 circle inside makes seven segments, and the box is 0, 0,
            // 100, 60.
            string dxf = TempFile("outline.dxf", string.Join("\n", "0", "SECTION", "2", "ENTITIES",
                "0", "LINE", "10", "0", "20", "0", "11", "100", "21", "0", "0", "LINE", "10", "100", "20", "0", "11", "100", "21", "50",
                "0", "LINE", "10", "100", "20", "50", "11", "60", "21", "50", "0", "ARC", "10", "50", "20", "50", "40", "10", "50", "0", "51", "180",
                "0", "LINE", "10", "40", "20", "50", "11", "0", "21", "50", "0", "LINE", "10", "0", "20", "50", "11", "0", "21", "0",
                "0", "CIRCLE", "10", "25", "20", "25", "40", "5", "0", "ENDSEC", "0", "EOF"));
            // Only the STEP header and trailer lines, with no entities between them.
            string step = TempFile("bracket.step", "ISO-10303-21;\nEND-ISO-10303-21;\n");

            var opened = Result(Run("open_document", new Dictionary<string, object> { ["path"] = AddinHostTests.SamplePart }));
            var context = (Dictionary<string, object>)opened["context"];
            Assert.Equal("plate.sldprt", context["document_name"]);
            Assert.Equal(5, context["feature_count"]);

            // Target and plane are optional: a sketch on the front plane.
            var imported = Result(Run("import_dxf_dwg", new Dictionary<string, object> { ["path"] = dxf }));
            var sketch = ((List<Dictionary<string, object>>)imported["sketches"]).Single();
            Assert.Equal("front", sketch["plane"]);
            Assert.Equal(7, sketch["segment_count"]);
            Assert.Equal(new[] { 0.0, 0.0, 100.0, 60.0 }, (double[])sketch["bbox_mm"]);
            // The imported sketch becomes the active document, titled after the file without its
            // extension.
            Assert.Equal("outline", _app.Active.GetTitle());

            var neutral = Result(Run("import_cad_file", new Dictionary<string, object> { ["path"] = step }));
            Assert.Equal("bracket", neutral["document"]);
            // Three documents are open by now: the plate, the imported outline and the STEP file.
            Assert.Equal(3, ((Dictionary<string, object>)neutral["context"])["open_document_count"]);
            Assert.NotEmpty((string)neutral["image_base64"]);
        }

        [Fact]
        public void SaveDocumentNamesTheFileAfterTheDocumentWithOneExtension()
        {
            OpenPlate();
            // A bare folder name, not a full path; the response says where the file went. That
            // folder is not in _tempDirs, so the test deletes it itself.
            string folder = "ctx-" + Guid.NewGuid().ToString("N");

            var saved = Result(Run("save_document", new Dictionary<string, object> { ["folder"] = folder }));

            string path = (string)saved["saved_path"];
            // The name keeps the title's stem with a single extension, not "plate.sldprt.SLDPRT".
            Assert.Equal("plate.SLDPRT", Path.GetFileName(path));
            int errors = 0;
            // Reopening from disk and finding the extrusion as the second feature shows the file
            // holds the part itself.
            Assert.Equal("Extrusion", ((PartDocument)_app.Files.Open(path, ref errors)).Data.Features[1].Type);
            Directory.Delete(Path.GetDirectoryName(path), true);
        }

        [Fact]
        public void ScreenshotIsTakenOfTheActiveModelAndNeedsOne()
        {
            // Asked before any document is open, the command fails with this code.
            Assert.Equal("no_active_document", Run("capture_model_screenshot").ErrorCode);
            OpenPlate();

            var shot = Result(Run("capture_model_screenshot"));

            // image_bytes must equal the length of the decoded base64 payload.
            Assert.Equal(shot["image_bytes"], Convert.FromBase64String((string)shot["image_base64"]).Length);
            Assert.Equal("plate.sldprt", shot["document"]);
        }

        [Fact]
        public void RefusalKeepsItsCodeAcrossTheHopToTheCadThread()
        {
            // Sent with no args at all, so the open command refuses it on the CAD thread. The
            // refusal must come back through the pool-thread hop with its code and message intact.
            var missing = RunFromBridge("open_document", new Dictionary<string, object>());

            Assert.Equal("bad_request", missing.ErrorCode);
            Assert.Contains("'path'", missing.Error);
        }
    }
}
