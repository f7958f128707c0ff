using System.Security.Cryptography;
using VideoImport.Models;
using VideoImport.Services.Connect.Events;
using VideoImport.Services.Connect.Models;
using VideoImport.Services.Connect.Security;

namespace VideoImport.Tests;

public class ConnectRecoveryTests
{
    /// <summary>
    /// Size is the data length and the hash is lowercase hex SHA-256 of the data, so a file holding
    /// exactly these bytes verifies. The fixed capture date 2026-06-01 is what puts "{Data}"
    /// destinations in the 2026-06-01 folder.
    /// </summary>
    private static ConnectFileRecord File(string sessionId, string fileId, byte[] data) => new(
        sessionId, fileId, fileId + ".mp4", data.Length, "video/mp4", new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc), "MediaStore", 0,
        "DCIM", "p", Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant(), null, 0, ConnectFileTransferState.Pending,
        "", null, null, false, DateTime.UtcNow);

    /// <summary>
    /// Simulates a restart: the database still says Receiving, and the reconciler must settle every
    /// file and session from what is on disk.
    /// </summary>
    [Fact]
    public async Task After_a_stop_mid_transfer_a_kept_part_is_interrupted_a_file_already_imported_is_verified_and_a_skip_stays()
    {
        await using var host = new ConnectHost();
        await host.Database.InitializeAsync();
        // Both sessions start as Receiving, so any other final state must come from the
        // reconciler.
        foreach (var id in new[] { "s1", "s2" })
            await host.Database.CreateSessionAsync(new ConnectSessionRecord(id, "pixel", "p", ConnectSessionState.Receiving, DateTime.UtcNow, DateTime.UtcNow, 0, 0));
        var partial = new byte[] { 1, 2, 3, 4 };
        var imported = new byte[] { 9, 8, 7 };
        await host.Database.AddFilesToSessionAsync("s1", [File("s1", "half", partial), File("s1", "done", imported), File("s1", "skip", partial), File("s1", "written", partial)]);

        // "half" stopped after its first chunk; "done" was copied to its destination before the state was recorded.
        var written = await host.Storage.WriteChunkAsync("s1", "half", 0, new MemoryStream(partial[..2]), 2, null);
        await host.Database.UpdateChunkProgressAsync("s1", "half", written);
        // The destination holds exactly the recorded bytes, so the hash check can pass without any
        // final path in the database.
        var destination = host.Temp.Write("Videos/done.mp4", imported);
        // No finalDestinationPath is recorded, only the ref and folder. The reconciler must locate
        // the file from them, as the later FinalDestinationPath check shows.
        await host.Database.UpdateFileStateAsync("s1", "done", ConnectFileTransferState.Importing,
            destinationRef: "done.mp4", plannedDestinationFolder: Path.GetDirectoryName(destination));
        // "written" was written to its destination and stopped before its check.
        var awaitingCheck = host.Temp.Write("Videos/written.mp4", partial);
        await host.Database.UpdateFileStateAsync("s1", "written", ConnectFileTransferState.AwaitingVerification, finalDestinationPath: awaitingCheck);
        // "skip" was left out by the duplicate policy: another file stands under its name.
        host.Temp.Write("Videos/skip.mp4", "outro");
        await host.Database.UpdateFileStateAsync("s1", "skip", ConnectFileTransferState.Skipped,
            destinationRef: "skip.mp4", plannedDestinationFolder: Path.GetDirectoryName(destination));

        // "s2" only had a skipped file: nothing is left to send.
        await host.Database.AddFilesToSessionAsync("s2", [File("s2", "skip", partial)]);
        await host.Database.UpdateFileStateAsync("s2", "skip", ConnectFileTransferState.Skipped);

        var report = await host.Reconciler.ReconcileAsync();

        // 2 sessions updated (s1 and s2), 2 verified ("done", "written"), 1 interrupted ("half"),
        // 0 failed. The skipped files count in none of these.
        Assert.Equal((2, 2, 1, 0), (report.SessionsUpdated, report.Verified, report.Interrupted, report.Failed));
        var files = (await host.Database.GetFilesForSessionAsync("s1")).ToDictionary(f => f.FileId);
        Assert.Equal(ConnectFileTransferState.Interrupted, files["half"].TransferState);
        // The part file is kept so the phone can resume from the recorded offset.
        Assert.True(System.IO.File.Exists(host.Storage.GetPartFilePath("s1", "half")), "a parte fica para o celular retomar");
        Assert.Equal(ConnectFileTransferState.ImportedVerified, files["done"].TransferState);
        Assert.Equal(destination, files["done"].FinalDestinationPath);
        Assert.Equal(ConnectFileTransferState.ImportedVerified, files["written"].TransferState);
        Assert.Equal(ConnectFileTransferState.Skipped, files["skip"].TransferState);
        // One interrupted file leaves s1 Interrupted. A session holding only skipped files counts
        // as Completed.
        Assert.Equal(ConnectSessionState.Interrupted, (await host.Database.GetSessionAsync("s1"))!.State);
        Assert.Equal(ConnectSessionState.Completed, (await host.Database.GetSessionAsync("s2"))!.State);
    }

    /// <summary>
    /// Under DuplicatePolicy.Ask nothing is decided at import time. Each file waits as Conflicted
    /// until the user resolves it.
    /// </summary>
    [Fact]
    public async Task A_conflict_under_an_ask_profile_waits_then_overwrite_replaces_rename_keeps_both_and_skip_keeps_the_old_file()
    {
        await using var host = new ConnectHost();
        await host.Database.InitializeAsync();
        // "{Data}" with the fixed capture date gives the folder 2026-06-01 under DestinationRoot.
        var profile = new DeviceProfile
        {
            Name = "Arquivo", DestinationRoot = host.Temp["Videos"], DestinationStructure = "{Data}", DuplicatePolicy = DuplicatePolicy.Ask,
        };
        host.Profiles.Add(profile);
        await host.Database.CreateSessionAsync(new ConnectSessionRecord("s1", "pixel", profile.Id, ConnectSessionState.Receiving, DateTime.UtcNow, DateTime.UtcNow, 0, 0));
        var received = new byte[] { 5, 6, 7, 8, 9 };
        var ids = new[] { "sobrescrever", "renomear", "ignorar" };
        await host.Database.AddFilesToSessionAsync("s1", ids.Select(id => File("s1", id, received)));
        string Destination(string name) => host.Temp[Path.Combine("Videos", "2026-06-01", name)];
        foreach (var id in ids)
        {
            // An older file with different content already sits under each target name, so every
            // import collides.
            host.Temp.Write(Path.Combine("Videos", "2026-06-01", id + ".mp4"), "antigo");
            await host.Storage.WriteChunkAsync("s1", id, 0, new MemoryStream(received), received.Length, null);
            await host.Import.ImportSingleFileAsync("s1", "pixel", id, profile, host.Categories);
        }

        Assert.All(await host.Database.GetFilesForSessionAsync("s1"), f => Assert.Equal(ConnectFileTransferState.Conflicted, f.TransferState));

        // The three actions pair with the ids in order: overwrite, rename, skip.
        foreach (var (id, action) in ids.Zip([ConflictResolutionAction.Overwrite, ConflictResolutionAction.Rename, ConflictResolutionAction.Skip]))
            await host.Import.ResolveConflictAsync("s1", id, action, () => host.Profiles, () => host.Categories);

        var files = (await host.Database.GetFilesForSessionAsync("s1")).ToDictionary(f => f.FileId);
        Assert.Equal(received, System.IO.File.ReadAllBytes(Destination("sobrescrever.mp4")));
        // Overwrite replaces in place and leaves no " (1)" copy.
        Assert.False(System.IO.File.Exists(Destination("sobrescrever (1).mp4")));
        Assert.Equal((ConnectFileTransferState.ImportedVerified, "IMPORTED_VERIFIED"), (files["sobrescrever"].TransferState, files["sobrescrever"].ImportState));
        // Rename writes the received bytes under a " (1)" suffix and leaves the old file
        // untouched.
        Assert.Equal(received, System.IO.File.ReadAllBytes(Destination("renomear (1).mp4")));
        Assert.Equal("antigo", System.IO.File.ReadAllText(Destination("renomear.mp4")));
        Assert.Equal("RENAMED_ON_CONFLICT", files["renomear"].ImportState);
        Assert.Equal("antigo", System.IO.File.ReadAllText(Destination("ignorar.mp4")));
        Assert.Equal(ConnectFileTransferState.Skipped, files["ignorar"].TransferState);
        // Skip keeps the old file and removes the received part.
        Assert.False(System.IO.File.Exists(host.Storage.GetPartFilePath("s1", "ignorar")));
        // The session completes once no conflict is left, even with a skipped file.
        Assert.Equal(ConnectSessionState.Completed, (await host.Database.GetSessionAsync("s1"))!.State);
    }

    /// <summary>
    /// Two separate service instances on the same folder must load the same certificate, private
    /// key included, instead of generating a new one.
    /// </summary>
    [Fact]
    public void The_server_certificate_is_created_once_and_reused_from_its_folder()
    {
        using var temp = new TempFolder();
        var first = new TlsCertificateService(temp.Path, new XorProtector()).GetOrCreateServerCertificate();
        var again = new TlsCertificateService(temp.Path, new XorProtector()).GetOrCreateServerCertificate();

        Assert.Equal(first.Certificate.Thumbprint, again.Certificate.Thumbprint);
        Assert.Equal(first.SpkiSha256Hex, again.SpkiSha256Hex);
        Assert.True(again.Certificate.HasPrivateKey);
        // Hex, base64 and the colon-separated readable form must all encode the same SPKI SHA-256
        // bytes.
        Assert.Equal(Convert.FromHexString(first.SpkiSha256Hex), Convert.FromBase64String(first.SpkiSha256Base64));
        Assert.Equal(first.SpkiSha256Hex.ToUpperInvariant(), first.ReadableFingerprint.Replace(":", ""));
    }

    [Fact]
    public void Ids_that_could_leave_the_incoming_folder_are_refused()
    {
        var storage = new VideoImport.Services.Connect.Storage.ConnectStorageManager(Path.GetTempPath());
        // Each id is empty, climbs to the parent, contains a path separator or drive colon, or
        // holds a NUL character. All must throw before any path is built.
        foreach (var id in new[] { "", "..", "a/b", @"a\b", "a:b", "x\0" })
            Assert.Throws<ArgumentException>(() => storage.GetPartFilePath("s1", id));
    }
}
