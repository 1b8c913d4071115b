/*
 * Tests the update check, the installer download, the installer name and URL checks, and the
 * parsing of two log layouts. The update tests swap ApiService's static HTTP client for a stub
 * during each check and restore it afterwards. The download test reuses one stub handler for three
 * downloads and collects progress in a list. The validator and parser tests call static methods
 * with fixed inputs.
 */
using System.Net;
using ZalroRia.DataModels;
using ZalroRia.Utils;
using ZalroRia.Utils.UpdateServices;

namespace ZalroRia.Tests;

public class AppUpdateTests
{
    /// <summary>
    /// Builds a release answer with one target whose custom block carries the version under test,
    /// plus the file name and URL that the first test expects back from GetLatestVersion.
    /// </summary>
    private static string Release(string version) =>
        "{\"signed\":{\"targets\":{\"zalroria/zalroria/amd64/windows/release\":{\"custom\":{\"version\":\"" + version +
        "\",\"downloadURL\":\"https://download.vendor.example/ZalroRia.msi\",\"fileName\":\"ZalroRia.msi\",\"length\":10,\"sha512\":\"ab\"}}}}}";

    /// <summary>
    /// Returns both the check result and the version the service kept, so a single call can assert
    /// either one.
    /// </summary>
    private static async Task<(UpdateCheckResult, VersionInfo?)> Check(StubHandler handler, bool online = true)
    {
        // ReplaceHttpClient hands back the client it replaced, and the finally block restores it,
        // so later code sees the earlier client even when the check throws.
        var previous = ApiService.ReplaceHttpClient(new HttpClient(handler));
        try
        {
            var service = new AppUpdateService(new ApiService(), new FakeConnectivity { IsInternetAvailable = online }, new NoTelemetry());
            return (await service.CheckForUpdatesAsync(), service.GetLatestVersion());
        }
        finally
        {
            ApiService.ReplaceHttpClient(previous);
        }
    }

    [Fact]
    public async Task UpdateIsOfferedOnlyForANewerPublishedVersion()
    {
        // 99.0.0 lies above the installed version, so the result must be Available and the
        // answer's file name and URL must reach GetLatestVersion.
        var (result, latest) = await Check(new StubHandler(HttpStatusCode.OK, Release("99.0.0")));
        Assert.Equal(UpdateCheckResult.Available, result);
        Assert.Equal("ZalroRia.msi", latest!.FileName);
        Assert.Equal("https://download.vendor.example/ZalroRia.msi", latest.DownloadUrl);

        string installed = ZalroRia.Configuration.AppInfo.CurrentVersion.ToString();
        // The installed version itself yields UpToDate, so only a strictly newer version counts; a
        // 503 answer and an unparsable version both yield Failed.
        Assert.Equal(UpdateCheckResult.UpToDate, (await Check(new StubHandler(HttpStatusCode.OK, Release(installed)))).Item1);
        Assert.Equal(UpdateCheckResult.Failed, (await Check(new StubHandler(HttpStatusCode.ServiceUnavailable, "down"))).Item1);
        Assert.Equal(UpdateCheckResult.Failed, (await Check(new StubHandler(HttpStatusCode.OK, Release("not a version")))).Item1);

        // Offline must be reported before any request is made, which the empty Requests list of
        // this handler proves.
        var unused = new StubHandler(HttpStatusCode.OK, Release("99.0.0"));
        Assert.Equal(UpdateCheckResult.Offline, (await Check(unused, online: false)).Item1);
        Assert.Empty(unused.Requests);
    }
}

public class FileDownloaderTests
{
    [Fact]
    public async Task DownloadWritesTheFileWithProgressAndCancelRemovesIt()
    {
        using var folder = new TempFolder();
        // 300,000 bytes from a Random seeded with 1 give the same content on every run, and are
        // enough for more than one progress report.
        var content = new byte[300_000];
        new Random(1).NextBytes(content);
        // The handler builds a new response from the same array for each request, so one handler
        // serves every download here.
        var handler = new StubHandler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(content) });
        var downloader = new FileDownloader(new HttpClientFactory(new HttpClient(handler), new HttpClient(handler)), new FakeConnectivity());
        var reports = new List<double>();
        string target = Path.Combine(folder.Path, "setup.msi");

        await downloader.DownloadFileAsync("https://download.vendor.example/setup.msi", target, new SyncProgress(reports.Add), CancellationToken.None);

        Assert.Equal(content, File.ReadAllBytes(target));
        // Progress ends at exactly 100, so the reported values are percentages.
        Assert.Equal(100, reports.Last());
        Assert.True(reports.Count > 1);

        using var cancel = new CancellationTokenSource();
        string cancelled = Path.Combine(folder.Path, "cancelled.msi");
        // Cancelling at the first progress report stops the download mid-stream. ThrowsAnyAsync
        // also accepts subclasses such as TaskCanceledException, and the partial file must be gone
        // afterwards.
        var stopAtFirstReport = new SyncProgress(_ => cancel.Cancel());
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => downloader.DownloadFileAsync("https://download.vendor.example/setup.msi", cancelled, stopAtFirstReport, cancel.Token));
        Assert.False(File.Exists(cancelled));

        var offline = new FileDownloader(new HttpClientFactory(new HttpClient(handler), new HttpClient(handler)), new FakeConnectivity { IsInternetAvailable = false });
        // Without internet the download fails with HttpRequestException; the null argument shows
        // that progress reporting is optional.
        await Assert.ThrowsAsync<HttpRequestException>(() => offline.DownloadFileAsync("https://download.vendor.example/setup.msi", target, null, CancellationToken.None));
    }
}

public class InstallerMetadataValidatorTests
{
    /// <summary>
    /// A name passes only if it is bare and ends in .msi or .zip, ignoring case; a trailing .exe, a
    /// folder part or a blank name fails.
    /// </summary>
    [Theory]
    [InlineData("Setup.MSI", true)]
    [InlineData("package.zip", true)]
    [InlineData("setup.msi.exe", false)]
    [InlineData("sub/setup.msi", false)]
    [InlineData(" ", false)]
    public void InstallerFileNameMustBeABareMsiOrZip(string name, bool valid)
        => Assert.Equal(valid, InstallerMetadataValidator.IsValidInstallerFileName(name));

    /// <summary>
    /// A URL passes only with https and a host that is the allowed host or a subdomain of it. Plain
    /// http fails, as does text that is no URL, a host that merely ends in the same letters, and a
    /// domain that starts with the allowed host.
    /// </summary>
    [Theory]
    [InlineData("https://vendor.example/a.msi", true)]
    [InlineData("https://cdn.vendor.example/a.msi", true)]
    [InlineData("http://cdn.vendor.example/a.msi", false)]
    [InlineData("https://evilvendor.example/a.msi", false)]
    [InlineData("https://vendor.example.evil.test/a.msi", false)]
    [InlineData("not a url", false)]
    public void DownloadUrlMustBeHttpsOnTheVendorsHosts(string url, bool valid)
        => Assert.Equal(valid, InstallerMetadataValidator.IsValidDownloadUrl(url));
}

public class ScvLogParserTests
{
    [Fact]
    public void ComponentBlockLogsCountAndListEachMismatch()
    {
        var config = ScvVersionDictionary.KnownVersions["1.91.0.308"];
        string log = config.MismatchIdentifier + "\n" +
            "Checking Component: PowerSupply\n  Slot 1: Mismatch\n  Expected: { \"manufacturer\": \"Delta\", \"model\": \"P1\" }\n  Detected: { \"manufacturer\": \"Unknown\", \"model\": \"P2\" }\n" +
            "Checking Component: Fan\n  Fan 2: Mismatch\n  Expected: { \"manufacturer\": \"A\", \"model\": \"F1\" }\n  Detected: { \"manufacturer\": \"A\", \"model\": \"F9\" }\n" +
            "Checking Component: Memory\n  Dimm 1: Match\n";

        // Two of the three blocks mismatch, and the first tuple item equals the two entries
        // ExtractMismatches returns; the Memory block marked Match adds nothing.
        Assert.Equal((2, 1, 1), ScvLogParser.CountMismatches(log, config));
        var mismatches = ScvLogParser.ExtractMismatches(log, config);
        Assert.Equal(2, mismatches.Count);
        Assert.Equal("Slot 1", mismatches[0].Component);
        // Fields read as expected → detected, and a detected Unknown manufacturer shows as EMPTY.
        // Component is the slot line's label, not the block header.
        Assert.Equal("Delta → EMPTY", mismatches[0].Manufacturer);
        Assert.Equal("F1 → F9", mismatches[1].Model);

        // The all-match marker wins, and a log without the mismatch marker counts nothing.
        Assert.Equal((0, 0, 0), ScvLogParser.CountMismatches(config.MatchIdentifier + "\n" + log, config));
        Assert.Equal((0, 0, 0), ScvLogParser.CountMismatches("Checking Component: Fan\n Fan 2: Mismatch", config));
    }

    [Fact]
    public void SummaryLogsCountAndListEachRowWithItsSection()
    {
        var config = ScvVersionDictionary.KnownVersions["2.6.0.46"];
        string log = config.MismatchIdentifier + "\nInventory Mismatch Summary\n------\n" +
            "Added Components Summary:\nHardDrive\tST4000/ST8000\t2\n" +
            "Removed Components Summary:\nFan\tF1/Unknown\t1\n" +
            "------------\nend";

        Assert.Equal((2, 1, 1), ScvLogParser.CountMismatches(log, config));
        var mismatches = ScvLogParser.ExtractMismatches(log, config);
        // Each row gives one mismatch named with its count in brackets, and Manufacturer carries
        // the section the row came from.
        Assert.Equal(new[] { "HardDrive (2)", "Fan (1)" }, mismatches.Select(m => m.Component));
        Assert.Equal(new[] { "Added", "Removed" }, mismatches.Select(m => m.Manufacturer));
        Assert.Empty(ScvLogParser.ExtractMismatches(log, null));
    }
}
