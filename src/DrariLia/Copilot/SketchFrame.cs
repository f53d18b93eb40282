using System;

namespace DrariLia.Copilot
{
    /// <summary>Maps 2-D sketch millimetres to model coordinates and back.</summary>
    public class SketchFrame
    {
        public double[] Forward { get; set; }

        public bool Mirrored { get; set; }

        public bool NormalIsForward { get; set; }

        public double[] ToModel(double u, double v)
        {
            throw new NotImplementedException("[modeling] SketchFrame.ToModel");
        }

        public void ToSketch(double x, double y, out double u, out double v)
        {
            throw new NotImplementedException("[modeling] SketchFrame.ToSketch");
        }
    }
}
