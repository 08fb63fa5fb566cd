using System.Buffers.Binary;
using System.Text;

namespace OBMENIA.AirPlay.Metadata;

/// <summary>
/// Walks a minimal DMAP blob into track title, artist and album, read from the
/// `minm`/`asar`/`asal` atoms inside `mlit` containers. Anything unfamiliar is skipped, never
/// fatal: an overlong container is clamped to the remaining buffer so a truncated final atom
/// still yields whatever parsed cleanly.
/// </summary>
static class DmapParser
{
    public static AirPlayMetadata Parse(ReadOnlySpan<byte> dmap)
    {
        string? title = null;

        string? artist = null;

        string? album = null;

        Walk(dmap, ref title, ref artist, ref album, 0);

        return new AirPlayMetadata(title, artist, album);
    }

    static void Walk(ReadOnlySpan<byte> data, ref string? title, ref string? artist, ref string? album, int depth)
    {
        const int maxDepth = 4;

        var offset = 0;

        // Each atom needs an 8-byte header: a 4-char tag and a big-endian length.
        while (offset + 8 <= data.Length)
        {
            var tag = Encoding.ASCII.GetString(data.Slice(offset, 4));

            var len = (int)BinaryPrimitives.ReadUInt32BigEndian(data.Slice(offset + 4, 4));

            offset += 8;

            // A length of 2^31 or more reads as negative after the int cast, and is treated as
            // overshooting the buffer.
            if (len < 0 || offset + (long)len > data.Length)
            {
                // Descend into a container whose declared length overshoots the buffer rather than
                // bailing the whole walk, so the leaf atoms that follow its header still count.
                if (tag == "mlit" && depth < maxDepth && len > 0)
                {
                    var clamped = Math.Min(len, data.Length - offset);

                    if (clamped > 0)
                    {
                        Walk(data.Slice(offset, clamped), ref title, ref artist, ref album, depth + 1);
                    }
                }

                // Nothing after an overlong atom can be located, so the walk at this level ends.
                return;
            }

            var body = data.Slice(offset, len);

            switch (tag)
            {
                // Deeper mlit nesting falls through unparsed; maxDepth caps recursion at 4 levels.
                case "mlit" when depth < maxDepth:
                    Walk(body, ref title, ref artist, ref album, depth + 1);
                    break;
                case "minm":
                    title = Encoding.UTF8.GetString(body);
                    break;
                case "asar":
                    artist = Encoding.UTF8.GetString(body);
                    break;
                case "asal":
                    album = Encoding.UTF8.GetString(body);
                    break;
            }

            offset += len;
        }
    }
}
