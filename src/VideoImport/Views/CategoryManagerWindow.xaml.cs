/*
 * A modal editor for the category list that works on copies, so canceling leaves the caller's
 * objects untouched; Result is filled only when OK passes validation.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using VideoImport.Models;

namespace VideoImport.Views;

public partial class CategoryManagerWindow : Window
{
    public ObservableCollection<Category> Items { get; }
    public List<Category> Result { get; private set; } = [];

    public CategoryManagerWindow(List<Category> categories)
    {
        InitializeComponent();
        // Each category is copied field by field, so edits in the grid never reach the caller's
        // list unless it reads Result.
        Items = new ObservableCollection<Category>(categories.Select(c => new Category { Id = c.Id, Name = c.Name, Subfolder = c.Subfolder }));
        DataContext = this;
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // Id is left at its default for new entries.
        Items.Add(new Category { Name = "Nova categoria", Subfolder = "NovaCategoria" });
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (CategoriesGrid.SelectedItem is Category c) Items.Remove(c);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Commits a cell that is still being edited, so its value is included in the validation
        // and in Result.
        CategoriesGrid.CommitEdit();
        if (Items.Any(c => string.IsNullOrWhiteSpace(c.Name) || string.IsNullOrWhiteSpace(c.Subfolder)))
        {
            MessageBox.Show(this, "Toda categoria precisa de Nome e Subpasta preenchidos.", "Validação", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // If the dialog is canceled or never passes validation, Result stays an empty list.
        Result = Items.ToList();
        DialogResult = true;
    }
}
