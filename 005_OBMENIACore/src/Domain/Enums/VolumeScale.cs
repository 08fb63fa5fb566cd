/*
 * Volume curve choice, linear or logarithmic; Linear is the zero value.
 */
namespace OBMENIA.Core.Domain.Enums;

public enum VolumeScale
{
    Linear,
    Logarithmic
}
