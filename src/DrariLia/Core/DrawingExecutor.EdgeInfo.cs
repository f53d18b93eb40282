/*
 * Bundles a SolidWorks edge with its geometric data in a private value type nested in
 * DrawingExecutor.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using DrariLia.Models;

namespace DrariLia.Core
{
    public partial class DrawingExecutor
    {
        private struct EdgeInfo
        {
            public IEdge Edge;
            /// <summary>
            /// These arrays are references, so copies of the struct share the same coordinate
            /// arrays.
            /// </summary>
            public double[] Start, End;
            public double DirX, DirY, DirZ;
            public double MidX, MidY, MidZ;
            public double Length;
            public bool IsEdgeOnCircle;
        }
    }
}
