using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelveRo.Core.Services.Auth;

namespace MelveRo.Core.Views;

/// <summary>شجرة تصنيفات المتجر؛ الضغط على تصنيف يفتحه للتعديل، و«إضافة» تفتح تصنيفًا جديدًا.</summary>
public partial class CategoriesPage : Page
{
    private readonly MainWindow _main;
    private readonly ObservableCollection<CategoryRow> _rows = new();

    public CategoriesPage(MainWindow main)
    {
        InitializeComponent();
        _main = main;
        List.ItemsSource = _rows;
        AddButton.IsEnabled = ServiceHost.Employee.CanEdit(AppModule.Categories);
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        StatusText.Text = "جارٍ التحميل…";
        try
        {
            var cats = await ServiceHost.Api.ListCategoriesDetailedAsync();
            _rows.Clear();
            foreach (var c in cats)
                _rows.Add(new CategoryRow
                {
                    Id = c.Id, ParentId = c.ParentId ?? 0, Level = c.Level, DisplayName = c.Name,
                    Status = c.Status, Image = c.Image,
                });
            StatusText.Text = _rows.Count == 0 ? "مفيش تصنيفات لسه." : $"{_rows.Count} تصنيف";
        }
        catch (Exception ex) { StatusText.Text = "تعذّر تحميل التصنيفات: " + ex.Message; }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        if (ServiceHost.Employee.DenyAndWarn(AppModule.Categories, PermLevel.Edit)) return;
        NavigationService?.Navigate(new CategoryEditPage(_main, 0));
    }

    private void Row_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is long id) NavigationService?.Navigate(new CategoryEditPage(_main, id));
    }
}
