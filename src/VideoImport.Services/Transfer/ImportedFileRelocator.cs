using System.IO;
using VideoImport.Helpers;
using VideoImport.Models;
using VideoImport.Services.Discovery;

namespace VideoImport.Services.Transfer;

/// <summary>Resultado da realocação de um item após a correção de tipo.</summary>
public record RelocationResult(RelocationOutcome Outcome, string? Error = null);

/// <summary>
/// Realoca um arquivo <b>já importado</b> quando o usuário corrige o tipo a partir do card
/// "Importados": o resolvedor de destino re-roda com a orientação final, o arquivo é movido para a
/// pasta da categoria (criando a pasta), a pasta de origem vazia é removida e o item da sessão é
/// atualizado — tudo sem nova passada pelo celular. Se o destino coincide com o atual, só o tipo
/// muda e o arquivo não se move.
/// </summary>
public class ImportedFileRelocator
{
    /// <summary>
    /// DuplicatePolicyResolver keeps no per-call state, so one instance serves every relocation.
    /// </summary>
    private readonly DestinationResolver _resolver = new();
    private readonly DuplicatePolicyResolver _duplicateResolver = new();

    /// <summary>
    /// Aplica uma troca de tipo de um item importado: realoca o arquivo e atualiza o item e aplica
    /// os metadados, o que ocorre <b>no resultado de sucesso ou de já-está-no-lugar</b>.
    /// </summary>
    public RelocationResult Relocate(
        TransferItem item,
        VideoOrientation orientation,
        bool isManual,
        DeviceProfile profile,
        IReadOnlyList<Category> categories,
        DateTime importTime,
        Action<string> log)
    {
        // The reason text is used only in the log line written after a successful move.
        var reason = $"{VideoOrientationText.ToDisplay(orientation)}{(isManual ? ", indicado manualmente" : "")}";
        return RelocateCore(item, orientation, reason, profile, categories, importTime, log,
            () =>
            {
                // These run only through ApplyToItem, which is called after a move or when the
                // file is already in place. A failed move leaves the orientation untouched.
                item.Orientation = orientation;
                item.OrientationIsManual = isManual;
                item.OrientationPending = false;
            });
    }

    /// <summary>Realoca um item cujo <b>local</b> foi definido depois da importação (na tela
    /// Importados): o resolvedor de destino re-roda com o novo Local, o arquivo é movido para
    /// o destino resolvido e o item atualizado.</summary>
    public RelocationResult RelocateForLocation(
        TransferItem item,
        DeviceProfile profile,
        IReadOnlyList<Category> categories,
        DateTime importTime,
        Action<string> log)
    {
        // A null or empty Place is logged as "sem local".
        var reason = $"Local: {(item.Place is { IsEmpty: false } p ? p.Local : "sem local")}";
        return RelocateCore(item, item.Orientation, reason, profile, categories, importTime, log,
            () => item.LocationPending = false);
    }

    private RelocationResult RelocateCore(
        TransferItem item,
        VideoOrientation orientation,
        string reasonText,
        DeviceProfile profile,
        IReadOnlyList<Category> categories,
        DateTime importTime,
        Action<string> log,
        Action applyMetadata)
    {
        var currentPath = item.FinalDestinationPath;
        // Only validated items whose file still exists at FinalDestinationPath are relocated.
        // Anything else fails before resolving, with the item unchanged.
        if (item.Status != TransferStatus.Validated || currentPath is null || !File.Exists(currentPath))
            return new RelocationResult(RelocationOutcome.Failed, "o arquivo importado não foi encontrado no destino");

        var resolution = _resolver.Resolve(new DestinationResolutionInput
        {
            FileName = item.Name,
            SourceFolderPath = item.SourceFolderPath,
            FileDate = item.FileDate,
            Orientation = orientation,
            Place = item.Place
        }, profile, categories, importTime, item.ManualCategoryId);

        // Atualiza o item da sessão — aplica os metadados pelo callback e atualiza o item com o
        // caminho final. Chamado nos dois desfechos de sucesso (move e já-está).
        void ApplyToItem(string finalPath)
        {
            applyMetadata();
            // DestinationPath keeps the planned path, while FinalDestinationPath keeps where the
            // file really is. The two differ when a " (n)" suffix was added.
            item.DestinationPath = resolution.FinalPath;
            item.FinalDestinationPath = finalPath;
            item.CategoryDisplay = resolution.CategoryDisplay;
        }

        var currentDir = Path.GetDirectoryName(currentPath)!;
        var plannedDir = Path.GetDirectoryName(resolution.FinalPath)!;

        // Checked before touching the disk, so a file already at the planned name, or at a " (n)"
        // variant of it, is not moved again.
        if (IsAlreadyAt(currentPath, resolution.FinalPath))
        {
            ApplyToItem(currentPath);
            return new RelocationResult(RelocationOutcome.AlreadyInPlace);
        }

        try
        {
            // Rename with no callback never overwrites. If the planned name is taken, the file
            // goes to "Name (1).ext", "Name (2).ext", and so on.
            var moveTarget = _duplicateResolver.Resolve(resolution.FinalPath, DuplicatePolicy.Rename, null).DestinationPath;
            // Creates the category folder first, since File.Move does not create directories.
            Directory.CreateDirectory(plannedDir);
            File.Move(currentPath, moveTarget);
            // The item is updated only after the move succeeds, so a throwing move leaves it
            // pointing at the old path.
            ApplyToItem(moveTarget);

            // Same folder means the move only changed the name. The comparison ignores case, like
            // IsAlreadyAt.
            var sameFolder = string.Equals(Path.GetFullPath(plannedDir), Path.GetFullPath(currentDir), StringComparison.OrdinalIgnoreCase);
            log($"{(sameFolder ? "Renomeado" : "Realocado")} ({reasonText}): {currentPath} → {moveTarget}");

            // Runs after the item is updated and swallows its own IO errors, so a leftover empty
            // folder never turns a finished move into Failed.
            RemoveEmptyFolders(currentDir, profile.DestinationRoot);
            return new RelocationResult(RelocationOutcome.Moved);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log($"Falha ao realocar {item.Name}: {ex.Message}");
            return new RelocationResult(RelocationOutcome.Failed, ex.Message);
        }
    }

    /// <summary>O arquivo já está no local planejado — mesma pasta e mesmo nome, ignorando o sufixo
    /// " (n)" que o backup pode ter acrescentado.</summary>
    private static bool IsAlreadyAt(string currentPath, string plannedPath)
    {
        // Folders are compared first: the same name in another folder counts as not in place.
        if (!string.Equals(Path.GetFullPath(Path.GetDirectoryName(currentPath)!),
                           Path.GetFullPath(Path.GetDirectoryName(plannedPath)!),
                           StringComparison.OrdinalIgnoreCase))
            return false;

        var currentName = Path.GetFileName(currentPath);
        var plannedName = Path.GetFileName(plannedPath);
        if (string.Equals(currentName, plannedName, StringComparison.OrdinalIgnoreCase))
            return true;

        // Backup com sufixo de colisão: mesma extensão e o nome atual começa com o planejado + " (".
        return string.Equals(Path.GetExtension(currentName), Path.GetExtension(plannedName), StringComparison.OrdinalIgnoreCase)
            && Path.GetFileNameWithoutExtension(currentName)
                   .StartsWith(Path.GetFileNameWithoutExtension(plannedName) + " (", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Remove a pasta se estiver vazia e sempre dentro do destino do dispositivo, subindo
    /// enquanto os ancestrais também ficarem vazios — mas para antes da raiz do destino.</summary>
    private static void RemoveEmptyFolders(string folder, string destinationRoot)
    {
        try
        {
            // Trailing separators are trimmed so the prefix test works either way. With root
            // "D:\Videos\" trimmed to "D:\Videos", only paths under "D:\Videos\" qualify, so the
            // root itself and a sibling like "D:\Videos2" are never deleted.
            var root = Path.GetFullPath(destinationRoot).TrimEnd(Path.DirectorySeparatorChar);
            var current = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);

            while (current.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                   && Directory.Exists(current)
                   && !Directory.EnumerateFileSystemEntries(current).Any())
            {
                // This non-recursive Delete throws if an entry appears after the emptiness check.
                // That ends the climb through the IOException catch.
                Directory.Delete(current);
                current = Path.GetDirectoryName(current)!;
            }
        }
        catch (IOException) { /* melhor esforço: pasta não vazia, apagada por outro processo, etc. */ }
        catch (UnauthorizedAccessException) { /* sem permissão — deixa como está */ }
    }
}
