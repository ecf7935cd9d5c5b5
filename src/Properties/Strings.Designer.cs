using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Resources;

namespace OBLAVAN.DeviceRecovery.Managers.Properties {

    /// <summary>
    /// Strongly typed access to the status texts in Strings.resx.
    /// </summary>
    [GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [DebuggerNonUserCodeAttribute()]
    internal class Strings {

        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager {
            get {
                if (resourceMan == null) {
                    resourceMan = new ResourceManager("OBLAVAN.DeviceRecovery.Managers.Properties.Strings", typeof(Strings).Assembly);
                }
                return resourceMan;
            }
        }

        internal static string RecoveryBeginning {
            get { return ResourceManager.GetString("RecoveryBeginning"); }
        }

        internal static string GettingDeviceID {
            get { return ResourceManager.GetString("GettingDeviceID"); }
        }

        internal static string DeviceIDFound {
            get { return ResourceManager.GetString("DeviceIDFound"); }
        }

        internal static string RequestingNewSoftware {
            get { return ResourceManager.GetString("RequestingNewSoftware"); }
        }

        internal static string CopyingSystemSoftwareToDevice {
            get { return ResourceManager.GetString("CopyingSystemSoftwareToDevice"); }
        }

        internal static string CopyingAppSoftwareToDevice {
            get { return ResourceManager.GetString("CopyingAppSoftwareToDevice"); }
        }

        internal static string DeviceRecoveryComplete {
            get { return ResourceManager.GetString("DeviceRecoveryComplete"); }
        }
    }
}
