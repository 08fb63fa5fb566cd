/*
 * Parses SoundMachine source kinds, validates new SoundMachine player requests, and applies source
 * changes or creations through the player manager, playback service and workspace. TryParseKind
 * feeds both ChangeSourceAsync and ValidateNew, and ValidateNew passes the account and source
 * checks to SoundMachinePlayerRules. Failures come back as message strings, or a null error on
 * success, rather than exceptions. Each successful change or creation marks the workspace dirty.
 */
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Api.Services;

/// <summary>Shared SoundMachine player operations used by the API and MCP tools.</summary>
public sealed class SoundMachinePlayerService(IPlayerManager playerManager,
    ISoundMachinePlayback soundMachine, IWorkspaceManager workspaceManager)
{
    public const string NotSoundMachinePlayer = "Not a SoundMachine player";
    public const string UnknownSoundMachineSourceKind = "Unknown SoundMachine source kind";

    /// <summary>Parses a case-insensitive source kind.</summary>
    public static bool TryParseKind(string? text, out SoundMachineSourceKind kind)
    {
        // Surrounding whitespace and case are ignored, so " Mix " gives Mix; null or unmatched
        // text gives null.
        SoundMachineSourceKind? parsed = text?.Trim().ToLowerInvariant() switch
        {
            "station" => SoundMachineSourceKind.Station,
            "mix" => SoundMachineSourceKind.Mix,
            "schedule" => SoundMachineSourceKind.Schedule,
            _ => null,
        };
        // On failure kind holds the enum default, so callers must check the return value.
        kind = parsed ?? default;
        return parsed is not null;
    }

    /// <summary>Applies a new SoundMachine source + kind to a player, updates Core playback state, saves, and advances while playing.</summary>
    public async Task<string?> ChangeSourceAsync(Player player, string kind, string sourceId, string? sourceName, CancellationToken ct = default)
    {
        // The kind is checked first, so a bad kind on a non-SoundMachine player reports the
        // unknown kind.
        if (!TryParseKind(kind, out SoundMachineSourceKind parsed))
            return UnknownSoundMachineSourceKind;
        if (string.IsNullOrWhiteSpace(sourceId))
            return "id is required";
        if (player.Type != SourceType.SoundMachine)
            return NotSoundMachinePlayer;

        player.SoundMachineSourceKind = parsed;
        player.SoundMachineSourceId = sourceId.Trim();
        player.SoundMachineSourceName = sourceName?.Trim();
        // The call is skipped when soundMachine is null, and it receives the trimmed id.
        soundMachine?.ChangeSource(player.Id, parsed, player.SoundMachineSourceId);

        await workspaceManager.MarkDirtyAsync(ct);

        // A playing player advances to the new source and one in standby starts; in any other
        // state the new selection is only stored.
        if (player.State == PlaybackState.Playing)
            await playerManager.AdvanceSoundMachineSourceAsync(player.Id, ct);
        else if (player.State == PlaybackState.Standby)
            await playerManager.PlayAsync(player.Id, ct);
        return null;
    }

    public static (SoundMachineSourceKind Kind, SoundMachinePlayerRules.Problem Problem, string? Error)
        ValidateNew(string? kind, Guid? accountId, string? sourceId,
            IEnumerable<Guid> knownAccountIds, IEnumerable<Player> players)
    {
        // A missing kind defaults to "Station".
        if (!TryParseKind(kind ?? nameof(SoundMachineSourceKind.Station), out SoundMachineSourceKind parsedKind))
            return (default, SoundMachinePlayerRules.Problem.None, UnknownSoundMachineSourceKind);
        // No player is excluded here, so an account that already has ten players gives
        // AccountFull.
        SoundMachinePlayerRules.Problem problem = SoundMachinePlayerRules.ValidateSelection(
            accountId, sourceId, knownAccountIds, players);
        // A bad kind returns Problem.None together with an error, so callers must test Error
        // rather than Problem.
        return (parsedKind, problem,
            problem == SoundMachinePlayerRules.Problem.None ? null : SoundMachinePlayerRules.Message(problem));
    }

    /// <summary>Creates and saves a SoundMachine-backed player.</summary>
    public async Task<Player> CreateAsync(string name, Guid accountId,
        SoundMachineSourceKind kind, string sourceId, string? sourceName,
        float defaultCrossfade, CancellationToken ct = default)
    {
        var player = new Player(Guid.NewGuid(), name)
        {
            Type = SourceType.SoundMachine,
            CrossfadeDuration = defaultCrossfade,
            SoundMachineAccountId = accountId,
            SoundMachineSourceKind = kind,
            SoundMachineSourceId = sourceId.Trim(),
            SoundMachineSourceName = sourceName?.Trim(),
        };
        Player created = await playerManager.CreateAsync(player, ct);
        // The workspace is marked dirty only after the player manager has returned the created
        // player.
        await workspaceManager.MarkDirtyAsync(ct);
        return created;
    }
}
