/*
 * Edits one device profile in a modal window: the constructor copies the profile's values into the
 * controls, and rules and source folders into private clones, so nothing reaches the profile until
 * Ok_Click validates the form and writes every field back before setting DialogResult. The
 * category collection is different: it is shared with the caller, so edits made through the
 * category manager change it at once and are reported through the callback even if this dialog is
 * later cancelled. Most change handlers end in UpdateStructurePreview, which resolves a sample
 * file against a throwaway profile built from the current controls. The _isLoaded flag keeps that
 * preview quiet while the constructor is still filling in the controls.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using VideoImport.Models;
using VideoImport.Services.Discovery;

namespace VideoImport.Views;

public partial class ProfileEditWindow : Window
{
    /// <summary>
    /// Used only to compute the sample path shown in the preview text; the real import path is
    /// resolved elsewhere.
    /// </summary>
    private readonly DestinationResolver _previewResolver = new();
    private readonly DeviceProfile _profile;
    private readonly ObservableCollection<SourceFolder> _sourceFolders;
    /// <summary>
    /// Working copy of the profile's rules, edited in place by the rule buttons; its order is the
    /// order the rules are saved in, and Ok_Click assigns this same list to the profile.
    /// </summary>
    private readonly List<DestinationRule> _rules;
    /// <summary>
    /// The caller's own collection, not a copy, so clearing and refilling it in
    /// ManageCategories_Click changes what the caller sees.
    /// </summary>
    private readonly ObservableCollection<Category> _categories;
    private readonly Action _onCategoriesChanged;
    /// <summary>
    /// Starts from the profile and is replaced only when a folder is picked through the device
    /// browser; Ok_Click writes it back unchanged otherwise.
    /// </summary>
    private string? _mtpSerialNumber;
    /// <summary>
    /// Stays false until the constructor has set every control, because setting Text and IsChecked
    /// raises change events that would otherwise rebuild the preview from half-filled fields.
    /// </summary>
    private bool _isLoaded;

    public ProfileEditWindow(DeviceProfile profile, ObservableCollection<Category> availableCategories, Action onCategoriesChanged)
    {
        InitializeComponent();
        _profile = profile;
        _categories = availableCategories;
        _onCategoriesChanged = onCategoriesChanged;
        _mtpSerialNumber = profile.MtpDeviceSerialNumber;
        // Clones each rule so that adding, editing or reordering rules and then cancelling leaves
        // the profile's own list untouched.
        _rules = profile.DestinationRules.Select(r => r.Clone()).ToList();

        NameBox.Text = profile.Name;
        DestinationRootBox.Text = profile.DestinationRoot;
        ExtensionsBox.Text = string.Join(", ", profile.AllowedExtensions);
        DeleteAfterTransferCheck.IsChecked = profile.DeleteAfterTransfer;
        OpenDestinationWhenDoneCheck.IsChecked = profile.OpenDestinationWhenDone;

        // Only the device case is set here; for any other source type the radio state from the
        // markup is left as it is.
        if (profile.SourceType == SourceType.Mtp)
        {
            SourceMtpRadio.IsChecked = true;
        }

        MtpFriendlyNameBox.Text = profile.MtpDeviceFriendlyName;

        // Folders are cloned for the same reason as the rules: grid edits must not reach the
        // profile before OK.
        _sourceFolders = new ObservableCollection<SourceFolder>(profile.SourceFolders.Select(f => f.Clone()));
        SourceFoldersGrid.ItemsSource = _sourceFolders;

        // The fallback index is used when no item's Tag matches the enum name, for example an
        // empty list or a value with no matching item.
        SelectComboByTag(DuplicatePolicyCombo, profile.DuplicatePolicy.ToString(), fallbackIndex: 1);
        SelectComboByTag(DateSourceCombo, profile.DateSource.ToString(), fallbackIndex: 0);
        SelectComboByTag(DateFilterModeCombo, profile.DateFilter.Mode.ToString(), fallbackIndex: 0);
        // The picker holds a DateTime, so a stored date becomes midnight of that day; Ok_Click
        // converts it back with DateOnly.FromDateTime, which drops the time again.
        CustomStartDatePicker.SelectedDate = profile.DateFilter.CustomStartDate?.ToDateTime(TimeOnly.MinValue);
        CustomEndDatePicker.SelectedDate = profile.DateFilter.CustomEndDate?.ToDateTime(TimeOnly.MinValue);
        CustomDateRangePanel.Visibility = profile.DateFilter.Mode == DateFilterMode.Custom ? Visibility.Visible : Visibility.Collapsed;
        StructureBox.Text = profile.DestinationStructure;
        DateFormatBox.Text = profile.DateFormat;

        SeparateByOrientationCheck.IsChecked = profile.SeparateByOrientation;
        PortraitSubfolderBox.Text = profile.PortraitSubfolder;
        LandscapeSubfolderBox.Text = profile.LandscapeSubfolder;
        SelectComboByTag(OrientationRuleModeCombo, profile.OrientationRuleMode.ToString(), fallbackIndex: 0);
        OrientationPanel.IsEnabled = profile.SeparateByOrientation;
        TagFileNameCheck.IsChecked = profile.TagFileNameWithOrientation;
        PortraitTagBox.Text = profile.PortraitFileNameTag;
        LandscapeTagBox.Text = profile.LandscapeFileNameTag;
        TagFileNamePanel.IsEnabled = profile.TagFileNameWithOrientation;

        OnlineLocationCheck.IsChecked = profile.OnlineLocationLookup;
        UnknownLocationBox.Text = profile.UnknownLocationText;

        // Categories must be bound before a default can be selected, because selection looks the
        // item up by Id inside the bound collection.
        RefreshCategoryCombos();
        SelectDefaultCategory(profile.DefaultCategoryId);
        RefreshRulesGrid();

        // Set last, so the single preview call below is the first one that actually runs.
        _isLoaded = true;
        UpdateStructurePreview();
    }

    private void SourceTypeRadio_Checked(object sender, RoutedEventArgs e)
    {
        // The handler can fire while InitializeComponent is still building the tree, before
        // MtpPanel has been assigned; returning here avoids a null dereference.
        if (MtpPanel == null)
        {
            return;
        }

        MtpPanel.Visibility = SourceMtpRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BrowseDestination_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Selecionar pasta raiz de destino" };
        if (dialog.ShowDialog() == true)
        {
            DestinationRootBox.Text = dialog.FolderName;
        }
    }

    private void DestinationRootBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateStructurePreview();

    private void DateFilterModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CustomDateRangePanel == null)
        {
            return;
        }

        // Falls back to All when the selected item has no parsable Tag, which hides the custom
        // range.
        var mode = ParseComboTag(DateFilterModeCombo, DateFilterMode.All);
        CustomDateRangePanel.Visibility = mode == DateFilterMode.Custom ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AddSourceFolder_Click(object sender, RoutedEventArgs e)
    {
        // The current radio choice decides between the file-system folder dialog and the device
        // browser; both paths reject a folder whose path is already listed, compared without
        // regard to case.
        if (SourceFileSystemRadio.IsChecked == true)
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Selecionar pasta de origem" };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            if (_sourceFolders.Any(f => string.Equals(f.Path, dialog.FolderName, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show(this, "Esta pasta já está na lista.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _sourceFolders.Add(new SourceFolder { Path = dialog.FolderName, Enabled = true });
            return;
        }

        var browser = new MtpDeviceBrowserWindow(folderSelectionMode: true) { Owner = this };
        // A confirmed browser with no folder path is treated like a cancel.
        if (browser.ShowDialog() != true || browser.SelectedFolderPath == null)
        {
            return;
        }

        if (_sourceFolders.Any(f => string.Equals(f.Path, browser.SelectedFolderPath, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "Esta pasta já está na lista.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The device of the most recently added folder wins; earlier folders keep their paths, but
        // the profile then stores only this device's serial number.
        _mtpSerialNumber = browser.SelectedDeviceSerialNumber;
        // Keeps the name already typed when the browser reports no friendly name.
        MtpFriendlyNameBox.Text = browser.SelectedDeviceFriendlyName ?? MtpFriendlyNameBox.Text;
        _sourceFolders.Add(new SourceFolder { Path = browser.SelectedFolderPath, Enabled = true });
    }

    private void RemoveSourceFolder_Click(object sender, RoutedEventArgs e)
    {
        if (SourceFoldersGrid.SelectedItem is SourceFolder folder)
        {
            _sourceFolders.Remove(folder);
        }
    }

    private void ManageCategories_Click(object sender, RoutedEventArgs e)
    {
        // The manager receives a copy of the list, so a cancelled manager leaves the shared
        // collection untouched.
        var manager = new CategoryManagerWindow(_categories.ToList()) { Owner = this };
        if (manager.ShowDialog() != true)
        {
            return;
        }

        // Selected Ids are captured before the collection is cleared, because the rebind below
        // resets both combos' selections.
        var previousDefaultId = (DefaultCategoryCombo.SelectedItem as Category)?.Id;
        var previousRuleId = (RuleCategoryCombo.SelectedItem as Category)?.Id;
        _categories.Clear();
        foreach (var category in manager.Result)
        {
            _categories.Add(category);
        }

        // The caller is told about the change straight away, not on OK, because the shared
        // collection has already been replaced.
        _onCategoriesChanged();
        RefreshCategoryCombos();
        SelectDefaultCategory(previousDefaultId);
        RuleCategoryCombo.SelectedItem = _categories.FirstOrDefault(c => c.Id == previousRuleId);
        // Rule rows are rebuilt so that rules pointing at a removed category show the
        // removed-category label.
        RefreshRulesGrid();
        UpdateStructurePreview();
    }

    private void RefreshCategoryCombos()
    {
        // Passing through null forces the combos to rebind even though the same collection
        // instance is assigned again.
        DefaultCategoryCombo.ItemsSource = null;
        DefaultCategoryCombo.ItemsSource = _categories;

        RuleCategoryCombo.ItemsSource = null;
        RuleCategoryCombo.ItemsSource = _categories;

        CategoriesSummaryText.Text = _categories.Count == 0
            ? "Nenhuma categoria cadastrada ainda."
            : string.Join(" | ", _categories.Select(c => $"{c.Name} → {c.Subfolder}"));
    }

    private void SelectDefaultCategory(string? categoryId)
    {
        // An Id that is null or no longer present leaves the combo with no selection, which saves
        // as no default category.
        DefaultCategoryCombo.SelectedItem = _categories.FirstOrDefault(c => c.Id == categoryId);
    }

    private void StructureField_Changed(object sender, RoutedEventArgs e) => UpdateStructurePreview();

    private void SeparateByOrientation_Changed(object sender, RoutedEventArgs e)
    {
        if (OrientationPanel == null)
        {
            return;
        }

        OrientationPanel.IsEnabled = SeparateByOrientationCheck.IsChecked == true;
        UpdateStructurePreview();
    }

    private void OnlineLocation_Changed(object sender, RoutedEventArgs e)
    {
        if (!_isLoaded)
        {
            return;
        }

        UpdateStructurePreview();
    }

    private void TagFileName_Changed(object sender, RoutedEventArgs e)
    {
        if (TagFileNamePanel == null)
        {
            return;
        }

        TagFileNamePanel.IsEnabled = TagFileNameCheck.IsChecked == true;
        UpdateStructurePreview();
    }

    /// <summary>
    /// Builds a temporary profile from the current control values (its rules stay empty) and
    /// resolves a fixed sample: a portrait file dated now, with a fixed place. The returned
    /// FinalPath is shown together with a list of the situations the sample assumes.
    /// </summary>
    private void UpdateStructurePreview()
    {
        if (!_isLoaded)
        {
            return;
        }

        try
        {
            var previewProfile = new DeviceProfile
            {
                DestinationRoot = string.IsNullOrWhiteSpace(DestinationRootBox.Text) ? @"C:\destino" : DestinationRootBox.Text.Trim(),
                DestinationStructure = StructureBox.Text,
                DateFormat = DateFormatBox.Text,
                DateSource = ParseComboTag(DateSourceCombo, DateSource.FileDate),
                DefaultCategoryId = (DefaultCategoryCombo.SelectedItem as Category)?.Id,
                SeparateByOrientation = SeparateByOrientationCheck.IsChecked == true,
                PortraitSubfolder = PortraitSubfolderBox.Text.Trim(),
                LandscapeSubfolder = LandscapeSubfolderBox.Text.Trim(),
                TagFileNameWithOrientation = TagFileNameCheck.IsChecked == true,
                PortraitFileNameTag = PortraitTagBox.Text,
                LandscapeFileNameTag = LandscapeTagBox.Text,
                OnlineLocationLookup = OnlineLocationCheck.IsChecked == true,
                UnknownLocationText = UnknownLocationBox.Text.Trim()
            };

            // The category collection is passed so that the selected default category's subfolder
            // can appear in the sample path.
            var preview = _previewResolver.Resolve(
                new DestinationResolutionInput
                {
                    FileName = "exemplo.mp4",
                    SourceFolderPath = "(pasta de origem)",
                    FileDate = DateTime.Now,
                    Orientation = VideoOrientation.Portrait,
                    Place = new PlaceInfo("Ubatuba", "São Paulo", "SP", "BR")
                },
                previewProfile,
                _categories,
                DateTime.Now,
                null);

            // For example, with orientation tagging on and a structure that uses location tokens,
            // the list reads portrait video, default category, then the location label, since the
            // portrait entry is inserted at the front.
            var situations = new List<string> { "categoria padrão" };
            if (previewProfile.SeparateByOrientation || previewProfile.TagFileNameWithOrientation)
            {
                situations.Insert(0, "vídeo em retrato");
            }

            if (previewProfile.UsesLocationTokens)
            {
                situations.Add("local Ubatuba-SP");
            }

            StructurePreviewText.Text = $"Exemplo ({string.Join(", ", situations)}; regras não se aplicam aqui): {preview.FinalPath}";

            // Location tokens with lookup switched off resolve to empty segments, so the warning
            // is appended under the sample path.
            if (previewProfile.UsesLocationTokens && !previewProfile.OnlineLocationLookup)
            {
                StructurePreviewText.Text +=
                    "\n⚠ A estrutura usa {Local}/{Cidade}/{Estado}, mas \"Usar a localização\" está desligado: esses trechos ficarão vazios.";
            }
        }
        catch (Exception ex)
        {
            // Any failure while resolving, such as an invalid date format, is shown in place of
            // the sample instead of escaping the event handler.
            StructurePreviewText.Text = "Não foi possível calcular o exemplo: " + ex.Message;
        }
    }

    /// <summary>
    /// Wraps each rule in a new row every time; the rows share their DestinationRule objects with
    /// _rules, which is why grid edits and UpdateRule_Click reach the working list.
    /// </summary>
    private void RefreshRulesGrid()
    {
        var rows = _rules.Select(r => new RuleRow
        {
            Rule = r,
            CategoryName = _categories.FirstOrDefault(c => c.Id == r.CategoryId)?.Name ?? "(categoria removida)"
        }).ToList();

        // Resetting ItemsSource clears the grid's selection, so after any rule change the user has
        // to reselect a row.
        RulesGrid.ItemsSource = null;
        RulesGrid.ItemsSource = rows;
    }

    private void RulesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (RulesGrid.SelectedItem is not RuleRow row)
        {
            return;
        }

        SelectComboByTag(RuleFieldCombo, row.Rule.Field.ToString(), 0);
        SelectComboByTag(RuleOperatorCombo, row.Rule.Operator.ToString(), 0);
        RuleValueBox.Text = row.Rule.Value;
        RuleCategoryCombo.SelectedItem = _categories.FirstOrDefault(c => c.Id == row.Rule.CategoryId);
    }

    /// <summary>
    /// Checks run in a fixed order: the value must not be blank, then a category must be selected.
    /// Only then are field, operator and trimmed value read, with Contains on file name as the
    /// fallback when a combo has no valid tag.
    /// </summary>
    private bool TryBuildRuleFromEditor(out DestinationRule rule, out string? error)
    {
        rule = new DestinationRule();
        error = null;

        if (string.IsNullOrWhiteSpace(RuleValueBox.Text))
        {
            error = "Informe um valor para a regra.";
            return false;
        }

        if (RuleCategoryCombo.SelectedItem is not Category category)
        {
            error = "Selecione a categoria de destino da regra.";
            return false;
        }

        rule.Field = ParseComboTag(RuleFieldCombo, RuleField.FileName);
        rule.Operator = ParseComboTag(RuleOperatorCombo, RuleOperator.Contains);
        rule.Value = RuleValueBox.Text.Trim();

        // Orientation rules accept only the two known words, matched without regard to case and
        // saved in their canonical spelling, for example "retrato" becomes "Retrato". The operator
        // is forced to Equals whatever was chosen.
        if (rule.Field == RuleField.Orientation)
        {
            var value = rule.Value;
            var normalized = new[] { "Retrato", "Paisagem" }.FirstOrDefault(k =>
                string.Equals(k, value, StringComparison.OrdinalIgnoreCase));
            if (normalized == null)
            {
                error = "Para o campo Orientação, o valor deve ser \"Retrato\" ou \"Paisagem\".";
                return false;
            }

            rule.Value = normalized;
            rule.Operator = RuleOperator.Equals;
        }

        rule.CategoryId = category.Id;
        // New rules always start enabled; UpdateRule_Click copies only the other fields, so an
        // existing rule keeps its own Enabled state.
        rule.Enabled = true;
        return true;
    }

    private void AddRule_Click(object sender, RoutedEventArgs e)
    {
        if (!TryBuildRuleFromEditor(out var rule, out var error))
        {
            MessageBox.Show(this, error, "Validação", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _rules.Add(rule);
        RefreshRulesGrid();
    }

    private void UpdateRule_Click(object sender, RoutedEventArgs e)
    {
        if (RulesGrid.SelectedItem is not RuleRow row)
        {
            MessageBox.Show(this, "Selecione uma regra na lista para atualizar.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!TryBuildRuleFromEditor(out var rule, out var error))
        {
            MessageBox.Show(this, error, "Validação", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The row's rule is the same object held in _rules, so updating it in place keeps its
        // position in the ordered list.
        row.Rule.Field = rule.Field;
        row.Rule.Operator = rule.Operator;
        row.Rule.Value = rule.Value;
        row.Rule.CategoryId = rule.CategoryId;
        RefreshRulesGrid();
    }

    private void RemoveRule_Click(object sender, RoutedEventArgs e)
    {
        if (RulesGrid.SelectedItem is not RuleRow row)
        {
            return;
        }

        _rules.Remove(row.Rule);
        RefreshRulesGrid();
    }

    private void MoveRuleUp_Click(object sender, RoutedEventArgs e)
    {
        if (RulesGrid.SelectedItem is not RuleRow row)
        {
            return;
        }

        // IndexOf returns -1 for a rule that is no longer in the list, which the bound check below
        // also rejects.
        var index = _rules.IndexOf(row.Rule);
        if (index <= 0)
        {
            return;
        }

        (_rules[index - 1], _rules[index]) = (_rules[index], _rules[index - 1]);
        RefreshRulesGrid();
    }

    private void MoveRuleDown_Click(object sender, RoutedEventArgs e)
    {
        if (RulesGrid.SelectedItem is not RuleRow row)
        {
            return;
        }

        var index = _rules.IndexOf(row.Rule);
        // The last rule, at index Count - 1, has nothing below it to swap with.
        if (index < 0 || index >= _rules.Count - 1)
        {
            return;
        }

        (_rules[index + 1], _rules[index]) = (_rules[index], _rules[index + 1]);
        RefreshRulesGrid();
    }

    /// <summary>
    /// Validation stops at the first failure, so the window stays open. The checks are the name,
    /// then the destination root, then the date filter resolved against the current time. Only
    /// after these pass is any profile field written.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            MessageBox.Show(this, "Informe um nome para o perfil.", "Validação", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(DestinationRootBox.Text))
        {
            MessageBox.Show(this, "Informe a pasta raiz de destino.", "Validação", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var dateFilter = new DateFilterSettings
        {
            Mode = ParseComboTag(DateFilterModeCombo, DateFilterMode.All),
            CustomStartDate = CustomStartDatePicker.SelectedDate is { } start
                ? DateOnly.FromDateTime(start)
                : null,
            CustomEndDate = CustomEndDatePicker.SelectedDate is { } end
                ? DateOnly.FromDateTime(end)
                : null
        };

        if (!DateFilterResolver.TryResolve(dateFilter, DateTime.Now, out _, out var dateFilterError))
        {
            MessageBox.Show(this, dateFilterError, "Validação", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Pending cell edits are committed before the grids' backing data is read, so a value
        // still being typed is not lost.
        SourceFoldersGrid.CommitEdit(DataGridEditingUnit.Row, true);
        RulesGrid.CommitEdit(DataGridEditingUnit.Row, true);

        // A throwaway profile is built only to ask whether the structure or the rules refer to
        // location values.
        var structureSource = new DeviceProfile
        {
            DestinationStructure = StructureBox.Text,
            DestinationRules = _rules
        };

        if ((structureSource.UsesLocationTokens || structureSource.UsesLocationRules) && OnlineLocationCheck.IsChecked != true)
        {
            var confirm = MessageBox.Show(
                this,
                "A estrutura ou as regras usam Local/Cidade/Estado, mas \"Usar a localização\" está desligado — " +
                "sem isso esses valores ficam sempre vazios.\n\nLigar agora? (o app passa a consultar o OpenStreetMap, " +
                "enviando só as coordenadas arredondadas dos arquivos.)",
                "Localização desligada",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            // Answering No still saves the profile, with location lookup off.
            if (confirm == MessageBoxResult.Yes)
            {
                OnlineLocationCheck.IsChecked = true;
            }
        }

        _profile.Name = NameBox.Text.Trim();
        _profile.DestinationRoot = DestinationRootBox.Text.Trim();
        _profile.DeleteAfterTransfer = DeleteAfterTransferCheck.IsChecked == true;
        _profile.OpenDestinationWhenDone = OpenDestinationWhenDoneCheck.IsChecked == true;
        // For example, "MP4, .mov, mp4" becomes ".mp4" and ".mov": blank entries are dropped, each
        // entry is lowercased and given a dot, and duplicates are removed after that step.
        _profile.AllowedExtensions = ExtensionsBox.Text
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(NormalizeExtension)
            .Distinct()
            .ToList();
        _profile.SourceType = SourceMtpRadio.IsChecked == true ? SourceType.Mtp : SourceType.FileSystem;
        _profile.MtpDeviceFriendlyName = string.IsNullOrWhiteSpace(MtpFriendlyNameBox.Text) ? null : MtpFriendlyNameBox.Text.Trim();
        _profile.MtpDeviceSerialNumber = _mtpSerialNumber;
        // Rows with a blank path are dropped, and the remaining folders are saved as new objects
        // with trimmed paths.
        _profile.SourceFolders = _sourceFolders
            .Where(f => !string.IsNullOrWhiteSpace(f.Path))
            .Select(f => new SourceFolder { Path = f.Path.Trim(), Enabled = f.Enabled })
            .ToList();
        _profile.DuplicatePolicy = ParseComboTag(DuplicatePolicyCombo, DuplicatePolicy.Rename);
        _profile.DestinationStructure = StructureBox.Text.Trim();
        // Blank text fields that need a value fall back to defaults here, while the file-name tags
        // and unknown-location text are saved as trimmed text even when empty.
        _profile.DateFormat = string.IsNullOrWhiteSpace(DateFormatBox.Text) ? "yyyy-MM-dd" : DateFormatBox.Text.Trim();
        _profile.DateSource = ParseComboTag(DateSourceCombo, DateSource.FileDate);
        _profile.DefaultCategoryId = (DefaultCategoryCombo.SelectedItem as Category)?.Id;
        _profile.DestinationRules = _rules;
        _profile.SeparateByOrientation = SeparateByOrientationCheck.IsChecked == true;
        _profile.PortraitSubfolder = string.IsNullOrWhiteSpace(PortraitSubfolderBox.Text) ? "Retrato" : PortraitSubfolderBox.Text.Trim();
        _profile.LandscapeSubfolder = string.IsNullOrWhiteSpace(LandscapeSubfolderBox.Text) ? "Paisagem" : LandscapeSubfolderBox.Text.Trim();
        _profile.OrientationRuleMode = ParseComboTag(OrientationRuleModeCombo, OrientationRuleMode.Combine);
        _profile.TagFileNameWithOrientation = TagFileNameCheck.IsChecked == true;
        _profile.PortraitFileNameTag = PortraitTagBox.Text.Trim();
        _profile.LandscapeFileNameTag = LandscapeTagBox.Text.Trim();
        _profile.DateFilter = dateFilter;
        _profile.OnlineLocationLookup = OnlineLocationCheck.IsChecked == true;
        _profile.UnknownLocationText = UnknownLocationBox.Text.Trim();

        DialogResult = true;
    }

    /// <summary>
    /// Split has already trimmed each entry; lowercasing happens before the dot check, for example
    /// "MOV" becomes ".mov" and ".Mp4" becomes ".mp4".
    /// </summary>
    private static string NormalizeExtension(string raw)
    {
        var trimmed = raw.Trim().ToLowerInvariant();
        return trimmed.StartsWith('.') ? trimmed : "." + trimmed;
    }

    /// <summary>
    /// Compares each item's Tag with the enum name by exact string equality. When nothing matches
    /// and fallbackIndex is out of range, the current selection is left unchanged.
    /// </summary>
    private static void SelectComboByTag(ComboBox combo, string tagValue, int fallbackIndex)
    {
        foreach (var item in combo.Items.OfType<ComboBoxItem>())
        {
            if ((string?)item.Tag == tagValue)
            {
                combo.SelectedItem = item;
                return;
            }
        }

        if (combo.Items.Count > fallbackIndex)
        {
            combo.SelectedIndex = fallbackIndex;
        }
    }

    /// <summary>
    /// Returns the fallback when nothing is selected, when the selected item is not a ComboBoxItem,
    /// or when its Tag is null or not a name Enum.TryParse accepts.
    /// </summary>
    private static TEnum ParseComboTag<TEnum>(ComboBox combo, TEnum fallback)
        where TEnum : struct
    {
        if (combo.SelectedItem is ComboBoxItem item && Enum.TryParse<TEnum>((string?)item.Tag, out var value))
        {
            return value;
        }

        return fallback;
    }

    /// <summary>
    /// Display wrapper for one rule in the grid; CategoryName is computed once by RefreshRulesGrid
    /// and does not follow later category edits until the grid is rebuilt.
    /// </summary>
    private sealed class RuleRow
    {
        public required DestinationRule Rule { get; init; }
        public required string CategoryName { get; init; }

        /// <summary>
        /// Passes straight through to the rule, so ticking the grid's checkbox enables or disables
        /// the rule in _rules without any button.
        /// </summary>
        public bool Enabled
        {
            get => Rule.Enabled;
            set => Rule.Enabled = value;
        }

        public string Value => Rule.Value;

        /// <summary>
        /// Enum values without a label here are shown by their enum name.
        /// </summary>
        public string FieldDisplay => Rule.Field switch
        {
            RuleField.FileName => "Nome do arquivo",
            RuleField.Extension => "Extensão",
            RuleField.SourceFolder => "Pasta de origem",
            RuleField.Orientation => "Orientação",
            RuleField.Location => "Local",
            RuleField.City => "Cidade",
            RuleField.State => "Estado",
            _ => Rule.Field.ToString()
        };

        public string OperatorDisplay => Rule.Operator switch
        {
            RuleOperator.Contains => "contém",
            RuleOperator.StartsWith => "começa com",
            RuleOperator.EndsWith => "termina com",
            RuleOperator.Equals => "é igual a",
            _ => Rule.Operator.ToString()
        };
    }
}
