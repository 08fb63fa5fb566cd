/*
 * Exposes MCP tools to play jingles on players or zones, to create a jingle by text-to-speech, and
 * to list TTS voices. When called without an ID, play_jingle only lists the configured jingles.
 * When called with an ID, it picks targets in a fixed order: explicit IDs, then the jingle's last
 * targets, then every player the caller's ResourceScope allows. Creation synthesizes the audio
 * first and registers the jingle and marks the workspace dirty only if that succeeds. Failures are
 * returned as "Error: ..." text.
 */
using System.ComponentModel;
using System.IO;
using System.Text;
using OBMENIA.Api.Auth;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using ModelContextProtocol.Server;
using Microsoft.AspNetCore.Authorization;
namespace OBMENIA.Api.Mcp.Tools;
[McpServerToolType]
public sealed class JingleTools
{
    [Authorize(Policy = "McpOperator")]
    [McpServerTool(Name = "play_jingle", Title = "Play Jingle", Destructive = false, ReadOnly = false)]
    [Description("Plays a jingle (short audio file) over players or zones with automatic ducking of existing audio. Use get_system_status first to see available jingles, players, and zones.")]
    public static async Task<string> PlayJingle(
        RequestContext<ModelContextProtocol.Protocol.CallToolRequestParams> request,
        IJingleManager jingleManager,
        IPlayerManager playerManager,
        IZoneManager zoneManager,
        IWorkspaceManager workspaceManager,
        [Description("The jingle ID (GUID). Omit to list available jingles.")] string? jingleId = null,
        [Description("Target type: 'players' or 'zones'. Defaults to 'players'.")] string targetType = "players",
        [Description("Comma-separated target IDs (player or zone GUIDs). If omitted, uses the jingle's last target configuration.")] string? targetIds = null)
    {
        // If no jingleId, list all jingles
        if (string.IsNullOrWhiteSpace(jingleId))
        {
            var all = await jingleManager.GetAllAsync();
            if (all.Count == 0)
                return "No jingles configured. Create jingles in the OBMENIA UI first.";

            var sb = new StringBuilder();
            sb.AppendLine($"Available jingles ({all.Count}):");
            foreach (var j in all)
                sb.AppendLine($"  - ID: {j.Id}, Name: {j.Name}, File: {Path.GetFileName(j.FilePath)}");
            return sb.ToString();
        }

        if (!Guid.TryParse(jingleId, out var jid))
            return "Error: Invalid jingle ID format. Expected a GUID.";

        var jingle = await jingleManager.GetByIdAsync(jid);
        if (jingle is null)
            return $"Error: Jingle '{jingleId}' not found.";

        // Matching ignores case, and any unrecognised value quietly becomes Players. For example
        // "zone" (singular) targets players.
        var jTargetType = targetType.ToLowerInvariant() switch
        {
            "players" => JingleTargetType.Players,
            "zones" => JingleTargetType.Zones,
            _ => JingleTargetType.Players
        };

        var scope = await ResourceScope.ResolveAsync(request.User, workspaceManager);

        IEnumerable<Guid> targets;
        // Explicit IDs are all-or-nothing: one malformed or out-of-scope ID stops the call before
        // anything plays.
        if (!string.IsNullOrWhiteSpace(targetIds))
        {
            var parsed = new List<Guid>();
            foreach (var idStr in targetIds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!Guid.TryParse(idStr, out var g))
                    return $"Error: Invalid target ID '{idStr}'. Expected a GUID.";
                var allowed = jTargetType == JingleTargetType.Players
                    ? scope.CanAccessPlayer(g)
                    : scope.CanAccessZone(g);
                if (!allowed) return $"Error: Target '{idStr}' not found.";
                parsed.Add(g);
            }
            targets = parsed;
        }
        else if (jingle.LastTargetIds.Count > 0)
        {
            jTargetType = jingle.LastTargetType;
            targets = jTargetType == JingleTargetType.Players
                ? jingle.LastTargetIds.Where(scope.CanAccessPlayer).ToList()
                : jingle.LastTargetIds.Where(scope.CanAccessZone).ToList();
        }
        else
        {
            // Fallback when neither explicit nor stored targets exist: every player in the
            // caller's scope.
            var allPlayers = await playerManager.GetAllAsync();
            targets = scope.FilterPlayers(allPlayers, p => p.Id).Select(p => p.Id).ToList();
            jTargetType = JingleTargetType.Players;
        }

        // Catches lists that filtering emptied, and also input like "," that is not blank but
        // yields no IDs after the split.
        if (!targets.Any())
            return "Error: No permitted targets for this jingle.";

        await jingleManager.PlayAsync(jid, jTargetType, targets);

        var typeLabel = jTargetType == JingleTargetType.Players ? "player(s)" : "zone(s)";
        return $"Playing jingle '{jingle.Name}' on {typeLabel}.";
    }

    /// <summary>
    /// The Jingle object is created before synthesis so that its ID can name the output file. It is
    /// stored through CreateAsync only after synthesis succeeds. An empty provider means "Windows",
    /// and the rate is clamped (3.0 becomes 2.0, 0.1 becomes 0.5). The language is stored but is
    /// not passed to the synthesizer.
    /// </summary>
    [Authorize(Policy = "McpAdmin")]
    [McpServerTool(Name = "create_tts_jingle", Title = "Create TTS Jingle", Destructive = false, ReadOnly = false)]
    [Description("Creates a text-to-speech jingle by synthesizing the supplied text to a WAV file. The resulting jingle plays through the same ducking pipeline as file-based jingles and can be triggered by play_jingle or by a scheduled JinglePlay task. Use list_tts_voices to discover voice IDs. Azure provider requires the TtsCloud license bit and a configured API key — falls back to a clear error if either is missing.")]
    public static async Task<string> CreateTtsJingle(
        IJingleManager jingleManager,
        ITtsService ttsService,
        IWorkspaceManager workspaceManager,
        AppSettings appSettings,
        [Description("Display name for the jingle.")] string name,
        [Description("Text to speak. UTF-8 supports any language the chosen voice handles.")] string text,
        [Description("Provider: 'Windows' (default, offline) or 'Azure' (cloud, license-gated).")] string provider = "Windows",
        [Description("Voice ID from the provider's voice list. Defaults to the provider's first available voice.")] string? voiceId = null,
        [Description("BCP-47 language tag (e.g. 'en-US', 'uk-UA'). Informational only; the voice ID determines the actual language.")] string? language = null,
        [Description("Speaking rate, 0.5–2.0. Default 1.0.")] float rate = 1.0f)
    {
        if (string.IsNullOrWhiteSpace(name)) return "Error: Name is required.";
        if (string.IsNullOrWhiteSpace(text)) return "Error: Text is required.";
        // The limit is checked against string.Length, which counts UTF-16 code units rather than
        // visible characters.
        if (text.Length > appSettings.TtsMaxChars)
            return $"Error: Text exceeds the configured limit ({appSettings.TtsMaxChars} characters).";

        var resolvedProvider = string.IsNullOrWhiteSpace(provider) ? "Windows" : provider;
        var resolvedRate = Math.Clamp(rate, 0.5f, 2.0f);

        var jingle = new Jingle { Name = name };

        try
        {
            // Voice lookup sits inside the try block, so an exception from GetVoicesAsync is
            // returned as a synthesis error like any other.
            var resolvedVoice = voiceId;
            if (string.IsNullOrWhiteSpace(resolvedVoice))
            {
                var voices = await ttsService.GetVoicesAsync(resolvedProvider);
                resolvedVoice = voices.FirstOrDefault()?.Id;
                if (string.IsNullOrWhiteSpace(resolvedVoice))
                    return $"Error: Provider '{resolvedProvider}' has no voices available (license/key configured?).";
            }

            var outputPath = ttsService.GetOutputPathForJingle(jingle.Id, resolvedProvider);
            var result = await ttsService.SynthesizeAsync(new TtsSynthesisRequest
            {
                Text = text,
                Provider = resolvedProvider,
                VoiceId = resolvedVoice,
                Rate = resolvedRate,
                OutputPath = outputPath,
            });

            // The stored path comes from the synthesis result, not from outputPath, so whatever
            // path the service reports is the one recorded.
            jingle.FilePath = result.OutputPath;
            jingle.TtsText = text;
            jingle.TtsVoiceId = resolvedVoice;
            jingle.TtsLanguage = language;
            jingle.TtsProvider = resolvedProvider;
            jingle.TtsRate = resolvedRate;
            jingle.TtsSynthesisHash = result.Hash;
        }
        catch (Exception ex)
        {
            return $"Error: TTS synthesis failed: {ex.Message}";
        }

        // This call is outside the try block, so a failure while saving propagates instead of
        // becoming an error string.
        var created = await jingleManager.CreateAsync(jingle);
        await workspaceManager.MarkDirtyAsync();
        return $"Created TTS jingle '{created.Name}' (ID: {created.Id}). Use play_jingle with jingle_id={created.Id} to play it.";
    }

    /// <summary>
    /// Voices are sorted by language and then by display name, and neural voices get a marker. Any
    /// exception from the provider is returned as error text.
    /// </summary>
    [Authorize(Policy = "McpViewer")]
    [McpServerTool(Name = "list_tts_voices", Title = "List TTS Voices", Destructive = false, ReadOnly = true)]
    [Description("Lists the voices available from a TTS provider so you can pick a voice_id for create_tts_jingle.")]
    public static async Task<string> ListTtsVoices(
        ITtsService ttsService,
        [Description("Provider name: 'Windows' or 'Azure'.")] string provider = "Windows")
    {
        try
        {
            var voices = await ttsService.GetVoicesAsync(provider);
            if (voices.Count == 0)
                return $"No voices available for provider '{provider}'. (License or key may not be configured.)";

            var sb = new StringBuilder();
            sb.AppendLine($"Voices for '{provider}' ({voices.Count}):");
            foreach (var v in voices.OrderBy(v => v.Language).ThenBy(v => v.DisplayName))
            {
                var marker = v.IsNeural ? " [neural]" : "";
                sb.AppendLine($"  - {v.Id}  ({v.Language}, {v.Gender}){marker}  — {v.DisplayName}");
            }
            return sb.ToString();
        }
        catch (Exception ex)
        {
            return $"Error: {ex.Message}";
        }
    }
}
