using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Core.Events;
using System.Threading;

namespace OBMENIA.Core.Abstractions;

/// <summary>
/// The core audio engine. Wraps NAudio mixing graph. The single UI ↔ engine boundary.
/// Implementations must hold a private lock for graph mutations; public methods must not throw
/// for transport/device errors — expose state via IPlayer / IPlaySource.
/// </summary>
public interface IAudioEngine : IDisposable
{
    /// <summary>Add a device to the graph and start its player.</summary>
    Task<IPlayer> AddDeviceAsync(Device device, CancellationToken ct = default);

    /// <summary>Stop and remove a device.</summary>
    Task RemoveDeviceAsync(Guid deviceId, CancellationToken ct = default);

    /// <summary>Apply a new configuration to a live device.</summary>
    Task UpdateDeviceAsync(Device device, CancellationToken ct = default);

    /// <summary>Create a source from a playlist and an optional track index.</summary>
    IPlaySource CreatePlaylistSource(Playlist playlist, int? startIndex = null);

    /// <summary>Create a source from a single track.</summary>
    IPlaySource CreateTrackSource(Track track);

    /// <summary>Create a continuous built-in source for a sound-machine muxing (recipe) session.</summary>
    /// <param name="noiseType">
    /// Noise-generator colour. Ignored when
    /// <paramref name="sourceKind"/> is not <see cref="Domain.Enums.SoundMachineSourceKind.Noise"/> —
    /// the parameter is matched by position before the implementation reads it, so the type
    /// <b>must</b> stay before <paramref name="sourceKind"/> (not merely "convenient"; reordering
    /// would shift it).
    /// </param>
    /// <param name="sourceKind">Generated-noise vs. recipe ("right now") vs. itself-a-mix source. Defaults to plain noise.</param>
    /// <param name="engineMixName">
    /// Which muxing engine renders the mix when <paramref name="sourceKind"/> is
    /// <see cref="Domain.Enums.SoundMachineSourceKind.Mix"/>. Ignored otherwise. Null/blank asks the
    /// engine for its default mix.
    /// </param>
    IPlaySource CreateBuiltInSource(
        Domain.Enums.NoiseType noiseType,
        Domain.Enums.SoundMachineSourceKind sourceKind = Domain.Enums.SoundMachineSourceKind.Noise,
        string? engineMixName = null);

    /// <summary>Returns the manager for a device, or null.</summary>
    IPlayer? GetPlayer(Guid deviceId);

    /// <summary>All active players.</summary>
    IReadOnlyList<IPlayer> GetAllPlayers();

    /// <summary>Event raised when a player reports end-of-source.</summary>
    event EventHandler<StopReason>? PlaybackEnded;

    /// <summary>Subscribe to periodic meter frames indexed by output device ID.</summary>
    void SubscribeLevelUpdates(Action<IReadOnlyDictionary<string, AudioLevel>> callback);

    /// <summary>Subscribe to periodic per-device WebRTC AGC state frames. AGC is in-path
    /// DSP — no isolated meter tap exists to read its number, so this is the only way the
    /// UI can display gain/LED readouts.</summary>
    void SubscribeAgcUpdates(Action<IReadOnlyDictionary<string, AgcReading>> callback);
}
