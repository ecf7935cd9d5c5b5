/*
 * Static accessors that turn application settings into values the recovery needs: a service
 * switch, a registry key name, tool and image paths, and a spoofed device type. Each path is
 * joined with Environment.CurrentDirectory on every call, so a change of current directory changes
 * every later result. A setting that is already an absolute path comes back from Path.Combine
 * unchanged.
 */
using System;
using System.IO;

namespace OBLAVAN.DeviceRecovery.Managers
{
    internal class RecoveryImageSettings
    {
        public static bool ShouldIgnoreService()
        {
            return Properties.Settings.Default.IgnoreService;
        }

        public static string GetImagePathRegistryKeyName(string deviceId)
        {
            // Appends the device ID after a backslash, so a key Base and an ID X give Base\X.
            return Properties.Settings.Default.DeviceRecoveryRegistryKey + "\\" + deviceId;
        }

        public static string GetUpdateToolPath()
        {
            return System.IO.Path.Combine(Environment.CurrentDirectory, Properties.Settings.Default.UpdateToolPath);
        }

        public static string GetZAPRecoverPath()
        {
            return Path.Combine(Environment.CurrentDirectory, Properties.Settings.Default.ZAPRecoverPath);
        }

        public static string GetRecoveryImagesDirectoryPath()
        {
            return Path.Combine(Environment.CurrentDirectory, Properties.Settings.Default.PathToRecoveryImages);
        }

        public static DirectoryInfo GetDeviceSpecificRecoveryImageDirectory(string deviceId)
        {
            // Per-device folder under the images directory. Nothing here checks whether it exists.
            string deviceDirectoryPath = Path.Combine(GetRecoveryImagesDirectoryPath(), deviceId);

            return new DirectoryInfo(deviceDirectoryPath);
        }

        public static string SpoofedDeviceType
        {
            get { return Properties.Settings.Default.SpoofedDeviceType; }
        }
    }
}
