/*
 * Runs TransferService against real files in a temp folder: a plain copy, each duplicate policy
 * and user answer, and cancellation in the middle of a run. Each test builds items with Item and
 * passes a SyncProgress so progress callbacks run inline. It then checks item statuses and which
 * files remain under the destination.
 */
using VideoImport.Models;
using VideoImport.Services.Sources;
using VideoImport.Services.Transfer;
using VideoImport.Services.Validation;

namespace VideoImport.Tests;

public class TransferServiceTests
{
    // Joined as MainViewModel joins it.
    private static TransferService NewService() =>
        new(new SourceProviderFactory(null), new SizeExistenceValidator(), new DuplicatePolicyResolver());

    /// <summary>
    /// The size is read from the source file on disk, so the source must be written before this is
    /// called; identifier and display both hold the full path.
    /// </summary>
    private static TransferItem Item(string source, string destination) => new()
    {
        Name = Path.GetFileName(source),
        SourceIdentifier = source,
        SourceDisplay = source,
        SizeBytes = new FileInfo(source).Length,
        DestinationPath = destination,
    };

    /// <summary>
    /// Unlike Progress&lt;T&gt;, which posts callbacks to a captured context or the thread pool,
    /// this runs the callback at once on the reporting thread, so the cancellation test can cancel
    /// before the next file starts.
    /// </summary>
    private sealed class SyncProgress(Action<TransferProgress> onReport) : IProgress<TransferProgress>
    {
        public void Report(TransferProgress value) => onReport(value);
    }

    [Fact]
    public async Task Files_are_copied_from_a_folder_into_their_destinations_and_validated()
    {
        using var temp = new TempFolder();
        var a = temp.Write("src/DCIM/a.mp4", "video a");
        var b = temp.Write("src/DCIM/sub/b.jpg", "photo b");
        var items = new[] { Item(a, temp["dst/2026/a.mp4"]), Item(b, temp["dst/Fotos/b.jpg"]) };
        var log = new List<string>();

        // The duplicate callback throws, so the test fails if either planned destination is
        // treated as already present.
        var run = await NewService().TransferAsync(new DeviceProfile(), items, new SyncProgress(_ => { }), log.Add,
            _ => throw new InvalidOperationException("sem duplicata"), CancellationToken.None);

        Assert.False(run.WasCancelled);
        Assert.All(items, i => Assert.Equal(TransferStatus.Validated, i.Status));
        Assert.Equal("video a", File.ReadAllText(temp["dst/2026/a.mp4"]));
        Assert.Equal("photo b", File.ReadAllText(temp["dst/Fotos/b.jpg"]));
        Assert.True(File.Exists(a) && File.Exists(b), "a origem nunca é apagada");
        // After a successful run, no file ending in PartialSuffix may remain anywhere under dst.
        Assert.Empty(Directory.GetFiles(temp["dst"], "*" + TransferService.PartialSuffix, SearchOption.AllDirectories));
    }

    /// <summary>
    /// Skip, or an Ask answered with Skip, keeps the old content and one file. Rename writes the
    /// new content to "clip (1).mp4" next to the old file. Overwrite replaces the old file. The
    /// answer is null only for policies that never ask, so answer!.Value is reached only under Ask.
    /// </summary>
    [Theory]
    [InlineData(DuplicatePolicy.Skip, null, "antigo", null)]
    [InlineData(DuplicatePolicy.Rename, null, "antigo", "clip (1).mp4")]
    [InlineData(DuplicatePolicy.Ask, DuplicateUserChoice.Overwrite, "novo", null)]
    [InlineData(DuplicatePolicy.Ask, DuplicateUserChoice.Rename, "antigo", "clip (1).mp4")]
    [InlineData(DuplicatePolicy.Ask, DuplicateUserChoice.Skip, "antigo", null)]
    public async Task A_file_already_at_its_destination_follows_the_duplicate_policy(
        DuplicatePolicy policy, DuplicateUserChoice? answer, string expectedAtPlanned, string? expectedRenamed)
    {
        using var temp = new TempFolder();
        var source = temp.Write("src/clip.mp4", "novo");
        var planned = temp.Write("dst/clip.mp4", "antigo");
        var item = Item(source, planned);
        var asked = new List<string>();

        await NewService().TransferAsync(new DeviceProfile { DuplicatePolicy = policy }, [item], new SyncProgress(_ => { }), _ => { },
            path => { asked.Add(path); return answer!.Value; }, CancellationToken.None);

        Assert.Equal(expectedAtPlanned, File.ReadAllText(planned));
        // Under Ask the callback must run exactly once, with the planned path; under the other
        // policies it must never run.
        Assert.Equal(policy == DuplicatePolicy.Ask ? [planned] : Array.Empty<string>(), asked);
        if (expectedRenamed is null)
        {
            Assert.Single(Directory.GetFiles(temp["dst"]));
            Assert.Equal(answer == DuplicateUserChoice.Overwrite ? TransferStatus.Validated : TransferStatus.Skipped, item.Status);
        }
        else
        {
            Assert.Equal("novo", File.ReadAllText(temp["dst/" + expectedRenamed]));
            Assert.Equal(temp["dst/" + expectedRenamed], item.EffectiveDestinationPath);
            Assert.Equal(TransferStatus.Validated, item.Status);
        }
    }

    [Fact]
    public async Task A_cancelled_run_stops_after_the_current_file_and_leaves_no_partial()
    {
        using var temp = new TempFolder();
        var items = Enumerable.Range(1, 3)
            .Select(n => Item(temp.Write($"src/v{n}.mp4", new string('x', 100)), temp[$"dst/v{n}.mp4"]))
            .ToArray();
        using var cts = new CancellationTokenSource();

        // Cancel fires when the first completed file is reported. Files 2 and 3 end as Cancelled
        // and leave nothing behind, so only v1.mp4 is in dst.
        var run = await NewService().TransferAsync(new DeviceProfile(), items,
            new SyncProgress(p => { if (p.FilesCompleted == 1) cts.Cancel(); }), _ => { }, _ => DuplicateUserChoice.Skip, cts.Token);

        Assert.True(run.WasCancelled);
        Assert.Equal([TransferStatus.Validated, TransferStatus.Cancelled, TransferStatus.Cancelled], items.Select(i => i.Status));
        Assert.Equal(["v1.mp4"], Directory.GetFiles(temp["dst"]).Select(Path.GetFileName));
    }
}
