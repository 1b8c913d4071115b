/*
 * Backs the wizard page where the user chooses to keep the computer awake and the display on. On
 * construction it asks powercfg.exe for the current scheme's AC sleep and display-off timeouts. A
 * timeout of zero counts as already "never", and the matching checkbox is then disabled. The
 * checkbox handlers keep local flags, and CommitData writes them into the shared WizardData power
 * settings, together with whether they differ from what the system had when the page was created.
 */
using ZalroRia.Configuration;
using ZalroRia.DataModels;
using ZalroRia.Wizard.Interfaces;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace ZalroRia.Wizard.Pages
{
    /// <summary>
    /// Interaction logic for PowerSettingPage.xaml
    /// </summary>
    public partial class PowerSettingPage : Page, IValidatablePage, IDataCommitter
    {
        private readonly ZalroRia.DataModels.Translations translation = AppInfo.Translation;
        private readonly ZalroRia.DataModels.WizardData _wizardData;
        private bool _neverSleepLocal;
        private bool _neverTurnOffDisplayLocal;

        private readonly bool _initialNeverSleep;
        private readonly bool _initialNeverTurnOffDisplay;
        public event EventHandler? InputValidityChanged;

        public bool AreInputsValid { get => true; }

        public PowerSettingPage(ZalroRia.DataModels.WizardData wizardData)
        {
            _wizardData = wizardData ?? throw new ArgumentNullException(nameof(wizardData));
            InitializeComponent();
            // When no earlier visit stored a choice, both options default to on; a later instance
            // of the page reuses whatever the user committed before.
            _wizardData.PowerConfig ??= new ZalroRia.DataModels.PowerSettings
            {
                NeverSleep = true,
                NeverTurnOffDisplay = true
            };
            this.DataContext = _wizardData.PowerConfig;

            // True means the system already never sleeps (AC timeout 0); any query or parse
            // failure gives false and leaves the checkbox enabled.
            _initialNeverSleep = GetSystemSettingTimeout("SUB_SLEEP", "STANDBYIDLE");
            _initialNeverTurnOffDisplay = GetSystemSettingTimeout("SUB_VIDEO", "VIDEOIDLE");

            NeverSleepCheckBox.IsEnabled = !_initialNeverSleep;
            NeverTurnOffDisplayCheckBox.IsEnabled = !_initialNeverTurnOffDisplay;

            // The local copies start from the stored choice, not from the system state, and only
            // CommitData pushes them back.
            _neverSleepLocal = _wizardData.PowerConfig.NeverSleep;
            _neverTurnOffDisplayLocal = _wizardData.PowerConfig.NeverTurnOffDisplay;

            PowerSettingHeader.Text = translation.Wizard.PowerSettings;
            PowerSavingInfo1.Text = translation.Wizard.PowerSavingInfo1;
            PowerSavingInfoCheck.Text = translation.Wizard.PowerSavingInfoCheck;
            PowerSavingInfo2.Text = translation.Wizard.PowerSavingInfo2;
            PowerSavingInfoMenu.Text = translation.Wizard.PowerSavingInfoMenu;
            PowerSavingInfo3.Text = translation.Wizard.PowerSavingInfo3;
            ComputerSleep.Content = translation.Wizard.ComputerNeverSleep;
            DisplaySleep.Content = translation.Wizard.DisplayNeverOff;
        }

        private bool GetSystemSettingTimeout(string subgroupGuid, string powerSettingGuid)
        {
            try
            {
                var output = ExecutePowerCfgQuery($"-query SCHEME_CURRENT {subgroupGuid} {powerSettingGuid}");
                // Example: an index of 0x00000000 parses to 0 and returns true; 0x00000384 parses
                // to 900 and returns false; output with no match gives -1 and returns false.
                return ExtractTimeoutFromPowerCfg(output) == 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static int ExtractTimeoutFromPowerCfg(string powerCfgOutput)
        {
            // Extract numeric AC index from verbose output using regex
            string pattern = @"Current AC Power Setting Index:\s*0x([0-9a-fA-F]+)";
            Match match = Regex.Match(powerCfgOutput, pattern);
            // Only the AC index is read. The capture group leaves out the 0x prefix because
            // parsing with NumberStyles.HexNumber does not accept it.
            if (match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int timeout))
            {
                return timeout;
            }
            // -1 marks missing or unparsable output and can never equal the 0 that means never.
            return -1;
        }

        private static string ExecutePowerCfgQuery(string arguments)
        {
            var psi = new ProcessStartInfo
            {
                FileName = "powercfg.exe",
                Arguments = arguments,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var process = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start powercfg process.");
            using var reader = process.StandardOutput;
            process.WaitForExit();
            // A nonzero exit becomes an exception, which GetSystemSettingTimeout turns into false.
            if (process.ExitCode != 0)
            {
                throw new ApplicationException($"powercfg.exe exited with error code {process.ExitCode}.");
            }
            return reader.ReadToEnd();
        }

        private void NeverSleepCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable for three-state boxes; null counts as unchecked.
            _neverSleepLocal = NeverSleepCheckBox.IsChecked ?? false;
        }

        private void NeverTurnOffDisplayCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            _neverTurnOffDisplayLocal = NeverTurnOffDisplayCheckBox.IsChecked ?? false;
        }

        public void CommitData()
        {
            // The comparison is against the system state read at construction, so a choice that
            // matches what the system already has is not a change; e.g. system sleep timeout 0
            // gives an initial value of true, and a local true then leaves neverSleepChanged
            // false.
            bool neverSleepChanged = _initialNeverSleep != _neverSleepLocal;
            bool displayChanged = _initialNeverTurnOffDisplay != _neverTurnOffDisplayLocal;
            // The constructor guarantees that PowerConfig is non-null, which is why the
            // null-forgiving operator is used.
            _wizardData.PowerConfig!.NeverSleep = _neverSleepLocal;
            _wizardData.PowerConfig!.NeverTurnOffDisplay = _neverTurnOffDisplayLocal;
            _wizardData.PowerConfig!.IsContentChanged = neverSleepChanged || displayChanged;
        }
    }
}
