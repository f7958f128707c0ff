/*
 * Builds the session history screen. It loads every stored session from the database, wraps each
 * record in a display item with a local date, a file count with total size, and a Portuguese state
 * label, and lists the files of whichever session is selected. LoadHistoryAsync replaces the
 * session list and then either selects the first session, which starts the file load through the
 * generated change hook, or reloads the files of the current selection. The file load remembers
 * which item was selected before it awaits and drops its result if the selection changed in the
 * meantime.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VideoImport.Services.Connect.Models;
using VideoImport.Services.Connect.Persistence;

namespace VideoImport.ViewModels
{
    public sealed class HistorySessionItemViewModel : ObservableObject
    {
        public ConnectSessionRecord Record { get; }
        public string SessionId => Record.SessionId;
        public string DeviceId => Record.DeviceId;
        public string ProfileId => Record.ProfileId;
        /// <summary>
        /// Stored UTC time is converted to the machine's local zone and shown day-first with
        /// 24-hour time.
        /// </summary>
        public string DateDisplay => Record.CreatedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
        /// <summary>
        /// Singular wording only for exactly one file; for example 3 files and 1536 bytes give "3
        /// arquivos (1.5 KB)", with the decimal separator taken from the current culture.
        /// </summary>
        public string TotalDisplay => $"{(Record.TotalFiles == 1 ? "1 arquivo" : $"{Record.TotalFiles} arquivos")} ({FormatBytes(Record.TotalBytes)})";
        /// <summary>
        /// States without a label here fall back to the enum member name.
        /// </summary>
        public string StateDisplay => Record.State switch
        {
            ConnectSessionState.Completed => "Concluída",
            ConnectSessionState.Cancelled => "Cancelada",
            ConnectSessionState.Interrupted => "Interrompida",
            _ => Record.State.ToString()
        };

        public HistorySessionItemViewModel(ConnectSessionRecord record)
        {
            Record = record;
        }

        /// <summary>
        /// Binary thresholds. 1536 bytes gives 1.5 KB and 3221225472 gives 3.00 GB. KB and MB use
        /// one decimal, GB uses two, and bytes are shown as a whole number.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.0} KB";
            if (bytes < 1024 * 1024 * 1024) return $"{bytes / (1024.0 * 1024.0):0.0} MB";
            return $"{bytes / (1024.0 * 1024.0 * 1024.0):0.00} GB";
        }
    }

    public partial class ConnectHistoryViewModel : ObservableObject
    {
        private readonly IConnectDatabase _database;
        private readonly Action<string>? _clipboardWriter;
        private readonly Action<string>? _folderOpener;

        /// <summary>
        /// The generated HasSessions setter also raises a change for HasNoSessions, so bindings to
        /// either value stay in step.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasNoSessions))]
        private bool hasSessions;

        /// <summary>
        /// The generated SelectedSession setter calls this hook; the returned task is discarded, so
        /// the setter does not wait for the files to arrive.
        /// </summary>
        partial void OnSelectedSessionChanged(HistorySessionItemViewModel? value)
        {
            _ = LoadFilesForSelectedSessionAsync();
        }

        [ObservableProperty]
        private bool isLoading;

        public bool HasNoSessions => !HasSessions;

        [ObservableProperty]
        private ObservableCollection<HistorySessionItemViewModel> sessions = new();

        [ObservableProperty]
        private HistorySessionItemViewModel? selectedSession;

        [ObservableProperty]
        private ObservableCollection<HistoryFileItemViewModel> sessionFiles = new();

        public ConnectHistoryViewModel(IConnectDatabase database, Action<string>? clipboardWriter = null, Action<string>? folderOpener = null)
        {
            _database = database;
            _clipboardWriter = clipboardWriter;
            _folderOpener = folderOpener;
        }

        public async Task LoadHistoryAsync()
        {
            // IsLoading stays true through initialization and both queries; the finally block
            // resets it even if the database throws.
            IsLoading = true;
            try
            {
                await _database.InitializeAsync();
                var records = await _database.GetAllSessionsAsync();
                // A new collection is assigned rather than the old one refilled, so bindings
                // receive the whole list through one property change.
                Sessions = new ObservableCollection<HistorySessionItemViewModel>(records.Select(s => new HistorySessionItemViewModel(s)));
                HasSessions = Sessions.Count > 0;

                // On the first load nothing is selected, so the first session is selected and the
                // change hook loads its files. With an existing selection the setter would not
                // fire, so files are reloaded explicitly.
                if (SelectedSession == null && Sessions.Count > 0)
                {
                    SelectedSession = Sessions.First();
                }
                else if (SelectedSession != null)
                {
                    await LoadFilesForSelectedSessionAsync();
                }
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task LoadFilesForSelectedSessionAsync()
        {
            // Without a selection the file list is emptied instead of left showing the previous
            // session.
            if (SelectedSession == null)
            {
                SessionFiles.Clear();
                return;
            }

            var session = SelectedSession;
            var files = await _database.GetFilesForSessionAsync(session.SessionId);
            // If the user picked another session while this query ran, that newer load owns
            // SessionFiles, and this stale result is ignored.
            if (!ReferenceEquals(session, SelectedSession)) return;
            SessionFiles = new ObservableCollection<HistoryFileItemViewModel>(
                files.Select(f => new HistoryFileItemViewModel(f, _clipboardWriter, _folderOpener)));
        }

        [RelayCommand]
        public async Task RefreshHistoryAsync()
        {
            await LoadHistoryAsync();
        }
    }
}
