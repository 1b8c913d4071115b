/*
 * Backs a wizard page where the user picks a time zone and either an NTP server or a manual date
 * and time, then applies those choices to Windows. Event handlers copy each pick into static
 * properties and into Settings.Default, so the values outlive the page and Page_Loaded restores
 * them on the next visit. The static methods ChangeTimeZone, ChangeTime, ChangeDate, SetNtp and
 * SetManualTime read only those static properties, so the matching selection handlers must have
 * run first. Each of them launches cmd.exe, and SetNtp and SetManualTime also write under
 * HKEY_LOCAL_MACHINE.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using ZalroRia.Properties;

namespace ZalroRia
{
    /// <summary>
    /// Interaction logic for DatePage.xaml
    /// </summary>
    public partial class DatePage : Page
    {
        /// <summary>
        /// Localized strings, read once per page instance to fill the labels in the constructor.
        /// </summary>
        private readonly Rootobject translation = App.Translation;
        public DatePage()
        {
            InitializeComponent();

            //translation settings
            dateTitle.Text = translation.startWizard.dateAndTime;
            timeZoneLabel.Content = translation.startWizard.timeZone;
            ntpLabel.Content = translation.startWizard.ntpServer;
            ntpTooltip.Text = translation.startWizard.ntpInfo;
            automaticTime.Content = translation.startWizard.automatic;
            manualTime.Content = translation.startWizard.manual;
            dateText.Text = translation.startWizard.date;
            timeText.Text = translation.startWizard.time;

            // Preselects the machine's current zone; Page_Loaded may replace it with a saved
            // index.
            TimeZoneInfo currentzone = TimeZoneInfo.Local;
            timezoneBox.SelectedItem = currentzone;

            // Automatic is the default at construction; Page_Loaded then applies the saved manual
            // choice.
            automaticRadioButton.IsChecked = true;
            // picks the first time the wizard is opened
            if (changed == false)
            {
                // changed is static, so the date resets to today only until
                // DatePicker_SelectedDateChanged has run once in this process; after that
                // Page_Loaded restores the saved date instead.
                DatePicker.Text = DateTime.Today.ToString();
            }

        }

        //sets the timezone
        private void TimezoneBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        // The index is saved rather than the zone, so restoring it relies on the system zone list
        // keeping the same order; Page_Loaded treats 0 as nothing saved.
        Settings.Default.TimeZone = timezoneBox.SelectedIndex;
        // ChangeTimeZone casts this object back to TimeZoneInfo.
        TimeZonePicked = timezoneBox.SelectedItem;
        }

        /// <summary>
        /// Picks shared with the static apply methods; each stays null until its handler has fired.
        /// </summary>
        public static object TimeZonePicked { get; set; }

        public static object HourPicked { get; set; }

        public static object MinutePicked { get; set; }

        /// <summary>
        /// DatePicked holds the DatePicker's displayed text, while SetDate holds the parsed value.
        /// </summary>
        public static object DatePicked { get; set; }

        public static DateTime SetDate { get; set; }

        public static string NtpPicked { get; set; }

        public static bool ManuallyPicked { get; set; }

        /// <summary>
        /// Set by the radio Click handlers; AutomaticRadioButton_Checked changes no controls unless
        /// it is true.
        /// </summary>
        public static bool manualIsSet = false;

        /// <summary>
        /// True while manual is checked, false once automatic is checked or manual is unchecked.
        /// </summary>
        public static bool StopTimeProcess { get; set; }

        public static bool AutomaticPicked { get; set; }

        public static bool NtpDissabled { get; set; }
        public static bool NtpEnabled { get; set; }

        /// <summary>
        /// Static, so it survives new page instances; it becomes true on the first date pick and
        /// then stays true.
        /// </summary>
        public static bool changed = false;

        /// <summary>
        /// Set in Page_Loaded from the culture's short time pattern, and decides which hour list is
        /// built.
        /// </summary>
        public bool twentyFourHourtime;

        /// <summary>
        /// Keeps its last suffix across calls, because ChangeTime sets it only when the hour
        /// carries "am" or "pm".
        /// </summary>
        public static string AmPm { get; set; }


        //on page load
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Patterns using the 24-hour "H" specifier count as 24-hour; other patterns get the
            // am/pm hour list.
            string ShortTimePatern = DateTimeFormatInfo.CurrentInfo.ShortTimePattern.ToString();

            if(ShortTimePatern.Contains("H"))
            {
                twentyFourHourtime = true;
            }
            else
            {
                twentyFourHourtime = false;
            }

            // Pickers start disabled; the manual radio handlers turn them back on.
            hourComboBox.IsEnabled = false;
            minuteComboBox.IsEnabled = false;
            DatePicker.IsEnabled = false;

            if (automaticRadioButton.IsChecked == true)
            {
                Settings.Default.automaticRadio = automaticRadioButton.IsChecked.Value;
            }
            // Called directly with a null sender; the handler ignores its arguments and changes
            // controls only when manualIsSet is true.
            AutomaticRadioButton_Checked(null, new RoutedEventArgs());
            manuallyRadioButton.IsChecked = Settings.Default.manualRadio;

            // An empty saved name falls back to time.windows.com; NtpPicked itself is filled only
            // by NtpTextbox_TextChanged.
            NtpTextbox.Text = Settings.Default.ntpName.Length > 0 ? Settings.Default.ntpName : "time.windows.com";

            try
            {
                TimeZoneInfo currentzone = TimeZoneInfo.Local;
                // A saved index of 0 counts as no saved choice, so the local zone is selected and
                // the saved hour, minute and date are not restored.
                if (Settings.Default.TimeZone == 0)
                {
                    timezoneBox.SelectedItem = currentzone;
                    Console.WriteLine(currentzone);
                }
                else
                {
                    timezoneBox.SelectedIndex = Settings.Default.TimeZone;
                    if (changed == true)
                    {
                        // The saved date is restored only once a date has been picked in this
                        // process.
                        DatePicker.SelectedDate = Settings.Default.Date;
                    }
                }

                //time hour
                if (twentyFourHourtime == true)
                {
                    // 24-hour mode lists "00" to "23".
                    for (int i = 0; i < 24; i++)
                    {
                        hourComboBox.Items.Add(i.ToString("00"));
                    }
                }
                else
                {
                    // The custom format prints two digits and keeps the letters literally, so 0
                    // gives "00 am" and 12 gives "12 am"; the two loops add 13 entries each, 26 in
                    // all.
                    for (int i = 0; i < 13; i++)
                    {
                        hourComboBox.Items.Add(i.ToString("00 am"));
                    }
                    for (int i = 0; i < 13; i++)
                    {
                        hourComboBox.Items.Add(i.ToString("00 pm"));
                    }
                }
                // Both branches fill the minutes with "00" to "59".
                if(twentyFourHourtime == false)
                {
                    for (int i = 0; i < 60; i++)
                    {
                        minuteComboBox.Items.Add(i.ToString("00"));
                    }
                    Console.WriteLine("am");
                }
                else
                {
                    for (int i = 0; i < 60; i++)
                    {
                        minuteComboBox.Items.Add(i.ToString("00"));
                    }
                }
                if (Settings.Default.TimeZone != 0)
                {
                    // Settings hold the item text, for example "07 pm", which matches a list entry
                    // only if the hour format is the same as when it was saved.
                    hourComboBox.SelectedItem = Settings.Default.Hour;
                    minuteComboBox.SelectedItem = Settings.Default.Minute;
                }
            }
            catch
            {
                // Any exception skips the rest of this try block and is only written to the
                // console.
                Console.WriteLine("null");
            }

            //timezone
            //gets a list of all time zones
            var System = TimeZoneInfo.GetSystemTimeZones();
            //sets binding
            this.DataContext = System;
        }


        private void FilteredComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Stores the item text; ChangeTime later strips any am/pm suffix from it.
            HourPicked = hourComboBox.SelectedItem;
            Settings.Default.Hour = hourComboBox.SelectedItem.ToString();
            Console.WriteLine(hourComboBox.SelectedItem.ToString());
        }

        /// <summary>
        /// Needs HourPicked and MinutePicked to be set; a null HourPicked throws inside the try and
        /// is only logged. Example: "07 pm" and "30" become HourPicked "07", AmPm " pm" and the
        /// arguments /C time 07:30 pm.
        /// </summary>
        public static void ChangeTime()
        {
            try
            {
                if(HourPicked.ToString().Contains("am"))
                {
                    // Trim removes the space left between the digits and the suffix.
                    HourPicked = HourPicked.ToString().Replace("am", "").Trim();
                    AmPm = " am";
                }
                if (HourPicked.ToString().Contains("pm"))
                {
                    HourPicked = HourPicked.ToString().Replace("pm", "").Trim();
                    AmPm = " pm";
                }

                Process TimeSet = new Process();
                ProcessStartInfo TimeSetInfo = new ProcessStartInfo();
                TimeSetInfo.WindowStyle = ProcessWindowStyle.Hidden;
                TimeSetInfo.FileName = "cmd.exe";
                
                TimeSetInfo.Arguments = @"/C time " + HourPicked + ":" + MinutePicked + AmPm;
                TimeSet.StartInfo = TimeSetInfo;
                // The process is not waited on, so the time change may finish after this method
                // returns.
                TimeSet.Start();
            }
            catch
            {
                Console.WriteLine("Could not change time");
            }

        }
        
        public static void ChangeDate()
        {
            try
            {
                // A null DatePicked becomes a null string, which TryParse rejects, so cmd is not
                // started; the parsed value is discarded and the raw displayed text is what
                // reaches the date command.
                if (!DateTime.TryParse(DatePicked?.ToString(), out _))
                {
                    Console.WriteLine("Could not change date");
                    return;
                }

                Process DateSet = new Process();
                ProcessStartInfo DateSetInfo = new ProcessStartInfo()
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = "cmd.exe",
                    Arguments = @"/C date " + DatePicked
                };
                DateSet.StartInfo = DateSetInfo;
                DateSet.Start();
            }
            catch
            {
                Console.WriteLine("Could not change date");
            }

        }

        private static bool IsValidNtpServer(string server)
        {
            // Allows only letters, digits, dots, hyphens and colons: "time.windows.com" passes,
            // while "a b" (space) and an empty or null name fail.
            return !string.IsNullOrEmpty(server) && Regex.IsMatch(server, @"^[A-Za-z0-9.\-:]+$");
        }

        /// <summary>
        /// Feeds commands to one cmd.exe through its redirected standard input: set w32time to
        /// start automatically, then, for a valid name, restart the service, set the peer list,
        /// restart again and resync. Registry writes run in this process right away, while the
        /// queued lines run as cmd reads them; nothing here waits for cmd to finish.
        /// </summary>
        public static void SetNtp()
        {
            try
            {
            Process ntpSet = new Process();
            ProcessStartInfo ntpSetinfo = new ProcessStartInfo()
            {
               FileName = "cmd.exe",
               RedirectStandardInput = true,
               UseShellExecute = false,
               CreateNoWindow = true
            };
            ntpSet.StartInfo = ntpSetinfo;

            ntpSet.Start();

            using (System.IO.StreamWriter sw = ntpSet.StandardInput)
            {

                if (sw.BaseStream.CanWrite)
                {

                    // Written before validation, so it is sent even when the server name is
                    // rejected.
                    sw.WriteLine("sc config w32time start= auto");

                    if (!IsValidNtpServer(NtpPicked))
                    {
                        Console.WriteLine("NTP empty");
                        // Returning inside the using disposes the writer, which closes cmd's input
                        // after the one queued command.
                        return;
                    }

                    RegistryKey rk = Registry.LocalMachine;
                        string subKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\DateTime\Servers";
                    RegistryKey key = rk.CreateSubKey(subKey);

                    key.SetValue("0", NtpPicked);
                    // The empty name targets the key's default value, set here to "0", the same
                    // name as the entry written above.
                    key.SetValue("", "0");
                    
                    key.Close();
                    
                    sw.WriteLine("net stop w32time");
                    sw.WriteLine("net start w32time");
                    sw.WriteLine("w32tm /config /manualpeerlist:" + NtpPicked + ",0x9 /syncfromflags:manual /update");
                        
                        sw.WriteLine("net stop w32time");
                        sw.WriteLine("net start w32time");
                        sw.WriteLine("w32tm /config /update");
                        sw.WriteLine("w32tm /resync /rediscover");

                        string parametersKey = @"SYSTEM\CurrentControlSet\Services\W32Time\Parameters";
                        RegistryKey key2 = rk.CreateSubKey(parametersKey);

                        // Pairs with the peer list above; SetManualTime writes NoSync to this same
                        // value.
                        key2.SetValue("Type", "NTP");

                        key2.Close();

                    }

                }
            }
            catch
            {
                // A failed process start or registry write lands here with the same message as an
                // invalid name.
                Console.WriteLine("NTP empty");
            }
        }

        private void MinuteComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            MinutePicked = minuteComboBox.SelectedItem;
            Settings.Default.Minute = minuteComboBox.SelectedItem.ToString();
        }

        private void AutomaticRadioButton_Click(object sender, RoutedEventArgs e)
        {
            // The Click handlers clear the other radio button by hand and set the enabled state,
            // while color changes live in the Checked handlers.
            AutomaticPicked = automaticRadioButton.IsChecked == true;
            manuallyRadioButton.IsChecked = false;
            hourComboBox.IsEnabled = false;
            minuteComboBox.IsEnabled = false;
            DatePicker.IsEnabled = false;
            NtpTextbox.IsEnabled = true;
            dateBorder.IsEnabled = false;
            // The chained assignment sets both NtpTextbox.IsEnabled and NtpEnabled to true.
            NtpEnabled = NtpTextbox.IsEnabled = true;
            manualIsSet = false;
        }
        

        private void ManuallyRadioButton_Click(object sender, RoutedEventArgs e)
        {
            ManuallyPicked = manuallyRadioButton.IsChecked == true;
            automaticRadioButton.IsChecked = false;
            hourComboBox.IsEnabled = true;
            minuteComboBox.IsEnabled = true;
            DatePicker.IsEnabled = true;
            NtpTextbox.IsEnabled = false;
            dateBorder.IsEnabled = true;
            NtpDissabled = NtpTextbox.IsEnabled = false;
            // Lets AutomaticRadioButton_Checked undo this state later.
            manualIsSet = true;
        }

        private void AutomaticRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            AutomaticPicked = automaticRadioButton.IsChecked == true;
            StopTimeProcess = false;
            // Without a prior manual Click, this handler only records AutomaticPicked and clears
            // StopTimeProcess.
            if (manualIsSet == true)
            {
                try
                {
                hourComboBox.IsEnabled = false;
                minuteComboBox.IsEnabled = false;
                DatePicker.IsEnabled = false;
                dateBorder.IsEnabled = false;
                // When ThemeCombobox is true the grayed labels use DarkGray with a white NTP
                // label, otherwise LightGray with a black one.
                if (MainWizardWindow.ThemeCombobox == true)
                {
                    dateText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.DarkGray);
                    timeText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.DarkGray);
                    ntpLabel.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                }
                else
                {
                    dateText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGray);
                    timeText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGray);
                    ntpLabel.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
                }
                if (automaticRadioButton.IsChecked == true)
                {
                    Settings.Default.automaticRadio = automaticRadioButton.IsChecked.Value;
                }
                }
                catch(Exception)
                {
                }
            }
        }
        /// <summary>
        /// Stops w32time and waits for cmd to exit before setting the service Type to NoSync;
        /// unlike the other static methods, nothing here catches exceptions.
        /// </summary>
        public static void SetManualTime()
        {
            Process ntpSet = new Process();
            ProcessStartInfo ntpSetinfo = new ProcessStartInfo()
            {
                FileName = "cmd.exe",
                Arguments = @"/C net stop w32time",
                RedirectStandardInput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            ntpSet.StartInfo = ntpSetinfo;

            ntpSet.Start();
            ntpSet.WaitForExit();

            RegistryKey rk = Registry.LocalMachine;
            string subKey = @"SYSTEM\CurrentControlSet\Services\W32Time\Parameters";
            RegistryKey key2 = rk.CreateSubKey(subKey);

            key2.SetValue("Type", "NoSync");

            key2.Close();

        }

        public static void ChangeTimeZone()
        {

            // A null TimeZonePicked casts to null and then fails at BubbaTest.Id inside the try,
            // which only logs it.
            TimeZoneInfo BubbaTest = (TimeZoneInfo)TimeZonePicked;

            try
            {
                Process TimeZoneSet = new Process();
                ProcessStartInfo TimeZoneSetInfo = new ProcessStartInfo()
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = "cmd.exe",
                Arguments = @"/C tzutil /s " + "\"" + BubbaTest.Id + "" + "\""
            };
                TimeZoneSet.StartInfo = TimeZoneSetInfo;
                TimeZoneSet.Start();
                // Waits so the zone change has finished when the method returns.
                TimeZoneSet.WaitForExit();
            } 
            catch (Exception)
            {
                Console.WriteLine("TimeZone is null");
            }
        }

        private void ManuallyRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            StopTimeProcess = true;
            ManuallyPicked = manuallyRadioButton.IsChecked == true;
            hourComboBox.IsEnabled = true;
            minuteComboBox.IsEnabled = true;
            DatePicker.IsEnabled = true;
            NtpTextbox.IsEnabled = false;
            dateBorder.IsEnabled = true;
            // Mirrors AutomaticRadioButton_Checked: the date and time labels become White or Black
            // depending on ThemeCombobox, and the NTP label is grayed.
            if (MainWizardWindow.ThemeCombobox == true)
            {
                dateText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                timeText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                ntpLabel.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.DarkGray);
            }
            else
            {
                dateText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
                timeText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
                ntpLabel.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGray);
            }
            if (manuallyRadioButton.IsChecked == true)
            {
                Console.WriteLine("manually is checked");
                Settings.Default.manualRadio = manuallyRadioButton.IsChecked.Value;
            }
        }

        private void NtpTextbox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Runs on each edit; the name is checked only later, in SetNtp.
            NtpPicked = NtpTextbox.Text;
           Settings.Default.ntpName = NtpTextbox.Text;
        }

        private void DatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the date returns early and leaves SetDate, DatePicked and the saved date
            // unchanged.
            if (DatePicker.SelectedDate == null) return;
            SetDate = (DateTime)DatePicker.SelectedDate;
            // This is the culture-formatted display text, which ChangeDate passes unchanged to the
            // date command.
            DatePicked = DatePicker.Text;
            Settings.Default.Date = SetDate;
            Console.WriteLine(DatePicked);
            changed = true;
        }

        private void AutomaticRadioButton_Unchecked(object sender, RoutedEventArgs e)
        {
            // IsChecked is false at this point, so this saves false.
            Settings.Default.automaticRadio = automaticRadioButton.IsChecked.Value;
        }
        private void ManuallyRadioButton_Unchecked(object sender, RoutedEventArgs e)
        {
            // Clears StopTimeProcess, as the automatic Checked handler does.
            StopTimeProcess = false;
            Settings.Default.manualRadio = manuallyRadioButton.IsChecked.Value;
        }
    }
}
