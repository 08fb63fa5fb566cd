using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Text.Json.Nodes;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.SoundMachine.Api;
using OBMENIA.SoundMachine.Session;
using Microsoft.Extensions.Logging;

namespace OBMENIA.SoundMachine.Playback;

/// <summary>
/// Drives one SoundMachine session per player. Every map below is read and written only under
/// _lock; events are always raised after the lock is left.
/// </summary>
public sealed class SoundMachinePlayback : ISoundMachinePlayback, IDisposable
{
    private readonly SmSessionManager _sessions;
    private readonly TimeProvider _time;

    /// <summary>Once a minute, per SoundMachine account with a running player: a cheap probe
    /// that keeps the session's connection alive.</summary>
    public static readonly TimeSpan WatchdogInterval = TimeSpan.FromMinutes(1);
    private readonly ILogger _logger;
    private readonly Lock _lock = new();
    /// <summary>
    /// One entry per player that is starting or running. Every callback compares its own entry by
    /// reference, so a replaced entry can no longer change state.
    /// </summary>
    private readonly Dictionary<Guid, Entry> _entries = [];
    /// <summary>
    /// Kept after a stop so progress reports still find the account; only Release forgets it.
    /// </summary>
    private readonly Dictionary<Guid, Guid> _accountOf = [];
    /// <summary>
    /// The last announced state per player; it lets a repeat of the same state be dropped and
    /// outlives the entry so a terminal state stays visible.
    /// </summary>
    private readonly Dictionary<Guid, SoundMachineSessionState> _states = [];
    /// <summary>
    /// One play log per account, created on first progress report and shared by that account's
    /// players.
    /// </summary>
    private readonly Dictionary<Guid, SmPlayLog> _logs = [];
    private readonly Dictionary<Guid, ITimer> _watchdogs = [];

    public SoundMachinePlayback(SmSessionManager sessions, TimeProvider time, ILoggerFactory loggerFactory)
    {
        _sessions = sessions;
        _time = time;
        _logger = loggerFactory.CreateLogger<SoundMachinePlayback>();
    }

    public event Action<Guid, SoundMachineSessionState, string?>? SessionStateChanged;

    public Task<SoundMachineTrack> StartAsync(Player player, CancellationToken cancellationToken)
        => StartCoreAsync(player, takeStream: true, cancellationToken);

    public Task<SoundMachineTrack> StartWithoutTakeoverAsync(Player player, CancellationToken cancellationToken)
        => StartCoreAsync(player, takeStream: false, cancellationToken);

    private async Task<SoundMachineTrack> StartCoreAsync(
        Player player, bool takeStream, CancellationToken cancellationToken)
    {
        if (player.SoundMachineAccountId is not { } accountId)
            throw Fail(player.Id, SoundMachineSessionState.Error, "No SoundMachine account selected for this player");
        var source = player.SoundMachineSourceKind;
        var sourceId = player.SoundMachineSourceId;
        if (string.IsNullOrWhiteSpace(sourceId))
            throw Fail(player.Id, SoundMachineSessionState.Error, "No SoundMachine source selected for this player");

        // Tears down any earlier entry of this player quietly, so no Idle flickers before
        // Starting, and frees its hold on a session before the new acquire.
        StopCore(player.Id, raiseIdle: false);
        _sessions.Release(player.Id);
        try
        {
            // Acquire throws InvalidOperationException when the account cannot take this player;
            // it is turned into an Error state the UI can show.
            _sessions.Acquire(accountId, player.Id);
        }
        catch (InvalidOperationException ex)
        {
            throw Fail(player.Id, SoundMachineSessionState.Error, ex.Message, ex);
        }

        // A reused session keeps the block that sent its last player away. Lifting it comes with
        // the resume the playback starts with, never with the login alone, so a probe cannot put a
        // stream the server has just blocked back onto the track the player has not played yet.
        var session = _sessions.Get(accountId);
        session.Unblock();

        var entry = new Entry(player.Id, accountId, session);
        // The callbacks close over this entry, not the player id, so a source from an earlier
        // start can neither raise a state nor end the new one.
        entry.Source = new SmTrackSource(
            session, source, sourceId, SoundMachineStream.IdFor(player.Id), _time, _logger,
            (state, message) => RaiseIfCurrent(entry, state, message),
            failure => OnTerminal(entry, failure));
        lock (_lock)
        {
            // The old entry of the same player was released above; whatever it tried to raise now
            // is recognised as stale and dropped, never shown over the new session.
            _accountOf[player.Id] = accountId;
            _entries[player.Id] = entry;
        }

        Raise(player.Id, SoundMachineSessionState.Connecting, null);
        SoundMachineTrack track;
        try
        {
            track = await entry.Source.StartAsync(takeStream, cancellationToken);
        }
        catch (SoundMachineException ex)
        {
            // False means another start or stop already owns the player; the caller then gets the
            // terminal error or a cancellation instead of this start's failure.
            if (!EndFailedStart(entry, ex))
                throw Superseded(entry);
            throw;
        }
        catch (OperationCanceledException)
        {
            // A start that was stopped has left its own notice behind, or ended by itself.
            EndFailedStart(entry, null);
            throw;
        }

        // Only the entry still registered for the player may become running and arm the watchdog.
        if (TryMarkPlaying(entry))
            return track;

        // The session ended while the first track was being prepared. The new one may already
        // hold the stream, so the start ends quietly.
        entry.Source.Stop();
        throw Superseded(entry);
    }

    public async Task<SoundMachineTrack> NextAsync(Guid playerId, CancellationToken cancellationToken)
    {
        if (GetRunningEntry(playerId) is not { } entry)
        {
            // A player that ended with a terminal state reports that state again, so the caller
            // sees why rather than a generic Error.
            var state = GetState(playerId);
            throw new SoundMachineException(
                state is { } current && SoundMachineSessionStates.IsTerminal(current) ? current : SoundMachineSessionState.Error,
                "SoundMachine session is not running");
        }

        try
        {
            return await entry.Source.NextAsync(cancellationToken);
        }
        catch (SoundMachineException ex) when (!ex.IsTransient)
        {
            OnTerminal(entry, ex);
            throw;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && TerminalOf(entry) is not null)
        {
            // The session ended and cancelled the wait from the inside.
            throw Superseded(entry);
        }
    }

    /// <summary>Asks the server whether a skip is allowed, then skips the given track with
    /// POST /player/skip/{key}. Only a running player can skip.</summary>
    public async Task SkipAsync(Guid playerId, SoundMachineTrack current, CancellationToken cancellationToken)
    {
        if (GetRunningEntry(playerId) is not { } entry)
            throw new SoundMachineException(SoundMachineSessionState.Error, "SoundMachine session is not running");
        try
        {
            await SkipCoreAsync(entry, current, cancellationToken);
        }
        catch (SoundMachineException ex) when (!ex.IsTransient)
        {
            OnTerminal(entry, ex);
            throw;
        }
    }

    private async Task SkipCoreAsync(Entry entry, SoundMachineTrack current, CancellationToken cancellationToken)
    {
        var playerId = entry.PlayerId;
        var check = await entry.Session.CallAsync(
            HttpMethod.Get, "/player/validateskip", null, cancellationToken);
        // A refused or unreadable validation throws before the skip is sent, so no skip is ever
        // posted without allowance.
        if (!IsSkipAllowed(check))
        {
            _logger.LogInformation(
                "SoundMachine refused a skip for player {PlayerId}: {Status} {Code} {Json}",
                playerId, check.Status, check.ErrorCode, check.Json?.ToJsonString());
            throw new SoundMachineSkipNotAllowedException();
        }

        var result = await entry.Session.CallAsync(
            HttpMethod.Post, $"/player/skip/{Uri.EscapeDataString(current.Key)}", null, cancellationToken);
        _logger.LogInformation(
            "SoundMachine skip for player {PlayerId} ({Key}) answered {Status}: {Json}",
            playerId, current.Key, result.Status, result.Json?.ToJsonString());
        // A rejected skip is only logged; the caller is not told it failed.
        if (!result.IsOk)
            _logger.LogWarning(
                "SoundMachine rejected the skip of {Key} for player {PlayerId}: {Code} {Message}",
                current.Key, playerId, result.ErrorCode, result.ErrorMessage);
    }

    /// <summary>Whether the server allowed the skip asked about. The answer is a boolean - an
    /// answer that says nothing (an error, an empty answer) does not count as allowance.</summary>
    private static bool IsSkipAllowed(SmResult result)
        => result.IsOk && result.Json is JsonValue value && value.TryGetValue<bool>(out var allowed) && allowed;

    public async Task<bool> ToggleLikeAsync(Guid playerId, SoundMachineTrack track, CancellationToken cancellationToken)
    {
        var entry = RequireSongEntry(playerId, track);
        var status = await SongStatusCallAsync(entry, track, "like", cancellationToken);
        // Like toggles: status 1 means liked now; any other or missing status reads as not liked.
        return status == 1;
    }

    public async Task BlockAsync(Guid playerId, SoundMachineTrack track, CancellationToken cancellationToken)
    {
        var entry = RequireSongEntry(playerId, track);

        // 0 is a clean block; -1 is asked once more, anything else is only logged.
        var status = await SongStatusCallAsync(entry, track, "block", cancellationToken);
        if (status is null)
        {
            _logger.LogWarning(
                "SoundMachine block for song {SongId} answered without a status; not repeating it",
                track.SongId);
            return;
        }

        if (status == -1)
        {
            status = await SongStatusCallAsync(entry, track, "block", cancellationToken);
            if (status != 0)
                _logger.LogWarning(
                    "SoundMachine block for song {SongId} ended with status {Status}",
                    track.SongId, status);
        }
        else if (status != 0)
        {
            _logger.LogWarning(
                "SoundMachine block for song {SongId} answered unexpected status {Status}; not repeating it",
                track.SongId, status);
        }
    }

    private Entry RequireSongEntry(Guid playerId, SoundMachineTrack track)
    {
        // Messages have no song id, so they cannot be liked or blocked.
        if (track.IsMessage)
            throw new SoundMachineException(SoundMachineSessionState.Error, "Not available while a message is playing.");
        return GetRunningEntry(playerId)
            ?? throw new SoundMachineException(SoundMachineSessionState.Error, "SoundMachine session is not running");
    }

    /// <summary>POST /player/like/{songId} or /player/block/{songId} and the numeric `status`
    /// of the answer.</summary>
    private async Task<int?> SongStatusCallAsync(
        Entry entry, SoundMachineTrack track, string action, CancellationToken cancellationToken)
    {
        var result = await entry.Session.CallAsync(
            HttpMethod.Post, $"/player/{action}/{Uri.EscapeDataString(track.SongId)}",
            null, cancellationToken);
        var status = ParseStatus(result.Json);
        _logger.LogInformation(
            "SoundMachine {Action} for player {PlayerId}, song {SongId} answered {Status} {Error} {Json}",
            action, entry.PlayerId, track.SongId, result.Status, result.ErrorCode, result.Json?.ToJsonString());
        return status;
    }

    /// <summary>The `status` field as a number or a numeric string; anything else gives no status.</summary>
    private static int? ParseStatus(JsonNode? json)
    {
        if (json is not JsonObject obj || obj["status"] is not JsonValue value)
            return null;
        // Example: {"status": -1} and {"status": "-1"} both give -1; {"status": "x"} or a missing
        // field give null.
        if (value.TryGetValue<int>(out var number))
            return number;
        if (value.TryGetValue<string>(out var text)
            && int.TryParse(text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out number))
            return number;
        return null;
    }

    private SoundMachineException? TerminalOf(Entry entry)
    {
        lock (_lock) return entry.Terminal;
    }

    public bool TryTakeNext(Guid playerId, [NotNullWhen(true)] out SoundMachineTrack? track)
    {
        track = null;
        // An entry that is starting but not yet running hands out nothing.
        return GetRunningEntry(playerId)?.Source.TryTake(out track) == true;
    }

    public void ReportProgress(Guid playerId, SoundMachineTrack track, int percent)
    {
        SmPlayLog log;
        lock (_lock)
        {
            if (!_accountOf.TryGetValue(playerId, out var accountId))
                return;
            if (!_logs.TryGetValue(accountId, out var existing))
            {
                existing = new SmPlayLog(_sessions.Get(accountId), _logger);
                _logs[accountId] = existing;
            }
            log = existing;
        }

        // Called outside the lock; the log is per account and only the reference was taken under
        // it.
        log.ReportAsync(track.Key, percent);
    }

    public void Stop(Guid playerId) => StopCore(playerId, raiseIdle: true);

    public void Release(Guid playerId)
    {
        StopCore(playerId, raiseIdle: false);
        // Release also drops the remembered state, so a later query for this player returns no
        // state at all.
        _sessions.Release(playerId);
        lock (_lock)
        {
            _accountOf.Remove(playerId);
            _states.Remove(playerId);
        }
    }

    /// <summary>
    /// Works on a starting entry as well as a running one.
    /// </summary>
    public void ChangeSource(Guid playerId, SoundMachineSourceKind kind, string sourceId)
        => GetEntry(playerId)?.Source.SetSource(kind, sourceId);

    public void ReportWaitingForNetwork(Guid playerId, string? message)
    {
        if (GetRunningEntry(playerId) is { } entry)
            RaiseIfCurrent(entry, SoundMachineSessionState.WaitingForNetwork, message);
    }

    public void ReportPlaying(Guid playerId)
    {
        if (GetRunningEntry(playerId) is { } entry)
            RaiseIfCurrent(entry, SoundMachineSessionState.Playing, null);
    }

    public void CheckNow(Guid playerId)
        => GetEntry(playerId)?.Source.Wake();

    internal bool HasPrefetched(Guid playerId) => GetEntry(playerId)?.Source.HasPrefetched == true;

    internal bool IsWaitingToRetry(Guid playerId) => GetEntry(playerId)?.Source.IsWaitingToRetry == true;

    internal SoundMachineSessionState? StateOf(Guid playerId) => GetState(playerId);

    /// <summary>The watchdogs that are armed - one per SoundMachine account with a running player.</summary>
    internal int WatchdogCount
    {
        get { lock (_lock) return _watchdogs.Count; }
    }

    public void Dispose()
    {
        List<Entry> entries;
        List<ITimer> watchdogs;
        lock (_lock)
        {
            entries = [.. _entries.Values];
            _entries.Clear();
            watchdogs = [.. _watchdogs.Values];
            _watchdogs.Clear();
        }
        // Timers are disposed first so no tick starts against a source being stopped; both are
        // done outside the lock.
        foreach (var watchdog in watchdogs)
            watchdog.Dispose();
        foreach (var entry in entries)
            entry.Source.Stop();
    }

    private void StopCore(Guid playerId, bool raiseIdle)
    {
        Entry? entry;
        lock (_lock)
            _entries.Remove(playerId, out entry);
        // The account's watchdog is not stopped here; it ends itself once no player of the
        // account runs any more.
        entry?.Source.Stop();

        // A terminal state is kept rather than overwritten by Idle, so the reason a player ended
        // stays shown.
        if (raiseIdle && GetState(playerId) is { } current && !SoundMachineSessionStates.IsTerminal(current))
            Raise(playerId, SoundMachineSessionState.Idle, null);
    }

    /// <summary>Only a player that is still its entry's own is marked as running. A start that
    /// rewired its source while it prepared the first track, or whose session ended in the
    /// meantime, is marked superseded instead.</summary>
    private bool TryMarkPlaying(Entry entry)
    {
        // The account belongs to the entry, not to the map at the time of the call.
        Guid accountId;
        lock (_lock)
        {
            // A source stopped while the first track was prepared counts as ended even if the
            // entry is still registered.
            if (!IsCurrentLocked(entry) || entry.Source.IsStopped)
                return false;
            entry.IsRunning = true;
            accountId = entry.AccountId;

            // One watchdog per SoundMachine account, ticking once a minute.
            if (!_watchdogs.ContainsKey(accountId))
                _watchdogs[accountId] = _time.CreateTimer(_ => _ = WatchdogTickAsync(accountId), null,
                    WatchdogInterval, WatchdogInterval);
            // Playing already set by the source means no second event; the player still counts as
            // running.
            if (!SetStateLocked(entry.PlayerId, SoundMachineSessionState.Playing))
                return true;
        }
        SessionStateChanged?.Invoke(entry.PlayerId, SoundMachineSessionState.Playing, null);
        return true;
    }

    /// <summary>A start that could not begin must leave nothing behind: neither a half-prepared
    /// source that decodes into the void, nor a lamp it wrote from a background task that did not
    /// know the start had already ended.</summary>
    private bool EndFailedStart(Entry entry, SoundMachineException? error)
    {
        entry.Source.Stop();
        lock (_lock)
        {
            // When another start owns the player now, this one must not remove that entry or raise
            // over it.
            if (!IsCurrentLocked(entry))
                return false;
            _entries.Remove(entry.PlayerId);
        }

        if (error is not null)
            Raise(entry.PlayerId, error.State, error.Message);
        else if (GetState(entry.PlayerId) is not { } state || !SoundMachineSessionStates.IsTerminal(state))
            Raise(entry.PlayerId, SoundMachineSessionState.Idle, null);
        return true;
    }

    private Exception Superseded(Entry entry)
    {
        SoundMachineException? terminal;
        lock (_lock) terminal = entry.Terminal;
        // A start ended by a terminal error carries that error on; one ended by a stop becomes a
        // plain cancellation.
        return terminal is not null
            ? new SoundMachineException(terminal.State, terminal.Message, terminal)
            : new OperationCanceledException("SoundMachine start was stopped");
    }

    /// <summary>Fires once a minute while a player of the account runs and probes the session's
    /// connection. A failure that is not transient ends every running player of the account;
    /// any other failure is retried on the next tick.</summary>
    private async Task WatchdogTickAsync(Guid accountId)
    {
        List<Entry> running;
        lock (_lock)
        {
            // The list is taken under the lock; the probe runs outside it so a slow network call
            // never blocks other players.
            running = [.. _entries.Values.Where(e => e.AccountId == accountId && e.IsRunning)];
            if (running.Count == 0)
            {
                // Last running player of the account gone: the watchdog removes and disposes
                // itself.
                if (_watchdogs.Remove(accountId, out var timer))
                    timer.Dispose();
                return;
            }
        }

        try
        {
            // Liveness only: the probe never takes the stream over.
            await running[0].Session.EnsureStreamingAsync(takeStream: false, CancellationToken.None);
        }
        catch (SoundMachineException ex) when (!ex.IsTransient)
        {
            // Each player is ended separately so one throwing handler does not leave the others
            // running.
            foreach (var entry in running)
                try
                {
                    OnTerminal(entry, ex);
                }
                catch (Exception e)
                {
                    _logger.LogWarning(e, "SoundMachine watchdog could not stop player {PlayerId}", entry.PlayerId);
                }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "SoundMachine watchdog check failed for account {AccountId}; will retry", accountId);
        }
    }

    /// <summary>Ends a player whose session failed for good and announces its final state.</summary>
    private void OnTerminal(Entry entry, SoundMachineException ex)
    {
        bool changed;
        lock (_lock)
        {
            // Runs at most once per entry: removal from the map makes every later call return
            // here.
            if (!IsCurrentLocked(entry))
                return;
            _entries.Remove(entry.PlayerId);
            // Recorded under the lock so Superseded and TerminalOf see it together with the
            // removal.
            entry.Terminal = ex;
            changed = SetStateLocked(entry.PlayerId, ex.State);
        }

        _logger.LogWarning("SoundMachine player {PlayerId} stopped: {State} — {Message}", entry.PlayerId, ex.State, ex.Message);
        // The source is stopped after the lock is released and before the state is announced.
        entry.Source.Stop();
        if (changed)
            SessionStateChanged?.Invoke(entry.PlayerId, ex.State, ex.Message);
    }

    private SoundMachineException Fail(Guid playerId, SoundMachineSessionState state, string message, Exception? inner = null)
    {
        Raise(playerId, state, message);
        return new SoundMachineException(state, message, inner);
    }

    private void Raise(Guid playerId, SoundMachineSessionState state, string? message)
    {
        lock (_lock)
            if (!SetStateLocked(playerId, state))
                return; // same state again -> no event
        SessionStateChanged?.Invoke(playerId, state, message);
    }

    /// <summary>States can only be announced for the session that is still its player's: a start
    /// that another start or a stop took the player over from would otherwise put a lamp over a
    /// player that plays something entirely different - or nothing at all.</summary>
    private void RaiseIfCurrent(Entry entry, SoundMachineSessionState state, string? message)
    {
        lock (_lock)
            if (!IsCurrentLocked(entry) || !SetStateLocked(entry.PlayerId, state))
                return;
        SessionStateChanged?.Invoke(entry.PlayerId, state, message);
    }

    /// <summary>Records the state for the next announcement; returns whether it is new.
    /// Must always run under the lock (otherwise the status query reads half-written states).</summary>
    private bool SetStateLocked(Guid playerId, SoundMachineSessionState state)
    {
        if (_states.TryGetValue(playerId, out var current) && current == state)
            return false;
        _states[playerId] = state;
        return true;
    }

    private bool IsCurrentLocked(Entry entry)
        => _entries.TryGetValue(entry.PlayerId, out var current) && ReferenceEquals(current, entry);

    private Entry? GetEntry(Guid playerId)
    {
        lock (_lock) return _entries.GetValueOrDefault(playerId);
    }

    private Entry? GetRunningEntry(Guid playerId)
    {
        lock (_lock)
            return _entries.TryGetValue(playerId, out var e) && e.IsRunning ? e : null;
    }

    private SoundMachineSessionState? GetState(Guid playerId)
    {
        lock (_lock) return _states.TryGetValue(playerId, out var s) ? s : null;
    }

    private sealed class Entry(Guid playerId, Guid accountId, SmSession session)
    {
        public Guid PlayerId { get; } = playerId;
        public Guid AccountId { get; } = accountId;
        public SmSession Session { get; } = session;
        public SmTrackSource Source { get; set; } = null!;
        public bool IsRunning { get; set; }
        public SoundMachineException? Terminal { get; set; }
    }
}
