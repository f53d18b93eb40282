/*
 * Exposes a fixed set of named SolidWorks operations to the agent and returns each result as a
 * plain dictionary. Execute picks the operation by tool name. The property, mass and export tools
 * go through RunBatch. RunBatch uses EnumerateDocuments to decide the scope: either the active
 * document alone, or a filtered and capped list of files from a folder. In folder scope, RunBatch
 * opens any document not already loaded and closes it again afterwards. Dimension listing,
 * dimension and material changes, and rebuilds act only on the active document, checked by
 * RequireActive. Lengths come from SolidWorks in metres and are reported in millimetres.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DrariLia.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace DrariLia.Copilot
{
    /// <summary>
    /// The tools the agent is allowed to call, and the only code that
    /// touches SolidWorks on its behalf.
    ///
    /// There is deliberately no "run this expression" tool here. Every tool
    /// is a named, typed operation with the same arguments on every call —
    /// batch, property writes, rebuilds, dimensions. If you want to make the
    /// assistant able to do something, add a named method and a case below;
    /// never an escape hatch that takes a string of code.
    /// </summary>
    public class ToolRegistry
    {
        /// <summary>Hard ceiling on how many documents one call may touch.</summary>
        public const int MaxBatchFiles = 500;

        /// <summary>
        /// Returned by Describe and quoted in the unknown-tool error. Each entry must match a case
        /// label in Execute, which compares against the trimmed, lower-cased name.
        /// </summary>
        public static readonly string[] SupportedTools = {
            "list_documents",
            "export_documents",
            "read_custom_properties",
            "write_custom_properties",
            "get_mass_properties",
            "rebuild_document",
            "set_material",
            "set_dimension",
            "list_dimensions",
        };

        /// <summary>
        /// The per-document step that RunBatch runs. It gets the open model and its path, which may
        /// be empty for an unsaved active document. It returns a mutable dictionary because
        /// RunBatch then writes its own "document" and "path" keys into it, replacing any the step
        /// set.
        /// </summary>
        private delegate Dictionary<string, object> DocumentWork(IModelDoc2 model, string path);

        private readonly ISldWorks _swApp;
        private readonly SwVersionInfo _versionInfo;

        public ToolRegistry(ISldWorks swApp, SwVersionInfo versionInfo)
        {
            // Every tool reaches SolidWorks through this reference, so a null application is
            // rejected here rather than on the first call.
            _swApp = swApp ?? throw new ArgumentNullException(nameof(swApp));
            _versionInfo = versionInfo;
        }

        /// <summary>Describes the tools for the hello handshake.</summary>
        public static object Describe() => new Dictionary<string, object>
        {
            ["tools"] = SupportedTools,
            ["max_batch_files"] = MaxBatchFiles,
            ["registry_version"] = "1.0",
        };

        /// <summary>
        /// Surrounding spaces and letter case in the tool name are ignored, so " Set_Material"
        /// reaches SetMaterial. A null name becomes empty and falls through to the unknown-tool
        /// error. Exceptions thrown by the tool methods are not caught here and pass straight to
        /// the caller.
        /// </summary>
        public object Execute(string toolName, BridgeArgs args)
        {
            switch ((toolName ?? "").Trim().ToLowerInvariant())
            {
                case "list_documents": return ListDocuments(args);
                case "export_documents": return ExportDocuments(args);
                case "read_custom_properties": return ReadCustomProperties(args);
                case "write_custom_properties": return WriteCustomProperties(args);
                case "get_mass_properties": return GetMassProperties(args);
                case "rebuild_document": return RebuildDocument(args);
                case "set_material": return SetMaterial(args);
                case "set_dimension": return SetDimension(args);
                case "list_dimensions": return ListDimensions(args);

                default:
                    // The message quotes the name exactly as it was received, not the normalised
                    // form that was matched.
                    throw new BridgeCommandException("unknown_command",
                        $"This SolidWorks add-in does not implement the tool '{toolName}'. " +
                        $"Supported: {string.Join(", ", SupportedTools)}");
            }
        }

        // ------------------------------------------------------------------
        // Documents and scope
        // ------------------------------------------------------------------

        /// <summary>Lists the documents in a folder scope. Read-only.</summary>
        private object ListDocuments(BridgeArgs args)
        {
            // With no folder given this returns folder null, count 0 and an empty list; unlike
            // RunBatch, it does not fall back to the active document.
            var files = EnumerateDocuments(args, out var folder);
            // size_kb is the byte length divided by 1024 and rounded to one decimal, so 2560 bytes
            // gives 2.5. modified is the local last-write time at minute precision.
            return new Dictionary<string, object>
            {
                ["folder"] = folder,
                ["count"] = files.Count,
                ["documents"] = files.Select(f => new Dictionary<string, object>
                {
                    ["name"] = f.Name,
                    ["path"] = f.FullName,
                    ["type"] = DocTypeFromExtension(f.Extension),
                    ["size_kb"] = Math.Round(f.Length / 1024.0, 1),
                    ["modified"] = f.LastWriteTime.ToString("yyyy-MM-dd HH:mm"),
                }).ToList(),
            };
        }

        /// <summary>
        /// Expand a folder scope into concrete files, filtered by type and
        /// capped at <see cref="MaxBatchFiles"/>. "No folder given" means the
        /// active document — those are the two scopes the spec allows.
        /// </summary>
        private List<FileInfo> EnumerateDocuments(BridgeArgs args, out string folder)
        {
            folder = args.GetString("folder", "");
            var files = new List<FileInfo>();
            // A blank or whitespace folder selects active-document scope. The only signal for this
            // is folder being set to null, which RunBatch tests before looking at the file list.
            if (string.IsNullOrWhiteSpace(folder)) { folder = null; return files; }

            // The folder's existence is checked before the type filter is parsed, so a missing
            // folder is reported as bad_request whatever file_types says.
            if (!Directory.Exists(folder))
                throw new BridgeCommandException("bad_request", $"Folder not found: {folder}");

            var types = args.GetStringList("file_types");
            bool recursive = args.GetBool("recursive", false);

            var extensions = new List<string>();
            // An empty file_types list means all three SolidWorks document kinds.
            if (types.Count == 0)
            {
                extensions.AddRange(new[] { ".sldprt", ".sldasm", ".slddrw" });
            }
            else
            {
                // Unrecognised type names are ignored. If every name is unrecognised, the
                // extension list stays empty, nothing matches, and the result is an empty list
                // rather than an error.
                foreach (var t in types)
                {
                    switch (t.Trim().ToLowerInvariant())
                    {
                        case "part": extensions.Add(".sldprt"); break;
                        case "assembly": extensions.Add(".sldasm"); break;
                        case "drawing": extensions.Add(".slddrw"); break;
                    }
                }
            }

            var option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            IEnumerable<FileInfo> matched;
            try
            {
                // Extensions are compared lower-cased, so "Bracket.SLDPRT" matches ".sldprt".
                matched = new DirectoryInfo(folder)
                    .GetFiles("*.*", option)
                    .Where(f => extensions.Contains(f.Extension.ToLowerInvariant()))
                    // Office does this too; skipping them avoids reading a
                    // half-written file or filling the folder with locks.
                    .Where(f => !f.Name.StartsWith("~", StringComparison.Ordinal));
            }
            catch (UnauthorizedAccessException ex)
            {
                // A permission failure while listing the folder is turned into a bridge error
                // instead of escaping as a raw exception.
                throw new BridgeCommandException("execution_failed", "Cannot read that folder: " + ex.Message);
            }

            // Sorting by full path gives a stable processing order from one call to the next. The
            // cap below is checked after filtering, so only matching documents count toward it.
            files = matched.OrderBy(f => f.FullName).ToList();

            // Going over the cap rejects the whole scope before any document is opened. Exactly
            // 500 documents is still allowed.
            if (files.Count > MaxBatchFiles)
                throw new BridgeCommandException("bad_request",
                    $"That scope contains {files.Count} documents, above the safety limit of {MaxBatchFiles}. " +
                    "Narrow the folder or turn off 'recursive', then try again.");
            return files;
        }

        /// <summary>
        /// Run <paramref name="work"/> against each document in scope and
        /// collect the results. For a folder scope, documents SolidWorks has
        /// not loaded are opened silently and closed again afterwards — a
        /// batch must never leave a pile of drawings open, and must never
        /// bring a window to the front.
        /// </summary>
        private Dictionary<string, object> RunBatch(BridgeArgs args, DocumentWork work)
        {
            var files = EnumerateDocuments(args, out var folder);

            // In active-document scope, exceptions from the work step are not caught. They leave
            // Execute as errors, whereas in folder scope each failure becomes an entry in the
            // failures list and the loop carries on.
            if (folder == null)
            {
                var model = RequireActive();
                var path = model.GetPathName();
                var single = work(model, path);
                // The active document is labelled by its title, because its path may be empty if
                // it has never been saved.
                single["document"] = model.GetTitle();
                single["path"] = path;
                return new Dictionary<string, object>
                {
                    ["scope"] = "active_document",
                    ["processed"] = 1,
                    ["failed"] = 0,
                    ["results"] = new List<object> { single },
                };
            }

            var results = new List<object>();
            var failures = new List<object>();

            foreach (var file in files)
            {
                IModelDoc2 model = null;
                bool openedByUs = false;
                try
                {
                    // A document the user already has open is reused and left open afterwards.
                    // Only documents this loop opened itself are closed in the finally block.
                    model = FindAlreadyOpen(file.FullName);
                    if (model == null)
                    {
                        model = OpenSilently(file.FullName);
                        openedByUs = true;
                    }
                    if (model == null)
                        throw new InvalidOperationException("SolidWorks could not open the file.");

                    // Anything the step throws, including InvalidOperationException from
                    // validation or saving, is recorded against this file, and the batch moves on
                    // to the next one.
                    var res = work(model, file.FullName);
                    res["document"] = file.Name;
                    res["path"] = file.FullName;
                    results.Add(res);
                }
                catch (Exception ex)
                {
                    failures.Add(new Dictionary<string, object>
                    {
                        ["document"] = file.Name,
                        ["path"] = file.FullName,
                        ["error"] = ex.Message,
                    });
                    PluginLog.WriteLine($"[Copilot] Batch: {file.Name} failed: {ex.Message}");
                }
                finally
                {
                    // Closing sits in finally, so it runs whether the step succeeded or failed.
                    // The document is closed by title, and errors while closing are ignored so
                    // that one stuck document does not stop the batch.
                    if (openedByUs && model != null)
                    {
                        try { _swApp.CloseDoc(model.GetTitle()); } catch { /* best effort */ }
                    }
                }
            }

            // A folder with no matching files still returns folder scope, with processed and
            // failed both 0 and empty lists.
            return new Dictionary<string, object>
            {
                ["scope"] = "folder",
                ["folder"] = folder,
                ["processed"] = results.Count,
                ["failed"] = failures.Count,
                ["results"] = results,
                ["failures"] = failures,
                ["summary"] = $"{results.Count} processed, {failures.Count} failed",
            };
        }

        private IModelDoc2 OpenSilently(string path)
        {
            // The document-type constant is taken from the extension, and an unrecognised
            // extension is opened as a part.
            int docType = DocTypeConstant(Path.GetExtension(path));
            int errors = 0, warnings = 0;
            // Silent: no window appears while a batch works through a folder.
            var opened = _swApp.OpenDoc6(path, docType,
                (int)swOpenDocOptions_e.swOpenDocOptions_Silent,
                "", ref errors, ref warnings);
            // A null result becomes an exception carrying the OpenDoc6 error code, which RunBatch
            // then records as that file's failure message.
            if (opened == null)
                throw new InvalidOperationException($"OpenDoc6 failed (error code {errors}).");
            return opened;
        }

        private IModelDoc2 FindAlreadyOpen(string path)
        {
            try
            {
                // Walks the list of documents SolidWorks has loaded, comparing each one's path
                // with the requested path.
                var doc = _swApp.IGetFirstDocument2();
                while (doc != null)
                {
                    string docPath = null;
                    // A document whose path cannot be read is treated as having no path and is
                    // skipped.
                    try { docPath = doc.GetPathName(); } catch { }
                    // Full paths are compared case-insensitively. An unsaved document has an empty
                    // path, so it never matches.
                    if (!string.IsNullOrEmpty(docPath) &&
                        string.Equals(docPath, path, StringComparison.OrdinalIgnoreCase))
                        return doc;
                    doc = (ModelDoc2)doc.GetNext();
                }
            }
            catch { /* fall through: treated as not open */ }
            // Any failure during the walk is reported as "not open", which makes RunBatch open the
            // file silently and close it afterwards.
            return null;
        }

        private IModelDoc2 RequireActive(params string[] allowedTypes)
        {
            IModelDoc2 active;
            // A failure while reading ActiveDoc is treated the same as no document being open.
            try { active = _swApp.ActiveDoc as IModelDoc2; } catch { active = null; }

            if (active == null)
                throw new BridgeCommandException("no_active_document",
                    "No document is open in SolidWorks. Open one, or give me a folder to work on instead.");

            // When no types are given, any active document is accepted, including one whose type
            // resolves to "unknown".
            if (allowedTypes != null && allowedTypes.Length > 0)
            {
                string type = DocTypeName(active);
                // For example, RequireActive("part") with a drawing active fails with "This needs
                // part; the active document is a drawing." An "unknown" type never matches a
                // restricted list.
                if (!allowedTypes.Contains(type, StringComparer.OrdinalIgnoreCase))
                    throw new BridgeCommandException("wrong_document_type",
                        $"This needs {string.Join(" or ", allowedTypes)}; the active document is a {type}.");
            }
            return active;
        }

        // ------------------------------------------------------------------
        // Documents: types
        // ------------------------------------------------------------------
        private static string DocTypeName(IModelDoc2 model)
        {
            try
            {
                // GetType here is the SolidWorks document-type call, which returns an int that is
                // cast to swDocumentTypes_e. A call that fails maps to "unknown".
                switch ((swDocumentTypes_e)model.GetType())
                {
                    case swDocumentTypes_e.swDocPART: return "part";
                    case swDocumentTypes_e.swDocASSEMBLY: return "assembly";
                    case swDocumentTypes_e.swDocDRAWING: return "drawing";
                    default: return "unknown";
                }
            }
            catch { return "unknown"; }
        }

        /// <summary>
        /// Used only for listing, where the files are not opened. Null or unrecognised extensions
        /// give "unknown".
        /// </summary>
        private static string DocTypeFromExtension(string extension)
        {
            switch ((extension ?? "").ToLowerInvariant())
            {
                case ".sldprt": return "part";
                case ".sldasm": return "assembly";
                case ".slddrw": return "drawing";
                default: return "unknown";
            }
        }

        /// <summary>
        /// A null or unrecognised extension falls back to the part constant.
        /// </summary>
        private static int DocTypeConstant(string extension)
        {
            switch ((extension ?? "").ToLowerInvariant())
            {
                case ".sldasm": return (int)swDocumentTypes_e.swDocASSEMBLY;
                case ".slddrw": return (int)swDocumentTypes_e.swDocDRAWING;
                default: return (int)swDocumentTypes_e.swDocPART;
            }
        }

        // ------------------------------------------------------------------
        // Custom properties
        // ------------------------------------------------------------------
        private static Dictionary<string, string> ReadPropertiesFrom(IModelDoc2 model,
            List<string> wanted)
        {
            var values = new Dictionary<string, string>();
            try
            {
                // The empty configuration name selects the document-level property set rather than
                // one configuration's set.
                var manager = model.Extension.get_CustomPropertyManager("");
                var names = manager.GetNames() as string[];
                // When SolidWorks reports no names, an empty dictionary is returned.
                if (names == null) return values;

                foreach (var name in names)
                {
                    // A null or empty wanted list returns every property. Names are matched
                    // case-insensitively, and a requested name the document lacks is simply absent
                    // from the result. Keys keep the document's own spelling.
                    if (wanted != null && wanted.Count > 0 &&
                        !wanted.Any(w => string.Equals(w, name, StringComparison.OrdinalIgnoreCase)))
                        continue;

                    // The resolved output is kept, so a property defined by an expression is
                    // reported as its evaluated text. A null value is stored as an empty string.
                    manager.Get5(name, false, out _, out var resolved, out _);
                    values[name] = resolved ?? "";
                }
            }
            catch (Exception ex)
            {
                // A failure part way through is logged, not thrown. Whatever was read so far is
                // returned, and the document still counts as processed.
                PluginLog.WriteLine($"[Copilot] Property read failed: {ex.Message}");
            }
            return values;
        }

        // ------------------------------------------------------------------
        // Read / write custom properties
        // ------------------------------------------------------------------
        private object ReadCustomProperties(BridgeArgs args)
        {
            // The list of wanted properties is read once, outside the step, and shared by every
            // document in the batch.
            var wanted = args.GetStringList("properties");
            return RunBatch(args, (model, path) =>
            {
                var values = ReadPropertiesFrom(model, wanted);
                return new Dictionary<string, object>
                {
                    ["properties"] = values,
                    ["property_count"] = values.Count,
                };
            });
        }

        /// <summary>Mass, volume, surface area and (for parts) material.</summary>
        private object GetMassProperties(BridgeArgs args)
        {
            return RunBatch(args, (model, path) =>
            {
                string material = null;
                try
                {
                    // GetMaterialPropertyName2 reports what is actually
                    // assigned; an empty name on a part means "no material",
                    // which is a useful thing to know, not an error.
                    if (model is IPartDoc part)
                        material = part.GetMaterialPropertyName2("", out _);
                }
                catch { material = null; }

                double[] massProps = null;
                try
                {
                    // Reading mass properties can fail, for example on a drawing, and that is
                    // reported as this document's failure rather than as an empty result.
                    massProps = (double[])model.Extension.GetMassProperties2(1, out _, false);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("Mass properties unavailable: " + ex.Message);
                }

                // An array with fewer than 12 values is treated as no result, because indices 0
                // through 5 are read below.
                if (massProps == null || massProps.Length < 12)
                    throw new InvalidOperationException("SolidWorks returned no mass properties.");

                // Values are converted from SI units. A volume of 1e-6 m^3 becomes 1000 mm^3, area
                // in m^2 is multiplied by 1e6, and the centre of mass in metres is multiplied by
                // 1000 and rounded to 4 places. Mass stays in kilograms, rounded to 6 places.
                return new Dictionary<string, object>
                {
                    // An empty material name is reported as null, with a
                    // separate flag saying whether any material is assigned.
                    ["material"] = string.IsNullOrWhiteSpace(material) ? null : material,
                    ["material_assigned"] = !string.IsNullOrWhiteSpace(material),
                    // Index 5 is mass; 3 is volume (m^3); 4 is surface area
                    ["mass_kg"] = Math.Round(massProps[5], 6),
                    ["volume_mm3"] = Math.Round(massProps[3] * 1e9, 2),
                    ["surface_area_mm2"] = Math.Round(massProps[4] * 1e6, 2),
                    ["center_of_mass_mm"] = new[]
                    {
                        Math.Round(massProps[0] * 1000, 4),
                        Math.Round(massProps[1] * 1000, 4),
                        Math.Round(massProps[2] * 1000, 4),
                    },
                };
            });
        }

        // ------------------------------------------------------------------
        // Dimensions
        // ------------------------------------------------------------------

        /// <summary>Lists driving dimensions on every feature. Read-only.</summary>
        private object ListDimensions(BridgeArgs args)
        {
            // Works only on the active part or assembly; there is no folder scope for this tool.
            var model = RequireActive("part", "assembly");
            string featureFilter = args.GetString("feature", "");

            var found = new List<Dictionary<string, object>>();
            // Walks the top-level features in tree order, and CollectDimensions descends into
            // their sub-features.
            var feature = (IFeature)model.FirstFeature();
            while (feature != null)
            {
                try
                {
                    string featureName = feature.Name;
                    // The filter is a case-insensitive substring test, so "boss" matches
                    // "Boss-Extrude1". It applies only to top-level names. Sub-features of a
                    // matching feature are collected whatever their names, while those of a
                    // non-matching feature are never visited.
                    if (string.IsNullOrEmpty(featureFilter) ||
                        featureName.IndexOf(featureFilter, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        CollectDimensions(feature, featureName, found);
                    }
                }
                catch { }
                feature = (IFeature)feature.GetNextFeature();
            }

            // found.Count counts every collected dimension, including sub-feature ones and any
            // reported as driven.
            return new Dictionary<string, object>
            {
                ["document"] = model.GetTitle(),
                ["count"] = found.Count,
                ["dimensions"] = found,
                ["note"] = found.Count == 0
                    ? "No driving dimensions found. Imported (dumb) solids have no parametric dimensions to change."
                    : "Use the 'name' value verbatim with set_dimension.",
            };
        }

        private static void CollectDimensions(IFeature feature, string featureName,
            List<Dictionary<string, object>> into)
        {
            // Visits each display dimension attached to this feature in turn. A failure on one
            // dimension skips only that dimension.
            var display = feature.GetFirstDisplayDimension() as IDisplayDimension;
            while (display != null)
            {
                try
                {
                    // Only the first underlying dimension of each display dimension is read.
                    var dim = display.GetDimension2(0);
                    if (dim != null)
                    {
                        // SolidWorks returns this value in metres.
                        var valueM = Convert.ToDouble(((Array)dim.GetSystemValue3((int)swInConfigurationOpts_e.swThisConfiguration, null)).GetValue(0));
                        // value_mm is the metre value multiplied by 1000 and rounded to 4 places,
                        // so 0.025 m becomes 25.
                        into.Add(new Dictionary<string, object>
                        {
                            ["name"] = dim.FullName,          // e.g. "D1@Sketch1"
                            ["feature"] = featureName,
                            ["value_mm"] = Math.Round(valueM * 1000.0, 4),
                            ["driven"] = dim.DrivenState == (int)swDimensionDrivenStates_e.swDimensionDriven,
                        });
                    }
                }
                catch { }
                display = feature.GetNextDisplayDimension(display) as IDisplayDimension;
            }

            try
            {
                // Recursion picks up dimensions owned by sub-features, each reported under that
                // sub-feature's own name. An error while walking the sub-features silently ends
                // the walk at that level.
                var sub = feature.GetFirstSubFeature() as IFeature;
                while (sub != null)
                {
                    CollectDimensions(sub, sub.Name, into);
                    sub = sub.GetNextSubFeature() as IFeature;
                }
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // Exports
        // ------------------------------------------------------------------

        private static readonly Dictionary<string, string> ExportExtensions =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["step"] = ".STEP",
            ["iges"] = ".IGS",
            ["dxf"] = ".DXF",
            ["dwg"] = ".DWG",
            ["pdf"] = ".PDF",
            ["stl"] = ".STL",
            ["png"] = ".PNG",
        };

        private object ExportDocuments(BridgeArgs args)
        {
            // The format is lower-cased before lookup, so "STEP" and "step" both select the .STEP
            // extension.
            string format = args.GetString("format").Trim().ToLowerInvariant();
            if (!ExportExtensions.TryGetValue(format, out var extension))
                throw new BridgeCommandException("bad_request",
                    $"Unsupported export format '{format}'. Supported: " +
                    string.Join(", ", ExportExtensions.Keys));

            string outputFolder = args.GetString("output_folder", "");
            bool overwrite = args.GetBool("overwrite", false);

            if (!string.IsNullOrWhiteSpace(outputFolder))
            {
                // The output folder is created once, before any document is opened, even if every
                // document is later skipped.
                try { Directory.CreateDirectory(outputFolder); }
                catch (Exception ex)
                {
                    throw new BridgeCommandException("bad_request",
                        $"Cannot create the output folder '{outputFolder}': {ex.Message}");
                }
            }

            return RunBatch(args, (model, path) =>
            {
                string source = string.IsNullOrEmpty(path) ? null : path;
                // An unsaved document has no location to export beside.
                if (source == null)
                    throw new InvalidOperationException(
                        "This document has never been saved, so there is no location to export beside. Save it first.");

                // For C:\Parts\Bracket.SLDPRT with "step", the output is Bracket.STEP, either
                // beside the source or in output_folder. With an output folder and a recursive
                // scan, files that share a base name in different subfolders map to the same
                // target.
                string fileName = Path.GetFileNameWithoutExtension(source) + extension;
                string target = Path.Combine(
                    string.IsNullOrWhiteSpace(outputFolder) ? Path.GetDirectoryName(source) : outputFolder,
                    fileName);
                // The existing-file check comes before format validation, so a document whose
                // output already exists is reported as skipped even if the format would not apply
                // to it.
                if (File.Exists(target) && !overwrite)
                    return new Dictionary<string, object>
                    {
                        ["skipped"] = true,
                        ["reason"] = "output already exists (overwrite=false)",
                        ["output"] = target,
                    };

                // An incompatible format throws here, which becomes a failure entry in folder
                // scope or an error in active-document scope.
                ValidateFormatForDocument(model, format);

                // SaveAs picks the format from the target extension.
                int errors = 0, warnings = 0;
                bool ok = model.Extension.SaveAs(target,
                    (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                    (int)swSaveAsOptions_e.swSaveAsOptions_Silent,
                    null, ref errors, ref warnings);
                if (!ok)
                    throw new InvalidOperationException(
                        $"SaveAs to {format.ToUpperInvariant()} failed (error {errors}).");

                // warnings is the count SaveAs reported back; a successful export can still carry
                // warnings.
                return new Dictionary<string, object>
                {
                    ["exported"] = true,
                    ["output"] = target,
                    ["format"] = format,
                    ["warnings"] = warnings,
                };
            });
        }

        /// <summary>
        /// Refuse obviously-wrong conversions up front, in plain terms.
        /// </summary>
        private static void ValidateFormatForDocument(IModelDoc2 model, string format)
        {
            string type = DocTypeName(model);

            // Only drawings may be exported to PDF; parts and assemblies are refused.
            if (format == "pdf" && type != "drawing")
                throw new InvalidOperationException(
                    $"PDF export applies to drawings; this is a {type}. Generate a drawing first, or export STEP for the 3D geometry.");

            // For DXF and DWG only parts are checked further; assemblies and drawings pass through
            // to SaveAs.
            if (format == "dxf" || format == "dwg")
            {
                // These are the sheet-metal flat-pattern export even for a
                // part, so only flag documents that look non-metal.
                if (type == "part")
                {
                    bool isSheetMetal = false;
                    try
                    {
                        object[] bodies = (model as IPartDoc)?.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[];
                        // Require an actual sheet-metal feature and at least
                        // one solid body.
                        isSheetMetal = HasSheetMetalFeature(model);
                        // At least one solid body is required as well as a sheet-metal feature;
                        // with no bodies the flag is cleared.
                        if (bodies == null || bodies.Length == 0)
                        {
                            isSheetMetal = false;
                        }
                    }
                    catch { }
                    // If the body query throws, the flag is still false, so the part is refused.
                    if (!isSheetMetal)
                        throw new InvalidOperationException(
                            "DXF/DWG export of a part exports the sheet-metal flat pattern, but this part has no sheet-metal features. Use STEP for solid geometry.");
                }
            }

            // STL is refused only for drawings; both parts and assemblies reach SaveAs.
            if (format == "stl" && type == "drawing")
                throw new InvalidOperationException(
                    "STL is a 3D mesh format; a drawing cannot be exported to it.");
        }

        private static bool HasSheetMetalFeature(IModelDoc2 model)
        {
            try
            {
                // Only top-level features are walked. It returns true at the first feature whose
                // type name is in the list, and false if the walk fails.
                var feature = (IFeature)model.FirstFeature();
                while (feature != null)
                {
                    string type = feature.GetTypeName2();
                    if (type == "SheetMetal" || type == "SolidToSheetMetal" ||
                        type == "SMBaseFlange" || type == "FlatPattern")
                    {
                        return true;
                    }
                    feature = (IFeature)feature.GetNextFeature();
                }
            }
            catch { }
            return false;
        }

        private object WriteCustomProperties(BridgeArgs args)
        {
            var updates = args.GetStringMap("properties");
            // An empty map is rejected before any document is opened, so a mistaken call touches
            // nothing.
            if (updates.Count == 0)
                throw new BridgeCommandException("bad_request",
                    "No properties were supplied. Pass a map such as {\"Revision\": \"B\"}.");
            bool onlyIfMissing = args.GetBool("only_if_missing", false);

            return RunBatch(args, (model, path) =>
            {
                var manager = model.Extension.get_CustomPropertyManager("");
                // Existing names are read once, before any write, so the only_if_missing test
                // reflects the document as it was before this call.
                var existingNames = manager.GetNames() as string[] ?? new string[0];

                var applied = new Dictionary<string, string>();
                var skipped = new Dictionary<string, string>();

                foreach (var pair in updates)
                {
                    // The match is case-insensitive, so with only_if_missing, an update for
                    // "Revision" is skipped when the document already has "revision".
                    bool exists = existingNames.Any(n => string.Equals(n, pair.Key, StringComparison.OrdinalIgnoreCase));
                    if (exists && onlyIfMissing)
                    {
                        skipped[pair.Key] = "already set (only_if_missing)";
                        continue;
                    }

                    // Each value is written as text and replaces any existing value, so the
                    // property's previous type is not kept.
                    int add = manager.Add3(pair.Key,
                        (int)swCustomInfoType_e.swCustomInfoText,
                        pair.Value ?? "",
                        (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
                    // Add3 returns 0 when the value was added or changed.
                    if (add == 0)
                    {
                        applied[pair.Key] = pair.Value ?? "";
                    }
                    else
                    {
                        skipped[pair.Key] = $"SolidWorks rejected the value (code {add})";
                    }
                }

                bool saved = false;
                // The document is saved only when at least one value was applied. If every value
                // was skipped, nothing is saved and saved stays false.
                if (applied.Count > 0)
                {
                    int errors = 0, warnings = 0;
                    // A failed save throws, so in folder scope the whole document is listed as a
                    // failure even though its properties were changed in memory.
                    saved = model.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref errors, ref warnings);
                    if (!saved)
                        throw new InvalidOperationException(
                            $"Properties were set but the file could not be saved (error {errors}). It may be read-only or checked into PDM.");
                }

                return new Dictionary<string, object>
                {
                    ["applied"] = applied,
                    ["skipped"] = skipped,
                    ["saved"] = saved,
                };
            });
        }

        // ------------------------------------------------------------------
        // Rebuild
        // ------------------------------------------------------------------
        private object RebuildDocument(BridgeArgs args)
        {
            // Works on the active document of any type; there is no folder scope for rebuilds.
            var model = RequireActive();
            bool forceAll = args.GetBool("force", false);

            // EditRebuild3 rebuilds only what is out of date; ForceRebuild3
            // rebuilds everything. Either returns whether the rebuild succeeded.
            bool allSucceeded = forceAll
                ? model.ForceRebuild3(false)
                : model.EditRebuild3();

            var problems = new List<string>();
            try
            {
                // After the rebuild, scans the top-level features for error codes. Warnings are
                // left out, and a failure during the scan keeps whatever problems were found so
                // far.
                var feature = (IFeature)model.FirstFeature();
                while (feature != null)
                {
                    int err = feature.GetErrorCode2(out bool isWarning);
                    if (err != (int)swFeatureError_e.swFeatureErrorNone && !isWarning)
                        problems.Add($"{feature.Name}: rebuild error {err}");
                    feature = (IFeature)feature.GetNextFeature();
                }
            }
            catch { /* best effort */ }

            // problems holds at most the first 40 entries, while problem_count gives the full
            // number found.
            return new Dictionary<string, object>
            {
                ["document"] = model.GetTitle(),
                ["rebuilt"] = allSucceeded,
                ["forced"] = forceAll,
                ["problem_count"] = problems.Count,
                ["problems"] = problems.Take(40).ToList(),
            };
        }

        // ------------------------------------------------------------------
        // Material
        // ------------------------------------------------------------------
        private object SetMaterial(BridgeArgs args)
        {
            // Only an active part is accepted, and the cast to IPartDoc below relies on that
            // check.
            var model = RequireActive("part");
            string material = args.GetString("material").Trim();
            string database = args.GetString("database", "");

            var part = (IPartDoc)model;

            string before = null;
            // The previous name is read first, because success is judged by comparing the name
            // before and after the change.
            try { before = part.GetMaterialPropertyName2("", out _); } catch { }

            part.SetMaterialPropertyName2("", database, material);

            string after = null;
            try { after = part.GetMaterialPropertyName2("", out _); } catch { }

            // Success is judged by reading the name back. An empty result, or one equal to the old
            // name ignoring case, is treated as rejected. Re-applying the material the part
            // already has therefore also raises this error.
            if (string.IsNullOrWhiteSpace(after) ||
                string.Equals(after, before, StringComparison.OrdinalIgnoreCase))
            {
                throw new BridgeCommandException("execution_failed",
                    $"SolidWorks did not accept the material '{material}'. " +
                    "The name must match a material in the library exactly " +
                    "(for example '1060 Alloy', 'AISI 304', 'Plain Carbon Steel').");
            }

            int errors = 0, warnings = 0;
            // The part is saved after a material change is accepted.
            model.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref errors, ref warnings);

            return new Dictionary<string, object>
            {
                ["document"] = model.GetTitle(),
                ["material_before"] = before,
                ["material_after"] = after,
            };
        }

        // ------------------------------------------------------------------
        // Dimensions
        // ------------------------------------------------------------------
        private object SetDimension(BridgeArgs args)
        {
            var model = RequireActive("part", "assembly");
            string name = args.GetString("dimension").Trim();
            // value_mm is the only unit accepted here; it is converted to metres below.
            double valueMm = args.GetDouble("value_mm");
            bool rebuild = args.GetBool("rebuild", true);

            // Zero and negative values are rejected before the document is looked at.
            if (valueMm <= 0)
                throw new BridgeCommandException("bad_request",
                    $"A dimension must be greater than zero; got {valueMm}mm.");

            // The lookup uses the full name exactly as list_dimensions reports it.
            var dim = (IDimension)model.Parameter(name);
            if (dim == null)
                throw new BridgeCommandException("bad_request",
                    $"No dimension named '{name}' in this document. " +
                    "Run list_dimensions to get the exact names (they look like 'D1@Sketch1').");

            // SetSystemValue3 takes metres, but this bridge only works in
            // millimetres: converting inside the plugin is what stops a
            // metres-vs-mm slip from quietly resizing a part to a size 1000x
            // too small.
            double valueM = valueMm / 1000.0;
            // The old value is read from the current configuration only, in metres.
            double before = Convert.ToDouble(((Array)dim.GetSystemValue3((int)swInConfigurationOpts_e.swThisConfiguration, null)).GetValue(0));

            // The new value is applied to all configurations, while the before value came from the
            // current configuration alone. For example, 25 mm is sent as 0.025.
            int status = dim.SetSystemValue3(valueM,
                (int)swSetValueInConfiguration_e.swSetValue_InAllConfigurations, null);
            if (status != (int)swSetValueReturnStatus_e.swSetValue_Successful)
                throw new BridgeCommandException("execution_failed",
                    $"SolidWorks refused the new value for '{name}' (status {status}). " +
                    "It may be a driven dimension or locked by an equation.");

            bool rebuilt = false;
            var problems = new List<string>();
            // Rebuilding defaults to on. A failed rebuild is recorded in problems rather than
            // thrown, so the new value stays applied.
            if (rebuild)
            {
                rebuilt = model.EditRebuild3();
                if (!rebuilt)
                    problems.Add("The model did not rebuild cleanly at the new value. " +
                                 "Check the feature tree for errors, or undo in SolidWorks.");
            }

            // value_after_mm echoes the requested value rather than reading it back.
            // value_before_mm is the earlier metre value multiplied by 1000 and rounded to 4
            // places.
            return new Dictionary<string, object>
            {
                ["dimension"] = name,
                ["value_before_mm"] = Math.Round(before * 1000.0, 4),
                ["value_after_mm"] = valueMm,
                ["rebuilt"] = rebuilt,
                ["problems"] = problems,
            };
        }
    }
}
