/*
 * WPF page that builds a list of products returned to stock and sends it to the point-of-sale
 * service, plus a separate lookup for marking an order as restored. Products are added from a scan
 * box that accepts both scanner bursts and typed searches. Scanner input is told apart by
 * keystroke timing and a short idle timer. Typed queries open a dropdown of catalog matches. Each
 * add or quantity change calls UpdateSummary, which refreshes the counters and buttons. Clicks
 * outside input controls put keyboard focus back in the scan box so the next scan lands there.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelveRo.Core.Services;
using MelveRo.Core.Services.Pos;

namespace MelveRo.Core.Views;

/// <summary>إرجاع المنتجات للمخزون — عدّاد ماسح الباركود النشط.</summary>
public partial class ReturnsPage : Page
{
    private readonly MainWindow _main;
    private readonly PosService _pos = ServiceHost.Pos;
    private readonly DispatcherTimer _scanIdle;
    private readonly System.Collections.ObjectModel.ObservableCollection<Models.CartItem> _items = [];
    private bool _busy;
    /// <summary>
    /// Starts at MinValue so the first keystroke always shows a huge gap and is never treated as
    /// scanner input.
    /// </summary>
    private DateTime _lastScanChange = DateTime.MinValue;

    public ReturnsPage(MainWindow main)
    {
        _main = main;
        InitializeComponent();
        ReturnList.ItemsSource = _items;

        // After fast keystrokes, 160 ms of silence is taken as the end of a scanner burst and
        // finalizes the scan.
        _scanIdle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(160) };
        _scanIdle.Tick += (_, _) => { _scanIdle.Stop(); FinalizeScan(fromScanner: true); };

        ScanBox.TextChanged += (_, _) =>
        {
            ScanPlaceholder.Visibility = string.IsNullOrEmpty(ScanBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            var now = DateTime.UtcNow;
            var gap = (now - _lastScanChange).TotalMilliseconds;
            _lastScanChange = now;
            _scanIdle.Stop();
            // A scanner types characters less than 70 ms apart and a person usually does not.
            // Every change stops the timer and each fast one restarts it, so for characters at 0,
            // 20 and 40 ms the scan finalizes at about 200 ms. Slow typing never finalizes on its
            // own and waits for Enter.
            if (!string.IsNullOrEmpty(ScanBox.Text) && gap < 70) _scanIdle.Start();
            UpdateSearchDropdown();
        };

        PreviewMouseDown += Page_PreviewMouseDown;

        Loaded += async (_, _) =>
        {
            UpdateSummary();
            Keyboard.Focus(ScanBox);
            try
            {
                // The catalog is loaded only when it is empty, so returning to this page does not
                // reload it.
                if (_pos.Catalog.Count == 0)
                {
                    await _pos.EnsureSetupAsync(CancellationToken.None);
                    await _pos.RefreshCatalogAsync();
                }
            }
            catch (Exception ex) { _main.ShowToast("تعذّر تحميل المنتجات: " + ex.Message, false); }
        };
    }

    /// <summary>
    /// Enter finalizes as manual input, which keeps unmatched text in the box instead of clearing
    /// it.
    /// </summary>
    private void ScanBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        _scanIdle.Stop();
        FinalizeScan(fromScanner: false);
    }

    /// <summary>
    /// Case-insensitive substring match on name, SKU or barcode, with null fields read as empty. It
    /// returns at most the first 25 hits in catalog order.
    /// </summary>
    private List<Models.CachedProduct> MatchProducts(string q)
        => _pos.Catalog.Where(p => (p.Name ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)
                                || (p.Sku ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)
                                || (p.Barcode ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)).Take(25).ToList();

    private void UpdateSearchDropdown()
    {
        var q = ScanBox.Text.Trim();
        // Queries shorter than two characters close the dropdown instead of matching almost
        // everything.
        if (q.Length < 2) { SearchPopup.IsOpen = false; return; }
        var results = MatchProducts(q);
        SearchResults.ItemsSource = results;
        SearchResults.Visibility = results.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        SearchNoResults.Visibility = results.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        SearchPopup.IsOpen = true;
    }

    private void ClearSearch()
    {
        ScanBox.Clear();
        SearchPopup.IsOpen = false;
    }

    /// <summary>
    /// Tries an exact service lookup first, then accepts a substring match only when it is unique.
    /// On failure, scanner input is cleared so the next scan starts clean. Typed input is kept so
    /// the dropdown stays usable. Several typed matches produce no toast.
    /// </summary>
    private void FinalizeScan(bool fromScanner)
    {
        var code = ScanBox.Text.Trim();
        if (code.Length == 0) return;
        var product = _pos.Lookup(code);
        if (product is not null)
        {
            AddItem(product);
            ClearSearch();
            return;
        }
        var matches = MatchProducts(code);
        if (matches.Count == 1) { AddItem(matches[0]); ClearSearch(); return; }
        if (fromScanner) { _main.ShowToast($"لا يوجد منتج بالكود: {code}", false); ClearSearch(); }
        else if (matches.Count == 0) _main.ShowToast($"لا يوجد منتج مطابق: {code}", false);
    }

    private void AddItem(Models.CachedProduct p)
    {
        // Rows merge only when both the product id and the set of option value ids match, so two
        // variants of one product stay separate lines.
        var existing = _items.FirstOrDefault(c => c.ProductId == p.Id && SameValueIds(c.Options, p.Options));
        if (existing is not null) existing.Quantity++;
        else
        {
            // Options are copied into a new list. The SKU falls back to the barcode when blank.
            var item = new Models.CartItem
            {
                ProductId = p.Id,
                Name = p.Name,
                Sku = string.IsNullOrWhiteSpace(p.Sku) ? p.Barcode : p.Sku,
                UnitPrice = p.Price,
                Currency = p.Currency,
                Available = p.Quantity,
                Unlimited = p.Unlimited,
                Options = [.. p.Options],
                VariantId = p.VariantId
            };
            // Quantity edits made through the row's controls raise PropertyChanged, and this keeps
            // the totals current.
            item.PropertyChanged += (_, _) => UpdateSummary();
            _items.Add(item);
        }
        UpdateSummary();
        Keyboard.Focus(ScanBox);
    }

    /// <summary>
    /// Order-insensitive comparison: equal counts and every value id in b present in a.
    /// </summary>
    private static bool SameValueIds(List<Models.VariantSelection> a, List<Models.VariantSelection> b)
    {
        if (a.Count != b.Count) return false;
        var setA = a.Select(o => o.ValueId).ToHashSet();
        return b.All(o => setA.Contains(o.ValueId));
    }

    // ── تحرير الكميات / الحذف
    private void QtyPlus_Click(object sender, RoutedEventArgs e)
    { if (((FrameworkElement)sender).DataContext is Models.CartItem ci) ci.Quantity++; }
    private void QtyMinus_Click(object sender, RoutedEventArgs e)
    { if (((FrameworkElement)sender).DataContext is Models.CartItem ci) ci.Quantity--; }
    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is Models.CartItem ci) { _items.Remove(ci); UpdateSummary(); }
    }
    /// <summary>
    /// Blocks any typed text containing a non-digit character, so the quantity box receives digits
    /// only.
    /// </summary>
    private void QtyBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        => e.Handled = !e.Text.All(char.IsDigit);
    private void QtyBox_GotFocus(object sender, KeyboardFocusChangedEventArgs e)
    { if (sender is TextBox tb) tb.SelectAll(); }
    private void SearchResults_Pick(object sender, SelectionChangedEventArgs e)
    {
        if (SearchResults.SelectedItem is Models.CachedProduct p)
        {
            AddItem(p);
            // Dropping the source clears the selection, so the same product can be picked again
            // later and still raise SelectionChanged.
            SearchResults.ItemsSource = null;
            ClearSearch();
        }
    }
    private void UpdateSummary()
    {
        // Shows total pieces, not the number of lines: 3 of one item plus 2 of another shows 5.
        CountText.Text = _items.Sum(c => c.Quantity).ToString();
        EmptyState.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Confirm stays disabled while a restock is running, even if items exist.
        ConfirmButton.IsEnabled = _items.Count > 0 && !_busy;
        ClearButton.Visibility = _items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ── تنفيذ الإرجاع
    private async void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // The permission check comes first, so a user without rights gets a message rather than a
        // silent return.
        if (!ServiceHost.Employee.CanEdit("returns")) { _main.ShowToast("لا صلاحية لتنفيذ الاسترجاع", false); return; }
        if (_busy || _items.Count == 0) return;
        if (MessageDialog.Show($"استرجاع {_items.Sum(c => c.Quantity)} قطعة وإضافتها للمخزون؟",
            "تأكيد الاسترجاع", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        _busy = true;
        ConfirmButton.IsEnabled = false;
        ShowOverlay("جارٍ إضافة المرتجعات للمخزون…");
        try
        {
            // A snapshot copy is sent, so clearing _items afterwards does not touch the list being
            // processed.
            var result = await _pos.RestockAsync([.. _items]);
            if (result.Failed == 0) _main.ShowToast($"تم استرجاع {result.Ok} صنف للمخزون", true);
            else _main.ShowToast($"تم {result.Ok} · فشل {result.Failed}", false);
            // The list is cleared even when some lines failed, and the toast reports both counts.
            _items.Clear();
            UpdateSummary();
        }
        catch (Exception ex)
        {
            Logger.LogException("Restock", ex);
            // After an exception the outcome is unknown, so the list is cleared anyway. The dialog
            // asks the user to check stock on the platform before retrying, since some lines may
            // already be applied.
            _items.Clear();
            UpdateSummary();
            MessageDialog.Show(
                $"حالة الاسترجاع غير مؤكّدة: {ex.Message}\n\n" +
                $"راجع كميات المخزون في {AppText.Platform} قبل إعادة التنفيذ، بعض الأصناف يمكن تكون اتزوّدت فعلًا.",
                "راجع المخزون", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // UpdateSummary runs after _busy is reset, which re-enables Confirm when items remain.
            _busy = false;
            HideOverlay();
            UpdateSummary();
            Keyboard.Focus(ScanBox);
        }
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (_items.Count == 0) return;
        if (MessageDialog.Show("إلغاء قائمة الاسترجاع الحالية؟", "تأكيد", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        _items.Clear();
        UpdateSummary();
        Keyboard.Focus(ScanBox);
    }

    // ── بحث طلب (لتعليمه مُسترجَعاً)
    private long _foundOrderId;
    private void OrderNumber_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) _ = SearchOrderAsync();
    }
    private async void OrderSearch_Click(object sender, RoutedEventArgs e) => await SearchOrderAsync();

    private async Task SearchOrderAsync()
    {
        var q = OrderNumberBox.Text.Trim();
        // Queries shorter than two characters are rejected with a prompt rather than sent to the
        // service.
        if (q.Length < 2) { _main.ShowToast("اكتب رقم الطلب", false); return; }
        OrderSearchButton.IsEnabled = false;
        OrderInfo.Visibility = Visibility.Collapsed;
        OrderSearchStatus.Text = "⏳ جارٍ البحث عن الطلب…";
        OrderSearchStatus.Foreground = (Brush)FindResource("MutedBrush");
        OrderSearchStatus.Visibility = Visibility.Visible;
        try
        {
            var found = await _pos.FindOrderAsync(q);
            if (found is null)
            {
                OrderSearchStatus.Text = "لم يُعثَر على طلب بهذا الرقم";
                OrderSearchStatus.Foreground = (Brush)FindResource("DangerBrush");
                return;
            }
            _foundOrderId = found.Id;
            var d = found.Detail;
            // The total is shown with at most two decimals.
            OrderInfoText.Text = $"طلب #{d.ReferenceId} · {d.StatusName}\nالعميل: {d.CustomerName} {d.Mobile}\nالإجمالي: {d.Total:0.##} {d.Currency}";
            OrderItems.ItemsSource = d.Items;
            OrderInfo.Visibility = Visibility.Visible;
            OrderSearchStatus.Visibility = Visibility.Collapsed;
        }
        finally { OrderSearchButton.IsEnabled = true; }
    }

    private async void MarkRestored_Click(object sender, RoutedEventArgs e)
    {
        // Marks the order from the most recent successful search.
        if (_foundOrderId == 0) return;
        ShowOverlay("جارٍ تعليم الطلب…");
        try
        {
            var ok = await _pos.MarkOrderRestoredAsync(_foundOrderId);
            _main.ShowToast(ok ? "تم تعليم الطلب كمُسترجَع" : "تعذّر تعليم الطلب", ok);
        }
        catch (Exception ex)
        {
            Logger.LogException("MarkOrderRestored", ex);
            _main.ShowToast("تعذّر تعليم الطلب: " + ex.Message, false);
        }
        finally { HideOverlay(); }
    }
    /// <summary>
    /// Clicks that are not inside an input control return focus to the scan box. The call is
    /// deferred at Input priority so it runs after the click's own focus handling.
    /// </summary>
    private void Page_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject src && IsInsideInput(src)) return;
        Dispatcher.BeginInvoke(new Action(() => Keyboard.Focus(ScanBox)), System.Windows.Threading.DispatcherPriority.Input);
    }
    /// <summary>
    /// Walks up through visual parents for visuals and logical parents for content elements, and
    /// stops at a null parent.
    /// </summary>
    private static bool IsInsideInput(DependencyObject d)
    {
        while (d is not null)
        {
            if (d is TextBoxBase or ComboBox or ListBox or ButtonBase) return true;
            if (d is Visual or System.Windows.Media.Media3D.Visual3D) d = VisualTreeHelper.GetParent(d)!;
            else d = (d as FrameworkElement)?.Parent ?? (d as FrameworkContentElement)?.Parent!;
        }
        return false;
    }

    /// <summary>
    /// The overlay shows the given progress text while restock or order-marking calls run.
    /// </summary>
    private void ShowOverlay(string text) { LoadingText.Text = text; LoadingOverlay.Visibility = Visibility.Visible; }
    private void HideOverlay() => LoadingOverlay.Visibility = Visibility.Collapsed;
}
