/*
 * Reads audio metadata for one file into a MediaFile using ManagedBass. ReadFile first fills the
 * entity with file-system facts and uses the file name as the title. It then opens a decode-only
 * stream with device 0 selected and runs the duration, channel-format and tag readers against that
 * stream. Afterwards it frees the stream and restores the previous device. Tag reading tries an
 * ID3v2 block first, then Vorbis comments, then ID3v1, and stops at the first reader that reports
 * a value; each reader overwrites only the fields it finds.
 */
using System.Runtime.InteropServices;
using System.Text;
using ManagedBass;
using Microsoft.Extensions.Logging;
using OBMENIA.Core.Domain.Entities;

namespace OBMENIA.Media.Scanning;

public sealed class BassTagReader
{
    /// <summary>
    /// Receives warnings for files BASS cannot open or read, and debug entries for tag blocks whose
    /// parsing throws.
    /// </summary>
    private readonly ILogger<BassTagReader> _logger;

    public BassTagReader(ILogger<BassTagReader> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Builds the entity even when BASS cannot open the file, so the caller still gets path, size,
    /// timestamps and a file-name title, just without audio fields. The file must exist:
    /// FileInfo.Length is read before the try block, so a missing file throws out of this method
    /// instead of being logged.
    /// </summary>
    public MediaFile ReadFile(string filePath)
    {
        var fileInfo = new FileInfo(filePath);
        var mediaFile = new MediaFile
        {
            Path = filePath,
            Title = Path.GetFileNameWithoutExtension(filePath),
            LastModified = fileInfo.LastWriteTimeUtc,
            LastScanned = DateTime.UtcNow,
            FileSize = fileInfo.Length
        };

        // Save current device and temporarily switch to device 0 for scanning
        var oldDevice = Bass.CurrentDevice;
        // Device 0 is BASS's no-sound device, which is enough for a decode-only stream. The outer
        // finally puts the old device back, even on the early return below.
        Bass.CurrentDevice = 0;

        try
        {
            // Decode makes a stream that is only read, never played; Unicode tells BASS the path
            // is a UTF-16 string. A zero handle means failure, and the reason is in
            // Bass.LastError.
            var stream = Bass.CreateStream(filePath, 0, 0, BassFlags.Decode | BassFlags.Unicode);
            if (stream == 0)
            {
                _logger.LogWarning("Failed to create BASS stream for {Path}: {Error}", filePath, Bass.LastError);
                return mediaFile;
            }

            try
            {
                ReadDuration(stream, mediaFile);
                ReadChannelInfo(stream, mediaFile);
                ReadTags(stream, mediaFile);
            }
            finally
            {
                // Freed in its own finally so the handle is released even when a reader throws;
                // the outer catch then logs that exception.
                Bass.StreamFree(stream);
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged and swallowed here, so any fields the readers filled before
            // the failure are kept in the returned entity.
            _logger.LogWarning(ex, "Failed to read metadata for {Path}", filePath);
        }
        finally
        {
            // Restore previous device
            Bass.CurrentDevice = oldDevice;
        }

        return mediaFile;
    }

    /// <summary>
    /// ChannelGetLength reports failure as -1. Otherwise the byte length is converted to seconds,
    /// and a zero or negative result leaves DurationSeconds unchanged.
    /// </summary>
    private static void ReadDuration(int stream, MediaFile file)
    {
        var length = Bass.ChannelGetLength(stream);
        if (length != -1)
        {
            var duration = Bass.ChannelBytes2Seconds(stream, length);
            if (duration > 0)
            {
                file.DurationSeconds = duration;
            }
        }
    }

    private static void ReadChannelInfo(int stream, MediaFile file)
    {
        var info = Bass.ChannelGetInfo(stream);
        file.SampleRate = info.Frequency;
        file.Channels = info.Channels;
        // Known BASS channel types map to short codec labels. Any other type falls back to its
        // enum member name, so an unmapped type still gets a non-empty label.
        file.Codec = info.ChannelType switch
        {
            ChannelType.MP3 => "MP3",
            ChannelType.OGG => "OGG",
            ChannelType.Wave or ChannelType.WaveFloat or ChannelType.WavePCM => "WAV",
            ChannelType.FLAC or ChannelType.FLAC_OGG => "FLAC",
            ChannelType.AAC => "AAC",
            ChannelType.MP4 => "M4A",
            ChannelType.AIFF => "AIFF",
            ChannelType.WMA => "WMA",
            ChannelType.OPUS => "OPUS",
            _ => info.ChannelType.ToString()
        };

        // Determine bit depth from the source's original resolution, else from resolution flags
        var originalBits = info.OriginalResolution & 0xFFFF;
        // The low 16 bits of OriginalResolution give the source bit depth, e.g. 24 for a 24-bit
        // source. When that is 0, the decoded sample format decides: float output gives 32, 8-bit
        // output gives 8, and anything else gives 16.
        file.BitsPerSample = originalBits > 0 ? originalBits
            : (info.Resolution & Resolution.Float) != 0 ? 32
            : (info.Resolution & Resolution.Byte) != 0 ? 8
            : 16;
    }

    /// <summary>
    /// The first reader that reports a value wins, so tags of different kinds are never merged. A
    /// file whose ID3v2 block holds any non-blank text skips the Vorbis and ID3v1 readers entirely.
    /// </summary>
    private void ReadTags(int stream, MediaFile file)
    {
        // Try ID3v2 first (most common for MP3, also used for WAV/AIFF)
        if (TryReadId3v2Tags(stream, file))
        {
            return;
        }

        // Try OGG comments
        if (TryReadOggTags(stream, file))
        {
            return;
        }

        // Fall back to ID3v1
        TryReadId3v1Tags(stream, file);
    }

    /// <summary>
    /// Reads VorbisComment tags (used by OGG and FLAC-in-OGG). Keys are
    /// case-insensitive `FIELD=value` pairs.
    /// </summary>
    private bool TryReadOggTags(int stream, MediaFile file)
    {
        var tagsPtr = Bass.ChannelGetTags(stream, TagType.OGG);
        if (tagsPtr == IntPtr.Zero)
        {
            return false;
        }

        var tags = ExtractMultiStringUtf8(tagsPtr);
        if (tags.Length == 0)
        {
            return false;
        }

        // Set by any non-blank value, even for a field no case below handles, so a stream with
        // only unrecognised comments still counts as tagged and skips ID3v1.
        var found = false;
        foreach (var tag in tags)
        {
            // An entry without '=' (index -1) or with an empty key (index 0) is skipped.
            var eqIndex = tag.IndexOf('=');
            if (eqIndex <= 0)
            {
                continue;
            }

            var field = tag[..eqIndex].ToUpperInvariant();
            var value = tag[(eqIndex + 1)..];

            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            found = true;
            // When a field repeats, the last occurrence wins because each case overwrites the
            // property.
            switch (field)
            {
                case "TITLE":
                    file.Title = value;
                    break;
                case "ARTIST":
                    file.Artist = value;
                    break;
                case "ALBUM":
                    file.Album = value;
                    break;
                case "GENRE":
                    file.Genre = value;
                    break;
                case "DATE":
                    // Uses at most the first four characters, so '2021-05-03' gives 2021 and '99'
                    // gives 99. A value that does not parse leaves Year unchanged.
                    if (int.TryParse(value.AsSpan(0, Math.Min(4, value.Length)), out var year))
                    {
                        file.Year = year;
                    }
                    break;
                case "TRACKNUMBER":
                    // May be 'N' or 'N/Total'
                    if (int.TryParse(value.Split('/')[0], out var track))
                    {
                        file.TrackNumber = track;
                    }
                    break;
            }
        }

        return found;
    }

    /// <summary>
    /// Parses the raw ID3v2 block BASS points to: a 10-byte header, then frames until padding, an
    /// out-of-range frame size or the end of the tag. Returns true only when some frame decodes to
    /// non-blank text. Exceptions are logged at debug level and reported as false, so ReadTags
    /// moves on to the next format.
    /// </summary>
    private bool TryReadId3v2Tags(int stream, MediaFile file)
    {
        var tagsPtr = Bass.ChannelGetTags(stream, TagType.ID3v2);
        if (tagsPtr == IntPtr.Zero)
        {
            return false;
        }

        try
        {
            // Read ID3v2 header
            var header = new byte[10];
            Marshal.Copy(tagsPtr, header, 0, 10);

            // Check for "ID3" signature
            if (header[0] != 'I' || header[1] != 'D' || header[2] != '3')
            {
                return false;
            }

            // The tag size is a syncsafe integer: the high bit of each of its four bytes must be clear.
            if (((header[6] | header[7] | header[8] | header[9]) & 0x80) != 0)
            {
                return false;
            }

            // Header byte 3 is the major version. Bytes 6-9 hold the tag size, not counting the
            // 10-byte header; for example 00 00 02 01 gives (2 << 7) | 1 = 257 bytes.
            var version = header[3];
            var tagSize = ReadSyncSafeInt(header, 6);

            // Read tag data
            var tagData = new byte[tagSize];
            // Copies only the frame area after the header; everything below reads this managed
            // array, not unmanaged memory.
            Marshal.Copy(IntPtr.Add(tagsPtr, 10), tagData, 0, tagSize);

            var foundTags = false;
            var offset = 0;

            // The loop stops once 10 or fewer bytes remain, which is the size of one v2.3/2.4
            // frame header.
            while (offset < tagSize - 10)
            {
                // Frame header is 10 bytes in ID3v2.3/2.4, 6 bytes in ID3v2.2
                if (version >= 3)
                {
                    // ID3v2.3/2.4 frame header
                    if (offset + 10 > tagSize)
                    {
                        break;
                    }

                    var frameId = Encoding.ASCII.GetString(tagData, offset, 4);

                    // A frame ID is ASCII A-Z / 0-9 — the first byte being NUL means
                    // we have hit the zero padding that ends the tag region.
                    if (frameId[0] == '\0')
                    {
                        break;
                    }

                    // ID3v2.4 uses syncsafe integers for frame size, v2.3 uses regular
                    var frameSize = version == 4
                        ? ReadSyncSafeInt(tagData, offset + 4)
                        : (tagData[offset + 4] << 24) | (tagData[offset + 5] << 16) |
                          (tagData[offset + 6] << 8) | tagData[offset + 7];

                    // The size just read excludes this 10-byte header, whose last two flag bytes
                    // are skipped here. For example, size bytes 00 00 01 00 mean 256 in v2.3 but
                    // 128 in v2.4, where each byte carries only seven bits.
                    offset += 10; // Skip header

                    // A zero or negative size, or one running past the tag, ends parsing; values
                    // taken from earlier frames are kept.
                    if (frameSize <= 0 || offset + frameSize > tagSize)
                    {
                        break;
                    }

                    var frameData = tagData.AsSpan(offset, frameSize);
                    // Every frame goes through the text decoder. Any non-blank result sets
                    // foundTags, whether or not a case below uses that frame ID.
                    var text = ReadId3v2TextFrame(frameData);

                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        foundTags = true;
                        switch (frameId)
                        {
                            case "TIT2":
                                file.Title = text;
                                break;
                            case "TPE1":
                                file.Artist = text;
                                break;
                            case "TALB":
                                file.Album = text;
                                break;
                            case "TCON":
                                file.Genre = CleanGenre(text);
                                break;
                            case "TDRC": // ID3v2.4 year/date
                            case "TYER": // ID3v2.3 year
                                // A TDRC value such as '2004-05-12' yields 2004 from its first
                                // four characters.
                                if (int.TryParse(text.AsSpan(0, Math.Min(4, text.Length)), out var year))
                                {
                                    file.Year = year;
                                }
                                break;
                            case "TRCK":
                                // May be 'N' or 'N/Total'
                                if (int.TryParse(text.Split('/')[0], out var track))
                                {
                                    file.TrackNumber = track;
                                }
                                break;
                        }
                    }

                    offset += frameSize;
                }
                else
                {
                    // ID3v2.2 frame header (6 bytes)
                    if (offset + 6 > tagSize)
                    {
                        break;
                    }

                    var frameId = Encoding.ASCII.GetString(tagData, offset, 3);

                    // Skip the zero padding at the end of the tag region.
                    if (frameId[0] == '\0')
                    {
                        break;
                    }

                    // v2.2 frame sizes are plain 24-bit big-endian with no flag bytes; for example
                    // 00 01 00 is 256.
                    var frameSize = (tagData[offset + 3] << 16) |
                                    (tagData[offset + 4] << 8) | tagData[offset + 5];

                    offset += 6; // Skip v2.2 frame header

                    if (frameSize <= 0 || offset + frameSize > tagSize)
                    {
                        break;
                    }

                    var frameData = tagData.AsSpan(offset, frameSize);
                    var text = ReadId3v2TextFrame(frameData);

                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        foundTags = true;
                        switch (frameId)
                        {
                            case "TT2": // v2.2 Title
                                file.Title = text;
                                break;
                            case "TP1": // v2.2 Artist
                                file.Artist = text;
                                break;
                            case "TAL": // v2.2 Album
                                file.Album = text;
                                break;
                            case "TCO": // v2.2 Content type
                                file.Genre = CleanGenre(text);
                                break;
                            case "TYE": // v2.2 Year
                                if (int.TryParse(text.AsSpan(0, Math.Min(4, text.Length)), out var year))
                                {
                                    file.Year = year;
                                }
                                break;
                            case "TRK": // v2.2 Track
                                if (int.TryParse(text.Split('/')[0], out var track))
                                {
                                    file.TrackNumber = track;
                                }
                                break;
                        }
                    }

                    offset += frameSize;
                }
            }

            return foundTags;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to parse ID3v2 tags for {Path}", file.Path);
            return false;
        }
    }

    /// <summary>
    /// Reads the fixed 128-byte ID3v1 block. Its text fields are Latin-1, padded with NULs or
    /// spaces, and that padding is trimmed before use.
    /// </summary>
    private bool TryReadId3v1Tags(int stream, MediaFile file)
    {
        var tagsPtr = Bass.ChannelGetTags(stream, TagType.ID3);
        if (tagsPtr == IntPtr.Zero)
        {
            return false;
        }

        try
        {
            // ID3v1 uses fixed-length fields
            var data = new byte[128];
            Marshal.Copy(tagsPtr, data, 0, 128);

            // ID3v1 layout: [3 bytes "TAG"][30 bytes title][30 bytes artist][30 bytes album][4 bytes year][30 bytes comment][1 byte genre]
            var title = Encoding.Latin1.GetString(data, 3, 30).TrimEnd('\0', ' ');
            var artist = Encoding.Latin1.GetString(data, 33, 30).TrimEnd('\0', ' ');
            var album = Encoding.Latin1.GetString(data, 63, 30).TrimEnd('\0', ' ');
            var yearStr = Encoding.Latin1.GetString(data, 93, 4).TrimEnd('\0', ' ');
            // Comment field is data[97..127]; genre is the last byte at index 127.

            if (!string.IsNullOrWhiteSpace(title))
            {
                file.Title = title;
            }
            if (!string.IsNullOrWhiteSpace(artist))
            {
                file.Artist = artist;
            }
            if (!string.IsNullOrWhiteSpace(album))
            {
                file.Album = album;
            }
            // A blank or unparsable year, or a year of 0, leaves Year unchanged.
            if (int.TryParse(yearStr, out var year) && year > 0)
            {
                file.Year = year;
            }
            // ID3v1.1: a zero byte at 125 marks the track number stored at byte 126
            if (data[125] == 0 && data[126] != 0)
            {
                file.TrackNumber = data[126];
            }

            // Report success if we read either title or artist.
            return !string.IsNullOrWhiteSpace(title) || !string.IsNullOrWhiteSpace(artist);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to parse ID3v1 tags for {Path}", file.Path);
            return false;
        }
    }

    /// <summary>
    /// Text frames (T***) carry an encoding byte: 0 = Latin-1, 1 = UTF-16 (with BOM),
    /// 2 = UTF-16BE (ID3v2.4 only), 3 = UTF-8.
    /// </summary>
    private static string? ReadId3v2TextFrame(ReadOnlySpan<byte> data)
    {
        // Needs the encoding byte plus at least one payload byte. Shorter frames and unknown
        // encoding bytes give null, which callers treat as blank and skip.
        if (data.Length < 2)
        {
            return null;
        }

        var encoding = data[0];
        var payload = data[1..];

        // Trailing NUL terminators are trimmed so a terminated value is stored the same as an
        // unterminated one.
        return encoding switch
        {
            0 => Encoding.Latin1.GetString(payload).TrimEnd('\0'),
            1 => ReadUtf16WithBom(payload),
            2 => Encoding.BigEndianUnicode.GetString(payload).TrimEnd('\0'),
            3 => Encoding.UTF8.GetString(payload).TrimEnd('\0'),
            _ => null
        };
    }

    private static string ReadUtf16WithBom(ReadOnlySpan<byte> data)
    {
        if (data.Length < 2)
        {
            return string.Empty;
        }

        // Only FF FE selects little-endian; any other first pair is read as big-endian. The first
        // two bytes are dropped as the BOM in either case, so FF FE 41 00 gives "A".
        var encoding = (data[0] == 0xFF && data[1] == 0xFE)
            ? Encoding.Unicode
            : Encoding.BigEndianUnicode;

        return encoding.GetString(data[2..]).TrimEnd('\0');
    }

    /// <summary>
    /// Shifts the four bytes by 21, 14, 7 and 0 bits. With every high bit clear, the largest value
    /// is 2^28 - 1 (268,435,455). Callers must keep offset + 3 inside the array.
    /// </summary>
    private static int ReadSyncSafeInt(byte[] data, int offset)
    {
        return (data[offset] << 21) | (data[offset + 1] << 14) |
               (data[offset + 2] << 7) | data[offset + 3];
    }

    /// <summary>
    /// Strips a leading ID3v1 genre reference like "(13)" from "(13)Rock", keeping the genre name.
    /// </summary>
    private static string CleanGenre(string genre)
    {
        // '(13)Rock' gives 'Rock'. '(13)' alone, or '(' with no closing parenthesis, comes back
        // unchanged because nothing follows a complete reference.
        if (genre.StartsWith('('))
        {
            var endParen = genre.IndexOf(')');
            if (endParen > 0 && endParen < genre.Length - 1)
            {
                return genre[(endParen + 1)..];
            }
        }
        return genre;
    }

    /// <summary>
    /// Extracts NUL-terminated UTF-8 strings packed back to back until a final zero length.
    /// </summary>
    private static string[] ExtractMultiStringUtf8(IntPtr ptr)
    {
        if (ptr == IntPtr.Zero)
        {
            return [];
        }

        var list = new List<string>();
        var offset = 0;

        while (true)
        {
            // Reads up to the next NUL; an empty result is the extra NUL that ends the list.
            var str = Marshal.PtrToStringUTF8(IntPtr.Add(ptr, offset));
            if (string.IsNullOrEmpty(str))
            {
                break;
            }

            list.Add(str);
            // Advances by UTF-8 bytes, not chars: 'TITLE=é' is 7 chars but 8 bytes, so the next
            // string starts 9 bytes further on.
            offset += Encoding.UTF8.GetByteCount(str) + 1; // +1 for NUL
        }

        return list.ToArray();
    }
}
