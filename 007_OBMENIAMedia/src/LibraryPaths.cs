namespace OBMENIA.Media;

/// <summary>
/// Canonical form for imported path keys and library-folder matching, so the
/// same folder reaches us as the same text even when it arrives with ".."/"."
/// segments, mixed separators, trailing separators, or a drive-letter or folder
/// casing that differs from what the filesystem reports.
/// </summary>
public static class LibraryPaths
{
    /// <summary>
    /// Result never ends in a separator, except a bare root such as "C:\" where
    /// TrimEndingDirectorySeparator leaves the root intact.
    /// </summary>
    public static string Normalize(string path)
    {
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        return ResolveCasing(full);
    }

    public static bool AreSame(string a, string b) =>
        string.Equals(Trim(a), Trim(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Strictly under: a path equal to the ancestor is not under it, so "C:\Music" is not under
    /// "C:\Music\".
    /// </summary>
    public static bool IsUnder(string path, string ancestor)
    {
        string prefix = Trim(ancestor);
        // Appending the separator stops "C:\Musical\a.mp3" from matching ancestor "C:\Music".
        if (!Path.EndsInDirectorySeparator(prefix)) prefix += Path.DirectorySeparatorChar;
        string p = Trim(path);
        return p.Length > prefix.Length && p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    private static string Trim(string path) => Path.TrimEndingDirectorySeparator(path);

    /// <summary>
    /// Uppercases a drive root and walks the remaining segments, replacing each with
    /// the spelling the filesystem reports. Cheap per segment (one directory listing
    /// with early exit).
    /// </summary>
    private static string ResolveCasing(string fullPath)
    {
        string root = Path.GetPathRoot(fullPath);
        if (string.IsNullOrEmpty(root)) return fullPath;

        // Drive letters are always uppercased.
        string canonicalRoot = root.Length >= 2 && root[1] == ':'
            ? char.ToUpperInvariant(root[0]) + root.Substring(1)
            : root;

        // Root is split off first so the drive or share prefix is never looked up as a directory
        // segment.
        string rest = fullPath.Substring(root.Length);

        string[] segments = rest.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
            StringSplitOptions.RemoveEmptyEntries);

        string current = canonicalRoot;
        for (int i = 0; i < segments.Length; i++)
        {
            string? match = null;
            try
            {
                // The segment is passed as a search pattern, so the listing matches it
                // case-insensitively on Windows and returns the on-disk spelling; wildcard
                // characters in a segment would also match.
                match = Directory.EnumerateDirectories(current, segments[i]).FirstOrDefault();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // The parent isn't readable right now; treat the segment as unresolved.
            }

            // Once one segment fails, later ones are not looked up, since their parent cannot be
            // listed.
            if (match is null)
            {
                // Segment didn't resolve as a folder. It may be a file, or the folder is
                // genuinely gone; either way keep the remainder verbatim.
                return Path.Join(new[] { current }.Concat(segments.AsSpan(i).ToArray()).ToArray());
            }

            current = match;
        }
        return current;
    }
}
