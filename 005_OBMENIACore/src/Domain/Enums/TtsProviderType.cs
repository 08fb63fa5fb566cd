/*
 * Text-to-speech backends to choose from; Windows is the zero value.
 */
namespace OBMENIA.Core.Domain.Enums;

public enum TtsProviderType
{
    Windows,
    Azure
}
