/*
 * Implements the player-management HTTP handlers: listing, creating, re-pointing the input source
 * of, renaming, deleting and starting players, each returning a typed result union. Every handler
 * checks authentication first; rename, delete and re-point also require admin, while play checks
 * the caller's right to control that specific player. Create validates per source type (device
 * kind and channel for Input/Loopback, platform capture support and license for process capture,
 * license for AirPlay, license plus account lookup for SoundMachine) before building a Player and
 * handing it to the player manager. All player data leaves through MapToResponse, which flattens
 * enums to strings and adds a decibel form of the volume.
 */
using OBMENIA.Api.Auth;
using OBMENIA.Api.Contracts;
using OBMENIA.Api.Services;
using OBMENIA.Api.Utilities;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Licensing;
using OBMENIA.Licensing.Services;
using Microsoft.AspNetCore.Http.HttpResults;
using OBMENIA.SoundMachine.Accounts;

namespace OBMENIA.Api.Endpoints;

public static partial class PlayersEndpoints
{
    /// <summary>
    /// Lists every player in response form; an unauthenticated caller gets 401 before the manager
    /// is touched.
    /// </summary>
    private static Task<Results<Ok<PlayerResponse[]>, UnauthorizedHttpResult>> GetAllPlayers(
        AuthContext authContext,
        IPlayerManager playerManager)
    {
        // Auth-only: any authenticated caller can view; signoff ownership gates individual control.
        if (!authContext.IsAuthenticated)
            return Task.FromResult<Results<Ok<PlayerResponse[]>, UnauthorizedHttpResult>>(TypedResults.Unauthorized());

        // The handler is not async, so the list is read from the manager's task directly and both
        // returns wrap their result in an already-completed task.
        var response = playerManager.GetAllAsync().Result.Select(MapToResponse).ToArray();
        return Task.FromResult<Results<Ok<PlayerResponse[]>, UnauthorizedHttpResult>>(TypedResults.Ok(response));
    }

    /// <summary>
    /// Runs its checks in a fixed order and returns on the first failure, so for example an unknown
    /// device on a Loopback request yields 400 before any license is consulted; only when all pass
    /// is a player persisted.
    /// </summary>
    internal static async Task<Results<Created<PlayerResponse>, BadRequest<string>, Conflict<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> CreatePlayer(
        CreatePlayerRequest request,
        AuthContext authContext,
        IPlayerManager playerManager,
        IProcessLoopbackCapture capture,
        IAudioEngine audioEngine,
        LicenseManager licenseManager,
        AppSettings settings,
        [Microsoft.AspNetCore.Mvc.FromServices] OBMENIA.SoundMachine.Accounts.ISmAccountStore? smAccounts)
    {
        // Auth-only here; Pro/feature gates applied below for SoundMachine creates.
        if (!authContext.IsAuthenticated)
            return TypedResults.Unauthorized();

        // The name is only tested for non-whitespace content; unlike rename, it is stored as sent,
        // without trimming.
        if (string.IsNullOrWhiteSpace(request.Name))
            return TypedResults.BadRequest("Player name cannot be empty");

        // Wire type is a string — reject anything the enum can't name.
        SourceType type = default;
        // A missing or blank Type skips parsing and leaves `type` at the enum's default value;
        // parsing ignores case, so "loopback" and "Loopback" both match.
        if (!string.IsNullOrWhiteSpace(request.Type) && !Enum.TryParse(request.Type, ignoreCase: true, out type))
            return TypedResults.BadRequest($"Unknown player type: {request.Type}");

        // Input and Loopback share device validation and differ only in which kind of device they
        // accept.
        if (type == SourceType.Input || type == SourceType.Loopback)
        {
            // The effective selection decides which device, channel and stereo flag are actually
            // validated; the Loopback variant is built without the request's stereo flag.
            var effectiveInput = type == SourceType.Loopback
                ? EffectiveInputSelection.ForLoopback(request.InputDeviceId, request.ChannelIndex)
                : EffectiveInputSelection.ForInput(request.InputDeviceId, request.ChannelIndex, request.IsStereoInput);

            if (effectiveInput.InputDeviceId is null)
                return TypedResults.BadRequest("An input device is required for an Input or Loopback");

            // The device must exist in the engine's current list; an id that is no longer present
            // gives 400.
            var inputDevices = await audioEngine.GetInputDevicesAsync();
            var inputDevice = inputDevices.FirstOrDefault(d => d.Id == effectiveInput.InputDeviceId);
            if (inputDevice is null)
                return TypedResults.BadRequest($"Input device {effectiveInput.InputDeviceId} not found");

            // A device's IsLoopback flag must match the player type in both directions, checked
            // here and on the next condition.
            if (type == SourceType.Loopback && !inputDevice.IsLoopback)
                return TypedResults.BadRequest("A Loopback player requires a loopback (system-audio) device. Use an Input player for microphones/line-ins.");

            if (type == SourceType.Input && inputDevice.IsLoopback)
                return TypedResults.BadRequest("An Input player cannot use a loopback (system-audio) device. Use a Loopback player instead.");

            // The validator returns null when the channel and stereo choice fit the device, or a
            // message that is sent back as the 400 body.
            var validationError = CaptureChannelValidator.Validate(inputDevice, effectiveInput.ChannelIndex, effectiveInput.IsStereoInput);
            if (validationError is not null)
                return TypedResults.BadRequest(validationError);
        }

        // An unsupported capture platform or an unlicensed feature gives 403 rather than 400,
        // since the request itself may be well-formed.
        if (type == SourceType.ProcessLoopback)
        {
            // Headless/LAN servers can't capture per-app audio (no interactive session, unsigned
            // build, Windows loopback exclusion). Reject at create time rather than letting the
            // player attempt a doomed attach.
            if (!capture.IsSupported
                || !LicenseFeatures.IsEnabled(licenseManager, LicenseFeature.ProcessLoopback))
                return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

            if (string.IsNullOrWhiteSpace(request.ProcessTarget))
                return TypedResults.BadRequest("An ApplicationProcess source requires a process target (exe name, PID, or window title)");

            // Parsing yields a target kind and an optional PID; only the PID is used here.
            var (kind, hintPid) = ProcessTarget.Parse(request.ProcessTarget);
            _ = kind; // kind is re-derived at attach time; we persist only what the player needs for reattach.
            // An explicit PID hint in the request takes precedence over one parsed from the
            // target, for example a parsed 1234 with a request hint of 5678 checks 5678; when
            // neither exists the create is refused.
            var effectiveHintPid = request.ProcessPidHint ?? hintPid;
            if (effectiveHintPid is null)
                return TypedResults.BadRequest("A process PID hint could not be determined from the process target. Please use the PID-based picker.");
        }

        // AirPlay players need only the license; no other AirPlay field is checked at create time.
        if (type == SourceType.AirPlay && !LicenseFeatures.IsEnabled(licenseManager, LicenseFeature.AirPlay))
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        // SoundMachine creates need the license, both the account id and source kind, and an
        // account with that id in the store.
        if (type == SourceType.SoundMachine)
        {
            if (!LicenseFeatures.IsEnabled(licenseManager, LicenseFeature.SoundMachine))
                return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

            // The source kind string is only checked for presence here; its value is parsed when
            // the player is built.
            if (request.SoundMachineAccountId is null || request.SoundMachineSourceKind is null)
                return TypedResults.BadRequest("SoundMachineAccountId and SoundMachineSourceKind are required for SoundMachine players");

            // Validate the account exists.
            var smAccount = (await smAccounts.ListAsync()).FirstOrDefault(a => a.Id == request.SoundMachineAccountId);
            if (smAccount is null)
                return TypedResults.BadRequest("SoundMachine account not found");
        }

        // Channel settings are normalized only for Input/Loopback; every other type is stored with
        // no channel and stereo off.
        var settingsCh = (type == SourceType.Input || type == SourceType.Loopback)
            ? CaptureChannelSettings.Normalize(type, request.ChannelIndex, request.IsStereoInput)
            : new CaptureChannelSettings(null, false);
        // Each create gets a fresh Guid, so identical requests produce separate players; a source
        // kind that does not parse is stored as the enum's default.
        var player = await playerManager.CreateAsync(new Player(Guid.NewGuid(), request.Name)
        {
            Type = type,
            InputDeviceId = request.InputDeviceId,
            ChannelIndex = settingsCh.ChannelIndex,
            IsStereoInput = settingsCh.IsStereoInput,
            ProcessName = request.ProcessName,
            ProcessPidHint = request.ProcessPidHint,
            IsFailoverEnabled = request.EnableFailover,
            // SoundMachine context.
            SoundMachineAccountId = request.SoundMachineAccountId,
            SoundMachineSourceKind = Enum.TryParse(request.SoundMachineSourceKind, ignoreCase: true, out SoundMachineSourceKind smKind) ? smKind : default,
            SoundMachineSourceId = request.SoundMachineSourceId,
            SoundMachineSourceName = request.SoundMachineSourceName,
        });

        // The Location header and body both come from the player the manager returned, not the one
        // passed in.
        return TypedResults.Created($"/api/players/{player.Id}", MapToResponse(player));
    }

    /// <summary>
    /// Re-points an Input or Loopback player at a different device (and sub-channel / mono-vs-stereo
    /// mode) without recreating the player — preserving its id plus every saved per-player setting
    /// (volume, AGC, duck, PFL, output, favorites). Patches <c>PlayerSettings.InputDeviceId</c> /
    /// <c>ChannelIndex</c> / <c>IsStereoInput</c> and, if the player is currently playing, invokes
    /// <see cref="IPlayerManager.SetInputSourceAsync"/> to tear down and rebuild the live pipeline
    /// against the new capture source. The device is validated against the player's <see cref="SourceType"/>
    /// (a loopback needs a loopback device; an input needs a non-loopback one).
    /// </summary>
    private static async Task<Results<Ok<PlayerResponse>, BadRequest<string>, NotFound, UnauthorizedHttpResult, StatusCodeHttpResult>>
        SetInputSource(
            Guid id,
            SetInputSourceRequest request,
            AuthContext authContext,
            IPlayerManager playerManager,
            IAudioEngine audioEngine,
            LicenseManager licenseManager,
            CancellationToken ct)
    {
        // RequireAuth returns true when the caller is not authenticated, which maps to 401;
        // RequireAdmin below works the same way for 403.
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();

        if (authContext.RequireAdmin())
            return TypedResults.StatusCode(403);

        var player = await playerManager.GetByIdAsync(id, ct);
        if (player is null)
            return TypedResults.NotFound();

        // Only capture-based players have an editable device; any other type is refused with its
        // type named in the message.
        if (player.Type != SourceType.Input && player.Type != SourceType.Loopback)
            return TypedResults.BadRequest($"Player type {player.Type} cannot be re-pointed; only Input/Loopback players have an editable input source.");

        // Loopback players (W3R) are the same Windows process-loopback rung as a Process tap;
        // gate the re-point to that license like a Process player (never for Input players).
        if (player.Type == SourceType.Loopback && !LicenseFeatures.IsEnabled(licenseManager, LicenseFeature.ProcessLoopback))
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        // Device lookup and kind checks mirror CreatePlayer, but against the player's stored type
        // rather than a requested one.
        var isLoopbackType = player.Type == SourceType.Loopback;
        var inputDevices = await audioEngine.GetInputDevicesAsync(ct);
        var inputDevice = inputDevices.FirstOrDefault(d => d.Id == request.InputDeviceId);
        if (inputDevice is null)
            return TypedResults.BadRequest($"Input device {request.InputDeviceId} not found");

        if (isLoopbackType && !inputDevice.IsLoopback)
            return TypedResults.BadRequest("Loopback players require a loopback (system-audio) device.");

        if (!isLoopbackType && inputDevice.IsLoopback)
            return TypedResults.BadRequest("Input players require a non-loopback input device; use a Loopback player for system-audio devices.");

        // For Input players an omitted channel falls back to the device's own source channel, or 0
        // when that is negative: device channel 2 gives 2, device channel -1 gives 0.
        int resolvedChannel;
        if (isLoopbackType)
        {
            // Loopback always captures the whole mix; the request's channel is not user-editable.
            resolvedChannel = inputDevice.SourceChannelIndex;
        }
        else
        {
            // Only Input players have their resolved channel run through the validator; Loopback
            // takes the device's channel as is.
            resolvedChannel = request.ChannelIndex
                ?? (inputDevice.SourceChannelIndex >= 0 ? inputDevice.SourceChannelIndex : 0);

            var channelError = CaptureChannelValidator.Validate(inputDevice, resolvedChannel, request.IsStereoInput);
            if (channelError is not null)
                return TypedResults.BadRequest(channelError);
        }

        // The previous device id is read before the manager call so the player can be detached
        // from that device afterward.
        var oldInputDeviceId = player.InputDeviceId;

        try
        {
            // Stereo is forced off for Loopback whatever the request says; an
            // InvalidOperationException from the manager becomes a 400 with its message.
            await playerManager.SetInputSourceAsync(id, inputDevice.Id, resolvedChannel, !isLoopbackType && request.IsStereoInput, ct);
        }
        catch (InvalidOperationException ex)
        {
            return TypedResults.BadRequest(ex.Message);
        }

        // Device membership is updated on the device objects from the list fetched above, and only
        // when the device actually changed.
        if (oldInputDeviceId is { } oldId && oldId != inputDevice.Id)
        {
            var oldDev = inputDevices.FirstOrDefault(d => d.Id == oldId);
            oldDev?.PlayerIds.Remove(id);
        }

        // The containment check keeps the player id from appearing twice when re-pointing to the
        // same device.
        if (!inputDevice.PlayerIds.Contains(id))
            inputDevice.PlayerIds.Add(id);

        // Re-reading returns the settings as the manager now holds them; if the lookup returns
        // null the earlier instance is mapped instead.
        var updated = await playerManager.GetByIdAsync(id, ct);
        return TypedResults.Ok(MapToResponse(updated ?? player));
    }

    /// <summary>
    /// Builds the wire form of a player: enums become strings, a stop reason of None and nullable
    /// states become null, position is sent in seconds, and volume is sent both raw and in
    /// decibels.
    /// </summary>
    private static PlayerResponse MapToResponse(Player player) => new()
    {
        Id = player.Id,
        Name = player.Name,
        Type = player.Type.ToString(),
        State = player.State.ToString(),
        LastStopReason = player.LastStopReason == StopReason.None ? null : player.LastStopReason.ToString(),
        Volume = player.Volume.Value,
        VolumeDb = ZonesEndpoints.ToWireDecibels(player.Volume.Value),
        IsMuted = player.IsMuted,
        CrossfadeDuration = player.CrossfadeDuration,
        CurrentTrack = player.CurrentTrack,
        CurrentTitle = player.CurrentTitle,
        CurrentArtist = player.CurrentArtist,
        CurrentTrackPath = player.CurrentTrackPath,
        StationName = player.StationName,
        Position = player.Position.TotalSeconds,
        PlaylistId = player.PlaylistId,
        InputDeviceId = player.InputDeviceId,
        ChannelIndex = player.ChannelIndex,
        IsStereoInput = player.IsStereoInput,
        IsPflEnabled = player.IsPflEnabled,
        IsFavorite = player.IsFavorite,
        IsStreamUrlHidden = player.IsStreamUrlHidden,
        IsFailoverEnabled = player.IsFailoverEnabled,
        IsOnBackup = player.IsOnBackup,
        AutoDuckOthers = player.AutoDuckOthers,
        DuckLevel = player.DuckLevel,
        DuckFadeMs = player.DuckFadeMs,
        Agc = AgcDto.From(player.Agc),
        ProcessName = player.ProcessName,
        ProcessPidHint = player.ProcessPidHint,
        ProcessAttachmentState = player.ProcessAttachmentState?.ToString(),
        AirPlayName = player.AirPlayName,
        AirPlayFollowSenderVolume = player.AirPlayFollowSenderVolume,
        AirPlaySessionState = player.AirPlaySessionState?.ToString(),
        AirPlaySenderName = player.AirPlaySenderName,
        AirPlayError = player.AirPlayError,
        HasArtwork = player.AirPlayHasArtwork,
        AirPlayHasPassword = player.AirPlayHasPassword,
        SoundMachineAccountId = player.SoundMachineAccountId,
        SoundMachineSourceKind = player.Type == SourceType.SoundMachine ? player.SoundMachineSourceKind.ToString() : null,
        SoundMachineSourceId = player.SoundMachineSourceId,
        SoundMachineSourceName = player.SoundMachineSourceName,
        SoundMachineTrackLiked = player.SoundMachineTrackLiked,
        SoundMachineTrackIsMessage = player.SoundMachineTrackIsMessage,
        SoundMachineState = player.SoundMachineState?.ToString(),
        SoundMachineError = player.SoundMachineError,
        CurrentArtworkUrl = player.CurrentArtworkUrl,
    };

    /// <summary>
    /// Requires auth and admin, rejects an empty name before looking up the player, then saves the
    /// trimmed name.
    /// </summary>
    private static async Task<Results<NoContent, NotFound, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> RenamePlayer(
        Guid id,
        RenamePlayerRequest request,
        AuthContext authContext,
        IPlayerManager playerManager)
    {
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();

        if (authContext.RequireAdmin())
            return TypedResults.StatusCode(403);

        if (string.IsNullOrWhiteSpace(request.Name))
            return TypedResults.BadRequest("Player name cannot be empty");

        var player = await playerManager.GetByIdAsync(id);
        if (player is null)
            return TypedResults.NotFound();

        // Trimming here means "  Lobby " is saved as "Lobby".
        player.Name = request.Name.Trim();
        await playerManager.UpdateAsync(player);
        return TypedResults.NoContent();
    }

    /// <summary>
    /// Requires auth and admin; the lookup exists so an unknown id gives 404 instead of reaching
    /// DeleteAsync.
    /// </summary>
    private static async Task<Results<NoContent, NotFound, UnauthorizedHttpResult, StatusCodeHttpResult>> DeletePlayer(
        Guid id,
        AuthContext authContext,
        IPlayerManager playerManager)
    {
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();

        if (authContext.RequireAdmin())
            return TypedResults.StatusCode(403);

        var player = await playerManager.GetByIdAsync(id);
        if (player is null)
            return TypedResults.NotFound();

        await playerManager.DeleteAsync(id);
        return TypedResults.NoContent();
    }

    /// <summary>
    /// Starting a player depends on a per-player control right, then on the Loopback license, then
    /// on the manager's play call succeeding.
    /// </summary>
    private static async Task<Results<NoContent, NotFound, BadRequest<string>, Conflict<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> PlayPlayer(
        Guid id,
        AuthContext authContext,
        IPlayerManager playerManager,
        LicenseManager licenseManager)
    {
        // Gated on the caller's right to control this player rather than on admin.
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();

        // The control check takes the id before the player is loaded, so a caller without rights
        // gets 403 even for an id that does not exist.
        if (!authContext.CanControlPlayer(id))
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        var player = await playerManager.GetByIdAsync(id);
        if (player is null)
            return TypedResults.NotFound();

        // Loopback players need the process-loopback license to start, matching the gate on
        // re-pointing them.
        if (player.Type == SourceType.Loopback && !LicenseFeatures.IsEnabled(licenseManager, LicenseFeature.ProcessLoopback))
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        // Play failures are turned into HTTP results rather than propagating:
        // InvalidOperationException becomes 400, and SoundMachine failures are classified below.
        try
        {
            await playerManager.PlayAsync(id);
            return TypedResults.NoContent();
        }
        catch (InvalidOperationException ex)
        {
            return TypedResults.BadRequest(ex.Message);
        }
        catch (SoundMachineException ex)
        {
            // Play boundary catch: SM play throws must never crash the endpoint worker — throw path only.
            var http = SoundMachinePlayerRules.PlayFailureStatus(ex);
            // PlayFailureStatus picks the status; only 409 becomes a Conflict, and any other value
            // it returns is sent as 400.
            return http == StatusCodes.Status409Conflict ? TypedResults.Conflict(ex.Message) : TypedResults.BadRequest(ex.Message);
        }
    }

}
