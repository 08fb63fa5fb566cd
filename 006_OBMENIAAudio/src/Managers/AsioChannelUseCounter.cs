namespace OBMENIA.Audio.Managers;

/// <summary>
/// Reference counts for ASIO output channels across live OUTPUT pipelines, so
/// the per-device bridge set can be recomputed as "while any has ≥1".
///
/// Two pipelines holding the same (device, channel) on a shared bridge (e.g.
/// ZoneA/Combined both on {0,1}) each own a refcount. Releasing one only drops
/// the bridge if the count hits zero — otherwise the survivor loses its signal
/// while still holding a now-orphan bridge.
///
/// Pure data structure — no BASS or STA dependencies — so it can be unit-tested
/// in isolation.
/// </summary>
public sealed class AsioChannelUseCounter
{
    private readonly Dictionary<(int DeviceIndex, int ChannelIndex), int> _counts = new();

    /// <summary>Incremented once per (device,channel) the pipeline opens. Returns the new count.</summary>
    public int Acquire(int deviceIndex, int channelIndex)
    {
        var key = (deviceIndex, channelIndex);
        // GetValueOrDefault yields 0 for an unseen key, so the first Acquire returns 1.
        var newCount = _counts.GetValueOrDefault(key) + 1;
        _counts[key] = newCount;
        return newCount;
    }

    /// <summary>
    /// Decrement. Returns the new count for this key (0 means the owning pipeline
    /// was the last reference and the caller should free the resource). Defensive:
    /// over-release on the same key returns 0 and removes the entry without going negative.
    /// </summary>
    public int Release(int deviceIndex, int channelIndex)
    {
        var key = (deviceIndex, channelIndex);
        // A missing key or a count of 1 both end at zero: the entry is dropped and 0 returned, so
        // the count never goes negative.
        if (!_counts.TryGetValue(key, out var current) || current <= 1)
        {
            _counts.Remove(key);
            return 0;
        }

        // Example: two pipelines on (0,1) give count 2; one Release returns 1 and the bridge
        // stays.
        var newCount = current - 1;
        _counts[key] = newCount;
        return newCount;
    }

    /// <summary>The set of channels on this device with count ≥ 1 — the union to push as the bridge config.</summary>
    public IReadOnlySet<int> ActiveChannels(int deviceIndex) =>
        _counts.Where(kvp => kvp.Key.DeviceIndex == deviceIndex && kvp.Value > 0)
               .Select(kvp => kvp.Key.ChannelIndex)
               .ToHashSet();
}
