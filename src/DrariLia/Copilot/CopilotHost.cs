/*
 * Connects a local request bridge to a live SolidWorks session and answers each named command it
 * receives. The constructor builds a ComDispatcher that marshals work onto the SolidWorks UI
 * thread, a CopilotCommandRouter that runs handlers through it, and a feature extractor. Start
 * then registers every command group and only afterwards starts the LocalBridgeServer. Handlers
 * read their arguments through BridgeArgs and act on the active, named or session document. They
 * return plain dictionaries for the bridge to serialise, or throw BridgeCommandException with a
 * code. The _designExecutors map lets the session, reset and verb commands reach the same
 * CadCommandExecutor across requests, while the volatile progress fields feed the status the
 * router reports and _cancelRequested lets cancel_operation stop a folder batch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DrariLia.Core;
using DrariLia.Models;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace DrariLia.Copilot
{
    /// <summary>
    /// The Design Copilot's attachment to SolidWorks: owns the COM dispatcher,
    /// the command router and the local bridge, and registers every capability
    /// the sidecar can call.
    /// </summary>
    public class CopilotHost : IDisposable
    {
        // ---- Pillar 3: automation ----
        private ToolRegistry _toolRegistry;
        /// <summary>
        /// Both Pillar 3 objects stay null until RegisterAutomationCommands runs inside Start, so
        /// run_tool and run_macro only work after a successful Start.
        /// </summary>
        private MacroSandbox _macroSandbox;

        /// <summary>
        /// The SolidWorks application every handler talks to; it may be null, in which case
        /// ActiveDocOrNull yields null and the status reports Connected as false.
        /// </summary>
        private readonly SolidWorks.Interop.sldworks.ISldWorks _swApp;
        /// <summary>
        /// Only its ToString text reaches the status payload; ToolRegistry also receives it when
        /// the automation commands are registered.
        /// </summary>
        private readonly SwVersionInfo _versionInfo;
        /// <summary>
        /// Starts drawing generation for whatever document is active and takes no document
        /// argument, so callers must activate the target first. When null, generate_drawing and
        /// generate_drawings_batch both fail with not_implemented.
        /// </summary>
        private readonly Action _generateDrawingCallback;
        /// <summary>
        /// Optional predicate that reports whether a drawing generation is still running.
        /// generate_drawing and verify_drawing skip their busy check when it is null, but the batch
        /// refuses to run without it because it has to wait for each drawing.
        /// </summary>
        private readonly Func<bool> _isDrawingGenerationActive;

        /// <summary>
        /// Created once in the constructor and disposed in Dispose; ProcessOneDrawing and
        /// HandleVerifyDrawing call Invoke on it directly, while other handlers are run through the
        /// router that wraps it.
        /// </summary>
        private ComDispatcher _dispatcher;
        /// <summary>
        /// Holds the command table that the Register* methods fill; LocalBridgeServer receives it
        /// in Start and dispatches incoming requests through it.
        /// </summary>
        private CopilotCommandRouter _router;
        /// <summary>
        /// Assigned only when Start reaches bridge creation and cleared again in Dispose, so
        /// IsRunning and Port read false and 0 before Start and after Dispose.
        /// </summary>
        private LocalBridgeServer _bridge;
        /// <summary>
        /// Used by DescribeModel for the quick summary and, when geometry is asked for, the B-Rep
        /// enrichment of the same data object.
        /// </summary>
        private DrariLia.Core.FeatureExtractor _featureExtractor;

        // State of a long-running operation, surfaced through bridge status so the
        // desktop can show real progress instead of a spinner (contract §4.1/PLAN §7).
        private volatile string _activeOperation;
        /// <summary>
        /// Every writer in this class builds a new dictionary and swaps the reference instead of
        /// editing the one already published, so a status reader that copies it never copies a
        /// dictionary that is being changed.
        /// </summary>
        private volatile Dictionary<string, object> _activeProgress;
        // Raised by cancel_operation and checked by the drawing-batch loop between
        // parts, so a long folder job can be stopped cleanly (contract §3.3).
        private volatile bool _cancelRequested;
        // How long one drawing is allowed to take before the batch gives up on it.
        private const int DrawingWaitTimeoutMs = 1_200_000; // 20 minutes
        // Most documents we will process in one generate_drawings_batch call (applies to folder
        // or explicit file-list mode). The desktop/CLI may pass max_files below this; larger
        // jobs split across several runs.
        private const int DefaultBatchDrawingMax = 50;
        /// <summary>
        /// max_files is clamped into the range from 1 to this value: 250 becomes 100, and 0 or a
        /// negative number falls back to DefaultBatchDrawingMax, which is 50.
        /// </summary>
        private const int HardBatchDrawingMax = 100;

        // Error slot for ActivateDoc3 calls.
        private int _activateErrors;
        // Latest snapshot fed by the drawing-generation progress sink.
        private volatile Dictionary<string, object> _drawingProgress;

        /// <summary>
        /// Only wires objects together; apart from handing swApp to the feature extractor it makes
        /// no SolidWorks calls, and nothing is registered or listening until Start runs.
        /// </summary>
        public CopilotHost(
            SolidWorks.Interop.sldworks.ISldWorks swApp,
            SwVersionInfo versionInfo,
            System.Windows.Forms.Control marshaller,
            Action generateDrawingCallback,
            Func<bool> isDrawingGenerationActive = null)
        {
            _swApp = swApp;
            _versionInfo = versionInfo;
            _generateDrawingCallback = generateDrawingCallback;
            _isDrawingGenerationActive = isDrawingGenerationActive;
            // The dispatcher is bound to the marshaller control's thread and uses its own default
            // timeout for every marshalled call.
            _dispatcher = new ComDispatcher(marshaller, timeoutMs: ComDispatcher.DefaultTimeoutMs);
            // The router dispatches its handlers through the dispatcher created just above, which
            // is why the dispatcher must be built first.
            _router = new CopilotCommandRouter(_dispatcher);
            _featureExtractor = new DrariLia.Core.FeatureExtractor(swApp);
        }

        /// <summary>
        /// True only while a bridge exists and reports itself running; a Start that failed part way
        /// leaves this false.
        /// </summary>
        public bool IsRunning => _bridge != null && _bridge.IsRunning;
        /// <summary>
        /// Zero stands for no bridge, either before Start or after Dispose.
        /// </summary>
        public int Port => _bridge?.Port ?? 0;

        /// <summary>
        /// Registers every command and starts the local bridge. Returns false (and leaves
        /// the drawing add-in untouched) when the bridge cannot be brought up.
        /// </summary>
        public bool Start()
        {
            // Any exception from registration or bridge start-up is caught below and turned into a
            // false return, so a failure here never propagates into the add-in.
            try
            {
                // Checked before anything is registered: without a working marshaller no
                // SolidWorks call could reach the UI thread, so the host gives up early and
                // returns false.
                if (!_dispatcher.EnsureMarshaller())
                {
                    PluginLog.WriteLine("[Copilot] Cannot marshal calls onto the SolidWorks main thread; the Design Copilot bridge will not be started. The drawing add-in is unaffected.");
                    return false;
                }

                // Every command group is registered before the bridge is constructed, so the first
                // request the bridge accepts already finds a complete command table and the status
                // provider.
                RegisterCoreCommands();
                RegisterModelingCommands();
                RegisterAutomationCommands();
                RegisterImportCommands();
                RegisterVerifyCommands();
                RegisterVerbCommands();

                // The bridge gets both the dispatcher and the router; its own Start result decides
                // what this method returns.
                _bridge = new LocalBridgeServer(_dispatcher, _router);
                var started = _bridge.Start();
                if (started)
                {
                    // The command count comes from the router's registered names, so it reflects
                    // every Register call made above.
                    PluginLog.WriteLine("[Copilot] Design Copilot bridge ready with " + _router.CommandNames.Count() + " commands.");
                }
                return started;
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[Copilot] Host failed to start: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The bridge is disposed before the dispatcher so no new request can arrive while the
        /// dispatcher shuts down; each disposal has its own try so a failure in the first does not
        /// skip the second.
        /// </summary>
        public void Dispose()
        {
            try { _bridge?.Dispose(); } catch { }
            _bridge = null;
            try { _dispatcher?.Dispose(); } catch { }
        }

        // ------------------------------------------------------------------
        // Pillar 3: tool registry + guarded macros
        // ------------------------------------------------------------------

        /// <summary>
        /// Pillar 3: vetted tool registry + best-effort CAD compile-and-run sandbox.
        /// Registrations only; no behaviour change unless the cloud calls a new
        /// command.
        /// </summary>
        private void RegisterAutomationCommands()
        {
            // Building these here rather than in the constructor ties them to a Start call; both
            // receive the same SolidWorks application as the rest of the host.
            _toolRegistry = new ToolRegistry(_swApp, _versionInfo);
            _macroSandbox = new MacroSandbox(_swApp);

            // list_tools ignores its request and returns the static registry description, so it
            // needs no document and is marked non-mutating without the timeout gate.
            _router.Register("list_tools", _ => ToolRegistry.Describe(),
                mutates: false, timeoutGate: false,
                description: "Pillar 3: enumerate the vetted automation tools this build supports.");

            // run_tool and run_macro are both flagged as mutating and gated, since they act on the
            // live session.
            _router.Register("run_tool", HandleRunTool,
                mutates: true, timeoutGate: true,
                description: "Pillar 3: execute one vetted automation tool.");

            _router.Register("run_macro", HandleRunMacro,
                mutates: true, timeoutGate: true,
                description: "Pillar 3: compile and run generated C# (approval-gated fallback).");
        }

        /// <summary>
        /// Executes one registered tool on the dispatcher thread.
        /// </summary>
        private object HandleRunTool(BridgeRequest request)
        {
            // The tool's own arguments travel nested under parameters; when that key is absent an
            // empty dictionary is wrapped instead, so every tool receives a BridgeArgs object
            // rather than null.
            var args = BridgeArgs.From(request);
            var toolName = args.GetString("tool");

            var toolParams = new BridgeArgs(
                args.Has("parameters")
                    ? args.GetObject<Dictionary<string, object>>("parameters")
                    : new Dictionary<string, object>());

            PluginLog.WriteLine("[Copilot] run_tool: " + toolName);
            // Whatever the registry returns, or throws, passes straight back to the router for
            // this request.
            return _toolRegistry.Execute(toolName, toolParams);
        }

        /// <summary>
        /// Compiles and executes generated C# against the live SolidWorks session,
        /// or only checks it when dry_run is set.
        /// </summary>
        private object HandleRunMacro(BridgeRequest request)
        {
            // description defaults to generated automation and only labels the log line and the
            // sandbox run.
            var args = BridgeArgs.From(request);
            var code = args.GetString("code");
            var description = args.GetString("description", "generated automation");
            // dry_run defaults to false, so a request that omits it compiles and runs the code
            // rather than only checking it.
            var dryRun = args.GetBool("dry_run", false);

            PluginLog.WriteLine("[Copilot] run_macro (" + (dryRun ? "DRY RUN" : "EXECUTE") + "): " + description);

            // Both sandbox paths receive the same code and description; only the method chosen
            // differs.
            return dryRun
                ? _macroSandbox.DryRun(code, description)
                : _macroSandbox.CompileAndRun(code, description);
        }

        // ------------------------------------------------------------------
        // Core: context, status and the drawing pipeline
        // ------------------------------------------------------------------

        private void RegisterCoreCommands()
        {
            // The status provider is installed before any command so BuildStatus is in place as
            // soon as the router can report status.
            _router.SetStatusProvider(BuildStatus);

            // get_context and get_geometry share GetCadContext and differ only in the
            // includeGeometry flag, which adds face, edge and cylindrical-face detail.
            _router.Register("get_context", _ => GetCadContext(false),
                mutates: true, timeoutGate: false,
                description: "Summarise the active SolidWorks document for the agent.");
            _router.Register("get_geometry", _ => GetCadContext(true),
                mutates: true, timeoutGate: false,
                description: "Full B-Rep enriched description of the active document.");
            // generate_drawing starts the pipeline on the active document and returns at once;
            // completion is read from status.
            _router.Register("generate_drawing", HandleGenerateDrawing,
                mutates: true, timeoutGate: true,
                description: "Pillar 1: run the existing 3D-to-2D drawing pipeline.");
            // The batch command walks a folder or an explicit file list and waits for each drawing
            // before moving to the next file.
            _router.Register("generate_drawings_batch", HandleGenerateDrawingsBatch,
                mutates: false, timeoutGate: true,
                description: "Pillar 1 batch: DrawAI pipeline over every part/assembly in a folder.");
            // cancel_operation only raises a flag; it takes effect when the batch loop next checks
            // it.
            _router.Register("cancel_operation", HandleCancelOperation,
                mutates: false, timeoutGate: false,
                description: "Stop the running long operation after its current step.");
        }

        /// <summary>
        /// Built fresh on each call from live state, so it reflects whichever document is active at
        /// that moment.
        /// </summary>
        private BridgeStatus BuildStatus()
        {
            var status = new BridgeStatus
            {
                AddinTitle = "GarteVel Draw AI",
                SolidWorksVersion = _versionInfo?.ToString() ?? "unknown",
                Connected = _swApp != null,
            };

            var model = ActiveDocOrNull();
            if (model != null)
            {
                // Each document read goes through SafeGet, so a COM failure leaves that field null
                // instead of failing the whole status call.
                status.ActiveDocument = SafeGet(() => model.GetTitle());
                status.ActiveDocumentPath = SafeGet(() => model.GetPathName());
                status.ActiveDocumentType = DescribeDocType(model);
            }

            // Operation and progress come from the shared volatile fields, which the batch loop
            // and the drawing progress listener update from other code paths.
            status.Operation = CurrentOperation();
            status.Progress = CurrentProgress();
            return status;
        }

        /// <summary>
        /// Always describes the active document and always includes the open-documents list;
        /// ReadDrawing instead calls DescribeModel directly to omit that list.
        /// </summary>
        private Dictionary<string, object> GetCadContext(bool includeGeometry)
        {
            return DescribeModel(ActiveDocOrNull(), includeGeometry, true);
        }

        /// <summary>
        /// Describes one document for the agent: identity, open documents, and either a
        /// drawing summary or the model's mass, box and feature tree.
        /// </summary>
        private Dictionary<string, object> DescribeModel(IModelDoc2 model, bool includeGeometry, bool includeOpenDocuments)
        {
            // A missing document is a normal answer here, not an error: the caller gets
            // has_document false and a message instead of an exception.
            if (model == null)
            {
                return new Dictionary<string, object>
                {
                    ["has_document"] = false,
                    ["message"] = "No document is open in SolidWorks.",
                };
            }

            var docType = DescribeDocType(model);
            // saved is derived only from whether GetPathName returns a non-empty path, so a
            // document that has never been written to disk reports false.
            var context = new Dictionary<string, object>
            {
                ["has_document"] = true,
                ["document_name"] = SafeGet(() => model.GetTitle()),
                ["document_path"] = SafeGet(() => model.GetPathName()),
                ["document_type"] = docType,
                ["saved"] = !string.IsNullOrEmpty(SafeGet(() => model.GetPathName())),
            };

            // Callers describing referenced models pass false here so each of those descriptions
            // does not repeat the session's document list.
            if (includeOpenDocuments)
            {
                var openDocs = ListOpenDocuments();
                context["open_documents"] = openDocs;
                context["open_document_count"] = openDocs.Count;
            }

            // Drawings return early with a view summary and skip feature extraction entirely,
            // since the extractor's data describes parts and assemblies.
            if (docType == "drawing")
            {
                context["message"] = "The active document is a drawing. 3D modelling commands need a part or assembly; call get_drawing_context to read its views and dimensions as input.";
                try
                {
                    // ReadDrawing is called without images; the casts below depend on the shapes
                    // ReadDrawing builds, views as a list of dictionaries each holding a
                    // dimensions list.
                    var drawing = ReadDrawing(model, false);
                    context["drawing_summary"] = new Dictionary<string, object>
                    {
                        ["views"] = ((List<Dictionary<string, object>>)drawing["views"])
                            .Select(v => new Dictionary<string, object>
                            {
                                ["name"] = v["name"],
                                ["orientation"] = v["orientation"],
                                ["type"] = v["type"],
                                ["dimension_count"] = ((List<Dictionary<string, object>>)v["dimensions"]).Count,
                            })
                            .ToList(),
                        ["total_dimensions"] = drawing["total_dimensions"],
                        ["total_annotations"] = drawing["total_annotations"],
                        ["referenced_models"] = drawing["referenced_models"],
                    };
                }
                catch (Exception ex)
                {
                    // A drawing that cannot be read still returns its identity fields and the
                    // message, with the error text alongside.
                    context["drawing_summary_error"] = ex.Message;
                }
                return context;
            }

            try
            {
                // ExtractQuick always runs; the B-Rep pass adds to the same data object only when
                // geometry was requested, which is what fills face, edge and cylindrical-face
                // data.
                var data = _featureExtractor.ExtractQuick(model);
                if (includeGeometry)
                {
                    _featureExtractor.ExtractBRepEnrichment(model, data);
                }

                // These keys are present whenever extraction succeeds, whichever flag was passed.
                context["model_hash"] = data.ModelHash;
                context["material"] = data.Material;
                context["mass_kg"] = data.Mass;
                context["is_weldment"] = data.IsWeldment;
                context["body_count"] = data.BodyCount;
                if (includeGeometry)
                {
                    context["face_count"] = data.FaceCount;
                    context["edge_count"] = data.EdgeCount;
                }
                else
                {
                    context["geometry_detail"] = "not extracted (call get_geometry for face/edge level detail)";
                }

                // The extractor's box is reported as width, height and depth rounded to three
                // decimals, under a key that names millimetres.
                if (data.BoundingBox != null)
                {
                    context["bounding_box_mm"] = new Dictionary<string, object>
                    {
                        ["width"] = Math.Round(data.BoundingBox.Width, 3),
                        ["height"] = Math.Round(data.BoundingBox.Height, 3),
                        ["depth"] = Math.Round(data.BoundingBox.Depth, 3),
                    };
                }

                // Absolute extents in model space (metres -> mm), parts only.
                try
                {
                    // GetPartBox exists only on part documents, so assemblies get null and skip
                    // this block. The six values are two corners in metres; taking Min and Max per
                    // axis orders them before scaling by 1000. For example, 0.01, 0, 0, -0.02,
                    // 0.05, 0.03 gives a minimum of -20, 0, 0 and a maximum of 10, 50, 30.
                    var box = (model as IPartDoc)?.GetPartBox(true) as double[];
                    if (box != null && box.Length >= 6)
                    {
                        context["bbox_min_mm"] = new[]
                        {
                            Math.Round(Math.Min(box[0], box[3]) * 1000, 3),
                            Math.Round(Math.Min(box[1], box[4]) * 1000, 3),
                            Math.Round(Math.Min(box[2], box[5]) * 1000, 3),
                        };
                        context["bbox_max_mm"] = new[]
                        {
                            Math.Round(Math.Max(box[0], box[3]) * 1000, 3),
                            Math.Round(Math.Max(box[1], box[4]) * 1000, 3),
                            Math.Round(Math.Max(box[2], box[5]) * 1000, 3),
                        };
                    }
                }
                catch { }

                // Features are capped at 60 entries; feature_count still gives the full total and
                // features_truncated the remainder, so 75 features give 60 entries and a truncated
                // count of 15.
                var features = data.Features ?? new List<FeatureData>();
                context["feature_count"] = features.Count;
                context["features"] = features.Take(60).Select(f => new Dictionary<string, object>
                {
                    ["name"] = f.Name,
                    ["type"] = f.Type,
                    ["sub_type"] = f.SubType,
                    ["suppressed"] = f.Suppressed,
                    ["instances"] = f.InstanceCount,
                }).ToList();
                if (features.Count > 60)
                {
                    context["features_truncated"] = features.Count - 60;
                }

                if (includeGeometry)
                {
                    // Only filled on the geometry path; cylinders are capped at 120 entries with
                    // four-decimal rounding, while planar faces and circular edges are reported as
                    // counts only.
                    context["cylindrical_faces"] = (data.CylindricalFaces ?? new List<CylindricalFaceData>())
                        .Take(120)
                        .Select(c => new Dictionary<string, object>
                        {
                            ["diameter"] = Math.Round(c.Diameter, 4),
                            ["length"] = Math.Round(c.Length, 4),
                            ["is_internal"] = c.IsInternal,
                            ["parent"] = c.ParentFeatureName,
                        })
                        .ToList();
                    context["planar_face_count"] = data.PlanarFaces?.Count ?? 0;
                    context["circular_edge_count"] = data.CircularEdges?.Count ?? 0;
                }
            }
            catch (Exception ex)
            {
                // Whatever was already written to context, such as the identity fields and open
                // documents, is still returned alongside the error text.
                context["extraction_error"] = ex.Message;
                PluginLog.WriteLine("[Copilot] Context extraction failed: " + ex.Message);
            }
            return context;
        }

        /// <summary>
        /// Checks run in a fixed order: an active document, a part or assembly, a wired callback,
        /// then no generation already running. The first check that fails decides the error code
        /// the caller sees.
        /// </summary>
        private object HandleGenerateDrawing(BridgeRequest request)
        {
            var model = ActiveDocOrNull()
                ?? throw new BridgeCommandException("no_active_document", "Open a part or assembly in SolidWorks before asking for a drawing.");

            var docType = DescribeDocType(model);
            if (docType != "part" && docType != "assembly")
            {
                throw new BridgeCommandException("wrong_document_type",
                    "Drawings are generated from a part or assembly; the active document is a " + docType + ".");
            }
            if (_generateDrawingCallback == null)
            {
                throw new BridgeCommandException("not_implemented", "The drawing pipeline is not wired into this build of the copilot host.");
            }
            // The busy check is skipped when no predicate was supplied, so in that case a second
            // request can start another run.
            if (_isDrawingGenerationActive != null && _isDrawingGenerationActive())
            {
                throw new BridgeCommandException("busy", "A drawing generation is already running. Wait for it to finish.");
            }

            // The callback starts generation and this handler returns without waiting; the reply
            // only confirms the start and points to status polling for completion.
            _generateDrawingCallback();
            return new Dictionary<string, object>
            {
                ["started"] = true,
                ["document"] = SafeGet(() => model.GetTitle()),
                ["message"] = "Drawing generation started in SolidWorks. Progress is shown in the GarteVel task pane; poll bridge status for completion.",
            };
        }

        /// <summary>
        /// A null application or a COM exception while reading ActiveDoc both give null, which lets
        /// every caller treat the two the same way.
        /// </summary>
        private IModelDoc2 ActiveDocOrNull()
        {
            try
            {
                return (IModelDoc2)_swApp?.ActiveDoc;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Lists every open document with its name, path, type and whether it is the active one; an
        /// error partway through keeps the entries collected so far.
        /// </summary>
        private List<Dictionary<string, object>> ListOpenDocuments()
        {
            var documents = new List<Dictionary<string, object>>();
            try
            {
                // The active document's path and title are read once, before the walk, and
                // compared against each document in turn.
                var activePath = SafeGet(() => ActiveDocOrNull()?.GetPathName());
                var activeTitle = SafeGet(() => ActiveDocOrNull()?.GetTitle());

                // Walks the session's document chain from IGetFirstDocument2 through GetNext until
                // it returns null.
                for (IModelDoc2 doc = _swApp.IGetFirstDocument2(); doc != null; doc = (IModelDoc2)doc.GetNext())
                {
                    string title = null;
                    string path = null;
                    try { title = doc.GetTitle(); } catch { }
                    try { path = doc.GetPathName(); } catch { }

                    // Saved documents are matched by path without regard to case; an unsaved one
                    // has no path, so it falls back to an exact title match. Two unsaved documents
                    // are told apart only by title.
                    var isActive = (!string.IsNullOrEmpty(path) && string.Equals(path, activePath, StringComparison.OrdinalIgnoreCase))
                        || (string.IsNullOrEmpty(path) && string.Equals(title, activeTitle, StringComparison.Ordinal));

                    documents.Add(new Dictionary<string, object>
                    {
                        ["name"] = title,
                        ["path"] = path,
                        ["type"] = DescribeDocType(doc),
                        ["active"] = isActive,
                    });
                }
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[Copilot] Could not enumerate open documents: " + ex.Message);
            }
            return documents;
        }

        /// <summary>
        /// With no allowed types any document passes; otherwise the type string from
        /// DescribeDocType must match one of them, ignoring case, or the call fails with
        /// wrong_document_type.
        /// </summary>
        private IModelDoc2 RequireActiveDoc(params string[] allowedTypes)
        {
            var model = ActiveDocOrNull()
                ?? throw new BridgeCommandException("no_active_document", "No document is open in SolidWorks.");

            if (allowedTypes != null && allowedTypes.Length > 0)
            {
                var type = DescribeDocType(model);
                if (!allowedTypes.Contains(type, StringComparer.OrdinalIgnoreCase))
                {
                    throw new BridgeCommandException("wrong_document_type",
                        "This operation needs " + string.Join(" or ", allowedTypes) + "; the active document is a " + type + ".");
                }
            }
            return model;
        }

        /// <summary>
        /// GetType here is the SolidWorks document-type call, which returns an int that is cast to
        /// the enum, not System.Object.GetType. Any other value, or a failing call, maps to
        /// unknown.
        /// </summary>
        private static string DescribeDocType(IModelDoc2 model)
        {
            try
            {
                switch ((swDocumentTypes_e)model.GetType())
                {
                    case swDocumentTypes_e.swDocPART: return "part";
                    case swDocumentTypes_e.swDocASSEMBLY: return "assembly";
                    case swDocumentTypes_e.swDocDRAWING: return "drawing";
                    default: return "unknown";
                }
            }
            catch
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Turns any exception from the read into null, so one failing COM property cannot abort
        /// the dictionary being built around it.
        /// </summary>
        private static string SafeGet(Func<string> read)
        {
            try
            {
                return read();
            }
            catch
            {
                return null;
            }
        }

        // ------------------------------------------------------------------
        // Pillar 1 batch: drawings for a folder or a list of files
        // ------------------------------------------------------------------

        private object HandleGenerateDrawingsBatch(BridgeRequest request)
        {
            // The batch needs both the callback and the busy predicate: without the predicate it
            // could not tell when one drawing has finished and the next may start.
            if (_generateDrawingCallback == null)
            {
                throw new BridgeCommandException("not_implemented", "The drawing pipeline is not wired into this build of the copilot host.");
            }
            if (_isDrawingGenerationActive == null)
            {
                throw new BridgeCommandException("not_implemented", "This add-in build cannot wait for drawing completion; reinstall the plugin.");
            }

            var args = BridgeArgs.From(request);
            // folder defaults to empty and is only required when no explicit files are given; a
            // blank output_folder becomes null, which means each drawing is saved beside its
            // source document.
            var folder = args.GetString("folder", "");
            var outputFolder = args.GetString("output_folder", "");
            if (string.IsNullOrWhiteSpace(outputFolder)) outputFolder = null;

            if (outputFolder != null)
            {
                try
                {
                    // The output folder is created before any document is opened, so a bad path
                    // fails the whole request as bad_request instead of failing every file.
                    Directory.CreateDirectory(outputFolder);
                }
                catch (Exception ex)
                {
                    throw new BridgeCommandException("bad_request", "Cannot create output folder '" + outputFolder + "': " + ex.Message);
                }
            }

            var recursive = args.GetBool("recursive", false);
            // Zero or negative falls back to the default of 50, and anything above the hard cap is
            // cut to 100.
            var maxFiles = args.GetInt("max_files", DefaultBatchDrawingMax);
            if (maxFiles <= 0) maxFiles = DefaultBatchDrawingMax;
            if (maxFiles > HardBatchDrawingMax) maxFiles = HardBatchDrawingMax;

            // Only part and assembly are recognised, ignoring case and surrounding spaces, and
            // other entries are dropped silently. For example, part and drawing give just the part
            // extension, while drawing alone leaves the set empty and fails below.
            var fileTypes = args.GetStringList("file_types");
            var extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (fileTypes == null || fileTypes.Count == 0)
            {
                extensions.Add(".sldprt");
                extensions.Add(".sldasm");
            }
            else
            {
                foreach (var fileType in fileTypes)
                {
                    switch ((fileType ?? "").Trim().ToLowerInvariant())
                    {
                        case "part":
                            extensions.Add(".sldprt");
                            break;
                        case "assembly":
                            extensions.Add(".sldasm");
                            break;
                    }
                }
            }
            // An empty set is only possible when file_types named nothing usable, since the
            // default branch always adds both extensions.
            if (extensions.Count == 0)
            {
                throw new BridgeCommandException("bad_request", "No valid file types selected. Use part and/or assembly.");
            }

            // An explicit files list takes priority over folder; each entry is validated before
            // any work starts, so one missing or wrong-typed file fails the whole request.
            var explicitFiles = args.GetStringList("files");
            var files = new List<FileInfo>();
            if (explicitFiles != null && explicitFiles.Count > 0)
            {
                foreach (var entry in explicitFiles)
                {
                    if (string.IsNullOrWhiteSpace(entry)) continue;
                    var info = new FileInfo(entry.Trim());
                    if (!info.Exists)
                    {
                        throw new BridgeCommandException("bad_request", "File not found: " + entry);
                    }
                    // FileInfo.Extension includes the dot, and the set's comparer ignores case, so
                    // Bracket.SLDPRT matches the lower-case entry.
                    if (!extensions.Contains(info.Extension))
                    {
                        throw new BridgeCommandException("bad_request", "Not a part/assembly: " + info.Name);
                    }
                    files.Add(info);
                }
                // When only files were given, the folder reported in the result is taken from the
                // first file's directory.
                if (string.IsNullOrWhiteSpace(folder) && files.Count > 0)
                {
                    folder = files[0].DirectoryName ?? "";
                }
            }
            else
            {
                // Folder mode needs an existing folder; a blank value fails here with an empty
                // name in the message.
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                {
                    throw new BridgeCommandException("bad_request", "Folder not found: " + folder);
                }
                var searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                try
                {
                    // Files are filtered by extension, names starting with a tilde are dropped,
                    // and the rest are sorted by full path so the processing order is stable.
                    files = new DirectoryInfo(folder).GetFiles("*.*", searchOption)
                        .Where(f => extensions.Contains(f.Extension))
                        .Where(f => !f.Name.StartsWith("~", StringComparison.Ordinal))
                        .OrderBy(f => f.FullName)
                        .ToList();
                }
                catch (UnauthorizedAccessException ex)
                {
                    // Only access errors are translated here; any other exception from the
                    // directory scan propagates to the router unchanged.
                    throw new BridgeCommandException("execution_failed", "Cannot read that folder: " + ex.Message);
                }
            }

            // The same document listed twice would be drawn twice.
            files = files
                .GroupBy(f => f.FullName, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(f => f.FullName)
                .ToList();

            // An empty match returns early without touching the progress fields and with fewer
            // keys than the full result below.
            if (files.Count == 0)
            {
                return new Dictionary<string, object>
                {
                    ["scope"] = "folder",
                    ["folder"] = folder,
                    ["processed"] = 0,
                    ["failed"] = 0,
                    ["results"] = new List<object>(),
                    ["failures"] = new List<object>(),
                    ["summary"] = "0 processed, 0 failed (no matching parts/assemblies)",
                };
            }
            // An oversized job is refused rather than cut down: for example, 60 matching files
            // with the default limit of 50 fail with bad_request before any document is opened.
            if (files.Count > maxFiles)
            {
                throw new BridgeCommandException("bad_request",
                    "That folder has " + files.Count + " matching documents, above the batch-drawing limit of " + maxFiles
                    + ". Narrow the folder, turn off recursive, or raise max_files (hard cap " + HardBatchDrawingMax + ").");
            }

            // Without overwrite_existing, a file whose target drawing already exists is skipped
            // rather than generated again.
            var overwrite = args.GetBool("overwrite_existing", false);
            var results = new List<object>();
            var failures = new List<object>();
            var skipped = new List<object>();
            // live holds one short status entry per handled file, copied into the published
            // progress so a status poll can show per-file results while the batch runs.
            var live = new List<object>();
            var cancelled = false;
            // Milliseconds since the Unix epoch, used both for the published start time and for
            // the elapsed time in the result.
            var startedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // The finally block always clears the operation, the progress and the cancel flag,
            // even when an exception escapes the loop.
            try
            {
                // Clearing the flag first means a cancel left over from an earlier operation
                // cannot stop this batch before its first file.
                _cancelRequested = false;
                _activeOperation = "generate_drawings_batch";
                // SetBatchProgress runs first because PublishBatchExtras copies whatever
                // _activeProgress already holds and adds its own keys on top.
                SetBatchProgress(0, files.Count, null, "starting");
                PublishBatchExtras(startedMs, 0, live, false);

                // Cancellation is checked once before each file, so a file already in progress
                // always runs to completion.
                for (int i = 0; i < files.Count; i++)
                {
                    if (_cancelRequested)
                    {
                        cancelled = true;
                        PluginLog.WriteLine("[Copilot] Batch drawing cancelled by user after "
                            + (results.Count + failures.Count + skipped.Count) + " file(s).");
                        break;
                    }

                    var file = files[i];
                    // The published index is one-based: the first file shows as 1 of the total.
                    SetBatchProgress(i + 1, files.Count, file.Name, "opening");
                    // The target is computed by the same rule ProcessOneDrawing uses when it
                    // saves, so the existence check looks at the exact file a generation would
                    // write.
                    var target = TargetDrawingPath(file, outputFolder);

                    // A skipped file gets an entry in both the result's skipped list and the live
                    // list, then progress is published before the loop moves on.
                    if (!overwrite && File.Exists(target))
                    {
                        skipped.Add(new Dictionary<string, object>
                        {
                            ["document"] = file.Name,
                            ["path"] = file.FullName,
                            ["drawing_path"] = target,
                            ["reason"] = "drawing already exists",
                        });
                        live.Add(new Dictionary<string, object>
                        {
                            ["document"] = file.Name,
                            ["status"] = "skipped",
                            ["drawing_path"] = target,
                        });
                        PublishBatchExtras(startedMs, results.Count + failures.Count + skipped.Count, live, false);
                        continue;
                    }

                    // Per-file timing starts after the skip check, so a skipped file never gets a
                    // seconds value.
                    var fileStartedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    try
                    {
                        // ProcessOneDrawing opens, generates, saves and closes through the
                        // dispatcher; an exception from any of those steps lands in the catch
                        // below.
                        var result = ProcessOneDrawing(file, outputFolder);
                        // Elapsed wall time in seconds, for example 93500 ms gives 93.5.
                        result["seconds"] = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - fileStartedMs) / 1000.0;
                        results.Add(result);
                        // A null drawing_path means the pipeline ran but no new drawing was saved,
                        // which the live list shows as no_drawing rather than ok.
                        live.Add(new Dictionary<string, object>
                        {
                            ["document"] = file.Name,
                            ["status"] = result["drawing_path"] == null ? "no_drawing" : "ok",
                            ["drawing_path"] = result["drawing_path"],
                            ["seconds"] = result["seconds"],
                        });
                    }
                    catch (Exception ex)
                    {
                        // A failed file is recorded and the loop carries on with the next one;
                        // only cancellation ends the loop early.
                        failures.Add(new Dictionary<string, object>
                        {
                            ["document"] = file.Name,
                            ["path"] = file.FullName,
                            ["error"] = ex.Message,
                        });
                        live.Add(new Dictionary<string, object>
                        {
                            ["document"] = file.Name,
                            ["status"] = "failed",
                            ["error"] = ex.Message,
                        });
                        PluginLog.WriteLine("[Copilot] Batch drawing failed for " + file.Name + ": " + ex.Message);
                    }
                    // Progress is republished after every processed file so the done count and
                    // live list stay current for status polls.
                    PublishBatchExtras(startedMs, results.Count + failures.Count + skipped.Count, live, false);
                }
            }
            finally
            {
                // Resetting these three fields tells status that nothing is running any more and
                // lets CurrentProgress fall back to the drawing panel's feed.
                _cancelRequested = false;
                _activeOperation = null;
                _activeProgress = null;
            }

            // For example, 3 generated, 1 failed and 2 skipped, stopped after 6 of 10, reads as 3
            // generated, 1 failed, 2 skipped (already had drawings) — stopped by user after 6 of
            // 10.
            var handled = results.Count + failures.Count + skipped.Count;
            var summary = results.Count + " generated, " + failures.Count + " failed, " + skipped.Count
                + " skipped (already had drawings)"
                + (cancelled ? " — stopped by user after " + handled + " of " + files.Count : "");

            // total counts every matched file, so on cancellation it exceeds processed plus failed
            // plus skipped.
            return new Dictionary<string, object>
            {
                ["scope"] = "folder",
                ["folder"] = folder,
                ["output_folder"] = outputFolder,
                ["save_mode"] = outputFolder == null ? "beside_parts" : "output_folder",
                ["total"] = files.Count,
                ["processed"] = results.Count,
                ["failed"] = failures.Count,
                ["skipped"] = skipped.Count,
                ["cancelled"] = cancelled,
                ["elapsed_seconds"] = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - startedMs) / 1000.0,
                ["results"] = results,
                ["failures"] = failures,
                ["skipped_files"] = skipped,
                ["summary"] = summary,
            };
        }

        /// <summary>
        /// With an output folder, Bracket.SLDPRT becomes Bracket.SLDDRW inside that folder; without
        /// one, the extension is changed in place beside the source, so C:\p\Bracket.SLDPRT becomes
        /// C:\p\Bracket.SLDDRW.
        /// </summary>
        private static string TargetDrawingPath(FileInfo file, string outputFolder)
        {
            if (outputFolder != null)
            {
                return Path.Combine(outputFolder, Path.GetFileNameWithoutExtension(file.Name) + ".SLDDRW");
            }
            return Path.ChangeExtension(file.FullName, ".SLDDRW");
        }

        /// <summary>
        /// Merges batch-level fields into a copy of the current progress and publishes the copy;
        /// phase is set to finished only when finished is true.
        /// </summary>
        private void PublishBatchExtras(long startedMs, int done, List<object> live, bool finished)
        {
            var progress = _activeProgress != null
                ? new Dictionary<string, object>(_activeProgress)
                : new Dictionary<string, object>();
            progress["started_utc_ms"] = startedMs;
            progress["done"] = done;
            progress["cancel_requested"] = _cancelRequested;
            // The live list is copied so files added later do not change a snapshot a status
            // reader may already hold.
            progress["files"] = new List<object>(live);
            if (finished)
            {
                progress["phase"] = "finished";
            }
            _activeProgress = progress;
        }

        /// <summary>
        /// Only raises a flag; nothing is interrupted, and the batch stops when it next checks the
        /// flag before a file.
        /// </summary>
        private object HandleCancelOperation(BridgeRequest request)
        {
            // The operation is read once into a local so the check and the reply use the same
            // value even if the batch ends meanwhile.
            var operation = _activeOperation;
            if (operation == null)
            {
                return new Dictionary<string, object>
                {
                    ["cancelling"] = false,
                    ["message"] = "Nothing is running.",
                };
            }

            _cancelRequested = true;
            var progress = _activeProgress;
            if (progress != null)
            {
                // A copy carrying cancel_requested is published at once, so status shows the
                // request before the batch reaches its next check.
                _activeProgress = new Dictionary<string, object>(progress) { ["cancel_requested"] = true };
            }

            PluginLog.WriteLine("[Copilot] Cancel requested for '" + operation + "'.");
            return new Dictionary<string, object>
            {
                ["cancelling"] = true,
                ["operation"] = operation,
                ["message"] = "Stopping after the current part finishes.",
            };
        }

        /// <summary>
        /// Opens (or reuses) one document, runs the drawing pipeline on it, waits for it
        /// to finish and saves the resulting drawing. Documents the batch opened itself are
        /// closed again.
        /// </summary>
        private Dictionary<string, object> ProcessOneDrawing(FileInfo file, string outputFolder)
        {
            // Three separate dispatcher calls open the document, start generation and then save;
            // the wait for generation to finish runs between them, outside any dispatcher call.
            var weOpenedModel = false;
            string modelTitle = null;
            string drawingPath = null;

            _dispatcher.Invoke(() =>
            {
                // A document that is already open is reused, and weOpenedModel records whether
                // this run opened it, which decides whether it is closed afterwards.
                var model = FindOpenDocumentByPath(file.FullName);
                if (model == null)
                {
                    model = OpenDocumentSilently(file.FullName);
                    weOpenedModel = true;
                }
                if (model == null)
                {
                    throw new InvalidOperationException("SolidWorks could not open the file.");
                }
                modelTitle = SafeGet(() => model.GetTitle());
                // Activation comes before generation because the callback acts on the active
                // document and receives no target of its own.
                ActivateDocument(model);
            });

            SetBatchProgress(0, 0, file.Name, "generating");
            var stillRunning = false;
            _dispatcher.Invoke(() =>
            {
                // The busy check runs inside the same dispatcher call as the start, so nothing
                // else marshalled through the dispatcher can start a generation between check and
                // start.
                if (_isDrawingGenerationActive())
                {
                    throw new InvalidOperationException("A drawing generation is already running. Wait for it to finish.");
                }
                _generateDrawingCallback();
                // Read immediately after the start: if generation already finished within the
                // callback, the wait below is skipped.
                stillRunning = _isDrawingGenerationActive();
            });

            // With the 20-minute limit, a generation still running after 1,200,000 ms fails this
            // file with a timeout and the batch moves on.
            if (stillRunning && !WaitForDrawingIdle(DrawingWaitTimeoutMs))
            {
                throw new TimeoutException("Drawing generation for " + file.Name + " did not finish within "
                    + DrawingWaitTimeoutMs / 60000 + " minutes.");
            }

            SetBatchProgress(0, 0, file.Name, "saving");
            _dispatcher.Invoke(() =>
            {
                // The new drawing is expected to be active by now; it is only saved when the
                // active document is a drawing whose title differs from the model's title.
                var active = ActiveDocOrNull();
                if (active != null && DescribeDocType(active) == "drawing")
                {
                    var drawingTitle = SafeGet(() => active.GetTitle());
                    if (!string.IsNullOrEmpty(drawingTitle)
                        && !string.Equals(drawingTitle, modelTitle, StringComparison.OrdinalIgnoreCase))
                    {
                        var target = TargetDrawingPath(file, outputFolder);
                        var currentPath = SafeGet(() => active.GetPathName());
                        // SaveAs is skipped when the drawing already sits at the target path,
                        // ignoring case; drawingPath is still reported in that case.
                        if (string.IsNullOrEmpty(currentPath)
                            || !string.Equals(currentPath, target, StringComparison.OrdinalIgnoreCase))
                        {
                            int errors = 0;
                            int warnings = 0;
                            // Saved silently in the current file version; a false return becomes
                            // an exception carrying the error code SolidWorks wrote into errors.
                            if (!active.Extension.SaveAs(target,
                                    (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                                    (int)swSaveAsOptions_e.swSaveAsOptions_Silent,
                                    null, ref errors, ref warnings))
                            {
                                throw new InvalidOperationException("Could not save drawing to " + target + " (error " + errors + ").");
                            }
                        }
                        drawingPath = target;
                        // The saved drawing is closed, and a failure to close is ignored so it
                        // cannot undo a successful save.
                        try { _swApp.CloseDoc(active.GetTitle()); } catch { }
                    }
                }

                // The model is closed only when this run opened it; a document the user already
                // had open stays open.
                if (weOpenedModel && !string.IsNullOrEmpty(modelTitle))
                {
                    try { _swApp.CloseDoc(modelTitle); } catch { }
                }
            });

            // The done phase is published before returning, and the batch loop publishes its own
            // counts straight after.
            SetBatchProgress(0, 0, file.Name, "done");
            return new Dictionary<string, object>
            {
                ["document"] = file.Name,
                ["path"] = file.FullName,
                ["drawing_path"] = drawingPath,
                ["opened_by_batch"] = weOpenedModel,
            };
        }

        /// <summary>
        /// Polls every 400 ms until the predicate reports idle; 1,200,000 ms allows at most 3000
        /// polls. An exception from the predicate counts as idle and ends the wait.
        /// </summary>
        private bool WaitForDrawingIdle(int timeoutMs)
        {
            for (int waited = 0; waited < timeoutMs; waited += 400)
            {
                bool active;
                try
                {
                    active = _isDrawingGenerationActive();
                }
                catch
                {
                    active = false;
                }
                if (!active) return true;
                Thread.Sleep(400);
            }
            return false;
        }

        /// <summary>
        /// Only positive numbers and non-null strings overwrite existing keys, so the calls that
        /// pass 0, 0 with a name and phase keep the index and total set when the file was opened.
        /// </summary>
        private void SetBatchProgress(int index = 0, int total = 0, string document = null, string phase = null)
        {
            var progress = _activeProgress != null
                ? new Dictionary<string, object>(_activeProgress)
                : new Dictionary<string, object>();
            if (index > 0) progress["index"] = index;
            if (total > 0) progress["total"] = total;
            if (document != null) progress["document"] = document;
            if (phase != null) progress["phase"] = phase;
            _activeProgress = progress;
        }

        /// <summary>
        /// Compares full paths ignoring case; an unsaved document has no path and never matches.
        /// Any failure during the walk gives null, which leads the caller to open the file instead.
        /// </summary>
        private IModelDoc2 FindOpenDocumentByPath(string path)
        {
            try
            {
                for (IModelDoc2 doc = _swApp.IGetFirstDocument2(); doc != null; doc = (IModelDoc2)doc.GetNext())
                {
                    string docPath = null;
                    try { docPath = doc.GetPathName(); } catch { }
                    if (!string.IsNullOrEmpty(docPath) && string.Equals(docPath, path, StringComparison.OrdinalIgnoreCase))
                    {
                        return doc;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The document type comes from the extension: .sldasm and .slddrw map to their types and
        /// anything else is opened as a part. A null result becomes an exception carrying the error
        /// code.
        /// </summary>
        private IModelDoc2 OpenDocumentSilently(string path)
        {
            int docType;
            switch (Path.GetExtension(path)?.ToLowerInvariant())
            {
                case ".sldasm":
                    docType = (int)swDocumentTypes_e.swDocASSEMBLY;
                    break;
                case ".slddrw":
                    docType = (int)swDocumentTypes_e.swDocDRAWING;
                    break;
                default:
                    docType = (int)swDocumentTypes_e.swDocPART;
                    break;
            }

            int errors = 0;
            int warnings = 0;
            var doc = _swApp.OpenDoc6(path, docType, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings);
            if (doc == null)
            {
                throw new InvalidOperationException("OpenDoc6 failed (error code " + errors + ").");
            }
            return doc;
        }

        /// <summary>
        /// Activates by title, first with ActivateDoc3 without rebuilding and then, if that throws,
        /// with ActivateDoc. A missing title or a failure in both leaves the active document as it
        /// was, without any error.
        /// </summary>
        private void ActivateDocument(IModelDoc2 model)
        {
            if (model == null) return;

            string title = null;
            try { title = model.GetTitle(); } catch { }
            if (string.IsNullOrEmpty(title)) return;

            try
            {
                int errors = 0;
                _swApp.ActivateDoc3(title, false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref errors);
            }
            catch
            {
                try { _swApp.ActivateDoc(title); } catch { }
            }
        }

        // ------------------------------------------------------------------
        // Attachments: importing and reading files
        // ------------------------------------------------------------------

        private void RegisterImportCommands()
        {
            // The four attachment commands are flagged as mutating; all but get_drawing_context
            // also go through the timeout gate.
            _router.Register("import_cad_file", HandleImportCadFile,
                mutates: true, timeoutGate: true,
                description: "Attachments: open a STEP/IGES (or SolidWorks part/assembly) file as a document and report its geometry.");
            _router.Register("import_dxf_dwg", HandleImportDxfDwg,
                mutates: true, timeoutGate: true,
                description: "Attachments: import a DXF/DWG as a sketch on a plane of a new/active part, or open it as a drawing.");
            _router.Register("open_document", HandleOpenDocument,
                mutates: true, timeoutGate: true,
                description: "Attachments: open a SolidWorks .sldprt/.sldasm/.slddrw by path (silent) and activate it.");
            _router.Register("get_drawing_context", HandleGetDrawingContext,
                mutates: true, timeoutGate: false,
                description: "Attachments: views, dimensions, annotations and a sheet render of the active drawing.");
        }

        /// <summary>
        /// Native files are opened as they are and neutral STEP or IGES files go through
        /// LoadNeutralFile; either way the new document is activated before its context is read.
        /// </summary>
        private object HandleImportCadFile(BridgeRequest request)
        {
            var args = BridgeArgs.From(request);
            var path = RequireExistingFile(args.GetString("path"));
            var ext = Path.GetExtension(path).ToLowerInvariant();

            IModelDoc2 model;
            if (ext == ".sldprt" || ext == ".sldasm" || ext == ".slddrw")
            {
                model = OpenDocumentSilently(path);
            }
            else if (ext == ".step" || ext == ".stp" || ext == ".iges" || ext == ".igs")
            {
                model = LoadNeutralFile(path);
            }
            else
            {
                throw new BridgeCommandException("bad_request",
                    "import_cad_file accepts STEP, IGES or SolidWorks files; got '" + ext + "'.");
            }

            // Activation must come before the context below, because GetCadContext always reads
            // the active document rather than the one just loaded.
            ActivateDocument(model);
            PluginLog.WriteLine("[Copilot] import_cad_file: " + Path.GetFileName(path) + " -> " + SafeGet(() => model.GetTitle()));

            var result = new Dictionary<string, object>
            {
                ["ok"] = true,
                ["path"] = path,
                ["document"] = SafeGet(() => model.GetTitle()),
                ["document_type"] = DescribeDocType(model),
                ["context"] = GetCadContext(true),
            };

            // screenshot defaults to true; drawings never get a model render here, because
            // CaptureModel sets up an isometric model view.
            if (args.GetBool("screenshot", true) && DescribeDocType(model) != "drawing")
            {
                try
                {
                    var shot = CaptureModel(model, 1200, 900);
                    result["image_base64"] = shot["image_base64"];
                }
                catch (Exception ex)
                {
                    result["screenshot_error"] = ex.Message;
                }
            }
            return result;
        }

        /// <summary>
        /// Import options come from GetImportFileData; if that call fails, null is passed on and
        /// the load proceeds with whatever SolidWorks does by default. A rebuild follows a
        /// successful load, and its failure is ignored.
        /// </summary>
        private IModelDoc2 LoadNeutralFile(string path)
        {
            int errors = 0;
            object importData = null;
            try
            {
                importData = _swApp.GetImportFileData(path);
            }
            catch { }

            IModelDoc2 doc = _swApp.LoadFile4(path, "", importData, ref errors);
            if (doc == null)
            {
                throw new BridgeCommandException("execution_failed",
                    "SolidWorks could not import '" + Path.GetFileName(path) + "' (error code " + errors + ").");
            }

            try { doc.EditRebuild3(); } catch { }
            return doc;
        }

        /// <summary>
        /// Imports a DXF/DWG either as a drawing or as sketches in a new part, then reports
        /// what came in: the drawing's contents, or each sketch with its extents.
        /// </summary>
        private object HandleImportDxfDwg(BridgeRequest request)
        {
            // Only .dxf and .dwg are accepted, compared without regard to case.
            var args = BridgeArgs.From(request);
            var path = RequireExistingFile(args.GetString("path"));
            var ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext != ".dxf" && ext != ".dwg")
            {
                throw new BridgeCommandException("bad_request", "import_dxf_dwg accepts .dxf or .dwg only.");
            }

            // Any target other than drawing takes the sketch path; plane is only copied into each
            // reported sketch entry and is not passed to the import.
            var target = args.GetString("target", "sketch").ToLowerInvariant();
            var plane = args.GetString("plane", "front").ToLowerInvariant();
            int errors = 0;

            ImportDxfDwgData importData = null;
            try
            {
                // A null result, or one that is not DXF/DWG import data, ends the command before
                // any load is attempted.
                importData = _swApp.GetImportFileData(path) as ImportDxfDwgData;
            }
            catch { }
            if (importData == null)
            {
                throw new BridgeCommandException("execution_failed", "SolidWorks did not return DXF/DWG import data for this file.");
            }

            // The drawing path returns that drawing's full reading, including a sheet render
            // unless screenshot is false.
            if (target == "drawing")
            {
                // Import method 1: bring the file in as a drawing.
                importData.set_ImportMethod("", 1);
                IModelDoc2 drawing = _swApp.LoadFile4(path, "", importData, ref errors);
                if (drawing == null)
                {
                    throw new BridgeCommandException("execution_failed",
                        "Could not open the DXF/DWG as a drawing (error " + errors + ").");
                }
                ActivateDocument(drawing);
                return new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["path"] = path,
                    ["target"] = "drawing",
                    ["document"] = SafeGet(() => drawing.GetTitle()),
                    ["drawing"] = ReadDrawing(drawing, args.GetBool("screenshot", true)),
                };
            }

            // Import method 2: bring the file in as sketches of a part.
            importData.set_ImportMethod("", 2);
            // Keeping dimensions and leaving out sketch constraints are best-effort options: a
            // failure to set either is ignored and the import still runs.
            try { importData.set_ImportDimensions("", true); } catch { }
            try { importData.set_AddSketchConstraints("", false); } catch { }

            IModelDoc2 part = _swApp.LoadFile4(path, "", importData, ref errors);
            if (part == null)
            {
                throw new BridgeCommandException("execution_failed",
                    "Could not import the DXF/DWG as a sketch (error " + errors + ").");
            }
            ActivateDocument(part);
            // A rebuild after activation, with failures ignored, before the feature tree is
            // walked.
            try { part.EditRebuild3(); } catch { }

            var sketches = new List<Dictionary<string, object>>();
            try
            {
                // Walks the whole feature tree and keeps only ProfileFeature entries, which are
                // the part's sketches.
                for (var feature = part.FirstFeature() as IFeature; feature != null; feature = feature.GetNextFeature() as IFeature)
                {
                    if (!string.Equals(feature.GetTypeName2(), "ProfileFeature", StringComparison.OrdinalIgnoreCase)) continue;

                    var sketch = feature.GetSpecificFeature2() as ISketch;
                    var entry = new Dictionary<string, object>
                    {
                        ["name"] = feature.Name,
                        ["plane"] = plane,
                    };
                    if (sketch != null)
                    {
                        try
                        {
                            // Segment count and extents are best-effort; a failure leaves the
                            // entry with just its name and plane.
                            var segments = sketch.GetSketchSegments() as object[];
                            entry["segment_count"] = segments != null ? segments.Length : 0;
                            var box = SketchBox(sketch);
                            if (box != null) entry["bbox_mm"] = box;
                        }
                        catch { }
                    }
                    sketches.Add(entry);
                }
            }
            catch (Exception ex)
            {
                // A failed walk still returns the sketches found so far alongside the document and
                // its context.
                PluginLog.WriteLine("[Copilot] import_dxf_dwg sketch walk failed: " + ex.Message);
            }

            // The context is the quick one without geometry, since the interest is in the imported
            // sketches.
            var result = new Dictionary<string, object>
            {
                ["ok"] = true,
                ["path"] = path,
                ["target"] = "sketch",
                ["document"] = SafeGet(() => part.GetTitle()),
                ["sketches"] = sketches,
                ["context"] = GetCadContext(false),
            };

            if (args.GetBool("screenshot", true))
            {
                try
                {
                    result["image_base64"] = CaptureModel(part, 1200, 900)["image_base64"];
                }
                catch (Exception ex)
                {
                    result["screenshot_error"] = ex.Message;
                }
            }
            return result;
        }

        /// <summary>
        /// Extents of a sketch's lines and arcs, in mm: [minX, minY, maxX, maxY].
        /// </summary>
        private static double[] SketchBox(ISketch sketch)
        {
            // Bounds start at opposite extremes so the first point sets them; any stays false if
            // nothing contributed, and that case returns null rather than an inverted box.
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            bool any = false;

            var segments = sketch.GetSketchSegments() as object[];
            if (segments != null)
            {
                foreach (var item in segments)
                {
                    var segment = item as ISketchSegment;
                    if (segment == null) continue;

                    // Lines add both end points, and arcs add the full circle around their centre,
                    // so a partial arc can widen the box. For example, a centre at 0.01, 0.02 with
                    // radius 0.005 spans x from 5 to 15 mm and y from 15 to 25 mm.
                    if (segment is ISketchLine line)
                    {
                        Grow(line.GetStartPoint2() as ISketchPoint, ref minX, ref minY, ref maxX, ref maxY, ref any);
                        Grow(line.GetEndPoint2() as ISketchPoint, ref minX, ref minY, ref maxX, ref maxY, ref any);
                    }
                    else if (segment is ISketchArc arc)
                    {
                        var center = arc.GetCenterPoint2() as ISketchPoint;
                        var radius = arc.GetRadius();
                        if (center != null)
                        {
                            minX = Math.Min(minX, center.X - radius);
                            maxX = Math.Max(maxX, center.X + radius);
                            minY = Math.Min(minY, center.Y - radius);
                            maxY = Math.Max(maxY, center.Y + radius);
                            any = true;
                        }
                    }
                }
            }

            // Coordinates are in metres and multiplied by 1000 for millimetres, rounded to three
            // decimals, in the order minimum x, minimum y, maximum x, maximum y.
            if (!any) return null;
            return new[]
            {
                Math.Round(minX * 1000, 3),
                Math.Round(minY * 1000, 3),
                Math.Round(maxX * 1000, 3),
                Math.Round(maxY * 1000, 3),
            };
        }

        /// <summary>
        /// Extends the running bounds by one point; a null point is ignored and does not set any.
        /// </summary>
        private static void Grow(ISketchPoint point, ref double minX, ref double minY, ref double maxX, ref double maxY, ref bool any)
        {
            if (point == null) return;
            minX = Math.Min(minX, point.X);
            maxX = Math.Max(maxX, point.X);
            minY = Math.Min(minY, point.Y);
            maxY = Math.Max(maxY, point.Y);
            any = true;
        }

        /// <summary>
        /// Native files only; drawings are read without images unless include_images is true, while
        /// parts and assemblies get the quick context of the now active document.
        /// </summary>
        private object HandleOpenDocument(BridgeRequest request)
        {
            var args = BridgeArgs.From(request);
            var path = RequireExistingFile(args.GetString("path"));
            var ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext != ".sldprt" && ext != ".sldasm" && ext != ".slddrw")
            {
                throw new BridgeCommandException("bad_request", "open_document accepts SolidWorks .sldprt/.sldasm/.slddrw files.");
            }

            var model = OpenDocumentSilently(path);
            ActivateDocument(model);
            var docType = DescribeDocType(model);

            var result = new Dictionary<string, object>
            {
                ["ok"] = true,
                ["path"] = path,
                ["document"] = SafeGet(() => model.GetTitle()),
                ["document_type"] = docType,
            };
            if (docType == "drawing")
            {
                result["drawing"] = ReadDrawing(model, args.GetBool("include_images", false));
            }
            else
            {
                result["context"] = GetCadContext(false);
            }
            return result;
        }

        /// <summary>
        /// Unlike open_document, images default to true here, and the active document must be a
        /// drawing.
        /// </summary>
        private object HandleGetDrawingContext(BridgeRequest request)
        {
            var args = BridgeArgs.From(request);
            var model = RequireActiveDoc("drawing");
            return ReadDrawing(model, args.GetBool("include_images", true));
        }

        /// <summary>
        /// Reads a drawing for the agent: views with their dimensions and annotations,
        /// tables, sheet notes, referenced models (with geometry for up to two of them)
        /// and, optionally, a sheet render plus a crop per model view.
        /// </summary>
        private Dictionary<string, object> ReadDrawing(IModelDoc2 model, bool includeImages)
        {
            // Anything that is not an IDrawingDoc is refused, so DescribeModel and the handlers
            // can rely on the drawing interface below.
            var drawDoc = model as IDrawingDoc;
            if (drawDoc == null)
            {
                throw new BridgeCommandException("wrong_document_type", "The document is not a drawing.");
            }

            // The reader's snapshot supplies views, dimensions and sheet data, and the measured
            // orientations are then merged into each view's name below.
            var reader = new DrariLia.Core.DrawingReader(_swApp, drawDoc, model);
            var snapshot = reader.CaptureFullState();
            var measuredOrientations = ViewOrientationsFromTransforms(drawDoc);

            var views = new List<Dictionary<string, object>>();
            foreach (var view in snapshot.Views ?? new List<ViewState>())
            {
                var orientation = view.Orientation;
                if (view.Name != null
                    && measuredOrientations.TryGetValue(view.Name, out var measured)
                    && !string.IsNullOrEmpty(measured))
                {
                    // For example, a reader orientation of *Front with a measured Top gives Front
                    // (Top); a blank, N/A or question-mark orientation is replaced by the measured
                    // name outright.
                    orientation = string.IsNullOrWhiteSpace(orientation) || orientation == "N/A" || orientation == "?"
                        ? measured
                        : orientation.TrimStart('*') + " (" + measured + ")";
                }

                // has_model and outline_mm, ordered left, bottom, right, top, are read back by
                // AttachViewCrops, which adds images to these same dictionaries.
                views.Add(new Dictionary<string, object>
                {
                    ["name"] = view.Name,
                    ["orientation"] = orientation,
                    ["type"] = view.Type,
                    ["scale"] = view.Scale,
                    ["has_model"] = view.HasModel,
                    ["position_mm"] = new[] { Math.Round(view.PositionX, 2), Math.Round(view.PositionY, 2) },
                    ["outline_mm"] = new[]
                    {
                        Math.Round(view.OutlineLeft, 2),
                        Math.Round(view.OutlineBottom, 2),
                        Math.Round(view.OutlineRight, 2),
                        Math.Round(view.OutlineTop, 2),
                    },
                    ["dimensions"] = (view.Dimensions ?? new List<DimensionState>()).Select(d => new Dictionary<string, object>
                    {
                        ["text"] = d.DisplayText,
                        ["value_mm"] = Math.Round(d.Value, 3),
                        ["type"] = d.DimensionType,
                        ["tolerance_type"] = d.ToleranceType,
                        ["tolerance_upper"] = d.ToleranceUpper,
                        ["tolerance_lower"] = d.ToleranceLower,
                        ["fit"] = d.FitDesignation,
                        ["driven"] = d.IsDriven,
                        ["position_mm"] = new[] { Math.Round(d.PositionX, 2), Math.Round(d.PositionY, 2) },
                    }).ToList(),
                    ["annotations"] = (view.Annotations ?? new List<AnnotationState>()).Select(a => new Dictionary<string, object>
                    {
                        ["type"] = a.Type,
                        ["content"] = a.Content,
                        ["datum"] = a.DatumLabel,
                        ["gtol"] = a.GtolFrameText,
                        ["surface_finish"] = a.SurfaceFinishValue,
                    }).ToList(),
                });
            }

            // Paths come from the same deduplicated document list the geometry loop below walks.
            var referencedModels = ReferencedModels(drawDoc);
            var result = new Dictionary<string, object>
            {
                ["document"] = SafeGet(() => model.GetTitle()),
                ["document_path"] = SafeGet(() => model.GetPathName()),
                ["sheet_name"] = snapshot.SheetName,
                ["sheet_size_mm"] = new[] { snapshot.SheetWidth, snapshot.SheetHeight },
                ["scale"] = snapshot.ScaleNumerator + ":" + snapshot.ScaleDenominator,
                ["views"] = views,
                ["total_dimensions"] = snapshot.TotalDimensions,
                ["total_annotations"] = snapshot.TotalAnnotations,
                ["tables"] = ReadTables(drawDoc),
                ["sheet_notes"] = ReadSheetNotes(drawDoc),
                ["referenced_models"] = referencedModels,
            };

            var modelGeometry = new List<Dictionary<string, object>>();
            // At most two referenced parts or assemblies get a full geometry description; other
            // types are skipped and a failing model is logged without stopping the others.
            foreach (var referenced in ReferencedModelDocs(drawDoc))
            {
                try
                {
                    var type = DescribeDocType(referenced);
                    if (type != "part" && type != "assembly") continue;

                    // Open documents are left out because each referenced model would otherwise
                    // repeat the session list.
                    var description = DescribeModel(referenced, true, false);
                    description["measured"] = true;
                    modelGeometry.Add(description);
                    if (modelGeometry.Count >= 2) break;
                }
                catch (Exception ex)
                {
                    PluginLog.WriteLine("[Copilot] referenced model geometry failed: " + ex.Message);
                }
            }
            if (modelGeometry.Count > 0)
            {
                result["referenced_model_geometry"] = modelGeometry;
            }

            // The sheet render is read into memory, attached, used for the view crops and then
            // deleted in the finally block, whether or not reading it succeeded.
            if (includeImages)
            {
                string screenshotPath = null;
                try
                {
                    screenshotPath = reader.ExportScreenshot();
                    if (!string.IsNullOrEmpty(screenshotPath) && File.Exists(screenshotPath))
                    {
                        var bytes = File.ReadAllBytes(screenshotPath);
                        result["image_base64"] = Convert.ToBase64String(bytes);
                        // The crops are cut from the same bytes as the sheet image, so their
                        // pixels match the full render.
                        AttachViewCrops(bytes, snapshot, views);
                    }
                }
                catch (Exception ex)
                {
                    result["screenshot_error"] = ex.Message;
                }
                finally
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(screenshotPath) && File.Exists(screenshotPath))
                        {
                            File.Delete(screenshotPath);
                        }
                    }
                    catch { }
                }
            }
            return result;
        }

        /// <summary>
        /// Cuts each model view out of the sheet render (with a small margin) so the agent
        /// can look at one view at a time. At most eight views are cropped.
        /// </summary>
        private static void AttachViewCrops(byte[] sheetBytes, DrawingSnapshot snapshot, List<Dictionary<string, object>> views)
        {
            // Any failure in decoding or cropping is logged and leaves the views without images;
            // the reading itself is unaffected.
            try
            {
                using (var stream = new MemoryStream(sheetBytes))
                using (var sheet = new System.Drawing.Bitmap(stream))
                {
                    var sheetWidth = snapshot.SheetWidth;
                    var sheetHeight = snapshot.SheetHeight;
                    if (sheetWidth <= 0 || sheetHeight <= 0) return;

                    // Pixels per millimetre in each direction, for example a 2100-pixel render of
                    // a 420 mm sheet gives 5.
                    var pxPerMmX = sheet.Width / sheetWidth;
                    var pxPerMmY = sheet.Height / sheetHeight;
                    var cropped = 0;

                    foreach (var view in views)
                    {
                        // Only the first eight views that pass the checks below get a crop.
                        if (cropped >= 8) break;
                        if (!(view["has_model"] is bool hasModel) || !hasModel) continue;

                        var outline = view["outline_mm"] as double[];
                        // Views without a model, without an outline, or narrower or shorter than 5
                        // mm are skipped.
                        if (outline == null || outline.Length < 4
                            || outline[2] - outline[0] < 5 || outline[3] - outline[1] < 5)
                        {
                            continue;
                        }

                        // Sheet coordinates run bottom-up; image rows run top-down.
                        var left = (int)Math.Floor((outline[0] - 6) * pxPerMmX);
                        // Each side gets a 6 mm margin, and the y values are flipped from the
                        // sheet's bottom-up frame. For example, an outline of 50, 30, 150, 110 on
                        // a 297 mm sheet at 5 px/mm gives left 220, right 780, top 905 and bottom
                        // 1365.
                        var right = (int)Math.Ceiling((outline[2] + 6) * pxPerMmX);
                        var top = (int)Math.Floor((sheetHeight - outline[3] - 6) * pxPerMmY);
                        var bottom = (int)Math.Ceiling((sheetHeight - outline[1] + 6) * pxPerMmY);
                        // Clamped to the image, and a crop under 20 pixels in either direction
                        // after clamping is skipped.
                        left = Math.Max(0, left);
                        top = Math.Max(0, top);
                        right = Math.Min(sheet.Width, right);
                        bottom = Math.Min(sheet.Height, bottom);
                        if (right - left < 20 || bottom - top < 20) continue;

                        var area = new System.Drawing.Rectangle(left, top, right - left, bottom - top);
                        using (var crop = sheet.Clone(area, sheet.PixelFormat))
                        {
                            // The longer side is scaled down to 1100 pixels and never enlarged; a
                            // 2200 by 1100 crop gets scale 0.5 and becomes 1100 by 550.
                            var scale = Math.Min(1.0, 1100.0 / Math.Max(crop.Width, crop.Height));
                            var output = crop;
                            if (scale < 1)
                            {
                                output = new System.Drawing.Bitmap(crop, new System.Drawing.Size(
                                    Math.Max(1, (int)(crop.Width * scale)),
                                    Math.Max(1, (int)(crop.Height * scale))));
                            }

                            using (var png = new MemoryStream())
                            {
                                output.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                                view["image_base64"] = Convert.ToBase64String(png.ToArray());
                                view["image_size_px"] = new[] { output.Width, output.Height };
                            }

                            // Only the scaled copy is disposed here; the crop itself is disposed
                            // by its using block.
                            if (output != crop) output.Dispose();
                        }
                        // The counter rises only for views that actually received an image.
                        cropped++;
                    }
                }
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[Copilot] View crops skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// Unique, non-empty paths compared without regard to case; referenced documents without a
        /// path are left out of this list.
        /// </summary>
        private static List<string> ReferencedModels(IDrawingDoc drawDoc)
        {
            var paths = new List<string>();
            foreach (var doc in ReferencedModelDocs(drawDoc))
            {
                var path = SafeGet(() => doc.GetPathName());
                if (!string.IsNullOrEmpty(path) && !paths.Contains(path, StringComparer.OrdinalIgnoreCase))
                {
                    paths.Add(path);
                }
            }
            return paths;
        }

        /// <summary>
        /// Views are keyed by path, then title, then a fresh GUID, so a document without path or
        /// title is never merged with another. Errors on one view skip only that view.
        /// </summary>
        private static List<IModelDoc2> ReferencedModelDocs(IDrawingDoc drawDoc)
        {
            var docs = new List<IModelDoc2>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The first "view" is the sheet itself.
                var view = drawDoc.GetFirstView() as IView;
                view = view?.GetNextView() as IView;
                for (; view != null; view = view.GetNextView() as IView)
                {
                    try
                    {
                        var referenced = view.ReferencedDocument;
                        if (referenced == null) continue;

                        var key = SafeGet(() => referenced.GetPathName());
                        if (string.IsNullOrEmpty(key))
                        {
                            // The GUID key can never repeat, so such a document is always added.
                            key = SafeGet(() => referenced.GetTitle()) ?? Guid.NewGuid().ToString();
                        }
                        if (seen.Add(key))
                        {
                            docs.Add(referenced);
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return docs;
        }

        /// <summary>
        /// Works out each view's true orientation from its model-to-view transform: the
        /// model axis that points straight out of the sheet names the view.
        /// </summary>
        private Dictionary<string, string> ViewOrientationsFromTransforms(IDrawingDoc drawDoc)
        {
            // An empty map is returned when no math utility is available, and views then keep the
            // reader's own orientation.
            var orientations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            IMathUtility mathUtility;
            try
            {
                mathUtility = _swApp.GetMathUtility() as IMathUtility;
            }
            catch
            {
                return orientations;
            }
            if (mathUtility == null) return orientations;

            // Each model axis, paired with the name a view takes when that axis points straight
            // out of the sheet.
            var axes = new (string Name, double[] Axis)[]
            {
                ("Front", new double[] { 0, 0, 1 }),
                ("Back", new double[] { 0, 0, -1 }),
                ("Top", new double[] { 0, 1, 0 }),
                ("Bottom", new double[] { 0, -1, 0 }),
                ("Right", new double[] { 1, 0, 0 }),
                ("Left", new double[] { -1, 0, 0 }),
            };

            try
            {
                var view = drawDoc.GetFirstView() as IView;
                view = view?.GetNextView() as IView;
                for (; view != null; view = view.GetNextView() as IView)
                {
                    try
                    {
                        var transform = view.ModelToViewTransform;
                        if (transform == null || string.IsNullOrEmpty(view.Name)) continue;

                        string best = null;
                        double bestAlignment = 0;
                        foreach (var axis in axes)
                        {
                            // Each axis is turned into a math vector and passed through the view's
                            // model-to-view transform; the z component of the result says how far
                            // it points out of the sheet.
                            var data = ((mathUtility.CreateVector(axis.Axis) as IMathVector)
                                ?.MultiplyTransform(transform) as IMathVector)?.ArrayData as double[];
                            if (data == null || data.Length < 3) continue;

                            var length = Math.Sqrt(data[0] * data[0] + data[1] * data[1] + data[2] * data[2]);
                            // The z component divided by length gives the cosine to the sheet
                            // normal; a zero-length result counts as 0, and values of 0 or below
                            // never win.
                            var alignment = length > 1e-9 ? data[2] / length : 0;
                            if (alignment > bestAlignment)
                            {
                                bestAlignment = alignment;
                                best = axis.Name;
                            }
                        }

                        // Above 0.98 the axis names the view; above 0.5 it is oblique, for
                        // instance a true isometric where the best axis scores about 0.577;
                        // otherwise Other.
                        orientations[view.Name] = bestAlignment > 0.98 ? best
                            : bestAlignment > 0.5 ? "Isometric/oblique" : "Other";
                    }
                    catch { }
                }
            }
            catch { }
            return orientations;
        }

        /// <summary>
        /// Text of every table on the drawing (BOM, revision, hole tables...), capped at
        /// 80 rows by 16 columns; empty rows are dropped.
        /// </summary>
        private static List<Dictionary<string, object>> ReadTables(IDrawingDoc drawDoc)
        {
            // Unlike the other view walks, this one starts at the sheet itself, so sheet-level
            // tables are read too. Rows are capped at 80 and columns at 16, and a row is kept only
            // if some cell has text.
            var tables = new List<Dictionary<string, object>>();
            try
            {
                var view = drawDoc.GetFirstView() as IView;
                while (view != null)
                {
                    try
                    {
                        foreach (var item in view.GetTableAnnotations() as object[] ?? new object[0])
                        {
                            var table = item as ITableAnnotation;
                            if (table == null) continue;

                            var rows = new List<List<string>>();
                            var rowCount = table.RowCount;
                            var columnCount = table.ColumnCount;
                            for (int row = 0; row < Math.Min(rowCount, 80); row++)
                            {
                                var cells = new List<string>();
                                for (int column = 0; column < Math.Min(columnCount, 16); column++)
                                {
                                    string text = null;
                                    try { text = table.get_Text(row, column); } catch { }
                                    cells.Add((text ?? "").Trim());
                                }
                                if (cells.Any(cell => cell.Length > 0))
                                {
                                    rows.Add(cells);
                                }
                            }

                            var type = "table";
                            try
                            {
                                // The type is the enum name without its prefix; an unreadable type
                                // stays table.
                                type = ((swTableAnnotationType_e)table.Type).ToString().Replace("swTableAnnotation_", "");
                            }
                            catch { }

                            string title = null;
                            try { title = table.Title; } catch { }

                            // owner records the view the table belongs to, for the view field of
                            // the entry.
                            var owner = view;
                            tables.Add(new Dictionary<string, object>
                            {
                                ["type"] = type,
                                ["title"] = title,
                                ["view"] = SafeGet(() => owner.Name),
                                ["rows"] = rows,
                            });
                        }
                    }
                    catch { }
                    // The next view is read outside the per-view try, so an error there goes to
                    // the outer catch and ends the walk with the tables found so far.
                    view = view.GetNextView() as IView;
                }
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[Copilot] ReadTables failed: " + ex.Message);
            }
            return tables;
        }

        /// <summary>
        /// Only notes on the sheet itself are read. Each note is trimmed and kept if it is between
        /// 1 and 399 characters long and not already in the list, up to 60 notes.
        /// </summary>
        private static List<string> ReadSheetNotes(IDrawingDoc drawDoc)
        {
            var notes = new List<string>();
            try
            {
                foreach (var item in (drawDoc.GetFirstView() as IView)?.GetNotes() as object[] ?? new object[0])
                {
                    var note = item as INote;
                    if (note == null) continue;

                    string text = null;
                    try { text = note.GetText(); } catch { }
                    text = (text ?? "").Trim();
                    if (text.Length > 0 && text.Length < 400 && !notes.Contains(text))
                    {
                        notes.Add(text);
                    }
                    if (notes.Count >= 60) break;
                }
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[Copilot] ReadSheetNotes failed: " + ex.Message);
            }
            return notes;
        }

        /// <summary>
        /// Returns the path unchanged after checking it is neither blank nor missing on disk; both
        /// failures are bad_request.
        /// </summary>
        private static string RequireExistingFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new BridgeCommandException("bad_request", "No 'path' was supplied.");
            }
            if (!File.Exists(path))
            {
                throw new BridgeCommandException("bad_request", "File not found: " + path);
            }
            return path;
        }

        // ------------------------------------------------------------------
        // Pillar 2: parametric design execution
        // ------------------------------------------------------------------

        /// <summary>
        /// The live part builder for each in-flight design, owned and mutated on the
        /// CAD thread only. Held here — not inside one request's lifetime — because a
        /// real build spans many planner/worker/vision round trips, and each of those
        /// round trips is a separate envelope. The executor carries the sketch and
        /// feature handles between steps, so it has to outlive any single call.
        /// </summary>
        private readonly Dictionary<string, CadCommandExecutor> _designExecutors
            = new Dictionary<string, CadCommandExecutor>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Every modelling command is mutating and gated; the screenshot command is the only one
        /// here without the gate.
        /// </summary>
        private void RegisterModelingCommands()
        {
            // Two entry points, deliberately: building a part must never be able to
            // touch whatever happens to be in front of the user.
            _router.Register("build_feature_graph", HandleBuildFeatureGraph,
                mutates: true, timeoutGate: true,
                description: "Pillar 2: build a NEW part from a validated Feature-Graph IR.");
            _router.Register("modify_feature_graph", HandleModifyFeatureGraph,
                mutates: true, timeoutGate: true,
                description: "Pillar 2: apply features to the ACTIVE part, keeping its existing geometry.");
            _router.Register("capture_model_screenshot", HandleCaptureModelScreenshot,
                mutates: true, timeoutGate: false,
                description: "Pillar 2: render the active model for the vision review loop.");

            // Session flow: one part owned by this process, grown step by step so the
            // planner can measure and see the real result between features.
            _router.Register("begin_design_part", HandleBeginDesignPart,
                mutates: true, timeoutGate: true,
                description: "Design session: create the part document a session builds into.");
            _router.Register("apply_design_step", HandleApplyDesignStep,
                mutates: true, timeoutGate: true,
                description: "Design session: apply one step (1-3 features) to the session's part, with measurement and render.");
            _router.Register("undo_design_step", HandleUndoDesignStep,
                mutates: true, timeoutGate: true,
                description: "Design session: undo the most recent step.");
            _router.Register("reset_design_part", HandleResetDesignPart,
                mutates: true, timeoutGate: true,
                description: "Design session: clear the session's part back to empty (same document) so a corrected plan can be rebuilt in place.");

            _router.Register("create_assembly", HandleCreateAssembly,
                mutates: true, timeoutGate: true,
                description: "Pillar 2: create an assembly from saved parts with semantic mates, check interference and save it.");
            _router.Register("save_document", HandleSaveDocument,
                mutates: true, timeoutGate: true,
                description: "Save the active (or named) document into the generated-files folder.");
        }

        /// <summary>
        /// Builds an assembly through the DrawAI pipeline and optionally saves it.
        /// </summary>
        private object HandleCreateAssembly(BridgeRequest request)
        {
            // components is required, and mates default to an empty list; the name defaults to
            // Assembly and folder to null, both handed to the executor unchanged.
            var args = BridgeArgs.From(request);
            var name = args.Has("assembly_name") ? args.GetString("assembly_name") : "Assembly";
            var folder = args.Has("folder") ? args.GetString("folder") : null;
            var components = args.GetObject<List<AssemblyComponentPlan>>("components")
                ?? throw new BridgeCommandException("bad_request", "No 'components' were supplied.");
            var mates = args.GetObject<List<MatePlan>>("mates") ?? new List<MatePlan>();
            var checkInterference = args.GetBool("check_interference", true);
            var screenshot = args.GetBool("screenshot", true);

            PluginLog.WriteLine("[Copilot] create_assembly: " + name + " (" + components.Count
                + " components, " + mates.Count + " mates)");

            var executor = new AssemblyExecutor(_swApp);
            var result = executor.Create(name, folder, components, mates, checkInterference);

            if (screenshot)
            {
                try
                {
                    // Renders the executor's own document when it has one, otherwise whatever is
                    // active; a failed render is logged and the result goes back without an image.
                    var shot = CaptureModel(executor.Document
                        ?? (SolidWorks.Interop.sldworks.IModelDoc2)_swApp.ActiveDoc, 1000, 750);
                    result["image_base64"] = shot["image_base64"];
                }
                catch (Exception ex)
                {
                    PluginLog.WriteLine("[Copilot] Assembly render skipped: " + ex.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// Saves the active - or a named open - document, choosing the file extension
        /// from the document type.
        /// </summary>
        private object HandleSaveDocument(BridgeRequest request)
        {
            // A named document is looked up by normalised title; if none matches, the active
            // document is saved instead rather than failing.
            var args = BridgeArgs.From(request);
            SolidWorks.Interop.sldworks.IModelDoc2 doc = null;
            var named = args.Has("document") ? args.GetString("document") : null;
            if (!string.IsNullOrWhiteSpace(named))
            {
                doc = FindOpenDocument(named);
                if (doc != null) ActivateDocument(doc);
            }
            if (doc == null)
            {
                doc = (SolidWorks.Interop.sldworks.IModelDoc2)_swApp.ActiveDoc
                    ?? throw new BridgeCommandException("no_active_document", "No document is open.");
            }

            var folder = args.Has("folder") ? args.GetString("folder") : null;
            // The default name is the normalised title, so Bracket.SLDPRT * becomes Bracket.
            var name = args.Has("name") ? args.GetString("name")
                : NormaliseTitle(SafeGet(() => doc.GetTitle()) ?? "document");
            // The extension follows the document type, with anything that is not an assembly or
            // drawing saved as a part.
            var ext = doc.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY ? ".SLDASM"
                : doc.GetType() == (int)swDocumentTypes_e.swDocDRAWING ? ".SLDDRW" : ".SLDPRT";

            var path = AssemblyExecutor.SaveDocument(doc, folder, name, ext);
            return new Dictionary<string, object>
            {
                ["document"] = SafeGet(() => doc.GetTitle()),
                ["saved_path"] = path,
            };
        }

        /// <summary>
        /// Starts a new part for a session and opens its executor.
        /// </summary>
        private object HandleBeginDesignPart(BridgeRequest request)
        {
            // part_name defaults to Part and material to null; both go to BeginPart, or to
            // ResetPart when a document is reused.
            var args = BridgeArgs.From(request);
            var partName = args.Has("part_name") ? args.GetString("part_name") : "Part";
            var material = args.Has("material") ? args.GetString("material") : null;

            // Reuse the document if one is named and this process still holds its
            // executor, so a session stays on one file instead of stacking blank parts.
            var reuse = args.Has("document") ? args.GetString("document") : null;
            // Reuse needs an executor this process already holds for that name, with a live
            // document.
            if (!string.IsNullOrEmpty(reuse)
                && _designExecutors.TryGetValue(reuse, out var existing)
                && existing != null && existing.Document != null)
            {
                try
                {
                    ActivateDocument(existing.Document);
                    // The document is activated before the reset; the reset result is returned
                    // as-is only when it reports clean as true.
                    var reset = existing.ResetPart(material);

                    // ResetPart reports whether the build tree really came back empty; a
                    // reset that left debris falls through to a clean document rather than
                    // being handed back as if it were fresh.
                    if (reset.TryGetValue("clean", out var isClean) && isClean is bool b && b)
                    {
                        reset["part_name"] = partName;
                        reset["reused"] = true;
                        PluginLog.WriteLine("[Copilot] begin_design_part: reusing '" + reuse + "' after reset.");
                        return reset;
                    }
                    PluginLog.WriteLine("[Copilot] begin_design_part: reset of '" + reuse
                        + "' left debris; creating a new document instead.");
                }
                catch (Exception ex)
                {
                    PluginLog.WriteLine("[Copilot] begin_design_part: could not reset '" + reuse
                        + "': " + ex.Message + " — creating a new document.");
                }
            }

            // A fresh executor is stored under the title BeginPart reports, or under part_name if
            // none came back, which is the key later session calls must use.
            var executor = new CadCommandExecutor(_swApp);
            var result = executor.BeginPart(partName, material);
            var title = result["document"] as string ?? partName;
            _designExecutors[title] = executor;
            result["reused"] = false;
            // When a document was named but not reused, its name is echoed back so the caller can
            // see its session moved to a new file.
            if (!string.IsNullOrEmpty(reuse)) result["replaced_document"] = reuse;
            PluginLog.WriteLine("[Copilot] begin_design_part: " + partName + " -> " + title);
            return result;
        }

        /// <summary>
        /// Clears a session's part back to empty without changing its document — the recovery a
        /// corrected plan needs after a step came up short, so the rebuild can reuse the same
        /// .SLDPRT instead of stacking a second one. Deliberately a sibling of begin_design_part
        /// rather than a mode on it: begin_design_part REUSES a document when it is named, and a
        /// caller that did it by accident would silently wipe a finished model.
        /// </summary>
        private object HandleResetDesignPart(BridgeRequest request)
        {
            // No new document is made; if the name has no executor, ResolveDesignExecutor adopts
            // the active part instead.
            var args = BridgeArgs.From(request);
            var document = args.GetString("document");
            var material = args.Has("material") ? args.GetString("material") : null;
            var executor = ResolveDesignExecutor(document);
            PluginLog.WriteLine("[Copilot] reset_design_part on '" + document + "'");
            return executor.ResetPart(material);
        }

        /// <summary>
        /// Applies one checked step to a session's part and — when asked — hands
        /// back a render from that exact intermediate shape, so the planner's next
        /// call can refine from what was really built rather than from plan.
        /// </summary>
        private object HandleApplyDesignStep(BridgeRequest request)
        {
            // document selects the session and step_id defaults to step; the graph fragment is
            // required.
            var args = BridgeArgs.From(request);
            var document = args.GetString("document");
            var stepId = args.GetString("step_id") ?? "step";
            var screenshot = args.GetBool("screenshot", true);

            var graph = args.GetObject<FeatureGraphPlan>("graph")
                ?? throw new BridgeCommandException("bad_request", "No 'graph' fragment was supplied.");

            // Resolved before logging or building, so an unavailable session fails before any
            // feature is applied.
            var executor = ResolveDesignExecutor(document);

            PluginLog.WriteLine("[Copilot] apply_design_step " + stepId + " on '" + document + "': "
                + (graph.Features?.Count ?? 0) + " feature(s)");

            // The render below is taken after the step, so it shows the state ApplyStep left
            // behind.
            var result = executor.ApplyStep(stepId, graph);

            if (screenshot)
            {
                try
                {
                    // A step is at most three features, so a smaller render is enough and
                    // faster; it fires once per applied step.
                    var shot = CaptureModel(executor.Document, 800, 600);
                    result["image_base64"] = shot["image_base64"];
                }
                catch (Exception ex)
                {
                    PluginLog.WriteLine("[Copilot] Step render skipped: " + ex.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// Resolves the session just like apply_design_step and passes step_id, defaulting to step,
        /// to UndoStep.
        /// </summary>
        private object HandleUndoDesignStep(BridgeRequest request)
        {
            var args = BridgeArgs.From(request);
            var executor = ResolveDesignExecutor(args.GetString("document"));
            return executor.UndoStep(args.GetString("step_id") ?? "step");
        }

        /// <summary>
        /// Every session-scope handler resolves the same way, so a session still
        /// working after the user has switched documents cannot be allowed to
        /// modify whatever happens to be active instead.
        /// </summary>
        private CadCommandExecutor ResolveDesignExecutor(string document)
        {
            // A known session with a live document is activated only if its title differs from the
            // active one, ignoring case; an unknown or empty name adopts the active part instead.
            if (!string.IsNullOrEmpty(document)
                && _designExecutors.TryGetValue(document, out var existing)
                && existing != null && existing.Document != null)
            {
                // Follow the session's document, switching back to it only when something
                // else has become active.
                try
                {
                    var wanted = existing.Document.GetTitle();
                    var active = SafeGet(() => _swApp.ActiveDoc == null ? null
                        : ((SolidWorks.Interop.sldworks.IModelDoc2)_swApp.ActiveDoc).GetTitle());
                    if (!string.Equals(active, wanted, StringComparison.OrdinalIgnoreCase))
                    {
                        // A null from ActivateDoc3 is treated as failure, and any exception in
                        // this block becomes no_active_document naming the session.
                        if (_swApp.ActivateDoc3(wanted, false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref _activateErrors) == null)
                        {
                            throw new InvalidOperationException("ActivateDoc3 returned no document.");
                        }
                    }
                    return existing;
                }
                catch
                {
                    // The session's own document is gone or cannot be brought forward;
                    // never substitute whatever else happens to be active.
                    throw new BridgeCommandException("no_active_document",
                        "The session's part '" + document + "' is no longer open or cannot be activated in SolidWorks.");
                }
            }

            // Adoption requires a part; the new executor is bound to it and stored under its
            // title, else the requested name, else active.
            var doc = RequireActiveDoc("part");
            var adopted = new CadCommandExecutor(_swApp);
            adopted.Bind(doc);
            _designExecutors[SafeGet(() => doc.GetTitle()) ?? document ?? "active"] = adopted;
            return adopted;
        }

        /// <summary>
        /// Modifies the part the user actually has open, rather than minting a new
        /// one. When the editor names the target it must be open; otherwise the
        /// active part is used.
        /// </summary>
        private object HandleModifyFeatureGraph(BridgeRequest request)
        {
            // A named target must already be open; without a name the active document is used. A
            // new executor is made for each call and not kept in the session map.
            var args = BridgeArgs.From(request);
            var graph = args.GetObject<FeatureGraphPlan>("graph")
                ?? throw new BridgeCommandException("bad_request", "No 'graph' was supplied.");

            var named = args.Has("document") ? args.GetString("document") : null;
            if (!string.IsNullOrWhiteSpace(named))
            {
                var target = FindOpenDocument(named);
                if (target == null)
                {
                    throw new BridgeCommandException("no_active_document",
                        "The part to modify, '" + named + "', is not open in SolidWorks.");
                }
                ActivateDocument(target);
            }

            PluginLog.WriteLine("[Copilot] modify_feature_graph: " + (graph.Features?.Count ?? 0)
                + " feature(s) onto " + (named ?? "the active part"));
            var executor = new CadCommandExecutor(_swApp);
            return executor.Modify(graph);
        }

        /// <summary>
        /// Finds an already-open document by title, without activating it or
        /// opening anything from disk. Titles are compared without the extension
        /// and the unsaved-changes asterisk SolidWorks adds.
        /// </summary>
        private SolidWorks.Interop.sldworks.IModelDoc2 FindOpenDocument(string title)
        {
            // Titles are compared after normalising both sides, ignoring case; any failure while
            // listing documents gives null.
            var wanted = NormaliseTitle(title);
            try
            {
                var docs = (object[])_swApp.GetDocuments();
                if (docs == null) return null;
                foreach (var d in docs)
                {
                    if (!(d is SolidWorks.Interop.sldworks.IModelDoc2 doc)) continue;
                    var t = SafeGet(() => doc.GetTitle());
                    if (string.Equals(NormaliseTitle(t), wanted, StringComparison.OrdinalIgnoreCase))
                        return doc;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Strips trailing asterisks and a final dot-suffix of at most six characters. For example,
        /// Bracket.SLDPRT * becomes Bracket, while v1.2 plate keeps its dot because nine characters
        /// follow it, and a leading dot is never treated as an extension.
        /// </summary>
        private static string NormaliseTitle(string title)
        {
            var t = (title ?? "").Trim().TrimEnd('*').Trim();
            var dot = t.LastIndexOf('.');
            if (dot > 0 && t.Length - dot <= 7) t = t.Substring(0, dot);
            return t;
        }

        /// <summary>
        /// Builds a new part on the CAD thread from a feature graph and, when asked,
        /// saves it into a folder.
        /// </summary>
        private object HandleBuildFeatureGraph(BridgeRequest request)
        {
            // A fresh executor builds the graph; it is not stored in the session map.
            var args = BridgeArgs.From(request);
            var graph = args.GetObject<FeatureGraphPlan>("graph")
                ?? throw new BridgeCommandException("bad_request", "No 'graph' was supplied.");

            PluginLog.WriteLine("[Copilot] build_feature_graph: " + graph.PartName
                + " (" + (graph.Features?.Count ?? 0) + " features)");

            var executor = new CadCommandExecutor(_swApp);
            var result = executor.Build(graph);

            // Echo the assembly-step fields back so the agent knows which part was built.
            if (args.Has("assembly_part")) result["assembly_part"] = args.GetString("assembly_part");
            if (args.Has("save_to_folder"))
            {
                try
                {
                    // Saves whatever document is active once Build returns; a failure lands in
                    // save_error while the build result is still returned.
                    var doc = (SolidWorks.Interop.sldworks.IModelDoc2)_swApp.ActiveDoc;
                    result["saved_path"] = AssemblyExecutor.SaveDocument(
                        doc, args.GetString("save_to_folder"), graph.PartName ?? "part", ".SLDPRT");
                }
                catch (Exception ex)
                {
                    result["save_error"] = ex.Message;
                    PluginLog.WriteLine("[Copilot] Could not save part '" + graph.PartName + "': " + ex.Message);
                }
            }
            return result;
        }

        private object HandleCaptureModelScreenshot(BridgeRequest request)
        {
            // Only parts and assemblies can be rendered here, at 1200 by 900.
            var model = RequireActiveDoc("part", "assembly");
            return CaptureModel(model, width: 1200, height: 900);
        }

        // ------------------------------------------------------------------
        // Render helpers
        // ------------------------------------------------------------------

        internal static string RenderModelBase64(SolidWorks.Interop.sldworks.IModelDoc2 model, int width, int height)
        {
            // Gives other classes in the assembly the render as a base64 string, or null if that
            // entry is not a string.
            return CaptureModel(model, width, height)["image_base64"] as string;
        }

        /// <summary>
        /// Each call uses its own temp file named with a fresh GUID, so parallel renders cannot
        /// collide, and the file is deleted in finally. The model is left in the isometric, fitted,
        /// shaded view set here.
        /// </summary>
        private static Dictionary<string, object> CaptureModel(SolidWorks.Interop.sldworks.IModelDoc2 model, int width, int height)
        {
            if (model == null) throw new BridgeCommandException("no_active_document", "No model to render.");

            var shotPath = Path.Combine(Path.GetTempPath(),
                "gartevel_model_" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                // Isometric, zoomed to fit and shaded with edges, so the capture shows
                // the whole model the same way every time.
                model.ShowNamedView2("*Isometric", (int)swStandardViews_e.swIsometricView);
                model.ViewZoomtofit2();
                model.ShowNamedView2("", -1);

                try
                {
                    if (model.ActiveView is SolidWorks.Interop.sldworks.IModelView mv)
                    {
                        mv.DisplayMode = (int)swViewDisplayMode_e.swViewDisplayMode_ShadedWithEdges;
                    }
                }
                catch { }

                // A redraw is forced before SaveBMP so the capture reflects the display settings
                // applied just above.
                model.GraphicsRedraw2();
                if (!model.SaveBMP(shotPath, width, height))
                {
                    throw new BridgeCommandException("execution_failed", "SolidWorks could not capture a screenshot of the model.");
                }

                var bytes = File.ReadAllBytes(shotPath);
                return new Dictionary<string, object>
                {
                    ["document"] = SafeGet(() => model.GetTitle()),
                    ["image_base64"] = Convert.ToBase64String(bytes),
                    ["image_bytes"] = bytes.Length,
                    ["view"] = "isometric",
                };
            }
            finally
            {
                try { if (File.Exists(shotPath)) File.Delete(shotPath); } catch { }
            }
        }

        /// <summary>
        /// Sink for the desktop's progress records. Exposed so the add-in can wrap it
        /// in SequencedProgressLogger BEFORE handing it back: the add-in used to forward
        /// to the copilot and to its UI panel as two independent writers, which is what
        /// let a late record overwrite a finished one (contract §3.4).
        /// </summary>
        public DrariLia.UI.IProgressLogger DrawingProgressSink
        {
            // Created on first read and reused afterwards, so every progress record goes to one
            // listener and one _drawingProgress.
            get { return _drawingProgressSink ?? (_drawingProgressSink = new DrawingProgressListener(this)); }
        }
        /// <summary>
        /// Backing field for DrawingProgressSink; it stays null until first read.
        /// </summary>
        private DrawingProgressListener _drawingProgressSink;

        /// <summary>
        /// Publishes the verify-fix-verify verdict behind the drawing-generation panel
        /// (contract §4.1 progress.review) without waiting on a progress log line.
        /// </summary>
        public void PublishDrawingReview(System.Collections.Generic.Dictionary<string, object> review)
        {
            ((DrawingProgressListener)DrawingProgressSink).SetReview(review);
        }

        /// <summary>
        /// Feeds the workflow panel: whatever stage the add-in last reported, plus the
        /// tail of its log. Primitive types only so the bridge can serialize it directly.
        /// </summary>
        private Dictionary<string, object> CurrentProgress()
        {
            // A step the copilot is running directly — building, inspecting — is the
            // freshest signal there is, so it wins over the drawing panel's feed.
            var direct = _activeProgress;
            // Both sources are copied before returning, so the caller can serialise the result
            // while the published one is replaced.
            if (direct != null) return new Dictionary<string, object>(direct);

            var feed = _drawingProgress;
            return feed == null ? null : new Dictionary<string, object>(feed);
        }

        private string CurrentOperation()
        {
            // An operation the host is running directly wins; otherwise an unfinished drawing feed
            // reports generate_drawing, and anything else reports null.
            var active = _activeOperation;
            if (active != null) return active;
            var progress = _drawingProgress;
            // A finished feed is not surfaced as a live "generate_drawing" operation.
            if (progress != null
                && (!progress.TryGetValue("phase", out var phase) || (string)phase != "finished"))
            {
                // A feed with no phase yet also counts as running.
                return "generate_drawing";
            }
            // Reached when nothing runs directly and the feed is absent or finished.
            return null;
        }

        // ------------------------------------------------------------------
        // Pillar 3 execution: drawing-plan steps and curated verbs
        // ------------------------------------------------------------------


        private void RegisterVerbCommands()
        {
            // The catalogue and help commands only read, so they are neither mutating nor gated;
            // cad_verb is both.
            _router.Register("cad_verbs", HandleCadVerbs, mutates: false, timeoutGate: false,
                description: "Catalog of curated CAD verbs (domain.verb), optionally for one domain.");
            // One verb's full parameter schema on demand. The catalog's own description
            // is kept deliberately one line long; this is what you read when writing a
            // call, instead of spending that on every envelope the CAD agent ever sends.
            _router.Register("cad_verb_help", HandleCadVerbHelp, mutates: false, timeoutGate: false,
                description: "Full documentation and parameter schema of one CAD verb.");
            _router.Register("cad_verb", HandleCadVerb, mutates: true, timeoutGate: true,
                description: "Run one curated CAD verb (name + params) or a batch (calls: [...]) on a document.");
        }

        private object HandleCadVerbs(BridgeRequest request)
        {
            // An empty domain is passed straight to the catalogue when none is given.
            return CadVerbCatalog.Describe(BridgeArgs.From(request).GetString("domain", ""));
        }

        private object HandleCadVerbHelp(BridgeRequest request)
        {
            var args = BridgeArgs.From(request);
            // A names list returns help for every known name, plus an unknown list of names that
            // were not found; otherwise a single name goes to CadVerbCatalog.Help.
            if (args.Has("names"))
            {
                var helps = new Dictionary<string, object>();
                var missing = new List<string>();
                foreach (var n in args.GetStringList("names"))
                {
                    var verb = CadVerbCatalog.Find(n);
                    if (verb == null) { missing.Add(n); continue; }
                    helps[verb.Name] = verb.Describe(help: true);
                }
                var batch = new Dictionary<string, object> { ["helps"] = helps, ["count"] = helps.Count };
                if (missing.Count > 0) batch["unknown"] = missing;
                return batch;
            }
            return CadVerbCatalog.Help(args.GetString("name"));
        }

        private object HandleCadVerb(BridgeRequest request)
        {
            // document picks the target for non-bootstrap verbs; errors stop the batch unless
            // continue_on_error is true.
            var args = BridgeArgs.From(request);
            var document = args.Has("document") ? args.GetString("document") : null;
            var stopOnError = !args.GetBool("continue_on_error", false);

            var calls = new List<KeyValuePair<string, Dictionary<string, object>>>();
            if (args.Has("calls"))
            {
                // calls may arrive as a JArray or as any non-string collection, which is rebuilt
                // as a JArray token by token; anything else is rejected.
                var raw = request.Args["calls"];
                var arr = raw as Newtonsoft.Json.Linq.JArray
                    ?? (raw as System.Collections.IEnumerable is System.Collections.IEnumerable seq && !(raw is string)
                        ? new Newtonsoft.Json.Linq.JArray(seq.Cast<object>().Select(o => Newtonsoft.Json.Linq.JToken.FromObject(o))) : null);
                if (arr == null)
                    throw new BridgeCommandException("bad_request", "'calls' must be a list of {name, params}.");

                foreach (var entry in arr)
                {
                    var obj = entry as Newtonsoft.Json.Linq.JObject;
                    if (obj == null)
                        throw new BridgeCommandException("bad_request", "Each call must be an object {name, params}.");
                    var name = obj["name"]?.ToString();
                    if (string.IsNullOrWhiteSpace(name))
                        throw new BridgeCommandException("bad_request", "A call has no 'name'.");
                    // params is converted by ToParams, so a missing, object or JSON-string value
                    // is accepted.
                    calls.Add(new KeyValuePair<string, Dictionary<string, object>>(name, ToParams(obj["params"])));
                }
                if (calls.Count == 0)
                    throw new BridgeCommandException("bad_request", "'calls' is empty.");
            }
            else
            {
                var name = args.GetString("name");
                // The single-call form reads name and params from the top level; a missing params
                // becomes an empty dictionary.
                calls.Add(new KeyValuePair<string, Dictionary<string, object>>(name, ToParams(request.Args.ContainsKey("params") ? request.Args["params"] : null)));
            }

            // Resolve every name first, so a typo fails the batch before anything is
            // created — a half-run macro leaves a new document open for nothing.
            var verbs = new List<CadVerbInfo>();
            // Names are resolved before any call runs, so an unknown verb fails the whole request
            // with a suggestion and nothing is executed.
            foreach (var c in calls)
            {
                var verb = CadVerbCatalog.Find(c.Key);
                if (verb == null)
                    throw new BridgeCommandException("bad_request", "Unknown verb '" + c.Key + "'. " + CadVerbCatalog.Suggest(c.Key));
                verbs.Add(verb);
            }

            // A new document/session is always made freshly rather than routed to the
            // active document — that active document may well be the user's own work.
            var bootstrap = verbs[0].Name == "part.new_part" || verbs[0].Name == "part.open"
                      || verbs[0].Name == "asm.new_assembly" || verbs[0].Name == "asm.open";
            // Only the first verb decides the executor; the whole batch then runs on that one
            // executor.
            var executor = bootstrap
                ? new CadCommandExecutor(_swApp)
                : ResolveVerbExecutor(document, verbs[0]);

            var results = new List<Dictionary<string, object>>();
            var allOk = true;
            for (int i = 0; i < calls.Count; i++)
            {
                var verb = verbs[i];
                var item = new Dictionary<string, object> { ["name"] = verb.Name, ["index"] = i };
                var start = DateTime.UtcNow;
                try
                {
                    // A BridgeCommandException keeps its own code in the item, while any other
                    // exception is reported as execution_failed and logged.
                    var data = CadVerbCatalog.Invoke(executor, verb, calls[i].Value);
                    item["ok"] = true;
                    item["result"] = data;
                    // After any successful new or open verb, the executor is stored under its
                    // document's title, so later calls naming that title reach it.
                    if (verb.Name == "part.new_part" || verb.Name == "part.open" || verb.Name == "asm.new_assembly" || verb.Name == "asm.open")
                    {
                        var title = executor.Document != null ? SafeGet(() => executor.Document.GetTitle()) : null;
                        if (!string.IsNullOrEmpty(title)) _designExecutors[title] = executor;
                    }
                }
                catch (BridgeCommandException cx)
                {
                    allOk = false;
                    item["ok"] = false;
                    item["error"] = cx.Message;
                    item["error_code"] = cx.Code;
                }
                catch (Exception ex)
                {
                    allOk = false;
                    item["ok"] = false;
                    item["error"] = ex.Message;
                    item["error_code"] = "execution_failed";
                    PluginLog.WriteLine("[Copilot] cad_verb " + verb.Name + " failed: " + ex);
                }
                // Elapsed time per call in whole milliseconds.
                item["elapsed_ms"] = (int)(DateTime.UtcNow - start).TotalMilliseconds;
                results.Add(item);

                // With stop-on-error a failure ends the batch, and later calls are absent from
                // results, so completed and requested differ.
                if (!(bool)item["ok"] && stopOnError) break;
            }

            // The title is read once after all calls, so it names the document the last call left.
            var current = executor.Document != null ? SafeGet(() => executor.Document.GetTitle()) : null;

            // A single call returns its own result shape directly — most callers imagine
            // cad_verb as one verb, and the wrapper below would otherwise bury it a level
            // deeper than event.execution.result.value_mm says.
            if (calls.Count == 1 && !args.Has("calls"))
            {
                // The single form rethrows a failure with its code; a result that is not a
                // dictionary is wrapped under value, and verb and document are added.
                var r = results[0];
                if (!(bool)r["ok"])
                    throw new BridgeCommandException(r["error_code"] as string ?? "execution_failed", r["error"] as string);
                var single = r["result"] as Dictionary<string, object> ?? new Dictionary<string, object> { ["value"] = r["result"] };
                single["verb"] = verbs[0].Name;
                if (current != null && !single.ContainsKey("document")) single["document"] = current;
                return single;
            }
            // ok is true only if every executed call succeeded; completed counts the successes and
            // requested the calls asked for.
            return new Dictionary<string, object>
            {
                ["document"] = current,
                ["ok"] = allOk,
                ["completed"] = results.Count(r => (bool)r["ok"]),
                ["requested"] = calls.Count,
                ["results"] = results,
            };
        }

        /// <summary>
        /// 'params' normally arrives as a JSON object, but a model that sends the
        /// parameters as a JSON-encoded *string* is common enough that it is decoded
        /// rather than rejected.
        /// </summary>
        private static Dictionary<string, object> ToParams(object raw)
        {
            // Null gives an empty dictionary, a JObject is converted and a dictionary passes
            // through. A string starting with an opening brace is parsed, and anything else, or a
            // parse failure, is rejected as bad_request.
            if (raw == null) return new Dictionary<string, object>();
            if (raw is Newtonsoft.Json.Linq.JObject jo) return jo.ToObject<Dictionary<string, object>>() ?? new Dictionary<string, object>();
            if (raw is Dictionary<string, object> d) return d;
            if (raw is string s && s.Trim().StartsWith("{"))
            {
                try { return Newtonsoft.Json.Linq.JObject.Parse(s).ToObject<Dictionary<string, object>>(); } catch { }
            }
            throw new BridgeCommandException("bad_request", "'params' must be a JSON object.");
        }

        /// <summary>
        /// A bare "document" is a session key — the same name given to
        /// begin_design_part — not necessarily the title SolidWorks shows, which
        /// swaps in the real title after a SaveAs. So it is resolved through the
        /// session map first, and only then as an open-document title.
        /// </summary>
        private CadCommandExecutor ResolveVerbExecutor(string document, CadVerbInfo firstVerb)
        {
            // A session key is tried first, then an open document with a matching normalised
            // title, which is adopted into the session map; a name that matches neither fails.
            if (!string.IsNullOrWhiteSpace(document))
            {
                if (_designExecutors.TryGetValue(document, out var session) && session != null && session.Document != null)
                {
                    try
                    {
                        var wanted = session.Document.GetTitle();
                        if (!string.Equals(SafeGet(() => _swApp.ActiveDoc == null ? null
                                : ((SolidWorks.Interop.sldworks.IModelDoc2)_swApp.ActiveDoc).GetTitle()), wanted,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            // Unlike ResolveDesignExecutor, the activation result is not checked
                            // here, and any exception falls through to the title lookup below.
                            _swApp.ActivateDoc3(wanted, false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref _activateErrors);
                        }
                        return session;
                    }
                    catch { }
                }

                var named = FindOpenDocument(document);
                if (named == null)
                    throw new BridgeCommandException("no_active_document", "The document '" + document + "' is not open in SolidWorks.");
                ActivateDocument(named);
                var adopted = new CadCommandExecutor(_swApp);
                adopted.Bind(named);
                _designExecutors[SafeGet(() => named.GetTitle()) ?? document] = adopted;
                return adopted;
            }

            // Without a document name the active document is used, and its absence is reported
            // with a hint to start with a new part or assembly.
            var doc = ActiveDocOrNull();
            if (doc == null)
                throw new BridgeCommandException("no_active_document",
                    "No document is open. Start with part.new_part (or asm.new_assembly), or open a part first.");

            var title = SafeGet(() => doc.GetTitle()) ?? "active";
            // The document-type check applies only on this active-document path, and only when the
            // first verb declares types.
            if (firstVerb.DocumentTypes != null && firstVerb.DocumentTypes.Length > 0)
            {
                var type = DescribeDocType(doc);
                if (!firstVerb.DocumentTypes.Contains(type, StringComparer.OrdinalIgnoreCase))
                    throw new BridgeCommandException("wrong_document_type",
                        firstVerb.Name + " needs " + string.Join(" or ", firstVerb.DocumentTypes)
                        + "; the active document is a " + type + ".");
            }

            // An executor already held under the active title is reused; otherwise one is bound to
            // the active document and stored.
            if (_designExecutors.TryGetValue(title, out var existing) && existing != null && existing.Document != null)
                return existing;

            var createdByVerb = new CadCommandExecutor(_swApp);
            createdByVerb.Bind(doc);
            _designExecutors[title] = createdByVerb;
            return createdByVerb;
        }

        /// <summary>
        /// verify_drawing only reads, so it is neither mutating nor gated.
        /// </summary>
        private void RegisterVerifyCommands()
        {
            // Grading a drawing is a question, not an alteration, so it skips the
            // two-call timeout gate — a reviewer's answer has to be current.
            _router.Register("verify_drawing", HandleVerifyDrawing,
                mutates: false, timeoutGate: false,
                description: "Verify: grade the active drawing against the review checklist (report only, nothing is changed).");
        }

        private DrariLia.Services.CloudService _verifyCloudService;
        // 1 while a verification is running.
        private int _verifyInFlight;

        /// <summary>
        /// One CloudService per process, built on first use from saved settings.
        /// </summary>
        private DrariLia.Services.CloudService VerifyCloudService()
        {
            // Built once from saved settings on the first verification and reused afterwards;
            // settings changed later are not picked up by this instance.
            if (_verifyCloudService != null) return _verifyCloudService;
            var cfg = PluginConfig.Load();
            _verifyCloudService = new DrariLia.Services.CloudService(cfg.ApiBaseUrl, cfg.ApiKey);
            return _verifyCloudService;
        }

        // The request is captured on the CAD thread; the cloud call is awaited off it,
        // so a slow model never freezes SolidWorks.
        private object HandleVerifyDrawing(BridgeRequest request)
        {
            // Any profile other than generated or foreign becomes foreign.
            var args = BridgeArgs.From(request);
            var profile = args.GetString("profile", "foreign");
            if (profile != "generated" && profile != "foreign") profile = "foreign";
            var includeImage = args.GetBool("include_image", true);

            // Refused while a generation runs, because the drawing being graded would still be
            // changing.
            if (_isDrawingGenerationActive != null && _isDrawingGenerationActive())
            {
                throw new BridgeCommandException("busy",
                    "A drawing is still being generated; verify it once generation has finished.");
            }
            // Two verifications in flight would race on the render and its temp files.
            if (Interlocked.CompareExchange(ref _verifyInFlight, 1, 0) != 0)
            {
                throw new BridgeCommandException("busy", "A verification is already running; wait for its report.");
            }

            // Declared outside the try so the finally block can delete the render whichever step
            // fails.
            string screenshotPath = null;
            try
            {
                // Capture on the CAD thread: state, then render. ExportScreenshot leaves the
                // active view re-fit, so it goes last.
                DrawingSnapshot snapshot = null;
                string document = null;
                string documentPath = null;
                // Reading the state and exporting the render both happen inside one dispatcher
                // call on the SolidWorks thread; the cloud call below runs on the calling thread.
                _dispatcher.Invoke(() =>
                {
                    var model = RequireActiveDoc("drawing");
                    var drawDoc = model as SolidWorks.Interop.sldworks.IDrawingDoc
                        ?? throw new BridgeCommandException("wrong_document_type", "The document is not a drawing.");

                    document = SafeGet(() => model.GetTitle());
                    documentPath = SafeGet(() => model.GetPathName());

                    // A reader constructed directly; this call only reads the drawing.
                    var reader = new DrariLia.Core.DrawingReader(_swApp, drawDoc, model);
                    snapshot = reader.CaptureFullState();
                    screenshotPath = reader.ExportScreenshot();
                });

                // A null snapshot here means the dispatcher call returned without setting it.
                if (snapshot == null)
                {
                    throw new BridgeCommandException("execution_failed", "Could not read the drawing state.");
                }

                // The handler blocks until the cloud review returns; a null plan becomes
                // execution_failed.
                var plan = VerifyCloudService().VerifyDrawing(snapshot, screenshotPath, profile).GetAwaiter().GetResult();
                if (plan == null)
                {
                    throw new BridgeCommandException("execution_failed",
                        "The backend did not return a review. Check that it is running and reachable.");
                }
                // Fill the sheet size from the snapshot when the backend did not report one.
                if (!plan.SheetWidth.HasValue && snapshot.SheetWidth > 0)
                {
                    // Only filled when the plan has no width and the snapshot reports a positive
                    // width; the height is copied along with it.
                    plan.SheetWidth = snapshot.SheetWidth;
                    plan.SheetHeight = snapshot.SheetHeight;
                }

                // The counts come from the local snapshot, not from the review, so they describe
                // the drawing as it was read.
                var result = new Dictionary<string, object>
                {
                    ["document"] = document,
                    ["document_path"] = documentPath,
                    ["profile"] = profile,
                    ["review"] = plan.ToReport(stale: false, document: document),
                    // Numbers the panel can show without re-parsing the report text.
                    ["views"] = snapshot.Views?.Count ?? 0,
                    ["dimensions"] = snapshot.TotalDimensions,
                    ["sheet_name"] = snapshot.SheetName,
                    ["sheet_width"] = snapshot.SheetWidth,
                    ["sheet_height"] = snapshot.SheetHeight,
                    // Verify is strictly non-mutating.
                    ["mutated"] = false,
                };

                // The image is attached only when asked for and the render file exists; reading it
                // is best-effort.
                if (includeImage && !string.IsNullOrEmpty(screenshotPath) && File.Exists(screenshotPath))
                {
                    try
                    {
                        result["image_base64"] = Convert.ToBase64String(File.ReadAllBytes(screenshotPath));
                    }
                    catch (Exception imgEx)
                    {
                        // The report without its image is still useful.
                        PluginLog.WriteLine("[Copilot] verify_drawing: could not attach the sheet image: " + imgEx.Message);
                    }
                }

                // Logs the score, pass flag, profile and issue count for each completed
                // verification.
                PluginLog.WriteLine(
                    $"[Copilot] verify_drawing: {document} score={plan.QualityScore:F2} " +
                    $"pass={plan.Pass} profile={profile} issues={plan.IssuesFound}");

                return result;
            }
            finally
            {
                // The in-flight flag is released and the temp render deleted on every exit,
                // including failed ones.
                Interlocked.Exchange(ref _verifyInFlight, 0);
                if (!string.IsNullOrEmpty(screenshotPath))
                {
                    try { File.Delete(screenshotPath); } catch { }
                }
            }
        }

        /// <summary>
        /// Progress sink for the desktop. Keeps the latest snapshot plus a rolling log tail
        /// in the payload returned by bridge "status" so the copilot panel can show stages
        /// while generate_drawing blocks for minutes (contract §4.1 progress.*).
        /// </summary>
        private sealed class DrawingProgressListener : DrariLia.UI.IProgressLogger
        {
            /// <summary>
            /// The host whose _drawingProgress this listener writes to.
            /// </summary>
            private readonly CopilotHost _host;
            /// <summary>
            /// Serialises this listener's updates so two writers cannot each copy the same snapshot
            /// and overwrite one another.
            /// </summary>
            private readonly object _gate = new object();
            /// <summary>
            /// Rolling log tail of at most eight messages, copied into every published snapshot.
            /// </summary>
            private readonly List<string> _recent = new List<string>();

            public DrawingProgressListener(CopilotHost host)
            {
                _host = host;
            }

            /// <summary>
            /// Copies the current snapshot, or starts one with kind and start time, applies the
            /// change, adds the recent tail and an update time, then publishes it with one
            /// assignment.
            /// </summary>
            private void Update(Action<Dictionary<string, object>> mutate)
            {
                lock (_gate)
                {
                    var cur = _host._drawingProgress != null
                        ? new Dictionary<string, object>(_host._drawingProgress)
                        : new Dictionary<string, object>
                        {
                            ["kind"] = "drawing",
                            ["started_at"] = DateTime.UtcNow.ToString("o"),
                        };
                    mutate(cur);
                    cur["recent"] = new List<object>(_recent);
                    cur["updated_at"] = DateTime.UtcNow.ToString("o");
                    _host._drawingProgress = cur;
                }
            }

            /// <summary>
            /// A start message resets the feed; other Info messages are ignored; warnings and
            /// errors join the rolling tail, and errors also set last_error.
            /// </summary>
            public void Log(string message, DrariLia.UI.LogLevel level = DrariLia.UI.LogLevel.Info)
            {
                if (string.IsNullOrWhiteSpace(message)) return;
                // Start of a fresh native generation — clear rolling state.
                if (message.StartsWith("Starting drawing generation", StringComparison.OrdinalIgnoreCase))
                {
                    lock (_gate)
                    {
                        _recent.Clear();
                        _host._drawingProgress = null;
                    }
                    Update(p =>
                    {
                        p["phase"] = "starting";
                        p["index"] = 0;
                        // A fresh run starts with index 0 of a total of 7 stages, until
                        // SetProgress reports real numbers.
                        p["total"] = 7;
                    });
                    return;
                }
                if (level == DrariLia.UI.LogLevel.Info) return;

                lock (_gate)
                {
                    _recent.Add(message.Trim());
                    // Keeps only the eight newest messages by dropping the oldest.
                    if (_recent.Count > 8) _recent.RemoveAt(0);
                }
                Update(p =>
                {
                    p["last_message"] = message.Trim();
                    if (level == DrariLia.UI.LogLevel.Error)
                        p["last_error"] = message.Trim();
                });
            }

            /// <summary>
            /// Removing done means a stage reported after a finish shows the feed as running again.
            /// </summary>
            public void SetProgress(int current, int total, string label)
            {
                Update(p =>
                {
                    p["index"] = current;
                    p["total"] = total;
                    p["phase"] = label;
                    p.Remove("done");
                });
            }

            public void SetStatus(string status)
            {
                Update(p => { p["status"] = status; });
            }

            public void Clear()
            {
                // Leave _drawingProgress in place so the last verdict stays visible
                // until the next run clears it.
            }

            /// <summary>
            /// The verify-fix-verify verdict, pushed over the progress channel rather
            /// than as a log line, so it is carried by every status poll (contract §4.1).
            /// Pass null to withdraw it when a fresh run starts.
            /// </summary>
            public void SetReview(Dictionary<string, object> review)
            {
                // Null removes the review and anything else is stored as a copy, so later changes
                // by the caller do not reach the published snapshot.
                Update(p =>
                {
                    if (review == null) p.Remove("review");
                    else p["review"] = new Dictionary<string, object>(review);
                });
            }

            public void SetGenerationComplete(bool success, string summary, bool releaseReady = true)
            {
                // Marks the feed finished, which CurrentOperation reads as no longer running, and
                // records success, release readiness and the summary.
                Update(p =>
                {
                    p["phase"] = "finished";
                    // done means the write is FINAL, not that it is good; success and
                    // release_ready carry the outcome (contract §4.1).
                    p["done"] = true;
                    p["success"] = success;
                    p["release_ready"] = releaseReady;
                    p["summary"] = summary;
                    // When an integer total is known, index is set to it, so a 7-stage run ends at
                    // 7 of 7.
                    if (p.TryGetValue("total", out var t) && t is int ti)
                        p["index"] = ti;

                    // The document name is read from whatever is active at completion, and is null
                    // if that read fails.
                    p["document"] = SafeGet(() => _host.ActiveDocOrNull()?.GetTitle());
                });
            }
        }
    }
}
