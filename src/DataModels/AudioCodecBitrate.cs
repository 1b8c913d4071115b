/*
 * Two enums: ScvLogFormat with two values, and TimeSettingMode, Automatic or Manual.
 */
using ZalroRia.Telemetry;

namespace ZalroRia.DataModels
{
    public enum ScvLogFormat
    {
        Scv1_91_0, Scv2_6_0
    }

    public enum TimeSettingMode { Automatic, Manual }
}
