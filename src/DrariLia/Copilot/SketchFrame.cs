using System;

namespace DrariLia.Copilot
{
    /// <summary>Maps 2-D sketch millimetres to model coordinates and back.</summary>
    /// <remarks>
    /// A plan's sketch coordinates (x, y in mm) lie along the plane's plan axes U and V
    /// (front: X, Y; top: X, Z; right: Z, Y) with Forward its normal. SolidWorks lays its
    /// own sketch axes on the same plane, read from the open sketch's model-to-sketch
    /// transform; the frame converts between the two.
    /// </remarks>
    public class SketchFrame
    {
        private readonly double[] _u;
        private readonly double[] _v;
        private readonly double[] _modelToSketch;

        /// <param name="u">Plan x axis in model coordinates.</param>
        /// <param name="v">Plan y axis in model coordinates.</param>
        /// <param name="forward">The plane's forward normal in model coordinates.</param>
        /// <param name="modelToSketch">SolidWorks' model-to-sketch transform (16 values), or
        /// null when the sketch axes are the plan axes.</param>
        public SketchFrame(double[] u, double[] v, double[] forward, double[] modelToSketch)
        {
            _u = u;
            _v = v;
            Forward = forward;
            _modelToSketch = modelToSketch;

            double[] su = SketchVector(u), sv = SketchVector(v), sn = SketchVector(forward);
            Mirrored = su[0] * sv[1] - su[1] * sv[0] < 0;
            NormalIsForward = sn[2] >= 0;

            // The sketch plane is z = 0 in sketch space; its distance from the model origin
            // along Forward follows from where the origin lands.
            double originZ = SketchPoint(new double[] { 0, 0, 0 })[2];
            PlanePosition = Math.Abs(sn[2]) > 1e-12 ? -originZ / sn[2] : 0;
        }

        public double[] Forward { get; }

        /// <summary>True when the plan axes and SolidWorks' sketch axes have opposite handedness,
        /// so a counter-clockwise arc in the plan is clockwise in the sketch.</summary>
        public bool Mirrored { get; }

        /// <summary>True when SolidWorks' sketch normal points along <see cref="Forward"/>.</summary>
        public bool NormalIsForward { get; }

        /// <summary>Signed distance of the sketch plane from the model origin along Forward, in metres.</summary>
        public double PlanePosition { get; }

        /// <summary>Model point (metres) of a plan point given in sketch mm.</summary>
        public double[] ToModel(double u, double v)
        {
            var p = new double[3];
            for (int i = 0; i < 3; i++)
                p[i] = (u * _u[i] + v * _v[i]) / 1000.0 + PlanePosition * Forward[i];
            return p;
        }

        /// <summary>SolidWorks sketch coordinates (metres) of a plan point given in sketch mm.</summary>
        public void ToSketch(double x, double y, out double u, out double v)
        {
            double[] s = SketchPoint(ToModel(x, y));
            u = s[0];
            v = s[1];
        }

        /// <summary>Signed distance (metres) of a model point from the sketch plane along Forward.</summary>
        public double Along(double[] point)
        {
            return point[0] * Forward[0] + point[1] * Forward[1] + point[2] * Forward[2] - PlanePosition;
        }

        // SolidWorks transforms act on row vectors: p' = s * (p x R) + t, R row-major in [0..8].
        private double[] SketchVector(double[] p)
        {
            if (_modelToSketch == null)
                return new[] { Dot3(p, _u), Dot3(p, _v), Dot3(p, Forward) };
            double[] t = _modelToSketch;
            double s = t.Length > 12 && t[12] != 0 ? t[12] : 1.0;
            return new[]
            {
                s * (p[0] * t[0] + p[1] * t[3] + p[2] * t[6]),
                s * (p[0] * t[1] + p[1] * t[4] + p[2] * t[7]),
                s * (p[0] * t[2] + p[1] * t[5] + p[2] * t[8]),
            };
        }

        private double[] SketchPoint(double[] p)
        {
            double[] r = SketchVector(p);
            if (_modelToSketch != null)
                for (int i = 0; i < 3; i++) r[i] += _modelToSketch[9 + i];
            return r;
        }

        private static double Dot3(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
    }
}
