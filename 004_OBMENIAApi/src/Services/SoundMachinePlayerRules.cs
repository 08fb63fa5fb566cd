using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Api.Services;

/// <summary>The pure decisions behind creating and changing a SoundMachine player, shared so the API
/// and the MCP tools accept the same input.</summary>
public static class SoundMachinePlayerRules
{
    /// <summary>The detail returned when skipping is requested for a SoundMachine player.</summary>
    public const string SkipNotAvailable = "Skipping is not available for SoundMachine players";

    /// <summary>The response status for a <see cref="SoundMachineException"/> raised while starting a
    /// player: 409 when the account already holds the maximum number of players, otherwise 400.</summary>
    public static int PlayFailureStatus(SoundMachineException ex) =>
        ex.Message == "This SoundMachine account already has 10 players, the maximum SoundMachine recommends. Use another SoundMachine account for more players." ? 409 : 400;

    /// <summary>What a request to create or re-source a SoundMachine player got wrong, if anything.</summary>
    public enum Problem
    {
        /// <summary>Acceptable.</summary>
        None = 0,
        /// <summary>No account id was provided.</summary>
        MissingAccount = 1,
        /// <summary>No source id was provided.</summary>
        MissingSource = 2,
        /// <summary>The id does not name a known SoundMachine account.</summary>
        UnknownAccount = 3,
        /// <summary>The account is already at the SoundMachine limit.</summary>
        AccountFull = 4,
    }

    /// <summary>Whether a selection may be sent to the backend: the account must be given and known,
    /// a source must be given, and the account must hold fewer than ten players.</summary>
    /// <param name="excludingPlayerId">The player being changed: it already holds a place.</param>
    /// <returns>The problem, or <see cref="Problem.None"/>.</returns>
    public static Problem ValidateSelection(Guid? accountId, string? sourceId,
        IEnumerable<Guid> knownAccountIds, IEnumerable<Player> players, Guid? excludingPlayerId = null)
    {
        // A null account id is reported before the source, so a request missing both gets the
        // account message.
        if (accountId is not Guid id)
            return Problem.MissingAccount;
        // Whitespace-only ids count as missing, matching the trimming done when the id is stored.
        if (string.IsNullOrWhiteSpace(sourceId))
            return Problem.MissingSource;
        // Known accounts are checked before the limit, so an unknown id never reaches the count.
        if (!knownAccountIds.Contains(id))
            return Problem.UnknownAccount;
        // The player being changed is left out of the count, so re-sourcing a player on a full
        // account is still allowed; a new player on an account with 10 already is refused.
        if (PlayersOn(id, players, excludingPlayerId) >= 10)
            return Problem.AccountFull;
        // Order of checks decides which single problem is reported when several apply.
        return Problem.None;
    }

    /// <summary>How many players already hold <paramref name="accountId"/>.</summary>
    public static int PlayersOn(Guid accountId, IEnumerable<Player> players,
        Guid? excludingPlayerId = null) =>
        players.Count(p => p.Type == SourceType.SoundMachine &&
            p.SoundMachineAccountId == accountId && p.Id != excludingPlayerId);

    /// <summary>The user-facing text for a <see cref="Problem"/>.</summary>
    public static string Message(Problem problem) => problem switch
    {
        Problem.MissingAccount => "soundMachineAccountId is required for SoundMachine players",
        Problem.MissingSource => "soundMachineSourceId is required for SoundMachine players",
        Problem.UnknownAccount => "SoundMachine account not found",
        Problem.AccountFull => "This SoundMachine account already has 10 players, the maximum SoundMachine recommends. Use another SoundMachine account for more players.",
        _ => string.Empty,
    };
}
