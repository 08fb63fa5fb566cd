/*
 * Exposes the application's settings over HTTP under /api/settings, with routes to read them,
 * update them, open the log folder on the host machine, and report LAN exposure details. Each
 * handler first checks authentication through the injected AuthContext and refuses before touching
 * any state. The update handler checks every supplied field and queues the matching assignment, so
 * no setting changes unless the whole request passes. After applying the queue it persists the
 * settings, refreshes mDNS discovery when the instance name changed, and pushes network settings
 * to an initialized audio engine. It publishes a change event when auth or exposure flipped, then
 * returns the resulting settings in the same shape as the read route.
 */
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using OBMENIA.Api.Auth;
using OBMENIA.Api.Contracts;
using OBMENIA.Audio.Managers;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Events;
using OBMENIA.Core.Utils;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using OBMENIA.Api.Services.Discovery;

namespace OBMENIA.Api.Endpoints;

public static class SettingsEndpoints
{
    /// <summary>
    /// Extension method called during startup on the endpoint builder; every route below shares the
    /// /api/settings prefix and the Settings tag through the group. The Produces calls only
    /// describe responses for OpenAPI metadata and do not change what a handler returns.
    /// </summary>
    public static void MapSettingsEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/settings")
            .WithTags("Settings");

        group.MapGet("", GetSettings)
            .WithName("GetSettings")
            .WithSummary("Get application settings")
            .Produces<SettingsResponse>();

        group.MapPut("", UpdateSettings)
            .WithName("UpdateSettings")
            .WithSummary("Update application settings")
            .Produces<SettingsResponse>()
            .Produces<ProblemDetails>(400)
            .Produces(403);

        group.MapPost("/open-logs", OpenLogsFolder)
            .WithName("OpenLogsFolder")
            .WithSummary("Open the log files folder in the system file explorer")
            .Produces(200)
            .Produces(500);

        group.MapGet("/network-info", GetNetworkInfo)
            .WithName("GetNetworkInfo")
            .WithSummary("Get LAN addresses, ports, and restart-required state for local-network exposure")
            .Produces<NetworkInfoResponse>();
    }

    /// <summary>
    /// Does no asynchronous work; the result is wrapped in Task.FromResult so it fits the declared
    /// Task-returning handler signature.
    /// </summary>
    private static Task<Results<Ok<SettingsResponse>, UnauthorizedHttpResult>> GetSettings(
        AuthContext authContext,
        AppSettings settings)
    {
        // RequireAuth returning true means the caller must be refused. This route needs only
        // authentication, while the update route also calls RequireAdmin.
        if (authContext.RequireAuth())
            return Task.FromResult<Results<Ok<SettingsResponse>, UnauthorizedHttpResult>>(TypedResults.Unauthorized());

        // Collections are copied into a new dictionary and new arrays, so the response does not
        // hand out the live collections held by settings. Enums are sent as their names, and a
        // null InstanceId becomes an empty string.
        var response = new SettingsResponse
        {
            SampleRate = settings.SampleRate,
            WasapiInputBufferMs = settings.WasapiInputBufferMs,
            WasapiInputMode = settings.WasapiInputMode,
            WasapiOutputMode = settings.WasapiOutputMode,
            WasapiOutputBufferMs = settings.WasapiOutputBufferMs,
            EnablePerDeviceOutputMode = settings.EnablePerDeviceOutputMode,
            DeviceOutputModeOverrides = new Dictionary<string, string>(settings.DeviceOutputModeOverrides),
            ExcludedOutputDevices = settings.ExcludedOutputDevices.ToArray(),
            DefaultCrossfadeDuration = settings.DefaultCrossfadeDuration,
            ApiPort = settings.ApiPort,
            UiPort = settings.UiPort,
            RestoreWorkspaceOnStartup = settings.RestoreWorkspaceOnStartup,
            AutoSaveIntervalMinutes = settings.AutoSaveIntervalMinutes,
            SaveWorkspaceOnExit = settings.SaveWorkspaceOnExit,
            LaunchOnStartup = settings.LaunchOnStartup,
            StrictZoneChannels = settings.StrictZoneChannels,
            AutoRecoverOutputDevices = settings.AutoRecoverOutputDevices,
            AutoRestartSoundMachinePlayers = settings.AutoRestartSoundMachinePlayers,
            Language = settings.Language,
            LogLevel = settings.LogLevel,
            MaxLogFileSizeMb = settings.MaxLogFileSizeMb,
            VolumeScale = settings.VolumeScale.ToString(),
            NetworkTimeoutMs = settings.NetworkTimeoutMs,
            NetworkBufferMs = settings.NetworkBufferMs,
            NetworkPreBufferPercent = settings.NetworkPreBufferPercent,
            NetworkPlaylistMode = settings.NetworkPlaylistMode,
            AuthEnabled = settings.AuthEnabled,
            ExposeToLocalNetwork = settings.ExposeToLocalNetwork,
            InstanceName = settings.InstanceName,
            InstanceId = settings.InstanceId ?? string.Empty,
            ShowStreamUrlToggle = settings.ShowStreamUrlToggle,
            HideAllStreamUrls = settings.HideAllStreamUrls,
            StreamStallSkipEnabled = settings.StreamStallSkipEnabled,
            StreamStallSkipSeconds = settings.StreamStallSkipSeconds,
            StreamAutoAdvanceTimeoutMs = settings.StreamAutoAdvanceTimeoutMs,
            StreamHealthRetryIntervalSeconds = settings.StreamHealthRetryIntervalSeconds,
            RadioFavorites = settings.RadioFavorites.ToArray(),
            VenueLatitude = settings.VenueLatitude,
            VenueLongitude = settings.VenueLongitude,
            PrayerMethod = settings.PrayerMethod.ToString(),
            AsrMethod = settings.AsrMethod.ToString(),
            HighLatitudeRule = settings.HighLatitudeRule.ToString()
        };

        return Task.FromResult<Results<Ok<SettingsResponse>, UnauthorizedHttpResult>>(TypedResults.Ok(response));
    }

    /// <summary>
    /// Turning auth on with no Admin account would lock the API behind a login with no way in, so the
    /// switch is refused. Returns the refusal message when enabling auth without an admin, else null.
    /// </summary>
    internal static async Task<string?> ValidateAuthEnable(bool? requested, bool current, IUserManager users)
    {
        // Only the off-to-on switch is checked. A null or false request, or auth already on,
        // returns null without querying users. Example: requested true, current false, zero admins
        // gives the message; with one admin it gives null.
        if (requested != true || current) return null;
        var admins = await users.GetAdminCountAsync();
        return admins == 0 ? "Create an Admin user before enabling authentication" : null;
    }

    /// <summary>
    /// Validates and applies a partial update, where a null or empty field means leave it
    /// unchanged. Every failure returns 400 before anything is written, and the order of checks
    /// decides which error message a request with several bad fields gets.
    /// </summary>
    private static async Task<Results<Ok<SettingsResponse>, BadRequest<string>, UnauthorizedHttpResult, StatusCodeHttpResult>> UpdateSettings(
        [FromBody] UpdateSettingsRequest request,
        AuthContext authContext,
        AppSettings settings,
        IWorkspaceManager workspaceManager,
        IAudioEngine audioEngine,
        IEventPublisher eventPublisher,
        DiscoveryMdnsService mdns,
        IUserManager userManager)
    {
        // Authentication is checked before the admin role, so an anonymous caller gets 401 and a
        // signed-in non-admin gets 403.
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();
        if (authContext.RequireAdmin())
            return TypedResults.StatusCode(StatusCodes.Status403Forbidden);

        // Runs before any field check, so a request that enables auth with no admin is rejected
        // even if its other fields are valid. The property pattern binds the message only when it
        // is non-null.
        if (await ValidateAuthEnable(request.AuthEnabled, settings.AuthEnabled, userManager) is { } authError)
            return TypedResults.BadRequest(authError);

        // Capture the pre-update auth/exposure state so the change event can be published once the
        // whole request has been applied and persisted.
        var previousAuthEnabled = settings.AuthEnabled;
        var previousExposed = settings.ExposeToLocalNetwork;
        // Assignments are queued and applied only once every field has passed its check.
        var pending = new List<Action>();

        // Bounds are inclusive: 8000 and 192000 pass, while 7999 or 192001 returns 400 and nothing
        // in the request is applied.
        if (request.SampleRate.HasValue)
        {
            if (request.SampleRate.Value < 8000 || request.SampleRate.Value > 192000)
                return TypedResults.BadRequest("Sample rate must be between 8000 and 192000 Hz");
            // Each lambda closes over the request and runs only in the apply loop further down,
            // after every check has passed.
            pending.Add(() => settings.SampleRate = request.SampleRate.Value);
        }

        if (request.WasapiInputBufferMs.HasValue)
        {
            if (request.WasapiInputBufferMs.Value < 5 || request.WasapiInputBufferMs.Value > 100)
                return TypedResults.BadRequest("WASAPI input buffer must be between 5 and 100 ms");
            pending.Add(() => settings.WasapiInputBufferMs = request.WasapiInputBufferMs.Value);
        }

        if (!string.IsNullOrEmpty(request.WasapiInputMode))
        {
            // The comparison is ordinal and case-sensitive, so "shared" is rejected here. The
            // per-device override modes further down are matched ignoring case.
            if (request.WasapiInputMode != "Shared" && request.WasapiInputMode != "Exclusive")
                return TypedResults.BadRequest("WASAPI input mode must be 'Shared' or 'Exclusive'");
            pending.Add(() => settings.WasapiInputMode = request.WasapiInputMode);
        }

        if (!string.IsNullOrEmpty(request.WasapiOutputMode))
        {
            if (request.WasapiOutputMode != "Shared" && request.WasapiOutputMode != "Exclusive")
                return TypedResults.BadRequest("WASAPI output mode must be 'Shared' or 'Exclusive'");
            pending.Add(() => settings.WasapiOutputMode = request.WasapiOutputMode);
        }

        if (request.WasapiOutputBufferMs.HasValue)
        {
            if (request.WasapiOutputBufferMs.Value < 10 || request.WasapiOutputBufferMs.Value > 200)
                return TypedResults.BadRequest("WASAPI output buffer must be between 10 and 200 ms");
            pending.Add(() => settings.WasapiOutputBufferMs = request.WasapiOutputBufferMs.Value);
        }

        // Booleans need no range check; a missing value leaves the current flag untouched.
        if (request.EnablePerDeviceOutputMode.HasValue)
        {
            pending.Add(() => settings.EnablePerDeviceOutputMode = request.EnablePerDeviceOutputMode.Value);
        }

        // A null dictionary leaves the overrides alone. An empty dictionary replaces them with an
        // empty set, which clears every override.
        if (request.DeviceOutputModeOverrides != null)
        {
            // Validate mode values against the known modes; an unknown mode fails the save.
            var validModes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "WasapiShared", "WasapiExclusive", "DirectSound" };
            foreach (var (device, mode) in request.DeviceOutputModeOverrides)
            {
                // Blank modes skip the check because the stored map drops them. Known modes match
                // ignoring case, but the value is stored exactly as sent, so "directsound" passes
                // and is kept lowercase.
                if (!string.IsNullOrWhiteSpace(mode) && !validModes.Contains(mode))
                    return TypedResults.BadRequest($"Invalid device output mode '{mode}' for '{device}'. Valid: WasapiShared, WasapiExclusive, DirectSound.");
            }
            // Replaces the whole map rather than merging. Example:
            // {"Speakers":"DirectSound","HDMI":""} is stored as {"Speakers":"DirectSound"}, so
            // sending a blank mode removes that device's override.
            pending.Add(() => settings.DeviceOutputModeOverrides = request.DeviceOutputModeOverrides
                .Where(kvp => !string.IsNullOrWhiteSpace(kvp.Key) && !string.IsNullOrWhiteSpace(kvp.Value))
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value));
        }

        if (request.ExcludedOutputDevices != null)
        {
            // Replaces the list, dropping blank entries and exact duplicates with the default
            // case-sensitive string equality. Example: ["A","","A"," "] becomes ["A"], and an
            // empty array clears all exclusions.
            pending.Add(() => settings.ExcludedOutputDevices = request.ExcludedOutputDevices
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct()
                .ToList());
        }

        if (request.DefaultCrossfadeDuration.HasValue)
        {
            // Zero is allowed, and 10 is the inclusive upper bound.
            if (request.DefaultCrossfadeDuration.Value < 0 || request.DefaultCrossfadeDuration.Value > 10)
                return TypedResults.BadRequest("Default crossfade duration must be between 0 and 10 seconds");
            pending.Add(() => settings.DefaultCrossfadeDuration = request.DefaultCrossfadeDuration.Value);
        }

        if (!string.IsNullOrEmpty(request.VolumeScale))
        {
            // Parsing ignores case, so "linear" matches. The parsed value, not the raw string, is
            // captured by the queued lambda, and the response reports the enum name.
            if (Enum.TryParse<Core.Domain.Enums.VolumeScale>(request.VolumeScale, true, out var volScale))
                pending.Add(() => settings.VolumeScale = volScale);
            else
                return TypedResults.BadRequest("Invalid volume scale. Must be Linear or Logarithmic");
        }

        // An empty string counts as not sent, so this route cannot set Language to empty. No list
        // of allowed values is checked here.
        if (!string.IsNullOrEmpty(request.Language))
        {
            pending.Add(() => settings.Language = request.Language);
        }

        // Ports below 1024 are refused; 1024 and 65535 are both accepted.
        if (request.ApiPort.HasValue)
        {
            if (request.ApiPort.Value < 1024 || request.ApiPort.Value > 65535)
                return TypedResults.BadRequest("API port must be between 1024 and 65535");
            pending.Add(() => settings.ApiPort = request.ApiPort.Value);
        }

        if (request.UiPort.HasValue)
        {
            if (request.UiPort.Value < 1024 || request.UiPort.Value > 65535)
                return TypedResults.BadRequest("UI port must be between 1024 and 65535");
            pending.Add(() => settings.UiPort = request.UiPort.Value);
        }

        if (request.RestoreWorkspaceOnStartup.HasValue)
            pending.Add(() => settings.RestoreWorkspaceOnStartup = request.RestoreWorkspaceOnStartup.Value);

        if (request.StrictZoneChannels.HasValue)
            pending.Add(() => settings.StrictZoneChannels = request.StrictZoneChannels.Value);

        if (request.AutoRecoverOutputDevices.HasValue)
            pending.Add(() => settings.AutoRecoverOutputDevices = request.AutoRecoverOutputDevices.Value);

        if (request.AutoRestartSoundMachinePlayers.HasValue)
            pending.Add(() => settings.AutoRestartSoundMachinePlayers = request.AutoRestartSoundMachinePlayers.Value);

        // Zero is within range, and 60 minutes is the inclusive upper bound.
        if (request.AutoSaveIntervalMinutes.HasValue)
        {
            if (request.AutoSaveIntervalMinutes.Value < 0 || request.AutoSaveIntervalMinutes.Value > 60)
                return TypedResults.BadRequest("Auto-save interval must be between 0 and 60 minutes");
            pending.Add(() => settings.AutoSaveIntervalMinutes = request.AutoSaveIntervalMinutes.Value);
        }

        if (request.SaveWorkspaceOnExit.HasValue)
            pending.Add(() => settings.SaveWorkspaceOnExit = request.SaveWorkspaceOnExit.Value);

        if (request.LaunchOnStartup.HasValue)
            pending.Add(() => settings.LaunchOnStartup = request.LaunchOnStartup.Value);

        // Like Language, an empty string means no change, and the text is stored as sent without
        // checking it against known levels.
        if (!string.IsNullOrEmpty(request.LogLevel))
        {
            pending.Add(() => settings.LogLevel = request.LogLevel);
        }

        if (request.MaxLogFileSizeMb.HasValue)
        {
            if (request.MaxLogFileSizeMb.Value < 1 || request.MaxLogFileSizeMb.Value > 100)
                return TypedResults.BadRequest("Max log file size must be between 1 and 100 MB");
            pending.Add(() => settings.MaxLogFileSizeMb = request.MaxLogFileSizeMb.Value);
        }

        if (request.NetworkTimeoutMs.HasValue)
        {
            // The timeout and buffer ranges are checked independently; no rule here relates the
            // two values to each other.
            if (request.NetworkTimeoutMs.Value < 1000 || request.NetworkTimeoutMs.Value > 60000)
                return TypedResults.BadRequest("Network timeout must be between 1000 and 60000 ms");
            pending.Add(() => settings.NetworkTimeoutMs = request.NetworkTimeoutMs.Value);
        }

        if (request.NetworkBufferMs.HasValue)
        {
            if (request.NetworkBufferMs.Value < 1000 || request.NetworkBufferMs.Value > 30000)
                return TypedResults.BadRequest("Network buffer must be between 1000 and 30000 ms");
            pending.Add(() => settings.NetworkBufferMs = request.NetworkBufferMs.Value);
        }

        if (request.NetworkPreBufferPercent.HasValue)
        {
            if (request.NetworkPreBufferPercent.Value < 0 || request.NetworkPreBufferPercent.Value > 100)
                return TypedResults.BadRequest("Network pre-buffer percent must be between 0 and 100");
            pending.Add(() => settings.NetworkPreBufferPercent = request.NetworkPreBufferPercent.Value);
        }

        if (request.NetworkPlaylistMode.HasValue)
        {
            // Only the two values 0 and 1 pass, matching the meanings given in the error text.
            if (request.NetworkPlaylistMode.Value < 0 || request.NetworkPlaylistMode.Value > 1)
                return TypedResults.BadRequest("Network playlist mode must be 0 (disabled) or 1 (download first)");
            pending.Add(() => settings.NetworkPlaylistMode = request.NetworkPlaylistMode.Value);
        }

        // Friendly instance name (discovery). InstanceId is never editable.
        var instanceNameChanged = false;
        // Null means the field was not sent. Any other string, including an empty one, goes
        // through ValidateName, and its non-null result becomes the 400 message.
        if (request.InstanceName != null)
        {
            var nameError = OBMENIA.Core.Utils.InstanceIdentity.ValidateName(request.InstanceName);
            if (nameError != null)
                return TypedResults.BadRequest(nameError);
            var trimmedName = request.InstanceName.Trim();
            // The comparison is made against the trimmed name before anything is applied, so
            // "Lobby " sent over a stored "Lobby" counts as unchanged and no discovery refresh
            // happens.
            instanceNameChanged = !string.Equals(settings.InstanceName, trimmedName, StringComparison.Ordinal);
            pending.Add(() => settings.InstanceName = trimmedName);
        }

        // The off-to-on transition was already cleared by ValidateAuthEnable above; turning auth
        // off needs no extra check.
        if (request.AuthEnabled.HasValue)
            pending.Add(() => settings.AuthEnabled = request.AuthEnabled.Value);

        if (request.ExposeToLocalNetwork.HasValue)
            pending.Add(() => settings.ExposeToLocalNetwork = request.ExposeToLocalNetwork.Value);

        if (request.ShowStreamUrlToggle.HasValue)
            pending.Add(() => settings.ShowStreamUrlToggle = request.ShowStreamUrlToggle.Value);

        if (request.HideAllStreamUrls.HasValue)
            pending.Add(() => settings.HideAllStreamUrls = request.HideAllStreamUrls.Value);

        if (request.StreamStallSkipEnabled.HasValue)
            pending.Add(() => settings.StreamStallSkipEnabled = request.StreamStallSkipEnabled.Value);

        if (request.StreamStallSkipSeconds.HasValue)
        {
            // Inclusive range of 1 to 30 seconds; the enable flag and the seconds value can be
            // sent separately.
            if (request.StreamStallSkipSeconds.Value < 1 || request.StreamStallSkipSeconds.Value > 30)
                return TypedResults.BadRequest("Stream stall skip seconds must be between 1 and 30");
            pending.Add(() => settings.StreamStallSkipSeconds = request.StreamStallSkipSeconds.Value);
        }
        if (request.StreamAutoAdvanceTimeoutMs.HasValue)
        {
            if (request.StreamAutoAdvanceTimeoutMs.Value < 2000 || request.StreamAutoAdvanceTimeoutMs.Value > 30000)
                return TypedResults.BadRequest("Stream auto-advance timeout must be between 2000 and 30000 ms");
            pending.Add(() => settings.StreamAutoAdvanceTimeoutMs = request.StreamAutoAdvanceTimeoutMs.Value);
        }
        if (request.StreamHealthRetryIntervalSeconds.HasValue)
        {
            // 0 disables background retries; otherwise keep the probe cadence sane.
            if (request.StreamHealthRetryIntervalSeconds.Value != 0 &&
                (request.StreamHealthRetryIntervalSeconds.Value < 10 || request.StreamHealthRetryIntervalSeconds.Value > 300))
                return TypedResults.BadRequest("Stream health retry interval must be 0 (disabled) or between 10 and 300 seconds");
            pending.Add(() => settings.StreamHealthRetryIntervalSeconds = request.StreamHealthRetryIntervalSeconds.Value);
        }
        // The list is copied, so later changes to the request do not reach settings. An empty
        // array clears the favourites, and null leaves them as they are.
        if (request.RadioFavorites != null)
            pending.Add(() => settings.RadioFavorites = new List<RadioStation>(request.RadioFavorites));

        // Islamic prayer times; clear wins over set.
        if (request.ClearVenueLocation == true)
        {
            // When clearing, latitude and longitude in the same request are neither range-checked
            // nor applied. Example: ClearVenueLocation true with latitude 200 succeeds and stores
            // null for both.
            pending.Add(() => settings.VenueLatitude = null);
            pending.Add(() => settings.VenueLongitude = null);
        }
        else
        {
            // Latitude and longitude are independent here, so a request can update one coordinate
            // and keep the other.
            if (request.VenueLatitude.HasValue)
            {
                if (request.VenueLatitude.Value < -90 || request.VenueLatitude.Value > 90)
                    return TypedResults.BadRequest("Venue latitude must be between -90 and 90");
                pending.Add(() => settings.VenueLatitude = request.VenueLatitude.Value);
            }
            if (request.VenueLongitude.HasValue)
            {
                if (request.VenueLongitude.Value < -180 || request.VenueLongitude.Value > 180)
                    return TypedResults.BadRequest("Venue longitude must be between -180 and 180");
                pending.Add(() => settings.VenueLongitude = request.VenueLongitude.Value);
            }
        }
        if (!string.IsNullOrEmpty(request.PrayerMethod))
        {
            // Names are parsed ignoring case. The list in the error message is text only and is
            // not checked against the enum's members.
            if (Enum.TryParse<OBMENIA.Core.Domain.Enums.PrayerCalculationMethod>(request.PrayerMethod, true, out var pm))
                pending.Add(() => settings.PrayerMethod = pm);
            else
                return TypedResults.BadRequest("Invalid prayer method '" + request.PrayerMethod + "'. Valid: MWL, ISNA, Egyptian, Karachi, UmmAlQura, Dubai, Tehran, Jafari.");
        }
        if (!string.IsNullOrEmpty(request.AsrMethod))
        {
            if (Enum.TryParse<OBMENIA.Core.Domain.Enums.AsrMethod>(request.AsrMethod, true, out var am))
                pending.Add(() => settings.AsrMethod = am);
            else
                return TypedResults.BadRequest("Invalid Asr method '" + request.AsrMethod + "'. Valid: Standard, Hanafi.");
        }
        if (!string.IsNullOrEmpty(request.HighLatitudeRule))
        {
            if (Enum.TryParse<OBMENIA.Core.Domain.Enums.HighLatitudeRule>(request.HighLatitudeRule, true, out var hr))
                pending.Add(() => settings.HighLatitudeRule = hr);
            else
                return TypedResults.BadRequest("Invalid high-latitude rule '" + request.HighLatitudeRule + "'. Valid: None, MidNight, OneSeventh, AngleBased.");
        }

        // Assignments run in the order they were queued. This is the first point where settings
        // changes, and it is reached only when every check above has passed.
        foreach (var apply in pending)
            apply();

        // The save goes through the concrete WorkspaceManager. With any other IWorkspaceManager
        // the changes stay only in memory on settings.
        if (workspaceManager is WorkspaceManager wm)
            wm.SaveAppSettingsPublic();

        // Discovery announcements are refreshed only when the trimmed name actually differs from
        // the stored one.
        if (instanceNameChanged)
            mdns.RequestRefresh();

        // ApplyNetworkSettings is called only on an initialized engine, and it runs on every
        // successful update whether or not a network field changed.
        if (audioEngine.IsInitialized)
        {
            audioEngine.ApplyNetworkSettings();
        }

        // Notify other connected clients when authentication or local-network exposure changed.
        if (settings.AuthEnabled != previousAuthEnabled || settings.ExposeToLocalNetwork != previousExposed)
        {
            await eventPublisher.PublishAsync(new SettingsChangedEvent
            {
                AuthEnabled = settings.AuthEnabled,
                ExposeToLocalNetwork = settings.ExposeToLocalNetwork
            });
        }

        // The mapping is the same as the read route's. A new setting must be added to both
        // mappings, or one route will omit it.
        var response = new SettingsResponse
        {
            SampleRate = settings.SampleRate,
            WasapiInputBufferMs = settings.WasapiInputBufferMs,
            WasapiInputMode = settings.WasapiInputMode,
            WasapiOutputMode = settings.WasapiOutputMode,
            WasapiOutputBufferMs = settings.WasapiOutputBufferMs,
            EnablePerDeviceOutputMode = settings.EnablePerDeviceOutputMode,
            DeviceOutputModeOverrides = new Dictionary<string, string>(settings.DeviceOutputModeOverrides),
            ExcludedOutputDevices = settings.ExcludedOutputDevices.ToArray(),
            DefaultCrossfadeDuration = settings.DefaultCrossfadeDuration,
            ApiPort = settings.ApiPort,
            UiPort = settings.UiPort,
            RestoreWorkspaceOnStartup = settings.RestoreWorkspaceOnStartup,
            AutoSaveIntervalMinutes = settings.AutoSaveIntervalMinutes,
            SaveWorkspaceOnExit = settings.SaveWorkspaceOnExit,
            LaunchOnStartup = settings.LaunchOnStartup,
            StrictZoneChannels = settings.StrictZoneChannels,
            AutoRecoverOutputDevices = settings.AutoRecoverOutputDevices,
            AutoRestartSoundMachinePlayers = settings.AutoRestartSoundMachinePlayers,
            Language = settings.Language,
            LogLevel = settings.LogLevel,
            MaxLogFileSizeMb = settings.MaxLogFileSizeMb,
            VolumeScale = settings.VolumeScale.ToString(),
            NetworkTimeoutMs = settings.NetworkTimeoutMs,
            NetworkBufferMs = settings.NetworkBufferMs,
            NetworkPreBufferPercent = settings.NetworkPreBufferPercent,
            NetworkPlaylistMode = settings.NetworkPlaylistMode,
            AuthEnabled = settings.AuthEnabled,
            ExposeToLocalNetwork = settings.ExposeToLocalNetwork,
            InstanceName = settings.InstanceName,
            InstanceId = settings.InstanceId ?? string.Empty,
            ShowStreamUrlToggle = settings.ShowStreamUrlToggle,
            HideAllStreamUrls = settings.HideAllStreamUrls,
            StreamStallSkipEnabled = settings.StreamStallSkipEnabled,
            StreamStallSkipSeconds = settings.StreamStallSkipSeconds,
            StreamAutoAdvanceTimeoutMs = settings.StreamAutoAdvanceTimeoutMs,
            StreamHealthRetryIntervalSeconds = settings.StreamHealthRetryIntervalSeconds,
            RadioFavorites = settings.RadioFavorites.ToArray(),
            VenueLatitude = settings.VenueLatitude,
            VenueLongitude = settings.VenueLongitude,
            PrayerMethod = settings.PrayerMethod.ToString(),
            AsrMethod = settings.AsrMethod.ToString(),
            HighLatitudeRule = settings.HighLatitudeRule.ToString()
        };

        return TypedResults.Ok(response);
    }

    /// <summary>
    /// The folder opens on the machine running the API, not on the client's device. Only
    /// authentication is checked here.
    /// </summary>
    private static IResult OpenLogsFolder(AuthContext authContext)
    {
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();

        // The path is built under the current user's roaming application-data folder, in
        // OBMENIA\logs.
        var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBMENIA", "logs");
        // CreateDirectory does nothing if the folder already exists. Creating it first means the
        // shell is never asked to open a missing path.
        Directory.CreateDirectory(logPath);

        // Open folder in file explorer
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = logPath,
            UseShellExecute = true
        });

        // There is no try/catch, so if launching the shell fails, the exception leaves the handler
        // instead of producing this 200.
        return TypedResults.Ok();
    }

    private static Results<Ok<NetworkInfoResponse>, UnauthorizedHttpResult> GetNetworkInfo(
        AuthContext authContext,
        AppSettings settings)
    {
        if (authContext.RequireAuth())
            return TypedResults.Unauthorized();

        // The bind host comes from the process environment, not from settings, so it describes how
        // this running process was started.
        var bindHost = Environment.GetEnvironmentVariable("OBMENIA_BIND_HOST");
        var boundToAllInterfaces = bindHost == "0.0.0.0";

        // InstanceName here goes through ResolveName rather than the raw stored value, unlike the
        // settings routes, which return settings.InstanceName directly.
        var resp = new NetworkInfoResponse
        {
            LanAddresses = GetLanIpv4Addresses(),
            UiPort = settings.UiPort,
            ApiPort = settings.ApiPort,
            ExposeToLocalNetwork = settings.ExposeToLocalNetwork,
            AuthEnabled = settings.AuthEnabled,
            InstanceId = settings.InstanceId ?? string.Empty,
            InstanceName = OBMENIA.Core.Utils.InstanceIdentity.ResolveName(settings),
            DiscoveryPort = settings.DiscoveryPort,
            // The bind host variable reflects the current binding; when it disagrees with the
            // requested exposure setting, a restart is needed to apply it.
            RestartRequired = bindHost != null && settings.ExposeToLocalNetwork != boundToAllInterfaces
        };

        return TypedResults.Ok(resp);
    }

    /// <summary>
    /// Thin wrapper that forwards to LocalNetworkAddresses, so the response builder stays unchanged
    /// if address enumeration moves elsewhere.
    /// </summary>
    private static string[] GetLanIpv4Addresses()
    {
        return LocalNetworkAddresses.GetLanIpv4Addresses();
    }
}
