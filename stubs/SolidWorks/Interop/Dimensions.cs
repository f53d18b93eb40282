// Stand-in for SolidWorks: the driving dimensions of a part. A sketch has one per line (its length)
// and one per circle (its diameter), in the order the entities were drawn; an extrusion or cut with
// a blind depth has its depth. They are named as SolidWorks names them ("D1@Sketch1",
// "D1@Boss-Extrude1"), found by IModelDoc2.Parameter and on the feature as display dimensions.
// Setting a value changes the sketch entity or the feature, so the rebuilt body changes with it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.StandIn
{
    public partial class PartDocument
    {
        /// <summary>The driving dimensions of one tree entry, numbered as SolidWorks numbers them.</summary>
        public List<ModelDimension> DimensionsOf(FeatureData feature)
        {
            var dims = new List<ModelDimension>();
            if (feature.Type == "ProfileFeature")
            {
                var sketch = Data.Sketches.FirstOrDefault(s => s.Name == feature.Sketch);
                if (sketch == null) return dims;
                foreach (var s in sketch.Segments.Where(s => !s.Construction && (s.Kind == "line" || s.Kind == "circle")))
                    dims.Add(new ModelDimension(this, feature, dims.Count + 1, sketch, s));
            }
            else if ((feature.Type == "Extrusion" || feature.Type == "Cut") && !feature.ThroughAll && feature.Depth > 0)
            {
                dims.Add(new ModelDimension(this, feature, 1, null, null));
            }
            return dims;
        }

        /// <summary>A dimension by its full name, "D1@Sketch1" (a trailing "@Part1.SLDPRT" is allowed).</summary>
        public override object Parameter(string name)
        {
            string[] parts = (name ?? "").Split('@');
            if (parts.Length < 2) return null;
            var feature = Data.Features.FirstOrDefault(f => string.Equals(f.Name, parts[1], StringComparison.OrdinalIgnoreCase));
            if (feature == null) return null;
            return DimensionsOf(feature).FirstOrDefault(d => string.Equals(d.Name, parts[0], StringComparison.OrdinalIgnoreCase));
        }
    }

    public partial class FeatureImpl
    {
        private object FirstDisplayDimension() => _part.DimensionsOf(Data).FirstOrDefault()?.Display;

        private object NextDisplayDimension(IDisplayDimension current)
        {
            var dims = _part.DimensionsOf(Data);
            int i = dims.FindIndex(d => d.Name == (current as ModelDisplayDimension)?.Dimension.Name);
            return i >= 0 && i + 1 < dims.Count ? dims[i + 1].Display : null;
        }
    }

    public partial class ModelDimension : Dimension
    {
        private readonly PartDocument _part;
        private readonly FeatureData _feature;
        private readonly SketchData _sketch;
        private readonly SegmentData _segment;
        private readonly string _name;

        public ModelDimension(PartDocument part, FeatureData feature, int number, SketchData sketch, SegmentData segment)
        {
            _part = part;
            _feature = feature;
            _sketch = sketch;
            _segment = segment;
            _name = "D" + number;
        }

        public ModelDisplayDimension Display => new ModelDisplayDimension(this);
        public bool IsDiameter => _segment != null && _segment.Kind == "circle";

        public string Name
        {
            get => _name;
            set => throw new NotSupportedException("The stand-in keeps the dimension names SolidWorks gives.");
        }

        public string FullName => _name + "@" + _feature.Name;
        public int DrivenState => 2;                      // driving
        int IDimension.GetType() => 2;                    // linear (the angular type is 1)
        public DimensionTolerance Tolerance => null;

        // Metres; Value is in the document's millimetres.
        public double SystemValue => _segment == null ? _feature.Depth : IsDiameter ? 2 * _segment.R : _segment.Length();
        public double Value => SystemValue * 1000.0;
        public object GetSystemValue3(int configurationOption, object configurations) => SystemValue;

        public int SetSystemValue3(double value, int configurationOption, object configurations)
        {
            if (value <= 0) return 2;                     // invalid value
            _part.Remember();
            if (_segment == null) _feature.Depth = value;
            else if (IsDiameter) _segment.R = value / 2;
            else Stretch(value);
            _part.Changed();
            return 0;
        }

        // A line's length changes as a sketch stretch: every point of the sketch at or beyond the
        // line's end (along the line) moves with the end, so connected entities follow.
        private void Stretch(double length)
        {
            double old = _segment.Length();
            double ux = (_segment.X2 - _segment.X1) / old, uy = (_segment.Y2 - _segment.Y1) / old;
            double dx = ux * (length - old), dy = uy * (length - old);
            double x0 = _segment.X1, y0 = _segment.Y1;
            bool Beyond(double x, double y) => (x - x0) * ux + (y - y0) * uy >= old - 1e-9;
            foreach (var s in _sketch.Segments)
            {
                bool start = Beyond(s.X1, s.Y1), end = Beyond(s.X2, s.Y2), centre = Beyond(s.Cx, s.Cy);
                if (start) { s.X1 += dx; s.Y1 += dy; }
                if (end) { s.X2 += dx; s.Y2 += dy; }
                if (centre && s.Kind != "line") { s.Cx += dx; s.Cy += dy; }
            }
        }
    }

    public partial class ModelDisplayDimension : DisplayDimension
    {
        public ModelDisplayDimension(ModelDimension dimension) { Dimension = dimension; }

        public ModelDimension Dimension { get; }
        public bool ShowParenthesis { get; set; }
        public int Type2 => Dimension.IsDiameter ? 6 : 2;  // diameter or linear
        public object GetAnnotation() => null;
        public object GetDimension() => Dimension;
        public Dimension GetDimension2(int configuration) => Dimension;
        public Dimension IGetDimension() => Dimension;
        public DisplayDimension GetNext5() => null;
        public string GetText(int part) => (Dimension.IsDiameter ? "Ø" : "") + Math.Round(Dimension.Value, 2).ToString(CultureInfo.InvariantCulture);
        public void SetText(int part, string text) => throw new NotSupportedException("The stand-in shows model dimensions by their value only.");
    }
}
