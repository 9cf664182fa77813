using System.Buffers;
using System.Security.Cryptography;
using Zenlavia.Core;

namespace Zenlavia.Transfer;

/// <summary>
/// Queues and executes transfers between two <see cref="IFileProvider"/> instances on worker threads.
/// Jobs survive restarts through an <see cref="ITransferStore"/>; interrupted jobs can be
/// resumed from the last persisted byte position.
/// </summary>
public sealed partial class TransferEngine : IAsyncDisposable, IDisposable
{
    private readonly ITransferStore _store;
    private readonly TransferEngineOptions _options;
    private readonly object _gate = new();
    private readonly Dictionary<long, Entry> _entries = new();
    private readonly LinkedList<Entry> _queue = new();
    private int _running;
    private bool _disposed;
    private const string IntegrityMessage = "Integrity check failed";
    private const int HeadCheckBytes = 1024 * 1024;

    public TransferEngine(ITransferStore store, TransferEngineOptions? options = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _options = options ?? new TransferEngineOptions();
        // With zero workers Pump would never start a job.
        if (_options.MaxParallel < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "MaxParallel must be at least 1.");
        }
        if (_options.BufferSize < 4 * 1024)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "BufferSize must be at least 4096.");
        }
    }

    /// <summary>Raised whenever a job changes state or progress.</summary>
    public event EventHandler<TransferJob>? JobChanged;

    /// <summary>Raised when a job reaches a terminal state (completed, failed, cancelled).</summary>
    public event EventHandler<TransferJob>? JobCompleted;

    public IReadOnlyList<TransferJob> Jobs
    {
        get
        {
            lock (_gate)
            {
                // Returns a copy sorted by id, so callers can enumerate it without holding the
                // lock.
                return _entries.Values.Select(e => e.Job).OrderBy(j => j.Id).ToList();
            }
        }
    }

    public TransferJob? GetJob(long id)
    {
        lock (_gate)
        {
            return _entries.TryGetValue(id, out var entry) ? entry.Job : null;
        }
    }

    /// <summary>Queues a single-file transfer. Returns once the job is stored and queued.</summary>
    public async Task<TransferJob> EnqueueAsync(
        TransferEndpoint source,
        TransferEndpoint destination,
        CancellationToken ct = default)
    {
        var stat = await source.Provider.StatAsync(source.Path, ct).ConfigureAwait(false)
            ?? throw new FileNotFoundException("Source file not found.", source.Path);
        if (stat.IsDirectory)
        {
            throw new ArgumentException("Source is a directory; use EnqueueFolderAsync.", nameof(source));
        }

        RejectSameFile(source, destination);
        return AddEntry(source, destination, stat.Size);
    }

    /// <summary>
    /// Refuses to queue a transfer whose source and destination are the very same file on the
    /// same provider. Case-insensitive for a case-insensitive volume exactly so that
    /// <c>movie.mkv</c> and <c>MOVIE.MKV</c> are caught too — and the one dangerous way this was
    /// reachable. Two panes showing the same folder let you select a file and press F5 with the
    /// same pane as the target. The job then copies into its own part file and replaces the
    /// original with it, so the original silently becomes a byte-for-byte copy of itself — and if
    /// the destination is case-insensitive, the replace collapses onto itself. Either way the file
    /// is destroyed with no error.
    /// </summary>
    private static void RejectSameFile(TransferEndpoint source, TransferEndpoint destination)
    {
        if (!SameProvider(source, destination))
        {
            return;
        }
        if (PathSafety.SameLocation(source.Provider, source.Path, destination.Path))
        {
            throw new IOException("The source and the destination are the same file. Nothing was copied.");
        }
    }

    /// <summary>
    /// Refuses a folder copy or move whose destination lies inside its own source on the same
    /// provider: <c>/videos</c> onto <c>/videos/sub</c> would otherwise walk the destination it is
    /// already writing into. Like <see cref="RejectSameFile"/> this rejects before a single job
    /// exists; it is applied by <see cref="EnqueueFolderAsync"/>.
    /// </summary>
    private static void RejectSelfNesting(TransferEndpoint source, TransferEndpoint destination)
    {
        if (!SameProvider(source, destination))
        {
            return;
        }
        if (PathSafety.IsSameOrInside(source.Provider, destination.Path, source.Path))
        {
            throw new IOException(
                "A folder cannot be copied into itself or into one of its own subfolders. Nothing was copied.");
        }
    }

    /// <summary>
    /// Two endpoints are on the same provider when they share the provider instance or the
    /// provider key.
    /// </summary>
    private static bool SameProvider(TransferEndpoint a, TransferEndpoint b)
    {
        // Either test is enough: the same instance under a different key, or different instances
        // sharing a key, both count as one provider.
        return ReferenceEquals(a.Provider, b.Provider)
            || string.Equals(a.ProviderKey, b.ProviderKey, StringComparison.Ordinal);
    }

    /// <summary>Queues a recursive folder transfer; the destination folder is created up front.</summary>
    public async Task<IReadOnlyList<TransferJob>> EnqueueFolderAsync(
        TransferEndpoint sourceFolder,
        TransferEndpoint destinationFolder,
        CancellationToken ct = default)
    {
        var destination = destinationFolder.Provider;
        // Checked before anything is created, so a rejected folder copy leaves no directories
        // behind.
        RejectSelfNesting(sourceFolder, destinationFolder);
        await destination.CreateDirectoryAsync(destinationFolder.Path, ct).ConfigureAwait(false);
        var jobs = new List<TransferJob>();
        // Directories are created as the walk reaches them, before their files are queued. Files
        // already queued start immediately, so a walk that throws partway leaves earlier jobs
        // queued or running.
        foreach (var (relativePath, stat) in await TreeWalker.WalkAsync(sourceFolder.Provider, sourceFolder.Path, ct).ConfigureAwait(false))
        {
            var target = TreeWalker.Resolve(destination, destinationFolder.Path, relativePath);
            if (stat.IsDirectory)
            {
                await destination.CreateDirectoryAsync(target, ct).ConfigureAwait(false);
            }
            else
            {
                jobs.Add(AddEntry(
                    sourceFolder with { Path = stat.FullPath },
                    destinationFolder with { Path = target },
                    stat.Size));
            }
        }

        return jobs;
    }

    /// <summary>Re-adopts incomplete jobs from a previous session and re-queues them.</summary>
    public Task<IReadOnlyList<TransferJob>> RestoreAsync(
        Func<string, IFileProvider> resolve,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(resolve);
        var restored = new List<TransferJob>();
        foreach (var record in _store.Incomplete())
        {
            ct.ThrowIfCancellationRequested();
            // The id check is made before parsing so a job already tracked in this session is
            // neither re-queued nor reported twice.
            lock (_gate)
            {
                if (_disposed || _entries.ContainsKey(record.Id))
                {
                    continue;
                }
            }

            // Any persisted progress, or a Running or Paused state, means a part file or chunk map
            // may exist and should be reused rather than discarded.
            bool wasRunning = record.Transferred > 0 || record.State is TransferState.Running or TransferState.Paused;
            var job = new TransferJob(record);
            job.SetTransferred(record.Transferred);
            try
            {
                var source = ParseUri(record.SourceUri, resolve);
                var destination = ParseUri(record.DestUri, resolve);
                // Started decides whether a later cancel deletes part and map files. A job that
                // never ran or wrote nothing has none.
                var entry = new Entry(job, source, destination, resume: wasRunning)
                {
                    Started = record.Transferred > 0 || record.State == TransferState.Running
                };
                lock (_gate)
                {
                    record.State = TransferState.Queued;
                    _entries[record.Id] = entry;
                    _queue.AddLast(entry);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A job that cannot be restored is persisted and reported as Failed but never
                // enters _entries, so GetJob, Pause and Cancel will not find it.
                record.State = TransferState.Failed;
                record.Error = "Cannot restore job: " + ex.Message;
                record.EndMs = Now();
            }
            Persist(job);
            Raise(JobChanged, job);
            restored.Add(job);
        }

        Pump();
        return Task.FromResult<IReadOnlyList<TransferJob>>(restored);
    }

    /// <summary>Stops a running job (or dequeues a pending one); the destination part file is kept for resume.</summary>
    public bool Pause(long id)
    {
        TransferJob job;
        lock (_gate)
        {
            if (!_entries.TryGetValue(id, out var entry))
            {
                return false;
            }

            job = entry.Job;
            switch (job.State)
            {
                case TransferState.Queued:
                    _queue.Remove(entry);
                    job.Record.State = TransferState.Paused;
                    break;
                case TransferState.Running when entry.Stop == StopReason.None:
                    entry.Stop = StopReason.Pause;
                    // Cts can be null here only after the worker's finally has run. Persisting and
                    // raising are left to the worker's HandleStopAsync.
                    entry.Cts?.Cancel();
                    return true;
                default:
                    return false;
            }
        }

        Persist(job);
        Raise(JobChanged, job);
        return true;
    }

    /// <summary>Returns a paused job to the queue; it continues from its persisted position.</summary>
    public bool Resume(long id)
    {
        TransferJob job;
        lock (_gate)
        {
            if (_disposed || !_entries.TryGetValue(id, out var entry) || entry.Job.State != TransferState.Paused)
            {
                return false;
            }

            job = entry.Job;
            job.Record.State = TransferState.Queued;
            _queue.AddLast(entry);
        }

        Persist(job);
        Raise(JobChanged, job);
        Pump();
        return true;
    }

    /// <summary>Cancels a job: a running one is interrupted (its part file removed), a pending or paused one is removed.</summary>
    public bool Cancel(long id)
    {
        Entry entry;
        lock (_gate)
        {
            if (!_entries.TryGetValue(id, out entry!))
            {
                return false;
            }

            switch (entry.Job.State)
            {
                case TransferState.Running when entry.Stop == StopReason.None:
                    entry.Stop = StopReason.Cancel;
                    entry.Cts?.Cancel();
                    return true;
                // A pause is already under way and the token already cancelled. Switching the
                // reason is enough, because HandleStopAsync reads it under this lock.
                case TransferState.Running when entry.Stop == StopReason.Pause:
                    entry.Stop = StopReason.Cancel;
                    return true;
                case TransferState.Queued:
                case TransferState.Paused:
                    _queue.Remove(entry);
                    break;
                default:
                    return false;
            }
        }

        // Not awaited: deleting the part file may touch a slow remote provider. Queued and Paused
        // jobs have no worker, so this call finishes them.
        _ = FinishCancelledAsync(entry);
        return true;
    }

    /// <summary>Completes when a job reaches a terminal state; returns the job.</summary>
    public Task<TransferJob> WaitForCompletionAsync(long id, CancellationToken ct = default)
    {
        Entry? entry;
        lock (_gate)
        {
            _entries.TryGetValue(id, out entry);
        }
        // A job that is already terminal returns at once. An unknown id throws synchronously here
        // instead of returning a faulted task.
        return entry?.Done.Task.WaitAsync(ct)
               ?? throw new KeyNotFoundException($"Unknown transfer job {id}.");
    }

    /// <summary>Re-hashes both ends and compares them. On mismatch the job is marked failed.</summary>
    public async Task<bool> VerifyAsync(long id, CancellationToken ct = default)
    {
        Entry entry;
        lock (_gate)
        {
            if (!_entries.TryGetValue(id, out entry!))
            {
                throw new KeyNotFoundException($"Unknown transfer job {id}.");
            }
        }

        var job = entry.Job;
        var (ok, hash) = await HashesMatchAsync(entry, ct).ConfigureAwait(false);
        job.Record.Verified = ok;
        // The hash is recorded only on a match. A mismatch clears it and fails the job.
        job.Record.Hash = ok ? hash : "";
        if (!ok)
        {
            job.Record.State = TransferState.Failed;
            job.Record.Error = IntegrityMessage;
            Persist(job);
            Raise(JobChanged, job);
        }
        else
        {
            Persist(job);
        }
        return ok;
    }

    public async ValueTask DisposeAsync()
    {
        List<Task> running;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            running = new List<Task>();
            foreach (var entry in _entries.Values)
            {
                // Only entries with a live worker are stopped. Queued entries are left as they are
                // in the store.
                if (entry.Worker is { } worker && entry.Cts is { } cts)
                {
                    // A pause or cancel already asked for is kept, so a cancelled job still ends cancelled.
                    if (entry.Stop == StopReason.None) entry.Stop = StopReason.Shutdown;
                    cts.Cancel();
                    running.Add(worker);
                }
            }
        }

        await Task.WhenAll(running).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Blocks until every running worker has stopped.
        DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    // ---------------------------------------------------------------- scheduling

    private TransferJob AddEntry(TransferEndpoint source, TransferEndpoint destination, long size)
    {
        var record = new TransferRecord
        {
            SourceUri = source.Uri,
            DestUri = destination.Uri,
            Size = size,
            State = TransferState.Queued,
            StartMs = Now()
        };
        // The store assigns the id, which then keys _entries.
        record.Id = _store.Add(record);

        var job = new TransferJob(record);
        var entry = new Entry(job, source, destination, resume: false);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _entries[record.Id] = entry;
            _queue.AddLast(entry);
        }

        Raise(JobChanged, job);
        Pump();
        return job;
    }

    /// <summary>Starts queued jobs up to <see cref="TransferEngineOptions.MaxParallel"/>. Never blocks.</summary>
    private void Pump()
    {
        var started = new List<TransferJob>();
        lock (_gate)
        {
            while (!_disposed && _running < _options.MaxParallel && _queue.First is { } node)
            {
                var entry = node.Value;
                _queue.RemoveFirst();
                // Clears any reason left from an earlier pause so the new run starts clean.
                // Started is set before the worker exists, so a cancel at any later point also
                // removes a part file.
                entry.Stop = StopReason.None;
                entry.Started = true;
                entry.Cts = new CancellationTokenSource();
                entry.Job.Record.State = TransferState.Running;
                _running++;
                // Started on the thread pool; RunAsync takes _gate only in its finally, so
                // starting it while holding the lock cannot deadlock.
                entry.Worker = Task.Run(() => RunAsync(entry));
                started.Add(entry.Job);
            }
        }

        // Persisting and raising happen outside the lock so a slow store or event handler never
        // blocks other callers.
        foreach (var job in started)
        {
            Persist(job);
            Raise(JobChanged, job);
        }
    }

    private async Task RunAsync(Entry entry)
    {
        var job = entry.Job;
        try
        {
            await TransferCoreAsync(entry, entry.Cts!.Token).ConfigureAwait(false);
            job.Record.State = TransferState.Completed;
            job.Record.EndMs = Now();
            job.Eta = TimeSpan.Zero;
            Persist(job);
            Raise(JobChanged, job);
            Raise(JobCompleted, job);
            entry.Done.TrySetResult(job);
        }
        catch (OperationCanceledException) when (entry.Stop != StopReason.None)
        {
            await HandleStopAsync(entry).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            job.Record.State = TransferState.Failed;
            job.Record.Error = ex.Message;
            job.Record.EndMs = Now();
            job.SpeedBytesPerSecond = 0;
            job.Eta = null;
            Persist(job);
            Raise(JobChanged, job);
            Raise(JobCompleted, job);
            entry.Done.TrySetResult(job);
        }
        finally
        {
            // The slot is released and the token disposed under the lock, so Pause and Cancel
            // never see a disposed Cts. Pump then fills the freed slot.
            lock (_gate)
            {
                entry.Cts?.Dispose();
                entry.Cts = null;
                entry.Worker = null;
                _running--;
            }
            Pump();
        }
    }

    private async Task HandleStopAsync(Entry entry)
    {
        var job = entry.Job;
        job.SpeedBytesPerSecond = 0;
        job.Eta = null;

        lock (_gate)
        {
            // Read under the lock Cancel takes: a Cancel that finds the job still running leaves
            // it to this worker, and one that finds it Paused finishes it itself.
            if (entry.Stop != StopReason.Cancel)
            {
                entry.Resume = true;
                job.Record.State = TransferState.Paused;
            }
        }
        if (entry.Stop == StopReason.Cancel)
        {
            await FinishCancelledAsync(entry).ConfigureAwait(false);
            return;
        }

        Persist(job);
        Raise(JobChanged, job);
    }

    /// <summary>Marks a job cancelled and removes its partial destination file, if it ever wrote one.</summary>
    private async Task FinishCancelledAsync(Entry entry)
    {
        var job = entry.Job;
        try
        {
            if (entry.Started)
            {
                await entry.Destination.Provider.DeleteAsync(PartFiles.PartPath(entry.Destination.Path), false).ConfigureAwait(false);
                // Nested try because a non-chunked job never writes a map, and a missing map must
                // not skip the outer steps.
                try { await entry.Destination.Provider.DeleteAsync(PartFiles.MapPath(entry.Destination.Path), false).ConfigureAwait(false); } catch (Exception) { }
            }
        }
        catch (Exception)
        {
            // Best effort: the destination may itself be the remote end that made the job fail.
        }
        finally
        {
            job.Record.State = TransferState.Cancelled;
            job.Record.EndMs = Now();
            job.SpeedBytesPerSecond = 0;
            job.Eta = null;
            // Persist may fail on a broken store. Done must still complete, or waiters hang.
            try { Persist(job); } catch (Exception) { }
            Raise(JobChanged, job);
            Raise(JobCompleted, job);
            entry.Done.TrySetResult(job);
        }
    }

    // ---------------------------------------------------------------- transfer

    /// <summary>
    /// Free space is asked for rather than discovered by failing mid-copy. Only providers that can
    /// answer (<see cref="IFreeSpaceProvider"/>) are checked, and only when the switch is on.
    /// </summary>
    private void EnsureFreeSpace(TransferEndpoint dst, long needed)
    {
        if (_options.MinFreeAfter <= 0 || needed <= 0 || dst.Provider is not IFreeSpaceProvider freeProvider)
        {
            return;
        }
        var free = freeProvider.FreeBytes(dst.Path);
        // A null answer skips the check. Example: 10 GB free, 9.5 GB needed, MinFreeAfter 1 GB
        // leaves 0.5 GB, which is below 1 GB, so this throws.
        if (free is { } bytes && bytes - needed < _options.MinFreeAfter)
        {
            throw new IOException(
                $"Not enough free space on the destination: the copy needs {FormatBytes(needed)} and the volume has {FormatBytes(bytes)} free (ZENLAVIA keeps {FormatBytes(_options.MinFreeAfter)} spare).");
        }
    }

    /// <summary>
    /// 1 &lt;&lt; 30 is 1073741824, so 1610612736 prints "1.5 GB"; anything smaller prints in MB,
    /// for example 524288000 as "500.0 MB".
    /// </summary>
    private static string FormatBytes(long n) => n >= 1 << 30 ? $"{n / 1073741824.0:0.0} GB" : $"{n / 1048576.0:0.0} MB";

    private static async Task<bool> HeadMatchesAsync(
        TransferEndpoint src, TransferEndpoint part, long length, CancellationToken ct)
    {
        try
        {
            var srcHash = await HeadHashAsync(src, length, ct).ConfigureAwait(false);
            var partHash = await HeadHashAsync(part, length, ct).ConfigureAwait(false);
            return srcHash == partHash;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }

    private static async Task<string> HeadHashAsync(TransferEndpoint e, long length, CancellationToken ct)
    {
        await using var s = await e.Provider.OpenReadAsync(e.Path, 0, ct).ConfigureAwait(false);
        // length is cast to int for reads, so it must fit in an int.
        var buf = new byte[length];
        int got = 0;
        while (got < length)
        {
            var n = await s.ReadAsync(buf.AsMemory(got, (int)(length - got)), ct).ConfigureAwait(false);
            if (n == 0)
            {
                break;
            }
            got += n;
        }

        // The byte count is appended so a shorter file whose bytes match the start of a longer one
        // still gives a different value, for example "…:1048576" versus "…:4096".
        return Convert.ToHexString(SHA256.HashData(buf.AsSpan(0, got))) + ":" + got;
    }

    private async Task TransferFromAsync(
        Entry entry, TransferEndpoint part, long size, long offset, bool chunked, long sourceStamp,
        CancellationToken ct)
    {
        var job = entry.Job;
        var source = entry.Source;
        var destination = entry.Destination;
        // A chunked copy starts from its chunk map (CopyChunkedAsync); a zero here would show a
        // resumed job at 0 bytes until the map is read.
        if (!chunked)
        {
            // Progress starts at the resume offset so a resumed job never shows a drop to zero.
            job.SetTransferred(offset);
        }

        var dst = destination.Provider;
        var src = source;
        var parent = dst.GetParent(destination.Path);
        // When GetParent returns the path itself, no directory is created.
        if (parent != destination.Path)
        {
            await dst.CreateDirectoryAsync(parent, ct).ConfigureAwait(false);
        }

        string? chunkHash = null;
        if (chunked)
        {
            chunkHash = await CopyChunkedAsync(entry, part, size, sourceStamp, ct).ConfigureAwait(false);
        }
        else if (offset < size || size == 0)
        {
            await CopyAsync(job, src, part, offset, size, ct).ConfigureAwait(false);
        }

        var partStat = await dst.StatAsync(part.Path, ct).ConfigureAwait(false);
        // Catches a short write, a missing part file, and a part file longer than the source.
        if (partStat is null || partStat.Size != size)
        {
            throw new IOException($"Destination size mismatch: expected {size} bytes, found {partStat?.Size ?? 0}.");
        }

        if (chunked)
        {
            // The prefix keeps a composite chunk hash apart from a provider whole-file hash in the
            // stored record.
            job.Record.Hash = "chunks-sha256:" + chunkHash;
            job.Record.Verified = true;
        }
        else if (_options.VerifyAfterTransfer)
        {
            // Compares the source with the part file, before the rename, so a mismatch never
            // reaches the real name.
            var (ok, hash) = await HashesMatchAsync(src, part, ct).ConfigureAwait(false);
            if (!ok)
            {
                throw new InvalidDataException(IntegrityMessage);
            }
            job.Record.Hash = hash;
            job.Record.Verified = true;
        }

        // The destination never holds the half-written file under its real name: it is renamed over
        // the target only now that every byte is in place and, when asked, verified. Cancelling is
        // deliberately not honoured past this point, so the rename is never interrupted.
        ct.ThrowIfCancellationRequested();
        await dst.ReplaceAsync(part.Path, destination.Path).ConfigureAwait(false);
    }

    /// <summary>
    /// Streams the source into the destination part file range by range, with parallel range
    /// reads and a committed map for mid-download resume. If the committed map claims a range
    /// that the destination no longer holds, or the source identity changed, the part file is
    /// recreated from zero rather than stitched from mixed sources.
    /// </summary>
    private async Task<string> CopyChunkedAsync(
        Entry entry,
        TransferEndpoint part,
        long size,
        long sourceStamp,
        CancellationToken ct)
    {
        var job = entry.Job;
        // The chunked path requires a range-capable destination; any other provider throws
        // InvalidCastException here.
        var dest = (IRangeFileProvider)part.Provider;
        // The loop runs at most twice. A resumed first attempt that fails verification gets one
        // fresh retry; any other failure throws below.
        var mapPath = PartFiles.MapPath(entry.Destination.Path);

        for (int attempt = 0; ; attempt++)
        {
            ChunkMap? map = null;
            bool resumed = false;

            // A map is loaded only on the first attempt of a resumed job.
            if (entry.Resume && attempt == 0 && await dest.StatAsync(mapPath, ct).ConfigureAwait(false) is not null)
            {
                using var ms = new MemoryStream();
                var stream = await dest.OpenReadAsync(mapPath, 0, ct).ConfigureAwait(false);
                await using (stream.ConfigureAwait(false))
                {
                    await stream.CopyToAsync(ms, ct).ConfigureAwait(false);
                }

                // TryLoad yields null when the stored map does not fit this size, chunk size or
                // source stamp, so a changed source restarts from zero instead of being stitched
                // onto old bytes.
                map = ChunkMap.TryLoad(ms.ToArray(), size, _options.ChunkSize, sourceStamp);
                resumed = map is not null;
            }

            map ??= new ChunkMap(size, _options.ChunkSize, sourceStamp);

            // Only a fresh start (or a corrupt map) discards; a good resume keeps what is on disk.
            if (!resumed)
            {
                // Failure to delete is ignored because a fresh start may have no part file yet,
                // but cancellation still propagates.
                try { await dest.DeleteAsync(part.Path, false, ct).ConfigureAwait(false); } catch (Exception ex) when (ex is not OperationCanceledException) { }
            }

            long total = map.DoneBytes();
            job.SetTransferred(total);
            var gate = new object();
            long lastReport = System.Diagnostics.Stopwatch.GetTimestamp();
            // speedTotal starts at the bytes the map already counts, so a resumed job reports its
            // true position and a correct remaining ETA.
            long sinceReport = 0, speedTotal = total;
            double speed = 0;
            long capturedSize = size;

            // Chunk workers call this concurrently, hence the local lock. Persist and Raise run
            // outside it and only once per progress interval.
            Action<long> progress = n =>
            {
                lock (gate)
                {
                    speedTotal += n;
                    sinceReport += n;
                    job.SetTransferred(speedTotal);
                    var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(lastReport);
                    if (elapsed >= _options.ProgressInterval)
                    {
                        var inst = sinceReport / elapsed.TotalSeconds;
                        // Exponential smoothing: with a previous 10 MB/s and an instant 20 MB/s
                        // the new speed is 0.3*20 + 0.7*10 = 13 MB/s. The first sample is taken as
                        // is.
                        speed = speed == 0 ? inst : 0.3 * inst + 0.7 * speed;
                        job.SpeedBytesPerSecond = speed;
                        // Speeds of 1 B/s or less give no ETA rather than a huge or infinite one.
                        job.Eta = speed > 1 ? TimeSpan.FromSeconds(Math.Max(0, capturedSize - speedTotal) / speed) : null;
                        lastReport = System.Diagnostics.Stopwatch.GetTimestamp();
                        sinceReport = 0;
                    }
                    else
                    {
                        return;
                    }
                }
                Persist(job);
                Raise(JobChanged, job);
            };

            Func<byte[], Task> persistMap = async bytes =>
            {
                // Written with CancellationToken.None so a pause cannot leave a half-written map.
                // The map is what a later resume trusts.
                var s = await dest.OpenWriteAsync(mapPath, 0, CancellationToken.None).ConfigureAwait(false);
                await using var _ = s.ConfigureAwait(false);
                await s.WriteAsync(bytes).ConfigureAwait(false);
            };

            await ChunkedCopier.CopyAsync(
                entry.Source.Provider,
                entry.Source.Path,
                dest,
                part.Path,
                map,
                _options.ChunkWorkers,
                progress,
                persistMap,
                ct).ConfigureAwait(false);

            // The destination is read back and checked against the chunk map. A mismatch after a
            // resumed first attempt is retried once from zero; any other mismatch fails the job.
            var bad = await ChunkedCopier.VerifyAsync(dest, part.Path, map, _options.ChunkWorkers, ct).ConfigureAwait(false);
            if (bad.Count == 0)
            {
                try
                {
                    await dest.DeleteAsync(mapPath, false, CancellationToken.None).ConfigureAwait(false);
                }
                catch
                {
                }
                return map.CompositeHash();
            }
            // The map is removed on a mismatch too, so a later resume cannot trust ranges that
            // failed verification.
            try
            {
                await dest.DeleteAsync(mapPath, false, CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
            }

            // Any attempt after the first, or a first attempt that started fresh, has no better
            // source to retry from.
            if (attempt > 0 || !resumed)
            {
                throw new InvalidDataException(IntegrityMessage);
            }

            // Something on the destination is wrong and only a resumed attempt is being trusted —
            // recopy from zero once rather than handing a corrupt file over.
        }
    }

    /// <summary>Copies bytes from <paramref name="src"/> to <paramref name="dst"/> from the given offset, persisting progress at each progress interval.</summary>
    private async Task CopyAsync(TransferJob job, TransferEndpoint src, TransferEndpoint dst, long offset, long size, CancellationToken ct)
    {
        var bufferSize = _options.BufferSize;
        var buffer = ArrayPool<byte>.Shared.Rent(bufferSize);
        try
        {
            await using var input = await src.Provider.OpenReadAsync(src.Path, offset, ct).ConfigureAwait(false);
            // Reads and writes both begin at offset, so a resumed copy continues where the part
            // file left off.
            await using var output = await dst.Provider.OpenWriteAsync(dst.Path, offset, ct).ConfigureAwait(false);

            long transferred = offset;
            long lastReport = System.Diagnostics.Stopwatch.GetTimestamp();
            long bytesSinceReport = 0;
            double speed = 0;
            int read;
            // Rented arrays can be larger than requested; reads stay within BufferSize so the
            // chunk size stays fixed.
            while ((read = await input.ReadAsync(buffer.AsMemory(0, bufferSize), ct).ConfigureAwait(false)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                transferred += read;
                bytesSinceReport += read;
                job.SetTransferred(transferred);

                var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(lastReport);
                if (elapsed >= _options.ProgressInterval)
                {
                    var instantaneous = bytesSinceReport / elapsed.TotalSeconds;
                    speed = speed == 0 ? instantaneous : 0.3 * instantaneous + 0.7 * speed;
                    job.SpeedBytesPerSecond = speed;
                    job.Eta = speed > 1 ? TimeSpan.FromSeconds(Math.Max(0, size - transferred) / speed) : null;
                    lastReport = System.Diagnostics.Stopwatch.GetTimestamp();
                    bytesSinceReport = 0;
                    // Progress is persisted only once per interval, so after a crash the stored
                    // position can lag the bytes already in the part file.
                    Persist(job);
                    Raise(JobChanged, job);
                }
            }

            // Flushed before returning so the size check in TransferFromAsync sees every byte.
            await output.FlushAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    private static Task<(bool Ok, string Hash)> HashesMatchAsync(Entry entry, CancellationToken ct)
    {
        // Exposed for VerifyAsync against the entry's endpoints.
        return HashesMatchAsync(entry.Source, entry.Destination, ct);
    }

    private static async Task<(bool Ok, string Hash)> HashesMatchAsync(TransferEndpoint source, TransferEndpoint destination, CancellationToken ct)
    {
        var srcTask = source.Provider.HashAsync(source.Path, ct);
        var dstTask = destination.Provider.HashAsync(destination.Path, ct);
        var hashes = await Task.WhenAll(srcTask, dstTask).ConfigureAwait(false);
        // Case-insensitive because providers may render hex digests in different case. The source
        // hash is the one recorded.
        return (string.Equals(hashes[0], hashes[1], StringComparison.OrdinalIgnoreCase), hashes[0]);
    }

    // ---------------------------------------------------------------- helpers

    /// <summary>
    /// Splits a stored <c>providerKey|path</c> URI back into its endpoint.
    /// </summary>
    private static TransferEndpoint ParseUri(string uri, Func<string, IFileProvider> resolve)
    {
        var sep = uri.IndexOf('|');
        // A separator at index 0 (empty key) or none at all is rejected. The split uses the first
        // '|', so "local|/a|b" gives key "local" and path "/a|b".
        if (sep <= 0)
        {
            throw new FormatException("Transfer URI must have the form 'providerKey|path'.");
        }

        var key = uri[..sep];
        return new TransferEndpoint(key, resolve(key), uri[(sep + 1)..]);
    }

    private void Persist(TransferJob job) => _store.Update(job.Record);

    private void Raise(EventHandler<TransferJob>? handler, TransferJob job)
    {
        try
        {
            handler?.Invoke(this, job);
        }
        catch (Exception)
        {
            // A UI handler must never break the engine.
        }
    }

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private enum StopReason
    {
        None,
        Pause,
        Cancel,
        Shutdown
    }

    private sealed class Entry
    {
        public Entry(TransferJob job, TransferEndpoint source, TransferEndpoint destination, bool resume)
        {
            Job = job;
            Source = source;
            Destination = destination;
            Resume = resume;
            // Continuations run asynchronously, so a waiter's code never runs inline on a worker
            // thread while it finishes the job.
            Done = new TaskCompletionSource<TransferJob>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public TransferJob Job { get; }
        public TransferEndpoint Source { get; }
        public TransferEndpoint Destination { get; }
        /// <summary>
        /// True when the part file and chunk map on the destination should be reused rather than
        /// discarded.
        /// </summary>
        public bool Resume { get; set; }
        public bool Started { get; set; }
        public StopReason Stop { get; set; }
        public CancellationTokenSource? Cts { get; set; }
        /// <summary>
        /// Cts and Worker are non-null only while a worker runs; RunAsync's finally clears both.
        /// </summary>
        public Task? Worker { get; set; }
        public TaskCompletionSource<TransferJob> Done { get; }
    }
}
