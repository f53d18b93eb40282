// Stand-in for SolidWorks: dimensions of a part. Sketch dimensions are added to the selected
// entities of the open sketch and measure them; setting one moves the geometry (a line's far end
// and everything beyond it, a circle's size, the second of two entities and what lies beyond
// it). Features carry their own dimensions (an extrusion's depth, a revolve's angle, a fillet's
// radius). IModelDoc2.Parameter("D1@Sketch1") finds either kind by its full name.
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.StandIn
{
    public partial class SketchData
    {
        public List<SketchDimensionData> Dimensions { get; set; } = new List<SketchDimensionData>();
        public List<SketchRelationData> Relations { get; set; } = new List<SketchRelationData>();
    }

    /// <summary>A driving dimension of a sketch: what it measures, between which entities.</summary>
    public partial class SketchDimensionData
    {
        public string Name { get; set; }
        public string Kind { get; set; }              // length, diameter, radius, distance, horizontal, vertical
        public List<int> Entities { get; set; } = new List<int>();
    }

    public partial class PartDocument
    {
        public override object Parameter(string name)
        {
            string[] parts = (name ?? "").Split('@');
            if (parts.Length < 2) return null;
            var owner = AllFeatures().FirstOrDefault(f => string.Equals(f.Name, parts[1], StringComparison.OrdinalIgnoreCase));
            return owner == null ? null : DimensionsOf(owner).FirstOrDefault(d => string.Equals(d.Name, parts[0], StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The dimensions a feature shows: a sketch's own, or the feature's parameters.</summary>
        public List<PartDimension> DimensionsOf(FeatureData feature)
        {
            var found = new List<PartDimension>();
            if (feature.Type == "ProfileFeature")
            {
                var sketch = Data.Sketches.FirstOrDefault(k => k.Name == feature.Sketch);
                if (sketch != null) found.AddRange(sketch.Dimensions.Select(d => new PartDimension(this, feature, sketch, d, null)));
            }
            else if ((feature.Type == "Extrusion" || feature.Type == "Cut") && !feature.ThroughAll && feature.Depth > 0)
                found.Add(new PartDimension(this, feature, null, null, "depth"));
            else if ((feature.Type == "Revolution" || feature.Type == "RevCut") && feature.Params.ContainsKey("p0"))
                found.Add(new PartDimension(this, feature, null, null, "angle"));
            else if (feature.Type == "Fillet" && feature.Params.ContainsKey("p0"))
                found.Add(new PartDimension(this, feature, null, null, "radius"));
            return found;
        }

        /// <summary>
        /// The x, y and z text position is ignored in this stub, while SolidWorks places the new
        /// dimension's text at that point.
        /// </summary>
        public override object AddDimension2(double x, double y, int z) => AddSketchDimension(null);
        public override object AddHorizontalDimension2(double x, double y, int z) => AddSketchDimension("horizontal");
        public override object AddVerticalDimension2(double x, double y, int z) => AddSketchDimension("vertical");

        // One entity: a line's length, a circle's diameter, an arc's radius; two: their distance.
        private object AddSketchDimension(string orientation)
        {
            var sketch = ActiveSketch;
            if (sketch == null) return null;
            var entities = Selected().Select(o => o is SketchSegmentImpl g ? g.Data : (o as SketchPointImpl)?.Segment)
                .Where(g => g != null && sketch.Segments.Contains(g)).Distinct().ToList();
            string kind;
            if (entities.Count == 1)
                kind = entities[0].Kind == "line" ? "length" : entities[0].Kind == "circle" ? "diameter" : entities[0].Kind == "arc" ? "radius" : null;
            else if (entities.Count == 2)
                kind = orientation ?? "distance";
            else
                kind = null;
            if (kind == null) return null;

            int n = 1;
            while (sketch.Dimensions.Any(d => d.Name == "D" + n)) n++;
            Remember();
            var data = new SketchDimensionData { Name = "D" + n, Kind = kind, Entities = entities.Select(g => sketch.Segments.IndexOf(g)).ToList() };
            sketch.Dimensions.Add(data);
            ClearSelection2(true);
            var owner = Data.Features.FirstOrDefault(f => f.Type == "ProfileFeature" && f.Sketch == sketch.Name)
                ?? new FeatureData { Name = sketch.Name, Type = "ProfileFeature", Sketch = sketch.Name };
            return new PartDimension(this, owner, sketch, data, null).Display;
        }
    }

    public partial class PartDimension : Dimension
    {
        private readonly PartDocument _part;
        private readonly FeatureData _owner;
        private readonly SketchData _sketch;
        private readonly SketchDimensionData _data;
        private readonly string _featureKind;

        public PartDimension(PartDocument part, FeatureData owner, SketchData sketch, SketchDimensionData data, string featureKind)
        {
            _part = part;
            _owner = owner;
            _sketch = sketch;
            _data = data;
            _featureKind = featureKind;
        }

        public PartDisplayDimension Display => new PartDisplayDimension(this);
        public bool IsAngle => _featureKind == "angle";

        public string Name
        {
            get => _data?.Name ?? "D1";
            set
            {
                if (_data == null || string.IsNullOrWhiteSpace(value)) return;
                if (_sketch.Dimensions.Any(d => d != _data && string.Equals(d.Name, value, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("The sketch already has a dimension named '" + value + "'.");
                _data.Name = value;
            }
        }

        public string FullName => Name + "@" + _owner.Name;
        public int DrivenState => 0;
        public DimensionTolerance Tolerance => null;
        int IDimension.GetType() => IsAngle ? (int)swDimensionParamType_e.swDimensionParamTypeDoubleAngular : (int)swDimensionParamType_e.swDimensionParamTypeDoubleLinear;

        public double SystemValue => Measure();
        /// <summary>
        /// This stub always gives millimetres or degrees, whatever the part's units, while
        /// SolidWorks gives Value in the document's units.
        /// </summary>
        public double Value => IsAngle ? Measure() * 180 / Math.PI : Measure() * 1000;
        /// <summary>
        /// The options and configurations are ignored and a single-element array comes back, while
        /// SolidWorks returns the values for the configurations that the options select.
        /// </summary>
        public object GetSystemValue3(int options, object configurations) => new[] { Measure() };

        private double Measure()
        {
            switch (_featureKind)
            {
                case "depth": return _owner.Depth;
                case "angle":
                case "radius": return Convert.ToDouble(_owner.Params["p0"]);
            }
            var g = _data.Entities.Select(i => _sketch.Segments[i]).ToList();
            switch (_data.Kind)
            {
                case "length": return g[0].Length();
                case "diameter": return 2 * g[0].R;
                case "radius": return g[0].R;
                default:
                    Separation(g[0], g[1], out double[] along, out double gap);
                    return gap;
            }
        }

        // Direction from the first entity to the second and the distance along it: between
        // parallel lines across them, otherwise between the entities' reference points.
        private void Separation(SegmentData a, SegmentData b, out double[] along, out double gap)
        {
            double[] pa = Reference(a), pb = Reference(b);
            double[] d = { pb[0] - pa[0], pb[1] - pa[1] };
            if (a.Kind == "line" && b.Kind == "line")
            {
                double[] t = Unit2(new[] { a.X2 - a.X1, a.Y2 - a.Y1 }), u = Unit2(new[] { b.X2 - b.X1, b.Y2 - b.Y1 });
                if (Math.Abs(t[0] * u[1] - t[1] * u[0]) < 1e-9)
                {
                    double[] normal = { -t[1], t[0] };
                    double off = d[0] * normal[0] + d[1] * normal[1];
                    along = off < 0 ? new[] { -normal[0], -normal[1] } : normal;
                    gap = Math.Abs(off);
                    return;
                }
            }
            if (_data.Kind == "horizontal") { along = new double[] { d[0] < 0 ? -1 : 1, 0 }; gap = Math.Abs(d[0]); return; }
            if (_data.Kind == "vertical") { along = new double[] { 0, d[1] < 0 ? -1 : 1 }; gap = Math.Abs(d[1]); return; }
            gap = Math.Sqrt(d[0] * d[0] + d[1] * d[1]);
            along = gap < 1e-12 ? new double[] { 1, 0 } : new[] { d[0] / gap, d[1] / gap };
        }

        private static double[] Reference(SegmentData g) =>
            g.Kind == "circle" || g.Kind == "arc" ? new[] { g.Cx, g.Cy }
            : g.Kind == "line" ? new[] { (g.X1 + g.X2) / 2, (g.Y1 + g.Y2) / 2 }
            : new[] { g.X1, g.Y1 };

        private static double[] Unit2(double[] v)
        {
            double l = Math.Sqrt(v[0] * v[0] + v[1] * v[1]);
            return l < 1e-15 ? new double[] { 0, 0 } : new[] { v[0] / l, v[1] / l };
        }

        /// <summary>
        /// The configuration option and names are ignored, so the change lands on the one state the
        /// stub keeps, while SolidWorks applies it to this, all or the named configurations.
        /// </summary>
        public int SetSystemValue3(double value, int configuration, object configurations)
        {
            if (double.IsNaN(value) || value <= 0 || (IsAngle && value > 2 * Math.PI))
                return (int)swSetValueReturnStatus_e.swSetValue_InvalidValue;
            _part.Remember();
            if (_featureKind == "depth") _owner.Depth = value;
            else if (_featureKind != null) _owner.Params["p0"] = value;
            else Drive(value);
            _part.Changed();
            return (int)swSetValueReturnStatus_e.swSetValue_Successful;
        }

        private void Drive(double value)
        {
            var g = _data.Entities.Select(i => _sketch.Segments[i]).ToList();
            switch (_data.Kind)
            {
                case "diameter": g[0].R = value / 2; return;
                case "radius": Resize(g[0], value); return;
                case "length":
                {
                    double[] t = Unit2(new[] { g[0].X2 - g[0].X1, g[0].Y2 - g[0].Y1 });
                    double old = g[0].Length();
                    Stretch(new[] { g[0].X1, g[0].Y1 }, t, old, value - old);
                    return;
                }
                default:
                {
                    Separation(g[0], g[1], out double[] along, out double gap);
                    Stretch(Reference(g[0]), along, gap, value - gap);
                    return;
                }
            }
        }

        // An arc keeps its centre and the direction of its ends.
        private static void Resize(SegmentData arc, double radius)
        {
            double k = radius / arc.R;
            arc.X1 = arc.Cx + (arc.X1 - arc.Cx) * k; arc.Y1 = arc.Cy + (arc.Y1 - arc.Cy) * k;
            arc.X2 = arc.Cx + (arc.X2 - arc.Cx) * k; arc.Y2 = arc.Cy + (arc.Y2 - arc.Cy) * k;
            arc.R = radius;
        }

        // Every point of the sketch at or beyond 'reach' along the direction moves by 'shift'.
        private void Stretch(double[] from, double[] direction, double reach, double shift)
        {
            bool Beyond(double x, double y) => (x - from[0]) * direction[0] + (y - from[1]) * direction[1] >= reach - 1e-9;
            foreach (var s in _sketch.Segments)
            {
                if (Beyond(s.X1, s.Y1)) { s.X1 += direction[0] * shift; s.Y1 += direction[1] * shift; }
                if (s.Kind != "point" && Beyond(s.X2, s.Y2)) { s.X2 += direction[0] * shift; s.Y2 += direction[1] * shift; }
                else if (s.Kind == "point") { s.X2 = s.X1; s.Y2 = s.Y1; }
                if ((s.Kind == "circle" || s.Kind == "arc") && Beyond(s.Cx, s.Cy)) { s.Cx += direction[0] * shift; s.Cy += direction[1] * shift; }
            }
        }
    }

    public partial class PartDisplayDimension : DisplayDimension
    {
        public PartDisplayDimension(PartDimension dimension) { Dimension = dimension; }
        public PartDimension Dimension { get; }

        /// <summary>
        /// Returns null in this stub, while SolidWorks returns the display dimension's annotation.
        /// </summary>
        public object GetAnnotation() => null;
        public object GetDimension() => Dimension;
        public Dimension GetDimension2(int index) => Dimension;
        public Dimension IGetDimension() => Dimension;
        public DisplayDimension GetNext5() => null;
        /// <summary>
        /// The part argument is ignored and the whole value is formatted with at most two decimals,
        /// while SolidWorks returns the text of the requested part.
        /// </summary>
        public string GetText(int part) => Dimension.IsAngle ? Dimension.Value.ToString("0.##") + "°" : Dimension.Value.ToString("0.##");
        /// <summary>
        /// Does nothing in this stub, while SolidWorks sets the given part of the dimension's text.
        /// </summary>
        public void SetText(int part, string text) { }
        public bool ShowParenthesis { get; set; }
        public int Type2 => 0;
    }
}
