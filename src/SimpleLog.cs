using System;
using log4net;

namespace OBLAVAN.DeviceRecovery.Managers
{
    /// <summary>
    /// Thin wrapper over a shared log4net logger. The constructor arguments and Dispose have no
    /// effect, so an instance holds no resources.
    /// </summary>
    internal class SimpleLog : IDisposable
    {
        public static ILog Logger { get { return _logger; } }
        private static readonly ILog _logger = LogManager.GetLogger(typeof(SimpleLog));

        /// <summary>
        /// Writes application messages to the log4net logger.
        /// </summary>
        /// <param name="directory"></param>
        /// <param name="sendToStdout"></param>
// ReSharper disable UnusedParameter.Local
        public SimpleLog(string directory, bool sendToStdout)
        {
            // Replaced with Log4Net
        }
// ReSharper restore UnusedParameter.Local

        ~SimpleLog()
        {
            Dispose(false);
        }

        public void Write(string message)
        {
            try
            {
                // Logging failures are swallowed so that writing a message never throws to the
                // caller.
                _logger.Info(message);
            }
            catch (Exception)
            {
            }
        }

        public void Write(string[] messages)
        {
            // Each message is logged as its own entry, in array order.
            foreach (string message in messages)
            {
                Write(message);
            }
        }

        private void Dispose(bool disposing)
        {
            // Nothing happening here, cause we got rid of our custom log solution for Log4Net
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion



    }
}
