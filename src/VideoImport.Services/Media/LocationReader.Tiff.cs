using System.Buffers.Binary;

namespace VideoImport.Services.Media;

public static partial class LocationReader
{
    private const ushort GpsIfdPointerTag = 0x8825;

    /// <summary>
    /// Reads the GPS position from an EXIF TIFF block that starts at <paramref name="tiffStart"/>:
    /// the header (II or MM, 42, the offset of IFD0), IFD0's GPS pointer, then GPS tags 1 to 4
    /// (N/S, latitude as three rationals, E/W, longitude). Offsets count from the TIFF header.
    /// Returns null when anything is missing or out of bounds.
    /// </summary>
    internal static GeoCoordinate? ParseTiffGps(byte[] data, int tiffStart)
    {
        if (tiffStart < 0 || tiffStart + 8 > data.Length) return null;

        bool little;
        if (data[tiffStart] == (byte)'I' && data[tiffStart + 1] == (byte)'I') little = true;
        else if (data[tiffStart] == (byte)'M' && data[tiffStart + 1] == (byte)'M') little = false;
        else return null;

        var tiff = data.AsSpan(tiffStart);
        if (U16(tiff, 2, little) != 42) return null;

        var gpsEntry = FindEntry(tiff, U32(tiff, 4, little), GpsIfdPointerTag, little);
        if (gpsEntry is null) return null;
        var gpsIfd = U32(tiff, gpsEntry.Value + 8, little);

        var latRef = FindEntry(tiff, gpsIfd, 1, little);
        var lat = FindEntry(tiff, gpsIfd, 2, little);
        var lonRef = FindEntry(tiff, gpsIfd, 3, little);
        var lon = FindEntry(tiff, gpsIfd, 4, little);
        if (latRef is null || lat is null || lonRef is null || lon is null) return null;

        var latitude = Degrees(tiff, lat.Value, little);
        var longitude = Degrees(tiff, lon.Value, little);
        if (latitude is null || longitude is null) return null;

        // The reference letter sits inline in the entry's value field.
        var north = tiff[latRef.Value + 8];
        var east = tiff[lonRef.Value + 8];
        if (north is not ((byte)'N' or (byte)'S') || east is not ((byte)'E' or (byte)'W')) return null;

        return new GeoCoordinate(
            north == (byte)'S' ? -latitude.Value : latitude.Value,
            east == (byte)'W' ? -longitude.Value : longitude.Value);
    }

    /// <summary>Offset (from the TIFF header) of the 12-byte entry with <paramref name="tag"/> in the IFD at <paramref name="ifd"/>.</summary>
    private static int? FindEntry(ReadOnlySpan<byte> tiff, long ifd, ushort tag, bool little)
    {
        if (ifd < 8 || ifd + 2 > tiff.Length) return null;
        var count = U16(tiff, (int)ifd, little);
        for (var i = 0; i < count; i++)
        {
            var entry = (int)ifd + 2 + i * 12;
            if (entry + 12 > tiff.Length) return null;
            if (U16(tiff, entry, little) == tag) return entry;
        }

        return null;
    }

    /// <summary>Degrees, minutes and seconds: three unsigned rationals at the entry's value offset.</summary>
    private static double? Degrees(ReadOnlySpan<byte> tiff, int entry, bool little)
    {
        const ushort rationalType = 5;
        if (U16(tiff, entry + 2, little) != rationalType || U32(tiff, entry + 4, little) < 3) return null;

        var offset = U32(tiff, entry + 8, little);
        if (offset + 24 > tiff.Length) return null;

        double total = 0;
        for (var i = 0; i < 3; i++)
        {
            var numerator = U32(tiff, (int)offset + i * 8, little);
            var denominator = U32(tiff, (int)offset + i * 8 + 4, little);
            if (denominator == 0) return null;
            total += (double)numerator / denominator / Math.Pow(60, i);
        }

        return total;
    }

    private static ushort U16(ReadOnlySpan<byte> d, int at, bool little) =>
        little ? BinaryPrimitives.ReadUInt16LittleEndian(d.Slice(at, 2)) : BinaryPrimitives.ReadUInt16BigEndian(d.Slice(at, 2));

    private static uint U32(ReadOnlySpan<byte> d, int at, bool little) =>
        little ? BinaryPrimitives.ReadUInt32LittleEndian(d.Slice(at, 4)) : BinaryPrimitives.ReadUInt32BigEndian(d.Slice(at, 4));
}
