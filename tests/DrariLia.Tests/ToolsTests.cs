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
    /// Each test builds its own Session in a using block, so no files or documents are shared
    /// between tests.
    /// </summary>
    public class ToolsTests
    {
        /// <summary>The add-in connected to a stand-in SolidWorks with plate.sldprt active, and a
        /// folder holding that plate and a copy of it (bracket.sldprt).</summary>
        private sealed class Session : IDisposable
        {
            /// <summary>
            /// Exposed so that tests can look at the open documents directly, without going through
            /// the router.
            /// </summary>
            public readonly SldWorksApp App = new SldWorksApp();
            /// <summary>
            /// The GUID keeps each session's folder apart from others; Dispose deletes it.
            /// </summary>
            public readonly string Folder = Path.Combine(Path.GetTempPath(), "tools-" + Guid.NewGuid().ToString("N"));
            private readonly SwAddin _addin = new SwAddin();
            private readonly CopilotCommandRouter _router;

            public Session()
            {
                Directory.CreateDirectory(Folder);
                File.Copy(AddinHostTests.SamplePart, Path.Combine(Folder, "plate.sldprt"));
                File.Copy(AddinHostTests.SamplePart, Path.Combine(Folder, "bracket.sldprt"));
                Assert.True(_addin.ConnectToSW(App, 1));
                _router = AddinHostTests.Router(_addin);
                int errors = 0, warnings = 0;
                // The copy inside Folder is opened, not the shared sample, so edits and folder
                // runs work on files this session owns.
                App.OpenDoc6(Path.Combine(Folder, "plate.sldprt"), 1, 0, "", ref errors, ref warnings);
            }

            /// <summary>
            /// Looks the plate up by title and casts it so that tests can read its Data directly.
            /// </summary>
            public PartDocument Plate => (PartDocument)App.Find("plate.sldprt");

            // The request as the bridge receives it: JSON read into a BridgeRequest.
            public JObject Run(string command, object args) => JObject.FromObject(_router.Execute(
                JsonConvert.DeserializeObject<BridgeRequest>(JsonConvert.SerializeObject(new { command, args, request_id = "t" }))));

            public JObject Tool(string tool, object parameters) => Run("run_tool", new { tool, parameters });

            /// <summary>
            /// Fails the test with the tool's error text when ok is false, and otherwise returns
            /// only the result.
            /// </summary>
            public JToken Result(string tool, object parameters)
            {
                var response = Tool(tool, parameters);
                Assert.True((bool)response["ok"], (string)response["error"]);
                return response["result"];
            }

            public void Dispose()
            {
                _addin.DisconnectFromSW();
                // Disconnecting first closes the session's use of the files before the folder is
                // deleted.
                Directory.Delete(Folder, true);
            }
        }

        [Fact]
        public void ToolsAreListedAndRunOnTheActivePartAndOnAFolder()
        {
            using (var sw = new Session())
            {
                var tools = (JObject)sw.Run("list_tools", new { })["result"];
                // The tool list has nine entries, and the largest batch a folder run accepts is
                // 500 files.
                Assert.Equal(9, tools["tools"].Count());
                Assert.Equal(500, (int)tools["max_batch_files"]);

                // The filter on feature "Boss" still turns up D1@Sketch1, the plate's 120 mm
                // length.
                var dims = sw.Result("list_dimensions", new { feature = "Boss" })["dimensions"];
                Assert.Contains(dims, d => (string)d["name"] == "D1@Sketch1" && (double)d["value_mm"] == 120);
                double before = (double)sw.Result("get_mass_properties", new { })["results"][0]["volume_mm3"];

                var set = sw.Result("set_dimension", new { dimension = "D1@Sketch1", value_mm = 150 });

                Assert.Equal(120, (double)set["value_before_mm"]);
                Assert.True((bool)set["rebuilt"]);
                double after = (double)sw.Result("get_mass_properties", new { })["results"][0]["volume_mm3"];
                // Raising the length from 120 to 150 adds a 30×80×10 slab, 24000 mm³.
                Assert.Equal(before + 30 * 80 * 10, after, 1);
                var folder = sw.Result("get_mass_properties", new { folder = sw.Folder });
                // The folder results come in name order, bracket before plate.
                Assert.Equal(new[] { "bracket.sldprt", "plate.sldprt" }, folder["results"].Select(r => (string)r["document"]));
                // The folder run reports the changed plate volume, the same as the one read from
                // the active part.
                Assert.Equal(after, (double)folder["results"][1]["volume_mm3"], 1);
            }
        }

        [Fact]
        public void MacroChangesTheActivePartOnlyWhenItIsRunForReal()
        {
            // The macro sets the active part's material and returns the material it reads back.
            const string code = @"using SolidWorks.Interop.sldworks;
public class Macro
{
    public static object Run(ISldWorks swApp)
    {
        var part = (IPartDoc)swApp.ActiveDoc;
        part.SetMaterialPropertyName2("""", """", ""6061 Alloy"");
        return part.GetMaterialPropertyName2("""", out _);
    }
}";
            using (var sw = new Session())
            {
                var dry = sw.Run("run_macro", new { code, description = "material", dry_run = true })["result"];
                Assert.True((bool)dry["ok"]);
                // A dry run succeeds without touching the part: the material stays AISI 1020.
                Assert.Equal("AISI 1020", sw.Plate.Data.Material);

                var run = sw.Run("run_macro", new { code, description = "material" })["result"];

                Assert.True((bool)run["ok"], run.ToString());
                Assert.Equal("6061 Alloy", (string)run["result"]);
                Assert.Equal("6061 Alloy", sw.Plate.Data.Material);
            }
        }

        [Fact]
        public void MacroCompileErrorsComeWithTheirLineAndAMacroWithoutRunIsNotRun()
        {
            using (var sw = new Session())
            {
                // The undefined name missing sits on the third line of the macro source, and that
                // is the line the error reports.
                var broken = sw.Run("run_macro", new { code = "public class Macro\n{\n    public static object Run(SolidWorks.Interop.sldworks.ISldWorks swApp) { return missing; }\n}", dry_run = true })["result"];
                // This class offers Go instead of Run, so there is nothing to call.
                var noEntry = sw.Run("run_macro", new { code = "public class Macro { public static object Go() { return 1; } }" })["result"];

                Assert.False((bool)broken["ok"]);
                Assert.Equal(3, (int)broken["errors"][0]["line"]);
                Assert.Contains("missing", (string)broken["errors"][0]["message"]);
                // The failure message quotes the entry-point signature a macro must have.
                Assert.Contains("public static object Run", (string)broken["message"]);
                Assert.False((bool)noEntry["ok"]);
                Assert.Null(noEntry["result"]);
                Assert.Contains("No entry point", (string)noEntry["message"]);
            }
        }

        [Fact]
        public void FolderScopeSkipsLockFilesKeepsToItsTypesAndClosesWhatItOpened()
        {
            using (var sw = new Session())
            {
                Directory.CreateDirectory(Path.Combine(sw.Folder, "sub"));
                File.Copy(AddinHostTests.SamplePart, Path.Combine(sw.Folder, "sub", "deep.sldprt"));
                File.Copy(AddinHostTests.SamplePart, Path.Combine(sw.Folder, "sub", "plate.sldprt"));
                File.Copy(AddinHostTests.SamplePart, Path.Combine(sw.Folder, "~$plate.sldprt"));
                File.WriteAllText(Path.Combine(sw.Folder, "frame.sldasm"), "{\"Type\":\"assembly\"}");

                var parts = sw.Result("read_custom_properties", new { folder = sw.Folder, recursive = true, file_types = new[] { "part" } });

                // The lock file and the assembly are left out; the recursive search finds
                // deep.sldprt in sub.
                Assert.Equal(new[] { "bracket.sldprt", "plate.sldprt", "deep.sldprt" }, parts["results"].Select(r => (string)r["document"]));
                // Reading results[2], the copy in sub, proves that properties are read from the
                // copied file.
                Assert.Equal("PL-100", (string)parts["results"][2]["properties"]["PartNo"]);
                // A file named as the open plate, from another folder, is refused rather than read from the open one.
                Assert.Contains("error code 65536", (string)parts["failures"].Single()["error"]);
                // Documents opened for the folder run are closed again, leaving only the plate the
                // session opened.
                Assert.Equal(new[] { "plate.sldprt" }, sw.App.Documents.Select(d => d.Title));
                Assert.Equal(3, (int)sw.Result("list_documents", new { folder = sw.Folder })["count"]);
            }
        }

        [Fact]
        public void FolderAboveTheBatchLimitIsRefused()
        {
            using (var sw = new Session())
            {
                // With the two parts the session copied, the folder holds 502 files, two over the
                // limit.
                for (int i = 0; i < ToolRegistry.MaxBatchFiles; i++)
                    File.WriteAllText(Path.Combine(sw.Folder, "p" + i + ".sldprt"), "");

                var refused = sw.Tool("list_documents", new { folder = sw.Folder });

                Assert.Equal("bad_request", (string)refused["error_code"]);
                // The error reports the full count found, not just that the limit was passed.
                Assert.Contains("502 documents", (string)refused["error"]);
            }
        }

        [Fact]
        public void ExportKeepsToTheFormatRulesAndDoesNotOverwrite()
        {
            using (var sw = new Session())
            {
                string bracket = Path.Combine(sw.Folder, "bracket.sldprt");
                var data = JsonConvert.DeserializeObject<DocumentData>(File.ReadAllText(bracket));
                data.Features.Insert(0, new FeatureData { Name = "Sheet-Metal1", Type = "SheetMetal" });
                File.WriteAllText(bracket, JsonConvert.SerializeObject(data));
                string output = Path.Combine(sw.Folder, "out");

                // Tool, not Result, because a part given to PDF export is expected to be refused.
                var pdf = sw.Tool("export_documents", new { format = "pdf" });
                var dxf = sw.Result("export_documents", new { format = "dxf", folder = sw.Folder, output_folder = output });
                sw.Result("export_documents", new { format = "step" });
                // The second STEP export finds the file the first one wrote and skips it instead
                // of overwriting.
                var again = sw.Result("export_documents", new { format = "step" });

                Assert.Contains("PDF export applies to drawings", (string)pdf["error"]);
                Assert.Equal("bracket.sldprt", (string)dxf["results"].Single()["document"]);
                // The plate has no sheet-metal feature, so its DXF export fails while the
                // bracket's goes through.
                Assert.Contains("no sheet-metal features", (string)dxf["failures"].Single()["error"]);
                Assert.True(File.Exists(Path.Combine(output, "bracket.DXF")));
                Assert.True((bool)again["results"][0]["skipped"]);
            }
        }

        [Fact]
        public void OnlyIfMissingKeepsSetPropertiesAndSavesTheNewOnes()
        {
            using (var sw = new Session())
            {
                var written = sw.Result("write_custom_properties", new
                {
                    folder = sw.Folder,
                    properties = new { Description = "Replaced", Revision = "B" },
                    only_if_missing = true,
                })["results"][1];

                // Description already has a value, so it is left alone; Revision is new, so it is
                // written.
                Assert.Equal("already set (only_if_missing)", (string)written["skipped"]["Description"]);
                Assert.True((bool)written["saved"]);
                // Reading the saved file, not the open document, shows that the new property was
                // saved to disk.
                var saved = JsonConvert.DeserializeObject<DocumentData>(File.ReadAllText(Path.Combine(sw.Folder, "plate.sldprt"))).Properties[""];
                Assert.Equal("Mounting plate", saved["Description"]);
                Assert.Equal("B", saved["Revision"]);
            }
        }

        [Fact]
        public void UnknownToolIsRefusedWithTheToolNames()
        {
            using (var sw = new Session())
            {
                // Tool, not Result, because the unknown tool is expected to be refused.
                var refused = sw.Tool("explode", new { });

                Assert.Equal("unknown_command", (string)refused["error_code"]);
                // The refusal lists the tool names that do exist, such as list_documents.
                Assert.Contains("list_documents", (string)refused["error"]);
            }
        }
    }
}
