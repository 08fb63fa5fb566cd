using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using System.Diagnostics.CodeAnalysis;

namespace OBMENIA.Core.Abstractions;

/// <summary>
/// Sound Machine playback — the queue and the transport.
///
/// One contract with one implementation. Everything that plays Sound Machine —
/// playback, a running player, an AirPlay player, a route playing straight to a
/// zone, the panel's card, the Player Panel log, the executor every player
/// routes through and the tray — calls here and nowhere else. A second
/// implementation, or a Core type leaking into the signatures, reintroduces the
/// code paths the queue-and-transport duplication grew out of.
/// </summary>
public interface ISoundMachinePlayback
{
    // Core carries no player name — the convention lives with the name's one
    // writer, the host's session (OnSessionStateChanged). The payload names the player,
    // because the subscriber's snapshot is taken on the engine's playback thread — too
    // late to discover which player the session belongs to.
    /// <summary>
    /// Fires on every session state change, with the name a player is known by in
    /// the log and the transition's human status — looked up while the seat is
    /// still incoming: Starting precedes the seat (registry fallback), Blocked
    /// does not (retired outgoing name). The host subscribes to log it — Core
    /// does not.
    /// </summary>
    event Action<Guid, SoundMachineSessionState, string>? SessionStateChanged;

    /// <summary>
    /// Start-time intake for THIS player: drain newly added playlists from the
    /// queue's intake, sync names, derive the composition, build the queue —
    /// which constructs the session's first engine on its buildup — and build
    /// the first track via the queue's order-owning enqueue. The returned track
    /// is credited (credit CAS 0→1) and peeked; the caller arms it as the
    /// first candidate — one authority: a peek is never re-derived.
    /// </summary>
    Task<SoundMachineTrack> StartAsync(Player player, CancellationToken cancellationToken);

    /// <summary>
    /// Sound Machine start and restart WITHOUT a visible takeover: every seat the resolution
    /// loads is hidden for the build and released hidden. No seat exists afterwards — a seat is
    /// published only by an audible take (Playing or Incoming), and this outcome is neither —
    /// which is what keeps the session idle from allocating a pause file. A caller that then
    /// opens a takeover publishes through the authority restore.
    /// </summary>
    Task<SoundMachineTrack> StartWithoutTakeoverAsync(Player player, CancellationToken cancellationToken);

    /// <summary>
    /// Restart (natural end) step: commit the candidate — flush the outgoing
    /// track's play count, increment this player's PlayCounts for the incoming
    /// track (≥ 2 only, via the client library's own persistence route), ensure
    /// PlayDate, and stamp LastPlayDate through the client library's own
    /// persistence route — and apply this player's transition decision — the
    /// genre what-if ALWAYS full (one identity, finish the old track); otherwise
    /// the track-change counter incremented (only while both playing) and
    /// compared with EffectiveShuffleChangeVolume: at threshold, fresh pick +
    /// crossfade (the manual path on the same clock), below it with the shuffle
    /// flag preserved, the wrap fresh pick + reset + crossfade onto the top,
    /// else the same transition without shuffle. Then peek ahead and credit
    /// the next candidate. Panel-watermark rule applies.
    /// </summary>
    Task<SoundMachineTrack> NextAsync(Guid playerId, CancellationToken cancellationToken);

    /// <summary>
    /// Manual skip: the flow above, but with NO threshold check and no
    /// counter increment — the skip always transitions, and the threshold is
    /// untouched by it.
    /// </summary>
    Task SkipAsync(Guid playerId, SoundMachineTrack current, CancellationToken cancellationToken);

    /// <summary>
    /// Like-toggle: delegate the shared flip to the client library's own write on
    /// the session's database path, then edit the player's playlist strategy —
    /// positional NextIndex when liked (a pause-locked player is flipped and
    /// queue-credited, playback waits), shuffle off → back to random on unlike.
    /// Returns the new like state; the caller's transport fold is the single
    /// event funnel.
    /// </summary>
    Task<bool> ToggleLikeAsync(Guid playerId, SoundMachineTrack track, CancellationToken cancellationToken);

    /// <summary>
    /// Block one playlist source's current track. The shared serialized transaction
    /// writes play-count 0, Rating 0 and FileDates.Exists 0 and recovers interrupted
    /// Exists=2 rows at session boundaries only. The caller rejects the source's
    /// candidate, starts the source's next one, and trims the source if it can no
    /// longer afford another turn-fresh track.
    /// </summary>
    Task BlockAsync(Guid playerId, SoundMachineTrack track, CancellationToken cancellationToken);

    /// <summary>
    /// Non-blocking drain of the player's queue — the executor's dequeue.
    /// false = empty (first run without a peek, or a stop reset).
    /// </summary>
    bool TryTakeNext(Guid playerId, [NotNullWhen(true)] out SoundMachineTrack track);

    /// <summary>
    /// Audition progress checkpoint — the drag feedback the old audition bar
    /// carried, now reporting the PEEKED candidate.
    /// </summary>
    void ReportProgress(Guid playerId, SoundMachineTrack track, int percent);

    /// <summary>
    /// Transport → Stop: clears the queue, drop the peek, equality back to
    /// never-played. The next start rebuilds from the compile.
    /// </summary>
    void Stop(Guid playerId);

    /// <summary>
    /// The player's transition counter: called when the player LEAVES end-to-back —
    /// stop, or a switch to positional or random source selection — so a returning
    /// player starts its count over. Stop is the time to do it, since a stopped player
    /// cannot change track.
    /// </summary>
    void Release(Guid playerId);

    /// <summary>
    /// Source selection changed on a live Sound Machine player — its playlist set
    /// edited, or switched to another set. The queue re-derives from the new
    /// selection; the peeked candidate, being the track actually playing, is
    /// kept, and the track lists restart from current equality.
    /// </summary>
    void ChangeSource(Guid playerId, SoundMachineSourceKind kind, string sourceId);

    /// <summary>
    /// The Sound Machine paused its rebuild for the license gate and is waiting for the
    /// internet or the license. Says so on the player's rebuild lifetime — app log, that
    /// player's log, panel line — in a voice the operator can find and read, instead of
    /// leaking the watcher's low-level wording. Each player's retry loop reports its own.
    /// </summary>
    void ReportWaitingForNetwork(Guid playerId, string message);

    /// <summary>
    /// The gate opened and the rebuild is under way again: the colour goes back to green,
    /// so the build that cooks the next track reads as the one that did — not the one that
    /// died at the gate.
    /// </summary>
    void ReportPlaying(Guid playerId);

    /// <summary>
    /// A gate just opened: run the player's transition check now, instead of sleeping out
    /// its remaining hold or idle wait — so the un-Paused tick serves on the instant and a
    /// player whose hold ends during the outage switches when the outage ends, not later.
    /// Afterwards it waits full length again.
    /// </summary>
    void CheckNow(Guid playerId);
}
