/*
 * Shows and edits the time zone, time mode, NTP server and manual date and time, filled on Loaded
 * either from the registry and system clock or from values committed earlier to the shared wizard
 * data. Change handlers set a local changed flag only after loading finishes, which _isInitialized
 * tracks, and the NTP server check drives AreInputsValid, whose rule depends on the selected mode.
 * CommitData writes all values back, turning the 12-hour picker into a 24-hour DateTime.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalroRia.Configuration;
using ZalroRia.Controls;
using ZalroRia.DataModels;
using ZalroRia.Utils;
using ZalroRia.Wizard.Interfaces;
using Brush = System.Windows.Media.Brush;
using ComboBox = System.Windows.Controls.ComboBox;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;

namespace ZalroRia.Wizard.Pages;

public partial class DateAndTimePage : System.Windows.Controls.Page, IValidatablePage, IDataCommitter
{
    private readonly WizardData _wizardData;
    /// <summary>
    /// False while controls are being filled, so that the change events raised by loading do not
    /// count as user edits.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// Baseline NTP server and time mode read from the system, compared against later edits to
    /// decide whether the content changed.
    /// </summary>
    private string _initialNtpValue;
    private bool _isContentChangedLocal;
    private string _ntpServerLocal;
    private bool _isTimeModeAutomatic;
    private bool _initialTimeMode;

    private bool _areInputsValid;
    public bool AreInputsValid
    {
        get => _areInputsValid;
        private set
        {
            if (_areInputsValid != value)
            {
                _areInputsValid = value;
                InputValidityChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
    public event EventHandler InputValidityChanged;

    /// <summary>
    /// Dot-separated labels of letters, digits and hyphens, each starting and ending with a letter
    /// or digit, such as "pool.example.org" or a single label like "timehost".
    /// </summary>
    private static readonly Regex DomainRegex = new Regex(@"^(([a-zA-Z0-9]|[a-zA-Z0-9][a-zA-Z0-9\-]*[a-zA-Z0-9])\.)*([A-Za-z0-9]|[A-Za-z0-9][A-Za-z0-9\-]*[A-Za-z0-9])$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex IpAddressRegex = new Regex(@"^(\b25[0-5]|\b2[0-4][0-9]|\b[01]?[0-9][0-9]?)\.(\b25[0-5]|\b2[0-4][0-9]|\b[01]?[0-9][0-9]?)\.(\b25[0-5]|\b2[0-4][0-9]|\b[01]?[0-9][0-9]?)\.(\b25[0-5]|\b2[0-4][0-9]|\b[01]?[0-9][0-9]?)$", RegexOptions.Compiled);

    private readonly Translations translation = AppInfo.Translation;

    public DateAndTimePage(WizardData wizardData)
    {
        _wizardData = wizardData;
        InitializeComponent();
        // Filling is deferred to Loaded because UpdateRadioButtonState does nothing until IsLoaded
        // is true.
        Loaded += DatePage_Loaded;

        // Show AmPm combobox only for 12-hour time format
        AmPmComboBox.Visibility = (Is12HourFormat()) ? Visibility.Visible : Visibility.Collapsed;

        // Set translations
        DateTitle.Text = translation.Wizard.DateAndTime;
        TimeZoneLabel.Content = translation.Wizard.TimeZone;
        NtpLabel.Content = translation.Wizard.NtpServer;
        NtpTooltip.Text = translation.Wizard.NtpInfo;
        AutomaticTime.Content = translation.Wizard.Automatic;
        ManualTime.Content = translation.Wizard.Manual;
        DateText.Text = translation.Wizard.Date;
        TimeText.Text = translation.Wizard.Time;
    }

    private void DatePage_Loaded(object sender, RoutedEventArgs e)
    {
        // Reset on every Loaded, since the handler can run again when the page is shown again.
        _isInitialized = false;
        // Until a commit has marked the data as changed, the page reflects the live system
        // settings; afterwards it restores what was committed.
        if (!_wizardData.DateTime.IsContentChanged)
            LoadDataFromSystem();
        else
            LoadDataFromWizardData();

        // Delay setting _isInitialized flag
        Dispatcher.BeginInvoke(new Action(() => _isInitialized = true), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void LoadDataFromSystem()
    {
        // Load available time zones
        TimeZoneComboBox.ItemsSource = TimeZoneInfo.GetSystemTimeZones();

        // Set initial time based on the system's current time
        TimeZoneComboBox.SelectedItem = TimeZoneInfo.Local;
        DatePicker.SelectedDate = DateTime.Today;
        var dateTime = DateTime.Now;

        // Fetch and store initial values
        _isTimeModeAutomatic = IsTimeSynchronizedAutomatically();
        // Kept so that UpdateRadioButtonState can tell whether the mode differs from the system's.
        _initialTimeMode = _isTimeModeAutomatic;
        _ntpServerLocal = GetNtpServer();
        _initialNtpValue = _ntpServerLocal;

        UpdateRadioButtonState(_isTimeModeAutomatic, _initialNtpValue);
        // The combo boxes must hold their "00" strings before UpdateTimeUI selects items by string
        // value.
        InitializeTimeComboBoxes();
        UpdateTimeUI(dateTime);
    }

    private void LoadDataFromWizardData()
    {
        var dateData = _wizardData.DateTime;

        TimeZoneComboBox.ItemsSource = TimeZoneInfo.GetSystemTimeZones();

        var timeZoneId = dateData.TimeZone;
        // Throws TimeZoneNotFoundException if the stored id is not a system time zone;
        // _initialTimeMode and _initialNtpValue are not set here, so they keep values from an
        // earlier system load on this instance.
        TimeZoneComboBox.SelectedItem = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
        DatePicker.SelectedDate = dateData.ManualDateTime.Date;
        _isTimeModeAutomatic = dateData.TimeMode == TimeSettingMode.Automatic;

        _ntpServerLocal = dateData.NtpServer;

        UpdateRadioButtonState(_isTimeModeAutomatic, _ntpServerLocal);
        InitializeTimeComboBoxes();
        UpdateTimeUI(dateData.ManualDateTime);
    }

    private void UpdateTimeUI(DateTime dateTime)
    {
        if (Is12HourFormat())
        {
            int hour = dateTime.Hour;

            // Maps 0 to 23 onto the 12-hour picker: 0 gives 12 AM, 12 gives 12 PM and 13 gives 1
            // PM, with index 0 meaning AM and 1 meaning PM.
            if (hour >= 12)
            {
                if (hour > 12) hour -= 12;
                AmPmComboBox.SelectedIndex = 1;
            }
            else
            {
                if (hour == 0) hour = 12;
                AmPmComboBox.SelectedIndex = 0;
            }

            HourComboBox.SelectedItem = hour.ToString("00");
        }
        else
        {
            HourComboBox.SelectedItem = dateTime.Hour.ToString("00");
        }

        MinuteComboBox.SelectedItem = dateTime.Minute.ToString("00");
    }

    #region Initialization
    private static bool Is12HourFormat()
    {
        // A lowercase "h" in the short time pattern marks a 12-hour clock, as in "h:mm tt", while
        // "HH:mm" is 24-hour.
        return CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains("h");
    }

    private void InitializeTimeComboBoxes()
    {
        // Cleared first because this runs on every load.
        HourComboBox.Items.Clear();
        MinuteComboBox.Items.Clear();

        if (Is12HourFormat())
        {
            for (var i = 1; i <= 12; i++)
                HourComboBox.Items.Add(i.ToString("00"));
        }
        else
        {
            for (var i = 0; i < 24; i++)
                HourComboBox.Items.Add(i.ToString("00"));
        }

        for (var i = 0; i < 60; i++)
            MinuteComboBox.Items.Add(i.ToString("00"));
    }

    private void UpdateRadioButtonState(bool isAutomatic, string ntpServer = null)
    {
        // Calls arriving before the page has loaded are ignored.
        if (!IsLoaded) return;

        _isTimeModeAutomatic = isAutomatic;

        AutomaticTimeRadioButton.IsChecked = isAutomatic;
        ManualTimeRadioButton.IsChecked = !isAutomatic;

        NtpServerTextBox.IsEnabled = isAutomatic;
        // A null argument falls back to the last server kept, so switching to manual and back
        // restores the entered value.
        NtpServerTextBox.Text = ntpServer ?? _ntpServerLocal;

        DatePicker.IsEnabled = !isAutomatic;
        DateBorder.IsEnabled = !isAutomatic;
        TimePicker.IsEnabled = !isAutomatic;

        // A time mode that differs from its initial value marks the content as changed. Changes
        // made earlier are kept when switching modes back and forth.
        _isContentChangedLocal |= isAutomatic != _initialTimeMode;
        // Validity depends on the mode, because an empty server is accepted only in manual mode,
        // so it is rechecked after every mode switch.
        ValidateNtpInput(NtpServerTextBox);
    }

    private bool IsTimeSynchronizedAutomatically()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\W32Time\Parameters");
            // Only an exact "NTP" value counts as automatic; a missing key or value gives false.
            return key?.GetValue("Type") as string == "NTP";
        }
        catch (Exception ex)
        {
            UIManager.MessageBox("Error accessing registry: " + ex.Message, translation.Common.Error, MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Error, false, false, false);
        }
        return false;
    }

    private string GetNtpServer()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\W32Time\Parameters");
            if (key != null)
            {
                var ntpServer = key.GetValue("NtpServer") as string;
                // The registry value can list several servers separated by commas; only the first
                // is shown, so "a,b" yields "a".
                if (!string.IsNullOrWhiteSpace(ntpServer)) return ntpServer?.Split(',')[0];
            }
        }
        catch (Exception ex)
        {
            UIManager.MessageBox("Error accessing registry: " + ex.Message, translation.Common.Error, MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Error, false, false, false);
        }
        // Fallback used when the value is missing or blank, or when reading fails.
        return "ntp.timeserver.example";
    }

    private void ValidateNtpInput(object sender)
    {
        var input = NtpServerTextBox.Text.Trim();
        // Example: with an empty box, manual mode is valid, but switching to automatic makes it
        // invalid and marks the border.
        var isValid = DomainRegex.IsMatch(input) || IpAddressRegex.IsMatch(input) || (!_isTimeModeAutomatic && string.IsNullOrWhiteSpace(input));

        AreInputsValid = isValid;

        if (sender is System.Windows.Controls.TextBox textBox)
        {
            if (AreInputsValid)
            {
                textBox.ClearValue(System.Windows.Controls.Border.BorderBrushProperty);
            }
            else
            {
                var errorBorderBrush = (Brush)FindResource("Telvonex.Brushes.Validation.Error");
                textBox.BorderBrush = errorBorderBrush;
            }
        }
    }
    #endregion

    #region Changed Event Handler Methods
    private void TimePicker_ValueChanged(object sender, RoutedEventArgs e)
    {
        // Only set the flag if the content has actually changed and the page has been initialized
        if (_isInitialized)
        {
            // Mark as changed
            _isContentChangedLocal = true;
        }
    }

    private void AutomaticTimeRadioButton_Checked(object sender, RoutedEventArgs e)
    {
        UpdateRadioButtonState(true, _ntpServerLocal);
    }

    private void ManualTimeRadioButton_Checked(object sender, RoutedEventArgs e)
    {
        UpdateRadioButtonState(false);
    }

    private void NtpServerTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Only edits made after loading while the box is enabled update the kept server and the
        // flag.
        if (_isInitialized && NtpServerTextBox.IsEnabled)
        {
            _ntpServerLocal = NtpServerTextBox.Text;
            // Plain assignment replaces the flag, so typing back the initial server clears it even
            // after earlier time or mode edits.
            _isContentChangedLocal = (NtpServerTextBox.Text != _initialNtpValue);
        }

        // Runs even during loading, so the border reflects the loaded value.
        ValidateNtpInput(sender);
    }
    #endregion

    private void TimePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitialized)
        {   
        _isContentChangedLocal = true;
        StartOrRestartStopwatch();
        }
    }
    
    /// <summary>
    /// Starts the wizard's timer if it is stopped, otherwise restarts it; called on each time
    /// selection change made after loading.
    /// </summary>
    private void StartOrRestartStopwatch()
    {
        if (!_wizardData.DateTime.Timer.IsRunning)
        {
            _wizardData.DateTime.Timer.Start();
        } 
        else
        {
            _wizardData.DateTime.Timer.Restart();
        }
    }

    public void CommitData()
    {
        // Set variables
        _wizardData.DateTime.TimeMode = AutomaticTimeRadioButton.IsChecked == true ? TimeSettingMode.Automatic : TimeSettingMode.Manual;
        // This flag decides on the next Loaded whether the page reloads from the system or from
        // these values.
        _wizardData.DateTime.IsContentChanged = _isContentChangedLocal;
        _wizardData.DateTime.NtpServer = NtpServerTextBox.Text;
        // The Id is what LoadDataFromWizardData later passes to FindSystemTimeZoneById.
        _wizardData.DateTime.TimeZone = ((TimeZoneInfo)TimeZoneComboBox.SelectedItem).Id;

        // No chosen date falls back to today; seconds are always set to zero below.
        var selectedDate = DatePicker.SelectedDate ?? DateTime.Today;
        var hour = int.Parse(HourComboBox.SelectedItem.ToString());
        var minute = int.Parse(MinuteComboBox.SelectedItem.ToString());

        // Convert to 24-hour format if 12h and PM is selected
        if (AmPmComboBox.SelectedIndex == 1 && hour != 12) hour += 12;
        else if (AmPmComboBox.SelectedIndex == 0 && hour == 12) hour = 0;

        _wizardData.DateTime.ManualDateTime = new DateTime(
            selectedDate.Year, selectedDate.Month, selectedDate.Day, hour, minute, 0);
    }
}
