namespace OBMENIA.Core.Domain.ValueObjects;

/// <summary>
/// A frequency in hertz.
/// </summary>
public readonly record struct Frequency(float Hertz);
