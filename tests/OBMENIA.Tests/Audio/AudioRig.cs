using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using OBMENIA.Audio.Engine;
using OBMENIA.Audio.Managers;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Events;
using OBMENIA.Media.Database;
using OBMENIA.Media.Managers;

namespace OBMENIA.Tests.Audio;

/// <summary>Records every published event.</summary>
internal sealed class RecordingPublisher : IEventPublisher
{
    public readonly ConcurrentQueue<DomainEvent> Events = new();

    public Task PublishAsync<TEvent>(TEvent evt, CancellationToken cancellationToken = default) where TEvent : DomainEvent
    {
        Events.Enqueue(evt);
        return Task.CompletedTask;
    }

    public async IAsyncEnumerable<TEvent> SubscribeAsync<TEvent>([EnumeratorCancellation] CancellationToken cancellationToken = default)
        where TEvent : DomainEvent
    {
        await Task.Delay(Timeout.Infinite, cancellationToken);
        yield break;
    }

    public IAsyncEnumerable<DomainEvent> SubscribeToAllAsync(CancellationToken cancellationToken = default)
        => SubscribeAsync<DomainEvent>(cancellationToken);
}

/// <summary>
/// Test classes that open the BASS stand-in's devices. Its WASAPI output and device 0 are
/// process-wide, and an engine's start or shutdown frees what another engine opened on them, so
/// these classes run one after another.
/// </summary>
[CollectionDefinition(nameof(AudioRig))]
public sealed class AudioRigCollection;

/// <summary>
/// The audio services wired as Program.cs wires them, on the BASS stand-in's WASAPI output, with
/// Media's SQLite playlist manager and WAV files in a temp folder.
/// </summary>
internal sealed class AudioRig : IAsyncDisposable
{
    public const string Speakers = "Speakers (OBMENIA Stand-in Audio)";
    public readonly AppSettings Settings = new();
    public readonly RecordingPublisher Publisher = new();
    public readonly ZoneDefinitionStore Store = new(NullLogger<ZoneDefinitionStore>.Instance);
    public readonly DuckingCoordinator Ducking = new(NullLogger<DuckingCoordinator>.Instance);
    public readonly SqlitePlaylistManager Playlists;
    public readonly BassAudioEngine Engine;
    public readonly MatrixRouter Router;
    public readonly PlayerManager Players;
    public readonly ZoneManager Zones;
    private readonly string _dir = Directory.CreateTempSubdirectory("obmenia-audio-").FullName;
    private readonly MediaDatabase _db;

    private AudioRig()
    {
        _db = new MediaDatabase(Path.Combine(_dir, "library.db"), NullLogger<MediaDatabase>.Instance);
        Playlists = new SqlitePlaylistManager(_db, NullLogger<SqlitePlaylistManager>.Instance);
        Engine = new BassAudioEngine(NullLogger<BassAudioEngine>.Instance, Settings, Store, Publisher);
        Router = new MatrixRouter(NullLogger<MatrixRouter>.Instance, Engine, Publisher, Settings);
        Players = new PlayerManager(NullLogger<PlayerManager>.Instance, Router, Engine, Playlists, Publisher);
        var streamZones = new StreamZoneHost(NullLogger<StreamZoneHost>.Instance, Engine, Router, Store, Players, Publisher);
        Zones = new ZoneManager(NullLogger<ZoneManager>.Instance, Router, Engine, Store, Publisher, streamZones);
    }

    public static async Task<AudioRig> StartAsync()
    {
        var rig = new AudioRig();
        rig.Players.SetSettings(rig.Settings);
        rig.Players.SetDuckingCoordinator(rig.Ducking);
        rig.Router.SetDuckingCoordinator(rig.Ducking, rig.Players.RefreshMicrophoneDucks);
        rig.Zones.SetSettings(rig.Settings);
        await rig._db.InitializeAsync();
        await rig.Playlists.InitializeAsync();
        await rig.Engine.InitializeAsync();
        await rig.Router.InitializeMixersAsync();
        return rig;
    }

    /// <summary>A stereo zone on the stand-in's WASAPI output.</summary>
    public Task<Zone> AddZoneAsync(string name = "Zone")
        => Zones.CreateAsync(new ZoneDefinition(Guid.NewGuid(), name, Speakers, 0, isStereo: true));

    /// <summary>A playlist player routed to <paramref name="zone"/>.</summary>
    public async Task<Player> AddPlayerAsync(Zone zone, Playlist? playlist = null, float crossfade = 0f)
    {
        var player = await Players.CreateAsync(new Player(Guid.NewGuid(), "Player") { CrossfadeDuration = crossfade });
        if (playlist is not null)
        {
            await Playlists.CreateAsync(playlist);
            await Players.SetPlaylistAsync(player.Id, playlist.Id);
        }
        await Players.AttachToZonesAsync(player.Id, [zone.Id]);
        return player;
    }

    /// <summary>A playlist of WAV tracks of the given lengths in seconds.</summary>
    public Playlist Playlist(params double[] seconds)
    {
        var playlist = new Playlist(Guid.NewGuid(), "List");
        for (int i = 0; i < seconds.Length; i++)
            playlist.Tracks.Add(new Track(Guid.NewGuid(), Wav($"track{i}", seconds[i]), $"Track {i}"));
        return playlist;
    }

    /// <summary>Writes a 16-bit stereo 48 kHz sine WAV and returns its path.</summary>
    public string Wav(string name, double seconds, float amplitude = 0.5f, double hz = 440)
        => WriteSine(Path.Combine(_dir, name + ".wav"), seconds, amplitude, hz);

    /// <summary>Writes a 16-bit stereo 48 kHz sine WAV at <paramref name="path"/> and returns the path.</summary>
    public static string WriteSine(string path, double seconds, float amplitude = 0.5f, double hz = 440)
    {
        const int rate = 48000;
        int frames = (int)(seconds * rate);
        using var w = new BinaryWriter(File.Create(path));
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + frames * 4); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(rate); w.Write(rate * 4); w.Write((short)4); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(frames * 4);
        for (int i = 0; i < frames; i++)
        {
            var s = (short)(Math.Sin(2 * Math.PI * hz * i / rate) * amplitude * short.MaxValue);
            w.Write(s); w.Write(s);
        }
        return path;
    }

    /// <summary>The playlist's stored position.</summary>
    public int IndexOf(Playlist playlist) => Playlists.GetByIdAsync(playlist.Id).GetAwaiter().GetResult()!.CurrentIndex;

    /// <summary>Polls until the condition holds, failing after the timeout.</summary>
    public static async Task WaitUntilAsync(Func<bool> condition, double seconds = 10, string? what = null)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) Assert.Fail($"Timed out waiting for {what ?? "the condition"}");
            await Task.Delay(20);
        }
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var player in await Players.GetAllAsync())
        {
            try { await Players.DeleteAsync(player.Id); } catch (InvalidOperationException) { }
        }
        await Router.ShutdownAsync();
        await Engine.ShutdownAsync();
        _db.Dispose();
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }
}
