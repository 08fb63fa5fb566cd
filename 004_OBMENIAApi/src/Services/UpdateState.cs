namespace OBMENIA.Api.Services;

/// <summary>
/// Singleton holding the latest update check result.
/// Updated by <see cref="UpdateCheckService"/> every 12 hours.
/// </summary>
public sealed class UpdateState
{
    /// <summary>
    /// Update writes all three fields under this lock. Reading them through separate getters can
    /// still mix results from two checks.
    /// </summary>
    private readonly object _lock = new();

    private Contracts.UpdateManifest? _latestManifest;
    private bool _isUpdateAvailable;
    private DateTime? _lastChecked;

    /// <summary>
    /// The latest manifest fetched from the update server. Null if never checked or fetch failed.
    /// </summary>
    public Contracts.UpdateManifest? LatestManifest
    {
        get
        {
            lock (_lock) return _latestManifest;
        }
    }

    /// <summary>
    /// Whether a newer version than the running assembly is available.
    /// </summary>
    public bool IsUpdateAvailable
    {
        get
        {
            lock (_lock) return _isUpdateAvailable;
        }
    }

    /// <summary>
    /// Timestamp of the last update check, or null if never checked.
    /// </summary>
    public DateTime? LastChecked
    {
        get
        {
            lock (_lock) return _lastChecked;
        }
    }

    /// <summary>
    /// Updates the state with a new check result.
    /// </summary>
    public void Update(Contracts.UpdateManifest? manifest, bool isAvailable)
    {
        lock (_lock)
        {
            _latestManifest = manifest;
            _isUpdateAvailable = isAvailable;
            // Set even when the manifest was invalid. A failed fetch never calls Update, so the
            // time stays at the last completed fetch.
            _lastChecked = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Set to <c>true</c> to force an immediate check on the next loop iteration.
    /// Reset to <c>false</c> by the background service.
    /// </summary>
    public bool ForceCheckRequested { get; set; }
}
