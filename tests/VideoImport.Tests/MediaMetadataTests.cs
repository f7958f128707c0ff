/*
 * Builds minimal JPEG and MP4 files in memory, runs MediaMetadataProbe on them, and checks the GPS
 * position and video orientation it reads. NominatimReply answers every HTTP request with fixed
 * text, so LocationResolver, NominatimGeocoder and DestinationResolver can be checked together for
 * city-folder paths and for lookups stopping after repeated failures. The last test uses
 * ImportedFileRelocator to move an already imported file, first for a manual orientation and then
 * for a found place.
 */
using System.Buffers.Binary;
using System.Net;
using System.Text;
using VideoImport.Models;
using VideoImport.Services.Discovery;
using VideoImport.Services.Geo;
using VideoImport.Services.Media;
using VideoImport.Services.Transfer;

namespace VideoImport.Tests;

public class MediaMetadataTests
{
    // ---- small files written by the test ----

    /// <summary>A JPEG whose APP1/Exif block holds IFD0 -> GPS IFD with 22°54'30"S 43°10'12"W, or no GPS at all.</summary>
    private static byte[] Jpeg(bool withGps, bool littleEndian)
    {
        // 150 bytes hold the header, IFD0, the GPS IFD and its six rationals, while 26 bytes hold
        // only the header and an IFD0 with one entry.
        var tiff = new byte[withGps ? 150 : 26];
        // Every TIFF number follows the chosen byte order, so one builder produces both II and MM
        // files.
        void U16(int at, int v) { if (littleEndian) BinaryPrimitives.WriteUInt16LittleEndian(tiff.AsSpan(at), (ushort)v); else BinaryPrimitives.WriteUInt16BigEndian(tiff.AsSpan(at), (ushort)v); }
        void U32(int at, uint v) { if (littleEndian) BinaryPrimitives.WriteUInt32LittleEndian(tiff.AsSpan(at), v); else BinaryPrimitives.WriteUInt32BigEndian(tiff.AsSpan(at), v); }
        void Entry(int at, int tag, int type, uint count, uint value) { U16(at, tag); U16(at + 2, type); U32(at + 4, count); U32(at + 8, value); }

        tiff[0] = tiff[1] = (byte)(littleEndian ? 'I' : 'M');
        U16(2, 42);
        U32(4, 8);
        U16(8, 1);
        Entry(10, withGps ? 0x8825 : 0x0112, withGps ? 4 : 3, 1, withGps ? 26u : 1u); // GPS pointer, or just Orientation
        if (withGps)
        {
            U16(26, 4);
            // An ASCII value of two bytes fits inside the entry, so the reference letter goes in
            // the value field, 8 bytes into the 12-byte entry.
            Entry(28, 1, 2, 2, 0); tiff[36] = (byte)'S';
            // Latitude and longitude each point at three rationals, at offsets 78 and 102, which
            // are 24 bytes apart.
            Entry(40, 2, 5, 3, 78);
            Entry(52, 3, 2, 2, 0); tiff[60] = (byte)'W';
            Entry(64, 4, 5, 3, 102);
            // Degrees, minutes and seconds are written as numerator and denominator pairs: 22/1,
            // 54/1 and 3000/100 = 30 give 22°54'30", then 43°10'12".
            uint[] rationals = [22, 1, 54, 1, 3000, 100, 43, 1, 10, 1, 12, 1];
            for (var i = 0; i < rationals.Length; i++) U32(78 + i * 4, rationals[i]);
        }

        var app1 = Encoding.ASCII.GetBytes("Exif\0\0").Concat(tiff).ToArray();
        var length = new byte[2];
        // JPEG segment lengths are always big-endian and count their own two bytes, hence the +2.
        BinaryPrimitives.WriteUInt16BigEndian(length, (ushort)(app1.Length + 2));
        // The file is SOI, then the APP1 segment, then a start-of-scan marker with a two-byte
        // length and no data.
        return [0xFF, 0xD8, 0xFF, 0xE1, .. length, .. app1, 0xFF, 0xDA, 0x00, 0x02];
    }

    private static byte[] Box(string type, params byte[][] content)
    {
        var body = content.SelectMany(c => c).ToArray();
        var box = new byte[8 + body.Length];
        BinaryPrimitives.WriteUInt32BigEndian(box, (uint)box.Length);
        Encoding.Latin1.GetBytes(type, box.AsSpan(4));
        body.CopyTo(box, 8);
        return box;
    }

    /// <summary>An MP4 whose video track is encoded 1920x1080 and rotated a quarter turn by the tkhd matrix.</summary>
    private static byte[] RotatedMp4()
    {
        var tkhd = new byte[84];
        // The tkhd matrix starts at byte 40, and 0x00010000 is 1.0 in 16.16 fixed point. So b = 1
        // and c = -1, with a = d = 0, turn the track a quarter turn.
        BinaryPrimitives.WriteInt32BigEndian(tkhd.AsSpan(40 + 4), 0x00010000);  // m01
        BinaryPrimitives.WriteInt32BigEndian(tkhd.AsSpan(40 + 12), -0x00010000); // m10
        // Width and height are also 16.16 fixed point, so a 1920x1080 landscape track rotated a
        // quarter turn reads as portrait.
        BinaryPrimitives.WriteUInt32BigEndian(tkhd.AsSpan(76), 1920u << 16);
        BinaryPrimitives.WriteUInt32BigEndian(tkhd.AsSpan(80), 1080u << 16);
        var hdlr = new byte[24];
        // The handler type "vide" at byte 8 marks this trak as the video track.
        Encoding.ASCII.GetBytes("vide", hdlr.AsSpan(8));
        return [.. Box("ftyp", Encoding.ASCII.GetBytes("isom")), .. Box("moov", Box("trak", Box("tkhd", tkhd), Box("mdia", Box("hdlr", hdlr))))];
    }

    private sealed class NominatimReply(string json) : HttpMessageHandler
    {
        public List<Uri> Requests { get; } = new();

        /// <summary>
        /// Records each request URI, so tests can count requests and check the host. Every request
        /// gets a 200 reply with the same body.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request.RequestUri!);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) });
        }
    }

    // ---- tests ----

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task The_gps_position_is_read_from_a_jpeg_exif_block(bool littleEndian)
    {
        var probe = await MediaMetadataProbe.ProbeAsync(new MemoryStream(Jpeg(true, littleEndian)), "IMG.jpg", false, true, CancellationToken.None);

        // South and west become negative: -(22 + 54/60 + 30/3600) ≈ -22.908333, compared to six
        // decimal places.
        Assert.Equal(-(22 + 54 / 60.0 + 30 / 3600.0), probe.Location!.Value.Latitude, 6);
        Assert.Equal(-(43 + 10 / 60.0 + 12 / 3600.0), probe.Location!.Value.Longitude, 6);
    }

    [Fact]
    public async Task A_jpeg_without_gps_gives_no_position()
    {
        var probe = await MediaMetadataProbe.ProbeAsync(new MemoryStream(Jpeg(false, true)), "IMG.jpg", false, true, CancellationToken.None);

        Assert.Null(probe.Location);
        // The issue reported is NoGps, not a failed lookup.
        Assert.Equal(LocationIssue.NoGps, (await new LocationResolver(new NominatimGeocoder(new NominatimReply("{}"))).ResolveAsync(probe, CancellationToken.None)).Issue);
    }

    [Fact]
    public async Task A_video_rotated_a_quarter_turn_is_portrait()
    {
        var probe = await MediaMetadataProbe.ProbeAsync(new MemoryStream(RotatedMp4()), "VID.mp4", true, false, CancellationToken.None);

        Assert.Equal(VideoOrientation.Portrait, probe.Orientation);
    }

    [Fact]
    public async Task A_place_found_by_nominatim_names_the_city_folder()
    {
        using var temp = new TempFolder();
        var handler = new NominatimReply("""{"address":{"city":"Niterói","state":"Rio de Janeiro","ISO3166-2-lvl4":"BR-RJ","country_code":"br"}}""");
        var resolver = new LocationResolver(new NominatimGeocoder(handler, cacheFilePath: null, minInterval: TimeSpan.Zero));
        var probe = await MediaMetadataProbe.ProbeAsync(new MemoryStream(Jpeg(true, true)), "IMG.jpg", false, true, CancellationToken.None);

        var outcome = await resolver.ResolveAsync(probe, CancellationToken.None);
        var path = new DestinationResolver().Resolve(
            new DestinationResolutionInput { FileName = "IMG.jpg", SourceFolderPath = "", FileDate = null, Place = outcome.Place },
            new DeviceProfile { DestinationRoot = temp.Path, DestinationStructure = "{Cidade}-{Estado}" }, [], DateTime.Now).FinalPath;

        Assert.Equal("nominatim.openstreetmap.org", Assert.Single(handler.Requests).Host);
        // The state token becomes RJ, the part of ISO3166-2-lvl4 after the country code, not the
        // full state name.
        Assert.Equal(Path.Combine(temp.Path, "Niterói-RJ", "IMG.jpg"), path);
    }

    [Fact]
    public async Task A_page_that_is_not_json_is_a_failed_lookup_and_three_failures_pause_the_online_lookups()
    {
        // An HTML page instead of JSON, still returned with status 200.
        var handler = new NominatimReply("<html>Entre na rede do hotel</html>");
        var geocoder = new NominatimGeocoder(handler, cacheFilePath: null, minInterval: TimeSpan.Zero);

        var results = new List<GeocodeResult>();
        // The points are a degree apart, so no lookup repeats an earlier point. The fourth lookup
        // is Unavailable without a request, as the count of three shows.
        for (var i = 0; i < 4; i++)
            results.Add(await geocoder.LookupAsync(new GeoCoordinate(-22.9 + i, -43.1), CancellationToken.None));

        Assert.All(results, r => Assert.Equal(GeocodeStatus.Unavailable, r.Status));
        Assert.Equal(3, handler.Requests.Count);
    }

    [Fact]
    public void An_imported_file_moves_when_its_orientation_is_set_by_hand_and_when_its_place_is_found()
    {
        using var temp = new TempFolder();
        var profile = new DeviceProfile { DestinationRoot = temp["Videos"], DestinationStructure = "{Cidade}", SeparateByOrientation = true };
        var imported = temp.Write("Videos/VID.mp4", "vídeo");
        var item = new TransferItem
        {
            Name = "VID.mp4", SourceIdentifier = "x", SourceDisplay = "x", SizeBytes = 5,
            Status = TransferStatus.Validated, FinalDestinationPath = imported, OrientationPending = true, LocationPending = true,
        };
        var relocator = new ImportedFileRelocator();

        // The place is still unknown, so {Cidade} yields no folder and only Retrato is added.
        var byHand = relocator.Relocate(item, VideoOrientation.Portrait, isManual: true, profile, [], DateTime.Now, _ => { });
        Assert.Equal(RelocationOutcome.Moved, byHand.Outcome);
        Assert.Equal(temp["Videos/Retrato/VID.mp4"], item.EffectiveDestinationPath);
        Assert.Equal("Retrato (manual)", item.OrientationDisplay);

        item.Place = new PlaceInfo("Niterói", "Rio de Janeiro", "RJ", "BR");
        // With a place known, the path becomes Niterói/Retrato, which keeps the manual
        // orientation, and the emptied Retrato folder is removed.
        var byPlace = relocator.RelocateForLocation(item, profile, [], DateTime.Now, _ => { });
        Assert.Equal(RelocationOutcome.Moved, byPlace.Outcome);
        Assert.Equal("vídeo", File.ReadAllText(temp["Videos/Niterói/Retrato/VID.mp4"]));
        Assert.False(item.LocationPending);
        Assert.False(Directory.Exists(temp["Videos/Retrato"]), "a pasta que ficou vazia é removida");
    }
}
