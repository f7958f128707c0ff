/*
 * Exercises the receiver end to end over HTTPS with a pinned client against a ConnectHost. Covers
 * pairing by short code and by QR secret, an upload session with chunked transfer, offset and
 * chunk-hash conflicts, resumption from the confirmed offset, completion hash checks and the final
 * import into the profile destination. Also checks refusal of wrong secrets, rejected requests,
 * cancelled sessions and revoked devices, the default profile offered when none exist, and the
 * reachability probe's pin check. Uploads are polled until their import finishes, since import
 * runs after complete returns.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VideoImport.Models;
using VideoImport.Services.Connect.Diagnostics;
using static VideoImport.Tests.ConnectHost;

namespace VideoImport.Tests;

public class ConnectServerTests
{
    /// <summary>
    /// Lowercase hex SHA-256, the form the manifest, the X-Chunk-Sha256 header and the complete
    /// body carry.
    /// </summary>
    private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>
    /// One manifest entry; the capture date picks the date folder that the {Data} structure
    /// creates, and orientation 2 is the Connect code for portrait.
    /// </summary>
    private static object Manifest(string fileId, string name, byte[] data, string profileId) => new
    {
        fileId, name, sizeBytes = data.Length, mime = "video/mp4", captureDateUtc = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc),
        dateSource = "MediaStore", orientation = 2, sourceRelativePath = "DCIM/Camera", profileId, sha256 = Sha(data),
    };

    /// <summary>
    /// X-Offset tells where in the file the chunk starts; the chunk hash header is sent only when
    /// given.
    /// </summary>
    private static Task<HttpResponseMessage> PutChunk(HttpClient client, string url, long offset, byte[] data, string? sha = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Put, url) { Content = new ByteArrayContent(data) };
        request.Headers.Add("X-Offset", offset.ToString());
        if (sha is not null) request.Headers.Add("X-Chunk-Sha256", sha);
        return client.SendAsync(request);
    }

    /// <summary>
    /// Polls at most 100 times, 100 ms apart (about 10 s), until at least the given number of
    /// results report ImportedVerified, and throws TimeoutException otherwise.
    /// </summary>
    private static async Task<JsonElement> WaitForResults(HttpClient client, string sessionId, int imported)
    {
        for (var i = 0; i < 100; i++)
        {
            var results = await Json(await client.GetAsync($"/v1/sessions/{sessionId}/results"));
            if (results.EnumerateArray().Count(r => r.GetProperty("transferState").GetString() == "ImportedVerified") >= imported)
                return results;
            await Task.Delay(100);
        }

        throw new TimeoutException("os arquivos não foram importados");
    }

    [Fact]
    public async Task A_phone_pairs_and_uploads_files_that_land_verified_in_the_profile_destination()
    {
        await using var host = new ConnectHost();
        // With the {Data} structure both files land in the capture-date folder checked at the end.
        var profile = new DeviceProfile { Name = "Celular", DestinationRoot = host.Temp["Videos"], DestinationStructure = "{Data}" };
        host.Profiles.Add(profile);
        await host.StartAsync();
        var phone = host.NewPhoneClient();

        var info = await Json(await phone.GetAsync("/v1/info"));
        Assert.Equal("vi-desktop-test", info.GetProperty("desktopId").GetString());

        // Pairing by the 6-digit code needs the HMAC of the pinned SPKI; approval comes from the desktop.
        var manual = host.Pairing.GenerateManualPairing("vi-desktop-test", "PC", [], host.Tls.SpkiSha256Hex, host.Tls.ReadableFingerprint);
        // HMACSHA256.HashData takes the key first: the short code's UTF-8 bytes key the HMAC over
        // the raw SPKI hash bytes, sent as lowercase hex.
        var verification = Convert.ToHexString(HMACSHA256.HashData(
            Encoding.UTF8.GetBytes(manual.ShortCode), Convert.FromHexString(host.Tls.SpkiSha256Hex))).ToLowerInvariant();
        var start = await phone.PostAsJsonAsync("/v1/pair/start",
            new { pairingSecret = manual.ShortCode, deviceId = "pixel", deviceName = "Pixel", clientVerification = verification });
        // Start answers 202 Accepted; complete then returns pending_approval until the desktop
        // approves.
        Assert.Equal(HttpStatusCode.Accepted, start.StatusCode);
        var requestId = (await Json(start)).GetProperty("requestId").GetString()!;
        var pending = await phone.PostAsJsonAsync("/v1/pair/complete", new { requestId, deviceId = "pixel" });
        Assert.Equal("pending_approval", (await Json(pending)).GetProperty("code").GetString());
        host.Pairing.ApprovePairing(requestId);
        // After approval the same complete request returns the token.
        var token = (await Json(await phone.PostAsJsonAsync("/v1/pair/complete", new { requestId, deviceId = "pixel" })))
            .GetProperty("token").GetString();
        phone.DefaultRequestHeaders.Authorization = new("Bearer", token);

        var profiles = await Json(await phone.GetAsync("/v1/profiles"));
        // The phone sees exactly the one configured profile, by id.
        Assert.Equal(profile.Id, Assert.Single(profiles.EnumerateArray()).GetProperty("id").GetString());

        // A file already at the destination under the same name and other content: the profile renames.
        var existing = Path.Combine(profile.DestinationRoot, "2026-06-01", "b.mp4");
        Directory.CreateDirectory(Path.GetDirectoryName(existing)!);
        File.WriteAllText(existing, "outro conteúdo");

        var created = await phone.PostAsJsonAsync("/v1/sessions", new { profileId = profile.Id });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var sessionId = (await Json(created)).GetProperty("sessionId").GetString()!;
        // File a has 300,000 random bytes, sent as the first 100,000 and then the remaining
        // 200,000.
        var a = RandomNumberGenerator.GetBytes(300_000);
        var b = Encoding.UTF8.GetBytes("segundo vídeo");
        var manifest = await phone.PutAsJsonAsync($"/v1/sessions/{sessionId}/manifest",
            new[] { Manifest("fa", "a.mp4", a, profile.Id), Manifest("fb", "b.mp4", b, profile.Id) });
        Assert.Equal(2, (await Json(manifest)).GetProperty("totalFiles").GetInt32());

        var urlA = $"/v1/sessions/{sessionId}/files/fa";
        // The first chunk, with a matching hash, moves the confirmed offset from 0 to 100,000.
        var first = await Json(await PutChunk(phone, urlA + "/chunks", 0, a[..100_000], Sha(a[..100_000])));
        Assert.Equal(100_000, first.GetProperty("confirmedOffset").GetInt64());

        // A chunk at 200,000 while 100,000 is confirmed would leave a gap, so it gets 409 along
        // with the offset expected next.
        var wrongOffset = await PutChunk(phone, urlA + "/chunks", 200_000, a[200_000..]);
        Assert.Equal(HttpStatusCode.Conflict, wrongOffset.StatusCode);
        Assert.Equal(100_000, (await Json(wrongOffset)).GetProperty("expectedOffset").GetInt64());

        // Right offset but the header carries b's hash, so the chunk is refused as chunk_conflict
        // and the confirmed offset stays 100,000.
        var badChunk = await PutChunk(phone, urlA + "/chunks", 100_000, a[100_000..], Sha(b));
        Assert.Equal("chunk_conflict", (await Json(badChunk)).GetProperty("code").GetString());

        // Resumes from the offset the desktop confirms.
        var resumeAt = (await Json(await phone.GetAsync(urlA))).GetProperty("confirmedOffset").GetInt64();
        Assert.Equal(100_000, resumeAt);
        // The last 200,000 bytes go without a hash header and are accepted.
        Assert.Equal(HttpStatusCode.OK, (await PutChunk(phone, urlA + "/chunks", resumeAt, a[(int)resumeAt..])).StatusCode);

        // Completion checks the whole-file hash: b's hash on a's data gives hash_mismatch, and a's
        // own hash gives Verified.
        var wrongHash = await phone.PostAsJsonAsync(urlA + "/complete", new { sha256 = Sha(b), sizeBytes = a.Length });
        Assert.Equal("hash_mismatch", (await Json(wrongHash)).GetProperty("code").GetString());
        var completed = await Json(await phone.PostAsJsonAsync(urlA + "/complete", new { sha256 = Sha(a), sizeBytes = a.Length }));
        Assert.Equal("Verified", completed.GetProperty("transferState").GetString());
        Assert.Equal(Sha(a), completed.GetProperty("verifiedSha256").GetString());

        var urlB = $"/v1/sessions/{sessionId}/files/fb";
        // File b is sent whole in one chunk from offset 0.
        await PutChunk(phone, urlB + "/chunks", 0, b);
        await phone.PostAsJsonAsync(urlB + "/complete", new { sha256 = Sha(b), sizeBytes = b.Length });

        var results = (await WaitForResults(phone, sessionId, 2)).EnumerateArray().ToDictionary(r => r.GetProperty("fileId").GetString()!);
        Assert.Equal("IMPORTED_VERIFIED", results["fa"].GetProperty("importState").GetString());
        // fa imports directly; fb reports the rename forced by the existing b.mp4.
        Assert.Equal("RENAMED_ON_CONFLICT", results["fb"].GetProperty("importState").GetString());
        Assert.Equal(a, File.ReadAllBytes(Path.Combine(profile.DestinationRoot, "2026-06-01", "a.mp4")));
        Assert.Equal(b, File.ReadAllBytes(Path.Combine(profile.DestinationRoot, "2026-06-01", "b (1).mp4")));
        // The pre-existing file keeps its content after the renamed import.
        Assert.Equal("outro conteúdo", File.ReadAllText(existing));
        // The part file of an imported upload is gone once the import finishes.
        Assert.False(File.Exists(host.Storage.GetPartFilePath(sessionId, "fa")));
    }

    [Fact]
    public async Task Pairing_refuses_a_wrong_secret_and_a_rejected_request()
    {
        await using var host = new ConnectHost();
        await host.StartAsync();
        var phone = host.NewPhoneClient();
        var qr = host.Pairing.GenerateQrPairing("vi-desktop-test", "PC", [], host.Tls.SpkiSha256Base64);

        // A secret that matches no pairing gets 400 invalid_secret.
        var wrong = await phone.PostAsJsonAsync("/v1/pair/start", new { pairingSecret = "0000", deviceId = "x", deviceName = "X" });
        Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
        Assert.Equal("invalid_secret", (await Json(wrong)).GetProperty("code").GetString());

        var start = await Json(await phone.PostAsJsonAsync("/v1/pair/start", new { pairingSecret = qr.PairingSecret, deviceId = "x", deviceName = "X" }));
        var requestId = start.GetProperty("requestId").GetString()!;
        // Rejecting on the desktop makes complete answer 403, so the phone gets no token and the
        // profiles call stays 401.
        host.Pairing.RejectPairing(requestId);
        var complete = await phone.PostAsJsonAsync("/v1/pair/complete", new { requestId, deviceId = "x" });
        Assert.Equal(HttpStatusCode.Forbidden, complete.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await phone.GetAsync("/v1/profiles")).StatusCode);
    }

    [Fact]
    public async Task A_cancelled_session_takes_no_more_chunks_and_a_revoked_device_is_refused()
    {
        await using var host = new ConnectHost();
        var profile = new DeviceProfile { Name = "Celular", DestinationRoot = host.Temp["Videos"] };
        host.Profiles.Add(profile);
        await host.StartAsync();
        var phone = await host.PairAsync("pixel");

        var sessionId = (await Json(await phone.PostAsJsonAsync("/v1/sessions", new { profileId = profile.Id })))
            .GetProperty("sessionId").GetString()!;
        var data = Encoding.UTF8.GetBytes("vídeo");
        await phone.PutAsJsonAsync($"/v1/sessions/{sessionId}/manifest", new[] { Manifest("f1", "v.mp4", data, profile.Id) });

        // After cancel, a late chunk is refused with session_cancelled and the file's result shows
        // Cancelled.
        Assert.Equal(HttpStatusCode.OK, (await phone.PostAsync($"/v1/sessions/{sessionId}/cancel", null)).StatusCode);
        var late = await PutChunk(phone, $"/v1/sessions/{sessionId}/files/f1/chunks", 0, data);
        Assert.Equal("session_cancelled", (await Json(late)).GetProperty("code").GetString());
        var results = await Json(await phone.GetAsync($"/v1/sessions/{sessionId}/results"));
        Assert.Equal("Cancelled", results[0].GetProperty("transferState").GetString());

        // Revoking the device makes its existing token answer 401.
        host.Credentials.RevokeDevice("pixel");
        Assert.Equal(HttpStatusCode.Unauthorized, (await phone.GetAsync("/v1/profiles")).StatusCode);
    }

    [Fact]
    public async Task Without_profiles_the_advertised_default_profile_opens_a_session()
    {
        await using var host = new ConnectHost();
        await host.StartAsync();
        var phone = await host.PairAsync("pixel");

        // With no profiles configured the list still advertises one entry, and its id opens a
        // session.
        var advertised = (await Json(await phone.GetAsync("/v1/profiles")))[0].GetProperty("id").GetString();
        var created = await phone.PostAsJsonAsync("/v1/sessions", new { profileId = advertised });

        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
    }

    [Fact]
    public async Task The_reachability_probe_accepts_only_the_server_pin()
    {
        await using var host = new ConnectHost();
        await host.StartAsync();

        // The probe takes the hex pin; 64 'a' characters form a pin that is well shaped but wrong,
        // so the probe fails with a message saying it does not match.
        var ok = await ReachabilityProbe.ProbeAsync("127.0.0.1", host.Port, host.Tls.SpkiSha256Hex, TimeSpan.FromSeconds(10));
        var other = await ReachabilityProbe.ProbeAsync("127.0.0.1", host.Port, new string('a', 64), TimeSpan.FromSeconds(10));

        Assert.True(ok.Success, ok.Message);
        Assert.False(other.Success);
        Assert.Contains("não confere", other.Message);
    }
}
