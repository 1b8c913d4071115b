/*
 * Lets the user pick a backup destination, then probes its storage under a time limit.
 * FolderBrowseResult carries one of three outcomes through its factory methods, and Selection is
 * set only for Selected. The picker opens first, and a null path means cancelled. CreateSelection
 * then runs on the thread pool, raced against a delay of five seconds by default. A timeout or a
 * null selection gives Unusable.
 */
using ZalroRia.Utils;
using System;
using System.Threading.Tasks;

namespace ZalroRia.AcsBackupTool.Services
{
    public class FolderBrowseResult
    {
        /// <summary>
        /// The constructor is private, so results come only from the factories and a non-null
        /// Selection always goes with the Selected status.
        /// </summary>
        private FolderBrowseResult(FolderBrowseStatus status, FolderSelection selection)
        {
            Status = status;
            Selection = selection;
        }

        public FolderBrowseStatus Status { get; }

        public FolderSelection Selection { get; }

        public static FolderBrowseResult Cancelled()
        {
            return new FolderBrowseResult(FolderBrowseStatus.Cancelled, null);
        }

        public static FolderBrowseResult Unusable()
        {
            return new FolderBrowseResult(FolderBrowseStatus.Unusable, null);
        }

        public static FolderBrowseResult Selected(FolderSelection selection)
        {
            return new FolderBrowseResult(FolderBrowseStatus.Selected, selection);
        }
    }

    public class FolderBrowseService : IFolderBrowseService
    {
        /// <summary>
        /// The internal constructor can take a different timeout.
        /// </summary>
        private static readonly TimeSpan DefaultProbeTimeout = TimeSpan.FromSeconds(5);

        private readonly IFolderPickerService _folderPickerService;
        private readonly FolderSelectionService _folderSelectionService;
        private readonly TimeSpan _probeTimeout;

        public FolderBrowseService(IFolderPickerService folderPickerService, FolderSelectionService folderSelectionService)
            : this(folderPickerService, folderSelectionService, DefaultProbeTimeout)
        {
        }

        internal FolderBrowseService(
            IFolderPickerService folderPickerService,
            FolderSelectionService folderSelectionService,
            TimeSpan probeTimeout)
        {
            _folderPickerService = folderPickerService ?? throw new ArgumentNullException(nameof(folderPickerService));
            _folderSelectionService = folderSelectionService ?? throw new ArgumentNullException(nameof(folderSelectionService));
            _probeTimeout = probeTimeout;
        }

        public async Task<FolderBrowseResult> BrowseForDestinationAsync(IntPtr ownerWindowHandle)
        {
            // Backup Explorer dialog must open immediately — no pre-checks before it.
            string selectedFolderPath = await _folderPickerService.PickFolderAsync(ownerWindowHandle);

            // Only null counts as cancelled. An empty path goes on to CreateSelection, which
            // returns null, so it ends as Unusable.
            if (selectedFolderPath == null)
            {
                return FolderBrowseResult.Cancelled();
            }

            // Run drive analysis on a background thread so the UI stays responsive
            // and a hanging network share does not freeze the application.
            var probeTask = Task.Run(() => _folderSelectionService.CreateSelection(selectedFolderPath));

            // On timeout the probe is not cancelled: it keeps running and its result is discarded.
            // For example, a 7-second probe against a 5-second limit gives Unusable.
            if (await Task.WhenAny(probeTask, Task.Delay(_probeTimeout)).ConfigureAwait(false) != probeTask)
            {
                Log.Warn($"Storage probe for '{selectedFolderPath}' timed out after {_probeTimeout.TotalSeconds:F0} s.");
                return FolderBrowseResult.Unusable();
            }

            // The probe has already finished. Awaiting it returns the selection or rethrows any
            // exception from CreateSelection to the caller.
            var selection = await probeTask.ConfigureAwait(false);

            return selection == null
                ? FolderBrowseResult.Unusable()
                : FolderBrowseResult.Selected(selection);
        }
    }
}
