/*
 * Lists telemetry categories, app event kinds first and then class-name categories, numbered
 * implicitly from zero, so inserting a member shifts every later value. EnvironmentType lists
 * deployment environments with Unknown last.
 */
namespace ZalroRia.Telemetry
{
    public enum TelemetryCategory
    {
        // App events
        UserInteraction,
        Crash,
        Error,
        Warning,
        App,

        // Class names
        AutoUpdateUserControl,
        AcsUserControl,
        AcsBackupTool,
        SwitchMonitor,
        BaseCardViewModel,
        SwitchDetection,
        SwitchSelection,
        SwitchFirmwareViewModel,
        SwitchLogin,
        Wizard,
        ScvValidation,
        PoeMcuViewModel,
        Test,
        SystemReport
    }

    public enum EnvironmentType
    {
        Production,
        Testing,
        Development,
        Unknown
    }
}
