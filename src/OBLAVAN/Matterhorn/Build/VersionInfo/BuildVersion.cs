using System;

namespace OBLAVAN.Matterhorn.Build.VersionInfo
{
    /// <summary>
    /// The version of this build, taken from the assembly (the project's Version property).
    /// </summary>
    public static class BuildVersion
    {
        public static Version Version
        {
            get { return typeof(BuildVersion).Assembly.GetName().Version; }
        }
    }
}
