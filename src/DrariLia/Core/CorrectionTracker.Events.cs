/*
 * Hooks the tracker's handlers onto the tracked drawing's save, close, item-added and item-deleted
 * notifications and unhooks them again. _eventsAttached records whether the handlers are currently
 * attached.
 */
using System;
using SolidWorks.Interop.sldworks;

namespace DrariLia.Core
{
    public partial class CorrectionTracker
    {
        // The drawing's own notifications: saved, closed, an item added or deleted.
        private void AttachEvents()
        {
            // Without this guard a second call would add each handler again, and it would then run
            // twice per event.
            if (_eventsAttached) return;
            var drawing = _trackedDrawing as DrawingDoc;
            // A tracked document that is not a DrawingDoc gets no handlers, and the flag stays
            // false.
            if (drawing == null) return;
            drawing.FileSaveNotify += OnFileSave;
            drawing.DestroyNotify2 += OnDocumentClosed;
            drawing.AddItemNotify += OnItemAdded;
            drawing.DeleteItemNotify += OnItemDeleted;
            _eventsAttached = true;
        }

        private void DetachEvents()
        {
            if (!_eventsAttached) return;
            var drawing = _trackedDrawing as DrawingDoc;
            if (drawing != null)
            {
                drawing.FileSaveNotify -= OnFileSave;
                drawing.DestroyNotify2 -= OnDocumentClosed;
                drawing.AddItemNotify -= OnItemAdded;
                drawing.DeleteItemNotify -= OnItemDeleted;
            }
            _eventsAttached = false;
        }
    }
}
