using VideoImport.Models;

namespace VideoImport.Services.Sources;

/// <summary>
/// Provider para origens que o SO já monta como sistema de arquivos:
/// pasta local/rede, cartão SD em leitor USB e dispositivos montados como
/// drive removível. Trata-os de forma idêntica.
/// </summary>
public class FileSystemSourceProvider : ISourceProvider
{
    /// <summary>
    /// A missing folder throws inside the task, so the caller sees DirectoryNotFoundException when
    /// it awaits.
    /// </summary>
    public Task<IReadOnlyList<SourceFile>> ListFilesAsync(string folderPath, CancellationToken cancellationToken)
    {
        return Task.Run<IReadOnlyList<SourceFile>>(() =>
        {
            if (!Directory.Exists(folderPath))
            {
                throw new DirectoryNotFoundException($"Pasta de origem não encontrada: {folderPath}");
            }

            var list = new List<SourceFile>();
            // Recursive and lazy. Cancellation is checked once per file, so a large tree can be
            // stopped between entries.
            foreach (string filePath in Directory.EnumerateFiles(folderPath, "*", SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var info = new FileInfo(filePath);
                list.Add(new SourceFile
                {
                    Name = info.Name,
                    SourceIdentifier = info.FullName,
                    SizeBytes = info.Length,
                    LastWriteTime = info.LastWriteTime,
                });
            }

            return list;
        }, cancellationToken);
    }

    /// <summary>
    /// The file is opened synchronously, so a not-found or sharing error comes from this call
    /// itself, not from the returned task.
    /// </summary>
    public Task<Stream> OpenReadAsync(string sourceIdentifier, CancellationToken cancellationToken)
    {
        Stream stream = new FileStream(
            sourceIdentifier,
            FileMode.Open,
            FileAccess.Read,
            // FileShare.Read: câmera gravando novo arquivo não bloqueia a leitura
            // dos já concluídos.
            FileShare.Read,
            bufferSize: 1024 * 1024,
            useAsync: true);

        return Task.FromResult(stream);
    }

    /// <summary>
    /// File.Delete does not throw when the file is already gone. The token only prevents the task
    /// from starting.
    /// </summary>
    public Task DeleteAsync(string sourceIdentifier, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            File.Delete(sourceIdentifier);
        }, cancellationToken);
    }
}
