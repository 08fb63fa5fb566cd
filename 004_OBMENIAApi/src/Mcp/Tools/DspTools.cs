/*
 * Exposes MCP tools that change a zone's equalizer or compressor, or a player's auto level (AGC),
 * and returns one-line text replies, with "Error: ..." strings in place of exceptions for bad
 * input. Each tool parses and checks its string arguments first, then resolves the caller's
 * ResourceScope and answers "not found" for anything outside it, then builds new settings and
 * saves them through the zone or player manager. Equalizer and compressor settings are replaced
 * whole, from a preset or from explicit values. Auto level instead merges the given values onto
 * the player's current AGC settings, validates the result and marks the workspace dirty.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text;
using OBMENIA.Api.Auth;
using OBMENIA.Api.Contracts;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.ValueObjects;
using ModelContextProtocol.Server;
using Microsoft.AspNetCore.Authorization;
namespace OBMENIA.Api.Mcp.Tools;
[McpServerToolType]
public sealed class DspTools
{
    /// <summary>
    /// Checks run in a fixed order: zone ID format, the enabled flag, scope, then building the
    /// settings, and only then whether the zone exists. A non-empty preset wins over bands. "flat"
    /// is matched before the saved presets are searched, so a saved preset with that name is never
    /// reached.
    /// </summary>
    [Authorize(Policy = "McpOperator")]
    [McpServerTool(Name = "set_equalizer", Title = "Set Equalizer", Destructive = false, ReadOnly = false)]
    [Description("Sets the 10-band equalizer on a zone. Bands are: 31Hz, 62Hz, 125Hz, 250Hz, 500Hz, 1kHz, 2kHz, 4kHz, 8kHz, 16kHz. Each band value is gain in dB from -15 to +15. You can also apply a preset by name, or use 'flat' to reset.")]
    public static async Task<string> SetEqualizer(
        ModelContextProtocol.Server.RequestContext<ModelContextProtocol.Protocol.CallToolRequestParams> request,
        IZoneManager zoneManager,
        IPresetManager presetManager,
        IWorkspaceManager workspaceManager,
        [Description("The zone ID (GUID). Use get_system_status to discover zone IDs.")] string zoneId,
        [Description("Preset name to apply (e.g. 'flat', or a saved preset name). If provided, bands parameter is ignored.")] string? preset = null,
        [Description("Comma-separated 10 band values in dB (e.g. '0,0,0,2,4,4,2,0,-2,-4'). Required if no preset.")] string? bands = null,
        [Description("Equalizer state: \"on\" to enable, \"off\" to disable. Omit to keep the current state.")] string? enabled = null)
    {
        if (!Guid.TryParse(zoneId, out var id)) return "Error: Invalid zone ID format. Expected a GUID.";
        // A null result means the flag was omitted, and the later HasValue check then leaves the
        // Enabled value of the built settings as it is.
        var enabledState = McpToolArgs.ParseOnOff(enabled, out var validEnabled);
        if (!validEnabled) return $"Error: Invalid enabled value '{enabled}'. Use \"on\" or \"off\".";

        var scope = await ResourceScope.ResolveAsync(request.User, workspaceManager);
        // A zone outside the caller's scope gets the same message as one that does not exist, so
        // the reply does not show whether it exists.
        if (!scope.CanAccessZone(id)) return $"Error: Zone '{zoneId}' not found.";

        EqualizerSettings eq;

        if (!string.IsNullOrEmpty(preset))
        {
            if (preset.Equals("flat", StringComparison.OrdinalIgnoreCase))
            {
                eq = EqualizerSettings.Flat;
            }
            else
            {
                var presets = await presetManager.GetAllEqPresetsAsync();
                // Names match ignoring case. If two saved presets share a name, the first one in
                // the list is used.
                var eqPreset = presets.FirstOrDefault(p => p.Name.Equals(preset, StringComparison.OrdinalIgnoreCase));
                if (eqPreset is null)
                {
                    var available = string.Join(", ", presets.Select(p => p.Name));
                    // "flat" is always added to the list because it is built in. With no saved
                    // presets the text reads "Available presets: (none), flat."
                    return $"Error: EQ preset '{preset}' not found. Available presets: {(available.Length > 0 ? available : "(none)")}, flat.";
                }
                eq = new EqualizerSettings(eqPreset.Bands);
            }
        }
        else if (!string.IsNullOrEmpty(bands))
        {
            // Empty entries are dropped and the rest are trimmed, so "1, 2,,3" counts as 3 values
            // and a trailing comma adds nothing.
            var parts = bands.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length != 10)
                return $"Error: Expected 10 band values, got {parts.Length}. Bands: 31Hz, 62Hz, 125Hz, 250Hz, 500Hz, 1kHz, 2kHz, 4kHz, 8kHz, 16kHz.";

            var parsed = new float[10];
            for (var i = 0; i < 10; i++)
            {
                // Parsing uses the invariant culture, so "2.5" is read the same on every server
                // locale, and a comma can never act as a decimal separator that would clash with
                // the list separator.
                if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out parsed[i]))
                    return $"Error: Invalid band value '{parts[i]}' at position {i}.";
            }
            eq = new EqualizerSettings(parsed);
        }
        else
        {
            return "Error: Either 'preset' or 'bands' parameter is required.";
        }

        // This override applies whichever path built the settings, for example "flat" with enabled
        // "off" gives flat bands with the EQ disabled. The with expression builds a new value and
        // leaves the source untouched.
        if (enabledState.HasValue)
            eq = eq with { Enabled = enabledState.Value };

        var zone = await zoneManager.GetByIdAsync(id);
        if (zone is null) return $"Error: Zone '{zoneId}' not found.";

        await zoneManager.SetEqualizerAsync(id, eq);
        return FormatEqResponse($"Zone '{zone.Name}'", eq);
    }

    /// <summary>
    /// The "off" preset maps to CompressorSettings.Default, and a saved preset is always applied
    /// with Enabled set to true. When no preset is given, any parameter that is missing takes a
    /// fixed default rather than the zone's current value. For example ratio=2 alone stores
    /// threshold -20 dB, ratio 2:1, attack 5 ms, release 50 ms, makeup 0 dB, enabled.
    /// </summary>
    [Authorize(Policy = "McpOperator")]
    [McpServerTool(Name = "set_compressor", Title = "Set Compressor", Destructive = false, ReadOnly = false)]
    [Description("Sets the dynamics compressor on a zone. You can set individual parameters or apply a preset by name, or use 'off' to disable.")]
    public static async Task<string> SetCompressor(
        ModelContextProtocol.Server.RequestContext<ModelContextProtocol.Protocol.CallToolRequestParams> request,
        IZoneManager zoneManager,
        IPresetManager presetManager,
        IWorkspaceManager workspaceManager,
        [Description("The zone ID (GUID). Use get_system_status to discover zone IDs.")] string zoneId,
        [Description("Preset name to apply (e.g. 'off', or a saved preset name). If provided, individual parameters are ignored.")] string? preset = null,
        [Description("Threshold in dB (e.g. -20). Below this level, compression starts.")] float? threshold = null,
        [Description("Compression ratio (e.g. 4 for 4:1).")] float? ratio = null,
        [Description("Attack time in milliseconds.")] float? attackMs = null,
        [Description("Release time in milliseconds.")] float? releaseMs = null,
        [Description("Makeup gain in dB.")] float? makeupGain = null,
        [Description("Compressor state: \"on\" to enable, \"off\" to disable. Omit to keep the current state.")] string? enabled = null)
    {
        if (!Guid.TryParse(zoneId, out var id)) return "Error: Invalid zone ID format. Expected a GUID.";
        var enabledState = McpToolArgs.ParseOnOff(enabled, out var validEnabled);
        if (!validEnabled) return $"Error: Invalid enabled value '{enabled}'. Use \"on\" or \"off\".";

        var scope = await ResourceScope.ResolveAsync(request.User, workspaceManager);
        if (!scope.CanAccessZone(id)) return $"Error: Zone '{zoneId}' not found.";

        CompressorSettings comp;

        if (!string.IsNullOrEmpty(preset))
        {
            if (preset.Equals("off", StringComparison.OrdinalIgnoreCase))
            {
                comp = CompressorSettings.Default;
            }
            else
            {
                var presets = await presetManager.GetAllCompressorPresetsAsync();
                var compPreset = presets.FirstOrDefault(p => p.Name.Equals(preset, StringComparison.OrdinalIgnoreCase));
                if (compPreset is null)
                {
                    var available = string.Join(", ", presets.Select(p => p.Name));
                    return $"Error: Compressor preset '{preset}' not found. Available presets: {(available.Length > 0 ? available : "(none)")}, off.";
                }
                comp = new CompressorSettings
                {
                    Threshold = compPreset.Threshold,
                    Ratio = compPreset.Ratio,
                    AttackMs = compPreset.AttackMs,
                    ReleaseMs = compPreset.ReleaseMs,
                    MakeupGain = compPreset.MakeupGain,
                    Enabled = true
                };
            }
        }
        else
        {
            comp = new CompressorSettings
            {
                Threshold = threshold ?? -20f,
                Ratio = ratio ?? 4f,
                AttackMs = attackMs ?? 5f,
                ReleaseMs = releaseMs ?? 50f,
                MakeupGain = makeupGain ?? 0f,
                Enabled = enabledState ?? true
            };
        }

        // On the explicit-parameter path the flag is already applied above. Here it matters for
        // presets: "off" with enabled "on" stores Default with Enabled true.
        if (enabledState.HasValue)
            comp = comp with { Enabled = enabledState.Value };

        var zone = await zoneManager.GetByIdAsync(id);
        if (zone is null) return $"Error: Zone '{zoneId}' not found.";

        await zoneManager.SetCompressorAsync(id, comp);
        return FormatCompResponse($"Zone '{zone.Name}'", comp);
    }

    /// <summary>
    /// Unlike the zone tools, this one starts from the player's current AGC settings, so omitted
    /// arguments keep their values. The hold-during-jingles and limiter fields cannot be set here
    /// and are copied through unchanged. After validation, the player is saved and the workspace is
    /// marked dirty.
    /// </summary>
    [Authorize(Policy = "McpOperator")]
    [McpServerTool(Name = "set_auto_level", Title = "Set Auto Level", Destructive = false, ReadOnly = false)]
    [Description("Sets auto level (AGC) on a player: evens out loudness between songs and streams by steering toward a target loudness. Omitted parameters keep their current value.")]
    public static async Task<string> SetAutoLevel(
        RequestContext<ModelContextProtocol.Protocol.CallToolRequestParams> request,
        IPlayerManager playerManager,
        IWorkspaceManager workspaceManager,
        [Description("The player ID (GUID). Use get_system_status to discover player IDs.")] string playerId,
        [Description("\"on\" or \"off\". Omit to keep the current state.")] string? enabled = null,
        [Description("Target loudness in LUFS, -24 to -10 (default -16).")] float? targetLufs = null,
        [Description("Maximum boost in dB, 0 to 18 (default 12).")] float? maxBoostDb = null,
        [Description("Reaction speed: Slow, Normal or Fast.")] string? speed = null)
    {
        if (!Guid.TryParse(playerId, out var id)) return "Error: Invalid player ID format. Expected a GUID.";
        var enabledState = McpToolArgs.ParseOnOff(enabled, out var validEnabled);
        if (!validEnabled) return $"Error: Invalid enabled value '{enabled}'. Use \"on\" or \"off\".";

        var scope = await ResourceScope.ResolveAsync(request.User, workspaceManager);
        if (!scope.CanAccessPlayer(id)) return $"Error: Player '{playerId}' not found.";

        // The player has to be loaded before the speed argument is handled, because an omitted
        // speed falls back to the current value.
        var player = await playerManager.GetByIdAsync(id);
        if (player is null) return $"Error: Player '{playerId}' not found.";

        var current = AgcDto.From(player.Agc);
        var resolvedSpeed = current.Speed;
        if (speed is not null)
        {
            // The property pattern binds parsed only for a non-null result, so any unrecognised
            // text goes to the error branch.
            if (McpToolArgs.ParseAgcSpeed(speed) is { } parsed) resolvedSpeed = parsed;
            else return $"Error: Invalid speed '{speed}'. Use Slow, Normal or Fast.";
        }

        var request2 = new SetAgcRequest
        {
            Enabled = enabledState ?? current.Enabled,
            TargetLufs = targetLufs ?? current.TargetLufs,
            MaxBoostDb = maxBoostDb ?? current.MaxBoostDb,
            Speed = resolvedSpeed,
            HoldDuringJingles = current.HoldDuringJingles,
            LimiterEnabled = current.LimiterEnabled,
            LimiterCeilingDb = current.LimiterCeilingDb,
            LimiterReleaseMs = current.LimiterReleaseMs,
        };
        // Validation checks the merged request, so values carried over from the current settings
        // must pass the same checks as new ones.
        if (AgcRequestValidator.Validate(request2) is { } error) return $"Error: {error}";

        // The settings are replaced on the entity first, then persisted, and only then is the
        // workspace flagged dirty. The reply below reads back from the stored settings.
        player.Agc = request2.ToSettings();
        await playerManager.UpdateAsync(player);
        await workspaceManager.MarkDirtyAsync();

        var s = player.Agc;
        return $"Player '{player.Name}': auto level {(s.Enabled ? "on" : "off")}, " +
            $"target {s.TargetLufs} LUFS, max boost {s.MaxBoostDb} dB, speed {s.Speed}, " +
            $"limiter {(s.LimiterEnabled ? $"on at {s.LimiterCeilingDb} dBFS" : "off")}.";
    }

    /// <summary>
    /// Builds the EQ reply with one label=value entry per band, separated by commas. The
    /// "+0.0;-0.0;0" format gives positives a sign and one decimal and shows zero bare: 2 becomes
    /// "+2.0", -4 becomes "-4.0", 0 becomes "0". BandLabels must have an entry for every band
    /// index.
    /// </summary>
    private static string FormatEqResponse(string target, EqualizerSettings eq)
    {
        var sb = new StringBuilder();
        sb.Append($"{target} EQ updated (enabled={eq.Enabled}): ");
        for (var i = 0; i < eq.Bands.Length; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append($"{EqualizerSettings.BandLabels[i]}={eq.Bands[i]:+0.0;-0.0;0}dB");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Floats use the default ToString, so the reply shows stored values such as 0.5 exactly as
    /// they are, without rounding.
    /// </summary>
    private static string FormatCompResponse(string target, CompressorSettings comp)
    {
        return $"{target} compressor updated: enabled={comp.Enabled}, threshold={comp.Threshold}dB, ratio={comp.Ratio}:1, attack={comp.AttackMs}ms, release={comp.ReleaseMs}ms, makeup={comp.MakeupGain}dB.";
    }
}
