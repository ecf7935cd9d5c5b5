using System.CodeDom.Compiler;
using System.Configuration;
using System.Diagnostics;

namespace OBLAVAN.DeviceRecovery.Managers.Properties {

    [GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "8.0.0.0")]
    internal sealed class Settings : System.Configuration.ApplicationSettingsBase {

        [System.Configuration.ApplicationScopedSettingAttribute()]
        [DebuggerNonUserCodeAttribute()]
        [DefaultSettingValueAttribute("./html/")]
        public string ContentMessagePagesDir {
            get {
                return ((string)(this["ContentMessagePagesDir"]));
            }
        }

        [System.Configuration.ApplicationScopedSettingAttribute()]
        [DebuggerNonUserCodeAttribute()]
        [DefaultSettingValueAttribute("Software\\OBLAVAN\\Recovery")]
        public string DeviceRecoveryRegistryKey {
            get {
                return ((string)(this["DeviceRecoveryRegistryKey"]));
            }
        }

        [System.Configuration.ApplicationScopedSettingAttribute()]
        [DebuggerNonUserCodeAttribute()]
        [DefaultSettingValueAttribute(".\\cmdline\\zaprecover.exe")]
        public string ZAPRecoverPath {
            get {
                return ((string)(this["ZAPRecoverPath"]));
            }
        }

        [System.Configuration.ApplicationScopedSettingAttribute()]
        [DebuggerNonUserCodeAttribute()]
        [DefaultSettingValueAttribute(".\\cmdline\\evretix_fw.exe")]
        public string UpdateToolPath {
            get {
                return ((string)(this["UpdateToolPath"]));
            }
        }

        [System.Configuration.ApplicationScopedSettingAttribute()]
        [DebuggerNonUserCodeAttribute()]
        [DefaultSettingValueAttribute("False")]
        public bool IgnoreService {
            get {
                return ((bool)(this["IgnoreService"]));
            }
        }

        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default {
            get {
                return defaultInstance;
            }
        }

        [System.Configuration.ApplicationScopedSettingAttribute()]
        [DebuggerNonUserCodeAttribute()]
        [DefaultSettingValueAttribute(".\\RecoveryImages")]
        public string PathToRecoveryImages {
            get {
                return ((string)(this["PathToRecoveryImages"]));
            }
        }

        [System.Configuration.ApplicationScopedSettingAttribute()]
        [DebuggerNonUserCodeAttribute()]
        [DefaultSettingValueAttribute("")]
        public string SpoofedDeviceType {
            get {
                return ((string)(this["SpoofedDeviceType"]));
            }
        }

        [System.Configuration.ApplicationScopedSettingAttribute()]
        [DebuggerNonUserCodeAttribute()]
        [DefaultSettingValueAttribute("vmlinux.srr.e")]
        public string DefaultFirmwareImageName {
            get {
                return ((string)(this["DefaultFirmwareImageName"]));
            }
        }

        [System.Configuration.ApplicationScopedSettingAttribute()]
        [DebuggerNonUserCodeAttribute()]
        [DefaultSettingValueAttribute("ZAP.tar.gz.e")]
        public string DefaultPlatformImageName {
            get {
                return ((string)(this["DefaultPlatformImageName"]));
            }
        }

        [System.Configuration.ApplicationScopedSettingAttribute()]
        [DebuggerNonUserCodeAttribute()]
        [DefaultSettingValueAttribute("initrd.srr.e")]
        public string DefaultFileSystemImageName {
            get {
                return ((string)(this["DefaultFileSystemImageName"]));
            }
        }

        [System.Configuration.ApplicationScopedSettingAttribute()]
        [DebuggerNonUserCodeAttribute()]
        [DefaultSettingValueAttribute("ZAP.tar.gz.sig")]
        public string DefaultPlatformSignatureImageName {
            get {
                return ((string)(this["DefaultPlatformSignatureImageName"]));
            }
        }
    }
}
