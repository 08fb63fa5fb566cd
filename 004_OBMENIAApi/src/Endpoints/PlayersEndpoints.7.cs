using System.Text.RegularExpressions;
using OBMENIA.Api.Authentication;
using OBMENIA.Api.Contracts;
using OBMENIA.Api.Services;
using OBMENIA.Api.Services.Snapshots;
using OBMENIA.Core.Abstractions;
using OBMENIA.Licensing;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Core.Processing;
using OBMENIA.SoundMachine.Accounts;

namespace OBMENIA.Api.Endpoints;

/// <summary>
/// API endpoints for managing audio players.
/// </summary>
public static partial class PlayersEndpoints
{
    public static async Task<Microsoft.AspNetCore.Http.HttpResults.Results<
        Microsoft.AspNetCore.Http.HttpResults.Created<PlayerResponse>,
        Microsoft.AspNetCore.Http.HttpResults.BadRequest<string>,
        Microsoft.AspNetCore.Http.HttpResults.Conflict<string>,
        Microsoft.AspNetCore.Http.HttpResults.UnauthorizedHttpResult,
        Microsoft.AspNetCore.Http.HttpResults.StatusCodeHttpResult>> CreatePlayer(
        CreatePlayerRequest request,
        IPlayerManager playerManager,
        IAudioEngine audioEngine,
        IApplicationSettings settings,
        IProcessCapture capture,
        ISmAccountService? smAccounts,
        ILicenseManager licenseManager,
        AuthContext authContext)
    {
        // The authentication check comes before the admin check, so an anonymous caller gets 401
        // rather than 403.
        if (authContext.RequireAuth())
            return Microsoft.AspNetCore.Http.TypedResults.Unauthorized();
        if (authContext.RequireAdmin())
            return Microsoft.AspNetCore.Http.TypedResults.StatusCode(403);

        // Wire type is a string — reject anything the enum can't name.
        SourceType requested = default;
        // A missing or blank Type is not rejected here. It leaves requested at the enum's default
        // value, and that value then drives every type check below.
        if (!string.IsNullOrWhiteSpace(request.Type) && !Enum.TryParse(request.Type, ignoreCase: true, out requested))
            return Microsoft.AspNetCore.Http.TypedResults
                .BadRequest($"Unknown player type: {request.Type}");

        // Device capture players derive a placeholder name from their device,
        // so their name is optional. Every other type needs one.
        bool isDeviceSource = requested is SourceType.DeviceInput or SourceType.DeviceLoopback;
        if (!isDeviceSource && string.IsNullOrWhiteSpace(request.Name))
            return Microsoft.AspNetCore.Http.TypedResults.BadRequest("Player name is required");

        // Device capture players (Input / Loopback) may omit a name in the
        // request — a placeholder is derived from the device below.
        // The caller can rename later through PATCH.
        InputDevice? resolvedDevice = null;
        int resolvedChannel = 0;
        // Only device players take this trimmed name; other types get request.Name as sent.
        string name = request.Name?.Trim() ?? string.Empty;

        // Input / Loopback resolve the named device, then pin a stereo
        // pair or single channel. Null everywhere else.
        if (isDeviceSource)
        {
            bool requestedLoopback = requested == SourceType.DeviceLoopback;

            // This check runs before the device list is fetched, so a missing id costs no engine
            // call.
            if (request.InputDeviceId is not { } inputDeviceId)
                return Microsoft.AspNetCore.Http.TypedResults.BadRequest(
                    $"inputDeviceId is required for {requested} players");

            var inputDevices = await audioEngine.GetInputDevicesAsync();
            // If several devices share an id, the first one listed is used.
            var device = inputDevices.FirstOrDefault(d => d.Id == inputDeviceId);
            if (device == null)
                return Microsoft.AspNetCore.Http.TypedResults.BadRequest(
                    $"Input device {inputDeviceId} not found");
            resolvedDevice = device;

            // Type must agree with the device's loopback flag.
            if (requestedLoopback && !device.IsLoopback)
                return Microsoft.AspNetCore.Http.TypedResults.BadRequest(
                    "Type=Loopback requires a loopback (system-audio) device.");
            // These two checks make the requested type and the device's loopback flag agree in
            // both directions.
            if (!requestedLoopback && device.IsLoopback)
                return Microsoft.AspNetCore.Http.TypedResults.BadRequest(
                    "Type=Input requires a non-loopback input device; use Type=Loopback for system-audio devices.");

            // Loopback capture is a licensed feature.
            if (requestedLoopback && !licenseManager.IsEnabled(LicenseFeature.LoopbackCapture))
                return Microsoft.AspNetCore.Http.TypedResults.StatusCode(StatusCodes.Status403Forbidden);

            // Loopback ignores ChannelIndex and IsStereoInput from the request. The stored stereo
            // flag is only ever set for DeviceInput.
            if (requestedLoopback)
            {
                // Loopback devices always use the device's own channel index.
                resolvedChannel = device.SourceChannelIndex;
            }
            else
            {
                // An explicit ChannelIndex wins. Otherwise the device's own channel index is used
                // when it is non-negative, and 0 when it is negative, so a device reporting -1
                // starts at channel 0.
                int channel = request.ChannelIndex ?? (device.SourceChannelIndex >= 0 ? device.SourceChannelIndex : 0);
                resolvedChannel = channel;
                // The validator receives the stereo flag, so it can judge whether the pair
                // starting at this channel fits the device.
                string? channelError = CaptureChannelValidator.Validate(device, channel, request.IsStereoInput);
                if (channelError != null)
                    return Microsoft.AspNetCore.Http.TypedResults.BadRequest(channelError);
            }

            if (string.IsNullOrEmpty(name))
            {
                if (requestedLoopback)
                {
                    // Skip appending "(Loopback)" when the device name already
                    // contains the word — avoids "Speakers (Loopback) (Loopback)".
                    name = device.Name.Contains("Loopback", StringComparison.OrdinalIgnoreCase)
                        ? device.Name
                        : $"{device.Name} (Loopback)";
                }
                else
                    name = request.IsStereoInput
                        ? $"{device.Name} - Inputs {resolvedChannel + 1}-{resolvedChannel + 2}"
                        : resolvedChannel >= 0 && device.ChannelCount > 1
                            ? $"{device.Name} - Input {resolvedChannel + 1}"
                            : $"{device.Name} (Input)";
            }
        }

        // ProcessLoopback creation is license-gated and refuses to capture
        // the application's own process. Its inputs are ProcessName rather
        // than an input device.
        if (requested == SourceType.ProcessLoopback)
        {
            // The license is checked before processName is validated, so an unlicensed caller gets
            // 403 even when the name is malformed.
            if (!licenseManager.IsEnabled(LicenseFeature.ProcessCapture))
                return Microsoft.AspNetCore.Http.TypedResults.StatusCode(StatusCodes.Status403Forbidden);
            if (string.IsNullOrWhiteSpace(request.ProcessName))
                return Microsoft.AspNetCore.Http.TypedResults.BadRequest(
                    "processName is required for ProcessLoopback players");
            // ProcessName must be a bare filename — no path separators, no rooted
            // paths, no whitespace.
            if (!Regex.IsMatch(request.ProcessName, @"^[A-Za-z0-9._-]+\.exe$"))
                return Microsoft.AspNetCore.Http.TypedResults.BadRequest(
                    "processName must be a bare executable filename (e.g. Spotify.exe)");
            // Refuse self-process capture — the audio engine's own output would
            // otherwise be captured and re-emitted.
            if (capture.IsSelfProcess(request.ProcessName))
                return Microsoft.AspNetCore.Http.TypedResults.BadRequest(
                    "Cannot capture OBMENIA's own process; this would create an audio feedback loop.");
        }

        // SoundMachine source: licensed like process capture.
        if (requested == SourceType.SoundMachine)
        {
            if (!licenseManager.IsEnabled(LicenseFeature.SoundMachineSource))
                return Microsoft.AspNetCore.Http.TypedResults.StatusCode(StatusCodes.Status403Forbidden);
        }

        // AirPlay receiver source: licensed like the other premium sources,
        // and capped — at most MaxAirPlayPlayers may source AirPlay.
        if (requested == SourceType.AirPlayReceiver)
        {
            if (!licenseManager.IsEnabled(LicenseFeature.AirPlayReceiver))
                return Microsoft.AspNetCore.Http.TypedResults.StatusCode(StatusCodes.Status403Forbidden);
            // This compares the current count with the maximum before creation. A concurrent
            // create can still pass, and the catch around CreateAsync handles that case.
            if (!LicenseLimits.IsWithinAirPlayLimit(
                    playerManager.MaxAirPlayPlayers, playerManager.AirPlayPlayerCount))
                return Microsoft.AspNetCore.Http.TypedResults.Conflict(
                    LicenseLimits.AirPlayLimitMessage(playerManager.MaxAirPlayPlayers));
        }

        // This stays at the enum default for every non-SoundMachine player, and the response hides
        // it for those types.
        SoundMachineSourceKind soundMachineKind = default;
        if (requested == SourceType.SoundMachine)
        {
            // When no account service is registered, the list of known accounts is empty, so
            // ValidateNew sees no accounts at all.
            var accounts = smAccounts is null
                ? new List<Guid>()
                : (await smAccounts.ListAsync()).Select(a => a.Id).ToList();

            // All existing players are passed in so that ValidateNew can apply rules that depend
            // on the players already assigned to an account.
            var (kind, problem, message) = SoundMachinePlayerService.ValidateNew(
                request.SoundMachineSourceKind,
                request.SoundMachineAccountId,
                request.SoundMachineSourceId,
                accounts,
                await playerManager.GetAllAsync());
            // The kind is captured before the error checks, but it is only used once both checks
            // have passed.
            soundMachineKind = kind;

            // AccountFull is the only problem that maps to 409. Any other message maps to 400, and
            // a null message means the request is valid.
            if (problem == SoundMachinePlayerRules.Problem.AccountFull)
                return Microsoft.AspNetCore.Http.TypedResults.Conflict(message!);
            if (message != null)
                return Microsoft.AspNetCore.Http.TypedResults.BadRequest(message);
        }

        // For non-device types the name has already been checked as non-blank above.
        var player = new Player(Guid.NewGuid(), isDeviceSource ? name : request.Name)
        {
            Type = requested,
            // Only device capture players carry a device and channel.
            InputDeviceId = isDeviceSource ? resolvedDevice!.Id : null,
            ChannelIndex = isDeviceSource ? resolvedChannel : null,
            IsStereoInput = requested == SourceType.DeviceInput && request.IsStereoInput,
            // Ducking of other players defaults on for live inputs.
            AutoDuckOthers = requested == SourceType.DeviceInput,
            ProcessName = requested == SourceType.ProcessLoopback ? request.ProcessName : null,
            ProcessPidHint = requested == SourceType.ProcessLoopback ? request.ProcessPidHint : null,
            // Streamed sources crossfade by default; everything else hard-cuts.
            CrossfadeDuration = requested is SourceType.WebStream or SourceType.SoundMachine
                ? settings.DefaultCrossfadeDuration : 0f,
            // Only the AirPlay source carries an advertised name.
            AirPlayName = requested == SourceType.AirPlayReceiver ? request.AirPlayName?.Trim() : null,
            AirPlayFollowSenderVolume = requested == SourceType.AirPlayReceiver && request.AirPlayFollowSenderVolume,
            // SoundMachine attributes: only the SoundMachine source carries
            // them — everywhere else they stay unset.
            SoundMachineAccountId = requested == SourceType.SoundMachine
                ? request.SoundMachineAccountId : null,
            SoundMachineSourceKind = soundMachineKind,
            SoundMachineSourceId = requested == SourceType.SoundMachine
                ? request.SoundMachineSourceId?.Trim() : null,
            SoundMachineSourceName = requested == SourceType.SoundMachine
                ? request.SoundMachineSourceName?.Trim() : null
        };

        // Only InvalidOperationException whose message starts with the AirPlay limit text becomes
        // 409. Every other exception propagates out of the endpoint.
        try
        {
            // The player is registered before it is added to the device's PlayerIds, so a failed
            // create leaves the device list untouched.
            await playerManager.CreateAsync(player);
        }
        catch (InvalidOperationException ex) when (ex.Message.StartsWith("AirPlay input limit", StringComparison.Ordinal))
        {
            // Racing create: the cap was full but the pre-check didn't see it.
            return Microsoft.AspNetCore.Http.TypedResults.Conflict(ex.Message);
        }

        // Track the new player under its device (capture types carry one).
        resolvedDevice?.PlayerIds.Add(player.Id);

        // The response is built from the stored player rather than from the request, so it
        // reflects the defaults that were applied above.
        var response = new PlayerResponse
        {
            Id = player.Id,
            Name = player.Name,
            Type = player.Type.ToString(),
            State = player.State.ToString(),
            Volume = player.Volume.Value,
            VolumeDb = ToWireDecibels(player.Volume.Value),
            IsMuted = player.IsMuted,
            CrossfadeDuration = player.CrossfadeDuration,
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
            SoundMachineSourceKind = player.Type == SourceType.SoundMachine
                ? player.SoundMachineSourceKind.ToString() : null,
            SoundMachineSourceId = player.SoundMachineSourceId,
            SoundMachineSourceName = player.SoundMachineSourceName,
            SoundMachineTrackLiked = player.SoundMachineTrackLiked,
            SoundMachineTrackIsMessage = player.SoundMachineTrackIsMessage,
            SoundMachineState = player.SoundMachineState?.ToString(),
            SoundMachineError = player.SoundMachineError,
            CurrentArtworkUrl = player.CurrentArtworkUrl
        };

        // The Location header points at the new player's id.
        return Microsoft.AspNetCore.Http.TypedResults.Created($"/api/players/{player.Id}", response);
    }
}
