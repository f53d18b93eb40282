/*
 * Connects the add-in to SolidWorks, builds its services, menu, toolbar, command tabs and task
 * pane, and runs the drawing generation pipeline when the toolbar, the task pane or the Copilot
 * asks for it. ConnectToSW must run first: it stores the application handle and cookie that every
 * later call uses, and it creates the task-pane control before the lazy Logger is first used,
 * because that property binds to the control once. OnGenerateDrawing checks the active document
 * and claims a shared integer flag with an atomic compare-and-swap. GenerateDrawingAsync then
 * extracts features, takes a plan from the cache or the cloud, places views, reviews, dimensions
 * and checks the drawing, and clears the flag in its finally block. DisconnectFromSW tears this
 * down in reverse, and the static registration methods write and remove the registry keys that
 * make SolidWorks list and start the add-in.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Reflection;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;
using DrariLia.Core;
using DrariLia.Copilot;
using DrariLia.Services;
using DrariLia.UI;
using DrariLia.Models;

namespace DrariLia
{
    /// <summary>
    /// COM-visible so SolidWorks can create the class from its fixed GUID and ProgId; the same GUID
    /// also forms the registry key names in RegisterFunction and UnregisterFunction, so those keys
    /// follow any change to it.
    /// </summary>
    [ComVisible(true)]
    [Guid("B8A3F2D1-4C5E-6F78-9A0B-1C2D3E4F5A6B")]
    [ProgId("DrariLia.SwAddin")]
    public class SwAddin : ISwAddin
    {
        /// <summary>
        /// Set in ConnectToSW, then released and nulled in DisconnectFromSW; every service is built
        /// from it, and OnGenerateDrawingEnable returns 0 while it is null.
        /// </summary>
        private ISldWorks _swApp;
        /// <summary>
        /// Cookie handed over by ConnectToSW; SetAddinCallbackInfo2 and GetCommandManager both need
        /// it to bind callbacks and commands to this add-in.
        /// </summary>
        private int _addinCookie;
        /// <summary>
        /// The same fixed id both creates the command group and removes it in RemoveCommandManager,
        /// so the two calls must keep using this one field.
        /// </summary>
        private int _cmdGroupId = 100;
        private ICommandManager _cmdMgr;
        /// <summary>
        /// Local item indices from AddCommandItem2 in creation order, generate first and settings
        /// second; they are not the global command ids.
        /// </summary>
        private int[] _cmdItems;
        private CloudService _cloudService;
        private FeatureExtractor _featureExtractor;
        private DrawingExecutor _drawingExecutor;
        private CorrectionTracker _correctionTracker;
        private DesignCheckService _designCheckService;
        private SwVersionInfo _versionInfo;
        private CopilotHost _copilotHost;
        /// <summary>
        /// Holds 0 or 1 and is written only through Interlocked. OnGenerateDrawing sets it with
        /// compare-and-swap, and GenerateDrawingAsync's finally or OnGenerateDrawing's catch sets
        /// it back to 0.
        /// </summary>
        private int _drawingGenerationActive;
        /// <summary>
        /// VolatileRead gives the Copilot's busy check the latest value written by Interlocked;
        /// CopilotHost receives this property as a delegate.
        /// </summary>
        internal bool IsDrawingGenerationActive => Thread.VolatileRead(ref _drawingGenerationActive) != 0;
        private ITaskpaneView _taskPaneView;
        private TaskPaneControl _taskPaneControl;

        /// <summary>
        /// Serves as the task-pane title, the command group title and the command tab name;
        /// CreateCommandManager finds an existing tab by this exact text, so renaming it means a
        /// tab under the old name is no longer found and removed there.
        /// </summary>
        public const string ADDIN_TITLE = "GarteVel Draw AI";
        /// <summary>
        /// Used as both tooltip and hint of the command group, and written to the registry
        /// Description value at registration.
        /// </summary>
        public const string ADDIN_DESCRIPTION = "AI-powered 2D drawing generation";

        // Progress goes to the task pane and, when available, to the Copilot's progress sink.
        private IProgressLogger _logger;
        /// <summary>
        /// Created on first use and then cached, so it binds to whatever _taskPaneControl holds at
        /// that moment; the Copilot sink is passed as a lambda so the relay can read it after the
        /// host exists or after it is cleared.
        /// </summary>
        private IProgressLogger Logger => _logger ?? (_logger = new ProgressRelay(
            _taskPaneControl,
            () => _copilotHost?.DrawingProgressSink));

        // --- ISwAddin Implementation ---

        public bool ConnectToSW(object thisSW, int cookie)
        {
            // Last-chance diagnostics: if a callback ever escapes our per-handler catches, it's
            // otherwise swallowed by SolidWorks and the add-in vanishes without a trace.
            InstallLastChanceHandlers();

            // Wrapped on its own: if ConnectToSW throws after SolidWorks has loaded us, swallowing
            // the throw alone would leave a connected-but-broken add-in with no trace in the log.
            try
            {
                // The cast assumes the host passed an ISldWorks; a failed cast lands in the catch
                // below and the connection is reported as failed.
                _swApp = (ISldWorks)thisSW;
                _addinCookie = cookie;
                // Registers this object as the target of the callbacks named as strings in
                // AddCommandItem2, which SolidWorks resolves by name, so renaming
                // OnGenerateDrawing, OnOpenSettings or their Enable methods breaks the buttons
                // without a compile error.
                _swApp.SetAddinCallbackInfo2(0, this, _addinCookie);

                // Order matters: services need _swApp, the command manager needs the cookie, and
                // CreateTaskPane logs _versionInfo, which InitializeServices sets.
                InitializeServices();
                CreateCommandManager();
                CreateTaskPane();   // set _taskPaneControl BEFORE anything can start logging
            }
            catch (Exception ex)
            {
                // Returning false tells SolidWorks the connection failed, and the Copilot below is
                // never started in that case.
                PluginLog.WriteLine("[DrawAI] ConnectToSW failed: " + ex);
                return false;
            }

            // Copilot startup has its own try, so if it fails the add-in still connects and the
            // drawing commands keep working; only the Copilot features are lost.
            try
            {
                // The host gets OnGenerateDrawing as its Draw action and a delegate over the
                // active flag, so Copilot requests pass through the same document check and busy
                // guard as the toolbar button.
                _copilotHost = new CopilotHost(_swApp, _versionInfo, _taskPaneControl,
                    OnGenerateDrawing, () => IsDrawingGenerationActive);
                _copilotHost.Start();
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] Design Copilot unavailable: " + ex.Message);
            }

            PluginLog.WriteLine("[DrawAI] Add-in " + CloudService.AddinVersion + " connected (SolidWorks " + (_versionInfo?.ToString() ?? "?") + ").");

            return true;
        }

        // Installed once. Logs internal exceptions instead of letting a host callback swallow them.
        private static bool _lastChanceInstalled;
        /// <summary>
        /// The static flag keeps a second ConnectToSW in the same process, such as after a
        /// disconnect and reconnect, from adding each handler again and logging every exception
        /// twice.
        /// </summary>
        private static void InstallLastChanceHandlers()
        {
            if (_lastChanceInstalled) return;
            _lastChanceInstalled = true;
            try
            {
                // This handler only logs; it cannot prevent the process from ending, and the inner
                // catch keeps a logging failure from throwing inside the handler itself.
                AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                {
                    try { PluginLog.WriteLine("[DrawAI] UNHANDLED: " + (e.ExceptionObject as Exception)); } catch { }
                };
                System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) =>
                {
                    try { PluginLog.WriteLine("[DrawAI] Unobserved task exception: " + e.Exception); } catch { }
                    // Marking the exception observed stops the runtime from treating a faulted,
                    // never-awaited task as an unhandled error once it is logged.
                    e.SetObserved();
                };
                // Catches exceptions escaping WinForms event handlers on the UI thread, such as
                // task-pane button clicks.
                Application.ThreadException += (s, e) =>
                {
                    try { PluginLog.WriteLine("[DrawAI] UI thread exception: " + e.Exception); } catch { }
                };
            }
            catch (Exception ex)
            {
                try { PluginLog.WriteLine("[DrawAI] Could not install last-chance handlers: " + ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Tears down in the order Copilot, task pane, command group, services, then COM
        /// references, each step in its own try so one failure does not stop the rest; it returns
        /// true in every case.
        /// </summary>
        public bool DisconnectFromSW()
        {
            try { _copilotHost?.Dispose(); } catch (Exception ex) { PluginLog.WriteLine("[DrawAI] copilot dispose: " + ex.Message); }
            // Nulled even if Dispose threw, so the logger's sink lambda stops reaching a
            // half-disposed host.
            _copilotHost = null;
            try { RemoveTaskPane(); } catch (Exception ex) { PluginLog.WriteLine("[DrawAI] RemoveTaskPane: " + ex.Message); }
            // Must run before _cmdMgr is released below, because RemoveCommandManager calls
            // through it.
            try { RemoveCommandManager(); } catch (Exception ex) { PluginLog.WriteLine("[DrawAI] RemoveCommandManager: " + ex.Message); }
            try { _correctionTracker?.Dispose(); } catch { }
            try { _cloudService?.Dispose(); } catch { }
            try { if (_cmdMgr != null) Marshal.ReleaseComObject(_cmdMgr); } catch { }
            _cmdMgr = null;
            // Released last, since every service and COM object above was obtained from it.
            try { if (_swApp != null) Marshal.ReleaseComObject(_swApp); } catch { }
            _swApp = null;
            // Forcing a collection and waiting for finalizers lets leftover runtime callable
            // wrappers over SolidWorks objects release their references now instead of at some
            // later collection.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return true;
        }

        // --- Initialization ---

        private void InitializeServices()
        {
            // Read here only for the endpoint and key of the shared CloudService;
            // GenerateDrawingAsync loads the configuration again on every run for its preferences.
            var config = PluginConfig.Load();
            _cloudService = new CloudService(config.ApiBaseUrl, config.ApiKey);
            _featureExtractor = new FeatureExtractor(_swApp);
            _drawingExecutor = new DrawingExecutor(_swApp);
            // The tracker and the generation pipeline share this single CloudService instance.
            _correctionTracker = new CorrectionTracker(_swApp, _cloudService);
            _designCheckService = new DesignCheckService(_swApp);
            _versionInfo = new SwVersionInfo(_swApp);

            PluginLog.WriteLine($"[DrawAI] Initialized on {_versionInfo}");
        }

        // --- Task Pane ---

        private void CreateTaskPane()
        {
            try
            {
                // The icon file is made to exist first, because the pane is created from a file
                // path.
                string iconPath = GetTaskPaneIconPath();
                // Every path through this method, whether the view is null, valid or the call
                // throws, leaves _taskPaneControl non-null, so later ?. calls and the logger
                // always have a control.
                _taskPaneView = _swApp.CreateTaskpaneView3(iconPath, ADDIN_TITLE);
                if (_taskPaneView != null)
                {
                    _taskPaneControl = new TaskPaneControl();
                    // Host the WinForms control in the SolidWorks task-pane canvas (HWND form,
                    // 64-bit safe), falling back to the legacy signature on older builds.
                    if (!_taskPaneView.DisplayWindowFromHandlex64(_taskPaneControl.Handle.ToInt64()))
                        _taskPaneView.AddControl(_taskPaneControl.Handle.ToString(), "");
                    // Both pane buttons call the same handlers as the toolbar commands, so the
                    // document check and busy guard apply to them too.
                    _taskPaneControl.GenerateClicked += (s, e) => OnGenerateDrawing();
                    _taskPaneControl.SettingsClicked += (s, e) => OnOpenSettings();

                    // First use of Logger: it is built here, after _taskPaneControl is assigned,
                    // so the relay binds to the hosted control.
                    Logger.Log($"Plugin loaded - SolidWorks {_versionInfo}", LogLevel.Info);
                    Logger.Log("Ready to generate drawings", LogLevel.Success);
                }
                else
                {
                    // A control that is never shown still gives the logger a target when the host
                    // returns no view.
                    _taskPaneControl = new TaskPaneControl();
                    PluginLog.WriteLine("[DrawAI] TaskPane creation returned null, using standalone logger");
                }
            }
            catch (Exception ex)
            {
                _taskPaneControl = new TaskPaneControl();
                PluginLog.WriteLine("[DrawAI] TaskPane creation failed: " + ex.Message);
            }
        }

        private void RemoveTaskPane()
        {
            try
            {
                // The control is disposed before the view is deleted and released, and each field
                // is nulled only once its own step succeeds.
                if (_taskPaneControl != null) { _taskPaneControl.Dispose(); _taskPaneControl = null; }
                if (_taskPaneView != null) { _taskPaneView.DeleteView(); Marshal.ReleaseComObject(_taskPaneView); _taskPaneView = null; }
            }
            catch { }
        }

        private string GetTaskPaneIconPath()
        {
            // Icons are expected in an icons folder beside the add-in assembly.
            string loc = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string iconPath = Path.Combine(loc, "icons", "drawai_taskpane.bmp");
            // Generate a minimal 16x18 BMP if the file doesn't exist so SolidWorks doesn't throw
            if (!File.Exists(iconPath))
            {
                var dir = Path.Combine(loc, "icons");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // Builds a 16 by 18 pixel solid-colour bitmap with a small white label; if the
                // folder cannot be written, the exception reaches CreateTaskPane's catch and the
                // pane falls back to a standalone control.
                using (var bmp = new Bitmap(16, 18))
                {
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.Clear(Color.FromArgb(0, 122, 204));
                        g.DrawString("AI", new Font("Arial", 7, FontStyle.Bold), Brushes.White, 1, 2);
                    }
                    bmp.Save(iconPath, System.Drawing.Imaging.ImageFormat.Bmp);
                }
            }
            return iconPath;
        }

        // --- Command Manager ---

        private void CreateCommandManager()
        {
            // The cookie ties this command manager to the callback object registered in
            // ConnectToSW.
            _cmdMgr = _swApp.GetCommandManager(_addinCookie);

            int cmdGroupErr = 0;
            // False asks SolidWorks to keep any stored layout of this group id rather than rebuild
            // it as new.
            bool ignorePreviousVersion = false;

            var cmdGroup = _cmdMgr.CreateCommandGroup2(
                _cmdGroupId, ADDIN_TITLE, ADDIN_DESCRIPTION, ADDIN_DESCRIPTION,
                -1, ignorePreviousVersion, ref cmdGroupErr);

            // id, name, text, tooltip, index, menuCallback, enableCallback, cmdMenu, cmdTypes
            int idGenerate = cmdGroup.AddCommandItem2(
                "Generate Drawing", 0,
                "Generate 2D drawing from active 3D model",
                "Generate Drawing", 0,
                "OnGenerateDrawing", "OnGenerateDrawingEnable",
                0, (int)(swCommandItemType_e.swMenuItem | swCommandItemType_e.swToolbarItem));

            // Position 1 places settings after generate; OnSettingsEnable always returns 1, so
            // this command stays enabled even with no document open.
            int idSettings = cmdGroup.AddCommandItem2(
                "Settings", 1,
                "Configure GarteVel Draw AI settings",
                "Settings", 1,
                "OnOpenSettings", "OnSettingsEnable",
                1, (int)(swCommandItemType_e.swMenuItem | swCommandItemType_e.swToolbarItem));

            cmdGroup.HasToolbar = true;
            cmdGroup.HasMenu = true;
            // Activate comes after the items and flags are set; the global command ids read below
            // through get_CommandID are only valid once the group is active.
            cmdGroup.Activate();

            // These are the local indices; get_CommandID turns each one into the global id the tab
            // needs.
            _cmdItems = new int[] { idGenerate, idSettings };

            // Tabs are built only for part and assembly documents, the same types
            // OnGenerateDrawingEnable accepts.
            foreach (int docType in new[] { (int)swDocumentTypes_e.swDocPART, (int)swDocumentTypes_e.swDocASSEMBLY })
            {
                // Any tab already carrying this title is removed and rebuilt, so repeated loads do
                // not add the same buttons to it again.
                var cmdTab = _cmdMgr.GetCommandTab(docType, ADDIN_TITLE);
                if (cmdTab != null)
                {
                    _cmdMgr.RemoveCommandTab(cmdTab);
                    cmdTab = null;
                }
                cmdTab = _cmdMgr.AddCommandTab(docType, ADDIN_TITLE);
                var tabBox = cmdTab.AddCommandTabBox();

                // The two arrays are parallel: the n-th text style belongs to the n-th command id,
                // so they must stay the same length.
                var cmdIDs = new int[] { cmdGroup.get_CommandID(idGenerate), cmdGroup.get_CommandID(idSettings) };
                var textPriority = new int[] { (int)swCommandTabButtonTextDisplayStyle_e.swCommandTabButton_TextBelow,
                                               (int)swCommandTabButtonTextDisplayStyle_e.swCommandTabButton_TextBelow };
                tabBox.AddCommands(cmdIDs, textPriority);
            }
        }

        private void RemoveCommandManager()
        {
            // Removes the group created under the same _cmdGroupId in CreateCommandManager.
            _cmdMgr.RemoveCommandGroup2(_cmdGroupId, false);
        }

        // --- Command Handlers ---

        public void OnGenerateDrawing()
        {
            try
            {
                // Uses whichever document is active at click time; no document or an unsupported
                // type ends with a warning rather than an exception.
                IModelDoc2 model = _swApp.ActiveDoc as IModelDoc2;
                if (model == null)
                {
                    Logger.Log("No active model. Open a part or assembly first.", LogLevel.Warning);
                    return;
                }

                // GetType here is the SolidWorks document-type method of IModelDoc2, returning a
                // swDocumentTypes_e value, not Object.GetType.
                int modelType = model.GetType();
                if (modelType != (int)swDocumentTypes_e.swDocPART &&
                    modelType != (int)swDocumentTypes_e.swDocASSEMBLY)
                {
                    Logger.Log("Please open a Part or Assembly to generate a drawing.", LogLevel.Warning);
                    return;
                }

                // Raise the in-progress flag BEFORE the async work starts, so a Copilot "Draw" request
                // arriving in the gap before the first await is refused busy instead of starting a
                // second, overlapping strand of work on the same model.
                if (Interlocked.CompareExchange(ref _drawingGenerationActive, 1, 0) != 0)
                {
                    // CompareExchange returned 1, so another run owns the flag; this call leaves
                    // it untouched and refuses the request.
                    Logger.Log("A drawing generation is already running.", LogLevel.Warning);
                    return;
                }

                // Not awaited: the async void method runs until its first await and then returns
                // here, and from then on it owns the flag and clears it in its own finally.
                GenerateDrawingAsync(model);
            }
            catch (Exception ex)
            {
                // Clears the flag when anything in this handler throws, so a failed start does not
                // leave every later request refused as busy.
                Interlocked.Exchange(ref _drawingGenerationActive, 0);
                Logger.Log("Error: " + ex.Message, LogLevel.Error);
            }
        }

        /// <summary>
        /// Polled by SolidWorks by name to grey out Generate; returns 1 only for an active part or
        /// assembly, and 0 for no document or before connection.
        /// </summary>
        public int OnGenerateDrawingEnable()
        {
            if (_swApp == null) return 0;
            var model = _swApp.ActiveDoc as IModelDoc2;
            if (model == null) return 0;
            int type = model.GetType();
            return (type == (int)swDocumentTypes_e.swDocPART || type == (int)swDocumentTypes_e.swDocASSEMBLY) ? 1 : 0;
        }

        public void OnOpenSettings()
        {
            try
            {
                // Modal, so this blocks until the dialog closes; the log line is written whether
                // or not anything changed.
                var form = new SettingsForm(_cloudService);
                form.ShowDialog();
                Logger.Log("Settings updated", LogLevel.Info);
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("[DrawAI] OnOpenSettings failed: " + ex);
                // The inner catch keeps a failing message box from throwing out of a host
                // callback.
                try { MessageBox.Show("Could not open settings: " + ex.Message, "GarteVel"); } catch { }
            }
        }

        public int OnSettingsEnable()
        {
            return 1;
        }

        // --- Drawing Generation Pipeline ---

        private async void GenerateDrawingAsync(IModelDoc2 model)
        {
            // As async void, no caller can observe a failure, so every exception must be caught in
            // this method; the finally is the only place a started run releases the active flag.
            // Progress runs through seven steps, and each fatal outcome ends with
            // SetGenerationComplete(false).
            try
            {
                _taskPaneControl?.SetGenerating(true);
                Logger.SetStatus("Generating...");
                Logger.Log("Starting drawing generation...", LogLevel.Progress);
                Logger.SetProgress(0, 7, "Initializing");

                // StartRun and EndRun bracket every exit, including the early returns, because
                // EndRun sits in the finally.
                PluginLog.StartRun(model?.GetTitle());
                Logger.Log("Diagnostics: " + PluginLog.LogPath, LogLevel.Info);

                // Step 1: Extract features
                Logger.SetProgress(1, 7, "Extracting features");
                Logger.Log($"Extracting features from: {model.GetTitle()}", LogLevel.Info);
                // Quick extraction only; the heavier B-Rep enrichment is added later on both the
                // cache and cloud paths, so modelData is complete before the review loop uses it.
                ModelData modelData = _featureExtractor.ExtractQuick(model);
                Logger.Log($"Found {modelData.Features?.Count ?? 0} features, {modelData.FaceCount} faces", LogLevel.Info);

                // Step 2: Send to cloud server for AI planning, with cache lookup to
                // avoid a model call on a model unchanged since last time.
                var config = PluginConfig.Load();
                // Stays null when the cache is skipped or misses; TryGet may still report a score
                // for an entry it did not return, which the low-score message below relies on.
                DrawingPlan drawingPlan = null;
                double? cachedScore = null;
                TimeSpan cachedAge = TimeSpan.Zero;
                // The lookup passes both the model hash and the current preferences, and Store and
                // UpdateScore below pass the same pair.
                if (!config.Preferences.AlwaysRegeneratePlan)
                    drawingPlan = PlanCache.TryGet(modelData.ModelHash, config.Preferences,
                                                   out cachedScore, out cachedAge);
                else
                    Logger.Log("AlwaysRegeneratePlan is ON, skipping cache", LogLevel.Info);

                if (drawingPlan != null)
                {
                    // With a score of 0.9 and an age of 30.4 hours the message reads "score: 0.90,
                    // age: 30h"; with no score the score part is dropped.
                    string scoreStr = cachedScore.HasValue ? $"score: {cachedScore.Value:F2}, " : "";
                    Logger.Log($"Using cached plan ({scoreStr}age: {cachedAge.TotalHours:F0}h)",
                        LogLevel.Success);
                    _featureExtractor.ExtractBRepEnrichment(model, modelData);
                }
                else
                {
                    // Only explains the miss: when a cached plan scored below MIN_REUSE_SCORE,
                    // TryGet returns null with its score, so the cloud is asked again.
                    if (cachedScore.HasValue && cachedScore.Value < PlanCache.MIN_REUSE_SCORE)
                        Logger.Log($"Cached plan had low score ({cachedScore.Value:F2}), regenerating...", LogLevel.Info);

                    Logger.SetProgress(2, 7, "AI planning");
                    Logger.Log("Requesting AI drawing plan from server...", LogLevel.Progress);

                    // B-Rep enrichment for the planner.
                    _featureExtractor.ExtractBRepEnrichment(model, modelData);
                    Logger.Log($"B-Rep extracted: {modelData.CylindricalFaces?.Count ?? 0} cylindrical faces, " +
                                $"{modelData.CircularEdges?.Count ?? 0} circular edges", LogLevel.Info);

                    try
                    {
                        drawingPlan = await _cloudService.GetDrawingPlan(
                            modelData, config.Preferences);

                        Logger.Log($"Plan received: {drawingPlan.Views?.Count ?? 0} views, " +
                                    $"{drawingPlan.Dimensions?.Count ?? 0} dimensions " +
                                    $"(confidence: {drawingPlan.Confidence:P0})", LogLevel.Success);
                    }
                    catch (Exception cloudEx)
                    {
                        // A cloud failure ends the run here; the finally still clears the active
                        // flag and closes the run log.
                        Logger.Log($"Cloud service error: {cloudEx.Message}", LogLevel.Error);
                        Logger.Log("Check your connection and API settings.", LogLevel.Warning);
                        _taskPaneControl?.SetGenerating(false);
                        Logger.SetGenerationComplete(false, "Cloud connection failed", isFatalError: true);
                        return;
                    }

                    // Only plans with at least one view are stored, so an empty reply is not
                    // reused on the next run.
                    if (drawingPlan != null && drawingPlan.Views != null && drawingPlan.Views.Count > 0)
                        PlanCache.Store(modelData.ModelHash, config.Preferences, drawingPlan);
                }

                // Both the cached and the cloud path reach this check, so an unusable plan from
                // either ends the run.
                if (drawingPlan == null || drawingPlan.Views == null || drawingPlan.Views.Count == 0)
                {
                    Logger.Log("Server returned empty drawing plan.", LogLevel.Error);
                    _taskPaneControl?.SetGenerating(false);
                    Logger.SetGenerationComplete(false, "Empty plan received", isFatalError: true);
                    return;
                }

                // Production banner.
                Logger.Log($"Drawing profile: {drawingPlan.Standard}, {drawingPlan.ProjectionAngle}, units={drawingPlan.Units}", LogLevel.Info);
                // A production plan that is not manufacturing-ready still proceeds, with each
                // release blocker listed; a null blocker list lists nothing.
                if (drawingPlan.ProductionDrawing && !drawingPlan.ManufacturingReady)
                {
                    Logger.Log("Production plan is DRAFT - NOT FOR MANUFACTURE.", LogLevel.Warning);
                    foreach (var blocker in drawingPlan.ReleaseBlockers ?? new System.Collections.Generic.List<string>())
                        Logger.Log("  - " + blocker, LogLevel.Warning);
                }

                // Step 3: Create drawing views
                Logger.SetProgress(3, 7, "Creating views");
                Logger.Log("Creating SolidWorks drawing views...", LogLevel.Progress);

                IDrawingDoc drawingDoc = null;
                IModelDoc2 modelDoc = null;
                try
                {
                    // Later executor calls take only the plan and cloud service, so this drawing
                    // is carried inside the executor between steps.
                    drawingDoc = _drawingExecutor.ExecuteViews(model, drawingPlan);
                    Logger.Log("Views placed successfully", LogLevel.Success);

                    // Step 4: Visual layout review + fix
                    Logger.SetProgress(4, 7, "Layout review");
                    Logger.Log("Verifying view layout...", LogLevel.Progress);
                    try
                    {
                        // Layout review is optional: a failure is logged as a warning and the
                        // pipeline continues to dimensions.
                        await _drawingExecutor.RunLayoutReviewAsync(drawingPlan, _cloudService);
                        Logger.Log("Layout verified", LogLevel.Success);
                    }
                    catch (Exception layoutEx)
                    {
                        Logger.Log($"Layout review skipped: {layoutEx.Message}", LogLevel.Warning);
                    }

                    // Step 5: Final dimensions and annotations
                    Logger.SetProgress(5, 7, "Adding dimensions");
                    Logger.Log("Placing dimensions and annotations...", LogLevel.Progress);
                    // Has no try of its own: a failure goes to the drawing catch and ends the run
                    // as failed before undo recording starts.
                    _drawingExecutor.ExecuteDimensionsAndAnnotations(drawingPlan);
                    Logger.Log("Dimensions and annotations placed", LogLevel.Success);

                    // Recording Undo Object allows safe programmatic movements for Step 6
                    modelDoc = (IModelDoc2)drawingDoc;
                    // Opens one undo scope covering the review loop, verification and standards
                    // check, but not the views and dimensions placed above; it is closed on
                    // success below or in the catch.
                    modelDoc.Extension.StartRecordingUndoObject();
                try
                {
                    // Step 6: AI review loop (up to 6 passes)
                    Logger.SetProgress(6, 7, "AI review loop");
                    int totalCorrections = 0;

                    try
                    {
                        Logger.Log("Running AI quality review (up to 6 passes)...", LogLevel.Progress);
                        // Runs up to six passes and returns how many corrections were applied;
                        // LastReviewScore, NeedsHumanReview and LastCorrectionPlan, read later in
                        // this method, are taken from the executor after it.
                        totalCorrections = await _drawingExecutor.RunReviewLoopAsync(
                            drawingPlan, 6, _cloudService, modelData);

                        // Record the review score against the cached plan entry.
                        double reviewScore = _drawingExecutor.LastReviewScore;
                        // A score of zero or less is not stored, so a run without a positive
                        // review score leaves the cached entry's score alone.
                        if (reviewScore > 0)
                            DrariLia.Services.PlanCache.UpdateScore(
                                modelData.ModelHash, config.Preferences, reviewScore);

                        if (totalCorrections > 0)
                            Logger.Log($"Applied {totalCorrections} auto-corrections", LogLevel.Success);
                        else
                            Logger.Log("Drawing passed review - no corrections needed", LogLevel.Success);

                        // After corrections, run one fresh review pass against the finished
                        // drawing to confirm the corrections didn't overshoot someplace else.
                        if (config.Preferences.VerifyAfterGenerate)
                        {
                            Logger.Log("Verifying the finished drawing...", LogLevel.Progress);
                            // A null result only skips the message; Pass picks the log level, and
                            // a QualityScore of 0.92 prints as 92% in an English culture.
                            var verifyPlan = await _drawingExecutor.VerifyAsync(drawingPlan, _cloudService);
                            if (verifyPlan != null)
                            {
                                Logger.Log($"Verification: {verifyPlan.QualityScore:P0}, " +
                                            $"{verifyPlan.IssuesFound} finding(s)",
                                    verifyPlan.Pass ? LogLevel.Success : LogLevel.Warning);
                            }
                        }
                    }
                    catch (Exception reviewEx)
                    {
                        // Review, cache scoring and verification share one catch, so a failure in
                        // any of them skips the rest and generation moves on to the standards
                        // check.
                        Logger.Log($"Review skipped: {reviewEx.Message}", LogLevel.Warning);
                    }

                    // Step 7: Design Check - run available checks
                    Logger.SetProgress(7, 7, "Checking standards");
                    int violationCount = 0;
                    // Skipped when the service reports it cannot run; the violation count feeds
                    // the production-ready decision below.
                    if (_designCheckService.IsAvailable && drawingDoc != null)
                    {
                        try
                        {
                            Logger.Log("Running design standards check...", LogLevel.Progress);
                            var checkCfg = PluginConfig.Load();
                            // Checks the new drawing through its model-document interface against
                            // the standards file path from a fresh configuration load.
                            var violations = _designCheckService.RunComplianceCheck(modelDoc, checkCfg.Preferences.StandardsFilePath);
                            violationCount = violations.Count;
                            if (violations.Count > 0)
                            {
                                Logger.Log($"Found {violations.Count} standards violations", LogLevel.Warning);
                                foreach (var v in violations)
                                    Logger.Log($"  - {v}", LogLevel.Warning);
                            }
                            else
                            {
                                Logger.Log("All standards checks passed", LogLevel.Success);
                            }
                        }
                        catch (Exception checkEx)
                        {
                            // Design Checker unavailable - not a fatal error, continue
                            Logger.Log($"Design Checker unavailable: {checkEx.Message}", LogLevel.Warning);
                        }
                    }

                    // Closes the undo scope on the success path; the catch below closes it when a
                    // step before this throws.
                    modelDoc.Extension.FinishRecordingUndoObject2("DrawAI Generation", true);

                    // Pipeline complete
                    Logger.SetProgress(7, 7, "Complete");
                    // Start watching the user's subsequent edits to this drawing.
                    if (drawingDoc != null)
                    {
                        // Tracking of the user's later edits starts only after a completed run,
                        // and a tracking failure is ignored.
                        try { _correctionTracker.StartTracking(drawingDoc, drawingPlan); }
                        catch { /* tracking never blocks the generation result */ }
                    }

                    // A plan with engineer-review flags or an unverified standards re-check is
                    // still a usable SolidWorks drawing, but not a production-ready release.
                    bool productionPassed = _drawingExecutor.LastReviewScore >= 0.85;
                    // Worked count: two items needing human review, a production plan with three
                    // release blockers and a review score of 0.80, below the 0.85 bar, give 2 + 3
                    // + 1 = 6; for a non-production plan only the first term counts.
                    int reviewFlags = (_drawingExecutor.NeedsHumanReview?.Count ?? 0)
                        + (drawingPlan.ProductionDrawing ? (drawingPlan.ReleaseBlockers?.Count ?? 0) : 0)
                        + (drawingPlan.ProductionDrawing && !productionPassed ? 1 : 0);
                    if (reviewFlags > 0)
                        Logger.Log($"{reviewFlags} items flagged for manual review", LogLevel.Warning);

                    // Non-production plans always count as ready; production plans need the
                    // manufacturing-ready flag, a score of at least 0.85 and zero violations, and
                    // a skipped standards check leaves violationCount at zero.
                    bool productionReady = !drawingPlan.ProductionDrawing ||
                        (drawingPlan.ManufacturingReady && productionPassed && violationCount == 0);
                    try
                    {
                        // Publishing is best-effort: a null correction plan publishes null, and an
                        // exception is only logged without changing the result.
                        var reviewPlan = _drawingExecutor.LastCorrectionPlan;
                        _copilotHost?.PublishDrawingReview(reviewPlan?.ToReport(
                            _drawingExecutor.LastVerdictIsStale, modelDoc?.GetTitle()));
                    }
                    catch (Exception ex)
                    {
                        PluginLog.WriteLine("[DrawAI] Could not publish review verdict: " + ex.Message);
                    }
                    Logger.Log(productionReady
                            ? "Drawing generation complete!"
                            : "Drawing generated for review; release blockers remain.",
                        productionReady ? LogLevel.Success : LogLevel.Warning);
                    // The detail text shows the confidence when ready and the blocker count
                    // otherwise, for example "DRAFT - 2 release blocker(s)".
                    Logger.SetGenerationComplete(true, productionReady
                        ? $"Confidence: {drawingPlan.Confidence:P0}"
                        : $"DRAFT - {drawingPlan.ReleaseBlockers?.Count ?? 0} release blocker(s)",
                        isFatalError: productionReady);

                    // Unlock the result card.
                    _taskPaneControl?.SetResultDetails(
                        drawingPlan.Confidence,
                        drawingPlan.Views.Count,
                        drawingPlan.Dimensions?.Count ?? 0,
                        totalCorrections,
                        reviewFlags);
                }
                catch
                {
                    // Close the undo scope even if a step above throws, otherwise the model
                    // document is left in an "undo recording" state that breaks future ops.
                    modelDoc.Extension.FinishRecordingUndoObject2("DrawAI Generation (partial)", true);
                    // Rethrown after closing the undo scope, so the drawing catch reports the run
                    // as failed.
                    throw;
                }
                }
                catch (Exception ex)
                {
                    // Catches failures from view creation onward; the generating state of the pane
                    // is reset by the finally.
                    Logger.Log($"Drawing creation failed: {ex.Message}", LogLevel.Error);
                    Logger.SetGenerationComplete(false, ex.Message, isFatalError: true);
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the drawing block, such as feature extraction or cache
                // errors, and also writes the full exception to the plugin log.
                Logger.Log($"Fatal error: {ex.Message}", LogLevel.Error);
                PluginLog.WriteLine($"[DrawAI] FATAL: {ex}");
                Logger.SetGenerationComplete(false, ex.Message, isFatalError: true);
            }
            finally
            {
                // Runs on every exit, including the early returns for cloud errors and empty
                // plans, so the next request is not refused as busy.
                Interlocked.Exchange(ref _drawingGenerationActive, 0);
                _taskPaneControl?.SetGenerating(false);
                PluginLog.EndRun($"Run finished {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            }
        }

        // --- Registration ---

        [ComRegisterFunction]
        public static void RegisterFunction(Type t)
        {
            RegistryKey hklm = Registry.LocalMachine;
            RegistryKey hkcu = Registry.CurrentUser;

            // 1) Addin registration.
            string keyName = @"SOFTWARE\SolidWorks\Addins\{" + t.GUID.ToString() + "}";
            // Writing under the local machine hive needs administrator rights; the default value 0
            // here and the per-user startup value 1 below together make the add-in load at startup
            // for the account that registers it.
            RegistryKey k = hklm.CreateSubKey(keyName);
            k.SetValue(null, 0);
            k.SetValue("Description", ADDIN_DESCRIPTION);
            k.SetValue("Title", ADDIN_TITLE);

            // 2) Startup flag.
            keyName = @"Software\SolidWorks\AddInsStartup\{" + t.GUID.ToString() + "}";
            // Written under the current user, so the startup flag applies only to the account that
            // ran registration.
            hkcu.CreateSubKey(keyName).SetValue(null, 1);
        }

        [ComUnregisterFunction]
        public static void UnregisterFunction(Type t)
        {
            // t.GUID.ToString() yields the bare form, so braces are added to match the key names
            // written at registration.
            string guid = "{" + t.GUID.ToString() + "}";
            RegistryKey hklm = Registry.LocalMachine;
            RegistryKey hkcu = Registry.CurrentUser;

            // False for throwOnMissingSubKey lets unregistering proceed when a key was never
            // created.
            hklm.DeleteSubKey(@"SOFTWARE\SolidWorks\Addins\" + guid, false);
            hkcu.DeleteSubKey(@"Software\SolidWorks\AddInsStartup\" + guid, false);
            // Also clears the entry in the 32-bit registry view; any error there is ignored.
            try { hklm.DeleteSubKey(@"SOFTWARE\WOW6432Node\SolidWorks\Addins\" + guid, false); } catch { }

            // Drop COM class registrations too, so a stale CLSID can't resurrect an entry.
            try { Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\" + guid, false); } catch { }
            // Each CLSID location is tried on its own, so a missing or protected key in one does
            // not stop the others.
            try { hklm.DeleteSubKeyTree(@"SOFTWARE\Classes\CLSID\" + guid, false); } catch { }
            try { hklm.DeleteSubKeyTree(@"SOFTWARE\WOW6432Node\Classes\CLSID\" + guid, false); } catch { }
        }
    }
}
