/*
 * Immutable, init-only record describing a new zone by name, device, channel index, stereo flag
 * and optional stream settings.
 */
namespace OBMENIA.Api.Contracts;

public sealed record CreateZoneRequest
{
  public string Name { get; init; } = string.Empty;
  public Guid? DeviceId { get; init; }
  public string? DeviceKey { get; init; }
  public int ChannelIndex { get; init; }
  public bool IsStereo { get; init; }
  /// <summary>
  /// Holds "device" unless the caller sets another kind.
  /// </summary>
  public string Kind { get; init; } = "device";
  public StreamZoneSettingsDto? StreamSettings { get; init; }
}
