using System.IO;
using VideoImport.Models;

namespace VideoImport.Services.Transfer;

/// <summary>
/// <see cref="DuplicateAction"/> junto com o detalhe que o orquestrador precisa: o caminho final a
/// usar e se é seguro sobrescrever. O resolvedor não memoriza decisões de lote — cada chamada
/// resolve um item sob a política passada como parâmetro.
/// </summary>
public record DuplicateResolution(
    DuplicateAction Action,
    string DestinationPath,
    bool AllowOverwrite = false);

/// <summary>
/// Resolução de colisão de nome: dada a política configurada e a escolha do usuário
/// quando aplicável, decide o que fazer com um caminho de destino já existente. Só planeja o caminho
/// e devolve a estratégia — não escreve nem remove nada.
/// </summary>
public class DuplicatePolicyResolver
{
    public DuplicateResolution Resolve(
        string plannedDestination,
        DuplicatePolicy policy,
        Func<string, DuplicateUserChoice>? askUser)
    {
        // When nothing exists at the planned path, that path is returned as is with overwrite off,
        // whatever the policy.
        if (!File.Exists(plannedDestination))
            return new DuplicateResolution(DuplicateAction.Proceed, plannedDestination, AllowOverwrite: false);

        // Any policy value not listed falls back to Rename, so an unexpected value never
        // overwrites.
        return policy switch
        {
            DuplicatePolicy.Skip   => new DuplicateResolution(DuplicateAction.Skip, plannedDestination),
            DuplicatePolicy.Rename => new DuplicateResolution(
                DuplicateAction.Proceed,
                GenerateUniqueName(plannedDestination),
                AllowOverwrite: false),
            DuplicatePolicy.Ask    => ResolveAsk(plannedDestination, askUser),
            _ => new DuplicateResolution(
                DuplicateAction.Proceed,
                GenerateUniqueName(plannedDestination),
                AllowOverwrite: false),
        };
    }

    private static DuplicateResolution ResolveAsk(string plannedDestination, Func<string, DuplicateUserChoice>? askUser)
    {
        // With no callback, Ask behaves like Rename instead of overwriting or skipping.
        if (askUser is null)
            return new DuplicateResolution(DuplicateAction.Proceed, GenerateUniqueName(plannedDestination), AllowOverwrite: false);

        // Only an explicit Overwrite choice sets AllowOverwrite. Any choice other than Overwrite
        // or Rename is treated as Skip.
        return askUser(plannedDestination) switch
        {
            DuplicateUserChoice.Overwrite => new DuplicateResolution(DuplicateAction.Proceed, plannedDestination, AllowOverwrite: true),
            DuplicateUserChoice.Rename    => new DuplicateResolution(DuplicateAction.Proceed, GenerateUniqueName(plannedDestination), AllowOverwrite: false),
            _                             => new DuplicateResolution(DuplicateAction.Skip, plannedDestination)
        };
    }

    /// <summary>"Nome (1).mp4", "Nome (2).mp4", … até não colidir — só hit de metadado local.</summary>
    private static string GenerateUniqueName(string path)
    {
        var directory = Path.GetDirectoryName(path)!;
        var fileName = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);

        // Numbering always starts at 1 and never reuses the bare name. For "clip.mp4" with "clip
        // (1).mp4" already present, the result is "clip (2).mp4".
        int attempt = 1;
        string candidate;
        do
        {
            candidate = Path.Combine(directory, $"{fileName} ({attempt}){extension}");
            attempt++;
        } while (File.Exists(candidate));

        return candidate;
    }
}
