/*
 * Runs a cashier screen where scanned or typed codes become cart lines, a coupon and a customer
 * are chosen, and checkout goes through the shared POS service, which either completes the sale or
 * queues it for a later upload. The time between keystrokes in the scan box tells a fast scanner
 * from a person typing, and a short idle timer then finalizes the scan. Every cart change ends in
 * UpdateSummary, which recomputes the count, the subtotal, an estimated coupon discount and the
 * total. On load the page checks setup, loads or refreshes the catalog, coupons and customers, and
 * tries to upload queued sales, keeping the cached data when the network fails. After a sale the
 * cart, coupon and customer reset, and a receipt snapshot is kept for automatic or manual
 * printing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using MelveRo.Core.Models;
using MelveRo.Core.Services.Auth;
using MelveRo.Core.Services.Pos;

namespace MelveRo.Core.Views
{
    /// <summary>شاشة الكاشير (POS).
    /// مسح الباركود تلقائيًا، الدفع النقدي، بيع بدون نت مع إعادة رفع تلقائية.</summary>
    public partial class PosPage : Page
    {
        /// <summary>
        /// Owning window, used for toasts and for opening the cashier settings.
        /// </summary>
        private readonly MainWindow _main;
        /// <summary>
        /// Taken from ServiceHost when the page is constructed. The catalog, settings, pending
        /// queue, branches, customers and daily totals are all read through this one service.
        /// </summary>
        private readonly PosService _pos = ServiceHost.Pos;
        /// <summary>
        /// Bound to CartList. Add, remove and clear refresh the list directly, while quantity
        /// changes on a line reach the totals through the PropertyChanged handler attached in
        /// AddToCart.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<CartItem> _cart = new();

        /// <summary>
        /// True during a checkout or a foreground catalog refresh. Checkout_Click returns early
        /// while it is set, and UpdateSummary keeps the checkout button disabled.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Null means no coupon. It is set from the coupon combo and read by the discount estimate,
        /// the checkout call and the receipt.
        /// </summary>
        private CouponInfo? _selectedCoupon;

        // عميل الطلب الحالي — يُعيَّن من الكاشير، أو من الإعدادات كافتراضي (غير معفى من الضريبة)
        private long _orderCustomerId;
        /// <summary>
        /// Shown on the customer label and copied to the receipt. When it is blank, the label shows
        /// "#" followed by the id.
        /// </summary>
        private string _orderCustomerName = "";

        /// <summary>
        /// Fires 160 ms after the last fast keystroke. Each fast change restarts it, so a scan is
        /// finalized only once the burst of characters stops.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _scanIdle;
        /// <summary>
        /// Starting at MinValue makes the first keystroke's gap huge, so the first character never
        /// counts as scanner input. Only the second fast character starts the timer.
        /// </summary>
        private DateTime _lastScanChange = DateTime.MinValue;

        private CartItem? _lastAdded;          // آخر صنف مُضاف — الأسهم تعدّله
        private ReceiptData? _lastReceipt;      // آخر إيصال للطباعة اليدوية
        private bool _suppressBranchPick;       // لتجاهل أحداث التهيئة في قائمة الفروع
        private string _storeTaxNumber = "";    // الرقم الضريبي للمتجر (يُجلب من سلة)
        private bool _catalogRefreshing;        // لإظهار حالة التحديث في الشريط السفلي

        public PosPage(MainWindow main)
        {
            _main = main;
            InitializeComponent();
            // Bound after InitializeComponent, because CartList exists only after that call.
            CartList.ItemsSource = _cart;

            // الماسح بيكتب كأنه كيبورد سريع (أقل من 70مللي بين الحروف)؛ الكتابة الأبطأ للموظف
            _scanIdle = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(160) };
            // Stopped before finalizing so that each burst of input produces exactly one
            // FinalizeScan.
            _scanIdle.Tick += (_, _) => { _scanIdle.Stop(); FinalizeScan(fromScanner: true); };

            // Example: a scanner types characters 10 ms apart. Every change sees dt < 70 and
            // restarts the timer, and 160 ms after the last character the tick finalizes the text
            // as scanner input. A person typing 200 ms apart stops the timer on every change, so
            // only Enter finalizes. ClearSearch also lands here, but with empty text the timer
            // stays stopped.
            ScanBox.TextChanged += (_, _) =>
            {
                ScanPlaceholder.Visibility = string.IsNullOrEmpty(ScanBox.Text) ? Visibility.Visible : Visibility.Collapsed;
                var now = DateTime.UtcNow;
                // The gap is measured before _lastScanChange is overwritten with the current time.
                var dt = (now - _lastScanChange).TotalMilliseconds;
                _lastScanChange = now;
                _scanIdle.Stop();
                if (!string.IsNullOrEmpty(ScanBox.Text) && dt < 70)
                    _scanIdle.Start();
                UpdateSearchDropdown();
            };

            // The customer list is re-filtered on every keystroke, with no button press needed.
            CustomerPhoneBox.TextChanged += (_, _) => FilterCustomerList();

            // Clicks elsewhere on the page send focus back to the scan box, so the next scan is
            // not lost.
            PreviewMouseDown += Page_PreviewMouseDown;

            // Data work waits for Loaded so the named controls and the main window are ready.
            Loaded += OnLoaded;
        }

        // ---------------- تهيئة ----------------
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Shows the walk-in customer from the current settings right away. It runs again after
            // EnsureSetupAsync in case setup changed the settings.
            ResetCustomerToDefault();
            UpdateSummary();
            UpdateCatalogInfo();
            UpdatePending();
            UpdateToday();   // إلغاء أي نص قديم وإعادة بناء بأدوات منسّقة
            Keyboard.Focus(ScanBox);

            // جلب الرقم الضريبي للمتجر (مرة واحدة فقط)
            if (_storeTaxNumber.Length == 0)
            {
                // Not awaited, so loading continues. A receipt printed before this finishes has no
                // tax number, and a later load tries again only while the number is still empty.
                _ = LoadStoreTaxNumberAsync();
            }

            // An exception from any awaited step skips the remaining steps and is swallowed. For
            // example, if EnsureSetupAsync throws, the branch picker, coupons and customers are
            // not loaded on this visit.
            try
            {
                // حماية: إعداد بدون PosSource حقيقي (مستودع قديم) يتجدّد تلقائيًا.
                await _pos.EnsureSetupAsync();
                ResetCustomerToDefault();     // إعادة تطبيق الافتراضي بعد التحقق من الإعدادات
                SetupBranchPicker();
                // An empty catalog gets an awaited refresh behind the overlay. A catalog older
                // than 30 minutes is refreshed in the background, and a fresh one is left alone.
                if (_pos.Catalog.Count == 0)
                {
                    await RunRefreshAsync(announce: false);
                }
                else if (!_pos.CatalogIsFresh(TimeSpan.FromMinutes(30)))
                {
                    _ = RefreshCatalogSilentAsync();  // بائت: حدّثه بالخلفية دون إزعاج
                }
                // LoadCouponsAsync catches its own errors, so a coupon failure does not stop the
                // customers from loading.
                await LoadCouponsAsync();
                await _pos.LoadCustomersAsync();      // قائمة الهواتف/الأسماء للفلترة الفورية
                // Not awaited. It returns at once when nothing is pending.
                _ = TryFlushSilentAsync();            // لو فيه بيعات محفوظة بنت سابق
            }
            catch { /* الشاشة لا تتعطّل بسبب الشبكة — تشغل من الكاش */ }
        }

        // قائمة فروع الكاشير: تظهر فقط إذا المتجر فيه أكثر من فرع
        private void SetupBranchPicker()
        {
            // With fewer than two branches there is nothing to choose, so the bar is hidden.
            var branches = _pos.AvailableBranches;
            if (branches.Count < 2)
            {
                BranchPickBar.Visibility = Visibility.Collapsed;
                return;
            }
            var items = branches.Select(b => new BranchPickVM(b.Id, b.Name)).ToList();
            // Assigning ItemsSource and SelectedItem raises SelectionChanged. The flag keeps
            // BranchPick_Changed from switching branches and showing a toast during this setup.
            _suppressBranchPick = true;
            BranchPick.ItemsSource = items;
            // Selects the branch saved in settings, or the first item when the saved id is not in
            // the list.
            BranchPick.SelectedItem = items.FirstOrDefault(x => (EntityId)x.Id == _pos.Settings.BranchId) ?? items[0];
            _suppressBranchPick = false;
            BranchPickBar.Visibility = Visibility.Visible;
        }

        private void BranchPick_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Ignores the selection events raised while SetupBranchPicker fills the list.
            if (_suppressBranchPick) return;
            if (BranchPick.SelectedItem is not BranchPickVM b) return;
            _pos.SetActiveBranch(b.Id, b.Name);
            _main.ShowToast($"الفرع: {b.Name}");
        }

        /// <summary>
        /// Item shown in the branch combo, carrying the id passed to SetActiveBranch.
        /// </summary>
        private sealed record BranchPickVM(long Id, string Name);

        // ---------------- الماسح / البحث ----------------

        private void ScanBox_KeyDown(object sender, KeyEventArgs e)
        {
            // خطوة سلة: الأسهم تعدّل آخر صنف مُضاف طالما مافيش كتابة جديدة
            if (ScanBox.Text.Length == 0 && _lastAdded is not null && _cart.Contains(_lastAdded))
            {
                // Quantity keys work only while the scan box is empty and the last added line is
                // still in the cart. Any other key falls through to the Enter check.
                if (e.Key is Key.Up or Key.OemPlus or Key.Add)
                {
                    _lastAdded.Quantity += 1;
                    e.Handled = true;
                    return;
                }
                if (e.Key is Key.Down or Key.OemMinus or Key.Subtract)
                {
                    _lastAdded.Quantity -= 1;   // الأقل من 1 بيتمسح تلقائيًا
                    e.Handled = true;
                    return;
                }
            }

            // Enter finalizes typed text as manual input. The timer is stopped first so a pending
            // tick cannot finalize the same text again.
            if (e.Key != Key.Return) return;
            _scanIdle.Stop();
            FinalizeScan(fromScanner: false);
        }

        /// <summary>
        /// Case-insensitive substring match on name, SKU and barcode, treating null fields as
        /// empty. Results keep catalog order and are capped at 25.
        /// </summary>
        private List<CachedProduct> MatchProducts(string q)
            => _pos.Catalog.Where(p =>
                (p.Name ?? "").Contains(q, StringComparison.OrdinalIgnoreCase) ||
                (p.Sku ?? "").Contains(q, StringComparison.OrdinalIgnoreCase) ||
                (p.Barcode ?? "").Contains(q, StringComparison.OrdinalIgnoreCase))
              .Take(25).ToList();

        private void UpdateSearchDropdown()
        {
            string q = ScanBox.Text.Trim();
            // One character is too short to search, so the dropdown closes.
            if (q.Length < 2) { SearchPopup.IsOpen = false; return; }

            var matches = MatchProducts(q);
            SearchResults.ItemsSource = matches;
            SearchResults.Visibility = matches.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The popup opens even with zero matches so that the "no results" message is shown.
            SearchNoResults.Visibility = matches.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
            SearchPopup.IsOpen = true;
        }

        private void ClearSearch()
        {
            // Clearing raises TextChanged, which leaves the timer stopped and closes the dropdown
            // because the text is shorter than two characters.
            ScanBox.Clear();
            SearchPopup.IsOpen = false;
        }

        private void FinalizeScan(bool fromScanner)
        {
            string q = ScanBox.Text.Trim();
            if (q.Length == 0) return;

            // An exact code lookup is tried first. Substring matching is only the fallback.
            var byCode = _pos.Lookup(q);
            if (byCode is not null)
            {
                AddToCart(byCode);
                ClearSearch();
                return;
            }

            // كتالوج قديم أو مزامن بدون باركود: ندوّر على تطابق داخل الكتالوج
            var matches = MatchProducts(q);
            // Only a single match is added. Example: if "cola" matches two products, nothing is
            // added. Typed input keeps its text and popup open for picking, while scanner input
            // shows a toast and is cleared.
            if (matches.Count == 1)
            {
                AddToCart(matches[0]);
                ClearSearch();
                return;
            }

            // Scanner input is always cleared so the next scan starts fresh. Typed input with
            // several matches is left as it is, and no toast is shown.
            if (fromScanner)
            {
                _main.ShowToast($"لا يوجد منتج بالكود: {q}", ok: false);
                ClearSearch();
            }
            else if (matches.Count == 0)
                _main.ShowToast($"لا يوجد منتج مطابق: {q}", ok: false);
        }

        /// <summary>
        /// Clicks on text boxes, combos, lists or buttons keep their focus. Any other click returns
        /// focus to the scan box.
        /// </summary>
        private void Page_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // لا تسرق التركيز عند الضغط على حقل/زر آخر
            if (e.OriginalSource is DependencyObject d && IsInsideInput(d)) return;
            // Deferred at Input priority so it runs after the click has been handled, instead of
            // being undone by it.
            Dispatcher.BeginInvoke(new Action(() => Keyboard.Focus(ScanBox)),
                System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Walks up the tree toward the root: the visual parent for visuals, otherwise the logical
        /// parent, as for a Run inside a TextBlock. It returns false when it reaches the top
        /// without finding an input.
        /// </summary>
        private static bool IsInsideInput(DependencyObject d)
        {
            while (d is not null)
            {
                if (d is TextBoxBase or ComboBox or ListBox or System.Windows.Controls.Primitives.ButtonBase) return true;
                d = d is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(d)
                    : (d as FrameworkElement)?.Parent ?? (d as FrameworkContentElement)?.Parent;
            }
            return false;
        }

        // ---------------- السلة ----------------

        private void AddToCart(CachedProduct p)
        {
            // يطابق المنتج + اختياراته (ألوان/مقاسات مختلفة = أسطر منفصلة)
            var existing = _cart.FirstOrDefault(c => c.ProductId == p.Id && SameValueIds(c.Options, p.Options));
            // Scanning the same product with the same options again adds to the existing line
            // instead of creating a new one.
            if (existing is not null) existing.Quantity += 1;
            else
            {
                // A blank SKU falls back to the barcode. Options are copied into a new list for
                // the line.
                var item = new CartItem
                {
                    ProductId = p.Id, Name = p.Name, Sku = string.IsNullOrWhiteSpace(p.Sku) ? p.Barcode : p.Sku,
                    UnitPrice = p.Price, Currency = p.Currency, ImageUrl = p.ImageUrl,
                    Available = p.Quantity, Unlimited = p.Unlimited,
                    Options = p.Options.ToList(), VariantId = p.VariantId
                };
                // Quantity edits from the arrows, the row buttons or the quantity box refresh the
                // totals through this handler.
                item.PropertyChanged += (_, _) => UpdateSummary();
                _cart.Add(item);
                existing = item;
            }

            // The line just added or increased becomes the target of the arrow keys and is
            // highlighted.
            SetLastAdded(existing);
            UpdateSummary();
            Keyboard.Focus(ScanBox);   // الماسح جاهز للمسح التالي فورًا
        }

        private void SetLastAdded(CartItem item)
        {
            // Keeps at most one line flagged as last added.
            foreach (var c in _cart)
                if (c.IsLastAdded && !ReferenceEquals(c, item)) c.IsLastAdded = false;
            item.IsLastAdded = true;
            _lastAdded = item;
        }

        /// <summary>
        /// Compares option value ids without regard to order. For example, {red, L} equals {L,
        /// red}. The counts must match, and then every id in b must appear in a.
        /// </summary>
        private static bool SameValueIds(List<VariantSelection> a, List<VariantSelection> b)
        {
            if (a.Count != b.Count) return false;
            var setA = a.Select(o => o.ValueId).ToHashSet();
            return b.All(o => setA.Contains(o.ValueId));
        }

        private void QtyPlus_Click(object sender, RoutedEventArgs e)
        {
            // The row's DataContext identifies which cart line the button belongs to.
            if ((sender as FrameworkElement)?.DataContext is CartItem item) item.Quantity += 1;
        }

        private void QtyMinus_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is CartItem item) item.Quantity -= 1;
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not CartItem item) return;
            _cart.Remove(item);
            // If the removed line was the arrow target, the target moves to the last line still in
            // the cart, or to null when the cart is now empty.
            if (ReferenceEquals(item, _lastAdded)) _lastAdded = _cart.LastOrDefault();
            if (_lastAdded is not null) SetLastAdded(_lastAdded);
            UpdateSummary();
        }

        private void SearchResults_Pick(object sender, SelectionChangedEventArgs e)
        {
            if (SearchResults.SelectedItem is not CachedProduct p) return;
            AddToCart(p);
            // Dropping the results also clears the selection, so picking the same product again
            // raises SelectionChanged again.
            SearchResults.ItemsSource = null;
            ClearSearch();
        }

        // ---------------- هوية العميل ----------------

        /// <summary>يضبط العميل الافتراضي للطلب من الإعدادات (أول تحميل + بعد كل شراء).</summary>
        private void ResetCustomerToDefault()
        {
            // The walk-in customer comes from settings. An id of 0 means it has not been set.
            _orderCustomerId = _pos.Settings.WalkinCustomerId;
            _orderCustomerName = _pos.Settings.WalkinCustomerName;
            CustomerResults.Visibility = Visibility.Collapsed;
            CustomerResults.ItemsSource = null;
            CustomerPhoneBox.Clear();
            UpdateCustomerLabel(isDefault: true);
        }

        /// <summary>يحدّث سطر العميل مع البادج (افتراضي / الإعدادات لسه مفهاش)، ويظهر «تغيير» لما العميل عادي.</summary>
        private void UpdateCustomerLabel(bool isDefault)
        {
            // With no customer id, the label asks the user to set one in settings and the reset
            // button is hidden.
            if (_orderCustomerId == 0)
            {
                CustomerName.Text = "لم يُحدَّد، اضبطه من الإعدادات";
                ResetCustomerButton.Visibility = Visibility.Collapsed;
                return;
            }
            string name = string.IsNullOrWhiteSpace(_orderCustomerName) ? $"#{_orderCustomerId}" : _orderCustomerName;
            // A default customer is marked and needs no reset button. A chosen customer shows the
            // button so the cashier can go back to the default.
            CustomerName.Text = isDefault ? $"{name} (افتراضي)" : name;
            ResetCustomerButton.Visibility = isDefault ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>يفلتر قائمة العملاء فورًا أثناء الكتابة، لمطابقة الاسم/الهاتف.</summary>
        private void FilterCustomerList()
        {
            string q = CustomerPhoneBox.Text.Trim();
            // An empty query hides the results and restores the muted hint.
            if (q.Length == 0)
            {
                CustomerResults.ItemsSource = null;
                CustomerResults.Visibility = Visibility.Collapsed;
                CustomerPhoneHint.Text = "اكتب اسم أو رقم هاتف العميل للبحث عن حسابه";
                CustomerPhoneHint.Foreground = (Brush)FindResource("MutedBrush");
                CustomerPhoneHint.Visibility = Visibility.Visible;
                return;
            }
            // At most 12 matches are shown.
            var matches = _pos.FilterCustomers(q, max: 12);
            CustomerResults.ItemsSource = matches;
            CustomerResults.Visibility = matches.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (matches.Count == 0)
            {
                CustomerPhoneHint.Text = "لا يوجد عميل مطابق";
                CustomerPhoneHint.Foreground = (Brush)FindResource("DangerBrush");
                CustomerPhoneHint.Visibility = Visibility.Visible;
            }
            else CustomerPhoneHint.Visibility = Visibility.Collapsed;
        }

        /// <summary>Enter في خانة الهاتف: يختار أول نتيجة ويرجع للماسح.</summary>
        private void CustomerPhone_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            // Selecting index 0 raises SelectionChanged, which runs CustomerResults_Pick.
            if (CustomerResults.Items.Count > 0)
                CustomerResults.SelectedIndex = 0;   // الوحيد ينختار تلقائيًا عبر SelectionChanged
        }

        /// <summary>زر «بحث»: نفس الفلترة الفورية، للاحتياط.</summary>
        private void CustomerSearch_Click(object sender, RoutedEventArgs e)
        {
            FilterCustomerList();
            CustomerPhoneBox.Focus();
        }

        private void CustomerResults_Pick(object sender, SelectionChangedEventArgs e)
        {
            // Setting ItemsSource to null also raises this event with no selection, so that case
            // returns here.
            if (CustomerResults.SelectedItem is not CustomerBrief c) return;
            _orderCustomerId = c.Id;
            _orderCustomerName = c.Name;
            UpdateCustomerLabel(isDefault: false);
            CustomerResults.Visibility = Visibility.Collapsed;
            CustomerResults.ItemsSource = null;
            CustomerPhoneBox.Clear();
            Keyboard.Focus(ScanBox);   // للمسح السريع التالي
        }

        private void ResetCustomer_Click(object sender, RoutedEventArgs e) => ResetCustomerToDefault();

        // ---------------- كوبونات ----------------

        private async Task LoadCouponsAsync()
        {
            // The coupon list is filled even after a failure, leaving only the "no coupon" entry
            // in that case.
            try { await _pos.LoadCouponsAsync(); }
            catch { /* اختياري — يكمل بدون كوبونات */ }
            PopulateCoupons();
        }

        private void PopulateCoupons()
        {
            // The first entry carries a null coupon. Selecting index 0 raises Coupon_Changed,
            // which clears _selectedCoupon.
            var items = new List<CouponChoice> { new("بدون كوبون", null) };
            foreach (var c in _pos.Coupons)
                items.Add(new CouponChoice(CouponDisplay(c), c));
            CouponCombo.ItemsSource = items;
            CouponCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// "percentage" shows a percent sign. Any other type is shown as a fixed amount in the
        /// coupon's currency.
        /// </summary>
        private static string CouponDisplay(CouponInfo c) =>
            c.Type == "percentage" ? $"{c.Code} · خصم {c.Amount:0.##}%" : $"{c.Code} · خصم {c.Amount:0.##} {c.Currency}";

        private void Coupon_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Picking "no coupon" yields null here, and the totals are refreshed.
            _selectedCoupon = (CouponCombo.SelectedItem as CouponChoice)?.Coupon;
            UpdateSummary();
        }

        /// <summary>
        /// ToString supplies the combo's display text.
        /// </summary>
        private sealed record CouponChoice(string Display, CouponInfo? Coupon)
        {
            public override string ToString() => Display;   // يعرضه ComboBox دون DisplayMemberPath
        }

        /// <summary>تقدير الخصم محليًا لعرضه (الصحيح يحسبه سلة عند الدفع).
        /// نفس قواعد سلة: يراعي الحد الأدنى للطلب، وسقف الخصم في النسبة المئوية.</summary>
        private double EstimateDiscount(double subtotal, out string? hint)
        {
            hint = null;
            var c = _selectedCoupon;
            if (c is null) return 0;
            // The hint's currency comes from the first cart line, or from settings when the cart
            // is empty.
            var currency = _cart.FirstOrDefault()?.Currency ?? _pos.Settings.Currency;

            // Example: a minimum of 100 with a subtotal of 80 gives no discount, and the hint
            // shows the minimum.
            if (c.MinAmount > 0 && subtotal < c.MinAmount)
            {
                hint = $"الكوبون يتطلّب حدًّا أدنى {c.MinAmount.Value:0.##} {currency}";
                return 0;
            }
            // Example: 10% of 250 is 25, capped to 20 by a maximum of 20. A fixed 50 off a
            // subtotal of 30 is limited to 30, so the total never goes below zero.
            double d = c.Type == "percentage" ? subtotal * c.Amount / 100.0 : c.Amount;
            if (c.Type == "percentage" && c.MaxAmount is > 0) d = Math.Min(d, c.MaxAmount.Value);
            return Math.Min(d, subtotal);
        }

        private void UpdateSummary()
        {
            // Counts units, not lines. For example, two lines with quantities 3 and 1 give 4.
            int count = _cart.Sum(c => c.Quantity);
            double sub = _cart.Sum(c => c.LineTotal);
            var currency = _cart.FirstOrDefault()?.Currency ?? _pos.Settings.Currency;
            double discount = EstimateDiscount(sub, out var couponHint);
            double total = sub - discount;

            CountText.Text = count.ToString();
            SubtotalText.Text = $"{sub:0.##} {currency}";
            DiscountText.Text = $"− {discount:0.##} {currency}";
            TotalText.Text = $"{total:0.##} {currency}";

            // The subtotal and discount rows appear only when a discount applies. Otherwise the
            // total alone is enough.
            bool hasDiscount = discount > 0;
            SubtotalRow.Visibility = hasDiscount ? Visibility.Visible : Visibility.Collapsed;
            DiscountRow.Visibility = hasDiscount ? Visibility.Visible : Visibility.Collapsed;
            CouponHint.Text = couponHint ?? "";
            CouponHint.Visibility = string.IsNullOrEmpty(couponHint) ? Visibility.Collapsed : Visibility.Visible;

            EmptyState.Visibility = _cart.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Re-evaluated on every summary refresh, which is how the button comes back after
            // _busy is cleared.
            CheckoutButton.IsEnabled = _cart.Count > 0 && !_busy;
            ClearButton.Visibility = _cart.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateCatalogInfo()
        {
            // During a background refresh, the refreshing note replaces the last update time.
            if (_catalogRefreshing)
            {
                CatalogInfo.Text = $"الكتالوج: {_pos.Catalog.Count} صنف · جارٍ التحديث…";
                return;
            }
            // The stored UTC time is shown in local time, or as a dash when the catalog has never
            // been updated.
            var ts = _pos.CatalogUpdatedUtc is { } u ? u.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "—";
            CatalogInfo.Text = $"الكتالوج: {_pos.Catalog.Count} صنف · آخر تحديث {ts}";
        }

        /// <summary>تحديث صامت للكتالوج بالخلفية؛ لا يمسح الكاش لو الشبكة وقعت.</summary>
        private async Task RefreshCatalogSilentAsync()
        {
            // The flag and the info line are set before the await so the bar shows progress while
            // the refresh runs.
            _catalogRefreshing = true;
            UpdateCatalogInfo();
            try
            {
                await _pos.RefreshCatalogAsync();
                SetConnected(true);
            }
            catch (Exception ex)
            {
                SetConnected(false);
                // A failure is logged only. The cached catalog stays in use and no toast is shown.
                Services.Logger.Log("كاشير: تحديث الكتالوج الصامت فشل، " + ex.Message);
            }
            finally
            {
                // Runs on success and failure alike, restoring the normal catalog line.
                _catalogRefreshing = false;
                UpdateCatalogInfo();
            }
        }

        private void UpdatePending()
        {
            // The flush button is shown only while queued sales exist.
            int n = _pos.PendingCount;
            if (n > 0)
            {
                PendingText.Text = $"⏳ {n} طلب معلّق بانتظار الرفع";
                FlushButton.Visibility = Visibility.Visible;
            }
            else
            {
                PendingText.Text = "";
                FlushButton.Visibility = Visibility.Collapsed;
            }
        }

        private void SetConnected(bool connected)
        {
            ConnText.Text = connected ? "متصل" : "غير متصل";
            ConnText.Foreground = Brushes.White;
            ConnChip.Background = new SolidColorBrush(connected
                ? Color.FromArgb(0x33, 0x4F, 0xD3, 0xB8)   // أخضر شفاف
                : Color.FromArgb(0x44, 0xF8, 0x71, 0x71)); // خطر شفاف
        }

        // ---------------- الدفع ----------------

        private async void Checkout_Click(object sender, RoutedEventArgs e)
        {
            // Permission is checked before the busy and empty checks, so a user without rights
            // always sees the toast.
            if (!ServiceHost.Employee.CanEdit("pos")) { _main.ShowToast("لا صلاحية للبيع من الكاشير", ok: false); return; }
            if (_busy || _cart.Count == 0) return;

            // Only a remaining count of exactly 0 blocks the sale.
            if (ServiceHost.Trial.Remaining("posInvoices") == 0)
            {
                MessageDialog.Show(
                    ServiceHost.Plan.LimitMessage("posInvoices"), "النسخة التجريبية",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _busy = true;
            CheckoutButton.IsEnabled = false;
            ShowOverlay("جارٍ إتمام الطلب…");

            try
            {
                // The cart is passed as a copied list. A customer id of 0 is sent as null.
                var result = await _pos.CheckoutAsync(_cart.ToList(), _selectedCoupon?.Code,
                    _orderCustomerId != 0 ? _orderCustomerId : null);

                switch (result.State)
                {
                    case CheckoutState.Success:
                        SetConnected(true);
                        // Both completed and queued sales count toward the trial limit.
                        ServiceHost.Trial.Add("posInvoices", 1);
                        _main.ShowToast(result.Message, ok: true);

                        try
                        {
                            // Built before the cart is cleared, because it reads the cart lines,
                            // the coupon and the customer name.
                            BuildLastReceipt(result.ReferenceId, result.Amounts);
                            PrintLastButton.Visibility = Visibility.Visible;
                            if (_pos.Settings.AutoPrintReceipt && _lastReceipt is not null)
                                TryPrint(_lastReceipt);
                            TryOpenDrawer();
                        }
                        catch (Exception recEx)
                        {
                            // البيعة نجحت، أي عطل في تجهيز الإيصال ما يلغي الرسالة الخضراء
                            Services.Logger.Log("كاشير: تعذّر تجهيز الإيصال بعد بيعة ناجحة، " + recEx.Message);
                            _main.ShowToast("الطلب نجح لكن تعذّر تجهيز الإيصال", ok: false);
                        }

                        // Order matters: the cart is cleared first, and the coupon and customer
                        // resets then refresh against the empty cart.
                        _cart.Clear();
                        ResetCoupon();
                        ResetCustomerToDefault();
                        UpdateSummary();
                        UpdateCatalogInfo();   // المخزون اتخصم
                        UpdateToday();
                        break;

                    // The sale was saved locally for a later upload. The pending line is refreshed
                    // and the toast uses the warning style.
                    case CheckoutState.Queued:
                        SetConnected(false);
                        ServiceHost.Trial.Add("posInvoices", 1);
                        _main.ShowToast(result.Message, ok: false);
                        _cart.Clear();
                        ResetCoupon();
                        ResetCustomerToDefault();
                        UpdateSummary();
                        UpdatePending();
                        UpdateToday();
                        break;

                    // For setup or other failures the cart, coupon and customer stay as they are
                    // so the cashier can retry.
                    case CheckoutState.NeedsSetup:
                        MessageDialog.Show(result.Message, "إعداد الكاشير",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        break;

                    default:
                        MessageDialog.Show(result.Message, "تعذّر إتمام الطلب",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        break;
                }
            }
            finally
            {
                // _busy is cleared before UpdateSummary so the checkout button can be enabled
                // again.
                _busy = false;
                HideOverlay();
                UpdateSummary();
                Keyboard.Focus(ScanBox);
            }
        }

        private void ClearCart_Click(object sender, RoutedEventArgs e)
        {
            if (_cart.Count == 0) return;
            // Cancelling the bill asks for confirmation. Any answer other than Yes keeps the cart.
            if (MessageDialog.Show("إلغاء الفاتورة الحالية؟", "تأكيد",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            _cart.Clear();
            ResetCoupon();
            ResetCustomerToDefault();
            UpdateSummary();
            Keyboard.Focus(ScanBox);
        }

        private void ResetCoupon()
        {
            _selectedCoupon = null;
            // Setting index 0 raises Coupon_Changed, which also refreshes the summary. The guard
            // covers a combo that has not been filled yet.
            if (CouponCombo.Items.Count > 0) CouponCombo.SelectedIndex = 0;
        }

        // ---------------- رفع معلّق + تحديث ----------------

        private async Task RunRefreshAsync(bool announce = true)
        {
            // _busy keeps checkout disabled while the overlay is up.
            _busy = true;
            ShowOverlay("جارٍ تحديث الكتالوج…");
            try
            {
                // Created on the UI thread, so progress reports come back there and can update
                // LoadingText.
                var progress = new Progress<(int got, int total)>(p =>
                    LoadingText.Text = $"جارٍ تحميل المنتجات… {p.got}/{p.total}");
                int n = await _pos.RefreshCatalogAsync(progress);
                SetConnected(true);
                // The toast is shown only when announce is true, so the refresh on first load
                // stays silent.
                if (announce) _main.ShowToast($"تم تحديث الكتالوج: {n} منتج", ok: true);
            }
            catch
            {
                SetConnected(false);
                // الكاشير يستمر بالكاش ولا يمسحه
                if (announce)
                    _main.ShowToast("تعذّر تحديث الكتالوج، تحقّق من الاتصال", ok: false);
            }
            finally
            {
                _busy = false;
                HideOverlay();
                UpdateCatalogInfo();
                UpdateSummary();
            }
        }

        private async void Flush_Click(object sender, RoutedEventArgs e)
        {
            ShowOverlay("جارٍ رفع المبيعات المعلّقة…");
            try
            {
                // Returns the number sent, the number still queued, and the number stuck because
                // the server refuses them.
                var (sent, remaining, stuck) = await _pos.FlushPendingAsync();
                // The chip shows connected only when nothing is left in the queue.
                SetConnected(remaining == 0);
                if (stuck > 0)
                {
                    // Shows the error of the first stuck sale, or an empty reason when none is
                    // recorded.
                    var reason = _pos.StuckSales().FirstOrDefault()?.LastError ?? "";
                    MessageDialog.Show(
                        "فيه " + stuck + " بيعة " + AppText.Platform + " رافضة ترفعها.\n\n" +
                        "آخر سبب: " + reason + "\n\n" +
                        "البيعات دي محفوظة ومش هتتمسح. صلّح السبب " +
                        "(كوبون منتهي، مخزون، منتج محذوف…) وبعدين اضغط «رفع المعلّقة» تاني.",
                        "بيعات محتاجة تدخّلك",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                _main.ShowToast(remaining == 0 ? $"تم رفع {sent} طلب" : $"رُفِع {sent} · تبقّى {remaining}",
                    ok: remaining == 0);
            }
            catch (Exception ex)
            {
                Services.Logger.LogException("PosFlush", ex);
                MessageDialog.Show("تعذّر رفع المبيعات المعلّقة:\n" + ex.Message + "\n\nالبيعات محفوظة، جرّب تاني.",
                    "رفع المعلّقة", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                HideOverlay();
                UpdatePending();
            }
        }

        private async Task TryFlushSilentAsync()
        {
            // Skips the network call when nothing is queued.
            if (_pos.PendingCount == 0) return;
            try
            {
                // Only the sent count is used, and a toast appears only when at least one sale
                // went up.
                var (sent, _, _) = await _pos.FlushPendingAsync();
                if (sent > 0) _main.ShowToast($"تم رفع {sent} طلب معلّق", ok: true);
            }
            catch { /* يبقى في القائمة */ }
            // Refreshed even after a failure, so the pending line matches the queue.
            UpdatePending();
        }

        private void PosSettings_Click(object sender, RoutedEventArgs e) => _main.ShowCashierSettings();

        private void UpdateToday()
        {
            // نضع المبيعات في صف أداة مع رقم المبلغ ثابت الاتجاه لا ينقلب في RTL
            TodaySales.Inlines.Clear();
            if (_pos.TodayCount <= 0)
            {
                // Setting Text replaces the inlines with a single plain run.
                TodaySales.Text = $"مبيعات اليوم: 0";
                return;
            }
            TodaySales.Inlines.Add(new Run($"مبيعات اليوم: {_pos.TodayCount} طلب · "));
            var amount = new Run($"{_pos.TodayTotal:0.##} {_pos.Settings.Currency}");
            // Forces left-to-right on the amount so the number and currency keep their order
            // inside right-to-left text.
            amount.FlowDirection = System.Windows.FlowDirection.LeftToRight;
            TodaySales.Inlines.Add(amount);
        }

        private async Task LoadStoreTaxNumberAsync()
        {
            try
            {
                var info = await ServiceHost.Api.TryGetStoreInfoAsync();   // مرة واحدة طوال الجلسة
                // A null result leaves the tax number empty, and the receipt prints without it.
                if (info is not null) _storeTaxNumber = info.TaxNumber;
            }
            catch { /* الإيصال يكمل بدون رقم ضريبي */ }
        }

        /// <summary>
        /// Each amount prefers the server's value and falls back to the local figure. Example: with
        /// no amounts returned, a 200 subtotal and a 10% coupon give Discount 20 and Total 180, and
        /// the amounts flag stays false.
        /// </summary>
        private void BuildLastReceipt(long referenceId, OrderAmounts? amounts)
        {
            double sub = _cart.Sum(c => c.LineTotal);
            double localDiscount = EstimateDiscount(sub, out _);   // تقدير محلي يُستخدم لو ما رجع من سلة

            _lastReceipt = new ReceiptData
            {
                StoreName = string.IsNullOrWhiteSpace(ServiceHost.Session.StoreName) ? "متجري" : ServiceHost.Session.StoreName,
                DateText = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                ReferenceId = referenceId,
                CustomerName = _orderCustomerName,
                Currency = amounts?.Currency is { Length: > 0 } ? amounts.Currency
                           : _cart.FirstOrDefault()?.Currency ?? _pos.Settings.Currency,
                Subtotal = amounts?.SubTotal ?? sub,
                Discount = amounts?.Discount ?? localDiscount,
                Shipping = amounts?.Shipping ?? 0,
                Tax = amounts?.Tax ?? 0,
                TaxPercent = amounts?.TaxPercent ?? 0,
                TaxIncluded = amounts?.TaxIncluded ?? false,
                Total = amounts?.Total ?? (sub - localDiscount),
                AmountsFromSalla = amounts is not null,
                TaxNumber = _storeTaxNumber,
                CouponCode = _selectedCoupon?.Code ?? "",
                Lines = _cart.Select(c => new ReceiptLine
                {
                    Name = c.Name, Quantity = c.Quantity, UnitPrice = c.UnitPrice
                }).ToList()
            };
        }

        private void PrintLast_Click(object sender, RoutedEventArgs e)
        {
            // Reprints the last receipt. The button stays hidden until a sale has completed.
            if (_lastReceipt is not null) TryPrint(_lastReceipt);
        }

        private void TryPrint(ReceiptData r)
        {
            // Print failures become a toast, so a printer fault never interrupts the sale flow.
            try { PosReceipt.Print(r); }
            catch (Exception ex) { _main.ShowToast("تعذّرت الطباعة: " + ex.Message, ok: false); }
        }

        private void TryOpenDrawer()
        {
            var s = _pos.Settings;
            // The drawer opens only when the setting is enabled and a printer name is set.
            if (!s.OpenDrawer || string.IsNullOrWhiteSpace(s.DrawerPrinter)) return;
            try { RawPrinter.OpenDrawer(s.DrawerPrinter, s.DrawerPin); }
            catch (Exception ex) { _main.ShowToast("تعذّر فتح الدرج: " + ex.Message, ok: false); }
        }

        /// <summary>كمية نظيفة: أرقام فقط، وعند التركيز يتحدد الرقم كله.</summary>
        private void QtyBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
            => e.Handled = !e.Text.All(char.IsDigit);

        private void QtyBox_GotFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Selecting all the text lets the next typed digits replace the quantity instead of
            // being added to it.
            if (sender is TextBox tb) tb.SelectAll();
        }

        private void ShowOverlay(string text)
        {
            // The overlay text is set first, and RunRefreshAsync's progress reports later
            // overwrite it.
            LoadingText.Text = text;
            LoadingOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Called from finally blocks so the overlay is always removed.
        /// </summary>
        private void HideOverlay() => LoadingOverlay.Visibility = Visibility.Collapsed;
    }
}
