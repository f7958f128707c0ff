/*
 * Checks the MTP source provider against a device tree in a temporary folder, where each top-level
 * folder is a device named by its serial. xUnit creates a new instance for each test, so the
 * constructor sets the root variable for every test and Dispose clears it and deletes the tree.
 * The shared MtpRoot collection keeps these tests from overlapping with others that set the same
 * variable.
 */
using MediaDevices;
using VideoImport.Models;
using VideoImport.Services.Sources;
using VideoImport.Services.Sources.Mtp;

namespace VideoImport.Tests;

[Collection("MtpRoot")]
public class MtpSourceProviderTests : IDisposable
{
    private readonly TempFolder _root = new();

    public MtpSourceProviderTests() => Environment.SetEnvironmentVariable(MediaDeviceManager.RootVariable, _root.Path);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(MediaDeviceManager.RootVariable, null);
        _root.Dispose();
    }

    [Fact]
    public async Task A_device_folder_is_listed_read_and_deleted_through_the_provider()
    {
        var date = new DateTime(2026, 5, 1, 10, 30, 0);
        var clip = _root.Write("Pixel 7/Armazenamento interno/DCIM/Camera/VID_1.mp4", "0123456789", date);
        _root.Write("Pixel 7/Armazenamento interno/DCIM/Camera/2026/IMG_2.jpg", "abc", date.AddDays(1));
        var profile = new DeviceProfile { SourceType = SourceType.Mtp, MtpDeviceSerialNumber = "Pixel 7" };

        var provider = new SourceProviderFactory(null).Create(profile);
        // Listing recurses into Camera and Camera/2026, and sizes and dates come from the files on
        // disk.
        var files = (await provider.ListFilesAsync(@"\Armazenamento interno\DCIM", CancellationToken.None))
            .OrderBy(f => f.Name).ToList();

        Assert.Equal(["IMG_2.jpg", "VID_1.mp4"], files.Select(f => f.Name));
        Assert.Equal([3L, 10L], files.Select(f => f.SizeBytes));
        Assert.Equal([date.AddDays(1), date], files.Select(f => f.LastWriteTime));
        // Identifiers are device paths with backslashes, starting at the storage name.
        Assert.Equal(@"\Armazenamento interno\DCIM\Camera\VID_1.mp4", files[1].SourceIdentifier);

        await using (var stream = await provider.OpenReadAsync(files[1].SourceIdentifier, CancellationToken.None))
            Assert.Equal("0123456789", await new StreamReader(stream).ReadToEndAsync());

        await provider.DeleteAsync(files[1].SourceIdentifier, CancellationToken.None);
        Assert.False(File.Exists(clip));
    }

    [Fact]
    public void A_serial_that_is_not_connected_is_not_replaced_by_another_device()
    {
        _root.Write("Pixel 7/Armazenamento interno/a.mp4", "a");
        var profile = new DeviceProfile
        {
            SourceType = SourceType.Mtp, MtpDeviceSerialNumber = "Galaxy S24", MtpDeviceFriendlyName = "Galaxy S24",
        };

        // Only Pixel 7 exists, yet Create throws rather than using it, and the message names the
        // missing device.
        var ex = Assert.Throws<MtpDeviceNotFoundException>(() => new SourceProviderFactory(null).Create(profile));
        Assert.Contains("Galaxy S24", ex.Message);
    }
}
