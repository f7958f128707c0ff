/*
 * Serves Wi-Fi-received files from a local inbox folder and keeps them inside a base directory
 * that the constructor normalises once. Listing returns either a fixed list given at construction
 * or every '.part' file under the requested folder. It returns an empty list, not an exception,
 * when that folder is outside the base or missing. Open and delete first call ValidatePathSafety,
 * which rejects any resolved path that is outside the base or does not end in '.part'.
 */
namespace VideoImport.Services.Sources.Wifi;

/// <summary>
/// Provedor de dados para arquivos recebidos por Wi-Fi (via drop path).
/// Valida rigorosamente invariantes de segurança de caminho e previne travessia de diretórios.
/// </summary>
public class WifiInboxSourceProvider : ISourceProvider
{
    private readonly string _allowedIncomingBaseDir;
    private readonly IReadOnlyList<SourceFile>? _explicitFiles;

    public WifiInboxSourceProvider(string incomingBaseDir, IReadOnlyList<SourceFile>? explicitFiles = null)
    {
        // Trimming the trailing separator lets later checks append exactly one. For example,
        // 'C:\In\' becomes 'C:\In', and 'C:\In\' + 'a.part' then matches.
        _allowedIncomingBaseDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(incomingBaseDir));
        _explicitFiles = explicitFiles;
    }

    public Task<IReadOnlyList<SourceFile>> ListFilesAsync(string folderPath, CancellationToken cancellationToken)
    {
        if (_explicitFiles != null)
        {
            // A supplied list skips the folder argument and the base-directory check entirely.
            return Task.FromResult(_explicitFiles);
        }

        string fullPath = Path.GetFullPath(string.IsNullOrWhiteSpace(folderPath) ? _allowedIncomingBaseDir : folderPath);
        // Appending a separator to both sides lets the base folder itself pass and stops a sibling
        // such as 'Incoming2' from matching 'Incoming'. A blank folderPath lists the base itself.
        if (!(fullPath + Path.DirectorySeparatorChar).StartsWith(_allowedIncomingBaseDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            !Directory.Exists(fullPath))
        {
            return Task.FromResult<IReadOnlyList<SourceFile>>(Array.Empty<SourceFile>());
        }

        var list = new List<SourceFile>();
        foreach (var file in Directory.GetFiles(fullPath, "*.part", SearchOption.AllDirectories))
        {
            var info = new FileInfo(file);
            // Name drops the '.part' extension, so 'clip.mp4.part' is listed as 'clip.mp4'. The
            // identifier keeps the full temporary path.
            list.Add(new SourceFile
            {
                Name = Path.GetFileNameWithoutExtension(info.Name),
                SourceIdentifier = info.FullName,
                SizeBytes = info.Length,
                LastWriteTime = info.LastWriteTimeUtc
            });
        }

        return Task.FromResult<IReadOnlyList<SourceFile>>(list);
    }

    public Task<Stream> OpenReadAsync(string sourceIdentifier, CancellationToken cancellationToken)
    {
        ValidatePathSafety(sourceIdentifier);
        return Task.FromResult<Stream>(new FileStream(
            sourceIdentifier,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 128 * 1024,
            useAsync: true));
    }

    public Task DeleteAsync(string sourceIdentifier, CancellationToken cancellationToken)
    {
        ValidatePathSafety(sourceIdentifier);
        if (File.Exists(sourceIdentifier))
        {
            File.Delete(sourceIdentifier);
        }
        return Task.CompletedTask;
    }

    private void ValidatePathSafety(string path)
    {
        string fullPath = Path.GetFullPath(path);
        // No separator is appended to the candidate here, so the base directory itself is refused
        // and only paths beneath it pass.
        if (!fullPath.StartsWith(_allowedIncomingBaseDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Acesso negado: o arquivo '{path}' está fora do diretório autorizado de recebimento Wi-Fi.");
        }

        if (!fullPath.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Operação permitida apenas em arquivos temporários '.part'. Caminho recusado: '{path}'");
        }
    }
}
