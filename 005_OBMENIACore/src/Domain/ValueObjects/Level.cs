namespace OBMENIA.Core.Domain.ValueObjects;

/// <summary>
/// A linear gain or fader position, 0 = silent, 1 = unity.
/// </summary>
public readonly record struct Level(float Value)
{
    public static Level Unity => new(1.0f);
    public static Level Silent => new(0.0f);

    public override string ToString() => Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
}
