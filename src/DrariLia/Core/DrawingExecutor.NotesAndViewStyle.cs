/*
 * Turns note plans into drawing notes or title block custom properties, and applies a
 * configuration and a display style to each view. Each view change is read back from SolidWorks,
 * and an UncertainItem is added to NeedsHumanReview when the readback disagrees. Sheet size keys
 * resolve through lookup tables to millimetre dimensions and paper size enums, and orientation
 * keys resolve to named view names. Several methods catch and log failures through PluginLog
 * rather than throw. The nested classes carry selectable view edges and dimension annotation data.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using DrariLia.Models;
using DrariLia.Services;

namespace DrariLia.Core
{
    public partial class DrawingExecutor
    {
        /// <summary>
        /// Title block plans go to PopulateTitleBlockField instead. Other plans insert a note, move
        /// its annotation to the plan position and, when FontHeight is positive, rewrite the
        /// character height of the note's first text format.
        /// </summary>
        private void PlaceNote(NotePlan notePlan)
        {
            // Title block fields are written as custom properties instead of being
            // inserted as free-standing notes on top of the border.
            if (notePlan.IsTitleBlock)
            {
                PopulateTitleBlockField(notePlan);
                return;
            }
            // Plan coordinates are divided by 1000 because the SolidWorks API works in metres, so
            // a PositionX of 150 becomes 0.15.
            double x = notePlan.PositionX / 1000.0;
            double y = notePlan.PositionY / 1000.0;
            // Text passes through ToSolidWorksNoteText before insertion. When InsertNote returns
            // null there is nothing to position, and the method simply ends.
            INote note = (INote)_drawModel.InsertNote(ToSolidWorksNoteText(notePlan.Text));
            if (note != null)
            {
                IAnnotation noteAnn = (IAnnotation)note.GetAnnotation();
                if (noteAnn != null)
                {
                    noteAnn.SetPosition2(x, y, 0);
                }
                if (notePlan.FontHeight > 0)
                {
                    // The null-conditional covers a missing annotation: font then stays null and
                    // nothing is changed. Index 0 selects the note's first text format.
                    ITextFormat font = (ITextFormat)noteAnn?.GetTextFormat(0);
                    if (font != null)
                    {
                        // The same millimetre-to-metre scaling applies here, so a FontHeight of
                        // 3.5 becomes 0.0035.
                        font.CharHeight = notePlan.FontHeight / 1000.0;
                        noteAnn.SetTextFormat(0, false, font);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the plan's text as a custom property named by TitleBlockField on the drawing, and
        /// also on the source model when one is set. An empty field or empty text does nothing, and
        /// any exception is logged and not rethrown.
        /// </summary>
        private void PopulateTitleBlockField(NotePlan notePlan)
        {
            try
            {
                string field = notePlan.TitleBlockField ?? "";
                string value = notePlan.Text ?? "";
                if (string.IsNullOrEmpty(field) || string.IsNullOrEmpty(value)) return;

                // Drawing-level custom property
                ICustomPropertyManager drwMgr = (ICustomPropertyManager)_drawModel.Extension.get_CustomPropertyManager("");
                if (drwMgr != null)
                {
                    // Add3 with OnlyIfNew leaves an existing property untouched, so Set2 follows
                    // to overwrite its value; together the two calls create or update the
                    // property.
                    drwMgr.Add3(field, (int)swCustomInfoType_e.swCustomInfoText, value, (int)swCustomPropertyAddOption_e.swCustomPropertyOnlyIfNew);
                    drwMgr.Set2(field, value);
                }

                // Also push it on the source model so the title block ties back to it.
                if (_sourceModel != null)
                {
                    ICustomPropertyManager modMgr = (ICustomPropertyManager)_sourceModel.Extension.get_CustomPropertyManager("");
                    if (modMgr != null)
                    {
                        modMgr.Add3(field, (int)swCustomInfoType_e.swCustomInfoText, value, (int)swCustomPropertyAddOption_e.swCustomPropertyOnlyIfNew);
                        modMgr.Set2(field, value);
                    }
                }

                PluginLog.WriteLine($"[DrawAI] Title block field '{field}' set to '{value}'");
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine($"[DrawAI] PopulateTitleBlockField failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Switches the view to the plan's configuration, rebuilds, then reads the configuration
        /// back to verify it. Nothing happens for a null view or plan, a blank Configuration, or a
        /// view that already references the wanted name.
        /// </summary>
        private void ApplyViewConfiguration(IView view, ViewPlan viewPlan)
        {
            if (view == null || viewPlan == null || string.IsNullOrWhiteSpace(viewPlan.Configuration))
            {
                return;
            }
            try
            {
                string before = "";
                // The read is wrapped on its own so that a throwing getter counts as an empty name
                // instead of aborting the method. A null name also becomes empty for the
                // comparison.
                try { before = view.ReferencedConfiguration ?? ""; } catch { }
                if (before == viewPlan.Configuration)
                {
                    return;
                }

                view.ReferencedConfiguration = viewPlan.Configuration;
                _drawModel.EditRebuild3();

                string after = "";
                try { after = view.ReferencedConfiguration ?? ""; } catch { }
                PluginLog.WriteLine($"[DrawAI] View {viewPlan.Id} ('{SafeViewName(view)}', zone {viewPlan.Zone ?? "-"}): " +
                    $"configuration '{before}' -> '{after}' (wanted '{viewPlan.Configuration}').");

                if (after != viewPlan.Configuration)
                {
                    // A view that stayed on the wrong configuration shows the wrong part.
                    // Surface it rather than passing silently.
                    NeedsHumanReview.Add(new UncertainItem
                    {
                        ItemType = "view",
                        ItemId = SafeViewName(view),
                        Reason = $"View should reference configuration '{viewPlan.Configuration}' but SolidWorks kept '{after}'.",
                        Confidence = 0.4
                    });
                }
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine($"[DrawAI] ApplyViewConfiguration failed for {viewPlan.Id}: {ex.Message}");
            }
        }

        /// <summary>
        /// Maps a style name to a display mode number, applies it and reads it back. On a mismatch
        /// it retries once, and it queues a review item if the second readback still differs. A
        /// null or unknown style falls to the default case, which uses the same mode as
        /// hidden_line_removed.
        /// </summary>
        private void SetViewDisplayStyle(IView view, string style)
        {
            int displayMode;

            switch (style)
            {
                case "hidden_line": displayMode = 1; break;
                case "hidden_line_removed": displayMode = 2; break;
                case "shaded": displayMode = 7; break;
                case "wireframe": displayMode = 0; break;
                default: displayMode = 2; break;
            }

            bool setOk = false;
            // A throwing set is logged but not rethrown, so the readback still runs and decides
            // whether a retry is needed. setOk only feeds the log message.
            try { setOk = view.SetDisplayMode3(false, displayMode, false, false); }
            catch (Exception ex) { PluginLog.WriteLine($"[DrawAI] SetDisplayMode3 threw on '{SafeViewName(view)}': {ex.Message}"); }

            // Read back what actually happened.
            try
            {
                // Any exception from the readback or the retry is swallowed by the empty catch
                // below, and no review item is added in that case.
                int actual = view.GetDisplayMode2();
                if (actual != displayMode)
                {
                    PluginLog.WriteLine($"[DrawAI] View '{SafeViewName(view)}': display mode requested {displayMode} " +
                        $"('{style}') but reads back {actual} (SetDisplayMode3 returned {setOk}). " +
                        $"Retrying once with the inherit flag cleared explicitly.");
                    // The retry repeats the identical call. A second mismatch adds a review item
                    // with confidence 0.2.
                    view.SetDisplayMode3(false, displayMode, false, false);
                    actual = view.GetDisplayMode2();
                    if (actual != displayMode)
                    {
                        NeedsHumanReview.Add(new UncertainItem
                        {
                            ItemType = "view",
                            ItemId = SafeViewName(view),
                            Reason = $"Display style '{style}' could not be applied (SolidWorks reports mode {actual}).",
                            Confidence = 0.2
                        });
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// The lookup uses the default case-sensitive comparer, so "Front" or any unknown
        /// orientation falls back to *Front, just as null or empty does.
        /// </summary>
        private string GetViewName(string orientation)
        {
            if (string.IsNullOrEmpty(orientation)) return "*Front";

            if (OrientationToViewName.ContainsKey(orientation))
                return OrientationToViewName[orientation];

            return "*Front";
        }

        /// <summary>
        /// Returns the width in millimetres for a size key, and a new dictionary is built on each
        /// call. Unknown keys get 420. For example, "ANSI_B" gives 431.8 here and 279.4 from
        /// GetSheetHeight, so every size is landscape except A1_PORTRAIT.
        /// </summary>
        private double GetSheetWidth(string size)
        {
            var sizes = new Dictionary<string, double>
            {
                ["A4"] = 297, ["A3"] = 420, ["A2"] = 594, ["A1"] = 841, ["A0"] = 1189,
                ["A1_PORTRAIT"] = 594.5, // ISO A1 portrait: 594.5 × 841.0
                ["ANSI_A"] = 279.4, ["ANSI_B"] = 431.8, ["ANSI_C"] = 558.8, ["ANSI_D"] = 863.6
            };
            return sizes.ContainsKey(size) ? sizes[size] : 420;
        }

        /// <summary>
        /// Height counterpart of GetSheetWidth with the same keys. Unknown keys get 297, so an
        /// unrecognised size falls back to 420 by 297 across both methods.
        /// </summary>
        private double GetSheetHeight(string size)
        {
            var sizes = new Dictionary<string, double>
            {
                ["A4"] = 210, ["A3"] = 297, ["A2"] = 420, ["A1"] = 594, ["A0"] = 841,
                ["A1_PORTRAIT"] = 841.0, // ISO A1 portrait: 594.5 × 841.0
                ["ANSI_A"] = 215.9, ["ANSI_B"] = 279.4, ["ANSI_C"] = 431.8, ["ANSI_D"] = 558.8
            };
            return sizes.ContainsKey(size) ? sizes[size] : 297;
        }

        /// <summary>
        /// Maps size keys to paper enums. A1_PORTRAIT shares A1's enum, so portrait orientation is
        /// carried only by the width and height values above.
        /// </summary>
        private static readonly Dictionary<string, swDwgPaperSizes_e> SheetSizeMap =
            new Dictionary<string, swDwgPaperSizes_e>
            {
                ["A4"] = swDwgPaperSizes_e.swDwgPaperA4size,
                ["A3"] = swDwgPaperSizes_e.swDwgPaperA3size,
                ["A2"] = swDwgPaperSizes_e.swDwgPaperA2size,
                ["A1"] = swDwgPaperSizes_e.swDwgPaperA1size,
                ["A0"] = swDwgPaperSizes_e.swDwgPaperA0size,
                ["A1_PORTRAIT"] = swDwgPaperSizes_e.swDwgPaperA1size,  // Same size, different orientation
                ["ANSI_A"] = swDwgPaperSizes_e.swDwgPaperAsize,
                ["ANSI_B"] = swDwgPaperSizes_e.swDwgPaperBsize,
                ["ANSI_C"] = swDwgPaperSizes_e.swDwgPaperCsize,
                ["ANSI_D"] = swDwgPaperSizes_e.swDwgPaperDsize
            };

        /// <summary>
        /// Both iso_top_right and isometric resolve to *Isometric. Keys are lower case and matched
        /// exactly.
        /// </summary>
        private static readonly Dictionary<string, string> OrientationToViewName =
            new Dictionary<string, string>
            {
                ["front"] = "*Front", ["back"] = "*Back",
                ["top"] = "*Top", ["bottom"] = "*Bottom",
                ["right"] = "*Right", ["left"] = "*Left",
                ["iso_top_right"] = "*Isometric", ["isometric"] = "*Isometric"
            };

        // ---------------------------------------------------------------
        // Dimension helpers
        // ---------------------------------------------------------------

        private sealed class ViewLine
        {
            public double[] P1;
            public double[] P2;
            // The underlying SolidWorks entity (drawing Edge or SilhouetteEdge) so it can
            // be selected directly when a dimension reference needs to be built.
            public object Entity;
            // Silhouette edges are selected through ISilhouetteEdge rather than IEntity.
            public bool IsSilhouette;

            /// <summary>
            /// Selects the edge, adding to the current selection when append is true. A failed cast
            /// or an API exception returns false instead of throwing.
            /// </summary>
            public bool Select(bool append)
            {
                try
                {
                    if (IsSilhouette)
                        return ((ISilhouetteEdge)Entity).Select2(append, null);
                    return ((IEntity)Entity).Select4(append, null);
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Plain data holder for one dimension annotation, with its view name and id, value,
        /// category and orientation strings, and two flags; it has no behaviour of its own.
        /// </summary>
        private class DimRecord
        {
            public IAnnotation Ann;
            public string ViewName;
            public string ViewId;
            public double ValueMm;
            public string Category;
            public string Orientation;
            public bool IsPlanDim;
            public bool RawGeneric;
        }

        /// <summary>
        /// Pairs an annotation with a position array and a span value; like DimRecord, it only
        /// holds data.
        /// </summary>
        private sealed class DimEntry
        {
            public IAnnotation Annotation;
            public double[] Position;
            public double Span;
        }
    }
}
