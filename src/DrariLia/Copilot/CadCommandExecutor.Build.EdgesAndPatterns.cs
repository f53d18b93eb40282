/*
 * Builds edge blends (fillets and chamfers) and linear or circular patterns in a SolidWorks part,
 * reading edges and faces from the part's own solid bodies. Fillet and chamfer builders first call
 * SelectEdges, which gathers candidate edges from explicit handles, a composable filter or a
 * shorthand selector, drops tangent edges and leaves the rest selected; the FeatureManager call
 * then consumes that selection. The height axis is shared through _heightAxis: RecordHeightAxis
 * fixes it once from the base feature's sketch plane, and HeightAxis falls back to the body's
 * thinnest extent when nothing was recorded. Patterns need a seed already stored in _built and
 * mark-tagged selections. Every failure throws InvalidOperationException carrying diagnostic text.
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
    /// Deterministic SolidWorks execution for Copilot CAD commands. Structured
    /// intent is validated and built as ordered SolidWorks features.
    /// </summary>
    public partial class CadCommandExecutor
    {
        /// <summary>
        /// The newest feature of a given type after a marker feature, found by
        /// walking the feature tree.
        /// </summary>
        private static IFeature FindNewFeatureOfType(IModelDoc2 model, string typeName, IFeature after)
        {
            // Walks the whole tree from the first feature, so the last match seen is the newest.
            // The marker is matched by name and is itself never a candidate, because pastMarker
            // only turns true after the type test on that same feature. A null marker makes every
            // feature eligible; a marker name that never appears yields null.
            var f = model.FirstFeature() as IFeature;
            bool pastMarker = after == null;
            IFeature newest = null;
            while (f != null)
            {
                if (pastMarker && f.GetTypeName2() == typeName) newest = f;
                if (!pastMarker && after != null && f.Name == after.Name) pastMarker = true;
                f = f.GetNextFeature() as IFeature;
            }
            return newest;
        }

        /// <summary>The part's height axis as a unit vector (the body's thinnest extent
        /// unless one was recorded).</summary>
        private double[] HeightAxis(IModelDoc2 model)
        {
            // A recorded axis always wins. The geometric fallback below is not stored, so it is
            // recomputed from the bounding box on every call.
            if (_heightAxis != null) return _heightAxis;
            var box = BodyBox(model);
            if (box == null) return new double[] { 0, 0, 1 };
            // The box is read as min corner then max corner. Example: a 100 x 60 x 10 mm plate
            // gives extents {0.1, 0.06, 0.01}, the minimum is at index 2, so the axis is {0, 0,
            // 1}. On a tie such as a cube, IndexOf returns the first index, so X wins.
            var ext = new double[] { box[3] - box[0], box[4] - box[1], box[5] - box[2] };
            int i = Array.IndexOf(ext, ext.Min());
            var axis = new double[3]; axis[i] = 1;
            return axis;
        }

        private static double Dot(double[] a, double[] b) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }
        private static double[] Cross(double[] a, double[] b)
        {
            return new double[]
            {
                a[1] * b[2] - a[2] * b[1],
                a[2] * b[0] - a[0] * b[2],
                a[0] * b[1] - a[1] * b[0]
            };
        }
        /// <summary>
        /// Formats a vector with at most three decimals, or the text "null".
        /// </summary>
        private static string Fmt(double[] v)
        {
            return v == null ? "null" : string.Join(", ", v.Select(x => x.ToString("0.###")));
        }

        /// <summary>Work out where "height" lives for this body, from the part's
        /// own geometry rather than assumed axis letters.</summary>
        private void RecordHeightAxis(FeatureGraphPlan plan, FeaturePlan baseFeature)
        {
            // Only the first base feature decides the axis; later calls leave it unchanged.
            if (_heightAxis != null) return;

            // The sketch is named directly or, failing that, taken from the first profile. With no
            // matching sketch plan the front plane is assumed.
            string planeName = baseFeature.Sketch ?? baseFeature.Profiles?.FirstOrDefault();
            var sk = FindSketchPlan(plan, planeName);
            string spec = sk?.Plane ?? "front";
            if (sk?.OnFace != null)
            {
                // A sketch on a face takes the plane of that face's side.
                spec = FaceSidePlane(sk.OnFace.Side, out _);
            }
            // For a revolve, the height runs along whichever in-plane direction the revolve axis
            // names: "y" picks pAxis, anything else picks pU. Any other base feature takes the
            // sketch plane's normal.
            IrPlaneAxes(spec, out var pU, out var pAxis, out var pNormal);
            if ((baseFeature.Type ?? "").ToLowerInvariant() == "revolve")
                _heightAxis = string.Equals(baseFeature.Axis, "y", StringComparison.OrdinalIgnoreCase)
                    ? pAxis
                    : pU;
            else
                _heightAxis = pNormal;
        }

        private IFeature BuildFillet(IModelDoc2 model, FeatureGraphPlan plan, FeaturePlan feature)
        {
            // A missing radius becomes 0 and is rejected. Mm converts plan millimetres to model
            // units before the check.
            double radius = Mm(feature.Radius ?? 0);
            if (radius <= 0) throw new InvalidOperationException("A fillet needs a positive radius.");
            List<IEdge> selectedEdges;
            int skipped;
            // On success the chosen edges stay selected for FeatureFillet3 to consume. When
            // nothing is selected, NoEdgesMessage explains what the body offers instead.
            if (SelectEdges(model, feature, out selectedEdges, out skipped) == 0)
                throw new InvalidOperationException(NoEdgesMessage(model, feature, "fillet", skipped));
            IFeature fillet = model.FeatureManager.FeatureFillet3(
                3, radius, 0, 0, 0, 0, 0, null, null, null, null, null, null, null) as IFeature;
            if (fillet == null)
            {
                // Clears the edges left selected by the failed call so they do not leak into the
                // next feature's selection.
                model.ClearSelection2(true);
                string reason = $"SolidWorks could not build a R{feature.Radius}mm fillet on {DescribeEdges(selectedEdges)} (selector {SelectorLabel(feature)})";
                if (skipped > 0) reason += $"; {skipped} tangent edge(s) were skipped";
                // Zero-length edges are ignored, and DefaultIfEmpty stops Min from throwing when
                // none remain. Example: R3 on edges whose shortest is 5 mm gives 6 > 5, so the
                // message suggests staying below 2.5 mm.
                double shortest = selectedEdges.Select(EdgeLengthMm).Where(l => l > 0).DefaultIfEmpty(0).Min();
                if (shortest > 0 && (feature.Radius ?? 0) * 2 > shortest)
                    reason += $". The radius (R{feature.Radius}) is larger than half the shortest selected edge ({shortest:0.##}mm) — the fillet would consume a face; reduce it below {shortest / 2:0.#}mm or select fewer edges";
                else
                    reason += ". Likely the radius exceeds an adjacent face's width, or two selected edges meet at a vertex where the blends collide; fillet fewer edges per feature or select by 'edges' filter";
                throw new InvalidOperationException(WithWhatsWrong(model, reason + "."));
            }
            return fillet;
        }

        private IFeature BuildChamfer(IModelDoc2 model, FeatureGraphPlan plan, FeaturePlan feature)
        {
            // Same flow as the fillet: validate, select edges, build, then explain a null result.
            // The chamfer angle goes through Deg2Rad.
            double dist = Mm(feature.Distance ?? 0);
            if (dist <= 0) throw new InvalidOperationException("A chamfer needs a positive distance.");
            List<IEdge> selectedEdges;
            int skipped;
            if (SelectEdges(model, feature, out selectedEdges, out skipped) == 0)
                throw new InvalidOperationException(NoEdgesMessage(model, feature, "chamfer", skipped));
            IFeature chamfer = model.FeatureManager.InsertFeatureChamfer(4, 1, dist,
                Deg2Rad(feature.ChamferAngle), 0, 0, 0, 0);
            if (chamfer == null)
            {
                model.ClearSelection2(true);
                string reason = $"SolidWorks could not build a {feature.Distance}mm chamfer on {DescribeEdges(selectedEdges)} (selector {SelectorLabel(feature)})";
                // Example: a 2 mm chamfer where the shortest selected edge is 3 mm gives 4 > 3, so
                // the half-edge explanation is used.
                double shortest = selectedEdges.Select(EdgeLengthMm).Where(l => l > 0).DefaultIfEmpty(0).Min();
                if (shortest > 0 && (feature.Distance ?? 0) * 2 > shortest)
                    reason += $". The distance is larger than half the shortest selected edge ({shortest:0.##}mm); a chamfer cannot be wider than the faces it cuts — reduce it or select fewer edges";
                else
                    reason += ". The distance probably exceeds an adjacent face's width";
                throw new InvalidOperationException(WithWhatsWrong(model, reason + "."));
            }
            return chamfer;
        }

        /// <summary>
        /// Why nothing could be selected, with what the body actually contains and
        /// the right selection language to use instead.
        /// </summary>
        private string NoEdgesMessage(IModelDoc2 model, FeaturePlan feature, string verb, int skippedTangent)
        {
            // The message lists everything in the body and names the height axis, so the caller
            // can pick a selector that will match.
            var all = AllEdges(model);
            var msg = $"No edges matched the selector {SelectorLabel(feature)}, so there was nothing to {verb}.";
            if (skippedTangent > 0) msg += $" {skippedTangent} matching edge(s) were skipped because their faces are already tangent (smooth) there.";
            msg += $" The body has {DescribeEdges(all)}.";
            var h = HeightAxis(model);
            // Picks the letter of the dominant component of the unit height axis; a component
            // above 0.5 can belong to only one axis.
            string axis = Math.Abs(h[0]) > 0.5 ? "X" : Math.Abs(h[1]) > 0.5 ? "Y" : "Z";
            msg += $" Its height axis is {axis} ('vertical_edges' = straight edges along {axis}).";
            // Revolved or blended bodies often have no straight edges along the height axis, which
            // is why vertical_edges matches nothing there.
            if (!all.Any(e => IsLineAlong(e, h)))
                msg += $" There are NO straight edges along {axis} — on a revolved or filleted body use 'circular_edges', 'top_face_edges'/'bottom_face_edges', or an 'edges' filter with 'of'.";
            return msg;
        }

        private static string SelectorLabel(FeaturePlan feature)
        {
            // A shorthand selector prints as a quoted name, defaulting to all_edges. A filter
            // prints as a brace list of only its set fields, for example {face=top, kind=line}.
            if (feature.Edges == null) return $"'{feature.EdgeSelector ?? "all_edges"}'";
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(feature.Edges.Of)) parts.Add($"of={feature.Edges.Of}");
            if (feature.Edges.Face != null) parts.Add($"face={feature.Edges.Face.Side}");
            if (!string.IsNullOrEmpty(feature.Edges.Kind)) parts.Add($"kind={feature.Edges.Kind}");
            if (!string.IsNullOrEmpty(feature.Edges.Along)) parts.Add($"along={feature.Edges.Along}");
            return "{" + string.Join(", ", parts) + "}";
        }

        /// <summary>
        /// Overload for callers that need only the selected count; it discards the edge list and
        /// the tangent count.
        /// </summary>
        private int SelectEdges(IModelDoc2 model, FeaturePlan feature)
        {
            int skippedAll;
            return SelectEdges(model, feature, out _, out skippedAll);
        }

        private int SelectEdges(IModelDoc2 model, FeaturePlan feature, out List<IEdge> chosen, out int skippedTangent)
        {
            // Starts from an empty selection, so the appended Select4 calls below leave exactly
            // this feature's edges selected.
            model.ClearSelection2(true);
            skippedTangent = 0;
            // Trimmed and lower-cased so case and padding don't matter. Any unknown name falls
            // through to every edge in the body.
            string selector = (feature.EdgeSelector ?? "all_edges").Trim().ToLowerInvariant();

            // Edges given as explicit handles are bound exactly as given.
            List<IEdge> candidates;
            if (feature.ExplicitEdges != null && feature.ExplicitEdges.Count > 0)
            {
                // Entries that are not IEdge are dropped silently. Precedence: explicit handles,
                // then the Edges filter, then the shorthand name.
                candidates = feature.ExplicitEdges.OfType<IEdge>().ToList();
                selector = "handles";
            }
            // A composable filter takes precedence over the shorthand selectors.
            else if (feature.Edges != null)
            {
                candidates = EdgesByFilter(model, feature.Edges);
                selector = "filter";
            }
            else
            switch (selector)
            {
                case "feature_edges":
                    // feature_edges needs a Seed; ResolveSeed throws if it is missing or was never
                    // built.
                    candidates = EdgesOfFeature(ResolveSeed(feature));
                    break;
                case "top_face_edges":
                    candidates = EdgesOfExtremeFaces(model, HeightAxis(model), +1);
                    break;
                case "bottom_face_edges":
                    candidates = EdgesOfExtremeFaces(model, HeightAxis(model), -1);
                    break;
                case "vertical_edges":
                    candidates = AllEdges(model).Where(e => IsLineAlong(e, HeightAxis(model))).ToList();
                    break;
                case "circular_edges":
                    candidates = AllEdges(model).Where(IsCircular).ToList();
                    break;
                default:
                    candidates = AllEdges(model);
                    break;
            }
            // Tangent edges are skipped: their faces are already flush, so
            // blending across them adds nothing; the other edges of the same
            // selector still get blended.
            chosen = new List<IEdge>();
            // Tangent edges are counted rather than selected, so a selector whose matches are all
            // tangent ends with zero selected and the caller throws.
            foreach (var e in candidates)
                if (IsTangentEdge(e)) skippedTangent++;
                else chosen.Add(e);
            int selected = 0;
            foreach (var edge in chosen)
                if (((IEntity)edge).Select4(true, null)) selected++;
            PluginLog.WriteLine("[Copilot] Selector '" + selector + "' matched " + candidates.Count
                + " edge(s), selected " + selected + (skippedTangent > 0 ? ", skipped " + skippedTangent + " tangent" : "") + ".");
            // The log's match count includes the skipped tangent edges; only this selected count
            // decides whether the build proceeds.
            return selected;
        }

        /// <summary>
        /// Every edge in the part's solid bodies.
        /// </summary>
        private static List<IEdge> AllEdges(IModelDoc2 model)
        {
            var result = new List<IEdge>();
            var part = model as IPartDoc;
            // A document that is not a part, or one with no solid bodies, yields an empty list
            // rather than null.
            if (part == null) return result;
            var bodies = part.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[];
            if (bodies == null) return result;
            foreach (var b in bodies)
            {
                var body = b as IBody2;
                var edges = body?.GetEdges() as object[];
                if (edges != null) result.AddRange(edges.OfType<IEdge>());
            }
            return result;
        }

        private static List<IEdge> EdgesOfFeature(IFeature feature)
        {
            var result = new List<IEdge>();
            // Faces that meet share edges, so each edge is checked against those already collected
            // with SameEdge before being added. The check is quadratic in the edge count.
            var faces = feature.GetFaces() as object[];
            if (faces == null) return result;
            foreach (var f in faces.OfType<IFace2>())
            {
                var edges = f.GetEdges() as object[];
                if (edges == null) continue;
                foreach (var edge in edges.OfType<IEdge>())
                    if (!result.Any(e => SameEdge(e, edge))) result.Add(edge);
            }
            return result;
        }

        /// <summary>
        /// The edges bounding planar faces at the extremum along an axis (top = +1,
        /// bottom = -1).
        /// </summary>
        private static List<IEdge> EdgesOfExtremeFaces(IModelDoc2 model, double[] axis, int sign)
        {
            var result = new List<IEdge>();
            // Every planar face along the axis, then keep the whole extremum
            // group: concentric rings and bore holes share the top plane.
            var candidates = new List<KeyValuePair<double, IFace2>>();
            // Keeps planar faces whose normal is within about 8 degrees of the axis, in either
            // direction, because of the Abs. Each face is keyed by its box centre projected onto
            // the axis.
            foreach (var f in AllFaces(model))
            {
                try
                {
                    var s = f.GetSurface() as ISurface;
                    if (s == null || !s.IsPlane()) continue;
                    var n = f.Normal as double[];
                    if (n == null || Math.Abs(Dot(n, axis)) < 0.99) continue;
                    var box = f.GetBox() as double[];
                    if (box == null || box.Length < 6) continue;
                    var c = new double[] { (box[0] + box[3]) / 2, (box[1] + box[4]) / 2, (box[2] + box[5]) / 2 };
                    candidates.Add(new KeyValuePair<double, IFace2>(Dot(c, axis), f));
                }
                catch { /* not plane-queryable; skip */ }
            }
            if (candidates.Count == 0) return result;
            // The top group takes the largest key and the bottom group the smallest.
            double target = sign > 0 ? candidates.Max(c => c.Key) : candidates.Min(c => c.Key);
            // Faces within 0.01 mm of the extreme height are kept together. Example: along Z, a
            // top face at 0.020 m and a ring at 0.020004 m both qualify, while a counterbore floor
            // at 0.015 m does not.
            const double plateTol = 1e-5; // meters
            foreach (var c in candidates)
            {
                if (Math.Abs(c.Key - target) > plateTol) continue;
                var edges = c.Value.GetEdges() as object[];
                if (edges != null) result.AddRange(edges.OfType<IEdge>());
            }
            return result;
        }

        /// <summary>
        /// Lazily yields the faces of every solid body; a non-part document yields nothing.
        /// </summary>
        private static IEnumerable<IFace2> AllFaces(IModelDoc2 model)
        {
            var part = model as IPartDoc;
            if (part == null) yield break;
            var bodies = part.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[];
            if (bodies == null) yield break;
            foreach (var b in bodies)
            {
                var faces = (b as IBody2)?.GetFaces() as object[];
                if (faces != null) foreach (var f in faces.OfType<IFace2>()) yield return f;
            }
        }
        private IFace2 FindExtremeFace(IModelDoc2 model, string name)
        {
            double[] axis;
            int sign;
            // Top and bottom follow the part's height axis. Front/back use fixed Z and left/right
            // use fixed X. A null or unknown name means top.
            switch ((name ?? "top").Trim().ToLowerInvariant())
            {
                case "bottom": axis = HeightAxis(model); sign = -1; break;
                case "front": axis = new double[] { 0, 0, 1 }; sign = +1; break;
                case "back": axis = new double[] { 0, 0, 1 }; sign = -1; break;
                case "left": axis = new double[] { 1, 0, 0 }; sign = -1; break;
                case "right": axis = new double[] { 1, 0, 0 }; sign = +1; break;
                default: axis = HeightAxis(model); sign = +1; break;
            }
            IFace2 best = null;
            double bestKey = 0;
            foreach (var f in AllFaces(model))
            {
                try
                {
                    var s = f.GetSurface() as ISurface;
                    if (s == null || !s.IsPlane()) continue;
                    var n = f.Normal as double[];
                    // Unlike EdgesOfExtremeFaces, the normal must point the same way as axis times
                    // sign, so a downward-facing face never counts as top.
                    if (n == null || Dot(n, axis) * sign < 0.99) continue;
                    var box = f.GetBox() as double[];
                    if (box == null) continue;
                    var c = new double[] { (box[0] + box[3]) / 2, (box[1] + box[4]) / 2, (box[2] + box[5]) / 2 };
                    double key = Dot(c, axis) * sign;
                    // Keeps the face farthest along the signed axis; on equal keys the first one
                    // found stays. Returns null when no planar face qualifies.
                    if (best == null || key > bestKey) { best = f; bestKey = key; }
                }
                catch { }
            }
            return best;
        }
        private static bool IsLineAlong(IEdge edge, double[] axis)
        {
            try
            {
                var curve = edge.GetCurve() as ICurve;
                if (curve == null || !curve.IsLine()) return false;
                var p = curve.LineParams as double[];
                if (p == null || p.Length < 6) return false; // x, y, z, dx, dy, dz
                // Treats the direction as a unit vector and accepts either orientation along the
                // axis. A curve query that throws counts as not a line.
                return Math.Abs(p[3] * axis[0] + p[4] * axis[1] + p[5] * axis[2]) > 0.99;
            }
            catch { return false; }
        }

        private static bool IsCircular(IEdge edge)
        {
            try
            {
                var curve = edge.GetCurve() as ICurve;
                return curve != null && curve.IsCircle();
            }
            catch { return false; }
        }

        private static bool SameEdge(IEdge a, IEdge b)
        {
            try
            {
                // Positions 0–2 and 3–5 are compared as the two endpoints, in the same or swapped
                // order, within 1e-7 model units.
                var p = a.GetCurveParams2() as double[];
                var q = b.GetCurveParams2() as double[];
                if (p == null || q == null || p.Length < 6 || q.Length < 6) return false;
                bool forward = true, reversed = true;
                for (int i = 0; i < 3; i++)
                {
                    forward &= Math.Abs(p[i] - q[i]) < 1e-7 && Math.Abs(p[i + 3] - q[i + 3]) < 1e-7;
                    reversed &= Math.Abs(p[i] - q[i + 3]) < 1e-7 && Math.Abs(p[i + 3] - q[i]) < 1e-7;
                }
                return forward || reversed;
            }
            catch { return false; }
        }

        private IFeature BuildLinearPattern(IModelDoc2 model, FeaturePlan feature)
        {
            var seed = ResolveSeed(feature);
            // Counts below 2, or a missing count, become 2. Example: Count 4 and Spacing 10 give
            // four instances 10 mm apart along the named axis.
            int count = Math.Max(2, feature.Count ?? 2);
            double spacing = Mm(feature.Spacing ?? 0);
            if (spacing <= 0) throw new InvalidOperationException("A linear pattern needs a positive spacing.");

            var axisRef = EnsureReferenceAxis(model, feature.Axis ?? "x");
            model.ClearSelection2(true);
            var selMgr = model.SelectionManager as ISelectionMgr;

            // The direction axis first, then the seed. Mark 1 = direction, 4 = seed.
            var selReference = selMgr.CreateSelectData();
            selReference.Mark = 1;
            // Mark 1 tags the first direction and mark 4 the seed. The pattern call reads the
            // roles from these marks, not from selection order.
            if (!((IEntity)axisRef).Select4(true, selReference))
                throw new InvalidOperationException("Could not select the pattern direction axis.");
            var selSeed = selMgr.CreateSelectData();
            selSeed.Mark = 4;
            if (!((IEntity)seed).Select4(true, selSeed))
                throw new InvalidOperationException($"Could not select the seed feature '{feature.Seed}'.");

            // A second direction makes this a grid (SolidWorks' 2D pattern).
            bool twoWay = feature.Count2 >= 2 && (feature.Spacing2 ?? 0) > 0;
            int count2 = twoWay ? feature.Count2.Value : 1;
            double spacing2 = twoWay ? Mm(feature.Spacing2.Value) : 0;
            IFeature axisRef2 = null;
            SelectData selAxis2 = null;
            if (twoWay)
            {
                axisRef2 = EnsureReferenceAxis(model, feature.Axis2 ?? "z");
                selAxis2 = selMgr.CreateSelectData();
                // Mark 2 tags the second direction.
                selAxis2.Mark = 2;
                if (!((IEntity)axisRef2).Select4(true, selAxis2))
                    throw new InvalidOperationException("Could not select the second pattern direction axis.");
            }

            bool reverse = string.Equals(feature.Direction, "reverse", StringComparison.OrdinalIgnoreCase);
            // If the pattern fails, retry in the opposite direction.
            IFeature pattern = model.FeatureManager.FeatureLinearPattern4(
                count, spacing, count2, spacing2, reverse, false, "NULL", "NULL", false, false, false, false, false, false, false, false, false, false, 0, 0);
            // The first retry flips direction 1, and only when it was not already reversed. The
            // failed call's selection is cleared and every entity is re-selected with its original
            // mark.
            if (pattern == null && !reverse)
            {
                PluginLog.WriteLine("[Copilot] Linear pattern failed; retrying in the opposite direction.");
                model.ClearSelection2(true);
                ((IEntity)axisRef).Select4(true, selReference);
                ((IEntity)seed).Select4(true, selSeed);
                if (twoWay) ((IEntity)axisRef2).Select4(true, selAxis2);
                pattern = model.FeatureManager.FeatureLinearPattern4(
                    count, spacing, count2, spacing2, true, false, "NULL", "NULL", false, false, false, false, false, false, false, false, false, false, 0, 0);
            }
            // A grid that still fails is retried with the second direction flipped.
            if (pattern == null && twoWay)
            {
                PluginLog.WriteLine("[Copilot] Linear pattern failed; retrying with the second direction flipped.");
                model.ClearSelection2(true);
                ((IEntity)axisRef).Select4(true, selReference);
                ((IEntity)seed).Select4(true, selSeed);
                ((IEntity)axisRef2).Select4(true, selAxis2);
                pattern = model.FeatureManager.FeatureLinearPattern4(
                    count, spacing, count2, spacing2, reverse, true, "NULL", "NULL", false, false, false, false, false, false, false, false, false, false, 0, 0);
            }
            if (pattern == null)
            {
                model.ClearSelection2(true);
                // The message quotes the spacing in the plan's millimetres, not model units.
                throw new InvalidOperationException($"The linear pattern of '{feature.Seed}' ({count} x {feature.Spacing}mm along {(feature.Axis ?? "x").ToUpperInvariant()}) failed — instances probably fall outside the body or overlap each other.");
            }
            return pattern;
        }

        private IFeature BuildCircularPattern(IModelDoc2 model, FeatureGraphPlan plan, FeaturePlan feature)
        {
            var seed = ResolveSeed(feature);
            int count = Math.Max(2, feature.Count ?? 2);
            // Default ring axis = the part's height axis.
            string axis = feature.Axis;
            if (string.IsNullOrEmpty(axis))
            {
                var ag = HeightAxis(model);
                // With no axis given, the ring turns about the height axis, named by its dominant
                // component.
                axis = Math.Abs(ag[0]) > 0.5 ? "x" : Math.Abs(ag[1]) > 0.5 ? "y" : "z";
            }

            var axisRef = EnsureReferenceAxis(model, axis);
            model.ClearSelection2(true);
            var selMgr = model.SelectionManager as ISelectionMgr;
            // Mark 1 = rotation axis, Mark 4 = seed, as for the linear pattern.
            var selAxis = selMgr.CreateSelectData();
            selAxis.Mark = 1;
            if (!((IEntity)axisRef).Select4(true, selAxis))
                throw new InvalidOperationException("Could not select the rotation axis.");
            var selSeed = selMgr.CreateSelectData();
            selSeed.Mark = 4;
            if (!((IEntity)seed).Select4(true, selSeed))
                throw new InvalidOperationException($"Could not select the seed feature '{feature.Seed}'.");

            // An angle counts only when strictly between 0 and 360 degrees. Anything else, or no
            // angle, means a full turn.
            double totalRad = (feature.Angle.HasValue && feature.Angle.Value > 0 && feature.Angle.Value < 360)
                ? Deg2Rad(feature.Angle.Value) : 2 * Math.PI;

            // Equal spacing is requested, so the instances are spread over totalRad. Example: 6
            // instances on a full turn sit 60 degrees apart.
            var pattern = model.FeatureManager.FeatureCircularPattern5(
                count,
                totalRad,
                false/*flip*/,
                "NULL"/*direction*/,
                false,
                true/*equal spacing*/,
                false, false, false, false,
                0, 0,
                "NULL",
                false) as IFeature;
            if (pattern == null)
            {
                model.ClearSelection2(true);
                throw new InvalidOperationException($"The circular pattern of '{feature.Seed}' ({count} about {axis.ToUpperInvariant()}) failed — the seed may not be off-axis, or instances overlap.");
            }
            return pattern;
        }

        private IFeature ResolveSeed(FeaturePlan feature)
        {
            if (string.IsNullOrEmpty(feature.Seed))
                throw new InvalidOperationException("This feature needs a seed feature.");
            IFeature seed;
            // Seeds are looked up by name among features already built, so a seed must come
            // earlier in the build order and must have succeeded.
            if (!_built.TryGetValue(feature.Seed, out seed) || seed == null)
                throw new InvalidOperationException($"The seed feature '{feature.Seed}' was not built successfully, so it cannot be used.");
            return seed;
        }
    }
}
