/*
 * An immutable response shape for one player, built with object initializers from init-only
 * properties. It is a single flat record holding the fields for several kinds of player source:
 * playlist track details, input device and channel, process attachment, AirPlay session, and
 * SoundMachine account and source. Fields that apply only to some sources are nullable or default
 * to false or zero, so callers set just the ones they need.
 */
using OBMENIA.AirPlay;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Media;

namespace OBMENIA.Api.Contracts;

/// <summary>
/// As a sealed record it compares by value, and copies with changes can be made with a
/// with-expression.
/// </summary>
public sealed record PlayerResponse
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to "Playlist" when an initializer leaves Type unset.
    /// </summary>
    public string Type { get; init; } = "Playlist";
    public string State { get; init; } = string.Empty;
    public string LastStopReason { get; init; }
    public double Volume { get; init; }
    public double VolumeDb { get; init; }
    public bool IsMuted { get; init; }
    public float CrossfadeDuration { get; init; }
    public string? CurrentTrack { get; init; }
    public string? CurrentTitle { get; init; }
    public string? CurrentArtist { get; init; }
    public string? CurrentTrackPath { get; init; }
    public string? StationName { get; init; }
    /// <summary>
    /// Position and Duration are nullable, so they stay null unless set, rather than reading as
    /// zero.
    /// </summary>
    public double? Position { get; init; }
    public double? Duration { get; init; }
    public Guid? PlaylistId { get; init; }
    public Guid? InputDeviceId { get; init; }
    public int? ChannelIndex { get; init; }
    public bool IsStereoInput { get; init; }
    public bool IsPflEnabled { get; init; }
    public bool IsFavorite { get; init; }
    public bool IsStreamUrlHidden { get; init; }
    public bool IsFailoverEnabled { get; init; }
    public bool IsOnBackup { get; init; }
    public bool AutoDuckOthers { get; init; }
    public float DuckLevel { get; init; }
    public int DuckFadeMs { get; init; }
    /// <summary>
    /// The initializer runs for each new instance, so any response that doesn't set Agc still
    /// carries the values converted from AgcSettings.Default.
    /// </summary>
    public AgcDto Agc { get; init; } = AgcDto.From(AgcSettings.Default);
    public string? ProcessName { get; init; }
    public int? ProcessPidHint { get; init; }
    public string? ProcessAttachmentState { get; init; }
    public string? AirPlayName { get; init; }
    public bool AirPlayFollowSenderVolume { get; init; }
    public string? AirPlaySessionState { get; init; }
    public string? AirPlaySenderName { get; init; }
    public string? AirPlayError { get; init; }
    public bool HasArtwork { get; init; }
    /// <summary>True when the device is gated behind a password the user has set. The password itself never leaves the server.</summary>
    public bool AirPlayHasPassword { get; init; }
    /// <summary>
    /// The SoundMachine group of fields stays null or false unless the initializer sets it.
    /// </summary>
    public Guid? SoundMachineAccountId { get; init; }
    public string? SoundMachineSourceKind { get; init; }
    public string? SoundMachineSourceId { get; init; }
    public string? SoundMachineSourceName { get; init; }
    public bool SoundMachineTrackLiked { get; init; }
    public bool SoundMachineTrackIsMessage { get; init; }
    public string? SoundMachineState { get; init; }
    public string? SoundMachineError { get; init; }

    /// <summary>
    /// Stored apart from HasArtwork, so each one must be set on its own.
    /// </summary>
    public string? CurrentArtworkUrl { get; init; }
}
