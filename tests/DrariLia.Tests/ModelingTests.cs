using System;
using System.IO;
using System.Linq;
using DrariLia.Copilot;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.StandIn;
using Xunit;

namespace DrariLia.Tests
{
    /// <summary>
    /// The modeling jobs through the bridge router of the CopilotHost that SwAddin starts:
    /// feature graphs, design steps, CAD verbs, assemblies and inspection.
    /// </summary>
    public class ModelingTests : IDisposable
    {
        /// <summary>
        /// Router calls and direct calls such as OpenDoc6 and CloseDoc work on this one
        /// application's documents, so a test can change the active document behind the router's
        /// back.
        /// </summary>
        private readonly SldWorksApp _app = new SldWorksApp();
        private readonly SwAddin _addin = new SwAddin();
        private readonly CopilotCommandRouter _router;

        public ModelingTests()
        {
            // Connecting has to succeed before the add-in can hand out a router.
            Assert.True(_addin.ConnectToSW(_app, 1));
            // The router comes from the connected add-in through the same helper that
            // AddinHostTests uses.
            _router = AddinHostTests.Router(_addin);
        }

        /// <summary>
        /// xUnit makes a new instance for every test, so each test connects and disconnects its own
        /// add-in.
        /// </summary>
        public void Dispose() => _addin.DisconnectFromSW();

        // A request as the bridge receives it: JSON in, JSON out.
        private JObject Call(string command, object args)
        {
            // The request is serialized and read back into a BridgeRequest, so the arguments reach
            // the router as parsed JSON under their JSON names rather than as the anonymous C#
            // object.
            var request = JsonConvert.DeserializeObject<BridgeRequest>(JsonConvert.SerializeObject(new { command, args, request_id = "t" }));
            // The response is written out as JSON and parsed again, so the tests read ok, error,
            // error_code and result by their wire names.
            return JObject.Parse(JsonConvert.SerializeObject(_router.Execute(request)));
        }

        /// <summary>
        /// Returns only the result payload, and fails the test with the router's own error text
        /// when ok is false.
        /// </summary>
        private JToken Ok(string command, object args)
        {
            var response = Call(command, args);
            Assert.True((bool)response["ok"], (string)response["error"]);
            return response["result"];
        }

        /// <summary>
        /// The parameters go under the JSON name params; the @ is needed only because params is a
        /// C# keyword.
        /// </summary>
        private JToken Verb(string document, string name, object parameters) =>
            Ok("cad_verb", new { document, name, @params = parameters });

        /// <summary>
        /// Opens AddinHostTests.SamplePart, which the tests later address as plate.sldprt; the
        /// assertion fails if no document comes back.
        /// </summary>
        private void OpenSample()
        {
            int errors = 0, warnings = 0;
            Assert.NotNull(_app.OpenDoc6(AddinHostTests.SamplePart, 1, 1, "", ref errors, ref warnings));
        }

        /// <summary>
        /// Gives the two corners of a rectangle, in millimetres, in the sketch plane's own x and y.
        /// </summary>
        private static object Rect(double x1, double y1, double x2, double y2) => new { type = "rectangle", x1, y1, x2, y2 };

        /// <summary>
        /// Takes a diameter, not a radius: Circle(-35, 0, 10) is a hole of radius 5.
        /// </summary>
        private static object Circle(double cx, double cy, double d) => new { type = "circle", cx, cy, diameter_mm = d };

        [Fact]
        public void BuildFeatureGraphMakesANewPartWithItsHoles()
        {
            // The boss sits on a sketch offset 10 mm above the base, and the pocket sketch sits at
            // 8 mm, inside the plate.
            var result = Ok("build_feature_graph", new
            {
                graph = new
                {
                    part_name = "Plate",
                    material = "AISI 1020",
                    sketches = new object[]
                    {
                        new { id = "base", plane = "top", entities = new[] { Rect(-50, -30, 50, 30) } },
                        new { id = "boss", plane = "top", offset_mm = 10, entities = new[] { Rect(-10, -10, 10, 10) } },
                        new { id = "holes", plane = "top", entities = new[] { Circle(-35, 0, 10), Circle(35, 0, 10) } },
                        new { id = "pocket", plane = "top", offset_mm = 8, entities = new[] { Rect(17, -3, 23, 3) } },
                    },
                    features = new object[]
                    {
                        new { id = "plate", type = "extrude", sketch = "base", depth_mm = 10 },
                        new { id = "boss", type = "extrude", sketch = "boss", depth_mm = 10 },
                        new { id = "holes", type = "cut", sketch = "holes", end_condition = "through_all" },
                        new { id = "pocket", type = "cut", sketch = "pocket", depth_mm = 4, direction = "forward" },
                    },
                },
            });

            // This ok belongs to the graph build inside the result, not to the router reply that
            // Ok already checked.
            Assert.True((bool)result["ok"]);
            // feature_names maps each graph id to the feature name in the model; the holes are the
            // first cut, so they get Cut-Extrude1.
            Assert.Equal("Cut-Extrude1", (string)result["feature_names"]["holes"]);
            // The pocket cuts forward (+Y) from Y 8: only the 2 mm up to the top face.
            Assert.Equal(-6 * 6 * 2, (double)result["outcomes"][3]["volume_delta_mm3"], 0);
            // Plate 100×60×10 = 60000, plus boss 20×20×10 = 4000, minus two radius-5 holes through
            // 10 mm (2·π·25·10 ≈ 1570.8), minus the 72 mm³ pocket.
            Assert.Equal(100 * 60 * 10 + 20 * 20 * 10 - 2 * Math.PI * 25 * 10 - 72, (double)result["census"]["volume_mm3"], 0);
            // The top plane maps sketch x to X and sketch y to Z, so the base rectangle spans Z
            // −30 to 30, and the parts rise from Y 0.
            Assert.Equal(new[] { -50.0, 0, -30 }, result["bbox_min_mm"].ToObject<double[]>());
            // The top at Y 20 is the boss: its sketch offset of 10 plus its depth of 10.
            Assert.Equal(new[] { 50.0, 20, 30 }, result["bbox_max_mm"].ToObject<double[]>());
            // The two holes have the same size, so they are counted together as one cylinder
            // group.
            Assert.Equal(2, (int)result["census"]["cylinders"][0]["count"]);
            // Beside the 20 mm boss the holes still run through the 10 mm plate, and the mass sits low in it.
            Assert.All(result["census"]["cylinder_faces"], h => Assert.Equal(("hole", 10.0), ((string)h["kind"], (double)h["length_mm"])));
            Assert.Equal(new[] { -0.02, 5.64, 0 }, result["census"]["centre_of_mass_mm"].ToObject<double[]>());
            // The boss merges: its base is inside the body and the plate's top loses its footprint.
            Assert.Equal(16, (int)result["census"]["faces"]["planar"]);
            // The plate's top face is 6000 minus the boss footprint of 400, the two hole circles
            // of π·25 each, and the pocket opening of 36 (6×6). The expected value is rounded to
            // one decimal, as the census reports it.
            Assert.Equal(Math.Round(100 * 60 - 20 * 20 - 2 * Math.PI * 25 - 36, 1), (double)result["census"]["planar_faces"][1]["area_mm2"]);
            Assert.Equal("AISI 1020", (string)result["material"]);
        }

        /// <summary>
        /// The sample part already has Boss-Extrude1 and Cut-Extrude1, so the new boss gets the
        /// next number.
        /// </summary>
        [Fact]
        public void ModifyFeatureGraphAddsToTheOpenPart()
        {
            // The sample must be open and active before modify_feature_graph can address it as
            // "plate".
            OpenSample();
            var result = Ok("modify_feature_graph", new
            {
                document = "plate",
                graph = new
                {
                    sketches = new[] { new { id = "boss", on_face = new { side = "top" }, entities = new[] { Circle(0, 0, 30) } } },
                    features = new[] { new { id = "boss", type = "extrude", sketch = "boss", depth_mm = 5 } },
                },
            });

            Assert.Equal("Boss-Extrude2", (string)result["feature_names"]["boss"]);
            // A diameter of 30 gives radius 15, so the volume is π·15²·5 ≈ 3534.3.
            Assert.Equal(Math.PI * 15 * 15 * 5, (double)result["outcomes"][0]["volume_delta_mm3"], 0);
            Assert.Equal(new[] { -60.0, 0, -40 }, result["bbox_min_mm"].ToObject<double[]>());
            // The sample's top face is at Y 10, so the 5 mm boss raises the top of the box to Y
            // 15. X and Z stay at the plate's ±60 and ±40.
            Assert.Equal(new[] { 60.0, 15, 40 }, result["bbox_max_mm"].ToObject<double[]>());
            // The part's existing features are still listed after the change.
            Assert.Contains(result["features"], f => (string)f["name"] == "Cut-Extrude1");
        }

        [Fact]
        public void DesignSessionAppliesUndoesAndResetsSteps()
        {
            // begin_design_part returns the document name that every later step and undo must
            // pass.
            string doc = (string)Ok("begin_design_part", new { part_name = "Block", material = "AISI 304" })["document"];
            // screenshot = false keeps s1 from returning an image; s2 leaves the setting out and
            // does return one.
            var block = Ok("apply_design_step", new
            {
                document = doc, step_id = "s1", screenshot = false,
                graph = new
                {
                    sketches = new[] { new { id = "b", plane = "front", entities = new[] { Rect(0, 0, 40, 20) } } },
                    features = new[] { new { id = "block", type = "extrude", sketch = "b", depth_mm = 10 } },
                },
            });
            var hole = Ok("apply_design_step", new
            {
                document = doc, step_id = "s2",
                graph = new
                {
                    sketches = new[] { new { id = "h", plane = "front", entities = new[] { Circle(20, 10, 8) } } },
                    features = new[] { new { id = "hole", type = "cut", sketch = "h", end_condition = "through_all" } },
                },
            });
            // A front-plane rectangle of 40×20 extruded 10 mm gives 8000 mm³.
            Assert.Equal(8000.0, (double)block["census"]["volume_mm3"]);
            // A diameter-8 hole (radius 4) through 10 mm removes π·16·10 ≈ 502.7 mm³.
            Assert.Equal(8000 - Math.PI * 16 * 10, (double)hole["census"]["volume_mm3"], 0);
            // FromBase64String throws on text that isn't valid Base64, so this checks both the
            // encoding and that the image has content.
            Assert.NotEmpty(Convert.FromBase64String((string)hole["image_base64"]));

            // Undoing s2 takes away only that step's hole, so the volume goes back to the block's
            // 8000.
            var undo = Ok("undo_design_step", new { document = doc, step_id = "s2" });
            Assert.True((bool)undo["undone"]);
            Assert.Equal(8000.0, (double)undo["census"]["volume_mm3"]);
            // An unknown step id is not an error: the reply succeeds and reports undone as false.
            Assert.False((bool)Ok("undo_design_step", new { document = doc, step_id = "verb:never" })["undone"]);

            // With no view given, the screenshot is taken from the isometric view.
            var shot = Ok("capture_model_screenshot", new { });
            Assert.Equal("isometric", (string)shot["view"]);
            var reset = Ok("reset_design_part", new { document = doc });
            Assert.True((bool)reset["clean"]);

            // Once the session's part is closed, a step is refused rather than applied to the part left active.
            OpenSample();
            // The sample, opened just before, is the document left active once the session's part
            // is closed.
            _app.CloseDoc(doc);
            // Call is used instead of Ok because this request is expected to fail.
            var refused = Call("apply_design_step", new
            {
                document = doc, step_id = "s3",
                graph = new
                {
                    sketches = new[] { new { id = "c", plane = "front", entities = new[] { Rect(0, 0, 20, 20) } } },
                    features = new[] { new { id = "cube", type = "extrude", sketch = "c", depth_mm = 20 } },
                },
            });
            Assert.Equal("no_active_document", (string)refused["error_code"]);
            // The sample part still has its original volume: 120·80·10 minus four radius-5 holes
            // and one radius-10 hole through 10 mm. So the refused step was not applied to it.
            Assert.Equal(120 * 80 * 10 - Math.PI * 10 * (4 * 25 + 100), (double)Verb("plate.sldprt", "inspect.mass", new { })["volume_mm3"], 0);
        }

        [Fact]
        public void CadVerbsBuildAPartAndRefuseAnOpenContour()
        {
            // The calls in a batch run in order on the document that part.new_part creates. The
            // batch as a whole still succeeds when one call inside it fails.
            var batch = Ok("cad_verb", new
            {
                calls = new object[]
                {
                    new { name = "part.new_part", @params = new { name = "Lug" } },
                    new { name = "sketch.draw", @params = new { id = "s", plane = "front", entities = new[] { Rect(0, 0, 30, 20) } } },
                    new { name = "part.extrude", @params = new { sketch = "s", depth_mm = 5 } },
                    new { name = "sketch.begin", @params = new { id = "open" } },
                    new { name = "sketch.line", @params = new { x1 = 0, y1 = 0, x2 = 10, y2 = 0 } },
                    new { name = "sketch.line", @params = new { x1 = 10, y1 = 0, x2 = 10, y2 = 10 } },
                    new { name = "sketch.end", @params = new { } },
                    new { name = "part.extrude", @params = new { sketch = "open", depth_mm = 5 } },
                },
            });

            // results has one entry for each call, with the same index as the call list.
            var results = batch["results"];
            // Seven of the eight calls succeed; only the last extrude fails.
            Assert.Equal(7, (int)batch["completed"]);
            // 30×20×5 = 3000 mm³ for the first extrude.
            Assert.Equal(3000.0, (double)results[2]["result"]["volume_delta_mm3"]);
            // The two lines make an L with open ends, so sketch.end finds no closed contour.
            Assert.Equal(0, (int)results[6]["result"]["closed_contours"]);
            // The open sketch is refused at extrude time, with a per-call error code and a message
            // that names the missing closed contour.
            Assert.Equal("execution_failed", (string)results[7]["error_code"]);
            Assert.Contains("closed contour", (string)results[7]["error"]);

            // Line ends written a hair apart are joined, and the contour closes.
            object Line(double x1, double y1, double x2, double y2) => new { type = "line", x1, y1, x2, y2 };
            // The last line ends at (0, 0.005), 0.005 mm from where the first line starts.
            var hair = Ok("cad_verb", new { calls = new object[]
            {
                new { name = "sketch.draw", @params = new { id = "hair", plane = "front", entities = new[] { Line(0, 0, 10, 0), Line(10, 0, 10, 10), Line(10, 10, 0, 10), Line(0, 10, 0, 0.005) } } },
                new { name = "part.extrude", @params = new { sketch = "hair", depth_mm = 5 } },
            } });
            // The gap is closed, so the four lines count as one closed contour.
            Assert.Equal(1, (int)hair["results"][0]["result"]["closed_contours"]);
        }

        [Fact]
        public void CreateAssemblyMatesSavedPartsAndReportsWhatIsStillFree()
        {
            // Both the part folder and the assembly output folder have a GUID in their names, so
            // runs can't collide, and the finally block removes them.
            string dir = Path.Combine(Path.GetTempPath(), "modeling-" + Guid.NewGuid().ToString("N"));
            string folder = "modeling-test-" + Guid.NewGuid().ToString("N");
            try
            {
                // The plate's square has a hole circle at the origin inside it, and a second
                // circle at x 50 outside it, which extrudes as a separate boss. The pin is a
                // diameter-10 rod, 30 mm long.
                Ok("cad_verb", new { calls = new object[]
                {
                    new { name = "part.new_part", @params = new { name = "Plate" } },
                    new { name = "sketch.draw", @params = new { id = "p", plane = "top", entities = new[] { Rect(-30, -30, 30, 30), Circle(0, 0, 10), Circle(50, 0, 10) } } },
                    new { name = "part.extrude", @params = new { sketch = "p", depth_mm = 10, id = "plate" } },
                    new { name = "part.save", @params = new { path = Path.Combine(dir, "plate.SLDPRT") } },
                    new { name = "part.new_part", @params = new { name = "Pin" } },
                    new { name = "sketch.draw", @params = new { id = "c", plane = "top", entities = new[] { Circle(0, 0, 10) } } },
                    new { name = "part.extrude", @params = new { sketch = "c", depth_mm = 30, id = "pin" } },
                    new { name = "part.save", @params = new { path = Path.Combine(dir, "pin.SLDPRT") } },
                } });

                // feature_names tells the assembly which saved feature each graph id refers to, so
                // that "of" in a mate can resolve plate and pin to Boss-Extrude1.
                var assembly = Ok("create_assembly", new
                {
                    assembly_name = "PinPlate", folder, screenshot = false,
                    components = new object[]
                    {
                        new { id = "plate", path = Path.Combine(dir, "plate.SLDPRT"), @fixed = true, feature_names = new { plate = "Boss-Extrude1" } },
                        new { id = "pin", path = Path.Combine(dir, "pin.SLDPRT"), position = new[] { 40.0, 20, 0 }, feature_names = new { pin = "Boss-Extrude1" } },
                    },
                    mates = new object[]
                    {
                        new { id = "axis", type = "concentric", a = new { component = "plate", kind = "cylinder", of = "plate", @internal = true }, b = new { component = "pin", kind = "cylinder", of = "pin" } },
                        new { id = "seat", type = "coincident", a = new { component = "plate", side = "bottom" }, b = new { component = "pin", side = "bottom" } },
                    },
                });
                // Both mates are applied. The pin can still turn, so it is reported as
                // under-constrained.
                Assert.Equal(2, (int)assembly["mates_applied"]);
                Assert.Equal(new[] { "pin" }, assembly["under_constrained"].ToObject<string[]>());
                // X 55 is the outer boss at x 50 plus its radius of 5, Y 30 is the pin's length,
                // and Z 30 is the plate's edge.
                Assert.Equal(new[] { 55.0, 30, 30 }, assembly["bbox_max_mm"].ToObject<double[]>());
                // The plate's feature has a hole at the origin and a boss at x 50: the pin goes into the hole.
                Assert.Equal(new[] { 0.0, 0, 0 }, Verb((string)assembly["document"], "asm.components", new { })["components"][1]["position_mm"].ToObject<double[]>());

                // The component is named by its instance name in the assembly, Pin-1, not by its
                // id in the request.
                var dof = Verb((string)assembly["document"], "asm.free_dof", new { component = "Pin-1" });
                Assert.Empty(dof["free_translations"]);
                // The concentric mate and the coincident bottoms fix every translation. The only
                // motion left is spinning about Y, the pin's axis.
                Assert.Equal(new[] { "y" }, dof["free_rotations"].ToObject<string[]>());
            }
            finally
            {
                // Errors from cleanup are swallowed so that they can't hide the test's own result.
                try { Directory.Delete(dir, true); } catch { }
                try { Directory.Delete(AssemblyExecutor.OutputFolder(folder), true); } catch { }
            }
        }

        [Fact]
        public void InspectVerbsMeasureTheSamplePart()
        {
            OpenSample();
            // Each find_face registers a handle for the radius-5 hole closest to the given point;
            // the holes sit on either side of the plate at x ±45.
            string left = (string)Verb("plate.sldprt", "inspect.find_face", new { kind = "cylinder", radius_mm = 5, near_point_mm = new[] { -45, 5, -25 } })["handle"];
            string right = (string)Verb("plate.sldprt", "inspect.find_face", new { kind = "cylinder", radius_mm = 5, near_point_mm = new[] { 45, 5, -25 } })["handle"];

            // A distance of 90 is between the two axes, and the minimum distance of 80 = 90 − 2·5
            // is between the cylinder surfaces.
            Assert.Equal(90.0, (double)Verb("plate.sldprt", "inspect.measure", new { entities = new[] { left, right }, kind = "distance" })["value"]);
            Assert.Equal(80.0, (double)Verb("plate.sldprt", "inspect.measure", new { entities = new[] { left, right }, kind = "minimum_distance" })["value"]);
            // The two find_face calls left exactly two handles.
            Assert.Equal(2, (int)Verb("plate.sldprt", "inspect.handles", new { })["count"]);
            var dims = Verb("plate.sldprt", "inspect.dimensions", new { })["dimensions"];
            Assert.Contains(dims, d => (string)d["name"] == "D1@Boss-Extrude1" && (double)d["value_mm"] == 10);
            // 120·80·10 minus four radius-5 holes (π·25 each) and the radius-10 middle hole
            // (π·100), all 10 mm deep.
            Assert.Equal(120 * 80 * 10 - Math.PI * 10 * (4 * 25 + 100), (double)Verb("plate.sldprt", "inspect.mass", new { })["volume_mm3"], 0);

            // A slot cut through all across the bottom splits the bottom face in two, each with its holes.
            Ok("cad_verb", new { calls = new object[]
            {
                new { name = "sketch.draw", @params = new { id = "slot", plane = "front", offset_mm = 40, entities = new[] { Rect(20, 0, 30, 3) } } },
                new { name = "part.cut", @params = new { sketch = "slot", end_condition = "through_all" } },
            } });
            // Only faces of the base feature that face down are taken, so the faces of the cuts
            // are left out. Areas are rounded to one decimal.
            double[] Bottom() => Verb("plate.sldprt", "inspect.faces", new { })["faces"]
                .Where(f => (string)f["side"] == "bottom" && (string)f["feature"] == "Boss-Extrude1").Select(f => (double)f["area_mm2"]).ToArray();
            // The 10 mm slot at x 20–30 splits the 120×80 bottom into an 80×80 piece, holding two
            // small holes and the middle hole, and a 30×80 piece holding the other two small
            // holes.
            Assert.Equal(new[] { 80 * 80 - Math.PI * (2 * 25 + 100), 30 * 80 - Math.PI * 2 * 25 }.Select(a => Math.Round(a, 1)), Bottom());

            // A notch through all under the right-hand holes leaves them only above it, and the pieces
            // beside it whole; a pocket round the middle hole leaves it below the pocket's floor.
            Ok("cad_verb", new { calls = new object[]
            {
                new { name = "sketch.draw", @params = new { id = "notch", plane = "front", offset_mm = 40, entities = new[] { Rect(39, 0, 51, 4) } } },
                new { name = "part.cut", @params = new { sketch = "notch", end_condition = "through_all" } },
                new { name = "sketch.draw", @params = new { id = "pocket", plane = "top", offset_mm = 10, entities = new[] { Rect(-15, -15, 15, 15) } } },
                new { name = "part.cut", @params = new { sketch = "pocket", depth_mm = 3 } },
            } });
            // The sample's cut is Cut-Extrude1, and the slot and notch are 2 and 3, so the pocket
            // is Cut-Extrude4. Its floor is the face that points up.
            var floor = Verb("plate.sldprt", "inspect.faces", new { })["faces"].Single(f => (string)f["feature"] == "Cut-Extrude4" && (string)f["side"] == "top");
            // The floor is the 30×30 pocket minus the radius-10 middle hole, which goes on below
            // it.
            Assert.Equal(Math.Round(30 * 30 - Math.PI * 100, 1), (double)floor["area_mm2"]);
            // The left holes keep their 10 mm, the right holes lose the notch's 4 mm (leaving 6),
            // and the middle hole loses the pocket's 3 mm (leaving 7).
            Assert.Equal(new[] { 10.0, 10, 6, 6, 7 }, Ok("get_geometry", new { })["cylindrical_faces"].Select(c => (double)c["length"]));
            // The notch at x 39–51 splits the 30×80 piece into two 9×80 = 720 strips, and takes
            // the right holes off the bottom.
            Assert.Equal(new[] { Math.Round(80 * 80 - Math.PI * (2 * 25 + 100), 1), 720, 720 }, Bottom());

            // A length is set and read in millimetres.
            var set = Verb("plate.sldprt", "part.set_dimension", new { name = "D1@Boss-Extrude1", value_mm = 12 });
            // The old value comes back as text, together with its unit.
            Assert.Equal(new[] { "10", "mm" }, new[] { (string)set["before"], (string)set["unit"] });
            Assert.Equal(12.0, (double)Verb("plate.sldprt", "part.get_dimension", new { name = "D1@Boss-Extrude1" })["value"]);
        }

        [Fact]
        public void VerbParametersAreCheckedAgainstTheCatalogue()
        {
            // Refusals below come from checking parameters. Some still need a part to exist first,
            // so one is made.
            Ok("cad_verb", new { name = "part.new_part", @params = new { } });
            JObject Refused(object parameters, string name = "part.extrude") => Call("cad_verb", new { name, @params = parameters });

            // A verb name that doesn't exist is answered with the closest name in the catalogue.
            Assert.Contains("Did you mean part.extrude", (string)Refused(new { }, "part.extrud")["error"]);
            Assert.Contains("'sketch'", (string)Refused(new { depth_mm = 5 })["error"]);
            Assert.Contains("'depth'", (string)Refused(new { sketch = "s", depth = 5 })["error"]);
            Assert.Contains("one of blind", (string)Refused(new { sketch = "s", end_condition = "sideways" })["error"]);
            // A count of 2.5 is refused because the verb wants an integer there.
            Assert.Contains("integer", (string)Refused(new { seed = "x", count = 2.5, spacing_mm = 3 }, "part.pattern_linear")["error"]);
            Assert.All(new[] { Refused(new { }, "part.extrud"), Refused(new { depth_mm = 5 }) }, r => Assert.Equal("bad_request", (string)r["error_code"]));
            // The counts for the four named domains add up to 73, the total in the first entry.
            Assert.Equal(new[] { 73, 17, 26, 17, 13 }, new[] { "", "sketch", "part", "asm", "inspect" }
                .Select(d => (int)Ok("cad_verbs", new { domain = d })["count"]));
        }

        [Fact]
        public void AParameterLeftOutKeepsTheVerbsOwnMeaning()
        {
            // An arc from 90 to 0 degrees with no direction runs clockwise (a quarter turn); the
            // declared default 'ccw' put in its place would make it three quarters.
            Ok("cad_verb", new { name = "part.new_part", @params = new { } });
            // results[2] is sketch.end, which reports the entities of the sketch it closes.
            var end = Ok("cad_verb", new { calls = new object[]
            {
                new { name = "sketch.begin", @params = new { id = "a" } },
                new { name = "sketch.arc", @params = new { cx = 0, cy = 0, radius_mm = 10, start_angle = 90, end_angle = 0 } },
                new { name = "sketch.end", @params = new { } },
            } })["results"][2]["result"];

            // A quarter turn of radius 10 is 2π·10/4 = 5π ≈ 15.708, compared at three decimals.
            Assert.Equal(Math.Round(Math.PI * 5, 3), (double)end["entities"][0]["length_mm"]);
        }

        [Fact]
        public void SketchPlanesMapPlanAxesToModelAxes()
        {
            Ok("cad_verb", new { name = "part.new_part", @params = new { } });
            var top = Ok("cad_verb", new { calls = new object[]
            {
                new { name = "sketch.draw", @params = new { id = "t", plane = "top", entities = new[] { Rect(10, 5, 30, 15) } } },
                new { name = "part.extrude", @params = new { sketch = "t", depth_mm = 4 } },
            } })["results"][1]["result"];
            // merge = false keeps a separate body, but the bounding box still covers the whole
            // part, both bodies together.
            var right = Ok("cad_verb", new { calls = new object[]
            {
                new { name = "sketch.draw", @params = new { id = "r", plane = "right", offset_mm = 40, entities = new[] { Rect(10, 5, 30, 15) } } },
                new { name = "part.extrude", @params = new { sketch = "r", depth_mm = 4, direction = "reverse", merge = false } },
            } })["results"][1]["result"];

            // top: x -> X, y -> Z, forward +Y; right: x -> Z, y -> Y, forward +X.
            Assert.Equal(new[] { 10.0, 0, 5 }, top["bbox_min_mm"].ToObject<double[]>());
            Assert.Equal(new[] { 30.0, 4, 15 }, top["bbox_max_mm"].ToObject<double[]>());
            // The right plane offset 40 gives X 40, and the reverse extrude runs back to 36.
            // Sketch y 5–15 becomes Y, and sketch x 10–30 becomes Z.
            Assert.Equal(new[] { 40.0, 15, 30 }, right["bbox_max_mm"].ToObject<double[]>());
            // The minimum corner comes from the top-plane body, which lies below and beside the
            // second body.
            Assert.Equal(new[] { 10.0, 0, 5 }, right["bbox_min_mm"].ToObject<double[]>());
        }
    }
}
