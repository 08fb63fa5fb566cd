using Microsoft.Extensions.Logging.Abstractions;
using OBMENIA.Audio.Managers;
using OBMENIA.Audio.Services;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Core.Utils;

namespace OBMENIA.Tests.Audio;

[Collection(nameof(AudioRig))]
public sealed class AudioEngineTests
{
    [Fact]
    public async Task InitializeAsync_EnumeratesTheStandInDevices()
    {
        await using var rig = await AudioRig.StartAsync();

        var outputs = await rig.Engine.GetDevicesAsync();
        var inputs = await rig.Engine.GetInputDevicesAsync();

        Assert.Contains(outputs, d => d.Name == AudioRig.Speakers && d.DeviceType == DeviceType.Wasapi && d.ChannelCount == 2);
        Assert.Contains(inputs, d => d.IsLoopback);
    }

    /// <summary>
    /// A zone that is assigned to a device gets a non-zero mixer handle and starts that device's
    /// output.
    /// </summary>
    [Fact]
    public async Task ZoneOnTheWasapiOutput_GetsAMixerAndTheDeviceRuns()
    {
        await using var rig = await AudioRig.StartAsync();

        var zone = await rig.AddZoneAsync();

        Assert.True(zone.IsAssigned);
        Assert.NotEqual(0, rig.Router.GetZoneMixerHandle(zone.Id));
        Assert.True(rig.Router.IsDeviceOutputRunning(zone.DeviceId));
    }

    [Fact]
    public async Task ZoneVolumeMuteAndEqualizer_ChangeTheZoneLevel()
    {
        await using var rig = await AudioRig.StartAsync();
        var zone = await rig.AddZoneAsync();
        var player = await rig.AddPlayerAsync(zone, rig.Playlist(30));
        await rig.Players.PlayAsync(player.Id);
        // Waits 300 ms after the last change so the zone's level meter has had time to pick it up.
        async Task<float> PeakAsync() { await Task.Delay(300); return (await rig.Zones.GetLevelsAsync(zone.Id)).Peak; }

        var full = await PeakAsync();
        await rig.Zones.SetVolumeAsync(zone.Id, new Level(0.5f));
        var lowered = await PeakAsync();
        await rig.Zones.SetMuteAsync(zone.Id, true);
        var muted = await PeakAsync();
        await rig.Zones.SetMuteAsync(zone.Id, false);
        // Volume goes back to unity and mute is turned off first, so the equalizer reading shows
        // only the EQ cut.
        await rig.Zones.SetVolumeAsync(zone.Id, Level.Unity);
        var bands = new float[10];
        bands[4] = -12f; // 500 Hz, over the 440 Hz tone
        await rig.Zones.SetEqualizerAsync(zone.Id, new EqualizerSettings(bands));
        var equalized = await PeakAsync();

        // Full level is near the WAV's 0.5 amplitude. The lowered level must be within ±20% of
        // full times the linear gain that VolumeHelper gives for 0.5 at the configured scale.
        Assert.InRange(full, 0.4f, 0.6f);
        var gain = VolumeHelper.ToLinear(0.5f, rig.Settings.VolumeScale);
        Assert.InRange(lowered, full * gain * 0.8f, full * gain * 1.2f);
        Assert.Equal(0f, muted);
        // A -12 dB cut is about a factor of 0.25, so with full near 0.5 the equalized peak should
        // land near 0.125, inside 0.05 to half of full.
        Assert.InRange(equalized, 0.05f, full * 0.5f);
    }

    [Fact]
    public async Task ClearedPlayerRoutes_SilenceThePlayerInTheZone()
    {
        await using var rig = await AudioRig.StartAsync();
        var zone = await rig.AddZoneAsync();
        var player = await rig.AddPlayerAsync(zone, rig.Playlist(30));
        await rig.Players.PlayAsync(player.Id);
        async Task<float> PeakAsync() { await Task.Delay(300); return (await rig.Zones.GetLevelsAsync(zone.Id)).Peak; }

        var routed = await PeakAsync();
        // After the player's routes are cleared, the zone must measure silence even though the
        // player is still playing.
        await rig.Router.ClearPlayerRoutesAsync(player.Id);

        Assert.InRange(routed, 0.4f, 0.6f);
        Assert.Equal(0f, await PeakAsync());
    }

    [Fact]
    public async Task LevelMetering_YieldsFramesWithThePlayingSource()
    {
        await using var rig = await AudioRig.StartAsync();
        var zone = await rig.AddZoneAsync();
        var player = await rig.AddPlayerAsync(zone, rig.Playlist(30));
        await rig.Players.PlayAsync(player.Id);
        using var metering = new LevelMeteringService(rig.Players, rig.Router, NullLogger<LevelMeteringService>.Instance);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        var frames = 0;
        // Reads frames until one carries the player's peak, the zone's peak hold (both above 0.3)
        // and the player's position. If the 10 s token fires first, the assert below fails.
        await foreach (var frame in metering.SubscribeAsync(cts.Token))
        {
            frames++;
            if (frame.Levels.TryGetValue(player.Id.ToString(), out var playerLevel) && playerLevel.Peak > 0.3f
                && frame.ZoneLevels.TryGetValue(zone.Id.ToString(), out var zoneLevel) && zoneLevel.PeakHold > 0.3f
                && frame.Positions.ContainsKey(player.Id.ToString()))
                break;
        }

        Assert.False(cts.IsCancellationRequested, "no frame carried the playing source's levels");
        // The matching frame must arrive within 50 frames.
        Assert.InRange(frames, 1, 50);
    }

    [Fact]
    public async Task DuckingCoordinator_LowersAndRestoresThePlayersGain()
    {
        await using var rig = await AudioRig.StartAsync();
        var zone = await rig.AddZoneAsync();
        var player = await rig.AddPlayerAsync(zone, rig.Playlist(30));
        await rig.Players.PlayAsync(player.Id);
        async Task<float> PeakAsync() { await Task.Delay(300); return (await rig.Zones.GetLevelsAsync(zone.Id)).Peak; }
        var key = new DuckerKey(DuckerKind.Jingle, Guid.NewGuid());

        var before = await PeakAsync();
        // Ducking this player-in-zone pair to 0.2 should bring the peak to 15–25% of the level
        // before. Releasing the key should bring it back within 5%.
        rig.Ducking.RegisterSplitterDucker(key, [(player.Id, zone.Id)], 0.2f, 0);
        var ducked = await PeakAsync();
        rig.Ducking.ReleaseSplitterDucker(key);
        var restored = await PeakAsync();

        Assert.InRange(ducked, before * 0.15f, before * 0.25f);
        Assert.InRange(restored, before * 0.95f, before * 1.05f);
    }
}
