// Stand-in for SolidWorks: small 3-D vector helpers and the math utility (points, vectors, transforms).
using System;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.StandIn
{
    internal static class Vec
    {
        public static double[] Add(double[] a, double[] b) => new[] { a[0] + b[0], a[1] + b[1], a[2] + b[2] };
        public static double[] Sub(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
        public static double[] Mul(double[] a, double k) => new[] { a[0] * k, a[1] * k, a[2] * k };
        public static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        public static double[] Cross(double[] a, double[] b) =>
            new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        public static double Len(double[] a) => Math.Sqrt(Dot(a, a));
        public static double[] Unit(double[] a) { double l = Len(a); return l < 1e-15 ? new[] { 0.0, 0.0, 0.0 } : Mul(a, 1.0 / l); }
        public static double Dist(double[] a, double[] b) => Len(Sub(a, b));
    }

    /// <summary>A rigid transform in SolidWorks' 16-value layout: 9 rotation values (row-major),
    /// 3 translation values, a scale and 3 unused values.</summary>
    public class MathTransformImpl : MathTransform
    {
        public MathTransformImpl(double[] data)
        {
            Data = new double[16];
            Data[0] = Data[4] = Data[8] = 1.0;
            Data[12] = 1.0;
            if (data != null) Array.Copy(data, Data, Math.Min(16, data.Length));
            if (Data[12] == 0) Data[12] = 1.0;
        }

        public double[] Data { get; }
        public object ArrayData => (double[])Data.Clone();

        public double[] ApplyPoint(double[] p)
        {
            double[] v = ApplyVector(p);
            return new[] { v[0] + Data[9], v[1] + Data[10], v[2] + Data[11] };
        }

        public double[] ApplyVector(double[] p)
        {
            double s = Data[12];
            return new[]
            {
                s * (p[0] * Data[0] + p[1] * Data[3] + p[2] * Data[6]),
                s * (p[0] * Data[1] + p[1] * Data[4] + p[2] * Data[7]),
                s * (p[0] * Data[2] + p[1] * Data[5] + p[2] * Data[8]),
            };
        }
    }

    public class MathPointImpl : MathPoint
    {
        private readonly double[] _p;
        public MathPointImpl(double[] p) { _p = new[] { p[0], p[1], p[2] }; }
        public object ArrayData => (double[])_p.Clone();
        /// <summary>
        /// A transform not made by this stub is ignored, and the point is copied unchanged, unlike
        /// SolidWorks, which applies any transform it is given.
        /// </summary>
        public object MultiplyTransform(object transform) =>
            transform is MathTransformImpl t ? new MathPointImpl(t.ApplyPoint(_p)) : new MathPointImpl(_p);
    }

    public class MathVectorImpl : MathVector
    {
        private readonly double[] _v;
        public MathVectorImpl(double[] v) { _v = new[] { v[0], v[1], v[2] }; }
        public object ArrayData => (double[])_v.Clone();
        public object MultiplyTransform(MathTransform transform) =>
            transform is MathTransformImpl t ? new MathVectorImpl(t.ApplyVector(_v)) : new MathVectorImpl(_v);
    }

    public class MathUtilityImpl : MathUtility
    {
        public object CreatePoint(double[] p) => new MathPointImpl(p);
        public MathTransform CreateTransform(double[] data) => new MathTransformImpl(data);
        public object CreateVector(double[] v) => new MathVectorImpl(v);
    }
}
