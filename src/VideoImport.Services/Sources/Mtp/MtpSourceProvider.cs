/*
 * Lists, opens and deletes files on one MTP device that has already been resolved. Each file's
 * device object path is its identifier, and that same string is passed back to OpenReadAsync and
 * DeleteAsync.
 */
using MediaDevices;

namespace VideoImport.Services.Sources.Mtp;

/// <summary>
/// Provider MTP: enumera recursivamente todos os arquivos da pasta informada no device.
/// Transferência só via arquivo original.
/// </summary>
public class MtpSourceProvider : ISourceProvider
{
    private readonly MediaDevice _device;

    public MtpSourceProvider(MediaDevice device)
    {
        _device = device;
    }

    public async Task<IReadOnlyList<SourceFile>> ListFilesAsync(string folderPath, CancellationToken cancellationToken)
    {
        MediaDirectoryInfo directory = await _device.GetDirectoryInfoAsync(folderPath, cancellationToken);
        var list = new List<SourceFile>();
        // The whole tree is walked after the directory lookup, and cancellation is checked only
        // between files.
        foreach (MediaFileInfo file in directory.EnumerateFiles("*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The date falls back from last write, to authored, to creation time whenever the
            // earlier value is empty.
            list.Add(new SourceFile
            {
                Name = file.Name,
                // FullName é o caminho do objeto no device.
                SourceIdentifier = file.FullName,
                SizeBytes = (long)file.Length,
                LastWriteTime = file.LastWriteTime ?? file.DateAuthored ?? file.CreationTime,
            });
        }

        return list;
    }

    public async Task<Stream> OpenReadAsync(string sourceIdentifier, CancellationToken cancellationToken)
    {
        // Every open resolves the identifier to a file object again instead of reusing anything
        // from the listing.
        MediaFileInfo file = await _device.GetFileInfoAsync(sourceIdentifier, cancellationToken);
        return await file.OpenReadAsync(cancellationToken);
    }

    public Task DeleteAsync(string sourceIdentifier, CancellationToken cancellationToken)
        => _device.DeleteFileAsync(sourceIdentifier, cancellationToken);
}
