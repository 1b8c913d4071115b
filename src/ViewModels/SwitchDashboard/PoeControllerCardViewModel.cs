/*
 * Drives a dashboard card that turns PoE on or off for the switch's ports as a whole, using a
 * two-entry drop-down. A pick goes through HandleComboBoxPreview, which asks for confirmation in a
 * Yes/No warning box. Only on Yes is SelectedPoeStateOption set, and its setter then starts
 * ExecutePoeStateChangeAsync without awaiting it. That method sends a PoeControllerCommand and
 * refreshes on success. RefreshDataAsync only decides whether the card is usable from the
 * monitor's online, login and address state, and it does not read the current PoE state back. The
 * combo box is also locked whenever the install state reports an install running.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZalroRia.Configuration;
using ZalroRia.Controls;
using ZalroRia.DataModels;
using ZalroRia.SwitchUtils;
using ZalroRia.SwitchUtils.ApiCommands;
using ZalroRia.Telemetry;
using ZalroRia.Utils;

namespace ZalroRia.ViewModels.SwitchDashboard
{
    public class PoeControllerCardViewModel : BaseCardViewModel
    {
        /// <summary>
        /// Read once for the type. _poeStateOptions, HandleComboBoxPreview and
        /// ExecutePoeStateChangeAsync all build their labels from it with the same lookups and
        /// fallbacks, which is what lets an option string be matched against a freshly built label
        /// with ==.
        /// </summary>
        private static readonly Translations translation = AppInfo.Translation;

        private readonly ISwitchInstallState _installState;
        private string _optionsTitle = "";
        private string _cardTitle = "";
        private List<string> _poeStateOptions = new List<string>
        {
            translation?.SwitchDashBoard?.PortsOn ?? "Ports On",
            translation?.SwitchDashBoard?.PortsOff ?? "Ports Off"
        };
        private string? _selectedPoeStateOption;
        private bool _isComboBoxEnabled = true;

        public Func<string, Task<bool>>? ConfirmPoeChangeRequested { get; set; }

        public PoeControllerCardViewModel(
            SwitchMonitor switchMonitor,
            ApiCommandExecutor executor,
            TokenManager tokenManager,
            ITelemetryService telemetryService,
            ISwitchInstallState installState)
            : base(switchMonitor, executor, tokenManager, telemetryService)
        {
            _installState = installState;
            // Subscribing here keeps the combo box locked during an install even between
            // refreshes.
            _installState.IsInstallingChanged += OnInstallStateChanged;

            OptionsTitle = translation?.SwitchDashBoard?.Options ?? "Options";
            CardTitle = translation?.SwitchDashBoard?.PortControl ?? "Port Control";
            IsCardEnabled = false;
        }

        private void OnInstallStateChanged(object? sender, EventArgs e)
        {
            IsComboBoxEnabled = !_installState.IsInstalling;
        }


        public string OptionsTitle
        {
            get => _optionsTitle;
            set
            {
                _optionsTitle = value;
                OnPropertyChanged(nameof(OptionsTitle));
            }
        }

        public string CardTitle
        {
            get => _cardTitle;
            set
            {
                _cardTitle = value;
                OnPropertyChanged(nameof(CardTitle));
            }
        }

        public List<string> PoeStateOptions
        {
            get => _poeStateOptions;
            set
            {
                _poeStateOptions = value;
                OnPropertyChanged(nameof(PoeStateOptions));
            }
        }

        /// <summary>
        /// A different value raises the change and fires ExecutePoeStateChangeAsync as a discarded
        /// task, so the assigner does not wait for the switch. Assigning the value already selected
        /// does nothing, so re-picking the current option sends no command.
        /// </summary>
        public string? SelectedPoeStateOption
        {
            get => _selectedPoeStateOption;
            set
            {
                if (_selectedPoeStateOption != value)
                {
                    _selectedPoeStateOption = value;
                    OnPropertyChanged(nameof(SelectedPoeStateOption));
                    _ = ExecutePoeStateChangeAsync(value);
                }
            }
        }

        public bool IsComboBoxEnabled
        {
            get => _isComboBoxEnabled;
            set
            {
                _isComboBoxEnabled = value;
                OnPropertyChanged(nameof(IsComboBoxEnabled));
            }
        }

        // ------------------------------------------------------------------ //
        //  BaseCardViewModel overrides
        // ------------------------------------------------------------------ //

        public override Task RefreshDataAsync()
        {
            // Losing the connection or login disables the card and clears the selection, so the
            // drop-down shows no state.
            if (!SwitchMonitor.IsOnline || !SwitchMonitor.IsAuthenticated)
            {
                IsCardEnabled = false;
                SelectedPoeStateOption = null;
                return Task.CompletedTask;
            }

            try
            {
                var ipAddress = SwitchMonitor.GetIpAddress();
                var protocol = SwitchMonitor.GetProtocol();

                if (string.IsNullOrWhiteSpace(ipAddress) || protocol == null)
                {
                    IsCardEnabled = false;
                    SelectedPoeStateOption = null;
                    return Task.CompletedTask;
                }

                IsCardEnabled = true;
                // Re-derives the lock from the install state, which also undoes the unconditional
                // re-enable done after a command.
                IsComboBoxEnabled = !_installState.IsInstalling;
            }
            catch (Exception ex)
            {
                IsCardEnabled = false;
                SelectedPoeStateOption = null;
                Log.Warn($"PoeControllerCard: Failed to refresh data. {GetDebugContext()} Error: {ex.Message}");
                throw;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// The view calls this with the option the user is about to choose. Comparing it with the
        /// Ports Off label picks the off wording, and any other value, null included, gets the on
        /// wording. The running-config text is appended after a blank line. Only Yes assigns the
        /// selection, so No leaves both the selection and the switch unchanged.
        /// </summary>
        public void HandleComboBoxPreview(string? option)
        {
            var portsOffLabel = translation?.SwitchDashBoard?.PortsOff ?? "Ports Off";
            var runningConfigMsg = translation?.SwitchDashBoard?.RunningConfigMessage ?? "";
            var message = option == portsOffLabel
                ? translation?.SwitchDashBoard?.PortOffMessage ?? "This will turn off all ports."
                : translation?.SwitchDashBoard?.PortOnMessage ?? "This will turn on all ports.";
            message += $"\n\n{runningConfigMsg}";

            var messageTitle = option == portsOffLabel
                ? (translation?.SwitchDashBoard?.PortMessageOffTitle ?? "Ports Off")
                : (translation?.SwitchDashBoard?.PortMessageOnTitle ?? "Ports On");

            var result = UIManager.MessageBox(
                message,
                messageTitle,
                System.Windows.MessageBoxButton.YesNo,
                CustomMessageBoxWindow.MessageBoxIcon.Warning);

            if (result == System.Windows.MessageBoxResult.Yes)
            {
                SelectedPoeStateOption = option;
            }
        }

        private async Task ExecutePoeStateChangeAsync(string? option)
        {
            // Returns silently when offline, unauthenticated or without a token, so the selection
            // keeps the new value although no command was sent.
            if (!SwitchMonitor.IsOnline || !SwitchMonitor.IsAuthenticated) return;

            var transient = TokenManager.GetTokenAsStringTransient();
            if (string.IsNullOrEmpty(transient)) return;

            try
            {
                var ipAddress = SwitchMonitor.GetIpAddress();
                var protocol = SwitchMonitor.GetProtocol();

                if (string.IsNullOrWhiteSpace(ipAddress) || protocol == null)
                    return;

                // Locks the drop-down while the command is in flight, so the user cannot start a
                // second change from it.
                IsComboBoxEnabled = false;

                var portsOnLabel = translation?.SwitchDashBoard?.PortsOn ?? "Ports On";
                // Example: the translated Ports On label gives true, while the Ports Off label or
                // null gives false.
                bool isPoeEnabled = option == portsOnLabel;

                var command = new PoeControllerCommand(ipAddress, protocol, transient, isPoeEnabled);

                var success = await Executor
                    .ExecuteCommandAsync<bool>(command, CancellationToken.None)
                    .ConfigureAwait(false);

                // Re-enabled whether or not the command succeeded. A false result skips the
                // refresh, so the install-state lock is not reapplied in that case.
                IsComboBoxEnabled = true;

                if (success)
                {
                    await RefreshDataAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Unlocks the drop-down before logging and rethrowing, so a failed command does
                // not leave it disabled.
                IsComboBoxEnabled = true;
                Log.Warn($"PoeControllerCard: Failed to execute PoE state change. {GetDebugContext()} Error: {ex.Message}");
                throw;
            }
        }
    }
}
