using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelveRo.Core.Services;
using MelveRo.Core.Services.Auth;

namespace MelveRo.Core.Views;

/// <summary>شجرة تصنيفات المتجر؛ الضغط على تصنيف يفتحه للتعديل، و«إضافة» تفتح تصنيفًا جديدًا،
/// والحذف (أو الإخفاء على سلة) لصف أو للمحدد أو للكل.</summary>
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
        DeleteSelectedButton.Content = CategoryDeleteWords.Verb + " المحدد";
        DeleteAllButton.Content = CategoryDeleteWords.AllTitle;
        AllTitleText.Text = CategoryDeleteWords.AllTitle;
        AllBodyText.Text = CategoryDeleteWords.AllBody;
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

    private async void DeleteRow_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not long id) return;
        if (ServiceHost.Employee.DenyAndWarn(AppModule.Categories, PermLevel.Full)) return;
        if (MessageDialog.Show(CategoryDeleteWords.ConfirmOne, "تأكيد الـ" + CategoryDeleteWords.Verb,
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        await DeleteAsync(_rows.Where(r => r.Id == id).ToList());
    }

    private async void DeleteSelected_Click(object sender, RoutedEventArgs e)
    {
        var selected = _rows.Where(r => r.IsSelected).ToList();
        if (selected.Count == 0) { _main.ShowToast("اختر تصنيفًا واحدًا على الأقل", ok: false); return; }
        if (ServiceHost.Employee.DenyAndWarn(AppModule.Categories, PermLevel.Full)) return;
        if (MessageDialog.Show(CategoryDeleteWords.ConfirmMany(selected.Count), "تأكيد الـ" + CategoryDeleteWords.Verb,
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        await DeleteAsync(selected);
    }

    private async void DeleteAll_Click(object sender, RoutedEventArgs e)
    {
        if (ServiceHost.Employee.DenyAndWarn(AppModule.Categories, PermLevel.Full)) return;
        if (_rows.Count == 0) return;
        var confirm = new ConfirmTextWindow(CategoryDeleteWords.AllTitle, CategoryDeleteWords.AllBody, CategoryDeleteWords.AllPhrase)
            { Owner = Window.GetWindow(this) };
        if (confirm.ShowDialog() != true) return;
        await DeleteAsync(_rows.ToList());
    }

    /// <summary>يحذف التصنيفات (الأعمق أولاً) واحدًا واحدًا، ثم يعيد تحميل الشجرة ويبلغ بالنتيجة.</summary>
    private async Task DeleteAsync(List<CategoryRow> rows)
    {
        int done = 0, failed = 0;
        IsEnabled = false;
        foreach (var row in rows.OrderByDescending(r => r.Level))
        {
            StatusText.Text = $"{CategoryDeleteWords.Verb} {done + failed + 1} من {rows.Count}…";
            try
            {
                await ServiceHost.Api.DeleteCategoryAsync(row.Id);
                done++;
            }
            catch (Exception ex)
            {
                Logger.Log($"{CategoryDeleteWords.Verb} التصنيف {row.Id}: فشل، {ex.Message}");
                failed++;
            }
        }
        IsEnabled = true;
        await LoadAsync();
        _main.ShowToast($"{CategoryDeleteWords.Done} {done} تصنيف" + (failed > 0 ? $" · فشل {failed}" : ""), ok: failed == 0);
    }
}
