/*
 * Formats each log entry as one console-style line and hands it to the shared FileLoggerProvider,
 * which decides whether the level is enabled and does the locked, size-checked file write; an
 * exception follows as its own entry.
 */
using Microsoft.Extensions.Logging;

namespace OBMENIA.Api.Logging;

public sealed class FileLogger : ILogger
{
    private readonly string _categoryName;
    private readonly FileLoggerProvider _provider;

    public FileLogger(string categoryName, FileLoggerProvider provider)
    {
        _categoryName = categoryName;
        _provider = provider;
    }

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => _provider.IsEnabled(logLevel);

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        // Checked before formatting, so disabled levels and a disposed provider cost no string
        // building.
        if (!IsEnabled(logLevel)) return;

        var message = formatter(state, exception);
        // Mimic the console logger's single-line output:
        // [yyyy-MM-dd HH:mm:ss] info: Category[id] message
        var levelText = logLevel switch
        {
            LogLevel.Trace => "trce",
            LogLevel.Debug => "dbug",
            LogLevel.Information => "info",
            LogLevel.Warning => "warn",
            LogLevel.Error => "fail",
            LogLevel.Critical => "crit",
            _ => "????"
        };

        _provider.WriteMessage(
            $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {levelText}: {_categoryName}[{eventId.Id}] {message}");

        // Sent as a separate WriteMessage call, so the multi-line exception text gets its own size
        // check and may land in the next rotated file.
        if (exception is not null)
            _provider.WriteMessage(exception.ToString());
    }
}
