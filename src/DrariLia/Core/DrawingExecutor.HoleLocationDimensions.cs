using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DrariLia.Models;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace DrariLia.Core
{
    /// <summary>
    /// Executes a DrawingPlan against the SolidWorks API.
    /// Creates views, inserts dimensions, and applies annotations
    /// in the order determined by the AI plan.
    /// </summary>
    public partial class DrawingExecutor
    {
        /// <summary>When a datum-offset dimension (the value between the two hole tables' dowel holes) cannot
        /// be attached in its view, the value is not silently lost:
        ///   1. A note naming the missing dimension is written on the sheet.
        ///   2. The item is flagged for human review. Without this the hole-location dimensions in the
        ///      second table look fully dimensioned while XLOC 0 is tied to the part only through the edge
        ///      dimensions, at the milled face's tolerance.</summary>
        private void NoteDatumOffsetUnplaceable(DimensionPlan dimPlan, IView view, string which, HolePointRef point)
        {
            // A missing axis prints as "?" instead of failing the message.
            var axis = (dimPlan.Axis ?? "?").ToUpperInvariant();
            var cause = "The " + axis + " offset between the two hole tables' origins "
                      + string.Format("({0:F2}mm) could not be attached in view ", dimPlan.Value)
                      + "'" + SafeViewName(view) + "': " + which + " has no selectable circular edge there "
                      + string.Format("(⌀{0:F2}mm at model ({1:F1},{2:F1},{3:F1})). ", point.Diameter, point.X, point.Y, point.Z)
                      + "The two datum holes lie on perpendicular faces, so the view showing one as a circle hides the other inside the material — with hidden "
                      + string.Format("lines removed its edges are never drawn. Add the {0:F2}mm ", dimPlan.Value)
                      + "dimension by hand, or show hidden lines on this view as the reference sheet does. Without it the second table's XLOC 0 is tied to the part only through the edge dimensions, at the milled face's tolerance.";
            // Order matters. The drop reason and the sheet note come before the review flag, and
            // the same cause text is passed on as the review item's detail.
            NoteDropReason(cause);
            PlaceDatumOffsetFallbackNote(dimPlan, view);
            FlagDatumOffsetForReview(dimPlan, view, cause);
            PluginLog.WriteLine("DatumOffset " + dimPlan.Id + ": " + which + " not found, skipping.");
        }

        private void FlagDatumOffsetForReview(DimensionPlan dimPlan, IView view, string detail)
        {
            // At most one review entry per dimension id, so repeated failures for the same item do
            // not pile up.
            if (NeedsHumanReview.Exists(x => x.ItemId == dimPlan.Id && x.ItemType == "dimension")) return;
            NeedsHumanReview.Add(new UncertainItem
            {
                ItemType = "dimension",
                ItemId = dimPlan.Id,
                Reason = string.Format(
                    "ADD BY HAND: {0:F2}mm between the two hole-table datum ",
                    dimPlan.Value) +
                    "(dowel) holes on view '" + SafeViewName(view) + "'. Every XLOC/YLOC in the second " +
                    "table is measured from its own dowel, so without this the two tables are unrelated " +
                    "coordinate systems. A placeholder note marks the spot on the sheet. Cause: " + detail,
                Confidence = 0.0
            });
        }

        /// <summary>Leave a visible "[ADD DIM MANUALLY]" note on the sheet where the datum-offset dimension was
        /// supposed to go. Pairs with FlagDatumOffsetForReview: that puts the item on the review list, this
        /// puts it on the drawing itself so the engineer sees it without opening the run log.</summary>
        private void PlaceDatumOffsetFallbackNote(DimensionPlan dimPlan, IView view)
        {
            try
            {
                var axis = (dimPlan.Axis ?? "?").ToUpperInvariant();
                var tolSuffix = "";
                // A suffix appears only for a symmetric, positive tolerance. Upper 0.05 with lower
                // −0.05 sums to 0 and gives " +/-0.05". Upper 0.05 with lower −0.02 gives no
                // suffix.
                if (dimPlan.ToleranceUpper.HasValue && dimPlan.ToleranceLower.HasValue &&
                    Math.Abs(dimPlan.ToleranceUpper.Value + dimPlan.ToleranceLower.Value) < 1e-6 &&
                    dimPlan.ToleranceUpper.Value > 0)
                    tolSuffix = string.Format(" +/-{0:0.###}", dimPlan.ToleranceUpper.Value);
                var text = string.Format(
                    "[ADD DIM MANUALLY] {0:F2}{1} IN {2}, ", dimPlan.Value, tolSuffix, axis) +
                    "BETWEEN THE TWO HOLE-TABLE DATUM (DOWEL) HOLES";

                var outline = (double[])view.GetOutline();
                var viewPos = (double[])view.Position;
                double viewCx = viewPos != null && viewPos.Length >= 1 ? viewPos[0] : DATUM_OFFSET_VALUE_TOL_MM;
                double viewBottom;
                if (outline != null && outline.Length >= 4)
                    viewBottom = outline[1] - DATUM_OFFSET_NOTE_DROP_M;
                else if (viewPos != null && viewPos.Length >= 2)
                    viewBottom = viewPos[1] - DATUM_OFFSET_NOTE_DROP_M;
                else
                    viewBottom = DATUM_OFFSET_VALUE_TOL_MM;

                if (_sheetWidthM > 0 && _sheetHeightM > 0)
                {
                    // Keeps the note at least 12 mm inside the sheet. On a 0.42 m wide sheet, x is
                    // held between 0.012 and 0.408.
                    viewCx = Math.Max(0.012, Math.Min(viewCx, _sheetWidthM - 0.012));
                    viewBottom = Math.Max(0.012, Math.Min(viewBottom, _sheetHeightM - 0.012));
                }

                // The note goes into the view, so it moves with the view. PlaceSheetNote activates
                // "" instead to put its note in sheet space.
                _drawDoc.ActivateView(view.Name); // insert into this view
                var inserted = _drawModel.InsertNote(text);
                var note = (INote)inserted;
                // Without a note there is nothing to position. The review flag added afterwards
                // still records the item.
                if (note == null)
                {
                    PluginLog.WriteLine("DatumOffset " + dimPlan.Id + ": fallback note insertion returned null, so the value survives only in the run log.");
                    return;
                }
                var ann = (IAnnotation)note.GetAnnotation();
                // If no annotation comes back, the note stays wherever InsertNote put it.
                ann?.SetPosition2(viewCx, viewBottom, 0);
                PluginLog.WriteLine("DatumOffset " + dimPlan.Id + ": placed fallback note '" + text +
                    "' at " + string.Format("({0:F1},{1:F1})mm.", viewCx * 1000, viewBottom * 1000));
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("PlaceDatumOffsetFallbackNote " + dimPlan.Id + " failed: " + ex.Message);
            }
        }

        /// <summary>Placeholder note on the sheet for a finding that needs the engineer's hand. Not
        /// styled/pleasing: it only has to be visible where the item it replaces would have gone.</summary>
        private void PlaceSheetNote(string text, double x, double y)
        {
            try
            {
                if (_sheetWidthM > 0 && _sheetHeightM > 0)
                {
                    x = Math.Max(0.012, Math.Min(x, _sheetWidthM - 0.012));
                    y = Math.Max(0.012, Math.Min(y, _sheetHeightM - 0.012));
                }
                // "" activates the sheet itself, so x and y are sheet coordinates in metres.
                _drawDoc.ActivateView(""); // sheet space, not inside a view
                var inserted = _drawModel.InsertNote(text);
                // The null-conditional chain leaves a note unpositioned, rather than throwing,
                // when InsertNote returns nothing.
                var ann = (IAnnotation)((INote)inserted)?.GetAnnotation();
                ann?.SetPosition2(x, y, 0);
                PluginLog.WriteLine(string.Format(
                    "[DrawAI] Note '{0}' placed at ({1:F1},{2:F1})mm.", text, x * 1000, y * 1000));
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] PlaceSheetNote failed: " + ex.Message);
            }
        }

        /// <summary>The value a placed dimension actually carries, in millimetres.</summary>
        /// <remarks>Reports 0 when the value cannot be read, which every caller treats as
        /// "could not verify" and leaves the dimension in place.</remarks>
        private double DimensionValueMm(IDisplayDimension dispDim)
        {
            try
            {
                IDimension dim = dispDim.GetDimension2(0);
                // 0 is the shared "unreadable" result; AddVerifiedDimensionDirectional keeps a
                // dimension that reads 0 instead of deleting it.
                if (dim == null) return 0;
                return DimensionSystemValue(dim, false);
            }
            catch { return 0; }
        }

        /// <summary>System value of an IDimension in millimetres, or in degrees for an angular one.</summary>
        /// <remarks>GetSystemValue3 returns the value in metres for lengths and radians for angles.</remarks>
        private static double DimensionSystemValue(IDimension dim, bool degrees)
        {
            if (dim == null) return 0;
            try
            {
                object vals = dim.GetSystemValue3((int)swInConfigurationOpts_e.swThisConfiguration, null);
                double? v = vals as double?;
                // GetSystemValue3 may hand back a per-configuration array rather than a single
                // double; only the first entry is used.
                if (!v.HasValue && vals is double[] arr && arr.Length > 0) v = arr[0];
                if (v.HasValue)
                {
                    double m = Math.Abs(v.Value);
                    // Radians to degrees: π/2 gives 90. The sign was already dropped, so both
                    // lengths and angles are reported as magnitudes.
                    if (degrees) return m * 180.0 / Math.PI;
                    // Below one the value is taken as metres.
                    if (m < 1.0) return m * 1000.0;
                    // Otherwise decide between metres and millimetres against the dimension's own value.
                    try
                    {
                        double outVal = Math.Abs(dim.Value);
                        if (outVal > 0)
                        {
                            // The tolerance is relative above 100 mm and never below 0.01 mm. For
                            // a system value of 1.2 and a Value of 1200, 1200 is within 0.12 of
                            // 1.2 × 1000, so 1200 mm is returned. If Value is 1.2, it matches m
                            // itself, so 1.2 is returned.
                            if (Math.Abs(outVal - m * 1000.0) <= Math.Max(0.01, outVal * 1e-4)) return m * 1000.0;
                            if (Math.Abs(outVal - m) <= Math.Max(0.01, outVal * 1e-4)) return m;
                            // When neither reading of m agrees with Value, Value is reported as it
                            // stands.
                            return outVal;
                        }
                    }
                    catch { }
                    return m * 1000.0;
                }
            }
            catch { }
            // Reached when the system value is missing or throws. A failure here yields 0, which
            // callers read as "could not verify".
            try { return Math.Abs(dim.Value); } catch { return 0; }
        }

        /// <summary>Delete a display dimension and pull its value off the sheet. Used when a placement
        /// verification finds SolidWorks built a different value than the plan stated.</summary>
        private void DeleteDisplayDimension(IDisplayDimension dispDim)
        {
            try
            {
                var ann = (IAnnotation)dispDim.GetAnnotation();
                if (ann == null) return;
                // Select3 with append false replaces the selection, so DeleteSelection2 removes
                // only this annotation.
                ann.Select3(false, null);
                _drawModel.Extension.DeleteSelection2((int)swDeleteSelectionOptions_e.swDelete_Absorbed);
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("DeleteDisplayDimension failed: " + ex.Message);
            }
        }

        /// <summary>Insert a dimension already selected by the caller (exactly two entities), verify the
        /// value SolidWorks actually built against the value the plan stated, and delete it if they differ.</summary>
        /// <remarks>The dimension is placed, re-measured, and if the two differ by more than the tolerance it is
        /// deleted rather than left on the drawing as a false statement.</remarks>
        private IDisplayDimension AddVerifiedDimension(
            double x, double y, double plannedMm, double tolMm, string label, out double measuredMm)
        {
            return AddVerifiedDimensionDirectional(x, y, plannedMm, tolMm, label, 0, out measuredMm);
        }

        /// <summary>directional: 0 = inferred (SmartDimension), 1 = horizontal, 2 = vertical.</summary>
        private IDisplayDimension AddVerifiedDimensionDirectional(
            double x, double y, double plannedMm, double tolMm, string label, int directional, out double measuredMm)
        {
            // Set before the try so every early return reports 0.
            measuredMm = 0;
            IDisplayDimension dispDim;
            try
            {
                switch (directional)
                {
                    case 1:
                        dispDim = _drawModel.IAddHorizontalDimension2(x, y, 0);
                        break;
                    case 2:
                        dispDim = _drawModel.IAddVerticalDimension2(x, y, 0);
                        break;
                    default:
                        dispDim = (IDisplayDimension)_drawModel.AddDimension2(x, y, 0);
                        break;
                }
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine(label + ": dimension API threw (" + ex.Message + ").");
                return null;
            }
            // measuredMm is still 0 here, which is what marks this as an insert failure to the
            // caller.
            if (dispDim == null) return null; // caller's fallback (placeholder/anchor) handles it

            measuredMm = DimensionValueMm(dispDim);
            // A dimension whose true value reads back as 0 also lands here and is kept unverified.
            if (measuredMm <= 0)
            {
                // Selection was valid enough to place something, but the value could not be read back.
                // Keep it rather than pretending to have deleted a contradicted dimension.
                PluginLog.WriteLine(label + ": placed, but the value could not be read back — kept UNVERIFIED " +
                    string.Format("(planned {0:F2}mm).", plannedMm));
                return dispDim;
            }
            // The tolerance is inclusive: planned 25.00 with tolerance 0.5 accepts 24.50 to 25.50.
            if (Math.Abs(measuredMm - plannedMm) <= tolMm)
                return dispDim;

            // measuredMm keeps the mismatched reading after deletion. Callers use measured > 0
            // with a null result to tell a value mismatch from a failed insert, where measuredMm
            // stays 0.
            DeleteDisplayDimension(dispDim);
            PluginLog.WriteLine(label + ": SolidWorks built " + string.Format("{0:F2}mm", measuredMm) +
                " where the plan states " + string.Format("{0:F2}mm ", plannedMm) +
                "(tolerance " + string.Format("{0:F2}mm{1}", tolMm,
                    directional == 2 ? ", vertical" : directional == 1 ? ", horizontal" : "") +
                ") — deleted rather than shipped.");
            return null;
        }

        /// <summary>Direction in which the first item of a two-item selection should go so the dimension
        /// measures the pair's sheet-space component that matches the planned value.</summary>
        /// <remarks>0 = not determined, 1 = first->second is horizontal, 2 = first->second is vertical.
        /// Returns 0 when neither sheet-space component matches the planned value, and
        /// when either point cannot be projected.</remarks>
        private int SheetDirectionOfPair(IView view, HolePointRef a, HolePointRef b, double plannedMm)
        {
            try
            {
                var pa = ModelPointToSheet(view, new[] { a.X, a.Y, a.Z });
                var pb = ModelPointToSheet(view, new[] { b.X, b.Y, b.Z });
                // A point that cannot be projected gives 0, leaving the caller on an inferred
                // dimension.
                if (pa == null || pb == null) return 0;

                double dh = Math.Abs(pb[0] - pa[0]) * 1000.0;
                double dv = Math.Abs(pb[1] - pa[1]) * 1000.0;
                // Normalise by the view scale so the sheet distances compare with the planned model value.
                double scale = ViewScale(view);
                // A sheet gap of 0.025 m is 25 mm on paper. At view scale 0.5 that is 50 mm of
                // model, which is what plannedMm is stated in.
                if (scale > 1e-9) { dh /= scale; dv /= scale; }

                // A fixed 0.5 mm window, the same tolerance the hole-location dimensions use.
                double tol = 0.5;
                bool hMatch = Math.Abs(dh - plannedMm) <= tol;
                bool vMatch = Math.Abs(dv - plannedMm) <= tol;
                if (hMatch && !vMatch) return 1;
                if (vMatch && !hMatch) return 2;
                // When both components match, as on a diagonal pair at 45°, the larger component
                // wins, and horizontal wins a tie.
                if (hMatch && vMatch) return dh >= dv ? 1 : 2;
                return 0;
            }
            catch { return 0; }
        }

        /// <summary>Place a hole-location dimension: the distance between one hole's centre
        /// and a straight reference edge of the part.</summary>
        /// <remarks>The reference is a view EDGE, not a second hole. The value comes from the plan. If the hole
        /// or the reference edge cannot be found nothing is placed and the reason is recorded.</remarks>
        private void PlaceHoleLocationDimension(DimensionPlan dimPlan, IView view)
        {
            try
            {
                // A zero or negative planned value cannot locate a reference edge, so it is
                // rejected before any selection is made.
                if (dimPlan.PointA == null || !dimPlan.Value.HasValue || dimPlan.Value.Value <= 0)
                {
                    NoteDropReason("hole-location dimension carried no point anchor or no positive value, " +
                        "so neither the hole nor the reference edge could be identified");
                    PluginLog.WriteLine("HoleLocation " + dimPlan.Id + ": missing anchor/value, skipping.");
                    return;
                }

                // A missing axis defaults to X. Any axis other than "x" or "y" is treated as Z.
                string axis = (dimPlan.Axis ?? "x").ToLowerInvariant();
                double refCoord = axis == "x" ? dimPlan.PointA.X : (axis == "y" ? dimPlan.PointA.Y : dimPlan.PointA.Z);

                _drawDoc.ActivateView(view.Name);
                // Clears stale picks so only the hole and edge chosen below feed AddDimension2.
                _drawModel.ClearSelection2(true);

                // Pick the hole as an anchor (not an arbitrary pair): the edge is selected only after the hole's
                // circle is confirmed, so a missing hole can't waste the reference pick.
                if (!SelectCircularEdgeByPointRef(view, dimPlan.PointA, false))
                {
                    NoteDropReason("hole not found in view '" + SafeViewName(view) + "': no visible " +
                        string.Format("circular edge of ⌀{0:F2}mm within 25mm ", dimPlan.PointA.Diameter) +
                        string.Format("of model point ({0:F1},{1:F1},", dimPlan.PointA.X, dimPlan.PointA.Y) +
                        string.Format("{0:F1}). This view probably does not project the ", dimPlan.PointA.Z) +
                        "holes as circles.");
                    PluginLog.WriteLine("HoleLocation " + dimPlan.Id + ": hole edge not found, skipping.");
                    return;
                }
                // The final true appends the edge to the hole's selection, giving the two-entity
                // selection AddVerifiedDimension expects.
                if (!SelectEdgeAtDistanceFromCoord(view, axis, refCoord, dimPlan.Value.Value, true))
                {
                    NoteDropReason("hole circle resolved but no reference edge did, in view '" + SafeViewName(view) + "': " +
                        "looked for a straight edge perpendicular to " + axis.ToUpperInvariant() + " sitting " +
                        string.Format("{0:F2}mm ", dimPlan.Value.Value) +
                        string.Format("(+/-0.5mm) from {0}={1:F2}mm and ", axis.ToUpperInvariant(), refCoord) +
                        "found none. Either the datum edge is not visible in this view, or the " + axis.ToUpperInvariant() +
                        " axis has no extent here.");
                    PluginLog.WriteLine("HoleLocation " + dimPlan.Id + ": reference edge not found, skipping.");
                    // Drops the lone hole pick so it cannot leak into the next placement.
                    _drawModel.ClearSelection2(true);
                    return;
                }

                double x, y;
                ComputeDimensionPosition(view, dimPlan, out x, out y);

                // 0.5 mm matches the ±0.5 mm search window reported when the reference edge is not
                // found.
                IDisplayDimension dispDim = AddVerifiedDimension(x, y, dimPlan.Value.Value, 0.5,
                    "HoleLocation " + dimPlan.Id, out double measured);
                if (dispDim != null)
                {
                    ApplyDimensionPresentation(dispDim, dimPlan);
                    PluginLog.WriteLine("HoleLocation " + dimPlan.Id + ": placed edge-to-hole dim " +
                        $"(value={dimPlan.Value}, measured={measured:F2}, axis={axis})");
                }
                else
                {
                    // measured > 0 with no dimension means it was built and deleted for a
                    // mismatch. 0 means it was never built.
                    NoteDropReason(measured > 0
                        ? "hole and reference edge were both selected in view '" + SafeViewName(view) + "' " +
                          string.Format("but the dimension read {0:F2}mm, not the planned ", measured) +
                          string.Format("{0:F2}mm — deleted rather than shipped", dimPlan.Value.Value)
                        : "hole and reference edge were both selected in view '" + SafeViewName(view) + "' but AddDimension2 returned null");
                    PluginLog.WriteLine("HoleLocation " + dimPlan.Id + ": not placed (" +
                        (measured > 0 ? "value mismatch" : "AddDimension2 null") + ").");
                }
            }
            catch (Exception ex)
            {
                NoteDropReason("PlaceHoleLocationDimension threw: " + ex.Message);
                PluginLog.WriteLine("PlaceHoleLocationDimension " + dimPlan.Id + " failed: " + ex.Message);
            }
        }

        /// <summary>Place an ordinate run: the zero hole plus every further hole in one selection, so the whole
        /// set shares one baseline.</summary>
        /// <remarks>Select the zero hole's circle, append each further hole, then
        /// IDrawingDoc.AddOrdinateDimension2(type, x, y, 0) at the first arrow's position. New dimensions are
        /// identified by diffing the view's display dimensions, not by assuming which one was created.</remarks>
        private void PlaceOrdinateRun(DimensionPlan dimPlan, IView view)
        {
            const int ordHorizontal = 3, ordVertical = 2, ordNoError = 0;
            try
            {
                if (dimPlan.PointA == null || dimPlan.OrdinatePoints == null || dimPlan.OrdinatePoints.Count == 0)
                {
                    NoteDropReason("ordinate run carried no zero hole or no further holes");
                    PluginLog.WriteLine("OrdinateRun " + dimPlan.Id + ": missing anchors, skipping.");
                    return;
                }

                _drawDoc.ActivateView(view.Name);
                _drawModel.ClearSelection2(true);

                // Which dimensions the view already owns, so the set this run adds can be identified by diff.
                var before = OrdinateDimensionsInView(view);

                // Zero arrow: the zero hole's circle.
                if (!SelectCircularEdgeByPointRef(view, dimPlan.PointA, false))
                {
                    NoteDropReason("ordinate zero hole " + string.Format("⌀{0:F2} at ", dimPlan.PointA.Diameter) +
                        string.Format("({0:F1},{1:F1},{2:F1}) not visible in ", dimPlan.PointA.X, dimPlan.PointA.Y, dimPlan.PointA.Z) +
                        "'" + SafeViewName(view) + "'");
                    PluginLog.WriteLine("OrdinateRun " + dimPlan.Id + ": zero hole edge not found, skipping.");
                    return;
                }

                // Every further hole, appended to the same selection list.
                int further = 0;
                foreach (var pt in dimPlan.OrdinatePoints)
                {
                    // Null entries and holes that cannot be found are skipped, not fatal. The run
                    // goes ahead with whatever subset was selected.
                    if (pt == null) continue;
                    if (SelectCircularEdgeByPointRef(view, pt, true)) further++;
                }
                if (further == 0)
                {
                    // The zero hole is still selected and must not carry into the next placement.
                    _drawModel.ClearSelection2(true);
                    NoteDropReason("ordinate run: none of the " + dimPlan.OrdinatePoints.Count +
                        " further holes was visible in '" + SafeViewName(view) + "'");
                    PluginLog.WriteLine("OrdinateRun " + dimPlan.Id + ": no further hole edges found, skipping.");
                    return;
                }

                // Direction from the last hole: if its offset on sheet is mostly horizontal the run is a
                // horizontal (baseline along X) set and the arrows go above/below; otherwise vertical.
                var last = dimPlan.OrdinatePoints[dimPlan.OrdinatePoints.Count - 1];
                var pZero = ModelPointToSheet(view, new[] { dimPlan.PointA.X, dimPlan.PointA.Y, dimPlan.PointA.Z });
                var pLast = ModelPointToSheet(view, new[] { last.X, last.Y, last.Z });
                bool horizontal;
                if (pZero != null && pLast != null)
                {
                    double dh = Math.Abs(pLast[0] - pZero[0]), dv = Math.Abs(pLast[1] - pZero[1]);
                    // A tie goes to horizontal, as in SheetDirectionOfPair.
                    horizontal = dh >= dv;
                }
                else
                {
                    // Used only when either point cannot be projected. Then the plan's placement
                    // alone decides: "above" or "below" means horizontal.
                    horizontal = dimPlan.Placement == "below" || dimPlan.Placement == "above";
                }
                int type = horizontal ? ordHorizontal : ordVertical;

                // Arrow position: just past the outline end. The plan's
                // "below"/"above"/"left"/"right" choice decides which end.
                double[] outline = (double[])view.GetOutline();
                double[] viewPos = (double[])view.Position;
                // Without a usable outline, the arrow position falls back to the view's own
                // position.
                double ax = viewPos[0], ay = viewPos[1];
                if (outline != null && outline.Length >= 4)
                {
                    const double dropM = 0.012;
                    if (horizontal)
                    {
                        ax = pZero != null ? pZero[0] : viewPos[0];
                        // Outline indices 1 and 3 are the view's bottom and top. The arrow sits 12
                        // mm past the chosen end, and anything other than "above" goes below.
                        ay = dimPlan.Placement == "above" ? outline[3] + dropM : outline[1] - dropM;
                    }
                    else
                    {
                        ay = pZero != null ? pZero[1] : viewPos[1];
                        // Indices 0 and 2 are left and right. Anything other than "right" goes
                        // left.
                        ax = dimPlan.Placement == "right" ? outline[2] + dropM : outline[0] - dropM;
                    }
                }
                if (_sheetWidthM > 0 && _sheetHeightM > 0)
                {
                    ax = Math.Max(0.012, Math.Min(ax, _sheetWidthM - 0.012));
                    ay = Math.Max(0.012, Math.Min(ay, _sheetHeightM - 0.012));
                }

                int status = _drawDoc.AddOrdinateDimension2(type, ax, ay, 0);
                // Pick mode is restored before the selection is cleared. A failure here is ignored
                // because the run has already been placed.
                try { _drawModel.SetPickMode(); } catch { }
                _drawModel.ClearSelection2(true);
                // Only status 0 counts as success. The enum cast names the error in the log.
                if (status != ordNoError)
                {
                    NoteDropReason("AddOrdinateDimension2 returned " + status +
                        " (" + (swCreateOrdDimError_e)status + ") for the " +
                        (horizontal ? "horizontal" : "vertical") + " run in '" + SafeViewName(view) + "'");
                    PluginLog.WriteLine("OrdinateRun " + dimPlan.Id + ": AddOrdinateDimension2 status " + status + ".");
                    return;
                }

                // Diff to find what this run created, and verify every planned value is among it.
                var after = OrdinateDimensionsInView(view);
                var beforeNames = new HashSet<string>(before.Select(b => b.Item1));
                var added = after.Where(d => !beforeNames.Contains(d.Item1)).Select(d => d.Item2).ToList();
                // Planned values are compared as magnitudes because DimensionValueMm reports
                // magnitudes.
                var expected = (dimPlan.OrdinateValues ?? new List<double>()).Select(Math.Abs).ToList();
                var measured = new List<double>();
                foreach (var ad in added)
                {
                    double m = DimensionValueMm(ad);
                    // Anything at or below 0.05 mm is dropped, which removes the zero arrow and
                    // any reading that came back as 0.
                    if (m > 0.05) measured.Add(m);
                }
                var missing = expected.Where(e => !measured.Any(m => Math.Abs(m - e) <= 0.5)).ToList();
                var extra = measured.Where(m => !expected.Any(e => Math.Abs(m - e) <= 0.5)).ToList();

                // The set is deleted if any built value is unplanned, or if something was read but
                // no planned value matched. Expected [20, 40] with measured [20.1, 40] is kept.
                // Measured [20, 35] is deleted because 35 is extra. If nothing could be read back,
                // the set is kept and every planned value goes to review.
                if (extra.Count > 0 || (measured.Count > 0 && missing.Count == expected.Count))
                {
                    // The run built values the plan does not state: remove it rather than ship a table that
                    // contradicts the model.
                    foreach (var ad in added) DeleteDisplayDimension(ad);
                    NoteDropReason("ordinate run built values [" + string.Join(", ", measured.Select(m => m.ToString("F2"))) +
                        "] where the plan states [" + string.Join(", ", expected.Select(e => e.ToString("F2"))) + "] — deleted");
                    PluginLog.WriteLine("OrdinateRun " + dimPlan.Id + ": value mismatch after placement; set deleted.");
                    return;
                }

                // A presentation failure on one dimension leaves the rest of the run styled and in
                // place.
                foreach (var ad in added)
                {
                    try { ApplyDimensionPresentation(ad, dimPlan); } catch { }
                }
                PluginLog.WriteLine("OrdinateRun " + dimPlan.Id + ": placed " +
                    (horizontal ? "horizontal" : "vertical") + " ordinate set in " +
                    string.Format("'{0}' — 0 at ⌀{1:F2} plus ", SafeViewName(view), dimPlan.PointA.Diameter) +
                    "[" + string.Join(", ", measured.Select(m => m.ToString("F2"))) + "]" +
                    (missing.Count > 0 ? string.Format("; {0} planned value(s) not found among the built set", missing.Count) : ""));
                if (missing.Count > 0)
                {
                    // Unlike FlagDatumOffsetForReview, no duplicate check is made. Confidence 0.4
                    // marks a run that was placed but is incomplete.
                    NeedsHumanReview.Add(new UncertainItem
                    {
                        ItemType = "dimension",
                        ItemId = dimPlan.Id,
                        Reason = "Ordinate run in '" + SafeViewName(view) + "' is missing planned value(s) [" +
                            string.Join(", ", missing.Select(u => u.ToString("F2"))) + "].",
                        Confidence = 0.4
                    });
                }
            }
            catch (Exception ex)
            {
                NoteDropReason("PlaceOrdinateRun threw: " + ex.Message);
                PluginLog.WriteLine("PlaceOrdinateRun " + dimPlan.Id + " failed: " + ex.Message);
            }
        }

        /// <summary>The view's ordinate display dimensions as (name, dimension) pairs.</summary>
        private List<Tuple<string, IDisplayDimension>> OrdinateDimensionsInView(IView view)
        {
            var res = new List<Tuple<string, IDisplayDimension>>();
            try
            {
                var dd = view.GetFirstDisplayDimension5() as IDisplayDimension;
                int guard = 0;
                // Caps the walk at 2000 dimensions so a GetNext5 chain that never ends cannot hang
                // placement.
                while (dd != null && guard++ < 2000)
                {
                    try
                    {
                        int t = dd.Type2;
                        if (t == (int)swDimensionType_e.swHorOrdinateDimension ||
                            t == (int)swDimensionType_e.swVertOrdinateDimension ||
                            t == (int)swDimensionType_e.swOrdinateDimension)
                        {
                            string nm = "";
                            try { nm = ((IAnnotation)dd.GetAnnotation())?.GetName() ?? ""; } catch { }
                            // Unnamed annotations get a name from their position in this list, so
                            // the before/after diff still has a key for them.
                            if (string.IsNullOrEmpty(nm)) nm = "ord#" + res.Count;
                            res.Add(Tuple.Create(nm, dd));
                        }
                    }
                    catch { }
                    // Advancing sits outside the inner try, so a dimension whose type cannot be
                    // read is skipped, not allowed to end the walk.
                    dd = dd.GetNext5() as IDisplayDimension;
                }
            }
            catch { }
            return res;
        }

        private void PlaceAnnotation(AnnotationPlan annPlan)
        {
            // An annotation whose view was never created is dropped silently. An unknown type also
            // does nothing.
            if (!_createdViews.ContainsKey(annPlan.ViewId)) return;
            var view = _createdViews[annPlan.ViewId];
            // Preferences are reloaded for every annotation, so a change to IncludeHoleTable takes
            // effect on the next one.
            var prefs = PluginConfig.Load().Preferences;
            switch (annPlan.Type)
            {
                case "centerline": PlaceCenterline(annPlan, view); break;
                case "center_mark": PlaceCenterMark(annPlan, view); break;
                case "surface_finish": PlaceSurfaceFinish(annPlan, view); break;
                case "datum": PlaceDatum(annPlan, view); break;
                case "gtol":
                case "geometric_tolerance": PlaceGeometricTolerance(annPlan, view); break;
                case "hole_table":
                    if (prefs.IncludeHoleTable)
                        PlaceHoleTable(annPlan, view);
                    else
                        PluginLog.WriteLine("[DrawAI] Hole table disabled by user preference, skipping");
                    break;
                case "weldment_bom_table": PlaceWeldmentCutListTable(annPlan, view); break;
                case "balloon": PlaceCutListBalloon(annPlan, view); break;
            }
        }

        /// <summary>Inserts SolidWorks' native weldment cut list table (IView.InsertWeldmentTable)
        /// rather than the backend's own rows. SolidWorks populates this table from the
        /// model's own cut-list properties.</summary>
        private void PlaceWeldmentCutListTable(AnnotationPlan annPlan, IView view)
        {
            try
            {
                _drawDoc.ActivateView(view.Name);
                _drawModel.ClearSelection2(true);

                // Plan positions are in millimetres, and zero or negative means unset. The
                // defaults of 15 and 90 become 0.015 m and 0.090 m.
                double px = (annPlan.PositionX > 0 ? annPlan.PositionX : 15) / 1000.0;
                double py = (annPlan.PositionY > 0 ? annPlan.PositionY : 90) / 1000.0;

                var prefs = PluginConfig.Load().Preferences;
                // With no preferences or no template set, an empty template name is passed.
                string template = prefs?.WeldmentBomTemplate ?? "";

                object table = null;
                try
                {
                    table = view.InsertWeldmentTable(
                        false,
                        px, py,
                        1,              // top-left anchor
                        "",
                        template);
                }
                catch (Exception ex)
                {
                    PluginLog.WriteLine("[DrawAI] InsertWeldmentTable failed on '" + view.Name + "': " + ex.Message);
                    return;
                }

                // The log names the likely causes. The table count is not treated as an error
                // beyond that.
                if (table == null)
                {
                    PluginLog.WriteLine("[DrawAI] InsertWeldmentTable returned null on '" + view.Name +
                                        "' — the model may not have a cut list, or every cut-list item is suppressed.");
                    return;
                }

                PluginLog.WriteLine("[DrawAI] Weldment cut-list table inserted on '" + view.Name +
                                    "' (" + (annPlan.Rows?.Count ?? 0) + " item(s) expected from the backend's " +
                                    "own extraction — SolidWorks populates the actual rows from the model's " +
                                    "live cut-list properties, which is the source of truth).");
                // Columns are shaped only after a successful insert. The row count logged above is
                // the backend's expectation, not what SolidWorks filled in.
                ShapeCutListColumns(table, annPlan, view.Name);
                // Returns to sheet space on the success path only. Early returns leave the view
                // active.
                _drawDoc.ActivateView("");
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] PlaceWeldmentCutListTable failed: " + ex.Message);
            }
        }
    }
}
