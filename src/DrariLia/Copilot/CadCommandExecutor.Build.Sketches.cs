/*
 * Turns the sketch plans of a feature graph into SolidWorks sketch features. EnsureSketch returns
 * the cached feature for a sketch id, or finds its plan and passes it to CreateSketch.
 * CreateSketch selects or builds the plane, opens a sketch, records a frame, prepares the entity
 * list, draws each entity through DrawEntity, checks the segment count, adds an implicit
 * centreline for a revolve and closes the sketch. The _sketches, _frames, _centrelines,
 * _sketchStats and _offsetPlanes dictionaries live on the executor, so each sketch and each offset
 * plane is built once and reused by later features. The plane has to be selected before the sketch
 * is opened, and segments have to be counted before it is closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrariLia.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace DrariLia.Copilot
{
    /// <summary>
    /// Executes a <see cref="FeatureGraphPlan"/> against SolidWorks.
    ///
    /// Every feature names its sketch and plane, so the executor builds sketches first, keeps an
    /// id -&gt; feature registry, and fails loudly if a sketch turns out empty.
    /// </summary>
    public partial class CadCommandExecutor
    {
        /// <summary>
        /// Instance method because the centreline branch writes _centrelines; every other branch is
        /// a static drawing helper. Each call adds geometry to the sketch that is currently open.
        /// </summary>
        private void DrawEntity(ISketchManager sketchManager, SketchPlan sketch,
            SketchFrame frame, SketchEntityPlan entity)
        {
            // A null type becomes an empty string and falls to the default branch, which only
            // logs, so an unknown entity never stops the rest of the sketch.
            string type = (entity.Type ?? "").Trim().ToLowerInvariant();

            switch (type)
            {
                case "rectangle":
                    DrawRectangle(sketchManager, frame, entity);
                    return;
                case "circle":
                    DrawCircle(sketchManager, frame, entity);
                    return;
                case "line":
                    DrawLine(sketchManager, frame, entity, construction: false);
                    return;
                case "centerline":
                case "centreline":
                case "construction_line":
                {
                    // ContainsKey guards the write, so later construction lines are drawn but not
                    // registered. A null segment records nothing, which leaves room for a later
                    // one to become the axis.
                    ISketchSegment seg = DrawLine(sketchManager, frame, entity, construction: true);
                    // The first centreline is the revolve axis.
                    if (seg != null && !_centrelines.ContainsKey(sketch.Id))
                    {
                        _centrelines[sketch.Id] = seg;
                    }
                    return;
                }
                case "arc":
                    DrawArc(sketchManager, frame, entity);
                    return;
                case "polygon":
                    DrawPolygon(sketchManager, frame, entity);
                    return;
                case "slot":
                    DrawSlot(sketchManager, frame, entity);
                    return;
                case "ellipse":
                    DrawEllipse(sketchManager, frame, entity);
                    return;
                case "spline":
                    DrawSpline(sketchManager, frame, entity);
                    return;
                case "point":
                {
                    double pu, pv;
                    // A point reads the centre fields, each defaulting to 0, and adds no segment;
                    // ExpectedSegmentCount also counts it as zero.
                    frame.ToSketch(entity.Cx ?? 0, entity.Cy ?? 0, out pu, out pv);
                    sketchManager.CreatePoint(pu, pv, 0);
                    return;
                }
                default:
                    PluginLog.WriteLine("[Copilot] Skipping unsupported sketch entity type '"
                        + type + "' in sketch '" + sketch.Id + "'.");
                    return;
            }
        }

        /// <summary>
        /// Both corners are mapped through the frame on their own, and any missing coordinate
        /// defaults to 0. A rectangle that gives only X2 and Y2 is therefore anchored at the plan
        /// origin.
        /// </summary>
        private static void DrawRectangle(ISketchManager sketchManager, SketchFrame frame,
            SketchEntityPlan entity)
        {
            double ax, ay, bx, by;
            frame.ToSketch(entity.X1 ?? 0, entity.Y1 ?? 0, out ax, out ay);
            frame.ToSketch(entity.X2 ?? 0, entity.Y2 ?? 0, out bx, out by);
            sketchManager.CreateCornerRectangle(ax, ay, 0, bx, by, 0);
        }

        private static void DrawCircle(ISketchManager sketchManager, SketchFrame frame,
            SketchEntityPlan entity)
        {
            double u, v;
            frame.ToSketch(entity.Cx ?? 0, entity.Cy ?? 0, out u, out v);
            // Only the centre goes through the frame. The radius is a length, so it is taken from
            // EffectiveRadiusMm and passed on through Mm without mapping.
            sketchManager.CreateCircleByRadius(u, v, 0, Mm(entity.EffectiveRadiusMm()));
        }

        /// <summary>
        /// Returns the new segment so that callers can register a construction line as the revolve
        /// axis; the construction flag chooses between CreateCenterLine and CreateLine.
        /// </summary>
        private static ISketchSegment DrawLine(ISketchManager sketchManager, SketchFrame frame,
            SketchEntityPlan entity, bool construction)
        {
            double ax, ay, bx, by;
            frame.ToSketch(entity.X1 ?? 0, entity.Y1 ?? 0, out ax, out ay);
            frame.ToSketch(entity.X2 ?? 0, entity.Y2 ?? 0, out bx, out by);
            return construction
                ? sketchManager.CreateCenterLine(ax, ay, 0, bx, by, 0)
                : sketchManager.CreateLine(ax, ay, 0, bx, by, 0);
        }

        private static void DrawArc(ISketchManager sketchManager, SketchFrame frame,
            SketchEntityPlan entity)
        {
            // Runs before any field is read, so the centre, end points and direction below are
            // whatever NormaliseArc leaves on the entity.
            NormaliseArc(entity);

            double cx = entity.Cx ?? 0, cy = entity.Cy ?? 0;

            // CreateArc sweeps from start to end about the centre in the given direction:
            // 1 for counter-clockwise, -1 for clockwise.
            double cU, cV;
            frame.ToSketch(cx, cy, out cU, out cV);

            double p1x, p1y, p2x, p2y;
            frame.ToSketch(entity.X1 ?? 0, entity.Y1 ?? 0, out p1x, out p1y);
            frame.ToSketch(entity.X2 ?? 0, entity.Y2 ?? 0, out p2x, out p2y);

            // Any value other than "cw", null included, counts as counter-clockwise. For example,
            // "CW" gives -1, and on a mirrored frame the next line turns it back into 1.
            short direction = (short)(string.Equals(entity.Direction, "cw",
                StringComparison.OrdinalIgnoreCase) ? -1 : 1);
            if (frame.Mirrored) direction = (short)-direction; // which side is "CCW from start" flips too

            sketchManager.CreateArc(cU, cV, 0, p1x, p1y, 0, p2x, p2y, 0, direction);
        }

        private static void DrawPolygon(ISketchManager sketchManager, SketchFrame frame,
            SketchEntityPlan entity)
        {
            // A missing side count gives a hexagon, and a count below three is raised to three. r
            // is the distance from the centre to each vertex, and the first vertex sits at angle 0
            // on the +x side. So sides = 4 with r = 10 about (0,0) gives (10,0), (0,10), (-10,0),
            // (0,-10): a diamond, not an axis-aligned square.
            int sides = Math.Max(3, entity.Sides ?? 6);
            double r = entity.EffectiveRadiusMm();
            double cx = entity.Cx ?? 0, cy = entity.Cy ?? 0;

            for (int i = 0; i < sides; i++)
            {
                // On the last edge, i + 1 == sides gives 2π, which lands on the first vertex up to
                // rounding and closes the outline. Each edge computes its shared vertex again
                // rather than reusing it.
                double a1 = 2.0 * Math.PI * i / sides;
                double a2 = 2.0 * Math.PI * (i + 1) / sides;

                double u1, v1, u2, v2;
                frame.ToSketch(cx + r * Math.Cos(a1), cy + r * Math.Sin(a1), out u1, out v1);
                frame.ToSketch(cx + r * Math.Cos(a2), cy + r * Math.Sin(a2), out u2, out v2);

                sketchManager.CreateLine(u1, v1, 0, u2, v2, 0);
            }
        }

        private static void DrawSlot(ISketchManager sketchManager, SketchFrame frame,
            SketchEntityPlan entity)
        {
            double width = entity.Width ?? 0;
            // A missing width is read as 0 and rejected here, before anything is drawn.
            if (width <= 0) throw new InvalidOperationException("A slot needs a positive width.");

            double cU, cV, aU, aV;
            // The two points are the centres of the slot's end arcs. The third point is passed as
            // zeros because a straight slot needs only two points.
            frame.ToSketch(entity.X1 ?? 0, entity.Y1 ?? 0, out cU, out cV);
            frame.ToSketch(entity.X2 ?? 0, entity.Y2 ?? 0, out aU, out aV);

            // A straight slot between the two points, measured centre to centre; width in metres.
            sketchManager.CreateSketchSlot(
                (int)swSketchSlotCreationType_e.swSketchSlotCreationType_line,
                (int)swSketchSlotLengthType_e.swSketchSlotLengthType_CenterCenter,
                Mm(width),
                cU, cV, 0,
                aU, aV, 0,
                0, 0, 0,
                1, false);
        }

        private static void DrawEllipse(ISketchManager sketchManager, SketchFrame frame,
            SketchEntityPlan entity)
        {
            double cx = entity.Cx ?? 0, cy = entity.Cy ?? 0;
            // Negative radii are taken by absolute value, and a missing or zero radius throws
            // before the sketch is touched.
            double rx = Math.Abs(entity.Rx ?? 0), ry = Math.Abs(entity.Ry ?? 0);
            if (rx <= 0 || ry <= 0) throw new InvalidOperationException("An ellipse needs positive rx and ry.");
            double rot = Deg2Rad(entity.Rotation);

            // Three points describing the ellipse: centre, then tips of the two radii.
            double cU, cV, rxU, rxV, ryU, ryV;
            frame.ToSketch(cx, cy, out cU, out cV);
            // The first tip lies along the rotated x direction and the second a quarter turn
            // counter-clockwise from it. With rx = 20, ry = 10 and a rotation of 90 degrees, the
            // tips are (cx, cy+20) and (cx-10, cy).
            frame.ToSketch(cx + rx * Math.Cos(rot), cy + rx * Math.Sin(rot), out rxU, out rxV);
            frame.ToSketch(cx - ry * Math.Sin(rot), cy + ry * Math.Cos(rot), out ryU, out ryV);

            sketchManager.CreateEllipse(cU, cV, 0, rxU, rxV, 0, ryU, ryV, 0);
        }

        private static void DrawSpline(ISketchManager sketchManager, SketchFrame frame,
            SketchEntityPlan entity)
        {
            // The count check runs on the raw list, so entries skipped below still count towards
            // the minimum of two.
            List<List<double>> pts = entity.Points ?? new List<List<double>>();
            if (pts.Count < 2) throw new InvalidOperationException("A spline needs at least two points.");

            // CreateSpline2 builds a sketch spline through an x,y,z point array (z = 0 on the
            // sketch plane) and returns the new segment.
            var converted = new List<double[]>();
            foreach (List<double> pt in pts)
            {
                // Null entries and entries with fewer than two numbers are dropped. Any values
                // after the first two are ignored.
                if (pt == null || pt.Count < 2) continue;
                double u, v;
                frame.ToSketch(pt[0], pt[1], out u, out v);
                converted.Add(new[] { u, v });
            }
            // A closed spline repeats its first mapped point at the end, so both the spline and
            // the fallback polyline return to where they started.
            if (entity.Closed && pts.Count >= 3) converted.Add(converted[0]);

            // Flattens the points into x, y, z triples with z = 0. For example, two points (1,2)
            // and (3,4) become [1,2,0,3,4,0].
            var data = new List<double>();
            foreach (double[] pt in converted)
            {
                data.Add(pt[0]);
                data.Add(pt[1]);
                data.Add(0);
            }

            ISketchSegment spline = null;
            try
            {
                // An exception is logged and handled the same way as a null result, so either one
                // falls through to the polyline.
                spline = (ISketchSegment)sketchManager.CreateSpline2(data.ToArray(), false);
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[Copilot] CreateSpline2 threw: " + ex.Message);
            }
            if (spline != null) return;

            // SolidWorks returns null when the spline will not solve, so degrade to a polyline
            // through the same points instead of producing an empty sketch.
            PluginLog.WriteLine("[Copilot] CreateSpline2 created nothing for " + converted.Count
                + " point(s); drawing a polyline instead.");
            // n mapped points give n-1 lines. With fewer than two points usable, nothing is drawn.
            for (int i = 0; i + 1 < converted.Count; i++)
            {
                sketchManager.CreateLine(converted[i][0], converted[i][1], 0,
                    converted[i + 1][0], converted[i + 1][1], 0);
            }
        }

        /// <summary>
        /// Always overwrites _centrelines for the sketch, so the caller checks first that no
        /// centreline is registered yet.
        /// </summary>
        private void DrawImplicitCentreline(ISketchManager sketchManager, SketchPlan sketch,
            SketchFrame frame, string axis)
        {
            double minX, minY, maxX, maxY;
            SketchExtentMm(sketch, out minX, out minY, out maxX, out maxY);
            // Padding is 10 mm or a tenth of the larger side of the bounding box, whichever is
            // bigger. For an extent of 0..50 by 0..20, a tenth of 50 is 5, so the padding is 10.
            double pad = Math.Max(10.0, 0.1 * Math.Max(maxX - minX, maxY - minY));

            var entity = new SketchEntityPlan { Type = "centerline" };
            // Any axis other than "y", null included, gives a horizontal line. Both options pass
            // through the plan origin, because the ends are clamped to include 0: the y example
            // above runs from (0,-10) to (0,30).
            if (string.Equals(axis, "y", StringComparison.OrdinalIgnoreCase))
            {
                entity.X1 = 0; entity.Y1 = Math.Min(minY, 0) - pad;
                entity.X2 = 0; entity.Y2 = Math.Max(maxY, 0) + pad;
            }
            else
            {
                entity.X1 = Math.Min(minX, 0) - pad; entity.Y1 = 0;
                entity.X2 = Math.Max(maxX, 0) + pad; entity.Y2 = 0;
            }

            ISketchSegment seg = DrawLine(sketchManager, frame, entity, construction: true);
            if (seg != null) _centrelines[sketch.Id] = seg;
        }

        /// <summary>
        /// Bounding box of a sketch's entities, in plan mm. Used to size the implicit centreline
        /// of a revolve.
        /// </summary>
        private static void SketchExtentMm(SketchPlan sketch, out double minX, out double minY,
            out double maxX, out double maxY)
        {
            // Sentinel values: any entity that counts pulls them inward. If they are still
            // untouched at the end, no entity added anything.
            minX = minY = double.MaxValue;
            maxX = maxY = double.MinValue;

            foreach (SketchEntityPlan e in sketch.Entities ?? new List<SketchEntityPlan>())
            {
                string type = (e.Type ?? "").ToLowerInvariant();

                if (type == "rectangle" || type == "slot" || type == "line")
                {
                    if (e.X1 == null || e.X2 == null || e.Y1 == null || e.Y2 == null) continue;
                    // A slot is widened by half its width on every side, whatever its direction,
                    // so its rounded ends always fit inside the box.
                    double half = type == "slot" ? (e.Width ?? 0) / 2.0 : 0;
                    minX = Math.Min(minX, Math.Min(e.X1.Value, e.X2.Value) - half);
                    maxX = Math.Max(maxX, Math.Max(e.X1.Value, e.X2.Value) + half);
                    minY = Math.Min(minY, Math.Min(e.Y1.Value, e.Y2.Value) - half);
                    maxY = Math.Max(maxY, Math.Max(e.Y1.Value, e.Y2.Value) + half);
                    continue;
                }
                if (type == "circle" || type == "arc" || type == "polygon")
                {
                    // An arc is bounded by its full circle and a polygon by its vertex radius, so
                    // the box may be larger than the drawn geometry.
                    double r = e.EffectiveRadiusMm();
                    if (e.Cx == null || e.Cy == null) continue;
                    minX = Math.Min(minX, e.Cx.Value - r);
                    maxX = Math.Max(maxX, e.Cx.Value + r);
                    minY = Math.Min(minY, e.Cy.Value - r);
                    maxY = Math.Max(maxY, e.Cy.Value + r);
                    continue;
                }
                if (type == "ellipse")
                {
                    if (e.Cx == null || e.Cy == null) continue;
                    double r = Math.Max(Math.Abs(e.Rx ?? 0), Math.Abs(e.Ry ?? 0));
                    minX = Math.Min(minX, e.Cx.Value - r);
                    maxX = Math.Max(maxX, e.Cx.Value + r);
                    minY = Math.Min(minY, e.Cy.Value - r);
                    maxY = Math.Max(maxY, e.Cy.Value + r);
                    continue;
                }
                // A point counts by its centre and by any Points it carries; a spline counts only
                // by its Points.
                if (type == "spline" || type == "point")
                {
                    if (type == "point" && e.Cx != null && e.Cy != null)
                    {
                        minX = Math.Min(minX, e.Cx.Value); maxX = Math.Max(maxX, e.Cx.Value);
                        minY = Math.Min(minY, e.Cy.Value); maxY = Math.Max(maxY, e.Cy.Value);
                    }
                    foreach (List<double> pt in e.Points ?? new List<List<double>>())
                    {
                        if (pt == null || pt.Count < 2) continue;
                        minX = Math.Min(minX, pt[0]); maxX = Math.Max(maxX, pt[0]);
                        minY = Math.Min(minY, pt[1]); maxY = Math.Max(maxY, pt[1]);
                    }
                }
            }

            // With no usable entities, the box collapses to the origin, so DrawImplicitCentreline
            // falls back to the 10 mm padding around 0.
            if (minX == double.MaxValue) { minX = minY = maxX = maxY = 0; }
        }

        /// <summary>
        /// Only the first request for a sketch id builds it. A later request gets the cached
        /// feature back as it is, even if it asks for a revolve axis the first build did not add.
        /// </summary>
        private SolidWorks.Interop.sldworks.IFeature EnsureSketch(
            IModelDoc2 model,
            FeatureGraphPlan plan,
            string sketchId,
            string revolveAxis = null)
        {
            if (string.IsNullOrEmpty(sketchId)) throw new InvalidOperationException("The feature names no sketch.");

            IFeature existing;
            // The cache check comes before the plan lookup, so a sketch that was already built is
            // returned without being looked up in the plan again.
            if (_sketches.TryGetValue(sketchId, out existing)) return existing;

            SketchPlan sketchPlan = FindSketchPlan(plan, sketchId);
            if (sketchPlan == null) throw new InvalidOperationException("Sketch '" + sketchId + "' is not defined in the graph.");

            IFeature sketch = CreateSketch(model, sketchPlan, revolveAxis);
            _sketches[sketchId] = sketch;
            return sketch;
        }

        private static SketchPlan FindSketchPlan(FeatureGraphPlan plan, string sketchId)
        {
            // Ids are matched ignoring case, and the first match wins. A null Sketches list
            // returns null, and EnsureSketch then throws.
            return plan.Sketches?.FirstOrDefault(s =>
                string.Equals(s.Id, sketchId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Builds one sketch feature from a plan. The plane is selected first because InsertSketch
        /// opens the sketch on whatever is selected at that moment.
        /// </summary>
        private SolidWorks.Interop.sldworks.IFeature CreateSketch(
            IModelDoc2 model,
            SketchPlan sketch,
            string revolveAxis)
        {
            SelectSketchPlane(model, sketch);

            // Sketch and its geometry must be committed to the database before the next feature
            // selects the sketch by name.
            ISketchManager sketchManager = model.SketchManager;
            // The caller's AddToDB setting is saved and restored in the finally block, so it comes
            // back even when a check below throws.
            bool oldAddToDb = sketchManager.AddToDB;
            sketchManager.AddToDB = true;
            try
            {
                // InsertSketch(true) toggles sketch mode. This first call opens the sketch, and
                // the calls before the throw and at the end close it.
                sketchManager.InsertSketch(true);

                // The frame records the sketch plane's origin and axes and which axes flipped.
                SketchFrame frame = BuildSketchFrame(model, sketch);
                // The frame is stored per sketch id, so the same frame stays available for that
                // sketch after this method returns.
                _frames[sketch.Id] = frame;

                // The expanded and snapped list is what gets drawn and counted here, while the
                // stats at the end are counted from the plan's original entities.
                List<SketchEntityPlan> entities = ExpandCompositeEntities(sketch.Entities ?? new List<SketchEntityPlan>());

                int snapped = SnapLineEndpoints(entities);
                if (snapped > 0)
                {
                    PluginLog.WriteLine("[Copilot] Sketch '" + sketch.Id + "': snapped " + snapped
                        + " line end point(s) onto neighbouring end points.");
                }

                foreach (SketchEntityPlan entity in entities)
                    DrawEntity(sketchManager, sketch, frame, entity);

                // Lines and arcs that should meet may miss by a rounding error, so merge end
                // points closer than EndpointSnapMm before closing the sketch.
                if (entities.Count(en =>
                    {
                        // Merging only runs when the expanded list holds at least two lines or
                        // arcs, since a single one has nothing to meet.
                        string t = (en.Type ?? "").ToLowerInvariant();
                        return t == "line" || t == "arc";
                    }) >= 2)
                {
                    MergeNearEndpoints(model, EndpointSnapMm);
                }

                // Count segments while the sketch is still active; once it is closed, the
                // active sketch no longer reads back.
                int expectedSegments = ExpectedSegmentCount(entities);
                // CountProfileSegments returns int.MaxValue when the sketch cannot be read back,
                // and then neither check below fires.
                int actualSegments = CountProfileSegments(model);
                if (expectedSegments > 0 && actualSegments == 0)
                {
                    // Closes the open sketch before throwing, so the document is not left in
                    // sketch mode.
                    sketchManager.InsertSketch(true);
                    throw new InvalidOperationException(
                        "Sketch '" + sketch.Id + "' came out EMPTY: none of its " + entities.Count
                        + " entity(ies) (" + string.Join(", ",
                        entities.Select(e => e.Type).Distinct()) + ") were created by SolidWorks. "
                        + "Use line/arc/rectangle/circle geometry instead.");
                }
                // Fewer segments than expected is only logged, because snapping and merging can
                // lawfully join or remove segments.
                if (expectedSegments > 0 && actualSegments < expectedSegments)
                {
                    PluginLog.WriteLine("[Copilot] Sketch '" + sketch.Id
                        + "': expected about " + expectedSegments + " profile segment(s), SolidWorks"
                        + " holds " + actualSegments + ".");
                }

                // A revolve needs an axis: SolidWorks uses the centre line in the active sketch.
                // Add an implicit one spanning the sketch along the requested axis, as
                // construction geometry so it never adds profile segments.
                if (!string.IsNullOrEmpty(revolveAxis) && !_centrelines.ContainsKey(sketch.Id))
                {
                    // The centreline is added after the counts are taken, so it is not part of the
                    // segments counted above.
                    DrawImplicitCentreline(sketchManager, sketch, frame, revolveAxis);
                }

                // Closing the sketch leaves the new sketch feature selected, which the lookup
                // below relies on.
                sketchManager.InsertSketch(true);
            }
            finally
            {
                sketchManager.AddToDB = oldAddToDb;
            }

            // Reads the first selected object. If it is missing or is not a sketch
            // (ProfileFeature), the last feature in the tree is used instead.
            IFeature feature = ((ISelectionMgr)model.SelectionManager).GetSelectedObject6(1, -1) as IFeature;
            if (feature == null || feature.GetTypeName2() != "ProfileFeature")
            {
                feature = LastFeature(model);
            }
            if (feature == null)
            {
                throw new InvalidOperationException("Sketch '" + sketch.Id + "' was not created.");
            }

            // The name is what later features use to select the sketch. If it clashes, the default
            // name is kept.
            try { feature.Name = "Sketch_" + sketch.Id; } catch { /* name clash is harmless */ }

            SketchContourStats stats = InspectSketch(feature);
            // Counted from the original entities rather than the expanded list, so this figure can
            // differ from the one checked above.
            stats.ExpectedSegments = ExpectedSegmentCount(sketch.Entities ?? new List<SketchEntityPlan>());
            _sketchStats[sketch.Id] = stats;
            PluginLog.WriteLine("[Copilot] Sketch '" + sketch.Id + "': " + stats);
            return feature;
        }

        /// <summary>
        /// How many profile segments the entity list should produce: a rectangle and a slot four
        /// each, a polygon one per side, points and centrelines none, anything else one.
        /// </summary>
        private static int ExpectedSegmentCount(List<SketchEntityPlan> entities)
        {
            // For example, a rectangle, a circle, a centreline and a polygon with Sides = 2 give 4
            // + 1 + 0 + 3 = 8.
            int n = 0;
            foreach (SketchEntityPlan entity in entities)
            {
                string type = (entity.Type ?? "").Trim().ToLowerInvariant();
                switch (type)
                {
                    case "rectangle":
                        // Four lines.
                        n += 4;
                        break;
                    case "slot":
                        n += 4;
                        break;
                    case "polygon":
                        // Uses the same raising to three and default of six as DrawPolygon, so the
                        // expected count matches the lines drawn.
                        n += Math.Max(3, entity.Sides ?? 6);
                        break;
                    case "point":
                        break; // a point adds no topology
                    case "centerline":
                    case "centreline":
                    case "construction_line":
                        break; // construction geometry never joins the profile
                    // Unlike DrawEntity, which skips unknown types, this counts them as one.
                    // Lines, arcs, circles, ellipses and splines count one each too.
                    default:
                        n += 1;
                        break;
                }
            }
            return n;
        }

        /// <summary>
        /// Non-construction segments in the active sketch; int.MaxValue if they cannot be read back.
        /// </summary>
        private static int CountProfileSegments(IModelDoc2 model)
        {
            // Counts the segments of the sketch that is open now, so it gives a useful figure only
            // between the two InsertSketch calls.
            try
            {
                ISketch active = model.SketchManager.ActiveSketch as ISketch;
                var raw = active?.GetSketchSegments() as object[];
                // If there is no active sketch or no segment array, the count is zero, which
                // CreateSketch treats as an empty sketch.
                if (raw == null) return 0;

                int n = 0;
                foreach (ISketchSegment seg in raw.OfType<ISketchSegment>())
                {
                    bool construction = false;
                    // A segment whose flag cannot be read counts as profile geometry, which
                    // favours not reporting an empty sketch.
                    try { construction = seg.ConstructionGeometry; } catch { /* unreadable: treat as profile */ }
                    if (!construction) n++;
                }
                return n;
            }
            catch
            {
                // Any failure returns int.MaxValue, which is above every expected count, so it can
                // never be read as empty or short.
                return int.MaxValue;
            }
        }

        /// <summary>Selects or creates the sketch's plane, filling in <see cref="SketchPlan.Plane"/>.</summary>
        private void SelectSketchPlane(IModelDoc2 model, SketchPlan sketch)
        {
            // A face handle is sketched on directly; its side is recorded from the face normal.
            if (sketch.ExplicitFace is IFace2 faceHandle)
            {
                // The face's normal decides the side and the plane recorded on the plan. Only
                // faces whose normal runs along a model axis are accepted.
                double[] normal = faceHandle.Normal as double[];
                string axis = PrincipalAxis(normal);
                if (normal == null || axis == "oblique")
                {
                    throw new InvalidOperationException("Sketch '" + sketch.Id
                        + "': the chosen face is not parallel to a model axis; sketch on a datum plane"
                        + " with an offset or an angled plane instead.");
                }

                // Any axis other than x or y maps to index 2. For example, the normal (0,-1,0)
                // gives axis y, index 1, a negative component and the side "bottom".
                int idx = axis == "x" ? 0 : axis == "y" ? 1 : 2;
                string side = normal[idx] >= 0
                    ? (axis == "x" ? "right" : axis == "y" ? "top" : "front")
                    : (axis == "x" ? "left" : axis == "y" ? "bottom" : "back");
                // Writes to the plan itself, so later code sees this sketch as lying on a named
                // face side.
                sketch.OnFace = new FaceRefPlan { Side = side };
                sketch.Plane = FaceSidePlane(side, out _);

                // Clears the selection first so that the face is the only thing selected when the
                // sketch opens.
                model.ClearSelection2(true);
                if (!((IEntity)faceHandle).Select4(false, null))
                    throw new InvalidOperationException("Could not select the face handle for sketch '" + sketch.Id
                        + "' (it may have been consumed by a later feature; re-run inspect.find_face).");
                return;
            }

            // A face reference is resolved to a face of the current body and selected.
            if (sketch.OnFace != null)
            {
                sketch.Plane = FaceSidePlane(sketch.OnFace.Side, out _);
                IFace2 face = RequireFace(model, sketch.OnFace, "sketch '" + sketch.Id + "'");
                model.ClearSelection2(true);
                if (!((IEntity)face).Select4(false, null))
                    throw new InvalidOperationException("Could not select the " + sketch.OnFace.Side
                        + " face for sketch '" + sketch.Id + "'.");
                return;
            }

            int index;
            // "top" maps to 1 and "right" to 2; "front", null and any other name map to 0.
            switch ((sketch.Plane ?? "front").Trim().ToLowerInvariant())
            {
                case "top": index = 1; break;
                case "right": index = 2; break;
                default: index = 0; break;
            }

            // FindDefaultPlane counts reference planes in tree order, so this index picks the
            // first, second or third reference plane in the part.
            IFeature defaultPlane = FindDefaultPlane(model, index);
            if (defaultPlane == null)
                throw new InvalidOperationException("Could not locate the " + sketch.Plane + " plane in this part.");

            model.ClearSelection2(true);

            IFeature plane = defaultPlane;
            // Offsets within 1e-9 of zero count as none and use the default plane itself.
            if (Math.Abs(sketch.PlaneOffset) > 1e-9)
                plane = EnsureOffsetPlane(model, defaultPlane, sketch.Plane, sketch.PlaneOffset);

            // An angled plane is built on top of an offset one, so both are applied when given.
            if (sketch.IsAngled)
                plane = EnsureAngledPlane(model, plane, sketch);

            // Clears the selection again because building an offset or angled plane can leave
            // other items selected.
            model.ClearSelection2(true);
            // Select the plane itself, without a selection mark.
            if (!((IEntity)plane).Select4(false, null))
                throw new InvalidOperationException("Could not select the plane for sketch '" + sketch.Id + "'.");
        }

        /// <summary>
        /// Returns a plane offset from <paramref name="basePlane"/> by <paramref name="offsetMm"/>.
        /// The offset plane is cached by plane and offset so sketches on the same offset plane share
        /// one feature.
        /// </summary>
        private IFeature EnsureOffsetPlane(IModelDoc2 model, IFeature basePlane, string planeName, double offsetMm)
        {
            string key = (planeName ?? "front").ToLowerInvariant() + "@" + offsetMm.ToString("0.###");

            IFeature existing;
            if (_offsetPlanes.TryGetValue(key, out existing) && existing != null)
                return existing;

            // Which side a positive distance lands on depends on the plane's own normal, so create
            // the plane, measure where it landed and flip it if it is on the wrong side.
            double[] direction;
            double[] u;
            double[] v;
            IrPlaneAxes(planeName, out u, out v, out direction);

            // Built first at the unsigned distance with no flip, then measured to see which side
            // it landed on.
            IFeature created = InsertOffsetPlane(model, basePlane, Math.Abs(offsetMm), flip: false);

            // Only the direction from IrPlaneAxes is used; u and v are not read here.
            double along = PlanePositionAlong(created, direction);
            // For example, wanting -15 mm and measuring +0.015 gives opposite signs, so the plane
            // is rebuilt flipped. A result within 1e-7 of zero, such as a failed measurement
            // returning 0, keeps the plane as it is.
            if (Math.Sign(along) != Math.Sign(offsetMm) && Math.Abs(along) > 1e-7)
            {
                PluginLog.WriteLine("[Copilot] Offset plane landed at " + (along * 1000.0).ToString("0.##")
                    + "mm; wanted " + offsetMm.ToString("0.##") + "mm — flipping.");

                model.ClearSelection2(true);
                // The first plane is deleted only if it can be selected. The flipped plane is
                // inserted either way.
                if (((IEntity)created).Select4(false, null)) model.EditDelete();
                created = InsertOffsetPlane(model, basePlane, Math.Abs(offsetMm), flip: true);
            }

            // The name keeps one decimal, so planes that differ only past that would clash. The
            // clash is caught and the default name is kept.
            try { created.Name = "Plane_" + planeName + "_" + offsetMm.ToString("0.#"); }
            catch { /* name clash is harmless */ }

            _offsetPlanes[key] = created;
            return created;
        }

        /// <summary>
        /// Selects <paramref name="basePlane"/> and inserts a reference plane parallel to it at the
        /// requested distance. Returns the new plane's feature.
        /// </summary>
        private static IFeature InsertOffsetPlane(IModelDoc2 model, IFeature basePlane, double distanceMm, bool flip)
        {
            model.ClearSelection2(true);
            if (!((IEntity)basePlane).Select4(false, null))
                throw new InvalidOperationException("Could not select the base plane.");

            // The distance constraint and the flip option are bit flags, combined with OR.
            int constraint = (int)swRefPlaneReferenceConstraints_e.swRefPlaneReferenceConstraint_Distance;

            if (flip)
                constraint |= (int)swRefPlaneReferenceConstraints_e.swRefPlaneReferenceConstraint_OptionFlip;

            // The last feature is recorded before the insert, so that the new plane can still be
            // found if InsertRefPlane returns null.
            IFeature before = LastFeature(model);
            IFeature feature = model.FeatureManager.InsertRefPlane(
                constraint, Mm(distanceMm), 0, 0, 0, 0) as IFeature;

            // Fallback lookup for a plane added after the recorded feature, used when the insert
            // returns nothing.
            if (feature == null)
                feature = FindNewFeatureOfType(model, "RefPlane", before);

            if (feature == null)
                throw new InvalidOperationException("Could not create a reference plane at "
                    + distanceMm + "mm.");

            return feature;
        }

        /// <summary>
        /// How far along <paramref name="direction"/> the plane sits from the world origin.
        /// Measured from SolidWorks rather than guessed: the plane's own normal sign decides
        /// which side a positive offset puts the plane on.
        /// </summary>
        private double PlanePositionAlong(IFeature planeFeature, double[] direction)
        {
            try
            {
                // A feature that is not a reference plane gives 0, which EnsureOffsetPlane treats
                // as no reason to flip.
                var data = planeFeature.GetSpecificFeature2();
                IRefPlane plane = data as IRefPlane;
                if (plane == null) return 0;

                IMathTransform t = plane.Transform;
                IMathUtility math = (IMathUtility)_swApp.GetMathUtility();
                // Moving the local origin through the plane's transform gives a world point that
                // lies on the plane.
                IMathPoint origin = (IMathPoint)math.CreatePoint(new double[] { 0, 0, 0 });
                IMathPoint world = (IMathPoint)origin.MultiplyTransform(t);

                // The dot product with the direction gives the plane's signed position along that
                // axis, in the units of the transform.
                return Dot((double[])world.ArrayData, direction);
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[Copilot] Could not measure the offset plane: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Walks the feature tree in order and counts only reference-plane features. It returns
        /// null if the part has fewer than index + 1 of them.
        /// </summary>
        private static IFeature FindDefaultPlane(IModelDoc2 model, int index)
        {
            int i = 0;
            for (IFeature f = (IFeature)model.FirstFeature(); f != null; f = (IFeature)f.GetNextFeature())
            {
                // Other feature types are skipped without advancing the counter, so only reference
                // planes take an index.
                if (f.GetTypeName2() != "RefPlane") continue;
                if (i == index) return f;
                i++;
            }
            return null;
        }

        /// <summary>
        /// Walks the whole tree and returns the last feature, or null for an empty tree.
        /// </summary>
        private static IFeature LastFeature(IModelDoc2 model)
        {
            IFeature last = null;
            for (IFeature f = (IFeature)model.FirstFeature(); f != null; f = (IFeature)f.GetNextFeature())
                last = f;
            return last;
        }
    }
}
