using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using VideoImport.Helpers;

namespace VideoImport.Models;

public partial class TransferItem : ObservableObject
{
    // --- fixos detectados no escaneamento ---
    public required string Name { get; init; }
    /// <summary>
    /// Init-only members are fixed at scan time. The display members built from them raise no
    /// change notifications.
    /// </summary>
    public required string SourceIdentifier { get; init; }
    public required string SourceDisplay { get; init; }
    public required long SizeBytes { get; init; }
    public DateTime? FileDate { get; init; }

    /// <summary>
    /// Chave da categoria escolhida manualmente pelo usuário. Quando diferente
    /// da categoria do <see cref="Place"/>, o destino é calculado a partir dela em vez da
    /// cadeia regra→local→pendências (via <see cref="ImportExecutionService.ComputeDestinationFolder"/>).
    /// </summary>
    public string? ManualCategoryId { get; set; }

    /// <summary>
    /// Caminho onde um arquivo idêntico já foi encontrado na verificação de duplicatas.
    /// Quando não é <c>null</c>, o <see cref="StatusDisplay"/> mostra "Duplicado".
    /// </summary>
    public string? ExistingAtPath { get; init; }

    // --- editáveis ---
    public string SizeDisplay => ByteSizeFormatter.Format(SizeBytes);
    /// <summary>
    /// "/" in a custom format is the current culture's date separator, so the output can differ
    /// between machines.
    /// </summary>
    public string DateDisplay => FileDate?.ToString("dd/MM/yyyy HH:mm") ?? "(desconhecida)";
    /// <summary>"Photo" ou "Video", pelo nome do arquivo (coluna "Tipo").</summary>
    public string MediaType => VideoImport.Services.Media.LocationReader.IsPhoto(Name) ? "Photo" : "Video";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OrientationDisplay))]
    private VideoOrientation orientation = VideoOrientation.Unknown;

    /// <summary>
    /// OrientationDisplay reads the three orientation fields together: Unknown and pending shows a
    /// warning, Unknown and not pending shows a dash, and a known value gets "(manual)" when that
    /// flag is set.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OrientationDisplay))]
    private bool orientationPending;       // Unknown e ninguém pode decidir (OrientationRuleMode.Combine)

    /// <summary>True quando a orientação veio da regra (OrientationRuleMode.Override) ou de uma
    /// escolha manual do usuário, em vez do sensor. Exibido como "(manual)" no OrientationDisplay.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OrientationDisplay))]
    private bool orientationIsManual;

    /// <summary>
    /// An empty place counts as no place in LocationDisplay, so LocationPending only shows when
    /// Place is null or empty.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LocationDisplay))]
    private PlaceInfo? place;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LocationDisplay))]
    private bool locationPending;

    /// <summary>
    /// Every scanned item starts selected.
    /// </summary>
    [ObservableProperty]
    private bool isSelected = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveDestinationPath))]
    private string destinationPath = "";

    /// <summary>
    /// Pending and any state not listed in ResultStatusDisplay show the enum name.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ResultStatusDisplay))]
    private TransferStatus status = TransferStatus.Pending;

    [ObservableProperty]
    private string? errorMessage;

    /// <summary>
    /// Caminho realmente gravado na execução, quando difere do planejado (ex.: renomeado
    /// por conflito). <c>null</c> até a execução dizer o contrário — aí
    /// <see cref="EffectiveDestinationPath"/> usa <see cref="DestinationPath"/>.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveDestinationPath))]
    private string? finalDestinationPath;

    /// <summary>
    /// Planejado em <see cref="DestinationPath"/>, gravado na execução em
    /// <see cref="FinalDestinationPath"/> quando o caminho mudou — faz a lista/detalhes
    /// refletirem o que de fato aconteceu.
    /// </summary>
    public string EffectiveDestinationPath => FinalDestinationPath ?? DestinationPath;

    /// <summary>
    /// Pasta de origem do arquivo.
    /// </summary>
    public string SourceFolderPath { get; init; } = "";

    [ObservableProperty]
    private string categoryDisplay = "";

    public string LocationDisplay => Place is { IsEmpty: false } p ? p.Local : (LocationPending ? "⚠ Pendente" : "—");
    public string OrientationDisplay => Orientation == VideoOrientation.Unknown
        ? (OrientationPending ? "⚠ Não identificada" : "—")
        : VideoOrientationText.ToDisplay(Orientation) + (OrientationIsManual ? " (manual)" : "");

    /// <summary>Status final pós-execução (preenchido por ImportExecutionService).</summary>
    public string ResultStatusDisplay => Status switch
    {
        TransferStatus.Validated => "✔ Importado",
        TransferStatus.Failed => "✖ Falhou",
        TransferStatus.Skipped => "↷ Já existia",
        TransferStatus.Cancelled => "Cancelado",
        _ => Status.ToString(),
    };

    /// <summary>
    /// Fixed for the item's lifetime, since ExistingAtPath is init-only.
    /// </summary>
    public string StatusDisplay => ExistingAtPath == null ? "Novo" : "Duplicado";
}
