/*
 * Drives the setup wizard's Next, Back and skip buttons. Each click reads the page currently shown
 * in the wizard window's frame, sets the frame's Source to the neighbouring page, and starts
 * storyboards on MainWizardWindow. Static flags on MainWizardWindow (twoNics, noPowerSetting,
 * noNicSupport) decide which pages are in the sequence. The final Next applies what the earlier
 * pages collected, by calling their static methods: time zone, date and time or NTP, theme, sleep
 * settings, network, wizard flag and computer name. Static fields expose the navigation panel, the
 * Next button and some page instances.
 */
using ZalroRia.Properties;
using ZalroRia.Utils;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ZalroRia
{
    /// <summary>
    /// Interaction logic for Navigation.xaml
    /// </summary>
    public partial class Navigation
    {

        public static MainAppWindow mainAppWindow;
        private readonly Rootobject translation = App.Translation;
        /// <summary>
        /// Looked up once when the control is built. If no MainWizardWindow is open then, this
        /// stays null and Next and Back do nothing.
        /// </summary>
        private readonly MainWizardWindow mainWizardWindow = Application.Current.Windows.OfType<MainWizardWindow>().FirstOrDefault();

        public static PowerSettingPage powerSettingPage;
        public static DatePage datePage;
        public static Navigation navigation;
        public static NetworkPage networkPage;

        /// <summary>
        /// Assigned from this control's Next button when Next is clicked on DatePage.
        /// </summary>
        public static Button GetNext { get; set; }
        /// <summary>
        /// Assigned in each constructor, so it refers to the most recently created Navigation.
        /// </summary>
        public static StackPanel NavigationPanel { get; set; }

        /// <summary>
        /// Navigation.xaml innehåller en lista med knappar för att kunna navigera fram och tillbaka
        /// i Wizard fönstret. Det finns några events som sköter navigeringen.
        /// </summary>
        public Navigation()
        {
            InitializeComponent();
            cancel.Content = this.translation.startWizard.skipWizard;
            back.Content = this.translation.startWizard.back;
            next.Content = this.translation.startWizard.next;
            Navigation.NavigationPanel = navigationStackpanel;
        }

        /// <summary>
        /// Routes by comparing the current page's ToString result with full type names. Without two
        /// NICs, the order is GetStartedPage, then PowerSettingPage (skipped when noPowerSetting),
        /// then DatePage, then NetworkPage or NetworkInfo, where Next finishes. With two NICs, the
        /// order is GetStartedPage, then DatePage, then NetworkPage, then NetworkPage2, where Next
        /// finishes.
        /// </summary>
        private void Next_Click(object sender, RoutedEventArgs e)
        {
            if (this.mainWizardWindow != null)
            {
                var page = this.mainWizardWindow.mainWizardFrame.Content as Page;
                if (page.ToString() == "ZalroRia.GetStartedPage")
                {
                    
                    // Saving happens before validation. Anything already written to Settings is
                    // persisted even when an error branch below keeps the wizard on this page.
                    Settings.Default.Save();

                    // All three GetStartedPage flags must be clear to move on. Otherwise only the
                    // first set flag, checked in the order error, numbers only, empty, gets its
                    // message shown.
                    if ((!GetStartedPage.isError) && (!GetStartedPage.onlyNumbers) && (!GetStartedPage.isEmpty))
                    {
                        // twoNics is tested before noPowerSetting. Both branches skip
                        // PowerSettingPage, but they start different progress storyboards.
                        if (MainWizardWindow.twoNics)
                        {                            
                            this.mainWizardWindow.storyBoardStep1.Begin();
                            this.mainWizardWindow.mainWizardFrame.Source = new Uri("DatePage.xaml", UriKind.Relative);
                        }
                        else if (MainWizardWindow.noPowerSetting)
                        {
                            this.mainWizardWindow.storyBoardNextStep1Bar3.Begin();
                            this.mainWizardWindow.mainWizardFrame.Source = new Uri("DatePage.xaml", UriKind.Relative);
                        }
                        else
                        {
                            this.mainWizardWindow.storyBoardStep1.Begin();
                            this.mainWizardWindow.mainWizardFrame.Source = new Uri("PowerSettingPage.xaml", UriKind.Relative);
                            Console.WriteLine("NoError");
                        }
                    }
                    else if (GetStartedPage.isError)
                    {
                        Console.WriteLine("iserror");
                        GetStartedPage.ErrorMessages();
                    }
                    else if (GetStartedPage.onlyNumbers)
                    {
                        GetStartedPage.NumberError();
                        Console.WriteLine("NumberError");
                    }
                    else if (GetStartedPage.isEmpty)
                    {
                        GetStartedPage.EmptyError();
                        Console.WriteLine("Emptyerror");
                    }
                }

                else if (page.ToString() == "ZalroRia.PowerSettingPage")
                {
                    this.mainWizardWindow.mainWizardFrame.Source = new Uri("DatePage.xaml", UriKind.Relative);
                    // Keeps a static reference to the PowerSettingPage instance being left.
                    powerSettingPage = page as PowerSettingPage;
                    this.mainWizardWindow.storyBoardStep2.Begin();
                }

                else if (page.ToString() == "ZalroRia.DatePage")
                {                   
                    // The date chosen on DatePage is copied into settings and saved before the
                    // wizard moves on.
                    Settings.Default.Date = DatePage.SetDate;
                    Settings.Default.Save();

                    this.mainWizardWindow.mainWizardFrame.Source = new Uri("NetworkPage.xaml", UriKind.Relative);

                    this.mainWizardWindow.storyBoardNextStep2Bar3.Begin();
                    GetNext = this.next;

                    // Without a second NIC, NetworkPage is the last step, so the Next button is
                    // relabelled to the finish text.
                    if (!MainWizardWindow.twoNics)
                    {
                        this.mainWizardWindow.storyBoardStep3.Begin();
                        this.next.Content = this.translation.startWizard.finish;
                    }
                    else if (MainWizardWindow.twoNics)
                    {
                        this.mainWizardWindow.storyBoardStep2.Begin();
                    }

                    // This later assignment overrides the NetworkPage navigation above. A device
                    // with neither power settings nor NIC support lands on NetworkInfo, although
                    // the storyboards above have already started. Next there acts as on NetworkPage.
                    if (MainWizardWindow.noPowerSetting && MainWizardWindow.noNicSupport)
                    { 
                        this.mainWizardWindow.mainWizardFrame.Source = new Uri("NetworkInfo.xaml", UriKind.Relative);
                    }
                }
                else if (page.ToString() == "ZalroRia.NetworkPage" || page.ToString() == "ZalroRia.NetworkInfo")
                {
                    // With two NICs, NetworkPage only leads on to NetworkPage2, which becomes the
                    // final page and gets the finish label.
                    if (MainWizardWindow.twoNics)
                    {
                        Settings.Default.Save();
                        this.mainWizardWindow.mainWizardFrame.Source = new Uri("NetworkPage2.xaml", UriKind.Relative);
                        this.next.Content = this.translation.startWizard.finish;
                        if (MainWizardWindow.twoNics)
                        {
                            this.mainWizardWindow.storyBoardStep3.Begin();
                        }
                    }
                    else if (!MainWizardWindow.twoNics)
                    {
                        // Next stays disabled after the settings are applied. Back from
                        // NetworkPage or NetworkPage2 re-enables it.
                        next.IsEnabled = false;
                        // Applies the time zone, then the date, then the time. NTP is configured
                        // only when the user did not set the time manually.
                        DatePage.ChangeTimeZone();
                        DatePage.ChangeDate();
                        DatePage.ChangeTime();
                        
                        if (!DatePage.manualIsSet)
                        {
                            DatePage.SetNtp();
                        }

                        // StopTimeProcess is read after the calls above, which run first, and
                        // decides whether the manual time is written as well.
                        if (DatePage.StopTimeProcess)
                        {
                            DatePage.SetManualTime();
                        }

                        // Passes the wizard window's theme combo box index.
                        // SetThemeBasedOnSelection applies a theme only when it matches the
                        // current registry value.
                        SetThemeBasedOnSelection(this.mainWizardWindow.themeCombobox.SelectedIndex);

                        PowerSettingPage.SleepMode();
                        PowerSettingPage.ScreenSleep();

                        // SetNetwork runs on a thread-pool task, but WaitAll blocks the UI thread
                        // until it ends. The wizard flag and computer name are therefore set only
                        // after the network step has finished.
                        var t1 = Task.Factory.StartNew(() =>
                        {
                            NetworkPage.SetNetwork();
                        });
                        Task.WaitAll(t1);
                      
                        CommonUtils.SetWizardFlag();
                        GetStartedPage.SetComputerName();
                    }
                }
                else if (page.ToString() == "ZalroRia.NetworkPage2")
                {
                    if (MainWizardWindow.twoNics)
                    {
                        next.IsEnabled = false;
                        if (DatePage.manualIsSet)
                        {
                            // Each thread is started and joined before the next one starts. Time
                            // zone, time and date are applied strictly in that order, each off the
                            // UI thread while the UI thread waits.
                            var timezoneThread = new Thread(DatePage.ChangeTimeZone);
                            var timeThread = new Thread(DatePage.ChangeTime);
                            var dateThread = new Thread(DatePage.ChangeDate);

                            timezoneThread.Start();
                            timezoneThread.Join();

                            timeThread.Start();
                            timeThread.Join();

                            dateThread.Start();
                            dateThread.Join();
                        }

                        // Without a manual time, only the time zone is changed before NTP is
                        // configured. The date and time calls are skipped on this path.
                        if (!DatePage.manualIsSet)
                        {
                            DatePage.ChangeTimeZone();
                            DatePage.SetNtp();
                        }
                        
                        if (DatePage.StopTimeProcess)
                            DatePage.SetManualTime();

                        SetThemeBasedOnSelection(this.mainWizardWindow.themeCombobox.SelectedIndex);

                        PowerSettingPage.SleepMode();
                        PowerSettingPage.ScreenSleep();
                                           
                        Task t1 = Task.Factory.StartNew(() =>
                        {
                            NetworkPage.SetNetwork();
                        });
                        Task.WaitAll(t1);
                        CommonUtils.SetWizardFlag();
                        GetStartedPage.SetComputerName();
                    }
                }
            }
        }


        /// <summary>
        /// Mirrors Next_Click in reverse. It picks the previous page from the current one and the
        /// same MainWizardWindow flags, and plays the matching back storyboards. Next is made
        /// visible first on every Back click.
        /// </summary>
        private void Back_Click(object sender, RoutedEventArgs e)
        {
            this.next.Visibility = Visibility.Visible;
            if (this.mainWizardWindow != null)
            {
                var page = this.mainWizardWindow.mainWizardFrame.Content as Page;
                if (page.ToString() == "ZalroRia.GetStartedPage")
                {
                    // From the first page, Back replaces the frame's content directly with a new
                    // MainWizardPage. It then restores the welcome labels and theme grid and hides
                    // the navigation bar and the three progress bars.
                    this.mainWizardWindow.mainWizardFrame.Content = new MainWizardPage(this.mainWizardWindow);
                    this.mainWizardWindow.label1.Visibility = Visibility.Visible;
                    this.mainWizardWindow.welcomeLabel.Visibility = Visibility.Visible;
                    this.mainWizardWindow.themeContentGrid.Visibility = Visibility.Visible;
                    WindowHelper.AdjustWelcomeHeader(this.mainWizardWindow.welcomeLabel, this.mainWizardWindow.welcomeLabelStack, this.mainWizardWindow.label1Stack, this.mainWizardWindow.oemModel);
                    navigationStackpanel.Visibility = Visibility.Collapsed;
                    this.mainWizardWindow.telvonexDotWelcome.Visibility = Visibility.Visible;
                    this.mainWizardWindow.ProgressBar.Visibility = Visibility.Collapsed;
                    this.mainWizardWindow.ProgressBar3.Visibility = Visibility.Collapsed;
                    this.mainWizardWindow.ProgressBar5.Visibility = Visibility.Collapsed;
                }
                else if (page.ToString() == "ZalroRia.PowerSettingPage")
                {
                    this.mainWizardWindow.mainWizardFrame.Source = new Uri("GetStartedPage.xaml", UriKind.Relative);
                    powerSettingPage = page as PowerSettingPage;
                    this.mainWizardWindow.storyBoardBackStep1.Begin();
                    if (MainWizardWindow.twoNics)
                    {
                        this.mainWizardWindow.storyBoardBackStep1Bar5.Begin();
                    }
                }
                else if (page.ToString() == "ZalroRia.DatePage")
                {
                    // Matches the forward routing. With two NICs or without power settings,
                    // DatePage was reached straight from GetStartedPage, so Back skips
                    // PowerSettingPage.
                    if (MainWizardWindow.twoNics)
                    {
                        this.mainWizardWindow.storyBoardBackStep1.Begin();
                        this.mainWizardWindow.mainWizardFrame.Source = new Uri("GetStartedPage.xaml", UriKind.Relative);
                    }
                    else if (MainWizardWindow.noPowerSetting)
                    {
                        this.mainWizardWindow.storyBoardBackStep1Bar3.Begin();
                        this.mainWizardWindow.mainWizardFrame.Source = new Uri("GetStartedPage.xaml", UriKind.Relative);
                    }
                    else
                    {
                        this.mainWizardWindow.mainWizardFrame.Source = new Uri("PowerSettingPage.xaml", UriKind.Relative);
                        this.mainWizardWindow.storyBoardBackStep2.Begin();
                    }
                }
                else if (page.ToString() == "ZalroRia.NetworkInfo")
                {
                    // Back leaves NetworkInfo only when both flags hold. Those are the same flags
                    // under which Next on DatePage leads there.
                    if (MainWizardWindow.noPowerSetting && MainWizardWindow.noNicSupport)
                    {
                        this.mainWizardWindow.mainWizardFrame.Source = new Uri("DatePage.xaml", UriKind.Relative);
                        this.mainWizardWindow.storyBoardBackStep2Bar3.Begin();
                        // Restores the Next label in case it had been switched to the finish text.
                        this.next.Content = this.translation.startWizard.next;
                    }
                }
 
                else if (page.ToString() == "ZalroRia.NetworkPage")
                {
                    // Re-enables Next, which the final step on this page disables while applying
                    // settings.
                    this.next.IsEnabled = true;
                    this.mainWizardWindow.mainWizardFrame.Source = new Uri("DatePage.xaml", UriKind.Relative);
                    this.mainWizardWindow.storyBoardBackStep3.Begin();
                    this.mainWizardWindow.storyBoardBackStep2Bar3.Begin();

                    if (MainWizardWindow.twoNics)
                    {
                        this.mainWizardWindow.storyBoardBackStep2.Begin();
                    }

                    this.next.Content = this.translation.startWizard.next;
                }


                else if (page.ToString() == "ZalroRia.NetworkPage2")
                {
                    // Going back from NetworkPage2 returns to NetworkPage and restores the normal
                    // Next label and enabled state.
                    this.next.IsEnabled = true;
                    this.mainWizardWindow.mainWizardFrame.Source = new Uri("NetworkPage.xaml", UriKind.Relative);
                    if (MainWizardWindow.twoNics)
                    {
                        this.mainWizardWindow.storyBoardBackStep3.Begin();
                    }
                        this.next.Content = this.translation.startWizard.next;
                }
            }
        }
        /// <summary>
        /// Only shows the skip dialog on the wizard window. No navigation or settings change
        /// happens here.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.mainWizardWindow.SkipWizardDialog.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The hover colour is applied only while NetworkPage.wrongIP is false.
        /// </summary>
        private void Next_MouseEnter(object sender, MouseEventArgs e)
        {
            if (!NetworkPage.wrongIP)
                {
                next.Background = new SolidColorBrush(Color.FromRgb(240, 180, 0));
            }
        }

        /// <summary>
        /// The base colour is restored only while Next is enabled, so a disabled button keeps
        /// whatever background it has.
        /// </summary>
        private void Next_MouseLeave(object sender, MouseEventArgs e)
        {
            if (next.IsEnabled == true)
            {
                next.Background = new SolidColorBrush(Color.FromRgb(255, 204, 51));
            }
        }

        /// <summary>
        /// Reads AppsUseLightTheme from the current user's personalization key. A theme file is
        /// applied only when that value equals selectedIndex. Otherwise the Windows theme is left
        /// unchanged. Index 0 selects oem.theme and any other index selects GalvoRix.theme. The
        /// cast expects the value to be stored as a DWORD.
        /// </summary>
        public void SetThemeBasedOnSelection(int selectedIndex)
        {
            // A missing key yields null from the null-conditional call, and a value that is not an
            // int also yields null. Null never equals an int, so nothing is applied in those
            // cases.
            if (Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Themes\Personalize")?.GetValue("AppsUseLightTheme") as int? == selectedIndex)
            { 
                var lightOrDarkTheme = selectedIndex == 0 ? @"C:\Users\Default\AppData\Local\Microsoft\Windows\Themes\oem.theme" : @"C:\Windows\Resources\Themes\GalvoRix.theme";
                ApplyThemeInWindows(lightOrDarkTheme);
            }
        }

        /// <summary>
        /// Runs cmd with /c and the quoted theme file path, so the shell opens the file through its
        /// file association. It waits for cmd to exit, then schedules a kill for each running
        /// SystemSettings process.
        /// </summary>
        public void ApplyThemeInWindows(string lightOrDarkTheme)
        {
            Process proc = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    FileName = "cmd.exe",
                    Arguments = "/c \"" + lightOrDarkTheme + "\"",
                    Verb = "runas"
                }
            };

            proc.Start();
            proc.WaitForExit();

            Process[] processes = Process.GetProcessesByName("SystemSettings");

            foreach (Process worker in processes)
            {
                // Each kill runs on its own task after a 10 ms delay and is not awaited, so the
                // method can return before those processes have ended. HasExited is checked first
                // so that processes which already closed are skipped.
                Task.Run(() =>
                {
                    Task.Delay(10).Wait();
                    if (worker != null && !worker.HasExited)
                    {
                        worker.Kill();
                    }
                });
            }
        }
    }
}
