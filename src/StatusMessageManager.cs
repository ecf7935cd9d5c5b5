/*
 * Passes status text to whichever handlers subscribe to StatusMessageUpdated. The event is copied
 * to a local before the null check, so an unsubscribe between the check and the call cannot cause
 * a null invocation. Any exception a handler throws is discarded.
 */
using System.Runtime.CompilerServices;

namespace OBLAVAN.DeviceRecovery.Managers
{
    public class StatusMessageManager
    {
        public delegate void StatusMessageUpdatedHandler(string message);

        public event StatusMessageUpdatedHandler StatusMessageUpdated;

        #region Concrete Class

        public void SetStatusMessage(string message)
        {
            try
            {
                StatusMessageUpdatedHandler statusMessageUpdated = StatusMessageUpdated;
                if (statusMessageUpdated != null)
                {
                    statusMessageUpdated(message);
                }

            }
            catch (System.Exception) { }
        }

        #endregion

        private const bool kVerboseStatusMessages = true;
    }
}
