/*
 * Turns audio files on disk into database records. A folder scan walks every supported file and
 * skips files whose stored record is valid and unchanged. It re-reads the tags of the rest,
 * upserts them, and then has the database mark this folder's records that were not found as
 * invalid. Single-file scans and invalidation serve incremental updates, and IsSupportedAudioFile
 * is the extension filter shared with folder enumeration.
 */
using Microsoft.Extensions.Logging;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Media.Database;

namespace OBMENIA.Media.Scanning;

/// <summary>
/// Scans library folders for audio files, extracts tags via BassTagReader,
/// and upserts records into the SQLite database.
/// </summary>
public sealed class MediaScanner
{
    /// <summary>
    /// Matched against Path.GetExtension output, so each entry includes the leading dot, and the
    /// comparer lets .MP3 match .mp3.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".flac", ".wav", ".ogg", ".m4a", ".aac", ".wma", ".opus", ".aiff", ".ape"
    };

    private readonly MediaDatabase _db;
    private readonly BassTagReader _tagReader;
    private readonly ILogger<MediaScanner> _logger;

    public MediaScanner(
        MediaDatabase db,
        BassTagReader tagReader,
        ILogger<MediaScanner> logger)
    {
        _db = db;
        _tagReader = tagReader;
        _logger = logger;
    }

    /// <summary>
    /// Performs a scan of the specified library folder.
    /// Reports progress via the optional callback.
    /// </summary>
    public async Task ScanFolderAsync(LibraryFolder folder, IProgress<ScanProgress>? progress = null, CancellationToken ct = default)
    {
        _logger.LogInformation("Starting scan of folder {Path} (recursive={Recursive})", folder.Path, folder.Recursive);

        if (!Directory.Exists(folder.Path))
        {
            _logger.LogWarning("Folder does not exist: {Path}", folder.Path);
            return;
        }

        var searchOption = folder.Recursive
            ? SearchOption.AllDirectories
            : SearchOption.TopDirectoryOnly;

        // Materialized up front so the total is known for progress reports; files added during the
        // scan are not picked up.
        var audioFiles = EnumerateAudioFiles(folder.Path, searchOption).ToList();

        var newFiles = 0;
        var updatedFiles = 0;
        var validPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < audioFiles.Count; i++)
        {
            // Cancellation is checked once per file and throws before the invalidation and
            // LastScanned steps, so an interrupted scan marks nothing invalid.
            ct.ThrowIfCancellationRequested();
            var filePath = audioFiles[i];
            // Every enumerated path counts as present even if processing it fails below, so an
            // unreadable file is not marked invalid by this scan.
            validPaths.Add(filePath);

            // Reported before the file is processed, so the counts lag by one: for the third of
            // ten files, ScannedFiles is 3 but NewFiles and UpdatedFiles cover only the first two.
            progress?.Report(new ScanProgress
            {
                ScannedFiles = i + 1,
                TotalFiles = audioFiles.Count,
                NewFiles = newFiles,
                UpdatedFiles = updatedFiles,
                CurrentFile = filePath
            });

            try
            {
                var existing = await _db.GetMediaFileByPathAsync(filePath, ct);
                var fileInfo = new FileInfo(filePath);
                // A valid record whose LastModified is within one second of the disk time is
                // skipped; stored 10:00:00.2 against 10:00:01.0 differs by 0.8 s. Invalid records
                // are always re-read.
                var lastWriteTimeUtc = fileInfo.LastWriteTimeUtc;

                // Skip if already scanned and file hasn't changed
                if (existing is not null && existing.IsValid &&
                    Math.Abs((existing.LastModified - lastWriteTimeUtc).TotalSeconds) < 1)
                {
                    continue;
                }

                var mediaFile = _tagReader.ReadFile(filePath);

                // Preserve the DB ID if this is an update
                if (existing is not null)
                {
                    // Rebuilding from the fresh read keeps the stored Id and forces IsValid back
                    // to true, so a previously invalidated record becomes valid again.
                    mediaFile = new MediaFile
                    {
                        Id = existing.Id,
                        Path = mediaFile.Path,
                        Title = mediaFile.Title,
                        Artist = mediaFile.Artist,
                        Album = mediaFile.Album,
                        Genre = mediaFile.Genre,
                        Year = mediaFile.Year,
                        TrackNumber = mediaFile.TrackNumber,
                        DurationSeconds = mediaFile.DurationSeconds,
                        SampleRate = mediaFile.SampleRate,
                        Channels = mediaFile.Channels,
                        BitsPerSample = mediaFile.BitsPerSample,
                        Codec = mediaFile.Codec,
                        FileSize = mediaFile.FileSize,
                        LastModified = mediaFile.LastModified,
                        LastScanned = mediaFile.LastScanned,
                        IsValid = true
                    };
                    updatedFiles++;
                }
                else
                {
                    newFiles++;
                }

                await _db.UpsertMediaFileAsync(mediaFile, ct);
            }
            catch (Exception ex)
            {
                // Cancellation exceptions from the database calls are also caught here, so the
                // scan stops only at the next per-file check.
                _logger.LogWarning(ex, "Failed to process file {Path}", filePath);
            }
        }

        // Mark files of this folder that were not found in this scan as invalid
        await _db.MarkFilesInvalidByFolderAsync(folder, validPaths, ct);

        // Update folder metadata
        await _db.UpdateFolderLastScannedAsync(folder.Id, DateTime.UtcNow, ct);

        var removedFiles = 0;
        _logger.LogInformation(
            "Scan complete for {Path}: {New} new, {Updated} updated, {Removed} removed out of {Total} files",
            folder.Path, newFiles, updatedFiles, removedFiles, audioFiles.Count);

        progress?.Report(new ScanProgress
        {
            ScannedFiles = audioFiles.Count,
            TotalFiles = audioFiles.Count,
            NewFiles = newFiles,
            UpdatedFiles = updatedFiles,
            RemovedFiles = removedFiles,
            IsComplete = true
        });
    }

    /// <summary>
    /// Incrementally scans a single file (e.g., when a file changes on disk).
    /// </summary>
    public async Task ScanSingleFileAsync(string filePath, CancellationToken ct = default)
    {
        // Unlike the folder scan, there is no timestamp check, so the tags are always re-read.
        // Errors from the reader or the database reach the caller, which is what FolderWatcher's
        // IOException retry depends on.
        if (!IsSupportedAudioFile(filePath) || !File.Exists(filePath))
            return;

        var existing = await _db.GetMediaFileByPathAsync(filePath, ct);
        var mediaFile = _tagReader.ReadFile(filePath);

        if (existing is not null)
        {
            mediaFile = new MediaFile
            {
                Id = existing.Id,
                Path = mediaFile.Path,
                Title = mediaFile.Title,
                Artist = mediaFile.Artist,
                Album = mediaFile.Album,
                Genre = mediaFile.Genre,
                Year = mediaFile.Year,
                TrackNumber = mediaFile.TrackNumber,
                DurationSeconds = mediaFile.DurationSeconds,
                SampleRate = mediaFile.SampleRate,
                Channels = mediaFile.Channels,
                BitsPerSample = mediaFile.BitsPerSample,
                Codec = mediaFile.Codec,
                FileSize = mediaFile.FileSize,
                LastModified = mediaFile.LastModified,
                LastScanned = mediaFile.LastScanned,
                IsValid = true
            };
        }

        await _db.UpsertMediaFileAsync(mediaFile, ct);
        _logger.LogDebug("Scanned file {Path}", filePath);
    }

    /// <summary>
    /// Marks a file as invalid (e.g., when it has been deleted from disk).
    /// </summary>
    public async Task MarkFileInvalidAsync(string filePath, CancellationToken ct = default)
    {
        await _db.MarkFileInvalidByPathAsync(filePath, ct);
        _logger.LogDebug("Marked file invalid {Path}", filePath);
    }

    public static bool IsSupportedAudioFile(string path)
    {
        var ext = Path.GetExtension(path);
        // A path with no extension yields an empty string and is rejected, so song.FLAC passes and
        // README does not.
        return !string.IsNullOrEmpty(ext) && SupportedExtensions.Contains(ext);
    }

    private static IEnumerable<string> EnumerateAudioFiles(string folderPath, SearchOption searchOption)
    {
        // The pattern matches every file and the extension filter does the selection, lazily as
        // the tree is walked.
        return Directory.EnumerateFiles(folderPath, "*.*", searchOption)
            .Where(IsSupportedAudioFile);
    }
}
