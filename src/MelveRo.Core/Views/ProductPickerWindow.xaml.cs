/*
 * Shows a searchable list of products, each with a checkbox, and returns the chosen source keys
 * when the user confirms. The constructor wraps each product in a PickRow, listens for its change
 * notice to keep the count and confirm button current, and binds the list through a default view
 * filtered by the search text. Select all and deselect all change only the rows the filter
 * currently shows.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MelveRo.Core.Models;

namespace MelveRo.Core.Views;

/// <summary>نافذة اختيار المنتجات المراد مزامنتها/استيرادها.</summary>
public partial class ProductPickerWindow : Window
{
    private readonly List<PickRow> _rows;
    private readonly ICollectionView _view;
    private string _search = "";
    /// <summary>
    /// Set during bulk changes so UpdateCount runs once at the end instead of once per row.
    /// </summary>
    private bool _suppressCount;

    /// <summary>مفاتيح المنتجات المحددة بعد الإغلاق بالتأكيد.</summary>
    public HashSet<string> SelectedKeys { get; private set; } = new(System.StringComparer.Ordinal);

    public ProductPickerWindow(List<SourceProduct> products, HashSet<string>? preSelected = null)
    {
        InitializeComponent();
        // A null or empty preselection checks every product; otherwise only listed keys are
        // checked, so keys {"A"} with products A and B checks only A.
        bool selectAll = preSelected == null || preSelected.Count == 0;
        _rows = products.Select(p => new PickRow
        {
            Product = p,
            IsSelected = selectAll || preSelected!.Contains(p.SourceKey),
        }).ToList();
        foreach (var r in _rows) r.PropertyChanged += (_, _) => UpdateCount();

        _view = CollectionViewSource.GetDefaultView(_rows);
        _view.Filter = FilterRow;
        ProductsList.ItemsSource = _view;
        UpdateCount();
    }

    private bool FilterRow(object o)
    {
        if (string.IsNullOrWhiteSpace(_search)) return true;
        if (o is not PickRow r) return false;
        // Matches the trimmed search text anywhere in the name or SKU, ignoring case; a blank
        // search shows every row.
        return (r.Name ?? "").Contains(_search, System.StringComparison.OrdinalIgnoreCase)
            || (r.Sku ?? "").Contains(_search, System.StringComparison.OrdinalIgnoreCase);
    }

    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        _search = SearchBox.Text.Trim();
        _view.Refresh();
    }

    private void UpdateCount()
    {
        if (_suppressCount) return;
        int sel = _rows.Count(r => r.IsSelected);
        CountLabel.Text = $"محدد {sel} من {_rows.Count}";
        // Counts hidden rows too, so confirm stays enabled while a selected row is filtered out.
        ConfirmButton.IsEnabled = sel > 0;
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e) => SetFiltered(true);
    private void DeselectAll_Click(object sender, RoutedEventArgs e) => SetFiltered(false);

    private void SetFiltered(bool value)
    {
        _suppressCount = true; // نعدّ مرة واحدة بعد الانتهاء بدل كل منتج
        // Enumerating the view yields only rows that pass the filter, so hidden rows keep their
        // state.
        foreach (PickRow r in _view.Cast<PickRow>()) r.IsSelected = value;
        _suppressCount = false;
        UpdateCount();
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        SelectedKeys = _rows.Where(r => r.IsSelected)
                            .Select(r => r.Product.SourceKey)
                            .Where(k => !string.IsNullOrWhiteSpace(k))
                            .ToHashSet(System.StringComparer.Ordinal);
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>صف عرض بمفتاح اختيار قابل للربط + صورة (المُسحوبة من المصدر).</summary>
    public sealed class PickRow : INotifyPropertyChanged
    {
        private bool _sel = true;
        public SourceProduct Product { get; init; } = null!;
        public string Name => Product.Name;
        public string Sku => Product.Sku;
        /// <summary>
        /// Zero or negative prices show as empty text; otherwise up to two decimals, so 12.50 shows
        /// as "12.5".
        /// </summary>
        public string PriceText => Product.Price > 0 ? $"{Product.Price:0.##}" : "";
        public string? Image => Product.ImageUrls.Count > 0 ? Product.ImageUrls[0] : null;
        public bool HasImage => !string.IsNullOrWhiteSpace(Image);

        public bool IsSelected
        {
            get => _sel;
            // Raises the event only on a real change, so setting the same value causes no recount.
            set { if (_sel != value) { _sel = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); } }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
