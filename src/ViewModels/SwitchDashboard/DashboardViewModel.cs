using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ZalroRia.Utils;
using ZalroRia.SwitchUtils;
using ZalroRia.DataModels;

namespace ZalroRia.ViewModels.SwitchDashboard
{
    /// <summary>
    /// ViewModel for the main switch dashboard.
    /// Manages dashboard-level UI state and actions such as title text,
    /// web interface launch behavior, and device information presentation.
    /// </summary>
    public class DashboardViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Event raised when a property value changes, used for UI data binding updates.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
        
        private readonly SwitchMonitor _switchMonitor;
        private bool _isOpeningWebInterface;

        /// <summary>
        /// Gets or sets the dashboard title text shown in the UI.
        /// </summary>
        public string DashboardTitle
        {
            get => _dashboardTitle;
            set { _dashboardTitle = value; OnPropertyChanged(nameof(DashboardTitle)); }
        }

        /// <summary>
        /// Gets or sets the text shown on the button that opens the switch web interface.
        /// </summary>
        public string OpenWebInterfaceButtonText
        {
            get => _openWebInterfaceButtonText;
            set { _openWebInterfaceButtonText = value; OnPropertyChanged(nameof(OpenWebInterfaceButtonText)); }
        }

        /// <summary>
        /// Gets or sets the title text shown above device information on the dashboard.
        /// </summary>
        public string DeviceInfoTitle
        {
            get => _deviceInfoTitle;
            set { _deviceInfoTitle = value; OnPropertyChanged(nameof(DeviceInfoTitle)); }
        }

        /// <summary>
        /// Gets or sets the localized overlay description shown when authentication is required.
        /// </summary>
        public string LoginOverlayDescription
        {
            get => _loginOverlayDescription;
            set { _loginOverlayDescription = value; OnPropertyChanged(nameof(LoginOverlayDescription)); }
        }

        /// <summary>
        /// Command executed by the button that opens the switch web interface.
        /// </summary>
        public ICommand OpenWebInterfaceCommand { get; }

        private readonly Translations translation = Configuration.AppInfo.Translation;
        private string _dashboardTitle = "";
        private string _openWebInterfaceButtonText = "";
        private string _deviceInfoTitle = "";
        private string _loginOverlayDescription = "";
        
        /// <summary>
        /// Initializes a new instance of the <see cref="DashboardViewModel"/> class.
        /// </summary>
        /// <param name="switchMonitor">The switch monitoring service used for connection state and IP address.</param>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="switchMonitor"/> is <see langword="null"/>.</exception>
        public DashboardViewModel(SwitchMonitor switchMonitor)
        {
            _switchMonitor = switchMonitor ?? throw new ArgumentNullException(nameof(switchMonitor));
            DashboardTitle = translation?.SwitchDashBoard?.Title ?? "Dashboard";
            OpenWebInterfaceButtonText = translation?.SwitchControl?.OpenSwitchConfig ?? "Open Web Interface"; 
            DeviceInfoTitle = translation?.SwitchDashBoard?.DeviceInfo ?? "Device Info";
            LoginOverlayDescription = translation?.Login?.LoginDescriptionDashboard ??
                                       "Authentication required to view the data on this page.";

            // The CanExecute predicate depends on IsOnline and the IP address, so it is
            // re-evaluated on every state change. Invoke marshals to the UI thread and blocks the
            // raising thread until done. Without an Application, nothing is raised.
            _switchMonitor.SwitchStateChanged += (s, e) =>
            {
                var dispatcher = Application.Current?.Dispatcher;
                dispatcher?.Invoke(() =>
                    (OpenWebInterfaceCommand as RelayCommand)?.RaiseCanExecuteChanged());
            };

            // The button is disabled while an open is in progress, when there is no IP address, or
            // when the switch is offline. The protocol is checked only when the command runs.
            OpenWebInterfaceCommand = new RelayCommand(OpenWebInterface, () =>
                !_isOpeningWebInterface &&
                !string.IsNullOrEmpty(_switchMonitor.GetIpAddress()) &&
                _switchMonitor.IsOnline);


            (OpenWebInterfaceCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
        
        /// <summary>
        /// Opens the switch web interface in the default browser for HTTP/HTTPS protocols.
        /// </summary>
        private async void OpenWebInterface()
        {
            try
            {
                // The flag is set and CanExecute raised before launching, so the button disables
                // at once and ignores repeated clicks.
                _isOpeningWebInterface = true;
                (OpenWebInterfaceCommand as RelayCommand)?.RaiseCanExecuteChanged();

                string? protocol = _switchMonitor.GetProtocol();
                string? ipAddress = _switchMonitor.GetIpAddress();

                // Check the switch has an IP address and a protocol
                if (string.IsNullOrWhiteSpace(ipAddress) || string.IsNullOrWhiteSpace(protocol))
                {
                    Log.Warn("Cannot open web interface: IP or protocol is null/empty.");
                    return;
                }
                string targetBrowserProtocol = protocol.Equals("https-relaxed", StringComparison.OrdinalIgnoreCase) ? "https" : protocol;
                // UseShellExecute must be true for the URL to open in the default browser.
                // Otherwise Process.Start would try to run it as an executable.
                var startInfo = new ProcessStartInfo($"{targetBrowserProtocol}://{ipAddress}")
                {
                    UseShellExecute = true
                };
                Process.Start(startInfo);
                // The button stays disabled for half a second after launch to absorb repeat
                // clicks.
                await Task.Delay(500);
            }
            catch (Exception ex)
            {
                // This method is async void, so any exception not caught here would escape to the
                // dispatcher.
                Log.Warn($"Error opening web interface: {ex.Message}");
            }
            finally
            {
                // The finally block re-enables the button on every path, including the early
                // return for a missing IP address or protocol.
                _isOpeningWebInterface = false;
                (OpenWebInterfaceCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Raises <see cref="PropertyChanged"/> for the specified property.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
