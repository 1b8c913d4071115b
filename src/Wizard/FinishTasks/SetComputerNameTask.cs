/*
 * Renames this computer through WMI. Execute targets the Win32_ComputerSystem instance keyed on
 * the current machine name and calls its Rename method with the name held in the settings. It
 * reports Success only when the call returns a result whose ReturnValue is zero. Any other
 * outcome, or any exception, reports Fail.
 */
using System;
using ZalroRia.DataModels;
using ZalroRia.Wizard.Interfaces;
using System.Management;
using ZalroRia.Configuration;

namespace ZalroRia.Wizard.FinishTasks
{
    public class SetComputerNameTask : BaseWizardTask
    {
        private readonly ComputerNameSettings _computerNameSettings;

        public override string TaskType => "SetComputerNameTask";
        public override string Title { get; }
        public override bool IsContentChanged => _computerNameSettings.IsContentChanged;
        public override bool ShowMoreDetails => false;
        public override bool RequiresElevation => true;

        public override string ContentData => _computerNameSettings.ComputerName;

        public SetComputerNameTask(ComputerNameSettings settings)
        {
            _computerNameSettings = settings ?? throw new ArgumentNullException(nameof(settings));
            Title = translation.Wizard.ComputerName;
        }

        public override void Execute() 
        {
            try
            {
                var computer = new ManagementObject("Win32_ComputerSystem.Name='" + Environment.MachineName + "'");
                var renameParams = computer.GetMethodParameters("Rename");
                // The new name comes straight from the settings object, the same value ContentData
                // shows in the summary.
                renameParams["Name"] = _computerNameSettings.ComputerName;
                var result = computer.InvokeMethod("Rename", renameParams, null);
                // A null result or a nonzero ReturnValue falls through to Fail.
                if (result != null && (uint)result["ReturnValue"] == 0)
                {
                    UpdateState(TaskState.Success);
                    return;
                }

                UpdateState(TaskState.Fail);
            }
            catch (Exception)
            {
                UpdateState(TaskState.Fail);
            }
        }
    }
}
