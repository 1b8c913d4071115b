//------------------------------------------------------------------------------
// Settings class of AcsBackupTool.settings: the backup tool's state, kept per user.
//------------------------------------------------------------------------------

namespace ZalroRia.Properties {

    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class AcsBackupTool : global::System.Configuration.ApplicationSettingsBase {

        private static AcsBackupTool defaultInstance = ((AcsBackupTool)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new AcsBackupTool())));

        public static AcsBackupTool Default {
            get {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string BackupDir {
            get {
                return ((string)(this["BackupDir"]));
            }
            set {
                this["BackupDir"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SystemBackupId {
            get {
                return ((string)(this["SystemBackupId"]));
            }
            set {
                this["SystemBackupId"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string OverallResult {
            get {
                return ((string)(this["OverallResult"]));
            }
            set {
                this["OverallResult"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ArchiveFilePath {
            get {
                return ((string)(this["ArchiveFilePath"]));
            }
            set {
                this["ArchiveFilePath"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int CopyStatus {
            get {
                return ((int)(this["CopyStatus"]));
            }
            set {
                this["CopyStatus"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int BackupStatus {
            get {
                return ((int)(this["BackupStatus"]));
            }
            set {
                this["BackupStatus"] = value;
            }
        }
    }
}
