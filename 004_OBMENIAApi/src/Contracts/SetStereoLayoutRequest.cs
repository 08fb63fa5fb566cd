/*
 * Carries a single Stereo flag, which stays false unless set.
 */
namespace OBMENIA.Api.Contracts;

public sealed record SetStereoLayoutRequest
{
  public bool Stereo { get; init; }
}
