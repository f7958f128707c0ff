/*
 * Runs discovery, transfer and source deletion end to end on files written to a temporary folder,
 * once through a plain folder and once through the MTP provider reading a device tree under the
 * same folder. A third test lists a Wi-Fi inbox. DiscoverAndTransferAsync passes the selected
 * discovery items straight to TransferService, and AssertImported checks one outcome for both
 * source types, so the two providers must agree on names, dates and paths. The MtpRoot collection
 * keeps these tests from running at the same time as MtpSourceProviderTests, because both set the
 * same process-wide environment variable.
 */
using MediaDevices;
using VideoImport.Models;
using VideoImport.Services.Deletion;
using VideoImport.Services.Discovery;
using VideoImport.Services.Sources;
using VideoImport.Services.Transfer;
using VideoImport.Services.Validation;

namespace VideoImport.Tests;

/// <summary>"Procurar arquivos", the transfer and "Excluir da origem", joined as MainViewModel joins them.</summary>
[Collection("MtpRoot")]
public class LocalImportTests
{
    private static readonly Category Camera = new() { Name = "Camera", Subfolder = "Camera" };
    private static readonly DateTime March10 = new(2026, 3, 10, 9, 0, 0);

    /// <summary>
    /// Of the two source folders, the second does not exist, so discovery searches one folder and
    /// warns about the other. The MTP serial matches the device folder name. No DateFormat is set,
    /// and the asserted paths use a day-level folder such as 2026-03-10.
    /// </summary>
    private static DeviceProfile Profile(string destination, SourceType type, string sourceFolder) => new()
    {
        Name = "Celular",
        SourceType = type,
        MtpDeviceSerialNumber = type == SourceType.Mtp ? "Pixel 7" : null,
        SourceFolders = { new SourceFolder { Path = sourceFolder }, new SourceFolder { Path = sourceFolder + "-inexistente" } },
        AllowedExtensions = { ".mp4" },
        DestinationRoot = destination,
        DestinationStructure = "{Data}\\{Categoria}",
        DefaultCategoryId = Camera.Id,
        DuplicatePolicy = DuplicatePolicy.Skip,
    };

    /// <summary>
    /// Keeps only March 2026, which leaves out antigo.mp4, dated 2025-12-31.
    /// </summary>
    private static readonly DateFilterSettings March = new()
    {
        Mode = DateFilterMode.Custom, CustomStartDate = new DateOnly(2026, 3, 1), CustomEndDate = new DateOnly(2026, 3, 31),
    };

    /// <summary>Writes the source tree under <paramref name="root"/> and one file already at its destination.</summary>
    private static void WriteSources(TempFolder temp, string root)
    {
        // The date given here decides the date folder: b.MP4, dated two days later, lands in
        // 2026-03-12. notas.txt fails the extension filter and antigo.mp4 fails the date filter.
        temp.Write(root + "/a.mp4", "vídeo a", March10);
        temp.Write(root + "/2026/b.MP4", "vídeo bb", March10.AddDays(2));
        temp.Write(root + "/notas.txt", "fora das extensões", March10);
        temp.Write(root + "/antigo.mp4", "fora do período", new DateTime(2025, 12, 31));
        temp.Write(root + "/dup.mp4", "já copiado", March10);
        // This file is written outside root, under the destination, so dup.mp4 already exists
        // where it would be copied and the Skip policy applies.
        temp.Write("Videos/2026-03-10/Camera/dup.mp4", "já copiado");
    }

    private static async Task<(DiscoveryResult Found, IReadOnlyList<TransferItem> Selected)> DiscoverAndTransferAsync(DeviceProfile profile)
    {
        // No inbox path is passed here; only the Wi-Fi inbox test gives one.
        var factory = new SourceProviderFactory(null);
        var found = await new FileDiscoveryService(factory).DiscoverAsync(profile, [Camera], March);
        var selected = found.Items.Where(i => i.IsSelected).ToList();
        await new TransferService(factory, new SizeExistenceValidator(), new DuplicatePolicyResolver())
            .TransferAsync(profile, selected, new Progress<TransferProgress>(), _ => { }, _ => DuplicateUserChoice.Skip, CancellationToken.None);
        return (found, selected);
    }

    private static void AssertImported(TempFolder temp, DiscoveryResult found)
    {
        // Three files are found: b.MP4 passes the lowercase .mp4 filter and is found in the 2026
        // subfolder.
        Assert.Equal(["a.mp4", "b.MP4", "dup.mp4"], found.Items.Select(i => i.Name).Order());
        Assert.Equal(1, found.FoldersSearchedCount);
        Assert.Contains(found.Warnings, w => w.Contains("-inexistente"));
        Assert.Equal(new DateTime(2026, 3, 1), found.AppliedDateRange!.StartInclusive);

        var byName = found.Items.ToDictionary(i => i.Name);
        Assert.Equal("Camera (categoria padrão)", byName["a.mp4"].CategoryDisplay);
        Assert.Equal(temp["Videos/2026-03-10/Camera/dup.mp4"], byName["dup.mp4"].ExistingAtPath);
        Assert.Null(byName["a.mp4"].ExistingAtPath);

        Assert.Equal("vídeo a", File.ReadAllText(temp["Videos/2026-03-10/Camera/a.mp4"]));
        Assert.Equal("vídeo bb", File.ReadAllText(temp["Videos/2026-03-12/Camera/b.MP4"]));
        Assert.Equal(TransferStatus.Skipped, byName["dup.mp4"].Status);
        // Only one dup file in the folder shows that Skip wrote no renamed copy beside the
        // existing one.
        Assert.Single(Directory.GetFiles(temp["Videos/2026-03-10/Camera"], "dup*"));
    }

    [Fact]
    public async Task Files_found_in_a_folder_are_imported_and_only_validated_originals_are_deleted()
    {
        using var temp = new TempFolder();
        WriteSources(temp, "DCIM");
        var profile = Profile(temp["Videos"], SourceType.FileSystem, temp["DCIM"]);

        var (found, selected) = await DiscoverAndTransferAsync(profile);
        AssertImported(temp, found);
        Assert.Equal(temp["DCIM/2026"], found.Items.Single(i => i.Name == "b.MP4").SourceFolderPath);

        // Removing this copy makes b.MP4 fail validation, so its original must survive deletion.
        // a.mp4, whose copy is intact, is deleted, and the dup.mp4 original also stays.
        File.Delete(temp["Videos/2026-03-12/Camera/b.MP4"]);
        var log = new List<string>();
        var result = await new DeletionService().DeleteValidatedAsync(selected, new SourceProviderFactory(null).Create(profile), log.Add);

        Assert.Equal(["a.mp4"], result.Deleted.Select(i => i.Name));
        Assert.Equal(["b.MP4"], result.Failed.Select(i => i.Name));
        Assert.False(File.Exists(temp["DCIM/a.mp4"]));
        Assert.True(File.Exists(temp["DCIM/2026/b.MP4"]) && File.Exists(temp["DCIM/dup.mp4"]));
        Assert.Contains(log, l => l.Contains("b.MP4"));
    }

    [Fact]
    public async Task The_wifi_inbox_lists_and_reads_the_part_files_of_every_session_folder()
    {
        using var temp = new TempFolder();
        temp.Write("Incoming/s1/f1.part", "vídeo a");
        temp.Write("Incoming/s2/f2.part", "vídeo bb");
        var provider = new SourceProviderFactory(temp["Incoming"]).Create(new DeviceProfile { SourceType = SourceType.WifiInbox });

        var files = await provider.ListFilesAsync(temp["Incoming"], CancellationToken.None);

        // Each session folder's .part file is listed under its name without the extension.
        Assert.Equal(["f1", "f2"], files.Select(f => f.Name).Order());
        using var reader = new StreamReader(await provider.OpenReadAsync(files.Single(f => f.Name == "f1").SourceIdentifier, CancellationToken.None));
        Assert.Equal("vídeo a", reader.ReadToEnd());
    }

    [Fact]
    public async Task Files_found_on_an_mtp_device_are_imported_the_same_way()
    {
        using var temp = new TempFolder();
        WriteSources(temp, "mtp/Pixel 7/Armazenamento interno/DCIM");
        // Points the MTP layer at the temporary tree, where each top-level folder is a device
        // named by its serial. The finally block clears the variable so later tests see no such
        // root.
        Environment.SetEnvironmentVariable(MediaDeviceManager.RootVariable, temp["mtp"]);
        try
        {
            var profile = Profile(temp["Videos"], SourceType.Mtp, @"\Armazenamento interno\DCIM");

            var (found, _) = await DiscoverAndTransferAsync(profile);

            AssertImported(temp, found);
            // On MTP the source folder is the device-relative path with backslashes, not a disk
            // path.
            Assert.Equal(@"\Armazenamento interno\DCIM\2026", found.Items.Single(i => i.Name == "b.MP4").SourceFolderPath);
        }
        finally
        {
            Environment.SetEnvironmentVariable(MediaDeviceManager.RootVariable, null);
        }
    }
}
