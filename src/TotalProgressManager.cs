/*
 * Tracks overall progress as a counter out of a maximum and reports each change through
 * TotalProgressUpdated. It also posts status text and restarts per-operation progress through the
 * shared DeviceRecoveryManager instance. Callers start with ResetTotalProgress to set the maximum
 * and zero the counter, then call UpdateTotalProgress once per step. They finish with
 * UpdateTotalProgressDone, which reports the counter as full however many steps ran.
 */
using System.Runtime.CompilerServices;
using System.Threading;

namespace OBLAVAN.DeviceRecovery.Managers
{
    public class TotalProgressManager
    {
        public delegate void TotalProgressUpdatedHandler(int max, int val);

        public event TotalProgressUpdatedHandler TotalProgressUpdated;

        #region Concrete Class

        private OperationProgressManager OperationProgressManager
        {
            get { return DeviceRecoveryManager.Instance.OperationProgressManager; }
        }

        private void SetStatusMessage(string message)
        {
            DeviceRecoveryManager.Instance.StatusMessageManager.SetStatusMessage(message);
        }

        /// <summary>
        /// Copies the delegate before invoking it so an unsubscribe cannot leave it null between
        /// the check and the call, and swallows handler exceptions.
        /// </summary>
        private void FireTotalProgressUpdateEvent(int max, int val)
        {
            try
            {
                TotalProgressUpdatedHandler totalProgressUpdated = TotalProgressUpdated;
                if (totalProgressUpdated != null)
                {
                    totalProgressUpdated(max, val);
                }

            }
            catch (System.Exception) { }
        }

        internal void ResetTotalProgress(int max)
        {
            _totalProgressMaximumValue = max;
            _totalProgressCurrentValue = 0;
            FireTotalProgressUpdateEvent(_totalProgressMaximumValue, _totalProgressCurrentValue);
            SetStatusMessage(string.Empty);
        }

        internal void UpdateTotalProgress(string message)
        {
            UpdateTotalProgress(message, true);
        }

        /// <summary>
        /// For example, after ResetTotalProgress(5), three calls report 3 of 5. Nothing caps the
        /// counter, so more calls than the maximum report values above it.
        /// </summary>
        internal void UpdateTotalProgress(string message, bool restartOperationProgress)
        {
            SetStatusMessage(message);
            Interlocked.Increment(ref _totalProgressCurrentValue);
            FireTotalProgressUpdateEvent(_totalProgressMaximumValue, _totalProgressCurrentValue);

            if (restartOperationProgress)
            {
                // Restart operation progress, if requested
                OperationProgressManager.Maximum = 0;
                OperationProgressManager.FireOperationProgressUpdatedEvent(0);
            }
        }

        /// <summary>
        /// Stops the operation timer and reports the maximum as the current value even when fewer
        /// steps were counted, then clears the status text.
        /// </summary>
        internal void UpdateTotalProgressDone()
        {
            OperationProgressManager.EndOperationTimer();
            FireTotalProgressUpdateEvent(_totalProgressMaximumValue, _totalProgressMaximumValue);
            SetStatusMessage(string.Empty);
        }

        #endregion

        private int _totalProgressCurrentValue;
        private int _totalProgressMaximumValue;
    }
}
