/*
 * Drives a dashboard card that shows how many switch ports are linked out of the total for the
 * device model. The constructor starts the card disabled at "0/0". RefreshDataAsync first checks
 * that the monitor is online and authenticated, that a token exists, and that an address and
 * protocol are known. It then sends a port-info command through the executor and counts the linked
 * ports whose numeric Id falls within the model's port range. Every early exit or failure puts the
 * card back to disabled "0/0".
 */
using ZalroRia.Configuration;
using ZalroRia.SwitchUtils;
using ZalroRia.SwitchUtils.ApiCommands;
using ZalroRia.Utils;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ZalroRia.DataModels;
using System.Collections.Generic;
using ZalroRia.Telemetry;

namespace ZalroRia.ViewModels.SwitchDashboard
{
    public class ActivePortsCardViewModel : BaseCardViewModel
    {
        /// <summary>
        /// The translation may be null, so the constructor falls back to a literal title.
        /// </summary>
        private readonly DataModels.Translations translation = AppInfo.Translation;
        private string _cardTitle = "";
        public string CardTitle
        {
            get => _cardTitle;
            set { _cardTitle = value; OnPropertyChanged(nameof(CardTitle)); }
        }

        private string _numberOfLinkedPorts = "";
        public string NumberOfLinkedPorts
        {
            get => _numberOfLinkedPorts;
            set { _numberOfLinkedPorts = value; OnPropertyChanged(nameof(NumberOfLinkedPorts)); }
        }

        /// <summary>
        /// Model name keys must match exactly; a model that is not listed gets a total of 0.
        /// </summary>
        private readonly Dictionary<string, int> _modelPortCount = new()
        {
            { "TELVONEX S2208 Mk II 4 TB", 8 },
            { "TELVONEX S2212 Mk II 6 TB", 12 },
            { "TELVONEX S2216 Mk II 8 TB", 16 },
            { "TELVONEX S2224 Mk II 12 TB", 24 }
        }; 

        public ActivePortsCardViewModel(SwitchMonitor switchMonitor, ApiCommandExecutor executor, TokenManager tokenManager, ITelemetryService telemetryService)
            : base(switchMonitor, executor, tokenManager, telemetryService)
        {
            CardTitle = translation?.SwitchDashBoard?.Ports ?? "Ports";
            NumberOfLinkedPorts = "0/0";
            IsCardEnabled = false;
        }

        public override async Task RefreshDataAsync()
        {
            if (!SwitchMonitor.IsOnline || !SwitchMonitor.IsAuthenticated)
            {
                NumberOfLinkedPorts = "0/0";
                IsCardEnabled = false;
                return;
            }

            // The token is checked before any network call, so with no token no request is sent.
            var tokenValue = TokenManager.GetTokenAsStringTransient();
            if (string.IsNullOrEmpty(tokenValue))
            {
                NumberOfLinkedPorts = "0/0";
                IsCardEnabled = false;
                return;
            }

            try
            {
                var ip = SwitchMonitor.GetIpAddress();
                var protocol = SwitchMonitor.GetProtocol();

                if (string.IsNullOrWhiteSpace(ip) || protocol == null)
                {
                    NumberOfLinkedPorts = "0/0";
                    IsCardEnabled = false;
                    return;
                }

                var command = new GetPortInfoCommand(ip, protocol, tokenValue);
                // Because of ConfigureAwait(false), the property updates below may run off the
                // calling context.
                var ports = await Executor.ExecuteCommandAsync<PortInfo[]>(command).ConfigureAwait(false);

                if (ports != null && ports.Length > 0)
                {
                    var nvrModel = NvrModel.ModelName ?? "";
                    var totalPorts = _modelPortCount.TryGetValue(nvrModel, out int count) ? count : 0;

                    // Only linked ports with a numeric Id from 1 to totalPorts are counted. For
                    // example, on an 8-port model, linked Ids "2", "5" and "9" give 2. For an
                    // unknown model totalPorts is 0, so the card shows "0/0" but is still enabled.
                    var linkedCount = ports.Count(p =>
                        p.Linked &&
                        int.TryParse(p.Id, out int id) &&
                        id >= 1 &&
                        id <= totalPorts);

                    NumberOfLinkedPorts = $"{linkedCount}/{totalPorts}";
                    IsCardEnabled = true;
                }
                else
                {
                    NumberOfLinkedPorts = "0/0";
                    IsCardEnabled = false;
                }
            }
            catch (Exception ex)
            {
                NumberOfLinkedPorts = "0/0";
                IsCardEnabled = false;
                Log.Warn("ActivePortsCard: Failed to refresh data. " + GetDebugContext() + " Error: " + ex.Message);
                // The exception is rethrown after the reset and the log entry, so the caller still
                // sees the failure.
                throw;
            }
        }
    }
}
