/*
 * Shows the files found by the last search in a grid and plays the selected one beside it,
 * forwarding every action to the MainViewModel. Two selections are in play: the grid's selected
 * row drives the player, while the checked rows (IsSelected) are what change-destination and
 * delete act on. The window keeps its own observable copy of the items so entries removed after a
 * deletion leave the grid at once. Copy and transfer go through the view model's commands and do
 * nothing when CanExecute is false.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using VideoImport.Models;
using VideoImport.ViewModels;

namespace VideoImport.Views;

/// <summary>
/// Pré-visualização da última busca: os arquivos encontrados, o selecionado tocando ao lado e as mesmas
/// ações da grade principal (copiar, alterar o destino, excluir da origem) e a transferência.
/// </summary>
public partial class PreviewWindow : Window
{
    private readonly ObservableCollection<TransferItem> _items;
    private readonly DeviceProfile _profile;
    private readonly List<Category> _categories;
    private readonly DateTime _importTime;
    private readonly MainViewModel _vm;

    public PreviewWindow(IReadOnlyList<TransferItem> items, DeviceProfile profile, List<Category> categories, DateTime importTime, MainViewModel vm)
    {
        InitializeComponent();
        // A separate observable copy lets Delete_Click remove rows from the grid without touching
        // the caller's list.
        _items = new ObservableCollection<TransferItem>(items);
        _profile = profile;
        _categories = categories;
        _importTime = importTime;
        _vm = vm;

        FilesGrid.ItemsSource = _items;
        HeaderText.Text = $"{items.Count} arquivo(s) encontrado(s) para o perfil \"{profile.Name}\". Marque os que devem ser transferidos.";
    }

    private List<TransferItem> CheckedItems() => _items.Where(i => i.IsSelected).ToList();

    private async void FilesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Stopping and clearing the source first releases the previous file and leaves nothing
        // playing while the next one is prepared, or when the selection is cleared.
        Player.Stop();
        Player.Source = null;
        if (FilesGrid.SelectedItem is not TransferItem item) return;

        PlayerStatus.Text = "Preparando " + item.Name + "...";
        var path = await _vm.PrepareLocalPreviewAsync(item);
        // Another row may have been selected while the preview was prepared; a stale result is
        // dropped so a slow earlier preparation never replaces the newer one.
        if (!ReferenceEquals(FilesGrid.SelectedItem, item)) return;
        if (path is null)
        {
            PlayerStatus.Text = "Não foi possível pré-visualizar " + item.Name + ".";
            return;
        }

        Player.Source = new Uri(path);
        Player.Play();
        PlayerStatus.Text = item.Name;
    }

    private void Play_Click(object sender, RoutedEventArgs e) => Player.Play();

    private void Pause_Click(object sender, RoutedEventArgs e) => Player.Pause();

    private void Stop_Click(object sender, RoutedEventArgs e) => Player.Stop();

    private async void CopyToFolder_Click(object sender, RoutedEventArgs e)
    {
        if (!_vm.DownloadSelectedFilesCommand.CanExecute(null)) return;
        await _vm.DownloadSelectedFilesCommand.ExecuteAsync(null);
    }

    private void ChangeDestination_Click(object sender, RoutedEventArgs e) =>
        _vm.ChangeDestination(CheckedItems(), _profile, _categories, _importTime, this);

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Closing the player first keeps a file it is playing from being held open while the
        // sources are deleted.
        Player.Close();
        // Only the items the view model reports as deleted leave the grid; items that failed stay
        // listed.
        foreach (var deleted in await _vm.DeleteSourceFilesNowAsync(CheckedItems()))
            _items.Remove(deleted);
    }

    private async void Transfer_Click(object sender, RoutedEventArgs e)
    {
        // When the transfer cannot start the window stays open and nothing is closed.
        if (!_vm.StartTransferCommand.CanExecute(null)) return;
        // O arquivo em reprodução fica livre para a cópia.
        Close();
        await _vm.StartTransferCommand.ExecuteAsync(null);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Runs however the window closes (Close button, Transfer or the title bar), so the player is
    /// always released.
    /// </summary>
    private void Window_Closed(object? sender, EventArgs e) => Player.Close();
}
