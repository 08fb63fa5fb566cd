using ManagedBass;
using ManagedBass.Asio;
using ManagedBass.Mix;
using ManagedBass.Wasapi;

using Microsoft.Extensions.Logging;

using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;

namespace OBMENIA.Audio.Managers;

public sealed partial class PlayerManager : IPlayerManager
{
    private enum CrossfadeState
    {
        None = 0,
        PreparingNext = 1,
        Fading = 2
    }

    /// <summary>
    /// Takes the next track from the sound machine and mixes it in for a crossfade. On any failure
    /// it abandons the fade and keeps the outgoing stream playing.
    /// </summary>
    private async Task PerformCrossfadeSoundMachineAsync(
        Guid playerId,
        Player player,
        PlayerState state,
        int outgoingStream,
        float crossfadeDuration,
        TaskCompletionSource fadeSignal,
        CancellationToken token)
    {
        var machine = _soundMachine;
        SoundMachineTrack? next = null;
        // If there is no machine, nothing is retried. If the machine simply has no track yet, the
        // call is retried once at the fade point.
        var retryAtFadePoint = machine is not null && !machine.TryTakeNext(playerId, out next);

        if (retryAtFadePoint)
        {
            // SoundMachine has nothing for this player yet: ask again once the fade point is reached.
            retryAtFadePoint = await WaitForFadePointAsync(fadeSignal, token);
        }

        if (retryAtFadePoint)
        {
            // The second attempt can still leave next null, which is handled below.
            machine!.TryTakeNext(playerId, out next);
        }

        if (machine is null || next is null)
        {
            await AbandonCrossfadeAsync(playerId, state, outgoingStream, advanceAnyway: false, advance: null);
            return;
        }

        var incomingAttached = false;

        try
        {
            var streamHandle = await PreloadNextStreamAsync(playerId, next.Url, RedactUrlQuery(next.Url), fadeSignal, token);

            if (streamHandle == 0)
            {
                // Preload gave up (the file errored, failed playback, or was stopped) while
                // waiting at the fade point. The outgoing stream is still playing - leave it
                // untouched so playback continues rather than cutting off.
                await AbandonCrossfadeAsync(playerId, state, outgoingStream, advanceAnyway: false, advance: null);
                return;
            }

            if (!await WaitForFadePointAsync(fadeSignal, token))
            {
                ManagedBass.Bass.StreamFree(streamHandle);
                return;
            }

            // Measure the incoming duration before attaching it to the mixer.
            var byteLength = ManagedBass.Bass.ChannelGetLength(streamHandle);
            // True only when the length is known and the track runs at most crossfade + 1 seconds.
            // For example, with an 8 s crossfade a 9 s track qualifies and is handed back instead
            // of mixed. An unknown length (-1) is treated as long enough.
            var incomingDurationSeconds = byteLength != -1 && ManagedBass.Bass.ChannelBytes2Seconds(streamHandle, byteLength) <= crossfadeDuration + 1f;

            IReadOnlySet<Guid>? routes = null;

            if (incomingDurationSeconds)
            {
                // Routes are fetched here because an await cannot sit inside the lock below.
                routes = await _matrixRouter.GetPlayerRoutesAsync(playerId);
            }

            bool wasPlaying;

            // The awaits above can span a stop, pause or newer crossfade, so the player's state is
            // checked again before committing anything.
            lock (_lock)
            {
                wasPlaying = IsCrossfadeCurrentLocked(player, state, outgoingStream, token);
            }

            if (!wasPlaying)
            {
                ManagedBass.Bass.StreamFree(streamHandle);
                _logger.LogInformation("Player '{Name}' ({Id}) SoundMachine crossfade abandoned: stopped or paused during the preload", player.Name, playerId);
                await AbandonCrossfadeAsync(playerId, state, outgoingStream, advanceAnyway: false, advance: null);

                return;
            }

            if (incomingDurationSeconds)
            {
                ManagedBass.Bass.StreamFree(streamHandle);
                // Set so the finally block skips its report, because the progress report below
                // depends on the rollback result instead.
                incomingAttached = true;

                // Hand ownership back to the machine.
                var rollback = await AbandonCrossfadeAsync(
                    playerId, state, outgoingStream, advanceAnyway: true,
                    advance: () => NextSoundMachineTrackAsync(playerId, player, wasPlaying, routes ?? NoSavedRoutes, 0, CancellationToken.None, next)
                );

                if (!rollback)
                {
                    machine.ReportProgress(playerId, next, 0);
                }

                return;
            }

            var mixerHandle = GetOrCreateOutputMixer(playerId, state, 48000);
            // The stream starts silent so that no audio plays before the fade ramps it up.
            ManagedBass.Bass.ChannelSetAttribute(streamHandle, ChannelAttribute.Volume, 0f);

            if (mixerHandle == 0 || !AddStreamToOutputMixer(mixerHandle, streamHandle))
            {
                _logger.LogError("Player '{Name}' ({Id}) failed to add SoundMachine crossfade stream to mixer: {Error}",
                    player.Name, playerId, ManagedBass.Bass.LastError);
                ManagedBass.Bass.StreamFree(streamHandle);
                await AbandonCrossfadeAsync(playerId, state, outgoingStream, advanceAnyway: false, advance: null);

                return;
            }

            // Adding to the mixer happened outside the lock, so the crossfade is checked for
            // currency once more before the state takes ownership of the stream.
            lock (_lock)
            {
                if (IsCrossfadeCurrentLocked(player, state, outgoingStream, token))
                {
                    state.NextStreamHandle = streamHandle;
                    state.NextPath = next.Url;
                    state.NextTrack = null;
                    state.NextSoundMachineTrack = next;
                    incomingAttached = true;
                }
            }

            if (!incomingAttached)
            {
                // The stream is detached from the mixer before it is freed, because it was already
                // added.
                ManagedBass.Mix.BassMix.MixerRemoveChannel(streamHandle);
                ManagedBass.Bass.StreamFree(streamHandle);
                _logger.LogInformation("Player '{Name}' ({Id}) SoundMachine crossfade abandoned: stopped or paused during the preload", player.Name, playerId);
                await AbandonCrossfadeAsync(playerId, state, outgoingStream, advanceAnyway: false, advance: null);

                return;
            }
        }
        finally
        {
            // This runs on every exit where the track was not handed to the player, including
            // exceptions and the early return when the fade point is not reached. It reports zero
            // progress to the machine for that exit.
            if (!incomingAttached)
            {
                machine.ReportProgress(playerId, next, 0);
            }
        }

        // This sits outside the try block so the finally block has finished before the fade
        // starts.
        await PerformCrossfadeAsync(playerId, crossfadeDuration, -1, token);
    }
}
