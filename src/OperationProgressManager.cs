/*
 * Keeps a maximum and a current value for the bar of the step in progress and reports both to
 * OperationProgressUpdated subscribers. Downloads set Maximum to a byte count and report byte
 * totals directly. Tool runs instead call StartOperationTimer, whose timer adds one per interval
 * until EndOperationTimer stops it and reports the maximum. Both values are guarded by _syncRoot,
 * because timer callbacks run on pool threads while the recovery thread also writes them.
 */
using System;
using System.Threading;

namespace OBLAVAN.DeviceRecovery.Managers
{
    public class OperationProgressManager
    {
        public delegate void OperationProgressUpdatedHandler(int max, int val);

        /// <summary>
        /// Turns a duration in milliseconds into a step count. With a 1000 ms interval this means
        /// one step per second.
        /// </summary>
        private const int ProgressMaximumDivisor = 1000;

        private object _syncRoot = new object();
        private int _operationProgressCurrentValue;
        private int _operationProgressMaximumValue;
        /// <summary>
        /// Only one timer exists at a time, because StartOperationTimer ends any previous one
        /// before creating the next.
        /// </summary>
        private Timer _operationTimer;

        public event OperationProgressUpdatedHandler OperationProgressUpdated;

        internal int Maximum
        {
            get
            {
                int ret;
                lock (_syncRoot)
                {
                    ret = _operationProgressMaximumValue;
                }
                return ret;
            }
            set
            {
                lock (_syncRoot)
                {
                    _operationProgressMaximumValue = value;
                }
            }
        }

        private int CurrentValue
        {
            get
            {
                int ret;
                lock (_syncRoot)
                {
                    ret = _operationProgressCurrentValue;
                }
                return ret;
            }
            set
            {
                lock (_syncRoot)
                {
                    _operationProgressCurrentValue = value;
                }
            }
        }

        /// <summary>
        /// Holds the lock across the read and the write, so a concurrent
        /// FireOperationProgressUpdatedEvent cannot slip between them. The nested lock taken by the
        /// CurrentValue setter is reentrant for the same thread.
        /// </summary>
        private void IncrementProgress()
        {
            lock (_syncRoot)
            {
                CurrentValue = _operationProgressCurrentValue + 1;
            }
        }

        /// <summary>
        /// Wraps the value into 0 to max. With max 60, 61 becomes 0 and 60 stays 60, and a max of
        /// zero or less always reports 0. Subscribers run on the caller's thread, which for ticks
        /// is the timer's thread.
        /// </summary>
        internal void FireOperationProgressUpdatedEvent(int progressValue)
        {
            try
            {
                int maxValue = this.Maximum;

                //Calculate it right before the firing event to avoid the negative value to produce crazy percentage.
                int modValue = maxValue <= 0 ? 0 : progressValue % (maxValue + 1);
                this.CurrentValue = modValue; //Save it so that the timer can increase from here.

                if( this.OperationProgressUpdated != null ) 
                {
                    OperationProgressUpdated( maxValue, modValue );
                }
            }
            catch( Exception ) 
            {
                //We are OK with swallowing these exceptions, since the UI missing this event will not cause a functional problem.
            }
        }

        /// <summary>
        /// Calling EndOperationTimer first also reports the old maximum, so subscribers see the old
        /// max and then 0 under the new maximum. For 600000 ms the new maximum is 600, and integer
        /// division turns 1500 into 1. The first tick arrives one interval after the start.
        /// </summary>
        internal void StartOperationTimer(int max, int interval)
        {
            this.EndOperationTimer();

            this.Maximum = max / ProgressMaximumDivisor;

            FireOperationProgressUpdatedEvent(0);

            _operationTimer = new Timer(OnOperationTimerFired, null, interval, interval);
        }

        private void OnOperationTimerFired(object notUsed)
        {
            IncrementProgress();
            FireOperationProgressUpdatedEvent(this.CurrentValue);
        }

        /// <summary>
        /// With no timer running, it only reports the current maximum.
        /// </summary>
        internal void EndOperationTimer()
        {

            if (_operationTimer != null)
            {
                _operationTimer.Change(Timeout.Infinite, Timeout.Infinite);
                _operationTimer.Dispose();
                _operationTimer = null;
            }

            FireOperationProgressUpdatedEvent(this.Maximum);
        }
    }
}
