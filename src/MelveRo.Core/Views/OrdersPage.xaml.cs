/*
 * Lists the store's orders 25 per page with status and keyword filters, lets staff change an
 * order's status from its card, and opens order details. Loading starts on each Loaded event:
 * InitialLoadAsync fetches the status list, then LoadAsync fetches a page, drops orders whose
 * payment method the current employee may not see, and fills the bound collection. Search, the
 * status filter and the paging buttons only change _keyword, _statusId or _currentPage and call
 * LoadAsync again. While loaded, the page also listens for live store events and replaces or
 * inserts single order cards in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelveRo.Core.Models;
using MelveRo.Core.Services;
using MelveRo.Core.Services.Auth;

namespace MelveRo.Core.Views;

/// <summary>
/// شاشة الطلبات — متجرة + تغيير الحالة + بحث + تصفّح صفحات.
/// الاتصال بالمتجر عبر <see cref="ServiceHost.Api"/>.
/// </summary>
public partial class OrdersPage : Page
{
    private readonly MainWindow _main;
    /// <summary>
    /// The list control is bound to this collection, so every add, insert, remove or index set here
    /// updates the shown cards directly.
    /// </summary>
    private readonly ObservableCollection<OrderListItem> _items = new();

    private long? _statusId;      // null = كل الحالات
    /// <summary>
    /// Page numbers start at 1 and are overwritten from each server response; _totalPages is kept
    /// at 1 or more.
    /// </summary>
    private int _currentPage = 1;
    private int _totalPages = 1;
    private string _keyword = "";
    /// <summary>
    /// Set while LoadAsync runs; a call made meanwhile returns at once and is dropped, not queued.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// True only after the status list loaded without error; until then filter selection changes
    /// start no load.
    /// </summary>
    private bool _statusesLoaded;
    /// <summary>
    /// Detail of the last order opened, read by the receipt and print-from-overlay handlers.
    /// </summary>
    private OrderDetail? _detail;

    // الحالات المتاحة في متجرك (لتغيير الحالة)
    private readonly List<OrderStatus> _statuses = new();

    public OrdersPage(MainWindow main)
    {
        InitializeComponent();
        _main = main;
        List.ItemsSource = _items;

        // Loaded can fire more than once, and each time it reloads the statuses and the current
        // page.
        Loaded += async (_, _) => await InitialLoadAsync();

        Loaded += (_, _) =>
        {
            // Removing before adding keeps exactly one subscription however often Loaded fires;
            // Unloaded removes it so the page gets no events while off screen.
            ServiceHost.StoreEvents.SyncHint -= OnStoreSyncHint;
            ServiceHost.StoreEvents.SyncHint += OnStoreSyncHint;
        };
        Unloaded += (_, _) => ServiceHost.StoreEvents.SyncHint -= OnStoreSyncHint;
    }

    /// <summary>
    /// جاء تلميح لحظي بأن الطلب تغيّر في المتجر → نُحدّث بطاقته
    /// (أو نُدخله في القائمة لو كان جديدًا) بدون إعادة تحميل الصفحة.
    /// </summary>
    private void OnStoreSyncHint(StoreEventDto dto)
    {
        // Only order events with a nonzero numeric entity id are handled.
        if (dto.Kind != "order") return;
        if (!long.TryParse(dto.EntityId, out long orderId) || orderId == 0) return;

        // The work runs on the UI thread because it reads paging state and changes the bound
        // collection; the returned task is discarded.
        _ = Dispatcher.Invoke(async () =>
        {
            int index = IndexOfOrder(orderId);
            bool isNew = dto.Event == "order.created";

            // نُحدّث بطاقة معروضة، أو طلبًا جديدًا يهمّ الصفحة الأولى دون فلتر بحث
            if (index < 0 && !(isNew && _currentPage == 1 && _statusId is null && _keyword.Length == 0))
                return;

            // A null result means the order cannot be shown, and the hint is ignored.
            var fresh = await ServiceHost.Api.TryGetOrderListItemAsync(orderId);
            if (fresh is null) return;
            // نفس قواعد التحميل: طرق الدفع المسموحة للموظف وإتاحة تغيير الحالة
            var paymentAllow = ServiceHost.Employee.Current.OrderPayments;
            // An empty allow list means no payment restriction, the same rule LoadAsync uses.
            if (paymentAllow.Count > 0 && !PaymentAllowed(fresh.PaymentMethod, paymentAllow)) return;
            fresh.CanChangeStatus = ServiceHost.Employee.CanEdit("orders");

            // The index is looked up again after the await because the collection may have been
            // reloaded or changed while the order was fetched.
            index = IndexOfOrder(orderId);
            if (index >= 0)
                _items[index] = fresh;
            else if (isNew)
            {
                _items.Insert(0, fresh);
                // Dropping the last card keeps the first page at 25, the page size LoadAsync
                // requests.
                if (_items.Count > 25) _items.RemoveAt(_items.Count - 1);
            }
        });
    }

    /// <summary>
    /// Linear search by order id; returns -1 when the order is not on the current page.
    /// </summary>
    private int IndexOfOrder(long id)
    {
        for (int i = 0; i < _items.Count; i++)
            if (_items[i].Id == id) return i;
        return -1;
    }

    private async Task InitialLoadAsync()
    {
        if (!ServiceHost.Session.IsConnected)
        {
            ShowEmpty("المتجر غير مربوط.\nاربط المتجر أولًا لعرض الطلبات.", showAction: true);
            return;
        }

        // Statuses load first, so the card combos find a filled list when the orders arrive.
        await LoadStatusesAsync();
        await LoadAsync();
    }

    /// <summary>تحميل حالات الطلبات المتاحة في متجرك.</summary>
    private async Task LoadStatusesAsync()
    {
        try
        {
            var list = await ServiceHost.Api.ListOrderStatusesAsync();
            _statuses.Clear();
            _statuses.AddRange(list);

            var items = new List<StatusOption> { new("كل الحالات", null) };
            items.AddRange(list.Select(s => new StatusOption(s.Name, s.Id)));
            StatusFilter.ItemsSource = items;
            // Setting the index raises StatusFilter_Changed, which ignores it because
            // _statusesLoaded is still false, so no second load starts.
            StatusFilter.SelectedIndex = 0;
            _statusesLoaded = true;
        }
        catch
        {
            // نكتفي بخيار «كل الحالات» عند التعذّر
            StatusFilter.ItemsSource = new List<StatusOption> { new("كل الحالات", null) };
            StatusFilter.SelectedIndex = 0;
        }
    }

    // ---------- تحميل الطلبات ----------

    /// <summary>السماح بالطلب وفق طرق الدفع المسموح بها (تطابق الأسماء الإنجليزية).</summary>
    private static bool PaymentAllowed(string? method, IReadOnlyList<string> allow)
    {
        // The order's method is lowercased, but allow entries are compared as given. For example,
        // "Bank_Transfer" becomes "bank_transfer" and passes an allow entry "bank", and "card"
        // passes "credit_card".
        var m = (method ?? "").ToLowerInvariant();
        foreach (var a in allow)
        {
            if (m == a) return true;
            // «bank» يطابق «bank_transfer» وأي قناة تحويل بنكي.
            if (a == "bank" && (m == "bank_transfer" || m.Contains("bank"))) return true;
            if (a == "credit_card" && m == "card") return true;
        }
        // Also false for an empty allow list, which is why callers only use it when the list is
        // non-empty.
        return false;
    }

    private async Task LoadAsync()
    {
        if (_loading) return;
        _loading = true;
        SetLoading(true);
        HideEmpty();

        try
        {
            // Keyword and status filters are applied by the server, and payment filtering happens
            // afterwards here, so a page can show fewer than 25 orders.
            var page = await ServiceHost.Api.ListOrdersAsync(
                page: _currentPage, perPage: 25, statusId: _statusId, keyword: _keyword);

            var paymentAllow = ServiceHost.Employee.Current.OrderPayments;
            bool canEditOrders = ServiceHost.Employee.CanEdit("orders");
            _items.Clear();
            int filtered = 0;
            foreach (var it in page.Items)
            {
                // صلاحية طرق الدفع: إخفاء الطلبات غير المسموح بعرضها وفق موظفه
                if (paymentAllow.Count > 0 && !PaymentAllowed(it.PaymentMethod, paymentAllow))
                {
                    filtered++;
                    continue;
                }
                // إتاحة تغيير الحالة وفق صلاحية التعديل على الطلبات
                it.CanChangeStatus = canEditOrders;
                _items.Add(it);
            }

            _currentPage = page.CurrentPage;
            // A zero page count from the server is raised to 1, so the label never reads "of 0"
            // and Next stays disabled.
            _totalPages = System.Math.Max(page.TotalPages, 1);
            // When orders were hidden, the label shows the visible count against the server total;
            // with no orders it is blank.
            CountLabel.Text = page.Total > 0
                ? (filtered > 0 ? $"({_items.Count} من {page.Total}، مفلترة حسب طريقة الدفع)" : $"({page.Total} طلب)")
                : "";
            PageLabel.Text = $"صفحة {_currentPage} من {_totalPages}";
            PrevButton.IsEnabled = _currentPage > 1;
            NextButton.IsEnabled = _currentPage < _totalPages;

            // Also reached when every order on the page was hidden by payment filtering.
            if (_items.Count == 0) ShowEmpty("لا توجد طلبات مطابقة.", showAction: false);
        }
        catch (Exception ex)
        {
            ShowEmpty("تعذّر تحميل الطلبات:\n" + ex.Message, showAction: false);
        }
        finally
        {
            // Cleared in finally so that an error never blocks later loads.
            _loading = false;
            SetLoading(false);
        }
    }

    // ---------- البحث والتصفّح ----------

    private async void Search_Click(object sender, RoutedEventArgs e) => await DoSearch();

    private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await DoSearch();
    }

    private async Task DoSearch()
    {
        // A new search term restarts from page 1.
        _keyword = SearchBox.Text.Trim();
        _currentPage = 1;
        await LoadAsync();
    }

    private async void StatusFilter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes before the page is loaded or while the status list is
        // unavailable.
        if (!IsLoaded || !_statusesLoaded) return;
        _statusId = (StatusFilter.SelectedItem as StatusOption)?.Id;
        _currentPage = 1;
        await LoadAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private async void Prev_Click(object sender, RoutedEventArgs e)
    {
        // Paging stays within 1 to _totalPages. The counter changes before LoadAsync, which then
        // replaces it with the page the server reports.
        if (_currentPage <= 1) return;
        _currentPage--;
        await LoadAsync();
    }

    private async void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_currentPage >= _totalPages) return;
        _currentPage++;
        await LoadAsync();
    }

    private void GoSettings_Click(object sender, RoutedEventArgs e) => _main.GoToSettings();

    // ---------- تغيير الحالة ----------

    /// <summary>تعبئة قائمة الحالات في بطاقة الطلب وتحديد حالته الحالية.</summary>
    private void StatusCombo_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ComboBox cb || cb.DataContext is not OrderListItem order) return;

        // Every card uses this same _statuses list instance as its items.
        cb.ItemsSource = _statuses;
        // Matches by id, then by name. The found id is written back so that later comparisons in
        // StatusCombo_Changed use ids.
        var current = _statuses.FirstOrDefault(s => s.Id == order.StatusId)
                      ?? _statuses.FirstOrDefault(s => s.Name == order.StatusName);
        if (current is not null) order.StatusId = current.Id;
        // Setting the selection raises StatusCombo_Changed, which returns because the id already
        // matches, or because nothing matched and the selection is null.
        cb.SelectedItem = current;
    }

    private void StatusCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!ServiceHost.Employee.CanEdit("orders")) return;
        if (sender is not ComboBox cb || cb.DataContext is not OrderListItem order) return;
        if (cb.SelectedItem is not OrderStatus st) return;
        if (st.Id == order.StatusId) return;

        // The task is not awaited; ChangeStatusAsync reports its own errors.
        _ = ChangeStatusAsync(order, st, cb);
    }

    private async Task ChangeStatusAsync(OrderListItem order, OrderStatus st, ComboBox cb)
    {
        if (MessageDialog.Show($"تغيير حالة الطلب #{order.ReferenceId} إلى «{st.Name}»؟", "تغيير الحالة",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            // Declining restores the stored status; the selection change this raises does nothing,
            // because its id equals order.StatusId.
            cb.SelectedItem = _statuses.FirstOrDefault(s => s.Id == order.StatusId);
            return;
        }

        SetLoading(true);
        try
        {
            await ServiceHost.Api.UpdateOrderStatusAsync(order.Id, st.Id, null);
            // Local fields change only after the server call succeeds, so on failure
            // order.StatusId still holds the old id used to restore the combo.
            order.StatusId = st.Id;
            order.StatusName = st.Name;
            order.StatusSlug = st.Slug;
            _main.ShowToast($"تم تحديث حالة #{order.ReferenceId}", ok: true);
        }
        catch (Exception ex)
        {
            cb.SelectedItem = _statuses.FirstOrDefault(s => s.Id == order.StatusId);
            MessageDialog.Show("تعذّر تغيير الحالة:\n" + ex.Message, "خطأ",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SetLoading(false);
        }
    }

    // ---------- فتح الطلب ----------

    private async void Order_Click(object sender, MouseButtonEventArgs e)
    {
        // Skips clicks that an inner element already marked handled.
        if (e.Handled) return;
        if (sender is not FrameworkElement fe || fe.Tag is not long id) return;
        await OpenOrderAsync(id);
    }

    public async Task OpenOrderAsync(long id)
    {
        // Returns without loading when the permission check reports a denial.
        if (ServiceHost.Employee.DenyAndWarn("orders", PermLevel.View)) return;

        SetLoading(true);
        try
        {
            _detail = await ServiceHost.Api.GetOrderDetailAsync(id);
        }
        catch (Exception ex)
        {
            SetLoading(false);
            MessageDialog.Show("تعذّر جلب تفاصيل الطلب:\n" + ex.Message, "خطأ",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        SetLoading(false);
        // _detail is replaced only on success; after a failed fetch it still holds the previous
        // order.
        ShowDetail(_detail);
    }

    // ---------- حالات العرض ----------

    private void SetLoading(bool on) =>
        LoadingOverlay.Visibility = on ? Visibility.Visible : Visibility.Collapsed;

    private void ShowEmpty(string text, bool showAction)
    {
        EmptyText.Text = text;
        EmptyState.Visibility = Visibility.Visible;
        EmptyAction.Visibility = showAction ? Visibility.Visible : Visibility.Collapsed;
    }

    private void HideEmpty() => EmptyState.Visibility = Visibility.Collapsed;

    /// <summary>اسم+ID الحالة كما يحتاجهما نموذج الخيارات.</summary>
    private sealed record StatusOption(string Name, long? Id)
    {
        /// <summary>
        /// A ComboBox shows an item's ToString when no template or display path is set, so this
        /// returns only the name.
        /// </summary>
        public override string ToString() => Name;
    }
}
