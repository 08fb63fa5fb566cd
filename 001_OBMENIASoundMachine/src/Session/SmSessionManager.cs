using OBMENIA.SoundMachine.Accounts;
using OBMENIA.SoundMachine.Api;
using Microsoft.Extensions.Logging;

namespace OBMENIA.SoundMachine.Session;

/// <summary>
/// The seam the SoundMachine player sits behind: one shared session per
/// SoundMachine account, so up to 10 players can stream the same account
/// without each one colliding with the "signed in elsewhere" handling.
/// </summary>
public sealed class SmSessionManager
{
    /// <summary>Never more than the 10 players SoundMachine recommends per account.</summary>
    public const int MaxPlayersPerAccount = 10;

    private readonly ISmApi _api;
    private readonly ISmCredentialBroker _broker;
    private readonly ISmAccountStore _store;
    private readonly TimeProvider _time;
    private readonly Lock _lock = new();
    /// <summary>
    /// Sessions are added but never removed; Reset clears one in place, so the session object for
    /// an account stays the same.
    /// </summary>
    private readonly Dictionary<Guid, SmSession> _sessions = [];
    /// <summary>
    /// Seats per account: the set of player ids holding it.
    /// </summary>
    private readonly Dictionary<Guid, HashSet<Guid>> _holders = [];
    private readonly ILogger _logger;

    /// <summary>Creates the manager.</summary>
    /// <param name="api">The shared SoundMachine HTTP client.</param>
    /// <param name="broker">Broker that proves credentials and returns session credentials.</param>
    /// <param name="store">Reads the stored account credentials.</param>
    /// <param name="time">Injectable clock so tests can pin the 10-minute re-login window.</param>
    /// <param name="loggerFactory">Creates the shared session logger.</param>
    public SmSessionManager(ISmApi api, ISmCredentialBroker broker, ISmAccountStore store, TimeProvider time, ILoggerFactory loggerFactory)
    {
        _api = api;
        _broker = broker;
        _store = store;
        _time = time;
        _logger = loggerFactory.CreateLogger<SmSession>();
    }

    /// <summary>The shared session a player's HTTP client and queue fill run through.</summary>
    public SmSession Get(Guid accountId)
    {
        lock (_lock)
        {
            // Created under the lock so all players of one account always share a single instance.
            if (!_sessions.TryGetValue(accountId, out var session))
            {
                // The store is read at each sign-in, so changed account credentials take effect
                // after Reset.
                session = new SmSession(accountId, _api, _broker, (id, ct) => _store.GetAsync(id, ct), _time, _logger);
                _sessions[accountId] = session;
            }

            return session;
        }
    }

    /// <summary>Reserves a player's seat on an account, if there is still one.</summary>
    /// <param name="accountId">The account the player will stream.</param>
    /// <param name="playerId">The player reserving the seat.</param>
    /// <exception cref="InvalidOperationException">Thrown when 10 players already hold the account.</exception>
    public void Acquire(Guid accountId, Guid playerId)
    {
        lock (_lock)
        {
            if (!_holders.TryGetValue(accountId, out var players))
                _holders[accountId] = players = [];

            // Acquiring twice is a no-op and never takes a second seat.
            if (players.Contains(playerId))
                return;

            // With 10 holders the 11th player throws; seats free up only through Release.
            if (players.Count >= MaxPlayersPerAccount)
                throw new InvalidOperationException(
                    $"This SoundMachine account already has {MaxPlayersPerAccount} players, the maximum SoundMachine recommends. Use another SoundMachine account for more players.");

            players.Add(playerId);
        }
    }

    /// <summary>Gives back a player's seat — on stop, retire and removal.</summary>
    /// <param name="playerId">The player being released.</param>
    public void Release(Guid playerId)
    {
        lock (_lock)
        {
            // Only the player id is given, so every account's set is scanned; emptied sets stay in
            // the dictionary.
            foreach (var players in _holders.Values)
                players.Remove(playerId);
        }
    }

    /// <summary>Players currently holding seats on an account.</summary>
    public IReadOnlyCollection<Guid> PlayersOf(Guid accountId)
    {
        lock (_lock)
            return _holders.TryGetValue(accountId, out var players) ? [.. players] : [];
    }

    /// <summary>Drops an account's session so the next use logs in afresh.</summary>
    public void Reset(Guid accountId)
    {
        lock (_lock)
        {
            // An account without a session is left alone; no session is created.
            if (_sessions.TryGetValue(accountId, out var session))
                session.Reset();
        }
    }

    /// <summary>Proves whether a given username/password pair can sign in right now.</summary>
    public Task<SmBrokerResult> VerifyAsync(string username, string password, CancellationToken cancellationToken) =>
        _broker.CreateSessionAsync(username, password, cancellationToken);
}
