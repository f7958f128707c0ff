/*
 * Asks what to do with videos whose orientation the import profile has no rule for: move them to a
 * category, add an orientation tag to the file name, or do nothing. ResolveProfileFor is the entry
 * point. It keeps only the orientations the profile does not handle and shows the dialog only when
 * some remain. It then applies the choice either to a throwaway clone or, when "remember" is
 * ticked, to the profile itself followed by the caller's callback. Ok_Click validates the input
 * before closing, and ApplyTo turns the chosen action into destination rules or file-name tags.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using VideoImport.Models;
using VideoImport.Services.Discovery;

namespace VideoImport.Views
{
    /// <summary>Diálogo mostrado quando um arquivo tem uma orientação que o perfil não trata (ex.: vídeo em paisagem no perfil que só move retratos).</summary>
    public partial class OrientationActionWindow : Window
    {
        private readonly DeviceProfile _profile;
        /// <summary>
        /// Already filtered, without duplicates and sorted; validation and AddRule only act on
        /// orientations in this list.
        /// </summary>
        private readonly IReadOnlyList<VideoOrientation> _unhandled;
        /// <summary>
        /// Used only to preview tagged names; it is never renamed.
        /// </summary>
        private readonly string _exampleFileName;

        /// <summary>
        /// Read by ResolveProfileFor after the dialog has closed.
        /// </summary>
        public bool Remember => RememberCheck.IsChecked == true;

        public OrientationActionWindow(DeviceProfile profile, IReadOnlyList<Category> categories, IReadOnlyList<VideoOrientation> unhandled, string exampleFileName)
        {
            InitializeComponent();
            _profile = profile;
            _unhandled = unhandled;
            _exampleFileName = exampleFileName;

            // With both orientations unhandled, the header names them joined by " e ", using their
            // display texts.
            var orientationsText = string.Join(" e ", unhandled.Select(VideoOrientationText.ToDisplay));
            HeaderText.Text = $"O perfil \"{profile.Name}\" não tem regra para vídeos em {orientationsText}.";
            RememberText.Text = "Lembrar no perfil \"" + profile.Name + "\" (aplicar automaticamente nas próximas importações)";

            PortraitCategoryCombo.ItemsSource = categories;
            LandscapeCategoryCombo.ItemsSource = categories;

            var needsPortrait = unhandled.Contains(VideoOrientation.Portrait);
            var needsLandscape = unhandled.Contains(VideoOrientation.Landscape);

            // Only the category pickers for unhandled orientations are shown, matching what
            // Ok_Click later requires.
            PortraitCategoryLabel.Visibility = PortraitCategoryCombo.Visibility = needsPortrait ? Visibility.Visible : Visibility.Collapsed;
            LandscapeCategoryLabel.Visibility = LandscapeCategoryCombo.Visibility = needsLandscape ? Visibility.Visible : Visibility.Collapsed;

            // Pre-fills the profile's own tags, or the defaults when the profile's tag is blank.
            PortraitTagBox.Text = string.IsNullOrWhiteSpace(profile.PortraitFileNameTag) ? "_retrato" : profile.PortraitFileNameTag;
            LandscapeTagBox.Text = string.IsNullOrWhiteSpace(profile.LandscapeFileNameTag) ? "_paisagem" : profile.LandscapeFileNameTag;

            UpdateTagExample();
        }

        private void Action_Changed(object sender, RoutedEventArgs e)
        {
            // Handlers wired in XAML can fire while InitializeComponent is still building the
            // window, before these named elements exist.
            if (MovePanel is null || RenamePanel is null)
            {
                return;
            }

            MovePanel.IsEnabled = MoveRadio.IsChecked == true;
            RenamePanel.IsEnabled = RenameRadio.IsChecked == true;
            // Remember is disabled for "nothing", since that choice adds nothing to the profile.
            RememberCheck.IsEnabled = NothingRadio.IsChecked != true;
        }

        private void Tag_Changed(object sender, RoutedEventArgs e)
        {
            UpdateTagExample();
        }

        private void UpdateTagExample()
        {
            if (TagExampleText is null || PortraitTagBox is null || LandscapeTagBox is null)
            {
                return;
            }

            // A temporary profile holding only the tag settings lets the preview reuse the
            // import's own naming logic without touching the real profile.
            var profile = new DeviceProfile
            {
                TagFileNameWithOrientation = true,
                PortraitFileNameTag = PortraitTagBox.Text,
                LandscapeFileNameTag = LandscapeTagBox.Text
            };

            TagExampleText.Text = "Exemplo: " + DestinationResolver.TaggedFileName(_exampleFileName, VideoOrientation.Portrait, profile)
                + "   /   " + DestinationResolver.TaggedFileName(_exampleFileName, VideoOrientation.Landscape, profile);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (MoveRadio.IsChecked == true)
            {
                // A category is required only for orientations that are actually unhandled, so
                // hidden pickers never block OK.
                var needPortrait = _unhandled.Contains(VideoOrientation.Portrait) && PortraitCategoryCombo.SelectedItem is null;
                var needLandscape = _unhandled.Contains(VideoOrientation.Landscape) && LandscapeCategoryCombo.SelectedItem is null;

                if (needPortrait || needLandscape)
                {
                    MessageBox.Show(this, "Escolha a categoria de destino.", "Validação", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            else if (RenameRadio.IsChecked == true && string.IsNullOrWhiteSpace(PortraitTagBox.Text) && string.IsNullOrWhiteSpace(LandscapeTagBox.Text))
            {
                MessageBox.Show(this, "Informe o texto a adicionar ao nome.", "Validação", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DialogResult = true;
        }

        /// <summary>Adiciona as regras/tags da escolha ao perfil informado.</summary>
        public void ApplyTo(DeviceProfile target)
        {
            if (MoveRadio.IsChecked == true)
            {
                // Both calls are safe to make, because AddRule skips orientations that are not
                // unhandled and pickers with no selection.
                AddRule(target, VideoOrientation.Portrait, PortraitCategoryCombo.SelectedItem as Category);
                AddRule(target, VideoOrientation.Landscape, LandscapeCategoryCombo.SelectedItem as Category);
            }
            else if (RenameRadio.IsChecked == true)
            {
                target.TagFileNameWithOrientation = true;
                // Tags are trimmed here, while the preview used the untrimmed text.
                target.PortraitFileNameTag = PortraitTagBox.Text.Trim();
                target.LandscapeFileNameTag = LandscapeTagBox.Text.Trim();
            }
        }

        private void AddRule(DeviceProfile target, VideoOrientation orientation, Category category)
        {
            if (category is null || !_unhandled.Contains(orientation))
            {
                return;
            }

            // The rule matches on the orientation's display text, so it depends on
            // VideoOrientationText.ToDisplay producing the value the rule engine compares.
            target.DestinationRules.Add(new DestinationRule
            {
                Field = RuleField.Orientation,
                Operator = RuleOperator.Equals,
                Value = VideoOrientationText.ToDisplay(orientation),
                CategoryId = category.Id,
                Enabled = true
            });
        }

        /// <summary>
        /// Pergunta o que fazer com arquivos que não têm regra de orientação. Retorna o perfil a usar na importação
        /// (o mesmo ou um clone com a regra temporária) ou null se o usuário cancelou.
        /// </summary>
        public static DeviceProfile ResolveProfileFor(
            Window owner,
            DeviceProfile profile,
            IReadOnlyList<Category> categories,
            IEnumerable<VideoOrientation> orientations,
            string exampleFileName,
            System.Action onProfileChanged)
        {
            // Unknown is never asked about. Duplicates are removed and enum ordering keeps the
            // header and pickers stable; if nothing is left, the profile is returned without
            // showing the dialog.
            var unhandled = orientations.Where(o => o != VideoOrientation.Unknown && !profile.HandlesOrientation(o)).Distinct().OrderBy(o => o).ToList();
            if (unhandled.Count == 0)
            {
                return profile;
            }

            var dialog = new OrientationActionWindow(profile, categories, unhandled, exampleFileName) { Owner = owner };
            if (dialog.ShowDialog() != true)
            {
                // Null tells the caller the user cancelled the import.
                return null;
            }

            if (dialog.NothingRadio.IsChecked == true)
            {
                // The original profile is returned unchanged, so these files go ahead without a
                // rule.
                return profile;
            }

            if (!dialog.Remember)
            {
                // One-time choice: the clone carries the new rules, the saved profile stays
                // untouched and the callback is not invoked.
                var clone = profile.Clone();
                dialog.ApplyTo(clone);
                return clone;
            }

            // Remembered choice: the profile is changed in place, and the callback lets the caller
            // persist it.
            dialog.ApplyTo(profile);
            onProfileChanged();
            return profile;
        }
    }
}
