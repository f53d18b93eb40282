using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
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

        public CopilotContextTests()
        {
            Assert.True(_addin.ConnectToSW(_app, 1));
            var host = Field(_addin, "_copilotHost");
            _router = (CopilotCommandRouter)Field(host, "_router");
        }

        public void Dispose() => _addin.DisconnectFromSW();

        private static object Field(object owner, string name) =>
            owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        private PartDocument OpenPlate()
        {
            int errors = 0, warnings = 0;
            return (PartDocument)_app.OpenDoc6(AddinHostTests.SamplePart, 1, 0, "", ref errors, ref warnings);
        }

        private BridgeResponse Run(string command, Dictionary<string, object> args = null) =>
            _router.Execute(new BridgeRequest { Command = command, RequestId = command, Args = args ?? new Dictionary<string, object>() });

        private static Dictionary<string, object> Result(BridgeResponse response)
        {
            Assert.True(response.Ok, response.ErrorCode + ": " + response.Error);
            return (Dictionary<string, object>)response.Result;
        }

        [Fact]
        public void GetGeometryDescribesThePlateWithItsHoles()
        {
            OpenPlate();

            var geometry = Result(Run("get_geometry"));

            var box = (Dictionary<string, object>)geometry["bounding_box_mm"];
            Assert.Equal(new object[] { 120.0, 10.0, 80.0 }, new[] { box["width"], box["height"], box["depth"] });
            Assert.Equal("AISI 1020", geometry["material"]);
            Assert.Equal(0.704, (double)geometry["mass_kg"], 3);
            var holes = (List<Dictionary<string, object>>)geometry["cylindrical_faces"];
            Assert.Equal(new[] { 10.0, 10.0, 10.0, 10.0, 20.0 }, holes.Select(h => (double)h["diameter"]).OrderBy(d => d));
            Assert.All(holes, h => Assert.True((bool)h["is_internal"]));
            Assert.All(holes, h => Assert.Equal("Cut-Extrude1", h["parent"]));
            Assert.Contains(((List<Dictionary<string, object>>)geometry["features"]), f => (string)f["name"] == "Boss-Extrude1");
        }

        [Fact]
        public void HolePositionsComeOutInModelMillimetres()
        {
            var plate = OpenPlate();
            var extractor = (FeatureExtractor)Field(_addin, "_featureExtractor");

            var data = extractor.ExtractQuick(plate);
            extractor.ExtractBRepEnrichment(plate, data);

            // The plate lies on the Top plane: sketch (x, y) is model (x, -z), 10 mm thick along +Y.
            var small = data.CylindricalFaces.Where(c => Math.Abs(c.Diameter - 10) < 1e-6)
                .Select(c => (Math.Round(c.AxisOrigin.X, 3), Math.Round(c.AxisOrigin.Z, 3))).OrderBy(p => p);
            Assert.Equal(new[] { (-45.0, -25.0), (-45.0, 25.0), (45.0, -25.0), (45.0, 25.0) }, small);
            Assert.All(data.CylindricalFaces, c => Assert.Equal(10.0, c.Length, 6));
            var top = data.CircularEdges.Single(e => e.Diameter > 19 && e.Center.Y > 5);
            Assert.Equal(new[] { 0.0, 10.0, 0.0 }, new[] { top.Center.X, top.Center.Y, top.Center.Z }.Select(v => Math.Round(v, 6)));
            Assert.Equal(10, data.CircularEdges.Count);
            Assert.Equal(11, data.FaceCount);
            Assert.Equal("PL-100", data.CustomProperties["PartNo"]);
        }

        [Fact]
        public void ModelHashStaysForTheSamePartAndChangesWhenAHoleMoves()
        {
            var plate = OpenPlate();
            string Hash() => (string)Result(Run("get_context"))["model_hash"];
            string first = Hash();
            Assert.Equal(first, Hash());

            // Moving a hole keeps the box, the mass and the counts: only the geometry tells.
            plate.Data.Sketches[1].Segments[0].Cx += 0.005;
            plate.Changed();
            string moved = Hash();
            Assert.NotEqual(first, moved);

            plate.Data.Sketches[1].Segments[0].Cx -= 0.005;
            plate.Changed();
            Assert.Equal(first, Hash());
        }
    }
}
