/*
 * Tests CloudService and SettingsForm against a CloudServer on a free loopback port, with a data
 * folder holding one knowledge-base markdown file. SignIn saves PluginConfig with the server URL,
 * key and preferences, then returns a CloudService for the same URL and key. The tests cover a
 * drawing plan built from a synthetic plate, review and verification of a hand-built
 * DrawingSnapshot, the error for a missing key, and the settings form's load, save and connection
 * test. The form is driven through reflection on its private fields and handlers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DrariLia.Models;
using DrariLia.Services;
using DrariLia.UI;
using GarteVel.Cloud;
using Xunit;

namespace DrariLia.Tests
{
    public class CloudTests : IDisposable
    {
        private readonly CloudServer _server;
        private readonly string _url;
        private readonly string _data = Path.Combine(Path.GetTempPath(), "drarilia-cloud-" + Guid.NewGuid().ToString("N"));

        public CloudTests()
        {
            Directory.CreateDirectory(Path.Combine(_data, "knowledge_bases"));
            // This file gives the form a knowledge base to list. Its name without the extension is
            // what the combo later selects.
            File.WriteAllText(Path.Combine(_data, "knowledge_bases", "ISO_machining.md"), "ISO 2768-m");
            int port = AddinHostTests.FreePort();
            _url = "http://127.0.0.1:" + port;
            _server = new CloudServer(port, _data).Start();
        }

        public void Dispose()
        {
            _server.Stop();
            Directory.Delete(_data, true);
        }

        [Fact]
        public void SettingsFormLoadsSavesAndTestsTheConnection()
        {
            // The form's async handlers resume where the awaited call ends, not on a
            // context an earlier test's controls left on this thread.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            SynchronizationContext.SetSynchronizationContext(null);
            var prefs = new DrawingPreferences { SheetSize = "A2", DrawnBy = "A. Maker", KnowledgeBase = "ISO_machining",
                                                 VerifyAfterGenerate = true, StandardsFilePath = "/std/iso.sldstd" };
            using (CloudService cloud = SignIn("company-key", prefs))
            {
                var form = new SettingsForm(cloud);
                // Waits until the form's background load puts more than one entry in the combo.
                PumpUntil(() => Field<ComboBox>(form, "_knowledgeBaseCombo").Items.Count > 1);
                Assert.Equal("A2", Field<ComboBox>(form, "_sheetSizeCombo").SelectedItem);
                Assert.Equal("ISO_machining", Field<ComboBox>(form, "_knowledgeBaseCombo").SelectedItem);
                // A sign-in with only a key is shown as a machine credential.
                Assert.Equal("Company API key (machine credential)", Field<Label>(form, "_accountLabel").Text);
                Assert.Equal("Connected!", TestConnection(form));

                // A fresh free port with nothing listening, so a connection test against it fails.
                string closed = "http://127.0.0.1:" + AddinHostTests.FreePort();
                // The trailing slash is trimmed on save, as the assertion on ApiBaseUrl shows.
                Field<TextBox>(form, "_apiUrlTextBox").Text = closed + "/";
                Field<TextBox>(form, "_drawnByTextBox").Text = "C. Drafter";
                Handler(form, "Save_Click");
                PluginConfig saved = PluginConfig.Load();
                Assert.Equal(closed, saved.ApiBaseUrl);
                // Only DrawnBy was edited, so the other preferences must come back exactly as
                // SignIn saved them.
                Assert.Equal(new object[] { "C. Drafter", "A2", "ISO_machining", true, "/std/iso.sldstd" },
                    new object[] { saved.Preferences.DrawnBy, saved.Preferences.SheetSize, saved.Preferences.KnowledgeBase,
                                   saved.Preferences.VerifyAfterGenerate, saved.Preferences.StandardsFilePath });

                // A new form picks up the saved, unreachable URL, so its test fails even though
                // the cloud object still points at the running server.
                Assert.Equal("Failed", TestConnection(new SettingsForm(cloud)));
            }
            WindowsFormsSynchronizationContext.AutoInstall = true;
        }

        [Fact]
        public async Task PlanFollowsTheModelsBoxAndHoles()
        {
            using (CloudService cloud = SignIn("company-key", new DrawingPreferences { IncludeIsometric = false, IncludeHoleTable = false }))
            {
                // Worked plan for the plate: the overall sizes 100, 60 and 10 come from the box.
                // The four half-cylinders at X 25 and 75 merge into two 10 mm holes, labelled 2×.
                // The hole positions are 25 and 75 along X and 30 along Y.
                DrawingPlan plan = await cloud.GetDrawingPlan(Plate(), PluginConfig.Load().Preferences);

                Assert.Equal("A3 1:1 3rd-angle", plan.SheetSize + " " + plan.ScaleNumerator + ":" + plan.ScaleDenominator + " " + plan.ProjectionAngle);
                // With the isometric view and the hole table turned off, only the three
                // orthographic views are planned.
                Assert.Equal(new[] { "front", "top", "right" }, plan.Views.Select(v => v.Id));
                Assert.Equal(new[] { "overall_length 100", "overall_height 60", "overall_depth 10", "hole_dia_10 10 2×",
                                     "hole_position 25", "hole_position 75", "hole_position 30" },
                    plan.Dimensions.Select(d => (d.Target + " " + d.Value + " " + d.CountPrefix).Trim()));
            }
        }

        [Fact]
        public async Task ReviewOfADrawingMissingPlannedDimensionsFailsWithCorrections()
        {
            using (CloudService cloud = SignIn("company-key", new DrawingPreferences { IncludeIsometric = false, IncludeHoleTable = false }))
            {
                DrawingPlan plan = await cloud.GetDrawingPlan(Plate(), PluginConfig.Load().Preferences);
                // The views as planned, the side view pushed past the sheet's right edge;
                // only the overall dimensions drawn.
                var snapshot = new DrawingSnapshot { SheetWidth = 420, SheetHeight = 297 };
                foreach (ViewPlan v in plan.Views)
                {
                    // The right view is centred at 415 on a 420-wide sheet. With the ±10 outline,
                    // its right edge reaches 425, past the sheet.
                    double x = v.Id == "right" ? 415 : v.PositionX;
                    snapshot.ViewNames.Add(v.Id + "=Drawing View" + (snapshot.Views.Count + 1));
                    snapshot.Views.Add(new ViewState { Name = "Drawing View" + (snapshot.Views.Count + 1), PositionX = x, PositionY = v.PositionY,
                        OutlineLeft = x - 10, OutlineRight = x + 10, OutlineBottom = v.PositionY - 10, OutlineTop = v.PositionY + 10 });
                }
                // Only the first view gets dimensions, none of them the hole diameter.
                snapshot.Views[0].Dimensions.AddRange(new[] { 100.0, 60.0, 10.02 }.Select(value => new DimensionState { Value = value }));

                CorrectionPlan review = await cloud.ReviewDrawing(plan, snapshot, null);

                Assert.False(review.Pass);
                CorrectionAction dia = review.Corrections.Single(c => c.DimensionId == "hole_dia_10");
                // The missing diameter is to be added to the first view, with the planned value of
                // 10.
                Assert.Equal("add_dimension Drawing View1 10", dia.Action + " " + dia.ViewName + " " + dia.Value);
                Assert.Equal("Drawing View3", review.Corrections.Single(c => c.Action == "move_view").ViewName);

                // With the generated profile, verification reports a checklist instead of
                // corrections: the list is empty and planned_dimensions fails.
                CorrectionPlan report = await cloud.VerifyDrawing(snapshot, null, "generated", plan);
                Assert.Empty(report.Corrections);
                Assert.Equal("fail", report.Checklist["planned_dimensions"].Status);
            }
        }

        [Fact]
        public async Task RequestWithoutAKeyIsExplainedAsNotSignedIn()
        {
            using (CloudService cloud = SignIn("", new DrawingPreferences()))
            {
                // With an empty key the plan request fails before any plan is returned, and the
                // message explains the cause.
                Exception ex = await Assert.ThrowsAsync<Exception>(() => cloud.GetDrawingPlan(Plate(), PluginConfig.Load().Preferences));
                Assert.StartsWith("Not signed in", ex.Message);
            }
        }

        // As the desktop app signs in: config.json names the service, and the
        // add-in builds its CloudService from it.
        private CloudService SignIn(string key, DrawingPreferences prefs)
        {
            new PluginConfig { ApiBaseUrl = _url, ApiKey = key, Preferences = prefs }.Save();
            return new CloudService(_url, key);
        }

        // A 100 x 60 x 10 plate with two through holes of 10 mm along Z, each
        // read back as two half-cylinder faces.
        private static ModelData Plate()
        {
            var model = new ModelData
            {
                ModelName = "Plate",
                BoundingBox = new BoundingBoxData { Min = new Point3D(0, 0, 0), Max = new Point3D(100, 60, 10), Width = 100, Height = 60, Depth = 10 }
            };
            // X runs 25, 75, 25, 75, so each hole is read as two half-faces with a 180° sweep.
            // EntityId takes the count before each add, giving face0 to face3.
            foreach (double x in new[] { 25.0, 75.0, 25.0, 75.0 })
                model.CylindricalFaces.Add(new CylindricalFaceData { Diameter = 10, Length = 10, SweptAngleDeg = 180, IsInternal = true,
                    AxisOrigin = new Point3D(x, 30, 0), AxisDirection = new Vector3D(0, 0, 1), EntityId = "face" + model.CylindricalFaces.Count });
            return model;
        }

        private static string TestConnection(SettingsForm form)
        {
            Handler(form, "TestConnection_Click");
            Label status = Field<Label>(form, "_statusLabel");
            // PumpUntil gives up after 10 s without failing, so a stuck test returns "Testing..."
            // and fails in the caller's assertion.
            PumpUntil(() => status.Text != "Testing...");
            return status.Text;
        }

        /// <summary>
        /// GetField returns null for a renamed field, and the GetValue call then throws.
        /// </summary>
        private static T Field<T>(SettingsForm form, string name) =>
            (T)typeof(SettingsForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        /// <summary>
        /// Handlers get a null sender and EventArgs.Empty, as a click would pass.
        /// </summary>
        private static void Handler(SettingsForm form, string name) =>
            typeof(SettingsForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });

        private static void PumpUntil(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            // DoEvents lets the form's async handlers post their results to this thread while the
            // loop waits.
            while (!done() && clock.ElapsedMilliseconds < 10000)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

    }
}
