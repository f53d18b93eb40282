/*
 * Turns verb requests into SolidWorks sketch edits and single features. Composite sketch entities
 * (hole circles, turned profiles, polylines) are expanded into plain circles, points and lines
 * before drawing. The relation and dimension verbs find a finished sketch by tracked id or tree
 * name, reopen it, select named entities, apply the change, close the sketch and report its
 * constrained state. The extrude and cut verbs check their arguments and build one FeaturePlan,
 * which RunFeature wraps in a graph with its referenced sketches, applies as a labelled step,
 * undoes on failure and reports. RunFeature refuses to run while a buffered sketch is open, so
 * sketch.end must come first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace DrariLia.Copilot
{
    public partial class CadCommandExecutor
    {
        // ------------------------------------------------------------------
        // Composite sketch entities -> real SketchEntityPlans.
        //
        // polyline/outline are drawn as line segments, pcd as a circle of holes
        // (or points), and turned_profile as the closed half-profile of a stepped
        // turned part: od_steps [[x1, x2, d], ...] give the outer diameter along
        // the axis, bore_steps [[x1, x2, d], ...] the stepped bore inside it.
        // ------------------------------------------------------------------
        private static List<SketchEntityPlan> ExpandCompositeEntities(List<SketchEntityPlan> entities)
        {
            var expanded = new List<SketchEntityPlan>();
            foreach (var e in entities)
            {
                // Matching ignores case and surrounding whitespace; a null Type becomes empty and
                // falls through to the pass-through at the end.
                var kind = (e.Type ?? "").Trim().ToLowerInvariant();
                if (kind == "polyline" || kind == "outline" || kind == "polygon_points")
                {
                    // Polyline-like kinds are handed whole to ExpandPolyline, whose entities
                    // replace the composite one.
                    expanded.AddRange(ExpandPolyline(e));
                    continue;
                }
                if (kind == "pcd")
                {
                    // A missing count or diameter defaults to 0 and so fails the check below.
                    int n = e.Count ?? 0;
                    double pcd = e.Diameter ?? 0;
                    if (n < 1 || pcd <= 0)
                        throw new BridgeCommandException("bad_request", "pcd needs count >= 1 and a positive pitch diameter.");
                    double a0 = e.StartAngle ?? 0;
                    for (int i = 0; i < n; i++)
                    {
                        // Holes are spaced evenly from StartAngle in degrees, then converted to
                        // radians: for count 4 and start 0 the angles are 0, 90, 180 and 270
                        // degrees.
                        double ang = (a0 + i * 360.0 / n) * Math.PI / 180.0;
                        // Each hole sits at the pitch radius pcd/2 from the centre, which defaults
                        // to the origin; with pcd 100 and angle 90 degrees a hole lands at (Cx, Cy
                        // + 50).
                        double x = e.Cx.GetValueOrDefault() + (pcd / 2.0) * Math.Cos(ang);
                        double y = e.Cy.GetValueOrDefault() + (pcd / 2.0) * Math.Sin(ang);
                        // A positive HoleDiameter gives circles of that size; otherwise only
                        // sketch points are placed at the hole positions.
                        expanded.Add(e.HoleDiameter > 0
                            ? new SketchEntityPlan { Type = "circle", Cx = x, Cy = y, Diameter = e.HoleDiameter }
                            : new SketchEntityPlan { Type = "point", Cx = x, Cy = y });
                    }
                    continue;
                }
                if (kind == "turned_profile")
                {
                    // od_steps [[x1,x2,d],...] is the outer diameter stepping along the
                    // axis. Every step is kept, in order; the steps may not leave a gap.
                    var od = (e.OdSteps ?? new List<List<double>>())
                        .Where(s => s != null && s.Count >= 3)
                        .Select(s => (x1: s[0], x2: s[1], d: s[2]))
                        .OrderBy(s => s.x1)
                        .ToList();
                    // Entries with fewer than three numbers were dropped above, so a list holding
                    // only short entries also ends here.
                    if (od.Count == 0)
                        throw new BridgeCommandException("bad_request", "turned_profile needs od_steps: [[x_start, x_end, outer_diameter], ...].");
                    // Steps are compared in start order: a step may overlap or touch the previous
                    // one within Eps, but starting past its end is rejected; e.g. [0,10] then
                    // [12,20] fails with a gap at 10..12.
                    for (int i = 1; i < od.Count; i++)
                        if (od[i].x1 > od[i - 1].x2 + Eps)
                            throw new BridgeCommandException("bad_request", "od_steps leave a gap at x = " + od[i - 1].x2 + ".." + od[i].x1 + ".");
                    // bore_steps [[x1,x2,d],...] must lie inside the part length and
                    // inside the outer diameter wherever they overlap it.
                    var bore = (e.BoreSteps ?? new List<List<double>>())
                        .Where(s => s != null && s.Count >= 3)
                        .Select(s => (x1: s[0], x2: s[1], d: s[2]))
                        .OrderBy(s => s.x1)
                        .ToList();
                    // The part runs from the first step's start to the end of the last step in
                    // start order.
                    double xs = od[0].x1;
                    double xe = od[od.Count - 1].x2;
                    foreach (var b in bore)
                    {
                        // Each bore step must lie within xs..xe, allowing Eps of tolerance at both
                        // ends.
                        if (b.x1 < xs - Eps || b.x2 > xe + Eps)
                            throw new BridgeCommandException("bad_request", "bore step x = " + b.x1 + ".." + b.x2 + " lies outside the part length " + xs + ".." + xe + ".");
                        // Overlap counts only when the ranges share more than Eps of length, so a
                        // bore ending exactly where a narrower OD step starts is accepted.
                        foreach (var o in od)
                            if (b.x1 < o.x2 - Eps && b.x2 > o.x1 + Eps && b.d >= o.d - Eps)
                                throw new BridgeCommandException("bad_request", "bore diameter " + b.d + " at x = " + b.x1 + ".." + b.x2 + " is not smaller than the outer diameter " + o.d + " there.");
                    }
                    // The results are read as (x, r) pairs, with Item2 used as the radius when the
                    // outline is assembled below.
                    var ooD = KeepStepsAbove(od, xs, xe);
                    var ooB = KeepStepsAbove(bore, xs, xe);
                    // Outline: from the bore at the start up along the OD steps to the
                    // end, down to the bore, and back along the bore steps.
                    var upper = new List<(double x, double r)> { (xs, ooB[0].Item2) };
                    upper.AddRange(ooD);
                    upper.Add((xe, ooB[ooB.Count - 1].Item2));
                    // The bore corners are copied and reversed so the outline returns from xe to
                    // xs along the bore, giving one closed loop.
                    var half = new List<(double x, double r)>(ooB);
                    half.Reverse();
                    upper.AddRange(half);
                    // A repeated corner contributes no geometry.
                    var corners = new List<(double x, double r)>();
                    foreach (var c in upper)
                    {
                        // Corners are rounded to 6 decimals before comparison so tiny floating
                        // differences do not leave zero-length segments; the rounded values are
                        // the ones drawn.
                        var c2 = (Math.Round(c.x, 6), Math.Round(c.r, 6));
                        if (corners.Count > 0)
                        {
                            var prev = corners[corners.Count - 1];
                            // Only consecutive duplicates are dropped; a corner revisited later in
                            // the walk stays.
                            if (prev.x == c2.Item1 && prev.r == c2.Item2) continue;
                        }
                        corners.Add(c2);
                    }
                    // If the loop ends where it began, the final copy is removed, because the
                    // wrap-around leg below already closes the profile.
                    if (corners.Count > 1 && corners[0].x == corners[corners.Count - 1].x && corners[0].r == corners[corners.Count - 1].r)
                        corners.RemoveAt(corners.Count - 1);
                    // With axis "y" the turning axis runs along sketch Y and the radius along X;
                    // any other value, null included, keeps the axis on X.
                    bool swap = string.Equals(e.Axis, "y", StringComparison.OrdinalIgnoreCase);
                    for (int i = 0; i < corners.Count; i++)
                    {
                        // The last leg returns to the first vertex explicitly, closing
                        // the profile.
                        var a = corners[i];
                        // The index wraps the last corner back to corners[0]; with three corners
                        // the legs are 0-1, 1-2 and 2-0.
                        var b = corners[(i + 1) % corners.Count];
                        // After the deduplication above this only happens when a single corner
                        // remains and would pair with itself.
                        if (a.x == b.x && a.r == b.r) continue;
                        expanded.Add(swap
                            ? new SketchEntityPlan { Type = "line", X1 = a.r, Y1 = a.x, X2 = b.r, Y2 = b.x }
                            : new SketchEntityPlan { Type = "line", X1 = a.x, Y1 = a.r, X2 = b.x, Y2 = b.r });
                    }
                    continue;
                }
                // Every other kind passes through unchanged.
                expanded.Add(e);
            }
            return expanded;
        }

        /// <summary>Sketch feature for a sketch id we built or a SolidWorks sketch name.</summary>
        private IFeature RequireSketchFeature(IModelDoc2 model, string token, string verb)
        {
            // Blank tokens are rejected before either lookup runs.
            if (string.IsNullOrWhiteSpace(token))
                throw new BridgeCommandException("bad_request", verb + ": 'sketch' is required.");
            IFeature tracked;
            // A tracked id is used only while FeatureInTree still finds its feature in this model;
            // otherwise the token is tried as a tree name.
            if (_sketches.TryGetValue(token, out tracked) && tracked != null && FeatureInTree(model, tracked))
                return tracked;
            // Also accept the SolidWorks label (e.g. "Sketch1") from inspect output.
            var found = FindTreeFeature(model, token);
            // The name search must find a feature whose type name is ProfileFeature, so other tree
            // features with that name are refused.
            if (found == null || SafeTypeName(found) != "ProfileFeature")
                throw new BridgeCommandException("bad_request", verb + ": '" + token + "' is not a sketch. Use the id from sketch.end or the SolidWorks name (Sketch1).");
            return found;
        }

        /// <summary>
        /// Selects each named entity of one sketch into a single selection and returns how many
        /// were selected; both callers open the sketch for editing first.
        /// </summary>
        private static int SelectSketchEntities(IModelDoc2 model, IFeature sketchFeature, List<string> names, string verb, int mark = 0)
        {
            // The sketch name is read once; if the read yields null the suffix is empty.
            string sketchName = SafeGetString(() => sketchFeature.Name) ?? "";
            int selected = 0;
            foreach (var raw in names)
            {
                string n = raw.Trim();
                // A bare name such as Line1 is qualified as Line1@Sketch1; a name already
                // containing @ is used as given.
                string marker = n.Contains("@") ? n : n + "@" + sketchName;
                bool isPoint = n.StartsWith("Point", StringComparison.OrdinalIgnoreCase);
                // Append is true, so every name joins the same selection, each tagged with the
                // given mark.
                bool ok = model.Extension.SelectByID2(marker, isPoint ? "SKETCHPOINT" : "SKETCHSEGMENT", 0, 0, 0, true, mark, null, 0);
                // Names not starting with Point are tried as a segment first, then as a point.
                if (!ok && !isPoint)
                    ok = model.Extension.SelectByID2(marker, "SKETCHPOINT", 0, 0, 0, true, mark, null, 0);
                // The first name that cannot be selected aborts the call; the names selected
                // before it remain selected.
                if (!ok) throw new BridgeCommandException("bad_request", verb + ": could not select '" + n + "' in " + sketchName + ". inspect.sketch lists the segment names (Line1, Arc2, Point3).");
                selected++;
            }
            return selected;
        }

        /// <summary>SolidWorks relation constraint name for a verb relation kind.</summary>
        private static string RelationConstraintName(string kind)
        {
            // The kind is matched trimmed and case-insensitively; null matches no case and ends in
            // the error.
            switch ((kind ?? "").Trim().ToLowerInvariant())
            {
                case "horizontal": return "sgHORIZONTAL2D";
                case "vertical": return "sgVERTICAL2D";
                case "coincident": return "sgCOINCIDENT";
                case "concentric": return "sgCONCENTRIC";
                case "tangent": return "sgTANGENT";
                case "parallel": return "sgPARALLEL";
                case "perpendicular": return "sgPERPENDICULAR";
                case "equal": return "sgSAMELENGTH";
                case "collinear": return "sgCOLINEAR";
                case "midpoint": return "sgATMIDDLE";
                case "symmetric": return "sgSYMMETRIC";
                // Both spellings map to the same fixed relation.
                case "fixed": case "fix": return "sgFIXED";
                case "coradial": return "sgCORADIAL";
                case "intersection": return "sgATINTERSECT";
                default: throw new BridgeCommandException("bad_request", "Unknown relation '" + kind + "'. Use horizontal, vertical, coincident, concentric, tangent, parallel, perpendicular, equal, collinear, midpoint, symmetric, fix, coradial, intersection.");
            }
        }

        [CadVerb("sketch.relation", "Add a geometric relation between named entities of a finished sketch.",
            Doc = "Entities are segment/point names from sketch.end or inspect.sketch ('Line1', 'Arc2', 'Point3'). Kinds: horizontal, vertical, coincident, concentric, tangent, parallel, perpendicular, equal, collinear, midpoint, symmetric, fix. Relations make the sketch robust to later dimension changes; an over-defined result is reported as the sketch state.")]
        [VerbParam("sketch", "string", "Sketch id or SolidWorks name.", Required = true)]
        [VerbParam("entities", "array", "Entity names (1-3).", Required = true)]
        [VerbParam("kind", "string", "Relation kind.", Required = true)]
        private Dictionary<string, object> VerbSketchRelation(BridgeArgs args)
        {
            // The kind is mapped, and an unknown one rejected, before the empty-entities check, so
            // a bad kind is reported first.
            IModelDoc2 model = RequireBound();
            IFeature sketch = RequireSketchFeature(model, args.GetString("sketch", null), "sketch.relation");
            var entities = args.GetStringList("entities");
            string constraint = RelationConstraintName(args.GetString("kind", null));
            if (entities.Count == 0) throw new BridgeCommandException("bad_request", "sketch.relation: 'entities' is empty.");
            // Select, constrain and close the sketch in one edit pass.
            ExitActiveSketch(model);
            // The target sketch feature is selected alone so that EditSketch opens exactly this
            // sketch.
            model.ClearSelection2(true);
            if (!sketch.Select2(false, 0))
                throw new BridgeCommandException("execution_failed", "Could not select the sketch to edit.");
            model.EditSketch();
            try
            {
                model.ClearSelection2(true);
                // Entities are selected inside the edit, where their names qualified with the
                // sketch name resolve.
                SelectSketchEntities(model, sketch, entities, "sketch.relation");
                // The constraint applies to the current selection, which at this point holds just
                // the named entities.
                model.SketchAddConstraints(constraint);
                model.ClearSelection2(true);
            }
            finally { try { model.SketchManager.InsertSketch(true); } catch { } }
            // The relation is echoed as the caller wrote it, not as the SolidWorks constraint
            // name.
            var output = new Dictionary<string, object> {
                ["sketch"] = SafeGetString(() => sketch.Name),
                ["relation"] = args.GetString("kind", null),
                ["entities"] = entities
            };
            // Reading the state is best effort: if the feature is not a sketch or the call fails,
            // 'state' is simply left out.
            try { output["state"] = ConstrainedStatusName(((ISketch)sketch.GetSpecificFeature2()).GetConstrainedStatus()); } catch { }
            return output;
        }

        [CadVerb("sketch.dimension", "Add a driving dimension to a finished sketch, with a stable name you can drive later.",
            Doc = "Select 1 entity (length of a line, diameter of a circle/arc) or 2 (distance between). 'at' is where the dimension text goes in sketch mm (default: beside the entities). Give 'name' so part.set_dimension(name@sketch) can change it later - that is how an optimisation loop drives the model. value_mm sets the dimension, moving the geometry; omit it to dimension at the current size.")]
        [VerbParam("sketch", "string", "Sketch id or SolidWorks name.", Required = true)]
        [VerbParam("entities", "array", "1 or 2 entity names.", Required = true)]
        [VerbParam("value_mm", "number", "Value to set after creating the dimension.")]
        [VerbParam("name", "string", "Dimension name (e.g. 'Length', 'BoreDia').")]
        [VerbParam("at", "array", "[x, y] sketch mm for the text position.")]
        [VerbParam("orientation", "string", "For two points: horizontal, vertical or aligned distance.", Default = "aligned", Enum = "aligned,horizontal,vertical")]
        private Dictionary<string, object> VerbSketchDimension(BridgeArgs args)
        {
            IModelDoc2 model = RequireBound();
            IFeature sketch = RequireSketchFeature(model, args.GetString("sketch", null), "sketch.dimension");
            var entities = args.GetStringList("entities");
            if (entities.Count < 1 || entities.Count > 2) throw new BridgeCommandException("bad_request", "sketch.dimension takes 1 or 2 entities.");
            // value_mm is optional but must be positive when given; null means the dimension keeps
            // the current size.
            double? wantedValue = args.Has("value_mm") ? (double?)args.GetPositiveDouble("value_mm") : null;
            var atPoints = ReadPointList(args, "at").FirstOrDefault();
            // Without 'at' the position starts at 0, 0 and is filled in from the selected geometry
            // below.
            double atX = atPoints != null ? Mm(atPoints[0]) : 0;
            double atY = atPoints != null ? Mm(atPoints[1]) : 0;
            // No value-entry box when the dimension is created: the value is set below.
            try { _swApp.SetUserPreferenceToggle((int)swUserPreferenceToggle_e.swInputDimValOnCreate, false); } catch { }
            ExitActiveSketch(model);
            model.ClearSelection2(true);
            if (!sketch.Select2(false, 0))
                throw new BridgeCommandException("execution_failed", "Could not select the sketch to edit.");
            model.EditSketch();
            IDisplayDimension display = null;
            try
            {
                model.ClearSelection2(true);
                SelectSketchEntities(model, sketch, entities, "sketch.dimension");
                // Text position: given, or a small offset beside the first selected entity.
                if (atPoints == null)
                {
                    // Only the first selected object is examined; if the first name selected a
                    // point it is not a segment, and the position stays at 0, 0.
                    var sel = model.SelectionManager.GetSelectedObject6(1, -1) as ISketchSegment;
                    if (sel != null) try
                    {
                        var line = sel as ISketchLine;
                        if (line != null)
                        {
                            var p0 = line.GetStartPoint2() as ISketchPoint;
                            var p1 = line.GetEndPoint2() as ISketchPoint;
                            // For a line the text goes 0.005 m (5 mm) right of and above its
                            // midpoint; a line from (0,0) to (0.04,0) puts it at (0.025, 0.005).
                            if (p0 != null && p1 != null) { atX = (p0.X + p1.X) / 2 + 0.005; atY = (p0.Y + p1.Y) / 2 + 0.005; }
                        }
                        else
                        {
                            var arc = sel as ISketchArc;
                            if (arc != null)
                            {
                                var c = arc.GetCenterPoint2() as ISketchPoint;
                                double rad = arc.GetRadius();
                                // For a circle or arc the text goes 1.2 radii right of and above
                                // the centre; radius 0.01 gives an offset of 0.012 in x and y.
                                if (c != null) { atX = c.X + rad * 1.2; atY = c.Y + rad * 1.2; }
                            }
                        }
                    }
                    catch { }
                }
                // SolidWorks takes its coordinates in metres.
                string orientation = args.GetString("orientation", "aligned").ToLowerInvariant();
                // Orientation only matters for two entities; any non-aligned value other than
                // vertical gives a horizontal dimension.
                if (entities.Count == 2 && orientation != "aligned")
                    display = (orientation == "vertical"
                        ? model.AddVerticalDimension2(atX, atY, 0) as IDisplayDimension
                        : model.AddHorizontalDimension2(atX, atY, 0) as IDisplayDimension);
                else
                    display = model.AddDimension2(atX, atY, 0) as IDisplayDimension;
                if (display == null)
                    throw new BridgeCommandException("execution_failed", "SolidWorks did not create a dimension for " + string.Join(" + ", entities) + ". The entities may be fully defined already, or the pair has no measurable distance.");
                // The first Dimension of the display dimension is the one named and driven below.
                Dimension dimension = display.GetDimension2(0);
                if (args.Has("name"))
                {
                    // A rename failure is only logged; the dimension keeps its default name and
                    // the call carries on.
                    try { dimension.Name = args.GetString("name", null); }
                    catch (Exception ex) { DrariLia.Core.PluginLog.WriteLine("[Copilot] Could not rename dimension: " + ex.Message); }
                }
                if (wantedValue != null)
                {
                    // The value is converted from mm to metres, e.g. 25 mm becomes 0.025, and
                    // applied in all configurations.
                    int status = dimension.SetSystemValue3(wantedValue.Value / 1000.0, (int)swSetValueInConfiguration_e.swSetValue_InAllConfigurations, null);
                    if (status != (int)swSetValueReturnStatus_e.swSetValue_Successful)
                        throw new BridgeCommandException("execution_failed", "SolidWorks refused the value " + wantedValue.Value + " mm for the new dimension (status " + status + "): the sketch may be over-defined.");
                }
                model.ClearSelection2(true);
                // The reported value is read back from the dimension and rounded to 4 decimals in
                // mm, so it shows what SolidWorks actually holds.
                var output = new Dictionary<string, object> {
                    ["sketch"] = SafeGetString(() => sketch.Name),
                    ["name"] = SafeGetString(() => dimension.FullName),
                    ["value_mm"] = Math.Round(DimensionSystemValue(dimension) * 1000.0, 4)
                };
                // Close the sketch, then report its state.
                try { model.SketchManager.InsertSketch(true); } catch { }
                try { output["state"] = ConstrainedStatusName(((ISketch)sketch.GetSpecificFeature2()).GetConstrainedStatus()); } catch { }
                string issue = WhatsWrongText(model, false);
                if (issue != null) output["solidworks_errors"] = issue;
                return output;
            }
            catch
            {
                // On any failure the sketch edit is closed before the exception is rethrown, so
                // the model is not left inside the sketch.
                try { model.SketchManager.InsertSketch(true); } catch { }
                throw;
            }
        }

        /// <summary>
        /// One counter serves every prefix and is incremented before use, so the first id is e.g.
        /// extrude_1 and a later cut gets cut_2.
        /// </summary>
        private string NextFeatureId(string prefix) { return prefix + "_" + (++_verbFeatureCounter); }

        private Dictionary<string, object> RunFeature(FeaturePlan feature, string title)
        {
            IModelDoc2 model = RequireBound();
            // Features only use sketches that have been ended; a buffered sketch blocks every
            // feature verb.
            if (_pendingSketch != null) throw new BridgeCommandException("bad_request", "Sketch '" + _pendingSketch.Id + "' is still open (buffered). Call sketch.end before building a feature.");
            // An empty id gets an automatic one built from the feature type.
            if (string.IsNullOrEmpty(feature.Id)) feature.Id = NextFeatureId(feature.Type);
            // A requested id that is already built is replaced by a fresh automatic one instead of
            // failing; the reply's 'feature' shows the id actually used.
            if (_built.ContainsKey(feature.Id)) feature.Id = NextFeatureId(feature.Type);
            // The graph holds only this feature, so each verb call builds exactly one feature.
            var p = new FeatureGraphPlan { PartName = SafeTitle(model), Features = new List<FeaturePlan> { feature } };
            // The graph carries the finished sketches the feature refers to.
            foreach (var reference in new[] { feature.Sketch, feature.Path }.Concat(feature.Profiles ?? new List<string>()))
            {
                SketchPlan sketch;
                // Sketch, Path and each Profiles entry are looked up among the sketch plans kept
                // for finished sketches; empty or unknown references are skipped.
                if (!string.IsNullOrEmpty(reference) && _verbSketchPlans.TryGetValue(reference, out sketch)) p.Sketches.Add(sketch);
            }
            // The same label passed to ApplyStep is what UndoStep uses to roll this build back.
            var label = "verb:" + feature.Id;
            var step = ApplyStep(label, p);
            // Only the first outcome is used; a missing or differently typed 'outcomes' entry
            // counts as a failure.
            var outcome = (step["outcomes"] as List<FeatureBuildOutcome> ?? new List<FeatureBuildOutcome>()).FirstOrDefault();
            if (outcome == null || !outcome.Ok)
            {
                // Undo errors are swallowed so that the build failure is the error reported.
                try { UndoStep(label); } catch { }
                throw new BridgeCommandException("execution_failed", title + " failed: " + (outcome?.Error ?? "SolidWorks did not build the feature."));
            }
            var output = new Dictionary<string, object> { ["feature"] = feature.Id, ["solidworks_name"] = outcome.SolidWorksName, ["type"] = feature.Type };
            if (outcome.VolumeDeltaMm3 != null) output["volume_delta_mm3"] = outcome.VolumeDeltaMm3.Value;
            // An error text on a successful outcome is passed on as a warning; the cut verb
            // documents one for a cut that removed nothing.
            if (!string.IsNullOrEmpty(outcome.Error)) output["warning"] = outcome.Error;
            object bboxMin, bboxMax, census, errors;
            if (step.TryGetValue("bbox_min_mm", out bboxMin)) output["bbox_min_mm"] = bboxMin;
            if (step.TryGetValue("bbox_max_mm", out bboxMax)) output["bbox_max_mm"] = bboxMax;
            if (step.TryGetValue("census", out census)) output["census"] = census;
            if (step.TryGetValue("solidworks_errors", out errors)) output["solidworks_errors"] = errors;
            // The entry stored under the feature id is also filed under the SolidWorks name, so
            // later references can use either key.
            if (outcome.SolidWorksName != null) _built[outcome.SolidWorksName] = _built[feature.Id];
            return output;
        }

        private List<object> ResolveHandleList(IModelDoc2 model, BridgeArgs args, string name, string verb, Type expected)
        {
            // Returns null rather than an empty list when the argument is absent, so callers can
            // tell absent from empty.
            if (!args.Has(name)) return null;
            var handles = new List<object>();
            foreach (var token in args.GetStringList(name))
            {
                var resolved = ResolveEntity(model, token, verb);
                // Each handle must resolve to the expected interface; the message names @edge for
                // IEdge and @face for any other expected type.
                if (!expected.IsInstanceOfType(resolved))
                    throw new BridgeCommandException("bad_request", verb + ": '" + token + "' is not a " + (expected == typeof(IEdge) ? "@edge" : "@face") + " handle.");
                handles.Add(resolved);
            }
            return handles;
        }
        private static string SketchRef(BridgeArgs args, string name = "sketch")
        {
            // A missing argument reads as empty and is rejected the same way as a blank one.
            string s = args.GetString(name, "").Trim();
            if (string.IsNullOrEmpty(s)) throw new BridgeCommandException("bad_request", "'" + name + "' (a sketch id from sketch.end) is required.");
            return s;
        }

        private static string EndCondition(BridgeArgs args)
        {
            // Defaults to blind and is matched trimmed and case-insensitively.
            string ec = args.GetString("end_condition", "blind").Trim().ToLowerInvariant();
            if (ec != "blind" && ec != "through_all" && ec != "up_to_next" && ec != "mid_plane") throw new BridgeCommandException("bad_request", "end_condition must be blind, through_all, up_to_next or mid_plane.");
            // Only blind demands depth_mm here; mid_plane passes this check without it.
            if (ec == "blind" && !args.Has("depth_mm")) throw new BridgeCommandException("bad_request", "A blind extrude/cut needs depth_mm.");
            return ec;
        }

        [CadVerb("part.extrude", "Extrude a closed sketch into a boss (adds material).",
            ReportsGeometry = true,
            Doc = "direction 'forward' is the sketch plane's forward axis (front +Z, top +Y, right +X; on a face: outward). thickness_mm makes a thin-wall extrude (tube from a circle). Returns the SolidWorks feature name, the volume added and the body census - check volume_delta_mm3 against area x depth.")]
        [VerbParam("sketch", "string", "Sketch id.", Required = true)]
        [VerbParam("depth_mm", "number", "Depth for blind / mid_plane.")]
        [VerbParam("end_condition", "string", "", Default = "blind", Enum = "blind,through_all,up_to_next,mid_plane")]
        [VerbParam("direction", "string", "", Default = "forward", Enum = "forward,reverse,both")]
        [VerbParam("draft_deg", "number", "Draft angle.", Default = "0")]
        [VerbParam("thickness_mm", "number", "Thin-wall thickness.")]
        [VerbParam("start_offset_mm", "number", "Start the feature this far off the sketch plane.", Default = "0")]
        [VerbParam("merge", "boolean", "Merge with the existing body.", Default = "true")]
        [VerbParam("id", "string", "Your id for the feature (auto when omitted).")]
        private Dictionary<string, object> VerbExtrude(BridgeArgs args) { return RunFeature(ExtrudePlan(args, false), "part.extrude"); }

        [CadVerb("part.cut", "Extrude-cut a closed sketch out of the body (removes material).",
            ReportsGeometry = true,
            Doc = "A cut always removes material towards the body from its sketch plane; the sketch must lie on or inside the body footprint. Use end_condition through_all for through holes/slots. volume_delta_mm3 proves it cut something; a warning says when it removed nothing.")]
        [VerbParam("sketch", "string", "Sketch id.", Required = true)]
        [VerbParam("depth_mm", "number", "Depth for blind.")]
        [VerbParam("end_condition", "string", "", Default = "blind", Enum = "blind,through_all,up_to_next,mid_plane")]
        [VerbParam("direction", "string", "", Default = "forward", Enum = "forward,reverse,both")]
        [VerbParam("draft_deg", "number", "", Default = "0")]
        [VerbParam("start_offset_mm", "number", "", Default = "0")]
        [VerbParam("id", "string", "")]
        private Dictionary<string, object> VerbCut(BridgeArgs args) { return RunFeature(ExtrudePlan(args, true), "part.cut"); }

        private FeaturePlan ExtrudePlan(BridgeArgs args, bool cut)
        {
            // The end condition is checked first, so its errors come before the sketch and depth
            // checks.
            string ec = EndCondition(args);
            // An absent id gives an empty Id, which RunFeature replaces with an automatic one;
            // direction is lowercased but not checked against its allowed values here.
            return new FeaturePlan
            {
                Id = args.GetString("id", ""), Type = cut ? "cut" : "extrude",
                Sketch = SketchRef(args),
                Depth = args.Has("depth_mm") ? (double?)args.GetPositiveDouble("depth_mm") : null,
                EndCondition = ec,
                Direction = args.GetString("direction", "forward").ToLowerInvariant(),
                DraftAngle = args.GetDouble("draft_deg", 0),
                StartOffset = args.GetDouble("start_offset_mm", 0),
                Thickness = !cut && args.Has("thickness_mm") ? (double?)args.GetPositiveDouble("thickness_mm") : null,
                Merge = args.GetBool("merge", true)
            };
        }
    }
}
