/*
 * Reads a GPS position from a photo's EXIF by walking the container structure forward from the
 * start of the stream, without reading image data. ReadPhotoAsync picks a path by extension. For
 * JPEG, marker segments are walked until an APP1 Exif segment. For HEIF, top-level boxes are
 * walked until meta; its iinf and iloc children give the file offset of the Exif item, which is
 * then reached by discarding bytes or seeking. Both paths pass the TIFF header's position to
 * ParseTiffGps, fixed caps stop large or malformed files early, and coordinates failing IsValid
 * come back as null.
 */
using System.Buffers.Binary;

namespace VideoImport.Services.Media;

/// <summary>
/// A GPS coordinate.
/// </summary>
public readonly record struct GeoCoordinate(double Latitude, double Longitude)
{
    /// <summary>False when the coordinates are out of range or sit at exactly 0, 0.</summary>
    public bool IsValid =>
        Latitude is >= -90 and <= 90
     && Longitude is >= -180 and <= 180
     && (!(Math.Abs(Latitude) < 1e-09) || !(Math.Abs(Longitude) < 1e-09));

    /// <summary>
    /// Three decimals is ~110 m, a coarse key for caching per-place data.
    /// </summary>
    public string CacheKey => Latitude.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)
                              + "," + Longitude.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Five decimals in invariant culture, so (48.8566, 2.3522) prints as "48.85660, 2.35220"
    /// whatever the current locale.
    /// </summary>
    public override string ToString() =>
        Latitude.ToString("0.00000", System.Globalization.CultureInfo.InvariantCulture)
        + ", " + Longitude.ToString("0.00000", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// Reads the GPS position out of a photo's EXIF without loading the picture. Only the
/// metadata is touched.
///
/// Handles JPEG (the APP1 segment) and HEIF, and returns nothing for the rest rather
/// than guessing.
/// </summary>
public static partial class LocationReader
{
    /// <summary>
    /// Bytes that may be skipped through DiscardAsync, 4 MiB: it caps the skipped segments or boxes
    /// of one walk and, separately, the gap before a HEIF Exif item.
    /// </summary>
    private const long MaxForwardReadBytes = 4194304L;
    /// <summary>
    /// Largest HEIF meta box content read into memory at once, 8 MiB.
    /// </summary>
    private const int MaxMetaBytes = 8388608;
    /// <summary>
    /// Largest HEIF Exif item accepted, 1 MiB; anything longer yields null.
    /// </summary>
    private const int MaxExifBytes = 1048576;

    /// <summary>
    /// GetExtension keeps the dot and both sets ignore case, so "IMG_1.JPG" matches ".jpg"; a name
    /// with no extension gives "" and false.
    /// </summary>
    public static bool IsPhoto(string fileName)
    {
        var ext = Path.GetExtension(fileName);
        return JpegExtensions.Contains(ext) || HeifExtensions.Contains(ext);
    }

    /// <summary>True for photos this reader handles and for videos <see cref="VideoOrientationDetector"/> handles.</summary>
    public static bool IsSupported(string fileName) =>
        IsPhoto(fileName) || VideoOrientationDetector.IsSupported(fileName);

    private static readonly HashSet<string> JpegExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".jpe"
    };

    private static readonly HashSet<string> HeifExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".heic", ".heif", ".hif"
    };

    public static async Task<GeoCoordinate?> ReadPhotoAsync(Stream stream, string fileName, CancellationToken cancellationToken)
    {
        try
        {
            var ext = Path.GetExtension(fileName);
            GeoCoordinate? location = null;
            if (JpegExtensions.Contains(ext))
                location = await ReadJpegAsync(stream, cancellationToken);
            else if (HeifExtensions.Contains(ext))
                location = await ReadHeifAsync(stream, cancellationToken);
            // A position at 0, 0 or out of range is dropped here, so callers see the same null as
            // for a photo without GPS.
            return location is { IsValid: true } ? location : null;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so callers can stop; every other exception is treated as
            // unreadable data.
            throw;
        }
        catch
        {
            // Malformed or truncated data is simply not a position.
            return null;
        }
    }

    // --- JPEG: walk the marker segments for APP1/Exif, stopping at the start of scan,
    // so the image data is never read.

    private static async Task<GeoCoordinate?> ReadJpegAsync(Stream stream, CancellationToken ct)
    {
        // A JPEG must start with the SOI marker FF D8; anything else yields null before more is
        // read.
        var two = new byte[2];
        if (!await ReadExactAsync(stream, two, 2, ct) || two[0] != 0xFF || two[1] != 0xD8)
            return null;

        var budget = MaxForwardReadBytes;
        var one = new byte[1];
        // At most 64 marker segments are examined, so a file made of many small segments still
        // ends the search.
        for (var segments = 0; segments < 64; segments++)
        {
            // Every segment starts with 0xFF; any other byte here means the structure is broken.
            if (!await ReadExactAsync(stream, one, 1, ct) || one[0] != 0xFF) return null;
            // Extra 0xFF bytes are fill before the marker code and are skipped.
            do
            {
                if (!await ReadExactAsync(stream, one, 1, ct)) return null;
            } while (one[0] == 0xFF);

            var marker = one[0];
            if (marker is 0xD9 or 0xDA) return null;                  // EOI / SOS: metadata is over
            // TEM and RST0 to RST7 are standalone markers with no length field, so nothing follows
            // them to skip.
            if (marker == 0x01 || marker is >= 0xD0 and <= 0xD7) continue;

            if (!await ReadExactAsync(stream, two, 2, ct)) return null;
            // The big-endian length counts its own two bytes: a field of 0x0010 leaves 14 payload
            // bytes, and a field below 2 makes length negative and ends the walk.
            var length = BinaryPrimitives.ReadUInt16BigEndian(two) - 2;
            if (length < 0) return null;

            // 14 is the 6-byte Exif header plus the 8-byte TIFF header. APP1 payloads are read
            // whole and do not draw on the budget; the 16-bit length limits each to 65533 bytes.
            if (marker == 0xE1 && length >= 14)
            {
                var payload = new byte[length];
                if (!await ReadExactAsync(stream, payload, length, ct)) return null;
                // An APP1 without the Exif header has already been consumed, so the loop simply
                // moves on to the next marker.
                if (payload.AsSpan(0, 6).SequenceEqual("Exif\0\0"u8))
                {
                    // The TIFF header starts right after the 6-byte Exif header, at index 6 of the
                    // payload.
                    var hit = ParseTiffGps(payload, 6);
                    if (hit.HasValue) return hit;
                }
            }
            else
            {
                // Every skipped segment draws on the shared budget; once the total would pass 4
                // MiB the search gives up.
                if (length > budget) return null;
                budget -= length;
                if (!await DiscardAsync(stream, length, ct)) return null;
            }
        }

        return null;
    }

    // --- HEIF: the Exif item is located through the iinf/iloc boxes inside `meta`, and
    // `meta` nearly always precedes `mdat`, so the walk stops at `meta` and reads forward
    // to the item.

    private static async Task<GeoCoordinate?> ReadHeifAsync(Stream stream, CancellationToken ct)
    {
        var header = new byte[8];
        // Tracks the absolute file offset of the next box, since iloc gives item offsets from the
        // start of the file.
        long position = 0;
        var budget = MaxForwardReadBytes;

        for (var tops = 0; tops < 64; tops++)
        {
            if (!await ReadExactAsync(stream, header, 8, ct)) return null;
            // A box header is a 32-bit big-endian size that includes the header, followed by a
            // four-character type.
            long size = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(0, 4));
            var type = System.Text.Encoding.Latin1.GetString(header, 4, 4);
            var headerLength = 8;

            byte[] big;
            // A size of 1 means a 64-bit size follows, making a 16-byte header.
            if (size == 1)
            {
                big = new byte[8];
                if (!await ReadExactAsync(stream, big, 8, ct)) return null;
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(big);
                headerLength = 16;
            }

            // A size smaller than its own header, including 0 (a box running to the end of the
            // file), ends the walk with null.
            if (size < headerLength) return null;
            // For example, an ftyp box of size 24 has content 16, which is discarded, leaving
            // position 24; a meta box of size 1000 after it reads 992 bytes and passes on position
            // 1024.
            var content = size - headerLength;

            if (type == "meta")
            {
                // A generous bound: several Exif-sized items fit, and anything bigger than
                // this is not EXIF.
                if (content > MaxMetaBytes) return null;
                big = new byte[content];
                if (!await ReadExactAsync(stream, big, big.Length, ct)) return null;
                // From here on, position is the offset of the first byte after meta, which is
                // where the stream now stands.
                position += size;
                return await ReadHeifExifAsync(stream, big, position, ct);
            }

            // mdat means the metadata is over; anything else is stepped over without holding it.
            if (type == "mdat") return null;
            // Skipped box contents share one 4 MiB budget across the walk.
            if (content > budget) return null;
            budget -= content;
            if (!await DiscardAsync(stream, content, ct)) return null;
            position += size;
        }

        return null;
    }

    private static async Task<GeoCoordinate?> ReadHeifExifAsync(Stream stream, byte[] meta, long positionAfterMeta, CancellationToken ct)
    {
        var extent = FindHeifExifExtent(meta);
        if (extent is null) return null;
        var (offset, length) = extent.Value;
        // 12 is the 4-byte TIFF-offset prefix plus an 8-byte TIFF header.
        if (length < 12 || length > MaxExifBytes) return null;

        // An item ahead is reached by reading forward over the gap, itself capped at 4 MiB; an
        // item behind the current point needs a seekable stream, otherwise the result is null.
        if (offset >= positionAfterMeta)
        {
            var gap = offset - positionAfterMeta;
            if (gap > MaxForwardReadBytes) return null;
            if (!await DiscardAsync(stream, gap, ct)) return null;
        }
        else if (stream.CanSeek)
        {
            stream.Seek(offset, SeekOrigin.Begin);
        }
        else
        {
            return null;
        }

        var payload = new byte[length];
        if (!await ReadExactAsync(stream, payload, payload.Length, ct)) return null;

        // The Exif item begins with a 32-bit big-endian count of bytes to skip before the TIFF
        // header; a value of 6 puts the header at index 10. An index at or past the payload's end
        // gives null.
        var within = 4 + (int)BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(0, 4));
        return within < payload.Length ? ParseTiffGps(payload, within) : null;
    }

    /// <summary>
    /// File offset and length of the EXIF payload inside HEIF <c>meta</c>. Split from
    /// <see cref="ReadHeifExifAsync"/> so the box walking can be tested on its own.
    /// </summary>
    internal static (long Offset, long Length)? FindHeifExifExtent(byte[] meta)
    {
        try
        {
            // meta is a full box: one version byte and three flag bytes come before its children,
            // hence the start at 4.
            var children = ChildBoxes(meta, 4, meta.Length).ToList();
            var iinf = children.FirstOrDefault(b => b.Type == "iinf");
            var iloc = children.FirstOrDefault(b => b.Type == "iloc");
            // The default tuple has a null Type, which marks a missing iinf or iloc.
            if (iinf.Type is null || iloc.Type is null) return null;

            var itemId = FindExifItemId(meta, iinf.Start, iinf.End);
            return itemId is { } id ? FindItemExtent(meta, iloc.Start, iloc.End, id) : null;
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or OverflowException)
        {
            return null;
        }
    }

    private static uint? FindExifItemId(byte[] d, int start, int end)
    {
        // iinf is a full box; version 0 stores the entry count in 16 bits, later versions in 32.
        var version = d[start];
        var p = start + 4;
        p += version == 0 ? 2 : 4;                      // entry count: 16 bits in version 0, 32 otherwise

        foreach (var infe in ChildBoxes(d, p, end).Where(b => b.Type == "infe"))
        {
            var iv = d[infe.Start];
            if (iv < 2) continue;                       // version 0/1 predate the item_type field
            var q = infe.Start + 4;
            // Version 2 stores a 16-bit item_ID, version 3 and above a 32-bit one.
            var id = iv == 2 ? BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(q, 2)) : BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(q, 4));
            q += iv == 2 ? 2 : 4;
            q += 2;                                     // protection_index

            // The first infe whose item_type is "Exif" wins; later entries are not checked.
            if (System.Text.Encoding.Latin1.GetString(d, q, 4) == "Exif") return id;
        }

        return null;
    }

    private static (long Offset, long Length)? FindItemExtent(byte[] d, int start, int end, uint itemId)
    {
        var version = d[start];
        var p = start + 4;

        // Reads size bytes big-endian at p and advances p, so the calls below must follow the box
        // layout in order; bytes 01 02 give 258, and size 0 gives 0 without moving.
        long ReadN(int size)
        {
            long v = 0;
            for (var k = 0; k < size; k++) v = (v << 8) | d[p + k];
            p += size;
            return v;
        }

        // Two bytes of nibbles give the byte widths of offset, length, base offset and, in
        // versions 1 and 2, extent index.
        int offSize = d[p] >> 4, lenSize = d[p] & 0x0F;
        int baseSize = d[p + 1] >> 4, indexSize = version is 1 or 2 ? d[p + 1] & 0x0F : 0;
        p += 2;

        // item_count and item_ID are 16 bits before version 2 and 32 bits from version 2.
        long itemCount = ReadN(version < 2 ? 2 : 4);
        for (var i = 0L; i < itemCount && p < end; i++)
        {
            var id = ReadN(version < 2 ? 2 : 4);
            long constructionMethod = 0;
            // construction_method is the low 4 bits of a 16-bit field present from version 1.
            if (version >= 1) constructionMethod = ReadN(2) & 0x0F;
            ReadN(2);                                   // data_reference_index

            var baseOffset = ReadN(baseSize);
            var extentCount = ReadN(2);

            long? offset = null, length = null;
            // All extents are read so that p lands on the next item, but only the first extent's
            // offset and length are kept.
            for (var e = 0L; e < extentCount; e++)
            {
                if (indexSize > 0) ReadN(indexSize);
                var extentOffset = ReadN(offSize);
                var extentLength = ReadN(lenSize);
                if (e == 0) { offset = extentOffset; length = extentLength; }
            }

            // Only construction method 0, a file offset, is used: base 0 with a first extent at
            // 2000 of length 500 gives (2000, 500). Items with other methods or no extents are
            // passed over.
            if (id == itemId && constructionMethod == 0 && offset.HasValue)
                return (baseOffset + offset.Value, length!.Value);
        }

        return null;
    }

    private static IEnumerable<(string Type, int Start, int End)> ChildBoxes(byte[] data, int start, int end)
    {
        var pos = start;
        // A box header needs 8 bytes; a shorter tail ends the walk.
        while (pos + 8 <= end)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(pos, 4));
            var type = System.Text.Encoding.Latin1.GetString(data, pos + 4, 4);
            var headerLength = 8;

            if (size == 1)
            {
                if (pos + 16 > end) yield break;
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(pos + 8, 8));
                headerLength = 16;
            }
            else if (size == 0)
            {
                // Size 0 means the box runs to the parent's end.
                size = end - pos;
            }

            // A box smaller than its header or overrunning its parent stops the enumeration
            // quietly. For example, a box at 4 with size 32 yields content 12 to 36, and the next
            // box is read at 36.
            if (size < headerLength || pos + size > end) yield break;
            yield return (type, pos + headerLength, (int)(pos + size));
            pos += (int)size;
        }
    }

    // --- Stream primitives. A device stream rejects `Seek` and gives no `Length`, so
    // every path here reads forward and discards.

    private static async Task<bool> ReadExactAsync(Stream stream, byte[] buffer, int count, CancellationToken ct)
    {
        var offset = 0;
        // ReadAsync may return fewer bytes than asked, so this loops; a zero read means the stream
        // ended before count bytes and gives false.
        while (count > 0)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(offset, count), ct);
            if (read <= 0) return false;
            offset += read;
            count -= read;
        }

        return true;
    }

    private static async Task<bool> DiscardAsync(Stream stream, long count, CancellationToken ct)
    {
        // Skipping reads forward through an 80 KiB scratch buffer and returns false if the stream
        // ends before count bytes are consumed.
        var scratch = new byte[81920];
        while (count > 0)
        {
            var read = await stream.ReadAsync(scratch.AsMemory(0, (int)Math.Min(scratch.Length, count)), ct);
            if (read <= 0) return false;
            count -= read;
        }

        return true;
    }
}
