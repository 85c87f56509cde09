/*
 * Saves a task's status and/or progress, sets new values, and restores exactly the saved ones on
 * Dispose. Only the values passed in are touched: a status-only frame leaves progress alone. With
 * nested frames, outer sets "A" and inner sets "B"; disposing the inner restores "A", then
 * disposing the outer restores the original status.
 */
using System;

namespace Quavavo.Britetix.Tasks
{
    /// <summary>
    /// Setzt Status und/oder Fortschritt einer Aufgabe, solange der Rahmen lebt, und stellt beim Verlassen die
    /// vorherigen Werte wieder her. Rahmen lassen sich schachteln.
    /// </summary>
    public sealed class StatusUpdateFrame : IDisposable
    {
        private readonly AbstractTask _task;
        private readonly string _previousStatus;
        /// <summary>
        /// A separate flag is needed because the previous status may be null and must still be
        /// restored.
        /// </summary>
        private readonly bool _hasStatus;
        private readonly double? _previousProgress;

        internal StatusUpdateFrame(AbstractTask task, string status, double progress) : this(task, status, (double?)progress)
        {
        }

        internal StatusUpdateFrame(AbstractTask task, string status) : this(task, status, null)
        {
        }

        internal StatusUpdateFrame(AbstractTask task, double progress) : this(task, null, (double?)progress)
        {
        }

        private StatusUpdateFrame(AbstractTask task, string status, double? progress)
        {
            _task = task;
            if (status != null)
            {
                _previousStatus = task.Status;
                _hasStatus = true;
                task.Status = status;
            }
            if (progress != null)
            {
                // The nullable previous progress also records whether this frame changed progress
                // at all.
                _previousProgress = task.Progress;
                task.Progress = progress.Value;
            }
        }

        public void Dispose()
        {
            if (_hasStatus)
                _task.Status = _previousStatus;
            if (_previousProgress != null)
                _task.Progress = _previousProgress.Value;
        }
    }
}
