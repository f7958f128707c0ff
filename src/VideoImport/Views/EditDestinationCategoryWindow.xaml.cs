/*
 * A dialog that changes the category and/or orientation of the highlighted files. Each combo
 * starts with a "keep" option whose value is null, and OK is accepted only when at least one combo
 * holds a real choice. A null in SelectedCategory or SelectedOrientation means "leave as is".
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VideoImport.Models;

namespace VideoImport.Views;

public partial class EditDestinationCategoryWindow : Window
{
    private const string KeepLabel = "(manter como está)";

    public Category? SelectedCategory { get; private set; }
    public VideoOrientation? SelectedOrientation { get; private set; }

    public EditDestinationCategoryWindow(int fileCount, List<Category> categories, bool showOrientation, bool preferOrientation)
    {
        InitializeComponent();

        // fileCount is used only in this header text.
        HeaderText.Text = $"Alterar o destino de {fileCount} arquivo(s) destacado(s). " +
                          "Isso só afeta estes arquivos — as regras do perfil não são alteradas.";

        // The keep option comes first with a null value, followed by one option per category
        // labeled with its name.
        CategoryCombo.ItemsSource = new[] { new Option<Category?>(KeepLabel, null) }
            .Concat(categories.Select(c => new Option<Category?>(c.Name, c)))
            .ToList();
        CategoryCombo.SelectedIndex = 0;

        OrientationCombo.ItemsSource = new[]
        {
            new Option<VideoOrientation?>(KeepLabel, null),
            new Option<VideoOrientation?>("▯ Retrato", VideoOrientation.Portrait),
            new Option<VideoOrientation?>("▭ Paisagem", VideoOrientation.Landscape),
        };
        OrientationCombo.SelectedIndex = 0;

        // When the section is hidden, its combo stays on the keep option, so SelectedOrientation
        // comes back null.
        OrientationSection.Visibility = showOrientation ? Visibility.Visible : Visibility.Collapsed;
        if (showOrientation && preferOrientation)
        {
            // Deferred to Loaded because focusing the combo and opening its dropdown need a loaded
            // window.
            Loaded += (_, _) =>
            {
                // Foco direto no combo de orientação e opções já abertas.
                OrientationCombo.Focus();
                OrientationCombo.IsDropDownOpen = true;
            };
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The keep option yields null here, the same as having no selection.
        SelectedCategory = (CategoryCombo.SelectedItem as Option<Category?>)?.Value;
        SelectedOrientation = (OrientationCombo.SelectedItem as Option<VideoOrientation?>)?.Value;

        // Example: with the category on keep and orientation set to Retrato, SelectedCategory is
        // null and SelectedOrientation is Portrait, so the dialog is accepted; with both on keep,
        // it shows the message and stays open.
        if (SelectedCategory is null && SelectedOrientation is null)
        {
            MessageBox.Show(this, "Escolha uma categoria e/ou uma orientação (ou clique em Cancelar).", "Nada para alterar",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        DialogResult = true;
    }

    /// <summary>
    /// Pairs a display label with the value returned on OK; the keep entries carry null.
    /// </summary>
    private record Option<T>(string Label, T Value);
}
