/*
 * Applies the wizard's date and time choices to Windows. Execute first sets the time zone with
 * tzutil. It then takes one of two paths: it stops and disables the Windows Time service and
 * writes a manual clock value, or it re-enables the service and points it at an NTP peer. Shell
 * commands go through the base class's ExecuteCommand, while the manual clock is set through the
 * kernel32 SetSystemTime call after the chosen local time is converted to UTC. Each helper returns
 * a bool and most show their own error box; Execute ANDs them into one Success or Fail state, and
 * an exception thrown along the way ends in Fail with its message shown.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Windows;
using ZalroRia.Controls;
using ZalroRia.DataModels;
using ZalroRia.Utils;
using ZalroRia.Wizard.Interfaces;

namespace ZalroRia.Wizard.FinishTasks
{
    public class DateAndTimeSettingsTask : BaseWizardTask
    {
        private readonly DateTimeSettings _dateTimeSettings;

        public override string TaskType => nameof(DateAndTimeSettingsTask);
        public override string Title { get; }
        public override bool IsContentChanged => _dateTimeSettings.IsContentChanged;
        public override bool ShowMoreDetails => false;
        /// <summary>
        /// True because the task writes under HKEY_LOCAL_MACHINE, reconfigures the w32time service
        /// and sets the system clock.
        /// </summary>
        public override bool RequiresElevation => true;

        public override string ContentData
        {
            get
            {
                // The label reads Automatic only for TimeSettingMode.Automatic; any other mode
                // value is shown as Manual.
                string timeModeText = $"{translation.Wizard.TimeMode}: {(_dateTimeSettings.TimeMode == TimeSettingMode.Automatic ? translation.Wizard.Automatic : translation.Wizard.Manual)}";
                string timeZoneText = $"{translation.Wizard.TimeZone}: {_dateTimeSettings.TimeZone}";
                string ntpText = string.IsNullOrEmpty(_dateTimeSettings.NtpServer) ? "" : $"{translation.Wizard.NtpServer}: {_dateTimeSettings.NtpServer}";

                // With a null or empty NtpServer the summary has two parts joined by " / " (mode,
                // zone); with a server set it gains a third part.
                return $"{timeModeText} / {timeZoneText}{(string.IsNullOrEmpty(ntpText) ? "" : $" / {ntpText}")}";
            }
        }

        public DateAndTimeSettingsTask(DateTimeSettings dateTimeSettings)
        {
            // A null settings object fails at construction, so every member can read
            // _dateTimeSettings without a null check.
            _dateTimeSettings = dateTimeSettings ?? throw new ArgumentNullException(nameof(dateTimeSettings));
            Title = translation.Wizard.DateAndTime;
        }

        public override void Execute()
        {
            try
            {
                UpdateState(TaskState.Ongoing);

                // The time zone is applied in every mode and seeds the overall result, so a failed
                // tzutil call marks the task Fail even when the later steps succeed.
                bool result = SetTimeZone(_dateTimeSettings.TimeZone);

                if (_dateTimeSettings.TimeMode == TimeSettingMode.Manual)
                {
                    // Both steps are evaluated before they are combined, so the clock is still
                    // written when disabling the service fails; either failure makes the task
                    // Fail.
                    var disableAutoResult = DisableAutoTimeSync();
                    var setManualResult = SetSystemTime(_dateTimeSettings.ManualDateTime, _dateTimeSettings.TimeZone);
                    result &= (disableAutoResult && setManualResult);
                }
                else if (_dateTimeSettings.TimeMode == TimeSettingMode.Automatic)
                {
                    var enableAutoResult = EnableAutoTimeSync(_dateTimeSettings.NtpServer);
                    result &= enableAutoResult;
                }

                // A TimeMode that is neither Manual nor Automatic skips both branches and arrives
                // here with only the time zone result.
                UpdateState(result ? TaskState.Success : TaskState.Fail);
            }
            catch (Exception ex)
            {
                // Exceptions from the registry write, the ServiceController status read, the time
                // zone lookup or the process start land here; the task is then marked Fail.
                UIManager.MessageBox(ex.Message ?? "", translation.Common.Error, icon: CustomMessageBoxWindow.MessageBoxIcon.Error);
                UpdateState(TaskState.Fail);
            }
        }

        private bool DisableAutoTimeSync()
        {
            bool success = true;
            // Stop the Windows Time service and disable its start type
            string stopServiceCmd = "net stop w32time";
            // The space after "start=" is part of sc.exe syntax, which takes the value as a
            // separate token.
            string disableServiceCmd = "sc config w32time start= disabled";

            // Check if the service is running before trying to stop
            if (IsServiceRunning("w32time"))
            {
                // A service that is already stopped is not counted as a failure, and the disable
                // command runs in either case.
                success &= ExecuteCommand(stopServiceCmd, false);
            }
            success &= ExecuteCommand(disableServiceCmd, false);

            // Check if both commands were successful
            if (success)
            {
                // Only proceed if both service commands succeed
                Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\W32Time\Parameters", "Type", "NoSync", Microsoft.Win32.RegistryValueKind.String);
            }
            else
            {
                UIManager.MessageBox($"Failed to stop or disable the Windows Time service.", translation.Common.Error, icon: CustomMessageBoxWindow.MessageBoxIcon.Error);
            }

            // When either service command failed, Type is left unchanged and false is returned; an
            // exception from the registry write is not caught here and reaches Execute's catch.
            return success;
        }


        private bool EnableAutoTimeSync(string ntpServer)
        {
            // A server name with a double quote or line break is rejected before the registry or
            // the service is touched; null passes the check and ends up as an empty quoted peer
            // list.
            if (!IsSafeQuotedArgument(ntpServer))
            {
                return false;
            }

            string setServiceCmd = "sc config w32time start= auto";
            string startServiceCmd = "net start w32time";
            string configureTimeSourceCmd = $"w32tm /config /syncfromflags:manual /manualpeerlist:\"{ntpServer}\" /reliable:YES /update";
            string resyncCmd = "w32tm /resync";

            // Type is written as NTP before any command runs, so it stays NTP even when a later
            // step fails.
            Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\W32Time\Parameters", "Type", "NTP");

            bool setServiceSuccess = ExecuteCommand(setServiceCmd, false);
            // net start runs only when the service is not already running, and a running service
            // counts as success.
            bool startServiceSuccess = IsServiceRunning("w32time") || ExecuteCommand(startServiceCmd, false);
            // All three commands run regardless of earlier failures because each result is stored
            // separately; any single failure then returns false.
            bool configureTimeSourceSuccess = ExecuteCommand(configureTimeSourceCmd, false);

            if (!setServiceSuccess || !startServiceSuccess || !configureTimeSourceSuccess)
            {
                return false;
            }

            ExecuteCommandWithResult(resyncCmd); // Resync output is not critical for the success state
            return true;
        }

        private static bool IsServiceRunning(string serviceName)
        {
            // The controller is disposed after the status read; for a service name that does not
            // exist, reading Status throws, and the task fails in Execute's catch.
            using (var service = new ServiceController(serviceName))
            {
                return service.Status == ServiceControllerStatus.Running;
            }
        }

        private static bool IsSafeQuotedArgument(string? value)
        {
            // Accepts null and any string with no double quote, carriage return or line feed; for
            // example, a value containing a quote returns false.
            return value == null || value.IndexOfAny(new[] { '"', '\r', '\n' }) < 0;
        }

        /// <summary>
        /// SetLastError = true keeps the Win32 error code available to Marshal.GetLastWin32Error
        /// after a failed call.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetSystemTime(ref SystemTime st);

        /// <summary>
        /// Sequential layout keeps the eight ushort fields in the order of the Win32 SYSTEMTIME
        /// structure that the native call reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SystemTime
        {
            public ushort Year;
            public ushort Month;
            public ushort DayOfWeek;
            public ushort Day;
            public ushort Hour;
            public ushort Minute;
            public ushort Second;
            public ushort Milliseconds;
        }

        /// <summary>
        /// Overloads the native SetSystemTime by parameter list; this one converts the wizard's
        /// local value to UTC first, because the native call takes UTC.
        /// </summary>
        private bool SetSystemTime(DateTime localDateTime, string timeZoneId)
        {
            TimeZoneInfo timeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            // An unknown zone id throws in the lookup above. For example, 14:30 in a zone at
            // UTC+02:00 with no daylight saving becomes 12:30 UTC.
            DateTime utcDateTime = TimeZoneInfo.ConvertTimeToUtc(localDateTime, timeZone);

            SystemTime systemTime = new SystemTime
            {
                Year = (ushort)utcDateTime.Year,
                Month = (ushort)utcDateTime.Month,
                DayOfWeek = (ushort)utcDateTime.DayOfWeek,
                Day = (ushort)utcDateTime.Day,
                Hour = (ushort)utcDateTime.Hour,
                Minute = (ushort)utcDateTime.Minute,
                Second = (ushort)utcDateTime.Second,
                Milliseconds = (ushort)utcDateTime.Millisecond
            };

            // Binds to the extern overload because it passes a ref SystemTime.
            bool success = SetSystemTime(ref systemTime);

            if (!success)
            {
                // Read straight after the failed call, before any other call can overwrite the
                // thread's last error.
                int errorCode = Marshal.GetLastWin32Error();
                UIManager.MessageBox($"Failed to set system time. Win32 Error Code: {errorCode}", translation.Common.Error, icon: CustomMessageBoxWindow.MessageBoxIcon.Error);
            }

            return success;
        }

        private bool SetTimeZone(string timeZoneId)
        {
            // Short-circuit: a time zone id with a quote or line break never reaches tzutil and
            // shows the same failure message as a failed command.
            bool success = IsSafeQuotedArgument(timeZoneId) && ExecuteCommand($"tzutil /s \"{timeZoneId}\"", false);

            if (!success)
            {
                UIManager.MessageBox($"Failed to set the time zone to {timeZoneId}.", translation.Common.Error, icon: CustomMessageBoxWindow.MessageBoxIcon.Error);
            }

            return success;
        }

        /// <summary>
        /// Runs the command hidden through cmd.exe /C and returns only its standard output.
        /// </summary>
        private static string ExecuteCommandWithResult(string cmd)
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = "cmd.exe",
                    Arguments = $"/C {cmd}",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            process.Start();
            // Output is read to the end before WaitForExit, so a full output pipe cannot stall the
            // child while the parent waits.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            return output;
        }
    }
}
