/*
 * Brings input sources into the player mixing graph and takes them out again. A WASAPI device is
 * captured once, and its callback fans each block out to per-player decode push streams, passing
 * either the full interleaved frame or one extracted channel. ASIO inputs are shared through a
 * per-channel use count, and each player reads its own split stream of a channel the engine
 * enabled earlier. Activation records the player's stream in _inputPushStreams (and in
 * _inputPushStreamsRight for a stereo ASIO pair), sets PlayerState.StreamHandle and attaches the
 * stream to the player's output mixer when one exists. The deactivate methods undo this for
 * generic inputs, process loopback and AirPlay: they drop the map entries, release the shared
 * device or channel, detach or free mixer and stream handles, and publish a change to Stopped.
 */
using System.Runtime.InteropServices;
using OBMENIA.Audio.Capture.AirPlay;
using OBMENIA.Audio.Interop;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using ManagedBass;
using ManagedBass.Wasapi;
using ManagedBass.Asio;
using ManagedBass.Mix;
using Microsoft.Extensions.Logging;
using PlaybackState = OBMENIA.Core.Domain.Enums.PlaybackState;

namespace OBMENIA.Audio.Managers;

public sealed partial class PlayerManager : IPlayerManager
{
    /// <summary>
    /// Activates an input player by subscribing to a shared WASAPI capture thread.
    /// Each player gets its own push stream (<see cref="StreamProcedureType.Push"/>) that the
    /// shared capture callback writes into.
    /// </summary>
    private unsafe void ActivateWasapiInput(Guid playerId, Player player, InputDevice device)
    {
        // A null ChannelIndex is rejected before any BASS resource is created, so this throw needs
        // no cleanup.
        if (!player.ChannelIndex.HasValue)
        {
            throw new InvalidOperationException("WASAPI input player must have ChannelIndex set");
        }

        // -1 means capture every device channel; any other value is the zero-based channel to
        // extract as mono.
        var playerChIdx = player.ChannelIndex.Value;
        _logger.LogInformation("Player '{Name}' ({Id}) WASAPI input: ChannelIndex={PlayerChIdx}, Device.SourceChannelIndex={DeviceSourceChIdx}, Device.NativeId={NativeId}",
            player.Name, playerId, playerChIdx, device.SourceChannelIndex, device.NativeId);

        // MixChannels and MixFrequency give the device's mix format, which sets the push stream's
        // channel count and sample rate below.
        var deviceInfo = BassWasapi.GetDeviceInfo(device.NativeId);
        var totalDeviceChannels = deviceInfo.MixChannels;

        // Determine if we are capturing all channels (-1) or a specific channel offset (0..N)
        bool captureAll = playerChIdx == -1;
        // Example: a 4-channel device with ChannelIndex -1 gives a 4-channel push stream;
        // ChannelIndex 2 gives a 1-channel stream fed only from the third device channel.
        int outChannels = captureAll ? totalDeviceChannels : 1;

        // Native device sample rate
        var deviceRate = deviceInfo.MixFrequency;
        _logger.LogInformation("Player '{PlayerName}' ({PlayerId}) WASAPI device='{DeviceName}', NativeId={DeviceId}, PhysChannels={Phys}, Index={Idx}, CaptureAll={All}, OutCh={Out}, SampleRate={Rate}",
            player.Name, playerId, device.Name, device.NativeId, totalDeviceChannels, playerChIdx, captureAll, outChannels, deviceRate);

        // Clear device context before BASS stream creation
        Bass.CurrentDevice = 0;

        // Create push stream for the shared WASAPI callback to write into.
        var pushStream = Bass.CreateStream(
            deviceRate,
            outChannels,
            BassFlags.Float | BassFlags.Decode,
            StreamProcedureType.Push);

        // Zero is BASS's failed-handle value; nothing has been registered yet, so throwing here
        // leaves no shared state behind.
        if (pushStream == 0)
        {
            var err = Bass.LastError;
            throw new InvalidOperationException($"Failed to create push stream: {err}");
        }

        // Register the push stream subscriber
        var subscriber = new WasapiSubscriber
        {
            PlayerId = playerId,
            PushStreamHandle = pushStream,
            ChannelIndex = playerChIdx,
            CaptureAllChannels = captureAll,
            TotalDeviceChannels = totalDeviceChannels
        };

        SharedWasapiCapture? capture = null;
        bool newCapture = false;

        using (_lock.EnterScope())
        {
            // Lookup and insert happen under _lock, so two players activating on the same device
            // at once end up sharing one capture entry.
            if (!_activeWasapiCaptures.TryGetValue(device.NativeId, out capture))
            {
                // Only the player that finds no capture for this NativeId creates one and sets
                // newCapture, so only that player initializes the device; later players just join
                // its subscriber list.
                capture = new SharedWasapiCapture { DeviceIndex = device.NativeId };
                _activeWasapiCaptures[device.NativeId] = capture;
                newCapture = true;
            }
        }

        // The subscriber list has its own lock because the capture callback walks it on the WASAPI
        // thread while players are added or removed.
        lock (capture.Lock)
        {
            capture.Subscribers.Add(subscriber);
        }

        if (newCapture)
        {
            // Initialize the shared WASAPI capture callback dispatcher
            WasapiProcedure procedure = (buffer, length, user) =>
            {
                // Runs on the WASAPI capture thread for every block; holding capture.Lock keeps
                // the list stable while it is walked, so a subscriber removed in DeactivateInput
                // gets no more writes after removal.
                lock (capture.Lock)
                {
                    foreach (var sub in capture.Subscribers)
                    {
                        // Failures are caught per subscriber, so one broken push stream does not
                        // stop the rest of the list from receiving the block.
                        try
                        {
                            // A subscriber whose push stream the guard reports as backlogged skips
                            // this block rather than queueing more data.
                            if (PushStreamGuard.IsBacklogged(sub.PushStreamHandle))
                            {
                                continue;
                            }

                            // Each subscriber carries its own mode, so players on one device can
                            // mix full-frame and single-channel capture.
                            if (sub.CaptureAllChannels)
                            {
                                // Pass all channels through unchanged
                                Bass.StreamPutData(sub.PushStreamHandle, buffer, length);
                            }
                            else
                            {
                                // De-interleave channel for single-channel binding (Mono)
                                int samplesTotal = length / 4; // 4 bytes per float
                                // Example: a 1536-byte block from a 4-channel device is 384 floats
                                // and 96 frames; any trailing partial frame is dropped by the
                                // integer division.
                                int frames = samplesTotal / sub.TotalDeviceChannels;
                                var monoBuffer = new float[frames];

                                var source = (float*)buffer;
                                for (int i = 0; i < frames; i++)
                                {
                                    // Interleaved layout: with 4 channels and ChannelIndex 2,
                                    // frame 0 reads sample 2, frame 1 reads sample 6, frame 2
                                    // reads sample 10, and so on.
                                    int srcIdx = i * sub.TotalDeviceChannels + sub.ChannelIndex;
                                    // A frame whose index falls past the block keeps the array's
                                    // default 0.0f, so the mono buffer is always exactly frames
                                    // long.
                                    if (srcIdx < samplesTotal)
                                    {
                                        monoBuffer[i] = source[srcIdx];
                                    }
                                }

                                // The managed array is pinned so its address stays fixed while
                                // BASS copies from it; the finally block releases the pin even if
                                // StreamPutData throws.
                                var handle = GCHandle.Alloc(monoBuffer, GCHandleType.Pinned);
                                try
                                {
                                    // frames * 4 turns the float count back into bytes, e.g. 96
                                    // frames become 384 bytes.
                                    Bass.StreamPutData(sub.PushStreamHandle, handle.AddrOfPinnedObject(), frames * 4);
                                }
                                finally
                                {
                                    handle.Free();
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // Ignore push failures for this subscriber
                        }
                    }
                }

                // The full block length is reported back whatever happened to individual
                // subscribers.
                return length; // Return requested amount
            };

            // Store callback to prevent Garbage Collection
            capture.Callback = procedure;

            // Calculate buffer and period sizes from settings
            var bufferSec = _settings.WasapiInputBufferMs / 1000.0f;
            // Example: a WasapiInputBufferMs of 40 gives a 0.04 s buffer and a 0.02 s period; the
            // period is always half the buffer.
            var periodSec = (bufferSec / 2.0f);

            // Loopback capture must use WASAPI Shared mode (BASS_WASAPI_EXCLUSIVE not supported for loopback)
            // Force shared mode for loopback devices regardless of setting
            bool isShared = device.IsLoopback || _settings.WasapiInputMode.Equals("Shared", StringComparison.OrdinalIgnoreCase);
            // Both modes add the Buffer flag; only the sharing mode differs between them.
            WasapiInitFlags flags = isShared
                ? WasapiInitFlags.Shared | WasapiInitFlags.Buffer
                : WasapiInitFlags.Exclusive | WasapiInitFlags.Buffer;
            string modeName = isShared ? "Shared" : "Exclusive";

            // This logs only when loopback overrode a non-Shared setting, so it marks exactly the
            // cases where the configured mode was ignored.
            if (device.IsLoopback && !_settings.WasapiInputMode.Equals("Shared", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogDebug("Forcing Shared mode for loopback device {Device} (Exclusive not supported for loopback)", device.Name);
            }

            _logger.LogInformation("Initializing WASAPI input device {Device} with mode: {Mode}, buffer: {Buffer}ms, period: {Period}ms",
                device.Name, modeName, _settings.WasapiInputBufferMs, _settings.WasapiInputBufferMs / 2);

            // Operate shared device capture
            if (!BassWasapi.Init(
                device.NativeId,
                0, // Auto-detect device mix rate
                0, // Auto-detect device channels
                flags,
                bufferSec,
                periodSec,
                procedure,
                IntPtr.Zero))
            {
                // LastError is read first so the cleanup calls below cannot replace it. The
                // capture entry is removed so the next activation on this device tries
                // initialization again, and the push stream is freed because no mapping refers to
                // it yet.
                var err = Bass.LastError;
                using (_lock.EnterScope())
                {
                    _activeWasapiCaptures.Remove(device.NativeId);
                }
                Bass.StreamFree(pushStream);
                throw new InvalidOperationException($"Failed to initialize WASAPI input device {device.Name}. BassError: {err}");
            }

            // Start device streaming
            if (!BassWasapi.Start())
            {
                // Init succeeded here, so the device is freed before the same map and stream
                // cleanup as the Init failure path.
                BassWasapi.Free();
                using (_lock.EnterScope())
                {
                    _activeWasapiCaptures.Remove(device.NativeId);
                }
                Bass.StreamFree(pushStream);
                throw new InvalidOperationException("Failed to start WASAPI capture on " + device.Name);
            }

            _logger.LogInformation("Started shared WASAPI capture on device {Device}", device.Name);
        }

        // Store push stream mapping
        using (_lock.EnterScope())
        {
            // These entries are written only once capture is set up. DeactivateInput uses
            // _inputPushStreams to tell whether the input is active and _wasapiDeviceMap to find
            // the shared capture.
            _inputPushStreams[playerId] = pushStream;
            _wasapiDeviceMap[playerId] = device.NativeId;

            // A player with no earlier state gets a fresh PlayerState, so StreamHandle and the
            // mixer handle have somewhere to live.
            if (!_playerStates.ContainsKey(playerId))
            {
                _playerStates[playerId] = new PlayerState();
            }
            var state = _playerStates[playerId];
            state.StreamHandle = pushStream;

            // The mixer is requested at the device's rate, the same rate as the push stream it
            // will consume.
            var outputSampleRate = deviceRate;

            // Create/Update output mixer if player targets an output device
            var outputMixer = GetOrCreateOutputMixer(playerId, state, outputSampleRate);
            // A zero mixer handle means this player has no output mixer; the push stream stays
            // recorded above and only the mixer wiring is skipped.
            if (outputMixer != 0)
            {
                // A failed add is logged, not thrown, so the player stays subscribed to the
                // capture even if it reaches no mixer.
                if (AddStreamToOutputMixer(outputMixer, pushStream))
                {
                    _logger.LogDebug("Added WASAPI input push stream {Stream} to mixer {Mixer}", pushStream, outputMixer);
                }
                else
                {
                    _logger.LogWarning("Failed to add WASAPI input push stream {Stream} to mixer {Mixer}: {Error}", pushStream, outputMixer, Bass.LastError);
                }
            }
        }

        // The count is read outside capture.Lock and is only informational.
        _logger.LogInformation("Player '{Name}' ({Id}) attached to shared WASAPI device {Device} (Subscribers: {Count})",
            player.Name, playerId, device.Name, capture.Subscribers.Count);
    }

    /// <summary>
    /// Activates an input player on an ASIO input channel (or stereo pair) that was enabled at engine startup.
    /// Uses <see cref="BassMix.CreateSplitStream"/> to create a dedicated stream per player so that multiple
    /// players can share the same ASIO channel.
    /// </summary>
    private void ActivateAsioInput(Guid playerId, Player player, InputDevice device)
    {
        // ASIO inputs need a concrete starting channel; this path has no capture-all value.
        if (!player.ChannelIndex.HasValue)
        {
            throw new InvalidOperationException("ASIO input player must have ChannelIndex set");
        }

        // For a stereo input this is the left channel and channel + 1 is the right, e.g.
        // ChannelIndex 4 uses channels 4 and 5.
        var channel = player.ChannelIndex.Value;
        var isStereo = player.IsStereoInput;
        var deviceIndex = device.NativeId;

        // The engine owns the per-channel input streams; a zero handle means the channel was not
        // enabled during engine setup, and no use count has been taken yet, so the throw needs no
        // unwinding.
        int leftStream = _audioEngine.GetAsioInputStreamHandle(deviceIndex, channel);
        if (leftStream == 0)
        {
            throw new InvalidOperationException(
                $"ASIO input channel {channel} was not pre-enabled at startup on device {deviceIndex}. " +
                "Ensure the audio engine initialized the ASIO device correctly.");
        }

        int rightStream = 0;
        if (isStereo)
        {
            // The right half is checked before any use count is taken, so a missing right channel
            // also fails without side effects.
            rightStream = _audioEngine.GetAsioInputStreamHandle(deviceIndex, channel + 1);
            if (rightStream == 0)
            {
                throw new InvalidOperationException(
                    $"ASIO input channel {channel + 1} (right half of stereo pair) was not pre-enabled on device {deviceIndex}.");
            }
        }

        // Initialize the device, accepting an already initialized one
        if (!BassAsio.Init(deviceIndex, AsioInitFlags.Thread) && BassAsio.LastError != Errors.Already
            && !BassAsio.Init(deviceIndex, AsioInitFlags.None) && BassAsio.LastError != Errors.Already)
        {
            // Reached only when both the threaded and the plain Init attempts failed with an error
            // other than Already; an already initialized device counts as success.
            var err = BassAsio.LastError;
            _logger.LogError("Failed to initialize ASIO device {Id}: {Error}", deviceIndex, err);
            throw new InvalidOperationException($"Failed to initialize ASIO device: {err}");
        }

        _logger.LogInformation("ASIO input activation: Device {Dev} IsStarted={Started}, Channel={Ch}, Stereo={Stereo}",
            deviceIndex, BassAsio.IsStarted, channel, isStereo);

        // The device is made current before locking, and the lock is held while both channels of a
        // pair are resumed so they are unpaused together.
        BassAsio.CurrentDevice = deviceIndex;
        BassAsio.Lock(true);
        try
        {
            // Each channel's use count is taken here, and every later failure path has to give it
            // back through PauseAsioInputChannelIfUnused.
            ResumeAsioInputChannel(deviceIndex, channel, leftStream);
            if (isStereo)
            {
                ResumeAsioInputChannel(deviceIndex, channel + 1, rightStream);
            }
        }
        finally
        {
            BassAsio.Lock(false);
        }

        // Create split streams for the input channel(s)
        int splitStreamLeft = BassMix.CreateSplitStream(leftStream, BassFlags.Float | BassFlags.Decode, null);
        // Both use counts taken above are released before throwing, so a failed split does not
        // leave the channels counted as in use.
        if (splitStreamLeft == 0)
        {
            _logger.LogWarning("Unwinding ASIO channel refcount(s) after left split creation failed for channel {Channel} on device {Dev}", channel, deviceIndex);
            PauseAsioInputChannelIfUnused(
                deviceIndex,
                channel,
                leftStream,
                player.Name,
                playerId);

            if (isStereo)
            {
                PauseAsioInputChannelIfUnused(
                    deviceIndex,
                    channel + 1,
                    rightStream,
                    player.Name,
                    playerId);
            }

            throw new InvalidOperationException($"Failed to create split stream for ASIO input channel {channel}: {Bass.LastError}");
        }

        // The new split's buffered position is reset so the player starts from current input.
        BassMix.SplitStreamReset(splitStreamLeft);

        int splitStreamRight = 0;
        if (isStereo)
        {
            splitStreamRight = BassMix.CreateSplitStream(rightStream, BassFlags.Float | BassFlags.Decode, null);
            if (splitStreamRight == 0)
            {
                _logger.LogWarning("Unwinding ASIO channel refcount(s) and left split after right split creation failed for channel {Channel} on device {Dev}", channel + 1, deviceIndex);
                // The left split already exists at this point, so it is freed as well as releasing
                // both channel counts.
                Bass.StreamFree(splitStreamLeft);
                PauseAsioInputChannelIfUnused(
                    deviceIndex,
                    channel,
                    leftStream,
                    player.Name,
                    playerId);

                PauseAsioInputChannelIfUnused(
                    deviceIndex,
                    channel + 1,
                    rightStream,
                    player.Name,
                    playerId);

                throw new InvalidOperationException($"Failed to create split stream for ASIO input channel {channel + 1}: {Bass.LastError}");
            }
            BassMix.SplitStreamReset(splitStreamRight);
        }

        // The left split stands for the player in _inputPushStreams; the right split is stored
        // separately, and DeactivateInput detects the stereo case from a nonzero right handle.
        _inputPushStreams[playerId] = splitStreamLeft;
        if (isStereo)
        {
            _inputPushStreamsRight[playerId] = splitStreamRight;
        }
        // Only the starting channel is stored; the right channel is derived later as Channel + 1.
        _asioChannelMap[playerId] = (deviceIndex, channel);

        if (!_playerStates.ContainsKey(playerId))
        {
            _playerStates[playerId] = new PlayerState();
        }
        var state = _playerStates[playerId];
        state.StreamHandle = splitStreamLeft;

        // The splits follow the engine's sample rate, so the mixer is requested at that rate
        // rather than at a device-reported one.
        var outputSampleRate = _audioEngine.SampleRate;

        // Create/Update output mixer if player targets an output device
        var outputMixer = GetOrCreateOutputMixer(playerId, state, outputSampleRate);
        if (outputMixer != 0)
        {
            // A stereo pair is routed through matrices, so the left split reaches only the left
            // output and the right split only the right output.
            if (isStereo)
            {
                // Add left channel split to mixer side 1
                bool addedLeft = AddMonoStreamToMixerSide(outputMixer, splitStreamLeft, true);

                // Add right channel split to mixer side 2
                bool addedRight = AddMonoStreamToMixerSide(outputMixer, splitStreamRight, false);

                // Failure is logged, not thrown: the player stays active and its channel
                // references stay held until deactivation.
                if (!addedLeft || !addedRight)
                {
                    _logger.LogWarning("Failed to add stereo ASIO pair to mixer {Mixer} (left={L}, right={R}): {Error}", outputMixer, addedLeft, addedRight, Bass.LastError);
                }
            }
            else
            {
                // A mono input goes in through the plain mixer add, with no side-specific matrix.
                if (!AddStreamToOutputMixer(outputMixer, splitStreamLeft))
                {
                    _logger.LogWarning("Failed to add ASIO input split stream {Stream} to mixer {Mixer}: {Error}", splitStreamLeft, outputMixer, Bass.LastError);
                }
            }
        }

        _logger.LogInformation("Player '{Name}' ({Id}) activated ASIO input channel(s) {Channel}{Pair} (LeftSplit={Left}, RightSplit={Right}, Mixer={Mixer})",
            player.Name, playerId, channel, isStereo ? $"+{channel + 1}" : "", splitStreamLeft, splitStreamRight, outputMixer);
    }

    /// <summary>
    /// Takes a reference on an ASIO input channel and unpauses it if this is the first user.
    /// </summary>
    private void ResumeAsioInputChannel(int deviceIndex, int channelIndex, int pushStream)
    {
        // The count returned after taking the reference decides the action: 1 means this is the
        // first user and the channel must be started, and anything higher means it is already
        // running.
        if (_asioChannelUseCounts.Acquire(deviceIndex, channelIndex) > 1)
        {
            _logger.LogDebug("ASIO input channel {Channel} on device {Dev} already running; sharing", channelIndex, deviceIndex);
            return;
        }

        // The engine's stream is rewound to byte 0 before the channel is unpaused, so the first
        // user starts from fresh input.
        Bass.ChannelSetPosition(pushStream, 0, PositionFlags.Bytes);
        // Resetting the Pause flag clears the channel's paused state; a failure is logged and the
        // reference stays taken.
        if (!BassAsio.ChannelReset(true, channelIndex, AsioChannelResetFlags.Pause))
        {
            _logger.LogWarning("Failed to unpause ASIO input channel {Channel}: {Error}", channelIndex, BassAsio.LastError);
        }
    }

    /// <summary>
    /// Adds a mono stream (input split or source) to a specific side of the mixer (Left or Right).
    /// </summary>
    private bool AddMonoStreamToMixerSide(int mixerHandle, int streamHandle, bool isLeft)
    {
        // MixerChanMatrix lets the mixer apply a per-channel matrix; MixerChanBuffer keeps source
        // data buffered so it can be read back from the mixer.
        var addFlags = BassFlags.MixerChanBuffer | BassFlags.MixerChanMatrix;
        if (!BassMix.MixerAddChannel(mixerHandle, streamHandle, addFlags))
        {
            return false;
        }

        // Set matrix: 1 input channel (mono) to 2 output channels (stereo)
        // Left output is row 0, right output is row 1
        var matrix = isLeft
            ? new[,] { { 1.0f }, { 0.0f } }
            : new[,] { { 0.0f }, { 1.0f } };

        // Rows are output channels and the single column is the mono input: for the left side, row
        // 0 has gain 1 and row 1 has gain 0, while the right split uses { {0}, {1} }.
        if (BassMixAot.ChannelSetMatrix(streamHandle, matrix))
        {
            return true;
        }

        // Fallback: if matrix fails, remove the channel to prevent broken mixer
        BassMix.MixerRemoveChannel(streamHandle);
        // When the matrix cannot be set, the stream is taken back out of the mixer, so the caller
        // never ends up with a channel that was added without its side routing.
        return false;
    }

    private void DeactivateProcessLoopback(Guid id, Player player)
    {
        // The session watcher registration goes first; the null-conditional skips it when no
        // watcher exists.
        _sessionWatcher?.Unregister(id);

        IProcessCaptureHandle? handle = null;
        int pushStream = 0;
        PlayerState? state = null;

        // All three lookups happen under one lock, so the handle and push stream leave the maps
        // together.
        using (_lock.EnterScope())
        {
            _processLoopbackHandles.Remove(id, out handle);
            _inputPushStreams.Remove(id, out pushStream);
            _playerStates.TryGetValue(id, out state);
        }

        try
        {
            // Disposal runs outside _lock, and its exceptions are only logged, so the mixer and
            // state teardown below still happens.
            handle?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error disposing process loopback handle for player {Id}", id);
        }

        using (_lock.EnterScope())
        {
            if (state != null)
            {
                // The push stream is unplugged only when a mixer exists; the mixer is then freed
                // and its handle zeroed so it is not freed twice.
                if (state.OutputMixerHandle != 0)
                {
                    if (pushStream != 0)
                    {
                        BassMix.MixerRemoveChannel(pushStream);
                    }
                    Bass.StreamFree(state.OutputMixerHandle);
                    state.OutputMixerHandle = 0;
                }
                state.StreamHandle = 0;
            }

            // The state event carries whatever state the player had before, even when that was
            // already Stopped.
            player.CurrentTrack = null;

            var oldState = player.State;
            player.State = PlaybackState.Stopped;
            PublishStateChangeEvent(id, player.Name, oldState, PlaybackState.Stopped);
        }

        // The attachment state moves to Idle after the lock is released.
        UpdateProcessAttachmentState(id, player, Core.Domain.Enums.ProcessAttachmentState.Idle, null);
        _logger.LogInformation("Deactivated ProcessLoopback player '{Name}' ({Id})", player.Name, id);
    }

    private void DeactivateAirPlay(Guid id, Player player)
    {
        AirPlayCapture? capture;
        int pushStream = 0;
        PlayerState? state;

        using (_lock.EnterScope())
        {
            // Same pattern as process loopback: the entries are removed under the lock and the
            // capture is disposed outside it.
            _airPlayCaptures.Remove(id, out capture);
            _inputPushStreams.Remove(id, out pushStream);
            _playerStates.TryGetValue(id, out state);
        }

        try
        {
            capture?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error disposing AirPlay capture for player {Id}", id);
        }

        using (_lock.EnterScope())
        {
            if (state != null)
            {
                if (state.OutputMixerHandle != 0)
                {
                    if (pushStream != 0)
                    {
                        BassMix.MixerRemoveChannel(pushStream);
                    }
                    Bass.StreamFree(state.OutputMixerHandle);
                    state.OutputMixerHandle = 0;
                }
                state.StreamHandle = 0;
            }

            // Track, station and sender details, the error text and the artwork flag are all
            // reset, together with this player's cached artwork.
            player.CurrentTrack = null;
            player.StationName = null;
            player.AirPlaySenderName = null;
            player.AirPlayError = null;
            player.AirPlayHasArtwork = false;
            _airPlayArtwork.Remove(id);

            var oldState = player.State;
            player.State = PlaybackState.Stopped;
            PublishStateChangeEvent(id, player.Name, oldState, PlaybackState.Stopped);
        }

        // The session state goes to Idle with no sender or error attached.
        UpdateAirPlaySessionState(id, player, Core.Domain.Enums.AirPlaySessionState.Idle, null, null);
        _logger.LogInformation("Deactivated AirPlay player '{Name}' ({Id})", player.Name, id);
    }

    private void DeactivateInput(Guid id, Player player)
    {
        using (_lock.EnterScope())
        {
            // An input that was never activated, or was already deactivated, still ends in Stopped
            // with an event, so callers get the same end state.
            if (!_inputPushStreams.TryGetValue(id, out var pushStream))
            {
                _logger.LogWarning("Player '{Name}' ({Id}) input is not active", player.Name, id);

                var oldState = player.State;
                player.State = PlaybackState.Stopped;
                PublishStateChangeEvent(id, player.Name, oldState, PlaybackState.Stopped);
                return;
            }

            // Both handles leave the maps up front; pushStreamRight stays 0 for WASAPI and mono
            // ASIO inputs, and later steps use that to skip the right channel.
            _inputPushStreamsRight.Remove(id, out var pushStreamRight);
            _inputPushStreams.Remove(id);

            try
            {
                // This is read before step 1 removes the entry, because step 3 and the stream
                // freeing at the end still need to know whether this was a WASAPI input.
                var isWasapi = _wasapiDeviceMap.ContainsKey(id);

                // 1. Unregister from shared WASAPI thread
                if (_wasapiDeviceMap.TryGetValue(id, out var wDevIdx))
                {
                    if (_activeWasapiCaptures.TryGetValue(wDevIdx, out var capture))
                    {
                        lock (capture.Lock)
                        {
                            // Once RemoveAll finishes under the capture lock, the callback can no
                            // longer write to this player's push stream.
                            capture.Subscribers.RemoveAll(s => s.PlayerId == id);
                            _logger.LogDebug("Player '{Name}' ({Id}) removed from WASAPI device {Index} subscribers", player.Name, id, wDevIdx);

                            // Stop device if no more subscribers remain
                            if (capture.Subscribers.Count == 0)
                            {
                                try
                                {
                                    // The shared device is made current before Stop and Free,
                                    // since those calls act on the current WASAPI device.
                                    BassWasapi.CurrentDevice = wDevIdx;
                                    BassWasapi.Stop(true);
                                    BassWasapi.Free();
                                    _logger.LogInformation("Stopped and freed shared WASAPI device {Index} (No more subscribers)", wDevIdx);
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogWarning(ex, "Error stopping WASAPI device {Index}", wDevIdx);
                                }
                            }
                        }

                        // A second check under the capture lock decides whether the capture entry
                        // leaves _activeWasapiCaptures.
                        lock (capture.Lock)
                        {
                            if (capture.Subscribers.Count == 0)
                            {
                                _activeWasapiCaptures.Remove(wDevIdx);
                            }
                        }
                    }
                    // The device mapping is removed whether or not a capture entry was found.
                    _wasapiDeviceMap.Remove(id);
                }

                // 2. Unregister from ASIO Channel
                if (_asioChannelMap.TryGetValue(id, out var aData))
                {
                    // The map holds only device and channel, so the engine's stream is looked up
                    // again and passed along for the last user to rewind.
                    var asioStream = _audioEngine.GetAsioInputStreamHandle(aData.Device, aData.Channel);
                    PauseAsioInputChannelIfUnused(aData.Device, aData.Channel, asioStream, player.Name, id);

                    // A nonzero right split marks a stereo pair, whose right half is Channel + 1.
                    if (pushStreamRight != 0)
                    {
                        var asioStreamRight = _audioEngine.GetAsioInputStreamHandle(aData.Device, aData.Channel + 1);
                        PauseAsioInputChannelIfUnused(aData.Device, aData.Channel + 1, asioStreamRight, player.Name, id);
                    }
                    _asioChannelMap.Remove(id);
                }

                // 3. Clean up output mixer and free split streams
                if (_playerStates.TryGetValue(id, out var state))
                {
                    if (state.OutputMixerHandle != 0)
                    {
                        if (pushStream != 0)
                        {
                            BassMix.MixerRemoveChannel(pushStream);
                            _logger.LogDebug("Removed source stream {Stream} from mixer {Mixer}", pushStream, state.OutputMixerHandle);
                        }
                        if (pushStreamRight != 0)
                        {
                            BassMix.MixerRemoveChannel(pushStreamRight);
                            _logger.LogDebug("Removed right source stream {Stream} from mixer {Mixer}", pushStreamRight, state.OutputMixerHandle);
                        }

                        // The mixer is rewound after its sources are removed. Only WASAPI inputs
                        // have their mixer freed here; an ASIO player's mixer handle stays in
                        // PlayerState.
                        Bass.ChannelSetPosition(state.OutputMixerHandle, 0, PositionFlags.Bytes);

                        if (isWasapi)
                        {
                            Bass.StreamFree(state.OutputMixerHandle);
                            state.OutputMixerHandle = 0;
                            _logger.LogDebug("Player '{Name}' ({Id}) freed output mixer for WASAPI input", player.Name, id);
                        }
                    }
                    // StreamHandle is cleared for every input type that has state.
                    state.StreamHandle = 0;
                }

                // Free split streams
                if (!isWasapi)
                {
                    // Free ASIO split streams
                    if (pushStream != 0)
                    {
                        Bass.StreamFree(pushStream);
                        _logger.LogDebug("Player '{Name}' ({Id}) freed ASIO input split {Handle}", player.Name, id, pushStream);
                    }
                    if (pushStreamRight != 0)
                    {
                        Bass.StreamFree(pushStreamRight);
                        _logger.LogDebug("Player '{Name}' ({Id}) freed ASIO input right split {Handle}", player.Name, id, pushStreamRight);
                    }
                }
                else
                {
                    // Free WASAPI push stream
                    if (pushStream != 0)
                    {
                        Bass.StreamFree(pushStream);
                        _logger.LogDebug("Player '{Name}' ({Id}) freed WASAPI push stream {Handle}", player.Name, id, pushStream);
                    }
                }

                // The Stopped event is raised only after every resource step above has succeeded.
                var oldState = player.State;
                player.State = PlaybackState.Stopped;
                PublishStateChangeEvent(id, player.Name, oldState, PlaybackState.Stopped);

                _logger.LogInformation("Deactivated input player '{Name}' ({Id})", player.Name, id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Player '{Name}' ({Id}) error deactivating input", player.Name, id);
                // The error is logged and rethrown; map entries removed before the failure stay
                // removed.
                throw;
            }
        }
    }

    private void PauseAsioInputChannelIfUnused(
        int deviceIndex,
        int channelIndex,
        int poolPushStream,
        string playerName,
        Guid playerId)
    {
        // Release this player's reference; only the last user pauses the channel.
        if (_asioChannelUseCounts.Release(deviceIndex, channelIndex) > 0)
        {
            // Release returns the count left; anything above zero means another player still reads
            // the channel, so it keeps running.
            _logger.LogDebug(
                "Player '{Name}' ({Id}) released ASIO input channel {Channel}; still in use by another player",
                playerName,
                playerId,
                channelIndex);
            return;
        }

        try
        {
            // Device selection and pause sit in a try because the device may no longer be usable;
            // since the reference is given back before this block, a failure here leaves the use
            // count balanced.
            BassAsio.CurrentDevice = deviceIndex;
            if (!BassAsio.ChannelPause(true, channelIndex))
            {
                _logger.LogWarning("Failed to pause ASIO input channel {Channel}: {Error}", channelIndex, BassAsio.LastError);
            }
            else
            {
                _logger.LogDebug("Player '{Name}' ({Id}) paused ASIO input channel {Channel}", playerName, playerId, channelIndex);
                // The engine's stream is rewound only after a successful pause, matching the
                // rewind ResumeAsioInputChannel performs when the channel starts again.
                if (poolPushStream != 0)
                {
                    Bass.ChannelSetPosition(poolPushStream, 0, PositionFlags.Bytes);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Player '{Name}' ({Id}) failed to pause ASIO input channel {Channel} (device may be gone); refcount already released",
                playerName, playerId, channelIndex);
        }
    }
}
