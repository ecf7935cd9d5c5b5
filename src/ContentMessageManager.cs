/*
 * Turns a ContentMessageType into the absolute path of a branded content page and passes that path
 * to ContentMessageUpdated subscribers. A static map, filled once at type initialization from
 * DeviceRecoveryBrand resources, gives the file name for each type. GetContentMessagePath joins
 * that name with the configured pages directory and resolves it to a full path.
 * DeviceRecoveryManager creates an instance and calls SetContentMessage at each stage of a
 * recovery.
 */
using System;
using System.Collections.Generic;
using OBLAVAN.DeviceRecovery.Brands;
using OBLAVAN.DeviceRecovery.Managers.Properties;

namespace OBLAVAN.DeviceRecovery.Managers
{
    public class ContentMessageManager
    {
        public delegate void ContentMessageUpdatedHandler(string url);
        public event ContentMessageUpdatedHandler ContentMessageUpdated;

        /// <summary>
        /// Holds five entries, one per content type, all added in the static constructor. The map
        /// is shared by every instance and nothing in the class changes it afterwards.
        /// </summary>
        private static readonly IDictionary<ContentMessageType, string> _contentMessagesMap = new Dictionary<ContentMessageType, string>();

        /// <summary>
        /// Reads the brand strings once, so the resources must load the first time the type is
        /// touched. A failure here surfaces as TypeInitializationException on every later use of
        /// the class.
        /// </summary>
        static ContentMessageManager()
        {
            _contentMessagesMap.Add(ContentMessageType.Splash, DeviceRecoveryBrand.Instance.ContentMessageSplash);
            _contentMessagesMap.Add(ContentMessageType.Start, DeviceRecoveryBrand.Instance.ContentMessageStart);
            _contentMessagesMap.Add(ContentMessageType.Complete, DeviceRecoveryBrand.Instance.ContentMessageCompleted);
            _contentMessagesMap.Add(ContentMessageType.Error, DeviceRecoveryBrand.Instance.ContentMessageError);
            _contentMessagesMap.Add(ContentMessageType.CheckInternet, DeviceRecoveryBrand.Instance.ContentMessageCheckInternet);
        }

        internal ContentMessageManager()
        {
        }

        /// <summary>
        /// With no handler attached this does nothing, not even the lookup. A type that is not in
        /// the map makes the indexer throw KeyNotFoundException.
        /// </summary>
        public void SetContentMessage(ContentMessageType messageType)
        {
            if (ContentMessageUpdated != null)
            {
                string url = _contentMessagesMap[messageType];
                string pathToContent = this.GetContentMessagePath(url);
                ContentMessageUpdated(pathToContent);
            }
        }

        /// <summary>
        /// GetFullPath resolves a relative result against the process's current directory. For
        /// example, a pages directory of Pages and a file start.html give Pages/start.html under
        /// the current directory. Any failure is rethrown as ApplicationException with the original
        /// as the inner exception.
        /// </summary>
        private string GetContentMessagePath(string filename)
        {
            try
            {
                var path = System.IO.Path.Combine(Settings.Default.ContentMessagePagesDir, filename);
                return System.IO.Path.GetFullPath(path);
            }
            catch (Exception e)
            {
                throw new ApplicationException("The configured StatusPageUri value is missing or invalid.", e);
            }
        }
    }
}
