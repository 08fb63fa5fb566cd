using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Template;
using Microsoft.Extensions.DependencyInjection;
using OBMENIA.Api.Auth;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Licensing;
using OBMENIA.Licensing.Services;
using OBMENIA.Tests.Api;

namespace OBMENIA.Tests.Jobs;

/// <summary>
/// Players, playlists, library, workspace and presets as the running app serves them: each route is the
/// endpoint Program maps, called behind the licence gate (AuthMiddleware's caller with auth off).
/// </summary>
[Collection(nameof(ApiApp))]
public sealed class PlayerLibraryJobTests(ApiApp app) : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("obmenia-jobs-").FullName;
    private readonly List<Guid> _players = [], _zones = [];

    [Fact]
    public async Task Players_of_each_source_are_created_listed_and_deleted()
    {
        var loopback = (await Get<IAudioEngine>().GetInputDevicesAsync()).First(d => d.IsLoopback);

        var playlist = await CallAsync("POST", "/api/players", new { name = "Music" });
        var capture = await CallAsync("POST", "/api/players", new { name = "Desk", type = "loopback", inputDeviceId = loopback.Id });
        var listed = await CallAsync("GET", "/api/players");

        Assert.Equal(201, playlist.Status);
        Assert.Equal("Playlist", playlist.Body.GetProperty("type").GetString());
        Assert.Equal(201, capture.Status);
        Assert.Equal(loopback.Id, capture.Body.GetProperty("inputDeviceId").GetGuid());
        Assert.Contains(listed.Body.EnumerateArray(), p => p.GetProperty("name").GetString() == "Desk");
        foreach (var created in new[] { playlist, capture })
            Assert.Equal(204, (await CallAsync("DELETE", $"/api/players/{Id(created)}")).Status);
        Assert.Equal(404, (await CallAsync("DELETE", $"/api/players/{Id(playlist)}")).Status);
    }

    [Fact]
    public async Task A_playlist_player_on_a_zone_plays_pauses_moves_seeks_and_stops()
    {
        using var licensed = Licensed();
        var (player, zone, _) = await PlaylistPlayerAsync(5, 5, 5);
        var playerManager = Get<IPlayerManager>();
        async Task<PlaybackState> Do(string action, object? body = null)
        {
            Assert.Equal(204, (await CallAsync("POST", $"/api/players/{player}/{action}", body)).Status);
            return (await playerManager.GetByIdAsync(player))!.State;
        }

        var played = await Do("play");
        var paused = await Do("pause");
        await Do("play");
        await Do("next");
        var afterNext = (await playerManager.GetByIdAsync(player))!.CurrentTrackPath;
        await Do("previous");
        await Do("goto", new { trackIndex = 2 });
        await Do("seek", new { position = 2.5 });
        var seeked = (await playerManager.GetByIdAsync(player))!;
        var (position, path) = (seeked.Position.TotalSeconds, seeked.CurrentTrackPath);
        var stopped = await Do("stop");

        Assert.Equal(PlaybackState.Playing, played);
        Assert.Equal(PlaybackState.Paused, paused);
        Assert.EndsWith("t1.wav", afterNext);
        Assert.EndsWith("t2.wav", path);
        Assert.InRange(position, 2.5, 3.5);
        Assert.Equal(PlaybackState.Stopped, stopped);
        Assert.Equal(204, (await CallAsync("POST", $"/api/players/{player}/detach-zones", new { zoneIds = new[] { zone } })).Status);
        Assert.Empty((await playerManager.GetByIdAsync(player))!.RoutedZoneIds);
    }

    [Fact]
    public async Task Player_routes_refuse_bad_sources_unlicensed_play_and_out_of_range_moves()
    {
        var loopback = (await Get<IAudioEngine>().GetInputDevicesAsync()).First(d => d.IsLoopback);
        var (player, _, _) = await PlaylistPlayerAsync(5, 5);

        var unnamed = await CallAsync("POST", "/api/players", new { name = " " });
        var unknownType = await CallAsync("POST", "/api/players", new { name = "X", type = "Speaker" });
        var inputOnLoopback = await CallAsync("POST", "/api/players", new { name = "X", type = "Input", inputDeviceId = loopback.Id });
        var noDevice = await CallAsync("POST", "/api/players", new { name = "X", type = "Loopback" });
        var unlicensed = await CallAsync("POST", $"/api/players/{player}/play");
        using (Licensed())
        {
            await CallAsync("POST", $"/api/players/{player}/play");
            var pastEnd = await CallAsync("POST", $"/api/players/{player}/seek", new { position = 60 });
            var negative = await CallAsync("POST", $"/api/players/{player}/seek", new { position = -1 });
            var gotoPastEnd = await CallAsync("POST", $"/api/players/{player}/goto", new { trackIndex = 7 });
            var state = (await Get<IPlayerManager>().GetByIdAsync(player))!;
            Assert.Equal((204, 400, 204), (pastEnd.Status, negative.Status, gotoPastEnd.Status));
            Assert.True(state.Position.TotalSeconds < 5, $"position {state.Position.TotalSeconds}");
            Assert.EndsWith("t0.wav", state.CurrentTrackPath);
        }

        Assert.Equal((400, "Player name cannot be empty"), (unnamed.Status, unnamed.Body.GetString()));
        Assert.Equal("Unknown player type: Speaker", unknownType.Body.GetString());
        Assert.StartsWith("An Input player cannot use a loopback", inputOnLoopback.Body.GetString());
        Assert.Equal((400, "An input device is required for an Input or Loopback"), (noDevice.Status, noDevice.Body.GetString()));
        Assert.Equal((400, "Playback requires a valid license"), (unlicensed.Status, unlicensed.Body.GetString()));
        Assert.Equal(400, (await CallAsync("POST", $"/api/players/{player}/attach-zones", new { zoneIds = Array.Empty<Guid>() })).Status);
        Assert.Equal(404, (await CallAsync("POST", $"/api/players/{Guid.NewGuid()}/stop")).Status);
    }

    // ---- harness ----

    private T Get<T>() where T : notnull => app.Services.GetRequiredService<T>();

    private static Guid Id((int Status, JsonElement Body) created) => created.Body.GetProperty("id").GetGuid();

    /// <summary>A zone on the stand-in output, a playlist of silent WAV tracks and a player on both, made through the routes.</summary>
    private async Task<(Guid Player, Guid Zone, Guid Playlist)> PlaylistPlayerAsync(params double[] seconds)
    {
        var zone = await Get<IZoneManager>().CreateAsync(new ZoneDefinition(Guid.NewGuid(), "Zone " + Guid.NewGuid().ToString("N")[..6],
            "Speakers (OBMENIA Stand-in Audio)", 0, isStereo: true));
        _zones.Add(zone.Id);
        var playlist = Id(await CallAsync("POST", "/api/playlists", new { name = "Jobs" }));
        var paths = seconds.Select((s, i) => Wav($"t{i}.wav", s)).ToArray();
        Assert.Equal(204, (await CallAsync("POST", $"/api/playlists/{playlist}/tracks", new { paths })).Status);
        var player = Id(await CallAsync("POST", "/api/players", new { name = "Jobs player" }));
        _players.Add(player);
        Assert.Equal(204, (await CallAsync("PUT", $"/api/players/{player}/playlist", new { playlistId = playlist })).Status);
        Assert.Equal(204, (await CallAsync("POST", $"/api/players/{player}/attach-zones", new { zoneIds = new[] { zone.Id } })).Status);
        return (player, zone.Id, playlist);
    }

    /// <summary>Writes a silent 16-bit stereo 48 kHz WAV file into the test's folder.</summary>
    private string Wav(string name, double seconds)
    {
        var path = Path.Combine(_dir, name);
        int bytes = (int)(seconds * 48000) * 4;
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8); w.Write(36 + bytes); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)2);
        w.Write(48000); w.Write(48000 * 4); w.Write((short)4); w.Write((short)16); w.Write("data"u8); w.Write(bytes);
        w.Write(new byte[bytes]);
        return path;
    }

    /// <summary>Lets playback through the licence predicate for the test's length, as Program wires it after.</summary>
    private IDisposable Licensed()
    {
        var players = Get<IPlayerManager>();
        players.SetPlaybackLicenseCheck(() => true);
        var licence = Get<LicenseManager>();
        return new Undo(() => players.SetPlaybackLicenseCheck(() => LicenseFeatures.IsOperational(licence)));
    }

    /// <summary>
    /// Runs the endpoint Program maps for <paramref name="method"/> and <paramref name="path"/> in a request
    /// scope whose caller is signed in as AuthMiddleware signs it in with auth off (admin).
    /// </summary>
    private async Task<(int Status, JsonElement Body)> CallAsync(string method, string path, object? body = null)
    {
        var (endpoint, values) = Match(method, path.Split('?')[0]);
        using var scope = app.Services.CreateScope();
        scope.ServiceProvider.GetRequiredService<AuthContext>()
            .SignIn(false, Guid.Empty, "admin", UserRole.Admin, null, [], ResourceScope.Unrestricted);
        var context = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        context.Features.Set<IHttpRequestBodyDetectionFeature>(new BodyDetection(body is not null));
        context.Request.Method = method;
        context.Request.Path = path.Split('?')[0];
        if (path.Contains('?')) context.Request.QueryString = new QueryString(path[path.IndexOf('?')..]);
        context.Request.RouteValues = values;
        context.SetEndpoint(endpoint);
        if (body is not null)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(body, JsonSerializerOptions.Web);
            context.Request.ContentType = "application/json";
            context.Request.ContentLength = bytes.Length;
            context.Request.Body = new MemoryStream(bytes);
        }
        var response = new MemoryStream();
        context.Response.Body = response;
        await endpoint.RequestDelegate!(context);
        var text = Encoding.UTF8.GetString(response.ToArray());
        return (context.Response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    private (RouteEndpoint, RouteValueDictionary) Match(string method, string path)
    {
        var endpoints = Get<EndpointDataSource>().Endpoints.OfType<RouteEndpoint>()
            .Where(e => e.Metadata.GetMetadata<IHttpMethodMetadata>()?.HttpMethods.Contains(method) == true)
            .OrderBy(e => e.RoutePattern.Parameters.Count);
        foreach (var endpoint in endpoints)
        {
            var values = new RouteValueDictionary();
            if (new TemplateMatcher(new RouteTemplate(endpoint.RoutePattern), []).TryMatch(path, values)
                && endpoint.RoutePattern.Parameters.All(p => p.ParameterPolicies.All(c => c.Content != "guid")
                    || Guid.TryParse(values[p.Name]?.ToString(), out _)))
                return (endpoint, values);
        }
        throw new InvalidOperationException($"No route for {method} {path}");
    }

    private sealed class BodyDetection(bool canHaveBody) : IHttpRequestBodyDetectionFeature
    {
        public bool CanHaveBody => canHaveBody;
    }

    private sealed class Undo(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }

    public void Dispose()
    {
        foreach (var player in _players)
            if (Get<IPlayerManager>().GetByIdAsync(player).Result is not null) Get<IPlayerManager>().DeleteAsync(player).Wait();
        Get<IZoneManager>().DeleteManyAsync(_zones).Wait();
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }
}
