/*
 * Writes log lines for all categories to one file per provider instance, named after its creation
 * time, and switches to numbered continuation files when a size limit is reached. Older files in
 * the directory are pruned. Loggers are cached per category and all funnel into WriteMessage,
 * where one lock guards the current StreamWriter, the size check and rotation. Dispose marks the
 * provider disposed before taking the lock, so later writes do nothing and IsEnabled returns
 * false.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace OBMENIA.Api.Logging;

public sealed class FileLoggerProvider : ILoggerProvider
{
    /// <summary>
    /// Keys are case-insensitive, so category names differing only in letter case share one logger.
    /// </summary>
    private readonly ConcurrentDictionary<string, FileLogger> _loggers = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _logDirectory;
    private readonly string _baseFileName;
    private readonly LogLevel _minimumLevel;
    private readonly long _maxFileSizeBytes;
    private readonly int _maxRetainedFiles;
    private readonly object _writeLock = new();
    private StreamWriter _writer;
    private int _rotationIndex;
    private bool _disposed;

    public FileLoggerProvider(string logDirectory, LogLevel minimumLevel, int maxFileSizeMb, int maxRetainedFiles = 10)
    {
        _logDirectory = logDirectory;
        _minimumLevel = minimumLevel;
        // Long arithmetic avoids int overflow; a limit of 5 MB becomes 5 * 1024 * 1024 = 5,242,880
        // bytes.
        _maxFileSizeBytes = maxFileSizeMb * 1024L * 1024L;
        _maxRetainedFiles = maxRetainedFiles;
        // Each launch gets its own timestamped log file, so leftover logs from
        // previous runs are pruned down to the number of retained files.
        _baseFileName = $"obmenia-{DateTime.Now:yyyy-MM-dd_HH-mm-ss}";

        Directory.CreateDirectory(logDirectory);
        _writer = OpenWriter(BuildFilePath(0));

        // Runs after the new file is opened, so the current file counts as one of the retained
        // files.
        CleanupOldFiles(logDirectory, maxRetainedFiles);
    }

    public ILogger CreateLogger(string categoryName)
        => _loggers.GetOrAdd(categoryName, static (name, provider) => new FileLogger(name, provider), this);

    internal bool IsEnabled(LogLevel logLevel) => logLevel >= _minimumLevel && !_disposed;

    internal void WriteMessage(string message)
    {
        if (_disposed) return;

        lock (_writeLock)
        {
            // Checked again inside the lock because Dispose may have run between the first check
            // and getting the lock.
            if (_disposed) return;

            // The size is checked before writing, so a file can exceed the limit by the last
            // message plus the rotation notice.
            if (_writer.BaseStream.Length >= _maxFileSizeBytes)
                Rotate();

            _writer.WriteLine(message);
        }
    }

    // Called while _writeLock is held.
    private void Rotate()
    {
        // The base file is index 0 and continuations count up, so after two rotations a run has
        // <base>.log, <base>-1.log and <base>-2.log.
        var filledFile = BuildFilePath(_rotationIndex);
        _rotationIndex++;
        var nextFile = BuildFilePath(_rotationIndex);

        _writer.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] info: Log file size limit reached ({_maxFileSizeBytes / (1024 * 1024)} MB). Continuing in {Path.GetFileName(nextFile)}.");
        _writer.Dispose();

        _writer = OpenWriter(nextFile);
        _writer.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] info: Continued from {Path.GetFileName(filledFile)}.");

        CleanupOldFiles(_logDirectory, _maxRetainedFiles);
    }

    private string BuildFilePath(int index)
        => Path.Combine(_logDirectory, index == 0 ? $"{_baseFileName}.log" : $"{_baseFileName}-{index}.log");

    private static StreamWriter OpenWriter(string filePath)
        => new(filePath, append: false, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false))
        {
            AutoFlush = true
        };

    /// <summary>
    /// Keeps the first maxRetainedFiles matches in descending RotationKey order and deletes the
    /// rest; any failure while listing or deleting is ignored.
    /// </summary>
    private static void CleanupOldFiles(string logDirectory, int maxRetainedFiles)
    {
        try
        {
            var oldFiles = Directory.GetFiles(logDirectory, "obmenia-*.log")
                .OrderByDescending(static f => RotationKey(f))
                .Skip(maxRetainedFiles);
            foreach (var file in oldFiles)
            {
                try { File.Delete(file); }
                catch { /* File may be held open by an external reader; skip */ }
            }
        }
        catch
        {
            // Never let cleanup failure disrupt logging startup.
        }
    }

    /// <summary>
    /// Splits a name into launch stamp and continuation index so continuations sort after their
    /// base file: for obmenia-&lt;stamp&gt;-3 the 27-character prefix is the stamp and 3 the index,
    /// while a base file yields its whole name and 0.
    /// </summary>
    private static (string Stamp, int Index) RotationKey(string filePath)
    {
        var name = Path.GetFileNameWithoutExtension(filePath);
        var stampLength = "obmenia-yyyy-MM-dd_HH-mm-ss".Length;
        if (name.Length > stampLength + 1 && name[stampLength] == '-'
            && int.TryParse(name.AsSpan(stampLength + 1), out var index))
            return (name[..stampLength], index);
        return (name, 0);
    }

    public void Dispose()
    {
        if (_disposed) return;

        _disposed = true;
        lock (_writeLock)
        {
            _writer.Dispose();
        }

        _loggers.Clear();
    }
}
