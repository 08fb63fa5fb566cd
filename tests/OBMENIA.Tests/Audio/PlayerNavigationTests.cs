/*
 * Drives a player through loading, track changes and end-of-track behaviour on a real audio rig,
 * using short WAV tracks built from the given lengths in seconds. Each test starts its own
 * AudioRig, adds one zone, builds a playlist, attaches a player and then gives commands through
 * rig.Players. It checks the playlist's current index, the player's track path and state, and the
 * source handles the player holds. Tracks of 0.4 s end within a wait, so end-of-track behaviour
 * happens without a command. Tracks of 30 s keep the player on one track while commands and
 * asserts run. The rig is disposed at the end of each test, so no player or playlist carries over
 * to the next.
 */
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Events;

namespace OBMENIA.Tests.Audio;

/// <summary>PlayerManager's loading and navigation on the stand-in engine, with real WAV tracks.</summary>
[Collection(nameof(AudioRig))]
public sealed class PlayerNavigationTests
{
    [Fact]
    public async Task PlaylistPlaysThroughItsTracks_AdvancingAtTrackEnd()
    {
        await using var rig = await AudioRig.StartAsync();
        var zone = await rig.AddZoneAsync();
        // The two 0.4 s tracks end on their own, so the player has to advance twice without a
        // command. The 30 s third track then holds it in place while the asserts run.
        var playlist = rig.Playlist(0.4, 0.4, 30);
        var player = await rig.AddPlayerAsync(zone, playlist);

        await rig.Players.PlayAsync(player.Id);

        // The third track's path can only appear after both earlier track ends have each moved the
        // player one step.
        await AudioRig.WaitUntilAsync(() => player.CurrentTrackPath == playlist.Tracks[2].Path, what: "the third track");
        // The playlist's own index must agree with the path: 2 is the third track.
        Assert.Equal(2, rig.IndexOf(playlist));
        Assert.Equal(PlaybackState.Playing, player.State);
        // The router is asked separately, because a Playing state alone does not show that the
        // player's audio reaches an output.
        Assert.True(rig.Router.IsPlayerAudible(player.Id));
    }

    [Fact]
    public async Task NextPreviousAndGoto_MoveThePlayingPlayer()
    {
        await using var rig = await AudioRig.StartAsync();
        var zone = await rig.AddZoneAsync();
        // Every track lasts 30 s, so no track ends during the test and each change of index comes
        // only from the commands below.
        var playlist = rig.Playlist(30, 30, 30);
        var player = await rig.AddPlayerAsync(zone, playlist);
        await rig.Players.PlayAsync(player.Id);

        await rig.Players.NextTrackAsync(player.Id);
        // Each step is copied into a tuple right away, because the later commands change the same
        // player object.
        var afterNext = (rig.IndexOf(playlist), player.CurrentTrackPath, player.State);
        await rig.Players.PreviousTrackAsync(player.Id);
        var afterPrevious = (rig.IndexOf(playlist), player.CurrentTrackPath, player.State);
        await rig.Players.GotoTrackAsync(player.Id, 2);
        var afterGoto = (rig.IndexOf(playlist), player.CurrentTrackPath, player.State);
        // With startPlayback false the player moves to index 1 but stays Stopped.
        await rig.Players.GotoTrackAsync(player.Id, 1, startPlayback: false);

        Assert.Equal((1, playlist.Tracks[1].Path, PlaybackState.Playing), afterNext);
        Assert.Equal((0, playlist.Tracks[0].Path, PlaybackState.Playing), afterPrevious);
        Assert.Equal((2, playlist.Tracks[2].Path, PlaybackState.Playing), afterGoto);
        Assert.Equal((1, playlist.Tracks[1].Path, PlaybackState.Stopped), (rig.IndexOf(playlist), player.CurrentTrackPath, player.State));
        // Stopped after the goto, the player holds no source handles, so the loaded source is
        // released rather than kept paused.
        Assert.Empty(rig.Players.GetPlayerSourceHandles(player.Id));
    }

    [Fact]
    public async Task StopAfterCurrent_StopsAtTrackEnd_AndPlayContinuesWithTheNextTrack()
    {
        await using var rig = await AudioRig.StartAsync();
        var zone = await rig.AddZoneAsync();
        // The first track lasts 0.4 s and ends quickly, and the mode set next decides what happens
        // at that end.
        var playlist = rig.Playlist(0.4, 30);
        playlist.Mode = PlaybackMode.StopAfterCurrent;
        var player = await rig.AddPlayerAsync(zone, playlist);

        await rig.Players.PlayAsync(player.Id);
        // The wait ends at Stopped, which this mode reaches when the first track ends instead of
        // advancing.
        await AudioRig.WaitUntilAsync(() => player.State == PlaybackState.Stopped, what: "the stop after the track");
        // The stop reason is read before the next PlayAsync call.
        var reason = player.LastStopReason;
        await rig.Players.PlayAsync(player.Id);

        Assert.Equal(StopReason.StoppedAfterTrack, reason);
        Assert.Equal(PlaybackState.Playing, player.State);
        // Playing again starts track 1, not track 0, so the stop left the index past the finished
        // track.
        Assert.Equal(playlist.Tracks[1].Path, player.CurrentTrackPath);
    }

    [Fact]
    public async Task RepeatOne_ReplaysTheTrackAtItsEnd()
    {
        await using var rig = await AudioRig.StartAsync();
        var zone = await rig.AddZoneAsync();
        // The 0.4 s first track ends quickly, and RepeatOne has to keep the player on it.
        var playlist = rig.Playlist(0.4, 30);
        playlist.Mode = PlaybackMode.RepeatOne;
        var player = await rig.AddPlayerAsync(zone, playlist);

        await rig.Players.PlayAsync(player.Id);
        // Single also asserts that exactly one source is loaded while the track plays.
        var first = rig.Players.GetPlayerSourceHandles(player.Id).Single();
        // The list pattern matches exactly one handle. A handle that differs from the first one
        // means the track was loaded again rather than just kept.
        await AudioRig.WaitUntilAsync(() => rig.Players.GetPlayerSourceHandles(player.Id) is [var h] && h != first,
            what: "the track to be loaded again");

        // The index is still 0 after the reload, so the repeat did not advance the playlist.
        Assert.Equal(0, rig.IndexOf(playlist));
        Assert.Equal(playlist.Tracks[0].Path, player.CurrentTrackPath);
        Assert.Equal(PlaybackState.Playing, player.State);
    }

    [Fact]
    public async Task Crossfade_StartsTheNextTrackBeforeTheCurrentOneEnds()
    {
        await using var rig = await AudioRig.StartAsync();
        var zone = await rig.AddZoneAsync();
        var playlist = rig.Playlist(2.5, 30);
        // A 1f crossfade against a 2.5 s first track. The asserted window of 1.0 to 2.4 s puts the
        // start of the second source before the first track ends.
        var player = await rig.AddPlayerAsync(zone, playlist, crossfade: 1f);
        // The clock starts before PlayAsync, so fadingAt also counts the time spent loading the
        // first track.
        var started = DateTime.UtcNow;

        await rig.Players.PlayAsync(player.Id);
        // Two handles at once means the next track is loaded while the current one still plays,
        // which is the overlap of the fade.
        await AudioRig.WaitUntilAsync(() => rig.Players.GetPlayerSourceHandles(player.Id).Count == 2, what: "the crossfade");
        var fadingAt = DateTime.UtcNow - started;
        // The fade is over once the index has moved to 1 and only the new track's handle is left.
        await AudioRig.WaitUntilAsync(() => rig.IndexOf(playlist) == 1 && rig.Players.GetPlayerSourceHandles(player.Id).Count == 1,
            what: "the crossfade to finish");

        // The lower bound of 1.0 s rules out a fade that starts at once. The upper bound of 2.4 s
        // rules out one that waits for the track end at 2.5 s.
        Assert.InRange(fadingAt.TotalSeconds, 1.0, 2.4);
        Assert.Equal(playlist.Tracks[1].Path, player.CurrentTrackPath);
        Assert.Equal(PlaybackState.Playing, player.State);
    }

    [Fact]
    public async Task MissingFile_IsSkippedWithThePlayersAlert()
    {
        await using var rig = await AudioRig.StartAsync();
        var zone = await rig.AddZoneAsync();
        var playlist = rig.Playlist(0.4, 0.4, 30);
        // Appending ".missing" points track 1 at a file that does not exist. The short first track
        // reaches it almost at once.
        playlist.Tracks[1].Path += ".missing";
        var player = await rig.AddPlayerAsync(zone, playlist);

        await rig.Players.PlayAsync(player.Id);
        // The player has to end up on track 2 and keep playing, so the failed load is skipped
        // rather than stopping playback.
        await AudioRig.WaitUntilAsync(() => rig.IndexOf(playlist) == 2 && player.CurrentTrackPath == playlist.Tracks[2].Path,
            what: "the skip past the missing track");

        // Only this player's alerts are kept, in the order they were published.
        var alerts = rig.Publisher.Events.OfType<PlayerAlertEvent>().Where(e => e.PlayerId == player.Id).Select(e => e.Kind).ToList();
        // Exactly one failing alert followed by one recovered alert: the failed load of track 1,
        // then the good load of track 2.
        Assert.Equal([PlayerAlertKind.DownloadsFailing, PlayerAlertKind.DownloadsRecovered], alerts);
        Assert.Equal(PlaybackState.Playing, player.State);
    }

    [Fact]
    public async Task Play_IsRefusedWhileThePlaybackLicenceSaysNo()
    {
        await using var rig = await AudioRig.StartAsync();
        var zone = await rig.AddZoneAsync();
        var player = await rig.AddPlayerAsync(zone, rig.Playlist(30));
        var licensed = false;
        // The check is a delegate over the local variable, so setting licensed to true later takes
        // effect without registering the check again.
        rig.Players.SetPlaybackLicenseCheck(() => licensed);

        // The refusal comes as an InvalidOperationException, and its message is asserted below.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => rig.Players.PlayAsync(player.Id));
        var stateWhenRefused = player.State;
        licensed = true;
        await rig.Players.PlayAsync(player.Id);

        Assert.Equal("Playback requires a valid license", refused.Message);
        // The state is read before the second PlayAsync, to show that a refused play leaves the
        // player Stopped.
        Assert.Equal(PlaybackState.Stopped, stateWhenRefused);
        Assert.Equal(PlaybackState.Playing, player.State);
    }
}
