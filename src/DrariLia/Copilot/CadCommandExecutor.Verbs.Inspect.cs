/*
 * Provides the read-only inspection verbs of the command executor: rebuild health, feature and
 * dimension listings, a model summary, mass properties, a rendered screenshot and measurements of
 * selected entities. Each verb first gets the bound document with RequireBound and then reads it
 * through the SolidWorks API. Each verb builds a string-keyed dictionary as its reply and converts
 * SolidWorks' metre and radian values to millimetres and degrees. Most API reads sit in their own
 * try block, so one failing property only drops its own key instead of failing the verb.
 * inspect.model_summary calls VerbValidate directly to fill its 'health' block, so one request can
 * also rebuild the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using DrariLia.Core;

namespace DrariLia.Copilot
{
    public partial class CadCommandExecutor
    {
        /// <summary>
        /// Takes a six-value box laid out as min x, y, z then max x, y, z in metres and returns its
        /// midpoint in millimetres; multiplying the sum by 500 is the same as halving it and
        /// scaling by 1000, e.g. box[0] = 0.01 and box[3] = 0.03 give (0.04) * 500 = 20 mm.
        /// </summary>
        private static double[] CentreOf(double[] box)
        {
            return new[] { (box[0] + box[3]) * 500.0, (box[1] + box[4]) * 500.0, (box[2] + box[5]) * 500.0 };
        }

        /// <summary>
        /// Converts each metre value to millimetres and rounds it to the given number of decimals,
        /// e.g. 0.0254 becomes 25.4; the input array is left untouched and a new array is returned.
        /// </summary>
        private static double[] RoundMm(double[] metres, int digits = 2)
        {
            return metres.Select(v => Math.Round(v * 1000.0, digits)).ToArray();
        }

        // ---------------------------------------------------------------- shared helpers --

        /// <summary>
        /// SolidWorks dimensions return SystemValue in METRES.
        /// </summary>
        internal static double DimensionSystemValue(IDimension dimension)
        {
            // The value is read for the active configuration only, and the returned object can
            // come back as a double array, an object array or a plain number, so each shape is
            // checked in turn.
            object raw = dimension.GetSystemValue3((int)swInConfigurationOpts_e.swThisConfiguration, null);
            if (raw is double[] arr && arr.Length > 0) return arr[0];
            if (raw is object[] objs && objs.Length > 0) return Convert.ToDouble(objs[0]);
            if (raw != null) return Convert.ToDouble(raw);
            // Falls back to the SystemValue property when the configuration read gave nothing, and
            // returns NaN rather than throwing, so callers have to expect NaN.
            try { return dimension.SystemValue; } catch { return double.NaN; }
        }

        /// <summary>
        /// Classify a cylindrical face as a hole (the cavity wraps the standing axis) or a boss
        /// (solid material). Hole when the face normal at the face mid-parameter points back toward
        /// the standing axis, i.e. (axis - point) . normal > 0. Unknown (nulls) returns null.
        /// </summary>
        internal static string ClassifyRoundFace(IFace2 face, ISurface surface, double[] axisParams)
        {
            try
            {
                // The face's UV bounds give the parameter rectangle as u-min, u-max, v-min, v-max;
                // the midpoint of each range is the sample point passed to Evaluate.
                var uv = face.GetUVBounds() as double[];
                if (uv == null || uv.Length < 4 || axisParams == null || axisParams.Length < 6) return null;
                // Evaluate is expected to return the point first and the surface normal in its
                // last three entries, so fewer than six values means no normal can be read and the
                // face is left unclassified.
                var pt = surface.Evaluate((uv[0] + uv[1]) / 2.0, (uv[2] + uv[3]) / 2.0, 0, 0) as double[];
                if (pt == null || pt.Length < 6) return null;
                var point = new[] { pt[0], pt[1], pt[2] };
                var normal = new[] { pt[pt.Length - 3], pt[pt.Length - 2], pt[pt.Length - 1] };
                bool forward = true;
                // The surface normal follows the surface's own parametrisation; when the face runs
                // against it the normal is negated. If the query throws, the face is treated as
                // running with the surface.
                try { forward = face.FaceInSurfaceSense(); } catch { }
                if (!forward) normal = new[] { -normal[0], -normal[1], -normal[2] };
                // axisParams carries an axis origin in its first three values and an axis
                // direction in the next three; the direction is normalised so the projection below
                // gives a true distance along the axis.
                var o = new[] { axisParams[0], axisParams[1], axisParams[2] };
                var a = new[] { axisParams[3], axisParams[4], axisParams[5] };
                double alen = Math.Sqrt(Dot(a, a));
                if (alen < 1e-12) return null;
                a = new[] { a[0] / alen, a[1] / alen, a[2] / alen };
                // Projects the sample point onto the axis line to find the closest axis point,
                // then takes the vector from the face point to it. Example: origin (0,0,0),
                // direction (0,0,2) normalised to (0,0,1), point (0.005,0,0.01) gives tt = 0.01,
                // proj (0,0,0.01) and toAxis (-0.005,0,0).
                double tt = Dot(new[] { point[0] - o[0], point[1] - o[1], point[2] - o[2] }, a);
                var proj = new[] { o[0] + tt * a[0], o[1] + tt * a[1], o[2] + tt * a[2] };
                var toAxis = new[] { proj[0] - point[0], proj[1] - point[1], proj[2] - point[2] };
                double len = Math.Sqrt(Dot(toAxis, toAxis));
                // A sample point lying on the axis has no direction toward it, so the result is
                // left unknown rather than guessed.
                if (len < 1e-12) return null;
                // Continuing the example, a normal of (-1,0,0) gives 0.005 / 0.005 = 1 > 0, so the
                // face is a hole; a normal of (1,0,0) gives -1 and a boss. An exact zero also
                // counts as a boss.
                return Dot(normal, toAxis) / len > 0 ? "hole" : "boss";
            }
            catch { return null; }
        }

        // ---------------------------------------------------- verb: inspect.validate --

        [CadVerb("inspect.validate",
            "Rebuild and report SolidWorks' own 'What's Wrong' list, sketch states and body count.",
            Mutates = false,
            Doc = "Run this after every feature you build. A feature call returning a name is NOT evidence: "
                + "SolidWorks reports success for fillets it silently shrank and for cuts that removed nothing. "
                + "'valid' is false on any rebuild ERROR (not on warnings such as an under-defined sketch). "
                + "Errors carry the swFeatureError_e name (e.g. 'fillet radius too big') and the feature it belongs to. "
                + "'bodies' > 1 on a part usually means a boss did not merge. For a measured check of sizes use inspect.measure afterwards.")]
        [VerbParam("force", "boolean", "Force-rebuild every feature (slower, catches stale errors).", Default = "false")]
        [VerbParam("include_warnings", "boolean", "Also list rebuild warnings.", Default = "false")]
        private Dictionary<string, object> VerbValidate(BridgeArgs args)
        {
            var model = RequireBound();
            bool force = args.GetBool("force", false);
            bool includeWarnings = args.GetBool("include_warnings", false);
            // An open sketch is closed before the rebuild, so the rebuild and the tree walks below
            // run with no sketch in edit mode.
            ExitActiveSketch(model);
            try
            {
                // force selects ForceRebuild3, which rebuilds every feature; otherwise
                // EditRebuild3 is used. A throwing rebuild is only logged, so the report below is
                // still built from whatever error state the features hold.
                if (force) model.ForceRebuild3(false); else model.EditRebuild3();
            }
            catch (Exception e) { PluginLog.WriteLine("[Copilot] inspect.validate rebuild threw: " + e.Message); }

            var errors = new List<Dictionary<string, object>>();
            var warnings = new List<Dictionary<string, object>>();
            try
            {
                // Walks the top-level feature tree and, for each feature, its direct sub-features
                // only; deeper levels are not visited here. A failure while walking one feature's
                // sub-features is swallowed so the outer walk goes on.
                for (IFeature f = model.FirstFeature() as IFeature; f != null; f = f.GetNextFeature() as IFeature)
                {
                    CollectFeatureHealth(f, errors, warnings);
                    try { for (IFeature sub = f.GetFirstSubFeature() as IFeature; sub != null; sub = sub.GetNextSubFeature() as IFeature) CollectFeatureHealth(sub, errors, warnings); } catch { }
                }
            }
            catch (Exception e) { PluginLog.WriteLine("[Copilot] inspect.validate tree walk failed: " + e.Message); }

            // A second, separate pass over the same tree collects sketch constraint states, so a
            // failure in the health walk does not empty the sketch list.
            var sketches = new List<Dictionary<string, object>>();
            try
            {
                for (IFeature f = model.FirstFeature() as IFeature; f != null; f = f.GetNextFeature() as IFeature)
                {
                    AddSketchState(f, sketches);
                    try { for (IFeature sub = f.GetFirstSubFeature() as IFeature; sub != null; sub = sub.GetNextSubFeature() as IFeature) AddSketchState(sub, sketches); } catch { }
                }
            }
            catch { }

            // 'valid' depends on errors alone. Warnings are always counted in warning_count but
            // listed only when include_warnings is set, so a caller can see that warnings exist
            // without asking for them.
            var outData = new Dictionary<string, object>
            {
                ["document"] = SafeTitle(model),
                ["valid"] = errors.Count == 0,
                ["errors"] = errors,
                ["warnings"] = includeWarnings ? warnings : new List<Dictionary<string, object>>(),
                ["warning_count"] = warnings.Count,
                ["sketches"] = sketches
            };
            try
            {
                var part = model as IPartDoc;
                // Only part documents can return bodies; for any other document type part is null
                // and 'bodies' is reported as 0 with no note.
                var bodies = part?.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[];
                outData["bodies"] = bodies?.Length ?? 0;
                // The two notes cannot collide: more than one body and zero bodies exclude each
                // other, and the zero-body note is also limited to part documents.
                if (bodies != null && bodies.Length > 1)
                    outData["note"] = bodies.Length + " separate solid bodies: a boss that should merge did not touch the body, or merge=false was used.";
                if (bodies != null && bodies.Length == 0 && model.GetType() == (int)swDocumentTypes_e.swDocPART)
                    outData["note"] = "No solid body yet.";
            }
            catch { }

            // The formatted text list is added only when WhatsWrongText returns something, so the
            // key is absent rather than null otherwise.
            string swText = WhatsWrongText(model, includeWarnings);
            if (swText != null) outData["solidworks_text"] = swText;
            return outData;
        }

        private static void CollectFeatureHealth(IFeature feature, List<Dictionary<string, object>> errors,
                                                  List<Dictionary<string, object>> warnings)
        {
            try
            {
                bool isWarning;
                // GetErrorCode2 returns the code and reports through isWarning whether it is only
                // a warning; a code equal to swFeatureErrorNone means the feature is healthy and
                // adds nothing.
                int code = feature.GetErrorCode2(out isWarning);
                if (code == (int)swFeatureError_e.swFeatureErrorNone) return;
                string codeName = null;
                // When the enum has no name for the code, code_name becomes "code_" followed by
                // the number, e.g. "code_999", so the entry always carries a name.
                try { codeName = Enum.GetName(typeof(swFeatureError_e), code); } catch { }
                var entry = new Dictionary<string, object>
                {
                    ["feature"] = feature.Name,
                    ["type"] = SafeTypeName(feature),
                    ["code"] = code,
                    ["code_name"] = codeName ?? ("code_" + code),
                    ["text"] = DescribeErrorCode(code)
                };
                (isWarning ? warnings : errors).Add(entry);
            }
            catch { }
        }

        private static string SafeTypeName(IFeature feature)
        {
            // Returns "?" when the type query throws, which never matches any type name compared
            // against elsewhere, so such features are skipped or listed under "?".
            try { return feature.GetTypeName2(); } catch { return "?"; }
        }

        private static void AddSketchState(IFeature feature, List<Dictionary<string, object>> into)
        {
            try
            {
                // Only features of type "ProfileFeature" are treated as sketches; others return at
                // once without touching the list.
                if (SafeTypeName(feature) != "ProfileFeature") return;
                var sketch = feature.GetSpecificFeature2() as ISketch;
                if (sketch == null) return;
                into.Add(new Dictionary<string, object>
                {
                    ["name"] = feature.Name,
                    ["state"] = ConstrainedStatusName(sketch.GetConstrainedStatus())
                });
            }
            catch { }
        }

        /// <summary>
        /// Maps the integer from ISketch.GetConstrainedStatus to a snake_case label: 1
        /// under_defined, 2 fully_defined, 3 over_defined, 4 no_solution, 5 invalid_solution; any
        /// other value, 0 included, becomes "unknown".
        /// </summary>
        private static string ConstrainedStatusName(int status)
        {
            switch (status)
            {
                case 1: return "under_defined";
                case 2: return "fully_defined";
                case 3: return "over_defined";
                case 4: return "no_solution";
                case 5: return "invalid_solution";
                default: return "unknown";
            }
        }

        // ------------------------------------------------- verb: inspect.model_summary --

        [CadVerb("inspect.model_summary",
            "One call to understand the active document: features, dimensions, sketches, bbox, mass, census, health.",
            Mutates = false,
            Doc = "Read this BEFORE changing a part you did not build. Features are listed with their "
                + "SolidWorks names (what part.delete_feature, pattern seeds and edge filters take), dimensions with "
                + "the names part.set_dimension takes ('D1@Sketch1'), and the census lists every cylindrical face "
                + "(diameter, axis, position, boss|hole) and the main planar faces (normal, centre, size) so you can "
                + "place sketches on real faces. 'health' is inspect.validate's verdict. "
                + "Use brief=true for a cheap header without the census.")]
        [VerbParam("brief", "boolean", "Skip the face census and dimension list.", Default = "false")]
        [VerbParam("max_items", "integer", "Cap for features/dimensions lists.", Default = "60")]
        private Dictionary<string, object> VerbModelSummary(BridgeArgs args)
        {
            var model = RequireBound();
            bool brief = args.GetBool("brief", false);
            // The list cap has a floor of 5, so max_items of 2 or a negative value still yields up
            // to 5 features and dimensions.
            int max = Math.Max(5, args.GetInt("max_items", 60));

            var outData = new Dictionary<string, object>
            {
                ["document"] = SafeTitle(model),
                ["path"] = SafeGetString(() => model.GetPathName()),
                ["type"] = DocTypeName(model)
            };
            try
            {
                string matName = null;
                var part = model as IPartDoc;
                // The material name is asked for with an empty configuration name; for a non-part
                // document part is null and 'material' is stored as null.
                outData["material"] = part?.GetMaterialPropertyName2("", out matName);
            }
            catch { }

            // The count is the number of non-plumbing features, which can exceed the length of the
            // capped list, e.g. 80 features with a cap of 60 give feature_count 80 and 60 entries.
            var features = ListFeaturesInternal(model, max, out int totalFeatures);
            outData["feature_count"] = totalFeatures;
            outData["features"] = features;

            try
            {
                var sm = model.SketchManager;
                var activeSketch = sm.ActiveSketch;
                // This is read before the health check below, because VerbValidate closes an open
                // sketch and would otherwise always make this false.
                outData["sketch_open"] = activeSketch != null;
            }
            catch { }

            if (!brief)
            {
                // The full report adds dimensions, the geometry report written into the same
                // dictionary, and mass rounded to five decimals; mass is omitted when the
                // mass-property object is null or throws.
                outData["dimensions"] = ListDimensionsInternal(model, max);
                GeometryReport(model, outData);
                try
                {
                    var mp = model.Extension.CreateMassProperty() as MassProperty;
                    if (mp != null) outData["mass_kg"] = Math.Round(mp.Mass, 5);
                }
                catch { }
            }
            else
            {
                // The brief form reports only the bounding box: the first three values of BodyBox
                // are the minimum corner and the next three the maximum, both in metres, turned
                // into millimetres with three decimals.
                var box = BodyBox(model);
                if (box != null)
                {
                    outData["bbox_min_mm"] = RoundMm(box.Take(3).ToArray(), 3);
                    outData["bbox_max_mm"] = RoundMm(box.Skip(3).Take(3).ToArray(), 3);
                }
            }

            // health check (rebuild, no force) so the model summary is also a status check.
            var health = VerbValidate(new BridgeArgs(new Dictionary<string, object>()));
            // Empty arguments mean a plain rebuild with no force and no warnings. Only the
            // verdict, errors and body count are copied, and bodies is null when VerbValidate
            // could not set it.
            outData["health"] = new Dictionary<string, object>
            {
                ["valid"] = health["valid"],
                ["errors"] = health["errors"],
                ["bodies"] = health.ContainsKey("bodies") ? health["bodies"] : null
            };
            // Reports how many entries the executor's _handles collection holds.
            outData["handles"] = _handles.Count;
            return outData;
        }

        private static string SafeGetString(Func<string> read)
        {
            // Wraps a single read so a throwing call becomes null instead of aborting the summary.
            try { return read(); } catch { return null; }
        }

        private static string DocTypeName(IModelDoc2 model)
        {
            try
            {
                // Document types other than part, assembly and drawing, or a throwing GetType
                // call, fall through to "unknown".
                switch ((swDocumentTypes_e)model.GetType())
                {
                    case swDocumentTypes_e.swDocPART: return "part";
                    case swDocumentTypes_e.swDocASSEMBLY: return "assembly";
                    case swDocumentTypes_e.swDocDRAWING: return "drawing";
                }
            }
            catch { }
            return "unknown";
        }

        private List<Dictionary<string, object>> ListFeaturesInternal(IModelDoc2 model, int max, out int total)
        {
            var outList = new List<Dictionary<string, object>>();
            total = 0;
            try
            {
                for (IFeature f = model.FirstFeature() as IFeature; f != null; f = f.GetNextFeature() as IFeature)
                {
                    // The type name decides both the skip filter below and the 'type' field of the
                    // entry, so a "?" type from a failing query is kept and listed.
                    string typeName = SafeTypeName(f);
                    // Skip the plumbing SolidWorks always carries, callers do not act on it.
                    if (typeName == "OriginProfileFeature" || typeName == "MateGroup" || typeName == "DetailCabinet"
                        || typeName == "SolidBodyFolder" || typeName == "SurfaceBodyFolder" || typeName == "MaterialFolder"
                        || typeName == "HistoryFolder" || typeName == "SensorFolder" || typeName == "DocsFolder"
                        || typeName == "CommentsFolder" || typeName == "FavoriteFolder" || typeName == "SelectionSetFolder"
                        || typeName == "EqnFolder" || typeName == "CutListFolder")
                        continue;
                    // total is incremented before the cap check, and the loop keeps walking past
                    // the cap only to count, so callers learn how many entries were cut off.
                    total++;
                    if (outList.Count >= max) continue;
                    var entry = new Dictionary<string, object> { ["name"] = f.Name, ["type"] = typeName };
                    try { entry["suppressed"] = f.IsSuppressed(); } catch { }
                    // Sub-features (e.g. the sketch consumed by an extrude) - needed to address them.
                    try
                    {
                        var subs = new List<string>();
                        // Only direct sub-feature names are collected; the key is added only when
                        // at least one exists.
                        for (IFeature sub = f.GetFirstSubFeature() as IFeature; sub != null; sub = sub.GetNextSubFeature() as IFeature)
                            subs.Add(sub.Name);
                        if (subs.Count > 0) entry["sub_features"] = subs;
                    }
                    catch { }
                    // code starts at zero and isWarning at false, so a throwing GetErrorCode2
                    // leaves the entry clean; a non-zero code is stored under "warning" or "error"
                    // depending on the flag.
                    int code = 0;
                    bool isWarning = false;
                    try { code = f.GetErrorCode2(out isWarning); } catch { }
                    if (code != (int)swFeatureError_e.swFeatureErrorNone)
                        entry[isWarning ? "warning" : "error"] = DescribeErrorCode(code);
                    outList.Add(entry);
                }
            }
            catch (Exception e) { PluginLog.WriteLine("[Copilot] list_features failed: " + e.Message); }
            return outList;
        }

        private static List<Dictionary<string, object>> ListDimensionsInternal(IModelDoc2 model, int max)
        {
            var outList = new List<Dictionary<string, object>>();
            try
            {
                // The cap is checked between top-level features as well as inside CollectDims, so
                // the walk stops once max dimensions are gathered.
                for (IFeature f = model.FirstFeature() as IFeature; f != null && outList.Count < max; f = f.GetNextFeature() as IFeature)
                {
                    CollectDims(f, outList, max);
                }
            }
            catch { }
            return outList;
        }

        private static void CollectDims(IFeature feature, List<Dictionary<string, object>> into, int max)
        {
            try
            {
                // Walks the feature's display dimensions in order; each is turned into its
                // underlying dimension, and a null one or one that throws is skipped without
                // ending the loop.
                for (var disp = feature.GetFirstDisplayDimension() as IDisplayDimension; disp != null && into.Count < max;
                     disp = feature.GetNextDisplayDimension(disp) as IDisplayDimension)
                {
                    try
                    {
                        IDimension dim = disp.GetDimension2(0);
                        if (dim == null) continue;
                        // value_mm is the metre value times 1000 rounded to four decimals, e.g.
                        // 0.0125 becomes 12.5; a NaN from DimensionSystemValue stays NaN. 'driven'
                        // is true only for the driven state.
                        into.Add(new Dictionary<string, object>
                        {
                            ["name"] = dim.FullName,
                            ["value_mm"] = Math.Round(DimensionSystemValue(dim) * 1000.0, 4),
                            ["driven"] = dim.DrivenState == (int)swDimensionDrivenState_e.swDimensionDriven
                        });
                    }
                    catch { }
                }
                // Recurses into sub-features at every depth, so sketch dimensions under an extrude
                // are reported, still bounded by the shared cap.
                for (IFeature sub = feature.GetFirstSubFeature() as IFeature; sub != null && into.Count < max;
                     sub = sub.GetNextSubFeature() as IFeature)
                    CollectDims(sub, into, max);
            }
            catch { }
        }

        // ------------------------------------------------- verb: inspect.list_features / inspect.dimensions --

        [CadVerb("inspect.list_features",
            "Feature tree of the bound document with SolidWorks names, types, suppression and errors.",
            Mutates = false,
            Doc = "Names here are what every other verb accepts as a feature reference (seed, of, delete_feature). "
                + "Sketches consumed by a feature appear under sub_features.")]
        [VerbParam("max_items", "integer", "Cap on returned entries.", Default = "120")]
        private Dictionary<string, object> VerbListFeatures(BridgeArgs args)
        {
            var model = RequireBound();
            // Same floor of 5 as the summary, with a larger default; 'count' below is the uncapped
            // total, not the list length.
            int max = Math.Max(5, args.GetInt("max_items", 120));
            var list = ListFeaturesInternal(model, max, out int total);
            return new Dictionary<string, object>
            {
                ["document"] = SafeTitle(model),
                ["count"] = total,
                ["features"] = list
            };
        }

        [CadVerb("inspect.dimensions",
            "Driving dimensions of the document with their addressable names and current values.",
            Mutates = false,
            Doc = "Names look like 'D1@Sketch1' or 'D1@Boss-Extrude1'. Use them verbatim with part.set_dimension. "
                + "A sketch dimension created with sketch.dimension(name=...) appears under the name you gave it.")]
        [VerbParam("feature", "string", "Only dimensions of this feature (SolidWorks name); omit for all.")]
        [VerbParam("max_items", "integer", "Cap on returned entries.", Default = "200")]
        private Dictionary<string, object> VerbDimensions(BridgeArgs args)
        {
            var model = RequireBound();
            // An empty string means no filter; the default is used when the argument is absent.
            string only = args.GetString("feature", "");
            int max = Math.Max(5, args.GetInt("max_items", 200));
            var list = new List<Dictionary<string, object>>();
            try
            {
                for (IFeature f = model.FirstFeature() as IFeature; f != null && list.Count < max; f = f.GetNextFeature() as IFeature)
                {
                    // The filter is a case-insensitive substring match on top-level feature names,
                    // so "sketch1" also matches "Sketch10"; a matching feature contributes its
                    // sub-features' dimensions too.
                    if (!string.IsNullOrEmpty(only) &&
                        (f.Name ?? "").IndexOf(only, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    CollectDims(f, list, max);
                }
            }
            catch { }
            return new Dictionary<string, object>
            {
                ["document"] = SafeTitle(model),
                ["count"] = list.Count,
                ["dimensions"] = list,
                ["note"] = list.Count == 0
                    ? "No driving dimensions (imported solids have none)."
                    : "Use 'name' verbatim with part.set_dimension."
            };
        }

        [CadVerb("inspect.mass",
            "Mass properties: mass, volume, surface area, centre of mass, bounding box.",
            Mutates = false,
            Doc = "Mass is meaningless without a material (part.set_material). Volume in mm3 is the objective proof that a cut removed material: compare before and after.")]
        private Dictionary<string, object> VerbMass(BridgeArgs args)
        {
            var model = RequireBound();
            var outData = new Dictionary<string, object> { ["document"] = SafeTitle(model) };
            try
            {
                // A null mass-property object leaves the reply with only the document title; only
                // an exception is turned into an execution_failed error.
                var mp = model.Extension.CreateMassProperty() as MassProperty;
                if (mp != null)
                {
                    outData["mass_kg"] = Math.Round(mp.Mass, 6);
                    // Converts SI units: volume m3 times 1e9 gives mm3, e.g. 1e-6 m3 becomes
                    // 1000.0 mm3; area m2 times 1e6 gives mm2. Density stays in kg/m3.
                    outData["volume_mm3"] = Math.Round(mp.Volume * 1e9, 1);
                    outData["surface_area_mm2"] = Math.Round(mp.SurfaceArea * 1e6, 1);
                    outData["density_kg_m3"] = Math.Round(mp.Density, 2);
                    var centre = mp.CenterOfMass as double[];
                    // The centre of mass is only reported when at least three coordinates come
                    // back, rounded to two decimals in millimetres.
                    if (centre != null && centre.Length >= 3) outData["centre_of_mass_mm"] = RoundMm(centre.Take(3).ToArray());
                }
            }
            catch (Exception e)
            {
                throw new BridgeCommandException("execution_failed", "Mass properties unavailable: " + e.Message);
            }
            try
            {
                string matName;
                var part = model as IPartDoc;
                // Material lookup sits in its own try, so a failure here does not discard the mass
                // values already gathered.
                outData["material"] = part?.GetMaterialPropertyName2("", out matName);
            }
            catch { }
            var box = BodyBox(model);
            if (box != null)
            {
                outData["bbox_min_mm"] = RoundMm(box.Take(3).ToArray(), 3);
                outData["bbox_max_mm"] = RoundMm(box.Skip(3).Take(3).ToArray(), 3);
            }
            return outData;
        }

        [CadVerb("inspect.screenshot", "Render the bound document (isometric, zoom to fit) as a base64 PNG.",
            Mutates = false,
            Doc = "For a visual check against the request or a reference image. Measurements beat pixels: use inspect.measure for sizes and this for shape.")]
        [VerbParam("width", "integer", "Image width in pixels.", Default = "800")]
        [VerbParam("height", "integer", "Image height in pixels.", Default = "600")]
        [VerbParam("view", "string", "Named view to show first.", Default = "isometric", Enum = "isometric,front,top,right,back,bottom,left,trimetric,dimetric")]
        private Dictionary<string, object> VerbScreenshot(BridgeArgs args)
        {
            var model = RequireBound();
            // Both sizes have a floor of 100 pixels, so smaller or negative requests are raised to
            // 100.
            int width = Math.Max(100, args.GetInt("width", 800));
            int height = Math.Max(100, args.GetInt("height", 600));
            string view = args.GetString("view", "isometric");
            try
            {
                // Builds a named-view string of an asterisk plus the name with only its first
                // letter upper-cased, e.g. "TOP" becomes "*Top". An empty view string throws on
                // view[0]; that is swallowed and the image is rendered in the current orientation.
                string v = "*" + char.ToUpperInvariant(view[0]) + view.Substring(1).ToLowerInvariant();
                // The view change and zoom to fit happen before rendering; if either throws, the
                // render still runs on whatever view is current.
                model.ShowNamedView2(v, -1);
                model.ViewZoomtofit2();
            }
            catch { }
            // Rendering and encoding are done by CopilotHost; this method only reports the
            // requested size alongside the result.
            string b64 = CopilotHost.RenderModelBase64(model, width, height);
            return new Dictionary<string, object>
            {
                ["document"] = SafeTitle(model),
                ["image_base64"] = b64,
                ["width"] = width,
                ["height"] = height
            };
        }

        // ------------------------------------------------- verb: inspect.measure --

        [CadVerb("inspect.measure",
            "Measure 1-2 entities (faces, edges, features): distance, angle, radius, diameter, length, area.",
            Mutates = false,
            Doc = "The closing-the-loop verb. Pass one or two entity references: @face_N / @edge_N handles from "
                + "inspect.find_face / inspect.faces / inspect.edges, or a plane name (Front, Top, Right). kind: "
                + "'distance' (centre-to-centre for arcs/cylinders: a hole R5 at 25 mm from a wall measures 25), "
                + "'minimum_distance' (20 in that example), 'maximum_distance' (30), 'angle', 'radius', 'diameter', "
                + "'length', 'area', or 'all'. Values in mm / degrees. Raises when the quantity does not apply to what you "
                + "picked (e.g. 'diameter' of a planar face), so a returned number is always meaningful.")]
        [VerbParam("entities", "array", "One or two entity references (handles or plane/feature names).", Required = true)]
        [VerbParam("kind", "string", "What to measure.", Default = "all", Enum = "all,distance,minimum_distance,maximum_distance,angle,radius,diameter,length,area")]
        private Dictionary<string, object> VerbMeasure(BridgeArgs args)
        {
            var model = RequireBound();
            var entities = args.GetStringList("entities");
            string kind = args.GetString("kind", "all").Trim().ToLowerInvariant();
            // Rejects an empty list or more than two references before anything is selected or
            // measured.
            if (entities.Count < 1 || entities.Count > 2)
                throw new BridgeCommandException("bad_request", "inspect.measure takes one or two entities, got " + entities.Count + ".");

            ExitActiveSketch(model);
            // Calculate(null) below measures whatever is currently selected, so the entities must
            // be selected first; an open sketch is closed before selecting.
            SelectEntities(model, entities, "inspect.measure", 0);
            IMeasure measure;
            try { measure = model.Extension.CreateMeasure() as IMeasure; }
            catch (Exception e) { throw new BridgeCommandException("execution_failed", "CreateMeasure failed: " + e.Message); }
            if (measure == null) throw new BridgeCommandException("execution_failed", "SolidWorks returned no measure tool.");

            // ArcOption: 0 = centre, 1 = minimum, 2 = maximum.
            int arc = kind == "minimum_distance" ? 1
                     : kind == "maximum_distance" ? 2
                     : 0;
            try { measure.ArcOption = arc; } catch { }
            bool ok = false;
            // A thrown error and a false result are reported separately: the first carries
            // SolidWorks' message, the second names the entities that could not be measured.
            try { ok = measure.Calculate(null); }
            catch (Exception e) { throw new BridgeCommandException("execution_failed", "Measure failed: " + e.Message); }
            if (!ok)
                throw new BridgeCommandException("execution_failed", "SolidWorks could not measure that selection (" + string.Join(", ", entities) + "). Check the entities are faces/edges of the current body.");

            // Read every value the API exposes; return what is meaningful for this pair.
            var all = new Dictionary<string, object>();
            // Local helper that reads one measure property, scales it and rounds it to four
            // decimals; a property that throws or yields NaN or infinity is left out, so absent
            // keys mean the quantity does not apply.
            void Add(string key, Func<double> read, double toOut)
            {
                try { double v = read(); if (!double.IsNaN(v) && !double.IsInfinity(v)) all[key] = Math.Round(v * toOut, 4); } catch { }
            }
            Add("distance_mm", () => measure.Distance, 1000.0);
            Add("normal_distance_mm", () => measure.NormalDistance, 1000.0);
            Add("centre_distance_mm", () => measure.CenterDistance, 1000.0);
            Add("delta_x_mm", () => measure.DeltaX, 1000.0);
            Add("delta_y_mm", () => measure.DeltaY, 1000.0);
            Add("delta_z_mm", () => measure.DeltaZ, 1000.0);
            // Angles come back in radians and are scaled to degrees, e.g. 1.5708 rad becomes 90.0.
            Add("angle_deg", () => measure.Angle, 180.0 / Math.PI);
            Add("radius_mm", () => measure.Radius, 1000.0);
            Add("diameter_mm", () => measure.Diameter, 1000.0);
            Add("length_mm", () => measure.Length, 1000.0);
            Add("total_length_mm", () => measure.TotalLength, 1000.0);
            Add("area_mm2", () => measure.Area, 1e6);
            Add("total_area_mm2", () => measure.TotalArea, 1e6);
            Add("perimeter_mm", () => measure.Perimeter, 1000.0);
            try { all["parallel"] = measure.IsParallel; } catch { }
            try { all["intersect"] = measure.IsIntersect; } catch { }
            // The selection is cleared once all values are read, so the picked entities do not
            // stay selected for the next verb.
            try { model.ClearSelection2(true); } catch { }

            var outData = new Dictionary<string, object> { ["entities"] = entities, ["kind"] = kind };
            if (kind == "all")
            {
                // For "all" every value that was read is copied to the top level, with no single
                // 'value' or 'unit'.
                foreach (var kv in all) outData[kv.Key] = kv.Value;
                return outData;
            }
            // All three distance kinds read distance_mm, because ArcOption already changed what
            // distance means. length and area use the total keys when two entities are given.
            string single = kind == "distance" || kind == "minimum_distance" || kind == "maximum_distance" ? "distance_mm"
                : kind == "angle" ? "angle_deg"
                : kind == "radius" ? "radius_mm"
                : kind == "diameter" ? "diameter_mm"
                : kind == "length" ? (entities.Count == 1 ? "length_mm" : "total_length_mm")
                : kind == "area" ? (entities.Count == 1 ? "area_mm2" : "total_area_mm2")
                : null;
            if (single == null) throw new BridgeCommandException("bad_request", "Unknown measure kind '" + kind + "'.");
            // When the chosen quantity was not readable for this selection, the error lists the
            // keys that were read so the caller can pick another kind.
            if (!all.ContainsKey(single))
                throw new BridgeCommandException("bad_request",
                    "'" + kind + "' does not apply to " + string.Join(" + ", entities) + ". Available: " + string.Join(", ", all.Keys) + ".");
            outData["value"] = all[single];
            // The unit comes from the key suffix: "deg" for angles, "mm2" for areas and "mm" for
            // everything else.
            outData["unit"] = single.EndsWith("deg") ? "deg" : single.EndsWith("mm2") ? "mm2" : "mm";
            // Also carry the companions (e.g. asking for radius returns radius+centre_distance).
            if (kind != "distance" && kind != "angle")
                foreach (var kv in all) outData[kv.Key] = kv.Value;
            return outData;
        }
    }
}
