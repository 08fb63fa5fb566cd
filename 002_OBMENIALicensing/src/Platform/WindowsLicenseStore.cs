/*
 * Keeps the licence JWT and three side records (the trial-used marker, the last validated app
 * version and a last-seen clock) as separate files under the user's roaming application-data
 * folder. The licence, the marker and the clock are protected with DPAPI for the current user. The
 * validated version is stored as plain text. Every method does its work synchronously and hands
 * back an already-completed task. A failed licence save is rethrown, while failed writes of the
 * side records are only logged, so callers cannot tell those writes failed.
 */
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using OBMENIA.Licensing.Abstractions;

namespace OBMENIA.Licensing.Platform;

/// <summary>
/// Windows license storage using DPAPI-protected files in %APPDATA%\OBMENIA.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsLicenseStore : ILicenseStore
{
    /// <summary>
    /// Holds the protected JWT. It is the only file TryDeleteFile removes, so deleting or
    /// discarding a licence leaves the trial marker, the validated version and the clock in place.
    /// </summary>
    private readonly string _filePath;
    private readonly string _trialUsedPath;
    private readonly string _validatedVersionPath;
    /// <summary>
    /// Holds the high-water timestamp as round-trip "O" text, protected like the licence.
    /// </summary>
    private readonly string _clockPath;
    private readonly ILogger<WindowsLicenseStore> _logger;

    /// <summary>
    /// Creates the store, resolving the per-user file paths from
    /// <c>%APPDATA%\OBMENIA</c>.
    /// </summary>
    /// <param name="logger">Logger for store diagnostics.</param>
    public WindowsLicenseStore(ILogger<WindowsLicenseStore> logger)
    {
        _logger = logger;
        // The folder is not created here. Each write method creates it itself before writing.
        var appDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "OBMENIA");
        _filePath = Path.Combine(appDir, "license.dat");
        _trialUsedPath = Path.Combine(appDir, "trial-used.dat");
        _validatedVersionPath = Path.Combine(appDir, "validated-version.dat");
        _clockPath = Path.Combine(appDir, "clock.dat");
    }

    /// <inheritdoc />
    public Task SaveAsync(string jwt)
    {
        try
        {
            // File.WriteAllBytes does not create missing folders, so the directory has to exist
            // before the write on a first run.
            var dir = Path.GetDirectoryName(_filePath)!;
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var plainBytes = System.Text.Encoding.UTF8.GetBytes(jwt);
            // CurrentUser scope with no extra entropy means only the same Windows user profile can
            // unprotect these bytes later.
            var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
                plainBytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);

            File.WriteAllBytes(_filePath, protectedBytes);
            _logger.LogDebug("License saved to {Path}", _filePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save license to {Path}", _filePath);
            // Rethrown so the caller learns the licence was not persisted, unlike the marker,
            // version and clock writes below, which log and carry on.
            throw;
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<string?> LoadAsync()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                _logger.LogDebug("No license file found at {Path}", _filePath);
                // A missing file is reported as null, which is the same answer as having no
                // licence.
                return Task.FromResult<string?>(null);
            }

            var protectedBytes = File.ReadAllBytes(_filePath);
            var plainBytes = System.Security.Cryptography.ProtectedData.Unprotect(
                protectedBytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);

            var jwt = System.Text.Encoding.UTF8.GetString(plainBytes);
            _logger.LogDebug("License loaded from {Path}", _filePath);
            return Task.FromResult<string?>(jwt);
        }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            // Bytes that cannot be unprotected for this user will never load, so the file is
            // removed and later loads take the missing-file path instead of failing again.
            _logger.LogWarning(ex, "License file is corrupt or was created by a different user/machine. Deleting.");
            TryDeleteFile();
            return Task.FromResult<string?>(null);
        }
        catch (Exception ex)
        {
            // Any other read error also yields null but leaves the file on disk for a later
            // attempt.
            _logger.LogError(ex, "Failed to load license from {Path}", _filePath);
            return Task.FromResult<string?>(null);
        }
    }

    /// <inheritdoc />
    public Task DeleteAsync()
    {
        TryDeleteFile();
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task MarkTrialUsedAsync()
    {
        try
        {
            var dir = Path.GetDirectoryName(_trialUsedPath)!;
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // DPAPI-protected marker — user/machine bound. Content is just a timestamp
            // for auditing; the file's existence is the actual TRIAL_USED flag.
            var plainBytes = System.Text.Encoding.UTF8.GetBytes(DateTime.UtcNow.ToString("O"));
            var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
                plainBytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);

            File.WriteAllBytes(_trialUsedPath, protectedBytes);
            _logger.LogDebug("Trial-used marker written to {Path}", _trialUsedPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to write trial-used marker to {Path}", _trialUsedPath);
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<bool> IsTrialUsedAsync()
    {
        try
        {
            return Task.FromResult(File.Exists(_trialUsedPath));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read trial-used marker at {Path}", _trialUsedPath);
            // When the check throws, the trial is reported as unused.
            return Task.FromResult(false);
        }
    }

    /// <inheritdoc />
    public Task<string?> GetValidatedVersionAsync()
    {
        try
        {
            // The file is plain text, so Trim drops any surrounding whitespace or newline before
            // the value is compared with the running version.
            return Task.FromResult(File.Exists(_validatedVersionPath) ? File.ReadAllText(_validatedVersionPath).Trim() : null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read validated version at {Path}", _validatedVersionPath);
            return Task.FromResult<string?>(null);
        }
    }

    /// <inheritdoc />
    public Task SetValidatedVersionAsync(string appVersion)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_validatedVersionPath)!);
            // Written unprotected, unlike the licence, marker and clock files.
            File.WriteAllText(_validatedVersionPath, appVersion);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to write validated version to {Path}", _validatedVersionPath);
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<DateTime?> GetLastSeenUtcAsync()
    {
        try
        {
            if (!File.Exists(_clockPath)) return Task.FromResult<DateTime?>(null);
            var protectedBytes = File.ReadAllBytes(_clockPath);
            var plainBytes = System.Security.Cryptography.ProtectedData.Unprotect(
                protectedBytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            var text = System.Text.Encoding.UTF8.GetString(plainBytes);
            // RoundtripKind keeps the "Z" suffix written by SetLastSeenUtcAsync, so the parsed
            // value is already UTC and ToUniversalTime leaves it unchanged. Text that does not
            // parse gives null, the same as a missing file.
            return Task.FromResult(DateTime.TryParse(text,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var ts)
                ? ts.ToUniversalTime()
                : (DateTime?)null);
        }
        catch (Exception ex)
        {
            // Any failure, including unprotect errors, is reported as "no timestamp recorded".
            // Unlike the licence file, this file is not deleted.
            _logger.LogDebug(ex, "Failed to read the recorded clock at {Path}", _clockPath);
            return Task.FromResult<DateTime?>(null);
        }
    }

    /// <inheritdoc />
    public Task SetLastSeenUtcAsync(DateTime utc)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_clockPath)!);
            // A Local or Unspecified DateTime is converted to UTC before formatting. The value is
            // written as given, with no comparison against the stored one.
            var plainBytes = System.Text.Encoding.UTF8.GetBytes(
                utc.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            File.WriteAllBytes(_clockPath, System.Security.Cryptography.ProtectedData.Protect(
                plainBytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to write the recorded clock to {Path}", _clockPath);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Removes only the licence file. Errors are logged and swallowed, so both DeleteAsync and the
    /// corrupt-load path return normally.
    /// </summary>
    private void TryDeleteFile()
    {
        try
        {
            if (File.Exists(_filePath))
            {
                File.Delete(_filePath);
                _logger.LogDebug("License file deleted: {Path}", _filePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete license file: {Path}", _filePath);
        }
    }
}
