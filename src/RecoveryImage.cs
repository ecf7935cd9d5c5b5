/*
 * Locates one recovery image file for a device. A per-device path stored in a registry value under
 * the current user is used first. When that value is missing, empty or names a file that does not
 * exist, the image falls back to a default file in a subfolder of the recovery images directory
 * named after the lowercased first four characters of the device ID. The registry key name comes
 * from RecoveryImageSettings for the device ID, and the key is opened with write access, created
 * first if absent, on every read or write of the path. The device ID is checked for length once,
 * at construction.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace OBLAVAN.DeviceRecovery.Managers
{
    /// <summary>PatchInfo generally looks like:
    /// <runxmlparameters>
    ///	    <user>
    ///		    <loaderUpgrade>
    ///             <imagePath>.\RecoveryImages\me10Lcgx</imagePath>
    ///		    </loaderUpgrade>
    ///		    <firmwareUpgrade>
    ///			    <firmwareFileUrl>file://.\RecoveryImages\me10Lcgx\vmlinux.srr</firmwareFileUrl>
    ///			    <filesystemUrl>file://.\RecoveryImages\me10Lcgx\initrd.srr</filesystemUrl>
    ///		    </firmwareUpgrade>
    ///		    <singleStepRecovery>
    ///			    <ZAPImagePath>file://.\RecoveryImages\me10Lcgx\ZAP.tar.gz.e</ZAPImagePath>
    ///		    </singleStepRecovery>
    ///	    </user>
    ///	    <system />
    /// </runxmlparameters>
    /// </summary>
    internal class RecoveryImage
    {
        #region ImageType enum

        internal enum ImageType
        {
            platformUrl, firmwareUrl, platformSignatureUrl, filesystemUrl
        }

        #endregion

        /// <summary>
        /// A device ID must be exactly 32 characters, and its first DeviceTypeLength characters
        /// choose the device type folder under the recovery images directory.
        /// </summary>
        internal const int DeviceIdLength = 32;
        internal const int DeviceTypeLength = 4;

        private readonly string _deviceId;
        private readonly ImageType _imageType;
        private readonly string _registryValueName;
        private readonly string _defaultImageName;

        /// <summary>
        /// Any device ID whose length is not 32 is rejected with ArgumentOutOfRangeException, and a
        /// null ID throws NullReferenceException from the Length access instead.
        /// </summary>
        internal RecoveryImage(string deviceId, ImageType type, string registryValueName, string defaultImageName)
        {
            if (deviceId.Length != DeviceIdLength)
            {
                throw new ArgumentOutOfRangeException("deviceId", deviceId, "Specified device ID is invalid.");
            }
            _deviceId = deviceId;
            _imageType = type;
            _registryValueName = registryValueName;
            _defaultImageName = defaultImageName;
        }

        public string DeviceId
        {
            get { return _deviceId; }
        }

        public virtual ImageType Type
        {
            get { return _imageType; }
        }

        /// <summary>
        /// The getter returns null when the key could not be opened or when the value is absent or
        /// not a string. The setter writes the value under the same per-device key that the getter
        /// reads.
        /// </summary>
        public string DeviceSpecificImagePath
        {
            get
            {
                using (RegistryKey registryKey = OpenRegistryKeyForName(ImagePathRegistryKeyName))
                {
                    if (registryKey == null)
                    {
                        return null;
                    }

                    return registryKey.GetValue(RegistryValueName) as string;
                }

            }
            set
            {
                using (RegistryKey registryKey = OpenRegistryKeyForName(ImagePathRegistryKeyName))
                {
                    registryKey.SetValue(RegistryValueName, value);
                }
            }
        }

        /// <summary>
        /// If the stored path is empty or points at a missing file, DefaultImagePath is used
        /// instead. The returned FileInfo can still point at a missing default file, which Exists
        /// then reports as false.
        /// </summary>
        public FileInfo ImageFile
        {
            get
            {
                FileInfo imageFileToReturn = null;
                string imagePathString = DeviceSpecificImagePath;
                if (!string.IsNullOrEmpty(imagePathString))
                {
                    imageFileToReturn = new FileInfo(imagePathString);
                }
                if (imageFileToReturn == null || !imageFileToReturn.Exists)
                {
                    imageFileToReturn = new FileInfo(DefaultImagePath);
                }
                return imageFileToReturn;
            }
        }

        public bool Exists
        {
            get { return ImageFile.Exists; }
        }

        private string DefaultImagePath
        {
            get { return Path.Combine(DefaultRecoveryImageDirectory.FullName, DefaultImageName); }
        }

        private DirectoryInfo DefaultRecoveryImageDirectory
        {
            get
            {
                string defaultRecoveryImageDirectory = Path.Combine(RecoveryImageSettings.GetRecoveryImagesDirectoryPath(), DeviceType);
                return new DirectoryInfo(defaultRecoveryImageDirectory);
            }
        }

        /// <summary>
        /// For a device ID beginning with ABCD, the folder name is abcd.
        /// </summary>
        private string DeviceType
        {
            get
            {
                string deviceType = _deviceId.Substring(0, DeviceTypeLength);
                return deviceType.ToLowerInvariant();
            }
        }

        private string ImagePathRegistryKeyName
        {
            get { return RecoveryImageSettings.GetImagePathRegistryKeyName(DeviceId); }
        }

        private string RegistryValueName
        {
            get { return _registryValueName; }
        }

        private string DefaultImageName
        {
            get { return _defaultImageName; }
        }

        /// <summary>
        /// Opens the key under HKEY_CURRENT_USER for writing, or creates it with read-write subtree
        /// permission when it is absent. Callers dispose the returned key through using blocks.
        /// </summary>
        private static RegistryKey OpenRegistryKeyForName(string keyName)
        {
            // Open registry key with full write access
            RegistryKey key = Registry.CurrentUser.OpenSubKey(keyName, true);
            // If it doesn't exist yet, create (and open) it
            if (key == null)
            {
                key = Registry.CurrentUser.CreateSubKey(keyName,
                                                        RegistryKeyPermissionCheck.ReadWriteSubTree);
            }
            return key;
        }

    }
}
