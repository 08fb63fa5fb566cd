using OBMENIA.Core.Events;

namespace OBMENIA.Audio.Services;

/// <summary>
/// Holds peak levels per key across reads. Fold records the peak of each
/// read, Attach reports the highest peak folded since the previous Attach and
/// starts a new window at zero, and Remove forgets a key.
///
/// Not synchronised; the caller owns the instance.
/// </summary>
public sealed class PeakHoldAccumulator
{
    private readonly Dictionary<string, (float L, float R)> _held = new();

    /// <summary>
    /// Carry a peak from the read that just happened into the next window.
    /// </summary>
    public void Fold(string id, float peakL, float? peakR)
    {
        // A missing key starts from zero, so the first Fold records the read's own peaks; a null
        // right peak counts as zero.
        var (l, r) = _held.TryGetValue(id, out var held) ? held : (0f, 0f);

        _held[id] = (Math.Max(l, peakL), Math.Max(r, peakR ?? 0f));
    }

    /// <summary>
    /// The peak to report from this window, folding in every read that led up
    /// to it. The record is then cleared, so the next window opens at zero.
    /// </summary>
    public AudioLevel Attach(string id, AudioLevel lvl)
    {
        var (l, r) = _held.TryGetValue(id, out var held) ? held : (0f, 0f);

        // The key stays present at zero rather than being removed, so Attach followed by Fold
        // keeps accumulating into the fresh window.
        _held[id] = (0f, 0f);

        // Example: held (0.6, 0.2) with a live Peak 0.4 and PeakR 0.5 reports PeakHold 0.6 and
        // PeakHoldR 0.5.
        return lvl with { PeakHold = Math.Max(l, lvl.Peak), PeakHoldR = Math.Max(r, lvl.PeakR ?? 0f) };
    }

    /// <summary>
    /// Forget a key's record.
    /// </summary>
    public void Remove(string id) => _held.Remove(id);

    /// <summary>Forget everything.</summary>
    public void Clear() => _held.Clear();
}
