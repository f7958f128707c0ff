using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VideoImport.Helpers;
using VideoImport.Models;
using VideoImport.Services.Config;
using VideoImport.Services.Discovery;
using VideoImport.Services.Logging;
using VideoImport.Services.Media;
using VideoImport.Services.Sources;
using VideoImport.Services.Sources.Mtp;
using VideoImport.Services.Transfer;
using VideoImport.Services.Validation;
using VideoImport.Views;

namespace VideoImport.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly ConfigService _configService;
    private readonly FileDiscoveryService _discoveryService;
    private readonly TransferService _transferService;
    private readonly Services.Deletion.DeletionService _deletionService;
    private readonly SourceProviderFactory _providerFactory;
    private readonly LogService _logService;
    private CancellationTokenSource? _transferCts;

    public ObservableCollection<DeviceProfile> Profiles { get; } = new();
    public ObservableCollection<Category> Categories { get; } = new();

    /// <summary>Lista incremental de mensagens de log. Mesma lista da LogService; nunca é substituída, só preenchida.</summary>
    public ObservableCollection<LogEntry> LogEntries { get; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditProfileCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteProfileCommand))]
    [NotifyCanExecuteChangedFor(nameof(DiscoverFilesCommand))]
    private DeviceProfile? selectedProfile;

    [ObservableProperty]
    private string statusMessage = "";

    /// <summary>Resumo do que foi encontrado na última busca (período, total, tamanho). Mostra "-" antes da primeira busca.</summary>
    [ObservableProperty]
    private string filesFoundSummary = "Arquivos encontrados: -";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomDateRangeVisible))]
    private DateFilterMode selectedDateFilterMode;

    /// <summary>Quando <see cref="SelectedDateFilterMode"/> é <see cref="DateFilterMode.Custom"/>, esta propriedade decide se o seletor de datas aparece na tela.</summary>
    public bool IsCustomDateRangeVisible => SelectedDateFilterMode == DateFilterMode.Custom;

    [ObservableProperty]
    private DateTime? customStartDate;

    [ObservableProperty]
    private DateTime? customEndDate;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ViewFilesCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartTransferCommand))]
    private bool hasDiscoveryResult;

    [ObservableProperty]
    private bool isDiscovering;

    /// <summary>
    /// Every command whose CanExecute reads IsTransferring must be listed here, or its button keeps
    /// a stale enabled state.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartTransferCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelTransferCommand))]
    [NotifyCanExecuteChangedFor(nameof(EditProfileCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteProfileCommand))]
    [NotifyCanExecuteChangedFor(nameof(DiscoverFilesCommand))]
    [NotifyCanExecuteChangedFor(nameof(NewProfileCommand))]
    [NotifyCanExecuteChangedFor(nameof(ManageCategoriesCommand))]
    [NotifyCanExecuteChangedFor(nameof(ShowLastResultCommand))]
    [NotifyCanExecuteChangedFor(nameof(DownloadSelectedFilesCommand))]
    private bool isTransferring;

    [ObservableProperty]
    private string currentFileText = "";

    [ObservableProperty]
    private string filesProgressText = "";

    [ObservableProperty]
    private string bytesProgressText = "";

    [ObservableProperty]
    private double overallProgressPercent;

    private IReadOnlyList<TransferItem> _discoveredItems = Array.Empty<TransferItem>();
    private DateTime _lastImportTime = DateTime.Now;

    [ObservableProperty] private string sourceSummary = "";
    [ObservableProperty] private string destinationSummary = "";
    [ObservableProperty] private string extensionsSummary = "";
    [ObservableProperty] private string categoriesSummary = "";
    [ObservableProperty] private string deleteAfterTransferSummary = "";
    [ObservableProperty] private string duplicatePolicySummary = "";

    /// <summary>Janela de pré-visualização da última busca. Aberta ao terminar a busca ou pelo botão
    /// "Ver arquivos encontrados" na tela principal; fica vinculada à última busca e é fechada ao iniciar uma nova.</summary>
    private PreviewWindow? _previewWindow;

    /// <summary>Última importação da sessão — serve para reabrir a tela de resultado ("Ver último resultado") e recuperar a
    /// opção de excluir os arquivos já copiados. Não é gravada na configuração, é sessão do aplicativo. <c>null</c> até a
    /// primeira transferência.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLastImport))]
    [NotifyPropertyChangedFor(nameof(LastImportSummary))]
    [NotifyCanExecuteChangedFor(nameof(ShowLastResultCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenLastImportFolderCommand))]
    private ImportSession? lastImport;
    public bool HasLastImport => LastImport is not null;
    public string LastImportSummary => LastImport is null
        ? ""
        : $"Última importação ({LastImport.FinishedAt:HH:mm}): {LastImport.Validated.Count()} arquivo(s) em {LastImport.DestinationFolder}";

    public IReadOnlyList<DateFilterModeOption> DateFilterModeOptions { get; } = new List<DateFilterModeOption>
    {
        new(DateFilterMode.All, "Todos"),
        new(DateFilterMode.Today, "Hoje"),
        new(DateFilterMode.Yesterday, "Ontem"),
        new(DateFilterMode.Last7Days, "Últimos 7 dias"),
        new(DateFilterMode.Last30Days, "Últimos 30 dias"),
        new(DateFilterMode.Custom, "Personalizado"),
    };

    public string ConfigFilePath => _configService.ConfigFilePath;

    public MainViewModel()
    {
        _configService = new ConfigService();
        _providerFactory = new SourceProviderFactory(null);
        _discoveryService = new FileDiscoveryService(_providerFactory);
        _transferService = new TransferService(_providerFactory, new SizeExistenceValidator(), new DuplicatePolicyResolver());
        _deletionService = new Services.Deletion.DeletionService();
        _logService = new LogService();
        LogEntries = _logService.Entries;
        // FilesView has to exist before a profile is selected further down. Selecting one clears
        // the results, and that refreshes this view.
        FilesView = CollectionViewSource.GetDefaultView(_foundFiles);
        FilesView.Filter = o => o is TransferItem item && IsShownByFilters(item);

        var config = _configService.Load();
        foreach (var category in config.Categories) Categories.Add(category);
        foreach (var profile in config.Profiles) Profiles.Add(profile);
        // Falls back from the last used profile to the first one. When the list is empty it falls
        // back to null, which leaves every summary at "-".
        SelectedProfile = Profiles.FirstOrDefault(p => p.Id == config.LastUsedProfileId) ?? Profiles.FirstOrDefault();

        StatusMessage = "Configuração carregada de " + ConfigFilePath;
        _logService.Log("Aplicativo iniciado. Log desta sessão: " + _logService.LogFilePath);

        CleanupOldPreviewTempFiles();
    }

    /// <summary>Limpeza simples e proposital: a pasta temporária de pré-visualização (baixada da origem quando ela é MTP) é
    /// apagada inteira a cada início do aplicativo, sem um mecanismo de rastreamento de arquivos abertos.</summary>
    private static void CleanupOldPreviewTempFiles()
    {
        try
        {
            // PrepareLocalPreviewAsync writes to this same folder name, so both must stay equal.
            var tempRoot = Path.Combine(Path.GetTempPath(), "VideoImportPreview");
            if (Directory.Exists(tempRoot)) Directory.Delete(tempRoot, recursive: true);
        }
        catch (IOException) { /* Arquivo em uso por um leitor aberto; o próximo início tenta de novo. */ }
    }

    /// <summary>
    /// Only the date part of the custom start and end is kept.
    /// </summary>
    private DateFilterSettings BuildEffectiveDateFilter() => new()
    {
        Mode = SelectedDateFilterMode,
        CustomStartDate = CustomStartDate.HasValue ? DateOnly.FromDateTime(CustomStartDate.Value) : null,
        CustomEndDate = CustomEndDate.HasValue ? DateOnly.FromDateTime(CustomEndDate.Value) : null,
    };

    // ===== Resumo da configuração atual (seção "Configuração atual") =====

    partial void OnSelectedProfileChanged(DeviceProfile? value)
    {
        UpdateSummary();
        ClearDiscoveryResult();
        // Cada perfil guarda seu próprio filtro de data; trocar de perfil recarrega o que estava mais recentemente configurado nele
        // (ou "Todos", se nunca foi usado).
        var filter = value?.DateFilter ?? new DateFilterSettings();
        SelectedDateFilterMode = filter.Mode;
        // DateOnly values come back as midnight. BuildEffectiveDateFilter drops the time part
        // again.
        CustomStartDate = filter.CustomStartDate?.ToDateTime(TimeOnly.MinValue);
        CustomEndDate = filter.CustomEndDate?.ToDateTime(TimeOnly.MinValue);
    }

    private void ClearDiscoveryResult()
    {
        _discoveredItems = Array.Empty<TransferItem>();
        ShowFoundFiles();
        HasDiscoveryResult = false;
        FilesFoundSummary = "Arquivos encontrados: -";
        // Closing the preview runs its Closed handler, which clears _previewWindow, so the next
        // request builds a new window.
        _previewWindow?.Close();
    }

    private void UpdateSummary()
    {
        var p = SelectedProfile;
        if (p is null)
        {
            // Without a profile every summary line reads "-".
            SourceSummary = DestinationSummary = ExtensionsSummary = CategoriesSummary = DeleteAfterTransferSummary = DuplicatePolicySummary = "-";
            return;
        }

        // Disabled source folders are left out of the summary.
        var sourceFolders = p.SourceFolders.Where(f => f.Enabled).ToList();
        var folderList = sourceFolders.Count == 0
            ? "nenhuma pasta configurada"
            : string.Join(", ", sourceFolders.Select(f => string.IsNullOrWhiteSpace(f.Path) ? "(sem caminho)" : f.Path));

        SourceSummary = p.SourceType switch
        {
            SourceType.FileSystem => $"Pasta(s) normal(is): {folderList}",
            SourceType.Mtp => string.IsNullOrWhiteSpace(p.MtpDeviceFriendlyName)
                ? $"Dispositivo MTP (não configurado ainda) — pastas: {folderList}"
                : $"Dispositivo MTP: {p.MtpDeviceFriendlyName} — pastas: {folderList}",
            _ => "-",
        };

        DestinationSummary = string.IsNullOrWhiteSpace(p.DestinationRoot) ? "(não configurado)" : p.DestinationRoot;
        ExtensionsSummary = p.AllowedExtensions.Count == 0 ? "(todas)" : string.Join(", ", p.AllowedExtensions);

        var defaultCategoryName = Categories.FirstOrDefault(c => c.Id == p.DefaultCategoryId)?.Name ?? "(nenhuma)";
        var dateSourceName = p.DateSource == DateSource.FileDate ? "Data do arquivo" : "Data da importação";
        var structure = string.IsNullOrWhiteSpace(p.DestinationStructure) ? "(sem subpastas)" : p.DestinationStructure;
        var activeRuleCount = p.DestinationRules.Count(r => r.Enabled);
        var orientationLabel = p.SeparateByOrientation
            ? $"  |  Orientação: separa ({(p.OrientationRuleMode == OrientationRuleMode.Combine ? "soma com regras" : "regras sobrepõem")})"
            : "";
        // O que de fato ficou definido: estrutura personalizada (da janela de regras) tem prioridade sobre o modelo automático.
        var effectiveStructure = DestinationResolver.EffectiveStructure(p);
        // A non-blank effective structure overrides the profile's own structure text.
        if (!string.IsNullOrWhiteSpace(effectiveStructure)) structure = effectiveStructure;
        // Online lookup takes precedence. The warning appears only when location tokens or rules
        // are used while lookup is off.
        var locationLabel = p.NeedsLocation
            ? "  |  Local: lê o GPS e consulta o OpenStreetMap"
            : (p.UsesLocationTokens || p.UsesLocationRules)
                ? "  |  Local: ⚠ em uso, mas a consulta online está desligada"
                : "";
        CategoriesSummary = $"Estrutura: {structure}  |  Data: {p.DateFormat} ({dateSourceName})  |  Categoria padrão: {defaultCategoryName}  |  Regras ativas: {activeRuleCount}{orientationLabel}{locationLabel}";

        DeleteAfterTransferSummary = $"Excluir da origem: {(p.DeleteAfterTransfer ? "Sim" : "Não")}  ·  Abrir pasta de destino: {(p.OpenDestinationWhenDone ? "Sim" : "Não")}";
        DuplicatePolicySummary = p.DuplicatePolicy switch
        {
            DuplicatePolicy.Skip => "Ignorar arquivo existente",
            DuplicatePolicy.Rename => "Renomear automaticamente",
            DuplicatePolicy.Ask => "Perguntar",
            _ => p.DuplicatePolicy.ToString(),
        };
    }

    // ===== Arquivos encontrados: a grade, seus filtros e suas ações =====

    private const string AllCategories = "Todas as categorias";
    private const string AllSources = "Todas as origens";

    private static readonly Regex SizeFilterPattern = new(
        @"^\s*(?:(?<op>[<>])\s*(?<a>\d+(?:[.,]\d+)?)|(?<a>\d+(?:[.,]\d+)?)\s*-\s*(?<b>\d+(?:[.,]\d+)?))\s*(?<unit>[KMGT]?B)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private readonly ObservableCollection<TransferItem> _foundFiles = new();
    private Func<long, bool>? _sizeFilter;

    /// <summary>Os arquivos da última busca que a grade mostra, filtrados pela barra de filtros.</summary>
    public ICollectionView FilesView { get; }

    [ObservableProperty] private string fileFilter = "";
    [ObservableProperty] private IReadOnlyList<string> categoryNames = [AllCategories];
    [ObservableProperty] private string? categoryFilter = AllCategories;
    [ObservableProperty] private IReadOnlyList<string> sourceRootFilters = [AllSources];
    [ObservableProperty] private string? sourceRootFilter = AllSources;
    [ObservableProperty] private string sizeFilterText = "";

    partial void OnFileFilterChanged(string value) => FilesView.Refresh();
    partial void OnCategoryFilterChanged(string? value) => FilesView.Refresh();
    partial void OnSourceRootFilterChanged(string? value) => FilesView.Refresh();

    partial void OnSizeFilterTextChanged(string value)
    {
        _sizeFilter = ParseSizeFilter(value);
        FilesView.Refresh();
    }

    /// <summary>A grade acompanha cada busca e cada exclusão.</summary>
    private void ShowFoundFiles()
    {
        _foundFiles.Clear();
        foreach (var item in _discoveredItems) _foundFiles.Add(item);
        RefreshFilterChoices();
    }

    private void RefreshFilterChoices()
    {
        // Choices come from the current results, sorted, with the "all" entry always first.
        CategoryNames = [AllCategories, .. _discoveredItems.Select(i => i.CategoryDisplay).Distinct().Order()];
        SourceRootFilters = [AllSources, .. _discoveredItems.Select(i => i.SourceDisplay).Distinct().Order()];
        // A choice that no longer exists in the results is reset to "all". Otherwise the grid
        // would filter on a value no row has and show nothing.
        if (CategoryFilter is null || !CategoryNames.Contains(CategoryFilter)) CategoryFilter = AllCategories;
        if (SourceRootFilter is null || !SourceRootFilters.Contains(SourceRootFilter)) SourceRootFilter = AllSources;
        // Still needed when neither choice changed, since the rows themselves did.
        FilesView.Refresh();
    }

    /// <summary>
    /// A null or "all" choice, blank name text, or no size filter each let every row through. Name
    /// text is trimmed and matched case-insensitively.
    /// </summary>
    private bool IsShownByFilters(TransferItem item) =>
        (string.IsNullOrWhiteSpace(FileFilter) || item.Name.Contains(FileFilter.Trim(), StringComparison.OrdinalIgnoreCase))
        && (CategoryFilter is null or AllCategories || item.CategoryDisplay == CategoryFilter)
        && (SourceRootFilter is null or AllSources || item.SourceDisplay == SourceRootFilter)
        && (_sizeFilter?.Invoke(item.SizeBytes) ?? true);

    /// <summary>"&gt;500 MB", "&lt;1 GB" ou "4-10 GB"; vazio ou ilegível não filtra nada.</summary>
    private static Func<long, bool>? ParseSizeFilter(string text)
    {
        var match = SizeFilterPattern.Match(text ?? "");
        // No match, including empty text, yields null. IsShownByFilters treats null as no size
        // filter.
        if (!match.Success) return null;

        // The unit index comes from its first letter: B=0, K=1, M=2, G=3, T=4. For example, ">500
        // MB" gives 500 × 1024² = 524,288,000 bytes.
        var unit = Math.Pow(1024, "BKMGT".IndexOf(char.ToUpperInvariant(match.Groups["unit"].Value[0])));
        // A comma is turned into a dot, so "1,5 GB" parses as 1.5 × 1024³ = 1,610,612,736 bytes in
        // any culture.
        double Bytes(string group) => double.Parse(match.Groups[group].Value.Replace(',', '.'), CultureInfo.InvariantCulture) * unit;
        var a = Bytes("a");
        // An empty op means the range form, and both ends are inclusive. For example, "4-10 GB"
        // keeps sizes from 4,294,967,296 to 10,737,418,240 bytes.
        return match.Groups["op"].Value switch
        {
            ">" => size => size > a,
            "<" => size => size < a,
            _ => size => size >= a && size <= Bytes("b"),
        };
    }

    [RelayCommand]
    private void ClearFilters()
    {
        FileFilter = "";
        CategoryFilter = AllCategories;
        SourceRootFilter = AllSources;
        SizeFilterText = "";
    }

    [RelayCommand]
    private void SelectAllFiles() => SetSelection(true);

    [RelayCommand]
    private void ClearFileSelection() => SetSelection(false);

    private void SetSelection(bool selected)
    {
        // Only rows shown under the current filters are changed. Hidden rows keep their mark, and
        // CheckedFiles still includes them.
        foreach (var item in FilesView.Cast<TransferItem>()) item.IsSelected = selected;
    }

    /// <summary>
    /// This reads the full result list, not FilesView, so items checked earlier and now filtered
    /// out are included.
    /// </summary>
    private List<TransferItem> CheckedFiles() => _discoveredItems.Where(i => i.IsSelected).ToList();

    /// <summary>Copia os arquivos marcados para uma pasta escolhida agora, sem excluir nada da origem.</summary>
    [RelayCommand(CanExecute = nameof(NotTransferring))]
    private async Task DownloadSelectedFilesAsync()
    {
        var items = CheckedFiles();
        if (items.Count == 0)
        {
            StatusMessage = "Marque ao menos um arquivo na lista.";
            return;
        }

        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Copiar os arquivos marcados para..." };
        if (dialog.ShowDialog() != true) return;
        await CopySelectedToFolderAsync(items, dialog.FolderName);
    }

    [RelayCommand]
    private async Task DeleteSelectedFilesAsync() => await DeleteSourceFilesNowAsync(CheckedFiles());

    [RelayCommand]
    private void EditDestinationCategory()
    {
        if (SelectedProfile is null) return;
        ChangeDestination(CheckedFiles(), SelectedProfile, Categories.ToList(), _lastImportTime, System.Windows.Application.Current.MainWindow);
    }

    /// <summary>Altera o destino dos arquivos indicados: a categoria escolhida vira a categoria manual e a orientação, uma
    /// orientação manual; o destino é recalculado com ela, como no ImportedFileRelocator. As regras do perfil só mudam se o
    /// usuário pedir, no mesmo diálogo de orientação da tela de resultado.</summary>
    public void ChangeDestination(IReadOnlyList<TransferItem> items, DeviceProfile profile, List<Category> categories, DateTime importTime, Window owner)
    {
        if (items.Count == 0)
        {
            StatusMessage = "Marque ao menos um arquivo na lista.";
            return;
        }

        // The orientation choice is offered only if some file type supports detection. It is
        // preferred when any item is still waiting for an orientation.
        var dialog = new EditDestinationCategoryWindow(items.Count, categories,
            showOrientation: items.Any(i => VideoOrientationDetector.IsSupported(i.Name)),
            preferOrientation: items.Any(i => i.OrientationPending))
        {
            Owner = owner,
        };
        if (dialog.ShowDialog() != true) return;

        if (dialog.SelectedOrientation is { } orientation)
        {
            var resolved = OrientationActionWindow.ResolveProfileFor(owner, profile, categories, [orientation], items[0].Name, SaveProfileChanges);
            // A null answer aborts everything, so neither the category nor the orientation is
            // applied.
            if (resolved is null) return;
            profile = resolved;
        }

        var resolver = new DestinationResolver();
        foreach (var item in items)
        {
            // Without a new category the item keeps its earlier manual category, and that still
            // goes to the resolver.
            if (dialog.SelectedCategory is { } category) item.ManualCategoryId = category.Id;
            if (dialog.SelectedOrientation is { } chosen)
            {
                item.Orientation = chosen;
                item.OrientationIsManual = true;
                item.OrientationPending = false;
            }

            var resolution = resolver.Resolve(DestinationResolutionInput.From(item), profile, categories, importTime, item.ManualCategoryId);
            item.DestinationPath = resolution.FinalPath;
            item.CategoryDisplay = resolution.CategoryDisplay;
        }

        // Category labels may have changed, so the filter choices are rebuilt.
        RefreshFilterChoices();
        _logService.Log($"Destino alterado manualmente para {items.Count} arquivo(s).");
    }

    // ===== Perfis =====

    private bool NotTransferring() => !IsTransferring;

    [RelayCommand(CanExecute = nameof(NotTransferring))]
    private void NewProfile()
    {
        var draft = new DeviceProfile { Name = "Novo perfil" };
        var dialog = new ProfileEditWindow(draft, Categories, OnCategoriesChangedInProfileDialog)
        {
            Owner = System.Windows.Application.Current.MainWindow,
        };
        if (dialog.ShowDialog() == true)
        {
            // The draft joins the list only on confirmation. Cancelling discards it.
            Profiles.Add(draft);
            SelectedProfile = draft;
            SaveAndReport();
        }
    }

    private bool HasSelectedProfile() => SelectedProfile is not null && !IsTransferring;

    [RelayCommand(CanExecute = nameof(HasSelectedProfile))]
    private void EditProfile()
    {
        if (SelectedProfile is null) return;
        var index = Profiles.IndexOf(SelectedProfile);
        // The dialog edits the value returned by Clone. The list entry is replaced only when the
        // dialog is confirmed.
        var draft = SelectedProfile.Clone();
        var dialog = new ProfileEditWindow(draft, Categories, OnCategoriesChangedInProfileDialog)
        {
            Owner = System.Windows.Application.Current.MainWindow,
        };
        if (dialog.ShowDialog() == true)
        {
            // Regras, pasta da renomeação ou estrutura de pastas podem ter mudado: a busca anterior não vale mais.
            Profiles[index] = draft;
            ClearDiscoveryResult();
            // Assigning the new instance fires OnSelectedProfileChanged, which refreshes the
            // summary and reloads the profile's date filter.
            SelectedProfile = draft;
            SaveAndReport();
        }
    }

    // ===== Buscar arquivos =====

    [RelayCommand(CanExecute = nameof(HasSelectedProfile))]
    private async Task DiscoverFilesAsync()
    {
        if (SelectedProfile is null) return;
        var effectiveDateFilter = BuildEffectiveDateFilter();
        // The period is checked before the old results are cleared, so an invalid period leaves
        // the previous search on screen.
        if (!DateFilterResolver.TryResolve(effectiveDateFilter, DateTime.Now, out _, out var dateError))
        {
            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, dateError, "Período inválido", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        IsDiscovering = true;
        StatusMessage = "Procurando arquivos...";
        _logService.Log("Procurando arquivos...");
        ClearDiscoveryResult();
        try
        {
            // No máximo uma segunda tentativa, depois que o usuário selecionar outro dispositivo MTP.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                // Only the first attempt's device-not-found is caught here. On the second attempt
                // it escapes to the general catch below and is reported as a search failure.
                try
                {
                    var result = await _discoveryService.DiscoverAsync(SelectedProfile, Categories.ToList(), effectiveDateFilter);
                    _discoveredItems = result.Items;
                    ShowFoundFiles();
                    // Stored so that later destination recalculations and the preview use the same
                    // import time as this search.
                    _lastImportTime = result.ImportTime;
                    // With zero items, View and Start stay disabled, since both depend on this
                    // flag.
                    HasDiscoveryResult = result.Items.Count > 0;

                    var periodText = FormatPeriod(result.AppliedDateRange);
                    var sizeText = ByteSizeFormatter.Format(result.Items.Sum(i => i.SizeBytes));
                    FilesFoundSummary = result.Items.Count == 0
                        ? $"Período pesquisado: {periodText}\nPastas pesquisadas: {result.FoldersSearchedCount}\nNenhum arquivo foi encontrado no período selecionado."
                        : $"Período pesquisado: {periodText}\nPastas pesquisadas: {result.FoldersSearchedCount}\nArquivos encontrados: {result.Items.Count}\nTamanho total: {sizeText}";

                    _logService.Log(result.Items.Count == 0
                        ? $"Nenhum arquivo encontrado no período selecionado ({periodText})."
                        : $"{result.Items.Count} arquivo(s) encontrado(s) no período {periodText}. Tamanho total: {sizeText}.");
                    foreach (var warning in result.Warnings)
                        _logService.Log("Aviso: " + warning);

                    StatusMessage = result.Warnings.Count == 0
                        ? $"{result.Items.Count} arquivo(s) encontrado(s) às {DateTime.Now:HH:mm:ss}"
                        : $"{result.Items.Count} arquivo(s) encontrado(s) com avisos: {string.Join(" | ", result.Warnings)}";

                    // Abre a tela de pré-visualização automaticamente assim que a busca termina (em vez de só destacar o
                    // botão e esperar o usuário clicar). Se a busca não encontrou nada, nada é aberto: o resumo do período
                    // acima e a própria mensagem na tela principal já avisam.
                    if (result.Items.Count > 0) ShowOrRefreshPreviewWindow();
                    return;
                }
                catch (MtpDeviceNotFoundException ex) when (attempt == 0)
                {
                    _logService.Log(ex.Message);
                    // The retry uses SelectedProfile, which this call has just updated with the
                    // picked device.
                    if (!TryResolveMtpDeviceInteractively(SelectedProfile, ex.Message)) return;
                    // Nova tentativa com o dispositivo recém-selecionado.
                }
            }
        }
        catch (NotSupportedException ex)
        {
            // This handler must stay ahead of the general one, because C# rejects a more specific
            // catch after catch (Exception).
            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, ex.Message, "Origem não suportada ainda", MessageBoxButton.OK, MessageBoxImage.Information);
            StatusMessage = ex.Message;
            _logService.Log(ex.Message);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "Falha ao procurar arquivos: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            StatusMessage = "Falha ao procurar arquivos: " + ex.Message;
            _logService.Log("Falha ao procurar arquivos: " + ex.Message);
        }
        finally
        {
            // This runs on every exit, including the early return after the user declines the
            // device picker.
            IsDiscovering = false;
        }
    }

    private static string FormatPeriod(DateRange? range)
    {
        // A null range means no date filter was applied.
        if (range is null) return "Todos os arquivos (sem filtro de data)";
        // EndExclusive is the day after the last day searched. A one-day range therefore yields
        // equal dates and prints only one.
        var end = range.EndExclusive.AddDays(-1);
        return range.StartInclusive.Date == end.Date
            ? range.StartInclusive.ToString("dd/MM/yyyy")
            : $"{range.StartInclusive:dd/MM/yyyy} a {end:dd/MM/yyyy}";
    }

    /// <summary>Abre a tela de seleção de dispositivo para consertar, na hora, um número de série de MTP que deixou de existir
    /// (ex.: um aparelho diferente foi plugado). Retorna true se o perfil foi atualizado com um dispositivo válido e a operação
    /// original pode ser tentada de novo; false se o usuário cancelou ou não confirmou.</summary>
    private bool TryResolveMtpDeviceInteractively(DeviceProfile profile, string reason)
    {
        var ask = System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow,
            reason + "\n\nDeseja selecionar o dispositivo agora?",
            "Dispositivo MTP não encontrado", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (ask != MessageBoxResult.Yes) return false;

        var picker = new MtpDeviceBrowserWindow(folderSelectionMode: false) { Owner = System.Windows.Application.Current.MainWindow };
        if (picker.ShowDialog() != true) return false;

        profile.MtpDeviceSerialNumber = picker.SelectedDeviceSerialNumber;
        profile.MtpDeviceFriendlyName = picker.SelectedDeviceFriendlyName;
        _logService.Log("Dispositivo MTP reselecionado: " + picker.SelectedDeviceFriendlyName);
        UpdateSummary();
        SaveAndReport();
        return true;
    }

    [RelayCommand(CanExecute = nameof(HasDiscoveryResult))]
    private void ViewFiles()
    {
        // Já existe uma gaveta aberta (foi aberta automaticamente ao terminar a busca): só a traz para a frente, sem
        // substituir nem fechar o conteúdo que o usuário possa já estar lendo. Para forçar uma reconstrução (ex.: depois
        // de uma nova busca), fechar a gaveta e clicar de novo neste botão funciona normalmente: a próxima aplicação do
        // comando ainda criará uma instância nova.
        if (_previewWindow is not null)
        {
            _previewWindow.Activate();
            return;
        }

        ShowOrRefreshPreviewWindow();
    }

    /// <summary>
    /// Abre a gaveta usando os resultados mais recentes de <c>_discoveredItems</c>, fechando uma gaveta anterior
    /// que tenha restado.
    /// </summary>
    private void ShowOrRefreshPreviewWindow()
    {
        // Nothing opens without a profile or with an empty result.
        if (SelectedProfile is null || _discoveredItems.Count == 0) return;
        // The old window is closed before the new one is stored, so its handler that nulls the
        // field acts before the assignment.
        _previewWindow?.Close();
        _previewWindow = new PreviewWindow(_discoveredItems, SelectedProfile, Categories.ToList(), _lastImportTime, this)
        {
            Owner = System.Windows.Application.Current.MainWindow,
        };
        // Clears the reference when the user closes the window, so ViewFiles creates a fresh one
        // next time.
        _previewWindow.Closed += (_, _) => _previewWindow = null;
        _previewWindow.Show();
    }

    // ===== Excluir perfil / gerenciar categorias =====

    [RelayCommand(CanExecute = nameof(HasSelectedProfile))]
    private void DeleteProfile()
    {
        if (SelectedProfile is null) return;
        var answer = System.Windows.MessageBox.Show(
            $"Excluir o perfil '{SelectedProfile.Name}'? Esta ação não pode ser desfeita.",
            "Confirmar exclusão", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (answer != MessageBoxResult.Yes) return;

        Profiles.Remove(SelectedProfile);
        // The first remaining profile is selected, or null when none is left.
        SelectedProfile = Profiles.FirstOrDefault();
        SaveAndReport();
    }

    [RelayCommand(CanExecute = nameof(NotTransferring))]
    private void ManageCategories()
    {
        var dialog = new CategoryManagerWindow(Categories.ToList()) { Owner = System.Windows.Application.Current.MainWindow };
        if (dialog.ShowDialog() == true)
        {
            // Categories has no setter, so the same collection is refilled in place.
            Categories.Clear();
            foreach (var c in dialog.Result) Categories.Add(c);
            OnCategoriesChangedInProfileDialog();
        }
    }

    private void OnCategoriesChangedInProfileDialog()
    {
        UpdateSummary();
        SaveAndReport();
    }

    // ===== Transferência =====

    private bool CanStartTransfer() => HasDiscoveryResult && !IsTransferring;

    [RelayCommand(CanExecute = nameof(CanStartTransfer))]
    private async Task StartTransferAsync()
    {
        if (SelectedProfile is null || _discoveredItems.Count == 0) return;

        var selectedItems = _discoveredItems.Where(i => i.IsSelected).ToList();
        if (selectedItems.Count == 0)
        {
            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "Nenhum arquivo está marcado para transferência. Marque ao menos um na lista.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Reinicia o status para refletir a seleção ATUAL: o que foi marcado agora vira "pendente" mesmo que em uma busca
        // anterior já tivesse sido copiado, validado e até excluído da origem.
        foreach (var item in selectedItems)
        {
            item.Status = TransferStatus.Pending;
            item.ErrorMessage = null;
        }

        // A new token source per run, so a cancel from an earlier run does not carry over.
        _transferCts = new CancellationTokenSource();
        IsTransferring = true;
        CurrentFileText = "";
        FilesProgressText = $"0 de {selectedItems.Count} arquivos";
        BytesProgressText = "";
        OverallProgressPercent = 0;
        _logService.Log($"Iniciando transferência de {selectedItems.Count} arquivo(s) (de {_discoveredItems.Count} encontrados)...");

        var progress = new Progress<TransferProgress>(OnTransferProgress);
        var run = await RunTransferWithRetryAsync(SelectedProfile, selectedItems, progress, _transferCts.Token);
        // Cleared before the result is checked, so the commands come back even when the run
        // returned null.
        IsTransferring = false;

        if (run is null) return; // erro já reportado dentro do método

        _logService.Log(run.WasCancelled ? "Transferência finalizada (cancelada pelo usuário)." : "Transferência finalizada.");

        // A new session replaces the previous one only when the run produced a result. A failed
        // run keeps the last import available.
        LastImport = new ImportSession
        {
            Profile = SelectedProfile,
            Items = selectedItems,
            Categories = Categories.ToList(),
            RunResult = run,
            ImportTime = _lastImportTime,
            // Se "Excluir da origem após transferência" não estava marcado, a exclusão está implicitamente decidida (Não) e é
            // irrelevante: em uma transferência CANCELADA a opção não é oferecida na tela de resultado (não há exclusão
            // automática em cancelamento).
            DeletionDecided = !SelectedProfile.DeleteAfterTransfer || run.WasCancelled,
        };

        var pendingOrientationCount = LastImport.PendingOrientationCount;
        if (pendingOrientationCount > 0)
            _logService.Log($"Aviso: {pendingOrientationCount} vídeo(s) importado(s) sem orientação identificada — ajuste na tela de resultado.");

        // Aviso na hora da transferência: fica no log mesmo que a tela de resultado não seja revisada depois.
        var pendingLocationCount = LastImport.PendingLocationCount;
        if (pendingLocationCount > 0)
            _logService.Log($"Aviso: {pendingLocationCount} arquivo(s) importado(s) sem local identificado — use \"Ler novamente\" na tela de resultado.");

        ShowLastResult();
    }

    /// <summary>Reabre a tela de resultado da última transferência (útil para recuperar o botão de exclusão da origem caso o
    /// usuário tenha fechado a janela sem excluir). Atualiza o perfil e as categorias da importação com os valores atuais
    /// antes de abrir.</summary>
    private bool CanShowLastResult() => LastImport is not null && !IsTransferring;

    [RelayCommand(CanExecute = nameof(CanShowLastResult))]
    private void ShowLastResult()
    {
        var session = LastImport;
        if (session is null) return;
        // Looked up by Id because editing a profile replaces its list entry with a new instance.
        // If the profile was deleted, the one stored in the session is kept.
        session.Profile = Profiles.FirstOrDefault(p => p.Id == session.Profile.Id) ?? session.Profile;
        session.Categories = Categories.ToList();
        // When deletion is already decided, the result window receives null instead of a delete
        // action.
        var window = new ResultWindow(session, session.DeletionDecided ? null : () => DeleteValidatedFilesAsync(session.Profile, session.Items), SaveProfileChanges, _logService.Log, null)
        {
            Owner = System.Windows.Application.Current.MainWindow,
        };
        window.ShowDialog();
        // The result window can change the session's contents without LastImport changing
        // reference, so the summary is raised by hand.
        OnPropertyChanged(nameof(LastImportSummary));
    }

    /// <summary>Persiste quaisquer alterações no perfil atual (orientações ajustadas manualmente pelo usuário na pré-visualização
    /// ou na tela de resultado) na configuração.</summary>
    [RelayCommand]
    public void SaveProfileChanges()
    {
        UpdateSummary();
        SaveAndReport();
    }

    /// <summary>Abre no Explorer a pasta de destino da última importação.</summary>
    [RelayCommand(CanExecute = nameof(HasLastImport))]
    private void OpenLastImportFolder()
    {
        if (LastImport is null) return;
        try { ExplorerHelper.OpenFolder(LastImport.DestinationFolder); }
        catch (Exception ex) { StatusMessage = "Não foi possível abrir a pasta: " + ex.Message; }
    }

    /// <summary>Executa a transferência; se o dispositivo MTP não for encontrado, oferece selecionar outro e tenta uma segunda
    /// vez. Qualquer outro erro é registrado no log e mostrado ao usuário, e o retorno é <c>null</c>.</summary>
    private async Task<TransferRunResult?> RunTransferWithRetryAsync(DeviceProfile profile, IReadOnlyList<TransferItem> items, IProgress<TransferProgress> progress, CancellationToken ct)
    {
        try
        {
            // Same two-attempt scheme as the search. A second device-not-found falls to the outer
            // catch, so null means the error was already logged and shown, or the picker was
            // declined.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    return await _transferService.TransferAsync(profile, items, progress, _logService.Log, AskDuplicateChoice, ct);
                }
                catch (MtpDeviceNotFoundException ex) when (attempt == 0)
                {
                    _logService.Log(ex.Message);
                    // The profile passed in is updated in place, so the second attempt uses the
                    // newly picked device.
                    if (!TryResolveMtpDeviceInteractively(profile, ex.Message)) return null;
                }
            }
        }
        catch (Exception ex)
        {
            _logService.Log("Erro inesperado na transferência: " + ex.Message);
            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "Erro inesperado na transferência: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        return null;
    }

    private void OnTransferProgress(TransferProgress p)
    {
        CurrentFileText = p.CurrentFileName is null ? "" : "Copiando: " + p.CurrentFileName;
        FilesProgressText = $"{p.FilesCompleted} de {p.FilesTotal} arquivos";
        BytesProgressText = ByteSizeFormatter.Format(p.TotalBytesCopied) + " de " + ByteSizeFormatter.Format(p.TotalBytesToCopy);
        // Uses bytes when their total is known; for example, 512 MB of 2 GB gives 25. With a zero
        // byte total it falls back to files (3 of 12 gives 25), and to 0 when there are no files.
        OverallProgressPercent = p.TotalBytesToCopy > 0
            ? (double)p.TotalBytesCopied / p.TotalBytesToCopy * 100.0
            : (p.FilesTotal > 0 ? (double)p.FilesCompleted / p.FilesTotal * 100.0 : 0);
    }

    private DuplicateUserChoice AskDuplicateChoice(string path)
    {
        var fileName = System.IO.Path.GetFileName(path);
        // The transfer may call this off the UI thread. Invoke runs the dialog on the UI thread
        // and blocks until the user answers.
        return System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            var result = System.Windows.MessageBox.Show(
                System.Windows.Application.Current.MainWindow,
                $"O arquivo \"{fileName}\" já existe no destino.\n\nSim = Sobrescrever\nNão = Renomear automaticamente\nCancelar = Não copiar este arquivo",
                "Arquivo duplicado",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            // Cancel, which is also what closing the box returns, maps to Skip.
            return result switch
            {
                MessageBoxResult.Yes => DuplicateUserChoice.Overwrite,
                MessageBoxResult.No => DuplicateUserChoice.Rename,
                _ => DuplicateUserChoice.Skip,
            };
        });
    }

    [RelayCommand(CanExecute = nameof(IsTransferring))]
    private void CancelTransfer()
    {
        // Does nothing if no run has created a token source yet.
        _transferCts?.Cancel();
        _logService.Log("Cancelamento solicitado pelo usuário...");
    }

    // ===== Exclusão da origem =====

    /// <summary>Exclui da origem os arquivos validados da última importação; chamado pela tela de resultado.</summary>
    private async Task<string> DeleteValidatedFilesAsync(DeviceProfile profile, IReadOnlyList<TransferItem> items)
    {
        _logService.Log("Iniciando exclusão dos arquivos validados na origem...");
        try
        {
            var provider = _providerFactory.Create(profile);
            var result = await _deletionService.DeleteValidatedAsync(items, provider, _logService.Log);
            var message = result.Failed.Count == 0
                ? $"✔ {result.Deleted.Count} arquivo(s) removido(s) da origem."
                : $"{result.Deleted.Count} arquivo(s) removido(s) da origem. {result.Failed.Count} permaneceram na origem porque não puderam ser removidos (veja o log).";
            _logService.Log(message);
            return message;
        }
        catch (Exception ex)
        {
            _logService.Log("Falha inesperada na exclusão: " + ex.Message);
            return "✖ Falha inesperada na exclusão: " + ex.Message + ". Nenhum outro arquivo foi afetado.";
        }
    }

    /// <summary>Copia avulsamente os arquivos marcados na pré-visualização para a pasta indicada, direto da origem, fora da
    /// transferência principal e sem excluir nada da origem.</summary>
    public async Task CopySelectedToFolderAsync(IReadOnlyList<TransferItem> items, string destinationFolder)
    {
        // Nothing happens without a profile or with no items.
        if (SelectedProfile is null || items.Count == 0) return;

        // The clone gets the chosen folder and an empty structure, so files land directly in that
        // folder. The selected profile's own fields are not assigned here.
        var copyProfile = SelectedProfile.Clone();
        copyProfile.DestinationRoot = destinationFolder;
        copyProfile.DestinationStructure = "";

        // A cópia avulsa não muda o destino planejado da transferência principal: ele volta depois dela.
        var before = items.Select(i => (i.DestinationPath, i.FinalDestinationPath, i.Status, i.ErrorMessage)).ToList();
        foreach (var item in items)
        {
            item.DestinationPath = Path.Combine(destinationFolder, item.Name);
            item.FinalDestinationPath = null;
            item.Status = TransferStatus.Pending;
            item.ErrorMessage = null;
        }

        _transferCts = new CancellationTokenSource();
        IsTransferring = true;
        CurrentFileText = "";
        FilesProgressText = $"0 de {items.Count} arquivos";
        BytesProgressText = "";
        OverallProgressPercent = 0;
        _logService.Log($"Copiando {items.Count} arquivo(s) marcado(s) para \"{destinationFolder}\" (ação avulsa, fora da transferência principal)...");

        var progress = new Progress<TransferProgress>(OnTransferProgress);
        var run = await RunTransferWithRetryAsync(copyProfile, items, progress, _transferCts.Token);
        IsTransferring = false;

        // Count these before the restore below. The restore puts back the statuses from before the
        // copy, so counting afterwards would report the old statuses.
        var validatedCount = items.Count(i => i.Status == TransferStatus.Validated);
        var failedCount = items.Count(i => i.Status == TransferStatus.Failed);
        // before[i] matches items[i] because Select keeps the list order. The restore also runs
        // when the run returned null.
        for (var i = 0; i < items.Count; i++)
            (items[i].DestinationPath, items[i].FinalDestinationPath, items[i].Status, items[i].ErrorMessage) = before[i];
        if (run is null) return;
        var outcome = run.WasCancelled
            ? $"Cópia cancelada. {validatedCount} arquivo(s) já haviam sido copiados e validados."
            : $"{validatedCount} de {items.Count} arquivo(s) copiado(s) e validado(s) em \"{destinationFolder}\".{(failedCount > 0 ? $" {failedCount} falharam (veja o log)." : "")}";
        _logService.Log(outcome);
        System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, outcome, "Cópia concluída", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>Exclui da origem os arquivos indicados sem copiá-los antes, apenas para liberar espaço. Pede confirmação sempre
    /// e retira os arquivos excluídos da lista da última busca.</summary>
    public async Task<IReadOnlyList<TransferItem>> DeleteSourceFilesNowAsync(IReadOnlyList<TransferItem> items)
    {
        // With no profile or no items, this returns an empty list without asking.
        if (SelectedProfile is null || items.Count == 0) return Array.Empty<TransferItem>();

        var answer = System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow,
            $"Isto vai excluir definitivamente {items.Count} arquivo(s) da ORIGEM agora mesmo, SEM copiá-los antes para o computador.\n\n" +
            "Esta ação não pode ser desfeita. Tem certeza?",
            "Excluir arquivos da origem sem transferir", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (answer != MessageBoxResult.Yes) return Array.Empty<TransferItem>();

        ISourceProvider provider;
        try { provider = _providerFactory.Create(SelectedProfile); }
        catch (MtpDeviceNotFoundException ex)
        {
            // Mesmo tratamento de "Iniciar transferência" (ver RunTransferWithRetryAsync): o usuário pode selecionar o
            // dispositivo agora mesmo, direto daqui, sem precisar reiniciar o aplicativo.
            if (!TryResolveMtpDeviceInteractively(SelectedProfile, ex.Message)) return Array.Empty<TransferItem>();
            try { provider = _providerFactory.Create(SelectedProfile); }
            catch (Exception ex2)
            {
                System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "Não foi possível acessar a origem: " + ex2.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                return Array.Empty<TransferItem>();
            }
        }

        var deleted = new List<TransferItem>();
        var failedCount = 0;
        foreach (var item in items)
        {
            try
            {
                // Each file has its own try, so one failure does not stop the rest. No
                // cancellation is offered here.
                await provider.DeleteAsync(item.SourceIdentifier, CancellationToken.None);
                deleted.Add(item);
                _logService.Log("[Exclusão manual, sem transferência prévia] Excluído da origem: " + item.Name);
            }
            catch (Exception ex)
            {
                failedCount++;
                _logService.Log("[Exclusão manual] Falha ao excluir " + item.Name + ": " + ex.Message);
            }
        }

        // Os arquivos excluídos somem também de _discoveredItems: uma segunda tentativa de exclusão (ou transferência) depois
        // desta operação só tentaria de novo o que restou, nunca múltiplas exclusões encadeadas de um mesmo arquivo.
        if (deleted.Count > 0)
        {
            _discoveredItems = _discoveredItems.Where(i => !deleted.Contains(i)).ToList();
            ShowFoundFiles();
            // If every file was deleted, this disables View and Start.
            HasDiscoveryResult = _discoveredItems.Count > 0;
        }

        var summary = failedCount == 0
            ? $"{deleted.Count} arquivo(s) excluído(s) da origem."
            : $"{deleted.Count} arquivo(s) excluído(s) da origem. {failedCount} falharam (veja o log).";
        System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, summary, "Exclusão concluída", MessageBoxButton.OK, MessageBoxImage.Information);
        return deleted;
    }

    // ===== Pré-visualização =====

    /// <summary>Devolve um caminho local do arquivo, pronto para o MediaElement. Se a origem for uma pasta normal, o próprio
    /// caminho de origem já serve, sem nenhuma cópia. Se for MTP, o arquivo é baixado para uma pasta temporária.</summary>
    public async Task<string?> PrepareLocalPreviewAsync(TransferItem item)
    {
        if (SelectedProfile is null) return null;
        // For a file-system source the identifier already serves as the local path, so no copy is
        // made.
        if (SelectedProfile.SourceType == SourceType.FileSystem) return item.SourceIdentifier;

        try
        {
            var provider = _providerFactory.Create(SelectedProfile);
            var tempRoot = Path.Combine(Path.GetTempPath(), "VideoImportPreview");
            Directory.CreateDirectory(tempRoot);
            // Usa só o nome simples do arquivo; uma cópia anterior com o mesmo nome é sobrescrita.
            var tempPath = Path.Combine(tempRoot, item.Name);
            // The await using scopes close both streams before the caller gets the path, so the
            // file is complete when it is opened.
            await using var source = await provider.OpenReadAsync(item.SourceIdentifier, CancellationToken.None);
            await using var dest = new FileStream(tempPath, FileMode.Create, FileAccess.Write);
            await source.CopyToAsync(dest);
            _logService.Log("Baixado para pré-visualização temporária: " + item.Name);
            return tempPath;
        }
        catch (Exception ex)
        {
            _logService.Log("Falha ao preparar pré-visualização de " + item.Name + ": " + ex.Message);
            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "Não foi possível baixar o arquivo para pré-visualização: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            return null;
        }
    }

    // ===== Persistência =====

    private void SaveAndReport()
    {
        // Carrega, altera e grava: o mesmo arquivo guarda as configurações do Wi-Fi e da conexão.
        var config = _configService.Load();
        config.LastUsedProfileId = SelectedProfile?.Id;
        config.Categories = Categories.ToList();
        config.Profiles = Profiles.ToList();
        _configService.Save(config);
        StatusMessage = $"Configuração salva às {DateTime.Now:HH:mm:ss} ({ConfigFilePath})";
    }

    /// <summary>Abre a janela de conexão.</summary>
    [RelayCommand]
    private void OpenConnectWindow()
    {
        var window = new ConnectWindow { Owner = System.Windows.Application.Current.MainWindow };
        window.ShowDialog();
    }
}
