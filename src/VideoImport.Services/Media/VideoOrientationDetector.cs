using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Text;
using VideoImport.Models;

namespace VideoImport.Services.Media;

/// <summary>
/// Determines whether a video is portrait or landscape by reading the container headers directly
/// (MP4 / MOV / M4V / 3GP / LRV).
///
/// The orientation is taken from the video track's <c>tkhd</c> dimensions and matrix. A recording
/// rotation stored in the matrix swaps the dimensions, so a portrait phone video whose encoded frames
/// are landscape is still reported as portrait.
///
/// Top-level boxes are skipped rather than copied, so only the moov box is read into memory. When a
/// box in front of moov cannot be skipped within the read-ahead budget, the detector reports that a
/// full read would be needed.
/// </summary>
public static class VideoOrientationDetector
{
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mov", ".m4v", ".3gp", ".3g2", ".lrv",
    };

    /// <summary>Largest moov copied into memory. Covers very long recordings with many tracks.</summary>
    private const long MaxMoovBytes = 64L * 1024 * 1024;

    /// <summary>Read-ahead budget per file so a file of unknown boxes cannot cause an unbounded read.</summary>
    private const long MaxForwardReadBytes = 4L * 1024 * 1024;

    private const int MaxTopLevelBoxes = 1_000;

    public static bool IsSupported(string fileName) =>
        SupportedExtensions.Contains(Path.GetExtension(fileName));

    /// <summary>
    /// Orientation and, when the file carries one, location from a single stream.
    /// <see cref="ProbeResult.NeedsFullRead"/> tells the caller that a complete read could add a
    /// result that the bounded header pass could not, so it is worth issuing once at most.
    /// </summary>
    public static async Task<ProbeResult> DetectAsync(Stream stream, CancellationToken cancellationToken)
    {
        // The context carries NeedsFullRead out of the walk even when it returns null or throws,
        // so the catch below can still report it.
        var context = new ReadContext();

        try
        {
            var moov = await ReadTopLevelBoxAsync(stream, "moov", context, cancellationToken);
            if (moov is null)
                return new ProbeResult(VideoOrientation.Unknown, context.NeedsFullRead);

            // Location comes from the same moov buffer, so no second read of the stream is needed.
            return new ProbeResult(ParseMoov(moov), context.NeedsFullRead, ParseLocation(moov));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // Any parse failure degrades to Unknown, but the flag is kept so the caller can still
            // decide on a full read.
            return new ProbeResult(VideoOrientation.Unknown, context.NeedsFullRead);
        }
    }

    /// <summary>
    /// Reads orientation straight from a local file. The file is only opened for reading, so an
    /// unreadable or malformed file cannot disturb the original.
    /// </summary>
    public static async Task<VideoOrientation> DetectFileAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 4096, useAsync: true);

            var result = await DetectAsync(stream, cancellationToken);
            return result.Orientation;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return VideoOrientation.Unknown;
        }
    }

    /// <summary>
    /// Walks the top level for <paramref name="wantedType"/>, seeking over everything else.
    /// On a non-seekable stream it reads those boxes with a small fixed buffer instead of allocating
    /// them whole, and records when it could not skip them within the budget.
    /// </summary>
    private static async Task<byte[]?> ReadTopLevelBoxAsync(
        Stream stream, string wantedType, ReadContext context, CancellationToken cancellationToken)
    {
        // Stays null when the length cannot be queried. Size-0 boxes then cannot be measured, and
        // the end-of-stream check is skipped.
        long? streamLength = null;

        if (stream.CanSeek)
        {
            try
            {
                streamLength = stream.Length;
            }
            catch (NotSupportedException)
            {
                // Keep the non-seekable path.
            }
        }

        var header = new byte[16];
        long position = 0;
        // Only bytes read and discarded on the non-seekable path count against this. Seeks and the
        // moov copy itself do not.
        long forwardReadBudget = MaxForwardReadBytes;
        int boxes = 0;

        // The cap ends the walk after 1,000 boxes, so a file made of many tiny boxes cannot keep
        // it looping. Budget or seek problems are flagged separately; hitting this cap just
        // returns null.
        while (boxes++ < MaxTopLevelBoxes)
        {
            if (!await ReadExactAsync(stream, header, 0, 8, cancellationToken))
                return null;

            long size = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(0, 4));
            string type = Encoding.Latin1.GetString(header, 4, 4);
            int headerSize = 8;

            // Size 1 means a 64-bit largesize follows the type, making the header 16 bytes instead
            // of 8.
            if (size == 1)
            {
                if (!await ReadExactAsync(stream, header, 8, 8, cancellationToken))
                    return null;

                size = (long)BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(8, 8));
                headerSize = 16;
            }
            else if (size == 0)
            {
                // Size 0 means the box runs to the end of the stream, which can only be measured
                // when the length is known.
                if (streamLength is null)
                    return null;

                size = streamLength.Value - position;
            }

            // A size smaller than its own header would give a negative payload length and stop the
            // walk from advancing.
            if (size < headerSize)
                return null;

            long payloadLength = size - headerSize;

            if (type == wantedType)
            {
                // A moov above 64 MB is not copied, and the result is Unknown without asking for a
                // full read.
                if (payloadLength > MaxMoovBytes)
                    return null;

                var payload = new byte[payloadLength];
                return await ReadExactAsync(stream, payload, 0, payload.Length, cancellationToken)
                    ? payload
                    : null;
            }

            bool skipped = false;

            if (stream.CanSeek)
            {
                try
                {
                    // The header is already consumed, so the seek is relative to the current
                    // position and lands on the next box.
                    stream.Seek(payloadLength, SeekOrigin.Current);
                    skipped = true;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A seek that fails here cannot be retried by reading, so a full read is
                    // requested.
                    context.NeedsFullRead = true;
                    return null;
                }
            }

            if (!skipped)
            {
                if (payloadLength > forwardReadBudget)
                {
                    // The box still has to be skipped to reach moov, but doing that means reading it.
                    context.NeedsFullRead = true;
                    return null;
                }

                forwardReadBudget -= payloadLength;

                if (!await DiscardAsync(stream, payloadLength, cancellationToken))
                    return null;
            }

            // Position is the offset from where the walk began. Size-0 boxes use it to compute
            // their remaining length.
            position += size;

            if (streamLength is not null && position >= streamLength.Value)
                return null;
        }

        return null;
    }

    private static VideoOrientation ParseMoov(byte[] moov)
    {
        // Only the first track whose handler is vide decides. Tracks that return null, such as
        // audio, are passed over.
        foreach (var trak in Children(moov, 0, moov.Length).Where(b => b.Type == "trak"))
        {
            var orientation = ParseVideoTrack(moov, trak.Start, trak.End);
            if (orientation is not null)
                return orientation.Value;
        }

        return VideoOrientation.Unknown;
    }

    private static VideoOrientation? ParseVideoTrack(byte[] data, int start, int end)
    {
        var children = Children(data, start, end).ToList();
        var mdia = children.FirstOrDefault(b => b.Type == "mdia");
        var tkhd = children.FirstOrDefault(b => b.Type == "tkhd");

        // The default tuple from FirstOrDefault has a null Type, which is how a missing box shows
        // up.
        if (mdia.Type is null || tkhd.Type is null)
            return null;

        var mdiaChildren = Children(data, mdia.Start, mdia.End).ToList();
        var hdlr = mdiaChildren.FirstOrDefault(b => b.Type == "hdlr");

        // At least 12 payload bytes are needed before handler_type can be read.
        if (hdlr.Type is null || hdlr.End - hdlr.Start < 12)
            return null;

        // hdlr is version+flags (4), pre_defined (4), handler_type (4).
        if (Encoding.ASCII.GetString(data, hdlr.Start + 8, 4) != "vide")
            return null;

        byte version = data[tkhd.Start];
        // tkhd version 1 stores creation, modification and duration as 64-bit values, which moves
        // the matrix 12 bytes later (52 instead of 40). The matrix is nine 32-bit values (36
        // bytes), followed by width and height.
        int matrix = tkhd.Start + (version == 1 ? 52 : 40);
        int dimensions = matrix + 36;

        if (dimensions + 8 > tkhd.End)
            return VideoOrientation.Unknown;

        // Width and height are 16.16 fixed point, so the shift keeps the integer part. For
        // example, 0x07800000 >> 16 gives 1920.
        long width = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(dimensions, 4)) >> 16;
        long height = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(dimensions + 4, 4)) >> 16;

        if (width == 0 || height == 0)
        {
            (width, height) = ReadSampleEntrySize(data, mdiaChildren);
        }

        if (width == 0 || height == 0)
            return VideoOrientation.Unknown;

        // A quarter-turn rotation moves the weight of the matrix's first row from m00 to m01,
        // which means the displayed frame has its width and height swapped.
        int m00 = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(matrix, 4));
        int m01 = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(matrix + 4, 4));

        // For a 90° rotation, m00 is 0 and m01 is ±0x00010000, so 1920x1080 becomes 1080x1920 and
        // is reported as portrait. The long cast keeps Math.Abs from throwing on int.MinValue.
        if (Math.Abs((long)m01) > Math.Abs((long)m00))
            (width, height) = (height, width);

        // A square frame is reported as landscape.
        return height > width
            ? VideoOrientation.Portrait
            : VideoOrientation.Landscape;
    }

    /// <summary>
    /// Falls back to the width and height of the first sample entry in stsd when tkhd carries none.
    /// Both are 16-bit values at offsets 24 and 26 of the entry.
    /// </summary>
    private static (long Width, long Height) ReadSampleEntrySize(byte[] data, List<(string Type, int Start, int End)> mdiaChildren)
    {
        var minf = mdiaChildren.FirstOrDefault(b => b.Type == "minf");
        if (minf.Type is null) return (0, 0);

        var stbl = Children(data, minf.Start, minf.End).FirstOrDefault(b => b.Type == "stbl");
        if (stbl.Type is null) return (0, 0);

        var stsd = Children(data, stbl.Start, stbl.End).FirstOrDefault(b => b.Type == "stsd");
        if (stsd.Type is null) return (0, 0);

        // stsd: version+flags (4), entry_count (4), then the first sample entry.
        var entry = Children(data, stsd.Start + 8, stsd.End).FirstOrDefault();
        // Entry.Start is already past the entry header. The 24 bytes of reserved fields, data
        // reference index and pre-defined fields come before width and height, so 28 bytes are
        // required.
        if (entry.Type is null || entry.Start + 28 > entry.End) return (0, 0);

        return (BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(entry.Start + 24, 2)),
                BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(entry.Start + 26, 2)));
    }

    private static IEnumerable<(string Type, int Start, int End)> Children(byte[] data, int start, int end)
    {
        int pos = start;

        // Start and End are payload offsets, with End exclusive. At least 8 bytes are needed for
        // another box header.
        while (pos + 8 <= end)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(pos, 4));
            string type = Encoding.Latin1.GetString(data, pos + 4, 4);
            int headerSize = 8;

            if (size == 1)
            {
                if (pos + 16 > end) yield break;
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(pos + 8, 8));
                headerSize = 16;
            }
            else if (size == 0)
            {
                // Inside a parent, size 0 means the box runs to the end of the parent.
                size = end - pos;
            }

            // A box that overruns its parent ends the enumeration, so any later siblings are never
            // seen.
            if (size < headerSize || pos + size > end)
                yield break;

            yield return (type, pos + headerSize, (int)(pos + size));
            // The cast is safe because pos + size has just been checked against an int end.
            pos += (int)size;
        }
    }

    private static async Task<bool> ReadExactAsync(Stream stream, byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        while (count > 0)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(offset, count), cancellationToken);
            // A zero-length read is end of stream, so a partially filled buffer counts as failure.
            if (read <= 0) return false;
            offset += read;
            count -= read;
        }

        return true;
    }

    private static async Task<bool> DiscardAsync(Stream stream, long count, CancellationToken cancellationToken)
    {
        var buffer = new byte[81920];

        while (count > 0)
        {
            // Each read is capped at the buffer size, so boxes larger than int can be discarded in
            // chunks.
            int read = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, count)), cancellationToken);
            if (read <= 0) return false;
            count -= read;
        }

        return true;
    }

    /// <summary>
    /// Only the leading latitude and longitude are matched. Any altitude or trailing '/' after them
    /// is ignored.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Iso6709Pattern = new(
        @"^\s*([+-]\d+(?:\.\d+)?)([+-]\d+(?:\.\d+)?)",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// QuickTime user-data GPS atom. Payload: 16-bit big-endian length, 16-bit language code,
    /// then the ISO 6709 string as UTF-8.
    /// </summary>
    private const string XyzBoxType = "©xyz";

    /// <summary>
    /// QuickTime metadata key for an ISO 6709 location. The key table in meta/keys supplies the name,
    /// the ilst item carries the value.
    /// </summary>
    private const string AppleLocationKey = "com.apple.quicktime.location.ISO6709";

    /// <summary>
    /// Walks the moov already read (its udta and meta boxes) for a GPS location. A file with no such
    /// atom returns null, which the caller treats as "no location".
    /// </summary>
    internal static GeoCoordinate? ParseLocation(byte[] moov)
    {
        try
        {
            // The udta ©xyz atom is checked before the metadata keys, so it wins when both are
            // present.
            foreach (var udta in Children(moov, 0, moov.Length).Where(b => b.Type == "udta"))
                foreach (var atom in Children(moov, udta.Start, udta.End).Where(b => b.Type == XyzBoxType))
                {
                    if (atom.End - atom.Start < 4)
                        continue;

                    ushort written = BinaryPrimitives.ReadUInt16BigEndian(moov.AsSpan(atom.Start, 2));
                    // The written length is clamped to the bytes actually present after the 4-byte
                    // length and language prefix.
                    int length = Math.Min((int)written, atom.End - atom.Start - 4);

                    var coordinate = ParseIso6709(Encoding.UTF8.GetString(moov, atom.Start + 4, length));
                    if (coordinate is { IsValid: true } found)
                        return found;
                }

            foreach (var meta in Children(moov, 0, moov.Length).Where(b => b.Type == "meta"))
            {
                var coordinate = ParseAppleMetadataLocation(moov, meta.Start, meta.End);
                if (coordinate is { IsValid: true } found)
                    return found;
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or FormatException)
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// QuickTime mdta metadata. The ISO 6709 value is an item in ilst, selected by its one-based
    /// index into keys. The meta box may or may not start with a version and flags field.
    /// </summary>
    private static GeoCoordinate? ParseAppleMetadataLocation(byte[] data, int start, int end)
    {
        var children = Children(data, start, end).ToList();

        // When the first child is not a recognised meta child, the box is treated as having a
        // 4-byte version and flags field and is parsed again from there.
        if (children.Count == 0 || !IsKnownMetaChild(children[0].Type))
            children = Children(data, start + 4, end).ToList();

        var keys = children.FirstOrDefault(b => b.Type == "keys");
        var items = children.FirstOrDefault(b => b.Type == "ilst");

        if (keys.Type is null || items.Type is null || keys.End - keys.Start < 8)
            return null;

        // keys is version and flags (4) followed by entry_count (4).
        uint count = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(keys.Start + 4, 4));
        int cursor = keys.Start + 8;
        uint wantedIndex = 0;

        // Keys are numbered from 1, so a wantedIndex of 0 means the location key was not found.
        for (uint index = 1; index <= count && cursor + 8 <= keys.End; index++)
        {
            // keys entries are size (uint32), keyNamespace (uint32), then a value of size-8 bytes.
            int entrySize = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(cursor, 4));
            if (entrySize < 8 || cursor + entrySize > keys.End)
                break;

            if (Encoding.UTF8.GetString(data, cursor + 8, entrySize - 8) == AppleLocationKey)
            {
                wantedIndex = index;
                break;
            }

            cursor += entrySize;
        }

        if (wantedIndex == 0)
            return null;

        // An ilst item's type is its key index as four big-endian bytes; index 3 gives 00 00 00
        // 03. Latin1 maps one byte to one char, so this matches the type strings that Children
        // produces.
        string wantedType = Encoding.Latin1.GetString(
            new[] { (byte)(wantedIndex >> 24), (byte)(wantedIndex >> 16), (byte)(wantedIndex >> 8), (byte)wantedIndex });

        var item = Children(data, items.Start, items.End).FirstOrDefault(b => b.Type == wantedType);
        if (item.Type is null)
            return null;

        // The item value is its first data child: a 4-byte type, a 4-byte locale, then the text.
        var value = Children(data, item.Start, item.End).FirstOrDefault(b => b.Type == "data");
        // More than 8 bytes are needed so that at least one character of text follows the type and
        // locale.
        if (value.Type is null || value.End - value.Start <= 8)
            return null;

        return ParseIso6709(Encoding.UTF8.GetString(data, value.Start + 8, value.End - value.Start - 8));
    }

    private static bool IsKnownMetaChild(string type) =>
        type is "hdlr" or "keys" or "ilst" or "dinf";

    /// <summary>
    /// ISO 6709 sign-then-digits latitude and longitude with optional fractional part and no
    /// separator between the two.
    /// </summary>
    public static GeoCoordinate? ParseIso6709(string text)
    {
        var match = Iso6709Pattern.Match(text);

        if (!match.Success)
            return null;

        double? latitude = ToDegrees(match.Groups[1].Value, 2);
        double? longitude = ToDegrees(match.Groups[2].Value, 3);

        if (latitude is null || longitude is null)
            return null;

        var coordinate = new GeoCoordinate(latitude.Value, longitude.Value);
        return coordinate.IsValid ? coordinate : null;
    }

    /// <summary>
    /// A sign, then degrees of <paramref name="degreeDigits"/> digits, optionally followed by two digits
    /// of minutes or by minutes and seconds; any fraction belongs to the last component.
    /// </summary>
    private static double? ToDegrees(string token, int degreeDigits)
    {
        // The regex guarantees that the token starts with a sign.
        bool negative = token[0] == '-';
        string body = token[1..];

        // NumberStyles.None accepts digits only, so a sign or dot inside a fixed-width part throws
        // FormatException.
        static double Part(string s, int from, int length) =>
            double.Parse(s.AsSpan(from, length), NumberStyles.None, CultureInfo.InvariantCulture);

        int dot = body.IndexOf('.');
        int integerLength = dot < 0 ? body.Length : dot;

        double magnitude;
        // The integer digit count selects the format. With 2 degree digits, "+37.7749" is 37.7749,
        // "+3746.494" is 37 + 46.494/60 = 37.7749, and "+374629.6" is 37 + 46/60 + 29.6/3600 ≈
        // 37.7749.
        if (integerLength == degreeDigits)
        {
            magnitude = double.Parse(body, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
        else if (integerLength == degreeDigits + 2)
        {
            double minutes = double.Parse(body[degreeDigits..], NumberStyles.Float, CultureInfo.InvariantCulture);
            magnitude = Part(body, 0, degreeDigits) + minutes / 60.0;
        }
        else if (integerLength == degreeDigits + 4)
        {
            double seconds = double.Parse(body[(degreeDigits + 2)..], NumberStyles.Float, CultureInfo.InvariantCulture);
            magnitude = Part(body, 0, degreeDigits) + Part(body, degreeDigits, 2) / 60.0 + seconds / 3600.0;
        }
        else
        {
            return null;
        }

        return negative ? -magnitude : magnitude;
    }

    private sealed class ReadContext
    {
        public bool NeedsFullRead;
    }

    /// <summary>
    /// Orientation together with whatever location the same headers carried.
    /// <paramref name="NeedsFullRead"/> is true when the bounded read could not reach the moov box,
    /// so a complete read could still produce a result.
    /// </summary>
    public record ProbeResult(VideoOrientation Orientation, bool NeedsFullRead, GeoCoordinate? Location = null);
}
