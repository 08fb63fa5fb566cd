namespace OBMENIA.Core.Domain.ValueObjects;

/// <summary>
/// A length of time in seconds, as tracks and positions use it.
/// </summary>
public readonly record struct Duration(double TotalSeconds)
{
    public static Duration Zero => new(0);

    /// <summary>
    /// "m:ss", or "h:mm:ss" from an hour on.
    /// </summary>
    public string ToDisplayString()
    {
        var t = TimeSpan.FromSeconds(Math.Max(0, TotalSeconds));
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
    }

    public override string ToString() => ToDisplayString();
}
