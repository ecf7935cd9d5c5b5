/*
 * Groups the four recovery images a device needs: firmware, filesystem, platform and platform
 * signature. Each image is built for the same device ID with its own registry value name and a
 * default file name taken from application settings. The package counts as present only when every
 * image resolves to an existing file. Single images can be looked up by image type, or by the
 * type's name given as text.
 */
using System;
using System.Collections.Generic;

namespace OBLAVAN.DeviceRecovery.Managers
{
    internal class RecoveryPackage : IEnumerable<RecoveryImage>
    {
        private readonly List<RecoveryImage> _recoveryImagesList = new List<RecoveryImage>();

        // Package based on device ID
        private readonly string _deviceId;
        public string DeviceId { get { return _deviceId; } }

        /// <summary>
        /// Each RecoveryImage constructor checks the ID length, so an ID that is not 32 characters
        /// throws here, at the first Add, before any image is stored.
        /// </summary>
        public RecoveryPackage(string deviceId)
        {
            _deviceId = deviceId;
            string firmwareImageName = Properties.Settings.Default.DefaultFirmwareImageName;
            string filesystemImageName = Properties.Settings.Default.DefaultFileSystemImageName;
            string platformImageName =  Properties.Settings.Default.DefaultPlatformImageName;
            string platformSignatureImageName = Properties.Settings.Default.DefaultPlatformSignatureImageName;
            _recoveryImagesList.Add(new RecoveryImage(deviceId, RecoveryImage.ImageType.firmwareUrl, "vmlinux.srr", firmwareImageName));
            _recoveryImagesList.Add(new RecoveryImage(deviceId, RecoveryImage.ImageType.filesystemUrl, "initrd.srr", filesystemImageName));
            _recoveryImagesList.Add(new RecoveryImage(deviceId, RecoveryImage.ImageType.platformUrl, "ZAPImagePath", platformImageName));
            _recoveryImagesList.Add(new RecoveryImage(deviceId, RecoveryImage.ImageType.platformSignatureUrl, "ZAPSignature", platformSignatureImageName));
        }

        public bool Exists
        {
            get
            {
                foreach (RecoveryImage image in _recoveryImagesList)
                {
                    if (!image.Exists)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Returns null when no image has the type, but since the constructor adds one image for
        /// each of the four ImageType values, every valid type finds exactly one.
        /// </summary>
        public RecoveryImage GetRecoveryImage(RecoveryImage.ImageType imageType)
        {
            return _recoveryImagesList.Find(image => image.Type == imageType);
        }

        /// <summary>
        /// The text must match an ImageType member name, such as firmwareUrl, or Enum.Parse throws
        /// ArgumentException before any lookup happens.
        /// </summary>
        public RecoveryImage GetRecoveryImage(string imageType)
        {
            var type = (RecoveryImage.ImageType) Enum.Parse(typeof(RecoveryImage.ImageType), imageType);
            return GetRecoveryImage(type);
        }

        #region IEnumerable Members

        public IEnumerator<RecoveryImage> GetEnumerator()
        {
            return _recoveryImagesList.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion


    }
}
