using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using DrariLia.Core;
using Newtonsoft.Json;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace DrariLia.Copilot
{
    public partial class CadCommandExecutor
    {
        /* ----- Observation -----
           What the executor reports about the part it has just built. Everything here is read back from
           SolidWorks, so the model evaluates what exists rather than what it hoped to create. */

        /// <summary>
        /// What the part is: bodies, and the faces/edges of those bodies. Returned as a table so the
        /// caller can serialise it, and empty when the model is not a solid (a sketch doc, no body yet).
        /// </summary>
        private static Dictionary<string, object> BodyCensus(IModelDoc2 model)
        {
            var census = new Dictionary<string, object>();

            /* Volume/mass comes from the model rather than from shape arithmetic - for a shape with voids
               or curved construction it is the only number that is reliably right (reference/shape-ir.md). */
            try
            {
                var mp = model.Extension.CreateMassProperty();
                if (mp != null)
                {
                    census["volume_mm3"] = Math.Round(mp.Volume * 1e9, 1);       // m^3 -> mm^3
                    // m^2 -> mm^2: 0.0012 m^2 gives 1200.0.
                    census["surface_area_mm2"] = Math.Round(mp.SurfaceArea * 1e6, 1);
                    var com = mp.CenterOfMass as double[];
                    if (com != null && com.Length >= 3)
                    {
                        // The centre of mass comes back in metres and is reported in mm to two
                        // decimals.
                        census["centre_of_mass_mm"] = com.Take(3).Select(v => Math.Round(v * 1000.0, 2)).ToArray();
                    }
                }
            }
            catch (Exception e)
            {
                // A mass-property failure is logged only; the face census still runs.
                PluginLog.WriteLine("[Copilot] Mass properties unavailable: " + e.Message);
            }

            try
            {
                var part = model as IPartDoc;
                var raw = part?.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[];
                // Mass properties already gathered are returned alone when the document is not a
                // part or yields no body array.
                if (raw == null)
                {
                    return census;
                }
                census["bodies"] = raw.Length;

                int planar = 0, cylindrical = 0, conical = 0, toroidal = 0, other = 0, edges = 0;
                var diameters = new Dictionary<string, int>();
                var cylinderMeta = new Dictionary<string, KeyValuePair<double, string>>();
                var axes = new Dictionary<string, int> { ["x"] = 0, ["y"] = 0, ["z"] = 0, ["oblique"] = 0 };
                var cylinderFaces = new List<Dictionary<string, object>>();
                var planarFaces = new List<Dictionary<string, object>>();

                foreach (var body in raw.OfType<IBody2>())
                {
                    // An edge query that fails adds nothing for that body, and the faces are still
                    // counted.
                    try { edges += (body.GetEdges() as object[])?.Length ?? 0; } catch { }

                    var faces = body.GetFaces() as object[];
                    if (faces == null)
                    {
                        continue;
                    }
                    foreach (var face in faces.OfType<IFace2>())
                    {
                        ISurface surface = null;
                        try { surface = face.GetSurface() as ISurface; } catch { }
                        if (surface == null)
                        {
                            other++;
                            continue;
                        }

                        try
                        {
                            if (surface.IsPlane())
                            {
                                planar++;
                                /* A planar face's normal names the direction it faces - what a
                                   mounting-boss position or a pocket's depth direction is measured
                                   against, so it belongs in the census. */
                                var normal = face.Normal as double[];
                                // A null or short normal counts as "oblique".
                                axes[PrincipalAxis(normal)]++;

                                var planeFace = DescribePlanarFace(face, normal);
                                if (planeFace != null)
                                {
                                    planarFaces.Add(planeFace);
                                }
                            }
                            else if (surface.IsCylinder())
                            {
                                cylindrical++;
                                var p = surface.CylinderParams as double[]; // x,y,z,axisX,axisY,axisZ,radius
                                if (p != null && p.Length >= 7)
                                {
                                    // The radius is in metres: 0.003 m gives a diameter of 6.00
                                    // mm.
                                    double d = Math.Round(p[6] * 2.0 * 1000.0, 2); // m -> mm
                                    string axis = PrincipalAxis(new[] { p[3], p[4], p[5] });
                                    // The key joins the two-decimal diameter and the axis, so 6 mm
                                    // holes along z and along x are counted apart. An example key
                                    // is "6.00|z".
                                    string key = d.ToString("0.00") + "|" + axis;
                                    diameters[key] = diameters.TryGetValue(key, out var n) ? n + 1 : 1;
                                    cylinderMeta[key] = new KeyValuePair<double, string>(d, axis);

                                    var face2 = DescribeCylinderFace(face, p, d, axis);
                                    if (face2 != null)
                                    {
                                        cylinderFaces.Add(face2);
                                    }
                                }
                            }
                            else if (surface.IsCone())
                            {
                                conical++;
                            }
                            else if (surface.IsTorus())
                            {
                                toroidal++;
                            }
                            else
                            {
                                other++;
                            }
                        }
                        catch
                        {
                            // Any face that throws is counted as "other", so the face totals still
                            // add up to the number of faces seen.
                            other++;
                        }
                    }
                }

                census["faces"] = new Dictionary<string, object>
                {
                    ["planar"] = planar, ["cylindrical"] = cylindrical,
                    ["conical"] = conical, ["toroidal"] = toroidal, ["other"] = other
                };
                census["edges"] = edges;
                census["planar_normals"] = axes;
                // Most frequent diameter first; equal counts are listed smallest diameter first.
                census["cylinders"] = diameters
                    .OrderByDescending(kv => kv.Value).ThenBy(kv => cylinderMeta[kv.Key].Key)
                    .Select(kv => (object)new Dictionary<string, object>
                    {
                        ["diameter_mm"] = cylinderMeta[kv.Key].Key,
                        ["count"] = kv.Value,
                        ["axis"] = cylinderMeta[kv.Key].Value   // which axis the holes run along
                    }).ToList();

                // The untruncated total is reported so the reader knows the list below is partial.
                // The smallest diameters are the ones kept.
                if (cylinderFaces.Count > MaxCylinderFacesReported)
                {
                    census["cylinder_faces_truncated"] = cylinderFaces.Count;
                }
                census["cylinder_faces"] = cylinderFaces
                    .OrderBy(f => (double)f["diameter_mm"])
                    .Take(MaxCylinderFacesReported)
                    .Select(f => (object)f)
                    .ToList();

                if (planarFaces.Count > MaxPlanarFacesReported)
                {
                    census["planar_faces_truncated"] = planarFaces.Count;
                }
                // Largest faces first. A face whose area could not be read has area 0 and sorts
                // last.
                census["planar_faces"] = planarFaces
                    .OrderByDescending(f => (double)f["area_mm2"])
                    .Take(MaxPlanarFacesReported)
                    .Select(f => (object)f)
                    .ToList();
            }
            catch (Exception e)
            {
                PluginLog.WriteLine("[Copilot] Face census failed: " + e.Message);
            }

            return census;
        }

        /// <summary>
        /// One cylindrical face, located in mm with its axis and length. This is what turns "boss
        /// z=0..10, x=30,100, d 6mm" from a completion report (which is all a face is to a model that
        /// has only read "finished") into an observation a rule can be checked against.
        /// </summary>
        private static Dictionary<string, object> DescribeCylinderFace(IFace2 face, double[] p, double diameter, string axis)
        {
            try
            {
                // Centre: the cylinder's own point, shifted to the middle of the face along its axis, in mm.
                var centre = new[]
                {
                    Math.Round(p[0] * 1000.0, 2), Math.Round(p[1] * 1000.0, 2), Math.Round(p[2] * 1000.0, 2)
                };
                var result = new Dictionary<string, object> { ["diameter_mm"] = diameter, ["axis"] = axis, ["point_mm"] = centre };

                // Length along the axis from the bounding box - the face's own extent, not a guess.
                var box = face.GetBox() as double[]; // minX,minY,minZ,maxX,maxY,maxZ in metres
                if (box != null && box.Length >= 6)
                {
                    // An oblique cylinder gets no length, and its point stays the cylinder's own
                    // origin rather than the middle of the face.
                    int i = axis == "x" ? 0 : axis == "y" ? 1 : axis == "z" ? 2 : -1;
                    if (i >= 0)
                    {
                        // For example, a box spanning z from 0 to 0.01 m gives a length of 10 mm
                        // and a centre z of 5 mm.
                        result["length_mm"] = Math.Round((box[i + 3] - box[i]) * 1000.0, 2);
                        // The centre the face actually spans, not its origin.
                        centre[i] = Math.Round((box[i] + box[i + 3]) * 1000.0 / 2.0, 2);
                    }
                }

                // Boss or hole: a surface normal at the face tells which side of the material it is on.
                try
                {
                    var surface = face.GetSurface() as ISurface;
                    // When ClassifyRoundFace yields null, the face's sense relative to its surface
                    // decides. If either call throws, "kind" is left out and the rest of the entry
                    // is still returned.
                    result["kind"] = ClassifyRoundFace(face, surface, p) ?? (face.FaceInSurfaceSense() ? "boss" : "hole");
                }
                catch { }

                return result;
            }
            catch
            {
                // A null entry drops the face from cylinder_faces, but it has already been counted
                // in the diameter table.
                return null;
            }
        }

        /// <summary>
        /// One planar face with its outward direction, centre and extent - enough for a bolt pattern
        /// to name the face it sits on and for a count-on-a-face check to count by it. Returns null
        /// when the surface is not a plane or its bounds cannot be read.
        /// </summary>
        private static Dictionary<string, object> DescribePlanarFace(IFace2 face, double[] normal)
        {
            try
            {
                var box = face.GetBox() as double[];
                if (box == null || box.Length < 6)
                {
                    return null;
                }

                string axis = PrincipalAxis(normal);
                string sign = "";
                if (axis != "oblique")
                {
                    int i = axis == "x" ? 0 : axis == "y" ? 1 : 2;
                    // The sign follows the normal's component on that axis. An oblique face gets
                    // no sign and reads as "oblique".
                    sign = normal[i] >= 0 ? "+" : "-";
                }

                double area = 0;
                // An unreadable area is left as 0 instead of failing the whole face.
                try { area = Math.Round(face.GetArea() * 1e6, 1); } catch { }

                return new Dictionary<string, object>
                {
                    ["normal"] = sign + axis,
                    ["centre_mm"] = new[]
                    {
                        Math.Round((box[0] + box[3]) * 1000.0 / 2.0, 2),
                        Math.Round((box[1] + box[4]) * 1000.0 / 2.0, 2),
                        Math.Round((box[2] + box[5]) * 1000.0 / 2.0, 2)
                    },
                    ["size_mm"] = new[]
                    {
                        Math.Round((box[3] - box[0]) * 1000.0, 2),
                        Math.Round((box[4] - box[1]) * 1000.0, 2),
                        Math.Round((box[5] - box[2]) * 1000.0, 2)
                    },
                    ["area_mm2"] = area
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Which world axis a direction runs along, as words - "x", "y" or "z" - and "oblique" when it
        /// cannot be said. Used to describe a hole's axis and a face's outward direction in the census.
        /// </summary>
        private static string PrincipalAxis(double[] v)
        {
            if (v == null || v.Length < 3)
            {
                return "oblique";
            }
            double ax = Math.Abs(v[0]), ay = Math.Abs(v[1]), az = Math.Abs(v[2]);
            // The 0.99 threshold allows about 8 degrees off the axis. For a unit vector, at most
            // one component can exceed 0.99, so testing x before y before z never hides a match.
            if (ax > 0.99) return "x";
            if (ay > 0.99) return "y";
            if (az > 0.99) return "z";
            return "oblique";
        }

        /// <summary>The part's solid volume in mm^3, or null when it cannot be read.</summary>
        private static double? BodyVolumeMm3(IModelDoc2 model)
        {
            try
            {
                var mp = model.Extension.CreateMassProperty();
                // Null rather than 0, so a volume that cannot be read is not mistaken for an empty
                // part.
                return mp == null ? (double?)null : Math.Round(mp.Volume * 1e9, 1);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>True when the two faces touching the edge have parallel normals at its mid point.</summary>
        private static bool IsTangentEdge(IEdge edge)
        {
            try
            {
                var twoFaces = edge.GetTwoAdjacentFaces2() as object[];
                if (twoFaces == null || twoFaces.Length < 2)
                {
                    return false;
                }
                var a = twoFaces[0] as IFace2;
                var b = twoFaces[1] as IFace2;
                if (a == null || b == null)
                {
                    return false;
                }

                // Tangent faces meet with normals that are parallel.
                var curve = edge.GetCurveParams2() as double[];
                if (curve == null || curve.Length < 8)
                {
                    return false;
                }

                // The mid point of the edge, where the two faces' normals can be compared.
                double t = (curve[6] + curve[7]) / 2.0;
                var point = edge.Evaluate(t) as double[];
                if (point == null || point.Length < 3)
                {
                    return false;
                }

                double[] n1 = NormalAt(a, point);
                double[] n2 = NormalAt(b, point);
                if (n1 == null || n2 == null)
                {
                    return false;
                }

                // Normals parallel (dot near ±1) means the surfaces join with a C1 (tangent) rim.
                double d = Math.Abs(Dot(n1, n2));
                // 0.9995 allows about 1.8 degrees between normals. The absolute value lets
                // opposite-facing normals count as parallel too.
                return d > 0.9995;
            }
            catch
            {
                return false;
            }
        }

        private static double[] NormalAt(IFace2 face, double[] point)
        {
            try
            {
                var surface = face.GetSurface() as ISurface;
                var normal = surface?.EvaluateAtPoint(point[0], point[1], point[2]) as double[];
                if (normal == null || normal.Length < 3)
                {
                    return null;
                }
                double len = Math.Sqrt(normal[0] * normal[0] + normal[1] * normal[1] + normal[2] * normal[2]);
                // A near-zero normal is rejected instead of divided by, which would give NaN or
                // infinite components.
                if (len < 1e-12)
                {
                    return null;
                }
                return new[] { normal[0] / len, normal[1] / len, normal[2] / len };
            }
            catch
            {
                return null;
            }
        }

        private static double EdgeLengthMm(IEdge edge)
        {
            try
            {
                var curve = edge.GetCurve() as ICurve;
                var parameters = edge.GetCurveParams2() as double[];
                if (curve == null || parameters == null || parameters.Length < 8)
                {
                    return 0;
                }
                // GetLength2 works in metres, so 0.005 becomes 5 mm. A return of 0 marks a length
                // that could not be read.
                return curve.GetLength2(parameters[6], parameters[7]) * 1000.0; // metres -> mm
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// What a set of edges is: how many straight and how many circular, and the shortest one. This
        /// is the difference between "fillet the edges" naming a feature that cannot fail and naming
        /// edges that then fail the whole feature because none of them is a straight line.
        /// </summary>
        private static string DescribeEdges(List<IEdge> edges)
        {
            if (edges == null || edges.Count == 0)
            {
                return "no edges";
            }

            int straight = 0, circular = 0, other = 0;
            double shortest = double.MaxValue;
            foreach (var edge in edges)
            {
                try
                {
                    var curve = edge.GetCurve() as ICurve;
                    if (curve != null && curve.IsLine())
                    {
                        straight++;
                    }
                    else if (curve != null && curve.IsCircle())
                    {
                        circular++;
                    }
                    else
                    {
                        other++;
                    }
                }
                catch
                {
                    other++;
                }
                double len = EdgeLengthMm(edge);
                // Zero lengths mark edges that could not be measured and are kept out of the
                // shortest.
                if (len > 0 && len < shortest)
                {
                    shortest = len;
                }
            }

            var parts = new List<string>();
            if (straight > 0) parts.Add(straight + " straight");
            if (circular > 0) parts.Add(circular + " circular");
            // This group also holds edges whose curve could not be read or classified.
            if (other > 0) parts.Add(other + " curved");
            string summary = edges.Count + " edge(s): " + string.Join(", ", parts);
            // Left at MaxValue when no edge had a measurable length, and then the suffix is
            // omitted.
            if (shortest < double.MaxValue)
            {
                summary += ", shortest " + shortest.ToString("0.##") + "mm";
            }
            return summary;
        }

        /* ----- IR helpers ----- */

        /// <summary>
        /// The outward unit normal of a box side, with Y up.
        /// "top" is the face whose normal is +Y.
        /// </summary>
        internal static double[] FaceSideNormal(string side)
        {
            // Null and unrecognised sides fall back to "top", the +Y direction.
            switch ((side ?? "top").Trim().ToLowerInvariant())
            {
                case "bottom": return new double[] { 0, -1, 0 };
                case "front": return new double[] { 0, 0, 1 };
                case "back": return new double[] { 0, 0, -1 };
                case "right": return new double[] { 1, 0, 0 };
                case "left": return new double[] { -1, 0, 0 };
                default: return new double[] { 0, 1, 0 };
            }
        }

        /// <summary>
        /// The side of a box expressed against a named plane: the plane, and +1/-1 for which half of
        /// it the side faces. "bottom" of a box is the -1 half of the top plane, which is how a later
        /// step is told to sketch *on a face* rather than re-anchor at a coordinate.
        /// </summary>
        internal static string FaceSidePlane(string side, out int sign)
        {
            switch ((side ?? "top").Trim().ToLowerInvariant())
            {
                // Each opposite side shares its partner's plane with sign -1: bottom pairs with
                // top, back with front, left with right.
                case "bottom": sign = -1; return "top";
                case "front": sign = 1; return "front";
                case "back": sign = -1; return "front";
                case "right": sign = 1; return "right";
                case "left": sign = -1; return "right";
                default: sign = 1; return "top";
            }
        }

        private static int IrForwardSign(SketchPlan sketch)
        {
            if (sketch?.OnFace == null)
            {
                // A sketch not placed on a face sketches in the plane's positive direction.
                return 1;
            }
            int sign;
            FaceSidePlane(sketch.OnFace.Side, out sign);
            return sign;
        }

        /// <summary>
        /// The planar face the reference points at: among the faces facing that side (on the named
        /// feature, or anywhere on the part), the most extreme one - the top of the stack, or the
        /// outermost of several plates.
        /// </summary>
        private IFace2 ResolveFace(IModelDoc2 model, FaceRefPlan reference)
        {
            if (reference == null)
            {
                return null;
            }
            var normal = FaceSideNormal(reference.Side);

            IEnumerable<IFace2> candidates;
            if (!string.IsNullOrEmpty(reference.Of))
            {
                IFeature feature;
                if (!_built.TryGetValue(reference.Of, out feature) || feature == null)
                {
                    // A reference to a feature that was not built fails loudly instead of falling
                    // back to the whole part.
                    throw new InvalidOperationException("Face reference names feature '" + reference.Of + "', which was not built.");
                }
                var faces = feature.GetFaces() as object[];
                candidates = faces == null ? Enumerable.Empty<IFace2>() : faces.OfType<IFace2>();
            }
            else
            {
                candidates = AllFaces(model);
            }

            IFace2 best = null;
            double bestOffset = double.MinValue;
            foreach (var face in candidates)
            {
                try
                {
                    var surface = face.GetSurface() as ISurface;
                    if (surface == null || !surface.IsPlane())
                    {
                        continue;
                    }
                    var faceNormal = face.Normal as double[];
                    // Keeps faces whose normal lies within about 8 degrees of the side direction.
                    if (faceNormal == null || Dot(faceNormal, normal) < 0.99)
                    {
                        continue;
                    }
                    /* How far out the face sits along the side direction: compare face centres. */
                    var box = face.GetBox() as double[];
                    if (box == null || box.Length < 6)
                    {
                        continue;
                    }
                    var centre = new[] { (box[0] + box[3]) / 2, (box[1] + box[4]) / 2, (box[2] + box[5]) / 2 };
                    // The centre projected on the side direction. The largest value wins, and the
                    // 1e-7 m margin keeps the first face found when two sit level.
                    double offset = Dot(centre, normal);
                    if (best == null || offset > bestOffset + 1e-7)
                    {
                        best = face;
                        bestOffset = offset;
                    }
                }
                catch
                {
                    // Skip faces that cannot be queried.
                }
            }
            return best;
        }

        private IFace2 RequireFace(IModelDoc2 model, FaceRefPlan reference, string purpose)
        {
            var face = ResolveFace(model, reference);
            if (face == null)
            {
                throw new InvalidOperationException("No planar face facing '" + (reference?.Side ?? "?") + "'"
                    + (string.IsNullOrEmpty(reference?.Of) ? "" : " on feature '" + reference.Of + "'") + " was found for the " + purpose + ".");
            }
            return face;
        }

        /// <summary>
        /// The edges an edge filter names: those of one built feature or of the whole part, narrowed
        /// by a face boundary, by kind, by direction and by length.
        /// </summary>
        private List<IEdge> EdgesByFilter(IModelDoc2 model, EdgeFilterPlan filter)
        {
            List<IEdge> edges;
            if (!string.IsNullOrEmpty(filter.Of))
            {
                IFeature feature;
                if (!_built.TryGetValue(filter.Of, out feature) || feature == null)
                {
                    throw new InvalidOperationException("edges.of names feature '" + filter.Of + "', which was not built.");
                }
                edges = EdgesOfFeature(feature);
            }
            else
            {
                edges = AllEdges(model);
            }

            /* A face boundary first, so the kind and length found over the whole part still apply.
               A broken reference is an error, not an empty match (spec rule 6). */
            if (filter.Face != null)
            {
                // RequireFace throws when no face matches, so a bad face reference never turns
                // into an empty edge list.
                var boundary = (RequireFace(model, filter.Face, "edge filter").GetEdges() as object[]
                    ?? Array.Empty<object>()).OfType<IEdge>().ToList();
                edges = edges.Where(e => boundary.Any(b => SameEdge(b, e))).ToList();
            }

            // Any kind other than "straight" or "circular", including null, applies no kind
            // filter.
            string kind = (filter.Kind ?? "all").Trim().ToLowerInvariant();
            if (kind == "straight")
            {
                edges = edges.Where(IsStraight).ToList();
            }
            else if (kind == "circular")
            {
                edges = edges.Where(IsCircular).ToList();
            }

            if (!string.IsNullOrEmpty(filter.Along))
            {
                var axis = AxisVector(filter.Along);
                edges = edges.Where(e => IsLineAlong(e, axis)).ToList();
            }

            /* Length - what "fillet the short edges" needs. */
            if (filter.MinLengthMm.HasValue || filter.MaxLengthMm.HasValue)
            {
                var lo = Mm(filter.MinLengthMm ?? 0);
                // With only a minimum given, this huge upper bound leaves just the lower bound in
                // effect.
                var hi = Mm(filter.MaxLengthMm ?? 1.7976931348623156e305);
                // Both bounds are inclusive and widened by Eps on each side.
                edges = edges.Where(e => { var l = EdgeLength(e); return l >= lo - Eps && l <= hi + Eps; }).ToList();
            }

            return edges;
        }

        private static bool IsStraight(IEdge edge)
        {
            try
            {
                var curve = (ICurve)edge.GetCurve();
                return curve != null && curve.IsLine();
            }
            catch
            {
                return false;
            }
        }

        private static double EdgeLength(IEdge edge)
        {
            try
            {
                var t = edge.GetCurveParams2() as double[];
                var c = (ICurve)edge.GetCurve();
                // Returns metres, unlike EdgeLengthMm; 0 when the parameters or curve cannot be
                // read.
                return t == null || t.Length < 8 || c == null ? 0 : c.GetLength2(t[6], t[7]);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Planes whose geometry an angled_plane builds before the sketch. Keyed by the plane, the
        /// offset and the angle, so two sketches asking for the same angled plane share it rather
        /// than building it twice (reference/feature-intent-ir-design.md section 3.3).
        /// </summary>
        private IFeature EnsureAngledPlane(IModelDoc2 model, IFeature basePlane, SketchPlan sketch)
        {
            // The offset is keyed to three decimals and the angle to two, so requests differing by
            // less than that share one plane. Offset 5 and angle 30 about "x" on "top" give the
            // key "top@5^30x".
            string key = sketch.Plane + "@" + sketch.PlaneOffset.ToString("0.###") + "^" + sketch.PlaneAngle.ToString("0.##") + sketch.PlaneAngleAxis;
            IFeature existing;
            if (_angledPlanes.TryGetValue(key, out existing) && existing != null)
            {
                return existing;
            }

            double[] tangent, bi, normal;
            IrPlaneAxes(sketch.Plane, out tangent, out bi, out normal);
            // Any axis other than "y", including null or empty, tilts the plane horizontally.
            bool horizontal = !string.Equals(sketch.PlaneAngleAxis, "y", StringComparison.OrdinalIgnoreCase);

            // The pivot axis is the intersection of the reference plane with a datum plane
            // perpendicular to the tilt.
            var pivotDir = horizontal ? bi : tangent;
            // Which datum plane the pivot axis runs along: the X=0 plane contains Y and Z.
            int pivotAxis = Math.Abs(pivotDir[2]) > 0.5 ? 0 : Math.Abs(pivotDir[1]) > 0.5 ? 1 : 2;

            var pivotPlane = FindDefaultPlane(model, pivotAxis);
            if (pivotPlane == null)
            {
                throw new InvalidOperationException("Could not find the datum plane for the pivot axis.");
            }

            // Recorded before the axis is inserted, so only a RefAxis created after this point is
            // taken as the pivot.
            var before = LastFeature(model);
            model.ClearSelection2(true);
            if (!((IEntity)basePlane).Select4(false, null) || !((IEntity)pivotPlane).Select4(true, null))
            {
                throw new InvalidOperationException("Could not select the planes for the pivot axis.");
            }
            /* Two planes selected -> "Insert Axis": the line along their intersection. */
            model.InsertAxis2(true);
            // Clearing afterwards leaves the next selection starting from nothing.
            model.ClearSelection2(true);

            var pivotAxisFeature = FindNewFeatureOfType(model, "RefAxis", before);
            if (pivotAxisFeature == null)
            {
                throw new InvalidOperationException("SolidWorks did not create the pivot axis for the angled plane.");
            }
            // Naming is cosmetic; a rejected name leaves the SolidWorks default.
            try { pivotAxisFeature.Name = "Pivot_" + sketch.Id; } catch { }

            /* The rotation sense SolidWorks picks is not known in advance, so the built plane's own
               normal is checked afterwards rather than trusted. */
            double[] tiltAbout = horizontal ? tangent : bi;
            // For example, rotating the normal (0,1,0) by 90 degrees about (1,0,0) gives (0,0,1).
            // The built plane is compared against this vector.
            double[] wanted = Rotate(normal, tiltAbout, Deg2Rad(sketch.PlaneAngle));

            var feature = InsertAngledPlane(model, basePlane, pivotAxisFeature, sketch.PlaneAngle, flip: false);
            var built = PlaneNormal(feature);
            // Only a normal more than about 8 degrees off the wanted direction triggers a rebuild,
            // and the absolute value accepts a plane whose normal points the opposite way. When
            // the built normal cannot be read, the first plane is kept unchecked.
            if (built != null && Math.Abs(Dot(built, wanted)) < 0.99)
            {
                // The other sense of rotation: rebuild with the rotation reversed.
                PluginLog.WriteLine("[Copilot] Angled plane normal (" + Fmt(built) + ") is not the expected (" + Fmt(wanted) + "); flipping.");
                model.ClearSelection2(true);
                if (((IEntity)feature).Select4(false, null))
                {
                    // Deleting the first attempt before rebuilding with the flip keeps a single
                    // plane for this key.
                    model.EditDelete();
                }
                feature = InsertAngledPlane(model, basePlane, pivotAxisFeature, sketch.PlaneAngle, flip: true);
            }

            try { feature.Name = "Plane_" + sketch.Id + "_" + sketch.PlaneAngle.ToString("0.#") + "deg"; } catch { }
            // Cached under the key so later sketches asking for the same plane, offset and angle
            // get this feature back without building again.
            _angledPlanes[key] = feature;
            return feature;
        }

        private static IFeature InsertAngledPlane(IModelDoc2 model, IFeature basePlane, IFeature axis, double angleDeg, bool flip)
        {
            model.ClearSelection2(true);
            if (!((IEntity)basePlane).Select4(false, null) || !((IEntity)axis).Select4(true, null))
            {
                throw new InvalidOperationException("Could not select the base plane and pivot axis.");
            }

            /* At an angle to the picked plane, coincident with the picked axis; the flip option
               reverses the rotation sense. */
            int option = (int)swRefPlaneReferenceConstraints_e.swRefPlaneReferenceConstraint_Angle
                + (flip ? (int)swRefPlaneReferenceConstraints_e.swRefPlaneReferenceConstraint_OptionFlip : 0);
            /* InsertRefPlane(Option, Distance, Angle, NumCopies, D5, D6). The angle argument is in
               radians. */
            var feature = model.FeatureManager.InsertRefPlane(
                option, Deg2Rad(Math.Abs(angleDeg)), (int)swRefPlaneReferenceConstraints_e.swRefPlaneReferenceConstraint_Coincident, 0.0, 0, 0.0) as IFeature;
            if (feature == null)
            {
                throw new InvalidOperationException("Could not create a plane at " + angleDeg + " degrees.");
            }
            return feature;
        }

        private double[] PlaneNormal(IFeature planeFeature)
        {
            try
            {
                var plane = planeFeature.GetSpecificFeature2() as IRefPlane;
                if (plane == null)
                {
                    return null;
                }
                var math = _swApp.GetMathUtility() as IMathUtility;
                var basisZ = math.CreateVector(new double[] { 0, 0, 1 }) as IMathVector;
                // The plane's local Z axis, carried through the plane's transform, is its normal
                // in model space.
                var n = (IMathVector)basisZ.MultiplyTransform(plane.Transform);
                return (double[])n.ArrayData;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Rodrigues' rotation of <paramref name="v"/> about a unit <paramref name="k"/>.</summary>
        internal static double[] Rotate(double[] v, double[] k, double angle)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            var cross = Cross(k, v);
            double dot = Dot(k, v);
            var rotated = new double[3];
            for (int i = 0; i < 3; i++)
            {
                rotated[i] = v[i] * c + cross[i] * s + k[i] * dot * (1 - c);
            }
            return rotated;
        }
    }
}
