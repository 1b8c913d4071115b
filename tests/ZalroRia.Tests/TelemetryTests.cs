using Telvonex.Telemetry;
using ZalroRia.Telemetry;
using ZalroRia.Telemetry.Service;

namespace ZalroRia.Tests;

public class TelemetryTests
{
    /// <summary>
    /// Fixed values for every test. SessionId is new for each Context, and CustomProperties builds
    /// a new dictionary on every read.
    /// </summary>
    private sealed class Context : ITelemetryContext
    {
        public string InstrumentationKey => "test";
        public string UserId => "user-id";
        public string SessionId { get; } = Guid.NewGuid().ToString();
        public string UserAgent => "tests";
        public string ProductName => "ZalroRiaTests";
        public string ProductVersion => "1.0.0";
        public string OperatingSystem => "test";
        public bool MessageLimiterActive => true;
        /// <summary>
        /// With the limiter active, this allows at most 150 messages in each one-minute window.
        /// </summary>
        public int MessageLimiterMaxMessages => 150;
        public TimeSpan MessageLimiterOvertimeSpan => TimeSpan.FromMinutes(1);
        public IDictionary<string, string> CustomProperties => new Dictionary<string, string> { { "ComputerModel", "test" } };
        public IExtendedTelemetryProcessor[] GetCustomExtendedTelemetryProcessor() => Array.Empty<IExtendedTelemetryProcessor>();
    }

    [Fact]
    public async Task QueuedRecordsReachTheBackendSanitized()
    {
        var permission = new FakePermission();
        var manager = new TelemetryRecordManager(permission);
        var instance = new TelemetryInstance(new Context());
        // The processing Lazy throws if it is resolved, so the test fails if sending a batch ever
        // reaches for the processing service.
        var transmission = new TelemetryTransmissionService(permission, manager,
            new Lazy<ITelemetryProcessing>(() => throw new InvalidOperationException("not used")),
            instance, () => new Dictionary<string, string>(), new FakeConnectivity());

        var record = manager.CreateTelemetryRecord(TelemetryCategory.Error, "SaveFailed",
            exception: new IOException(@"C:\Users\alice\Documents\report.zip is locked"));
        await manager.SetTelemetryRecord(record);
        await manager.SetTelemetryRecord(manager.CreateTelemetryRecord(TelemetryCategory.App, "Started"));
        // A batch of 10 takes both queued records at once.
        await transmission.SendBatchAsync(10, isFlush: true, CancellationToken.None);

        // The backend writes one tab-separated line per record to the instance's file, with the
        // record type as a column.
        string[] lines = File.ReadAllLines(instance.FilePath);
        Assert.Contains(lines, l => l.Contains("\tException\t") && l.Contains(@"C:\Users\<user>\Documents\report.zip is locked"));
        Assert.Contains(lines, l => l.Contains("\tEvent\t") && l.Contains("Started"));
        // A sent batch leaves nothing queued.
        Assert.False(manager.HasPendingTelemetry);

        // Without consent no record is even created.
        permission.Allowed = false;
        Assert.Null(manager.CreateTelemetryRecord(TelemetryCategory.App, "Ignored"));
    }

    [Fact]
    public async Task ABatchTakenWhileOfflineStaysQueuedUntilItCanBeSent()
    {
        var permission = new FakePermission();
        var connectivity = new FakeConnectivity { IsInternetAvailable = false };
        var manager = new TelemetryRecordManager(permission);
        var instance = new TelemetryInstance(new Context());
        var transmission = new TelemetryTransmissionService(permission, manager,
            new Lazy<ITelemetryProcessing>(() => throw new InvalidOperationException("not used")),
            instance, () => new Dictionary<string, string>(), connectivity);
        await manager.SetTelemetryRecord(manager.CreateTelemetryRecord(TelemetryCategory.App, "Started"));

        // While offline, the batch that was taken must go back on the queue and not be lost.
        await transmission.SendBatchAsync(10, isFlush: true, CancellationToken.None);
        Assert.True(manager.HasPendingTelemetry);

        connectivity.IsInternetAvailable = true;
        await transmission.SendBatchAsync(10, isFlush: true, CancellationToken.None);
        Assert.Contains(File.ReadAllLines(instance.FilePath), l => l.Contains("\tEvent\t") && l.Contains("Started"));
        Assert.False(manager.HasPendingTelemetry);
    }

    [Fact]
    public async Task ARecordDroppedInASpikeIsQueuedAgainWhenItRecurs()
    {
        var manager = new TelemetryRecordManager(new FakePermission());
        // limitBypass lets these 25 records in without tripping the spike limit.
        for (int i = 0; i < 25; i++)
            await manager.SetTelemetryRecord(manager.CreateTelemetryRecord(TelemetryCategory.App, $"Opened{i}"), limitBypass: true);
        // The 21st record inside the window is a spike, which keeps only the 20 oldest queued records.
        for (int i = 0; i < 21; i++)
            await manager.SetTelemetryRecord(manager.CreateTelemetryRecord(TelemetryCategory.App, $"Burst{i}"));
        // Opened20 to Opened24 fall outside the 20 oldest records kept, so they are gone.
        Assert.DoesNotContain(manager.TelemetryQueue, r => r.Label == "Opened24");

        // The same label sent again is accepted, so a dropped record does not block its later
        // recurrence.
        await manager.SetTelemetryRecord(manager.CreateTelemetryRecord(TelemetryCategory.App, "Opened24"), limitBypass: true);
        Assert.Contains(manager.TelemetryQueue, r => r.Label == "Opened24");
    }

    [Fact]
    public async Task ProcessingStartsAgainAfterAStop()
    {
        var permission = new FakePermission();
        var connectivity = new FakeConnectivity();
        var manager = new TelemetryRecordManager(permission);
        TelemetryProcessing? processing = null;
        var lazyProcessing = new Lazy<ITelemetryProcessing>(() => processing!);
        var transmission = new TelemetryTransmissionService(permission, manager, lazyProcessing,
            new TelemetryInstance(new Context()), () => new Dictionary<string, string>(), connectivity);
        processing = new TelemetryProcessing(permission, manager, transmission,
            new UserInteractionHandler(manager, lazyProcessing, connectivity));

        processing.StartProcessing();
        await processing.StopProcessingAsync();

        // Record.Exception returns null when nothing is thrown, so a second start after a stop
        // must succeed.
        Assert.Null(Record.Exception(processing.StartProcessing));
        // Stopped again so that no background work outlives the test.
        await processing.StopProcessingAsync();
    }

    [Fact]
    public void UiClicksAreRecordedAsInteractionsAndBlankOnesDropped()
    {
        var manager = new TelemetryRecordManager(new FakePermission());
        var handler = new UserInteractionHandler(manager,
            new Lazy<ITelemetryProcessing>(() => throw new InvalidOperationException("not used")), new FakeConnectivity());
        // The handler listens to a static event, so it is detached in finally to keep other tests
        // from getting its records.
        handler.AttachHandleUserInteraction();
        try
        {
            // A blank TelemetryName produces no record.
            Telvonex.UI.Telemetry.UserInteractionTelemetry.Raise(this, new() { TelemetryName = "", TelemetrySource = "MainWindow", TelemetryType = "IconButton", ActionType = "Click" });
            Assert.False(manager.HasPendingTelemetry);

            Telvonex.UI.Telemetry.UserInteractionTelemetry.Raise(this, new() { TelemetryName = "saveButton", TelemetrySource = "MainWindow", TelemetryType = "IconButton", ActionType = "Click" });
            Assert.True(manager.TelemetryQueue.TryDequeue(out var record));
            Assert.Equal(TelemetryCategory.UserInteraction, record.Category);
            // The label is the action, then the name, type and source, each split at capitals and
            // lower-cased.
            Assert.Equal("Click save button icon button main window", record.Label);
        }
        finally
        {
            handler.DetachHandleUserInteraction();
        }
    }

    [Fact]
    public void SanitizerMasksWhatIdentifiesTheUserOrMachine()
    {
        Assert.Equal(string.Empty, TelemetrySanitizer.Sanitize(null));
        Assert.Equal(@"Open C:\Users\<user>\AppData failed", TelemetrySanitizer.Sanitize(@"Open C:\Users\bob.smith\AppData failed"));
        Assert.Equal("Mail <email> now", TelemetrySanitizer.Sanitize("Mail jane.doe@example.com now"));
        if (Environment.MachineName.Length >= 3)
            Assert.DoesNotContain(Environment.MachineName, TelemetrySanitizer.Sanitize($"Host {Environment.MachineName} down"), StringComparison.OrdinalIgnoreCase);
        // Plain numbers such as ports are left unmasked.
        Assert.Equal("Port 8080 closed", TelemetrySanitizer.Sanitize("Port 8080 closed"));
    }

    [Fact]
    public void ExceptionSummaryNamesTheTypeAndItsCause()
    {
        Assert.Equal("IOException", TelemetrySanitizer.ExceptionSummary(new IOException("x")));
        // The inner exception's type follows in parentheses.
        Assert.Equal("InvalidOperationException (TimeoutException)",
            TelemetrySanitizer.ExceptionSummary(new InvalidOperationException("x", new TimeoutException())));
    }
}
