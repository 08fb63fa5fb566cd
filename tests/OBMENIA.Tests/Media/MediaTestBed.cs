using ManagedBass;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Events;
using OBMENIA.Media.Database;
using OBMENIA.Media.Managers;
using OBMENIA.Media.Scanning;
using OBMENIA.Media.Services;

namespace OBMENIA.Tests.Media;

/// <summary>A temporary folder with its own library database and the Media services over it.</summary>
public sealed class MediaTestBed : IDisposable, IEventPublisher
{
    public string Root { get; } = Directory.CreateTempSubdirectory("obmenia-media-").FullName;
    public MediaDatabase Db { get; }
    public MediaLibrary Library { get; }
    public SqlitePlaylistManager Playlists { get; }
    public List<DomainEvent> Events { get; } = [];

    public MediaTestBed()
    {
        // The engine opens BASS's "No sound" device 0 at start-up (BassAudioEngine); tags and durations use it.
        Bass.Init(0);
        Db = new MediaDatabase(Path.Combine(Root, "db", "library.db"), NullLogger<MediaDatabase>.Instance);
        var scanner = new MediaScanner(Db, new BassTagReader(NullLogger<BassTagReader>.Instance), NullLogger<MediaScanner>.Instance);
        Library = new MediaLibrary(Db, scanner, new FolderWatcher(scanner, this, NullLogger<FolderWatcher>.Instance),
            NullLogger<MediaLibrary>.Instance);
        Playlists = new SqlitePlaylistManager(Db, NullLogger<SqlitePlaylistManager>.Instance);
        Library.InitializeAsync().GetAwaiter().GetResult();
        Playlists.InitializeAsync().GetAwaiter().GetResult();
    }

    /// <summary>Writes a silent 16-bit PCM WAV file of the given length and channel count.</summary>
    public string WriteWav(string relativePath, int channels, double seconds, int rate = 8000)
    {
        var path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        int dataBytes = (int)(rate * seconds) * channels * 2;
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8); w.Write(36 + dataBytes); w.Write("WAVEfmt "u8);
        w.Write(16); w.Write((short)1); w.Write((short)channels); w.Write(rate);
        w.Write(rate * channels * 2); w.Write((short)(channels * 2)); w.Write((short)16);
        w.Write("data"u8); w.Write(dataBytes); w.Write(new byte[dataBytes]);
        return path;
    }

    public Task PublishAsync<TEvent>(TEvent evt, CancellationToken cancellationToken = default) where TEvent : DomainEvent
    {
        lock (Events) Events.Add(evt);
        return Task.CompletedTask;
    }

    public IAsyncEnumerable<TEvent> SubscribeAsync<TEvent>(CancellationToken cancellationToken = default) where TEvent : DomainEvent
        => throw new NotSupportedException();

    public IAsyncEnumerable<DomainEvent> SubscribeToAllAsync(CancellationToken cancellationToken = default)
        => throw new NotSupportedException();

    public void Dispose()
    {
        Library.Dispose();
        Db.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(Root, recursive: true);
    }
}
