using VideoImport.Helpers;
using VideoImport.Models;

namespace VideoImport.Services.Transfer;

/// <summary>
/// Sessão de importação de um dispositivo, representada por uma aba na UI.
/// Reúne o resultado da passada de transferência e as propriedades derivadas que a UI usa:
/// <list type="bullet">
///   <item><b>Contagens de pendência</b> calculadas sob demanda sobre os itens <c>Validated</c>:
///         <c>PendingOrientationCount</c>, <c>PendingLocationCount</c> e
///         <c>PendingAttentionCount</c>.</item>
///   <item><b>Destino = pasta comum</b> dos <c>EffectiveDestinationPath</c> dos itens validados
///         (<c>ExplorerHelper.CommonFolder</c>), com a raiz de destino do perfil como base.</item>
/// </list>
/// </summary>
public class ImportSession
{
    public required DeviceProfile Profile { get; set; }
    /// <summary>
    /// The derived properties below re-read these items on every access, so changes to an item's
    /// flags show up without reassigning the list.
    /// </summary>
    public required IReadOnlyList<TransferItem> Items { get; init; }
    public required IReadOnlyList<Category> Categories { get; set; }
    public required TransferRunResult RunResult { get; init; }
    /// <summary>
    /// Supplied by the caller. This differs from FinishedAt, which is stamped when the object is
    /// constructed.
    /// </summary>
    public required DateTime ImportTime { get; init; }

    /// <summary>
    /// Momento em que a sessão foi criada, ao fim da passada de transferência.
    /// </summary>
    public DateTime FinishedAt { get; } = DateTime.Now;

    /// <summary>True quando a deleção já foi decidida para esta sessão.</summary>
    public bool DeletionDecided { get; set; }

    // ── Derivadas — próprios itens da sessão ──

    public IEnumerable<TransferItem> Validated
        => Items.Where(i => i.Status == TransferStatus.Validated);

    /// <summary>
    /// Each read re-filters Items and nothing is cached, so a count may differ between two reads.
    /// </summary>
    public int PendingOrientationCount => Validated.Count(i => i.OrientationPending);
    public int PendingLocationCount => Validated.Count(i => i.LocationPending);
    /// <summary>Itens validados com orientação ou local pendente — o que decide se a tela pós-import
    /// é exibida.</summary>
    public int PendingAttentionCount => Validated.Count(i => i.OrientationPending || i.LocationPending);

    /// <summary>
    /// Recomputed on each read. Profile is settable, so swapping it changes the base root used
    /// here.
    /// </summary>
    public string DestinationFolder
        => ExplorerHelper.CommonFolder(Validated.Select(i => i.EffectiveDestinationPath), Profile.DestinationRoot);
}
