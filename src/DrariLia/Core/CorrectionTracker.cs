/*
 * Records how a user edits a generated drawing and reports those edits as a correction report to
 * the cloud service. StartTracking takes a baseline snapshot of the drawing and attaches event
 * handlers; item add and delete events append to a shared pending list. When the document is saved
 * or closed, SubmitCorrections takes a second snapshot and diffs it against the baseline. It
 * merges those computed changes with the pending list and sends them all in one report. The
 * pending list is the lock object for every access to it, because saves submit on a thread-pool
 * task while events keep arriving.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SolidWorks.Interop.sldworks;
using DrariLia.Models;

namespace DrariLia.Core
{
    public partial class CorrectionTracker : IDisposable
    {
        private readonly ISldWorks _swApp;
        private readonly DrariLia.Services.CloudService _cloudService;
        /// <summary>
        /// Drawing being tracked; it is cast to IModelDoc2 when the feature tree is walked.
        /// </summary>
        private IDrawingDoc _trackedDrawing;
        private DrawingPlan _originalPlan;
        /// <summary>
        /// Baseline captured when tracking starts; both ComputeChanges and HasChangedFromInitial
        /// compare against it.
        /// </summary>
        private DrawingState _initialState;
        private DateTime _trackingStartTime;
        private bool _isTracking;
        /// <summary>
        /// Cleared on document close so that detaching later does not treat handlers as still
        /// attached.
        /// </summary>
        private bool _eventsAttached;
        /// <summary>
        /// Shared between event handlers and the submit task, and also used as its own lock object.
        /// </summary>
        private List<DrawingChange> _pendingChanges = new List<DrawingChange>();

        public CorrectionTracker(ISldWorks swApp, 
            DrariLia.Services.CloudService cloudService)
        {
            _swApp = swApp;
            _cloudService = cloudService;
        }

        public void StartTracking(IDrawingDoc drawingDoc, DrawingPlan plan)
        {
            // Ends any earlier session first so that handlers on a previous drawing are detached
            // before the fields are overwritten.
            StopTracking();
            
            _trackedDrawing = drawingDoc;
            _originalPlan = plan;
            _trackingStartTime = DateTime.UtcNow;
            lock (_pendingChanges) _pendingChanges.Clear();
            _isTracking = true;
            
            // The baseline is taken before events are attached, so edits cannot be recorded before
            // a state exists to diff against.
            _initialState = CaptureDrawingState();
            
            AttachEvents();
        }

        public void StopTracking()
        {
            // Makes the method idempotent, which lets StartTracking and Dispose call it
            // unconditionally.
            if (!_isTracking)
                return;
                
            DetachEvents();
            _isTracking = false;
        }

        private int OnFileSave(string fileName)
        {
            // Runs the submission on the thread pool and returns 0 at once, so the save is not
            // held up by the network call.
            System.Threading.Tasks.Task.Run(async () => await SubmitCorrections());
            return 0;
        }

        private int OnDocumentClosed(int destroyType)
        {
            // Submits only when events were recorded or the four counts differ from the baseline,
            // so closing an untouched drawing sends nothing.
            if (_pendingChanges.Count > 0 || HasChangedFromInitial())
            {
                // The async method runs synchronously up to its first await, so its tracking check
                // and final snapshot happen before the next line clears _isTracking.
                _ = SubmitCorrections();
            }
            _isTracking = false;
            _eventsAttached = false;
            return 0;
        }

        private int OnItemAdded(int entityType, string itemName)
        {
            // Events arriving after StopTracking or close are ignored.
            if (!_isTracking) return 0;
            
            // Additions store their details under Corrected and deletions under Original, so a
            // reader can tell the two apart.
            lock (_pendingChanges) _pendingChanges.Add(new DrariLia.Models.DrawingChange
            {
                Type = "item_added_" + GetEntityTypeName(entityType),
                Timestamp = DateTime.UtcNow,
                Corrected = new Dictionary<string, object>
                {
                    { "entity_type", entityType },
                    { "item_name", itemName ?? "" }
                }
            });
            
            PluginLog.WriteLine("[DrawAI] User added: type=" + GetEntityTypeName(entityType) + ", name=" + itemName);
            return 0;
        }

        private int OnItemDeleted(int entityType, string itemName)
        {
            if (!_isTracking) return 0;
            
            lock (_pendingChanges) _pendingChanges.Add(new DrariLia.Models.DrawingChange
            {
                Type = "item_deleted_" + GetEntityTypeName(entityType),
                Timestamp = DateTime.UtcNow,
                Original = new Dictionary<string, object>
                {
                    { "entity_type", entityType },
                    { "item_name", itemName ?? "" }
                }
            });
            
            PluginLog.WriteLine("[DrawAI] User deleted: type=" + GetEntityTypeName(entityType) + ", name=" + itemName);
            return 0;
        }

        /// <summary>
        /// Maps the numeric entity codes used in change types to readable words; any other code
        /// keeps its number, for example 13 becomes "unknown(13)".
        /// </summary>
        private static string GetEntityTypeName(int entityType)
        {
            switch (entityType)
            {
                case 12: return "view";
                case 14: return "dimension";
                case 15: return "note";
                case 16: return "annotation";
                default: return string.Format("unknown({0})", entityType);
            }
        }

        private async System.Threading.Tasks.Task SubmitCorrections()
        {
            // Without a plan there is no PlanId to attach the report to, so nothing is sent.
            if (!_isTracking || _originalPlan == null)
                return;

            try
            {
                DrawingState finalState = CaptureDrawingState();
                var computed = ComputeChanges(_initialState, finalState);

                // The count is read under the lock so that exactly the entries included in this
                // report can be removed after a successful send.
                int pendingCount;
                List<DrawingChange> changes;
                lock (_pendingChanges)
                {
                    pendingCount = _pendingChanges.Count;
                    changes = new List<DrawingChange>(_pendingChanges);
                }

                // Returns when neither the snapshot diff nor the events found anything, which
                // avoids sending empty reports.
                if (computed.Count == 0 && pendingCount == 0)
                    return;

                changes.AddRange(computed);

                var config = PluginConfig.Load();
                var report = new CorrectionReport
                {
                    PlanId = _originalPlan.PlanId,
                    ModelHash = "",
                    CompanyId = config.CompanyId,
                    Timestamp = DateTime.UtcNow,
                    TimeToCompleteSeconds = (int)(DateTime.UtcNow - _trackingStartTime).TotalSeconds,
                    TotalEdits = changes.Count,
                    Changes = changes,
                    FinalState = finalState
                };

                await _cloudService.SubmitCorrections(report);

                // Removes only the first pendingCount entries, so events added during the await
                // stay queued. Math.Min covers a list that StartTracking cleared in the meantime.
                // If the send throws, this line is skipped and every entry remains for the next
                // attempt.
                lock (_pendingChanges)
                    _pendingChanges.RemoveRange(0, Math.Min(pendingCount, _pendingChanges.Count));
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine("Failed to submit corrections: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a snapshot of the current sheet: its views, each view's display dimensions with
        /// positions, and counts of feature-tree items. Any exception is swallowed and the partly
        /// filled state is returned, so callers always get a non-null object.
        /// </summary>
        private DrawingState CaptureDrawingState()
        {
            var state = new DrawingState();
            
            try
            {
                var modelDoc = (IModelDoc2)_trackedDrawing;
                if (modelDoc == null) return state;

                var sheet = _trackedDrawing.GetCurrentSheet() as ISheet;
                if (sheet == null) return state;

                var views = sheet.GetViews() as object[];
                if (views != null)
                {
                    state.ViewCount = views.Length;
                    foreach (IView view in views)
                    {
                        // Positions from the API are in meters and are multiplied by 1000 to give
                        // millimeters. A missing coordinate becomes 0.
                        var pos = (double[])view.Position;
                        state.Views.Add(new ViewSnapshot
                        {
                            Orientation = view.GetOrientationName(),
                            Type = view.Type.ToString(),
                            PositionX = pos != null && pos.Length > 0 ? pos[0] * 1000 : 0,
                            PositionY = pos != null && pos.Length > 1 ? pos[1] * 1000 : 0,
                            Scale = view.ScaleRatio != null ? ((double[])view.ScaleRatio)[0] : 1.0
                        });
                        for (IDisplayDimension d = view.GetFirstDisplayDimension5(); d != null; d = d.GetNext5())
                        {
                            // Dimensions are keyed by FullName so that ComputeChanges can match
                            // the same dimension across the two snapshots.
                            var dimPos = (double[])((IAnnotation)d.GetAnnotation()).GetPosition();
                            state.Dimensions.Add(new DimensionState { FullName = d.GetDimension2(0)?.FullName, PositionX = dimPos[0] * 1000, PositionY = dimPos[1] * 1000 });
                        }
                    }
                }

                var feature = (IFeature)modelDoc.FirstFeature();
                int dimCount = 0, annCount = 0, noteCount = 0;
                
                while (feature != null)
                {
                    string featName = feature.GetTypeName2();
                    // Only subfeatures of top-level features of this type name are counted; each
                    // recognised subtype adds to one counter.
                    if (featName == "DetailCabinet")
                    {
                        var subFeature = (IFeature)feature.GetFirstSubFeature();
                        while (subFeature != null)
                        {
                            string subType = subFeature.GetTypeName2();
                            if (subType == "DisplayDimension") dimCount++;
                            else if (subType == "NoteFeature") noteCount++;
                            else if (subType == "CenterMark" || subType == "Centerline") annCount++;
                            subFeature = (IFeature)subFeature.GetNextSubFeature();
                        }
                    }
                    feature = (IFeature)feature.GetNextFeature();
                }

                state.DimensionCount = dimCount;
                state.AnnotationCount = annCount;
                state.NoteCount = noteCount;
            }
            catch { }

            return state;
        }

        private List<DrawingChange> ComputeChanges(DrawingState before, DrawingState after)
        {
            var changes = new List<DrawingChange>();

            // One view_added entry is produced per added view, and each carries the whole delta.
            // Going from 3 to 5 views gives two entries, each with view_count_delta 2. A decrease
            // gives a single entry.
            if (after.ViewCount > before.ViewCount)
            {
                int added = after.ViewCount - before.ViewCount;
                for (int i = 0; i < added; i++)
                {
                    changes.Add(new DrawingChange
                    {
                        Type = "view_added",
                        Timestamp = DateTime.UtcNow,
                        Corrected = new Dictionary<string, object> { { "view_count_delta", added } }
                    });
                }
            }
            else if (after.ViewCount < before.ViewCount)
            {
                changes.Add(new DrawingChange
                {
                    Type = "view_deleted",
                    Timestamp = DateTime.UtcNow,
                    Original = new Dictionary<string, object>
                    {
                        { "view_count_before", before.ViewCount },
                        { "view_count_after", after.ViewCount }
                    }
                });
            }

            if (after.DimensionCount > before.DimensionCount)
            {
                int added = after.DimensionCount - before.DimensionCount;
                changes.Add(new DrawingChange
                {
                    Type = "dimension_added",
                    Timestamp = DateTime.UtcNow,
                    Corrected = new Dictionary<string, object> { { "count_added", added } }
                });
            }
            else if (after.DimensionCount < before.DimensionCount)
            {
                int removed = before.DimensionCount - after.DimensionCount;
                changes.Add(new DrawingChange
                {
                    Type = "dimension_deleted",
                    Timestamp = DateTime.UtcNow,
                    Original = new Dictionary<string, object> { { "count_removed", removed } }
                });
            }

            // Dimensions that exist in only one snapshot are skipped here; they are reflected only
            // in the count changes above.
            foreach (var d1 in before.Dimensions)
            {
                var d2 = after.Dimensions.Find(d => d.FullName == d1.FullName);
                if (d2 == null) continue;

                double dx = d2.PositionX - d1.PositionX;
                double dy = d2.PositionY - d1.PositionY;
                double dist = Math.Sqrt(dx * dx + dy * dy);

                // The threshold is 1 millimeter of straight-line travel. A move with dx 0.6 and dy
                // 0.9 gives a distance of about 1.08, so it is reported. A move with dx 0.5 and dy
                // 0.5 gives about 0.71, so it is ignored.
                if (dist > 1.0)
                {
                    changes.Add(new DrawingChange
                    {
                        Type = "dimension_moved",
                        Timestamp = DateTime.UtcNow,
                        Original = new Dictionary<string, object> { { "x", d1.PositionX }, { "y", d1.PositionY } },
                        Corrected = new Dictionary<string, object> { { "x", d2.PositionX }, { "y", d2.PositionY } }
                    });
                }
            }

            // The entry records both totals rather than a difference, under the same "count" key
            // in Original and Corrected.
            if (after.AnnotationCount != before.AnnotationCount)
            {
                string changeType = after.AnnotationCount > before.AnnotationCount 
                    ? "annotation_added" : "annotation_deleted";
                changes.Add(new DrawingChange
                {
                    Type = changeType,
                    Timestamp = DateTime.UtcNow,
                    Original = new Dictionary<string, object> { { "count", before.AnnotationCount } },
                    Corrected = new Dictionary<string, object> { { "count", after.AnnotationCount } }
                });
            }

            return changes;
        }

        /// <summary>
        /// Compares only the four counts. Unlike ComputeChanges, this check includes NoteCount and
        /// ignores dimension positions. If the snapshot throws, it reports no change.
        /// </summary>
        private bool HasChangedFromInitial()
        {
            try
            {
                var current = CaptureDrawingState();
                return current.ViewCount != _initialState.ViewCount ||
                       current.DimensionCount != _initialState.DimensionCount ||
                       current.AnnotationCount != _initialState.AnnotationCount ||
                       current.NoteCount != _initialState.NoteCount;
            }
            catch { return false; }
        }

        /// <summary>
        /// Only stops tracking; any pending entries that were not submitted are left in memory.
        /// </summary>
        public void Dispose()
        {
            StopTracking();
        }
    }
}
