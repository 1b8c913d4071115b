/*
 * Turns off the AC sleep timeout and the AC display timeout when the wizard asks for it, by
 * running powercfg through the base class's ExecuteCommand, and summarises the two choices for
 * display. Execute reports Ongoing, then Success only if every command it issued succeeded.
 */
using System;
using System.Collections.Generic;
using ZalroRia.DataModels;
using ZalroRia.Wizard.Interfaces;

namespace ZalroRia.Wizard.FinishTasks
{
    public class PowerSettingsTask : BaseWizardTask
    {
        private readonly PowerSettings _powerSettings;

        public override string TaskType => nameof(PowerSettingsTask);
        public override string Title { get; }
        public override bool IsContentChanged => _powerSettings.IsContentChanged;
        public override bool ShowMoreDetails => false;
        public override bool RequiresElevation => false;

        public override string ContentData
        {
            get
            {
                // Handle each setting independently
                string sleepText = _powerSettings.NeverSleep ? translation.Wizard.ComputerNeverSleep : translation.Wizard.AllowComputerSleep;
                string displayText = _powerSettings.NeverTurnOffDisplay ? translation.Wizard.DisplayNeverOff : translation.Wizard.AllowDisplayOff;

                // Join only available settings
                var statusList = new List<string>();
                // An empty translation is dropped, so the summary can have two parts, one, or
                // none.
                if (!string.IsNullOrEmpty(sleepText)) statusList.Add(sleepText);
                if (!string.IsNullOrEmpty(displayText)) statusList.Add(displayText);

                return string.Join(" / ", statusList);
            }
        }

        public PowerSettingsTask(PowerSettings powerSettings)
        {
            _powerSettings = powerSettings ?? throw new ArgumentNullException(nameof(powerSettings));
            Title = translation.Wizard.PowerSettings;
        }

        public override void Execute()
        {
            try
            {
                UpdateState(TaskState.Ongoing);

                if (SetPowerSettings())
                {
                    UpdateState(TaskState.Success);
                }
                else
                {
                    UpdateState(TaskState.Fail);
                }
            }
            catch
            {
                // Any exception marks the task Fail without showing a message.
                UpdateState(TaskState.Fail);
            }
        }

        private bool SetPowerSettings()
        {
            bool success = true;
            // A false flag issues no command, so the current timeout stays as it is; 0 means
            // never. Both commands run even if the first one fails, and either failure returns
            // false.
            if (_powerSettings.NeverSleep)
            {
                success &= ExecuteCommand($"powercfg -change -standby-timeout-ac 0", false);
            }

            if (_powerSettings.NeverTurnOffDisplay)
            {
                success &= ExecuteCommand("powercfg -change -monitor-timeout-ac 0", false);
            }

            return success;
        }
    }
}
