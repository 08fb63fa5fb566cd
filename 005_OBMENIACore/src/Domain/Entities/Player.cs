using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;

namespace OBMENIA.Core.Domain.Entities;

/// <summary>
/// Mutable domain entity for one playout source; identity and source type are init-only, so they
/// are fixed once the object is built.
/// </summary>
public class Player
{
    public Guid Id { get; init; }
    public string Name { get; set; } = string.Empty;
    public SourceType Type { get; init; }
    public PlaybackState State { get; set; }
    public StopReason LastStopReason { get; set; }

    public Guid? PlaylistId { get; set; }
    /// <summary>
    /// Holds each zone id at most once; adding a zone that is already routed leaves the set
    /// unchanged.
    /// </summary>
    public HashSet<Guid> RoutedZoneIds { get; init; } = new HashSet<Guid>();
    public Level Volume { get; set; }
    public bool IsMuted { get; set; }
    
    /// <summary>
    /// Crossfade-duur in seconden.
    /// </summary>
    public float CrossfadeDuration { get; set; }

    public Duration Position { get; set; }
    public string? CurrentTrack { get; set; }
    public string? CurrentTitle { get; set; }
    public string? CurrentArtist { get; set; }
    public string? CurrentTrackPath { get; set; }
    public string? StationName { get; set; }

    // Input capture fields
    public Guid? InputDeviceId { get; set; }
    public int? ChannelIndex { get; set; }
    public bool IsStereoInput { get; set; }
    
    // Monitoring fields
    public bool IsPflEnabled { get; set; }
    public bool AutoDuckOthers { get; set; }
    /// <summary>
    /// Fraction applied to other players while ducking; the default 0.2 keeps them at one fifth of
    /// their level.
    /// </summary>
    public float DuckLevel { get; set; } = 0.2f;
    /// <summary>
    /// Fade time in milliseconds for entering or leaving the duck; defaults to half a second.
    /// </summary>
    public int DuckFadeMs { get; set; } = 500;

    /// <summary>
    /// Backing field so the getter never returns null.
    /// </summary>
    private AgcSettings _agc = AgcSettings.Default;
    public AgcSettings Agc
    {
        get => _agc;
        // Assigning null falls back to the default settings rather than storing null.
        set => _agc = value ?? AgcSettings.Default;
    }

    public bool IsFavorite { get; set; }
    /// <summary>
    /// Set when a third-party integration already published the stream URL
    /// (OBMENIA_STREAM_URL); the GUI then hides the URL identity fields and
    /// the copy action. Runtime-only, not persisted.
    /// </summary>
    public bool IsStreamUrlHidden { get; set; }

    // Failover fields
    /// <summary>
    /// Whether this player is part of a failover group.
    /// Contributed by XML `Failover` element with Role="Primary" and GroupName.
    /// </summary>
    public bool IsFailoverEnabled { get; set; }
    public bool IsOnBackup { get; set; }

    // AppCapture fields
    /// <summary>
    /// Process name for AppCapture source. Contributed by XML `Process` element.
    /// </summary>
    public string? ProcessName { get; set; }
    /// <summary>
    /// PID hint persisted from the last attach; the mixer re-resolves PIDs via WASAPI sessions
    /// after service restarts. Contributed by XML `Process` element.
    /// </summary>
    public int? ProcessPidHint { get; set; }
    /// <summary>
    /// Whether descendant processes should also be captured. Contributed by XML `Process` element.
    /// </summary>
    public bool IncludeProcessTree { get; set; } = true;

    /// <summary>
    /// Attachment lifecycle state, pushed by the Engine while a player wraps a process.
    /// Runtime-only (not persisted, not part of the snapshot): drives the GUI's waiting/exited
    /// display. Null for every other source type and whenever no process state is reported.
    /// </summary>
    public ProcessAttachmentState? ProcessAttachmentState { get; set; }

    // AirPlay fields
    /// <summary>
    /// User-entered AirPlay receiver name. Contributed by XML
    /// <c>&lt;AirPlay name="..."/&gt;</c>. When this overlaps a Device name the
    /// resolver may surface the Player as a Device endpoint.
    /// </summary>
    public string? AirPlayName { get; set; }

    /// <summary>
    /// Whether to follow the AirPlay sender's volume. Contributed by XML
    /// <c>&lt;AirPlay followSenderVolume="true"/&gt;</c>.
    /// </summary>
    public bool AirPlayFollowSenderVolume { get; set; }

    /// <summary>
    /// Optional RAOP pair-setup PIN the receiver requires. Contributed by XML
    /// <c>&lt;AirPlay password="..."/&gt;</c>.
    /// When null the receiver runs without a PIN.
    /// </summary>
    public string? AirPlayPassword { get; set; }

    /// <summary>True when a non-empty PIN is configured. Never exposes the PIN itself.</summary>
    [JsonIgnore]
    public bool AirPlayHasPassword => !string.IsNullOrEmpty(AirPlayPassword);

    /// <summary>
    /// Runtime-only AirPlay session snapshot. Re-pushed by the Engine on every
    /// state transition; not part of file IO.
    /// </summary>
    public AirPlaySessionState? AirPlaySessionState { get; set; }

    /// <summary>Sender identifier reported by the AirPlay client (e.g. iPhone name).</summary>
    public string? AirPlaySenderName { get; set; }

    /// <summary>Human-readable AirPlay session error from receiver startup or source runtime.</summary>
    public string? AirPlayError { get; set; }

    /// <summary>
    /// Whether the current AirPlay session has artwork to display. The actual
    /// JPEG payload stays in memory so snapshots do not carry binary data.
    /// </summary>
    public bool AirPlayHasArtwork { get; set; }

    // SoundMachine fields — a Song.Machine playlist as a player source.

    /// <summary>
    /// Account id of the Song.Machine login used to stream tracks. Contributed by XML
    /// <c>&lt;SoundMachine accountId="..."/&gt;</c>.
    /// </summary>
    public Guid? SoundMachineAccountId { get; set; }

    /// <summary>
    /// What kind of Song.Machine collection <see cref="SoundMachineSourceId"/> points at.
    /// Contributed by XML <c>&lt;SoundMachine sourceKind="..."/&gt;</c>.
    /// </summary>
    public SoundMachineSourceKind SoundMachineSourceKind { get; set; }

    /// <summary>
    /// Playlist/feed/album id on Song.Machine. Contributed by XML
    /// <c>&lt;SoundMachine sourceId="..."/&gt;</c>.
    /// </summary>
    public string? SoundMachineSourceId { get; set; }

    /// <summary>
    /// Optional override for the Song.Machine playlist name. Contributed by XML
    /// <c>&lt;SoundMachine sourceName="..."/&gt;</c>.
    /// </summary>
    public string? SoundMachineSourceName { get; set; }

    /// <summary>
    /// Whether the Song.Machine account liked the currently playing track/message.
    /// </summary>
    public bool SoundMachineTrackLiked { get; set; }

    /// <summary>
    /// Whether the current playable is a message episode rather than a track.
    /// </summary>
    public bool SoundMachineTrackIsMessage { get; set; }

    /// <summary>
    /// Runtime-only Song.Machine session snapshot. Re-pushed by the Engine on every state
    /// transition; not part of file IO.
    /// </summary>
    public SoundMachineSessionState? SoundMachineState { get; set; }

    /// <summary>
    /// Last error from receiver startup, login or playlist iteration. Mirrored to the GUI.
    /// </summary>
    public string? SoundMachineError { get; set; }

    /// <summary>
    /// URL of the track/message artwork currently shown.
    /// </summary>
    public string? CurrentArtworkUrl { get; set; }

    /// <summary>EffectiveAirPlayName is what RAOP advertises; falls back to Name.</summary>
    [JsonIgnore]
    public string EffectiveAirPlayName =>
        !string.IsNullOrWhiteSpace(AirPlayName) ? AirPlayName! : Name;

    /// <summary>
    /// A parameterless construction yields a fresh id, a stopped state, unity volume and no
    /// crossfade.
    /// </summary>
    public Player()
    {
        Id = Guid.NewGuid();
        State = PlaybackState.Stopped;
        Volume = Level.Unity;
        CrossfadeDuration = 0f;
    }

    /// <summary>
    /// Chains to the parameterless constructor for the defaults, then overwrites the generated id
    /// with the given one.
    /// </summary>
    public Player(Guid id, string name) : this()
    {
        Id = id;
        Name = name;
    }
}
