/*
 * Tests the system report service and the support and settings pages. Report tests run the real
 * ServerReportManager with its system sections replaced by one fixed line, and check the zip, name
 * handling and the single-run guard. Page tests drive the settings view model through fakes for
 * its actions, the restart confirmation and the UI dispatcher.
 */
using System.Globalization;
using System.IO.Compression;
using ZalroRia.Configuration;
using ZalroRia.Settings;
using ZalroRia.Support;
using ZalroRia.UI;
using ZalroRia.Utils;
using ZalroRia.Utils.UpdateServices;
using ZalroRia.ViewModels;

namespace ZalroRia.Tests;

public class SystemReportTests
{
    /// <summary>The program's report manager with its system sections replaced by the test.</summary>
    private sealed class TestReportManager : ServerReportManager
    {
        /// <summary>
        /// Only the system sections are replaced, so zip creation and naming still run the
        /// program's code.
        /// </summary>
        protected override void WriteReportContent(StreamWriter writer, CancellationToken cancellationToken)
            => writer.Write("General Information:\nComputer Name: test");
    }

    [Fact]
    public async Task GenerateWritesAZipWithTheSystemInformation()
    {
        using var folder = new TempFolder();
        var manager = new TestReportManager();
        // The generator passes request and token through to GenerateReport, the serial provider
        // returns SN1, and the two time spans are passed as given.
        var service = new SystemReportService((request, token) => manager.GenerateReport(request, cancellationToken: token),
            () => "SN1", TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(1));

        var result = await service.GenerateAsync(new SystemReportRequest { FileName = "report", FolderPath = folder.Path });

        // FileName and FolderPath give the zip path, and with no switch involved no switch logs
        // are included.
        Assert.Equal(Path.Combine(folder.Path, "report.zip"), result.FilePath);
        Assert.False(result.SwitchLogsIncluded);
        using var zip = ZipFile.OpenRead(result.FilePath);
        // The system text is stored in the entry SystemInformation.txt.
        using var reader = new StreamReader(zip.GetEntry("SystemInformation.txt")!.Open());
        Assert.Contains("Computer Name: test", reader.ReadToEnd());

        // The same name again gets a free one instead of overwriting the first report.
        var second = await service.GenerateAsync(new SystemReportRequest { FileName = "report", FolderPath = folder.Path });
        Assert.Equal(Path.Combine(folder.Path, "report (1).zip"), second.FilePath);
    }

    [Fact]
    public async Task ASecondReportIsRefusedWhileOneRuns()
    {
        // The generator blocks on this event, so the first report keeps running until the test
        // releases it.
        var release = new ManualResetEventSlim();
        var service = new SystemReportService((request, token) => { release.Wait(token); return "done.zip"; },
            () => null!, TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(1));

        // Not awaited, so the second call happens while the first is still inside the generator.
        var first = service.GenerateAsync(new SystemReportRequest());
        Assert.True(service.IsRunning);
        // A second report while one runs throws InvalidOperationException instead of waiting.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.GenerateAsync(new SystemReportRequest()));

        release.Set();
        // The path the generator returns comes back unchanged as FilePath.
        Assert.Equal("done.zip", (await first).FilePath);
    }

    [Fact]
    public void DefaultNameCarriesTheNormalizedSerialNumber()
    {
        // The serial is trimmed and its slash becomes an underscore, so " abc/1 " yields abc_1
        // between the prefix and the timestamp; a placeholder serial becomes UnknownSerial.
        Assert.Equal("NVRSystemReport_abc_1_20240101_10-00-00", ServerReportManager.CreateDefaultReportBaseName("20240101_10-00-00", " abc/1 "));
        Assert.Equal("NVRSystemReport_UnknownSerial_T", ServerReportManager.CreateDefaultReportBaseName("T", "To be filled by O.E.M."));
        // Normalizing trims, upper-cases and adds the prefix only when it is missing, so "
        // hw030123 " gives HW030123 and so does 123. A placeholder text gives null.
        Assert.Equal("HW030123", ServerReportManager.NormalizeSerialNumber(" hw030123 ", "HW030"));
        Assert.Equal("HW030123", ServerReportManager.NormalizeSerialNumber("123", "HW030"));
        Assert.Null(ServerReportManager.NormalizeSerialNumber("Default string", "HW030"));
    }

    [Fact]
    public void SupportLinksFollowTheCultureAndTheManualShipsBesideTheProgram()
    {
        // The culture, not the language argument, sets the lower-cased locale segment of the
        // product, contact and online manual links. The offline manual is Manuals/<slug>.pdf under
        // the given base folder, and the title ends with the given suffix.
        var content = SupportPageContentFactory.Create(AppInfo.Translation!, " S2208", "telvonex-s2208", "en", new CultureInfo("de-DE"), "/opt/app");

        Assert.Equal("https://www.northwind.example/de-de/products/telvonex-s2208", content.ProductUrl);
        Assert.Equal("https://www.vendor.example/de-de/support", content.ContactUrl);
        Assert.Equal("https://help.vendor.example/de-de/telvonex-s2208", content.OnlineManualUrl);
        Assert.Equal(Path.Combine("/opt/app", "Manuals", "telvonex-s2208.pdf"), content.OfflineManualPath);
        Assert.EndsWith(" S2208", content.Title);

        var swedish = SupportPageContentFactory.Create(AppInfo.Translation!, "", "telvonex-s2208", "sv", new CultureInfo("sv-SE"), "/opt/app");
        // For sv-SE the product link has no locale segment, while the contact link still has one.
        Assert.Equal("https://www.northwind.example/products/telvonex-s2208", swedish.ProductUrl);
        Assert.Equal("https://www.vendor.example/sv-se/support", swedish.ContactUrl);
    }
}

public class SettingsPageTests
{
    /// <summary>
    /// Records what the view model asks for: the two settings as properties, a preset check result,
    /// and counters for shown updates, restarts and logouts.
    /// </summary>
    private sealed class Actions : ISettingsPageActions
    {
        public bool IsTelemetryAllowed { get; set; } = true;
        public bool AlwaysCheckForUpdates { get; set; } = true;
        public UpdateCheckResult CheckResult { get; set; } = UpdateCheckResult.UpToDate;
        public int Shown, Restarts, Logouts;
        public Task SetTelemetryAllowedAsync(bool allowed) { IsTelemetryAllowed = allowed; return Task.CompletedTask; }
        public Task<UpdateCheckResult> CheckForUpdatesAsync() => Task.FromResult(CheckResult);
        public void ShowUpdate() => Shown++;
        public bool CanLogout => true;
        /// <summary>
        /// The accessors do nothing, so SwitchStateChanged never fires in these tests.
        /// </summary>
        public event EventHandler? SwitchStateChanged { add { } remove { } }
        public bool Logout() { Logouts++; return true; }
        public void RestartWizard() => Restarts++;
    }

    private sealed class Confirmation : IWizardRestartConfirmation
    {
        public WizardRestartConfirmation Answer { get; set; }
        /// <summary>
        /// Returns whatever answer the test set, without any dialog.
        /// </summary>
        public WizardRestartConfirmation Confirm() => Answer;
    }

    private sealed class Immediate : IUiDispatcher
    {
        /// <summary>
        /// Runs posted actions inline, so changes made through the dispatcher are visible as soon
        /// as a command returns.
        /// </summary>
        public void Post(Action action) => action();
    }

    private static (SettingsPageViewModel, Actions, Confirmation) Create()
    {
        var actions = new Actions();
        var confirmation = new Confirmation();
        // Content is built for an admin on a supported image with persistent switch login, and the
        // view model is activated before the tests use it.
        var content = SettingsPageContentFactory.Create(AppInfo.Translation!, supportedImage: true, isAdmin: true, persistentSwitchLogin: true);
        var viewModel = new SettingsPageViewModel(content, new SettingsPageUiState(), actions, new FakeConnectivity(), confirmation, new Immediate());
        viewModel.Activate();
        return (viewModel, actions, confirmation);
    }

    [Fact]
    public async Task CommandsReachTheSettingsActions()
    {
        var (viewModel, actions, _) = Create();

        viewModel.SetAlwaysCheckForUpdatesCommand.Execute(false);
        Assert.False(actions.AlwaysCheckForUpdates);

        // The telemetry command awaits the action and then mirrors the value in AllowTelemetry.
        await viewModel.SetTelemetryAllowedCommand.ExecuteAsync(false);
        Assert.False(actions.IsTelemetryAllowed);
        Assert.False(viewModel.AllowTelemetry);

        // UpToDate shows the NoUpdateAvailable text, while Available calls ShowUpdate once
        // instead.
        await viewModel.CheckNowCommand.ExecuteAsync(null);
        Assert.Equal(AppInfo.Translation!.UpdateControls!.NoUpdateAvailable, viewModel.UpdateMessage);
        actions.CheckResult = UpdateCheckResult.Available;
        await viewModel.CheckNowCommand.ExecuteAsync(null);
        Assert.Equal(1, actions.Shown);

        viewModel.LogoutCommand.Execute(null);
        Assert.Equal(1, actions.Logouts);
    }

    [Fact]
    public void RerunWizardRestartsOnlyWhenConfirmed()
    {
        var (viewModel, actions, confirmation) = Create();

        // Canceled and OwnerUnavailable both leave the wizard alone; OwnerUnavailable also sets
        // the ParentWindowNotFound text.
        confirmation.Answer = WizardRestartConfirmation.Canceled;
        viewModel.RerunWizardCommand.Execute(null);
        Assert.Equal(0, actions.Restarts);

        confirmation.Answer = WizardRestartConfirmation.OwnerUnavailable;
        viewModel.RerunWizardCommand.Execute(null);
        Assert.Equal(0, actions.Restarts);
        Assert.Equal(AppInfo.Translation!.SettingsPage!.ParentWindowNotFound, viewModel.RestartMessage);

        confirmation.Answer = WizardRestartConfirmation.Confirmed;
        viewModel.RerunWizardCommand.Execute(null);
        Assert.Equal(1, actions.Restarts);
        // The wizard is opening, so it can't be started a second time from this page.
        Assert.False(viewModel.RerunWizardCommand.CanExecute(null));
    }
}
