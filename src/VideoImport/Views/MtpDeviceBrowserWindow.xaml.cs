/*
 * Lists the MTP devices that are connected now and, depending on the mode fixed at construction,
 * returns either a chosen device or a folder path browsed on that device. The combo box shows
 * labels built from _devices in the same order, so a selection maps back to a device by index. In
 * folder mode, folder navigation lives in _navigationStack: an empty stack means the device's
 * storages are listed, and otherwise the top is the folder being shown. Double-click pushes onto
 * it, Back pops, and reloading devices or picking another device clears it. Results come out
 * through the Selected* properties, with DialogResult set to true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MediaDevices;
using VideoImport.Services.Sources.Mtp;

namespace VideoImport.Views
{
    public partial class MtpDeviceBrowserWindow : Window
    {
        /// <summary>
        /// Decides which confirm button is visible and whether the folder navigation handlers do
        /// anything at all.
        /// </summary>
        private readonly bool _folderSelectionMode;
        /// <summary>
        /// Its order must match DevicesCombo's items, because SelectedDevice turns the combo index
        /// straight into an index into this list.
        /// </summary>
        private List<MediaDevice> _devices = [];
        /// <summary>
        /// Directories from the storage root down to the folder currently listed, with the most
        /// recent on top; it only ever holds directories of the device selected now.
        /// </summary>
        private readonly Stack<MediaDirectoryInfo> _navigationStack = new();

        /// <summary>
        /// Set only by SelectFolder_Click or SelectDevice_Click, so they stay null when the window
        /// is closed any other way.
        /// </summary>
        public string SelectedDeviceSerialNumber { get; private set; }
        public string SelectedDeviceFriendlyName { get; private set; }
        /// <summary>
        /// Stays null in device mode, because only SelectFolder_Click assigns it.
        /// </summary>
        public string SelectedFolderPath { get; private set; }

        public MtpDeviceBrowserWindow(bool folderSelectionMode)
        {
            InitializeComponent();
            _folderSelectionMode = folderSelectionMode;

            // Device mode explains that the configured device was missing and offers only the
            // device button.
            if (!folderSelectionMode)
            {
                InstructionsText.Text = "O dispositivo configurado não foi encontrado. Selecione o dispositivo correto entre os conectados agora.";
                SelectFolderButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                SelectDeviceButton.Visibility = Visibility.Collapsed;
                SelectFolderButton.Visibility = Visibility.Visible;
            }

            // In folder mode nothing is selected yet, so no storages are listed until the user
            // picks a device.
            LoadDevices();
        }

        private void LoadDevices()
        {
            try
            {
                // Materialised into a list so the index-based lookup in SelectedDevice stays
                // stable while the window is open.
                _devices = MtpDeviceResolver.GetConnectedDevices().ToList();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(this, "Falha ao listar dispositivos MTP: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                // On failure the list is empty, so the combo is cleared and the "no device"
                // breadcrumb below is shown.
                _devices = [];
            }

            // Each label is name plus description, for example "Phone — Storage"; a null name
            // gives "(sem nome) — …" and a failing description gives "?".
            DevicesCombo.ItemsSource = _devices.Select(d =>
                (MtpDeviceResolver.SafeFriendlyName(d) ?? "(sem nome)") + " — " + SafeDescription(d)).ToList();

            if (_devices.Count == 0)
            {
                BreadcrumbText.Text = "Nenhum dispositivo MTP conectado no momento.";
            }

            // Any listing or navigation from before the reload would refer to the old device list,
            // so both are reset and the select button is disabled again.
            FoldersList.ItemsSource = null;
            _navigationStack.Clear();
            UpdateSelectFolderButtonState();
        }

        private static string SafeDescription(MediaDevice device)
        {
            // Both a null Description and any exception from reading it give "?", so one bad
            // device cannot break the whole label list.
            try { return device.Description ?? "?"; } catch { return "?"; }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            LoadDevices();
        }

        private void DevicesCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Clearing here keeps the stack from mixing directories of two devices.
            _navigationStack.Clear();

            if (_folderSelectionMode)
            {
                ShowDrives();
            }

            UpdateSelectFolderButtonState();
        }

        /// <summary>
        /// Gives null when nothing is selected (index -1) or when the index falls outside _devices;
        /// the pattern binds i only when the index is not negative.
        /// </summary>
        private MediaDevice SelectedDevice =>
            DevicesCombo.SelectedIndex is >= 0 and var i && i < _devices.Count ? _devices[i] : null;

        private void ShowDrives()
        {
            var device = SelectedDevice;

            if (device is null)
            {
                return;
            }

            try
            {
                // A storage with label "Card" and name "E:" shows as "Card (E:)"; with a blank
                // label it shows the name, or "Armazenamento" when the name is null.
                var entries = device.GetDrives().Select(drive => new FolderEntry
                {
                    DisplayName = !string.IsNullOrWhiteSpace(drive.VolumeLabel)
                        ? drive.VolumeLabel + " (" + (drive.Name ?? "") + ")"
                        : drive.Name ?? "Armazenamento",
                    Drive = drive
                }).ToList();

                FoldersList.ItemsSource = entries;
                FoldersList.DisplayMemberPath = "DisplayName";
                // At storage level the stack is empty, so the breadcrumb is just the device name.
                BreadcrumbText.Text = MtpDeviceResolver.SafeFriendlyName(device) ?? "Dispositivo";
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(this, "Falha ao listar armazenamentos do dispositivo: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ShowSubfolders(MediaDirectoryInfo dir)
        {
            try
            {
                // If enumeration throws, the previous list and breadcrumb remain on screen, while
                // the caller has already pushed the directory.
                var entries = dir.EnumerateDirectories()
                    .Select(d => new FolderEntry { DisplayName = d.Name, Directory = d })
                    .OrderBy(f => f.DisplayName)
                    .ToList();

                FoldersList.ItemsSource = entries;
                FoldersList.DisplayMemberPath = "DisplayName";

                var device = SelectedDevice;
                // A Stack enumerates from the top, so Reverse gives root-to-current order: pushing
                // A and then B shows "Device / A / B".
                var trail = _navigationStack.Reverse().Select(d => d.Name);
                BreadcrumbText.Text = (MtpDeviceResolver.SafeFriendlyName(device) ?? "Dispositivo") + " / " +
                    string.Join(" / ", trail);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(this, "Falha ao listar pastas: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// In device mode the folder list is never filled, so double-clicks are ignored.
        /// </summary>
        private void FoldersList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!_folderSelectionMode)
            {
                return;
            }

            if (FoldersList.SelectedItem is not FolderEntry entry)
            {
                return;
            }

            // A storage entry navigates into its root directory, and a folder entry into itself.
            // The push comes before ShowSubfolders because the breadcrumb is read from the stack.
            var dir = entry.Drive?.RootDirectory;

            if (dir is not null)
            {
                _navigationStack.Push(dir);
                ShowSubfolders(dir);
            }
            else if (entry.Directory is not null)
            {
                _navigationStack.Push(entry.Directory);
                ShowSubfolders(entry.Directory);
            }

            UpdateSelectFolderButtonState();
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            if (!_folderSelectionMode)
            {
                return;
            }

            // The guard lets Back at storage level simply relist the storages instead of throwing
            // on an empty stack.
            if (_navigationStack.Count > 0)
            {
                _navigationStack.Pop();
            }

            if (_navigationStack.Count == 0)
            {
                ShowDrives();
            }
            else
            {
                ShowSubfolders(_navigationStack.Peek());
            }

            UpdateSelectFolderButtonState();
        }

        private void UpdateSelectFolderButtonState()
        {
            if (!_folderSelectionMode)
            {
                return;
            }

            // A folder can be chosen only once inside one; storage level has no folder to return.
            SelectFolderButton.IsEnabled = _navigationStack.Count > 0;
        }

        private void SelectFolder_Click(object sender, RoutedEventArgs e)
        {
            var device = SelectedDevice;

            // Repeats the enabling rule of the button, and also covers a device selection that has
            // become null.
            if (device is null || _navigationStack.Count == 0)
            {
                return;
            }

            SelectedDeviceSerialNumber = MtpDeviceResolver.SafeSerial(device);
            SelectedDeviceFriendlyName = MtpDeviceResolver.SafeFriendlyName(device);
            // The returned folder is the one being viewed, not the item highlighted in the list.
            SelectedFolderPath = _navigationStack.Peek().FullName;
            // Setting DialogResult closes a window shown with ShowDialog and makes that call
            // return true.
            DialogResult = true;
        }

        private void SelectDevice_Click(object sender, RoutedEventArgs e)
        {
            var device = SelectedDevice;

            if (device is null)
            {
                MessageBox.Show(this, "Selecione um dispositivo na lista.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Device mode returns serial and name only; SelectedFolderPath stays null.
            SelectedDeviceSerialNumber = MtpDeviceResolver.SafeSerial(device);
            SelectedDeviceFriendlyName = MtpDeviceResolver.SafeFriendlyName(device);
            DialogResult = true;
        }

        /// <summary>
        /// Drive is set for storage-level entries and Directory for subfolder entries, and the
        /// double-click handler branches on which one is present.
        /// </summary>
        private class FolderEntry
        {
            public required string DisplayName { get; init; }
            public MediaDirectoryInfo? Directory { get; init; }
            public MediaDriveInfo? Drive { get; init; }
        }
    }
}
