using VideoImport.Models;
using VideoImport.Services.Sources;
using VideoImport.Services.Validation;

namespace VideoImport.Services.Deletion;

/// <summary>Arquivos removidos da origem e os que ficaram nela.</summary>
public sealed record DeletionResult(IReadOnlyList<TransferItem> Deleted, IReadOnlyList<TransferItem> Failed);

/// <summary>
/// "Excluir da origem": remove da origem só o que foi copiado e validado e cuja cópia ainda está no
/// destino com o mesmo tamanho. Uma falha é registrada e contada, e nunca interrompe as demais.
/// </summary>
public class DeletionService
{
    private readonly SizeExistenceValidator _copyCheck = new();

    public async Task<DeletionResult> DeleteValidatedAsync(IReadOnlyList<TransferItem> items, ISourceProvider provider,
        Action<string> log, CancellationToken cancellationToken = default)
    {
        var deleted = new List<TransferItem>();
        var failed = new List<TransferItem>();

        foreach (var item in items.Where(i => i.Status == TransferStatus.Validated))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var copy = await _copyCheck.ValidateAsync(item.EffectiveDestinationPath, item.SizeBytes, cancellationToken);
            if (!copy.Success)
            {
                failed.Add(item);
                log($"Mantido na origem ({copy.FailureReason}): {item.Name}");
                continue;
            }

            try
            {
                await provider.DeleteAsync(item.SourceIdentifier, cancellationToken);
                deleted.Add(item);
                log("Excluído da origem: " + item.Name);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                failed.Add(item);
                log($"Falha ao excluir {item.Name} da origem: {ex.Message}");
            }
        }

        return new DeletionResult(deleted, failed);
    }
}
