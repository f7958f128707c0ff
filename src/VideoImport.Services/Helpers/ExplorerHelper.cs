using System.Diagnostics;
using System.IO;
using System.Linq;

namespace VideoImport.Helpers;

public static class ExplorerHelper
{
    /// <summary>
    /// The folder is quoted so a path with spaces reaches Explorer as a single argument.
    /// </summary>
    public static void OpenFolder(string folder) =>
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });

    /// <summary>Abre o Explorer na pasta com o arquivo já selecionado (<c>/select,</c>).</summary>
    public static void ShowFile(string path) =>
        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });

    /// <summary>
    /// Pasta comum mais profunda dos arquivos finais. Devolve essa pasta se ela
    /// existir no disco e estiver dentro de <paramref name="root"/>; caso contrário (ou sem
    /// arquivos), devolve <paramref name="root"/>.
    /// </summary>
    public static string CommonFolder(IEnumerable<string> filePaths, string root)
    {
        // Entradas sem diretório ficam de fora do cálculo.
        var folders = filePaths
            .Select(p => Path.GetDirectoryName(Path.GetFullPath(p)) ?? "")
            .Where(d => !string.IsNullOrEmpty(d))
            .Select(d => d.TrimEnd(Path.DirectorySeparatorChar))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Trimmed the same way as the folder entries, so the equality test in IsSameOrUnder can
        // match the root itself.
        string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        if (folders.Count == 0)
            return rootFull;

        // Começa pela primeira pasta e só sobe até ser ancestral de cada uma das demais.
        string current = folders[0];
        foreach (string folder in folders.Skip(1))
        {
            while (!IsSameOrUnder(folder, current))
            {
                // A null parent means the climb went past a drive root with no shared ancestor,
                // for example files on two drives, so the root is used.
                string? parent = Path.GetDirectoryName(current);
                if (parent == null)
                    return rootFull;
                current = parent.TrimEnd(Path.DirectorySeparatorChar);
            }
        }

        // For C:\V\a\x.mp4 and C:\V\b\y.mp4 the climb stops at C:\V. That folder is kept only if
        // it lies under root and still exists.
        if (!IsSameOrUnder(current, rootFull) || !Directory.Exists(current))
            return rootFull;
        return current;
    }

    // Sem o separador, "Videos-arquivo" contaria como sob "Videos".
    private static bool IsSameOrUnder(string path, string folder) =>
        path.Equals(folder, StringComparison.OrdinalIgnoreCase)
        || path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}
