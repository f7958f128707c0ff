using VideoImport.Models;

namespace VideoImport.Services.Discovery;

/// <summary>
/// Resultado de uma descoberta de arquivos novos no dispositivo: os itens encontrados,
/// os avisos, o número de pastas pesquisadas, a janela de datas aplicada e a hora da importação.
/// </summary>
public record DiscoveryResult(
    IReadOnlyList<TransferItem> Items,
    IReadOnlyList<string> Warnings,
    int FoldersSearchedCount,
    DateRange? AppliedDateRange,
    DateTime ImportTime);
