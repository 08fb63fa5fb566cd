/*
 * Init-only record holding an input device ID, optional channel index and stereo flag.
 */
namespace OBMENIA.Api.Contracts;

public sealed record SetInputSourceRequest
{
    public Guid InputDeviceId { get; init; }
    public int? ChannelIndex { get; init; }
    public bool IsStereoInput { get; init; }
}
