namespace OBLAVAN.DeviceRecovery.Managers
{
    internal static class RecoveryImageSettings
    {
        public static string GetRecoveryImagesDirectoryPath()
        {
            return Properties.Settings.Default.PathToRecoveryImages;
        }

        public static string GetImagePathRegistryKeyName(string deviceId)
        {
            // Example: with the default setting and id X this yields
            // Software\OBLAVAN\Recovery\RecoveryImagePath\X, used under HKCU.
            return Properties.Settings.Default.DeviceRecoveryRegistryKey + @"\RecoveryImagePath\" + deviceId;
        }

    }

}
