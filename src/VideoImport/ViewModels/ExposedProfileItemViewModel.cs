/*
 * Holds one device profile row in a list where the user chooses which profiles are exposed, along
 * with text and brush state for its destination and disk status. The default profile is always
 * exposed: the constructor forces it on, and the change hook reverts any attempt to turn it off.
 * Every other exposure change calls the callback the owner supplied.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using VideoImport.Models;

namespace VideoImport.ViewModels
{
    public sealed partial class ExposedProfileItemViewModel : ObservableObject
    {
        private readonly System.Action _onExposureChanged;
        public DeviceProfile Profile { get; }

        [ObservableProperty]
        private bool isExposed;

        [ObservableProperty]
        private bool isDefault;

        [ObservableProperty]
        private string destinationSummary = "";

        [ObservableProperty]
        private string resolvedPreview = "";

        [ObservableProperty]
        private bool hasDiskWarning;

        [ObservableProperty]
        private string diskStatusMessage = "";

        [ObservableProperty]
        private bool hasDiskError;

        [ObservableProperty]
        private System.Windows.Media.Brush diskStatusBrush = System.Windows.Media.Brushes.Gray;

        public ExposedProfileItemViewModel(DeviceProfile profile, bool isExposed, bool isDefault, System.Action onExposureChanged)
        {
            Profile = profile;
            // A default profile starts exposed even if the caller passed false.
            this.isExposed = isExposed || isDefault;
            this.isDefault = isDefault;
            _onExposureChanged = onExposureChanged;
        }

        /// <summary>
        /// Runs after the generated IsExposed setter has already stored the new value.
        /// </summary>
        partial void OnIsExposedChanged(bool value)
        {
            if (IsDefault && !value)
            {
                // Default cannot be hidden
                isExposed = true;
                // Raised manually so a bound checkbox snaps back to checked; the owner callback is
                // not invoked for this rejected change.
                OnPropertyChanged(nameof(IsExposed));
                return;
            }
            _onExposureChanged();
        }
    }
}
