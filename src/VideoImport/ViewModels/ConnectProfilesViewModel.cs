/*
 * Backs a screen that chooses which device profiles are offered over Wi-Fi, which one is the
 * default, and whether receiving opens automatically. LoadProfiles reads the config and keeps only
 * profiles that have a destination root. It then picks a default and builds one item view model
 * per profile, each with a sample destination path and a disk check, and counts the exposed items.
 * A change to the default, to auto-open, or to an item's exposure (through the callback handed to
 * each item) goes to SaveSettings. SaveSettings reloads the config and overwrites only the Wi-Fi
 * fields. The commands run the supplied editor or creation action, then reload.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VideoImport.Models;
using VideoImport.Services.Config;
using VideoImport.Services.Discovery;

namespace VideoImport.ViewModels
{
    public partial class ConnectProfilesViewModel : ObservableObject
    {
        private readonly ConfigService _configService;
        private readonly DestinationResolver _destinationResolver;
        private readonly Action? _openProfileEditor;
        private readonly Action? _createProfile;
        /// <summary>
        /// True only while LoadProfiles assigns AutoOpenReceiving and SelectedDefaultProfile, so
        /// their change hooks reach SaveSettings and return early instead of saving a half-built
        /// state.
        /// </summary>
        private bool _isLoading;

        [ObservableProperty]
        private ObservableCollection<DeviceProfile> eligibleProfiles = new ObservableCollection<DeviceProfile>();

        [ObservableProperty]
        private DeviceProfile? selectedDefaultProfile;

        [ObservableProperty]
        private ObservableCollection<ExposedProfileItemViewModel> exposedProfiles = new ObservableCollection<ExposedProfileItemViewModel>();

        /// <summary>
        /// Recomputed after every load, exposure change and default change; a value of zero turns
        /// on HasNoExposedProfilesWarning.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasNoExposedProfilesWarning))]
        private int exposedCount = 0;

        public bool HasNoExposedProfilesWarning => ExposedCount == 0;

        [ObservableProperty]
        private bool autoOpenReceiving = true;

        [ObservableProperty]
        private string statusMessage = "";

        /// <summary>
        /// Missing services fall back to new instances. Either action may stay null, in which case
        /// its command only reloads. Loading here means the lists are filled as soon as the view
        /// model is constructed.
        /// </summary>
        public ConnectProfilesViewModel(
            ConfigService? configService = null,
            DestinationResolver? destinationResolver = null,
            Action? openProfileEditor = null,
            Action? createProfile = null)
        {
            _configService = configService ?? new ConfigService();
            _destinationResolver = destinationResolver ?? new DestinationResolver();
            _openProfileEditor = openProfileEditor;
            _createProfile = createProfile;
            LoadProfiles();
        }

        public void LoadProfiles()
        {
            AppConfig config;
            try
            {
                config = _configService.Load();
            }
            catch
            {
                // Any load failure falls back to a default AppConfig so the screen still opens
                // rather than throwing from the constructor.
                config = new AppConfig();
            }

            _isLoading = true;
            AutoOpenReceiving = config.WifiAutoOpenReceiving;

            // Profiles whose DestinationRoot is null, empty or whitespace are dropped, so they can
            // never be default or exposed here.
            var eligible = (config.Profiles ?? new List<DeviceProfile>())
                .Where(p => !string.IsNullOrWhiteSpace(p.DestinationRoot))
                .ToList();
            EligibleProfiles = new ObservableCollection<DeviceProfile>(eligible);

            // Example: saved default id "b" with eligible profiles a and b gives b. If b was
            // removed or has no root, the first eligible profile (a) is used. With no eligible
            // profiles the result is null.
            var selectedDefault = eligible.FirstOrDefault(p => p.Id == config.WifiDefaultProfileId) ?? eligible.FirstOrDefault();
            SelectedDefaultProfile = selectedDefault;
            _isLoading = false;

            // Saved ids of profiles that are no longer eligible stay in the set but match nothing
            // in the loop below.
            var exposedIds = new HashSet<string>(config.WifiExposedProfileIds ?? new List<string>());
            if (selectedDefault != null)
            {
                exposedIds.Add(selectedDefault.Id);
            }

            var items = new List<ExposedProfileItemViewModel>();
            foreach (var profile in eligible)
            {
                bool isDefault = selectedDefault != null && profile.Id == selectedDefault.Id;
                bool isExposed = isDefault || exposedIds.Contains(profile.Id);

                var item = new ExposedProfileItemViewModel(
                    profile,
                    isExposed,
                    isDefault,
                    OnProfileExposureChanged);

                // Preview and disk status are computed once per load and are not refreshed until
                // the next LoadProfiles.
                UpdateProfilePreviewAndDisk(item, config.Categories);
                items.Add(item);
            }

            ExposedProfiles = new ObservableCollection<ExposedProfileItemViewModel>(items);
            ExposedCount = ExposedProfiles.Count(p => p.IsExposed);
        }

        private void UpdateProfilePreviewAndDisk(ExposedProfileItemViewModel item, IReadOnlyList<Category> categories)
        {
            var p = item.Profile;

            // Structural resolution preview
            string rootPath = p.DestinationRoot ?? "";
            // The "{Data}" fallback only affects the summary text; the resolver still receives the
            // profile unchanged.
            string structure = string.IsNullOrWhiteSpace(p.DestinationStructure) ? "{Data}" : p.DestinationStructure;
            item.DestinationSummary = $"Raiz: {rootPath} | Estrutura: {structure}";

            try
            {
                // Simulate a representative file to generate a preview
                var mockInput = new DestinationResolutionInput
                {
                    FileName = "IMG_20261026_120000.mp4",
                    SourceFolderPath = "DCIM/Camera",
                    FileDate = DateTime.UtcNow,
                    Orientation = VideoOrientation.Landscape
                };

                // Resolves a fixed sample landscape file dated now, with now as the second time
                // argument. Any exception becomes an error preview, so one bad profile does not
                // abort the whole load.
                var resolution = _destinationResolver.Resolve(
                    mockInput,
                    p,
                    categories ?? Array.Empty<Category>(),
                    DateTime.UtcNow,
                    null);

                item.ResolvedPreview = $"Exemplo: {resolution.FinalPath}";
            }
            catch (Exception ex)
            {
                item.ResolvedPreview = $"Erro na prévia: {ex.Message}";
            }

            // Disk Space & Availability check
            ValidateDestinationDisk(rootPath, item);
        }

        /// <summary>
        /// Checks run in order: blank root is an error; a missing folder is a warning; a ready
        /// local drive with under 1 GB free is a warning, otherwise ready. UNC paths, paths without
        /// a root and drives that are not ready fall through to "accessible". Any exception is an
        /// error. Every branch sets both flags.
        /// </summary>
        private static void ValidateDestinationDisk(string rootPath, ExposedProfileItemViewModel item)
        {
            if (string.IsNullOrWhiteSpace(rootPath))
            {
                item.DiskStatusMessage = "Raiz de destino não configurada.";
                item.DiskStatusBrush = Brushes.Red;
                item.HasDiskError = true;
                item.HasDiskWarning = false;
                return;
            }

            try
            {
                if (!Directory.Exists(rootPath))
                {
                    item.DiskStatusMessage = "Aviso: A pasta raiz ainda não existe no disco (será criada na importação).";
                    item.DiskStatusBrush = Brushes.DarkOrange;
                    item.HasDiskWarning = true;
                    item.HasDiskError = false;
                    return;
                }

                string? driveRoot = Path.GetPathRoot(rootPath);
                // Paths beginning with two backslashes are network shares and skip DriveInfo.
                if (!string.IsNullOrEmpty(driveRoot) && !driveRoot.StartsWith(@"\\", StringComparison.Ordinal))
                {
                    var drive = new DriveInfo(driveRoot);
                    if (drive.IsReady)
                    {
                        // Converts bytes to GiB: 536,870,912 bytes gives 0.5, which is under 1.0
                        // and is shown as a "0.5 GB" warning.
                        double freeGb = drive.AvailableFreeSpace / (1024.0 * 1024.0 * 1024.0);
                        if (freeGb < 1.0)
                        {
                            item.DiskStatusMessage = $"Alerta: Espaço livre muito baixo ({freeGb:0.0} GB livres).";
                            item.DiskStatusBrush = Brushes.DarkOrange;
                            item.HasDiskWarning = true;
                            item.HasDiskError = false;
                            return;
                        }

                        item.DiskStatusMessage = $"Pronto ({freeGb:0.0} GB livres no disco).";
                        item.DiskStatusBrush = Brushes.Green;
                        item.HasDiskWarning = false;
                        item.HasDiskError = false;
                        return;
                    }
                }

                // Fallback: the directory exists but drive details are unavailable
                item.DiskStatusMessage = "Destino acessível.";
                item.DiskStatusBrush = Brushes.Green;
                item.HasDiskWarning = false;
                item.HasDiskError = false;
            }
            catch (Exception ex)
            {
                item.DiskStatusMessage = $"Erro de acesso: {ex.Message}";
                item.DiskStatusBrush = Brushes.Red;
                item.HasDiskError = true;
                item.HasDiskWarning = false;
            }
        }

        /// <summary>
        /// Invoked by items when their exposure changes; it recounts before saving so the warning
        /// reflects the new state.
        /// </summary>
        private void OnProfileExposureChanged()
        {
            ExposedCount = ExposedProfiles.Count(p => p.IsExposed);
            SaveSettings();
        }

        /// <summary>
        /// Re-reads the stored config so fields not shown on this screen keep their values. A
        /// failure is reported through StatusMessage rather than replaced with defaults as in
        /// LoadProfiles.
        /// </summary>
        public void SaveSettings()
        {
            if (_isLoading) return;

            try
            {
                var config = _configService.Load();
                config.WifiDefaultProfileId = SelectedDefaultProfile?.Id;
                // Distinct keeps the stored list free of repeated ids if two items share a profile
                // id.
                config.WifiExposedProfileIds = ExposedProfiles
                    .Where(p => p.IsExposed)
                    .Select(p => p.Profile.Id)
                    .Distinct()
                    .ToList();
                config.WifiAutoOpenReceiving = AutoOpenReceiving;

                _configService.Save(config);
                StatusMessage = "Configurações de perfil Wi-Fi salvas com sucesso.";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Erro ao salvar configurações: {ex.Message}";
            }
        }

        /// <summary>
        /// A null selection is ignored, leaving the flags and config untouched. Otherwise the
        /// chosen profile's item becomes default and exposed, and every other item loses IsDefault
        /// but keeps its exposure.
        /// </summary>
        partial void OnSelectedDefaultProfileChanged(DeviceProfile? value)
        {
            if (value == null) return;

            // If default profile is selected, it must also be exposed
            foreach (var item in ExposedProfiles)
            {
                bool isDefault = item.Profile.Id == value.Id;
                item.IsDefault = isDefault;
                if (isDefault)
                {
                    item.IsExposed = true;
                }
            }
            // SaveSettings reads the item flags directly, so saving before recounting still stores
            // the forced exposure.
            SaveSettings();
            ExposedCount = ExposedProfiles.Count(p => p.IsExposed);
        }

        partial void OnAutoOpenReceivingChanged(bool value)
        {
            // Saves on every toggle; the toggle made during load is skipped by _isLoading.
            SaveSettings();
        }

        [RelayCommand]
        public void ManageProfiles()
        {
            // Reloading afterwards picks up any profile edits made in the editor; with no action
            // supplied, this only reloads.
            _openProfileEditor?.Invoke();
            LoadProfiles();
        }

        [RelayCommand]
        public void CreateProfile()
        {
            _createProfile?.Invoke();
            // Reloads so a newly created profile with a destination root appears in the lists.
            LoadProfiles();
        }

        [RelayCommand]
        public void Refresh()
        {
            LoadProfiles();
        }
    }
}
