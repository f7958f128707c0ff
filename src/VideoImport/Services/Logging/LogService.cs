using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using VideoImport.Models;

namespace VideoImport.Services.Logging;

/// <summary>
/// Holds the activity log. <see cref="Entries"/> is shown live in the window; every entry is also
/// appended to a file in the application data folder so a failed import can be reconstructed afterwards.
/// </summary>
public class LogService
{
    public ObservableCollection<LogEntry> Entries { get; } = new();

    public string LogFilePath { get; }

    private readonly object _fileLock = new();

    public LogService()
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VideoImport", "logs");
        Directory.CreateDirectory(directory);
        LogFilePath = Path.Combine(directory, $"{DateTime.Now:yyyyMMdd_HHmmss}.log");
    }

    public void Log(string message)
    {
        var entry = new LogEntry { Message = message };
        // Application.Current is null outside a running WPF application, and the entry is then
        // added directly.
        var dispatcher = Application.Current?.Dispatcher;

        // Add on the UI thread so the list is never mutated from a worker thread.
        if (dispatcher is not null && !dispatcher.CheckAccess())
            dispatcher.Invoke(() => Entries.Add(entry));
        else
            Entries.Add(entry);

        // The lock keeps lines from concurrent callers in this process from interleaving in the
        // file.
        lock (_fileLock)
        {
            File.AppendAllText(LogFilePath, entry.Display + Environment.NewLine);
        }
    }
}
