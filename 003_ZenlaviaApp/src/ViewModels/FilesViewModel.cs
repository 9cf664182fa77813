/*
 * Drives a two-pane file manager page: each FilePane holds a host, share, folder and selection,
 * and the commands copy or move between panes, rename, delete, create folders, compare or diff two
 * files, search under the active pane's folder, and preview then apply a one-way folder sync.
 * Transfer jobs come from S.Files.Engine; its JobChanged event only sets a dirty flag, and a 400
 * ms dispatcher timer turns that flag into one RefreshJobs call, which mirrors jobs into Jobs rows
 * and reloads both panes and the history when a transfer finishes. Sync takes two steps:
 * PreviewSyncAsync stores the plan together with the hosts, folders and shares it was computed
 * for, and ApplySyncAsync applies it to that stored context, not to whatever the panes show by
 * then. Most commands run their body through RunAsync, throwing InvalidOperationException or
 * ArgumentException when input is missing or invalid.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using Zenlavia.App.Infrastructure;
using Zenlavia.Core;
using Zenlavia.Services;
using Zenlavia.Transfer;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zenlavia.App.ViewModels;

[Page("Files", "\uE8B7", 60)]
public sealed partial class FilesViewModel : PageViewModel
{
    /// <summary>
    /// Created on the constructing thread's dispatcher at Background priority, so Tick and the
    /// RefreshJobs call it makes run on that thread.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    /// <summary>
    /// Written by the JobChanged handler, which is not marshalled to the dispatcher, and cleared by
    /// the timer tick; volatile so the tick sees a write made from another thread.
    /// </summary>
    private volatile bool _dirty;
    /// <summary>
    /// Becomes true only on an activation that finds at least one host, so activations with an
    /// empty host list try the default assignment again next time.
    /// </summary>
    private bool _initialised;
    /// <summary>
    /// Highest count of finished jobs (completed, failed or cancelled) seen so far; when the count
    /// rises above it, a transfer has just ended.
    /// </summary>
    private int _completedSeen;
    /// <summary>
    /// Non-null only while a search runs, which lets CancelSearch reach the running search's token.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// Hosts, folders and shares the current plan was computed for; null whenever no plan is held.
    /// </summary>
    private (ManagedHost SourceHost, string SourceDir, ManagedHost DestHost, string DestDir, string SourceShare, string DestShare)? _planContext;

    public ObservableCollection<JobRow> Jobs { get; } = new();
    public ObservableCollection<TransferRecord> HistoryRows { get; } = new();
    public ObservableCollection<CompareRow> CompareRows { get; } = new();
    [ObservableProperty] private string _compareSummary = "";
    [ObservableProperty] private List<DiffRow> _diffLines = new();
    public ObservableCollection<FileRow> SearchResults { get; } = new();
    [ObservableProperty] private string _searchPattern = "*";
    [ObservableProperty] private string _searchMinKb = "";
    [ObservableProperty] private string _searchMaxKb = "";
    [ObservableProperty] private string _searchSummary = "";
    [ObservableProperty] private bool _isSearching;
    public ObservableCollection<SyncOperation> SyncRows { get; } = new();
    [ObservableProperty] private string _syncSummary = "No preview yet.";
    [ObservableProperty] private bool _syncDeleteExtraneous;
    [ObservableProperty] private bool _syncCompareByHash;
    [ObservableProperty] private bool _hasPlan;
    /// <summary>
    /// Keyed by job id so each engine job gets exactly one row, reused and refreshed on later
    /// passes.
    /// </summary>
    private readonly Dictionary<long, JobRow> _jobRows = new();
    private List<SyncOperation> _plan = new();

    public FilesViewModel()
    {
        // Each pane runs its own async work through this view model's RunAsync.
        Left = new FilePane("Left", f => RunAsync(f));
        Right = new FilePane("Right", f => RunAsync(f));
        _activePane = Left;
        Left.IsActive = true;

        // Only raises the flag; with 50 progress events inside one 400 ms interval, the next tick
        // still makes a single RefreshJobs call.
        S.Files.Engine.JobChanged += (_, _) => _dirty = true;
        _timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        { Interval = TimeSpan.FromMilliseconds(400) };
        // The flag is cleared before refreshing, so a change that arrives during the refresh is
        // picked up on the following tick.
        _timer.Tick += (_, _) => { if (_dirty) { _dirty = false; RefreshJobs(); } };
        _timer.Start();
    }

    public FilePane Left { get; }
    public FilePane Right { get; }

    [ObservableProperty] private FilePane _activePane;
    /// <summary>
    /// Keeps both panes' IsActive flags in step and announces OtherPane, because it is computed
    /// from ActivePane and raises no notification of its own.
    /// </summary>
    partial void OnActivePaneChanged(FilePane value)
    {
        Left.IsActive = ReferenceEquals(value, Left);
        Right.IsActive = ReferenceEquals(value, Right);
        OnPropertyChanged(nameof(OtherPane));
    }

    public FilePane OtherPane => ReferenceEquals(ActivePane, Left) ? Right : Left;

    /// <summary>
    /// On the first activation with hosts, the left pane takes the first host and the right pane
    /// takes the app's selected host or the first one; later activations only reattach a pane that
    /// has no host to its remembered host id, if that host still exists.
    /// </summary>
    public override async Task OnActivatedAsync()
    {
        var hosts = S.State.Hosts;
        if (!_initialised && hosts.Count > 0)
        {
            _initialised = true;
            Left.SelectedHost = hosts[0];
            Right.SelectedHost = S.State.SelectedHost ?? hosts[0];
        }
        else
        {
            foreach (var pane in new[] { Left, Right })
                if (pane.SelectedHost is null && pane.RememberedHostId is { } id
                    && hosts.FirstOrDefault(h => h.Host.Id == id) is { } match)
                    pane.RestoreHost(match);
        }
        RefreshJobs();
        await LoadHistoryAsync();
    }

    /// <summary>
    /// Adds rows for jobs not seen before and refreshes every row from its job; this method never
    /// removes rows.
    /// </summary>
    private void RefreshJobs()
    {
        var jobs = S.Files.Engine.Jobs;
        foreach (var job in jobs)
        {
            if (!_jobRows.TryGetValue(job.Id, out var row))
            {
                row = new JobRow(job);
                _jobRows[job.Id] = row;
                Jobs.Add(row);
            }
            row.Refresh();
        }
        // With _completedSeen at 2, a third job failing gives 3 > 2, so both listings and the
        // history are reloaded once and the count becomes 3.
        var completed = jobs.Count(j => j.State is TransferState.Completed or TransferState.Failed or TransferState.Cancelled);
        if (completed > _completedSeen)   // a transfer just finished — the listings under us are stale
        {
            _completedSeen = completed;
            // Not awaited, so the timer tick returns at once while the reloads run.
            _ = RunAsync(async () =>
            {
                await Left.ReloadAsync();
                await Right.ReloadAsync();
                await LoadHistoryAsync();
            });
        }
        _completedSeen = Math.Max(_completedSeen, completed);
    }

    [RelayCommand]
    private Task LoadHistoryAsync() => RunAsync(async () =>
    {
        // The History call with 300 runs on a worker thread; the collection is replaced only after
        // the await, back on the calling thread.
        var records = await Task.Run(() => S.Files.History(300));
        HistoryRows.Clear();
        foreach (var r in records) HistoryRows.Add(r);
    });

    [ObservableProperty] private JobRow? _selectedJob;

    [RelayCommand]
    private void PauseJob()
    {
        // Without a selection nothing happens; a false result from the engine means the job's
        // current state does not allow the action.
        if (SelectedJob is { } j)
            Status = S.Files.Engine.Pause(j.Id) ? "Paused." : "That transfer cannot be paused now.";
    }

    [RelayCommand]
    private void ResumeJob()
    {
        if (SelectedJob is { } j)
            Status = S.Files.Engine.Resume(j.Id) ? "Resumed." : "That transfer cannot be resumed now.";
    }

    [RelayCommand]
    private void CancelJob()
    {
        if (SelectedJob is { } j)
            Status = S.Files.Engine.Cancel(j.Id) ? "Cancelled." : "That transfer cannot be cancelled now.";
    }

    [RelayCommand]
    private Task VerifyJobAsync() => RunAsync(async () =>
    {
        if (SelectedJob is not { } row) { Status = "Select a transfer first."; return; }
        // A job that has not completed cannot be verified, so the request is rejected before the
        // engine is asked.
        if (row.Job.State != TransferState.Completed)
            throw new InvalidOperationException("Only completed transfers can be verified.");
        var ok = await S.Files.Engine.VerifyAsync(row.Id);
        StatusIsError = !ok;
        Status = ok ? "Verified: source and destination hashes match."
                    : "Verification failed: hashes differ or a file could not be read.";
        // Refreshes the row so the grid shows the new verification result.
        row.Refresh();
    }, "Verifying…");

    /// <summary>
    /// The share the pane last loaded from; it may be null, and null counts as equal to null when
    /// panes are compared.
    /// </summary>
    private static string? ShareOf(FilePane p) => p.LoadedShare;

    private async Task<TransferJob> EnqueueCopyAsync(ManagedHost sh, string? sShare, string sPath, bool isFolder,
                                                     ManagedHost dh, string? dShare, string dPath)
    {
        // Task.Run unwraps the async call, so an exception thrown by CopyAsync, such as the
        // empty-folder case, surfaces at this await and reaches the caller's catch.
        return await Task.Run(() => S.Files.CopyAsync(sh, sShare, sPath, dh, dShare, dPath, isFolder));
    }

    [RelayCommand]
    private Task CopyToOtherAsync() => CopyBetweenAsync(ActivePane, OtherPane, move: false);

    [RelayCommand]
    private Task MoveToOtherAsync() => CopyBetweenAsync(ActivePane, OtherPane, move: true);

    /// <summary>
    /// Checks run in this order: selection, source host, destination host, then destination folder.
    /// A move within the same host and share becomes one device-side move per item; anything else
    /// queues one copy job per item, and each moved file then gets a background wait that offers to
    /// delete its original.
    /// </summary>
    public Task CopyBetweenAsync(FilePane src, FilePane dst, bool move) => RunAsync(async () =>
    {
        var items = src.Selected;
        if (items.Count == 0) { Status = "Select files or folders first."; return; }
        var sh = src.Host ?? throw new InvalidOperationException("Select a host for the source pane.");
        var dh = dst.Host ?? throw new InvalidOperationException("Select a host for the destination pane.");
        if (string.IsNullOrEmpty(dst.Path)) throw new InvalidOperationException("Open a folder in the destination pane first.");

        var sShare = ShareOf(src);
        var dShare = ShareOf(dst);
        var dstProv = await dst.GetProviderAsync();
        // Both the host id and the share must match; two null shares count as the same target.
        var sameTarget = sh.Id == dh.Id && sShare == dShare;

        if (move && sameTarget)
        {
            // same host + share: move = rename on the device, no copy
            if (string.Equals(src.Path, dst.Path, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Both panes show the same folder.");
            var moved = 0;
            foreach (var it in items)
            {
                // The item name goes through PathSafety.RequireSafeName before it is joined to the
                // destination folder.
                var target = dstProv.Combine(dst.Path, PathSafety.RequireSafeName(it.Name));
                var r = await S.Files.MoveAsync(sh, it.FullPath, target, sShare);
                // Report's false result stops the loop at the first failure; the message uses
                // moved + 1 because the counter has not yet been increased, so a third successful
                // move reads "Moved 3 item(s)."
                if (!Report(r, $"Moved {moved + 1} item(s).")) break;
                moved++;
            }
            // Both panes reload even after a partial failure, so the listings show what actually
            // moved.
            await src.ReloadAsync();
            await dst.ReloadAsync();
            return;
        }

        var queued = 0;
        var skipped = 0;
        foreach (var it in items)
        {
            // A folder with no files throws an InvalidOperationException whose message contains
            // "empty"; it is counted as skipped rather than queued.
            try
            {
                var job = await EnqueueCopyAsync(sh, sShare, it.FullPath, it.IsDirectory, dh, dShare,
                                                 dstProv.Combine(dst.Path, PathSafety.RequireSafeName(it.Name)));
                queued++;
                // Files only and not awaited; each one gets its own prompt when its transfer
                // finishes, while moved folders are never deleted here.
                if (move && !it.IsDirectory) _ = OfferDeleteAfterAsync(job, sh, sShare, it, src);
            }
            catch (InvalidOperationException ex) when (it.IsDirectory && ex.Message.Contains("empty", StringComparison.OrdinalIgnoreCase))
            {
                skipped++;   // the folder was created empty at the target — that IS the copy
            }
        }
        // Called directly so the new job rows appear without waiting for the next timer tick.
        RefreshJobs();
        // Moving two files yields "2 item(s) queued for transfer. You will be asked to delete the
        // originals when each transfer completes."
        Status = $"{queued} item(s) queued for transfer"
               + (skipped > 0 ? $", {skipped} empty folder(s) created without files" : "")
               + (move ? (items.Any(i => i.IsDirectory)
                          ? ". Delete copied folders manually once their transfers have finished."
                          : ". You will be asked to delete the originals when each transfer completes.") : ".");
    });

    /// <summary>
    /// Waits for a move's transfer to complete and then offers to delete the original, on the
    /// share it was copied from, which the pane may have left since.
    /// </summary>
    private async Task OfferDeleteAfterAsync(TransferJob job, ManagedHost srcHost, string? srcShare, FileRow item, FilePane srcPane)
    {
        try
        {
            // Waits on the engine by job id for this transfer to reach a final state.
            var done = await S.Files.Engine.WaitForCompletionAsync(job.Id);
            // A failed or cancelled transfer keeps the original and shows no prompt.
            if (done.State != TransferState.Completed) return;
            if (!Dialogs.YesNo($"\"{item.Name}\" was copied{(done.Verified ? " and verified" : "")}.\n\n" +
                               $"Delete the original from {srcHost}?", "Finish move"))
                return;
            // Deletes using the host and share captured when the move began, not the pane's
            // current ones.
            var r = await S.Files.DeleteAsync(srcHost, item.Entry, srcShare);
            Report(r, $"Moved {item.Name}.");
            await srcPane.ReloadAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The task is discarded by its caller, so errors are caught here and shown in Status,
            // with the message passed through Redactor.Redact; OutOfMemoryException is not caught.
            Status = $"Could not finish the move: {Redactor.Redact(ex.Message)}";
            StatusIsError = true;
        }
    }

    /// <summary>
    /// Queues local paths onto the target pane's folder, using AppState.ThisPc with the "C$" share
    /// as the source host.
    /// </summary>
    public Task UploadAsync(FilePane target, string[] paths) => RunAsync(async () =>
    {
        var dh = target.Host ?? throw new InvalidOperationException("Select a host for this pane first.");
        if (string.IsNullOrEmpty(target.Path)) throw new InvalidOperationException("Open a folder in this pane first.");
        var dShare = ShareOf(target);
        var dstProv = await target.GetProviderAsync();
        var queued = 0;
        foreach (var p in paths)
        {
            var isDir = Directory.Exists(p);
            // Trailing separators are trimmed first so "D:\Photos\" gives the name "Photos"; a
            // drive root such as "D:\" gives an empty name and is skipped.
            var name = Path.GetFileName(p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (name.Length == 0) continue;
            // An empty local folder throws here; it is silently left out of the queued count.
            try { await EnqueueCopyAsync(AppState.ThisPc, "C$", p, isDir, dh, dShare, dstProv.Combine(target.Path, name)); queued++; }
            catch (InvalidOperationException ex) when (isDir && ex.Message.Contains("empty", StringComparison.OrdinalIgnoreCase)) { }
        }
        RefreshJobs();
        Status = $"{queued} item(s) queued for upload to {dh}.";
    });

    [RelayCommand]
    private Task RenameAsync() => RunAsync(async () =>
    {
        var pane = ActivePane;
        var sel = pane.Selected;
        // Exactly one selected item is required; the prompt starts with the current name.
        if (sel.Count != 1) { Status = "Select one item to rename."; return; }
        var host = pane.Host ?? throw new InvalidOperationException("Select a host first.");
        var row = sel[0];
        var name = Dialogs.Prompt("Rename", "New name", row.Name);
        // A blank answer or an unchanged name cancels the rename without a message.
        if (string.IsNullOrWhiteSpace(name) || name == row.Name) return;
        name = name.Trim();
        // Slashes would turn the new name into a path, so they are rejected.
        if (name.IndexOfAny(new[] { '\\', '/' }) >= 0)
            throw new ArgumentException("A name cannot contain slashes.");

        var r = await S.Files.RenameAsync(host, row.FullPath, name, ShareOf(pane));
        // The pane reloads only when Report signals success.
        if (Report(r, $"Renamed to {name}."))
            await pane.ReloadAsync();
    });

    [RelayCommand]
    private Task DeleteAsync() => RunAsync(async () =>
    {
        var pane = ActivePane;
        var sel = pane.Selected;
        if (sel.Count == 0) { Status = "Select files or folders first."; return; }
        var host = pane.Host ?? throw new InvalidOperationException("Select a host first.");

        var done = 0;
        // Items are deleted one at a time, and the loop stops at the first failure reported.
        foreach (var it in sel)
        {
            var r = await S.Files.DeleteAsync(host, it.Entry, ShareOf(pane));
            if (!Report(r, $"Deleted {done + 1} item(s).")) break;
            done++;
        }
        // Reloads after the loop, including after a partial failure.
        await pane.ReloadAsync();
    });

    [RelayCommand]
    private Task NewFolderAsync() => RunAsync(async () =>
    {
        var pane = ActivePane;
        if (string.IsNullOrEmpty(pane.Path)) { Status = "Open a folder first."; return; }
        var name = Dialogs.Prompt("New folder", "Folder name");
        if (string.IsNullOrWhiteSpace(name)) return;
        name = name.Trim();
        if (name.IndexOfAny(new[] { '\\', '/' }) >= 0) throw new ArgumentException("A name cannot contain slashes.");
        var prov = await pane.GetProviderAsync();
        // The provider call runs on the thread pool; the new folder goes inside the pane's current
        // folder.
        await Task.Run(() => prov.CreateDirectoryAsync(prov.Combine(pane.Path, name)));
        await pane.ReloadAsync();
        Status = $"Folder {name} created.";
    });

    [RelayCommand]
    private Task RefreshBothAsync() => RunAsync(async () =>
    {
        await Left.ReloadAsync();
        await Right.ReloadAsync();
    });

    private (FileRow Left, FileRow Right) PickCompareFiles()
    {
        var l = Left.Selected;
        var r = Right.Selected;
        // Always compares the left pane's file with the right pane's, whichever pane is active;
        // folders or multiple selections are rejected.
        if (l.Count != 1 || r.Count != 1 || l[0].IsDirectory || r[0].IsDirectory)
            throw new ArgumentException("Select exactly one file in each pane to compare.");
        return (l[0], r[0]);
    }

    [RelayCommand]
    private Task CompareFilesAsync() => RunAsync(async () =>
    {
        var (l, r) = PickCompareFiles();
        var lp = await Left.GetProviderAsync();
        var rp = await Right.GetProviderAsync();
        var result = await Task.Run(() => FileComparer.CompareAsync(lp, l.FullPath, rp, r.FullPath));

        CompareRows.Clear();
        CompareRows.Add(new CompareRow("File", l.FullPath, r.FullPath));
        CompareRows.Add(new CompareRow("Size", $"{BytesConverter.Format(result.LeftSize)} ({result.LeftSize:N0} bytes)",
                                       $"{BytesConverter.Format(result.RightSize)} ({result.RightSize:N0} bytes)"));
        CompareRows.Add(new CompareRow("Modified", result.LeftModifiedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                                       result.RightModifiedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")));
        // The comparer leaves the hashes null when the sizes differ, so a placeholder is shown
        // instead.
        CompareRows.Add(new CompareRow("SHA-256", result.LeftHash ?? "(not computed: sizes differ)",
                                       result.RightHash ?? "(not computed: sizes differ)"));
        // Equal content is checked first, then a size mismatch; what remains is same size with
        // differing hashes.
        CompareSummary = result.ContentEqual ? "Identical content."
                        : !result.SizeEqual ? "Different: the sizes differ."
                        : "Different: same size but the content (hash) differs.";
        Status = CompareSummary;
    }, "Comparing…");

    [RelayCommand]
    private Task TextDiffAsync() => RunAsync(async () =>
    {
        var (l, r) = PickCompareFiles();
        var lp = await Left.GetProviderAsync();
        var rp = await Right.GetProviderAsync();
        var result = await Task.Run(() => FileComparer.TextDiffAsync(lp, l.FullPath, rp, r.FullPath));
        // A refused diff clears the old lines and shows the comparer's own message, or a generic
        // one when it gives none.
        if (result.IsRefused)
        {
            DiffLines = new();
            Status = result.RefusalMessage ?? "Text diff refused.";
            StatusIsError = true;
            return;
        }
        // Inserted lines get "+ ", deleted "- ", unchanged two spaces, and every other kind "~ ";
        // Kind keeps the DiffPlex change type's name.
        DiffLines = result.Model.Lines.Select(x => new DiffRow(
            x.Type == DiffPlex.DiffBuilder.Model.ChangeType.Inserted ? "+ "
            : x.Type == DiffPlex.DiffBuilder.Model.ChangeType.Deleted ? "- "
            : x.Type == DiffPlex.DiffBuilder.Model.ChangeType.Unchanged ? "  " : "~ ",
            x.Text ?? "", x.Type.ToString())).ToList();
        // Counts Inserted, Deleted and Modified lines only; other kinds and unchanged lines do not
        // count as changes.
        var changed = DiffLines.Count(d => d.Kind is "Inserted" or "Deleted" or "Modified");
        CompareSummary = changed == 0 ? "No text differences."
            : $"{changed} changed line(s): green lines exist only in the right file, red lines only in the left.";
        Status = CompareSummary;
    }, "Diffing…");

    /// <summary>
    /// A blank field means no bound and returns null; a non-number or a negative value throws, and
    /// "10" becomes 10240 bytes.
    /// </summary>
    private static long? ParseKb(string text, string what)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (!long.TryParse(text.Trim(), out var kb) || kb < 0)
            throw new ArgumentException($"{what} must be a whole number of KB.");
        return kb * 1024L;
    }

    [RelayCommand]
    private Task SearchAsync() => RunAsync(async () =>
    {
        // A second search is ignored while one is running.
        if (IsSearching) return;
        var pane = ActivePane;
        if (string.IsNullOrEmpty(pane.Path))
            throw new InvalidOperationException("Open a folder in the active pane first.");
        var options = new FileSearchOptions
        {
            Pattern = string.IsNullOrWhiteSpace(SearchPattern) ? "*" : SearchPattern.Trim(),
            MinSize = ParseKb(SearchMinKb, "Minimum size"),
            MaxSize = ParseKb(SearchMaxKb, "Maximum size")
        };
        var prov = await pane.GetProviderAsync();
        var folder = pane.Path;
        // Stored in the field so CancelSearch can cancel it; the local copy is what gets disposed.
        var cts = _searchCts = new CancellationTokenSource();
        // SearchResults is bound to the UI, so each result found on the worker thread is added
        // through the dispatcher captured here.
        var dispatcher = System.Windows.Application.Current.Dispatcher;
        SearchResults.Clear();
        IsSearching = true;
        SearchSummary = "Searching…";
        try
        {
            // enumerate off the UI thread; results stream into the grid as they are found
            await Task.Run(async () =>
            {
                await foreach (var entry in FileSearch.SearchAsync(prov, folder, options, cts.Token))
                    await dispatcher.InvokeAsync(() => SearchResults.Add(new FileRow(entry)));
            });
            SearchSummary = $"{SearchResults.Count} result(s) in {folder}.";
        }
        catch (OperationCanceledException)
        {
            // Sets the summary and then rethrows, so the Status line below is skipped on
            // cancellation.
            SearchSummary = $"Cancelled after {SearchResults.Count} result(s).";
            throw;
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so a later search can start and
            // CancelSearch becomes a no-op.
            IsSearching = false;
            _searchCts = null;
            cts.Dispose();
        }
        Status = SearchSummary;
    });

    [RelayCommand]
    private void CancelSearch() => _searchCts?.Cancel();

    [ObservableProperty] private FileRow? _selectedSearchResult;

    [RelayCommand]
    private Task ShowInPaneAsync() => RunAsync(async () =>
    {
        if (SelectedSearchResult is not { } row) return;
        var prov = await ActivePane.GetProviderAsync();
        // A folder result opens itself in the active pane; a file result opens its parent folder.
        await ActivePane.LoadAsync(row.IsDirectory ? row.FullPath : prov.GetParent(row.FullPath));
    });

    /// <summary>
    /// Drops the plan and its context together, so ApplySyncAsync cannot run a stale plan.
    /// </summary>
    private void ClearPlan()
    {
        _plan = new();
        _planContext = null;
        SyncRows.Clear();
        HasPlan = false;
        SyncSummary = "No preview yet.";
    }

    [RelayCommand]
    private Task PreviewSyncAsync() => RunAsync(async () =>
    {
        // Clearing first means a preview that throws leaves no plan from an earlier preview
        // behind.
        ClearPlan();
        // The active pane is the source and the other pane the destination.
        var sp = ActivePane;
        var dp = OtherPane;
        var sh = sp.Host ?? throw new InvalidOperationException("Select a host for the source pane.");
        var dh = dp.Host ?? throw new InvalidOperationException("Select a host for the destination pane.");
        if (string.IsNullOrEmpty(sp.Path) || string.IsNullOrEmpty(dp.Path))
            throw new InvalidOperationException("Open a folder in both panes first.");
        // Same host, same share and the same folder (ignoring case) would sync a folder onto
        // itself.
        if (sh.Id == dh.Id && ShareOf(sp) == ShareOf(dp)
            && string.Equals(sp.Path, dp.Path, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Source and destination are the same folder.");
        var srcProv = await sp.GetProviderAsync();
        var dstProv = await dp.GetProviderAsync();
        var srcDir = sp.Path; var dstDir = dp.Path;
        var opts = new SyncOptions { DeleteExtraneous = SyncDeleteExtraneous, CompareByHash = SyncCompareByHash };
        var plan = await Task.Run(() => SyncPlanner.PlanAsync(srcProv, srcDir, dstProv, dstDir, opts));
        _plan = plan.ToList();
        // Captures where the plan applies, so later navigation in the panes does not redirect it.
        _planContext = (sh, srcDir, dh, dstDir, ShareOf(sp), ShareOf(dp));
        foreach (var p in _plan) SyncRows.Add(p);
        var adds = _plan.Count(p => p.Kind == SyncKind.Add);
        var upds = _plan.Count(p => p.Kind == SyncKind.Update);
        var dels = _plan.Count(p => p.Kind == SyncKind.Delete);
        // An empty plan means there is nothing to apply, so HasPlan stays false.
        HasPlan = _plan.Count > 0;
        SyncSummary = _plan.Count == 0 ? "Destination already matches the source."
            : $"{adds} to add, {upds} to update, {dels} to delete  ({srcDir} → {dstDir}).";
        Status = SyncSummary;
    }, "Comparing folders…");

    [RelayCommand]
    private Task ApplySyncAsync() => RunAsync(async () =>
    {
        // Requires stored context with both hosts set and a plan that is not empty; otherwise the
        // user is asked to preview first.
        if (_planContext is not ({ } sh, var srcDir, { } dh, var dstDir, var sShare, var dShare) || _plan.Count == 0)
        {
            Status = "Preview a sync first.";
            return;
        }
        // Passes a copy of the plan to the apply call.
        var plan = _plan.ToList();
        var r = await S.Files.ApplySyncAsync(plan, sh, srcDir, dh, dstDir, sShare, dShare);
        // On success the plan is cleared; on failure it stays, so it can be applied again.
        if (Report(r, $"Sync applied: {plan.Count} change(s)."))
            ClearPlan();
        // Both panes reload whether or not the sync succeeded.
        await Left.ReloadAsync();
        await Right.ReloadAsync();
    }, "Syncing…");
}
