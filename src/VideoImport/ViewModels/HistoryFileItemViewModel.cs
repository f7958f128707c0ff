/*
 * Shows one file of a session in the history view. The constructor copies the record, formats its
 * size, and maps its import and transfer states to a label and brush once; the item does not
 * change afterwards. The two commands act on the destination path, preferring the final path over
 * the planned folder. They go through injected delegates that default to the WPF clipboard and an
 * Explorer launch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VideoImport.Services.Connect.Models;

namespace VideoImport.ViewModels
{
    public sealed partial class HistoryFileItemViewModel : ObservableObject
    {
        private readonly Action<string>? _clipboardWriter;
        private readonly Action<string>? _folderOpener;

        public string FileId { get; }
        public string FileName { get; }
        public long SizeBytes { get; }
        public string SizeFormatted { get; }
        public string StateText { get; }
        public Brush StateBrush { get; }
        public string? FinalDestinationPath { get; }
        public string? PlannedDestinationFolder { get; }
        public string? FailureReason { get; }

        /// <summary>
        /// True if either path is present, which matches the fallback OpenFolder uses.
        /// </summary>
        public bool CanOpenFolder => !string.IsNullOrWhiteSpace(FinalDestinationPath) || !string.IsNullOrWhiteSpace(PlannedDestinationFolder);
        /// <summary>
        /// Requires the final path only.
        /// </summary>
        public bool CanCopyPath => !string.IsNullOrWhiteSpace(FinalDestinationPath);

        public HistoryFileItemViewModel(ConnectFileRecord file, Action<string>? clipboardWriter = null, Action<string>? folderOpener = null)
        {
            FileId = file.FileId;
            FileName = file.Name;
            SizeBytes = file.SizeBytes;
            SizeFormatted = FormatBytes(file.SizeBytes);
            FinalDestinationPath = file.FinalDestinationPath;
            PlannedDestinationFolder = file.PlannedDestinationFolder;
            FailureReason = file.FailureReason;

            // With no delegate supplied, the clipboard write goes directly to the WPF clipboard.
            _clipboardWriter = clipboardWriter ?? (text => Clipboard.SetText(text));
            _folderOpener = folderOpener ?? (path => SafeOpenFolder(path));

            // State is computed once here because the record is not kept.
            var (text, brush) = MapFileState(file);
            StateText = text;
            StateBrush = brush;
        }

        /// <summary>
        /// Import-state strings are compared case-insensitively and take precedence over
        /// TransferState. For example, ImportState "renamed_on_conflict" with TransferState
        /// ImportedVerified shows "Renomeado por conflito" in teal.
        /// </summary>
        private static (string Text, Brush Brush) MapFileState(ConnectFileRecord file)
        {
            if (string.Equals(file.ImportState, "PENDING_USER_ACTION", StringComparison.OrdinalIgnoreCase))
                return ("Pendente de decisão", Brushes.Goldenrod);
            if (string.Equals(file.ImportState, "ALREADY_PRESENT_VERIFIED", StringComparison.OrdinalIgnoreCase))
                return ("Já existia (idêntico)", Brushes.SeaGreen);
            if (string.Equals(file.ImportState, "RENAMED_ON_CONFLICT", StringComparison.OrdinalIgnoreCase))
                return ("Renomeado por conflito", Brushes.Teal);

            // Only reached when none of the three import states matched.
            return file.TransferState switch
            {
                ConnectFileTransferState.ImportedVerified => ("Salvo", Brushes.Green),
                ConnectFileTransferState.Skipped => ("Ignorado", Brushes.DimGray),
                ConnectFileTransferState.Failed => ("Falhou", Brushes.Red),
                ConnectFileTransferState.Cancelled => ("Cancelado", Brushes.DarkRed),
                _ => (file.TransferState.ToString(), Brushes.Gray)
            };
        }

        [RelayCommand]
        public void OpenFolder()
        {
            // A blank or whitespace final path falls back to the planned folder; if both are
            // blank, nothing happens.
            var path = string.IsNullOrWhiteSpace(FinalDestinationPath) ? PlannedDestinationFolder : FinalDestinationPath;
            if (!string.IsNullOrWhiteSpace(path))
            {
                _folderOpener?.Invoke(path);
            }
        }

        [RelayCommand]
        public void CopyPath()
        {
            // Uses the same fallback as OpenFolder, so the planned folder can be copied when there
            // is no final path.
            var path = string.IsNullOrWhiteSpace(FinalDestinationPath) ? PlannedDestinationFolder : FinalDestinationPath;
            if (!string.IsNullOrWhiteSpace(path))
            {
                _clipboardWriter?.Invoke(path);
            }
        }

        /// <summary>
        /// Same binary formatting as the session item: 1536 bytes gives 1.5 KB, and GB values keep
        /// two decimals.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.0} KB";
            if (bytes < 1024 * 1024 * 1024) return $"{bytes / (1024.0 * 1024.0):0.0} MB";
            return $"{bytes / (1024.0 * 1024.0 * 1024.0):0.00} GB";
        }

        /// <summary>
        /// For an existing file, Explorer opens with that file selected. For an existing directory,
        /// it opens that directory. Otherwise the parent directory is opened if it exists, and if
        /// not, nothing is launched. Any exception from the checks or the launch is swallowed.
        /// </summary>
        private static void SafeOpenFolder(string path)
        {
            try
            {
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
                    // For example, a missing file path whose folder still exists opens that folder
                    // instead.
                    var dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    {
                        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = true });
                    }
                }
            }
            catch
            {
            }
        }
    }
}
