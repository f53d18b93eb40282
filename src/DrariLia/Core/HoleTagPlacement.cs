using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace DrariLia.Core
{
    /// <summary>
    /// Declutters hole-number tags on a drawing view: bare numeric notes that
    /// sit too close to a body line or to another tag are carried out to one
    /// of eight compass directions, and each one that moved gets a leader.
    ///
    /// Scope is deliberately tiny: it only ever moves bare numeric notes; a
    /// move that would not improve the clearance is simply skipped rather
    /// than forced.
    /// </summary>
    internal static class HoleTagPlacement
    {
        /// <summary>Carry-out distance for a moved tag (4.5 mm).</summary>
        private const double OFFSET_M = 0.0045;

        /// <summary>Radius a tag needs kept clear of lines and other tags.</summary>
        private const double TAG_RADIUS_M = 0.0022;

        /// <summary>Number of compass directions tried for a moved tag.</summary>
        private const int DIRECTIONS = 8;

        /// <summary>Move hole tags (bare digit notes) a safe distance away,
        /// each with a leader. Returns the number of tags actually moved;
        /// 0 is a complete no-op.</summary>
        public static int Declutter(IView view)
        {
            // A null view is a no-op and returns 0, just like a view with no notes.
            if (view == null) return 0;
            try
            {
                // Notes only; IsHoleTagNote() then keeps just the bare
                // digit notes.
                var anns = (object[])view.GetAnnotationsByType((int)swAnnotationType_e.swNote);
                if (anns == null || anns.Length == 0) return 0;

                // Segments are collected once per view; moving tags never changes them, so only
                // the placed list grows inside the loop.
                var segments = ViewLineSegments(view);

                // Positions of tags already settled in this view; later
                // candidates must keep clear of them as well as of lines.
                var placed = new List<double[]>();
                int moved = 0;
                // Tags are handled in the order the view returns them: earlier tags claim space
                // first, and later ones must keep clear of them.
                foreach (var anObj in anns)
                {
                    if (!(anObj is IAnnotation ann) || !IsHoleTagNote(ann)) continue;
                    var here = ann.GetPosition() as double[];
                    if (here == null || here.Length < 2) continue;

                    // Against placed tags this is centre distance minus 2 × 2.2 mm, so two tags 3
                    // mm apart score 0.003 − 0.0044 = −0.0014 and the tag must move.
                    double bestClear = Clearance(here[0], here[1], segments, placed);
                    if (bestClear >= TAG_RADIUS_M)
                    {
                        // No body line or earlier-placed tag within a tag's
                        // own radius: already clear, leave it exactly where
                        // it is (no move worth making, no leader).
                        placed.Add(new[] { here[0], here[1] });
                        continue;
                    }

                    // Pick whichever of the eight compass directions leaves
                    // the best clearance and go there even if that's only
                    // relatively better than holding still.
                    double bestX = here[0], bestY = here[1];
                    // Clearance can be negative, so the minimum value lets the first direction
                    // always become the current best.
                    double bestScore = double.MinValue;
                    for (int d = 0; d < DIRECTIONS; d++)
                    {
                        // d = 0 points along +X and each step turns 45° counterclockwise; d = 1
                        // moves 4.5 mm × cos 45° ≈ 3.18 mm along each axis.
                        double angle = d * 2.0 * Math.PI / DIRECTIONS;
                        double nx = here[0] + OFFSET_M * Math.Cos(angle);
                        double ny = here[1] + OFFSET_M * Math.Sin(angle);
                        double cl = Clearance(nx, ny, segments, placed);
                        if (cl > bestScore)
                        {
                            bestScore = cl;
                            bestX = nx; bestY = ny;
                        }
                    }
                    // A tie with the starting clearance counts as no improvement, so the tag stays
                    // put.
                    if (bestScore <= bestClear)
                    {
                        // No direction actually improves on holding still —
                        // leave it alone rather than make a move that doesn't
                        // help.
                        placed.Add(new[] { here[0], here[1] });
                        continue;
                    }
                    bool ok = false;
                    // A thrown exception is treated the same as a false return from SetPosition2.
                    try { ok = ann.SetPosition2(bestX, bestY, 0.0); } catch { ok = false; }
                    // The old position is recorded because the note is still there, and later tags
                    // must keep clear of it.
                    if (!ok) { placed.Add(new[] { here[0], here[1] }); continue; }

                    // Attach a straight leader. Cosmetic — a failure here
                    // just leaves the note without a visible link.
                    try { ann.SetLeader3((int)swLeaderStyle_e.swSTRAIGHT, 0, true, false, false, false); }
                    catch { }

                    // The new spot is recorded only after SetPosition2 succeeded.
                    placed.Add(new[] { bestX, bestY });
                    moved++;
                }

                if (moved > 0)
                    PluginLog.WriteLine($"[DrawAI] Hole tags on '{view.Name}': moved {moved} clear of the " +
                        "body lines and of each other, leaders added.");
                return moved;
            }
            catch (Exception ex)
            {
                // Tags moved before the exception keep their new positions, but the count returned
                // is 0.
                PluginLog.WriteLine($"[DrawAI] Hole tag declutter failed on '{view.Name}': {ex.Message}");
                return 0;
            }
        }

        /// <summary>How much room a candidate tag position has: its distance
        /// to the nearest body segment, or the distance to an already-placed
        /// tag minus the two radii's sum — whichever is SMALLER.</summary>
        private static double Clearance(double x, double y, List<double[]> segments, List<double[]> placed)
        {
            double result = MinDistanceToSegments(x, y, segments);
            foreach (var p in placed)
                result = Math.Min(result, Dist(x, y, p[0], p[1]) - 2 * TAG_RADIUS_M);
            return result;
        }

        /// <summary>True for a bare hole-number tag (at most 4 characters: an
        /// optional letter prefix then digits, e.g. "5" or "A3").</summary>
        public static bool IsHoleTagNote(IAnnotation annotation)
        {
            try
            {
                var note = annotation.GetSpecificAnnotation() as INote;
                if (note == null) return false;
                // Null text becomes empty and is rejected below.
                string txt = (note.GetText() ?? "").Trim();
                if (txt.Length == 0 || txt.Length > 4) return false;
                if (txt.All(char.IsDigit)) return true;
                // "A3" passes; "3A", a lone "A" and "12345" fail. char.IsDigit also accepts
                // non-ASCII decimal digits.
                return txt.Length > 1 && char.IsLetter(txt[0]) && txt.Skip(1).All(char.IsDigit);
            }
            catch { return false; }
        }

        /// <summary>Visible straight edge segments in the view's coordinate
        /// space, used as static obstacles when picking a safe spot for a
        /// moved tag.</summary>
        private static List<double[]> ViewLineSegments(IView view)
        {
            var result = new List<double[]>();
            try
            {
                object[] edges = null;
                try { edges = (object[])view.GetVisibleEntities2(null, (int)swViewEntityType_e.swViewEntityType_Edge); }
                catch { }
                // With no edges, only already placed tags limit a position, and line distance
                // reports 1 m.
                if (edges == null) return result;

                // ModelToViewTransform maps model-space edge endpoints into
                // the same space the tag positions use.
                double[] viewXform = null;
                // If no transform is available, edge points fall back to their raw model X/Y.
                try { viewXform = (double[])view.ModelToViewTransform.ArrayData; }
                catch { }

                foreach (var edgeObj in edges)
                {
                    if (!(edgeObj is IEdge edge)) continue;
                    try
                    {
                        var curve = edge.GetCurve() as ICurve;
                        // Arcs and other curved edges are not treated as obstacles.
                        if (curve == null || !curve.IsLine()) continue; // straight pieces only
                        var sv = edge.GetStartVertex() as IVertex;
                        var ev = edge.GetEndVertex() as IVertex;
                        if (sv == null || ev == null) continue;
                        var a = sv.GetPoint() as double[];
                        var b = ev.GetPoint() as double[];
                        if (a == null || b == null) continue;
                        var va = TransformModelPoint(a, viewXform);
                        var vb = TransformModelPoint(b, viewXform);
                        // Segment layout is {x1, y1, x2, y2}; Z is dropped.
                        result.Add(new[] { va[0], va[1], vb[0], vb[1] });
                    }
                    catch { }
                }
            }
            catch { }
            return result;
        }

        /// <summary>Apply a transform's array data (rotation in elements 0..8,
        /// translation in 9..11, scale in 12) to a 3D point and return its
        /// X/Y. Without a usable transform the point's own X/Y is returned.</summary>
        private static double[] TransformModelPoint(double[] point, double[] xform)
        {
            // A point with fewer than three coordinates maps to the origin.
            if (point == null || point.Length < 3) return new[] { 0.0, 0.0 };
            if (xform == null || xform.Length < 13) return new[] { point[0], point[1] };
            // A zero scale is treated as 1 so that every point does not collapse onto the
            // translation.
            double scale = xform[12] != 0.0 ? xform[12] : 1.0;
            // Elements 0, 3 and 6 weight x, y and z for output X. With identity rotation, scale
            // 0.5 and translation (0.1, 0.2), the point (0.2, 0.4, 0) maps to (0.2, 0.4).
            double outX = xform[0] * point[0] + xform[3] * point[1] + xform[6] * point[2];
            double outY = xform[1] * point[0] + xform[4] * point[1] + xform[7] * point[2];
            outX = outX * scale + xform[9];
            outY = outY * scale + xform[10];
            return new[] { outX, outY };
        }

        /// <summary>Minimum distance from (x,y) to any segment, or a large
        /// value when there are no segments at all.</summary>
        private static double MinDistanceToSegments(double x, double y, List<double[]> segments)
        {
            if (segments == null || segments.Count == 0) return 1.0; // 1 m — safely larger than any real clearance target
            double min = double.MaxValue;
            foreach (var s in segments)
            {
                double dx = s[2] - s[0], dy = s[3] - s[1];
                double len2 = dx * dx + dy * dy;
                // Projection is clamped to the segment, so segment (0,0)–(1,0) and point (2,1)
                // give t = 1 and distance √2. Segments shorter than 1 µm use the start point.
                double t = len2 <= 1e-12 ? 0.0 : Math.Max(0.0, Math.Min(1.0, ((x - s[0]) * dx + (y - s[1]) * dy) / len2));
                min = Math.Min(min, Dist(x, y, s[0] + t * dx, s[1] + t * dy));
            }
            return min;
        }

        private static double Dist(double x1, double y1, double x2, double y2)
        {
            double dx = x1 - x2, dy = y1 - y2;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
