/*
 * Stores a media library in one SQLite file. It holds scanned media rows with an FTS5 full-text
 * index that triggers keep in step, the library folders, and playlists with their ordered track
 * rows. InitializeAsync must run first: it creates the directory, turns on WAL, creates or
 * upgrades the schema and rebuilds the text index when it looks stale. Each public query or update
 * method opens its own pooled connection through OpenConnectionAsync and disposes it before
 * returning. The insert, update and delete methods share one semaphore so they run one at a time,
 * while reads skip it. Searches and counts may retry once with a quoted-term query when FTS5
 * rejects the user's text or finds nothing.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Domain.ValueObjects;
using Microsoft.Extensions.Logging;

namespace OBMENIA.Media.Database;

/// <summary>
/// Holds no open connection between calls; the only resource it owns is the semaphore that Dispose
/// frees.
/// </summary>
public sealed class MediaDatabase : IDisposable
{
    /// <summary>
    /// Built once in the constructor. Shared cache lets the pooled connections of this process
    /// share one page cache. With pooling, disposing a connection returns it to the pool instead of
    /// closing the file.
    /// </summary>
    private readonly string _connectionString;
    private readonly ILogger<MediaDatabase> _logger;
    /// <summary>
    /// A count of one makes this an async mutex around writes. It only orders callers of this
    /// instance, so a second MediaDatabase on the same file or another process is not held back by
    /// it. Reads do not take it and rely on SQLite locking and WAL to see committed data.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    public string DatabasePath { get; }

    public MediaDatabase(string dbPath, ILogger<MediaDatabase> logger)
    {
        // Nothing touches the disk here; the file and the schema appear only when InitializeAsync
        // runs.
        DatabasePath = dbPath;
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Cache = SqliteCacheMode.Shared,
            Pooling = true
        };
        _connectionString = builder.ToString();
        _logger = logger;
    }

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // GetDirectoryName yields an empty string for a bare file name such as media.db, so no
        // directory is created then. SQLite creates a missing database file on first open, but it
        // does not create missing folders, which is why this step comes before the connection.
        var dir = Path.GetDirectoryName(DatabasePath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        await using var conn = await OpenConnectionAsync(ct);
        // WAL mode is recorded in the database file itself, so setting it once here carries over
        // to later connections and lets readers continue while a writer commits.
        await ExecuteNonQueryAsync(conn, "PRAGMA journal_mode=WAL;", ct);
        await ExecuteNonQueryAsync(conn, "PRAGMA foreign_keys=ON;", ct);
        // The schema must exist before the FTS check, because EnsureFtsPopulatedAsync counts rows
        // in both media_files and media_fts.
        await CreateSchemaAsync(conn, ct);
        await EnsureFtsPopulatedAsync(conn, ct);

        _logger.LogInformation("Media database initialized at {Path}", DatabasePath);
    }

    /// <summary>
    /// Decides whether the media_fts index needs a rebuild and, if so, runs the FTS5 'rebuild'
    /// command, which reloads the index from every media_files row. Two tests can trigger it: fewer
    /// index entries than table rows, or a sentinel word from a real row that the index cannot
    /// find. It runs once per InitializeAsync, on the connection that just created the schema.
    /// </summary>
    private async Task EnsureFtsPopulatedAsync(SqliteConnection conn, CancellationToken ct)
    {
        var fileCount = await ScalarIntAsync(conn, "SELECT COUNT(*) FROM media_files", ct);
        var ftsCount = await ScalarIntAsync(conn, "SELECT COUNT(*) FROM media_fts", ct);

        _logger.LogDebug("FTS state: {FtsCount} index entries vs {FileCount} media_files rows", ftsCount, fileCount);

        // Example: 1200 media_files rows and 0 index entries, as when the index is added to an
        // already populated table, sets needsRebuild to true and skips the sentinel test.
        var needsRebuild = ftsCount < fileCount;

        // Even if counts match, a corrupt index returns 0 hits silently. Sentinel
        // — pick the first word of 3+ characters in the first valid row's title
        // and confirm FTS can find it. False negatives only cost a rebuild.
        string? sentinelReason = null;
        if (!needsRebuild && fileCount > 0)
        {
            // The text is lowercased in SQL and falls back from an empty title to the artist and
            // then to the path, so the sentinel comes from a column that actually holds text. Only
            // valid rows are sampled, and LIMIT 1 takes whichever such row SQLite returns first.
            var firstTitle = await ScalarStringAsync(conn,
                "SELECT lower(coalesce(nullif(title,''), nullif(artist,''), path)) FROM media_files WHERE is_valid = 1 LIMIT 1",
                ct);
            if (!string.IsNullOrWhiteSpace(firstTitle))
            {
                // Example: the title 'Abbey Road (Remastered)' lowercases to 'abbey road
                // (remastered)', splits on spaces and brackets, and yields 'abbey'. The title 'u2'
                // has no word of three characters, so firstWord is null and the test is skipped
                // without forcing a rebuild.
                var firstWord = firstTitle.Split(['\u0020', '\t', '/', '\\', '.', '-', '(', ')', ','], StringSplitOptions.RemoveEmptyEntries)
                                          .FirstOrDefault(w => w.Length >= 3);
                if (firstWord is not null)
                {
                    // Double quotes in the word are doubled for the FTS5 phrase, and single quotes
                    // are doubled for the SQL string literal around it, so the whole word is
                    // matched as one quoted phrase.
                    var hits = await ScalarIntAsync(conn,
                        $"SELECT COUNT(*) FROM media_fts WHERE media_fts MATCH '\"{firstWord.Replace("\"", "\"\"").Replace("'", "''")}\"'",
                        ct);
                    if (hits == 0)
                    {
                        needsRebuild = true;
                        sentinelReason = $"sentinel word '{firstWord}' returned 0 hits";
                    }
                }
            }
        }

        if (!needsRebuild) return;

        // sentinelReason takes precedence when set; otherwise the count mismatch is reported, for
        // example 'index had 0 entries for 1200 rows'.
        var reason = sentinelReason ?? $"index had {ftsCount} entries for {fileCount} rows";
        _logger.LogInformation("Rebuilding FTS index ({Reason})…", reason);

        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The rebuild runs as one statement on this connection and InitializeAsync waits for it to
        // finish. The stopwatch and the follow-up count only feed the log.
        await ExecuteNonQueryAsync(conn, "INSERT INTO media_fts(media_fts) VALUES('rebuild')", ct);
        sw.Stop();

        var afterCount = await ScalarIntAsync(conn, "SELECT COUNT(*) FROM media_fts", ct);
        _logger.LogInformation("FTS index rebuilt in {ElapsedMs} ms; now has {Count} entries",
            sw.ElapsedMilliseconds, afterCount);
    }

    /// <summary>
    /// SQLite returns COUNT(*) as a 64-bit integer, and Convert.ToInt32 narrows it, so a value
    /// above int.MaxValue would throw OverflowException. No row or a NULL result reads as 0.
    /// </summary>
    private static async Task<int> ScalarIntAsync(SqliteConnection conn, string sql, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        var raw = await cmd.ExecuteScalarAsync(ct);
        return raw is null or DBNull ? 0 : Convert.ToInt32(raw);
    }

    /// <summary>
    /// Returns null rather than an empty string when there is no row or the value is NULL.
    /// EnsureFtsPopulatedAsync treats null the same as blank text and skips the sentinel test.
    /// </summary>
    private static async Task<string?> ScalarStringAsync(SqliteConnection conn, string sql, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        var raw = await cmd.ExecuteScalarAsync(ct);
        return raw is null or DBNull ? null : Convert.ToString(raw);
    }

    // --- Media Files ---

    public async Task UpsertMediaFileAsync(MediaFile file, CancellationToken ct = default)
    {
        // Inserts a new row or, when a row with the same path exists, overwrites every column
        // except id. The stored id therefore stays the first one written for that path, and
        // file.Id is ignored on update. An id already used by a different path is still a
        // primary-key conflict and throws. The insert or update fires media_fts_ai or
        // media_fts_au, so the text index follows without extra code.
        await _semaphore.WaitAsync(ct);
        try
        {
            await using var conn = await OpenConnectionAsync(ct);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO media_files (id, path, title, artist, album, genre, year, track_number,
                    duration_seconds, sample_rate, channels, bits_per_sample, codec,
                    file_size, last_modified, last_scanned, is_valid)
                VALUES (@id, @path, @title, @artist, @album, @genre, @year, @trackNumber,
                    @duration, @sampleRate, @channels, @bitsPerSample, @codec,
                    @fileSize, @lastModified, @lastScanned, @isValid)
                ON CONFLICT(path) DO UPDATE SET
                    title=@title, artist=@artist, album=@album, genre=@genre, year=@year,
                    track_number=@trackNumber, duration_seconds=@duration, sample_rate=@sampleRate,
                    channels=@channels, bits_per_sample=@bitsPerSample, codec=@codec,
                    file_size=@fileSize, last_modified=@lastModified, last_scanned=@lastScanned,
                    is_valid=@isValid
                """;
            // The parameter names bound by AddMediaFileParams must match the names in the SQL
            // above. Each parameter is used in both VALUES and SET.
            AddMediaFileParams(cmd, file);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// The match is exact under SQLite's default binary comparison, so a path that differs only in
    /// letter case or separator style is a miss. Invalid rows are returned as well, so check
    /// IsValid when that matters.
    /// </summary>
    public async Task<MediaFile?> GetMediaFileByPathAsync(string path, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM media_files WHERE path = @path";
        cmd.Parameters.AddWithValue("@path", path);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        return await reader.ReadAsync(ct) ? ReadMediaFile(reader) : null;
    }

    /// <summary>
    /// Ids are stored as the text of Guid.ToString(), the default hyphenated format, so the lookup
    /// formats the Guid the same way to match.
    /// </summary>
    public async Task<MediaFile?> GetMediaFileByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM media_files WHERE id = @id";
        cmd.Parameters.AddWithValue("@id", id.ToString());
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        return await reader.ReadAsync(ct) ? ReadMediaFile(reader) : null;
    }

    public async Task<IReadOnlyList<MediaFile>> GetMediaFilesUnderPathAsync(string rootPath, CancellationToken ct = default)
    {
        // Bound the match at a path separator so siblings that share a
        // prefix (`/Music2` vs `/Music`) are not included.
        await using var conn = await OpenConnectionAsync(ct);
        await using var cmd = conn.CreateCommand();
        // Example: for root /music, AddFolderScope binds @prefix to /music/% and matches
        // everything beneath it. The separate path = @root term catches a row whose path is the
        // root string itself, which a pattern that requires a trailing separator cannot match.
        var pathClause = AddFolderScope(cmd, rootPath, recursive: true);
        cmd.CommandText = "SELECT * FROM media_files WHERE (path = @root OR " + pathClause + ") AND is_valid = 1";
        cmd.Parameters.AddWithValue("@root", rootPath);
        var results = new List<MediaFile>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            results.Add(ReadMediaFile(reader));
        return results;
    }

    /// <summary>
    /// Returns one page of valid files that match the filter, ordered by OrderClause. A null
    /// primary result means FTS5 rejected the query, and an empty list means nothing matched.
    /// Example: 'the beatl' already becomes "the"* "beatl"* on the first try and its fallback
    /// shapes to the same text, so no retry runs. 'beat*' passes through as power syntax; if it
    /// finds nothing, the retry searches "beat*"*.
    /// </summary>
    public async Task<IReadOnlyList<MediaFile>> SearchMediaFilesAsync(
        LibrarySearchFilter filter, int offset, int limit, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct);
        var primary = await ExecuteSearchQueryAsync(conn, filter, offset, limit, ct);
        // A non-empty page is final; an empty or rejected result falls through to the fallback
        // attempt.
        if (primary is { Count: > 0 }) return primary;

        // A query written in FTS5 power syntax may be rejected or match
        // nothing. Retry with each whitespace-separated term quoted as a
        // literal prefix term.
        var fallback = WithFallbackQuery(filter);
        if (FallbackDiffers(filter, fallback))
        {
            var retry = await ExecuteSearchQueryAsync(conn, fallback, offset, limit, ct);
            // A retry that also hits an FTS error returns null and is ignored. The caller then
            // gets the primary result, or an empty list when both attempts were rejected.
            if (retry is not null) return retry;
        }

        return primary ?? [];
    }

    /// <summary>
    /// Runs one search on the caller's connection. Errors that IsFtsSyntaxError recognises become
    /// null so the caller can try the fallback; any other SqliteException, and cancellation, still
    /// propagate.
    /// </summary>
    private async Task<List<MediaFile>?> ExecuteSearchQueryAsync(
        SqliteConnection conn, LibrarySearchFilter filter, int offset, int limit, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        // BuildWhereClause adds its parameters to this same command, so it must be called on the
        // command that will execute. The clause text it returns is built only from fixed
        // fragments.
        var where = BuildWhereClause(filter, cmd);
        cmd.CommandText = $"""
            SELECT * FROM media_files
            WHERE {where}
            ORDER BY {OrderClause(filter.OrderBy, filter.OrderDescending)}
            LIMIT @limit OFFSET @offset
            """;
        // LIMIT and OFFSET page through the ordered set. Every OrderClause branch ends with id, so
        // rows with equal sort values keep the same order from one page to the next.
        cmd.Parameters.AddWithValue("@limit", limit);
        cmd.Parameters.AddWithValue("@offset", offset);
        try
        {
            var results = new List<MediaFile>();
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                results.Add(ReadMediaFile(reader));
            return results;
        }
        catch (SqliteException ex) when (IsFtsSyntaxError(ex))
        {
            _logger.LogDebug("FTS5 query rejected: {Message}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// True only when a distinct fallback filter exists and would send different text to MATCH.
    /// WithFallbackQuery returns the very same instance when there is nothing to rewrite, and
    /// ReferenceEquals catches that first. Comparing the ToFtsQuery forms instead of the raw
    /// strings matters because a plain query and its quoted fallback usually shape to identical
    /// MATCH text.
    /// </summary>
    private static bool FallbackDiffers(LibrarySearchFilter original, LibrarySearchFilter fallback)
        => !ReferenceEquals(original, fallback)
           && original.Query is not null
           && fallback.Query is not null
           && ToFtsQuery(original.Query) != ToFtsQuery(fallback.Query);

    /// <summary>
    /// Mirrors SearchMediaFilesAsync so a total agrees with the pages: a positive primary count
    /// wins, and a zero or rejected count tries the same fallback. Example: primary null and
    /// fallback null gives 0; primary 0 and fallback 14 gives 14.
    /// </summary>
    public async Task<int> CountMediaFilesAsync(LibrarySearchFilter filter, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct);
        var primary = await ExecuteCountQueryAsync(conn, filter, ct);
        if (primary is > 0) return primary.Value;

        var fallback = WithFallbackQuery(filter);
        if (FallbackDiffers(filter, fallback))
        {
            var retry = await ExecuteCountQueryAsync(conn, fallback, ct);
            if (retry is not null) return retry.Value;
        }

        return primary ?? 0;
    }

    /// <summary>
    /// Uses the same WHERE clause as the search, without ORDER BY or paging. COUNT(*) always yields
    /// one row, so a null from this method signals only an FTS error.
    /// </summary>
    private async Task<int?> ExecuteCountQueryAsync(SqliteConnection conn, LibrarySearchFilter filter, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM media_files WHERE " + BuildWhereClause(filter, cmd);
        try
        {
            var raw = await cmd.ExecuteScalarAsync(ct);
            return Convert.ToInt32(raw);
        }
        catch (SqliteException ex) when (IsFtsSyntaxError(ex))
        {
            _logger.LogDebug("FTS5 count rejected: {Message}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Returns the same filter object when the query is blank or splits into no terms. Otherwise it
    /// returns a record copy in which only Query is replaced by the quoted-prefix form, keeping the
    /// year, duration, track and order settings.
    /// </summary>
    private static LibrarySearchFilter WithFallbackQuery(LibrarySearchFilter filter)
    {
        if (string.IsNullOrWhiteSpace(filter.Query)) return filter;
        var replacement = ToFtsFallbackQuery(filter.Query);
        return replacement is null ? filter : filter with { Query = replacement };
    }

    /// <summary>
    /// Classifies the error by message text, matching any of these substrings without regard to
    /// case, including general SQL syntax errors. 'no such column' covers input such as mood:calm,
    /// which FTS5 reads as a filter on a column that media_fts does not have. Any other message
    /// makes the exception propagate.
    /// </summary>
    private static bool IsFtsSyntaxError(SqliteException ex)
        => ex.Message.Contains("fts5:", StringComparison.OrdinalIgnoreCase)
           || ex.Message.Contains("syntax error", StringComparison.OrdinalIgnoreCase)
           || ex.Message.Contains("malformed MATCH", StringComparison.OrdinalIgnoreCase)
           || ex.Message.Contains("no such column", StringComparison.OrdinalIgnoreCase);

    private static string BuildWhereClause(LibrarySearchFilter filter, SqliteCommand cmd)
    {
        var whereParts = new List<string> { "is_valid = 1" };

        if (!string.IsNullOrWhiteSpace(filter.Query))
        {
            // Throws SqliteException on syntax errors; the caller catches and
            // falls through so a malformed query just yields no results.
            whereParts.Add("rowid IN (SELECT rowid FROM media_fts WHERE media_fts MATCH @ftsQuery)");
            // Hits are matched back by rowid, the content_rowid that media_fts was declared with,
            // so each hit refers to the same media_files row.
            cmd.Parameters.AddWithValue("@ftsQuery", ToFtsQuery(filter.Query));
        }

        if (filter.YearMin.HasValue)
        {
            whereParts.Add("year >= @yearMin");
            cmd.Parameters.AddWithValue("@yearMin", filter.YearMin.Value);
        }

        if (filter.YearMax.HasValue)
        {
            whereParts.Add("year <= @yearMax");
            cmd.Parameters.AddWithValue("@yearMax", filter.YearMax.Value);
        }

        if (filter.DurationMinSeconds.HasValue)
        {
            whereParts.Add("duration_seconds >= @durationMin");
            cmd.Parameters.AddWithValue("@durationMin", filter.DurationMinSeconds.Value);
        }

        if (filter.DurationMaxSeconds.HasValue)
        {
            whereParts.Add("duration_seconds <= @durationMax");
            cmd.Parameters.AddWithValue("@durationMax", filter.DurationMaxSeconds.Value);
        }

        if (filter.TrackNumberMin.HasValue)
        {
            whereParts.Add("track_number >= @trackNumberMin");
            cmd.Parameters.AddWithValue("@trackNumberMin", filter.TrackNumberMin.Value);
        }

        if (filter.TrackNumberMax.HasValue)
        {
            whereParts.Add("track_number <= @trackNumberMax");
            cmd.Parameters.AddWithValue("@trackNumberMax", filter.TrackNumberMax.Value);
        }

        return string.Join(" AND ", whereParts);
    }

    // Convert a user-entered search string into FTS5 query syntax. If the user
    // is already typing FTS5 power syntax (quoted phrases, prefix wildcards,
    // boolean operators, explicit column filters) pass it through. Otherwise
    // each whitespace-separated term becomes a prefix wildcard so `beat` hits
    // `Beatles`, and `the beatl` hits "The Beatles".
    private static string ToFtsQuery(string value)
    {
        var trimmed = value.Trim();
        // Blank or whitespace-only input maps to the empty phrase "" instead of reaching the
        // power-syntax check and the split below.
        if (trimmed.Length == 0) return "\"\"";

        if (LooksLikePowerQuery(trimmed)) return trimmed;
        // ToFtsFallbackQuery returns null only for text with no terms; the ?? keeps the return
        // value non-null.
        return ToFtsFallbackQuery(trimmed) ?? trimmed;
    }

    /// <summary>
    /// Any of the characters : " * ( ) anywhere, or a whitespace-separated token exactly equal to
    /// upper-case AND, OR, NOT or NEAR, counts as power syntax. Lower-case words stay plain text,
    /// which matches FTS5, where only upper-case operators are keywords. Example: 'rock AND roll'
    /// passes through unchanged, while 'rock and roll' becomes three prefix terms.
    /// </summary>
    private static bool LooksLikePowerQuery(string query)
    {
        if (query.AsSpan().IndexOfAny(":\"*()") >= 0) return true;
        foreach (var token in query.Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries))
        {
            if (token is "AND" or "OR" or "NOT" or "NEAR") return true;
        }
        return false;
    }

    /// <summary>
    /// Splits on whitespace, doubles any double quote inside a term, wraps each term in quotes and
    /// appends *, so each term becomes a prefix search and FTS5 ANDs them together. Example: 'ac/dc
    /// back' becomes "ac/dc"* "back"*, and the term 12" becomes "12"""*. Returns null when the text
    /// holds no terms.
    /// </summary>
    private static string? ToFtsFallbackQuery(string value)
    {
        var terms = value.Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries)
                         .Select(t => "\"" + t.Replace("\"", "\"\"") + "\"*");
        var joined = string.Join(' ', terms);
        return joined.Length == 0 ? null : joined;
    }

    // SortColumn enum maps 1:1 to the actual column; everything else is a
    // hardcoded SQL fragment, so user input never reaches the query text.
    private static string OrderClause(LibrarySortColumn column, bool descending)
    {
        // The chosen direction applies only to the first key; every tie-breaker sorts ascending,
        // and each branch ends with id so the order is total. Text keys use NOCASE, which folds
        // only ASCII letters, so Abba and abba sort together. Example: Year descending gives year
        // DESC, artist, album, track_number, id. Any enum value not listed falls back to artist,
        // album, track_number, title, id and ignores descending.
        var dir = descending ? "DESC" : "ASC";
        return column switch
        {
            LibrarySortColumn.Title    => $"title COLLATE NOCASE {dir}, id",
            LibrarySortColumn.Artist   => $"artist COLLATE NOCASE {dir}, album, track_number, title, id",
            LibrarySortColumn.Album    => $"album COLLATE NOCASE {dir}, track_number, title, id",
            LibrarySortColumn.Genre    => $"genre COLLATE NOCASE {dir}, artist, album, track_number, id",
            LibrarySortColumn.Year     => $"year {dir}, artist, album, track_number, id",
            LibrarySortColumn.Duration => $"duration_seconds {dir}, id",
            LibrarySortColumn.Codec    => $"codec COLLATE NOCASE {dir}, id",
            LibrarySortColumn.TrackNumber => $"track_number {dir}, id",
            LibrarySortColumn.Folder   => $"path COLLATE NOCASE {dir}, id",
            _                          => "artist, album, track_number, title, id",
        };
    }

    /// <summary>
    /// Computes one aggregate row over valid files. NULLIF turns empty strings into NULL, so a
    /// blank artist, album or genre is not counted as one distinct value. COALESCE maps the sums of
    /// an empty library to 0, so GetInt64 and GetDouble never read NULL.
    /// </summary>
    public async Task<LibraryStats> GetStatsAsync(CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT
                COUNT(*) AS total_files,
                COUNT(DISTINCT NULLIF(artist, '')) AS total_artists,
                COUNT(DISTINCT NULLIF(album, '')) AS total_albums,
                COUNT(DISTINCT NULLIF(genre, '')) AS total_genres,
                COALESCE(SUM(file_size), 0) AS total_size,
                COALESCE(SUM(duration_seconds), 0) AS total_duration
            FROM media_files WHERE is_valid = 1
            """;
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // An aggregate query without GROUP BY always yields exactly one row, even over an empty
        // table, so the result of ReadAsync is not checked.
        await reader.ReadAsync(ct);
        return new LibraryStats
        {
            TotalFiles = reader.GetInt32(0),
            TotalArtists = reader.GetInt32(1),
            TotalAlbums = reader.GetInt32(2),
            TotalGenres = reader.GetInt32(3),
            TotalSizeBytes = reader.GetInt64(4),
            TotalDurationSeconds = reader.GetDouble(5)
        };
    }

    /// <summary>
    /// Flags as invalid each valid row inside the folder's scope whose path is absent from
    /// validPaths; rows outside the scope and rows already invalid are left alone. Membership uses
    /// validPaths' own comparer, so paths must be spelled exactly as stored. Example: non-recursive
    /// /music holding /music/a.mp3 and /music/b.mp3, with validPaths {/music/a.mp3}, invalidates
    /// only b.mp3. Rows stay in the table, and an upsert with IsValid true restores them.
    /// </summary>
    public async Task MarkFilesInvalidByFolderAsync(
        LibraryFolder folder,
        IReadOnlySet<string> validPaths,
        CancellationToken ct = default)
    {
        await _semaphore.WaitAsync(ct);
        try
        {
            await using var conn = await OpenConnectionAsync(ct);

            // Collect existing valid paths under this folder
            await using var selectCmd = conn.CreateCommand();
            // folder.Recursive decides whether nested subfolders count as inside; when it is
            // false, only direct children are candidates.
            var scopeClause = AddFolderScope(selectCmd, folder.Path, folder.Recursive);
            selectCmd.CommandText = $"SELECT path FROM media_files WHERE {scopeClause} AND is_valid = 1";

            var toInvalidate = new List<string>();
            await using var reader = await selectCmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var dbPath = reader.GetString(0);
                if (!validPaths.Contains(dbPath))
                    toInvalidate.Add(dbPath);
            }

            // With nothing to change, the method returns before any update and without logging;
            // the finally block still releases the semaphore.
            if (toInvalidate.Count == 0) return;

            // Update one-by-one
            foreach (var path in toInvalidate)
            {
                // Each UPDATE fires media_fts_au, which removes and re-adds that row's index entry
                // with the same text. Searches exclude the row through their is_valid condition,
                // not through the index.
                await using var updateCmd = conn.CreateCommand();
                updateCmd.CommandText = "UPDATE media_files SET is_valid = 0 WHERE path = @path";
                updateCmd.Parameters.AddWithValue("@path", path);
                await updateCmd.ExecuteNonQueryAsync(ct);
            }

            _logger.LogInformation("Marked {Count} files as invalid in folder {Folder}",
                toInvalidate.Count, folder.Path);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// An unknown path affects zero rows without error, and the logged row count is the only sign
    /// of it. Matching is exact, as in GetMediaFileByPathAsync.
    /// </summary>
    public async Task MarkFileInvalidByPathAsync(string filePath, CancellationToken ct = default)
    {
        await _semaphore.WaitAsync(ct);
        try
        {
            await using var conn = await OpenConnectionAsync(ct);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE media_files SET is_valid = 0 WHERE path = @path";
            cmd.Parameters.AddWithValue("@path", filePath);
            var rows = await cmd.ExecuteNonQueryAsync(ct);
            _logger.LogInformation("[DB] MarkFileInvalidByPath path={Path} rowsAffected={Rows}", filePath, rows);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public async Task DeleteMediaFilesByFolderAsync(
        LibraryFolder folder,
        IReadOnlyList<LibraryFolder> keep,
        CancellationToken ct = default)
    {
        await _semaphore.WaitAsync(ct);
        try
        {
            await using var conn = await OpenConnectionAsync(ct);
            await using var cmd = conn.CreateCommand();

            var parts = new List<string> { AddFolderScope(cmd, folder.Path, folder.Recursive, "@prefix") };
            for (var i = 0; i < keep.Count; i++)
            {
                parts.Add("NOT " + AddFolderScope(cmd, keep[i].Path, keep[i].Recursive, $"@keep{i}"));
            }

            cmd.CommandText = "DELETE FROM media_files WHERE " + string.Join(" AND ", parts);
            var rows = await cmd.ExecuteNonQueryAsync(ct);
            _logger.LogInformation("Deleted {Count} media files for folder {Folder}", rows, folder.Path);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    // --- Library Folders ---

    public async Task InsertFolderAsync(LibraryFolder folder, CancellationToken ct = default)
    {
        // A plain INSERT: the UNIQUE constraint on path and the primary key on id make a repeated
        // folder throw SqliteException instead of replacing the row. Booleans are stored as 1 or 0
        // and a missing LastScanned as NULL; ReadLibraryFolder reverses both.
        await _semaphore.WaitAsync(ct);
        try
        {
            await using var conn = await OpenConnectionAsync(ct);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO library_folders (id, path, recursive, watch_enabled, last_scanned)
                VALUES (@id, @path, @recursive, @watch, @lastScanned)
                """;
            cmd.Parameters.AddWithValue("@id", folder.Id.ToString());
            cmd.Parameters.AddWithValue("@path", folder.Path);
            cmd.Parameters.AddWithValue("@recursive", folder.Recursive ? 1 : 0);
            cmd.Parameters.AddWithValue("@watch", folder.WatchEnabled ? 1 : 0);
            // The round-trip 'O' format keeps the DateTime's Kind and full precision as text, so
            // ParseUtc with RoundtripKind restores the same Kind on reading.
            cmd.Parameters.AddWithValue("@lastScanned", folder.LastScanned?.ToString("O") ?? (object)DBNull.Value);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public async Task<IReadOnlyList<LibraryFolder>> GetAllFoldersAsync(CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct);
        await using var cmd = conn.CreateCommand();
        // Sorted by path under SQLite's binary comparison, so upper-case letters sort before
        // lower-case ones.
        cmd.CommandText = "SELECT * FROM library_folders ORDER BY path";
        var results = new List<LibraryFolder>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            results.Add(ReadLibraryFolder(reader));
        return results;
    }

    public async Task<LibraryFolder?> GetFolderByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM library_folders WHERE id = @id";
        cmd.Parameters.AddWithValue("@id", id.ToString());
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        return await reader.ReadAsync(ct) ? ReadLibraryFolder(reader) : null;
    }

    /// <summary>
    /// Removes only the library_folders row. media_files has no foreign key to folders, so files
    /// scanned from this folder stay in media_files; DeleteMediaFilesByFolderAsync is the method
    /// that removes them.
    /// </summary>
    public async Task DeleteFolderAsync(Guid id, CancellationToken ct = default)
    {
        await _semaphore.WaitAsync(ct);
        try
        {
            await using var conn = await OpenConnectionAsync(ct);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM library_folders WHERE id = @id";
            cmd.Parameters.AddWithValue("@id", id.ToString());
            await cmd.ExecuteNonQueryAsync(ct);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Updates nothing when no folder has this id. The value is stored in round-trip format, as in
    /// InsertFolderAsync.
    /// </summary>
    public async Task UpdateFolderLastScannedAsync(Guid id, DateTime scanned, CancellationToken ct = default)
    {
        await _semaphore.WaitAsync(ct);
        try
        {
            await using var conn = await OpenConnectionAsync(ct);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE library_folders SET last_scanned = @scanned WHERE id = @id";
            cmd.Parameters.AddWithValue("@id", id.ToString());
            cmd.Parameters.AddWithValue("@scanned", scanned.ToString("O"));
            await cmd.ExecuteNonQueryAsync(ct);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    // --- Playlists ---

    public async Task InsertPlaylistAsync(Playlist playlist, CancellationToken ct = default)
    {
        // Writes the playlist row, then each entry of Tracks at positions 0, 1, 2 and so on in
        // list order, through InsertPlaylistInternalAsync. A duplicate playlist id, or a track id
        // already present in any playlist, throws on the primary key.
        await _semaphore.WaitAsync(ct);
        try
        {
            await using var conn = await OpenConnectionAsync(ct);
            await InsertPlaylistInternalAsync(conn, playlist, ct);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Overwrites every metadata column in one UPDATE and stamps updated_at with the current UTC
    /// time; created_at and the track rows are not touched. An unknown id updates nothing. Mode is
    /// stored by its enum name, and a null shuffleOrder sets the stored order to NULL.
    /// </summary>
    public async Task UpdatePlaylistMetadataAsync(
        Guid id,
        string name,
        PlaybackMode mode,
        int currentIndex,
        List<int>? shuffleOrder,
        string? sourcePath,
        bool isFavorite,
        bool isTransient,
        Guid? ownerPlayerId,
        CancellationToken ct = default)
    {
        await _semaphore.WaitAsync(ct);
        try
        {
            await using var conn = await OpenConnectionAsync(ct);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                UPDATE playlists SET name=@name, mode=@mode, current_index=@idx,
                    shuffle_order=@shuffle, source_path=@source, is_favorite=@fav,
                    is_transient=@transient, owner_player_id=@owner, updated_at=@updated
                WHERE id=@id
                """;
            cmd.Parameters.AddWithValue("@id", id.ToString());
            cmd.Parameters.AddWithValue("@name", name);
            cmd.Parameters.AddWithValue("@mode", mode.ToString());
            cmd.Parameters.AddWithValue("@idx", currentIndex);
            // A non-null order is stored as a JSON array of ints, for example [2,0,1], through the
            // MediaJsonContext metadata that ReadPlaylistMetadata also uses to read it back.
            cmd.Parameters.AddWithValue("@shuffle", shuffleOrder is null ? DBNull.Value : JsonSerializer.Serialize(shuffleOrder, MediaJsonContext.Default.ListInt32));
            cmd.Parameters.AddWithValue("@source", sourcePath ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@fav", isFavorite ? 1 : 0);
            cmd.Parameters.AddWithValue("@transient", isTransient ? 1 : 0);
            cmd.Parameters.AddWithValue("@owner", ownerPlayerId?.ToString() ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@updated", DateTime.UtcNow.ToString("O"));
            await cmd.ExecuteNonQueryAsync(ct);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// The playlist's playlist_tracks rows are removed with it through ON DELETE CASCADE. That
    /// cascade works only because OpenConnectionAsync turns on foreign keys for this connection.
    /// </summary>
    public async Task DeletePlaylistAsync(Guid id, CancellationToken ct = default)
    {
        await _semaphore.WaitAsync(ct);
        try
        {
            await using var conn = await OpenConnectionAsync(ct);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM playlists WHERE id = @id";
            cmd.Parameters.AddWithValue("@id", id.ToString());
            await cmd.ExecuteNonQueryAsync(ct);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Uses the same loader as MigratePlaylistAsync and returns null for an unknown id.
    /// </summary>
    public async Task<Playlist?> GetPlaylistAsync(Guid id, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct);
        return await GetPlaylistInternalAsync(conn, id, ct);
    }

    /// <summary>
    /// Sorted by name under binary comparison. Metadata is read in one pass, then tracks are loaded
    /// with one query per playlist on the same connection, so n playlists cost n + 1 queries.
    /// </summary>
    public async Task<IReadOnlyList<Playlist>> GetAllPlaylistsAsync(CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM playlists ORDER BY name";
        var playlists = new List<Playlist>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var p = ReadPlaylistMetadata(reader);
            playlists.Add(p);
        }

        foreach (var p in playlists)
        {
            var tracks = await GetPlaylistTracksInternalAsync(conn, p.Id, ct);
            p.Tracks.AddRange(tracks);
        }

        return playlists;
    }

    /// <summary>
    /// Assigns consecutive positions starting at startPosition, in enumeration order. Example:
    /// startPosition 5 with three tracks writes positions 5, 6 and 7. Existing rows keep their
    /// positions because nothing here renumbers them, and reads order by position.
    /// </summary>
    public async Task InsertPlaylistTracksAsync(Guid playlistId, IEnumerable<Track> tracks, int startPosition, CancellationToken ct = default)
    {
        await _semaphore.WaitAsync(ct);
        try
        {
            await using var conn = await OpenConnectionAsync(ct);
            var pos = startPosition;
            foreach (var track in tracks)
            {
                await InsertPlaylistTrackInternalAsync(conn, playlistId, track, pos, ct);
                pos++;
            }
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Each id is deleted only when it belongs to playlistId, so ids from another playlist, or ids
    /// not found, are skipped without error. Positions of the remaining rows are not compacted; the
    /// gaps are harmless because reads order by position.
    /// </summary>
    public async Task DeletePlaylistTracksAsync(Guid playlistId, IEnumerable<Guid> trackIds, CancellationToken ct = default)
    {
        await _semaphore.WaitAsync(ct);
        try
        {
            await using var conn = await OpenConnectionAsync(ct);
            foreach (var trackId in trackIds)
            {
                await using var cmd = conn.CreateCommand();
                cmd.CommandText = "DELETE FROM playlist_tracks WHERE id = @id AND playlist_id = @pid";
                cmd.Parameters.AddWithValue("@id", trackId.ToString());
                cmd.Parameters.AddWithValue("@pid", playlistId.ToString());
                await cmd.ExecuteNonQueryAsync(ct);
            }
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>Replaces all tracks for a playlist: deletes old rows then inserts new ones.</summary>
    public async Task ReplacePlaylistTracksAsync(Guid playlistId, IReadOnlyList<Track> tracks, CancellationToken ct = default)
    {
        // Both steps run inside one transaction. If an insert throws before CommitAsync, disposing
        // the transaction rolls the delete back and the old rows remain. New positions run from 0
        // to tracks.Count - 1.
        await _semaphore.WaitAsync(ct);
        try
        {
            await using var conn = await OpenConnectionAsync(ct);

            await using var tx = await conn.BeginTransactionAsync(ct);

            // Delete old track rows
            await using var delCmd = conn.CreateCommand();
            delCmd.CommandText = "DELETE FROM playlist_tracks WHERE playlist_id = @pid";
            delCmd.Parameters.AddWithValue("@pid", playlistId.ToString());
            await delCmd.ExecuteNonQueryAsync(ct);

            // Insert current tracks at their new positions
            for (var pos = 0; pos < tracks.Count; pos++)
                await InsertPlaylistTrackInternalAsync(conn, playlistId, tracks[pos], pos, ct);

            await tx.CommitAsync(ct);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Removes every track row of the playlist but keeps the playlist row and its metadata,
    /// including current_index.
    /// </summary>
    public async Task ClearPlaylistTracksAsync(Guid playlistId, CancellationToken ct = default)
    {
        await _semaphore.WaitAsync(ct);
        try
        {
            await using var conn = await OpenConnectionAsync(ct);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM playlist_tracks WHERE playlist_id = @pid";
            cmd.Parameters.AddWithValue("@pid", playlistId.ToString());
            await cmd.ExecuteNonQueryAsync(ct);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Inserts the playlist only when no row with its id exists. An existing row is left untouched,
    /// whatever its contents, and the incoming playlist is discarded. Holding the semaphore across
    /// the check and the insert stops another write through this instance from coming between them.
    /// </summary>
    public async Task MigratePlaylistAsync(Playlist playlist, CancellationToken ct = default)
    {
        await _semaphore.WaitAsync(ct);
        try
        {
            await using var conn = await OpenConnectionAsync(ct);
            var existing = await GetPlaylistInternalAsync(conn, playlist.Id, ct);
            if (existing is not null)
                return;

            await InsertPlaylistInternalAsync(conn, playlist, ct);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    // --- Private Helpers ---

    private static async Task CreateSchemaAsync(SqliteConnection conn, CancellationToken ct)
    {
        // Each statement uses IF NOT EXISTS, so running the batch on every start changes nothing
        // for an existing file, but it never alters a table that already exists;
        // MigrateSchemaAsync adds later columns. media_fts is external-content, so the triggers
        // must pass both new values and, for deletes and updates, the old ones. Rows that existed
        // before the index are loaded by the rebuild in EnsureFtsPopulatedAsync. The tokenizer
        // stems English words, folds case and strips diacritics, so Beyoncé matches beyonce.
        await ExecuteNonQueryAsync(conn, """
            CREATE TABLE IF NOT EXISTS media_files (
                id TEXT PRIMARY KEY,
                path TEXT UNIQUE NOT NULL,
                title TEXT,
                artist TEXT,
                album TEXT,
                genre TEXT,
                year INTEGER,
                track_number INTEGER,
                duration_seconds REAL,
                sample_rate INTEGER,
                channels INTEGER,
                bits_per_sample INTEGER,
                codec TEXT,
                file_size INTEGER,
                last_modified TEXT,
                last_scanned TEXT,
                is_valid INTEGER DEFAULT 1
            );

            CREATE TABLE IF NOT EXISTS library_folders (
                id TEXT PRIMARY KEY,
                path TEXT UNIQUE NOT NULL,
                recursive INTEGER DEFAULT 1,
                watch_enabled INTEGER DEFAULT 0,
                last_scanned TEXT
            );

            CREATE TABLE IF NOT EXISTS playlists (
                id TEXT PRIMARY KEY,
                name TEXT NOT NULL,
                mode TEXT NOT NULL DEFAULT 'Sequential',
                current_index INTEGER DEFAULT -1,
                shuffle_order TEXT,
                source_path TEXT,
                is_favorite INTEGER DEFAULT 0,
                is_transient INTEGER DEFAULT 0,
                owner_player_id TEXT,
                created_at TEXT,
                updated_at TEXT
            );

            CREATE TABLE IF NOT EXISTS playlist_tracks (
                id TEXT PRIMARY KEY,
                playlist_id TEXT NOT NULL,
                path TEXT NOT NULL,
                title TEXT,
                artist TEXT,
                album TEXT,
                duration_seconds REAL,
                is_stream INTEGER DEFAULT 0,
                position INTEGER NOT NULL,
                FOREIGN KEY (playlist_id) REFERENCES playlists(id) ON DELETE CASCADE
            );

            CREATE INDEX IF NOT EXISTS idx_media_path ON media_files(path);
            CREATE INDEX IF NOT EXISTS idx_media_artist ON media_files(artist);
            CREATE INDEX IF NOT EXISTS idx_media_album ON media_files(album);
            CREATE INDEX IF NOT EXISTS idx_media_genre ON media_files(genre);
            CREATE INDEX IF NOT EXISTS idx_media_year ON media_files(year);
            CREATE INDEX IF NOT EXISTS idx_media_duration ON media_files(duration_seconds);
            CREATE INDEX IF NOT EXISTS idx_media_title ON media_files(title);
            CREATE INDEX IF NOT EXISTS idx_pt_playlist ON playlist_tracks(playlist_id);

            -- Full-text search index over media_files. External-content: the FTS table
            -- holds tokens only, real text lives in media_files. Triggers below keep
            -- them in sync; backfill in MigrateSchemaAsync handles existing rows.
            CREATE VIRTUAL TABLE IF NOT EXISTS media_fts USING fts5(
                title, artist, album, genre, path,
                content='media_files',
                content_rowid='rowid',
                tokenize='porter unicode61 remove_diacritics 2'
            );

            CREATE TRIGGER IF NOT EXISTS media_fts_ai AFTER INSERT ON media_files BEGIN
                INSERT INTO media_fts(rowid, title, artist, album, genre, path)
                VALUES (new.rowid, new.title, new.artist, new.album, new.genre, new.path);
            END;

            CREATE TRIGGER IF NOT EXISTS media_fts_ad AFTER DELETE ON media_files BEGIN
                INSERT INTO media_fts(media_fts, rowid, title, artist, album, genre, path)
                VALUES ('delete', old.rowid, old.title, old.artist, old.album, old.genre, old.path);
            END;

            CREATE TRIGGER IF NOT EXISTS media_fts_au AFTER UPDATE ON media_files BEGIN
                INSERT INTO media_fts(media_fts, rowid, title, artist, album, genre, path)
                VALUES ('delete', old.rowid, old.title, old.artist, old.album, old.genre, old.path);
                INSERT INTO media_fts(rowid, title, artist, album, genre, path)
                VALUES (new.rowid, new.title, new.artist, new.album, new.genre, new.path);
            END;
            """, ct);

        // Runs after the CREATE TABLE batch, so the playlists table exists for the ALTER
        // statements.
        await MigrateSchemaAsync(conn, ct);
    }

    /// <summary>
    /// Each ALTER has its own try block, so a column that already exists, which makes SQLite throw
    /// a duplicate-column error, does not stop the remaining ones. Existing rows get the DEFAULT of
    /// each new column: old playlists read as not favourite and not transient, and owner_player_id
    /// reads as NULL.
    /// </summary>
    private static async Task MigrateSchemaAsync(SqliteConnection conn, CancellationToken ct)
    {
        // Ignore errors if columns already exist (CREATE TABLE IF NOT EXISTS won't add missing columns)
        try { await ExecuteNonQueryAsync(conn, "ALTER TABLE playlists ADD COLUMN is_favorite INTEGER DEFAULT 0", ct); } catch (SqliteException) { }
        try { await ExecuteNonQueryAsync(conn, "ALTER TABLE playlists ADD COLUMN is_transient INTEGER DEFAULT 0", ct); } catch (SqliteException) { }
        try { await ExecuteNonQueryAsync(conn, "ALTER TABLE playlists ADD COLUMN owner_player_id TEXT", ct); } catch (SqliteException) { }
    }

    /// <summary>
    /// Opens a connection with pragmas that must be set per-connection (foreign
    /// keys are otherwise silently off for every new connection in the pool).
    /// </summary>
    private async Task<SqliteConnection> OpenConnectionAsync(CancellationToken ct)
    {
        // The caller owns the returned connection and must dispose it; with pooling on, disposing
        // it hands it back to the pool.
        var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA foreign_keys=ON;";
            await cmd.ExecuteNonQueryAsync(ct);
        }
        return conn;
    }

    /// <summary>
    /// Runs SQL that returns no result. The schema batch depends on this running several
    /// semicolon-separated statements in one call.
    /// </summary>
    private static async Task ExecuteNonQueryAsync(SqliteConnection conn, string sql, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// created_at and updated_at get the same UTC instant. Tracks go in list order at positions 0
    /// to Count - 1 on the same connection, each through InsertPlaylistTrackInternalAsync.
    /// </summary>
    private async Task InsertPlaylistInternalAsync(SqliteConnection conn, Playlist playlist, CancellationToken ct)
    {
        var now = DateTime.UtcNow.ToString("O");
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "INSERT INTO playlists (id, name, mode, current_index, shuffle_order, source_path, is_favorite, is_transient, owner_player_id, created_at, updated_at)\nVALUES (@id, @name, @mode, @idx, @shuffle, @source, @fav, @transient, @owner, @created, @updated)";
            cmd.Parameters.AddWithValue("@id", playlist.Id.ToString());
            cmd.Parameters.AddWithValue("@name", playlist.Name);
            cmd.Parameters.AddWithValue("@mode", playlist.Mode.ToString());
            cmd.Parameters.AddWithValue("@idx", playlist.CurrentIndex);
            cmd.Parameters.AddWithValue("@shuffle", playlist.ShuffleOrder is null ? DBNull.Value : JsonSerializer.Serialize(playlist.ShuffleOrder, MediaJsonContext.Default.ListInt32));
            cmd.Parameters.AddWithValue("@source", playlist.SourcePath ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@fav", playlist.IsFavorite ? 1 : 0);
            cmd.Parameters.AddWithValue("@transient", playlist.IsTransient ? 1 : 0);
            cmd.Parameters.AddWithValue("@owner", playlist.OwnerPlayerId?.ToString() ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@created", now);
            cmd.Parameters.AddWithValue("@updated", now);
            await cmd.ExecuteNonQueryAsync(ct);

            for (var i = 0; i < playlist.Tracks.Count; i++)
                await InsertPlaylistTrackInternalAsync(conn, playlist.Id, playlist.Tracks[i], i, ct);
        }
    }

    /// <summary>
    /// Track.Duration is stored as seconds in a REAL column, and ReadPlaylistTrack rebuilds it with
    /// new Duration(seconds). The position is whatever the caller passes, with no check against
    /// existing rows.
    /// </summary>
    private static async Task InsertPlaylistTrackInternalAsync(SqliteConnection conn, Guid playlistId, Track track, int position, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO playlist_tracks (id, playlist_id, path, title, artist, album, duration_seconds, is_stream, position)
            VALUES (@id, @pid, @path, @title, @artist, @album, @duration, @isStream, @position)
            """;
        cmd.Parameters.AddWithValue("@id", track.Id.ToString());
        cmd.Parameters.AddWithValue("@pid", playlistId.ToString());
        cmd.Parameters.AddWithValue("@path", track.Path);
        cmd.Parameters.AddWithValue("@title", track.Title);
        cmd.Parameters.AddWithValue("@artist", track.Artist);
        cmd.Parameters.AddWithValue("@album", track.Album);
        cmd.Parameters.AddWithValue("@duration", track.Duration.TotalSeconds);
        cmd.Parameters.AddWithValue("@isStream", track.IsStream ? 1 : 0);
        cmd.Parameters.AddWithValue("@position", position);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Returns null without querying tracks when no playlist row exists; otherwise it joins the
    /// metadata and the ordered tracks into one Playlist.
    /// </summary>
    private async Task<Playlist?> GetPlaylistInternalAsync(SqliteConnection conn, Guid id, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM playlists WHERE id = @id";
        cmd.Parameters.AddWithValue("@id", id.ToString());
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) return null;

        var playlist = ReadPlaylistMetadata(reader);
        var tracks = await GetPlaylistTracksInternalAsync(conn, id, ct);
        playlist.Tracks.AddRange(tracks);
        return playlist;
    }

    /// <summary>
    /// Rows come back by ascending position, so gaps left by deletes, or offsets from
    /// InsertPlaylistTracksAsync, become a plain list order. Rows with equal positions have no
    /// defined order among themselves.
    /// </summary>
    private static async Task<List<Track>> GetPlaylistTracksInternalAsync(SqliteConnection conn, Guid playlistId, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM playlist_tracks WHERE playlist_id = @pid ORDER BY position";
        cmd.Parameters.AddWithValue("@pid", playlistId.ToString());
        var tracks = new List<Track>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            tracks.Add(ReadPlaylistTrack(reader));
        return tracks;
    }

    /// <summary>
    /// RoundtripKind restores the Kind encoded by the 'O' format: a trailing Z gives Utc, an offset
    /// gives Local, and no marker gives Unspecified. A value stored without Z is not converted to
    /// UTC.
    /// </summary>
    private static DateTime ParseUtc(string value)
        => DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    /// <summary>
    /// Builds a SQL path-scope clause that matches files in a folder and, when
    /// recursive, its subfolders. Restricts to a path separator boundary so sibling
    /// folders that share a prefix (e.g. <c>C:\Foo</c> vs <c>C:\FooBar</c>) are not matched.
    /// </summary>
    private static string AddFolderScope(SqliteCommand cmd, string folderPath, bool recursive, string paramName = "@prefix")
    {
        // Normalize so the LIKE pattern uses a consistent trailing separator
        // regardless of whether the caller's path ended with one.
        var ordinal = Path.TrimEndingDirectorySeparator(folderPath);
        // Example: /music/ and /music both become /music/ before escaping. A root such as /
        // already ends in a separator and is kept as it is.
        if (!Path.EndsInDirectorySeparator(ordinal))
            ordinal += Path.DirectorySeparatorChar;

        // Example: /my_music/ escapes to /my!_music/ and binds /my!_music/%, so under ESCAPE '!'
        // the underscore matches only itself. The separator is the runtime platform's, so stored
        // paths must use the same one to match.
        var escaped = EscapeLike(ordinal);
        cmd.Parameters.AddWithValue(paramName, escaped + "%");

        // A recursive scope needs only the prefix pattern. A non-recursive scope also binds
        // paramName plus Deep, which is the prefix, any text, a separator and any text, and
        // excludes those matches. With /music/ it keeps /music/a.mp3 but drops /music/sub/b.mp3.
        if (recursive)
            return $"path LIKE {paramName} ESCAPE '!'";

        cmd.Parameters.AddWithValue(paramName + "Deep",
            escaped + "%" + Path.DirectorySeparatorChar + "%");
        return $"(path LIKE {paramName} ESCAPE '!' AND path NOT LIKE {paramName}Deep ESCAPE '!')";
    }

    /// <summary>Escapes LIKE wildcards so a literal <c>%</c> or <c>_</c> in a path is not treated as a wildcard.</summary>
    private static string EscapeLike(string value)
        => value.Replace("!", "!!").Replace("%", "!%").Replace("_", "!_");

    /// <summary>
    /// Columns are found by name, so the column order of SELECT * does not matter. NULL text
    /// becomes an empty string, NULL year and track number stay null, other NULL numbers become 0
    /// and NULL dates become default(DateTime). is_valid counts as valid only when it is exactly 1,
    /// and Guid.Parse throws if id is not a GUID string.
    /// </summary>
    private static MediaFile ReadMediaFile(SqliteDataReader reader)
    {
        return new MediaFile
        {
            Id = Guid.Parse(reader.GetString(reader.GetOrdinal("id"))),
            Path = reader.GetString(reader.GetOrdinal("path")),
            Title = GetStringOrEmpty(reader, "title"),
            Artist = GetStringOrEmpty(reader, "artist"),
            Album = GetStringOrEmpty(reader, "album"),
            Genre = GetStringOrEmpty(reader, "genre"),
            Year = reader.IsDBNull(reader.GetOrdinal("year")) ? null : reader.GetInt32(reader.GetOrdinal("year")),
            TrackNumber = reader.IsDBNull(reader.GetOrdinal("track_number")) ? null : reader.GetInt32(reader.GetOrdinal("track_number")),
            DurationSeconds = reader.IsDBNull(reader.GetOrdinal("duration_seconds")) ? 0.0 : reader.GetDouble(reader.GetOrdinal("duration_seconds")),
            SampleRate = reader.IsDBNull(reader.GetOrdinal("sample_rate")) ? 0 : reader.GetInt32(reader.GetOrdinal("sample_rate")),
            Channels = reader.IsDBNull(reader.GetOrdinal("channels")) ? 0 : reader.GetInt32(reader.GetOrdinal("channels")),
            BitsPerSample = reader.IsDBNull(reader.GetOrdinal("bits_per_sample")) ? 0 : reader.GetInt32(reader.GetOrdinal("bits_per_sample")),
            Codec = GetStringOrEmpty(reader, "codec"),
            FileSize = reader.IsDBNull(reader.GetOrdinal("file_size")) ? 0 : reader.GetInt64(reader.GetOrdinal("file_size")),
            LastModified = reader.IsDBNull(reader.GetOrdinal("last_modified")) ? default : ParseUtc(reader.GetString(reader.GetOrdinal("last_modified"))),
            LastScanned = reader.IsDBNull(reader.GetOrdinal("last_scanned")) ? default : ParseUtc(reader.GetString(reader.GetOrdinal("last_scanned"))),
            IsValid = !reader.IsDBNull(reader.GetOrdinal("is_valid")) && reader.GetInt32(reader.GetOrdinal("is_valid")) == 1
        };
    }

    /// <summary>
    /// recursive and watch_enabled are read without a NULL check. InsertFolderAsync always writes
    /// both, and the table defaults fill them for any insert that leaves them out.
    /// </summary>
    private static LibraryFolder ReadLibraryFolder(SqliteDataReader reader)
    {
        return new LibraryFolder
        {
            Id = Guid.Parse(reader.GetString(reader.GetOrdinal("id"))),
            Path = reader.GetString(reader.GetOrdinal("path")),
            Recursive = reader.GetInt32(reader.GetOrdinal("recursive")) == 1,
            WatchEnabled = reader.GetInt32(reader.GetOrdinal("watch_enabled")) == 1,
            LastScanned = reader.IsDBNull(reader.GetOrdinal("last_scanned")) ? null : ParseUtc(reader.GetString(reader.GetOrdinal("last_scanned")))
        };
    }

    /// <summary>
    /// Builds the Playlist with an empty track list, and callers append the tracks. An unrecognised
    /// mode name makes Enum.TryParse fail and leaves mode at default(PlaybackMode) instead of
    /// throwing. NULL favourite and transient flags read as false, and a non-NULL owner_player_id
    /// must parse as a GUID.
    /// </summary>
    private static Playlist ReadPlaylistMetadata(SqliteDataReader reader)
    {
        var id = Guid.Parse(reader.GetString(reader.GetOrdinal("id")));
        var name = reader.GetString(reader.GetOrdinal("name"));
        _ = Enum.TryParse<PlaybackMode>(reader.GetString(reader.GetOrdinal("mode")), out var mode);
        var currentIndex = reader.GetInt32(reader.GetOrdinal("current_index"));
        var shuffleOrder = reader.IsDBNull(reader.GetOrdinal("shuffle_order"))
            ? null
            : JsonSerializer.Deserialize(reader.GetString(reader.GetOrdinal("shuffle_order")), MediaJsonContext.Default.ListInt32);
        var sourcePath = reader.IsDBNull(reader.GetOrdinal("source_path"))
            ? null
            : reader.GetString(reader.GetOrdinal("source_path"));
        var isFavorite = !reader.IsDBNull(reader.GetOrdinal("is_favorite")) && reader.GetInt32(reader.GetOrdinal("is_favorite")) == 1;
        var isTransient = !reader.IsDBNull(reader.GetOrdinal("is_transient")) && reader.GetInt32(reader.GetOrdinal("is_transient")) == 1;
        var ownerPlayerId = reader.IsDBNull(reader.GetOrdinal("owner_player_id")) ? (Guid?)null : Guid.Parse(reader.GetString(reader.GetOrdinal("owner_player_id")));

        return new Playlist(id, name)
        {
            Mode = mode,
            CurrentIndex = currentIndex,
            ShuffleOrder = shuffleOrder,
            SourcePath = sourcePath,
            IsFavorite = isFavorite,
            IsTransient = isTransient,
            OwnerPlayerId = ownerPlayerId
        };
    }

    /// <summary>
    /// NULL title, artist and album become empty strings, and a NULL duration becomes zero seconds.
    /// is_stream counts as true only when it is exactly 1.
    /// </summary>
    private static Track ReadPlaylistTrack(SqliteDataReader reader)
    {
        var id = Guid.Parse(reader.GetString(reader.GetOrdinal("id")));
        var path = reader.GetString(reader.GetOrdinal("path"));
        var title = GetStringOrEmpty(reader, "title");

        return new Track(id, path, title)
        {
            Artist = GetStringOrEmpty(reader, "artist"),
            Album = GetStringOrEmpty(reader, "album"),
            Duration = new Duration(reader.IsDBNull(reader.GetOrdinal("duration_seconds")) ? 0.0 : reader.GetDouble(reader.GetOrdinal("duration_seconds"))),
            IsStream = !reader.IsDBNull(reader.GetOrdinal("is_stream")) && reader.GetInt32(reader.GetOrdinal("is_stream")) == 1
        };
    }

    /// <summary>
    /// These names must match the upsert SQL. A null year or track number becomes NULL. Dates are
    /// written as round-trip 'O' text, so an unset default(DateTime) is stored as real timestamp
    /// text rather than NULL and reads back as the same default value.
    /// </summary>
    private static void AddMediaFileParams(SqliteCommand cmd, MediaFile file)
    {
        cmd.Parameters.AddWithValue("@id", file.Id.ToString());
        cmd.Parameters.AddWithValue("@path", file.Path);
        cmd.Parameters.AddWithValue("@title", file.Title);
        cmd.Parameters.AddWithValue("@artist", file.Artist);
        cmd.Parameters.AddWithValue("@album", file.Album);
        cmd.Parameters.AddWithValue("@genre", file.Genre);
        cmd.Parameters.AddWithValue("@year", file.Year ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@trackNumber", file.TrackNumber ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@duration", file.DurationSeconds);
        cmd.Parameters.AddWithValue("@sampleRate", file.SampleRate);
        cmd.Parameters.AddWithValue("@channels", file.Channels);
        cmd.Parameters.AddWithValue("@bitsPerSample", file.BitsPerSample);
        cmd.Parameters.AddWithValue("@codec", file.Codec);
        cmd.Parameters.AddWithValue("@fileSize", file.FileSize);
        cmd.Parameters.AddWithValue("@lastModified", file.LastModified.ToString("O"));
        cmd.Parameters.AddWithValue("@lastScanned", file.LastScanned.ToString("O"));
        cmd.Parameters.AddWithValue("@isValid", file.IsValid ? 1 : 0);
    }

    /// <summary>
    /// Looks up the ordinal once, and NULL becomes string.Empty, so callers never get null text.
    /// </summary>
    private static string GetStringOrEmpty(SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? string.Empty : reader.GetString(ordinal);
    }

    /// <summary>
    /// Only the semaphore needs freeing, since each call opens and disposes its own connection. A
    /// write method called after Dispose throws ObjectDisposedException when it waits on the
    /// disposed semaphore.
    /// </summary>
    public void Dispose()
    {
        _semaphore.Dispose();
    }
}
