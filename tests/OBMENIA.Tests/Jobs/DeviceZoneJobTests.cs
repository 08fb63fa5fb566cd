/*
 * Integration tests of devices, zones, routing, DSP, stream zones and live events, run on one
 * ApiApp host shared by the collection. Route handlers are called through Routes with an
 * AuthContext filled in by a caller delegate, which defaults to Admin. MCP tools go through
 * McpTests.McpPipe, and managers come straight from the service provider. Because the host is
 * shared, each test creates its own zones, players and playlists and removes them in a finally
 * block. It also puts back any settings, limits or licence checks it replaced. CallAsync fills
 * route patterns and returns the status and raw body. SseClient runs an SSE handler over a pipe
 * and reads its event and data lines.
 */
using System.IO.Pipelines;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using OBMENIA.Api.Auth;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using OBMENIA.Core.Events;
using OBMENIA.Licensing;
using OBMENIA.Licensing.Services;
using OBMENIA.Tests.Api;
using OBMENIA.Tests.Audio;

namespace OBMENIA.Tests.Jobs;

/// <summary>
/// Devices, zones, matrix routing, DSP, streaming zones and live events, behind the licence check: the
/// route handlers as Program maps them (called past the licence middleware, with the caller signed in
/// as AuthMiddleware would), the MCP tools, and the managers on the ManagedBass stand-in.
/// </summary>
[Collection(nameof(ApiApp))]
public sealed class DeviceZoneJobTests(ApiApp app)
{
    /// <summary>
    /// Resolves from the shared app's root provider, so the managers and settings returned here are
    /// the same instances the route handlers use.
    /// </summary>
    private T Get<T>() where T : notnull => app.Services.GetRequiredService<T>();

    [Fact]
    public async Task Output_and_input_devices_are_listed_and_refreshed()
    {
        var zones = Get<IZoneManager>();
        // A zone is put on Speakers before the refresh, so the test can check that refreshing
        // keeps the device id and the zone's assignment.
        var zone = await zones.CreateAsync(new ZoneDefinition(Guid.NewGuid(), "Kept", AudioRig.Speakers, 0, true));
        var devices = await CallAsync("GET", "/api/devices");
        var inputs = await CallAsync("GET", "/api/input-devices");
        var refresh = await CallAsync("POST", "/api/devices/refresh");
        var after = await CallAsync("GET", "/api/devices");
        var kept = (await zones.GetByIdAsync(zone.Id))!;
        await zones.DeleteAsync(zone.Id);

        // Picks the single active device named Speakers from a device list reply and returns its
        // id as a string.
        string? SpeakersId(Reply r) => r.Json.EnumerateArray()
            .Single(d => d.GetProperty("name").GetString() == AudioRig.Speakers && d.GetProperty("isActive").GetBoolean())
            .GetProperty("id").GetString();
        // The input list has to include at least one loopback entry.
        Assert.Contains(inputs.Json.EnumerateArray(), d => d.GetProperty("isLoopback").GetBoolean());
        Assert.Equal(200, refresh.Status);
        // The Speakers id is the same before and after the refresh, and the zone still points at
        // it below.
        Assert.Equal(SpeakersId(devices), SpeakersId(after));
        Assert.True(kept.IsAssigned);
        Assert.Equal(SpeakersId(after), kept.DeviceId.ToString());
    }

    [Fact]
    public async Task Device_routes_answer_unknown_ids_with_404_and_refuse_non_admins()
    {
        // PathOf puts a random guid into the constrained pattern, so the handler runs and finds no
        // such device.
        Assert.Equal(404, (await CallAsync("GET", "/api/devices/{id:guid}", route: ("id", Guid.NewGuid()))).Status);
        Assert.Equal(404, (await CallAsync("PUT", "/api/input-devices/{id:guid}/favorite", new { isFavorite = true }, ("id", Guid.NewGuid()))).Status);
        // An Operator is authenticated but not an admin, which gives 403. An anonymous caller
        // gives 401.
        Assert.Equal(403, (await CallAsync("GET", "/api/devices", caller: As(UserRole.Operator))).Status);
        Assert.Equal(401, (await CallAsync("POST", "/api/devices/refresh", caller: Anonymous)).Status);
    }

    [Fact]
    public async Task A_zone_is_created_on_an_output_device_renamed_and_deleted()
    {
        // The zone is created by deviceId, the engine's id for Speakers, rather than by device
        // key.
        var created = await CallAsync("POST", "/api/zones", new { deviceId = await SpeakersIdAsync(), channelIndex = 0, isStereo = true, name = "Job zone" });
        var id = created.Json.GetProperty("id").GetGuid();
        // The name is sent with spaces around it and read back as "Lobby", so the handler trims
        // it.
        var renamed = await CallAsync("PUT", "/api/zones/{id:guid}/name", new { name = " Lobby " }, ("id", id));
        var read = await CallAsync("GET", "/api/zones/{id:guid}", route: ("id", id));
        var deleted = await CallAsync("DELETE", "/api/zones/{id:guid}", route: ("id", id));

        Assert.Equal(201, created.Status);
        Assert.True(created.Json.GetProperty("isAssigned").GetBoolean());
        Assert.Equal(204, renamed.Status);
        Assert.Equal("Lobby", read.Json.GetProperty("name").GetString());
        Assert.Equal(204, deleted.Status);
        // After the delete, the route answers 404 and the manager's definitions no longer hold the
        // zone.
        Assert.Equal(404, (await CallAsync("GET", "/api/zones/{id:guid}", route: ("id", id))).Status);
        Assert.DoesNotContain(await Get<IZoneManager>().GetDefinitionsAsync(), d => d.Id == id);
    }

    [Fact]
    public async Task Zone_rules_refuse_unknown_devices_bad_channels_blank_names_overlaps_and_the_zone_limit()
    {
        var zones = Get<IZoneManager>();
        var settings = Get<AppSettings>();
        // A mono zone on channel 0 serves as the existing zone for the overlap check and the
        // blank-name rename.
        var zone = await zones.CreateAsync(new ZoneDefinition(Guid.NewGuid(), "Left", AudioRig.Speakers, 0, false));
        try
        {
            // A random deviceId matches no device, which gives 400 with the title "Device
            // required".
            var unknownDevice = await CallAsync("POST", "/api/zones", new { deviceId = Guid.NewGuid(), channelIndex = 0 });
            // A stereo zone has to start on an even channel, so channel 1 is refused.
            var oddStereo = await CallAsync("POST", "/api/zones", new { deviceKey = AudioRig.Speakers, channelIndex = 1, isStereo = true });
            // Channel 2 is refused as out of range for the Speakers device.
            var outOfRange = await CallAsync("POST", "/api/zones", new { deviceKey = AudioRig.Speakers, channelIndex = 2 });
            var blankName = await CallAsync("PUT", "/api/zones/{id:guid}/name", new { name = "  " }, ("id", zone.Id));
            var unknownZone = await CallAsync("PUT", "/api/zones/{id:guid}/name", new { name = "x" }, ("id", Guid.NewGuid()));
            // The overlap is refused only while StrictZoneChannels is on, so the flag is turned
            // off again right after the call.
            settings.StrictZoneChannels = true;
            var overlap = await CallAsync("POST", "/api/zones", new { deviceKey = AudioRig.Speakers, channelIndex = 0, name = "Left again" });
            settings.StrictZoneChannels = false;
            // The zone limit is set to the current count, so one more zone goes over it.
            var count = (await zones.GetDefinitionsAsync()).Count;
            zones.SetZoneLimit(() => count);
            var overLimit = await CallAsync("POST", "/api/zones", new { deviceKey = AudioRig.Speakers, channelIndex = 1 });

            Assert.Equal((400, "Device required"), (unknownDevice.Status, unknownDevice.Json.GetProperty("title").GetString()));
            Assert.Contains("even channel", oddStereo.Json.GetProperty("detail").GetString());
            Assert.Contains("out of range", outOfRange.Json.GetProperty("detail").GetString());
            Assert.Equal(400, blankName.Status);
            Assert.Equal(404, unknownZone.Status);
            Assert.Contains("overlap with existing zone 'Left'", overlap.Json.GetProperty("detail").GetString());
            Assert.StartsWith($"This license is limited to {count} zone", overLimit.Json.GetProperty("detail").GetString());
            // The refused zone was not stored: the count is the same as before the call.
            Assert.Equal(count, (await zones.GetDefinitionsAsync()).Count);
        }
        finally
        {
            // The flag and the licence-based zone limit are restored here as well, since the app
            // is shared with later tests.
            settings.StrictZoneChannels = false;
            var licenses = Get<LicenseManager>();
            zones.SetZoneLimit(() => LicenseLimits.MaxZones(licenses));
            await zones.DeleteAsync(zone.Id);
        }
    }

    [Fact]
    public async Task Zone_volume_mute_equalizer_and_compressor_are_set_over_the_api_and_mcp()
    {
        var zones = Get<IZoneManager>();
        var zone = await zones.CreateAsync(new ZoneDefinition(Guid.NewGuid(), "Dsp", AudioRig.Speakers, 0, true));
        await using var mcp = await McpTests.McpPipe.StartAsync(app.Services, "Admin");
        try
        {
            // The tuple is typed (string, object) so that it matches CallAsync's route parameter.
            // The guid is boxed.
            var route = ("id", (object)zone.Id);
            // Ten bands with only band 4 at -12 dB make one value easy to check after the round
            // trip.
            var bands = new float[10];
            bands[4] = -12f;
            // Each PUT answers 200. The GET below then shows all four settings on the zone.
            Assert.Equal(200, (await CallAsync("PUT", "/api/zones/{id:guid}/volume", new { volumeDb = -6.0 }, route)).Status);
            Assert.Equal(200, (await CallAsync("PUT", "/api/zones/{id:guid}/mute", new { isMuted = true }, route)).Status);
            Assert.Equal(200, (await CallAsync("PUT", "/api/zones/{id:guid}/equalizer", new { bands, enabled = true }, route)).Status);
            Assert.Equal(200, (await CallAsync("PUT", "/api/zones/{id:guid}/compressor", new { threshold = -18, ratio = 3, attackMs = 5, releaseMs = 80, makeupGain = 2, enabled = true }, route)).Status);
            var viaApi = (await CallAsync("GET", "/api/zones/{id:guid}", route: route)).Json;

            // Over MCP the volume goes to -12 dB and the zone is unmuted with the word "unmute".
            await mcp.CallToolAsync("set_zone_volume", new { zoneId = zone.Id.ToString(), volumeDb = -12.0, mute = "unmute" });
            // Bands are given as a comma list of 10 values. The reply labels the tenth band 16k,
            // with +10.0 dB.
            var eq = await mcp.CallToolAsync("set_equalizer", new { zoneId = zone.Id.ToString(), bands = "1,2,3,4,5,6,7,8,9,10" });
            // The "off" preset disables the compressor that the API had enabled.
            await mcp.CallToolAsync("set_compressor", new { zoneId = zone.Id.ToString(), preset = "off" });
            // The zone is read through the manager to show that the MCP changes reached the same
            // zone state the API uses.
            var viaMcp = (await zones.GetByIdAsync(zone.Id))!;

            Assert.Equal(-6.0, viaApi.GetProperty("volumeDb").GetDouble(), 1);
            Assert.True(viaApi.GetProperty("isMuted").GetBoolean());
            Assert.Equal(-12f, viaApi.GetProperty("equalizer").GetProperty("bands")[4].GetSingle());
            Assert.Equal(3f, viaApi.GetProperty("compressor").GetProperty("ratio").GetSingle());
            Assert.True(viaApi.GetProperty("compressor").GetProperty("enabled").GetBoolean());
            Assert.False(viaMcp.IsMuted);
            Assert.Contains("16k=+10.0dB", eq);
            Assert.Equal(10f, viaMcp.Equalizer.Bands[9]);
            Assert.False(viaMcp.Compressor.Enabled);
            // A later GET over the API shows the -12 dB set over MCP.
            Assert.Equal(-12.0, (await CallAsync("GET", "/api/zones/{id:guid}", route: route)).Json.GetProperty("volumeDb").GetDouble(), 1);
        }
        finally
        {
            await zones.DeleteAsync(zone.Id);
        }
    }

    [Fact]
    public async Task Volume_and_dsp_requests_out_of_range_or_for_unknown_zones_are_refused()
    {
        var unknown = ("id", (object)Guid.NewGuid());
        await using var mcp = await McpTests.McpPipe.StartAsync(app.Services, "Admin");
        var zone = Guid.NewGuid(); // the arguments are refused before the zone is looked up

        // A volume of 1.5 is out of range and gives 400 even for an unknown zone.
        Assert.Equal(400, (await CallAsync("PUT", "/api/zones/{id:guid}/volume", new { volume = 1.5f }, unknown)).Status);
        // Sending both volume and volumeDb is refused as ambiguous with 400, again before any
        // lookup.
        Assert.Equal(400, (await CallAsync("PUT", "/api/zones/{id:guid}/volume", new { volume = 0.5f, volumeDb = -6.0 }, unknown)).Status);
        // A valid volume passes validation, and only then does the unknown zone give 404.
        Assert.Equal(404, (await CallAsync("PUT", "/api/zones/{id:guid}/volume", new { volume = 0.5f }, unknown)).Status);
        Assert.Equal(404, (await CallAsync("PUT", "/api/zones/{id:guid}/compressor", new { enabled = true }, unknown)).Status);
        // A Viewer may not mute, so the call gives 403.
        Assert.Equal(403, (await CallAsync("PUT", "/api/zones/{id:guid}/mute", new { isMuted = true }, unknown, As(UserRole.Viewer))).Status);
        // Three band values instead of 10 are refused with a count in the message.
        Assert.StartsWith("Error: Expected 10 band values, got 3",
            await mcp.CallToolAsync("set_equalizer", new { zoneId = zone.ToString(), bands = "0,0,20" }));
        Assert.StartsWith("Error: EQ preset 'Nope' not found",
            await mcp.CallToolAsync("set_equalizer", new { zoneId = zone.ToString(), preset = "Nope" }));
        Assert.StartsWith("Error: Invalid mute value",
            await mcp.CallToolAsync("set_zone_volume", new { zoneId = zone.ToString(), mute = "loud" }));
    }

    [Fact]
    public async Task A_player_is_routed_to_zones_through_the_matrix_and_mcp()
    {
        var (zones, players) = (Get<IZoneManager>(), Get<IPlayerManager>());
        // Two mono zones on channels 0 and 1 of Speakers can be routed at the same time without
        // overlapping.
        var left = await zones.CreateAsync(new ZoneDefinition(Guid.NewGuid(), "Left", AudioRig.Speakers, 0, false));
        var right = await zones.CreateAsync(new ZoneDefinition(Guid.NewGuid(), "Right", AudioRig.Speakers, 1, false));
        var player = await players.CreateAsync(new Player(Guid.NewGuid(), "Routed"));
        await using var mcp = await McpTests.McpPipe.StartAsync(app.Services, "Admin");
        try
        {
            // Reads the player's zone list from the matrix. A missing key counts as no routes, and
            // the ids are sorted so order does not matter.
            async Task<string[]> RoutesAsync() => (await CallAsync("GET", "/api/matrix")).Json.TryGetProperty(player.Id.ToString(), out var z)
                ? z.EnumerateArray().Select(e => e.GetString()!).Order().ToArray() : [];

            // Routing is split between the API and MCP, so both paths have to add to the same
            // matrix entry.
            var routed = await CallAsync("POST", "/api/matrix/route", new { playerId = player.Id, zoneId = left.Id });
            var viaMcp = await mcp.CallToolAsync("manage_routing", new { action = "route", playerId = player.Id.ToString(), zoneIds = right.Id.ToString() });
            var both = await RoutesAsync();
            // Unrouting also goes through both paths, one zone each, which should leave the player
            // with no routes.
            await mcp.CallToolAsync("manage_routing", new { action = "unroute", playerId = player.Id.ToString(), zoneIds = left.Id.ToString() });
            var unrouted = await CallAsync("POST", "/api/matrix/unroute", new { playerId = player.Id, zoneId = right.Id });

            Assert.Equal(204, routed.Status);
            Assert.Equal("Player 'Routed' routed to zones: Right.", viaMcp);
            Assert.Equal(new[] { left.Id.ToString(), right.Id.ToString() }.Order(), both);
            Assert.Equal(204, unrouted.Status);
            Assert.Empty(await RoutesAsync());
        }
        finally
        {
            await players.DeleteAsync(player.Id);
            // Both zones are removed in one call.
            await zones.DeleteManyAsync([left.Id, right.Id]);
        }
    }

    [Fact]
    public async Task A_deleted_zone_does_not_come_back_into_the_matrix_with_the_next_route()
    {
        var (zones, players) = (Get<IZoneManager>(), Get<IPlayerManager>());
        // The player is routed to Gone, which is then deleted. The second route goes to Kept.
        var gone = await zones.CreateAsync(new ZoneDefinition(Guid.NewGuid(), "Gone", AudioRig.Speakers, 0, false));
        var kept = await zones.CreateAsync(new ZoneDefinition(Guid.NewGuid(), "Kept", AudioRig.Speakers, 1, false));
        var player = await players.CreateAsync(new Player(Guid.NewGuid(), "Rerouted"));
        try
        {
            await CallAsync("POST", "/api/matrix/route", new { playerId = player.Id, zoneId = gone.Id });
            Assert.Equal(204, (await CallAsync("DELETE", "/api/zones/{id:guid}", route: ("id", gone.Id))).Status);
            await CallAsync("POST", "/api/matrix/route", new { playerId = player.Id, zoneId = kept.Id });

            var matrix = (await CallAsync("GET", "/api/matrix")).Json.GetProperty(player.Id.ToString());
            // Only Kept is listed, so deleting a zone removed it from the player's routes and the
            // next route did not bring it back.
            Assert.Equal([kept.Id.ToString()], matrix.EnumerateArray().Select(e => e.GetString()));
        }
        finally
        {
            await players.DeleteAsync(player.Id);
            await zones.DeleteManyAsync([kept.Id]);
        }
    }

    [Fact]
    public async Task Routing_refuses_empty_ids_unknown_players_and_zones_and_callers_without_control()
    {
        // A random guid that names no zone.
        var zone = Guid.NewGuid();
        var player = await Get<IPlayerManager>().CreateAsync(new Player(Guid.NewGuid(), "Unrouted"));
        await using var mcp = await McpTests.McpPipe.StartAsync(app.Services, "Admin");
        try
        {
            // Guid.Empty is refused with 400 and the body "Invalid player ID", as a JSON string.
            var empty = await CallAsync("POST", "/api/matrix/route", new { playerId = Guid.Empty, zoneId = zone });
            // A well-formed but unknown player id is also 400, with "not found" in the body.
            var unknownPlayer = await CallAsync("POST", "/api/matrix/route", new { playerId = Guid.NewGuid(), zoneId = zone });
            // A Viewer may not route, so the call gives 403, whatever the ids.
            var viewer = await CallAsync("POST", "/api/matrix/route", new { playerId = player.Id, zoneId = zone }, caller: As(UserRole.Viewer));

            Assert.Equal((400, "\"Invalid player ID\""), (empty.Status, empty.Body));
            Assert.Equal(400, unknownPlayer.Status);
            Assert.Contains("not found", unknownPlayer.Body);
            Assert.Equal(403, viewer.Status);
            // MCP reports the unknown zone by id in its error text.
            Assert.Equal($"Error: Zone '{zone}' not found.",
                await mcp.CallToolAsync("manage_routing", new { action = "route", playerId = player.Id.ToString(), zoneIds = zone.ToString() }));
        }
        finally
        {
            await Get<IPlayerManager>().DeleteAsync(player.Id);
        }
    }

    [Fact]
    public async Task Zones_of_an_offline_device_are_listed_and_reassigned_over_the_api()
    {
        var zones = Get<IZoneManager>();
        // A device key that matches no device. The random suffix keeps this offline group apart
        // from any left by other tests.
        var gone = "Gone " + Guid.NewGuid().ToString("N")[..6];
        // A zone on that key is created without a device, so it shows up under offline devices.
        var zone = await zones.CreateAsync(new ZoneDefinition(Guid.NewGuid(), "Patio", gone, 0, false));
        try
        {
            var offline = await CallAsync("GET", "/api/zones/offline-devices");
            // Moving to an unknown device is refused with 400 and the title "Cannot move zones".
            var refused = await CallAsync("POST", "/api/zones/reassign-device", new { fromDeviceKey = gone, toDeviceId = Guid.NewGuid() });
            // Moving to Speakers lists Patio as moved and leaves the zone assigned.
            var moved = await CallAsync("POST", "/api/zones/reassign-device", new { fromDeviceKey = gone, toDeviceId = await SpeakersIdAsync() });

            var group = offline.Json.EnumerateArray().Single(g => g.GetProperty("deviceKey").GetString() == gone);
            Assert.Equal("Patio", group.GetProperty("zones")[0].GetProperty("name").GetString());
            Assert.Equal((400, "Cannot move zones"), (refused.Status, refused.Json.GetProperty("title").GetString()));
            Assert.Equal("Patio", moved.Json.GetProperty("moved")[0].GetString());
            Assert.True((await zones.GetByIdAsync(zone.Id))!.IsAssigned);
        }
        finally
        {
            await zones.DeleteAsync(zone.Id);
        }
    }

    [Fact]
    public async Task A_streaming_zone_serves_the_audio_routed_to_it_to_a_client_on_loopback()
    {
        var (zones, players, host, licenses) = (Get<IZoneManager>(), Get<IPlayerManager>(), Get<IStreamZoneHost>(), Get<LicenseManager>());
        var playlists = Get<IPlaylistManager>();
        // A sine WAV is written under the app's home folder, with a unique name.
        var wav = AudioRig.WriteSine(Path.Combine(app.Home, $"tone-{Guid.NewGuid():N}.wav"), 20);
        var playlist = await playlists.CreateAsync(new Playlist(Guid.NewGuid(), "Tone") { Tracks = { new Track(Guid.NewGuid(), wav, "Tone") } });
        var player = await players.CreateAsync(new Player(Guid.NewGuid(), "Streamed"));
        // A port that was free a moment ago, for the stream zone's HTTP server.
        var port = FreePort();
        // Both licence checks are forced on, so the stream can start. The finally block puts back
        // the licence-based checks.
        host.SetLicenseCheck(() => true);
        players.SetPlaybackLicenseCheck(() => true);
        var zone = await zones.CreateAsync(StreamZone("Web radio", port));
        try
        {
            // The order is playlist, then attach to the stream zone, then play, so the zone's
            // mixer carries the tone.
            await players.SetPlaylistAsync(player.Id, playlist.Id);
            await players.AttachToZonesAsync(player.Id, [zone.Id]);
            await players.PlayAsync(player.Id);

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            // The stream zone serves its audio over plain HTTP on loopback, and this client counts
            // as its one listener.
            await using var audio = await http.GetStreamAsync($"http://127.0.0.1:{port}/");
            // 44 bytes of WAV header followed by 48000 bytes of PCM.
            var bytes = new byte[44 + 48000];
            await audio.ReadExactlyAsync(bytes);
            var dto = (await CallAsync("GET", "/api/zones/{id:guid}", route: ("id", zone.Id))).Json;
            // A 300 ms wait then lets the mute reach the stream.
            await zones.SetMuteAsync(zone.Id, true); // a stream zone's gain is its mixer's VOLDSP
            await Task.Delay(300);
            // 192000 bytes are read, but only the second half is checked below, so audio buffered
            // before the mute cannot fail the check.
            var afterMute = new byte[192000];
            await audio.ReadExactlyAsync(afterMute);

            // Returns the peak absolute 16-bit sample from byte offset from to the end. For 48044
            // bytes from 44, it scans samples 22 to 24021.
            int Loudest(byte[] pcm, int from) => Enumerable.Range(from / 2, (pcm.Length - from) / 2).Max(i => Math.Abs((int)BitConverter.ToInt16(pcm, i * 2)));
            Assert.Equal("RIFF", Encoding.ASCII.GetString(bytes, 0, 4));
            Assert.InRange(Loudest(bytes, 44), 8000, 20000); // the 0.5-amplitude tone, not silence
            Assert.Equal(0, Loudest(afterMute, 96000));
            // The zone reports itself as a stream, on air, with exactly one listener.
            Assert.Equal(("stream", "onAir", 1), (dto.GetProperty("kind").GetString(), dto.GetProperty("streamState").GetString(), dto.GetProperty("listenerCount").GetInt32()));
        }
        finally
        {
            players.SetPlaybackLicenseCheck(() => LicenseFeatures.IsOperational(licenses));
            host.SetLicenseCheck(() => LicenseFeatures.IsEnabled(licenses, LicenseFeature.Streaming));
            await players.DeleteAsync(player.Id);
            await playlists.DeleteAsync(playlist.Id);
            await zones.DeleteAsync(zone.Id);
        }
    }

    [Fact]
    public async Task Streaming_zones_need_the_streaming_licence_and_a_port_of_their_own()
    {
        var zones = Get<IZoneManager>();
        // The host's streaming licence check refuses the zone over the API with 403, while the
        // manager still stores the zone.
        var port = FreePort();
        var overApi = await CallAsync("POST", "/api/zones", new { kind = "stream", name = "Radio", streamSettings = new { serverPort = port } });
        // The stored zone cannot go on air without the licence, so its StreamState is Error and
        // nothing listens on the port.
        var zone = await zones.CreateAsync(StreamZone("Radio", port));
        try
        {
            // A second zone on the same port is refused, and the message names the zone that holds
            // the port.
            var clash = await Assert.ThrowsAsync<InvalidOperationException>(() => zones.CreateAsync(StreamZone("Radio 2", port)));

            Assert.Equal(403, overApi.Status);
            Assert.Equal(StreamState.Error, zone.StreamState);
            await Assert.ThrowsAsync<HttpRequestException>(() => new HttpClient().GetAsync($"http://127.0.0.1:{port}/"));
            Assert.Equal($"Stream zone 'Radio 2': port {port} is already used by stream zone 'Radio'.", clash.Message);
        }
        finally
        {
            await zones.DeleteAsync(zone.Id);
        }
    }

    [Fact]
    public async Task Events_and_level_frames_arrive_over_api_stream()
    {
        var zones = Get<IZoneManager>();
        var zone = await zones.CreateAsync(new ZoneDefinition(Guid.NewGuid(), "Live", AudioRig.Speakers, 0, true));
        try
        {
            // The two SSE streams run at once.
            await using var events = await SseClient.OpenAsync(app.Services, "/api/stream/events");
            await using var levels = await SseClient.OpenAsync(app.Services, "/api/stream/levels");
            // The test waits until the events route has subscribed; otherwise the volume event
            // could be published before anyone listens.
            await events.SubscribedAsync(Get<IEventPublisher>());
            // Sets the volume to 0.25, which should produce a volume event for this zone on the
            // events stream.
            await CallAsync("PUT", "/api/zones/{id:guid}/volume", new { volume = 0.25f }, ("id", zone.Id));

            // Waits for the volume event of this zone only, since other tests can publish events
            // on the same host.
            var (changed, _) = await events.NextAsync(nameof(ZoneVolumeChangedEvent), e => e.GetProperty("zoneId").GetGuid() == zone.Id);
            var (frame, _) = await levels.NextAsync(nameof(LevelUpdateEvent));

            Assert.Equal(0.25f, changed.GetProperty("newVolume").GetProperty("value").GetSingle());
            // The level frame has an entry keyed by this zone's id.
            Assert.True(frame.GetProperty("zoneLevels").TryGetProperty(zone.Id.ToString(), out _));
        }
        finally
        {
            await zones.DeleteAsync(zone.Id);
        }
    }

    [Fact]
    public async Task Live_events_are_held_to_the_callers_scope()
    {
        var zone = Guid.NewGuid();
        // A Viewer scoped to players only, so zone events are outside what this caller may see.
        var viewer = As(UserRole.Viewer, ResourceScope.ForPlayers());
        await using var events = await SseClient.OpenAsync(app.Services, "/api/stream/events", viewer);
        var publisher = Get<IEventPublisher>();
        await events.SubscribedAsync(publisher);
        // The zone event is published before the workspace marker, so it would appear before the
        // marker if it were sent.
        await publisher.PublishAsync(new ZoneVolumeChangedEvent { ZoneId = zone, NewVolume = Level.Unity });
        await publisher.PublishAsync(new WorkspaceChangedEvent { Name = "scoped" });

        var (_, before) = await events.NextAsync(nameof(WorkspaceChangedEvent), e => e.GetProperty("name").GetString() == "scoped");

        // The zone event is not among the types that came before the marker, so the stream
        // filtered it out by scope.
        Assert.DoesNotContain(nameof(ZoneVolumeChangedEvent), before);
        Assert.Equal(401, (await CallAsync("GET", "/api/stream/events", caller: Anonymous)).Status);
        // The player stream is refused with 403 for this viewer and a random player id.
        Assert.Equal(403, (await CallAsync("GET", "/api/stream/player/{id}", route: ("id", Guid.NewGuid()), caller: viewer)).Status);
    }

    // ---- the handlers as Program maps them ---------------------------------------------------------

    private sealed record Reply(int Status, string Body)
    {
        /// <summary>
        /// The body is parsed again on each access. Bodies that are not JSON only fail if this is
        /// read.
        /// </summary>
        public JsonElement Json => JsonDocument.Parse(Body).RootElement;
    }

    /// <summary>Auth off: every caller is an authenticated admin, as AuthMiddleware signs it in.</summary>
    private static void Admin(AuthContext auth) => auth.SignIn(false, Guid.Empty, "admin", UserRole.Admin, null, [], ResourceScope.Unrestricted);

    /// <summary>
    /// Marks the context as anonymous, which the routes answer with 401.
    /// </summary>
    private static void Anonymous(AuthContext auth) => auth.SetAnonymous(true);

    /// <summary>
    /// A signed-in caller with a random user id, the role name as the user name, and unrestricted
    /// scope unless a scope is given.
    /// </summary>
    private static Action<AuthContext> As(UserRole role, ResourceScope? scope = null) =>
        auth => auth.SignIn(true, Guid.NewGuid(), role.ToString(), role, null, [], scope ?? ResourceScope.Unrestricted);

    /// <summary>
    /// The engine's id for the Speakers device, which the zone routes take as deviceId.
    /// </summary>
    private async Task<Guid> SpeakersIdAsync() =>
        (await Get<IAudioEngine>().GetDevicesAsync()).Single(d => d.Name == AudioRig.Speakers).Id;

    /// <summary>
    /// A stream zone with an empty device key, stereo on channel 0, at the given port.
    /// </summary>
    private static ZoneDefinition StreamZone(string name, int port) => new(Guid.NewGuid(), name, "", 0, true)
    {
        Kind = ZoneKind.Stream,
        StreamSettings = new StreamZoneSettings { ServerPort = port },
    };

    /// <summary>
    /// Binding port 0 makes the OS pick a free port. The listener is closed on return, so the port
    /// is free for the test.
    /// </summary>
    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>The route mapped at <paramref name="pattern"/>, with the route value filled in.</summary>
    private static string PathOf(string pattern, (string Name, object Value)? route) =>
        route is { } r ? Regex.Replace(pattern, "\\{" + r.Name + "(:[^}]*)?\\}", r.Value.ToString()!) : pattern;

    /// <summary>
    /// Every call defaults to the Admin caller unless a test passes another one.
    /// </summary>
    private async Task<Reply> CallAsync(string method, string pattern, object? body = null,
        (string Name, object Value)? route = null, Action<AuthContext>? caller = null)
    {
        var (status, json) = await Routes.CallAsync(app.Services, method, PathOf(pattern, route), body, caller: caller ?? Admin);
        // A reply with no JSON, such as a 204, becomes an empty body.
        return new Reply(status, json.ValueKind == JsonValueKind.Undefined ? "" : json.GetRawText());
    }

    /// <summary>An SSE route running in the background; its events are read as the client would.</summary>
    private sealed class SseClient : IAsyncDisposable
    {
        /// <summary>
        /// The handler writes the response body into the pipe, and the test reads it from the other
        /// end.
        /// </summary>
        private readonly Pipe _pipe = new();
        /// <summary>
        /// Passed as RequestAborted, so cancelling it in DisposeAsync ends the long-running SSE
        /// handler.
        /// </summary>
        private readonly CancellationTokenSource _stop = new();
        /// <summary>
        /// Set in OpenAsync before the client is returned.
        /// </summary>
        private StreamReader _reader = null!;
        private Task _run = Task.CompletedTask;
        /// <summary>
        /// The request's service scope belongs to the client and is disposed last.
        /// </summary>
        private AsyncServiceScope _scope;

        public static async Task<SseClient> OpenAsync(IServiceProvider services, string pattern, Action<AuthContext>? caller = null)
        {
            var client = new SseClient();
            var (context, handler, scope) = Routes.Request(services, "GET", pattern, caller: caller ?? Admin);
            client._scope = scope;
            // Body and RequestAborted are replaced before the handler starts, so all its output
            // goes to the pipe.
            context.Response.Body = client._pipe.Writer.AsStream();
            context.RequestAborted = client._stop.Token;
            client._reader = new StreamReader(client._pipe.Reader.AsStream());
            // The handler runs in the background because an SSE route does not return until it is
            // cancelled.
            client._run = Task.Run(() => handler(context));
            // The first line has to be the ": connected" comment, read within 10 s. This also
            // shows the handler is running.
            Assert.Equal(": connected", await client._reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)));
            return client;
        }

        /// <summary>The data of the next event of the given type that matches, and the types of the events before it.</summary>
        public async Task<(JsonElement Data, List<string> Before)> NextAsync(string eventType, Func<JsonElement, bool>? match = null)
        {
            // One 10 s timeout covers the whole search, not each line.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var before = new List<string>();
            // ReadLineAsync returns null when the pipe is completed, which ends the loop and
            // throws EndOfStreamException.
            while (await _reader.ReadLineAsync(timeout.Token) is { } line)
            {
                // Blank separators and comment lines are skipped. Only "event: " lines start an
                // event.
                if (!line.StartsWith("event: ")) continue;
                // The line after an event line is read as its single "data: " line, and the JSON
                // after the prefix is parsed.
                var data = JsonDocument.Parse((await _reader.ReadLineAsync(timeout.Token))!["data: ".Length..]).RootElement;
                // A match returns right away. Any other event is recorded by type in before and
                // then dropped.
                if (line == "event: " + eventType && (match?.Invoke(data) ?? true)) return (data, before);
                before.Add(line["event: ".Length..]);
            }
            throw new EndOfStreamException();
        }

        /// <summary>Publishes a marker until the stream carries it: the route subscribes only after ": connected".</summary>
        public async Task SubscribedAsync(IEventPublisher publisher)
        {
            // A marker unique to this call, so the marker of another client or test cannot end the
            // wait.
            var marker = Guid.NewGuid().ToString();
            // Reading starts once, before the first publish, so a marker that arrives early is not
            // missed.
            var seen = NextAsync(nameof(WorkspaceChangedEvent), e => e.GetProperty("name").GetString() == marker);
            while (!seen.IsCompleted)
            {
                // The marker is published again every 50 ms, because copies published before the
                // route subscribed are lost.
                await publisher.PublishAsync(new WorkspaceChangedEvent { Name = marker });
                await Task.WhenAny(seen, Task.Delay(50));
            }
            await seen;
        }

        public async ValueTask DisposeAsync()
        {
            // The cancel comes first, then the wait for the handler. The writer and scope are
            // released only after the handler has stopped using them.
            _stop.Cancel();
            await _run;
            await _pipe.Writer.CompleteAsync();
            await _scope.DisposeAsync();
        }
    }
}
