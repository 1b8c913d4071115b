/*
 * Tests for the backup tool: the status processor's reaction to each server answer, pausing,
 * resuming and cancelling a file copy, choosing a destination folder, and the encoded arguments
 * for the elevated helper. Small fakes of the server, settings and timer let a test set an answer,
 * call ProcessAsync, and then check what was shown, reported, reset or stopped.
 */
using System.Text;
using System.Text.Json;
using ZalroRia.AcsBackupTool;
using ZalroRia.AcsBackupTool.Models;
using ZalroRia.AcsBackupTool.Services;
using ZalroRia.Configuration;
using ZalroRia.DataModels;
using ZalroRia.PipeHandling;

namespace ZalroRia.Tests;

public class BackupStatusProcessorTests
{
    /// <summary>
    /// Returns whatever Status the test last set; the event accessors store no handler.
    /// </summary>
    private sealed class Server : IBackupService
    {
        public BackupStatus Status { get; set; }
        public event Action<string, Exception>? UpdateUIAndHandleExceptionEvent { add { } remove { } }
        public Task<BackupStatus> GetSystemBackupResult() => Task.FromResult(Status);
        public Task StartSystemBackup() => Task.CompletedTask;
        public void UpdateEndpointUrls() { }
    }

    /// <summary>
    /// Only OverallResult and ArchiveFilePath keep their values, and Reset only counts its calls,
    /// so the test can see how often the processor resets.
    /// </summary>
    private sealed class Settings : IBackupSettingsManager
    {
        public string OverallResult = "", ArchiveFilePath = "";
        public int Resets;
        public string GetBackupDir() => "";
        public void SetBackupDir(string backupDir) { }
        public string GetSystemBackupId() => "id";
        public void SetSystemBackupId(string systemBackupId) { }
        public CopyStatus GetCopyStatus() => CopyStatus.NotStarted;
        public void SetCopyStatus(CopyStatus copyStatus) { }
        public BackupStatus GetBackupStatus() => BackupStatus.NotStarted;
        public void SetBackupStatus(BackupStatus backupStatus) { }
        public void SetBackupStatus(string backupStatusString) { }
        public RequestStatus GetRequestStatus() => RequestStatus.Success;
        public void SetRequestStatus(RequestStatus requestStatus) { }
        public string GetOverallResult() => OverallResult;
        public void SetOverallResult(string overallResult) => OverallResult = overallResult;
        public string GetArchiveFilePath() => ArchiveFilePath;
        public void SetArchiveFilePath(string archiveFilePath) => ArchiveFilePath = archiveFilePath;
        public void Reset() => Resets++;
        public void Save() { }
    }

    /// <summary>
    /// Starts as running, so a false Running after a call proves the processor stopped the timer.
    /// </summary>
    private sealed class Timer : IBackupTimerService
    {
        public bool Running { get; private set; } = true;
        public event EventHandler? TimerElapsed { add { } remove { } }
        public void StopTimer() => Running = false;
        public void StartTimer() => Running = true;
        public void Dispose() { }
    }

    [Fact]
    public async Task ServerAnswersDecideRunningSucceededOrFailed()
    {
        var server = new Server();
        var settings = new Settings();
        var timer = new Timer();
        var shown = new List<(string Text, BackupStatus Status)>();
        var progress = new List<BackupStatus>();
        int completed = 0;
        bool serverRuns = true;
        // The callbacks record each shown text with its status, count completions and collect
        // progress statuses; the last one answers with serverRuns whatever it is asked.
        var processor = new BackupStatusProcessor(server, settings, new NoTelemetry(), timer, "AcsService", AppInfo.Translation!,
            (text, _, _, status) => shown.Add((text, status)), () => completed++, progress.Add, _ => serverRuns);

        // Waiting keeps the timer running and is shown as Waiting.
        server.Status = BackupStatus.Waiting;
        await processor.ProcessAsync();
        Assert.True(timer.Running);
        Assert.Equal(BackupStatus.Waiting, shown.Last().Status);

        // Completed with the stored result PartialSuccess stops the timer, calls the completion
        // callback once and reports CompletedPartialSuccess.
        server.Status = BackupStatus.Completed;
        settings.OverallResult = "PartialSuccess";
        await processor.ProcessAsync();
        Assert.False(timer.Running);
        Assert.Equal(1, completed);
        Assert.Equal(BackupStatus.CompletedPartialSuccess, progress.Last());

        // The same Completed answer with the stored result Error reports Failed instead.
        settings.OverallResult = "Error";
        await processor.ProcessAsync();
        Assert.Equal(BackupStatus.Failed, progress.Last());

        // Cancelled is shown as Failed with Cancelled in its text, and it is the first answer that
        // resets the settings.
        server.Status = BackupStatus.Cancelled;
        await processor.ProcessAsync();
        Assert.Equal(BackupStatus.Failed, shown.Last().Status);
        Assert.Contains("Cancelled", shown.Last().Text);
        Assert.Equal(1, settings.Resets);

        // Without the Camera Station service no request is made and the timer stops.
        serverRuns = false;
        // The timer is restarted so that the stop which follows can be seen.
        timer.StartTimer();
        await processor.ProcessAsync();
        Assert.False(timer.Running);
        Assert.Equal(BackupStatus.NotStarted, shown.Last().Status);
    }
}

public class FileCopyServiceTests
{
    [Fact]
    public async Task CopyPausesResumesAndCancelRemovesThePartialFile()
    {
        using var folder = new TempFolder();
        string source = Path.Combine(folder.Path, "backup.zip");
        // 3 × 1024 × 1024 + 17 = 3,145,745 bytes; the seeded Random gives the same content on
        // every run.
        var data = new byte[3 * 1024 * 1024 + 17];
        new Random(2).NextBytes(data);
        File.WriteAllBytes(source, data);
        var service = new FileCopyService();

        string copy = Path.Combine(folder.Path, "copy.zip");
        var reports = new List<double>();
        Assert.True(await service.CopyFileAsync(source, copy, new SyncProgress(reports.Add), CancellationToken.None));
        Assert.Equal(data, File.ReadAllBytes(copy));
        // Progress is in percent; the last report must equal 100 to three decimal places.
        Assert.Equal(100, reports.Last(), 3);

        // Paused, the copy waits; resumed, it finishes.
        await service.PauseAsync();
        var paused = service.CopyFileAsync(source, Path.Combine(folder.Path, "paused.zip"), null!, CancellationToken.None);
        // Within these 200 ms the paused copy must not finish.
        await Task.Delay(200);
        Assert.False(paused.IsCompleted);
        service.Resume();
        Assert.True(await paused);

        // Cancelled while paused, the partial file is removed.
        string cancelled = Path.Combine(folder.Path, "cancelled.zip");
        using var cancel = new CancellationTokenSource();
        await service.PauseAsync();
        var pending = service.CopyFileAsync(source, cancelled, null!, cancel.Token);
        await Task.Delay(200);
        // Cancelling the token while paused must end the waiting copy with an
        // OperationCanceledException.
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => pending);
        service.Resume();
        // CancelAndDeleteAsync must return true and leave no file at the target path.
        Assert.True(await service.CancelAndDeleteAsync(cancelled));
        Assert.False(File.Exists(cancelled));
    }
}

public class BackupDestinationTests
{
    /// <summary>
    /// Returns the given folder, and null stands for a cancelled dialog; the null-forgiving
    /// operator passes null through the non-nullable Task&lt;string&gt;.
    /// </summary>
    private sealed class Picker(string? folder) : IFolderPickerService
    {
        public Task<string> PickFolderAsync(nint ownerWindowHandle) => Task.FromResult(folder!);
    }

    private sealed class UnreadableProbe : IFolderStorageProbe
    {
        /// <summary>
        /// The test expects a null storage info to make the folder Unusable.
        /// </summary>
        public FolderStorageInfo GetStorageInfo(string folderPath) => null!;
    }

    [Fact]
    public async Task ChosenFolderCarriesItsDrivesRoomAndAnUnreadableOneIsRefused()
    {
        using var folder = new TempFolder();
        // The real probe over the Windows storage API, so the free space is read from the actual
        // drive.
        var selection = new FolderSelectionService(new FolderStorageProbe(new WindowsStorageApi()));

        var chosen = await new FolderBrowseService(new Picker(folder.Path), selection).BrowseForDestinationAsync(0);
        Assert.Equal(FolderBrowseStatus.Selected, chosen.Status);
        // Free space can change between the two reads, so a tolerance of 100,000,000 bytes is
        // allowed.
        Assert.Equal(new DriveInfo(Path.GetPathRoot(folder.Path)!).AvailableFreeSpace, chosen.Selection!.AvailableFreeSpace, 100_000_000d);
        // The assertion after this shows that Apply writes the chosen path into the shared
        // BackupToolVariables.
        FolderSelectionService.Apply(chosen.Selection);
        Assert.Equal(folder.Path, BackupToolVariables.DestinationPathSelection);

        Assert.Equal(FolderBrowseStatus.Cancelled, (await new FolderBrowseService(new Picker(null), selection).BrowseForDestinationAsync(0)).Status);
        var unreadable = new FolderSelectionService(new UnreadableProbe());
        Assert.Equal(FolderBrowseStatus.Unusable, (await new FolderBrowseService(new Picker(folder.Path), unreadable).BrowseForDestinationAsync(0)).Status);
    }

    [Fact]
    public void ElevatedAccessArgumentsRoundTripToTheHelper()
    {
        // The argument is Base64 of UTF-8 JSON; decoding it must give the feature backupTool, the
        // path as TaskData and no parent process ID.
        string argument = PipeElevatedTaskExecutor.BuildArguments(@"D:\Backups");

        // App.xaml.cs reads the argument this way and hands TaskData to the pipe server.
        var parsed = JsonSerializer.Deserialize<ElevatedTaskArguments>(Encoding.UTF8.GetString(Convert.FromBase64String(argument)))!;
        Assert.Equal("backupTool", parsed.Feature);
        Assert.Equal(@"D:\Backups", parsed.TaskData);
        Assert.Null(parsed.ParentProcessId);
    }
}
