/*
 * Gives wizard finish tasks their shared plumbing. Derived classes describe themselves through the
 * abstract properties and do their work in Execute. This base holds the task state and raises
 * change notification for it, so bound UI can follow it. ExecuteCommand lets a derived task run a
 * hidden shell command. It returns true only on a zero exit code and reports every failure to the
 * user in a message box instead of throwing.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using ZalroRia.Controls;
using ZalroRia.Wizard.Interfaces;
using ZalroRia.Utils;
using ZalroRia.Configuration;
using ZalroRia.DataModels;

namespace ZalroRia.Wizard.FinishTasks
{
    public abstract class BaseWizardTask : IWizardTask, INotifyPropertyChanged
    {
        /// <summary>
        /// The translation table is read once per instance, when the task is constructed, and
        /// supplies the error captions below.
        /// </summary>
        protected readonly ZalroRia.DataModels.Translations translation = AppInfo.Translation;
        private TaskState _state;

        public abstract string Title { get; }
        public abstract bool IsContentChanged { get; }
        public abstract bool RequiresElevation { get; }
        public abstract bool ShowMoreDetails { get; }
        public abstract string TaskType { get; }
        public abstract string ContentData { get; }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public TaskState State => _state;

        /// <summary>
        /// PropertyChanged for State is raised only when the value actually differs, so repeated
        /// calls with the same state cause no UI refresh.
        /// </summary>
        public void UpdateState(TaskState newState)
        {
            if (_state != newState)
            {
                _state = newState;
                OnPropertyChanged(nameof(State));
            }
        }

        public abstract void Execute();

        protected bool ExecuteCommand(string command, bool isPowerShell = false)
        {
            // cmd.exe needs /C so it runs the command and then exits; powershell.exe receives the
            // command text unchanged as its argument string.
            string shellCmd = isPowerShell ? "powershell.exe" : "cmd.exe";
            string arguments = isPowerShell ? command : $"/C {command}";

            ProcessStartInfo processStartInfo = new ProcessStartInfo
            {
                FileName = shellCmd,
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using (Process process = new Process { StartInfo = processStartInfo })
            {
                try
                {
                    process.Start();
                    // Standard error is drained asynchronously while standard output is read to
                    // the end on this thread, so neither redirected pipe can fill up and stall the
                    // child before WaitForExit returns.
                    var errorTask = process.StandardError.ReadToEndAsync();
                    process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    if (process.ExitCode != 0)
                    {
                        // Standard error is collected while the command runs, and after a nonzero
                        // exit its text is shown to the user.
                        string error = errorTask.Result;
                        UIManager.MessageBox("Command execution failed with error: " + error, translation.Common.Error, MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Error);
                        return false;
                    }
                    return true;
                }
                catch (InvalidOperationException invEx)
                {
                    UIManager.MessageBox("Invalid operation: " + invEx.Message, translation.Common.Error, MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Error);
                }
                catch (Win32Exception win32Ex)
                {
                    // A Win32Exception here comes from Process.Start when the shell executable
                    // cannot be launched.
                    UIManager.MessageBox("Command execution error (Win32): " + win32Ex.Message, translation.Common.Error, MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Error);
                }
                catch (Exception ex)
                {
                    UIManager.MessageBox("An error occurred while executing command: " + ex.Message, translation.Common.Error, MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Error);
                }
                // Every caught exception falls through to here, so callers get false whether the
                // command failed or never started.
                return false;
            }
        }
    }
}
