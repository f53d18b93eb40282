// Stand-in for SolidWorks: the sketch manager and feature manager of a part. Sketch entities are
// recorded in sketch coordinates; extrusions, cuts and hole-wizard holes are replayed into the
// body, every other feature is recorded in the tree with its parameters.
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.StandIn
{
    public partial class SketchManagerImpl : SketchManager
    {
        private readonly PartDocument _part;
        public SketchManagerImpl(PartDocument part) { _part = part; }

        public Sketch ActiveSketch => _part.ActiveSketch == null ? null : new SketchImpl(_part, _part.ActiveSketch);
        public bool AddToDB { get; set; }

        public void InsertSketch(bool rebuild) => _part.ToggleSketch();

        private SketchSegment Add(SegmentData segment)
        {
            var sketch = _part.ActiveSketch;
            if (sketch == null) return null;
            sketch.Segments.Add(segment);
            return SketchSegmentImpl.Of(_part, sketch, segment);
        }

        /// <summary>
        /// The z arguments here and in the other Create methods are ignored, so every entity is
        /// kept in sketch x and y only. SolidWorks takes a z coordinate, which matters in 3D
        /// sketches.
        /// </summary>
        public SketchSegment CreateLine(double x1, double y1, int z1, double x2, double y2, int z2) =>
            Add(new SegmentData { Kind = "line", X1 = x1, Y1 = y1, X2 = x2, Y2 = y2 });

        public SketchSegment CreateCenterLine(double x1, double y1, int z1, double x2, double y2, int z2) =>
            Add(new SegmentData { Kind = "line", X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Construction = true });

        public SketchSegment CreateCircle(double xc, double yc, int zc, double xp, double yp, int zp) =>
            Add(new SegmentData { Kind = "circle", Cx = xc, Cy = yc, R = Math.Sqrt((xp - xc) * (xp - xc) + (yp - yc) * (yp - yc)) });

        public SketchSegment CreateCircleByRadius(double xc, double yc, int zc, double radius) =>
            Add(new SegmentData { Kind = "circle", Cx = xc, Cy = yc, R = radius });

        public SketchSegment CreateArc(double xc, double yc, int zc, double x1, double y1, int z1, double x2, double y2, int z2, short direction) =>
            Add(new SegmentData
            {
                Kind = "arc", Cx = xc, Cy = yc, X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Dir = direction >= 0 ? 1 : -1,
                R = Math.Sqrt((x1 - xc) * (x1 - xc) + (y1 - yc) * (y1 - yc)),
            });

        public object CreateCornerRectangle(double x1, double y1, int z1, double x2, double y2, int z2)
        {
            if (_part.ActiveSketch == null) return null;
            return new object[]
            {
                CreateLine(x1, y1, 0, x2, y1, 0), CreateLine(x2, y1, 0, x2, y2, 0),
                CreateLine(x2, y2, 0, x1, y2, 0), CreateLine(x1, y2, 0, x1, y1, 0),
            };
        }

        public SketchPoint CreatePoint(double x, double y, int z) =>
            Add(new SegmentData { Kind = "point", X1 = x, Y1 = y, X2 = x, Y2 = y }) == null ? null : new SketchPointImpl(x, y);

        public SketchSegment CreateEllipse(double xc, double yc, int zc, double xa, double ya, int za, double xb, double yb, int zb) =>
            Add(new SegmentData { Kind = "ellipse", Cx = xc, Cy = yc, X1 = xa, Y1 = ya, X2 = xb, Y2 = yb });

        public SketchSegment CreateSpline2(double[] points, bool simulateNaturalEnds)
        {
            if (points == null || points.Length < 6) return null;
            return Add(new SegmentData
            {
                Kind = "spline", X1 = points[0], Y1 = points[1], X2 = points[points.Length - 3], Y2 = points[points.Length - 2],
                Points = points.ToList(),
            });
        }

        // A straight slot between two end centres: two sides and two half-circle ends.
        public SketchSlot CreateSketchSlot(int creationType, int lengthType, double width, double x1, double y1, int z1, double x2, double y2, int z2, int x3, int y3, int z3, int direction, bool addDimension)
        {
            // The creationType, lengthType, third point, direction and addDimension arguments are
            // ignored, so the slot drawn is always straight. SolidWorks uses the creation type to
            // choose among straight and arc slots.
            double dx = x2 - x1, dy = y2 - y1, len = Math.Sqrt(dx * dx + dy * dy), r = width / 2;
            if (_part.ActiveSketch == null || len < 1e-12 || r <= 0) return null;
            double nx = -dy / len * r, ny = dx / len * r;
            CreateLine(x1 + nx, y1 + ny, 0, x2 + nx, y2 + ny, 0);
            CreateArc(x2, y2, 0, x2 + nx, y2 + ny, 0, x2 - nx, y2 - ny, 0, -1);
            CreateLine(x2 - nx, y2 - ny, 0, x1 - nx, y1 - ny, 0);
            CreateArc(x1, y1, 0, x1 - nx, y1 - ny, 0, x1 + nx, y1 + ny, 0, -1);
            return new SketchSlotImpl();
        }
    }

    public partial class FeatureManagerImpl : FeatureManager
    {
        private readonly PartDocument _part;
        public FeatureManagerImpl(PartDocument part) { _part = part; }

        // The sketch an extrusion uses: the selected one, else the one just closed.
        private string ProfileSketch()
        {
            var selected = _part.Selected().OfType<FeatureImpl>().FirstOrDefault(f => f.Data.Type == "ProfileFeature");
            if (selected != null) return selected.Data.Name;
            return _part.Data.Features.LastOrDefault(f => f.Type == "ProfileFeature")?.Name;
        }

        // reverse is the API's direction flag (Dir); both extrudes the same way on the other side too.
        private Feature Extrude(string type, string prefix, bool reverse, int endCondition, double depth, bool both)
        {
            string sketch = ProfileSketch();
            if (sketch == null) return null;
            return Replayed(new FeatureData
            {
                Name = _part.NextName(prefix),
                Type = type,
                Sketch = sketch,
                Depth = depth,
                Flip = reverse,
                BothDirections = both,
                ThroughAll = endCondition == (int)swEndConditions_e.swEndCondThroughAll,
                MidPlane = endCondition == (int)swEndConditions_e.swEndCondMidPlane,
            });
        }

        // Adds a feature that changes the body; one that cannot be built is taken out again.
        private Feature Replayed(FeatureData data)
        {
            var feature = _part.AddFeature(data);
            _part.ClearSelection2(true);
            var body = _part.Body;
            if (feature.Error != null)
            {
                _part.Data.Features.Remove(feature);
                _part.Changed();
                return null;
            }
            return _part.Wrap(feature);
        }

        public Feature FeatureExtrusion3(bool sd, bool flip, bool dir, int t1, int t2, double d1, double d2, bool dchk1, bool dchk2, bool ddir1, bool ddir2, double dang1, int offsetReverse1, bool offsetReverse2, bool translateSurface1, bool translateSurface2, bool merge, bool useFeatScope, bool useAutoSelect, bool assemblyFeatureScope, int t0, double startOffset, bool flipStartOffset) =>
            Extrude("Extrusion", "Boss-Extrude", dir, t1, d1, !sd);

        public Feature FeatureCut4(bool sd, bool flip, bool dir, int t1, int t2, double d1, double d2, bool dchk1, bool dchk2, bool ddir1, bool ddir2, double dang1, int dang2, bool offsetReverse1, bool offsetReverse2, bool translateSurface1, bool translateSurface2, bool normalCut, bool useFeatScope, bool useAutoSelect, bool assemblyFeatureScope, bool autoSelectComponents, bool propagateFeatureToParts, int t0, double startOffset, bool flipStartOffset, bool optimizeGeometry) =>
            Extrude("Cut", "Cut-Extrude", dir, t1, d1, !sd);

        // Holes of the given diameter at the points of the selected sketch, cut into the body.
        public Feature HoleWizard5(int holeType, int standard, int fastener, string size, int endType, double diameter, double depth, double length, double v1, double v2, double v3, double v4, double v5, double v6, double v7, double v8, double v9, double v10, double v11, double v12, int threadClass, bool removeThread, bool a, bool b, bool c, bool d, bool e)
        {
            string sketch = ProfileSketch();
            if (sketch == null || diameter <= 0) return null;
            var data = new FeatureData
            {
                Name = _part.NextName(holeType == 4 ? "Tapped Hole" : "Hole"),
                Type = "HoleWzd",
                Sketch = sketch,
                Depth = depth,
                ThroughAll = endType == (int)swEndConditions_e.swEndCondThroughAll || endType == (int)swEndConditions_e.swEndCondUpToNext,
            };
            data.Params["diameter"] = diameter;
            data.Params["size"] = size;
            data.Params["hole_type"] = holeType;
            return Replayed(data);
        }

        // Features the stand-in keeps in the tree without changing the body. A feature made from a
        // sketch names the selected sketch.
        private Feature Record(string type, string prefix, params object[] parameters)
        {
            // Features recorded here never change the body, and a feature comes back whatever is
            // selected. SolidWorks builds their geometry and returns null when it cannot.
            var sketch = _part.Selected().OfType<FeatureImpl>().FirstOrDefault(f => f.Data.Type == "ProfileFeature");
            var data = new FeatureData { Name = _part.NextName(prefix), Type = type, Sketch = sketch?.Data.Name };
            for (int i = 0; i < parameters.Length; i++) data.Params["p" + i] = parameters[i];
            data.Params["selection"] = _part.Selected().Select(o => (o as FeatureImpl)?.Data.Name ?? o.GetType().Name).ToArray();
            _part.AddFeature(data);
            _part.ClearSelection2(true);
            return _part.Wrap(data);
        }

        public Feature FeatureExtrusionThin2(bool sd, bool flip, bool dir, int t1, int t2, double d1, double d2, bool a, bool b, bool c, bool d, double e, int f, bool g, bool h, bool i, bool j, bool k, double thickness, int l, int m, int n, int o, bool p, int q, bool r, bool s, int t, double u, bool v) =>
            Record("Extrusion", "Thin-Extrude", d1, thickness);
        public object FeatureFillet3(int options, double radius, int type, int overflow, int a, int b, int c, object d, object e, object f, object g, object h, object i, object j) =>
            Record("Fillet", "Fillet", radius);
        public Feature InsertFeatureChamfer(int options, int type, double width, double angle, int a, int b, int c, int d) =>
            Record("Chamfer", "Chamfer", width, angle);
        public Feature FeatureLinearPattern4(int num1, double spacing1, int num2, double spacing2, bool a, bool b, string c, string d, bool e, bool f, bool g, bool h, bool i, bool j, bool k, bool l, bool m, bool n, int o, int p) =>
            Record("LPattern", "LPattern", num1, spacing1, num2, spacing2);
        public Feature FeatureCircularPattern5(int number, double spacing, bool flip, string dname, bool a, bool b, bool c, bool d, bool e, bool f, int g, int h, string i, bool j) =>
            Record("CirPattern", "CirPattern", number, spacing);
        public Feature FeatureRevolve2(bool single, bool isSolid, bool isThin, bool isCut, bool reverse, bool bothDirections, int dir1, int dir2, double angle1, int angle2, bool a, bool b, int c, int d, int e, int f, int g, object h, bool i, bool j) =>
            Record(isCut ? "RevCut" : "Revolution", isCut ? "Cut-Revolve" : "Revolve", angle1);
        public Feature InsertCosmeticThread3(int type, string standard, string size, double diameter, int endCondition, double length, string note) =>
            Record("CosmeticThread", "Cosmetic Thread", standard, size, diameter, length);
        public Feature InsertCutBlend(bool a, bool b, bool c, double d, short e, short f, bool g, int h, int i, short j, bool k, bool l) =>
            Record("CutBlend", "Cut-Loft");
        public Feature InsertCutSwept5(bool a, bool b, int c, bool d, bool e, int f, int g, bool h, int i, int j, int k, int l, bool m, bool n, int o, bool p, bool q, bool r, bool s, bool t, int u, int v) =>
            Record("CutSweep", "Cut-Sweep");
        public Feature InsertMirrorFeature2(bool bodies, bool geometry, bool merge, bool knit, int scope) =>
            Record(bodies ? "MirrorSolid" : "MirrorPattern", "Mirror");
        public Feature InsertHelix(bool reversed, bool clockwise, bool tapered, bool outward, int definedBy, double height, double pitch, double revolutions, double taperAngle, double startAngle) =>
            Record("Helix", "Helix/Spiral", height, pitch, revolutions, clockwise, taperAngle);
        public Feature InsertMultiFaceDraft(double angle, bool flip, bool edgeDraft, int propagation, bool stepDraft, bool stepPerpendicular) =>
            Record("Draft", "Draft", angle, flip);
        public Feature InsertRib(bool twoSided, bool reverseThickness, double thickness, int referenceEdge, bool reverseMaterial, bool drafted, bool draftOutward, double draftAngle, bool normalToSketch) =>
            Record("Rib", "Rib", thickness, reverseMaterial);
        public Feature InsertProtrusionBlend2(bool a, bool b, bool c, double d, short e, short f, double g, double h, bool i, bool j, bool k, int l, int m, short n, object o, bool p, bool q, int r) =>
            Record("Blend", "Loft");
        public Feature InsertProtrusionSwept4(bool a, bool b, int c, bool d, bool e, int f, int g, bool h, double i, int j, int k, int l, object m, bool n, bool o, int p, bool q, bool r, int s, int t) =>
            Record("Sweep", "Sweep");

        // A plane at a distance from the selected plane, or at an angle to it about the selected axis.
        public object InsertRefPlane(int constraint1, double value1, int constraint2, object value2, int constraint3, object value3)
        {
            var reference = _part.Selected().OfType<FeatureImpl>().FirstOrDefault(f => f.Data.Type == "RefPlane");
            var axis = _part.Selected().OfType<FeatureImpl>().FirstOrDefault(f => f.Data.Type == "RefAxis");
            // Only constraint1 and value1 are used; constraint2, constraint3 and their values are
            // ignored. With no plane selected, the Front plane is used instead of failing.
            // SolidWorks places the plane from up to three selected references.
            PlaneData basePlane = reference?.Data.Plane ?? PlaneData.Standard("Front");
            bool flip = (constraint1 & (int)swRefPlaneReferenceConstraints_e.swRefPlaneReferenceConstraint_OptionFlip) != 0;
            PlaneData plane;
            if ((constraint1 & (int)swRefPlaneReferenceConstraints_e.swRefPlaneReferenceConstraint_Angle) != 0 && axis != null)
            {
                double[] origin = PartDocument.Vector(axis.Data.Params["origin"]), along = PartDocument.Vector(axis.Data.Params["direction"]);
                double angle = flip ? -value1 : value1;
                plane = new PlaneData
                {
                    Origin = origin,
                    XDir = PlaneData.Rotate(basePlane.XDir, along, angle),
                    YDir = PlaneData.Rotate(basePlane.YDir, along, angle),
                };
            }
            else
            {
                double offset = (constraint1 & (int)swRefPlaneReferenceConstraints_e.swRefPlaneReferenceConstraint_Distance) != 0 ? value1 : 0;
                if (flip) offset = -offset;
                plane = new PlaneData { Origin = Vec.Add(basePlane.Origin, Vec.Mul(basePlane.Normal, offset)), XDir = basePlane.XDir, YDir = basePlane.YDir };
            }
            var data = _part.AddFeature(new FeatureData { Name = _part.NextName("Plane"), Type = "RefPlane", Plane = plane });
            _part.ClearSelection2(true);
            return _part.Wrap(data);
        }
    }
}

namespace SolidWorks.StandIn
{
    public partial class SketchSlotImpl : SketchSlot
    {
    }
}
