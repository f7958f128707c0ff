/*
 * Shows the outcome of an import session in a grid and lets the user act on the copied files
 * afterwards. The constructor builds the summary from the session items and decides whether to
 * offer deleting the originals. Rereading metadata and setting orientation by hand both go through
 * ImportedFileRelocator, then call UpdateOrientationAlert, which recounts pending items and
 * refreshes the collection view the grid shares. A Tally gathers each batch's outcomes into a
 * single status line. The _isBusy flag, set by SetBusy around asynchronous work, disables the
 * action buttons and blocks closing; closing also records the deletion decision and may open the
 * destination folder.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using VideoImport.Helpers;
using VideoImport.Models;
using VideoImport.Services.Geo;
using VideoImport.Services.Media;
using VideoImport.Services.Transfer;

namespace VideoImport.Views;

/// <summary>
/// Resultado da importação: lista tudo que foi copiado, permite reler a orientação dos
/// vídeos e o local dos arquivos (na lista, pode filtrar para ver só o que ainda não foi
/// identificado), mostrar na pasta de destino, indicar a orientação manualmente e
/// oferecer a exclusão dos originais - nada disso toca os originais sem o usuário confirmar.
/// </summary>
public partial class ResultWindow : Window
{
    private readonly ImportSession _session;
    /// <summary>
    /// Null when the caller offers no deletion. The deletion panel then stays hidden and
    /// DeleteFiles_Click returns at once. The string the callback returns becomes the panel's text.
    /// </summary>
    private readonly Func<Task<string>>? _deleteSourceFiles;
    private readonly Action _onProfileChanged;
    private readonly Action<string> _log;
    private readonly ImportedFileRelocator _relocator = new();
    private readonly LocationResolver _locationResolver;
    /// <summary>
    /// Default view over session.Items, bound to the grid. The pending filter and Refresh act on
    /// this view, so the grid follows without ItemsSource being reassigned.
    /// </summary>
    private readonly ICollectionView _view;
    /// <summary>
    /// True between SetBusy(true) and SetBusy(false). Selection changes and Window_Closing read it.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Set only at the end of the constructor. OpenOnClose_Changed checks it, so the constructor's
    /// own assignment to OpenOnCloseCheck is not written back to the profile as a user change.
    /// </summary>
    private bool _isLoaded;

    public ResultWindow(ImportSession session, Func<Task<string>>? deleteSourceFiles, Action onProfileChanged, Action<string> log,
        LocationResolver? locationResolver = null)
    {
        InitializeComponent();

        _session = session;
        // When no resolver is injected, one is built on the shared Nominatim geocoder.
        _locationResolver = locationResolver ?? new LocationResolver(NominatimGeocoder.Shared);

        _deleteSourceFiles = deleteSourceFiles;
        _onProfileChanged = onProfileChanged;
        _log = log;

        _view = CollectionViewSource.GetDefaultView(session.Items);
        // The list starts unfiltered. Only OnlyPending_Changed installs the pending filter.
        _view.Filter = null;
        ResultGrid.ItemsSource = _view;

        var validated = session.Items.Where(i => i.Status == TransferStatus.Validated).ToList();
        var failed = session.Items.Count(i => i.Status == TransferStatus.Failed);
        var skipped = session.Items.Count(i => i.Status == TransferStatus.Skipped);
        var cancelled = session.Items.Count(i => i.Status == TransferStatus.Cancelled);
        // The byte total is taken from session.Validated, while the counts above filter
        // session.Items by status.
        var totalBytes = session.Validated.Sum(i => i.SizeBytes);

        HeaderText.Text = session.RunResult.WasCancelled ? "Importação cancelada" : "Importação concluída";

        var parts = new System.Collections.Generic.List<string> { $"{validated.Count} importado(s)" };
        if (failed > 0) parts.Add($"{failed} falhou(aram)");
        if (skipped > 0) parts.Add($"{skipped} já existia(m) no destino");
        if (cancelled > 0) parts.Add($"{cancelled} cancelado(s)");
        parts.Add(ByteSizeFormatter.Format(totalBytes));
        // The escaped colons form a custom duration format, so 3725 seconds prints as 01:02:05.
        // The parts are joined with a spaced middle dot.
        parts.Add($"tempo {session.RunResult.Elapsed:hh\\:mm\\:ss}");
        parts.Add($"concluída às {session.FinishedAt:HH:mm}");
        SummaryText.Text = string.Join("  ·  ", parts);

        // Deletion is offered only when a delete callback exists and at least one item was
        // validated.
        if (_deleteSourceFiles != null && validated.Count > 0)
        {
            DeletionQuestionText.Text = $"{validated.Count} arquivo(s) foram copiados e validados. " +
                "Excluí-los da origem? Arquivos com erro nunca são excluídos.";
            DeletionPanel.Visibility = Visibility.Visible;
        }

        OpenOnCloseCheck.IsChecked = session.Profile.OpenDestinationWhenDone;

        // The alert is computed before the filter checkbox is set, and the list opens filtered
        // only when something still needs attention.
        UpdateOrientationAlert();
        OnlyPendingCheck.IsChecked = session.PendingAttentionCount > 0;
        _isLoaded = true;
    }

    /// <summary>
    /// Recounts the session's pending items after every change that can alter pending flags, and
    /// shows or hides the alert.
    /// </summary>
    private void UpdateOrientationAlert()
    {
        var pendingOrientation = _session.PendingOrientationCount;
        var pendingLocation = _session.PendingLocationCount;
        var pending = _session.PendingAttentionCount;
        OrientationAlert.Visibility = pending > 0 ? Visibility.Visible : Visibility.Collapsed;

        var problems = new System.Collections.Generic.List<string>();
        if (pendingOrientation > 0) problems.Add($"{pendingOrientation} vídeo(s) sem orientação identificada");
        if (pendingLocation > 0) problems.Add($"{pendingLocation} arquivo(s) sem local identificado");
        OrientationAlertText.Text = "⚠ " + string.Join("  ·  ", problems);

        // With nothing pending, the filtered list would be empty, so the filter is switched off.
        if (pending == 0 && OnlyPendingCheck.IsChecked == true) OnlyPendingCheck.IsChecked = false;
        // Refresh re-applies the filter, so items whose pending flags were just cleared drop out
        // of the filtered list.
        _view.Refresh();
    }

    private void OnlyPending_Changed(object sender, RoutedEventArgs e)
    {
        // When checked, the filter keeps only validated items still flagged for orientation or
        // location. When unchecked, the filter is removed and every item shows.
        _view.Filter = OnlyPendingCheck.IsChecked == true
            ? o => o is TransferItem i && i.Status == TransferStatus.Validated && (i.OrientationPending || i.LocationPending)
            : null;
    }

    private List<TransferItem> SelectedItems() => ResultGrid.SelectedItems.Cast<TransferItem>().ToList();

    /// <summary>
    /// Selection actions stay disabled while busy, even when rows are selected.
    /// </summary>
    private void ResultGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => SelectionActions.IsEnabled = !_isBusy && ResultGrid.SelectedItems.Count > 0;

    private void ResultGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ResultGrid.SelectedItem is TransferItem item) ShowInFolder(item);
    }

    private void ShowInFolder_Click(object sender, RoutedEventArgs e)
    {
        // With several rows selected, only the first one is shown.
        var item = SelectedItems().FirstOrDefault();
        if (item == null) return;
        ShowInFolder(item);
    }

    private void ShowInFolder(TransferItem item)
    {
        var path = item.EffectiveDestinationPath;
        try
        {
            // The file is checked on disk first. When it is absent, the status line names the
            // item's result instead of opening Explorer.
            if (File.Exists(path)) ExplorerHelper.ShowFile(path);
            else ActionStatusText.Text = $"\"{item.Name}\" não está no destino ({item.ResultStatusDisplay}).";
        }
        catch (Exception ex)
        {
            ActionStatusText.Text = "Não foi possível abrir o Explorer: " + ex.Message;
        }
    }

    private async void RereadAll_Click(object sender, RoutedEventArgs e)
    {
        // Reread-all covers only validated items that still have a pending orientation or
        // location.
        var items = _session.Validated.Where(i => i.OrientationPending || i.LocationPending).ToList();
        await RereadAsync(items);
    }

    private async void RereadSelected_Click(object sender, RoutedEventArgs e)
        => await RereadAsync(SelectedItems());

    /// <summary>
    /// Reads each validated file once at its destination for orientation and, when the profile
    /// needs it, for location. It then applies all detected orientations in one batch and relocates
    /// the items whose place was newly found. The final status line and the alert are updated from
    /// the resulting tally.
    /// </summary>
    private async Task RereadAsync(List<TransferItem> items)
    {
        var importedItems = items.Where(i => i.Status == TransferStatus.Validated).ToList();
        if (importedItems.Count == 0)
        {
            ActionStatusText.Text = "Selecione arquivos que foram importados (✔).";
            return;
        }

        // The finally block clears the busy state even if a probe throws, so the window never
        // stays locked.
        SetBusy(true, "Lendo orientação e local...");
        var tally = new Tally();
        var detected = new System.Collections.Generic.List<(TransferItem, VideoOrientation)>();
        var locatedNow = new System.Collections.Generic.List<TransferItem>();
        var needsLocation = _session.Profile.NeedsLocation;
        try
        {
            foreach (var item in importedItems)
            {
                var wantOrientation = VideoOrientationDetector.IsSupported(item.Name);
                var wantLocation = needsLocation && LocationReader.IsSupported(item.Name);
                // Files that neither reader supports are skipped without touching any counter.
                if (!wantOrientation && !wantLocation) continue;

                // Orientação e local saem de uma única leitura do arquivo no destino.
                var probe = await MediaMetadataProbe.ProbeFileAsync(item.EffectiveDestinationPath, wantOrientation, wantLocation, CancellationToken.None);

                if (wantOrientation)
                {
                    // An unknown orientation is only counted, never applied, so that file stays
                    // where it is.
                    if (probe.Orientation == VideoOrientation.Unknown) tally.StillUnknown++;
                    else detected.Add((item, probe.Orientation));
                }

                if (wantLocation)
                {
                    var location = await _locationResolver.ResolveAsync(probe, CancellationToken.None);
                    // A non-empty place clears the flag and queues the item for relocation.
                    // IsPending keeps the flag so a later reread can retry. Any other result means
                    // no place exists, and the flag is cleared.
                    if (location.Place is { IsEmpty: false } place)
                    {
                        item.Place = place;
                        item.LocationPending = false;
                        locatedNow.Add(item);
                        tally.LocationResolved++;
                    }
                    else if (location.IsPending)
                    {
                        item.LocationPending = true;
                        tally.LocationUnavailable++;
                    }
                    else
                    {
                        item.LocationPending = false;
                        tally.LocationNone++;
                    }
                }
            }
        }
        finally
        {
            // Busy is cleared before ApplyOrientations, which may open a modal dialog.
            SetBusy(false, "");
        }

        ApplyOrientations(detected, isManual: false, tally);

        // Items in the orientation batch are skipped here because Relocate already handled them
        // after Place was set above. If that batch was cancelled, every newly located item is
        // relocated. Example: 5 located, 2 of them also detected, no cancel: 3 relocations.
        var alreadyMoved = tally.Cancelled
            ? new System.Collections.Generic.HashSet<TransferItem>()
            : detected.Select(d => d.Item1).ToHashSet();
        foreach (var item in locatedNow.Where(i => !alreadyMoved.Contains(i)))
            tally.Add(_relocator.RelocateForLocation(item, _session.Profile, _session.Categories, _session.ImportTime, _log));

        // The hint is appended only to the "still without orientation" part of the status line.
        ActionStatusText.Text = tally.Describe("indique manualmente com \"É retrato\" / \"É paisagem\"");
        UpdateOrientationAlert();
    }

    private void SetPortrait_Click(object sender, RoutedEventArgs e) => SetManually(VideoOrientation.Portrait);

    private void SetLandscape_Click(object sender, RoutedEventArgs e) => SetManually(VideoOrientation.Landscape);

    /// <summary>
    /// Manual choices are applied to the selected validated items as a batch marked isManual, with
    /// no hint, since nothing is left unknown.
    /// </summary>
    private void SetManually(VideoOrientation orientation)
    {
        var items = SelectedItems().Where(i => i.Status == TransferStatus.Validated).ToList();
        if (items.Count == 0)
        {
            ActionStatusText.Text = "Selecione arquivos que foram importados (✔).";
            return;
        }

        var tally = new Tally();
        ApplyOrientations(items.Select(i => (i, orientation)).ToList(), isManual: true, tally);
        ActionStatusText.Text = tally.Describe(null);
        UpdateOrientationAlert();
    }

    /// <summary>
    /// Um único modal para o lote todo; se o usuário cancelar, nenhum arquivo do lote é movido.
    /// </summary>
    private void ApplyOrientations(List<(TransferItem item, VideoOrientation orientation)> changes, bool isManual, Tally tally)
    {
        // An empty batch opens no dialog and leaves the tally untouched.
        if (changes.Count == 0) return;

        // The dialog receives every orientation in the batch plus the first item's name. A null
        // result is recorded as a cancel, and nothing in the batch is relocated.
        var profile = OrientationActionWindow.ResolveProfileFor(
            this, _session.Profile, _session.Categories, changes.Select(c => c.orientation), changes[0].item.Name, _onProfileChanged);
        if (profile == null)
        {
            tally.Cancelled = true;
            return;
        }

        // Every item in the batch uses the one profile returned, which need not be the session
        // profile.
        foreach (var (item, orientation) in changes)
            tally.Add(_relocator.Relocate(item, orientation, isManual, profile, _session.Categories, _session.ImportTime, _log));
    }

    private void SetBusy(bool busy, string status)
    {
        _isBusy = busy;
        ActionStatusText.Text = status;
        RereadAllButton.IsEnabled = !busy;
        SelectionActions.IsEnabled = !busy && ResultGrid.SelectedItems.Count > 0;
        DeletionButtons.IsEnabled = !busy;
        // Setting the cursor to null restores the window's normal cursor.
        Cursor = busy ? Cursors.Wait : null;
    }

    private void KeepFiles_Click(object sender, RoutedEventArgs e)
    {
        // Marking the decision stops Window_Closing from logging a second "kept" decision.
        _session.DeletionDecided = true;
        _log("Usuário optou por manter os arquivos na origem.");
        DeletionButtons.Visibility = Visibility.Collapsed;
        DeletionQuestionText.Text = "Arquivos mantidos na origem.";
    }

    private async void DeleteFiles_Click(object sender, RoutedEventArgs e)
    {
        if (_deleteSourceFiles == null) return;
        // The decision is recorded before the await. If the callback throws, the buttons stay
        // visible, but the finally block still clears the busy state.
        _session.DeletionDecided = true;
        SetBusy(true, "Excluindo da origem...");
        try
        {
            DeletionQuestionText.Text = await _deleteSourceFiles();
            DeletionButtons.Visibility = Visibility.Collapsed;
        }
        finally
        {
            SetBusy(false, "");
        }
    }

    private void OpenOnClose_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores the assignment made by the constructor; only user toggles persist to the
        // profile.
        if (!_isLoaded) return;
        _session.Profile.OpenDestinationWhenDone = OpenOnCloseCheck.IsChecked == true;
        _onProfileChanged();
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        OpenDestinationFolder();
    }

    private void OpenDestinationFolder()
    {
        try
        {
            ExplorerHelper.OpenFolder(_session.DestinationFolder);
        }
        catch (Exception ex)
        {
            ActionStatusText.Text = "Não foi possível abrir a pasta: " + ex.Message;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Impede o fechamento durante uma operação em andamento; ao fechar, registra a decisão
    /// sobre os originais e, se pedido, abre a pasta de destino.
    /// </summary>
    private void Window_Closing(object sender, CancelEventArgs e)
    {
        // Closing is refused while a reread or deletion is running.
        if (_isBusy)
        {
            e.Cancel = true;
            return;
        }

        // Fechar a janela sem responder à pergunta equivale a manter os arquivos na origem.
        if (DeletionPanel.Visibility == Visibility.Visible && !_session.DeletionDecided)
        {
            _session.DeletionDecided = true;
            _log("Janela de resultado fechada sem excluir: arquivos mantidos na origem.");
        }

        // The folder opens on close only if at least one item was validated.
        if (OpenOnCloseCheck.IsChecked == true && _session.Validated.Any())
            OpenDestinationFolder();
    }

    /// <summary>Contador para resumir o que mudou, não detalhe a detalhe (poderia ser dezenas de linhas).</summary>
    private sealed class Tally
    {
        public int Moved;
        public int InPlace;
        public int Failed;
        public int StillUnknown;
        public int LocationResolved;
        public int LocationNone;
        public int LocationUnavailable;
        /// <summary>
        /// Set by ApplyOrientations when the profile dialog returns null.
        /// </summary>
        public bool Cancelled;

        /// <summary>
        /// Any outcome other than Moved or AlreadyInPlace counts as a failure.
        /// </summary>
        public void Add(RelocationResult result)
        {
            switch (result.Outcome)
            {
                case RelocationOutcome.Moved: Moved++; break;
                case RelocationOutcome.AlreadyInPlace: InPlace++; break;
                default: Failed++; break;
            }
        }

        public string Describe(string? stillUnknownHint)
        {
            var parts = new System.Collections.Generic.List<string>();
            if (Cancelled) parts.Add("Cancelado — nenhum arquivo foi movido ou renomeado");
            if (Moved > 0) parts.Add($"{Moved} movido(s)/renomeado(s) conforme as regras");
            if (InPlace > 0) parts.Add($"{InPlace} já estava(m) no lugar certo");
            if (Failed > 0) parts.Add($"{Failed} não pôde(puderam) ser movido(s) — veja o log");
            if (StillUnknown > 0) parts.Add($"{StillUnknown} continua(m) sem orientação legível" +
                                            (stillUnknownHint == null ? "" : ": " + stillUnknownHint));
            if (LocationResolved > 0) parts.Add($"{LocationResolved} local(is) identificado(s)");
            if (LocationNone > 0) parts.Add($"{LocationNone} sem GPS ou sem nome de lugar");
            if (LocationUnavailable > 0) parts.Add($"{LocationUnavailable} sem como consultar o lugar agora (sem internet?) — tente de novo depois");
            // Only non-zero counts produce a part. For example, Moved 2 and StillUnknown 1 with a
            // hint give "2 movido(s)/renomeado(s) conforme as regras. 1 continua(m) sem orientação
            // legível: hint." With no counts the result is empty, which clears the status line.
            return parts.Count == 0 ? "" : string.Join(". ", parts) + ".";
        }
    }
}
