/*
 * Starts media-library scans on background tasks and returns a scan ID straight away. Callers can
 * list, wait for or cancel a scan by that ID. Each scan is registered in a concurrent dictionary
 * of handles, queued behind a one-slot semaphore, and runs against an IMediaLibrary resolved from
 * its own DI scope. Progress reports update the handle and are forwarded as throttled progress
 * events. Every outcome, whether finished, cancelled or failed, publishes one completion event,
 * then removes the handle and disposes its cancellation source before the next scan may enter.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Events;

namespace OBMENIA.Api.Services;

/// <summary>
/// Runs library file-system scans as background tasks with progress events and
/// cancellation, independent of any single HTTP request. Scans are serialized
/// (one at a time) because rescans are exclusive at the library service level.
/// Disposed on server shutdown, which cancels any in-flight scan.
/// </summary>
public sealed class LibraryScanCoordinator : IDisposable
{
    private readonly IServiceScopeFactory scopeFactory;
    private readonly IEventPublisher eventPublisher;
    private readonly ILogger<LibraryScanCoordinator> logger;
    /// <summary>
    /// A progress event goes out when at least this many milliseconds have passed since the
    /// previous one.
    /// </summary>
    private const int ThrottleMs = 200;
    /// <summary>
    /// A progress event also goes out on every file count that is a multiple of this value.
    /// </summary>
    private const int ThrottleFileInterval = 50;
    /// <summary>
    /// Holds queued and running scans keyed by scan ID; entries are removed by Cleanup when a scan
    /// ends, or all at once by Dispose.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ScanHandle> _active = new();
    /// <summary>
    /// Only one scan body runs at a time; later scans wait here while still listed as active.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LibraryScanCoordinator(
        IServiceScopeFactory scopeFactory, IEventPublisher eventPublisher, ILogger<LibraryScanCoordinator> logger)
    {
        this.scopeFactory = scopeFactory;
        this.eventPublisher = eventPublisher;
        this.logger = logger;
    }

    /// <summary>Start a background scan of one folder. Null if one is already active.</summary>
    public Guid? StartFolderScan(Guid folderId, string folderPath)
    {
        // Only blocks a second scan of the same folder. A folder scan and a scan-all can both be
        // registered, and they run one after the other through the gate.
        if (_active.Values.Any(h => h.FolderId == folderId)) return null;
        var handle = CreateHandle(folderId, folderPath);
        // The handle is stored before the task starts, so Cancel and ActiveScans can see the scan
        // even while it is still queued on the gate.
        _active[handle.ScanId] = handle;
        handle.Task = Task.Run(() => RunFolderScanAsync(handle));
        return handle.ScanId;
    }

    /// <summary>Start a background scan of every folder. Null if a scan is already active.</summary>
    public Guid? StartAllScan()
    {
        // A FolderId of null marks a scan-all handle, so at most one scan-all can be registered at
        // a time.
        if (_active.Values.Any(h => h.FolderId is null)) return null;
        var handle = CreateHandle(null, null);
        _active[handle.ScanId] = handle;
        handle.Task = Task.Run(() => RunAllScanAsync(handle));
        return handle.ScanId;
    }

    /// <summary>Waits for the scan to complete; completes immediately for unknown IDs.</summary>
    public async Task WaitForCompletionAsync(Guid scanId)
    {
        if (!_active.TryGetValue(scanId, out var handle)) return;
        // Faults are swallowed because the outcome has already been reported through the
        // completion event. Once Cleanup has removed the handle, the ID is unknown and this
        // returns at once.
        try { await handle.Task.ConfigureAwait(false); } catch { }
    }

    /// <summary>Request cancellation of the identified scan. False if it is not active.</summary>
    public bool Cancel(Guid scanId)
    {
        if (!_active.TryGetValue(scanId, out var handle)) return false;
        // Cleanup may dispose the source at the same moment, so a disposed source is ignored and
        // still counts as an active scan here.
        try { handle.Cts.Cancel(); } catch (ObjectDisposedException) { }
        return true;
    }

    /// <summary>
    /// Counts stay 0 until the first progress report, including for scans still waiting on the
    /// gate.
    /// </summary>
    public IReadOnlyList<ScanSnapshot> ActiveScans()
        => _active.Values.Select(h => new ScanSnapshot(
            h.ScanId, h.FolderId, h.FolderPath,
            ScannedFiles: h.Latest?.ScannedFiles ?? 0,
            TotalFiles: h.Latest?.TotalFiles ?? 0,
            StartedUtc: h.StartedUtc)).ToArray();

    /// <summary>
    /// StartedUtc is stamped at registration, so for a queued scan it includes the time spent
    /// waiting for the gate.
    /// </summary>
    private ScanHandle CreateHandle(Guid? folderId, string? folderPath) => new()
    {
        ScanId = Guid.NewGuid(),
        FolderId = folderId,
        FolderPath = folderPath,
        Cts = new CancellationTokenSource(),
        StartedUtc = DateTime.UtcNow
    };

    private async Task RunFolderScanAsync(ScanHandle handle)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        // Timing starts after the gate is acquired, so the reported Duration excludes queue time
        // while StartedUtc does not.
        var startTicks = Environment.TickCount64;
        try
        {
            // A fresh scope per scan, disposed when the scan ends, supplies the IMediaLibrary
            // instance used for this run only.
            using var scope = scopeFactory.CreateScope();
            var library = scope.ServiceProvider.GetRequiredService<IMediaLibrary>();
            var progress = BuildProgress(handle);
            // FolderId is non-null here because only StartFolderScan queues this method, and it
            // always passes a folder ID.
            await library.ScanFolderAsync(handle.FolderId!.Value, progress, handle.Cts.Token)
                .ConfigureAwait(false);
            await PublishCompleted(handle, startTicks, cancelled: false, failed: false, error: null)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation, whether from Cancel or from Dispose, is reported as a completed event
            // with Cancelled set and no error.
            await PublishCompleted(handle, startTicks, cancelled: true, failed: false, error: null)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Scan {ScanId} for folder {FolderId} failed", handle.ScanId, handle.FolderId);
            await PublishCompleted(handle, startTicks, cancelled: false, failed: true, error: ex.Message)
                .ConfigureAwait(false);
        }
        finally
        {
            // The handle is removed before the gate is released, so the next queued scan never
            // sees this one as still active.
            Cleanup(handle);
            _gate.Release();
        }
    }

    private async Task RunAllScanAsync(ScanHandle handle)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        var startTicks = Environment.TickCount64;
        try
        {
            using var scope = scopeFactory.CreateScope();
            var library = scope.ServiceProvider.GetRequiredService<IMediaLibrary>();
            var progress = BuildProgress(handle);
            await library.ScanAllAsync(progress, handle.Cts.Token).ConfigureAwait(false);
            await PublishCompleted(handle, startTicks, cancelled: false, failed: false, error: null)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            await PublishCompleted(handle, startTicks, cancelled: true, failed: false, error: null)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Scan-all {ScanId} failed", handle.ScanId);
            await PublishCompleted(handle, startTicks, cancelled: false, failed: true, error: ex.Message)
                .ConfigureAwait(false);
        }
        finally
        {
            Cleanup(handle);
            _gate.Release();
        }
    }

    private IProgress<ScanProgress> BuildProgress(ScanHandle handle)
    {
        return new SyncProgress(report =>
        {
            handle.Latest = report;
            var now = Environment.TickCount64;
            // The first report always emits, because LastEmitTicks starts at 0. For example file
            // 100 emits as a multiple of 50, while file 101 arriving 50 ms later is skipped. A
            // report marked IsComplete always emits.
            var emit = report.IsComplete
                       || report.ScannedFiles % ThrottleFileInterval == 0
                       || now - handle.LastEmitTicks >= ThrottleMs;
            if (!emit) return;
            handle.LastEmitTicks = now;
            // The returned task is not awaited, so Report returns without waiting for subscribers.
            eventPublisher.PublishAsync(new LibraryScanProgressEvent
            {
                ScanId = handle.ScanId,
                FolderId = handle.FolderId,
                FolderPath = handle.FolderPath,
                ScannedFiles = report.ScannedFiles,
                TotalFiles = report.TotalFiles,
                NewFiles = report.NewFiles,
                UpdatedFiles = report.UpdatedFiles,
                CurrentFile = report.CurrentFile
            });
        });
    }

    private async Task PublishCompleted(
        ScanHandle handle, long startTicks, bool cancelled, bool failed, string? error)
    {
        // The counts come from the last report received; a scan that ended before any report
        // publishes zeros.
        var latest = handle.Latest;
        var completed = new LibraryScanCompletedEvent
        {
            ScanId = handle.ScanId,
            FolderId = handle.FolderId,
            FolderPath = handle.FolderPath,
            ScannedFiles = latest?.ScannedFiles ?? 0,
            NewFiles = latest?.NewFiles ?? 0,
            UpdatedFiles = latest?.UpdatedFiles ?? 0,
            RemovedFiles = latest?.RemovedFiles ?? 0,
            Cancelled = cancelled,
            Failed = failed,
            ErrorMessage = error,
            Duration = TimeSpan.FromMilliseconds(Environment.TickCount64 - startTicks)
        };
        await eventPublisher.PublishAsync(completed).ConfigureAwait(false);

        // For example 3 new, 2 updated and 1 removed give FilesProcessed 6. This also applies to
        // cancelled or failed scans that changed files before they stopped.
        var filesChanged = completed.NewFiles + completed.UpdatedFiles + completed.RemovedFiles;
        if (filesChanged > 0)
        {
            await eventPublisher.PublishAsync(new LibraryUpdatedEvent { FilesProcessed = filesChanged })
                .ConfigureAwait(false);
        }
    }

    private void Cleanup(ScanHandle handle)
    {
        // Removing the handle first means Cancel can no longer find it once the source is
        // disposed, apart from a call already in progress.
        _active.TryRemove(handle.ScanId, out _);
        try { handle.Cts.Dispose(); } catch { }
    }

    public void Dispose()
    {
        // Cancels every registered scan, queued or running, and disposes its source. The scan
        // tasks then end through their cancellation paths.
        foreach (var handle in _active.Values)
        {
            try { handle.Cts.Cancel(); } catch { }
            try { handle.Cts.Dispose(); } catch { }
        }
        _active.Clear();
        _gate.Dispose();
    }

    private sealed class ScanHandle
    {
        public Guid ScanId { get; init; }
        public Guid? FolderId { get; init; }
        public string? FolderPath { get; init; }
        public required CancellationTokenSource Cts { get; init; }
        /// <summary>
        /// Written by the scan's reporting thread and read by ActiveScans and PublishCompleted.
        /// </summary>
        public ScanProgress? Latest { get; set; }
        public DateTime StartedUtc { get; init; }
        /// <summary>
        /// A plain field, updated only inside the progress handler to hold the tick time of the
        /// last emitted event.
        /// </summary>
        public long LastEmitTicks;
        public Task Task { get; set; } = Task.CompletedTask;
    }

    /// <summary>
    /// Runs the handler on the reporting thread, so every report is applied before the scan
    /// call returns.
    /// </summary>
    private sealed class SyncProgress : IProgress<ScanProgress>
    {
        /// <summary>
        /// Unlike Progress&lt;T&gt;, which posts each report to a captured context or the thread
        /// pool, calling the handler directly keeps reports in order. Latest therefore holds the
        /// final report by the time PublishCompleted reads it.
        /// </summary>
        private readonly Action<ScanProgress> handler;
        public SyncProgress(Action<ScanProgress> handler) => this.handler = handler;
        public void Report(ScanProgress value) => handler(value);
    }
}
