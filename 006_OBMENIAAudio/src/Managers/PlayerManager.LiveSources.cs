/*
 * Activates live-source players and bridges AirPlay receiver events into Player state. Live
 * sources are hardware input capture (WASAPI or ASIO), per-process loopback capture and AirPlay
 * receivers. Each activation path builds a zone set from _matrixRouter's routes plus the player's
 * RoutedZoneIds, records its capture under _lock, sets the player to Playing and publishes the
 * change, then calls RouteAsync and ApplyPlayerVolume outside the lock. Shared dictionaries
 * (_players, _playerStates, _inputPushStreams, _processLoopbackHandles, _airPlayCaptures,
 * _airPlayArtwork) are read and written under _lock. Small static helpers parse ICY StreamTitle
 * text and read null-terminated strings from unmanaged buffers.
 */
using ManagedBass;

using Microsoft.Extensions.Logging;

using OBMENIA.AirPlay;
using OBMENIA.Audio.Capture.AirPlay;
using OBMENIA.Audio.Capture.ProcessLoopback;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Core.Events;
using OBMENIA.Core.Utils;
using PlaybackState = OBMENIA.Core.Domain.Enums.PlaybackState;

namespace OBMENIA.Audio.Managers;

public sealed partial class PlayerManager : IPlayerManager
{
    // StreamTitle='...'; extractor for Shoutcast / ICY metadata.
    // Pattern: StreamTitle='value';
    private static string? ParseStreamTitle(string metaString)
    {
        // The key is matched case-insensitively, and the value ends at the first "';" after it.
        // For "StreamTitle='Band - Song';StreamUrl='';" the result is "Band - Song". A missing
        // key, a missing terminator, or a blank value all give null.
        const string key = "StreamTitle='";
        int start = metaString.IndexOf(key, StringComparison.OrdinalIgnoreCase);
        if (start < 0) return null;
        start += key.Length;
        int end = metaString.IndexOf("';", start, StringComparison.Ordinal);
        if (end < 0) return null;
        string value = metaString[start..end].Trim();
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    // Read a null-terminated string from unmanaged memory
    private static string? DecodeStreamText(nint ptr)
        => DecodeStreamText(ptr, out _);

    /// <summary>
    /// Scans byte by byte until a zero byte; byteLength is the count before that terminator. A
    /// zero-length string returns string.Empty rather than null, which the multistring readers
    /// treat as the end marker. Strict UTF-8 is tried first; on invalid bytes it falls back to
    /// Latin-1, which maps every byte to one char and cannot fail. For example, C3 A9 decodes as
    /// "é" via UTF-8, while a lone E9 fails UTF-8 and becomes "é" via Latin-1.
    /// </summary>
    private static string? DecodeStreamText(nint ptr, out int byteLength)
    {
        byteLength = 0;
        if (ptr == nint.Zero) return null;

        var bytes = new List<byte>();
        for (int i = 0; ; i++)
        {
            byte b = System.Runtime.InteropServices.Marshal.ReadByte(ptr, i);
            if (b == 0)
                break;
            bytes.Add(b);
        }

        byteLength = bytes.Count;
        if (bytes.Count == 0)
            return string.Empty;

        var raw = bytes.ToArray();
        try
        {
            return new System.Text.UTF8Encoding(false, throwOnInvalidBytes: true)
                .GetString(raw);
        }
        catch (System.Text.DecoderFallbackException)
        {
            // Online-radio ICY metadata may be emitted in a legacy single-byte
            // code page. Latin-1 is byte-preserving.
            return System.Text.Encoding.Latin1.GetString(raw);
        }
    }

    // Extract all null-terminated strings from a multistring buffer
    private static string[] ExtractMultiStringAnsi(nint ptr)
    {
        if (ptr == nint.Zero)
            return System.Array.Empty<string>();

        // Steps through consecutive null-terminated strings and stops at the first empty one (a
        // double null). For "ab\0cde\0\0" it reads "ab" at offset 0 and "cde" at offset 3, then
        // finds an empty string at offset 7. The offset uses the raw byte count from
        // DecodeStreamText, so the Latin-1 fallback does not disturb the stepping.
        var list = new List<string>();
        int offset = 0;
        while (true)
        {
            string? str = DecodeStreamText(System.IntPtr.Add(ptr, offset), out int byteLength);
            if (string.IsNullOrEmpty(str))
                break;
            list.Add(str);
            offset += byteLength + 1; // skip null terminator
        }

        return list.ToArray();
    }

    // Extract null-terminated UTF-8 strings from a multistring buffer.
    private static string[] ExtractMultiStringUtf8(nint ptr)
    {
        if (ptr == nint.Zero)
            return System.Array.Empty<string>();

        var list = new List<string>();
        int offset = 0;
        while (true)
        {
            nint charPtr = System.IntPtr.Add(ptr, offset);
            string? str = System.Runtime.InteropServices.Marshal.PtrToStringUTF8(charPtr);
            if (string.IsNullOrEmpty(str))
                break;
            list.Add(str);
            // The next offset is the UTF-8 byte count of the decoded string plus one for its
            // terminator. For "ab" followed by "é" (2 bytes), the second string starts at offset
            // 3.
            offset += System.Text.Encoding.UTF8.GetByteCount(str) + 1; // skip null terminator
        }

        return list.ToArray();
    }

    // Input player activation (WASAPI shared/exclusive, ASIO)
    private async System.Threading.Tasks.Task ActivateInputAsync(Guid id, Player player,
        System.Threading.CancellationToken cancellationToken)
    {
        _logger.LogInformation("Player '{Name}' ({Id}) activating input", player.Name, id);

        // Precondition: an input player without InputDeviceId fails before any router or device
        // query.
        if (!player.InputDeviceId.HasValue)
        {
            _logger.LogError("Player '{Name}' ({Id}) has no InputDeviceId", player.Name, id);
            throw new System.InvalidOperationException("Input player must have InputDeviceId set");
        }

        // Step 1: Get routed zones from router
        var routerZones = await _matrixRouter.GetPlayerRoutesAsync(id, cancellationToken);
        // A set, so zones reported both by _matrixRouter and by the player state are routed only once.
        var routedZones = new HashSet<Guid>(routerZones);
        _logger.LogInformation("Player '{Name}' ({Id}) router reports {Count} existing routes: {Routes}",
            player.Name, id, routerZones.Count, string.Join(", ", routerZones));

        // Step 2: Get input device info
        var devices = await _audioEngine.GetInputDevicesAsync(cancellationToken);
        // The configured device must appear in the engine's current input list; otherwise
        // activation throws.
        var inputDevice = devices.FirstOrDefault(d => d.Id == player.InputDeviceId.Value);
        if (inputDevice is null)
        {
            _logger.LogError("Player '{Name}' ({Id}) input device {DeviceId} (Active: {Count}) not found",
                player.Name, id, player.InputDeviceId, devices.Count);
            throw new System.InvalidOperationException($"Input device {player.InputDeviceId} not found");
        }

        // The zone merge, the already-active check and device activation run inside one lock
        // scope, so no state changes under them in between. The awaited routing runs only after
        // the scope is released.
        using (_lock.EnterScope())
        {
            // Add any zones from player state that router doesn't know about
            if (player.RoutedZoneIds.Count > 0)
            {
                foreach (var zoneId in player.RoutedZoneIds)
                    routedZones.Add(zoneId);
            }
            _logger.LogInformation("Player '{Name}' ({Id}) final route set (Router + Player): {Count} zones: {Zones}",
                player.Name, id, routedZones.Count, string.Join(", ", routedZones));

            // Check if already activated (push stream exists)
            if (_inputPushStreams.TryGetValue(id, out int existingHandle))
            {
                _logger.LogInformation("Player '{Name}' ({Id}) already active (Handle: {Handle}), resuming...",
                    player.Name, id, existingHandle);
                if (_matrixRouter is MatrixRouter matrixRouter)
                    matrixRouter.ResumePlayer(id);

                var oldState = player.State;
                player.State = PlaybackState.Playing;
                PublishStateChangeEvent(id, player.Name, oldState, PlaybackState.Playing);
                _logger.LogInformation("Player '{Name}' ({Id}) resumed input", player.Name, id);
                return;
            }

            // Step 3: Start capture on the input device (WASAPI or ASIO)
            try
            {
                _logger.LogInformation("Player '{Name}' ({Id}) activating device '{DeviceName}' (Type: {Type})",
                    player.Name, id, inputDevice.Name, inputDevice.DeviceType);
                // Only Wasapi and Asio device types are handled; any other type throws into the
                // catch below, which marks the player Error.
                if (inputDevice.DeviceType == DeviceType.Wasapi)
                    ActivateWasapiInput(id, player, inputDevice);
                else if (inputDevice.DeviceType == DeviceType.Asio)
                    ActivateAsioInput(id, player, inputDevice);
                else
                    throw new System.InvalidOperationException($"Unsupported input device type: {inputDevice.DeviceType}");

                // Player state: Playing
                {
                    var oldState = player.State;
                    player.State = PlaybackState.Playing;
                    PublishStateChangeEvent(id, player.Name, oldState, PlaybackState.Playing);
                }

                _logger.LogInformation("Player '{Name}' ({Id}) input activated successfully", player.Name, id);
            }
            catch (System.Exception ex)
            {
                _logger.LogError(ex, "Player '{Name}' ({Id}) failed to activate input", player.Name, id);
                // On any activation failure the player becomes Error and the change is published
                // before rethrowing, so routing is never attempted.
                var oldState = player.State;
                player.State = PlaybackState.Error;
                PublishStateChangeEvent(id, player.Name, oldState, PlaybackState.Error);
                throw;
            }
        }

        // Step 4: Route push stream to zone splitters
        if (routedZones.Count > 0)
        {
            _logger.LogInformation("Player '{Name}' ({Id}) routing to {Count} zones...",
                player.Name, id, routedZones.Count);
            await _matrixRouter.RouteAsync(id, routedZones, cancellationToken: cancellationToken);

            // Step 5: Apply player volume to all splitter channels
            float db = BaseGain(player);
            _logger.LogInformation("Player '{Name}' ({Id}) applying volume {Volume} (Muted: {Muted})",
                player.Name, id, db, player.IsMuted);

            // Called only when zones were routed, and only after RouteAsync has completed.
            ApplyPlayerVolume(id, db);

            _logger.LogInformation("Player '{Name}' ({Id}) volume applied to splitters", player.Name, id);
        }
        else
        {
            _logger.LogWarning("Player '{Name}' ({Id}) no zones to route. Audio will not be audible.",
                player.Name, id);
        }
    }

    // Process loopback (per-app capture) activation. When the target process
    // is not running yet the player enters Attaching and registers with
    // AudioSessionWatcher; attach failures throw to the caller.
    private async System.Threading.Tasks.Task ActivateProcessLoopbackAsync(
        Guid id, Player player, System.Threading.CancellationToken cancellationToken)
    {
        // Three preconditions are checked in order: the service is registered, the platform
        // supports it, and a process name is set. Each failure throws before routes are queried or
        // attach is tried.
        if (_processLoopback is null)
        {
            _logger.LogError("Player '{Name}' ({Id}) ProcessLoopback requires IProcessLoopbackCapture service",
                player.Name, id);
            throw new System.InvalidOperationException("Process loopback service is not registered.");
        }
        if (!_processLoopback.IsSupported)
        {
            _logger.LogError("Player '{Name}' ({Id}) ProcessLoopback requires Windows 10 build 19041 or later",
                player.Name, id);
            throw new System.PlatformNotSupportedException(
                "Process loopback requires Windows 10 build 19041 or later.");
        }

        if (string.IsNullOrWhiteSpace(player.ProcessName))
        {
            _logger.LogError("Player '{Name}' ({Id}) ProcessLoopback has no ProcessName", player.Name, id);
            throw new System.InvalidOperationException(
                "ProcessLoopback player must have ProcessName set.");
        }

        // Router routes are read before the attach attempt. They are merged with RoutedZoneIds
        // only on the successful-attach path below.
        var routedZones = new HashSet<Guid>(await _matrixRouter.GetPlayerRoutesAsync(id, cancellationToken));

        IProcessCaptureHandle? handle;
        try
        {
            // A non-positive ProcessPidHint is passed as null, leaving the process lookup to go by
            // name only.
            handle = _processLoopback.TryAttach(id, player.ProcessName, (uint?)(player.ProcessPidHint > 0 ? player.ProcessPidHint : null));
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "Player '{Name}' ({Id}) ProcessLoopback attach failed", player.Name, id);
            // An attach exception sets the attachment state to Error with the exception message.
            // player.State is not touched, and the exception propagates.
            UpdateProcessAttachmentState(id, player, ProcessAttachmentState.Error, ex.Message);
            throw;
        }

        // A null handle means no target process was found. The player is not failed; instead it
        // waits for the session watcher.
        if (handle is null)
        {
            // Target not running yet — transition to Attaching, register watcher.
            _logger.LogInformation("Player '{Name}' ({Id}) target '{Exe}' not running, entering Attaching state",
                player.Name, id, player.ProcessName);
            UpdateProcessAttachmentState(id, player, ProcessAttachmentState.Attaching);
            // The watcher's callback retries the attach for the player id it reports. Both calls
            // are skipped when no watcher is available, leaving the player in Attaching.
            _sessionWatcher?.SetCallback((playerId, _) => RetryProcessLoopbackAttachAsync(playerId));
            _sessionWatcher?.Register(id, player.ProcessName);

            // Player state stays "Playing" from the user's perspective (channel is running),
            // but no audio is delivered yet.
            using (_lock.EnterScope())
            {
                // A PlayerState entry is created without a StreamHandle, because no push stream
                // exists yet. No routing happens on this path.
                if (!_playerStates.ContainsKey(id))
                    _playerStates[id] = new PlayerState();
                var oldState = player.State;
                player.State = PlaybackState.Playing;
                PublishStateChangeEvent(id, player.Name, oldState, PlaybackState.Playing);
            }
            return;
        }

        // Successfully attached.
        using (_lock.EnterScope())
        {
            // The capture handle and its push stream are stored under the same id, so input-player
            // lookups through _inputPushStreams see the loopback stream.
            _processLoopbackHandles[id] = handle;
            _inputPushStreams[id] = handle.PushStreamHandle;
            // The attached pid is kept as the next hint only when it is positive and fits in an
            // int. A value above Int32.MaxValue leaves the old hint in place.
            if (handle.AttachedPid is > 0 and <= System.Int32.MaxValue)
                player.ProcessPidHint = (int)handle.AttachedPid;

            if (!_playerStates.ContainsKey(id))
                _playerStates[id] = new PlayerState();
            _playerStates[id].StreamHandle = handle.PushStreamHandle;

            var oldState = player.State;
            player.State = PlaybackState.Playing;
            PublishStateChangeEvent(id, player.Name, oldState, PlaybackState.Playing);
        }

        // Captured is set after the lock is released; UpdateProcessAttachmentState publishes an
        // event and does not need _lock.
        UpdateProcessAttachmentState(id, player, ProcessAttachmentState.Captured);

        // Player-held zones are merged only after a successful attach, so a routed set that stays
        // empty skips RouteAsync and the volume call.
        if (player.RoutedZoneIds.Count > 0)
            foreach (var zone in player.RoutedZoneIds) routedZones.Add(zone);
        if (routedZones.Count > 0)
        {
            await _matrixRouter.RouteAsync(id, routedZones, cancellationToken: cancellationToken);
            ApplyPlayerVolume(id, BaseGain(player));
        }

        _logger.LogInformation("Player '{Name}' ({Id}) attached to process '{Exe}' pid={Pid}",
            player.Name, id, player.ProcessName, handle.AttachedPid);
    }

    // Update Player.ProcessAttachmentState and publish a domain event.
    // Silent no-op when the state is unchanged.
    private void UpdateProcessAttachmentState(Guid playerId, Player player,
        ProcessAttachmentState newState, string? errorMessage = null)
    {
        // A player with no attachment state yet is treated as Idle. An unchanged state is skipped
        // unless an error message is given, so repeated errors each publish an event.
        var oldState = player.ProcessAttachmentState ?? ProcessAttachmentState.Idle;
        if (oldState == newState && string.IsNullOrEmpty(errorMessage))
            return;

        player.ProcessAttachmentState = newState;
        try
        {
            // The publish call is not awaited. The catch logs at Debug only what it throws
            // synchronously, so a publisher failure never undoes the state already written.
            _eventPublisher.PublishAsync(new ProcessAttachmentChangedEvent
            {
                PlayerId = playerId,
                OldState = oldState,
                NewState = newState,
                ProcessName = player.ProcessName,
                ErrorMessage = errorMessage
            });
        }
        catch (System.Exception ex)
        {
            _logger.LogDebug(ex, "Failed to publish ProcessAttachmentChangedEvent for player {Id}", playerId);
        }
    }

    // AirPlay receiver activation.
    private async System.Threading.Tasks.Task ActivateAirPlayAsync(
        Guid id, Player player, System.Threading.CancellationToken cancellationToken)
    {
        // Without a registered receiver factory, activation throws before any routes are queried.
        if (_airPlayFactory is null)
        {
            _logger.LogError("Player '{Name}' ({Id}) AirPlay requires IAirPlayReceiverFactory service",
                player.Name, id);
            throw new System.InvalidOperationException("AirPlay receiver service is not registered.");
        }

        // The router's routes and the player's RoutedZoneIds are merged up front; the set removes
        // duplicates.
        var routedZones = new HashSet<Guid>(await _matrixRouter.GetPlayerRoutesAsync(id, cancellationToken));
        foreach (var zoneId in player.RoutedZoneIds)
            routedZones.Add(zoneId);

        AirPlayCapture capture;
        try
        {
            // A failed receiver creation marks the session Error with the exception message and
            // rethrows. Nothing has been registered yet, so nothing is rolled back.
            capture = new AirPlayCapture(_logger, _airPlayFactory.Create(), id);
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "Player '{Name}' ({Id}) AirPlay receiver creation failed", player.Name, id);
            UpdateAirPlaySessionState(id, player, AirPlaySessionState.Error, error: ex.Message);
            throw;
        }

        // Subscribe to receiver events before Start so the initial
        // transitions are not missed.
        capture.Receiver.StateChanged += (state, detail) => OnAirPlayStateChanged(id, state, detail);
        // Each handler captures only the player id, and the player is looked up again when the
        // event fires. Events for a player that has since been removed are dropped by the
        // handlers.
        capture.Receiver.MetadataChanged += (m) => OnAirPlayMetadata(id, m);
        capture.Receiver.ArtworkChanged += (bytes, mime) => OnAirPlayArtwork(id, bytes, mime);
        capture.Receiver.VolumeChanged += (db) => OnAirPlayVolume(id, db);

        // The capture and its push stream are registered and the player marked Playing before
        // routing and before StartAsync. The catch below can then tear down everything this method
        // stored.
        using (_lock.EnterScope())
        {
            _airPlayCaptures[id] = capture;
            _inputPushStreams[id] = capture.PushStreamHandle;
            if (!_playerStates.ContainsKey(id))
                _playerStates[id] = new PlayerState();
            _playerStates[id].StreamHandle = capture.PushStreamHandle;

            var oldState = player.State;
            player.State = PlaybackState.Playing;
            PublishStateChangeEvent(id, player.Name, oldState, PlaybackState.Playing);
        }

        // Routing and volume are applied before the endpoint starts, so zones are connected before
        // any sender can stream.
        try
        {
            if (routedZones.Count > 0)
            {
                await _matrixRouter.RouteAsync(id, routedZones, cancellationToken: cancellationToken);
                ApplyPlayerVolume(id, BaseGain(player));
            }
            else
            {
                _logger.LogWarning("Player '{Name}' ({Id}) no zones to route. AirPlay audio will not be audible.",
                    player.Name, id);
            }

            // Ports, name and password come from settings and the player; the same option set is
            // rebuilt in SetAirPlayNameAsync and SetAirPlayPasswordAsync for restarts.
            await capture.StartAsync(new OBMENIA.AirPlay.AirPlayEndpointOptions
            {
                EndpointId = id,
                Name = player.EffectiveAirPlayName,
                RtspPortStart = _settings.AirPlayRtspPortStart,
                RtspPortCount = _settings.AirPlayRtspPortCount,
                UdpPortStart = _settings.AirPlayUdpPortStart,
                UdpPortCount = _settings.AirPlayUdpPortCount,
                Password = player.AirPlayPassword
            }, cancellationToken);
        }
        catch
        {
            // Roll back so the failed attempt leaves no endpoint/push stream
            // behind.
            DeactivateAirPlay(id, player);
            // The original exception propagates after the rollback.
            throw;
        }

        _logger.LogInformation("Player '{Name}' ({Id}) AirPlay endpoint started as '{Advertised}'",
            player.Name, id, player.EffectiveAirPlayName);
    }

    /// <summary>
    /// Writes the session state, sender name and error together, and publishes an
    /// AirPlaySessionChangedEvent. A call that omits senderName or error clears it, so moving from
    /// Connected to Advertising drops the sender name. The update is skipped only when all three
    /// values match the current ones; a null state counts as Idle. As with attachment state, the
    /// publish is not awaited, and synchronous failures are logged at Debug.
    /// </summary>
    private void UpdateAirPlaySessionState(Guid playerId, Player player,
        AirPlaySessionState newState, string? senderName = null,
        string? error = null)
    {
        var oldState = player.AirPlaySessionState ?? AirPlaySessionState.Idle;
        if (oldState == newState && player.AirPlaySenderName == senderName
            && player.AirPlayError == error)
            return;

        player.AirPlaySessionState = newState;
        player.AirPlaySenderName = senderName;
        player.AirPlayError = error;
        try
        {
            _eventPublisher.PublishAsync(new AirPlaySessionChangedEvent
            {
                PlayerId = playerId,
                OldState = oldState,
                NewState = newState,
                SenderName = senderName,
                ErrorMessage = error
            });
        }
        catch (System.Exception ex)
        {
            _logger.LogDebug(ex, "Failed to publish AirPlaySessionChangedEvent for player {Id}", playerId);
        }
    }

    // Bridges receiver state changes into the player's AirPlay session state.
    // Only the player lookup and the artwork removal run under _lock.
    private void OnAirPlayStateChanged(Guid id, AirPlayReceiverState state, string? detail)
    {
        Player? player;
        using (_lock.EnterScope())
        {
            // Unknown ids are ignored. Only this lookup holds _lock; the player's fields are
            // changed outside it.
            if (!_players.TryGetValue(id, out player))
                return;
        }
        switch (state)
        {
            case AirPlayReceiverState.Connected:
                // For Connected, the detail string is recorded as the sender name.
                UpdateAirPlaySessionState(id, player, AirPlaySessionState.Connected, senderName: detail);
                break;
            case AirPlayReceiverState.Advertising:
                {
                    // Going back to Advertising means the sender has left. The track, station and
                    // artwork flag are cleared, and the cached artwork bytes are removed under
                    // _lock.
                    bool hadCurrent = player.CurrentTrack is not null
                        || player.StationName is not null
                        || player.AirPlayHasArtwork;
                    player.CurrentTrack = null;
                    player.StationName = null;
                    player.AirPlayHasArtwork = false;
                    using (_lock.EnterScope())
                    {
                        _airPlayArtwork.Remove(id);
                    }
                    UpdateAirPlaySessionState(id, player, AirPlaySessionState.Advertising);
                    // A state-change event with equal old and new states is published only if
                    // something was cleared, so listeners pick up the emptied track and artwork.
                    if (hadCurrent)
                        PublishStateChangeEvent(id, player.Name, player.State, player.State);
                    break;
                }
            case AirPlayReceiverState.Error:
                _logger.LogWarning("Player '{Name}' ({Id}) AirPlay error: {Detail}",
                    player.Name, id, detail ?? "-");
                UpdateAirPlaySessionState(id, player, AirPlaySessionState.Error, error: detail);
                break;
            // Stopped is teardown; never leave the Player row looking active.
            case AirPlayReceiverState.Stopped:
            // Stopped and any unlisted state both map to Idle.
            default:
                UpdateAirPlaySessionState(id, player, AirPlaySessionState.Idle);
                break;
        }
    }

    private void OnAirPlayMetadata(Guid id, AirPlayMetadata metadata)
    {
        Player? player;
        using (_lock.EnterScope())
        {
            if (!_players.TryGetValue(id, out player))
                return;
        }
        // With Artist "A", Title "B" and Album "C", CurrentTrack becomes "A – B" and StationName
        // becomes "C". A blank album clears the station.
        player.CurrentTrack = FormatAirPlayTrack(metadata);
        player.StationName = string.IsNullOrWhiteSpace(metadata.Album)
            ? null : metadata.Album;
        // The Player entity already holds the new track/station when we publish.
        PublishStateChangeEvent(id, player.Name, player.State, player.State);
    }

    private void OnAirPlayArtwork(Guid id, byte[] bytes, string mimeType)
    {
        Player? player;
        using (_lock.EnterScope())
        {
            if (!_players.TryGetValue(id, out player))
                return;
            // An empty byte array clears the cached artwork; otherwise the array and MIME type are
            // stored as given, replacing any previous entry.
            if (bytes.Length == 0)
                _airPlayArtwork.Remove(id);
            else
                _airPlayArtwork[id] = (bytes, mimeType);
        }
        // The flag mirrors the cache write above, set outside the lock, then an equal-state event
        // tells listeners the artwork changed.
        player.AirPlayHasArtwork = bytes.Length > 0;
        PublishStateChangeEvent(id, player.Name, player.State, player.State);
    }

    // Sender's volume (dB; -144 mutes) applied as the player volume when the
    // player opts in to following the sender.
    private void OnAirPlayVolume(Guid id, float decibels)
    {
        Player? player;
        using (_lock.EnterScope())
        {
            if (!_players.TryGetValue(id, out player))
                return;
        }
        // A null level means the player ignores the sender's volume, so nothing changes.
        float? level = MapAirPlayVolume(player, decibels, _settings.VolumeScale);
        if (level is null)
            return;
        player.Volume = new Level(level.Value);
        // UpdateAsync is started without awaiting, and its task is discarded.
        _ = UpdateAsync(player);
    }

    // Maps sender dB to a player volume level; null when the player does not
    // follow the sender volume.
    internal static float? MapAirPlayVolume(Player player, float db, VolumeScale scale)
    {
        if (!player.AirPlayFollowSenderVolume)
            return null;
        // -144 dB or lower is treated as silence and maps straight to 0.
        if (db <= -144f)
            return 0f;
        // dB is converted to a linear amplitude and clamped to 0..1 before VolumeHelper maps it
        // onto the configured scale. For example, -6 dB gives 10^(-0.3) ≈ 0.501, and any positive
        // dB clamps to 1.
        return OBMENIA.Core.Utils.VolumeHelper.FromLinear(
            System.Math.Clamp(System.MathF.Pow(10f, db / 20f), 0f, 1f), scale);
    }

    // "Artist – Title" (either part may be missing); null when the sender
    // sends neither.
    internal static string? FormatAirPlayTrack(AirPlayMetadata m)
    {
        // Blank or whitespace parts are dropped and the rest are joined with an en dash. Artist
        // null with Title "Song" gives "Song"; both blank gives null.
        string[] parts = new[] { m.Artist, m.Title }
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToArray();
        return parts.Length > 0 ? string.Join(" – ", parts) : null;
    }

    /// <summary>Latest sender artwork for an AirPlay input player, or null
    /// when the player has none.</summary>
    public (byte[] Bytes, string ContentType)? GetAirPlayArtwork(Guid playerId)
    {
        using (_lock.EnterScope())
        {
            // Returns the stored array reference itself, not a copy, read under _lock.
            if (!_airPlayArtwork.TryGetValue(playerId, out var meta))
                return null;
            return (meta.Bytes, meta.ContentType);
        }
    }

    public async System.Threading.Tasks.Task SetAirPlayNameAsync(Guid id, string? airPlayName,
        System.Threading.CancellationToken cancellationToken = default)
    {
        Player player;
        AirPlayCapture? capture;
        using (_lock.EnterScope())
        {
            // An unknown id throws. The capture lookup shares the same lock scope so both values
            // are consistent.
            if (!_players.TryGetValue(id, out player))
                throw new System.InvalidOperationException($"Player with ID {id} not found");
            _airPlayCaptures.TryGetValue(id, out capture);
        }

        // A blank name is stored as null. Unlike the password setter, there is no equality check,
        // so a running endpoint restarts even when the name is unchanged.
        player.AirPlayName = string.IsNullOrWhiteSpace(airPlayName) ? null : airPlayName;

        // With no running capture, only the stored name changes and listeners are notified; the
        // endpoint restart is skipped.
        if (capture is null)
        {
            PublishStateChangeEvent(id, player.Name,
                player.State, player.State);
            return;
        }

        // A running endpoint only re-advertises the name on restart.
        await capture.StopAsync();
        // StopAsync and StartAsync run outside _lock. The restart uses the current
        // EffectiveAirPlayName and password.
        await capture.StartAsync(new OBMENIA.AirPlay.AirPlayEndpointOptions
        {
            EndpointId = id,
            Name = player.EffectiveAirPlayName,
            RtspPortStart = _settings.AirPlayRtspPortStart,
            RtspPortCount = _settings.AirPlayRtspPortCount,
            UdpPortStart = _settings.AirPlayUdpPortStart,
            UdpPortCount = _settings.AirPlayUdpPortCount,
            Password = player.AirPlayPassword
        }, cancellationToken);
        _logger.LogInformation("Player '{Name}' ({Id}) AirPlay endpoint re-advertised as '{Advertised}'",
            player.Name, id, player.EffectiveAirPlayName);
    }

    public async System.Threading.Tasks.Task SetAirPlayPasswordAsync(Guid id, string? password,
        System.Threading.CancellationToken cancellationToken = default)
    {
        Player player;
        AirPlayCapture? capture;
        using (_lock.EnterScope())
        {
            if (!_players.TryGetValue(id, out player))
                throw new System.InvalidOperationException($"Player with ID {id} not found");
            _airPlayCaptures.TryGetValue(id, out capture);
        }

        string? value = string.IsNullOrWhiteSpace(password) ? null : password;
        // After blank values are normalized to null, an unchanged password (compared ordinally) is
        // a no-op: no event and no restart.
        if (string.Equals(value, player.AirPlayPassword, System.StringComparison.Ordinal))
            return;
        player.AirPlayPassword = value;

        if (capture is null)
        {
            PublishStateChangeEvent(id, player.Name, player.State, player.State);
            return;
        }

        // A running endpoint is restarted so the new password takes effect.
        await capture.StopAsync();
        await capture.StartAsync(new OBMENIA.AirPlay.AirPlayEndpointOptions
        {
            EndpointId = id,
            Name = player.EffectiveAirPlayName,
            RtspPortStart = _settings.AirPlayRtspPortStart,
            RtspPortCount = _settings.AirPlayRtspPortCount,
            UdpPortStart = _settings.AirPlayUdpPortStart,
            UdpPortCount = _settings.AirPlayUdpPortCount,
            Password = player.AirPlayPassword
        }, cancellationToken);
        // Only whether a password is set is logged, never its value.
        _logger.LogInformation("Player '{Name}' ({Id}) AirPlay endpoint re-advertised with password {HasPassword}",
            player.Name, id, player.AirPlayPassword is not null);
    }
}
