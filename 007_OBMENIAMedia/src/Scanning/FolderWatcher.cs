/*
 * Keeps one file system watcher per library folder and filters its events down to supported audio
 * files. It batches those files into debounced sets of paths to rescan or to mark deleted. Every
 * event goes through EnqueuePath, which records the path under _lock and restarts a one-shot
 * timer. When the timer fires, ProcessPendingPaths snapshots both sets and works through them on a
 * background task through MediaScanner, handling deletions before new or changed files. The
 * watcher dictionary, both pending sets and the timer are shared across event threads and guarded
 * by the same lock.
 */
using Microsoft.Extensions.Logging;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Events;

namespace OBMENIA.Media.Scanning;

/// <summary>
/// Watches library folders for file system changes and triggers incremental scans.
/// </summary>
public sealed class FolderWatcher : IDisposable
{
    private readonly MediaScanner _scanner;
    private readonly IEventPublisher _eventPublisher;
    private readonly ILogger<FolderWatcher> _logger;

    /// <summary>
    /// Keyed by library folder Id; StartWatching disposes any earlier watcher for the same Id, so
    /// each folder has at most one.
    /// </summary>
    private readonly Dictionary<Guid, FileSystemWatcher> _watchers = new();
    private readonly Lock _lock = new();
    private Timer? _debounceTimer;
    /// <summary>
    /// The two pending sets never hold the same path at once, because EnqueuePath removes it from
    /// one when adding it to the other; paths compare case-insensitively, so a.mp3 and A.MP3 are
    /// one entry.
    /// </summary>
    private readonly HashSet<string> _pendingPaths = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _pendingDeleted = new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan DebounceInterval = TimeSpan.FromMilliseconds(500);

    public FolderWatcher(
        MediaScanner scanner,
        IEventPublisher eventPublisher,
        ILogger<FolderWatcher> logger)
    {
        _scanner = scanner;
        _eventPublisher = eventPublisher;
        _logger = logger;
    }

    /// <summary>Start watching a library folder for changes.</summary>
    public void StartWatching(LibraryFolder folder)
    {
        if (!folder.WatchEnabled || !Directory.Exists(folder.Path))
            return;

        using (_lock.EnterScope())
        {
            if (_watchers.ContainsKey(folder.Id))
                StopWatching(folder.Id);

            var watcher = new FileSystemWatcher(folder.Path)
            {
                IncludeSubdirectories = folder.Recursive,
                EnableRaisingEvents = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
            };

            watcher.Created += OnFileChanged;
            watcher.Changed += OnFileChanged;
            watcher.Deleted += OnFileDeleted;
            watcher.Renamed += OnFileRenamed;
            watcher.Error += OnWatcherError;

            _watchers[folder.Id] = watcher;
            _logger.LogInformation("[Watcher] Started watching folder {Path} (recursive={Recursive}, totalWatchers={Count})",
                folder.Path, folder.Recursive, _watchers.Count);
        }
    }

    /// <summary>Stop watching a library folder.</summary>
    public void StopWatching(Guid folderId)
    {
        using (_lock.EnterScope())
        {
            if (_watchers.Remove(folderId, out var watcher))
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
                _logger.LogInformation("Stopped watching folder {Id}", folderId);
            }
        }
    }

    /// <summary>Stop all watchers.</summary>
    public void StopAll()
    {
        using (_lock.EnterScope())
        {
            foreach (var (_, watcher) in _watchers)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }
            _watchers.Clear();
        }
    }

    private void OnFileChanged(object sender, FileSystemEventArgs e)
    {
        if (!MediaScanner.IsSupportedAudioFile(e.FullPath))
            return;

        _logger.LogDebug("[Watcher] FSW event {ChangeType} for {Path}", e.ChangeType, e.FullPath);
        EnqueuePath(e.FullPath, deleted: false);
    }

    private void OnFileDeleted(object sender, FileSystemEventArgs e)
    {
        if (!MediaScanner.IsSupportedAudioFile(e.FullPath))
            return;

        _logger.LogDebug("[Watcher] FSW DELETE event for {Path}", e.FullPath);
        EnqueuePath(e.FullPath, deleted: true);
    }

    private void OnFileRenamed(object sender, RenamedEventArgs e)
    {
        var oldSupported = MediaScanner.IsSupportedAudioFile(e.OldFullPath);
        var newSupported = MediaScanner.IsSupportedAudioFile(e.FullPath);

        // A rename is split in two, and each side is queued only if its extension is supported:
        // renaming a.tmp to a.mp3 only scans a.mp3, and renaming a.mp3 to a.bak only marks a.mp3
        // deleted.
        if (!oldSupported && !newSupported)
            return;

        _logger.LogDebug("[Watcher] FSW RENAME event {OldPath} -> {NewPath}", e.OldFullPath, e.FullPath);
        if (oldSupported)
            EnqueuePath(e.OldFullPath, deleted: true);
        if (newSupported)
            EnqueuePath(e.FullPath, deleted: false);
    }

    private void OnWatcherError(object sender, ErrorEventArgs e)
    {
        // The error is only logged; the watcher stays in _watchers and is not recreated.
        _logger.LogWarning(e.GetException(), "[Watcher] FileSystemWatcher error");
    }

    private void EnqueuePath(string path, bool deleted)
    {
        _logger.LogDebug("[Watcher] Enqueue path={Path} deleted={Deleted}", path, deleted);
        using (_lock.EnterScope())
        {
            // The latest event for a path wins: a delete followed by a recreate within one window
            // leaves it only in _pendingPaths, and the reverse leaves it only in _pendingDeleted.
            if (deleted)
            {
                _pendingDeleted.Add(path);
                _pendingPaths.Remove(path);
            }
            else
            {
                _pendingPaths.Add(path);
                _pendingDeleted.Remove(path);
            }

            // Replacing the timer on every event makes the batch fire 500 ms after the last event
            // rather than the first, so events at 0, 200 and 400 ms produce one batch at about 900
            // ms.
            _debounceTimer?.Dispose();
            _debounceTimer = new Timer(ProcessPendingPaths, null, DebounceInterval, Timeout.InfiniteTimeSpan);
        }
    }

    private void ProcessPendingPaths(object? state)
    {
        List<string> paths;
        List<string> deleted;

        using (_lock.EnterScope())
        {
            if (_pendingPaths.Count == 0 && _pendingDeleted.Count == 0)
                return;

            // Copy and clear under the lock, then do the slow work outside it, so new events keep
            // queuing for the next batch.
            paths = [.. _pendingPaths];
            deleted = [.. _pendingDeleted];
            _pendingPaths.Clear();
            _pendingDeleted.Clear();
        }

        _logger.LogInformation("[Watcher] ProcessPendingPaths: {DeletedCount} deleted, {NewCount} new/changed", deleted.Count, paths.Count);

        // The work runs as an unawaited task and the timer callback returns at once, so a later
        // batch can overlap this one.
        _ = Task.Run(async () =>
        {
            var processed = 0;
            foreach (var path in deleted)
            {
                try
                {
                    _logger.LogDebug("[Watcher] Marking deleted: {Path}", path);
                    await _scanner.MarkFileInvalidAsync(path);
                    processed++;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[Watcher] Error marking deleted file {Path}", path);
                }
            }

            foreach (var path in paths)
            {
                try
                {
                    _logger.LogDebug("[Watcher] Scanning new/changed: {Path}", path);
                    await ScanWithRetryAsync(path);
                    processed++;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[Watcher] Error processing watched file {Path}", path);
                }
            }

            // processed counts only calls that did not throw, so a batch in which every call
            // failed publishes no event.
            if (processed > 0)
            {
                _logger.LogInformation("[Watcher] Processed {Count} files, publishing LibraryUpdatedEvent", processed);
                await _eventPublisher.PublishAsync(new LibraryUpdatedEvent { FilesProcessed = processed });
            }
        });
    }

    /// <summary>
    /// Only IOException is retried, after waits of 500 ms and then 1000 ms. On the third attempt
    /// the filter no longer matches, so the exception reaches ProcessPendingPaths and is logged
    /// there; other exceptions fail at once.
    /// </summary>
    private async Task ScanWithRetryAsync(string path, int maxRetries = 3)
    {
        var attempt = 0;
        while (attempt < maxRetries)
        {
            try
            {
                await _scanner.ScanSingleFileAsync(path);
                break;
            }
            catch (IOException) when (attempt < maxRetries - 1)
            {
                await Task.Delay(500 * (attempt + 1));
            }
            attempt++;
        }
    }

    public void Dispose()
    {
        // Watchers are stopped first so no further events enqueue paths, then the debounce timer
        // is disposed.
        StopAll();
        _debounceTimer?.Dispose();
    }
}
