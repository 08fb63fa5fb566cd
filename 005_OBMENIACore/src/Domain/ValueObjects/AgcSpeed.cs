/*
 * Speed choices for Agc; Slow is the zero value and default.
 */
namespace OBMENIA.Core.Domain.ValueObjects;

public enum AgcSpeed
{
    Slow,
    Normal,
    Fast
}
