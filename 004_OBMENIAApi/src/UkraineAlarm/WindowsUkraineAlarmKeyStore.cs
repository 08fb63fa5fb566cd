using System;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Logging;
using OBMENIA.Api.UkraineAlarm;

namespace OBMENIA.Api.UkraineAlarm;

/// <summary>
/// Stores the ukrainealarm.com API token in a DPAPI-protected file under
/// %AppData%\OBMENIA\ukrainealarm.dat, scoped to the current Windows user
/// (<see cref="DataProtectionScope.CurrentUser"/>). <c>Changed</c> is raised after
/// every save or removal.
/// </summary>
/// <remarks>
/// CurrentUser protection means a file written for another user — or one corrupted
/// by an interrupted write — will not decrypt. That is treated as "no token": the
/// file is set aside once (to <c>ukrainealarm.dat.bad</c>) so a fresh token can be
/// saved, instead of failing on a <c>CryptographicException</c>.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class WindowsUkraineAlarmKeyStore : IUkraineAlarmKeyStore
{
    private const string FileName = "ukrainealarm.dat";
    private readonly string _filePath;
    private readonly ILogger<WindowsUkraineAlarmKeyStore> _logger;
    private readonly Lock _gate = new();
    private bool _loaded;
    private string? _key;

    public WindowsUkraineAlarmKeyStore(
        ILogger<WindowsUkraineAlarmKeyStore> logger,
        string? filePath = null)
    {
        _logger = logger;
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBMENIA", FileName);
    }

    public event Action? Changed;

    public string? Get()
    {
        using var _ = _gate.EnterScope();
        // The file is read once per instance; later calls return the cached value, including a
        // cached null after a failed decrypt.
        if (!_loaded)
        {
            _key = Load();
            _loaded = true;
        }
        return _key;
    }

    public void Set(string? key)
    {
        // A whitespace-only or empty key counts as removal, so " " deletes the file rather than
        // storing a blank token.
        var normalized = key?.Trim();
        if (string.IsNullOrEmpty(normalized))
            normalized = null;

        // The file operation and the cache update happen under one lock, so Get never sees the
        // cache ahead of or behind the file.
        using (_gate.EnterScope())
        {
            if (normalized is null)
            {
                if (File.Exists(_filePath))
                    File.Delete(_filePath);
            }
            else
            {
                Write(normalized);
            }
            // Only reached if the delete or write did not throw, so a failed save leaves the
            // previous cached key in place.
            _key = normalized;
            _loaded = true;
        }

        // Raised outside the lock so handlers that call Get cannot deadlock or run while the lock
        // is held.
        Changed?.Invoke();
    }

    /// <summary>
    /// Returns null when the file is absent, empty, or cannot be decrypted (e.g.
    /// it was written under a different Windows user). An undecryptable file is
    /// moved aside so the next save starts clean.
    /// </summary>
    private string? Load()
    {
        if (!File.Exists(_filePath))
            return null;

        try
        {
            var protectedBytes = File.ReadAllBytes(_filePath);
            var bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            var key = Encoding.UTF8.GetString(bytes).Trim();
            // Trim mirrors Set, so a file holding only whitespace reads as no token.
            return key.Length == 0 ? null : key;
        }
        catch (CryptographicException ex)
        {
            _logger.LogWarning(ex,
                "UkraineAlarm key file is unreadable (other user/machine or corrupt). Moving it to {Path}.bad",
                _filePath);
            // Only decrypt failures are set aside; I/O errors from ReadAllBytes propagate to the
            // caller of Get.
            TrySetAside();
            return null;
        }
    }

    private void Write(string key)
    {
        var dir = Path.GetDirectoryName(_filePath)!;
        // CreateDirectory is a no-op when the folder exists, so first-run and later saves share
        // one path.
        Directory.CreateDirectory(dir);

        var raw = Encoding.UTF8.GetBytes(key);
        var protectedBytes = ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser);

        // Write-then-move so a crash mid-write cannot leave a half file behind.
        var tempPath = _filePath + ".tmp";
        File.WriteAllBytes(tempPath, protectedBytes);
        // The temp file is always named after the target, so a leftover .tmp from an earlier crash
        // is simply overwritten.
        File.Move(tempPath, _filePath, overwrite: true);
    }

    private void TrySetAside()
    {
        try
        {
            if (File.Exists(_filePath))
                File.Move(_filePath, _filePath + ".bad", overwrite: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to move the unreadable UkraineAlarm key file at {Path}", _filePath);
        }
    }
}
