/*
 * Whether a zone plays to an output device or to a stream.
 */
namespace OBMENIA.Core.Domain.Enums;

public enum ZoneKind
{
    Device,
    Stream
}
