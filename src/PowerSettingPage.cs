/*
 * Builds the power-saving step of a start wizard: the constructor fills its texts from a
 * per-language JSON file, and two checkboxes record whether computer sleep and display sleep
 * should be turned off. The checkbox handlers copy each choice into application settings and into
 * static flags. Page_Loaded restores the boxes from those settings. The static SleepMode and
 * ScreenSleep methods read the flags and, when set, run powercfg to set the matching timeouts to
 * zero, so they act on whatever the checkboxes last recorded.
 */
using ZalroRia.Properties;
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Web.Script.Serialization;

namespace ZalroRia
{
    /// <summary>
    /// Interaction logic for PowerSettingPage.xaml
    /// </summary>
    public partial class PowerSettingPage : Page
    {
        /// <summary>
        /// Static, so it is shared by every instance and readable by SleepMode without a page; it
        /// stays false until the sleep checkbox handler runs.
        /// </summary>
        public static bool SleepValue { get; set; }
        /// <summary>
        /// Same role as SleepValue for the display timeout, read by ScreenSleep.
        /// </summary>
        public static bool ScreenValue { get; set; }
        CultureInfo ci = CultureInfo.InstalledUICulture;

        public PowerSettingPage()
        {
            InitializeComponent();

            CultureInfo localCulture = CultureInfo.CurrentCulture;
            try
            {
                // The file name comes from the current culture's two-letter code, so a German
                // culture reads Language\de.json under App.projectPath; a missing file, bad JSON,
                // a null startWizard or any other exception in this block sends control to the
                // English fallback.
                using (StreamReader r = new StreamReader(App.projectPath + @"Language\" + localCulture.TwoLetterISOLanguageName + ".json"))
                {
                    string json = r.ReadToEnd();
                    var jss = new JavaScriptSerializer();
                    Rootobject jsonObj = jss.Deserialize<Rootobject>(json);

                    powerSettingHeader.Text = jsonObj.startWizard.powerSavings;
                    powerSavingInfo1.Text = jsonObj.startWizard.powerSavingInfo1;
                    powerSavingInfoCheck.Text = jsonObj.startWizard.powerSavingInfoCheck;
                    powerSavingInfo2.Text = jsonObj.startWizard.powerSavingInfo2;
                    powerSavingInfoMenu.Text = jsonObj.startWizard.powerSavingInfoMenu;
                    powerSavingInfo3.Text = jsonObj.startWizard.powerSavingInfo3;
                    computerSleep.Content = jsonObj.startWizard.computerSleep;
                    displaySleep.Content = jsonObj.startWizard.displaySleep;
                }
            }
            catch (Exception)
            {
                // Same mapping as above, read from en.json; an exception here is not caught and
                // leaves the constructor, so the page cannot be created without a readable English
                // file.
                using (StreamReader r = new StreamReader(App.projectPath + @"Language\\" + "en.json"))
                {
                    string json = r.ReadToEnd();
                    var jss = new JavaScriptSerializer();
                    Rootobject jsonObj = jss.Deserialize<Rootobject>(json);

                    powerSettingHeader.Text = jsonObj.startWizard.powerSavings;
                    powerSavingInfo1.Text = jsonObj.startWizard.powerSavingInfo1;
                    powerSavingInfoCheck.Text = jsonObj.startWizard.powerSavingInfoCheck;
                    powerSavingInfo2.Text = jsonObj.startWizard.powerSavingInfo2;
                    powerSavingInfoMenu.Text = jsonObj.startWizard.powerSavingInfoMenu;
                    powerSavingInfo3.Text = jsonObj.startWizard.powerSavingInfo3;
                    computerSleep.Content = jsonObj.startWizard.computerSleep;
                    displaySleep.Content = jsonObj.startWizard.displaySleep;
                }
            }
        }

        public static void SleepMode()
        {
            if(SleepValue == true)
            {
                try
                {
                    Process proc = new Process();

                    // cmd /C runs both powercfg commands joined by &, setting the standby timeout
                    // to 0 (never) for mains power (ac) and battery (dc) in a hidden window.
                    var startInfo = new ProcessStartInfo
                    {
                        WindowStyle = ProcessWindowStyle.Hidden,
                        FileName = "cmd.exe",
                        Arguments = "/C Powercfg /Change standby-timeout-ac 0&Powercfg /Change standby-timeout-dc 0"
                    };

                    proc.StartInfo = startInfo;
                    // Start does not wait for cmd to finish, so the message below reports only
                    // that the command was launched, not that powercfg succeeded; the catch covers
                    // only a failure to start cmd.
                    proc.Start();
                    Console.WriteLine("Sleep mode disabled");

                }
                catch
                {
                    Console.WriteLine("Could not change sleep mode settings");
                }
            }
            else
            {
                // With the flag false this branch only logs and changes no timeout.
                Console.WriteLine("Sleep mode enabled");
            }
        }

        /// <summary>
        /// Mirrors SleepMode but sets the monitor timeouts to 0 for ac and dc, guarded by
        /// ScreenValue.
        /// </summary>
        public static void ScreenSleep()
        {
            if (ScreenValue == true)
            {
                try
                {
                    Process proc = new Process();

                    var startInfo = new ProcessStartInfo
                    {
                        WindowStyle = ProcessWindowStyle.Hidden,
                        FileName = "cmd.exe",
                        Arguments = "/C  Powercfg /Change monitor-timeout-ac 0& Powercfg /Change monitor-timeout-dc 0"
                    };

                    proc.StartInfo = startInfo;
                    proc.Start();
                    Console.WriteLine("Screen sleep mode disabled");

                }
                catch
                {
                    Console.WriteLine("Could not change Screen sleep mode settings");
                }
            }
            else
            {
                Console.WriteLine("Screen sleep mode enabled");
            }
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs each time the page loads, so returning to the page shows the choices stored in
            // the in-memory settings.
            sleepModeCheckBox.IsChecked = ZalroRia.Properties.Settings.Default.Sleep;
            screenSleepCheckBox.IsChecked = ZalroRia.Properties.Settings.Default.Screen;
        }

        private void SleepModeCheckBox_CheckChanged(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool and the cast throws if the box is ever indeterminate,
            // so these boxes must stay two-state; both the setting and the static flag are updated
            // so SleepMode sees the choice without reading settings.
            ZalroRia.Properties.Settings.Default.Sleep = (bool)sleepModeCheckBox.IsChecked;
            SleepValue = (bool)sleepModeCheckBox.IsChecked;
        }
        private void ScreenSleepCheckBox_CheckChanged(object sender, RoutedEventArgs e)
        {
            // Same pattern for the display choice, feeding ScreenSleep.
            ZalroRia.Properties.Settings.Default.Screen = (bool)screenSleepCheckBox.IsChecked;
            ScreenValue = (bool)screenSleepCheckBox.IsChecked;
        }

    }
}
