/*
 * Holds the display state of one file being received: sizes, progress, a state label with its
 * brush, and planned and final destination paths. Callers feed byte counts through UpdateProgress
 * and set outcomes through SetState, and the bound UI reads the generated observable properties.
 * The OpenFolder and CopyPath commands pass the best known path to injected delegates.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VideoImport.ViewModels;

/// <summary>
/// Item da lista de arquivos em recepção.
/// </summary>
public sealed partial class ReceivingFileItemViewModel : ObservableObject
{
    /// <summary>
    /// When the constructor gets null for these, they fall back to the WPF clipboard and to
    /// SafeOpenFolder.
    /// </summary>
    private readonly Action<string> _clipboardWriter;
    private readonly Action<string> _folderOpener;

    public string SessionId { get; }
    public string FileId { get; }
    public string FileName { get; }
    public long SizeBytes { get; }

    [ObservableProperty]
    private long confirmedBytes;

    [ObservableProperty]
    private double progressPercentage;

    [ObservableProperty]
    private string stateText = "Aguardando";

    [ObservableProperty]
    private Brush stateBrush = Brushes.Gray;

    [ObservableProperty]
    private string? failureReason;

    [ObservableProperty]
    private string? plannedDestinationFolder;

    [ObservableProperty]
    private string? finalDestinationPath;

    /// <summary>
    /// Changing this also raises change notices for CanOpenFolder and CanCopyPath.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanOpenFolder), nameof(CanCopyPath))]
    private bool isCompleted;

    [ObservableProperty]
    private bool isConflict;

    public bool CanOpenFolder => !string.IsNullOrWhiteSpace(FinalDestinationPath) || !string.IsNullOrWhiteSpace(PlannedDestinationFolder);
    public bool CanCopyPath => !string.IsNullOrWhiteSpace(FinalDestinationPath);

    public ReceivingFileItemViewModel(
        string sessionId,
        string fileId,
        string fileName,
        long sizeBytes,
        string plannedDestinationFolder,
        Action<string>? clipboardWriter = null,
        Action<string>? folderOpener = null)
    {
        SessionId = sessionId;
        FileId = fileId;
        FileName = fileName;
        SizeBytes = sizeBytes;
        // Assigning the backing field skips the generated setter, so no PropertyChanged is raised
        // during construction.
        this.plannedDestinationFolder = plannedDestinationFolder;
        _clipboardWriter = clipboardWriter ?? (text => Clipboard.SetText(text));
        _folderOpener = folderOpener ?? SafeOpenFolder;
    }

    public void UpdateProgress(long confirmed)
    {
        ConfirmedBytes = confirmed;
        // Example: SizeBytes 200 and confirmed 50 give 25; confirmed 300 is capped at 100;
        // SizeBytes 0 gives 0 instead of dividing by zero.
        ProgressPercentage = SizeBytes > 0 ? Math.Min(100.0, (double)confirmed / SizeBytes * 100.0) : 0;
        // Only the first progress update moves the item from waiting to receiving; any later state
        // is left as it is.
        if (StateText == "Aguardando")
        {
            SetState("Recebendo", Brushes.DodgerBlue);
        }
    }

    /// <summary>
    /// The completed and conflict flags default to false, so each call clears them unless they are
    /// passed again.
    /// </summary>
    public void SetState(string text, Brush brush, bool completed = false, bool conflict = false)
    {
        StateText = text;
        StateBrush = brush;
        IsCompleted = completed;
        IsConflict = conflict;
    }

    [RelayCommand]
    public void OpenFolder()
    {
        // Prefers the final path and falls back to the planned folder when the final path is null.
        var path = FinalDestinationPath ?? PlannedDestinationFolder;
        if (!string.IsNullOrWhiteSpace(path))
        {
            _folderOpener(path);
        }
    }

    [RelayCommand]
    public void CopyPath()
    {
        var path = FinalDestinationPath ?? PlannedDestinationFolder;
        if (!string.IsNullOrWhiteSpace(path))
        {
            _clipboardWriter(path);
        }
    }

    private static void SafeOpenFolder(string path)
    {
        try
        {
            // An existing file is selected in Explorer, and an existing folder is opened;
            // otherwise the parent folder is opened if it exists.
            if (File.Exists(path))
            {
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
            }
            else if (Directory.Exists(path))
            {
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
            }
            else
            {
                var folder = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                {
                    Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
                }
            }
        }
        catch
        {
            // Ignora falhas
        }
    }
}
