/*
 * Code-behind for a WPF page that lists store products in pages of 25 and lets the user filter,
 * search, open a product in the editor, and run bulk actions: selection-based delete, hide and
 * show, Excel export and import, AI bilingual fixing of every product, and deleting every product.
 * LoadAsync is the single path that refills the bound _items collection, and every filter, pager,
 * bulk and store-event path ends by calling it or patching _items in place. The long-running
 * store-wide jobs share _bulkCts both as a busy flag and as the source of the stop button's
 * cancellation, so only one of them runs at a time.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelveRo.Core.Models;
using MelveRo.Core.Models.Write;
using MelveRo.Core.Services;
using MelveRo.Core.Services.Auth;
using Microsoft.Win32;
using System.Diagnostics;

namespace MelveRo.Core.Views;

public partial class ProductsPage : Page
{
    /// <summary>
    /// Host window, used for toasts, navigation to settings, and as the editor's owner.
    /// </summary>
    private readonly MainWindow _main;
    /// <summary>
    /// Bound to the list control in the constructor; its contents are replaced on each load and
    /// patched by live store events.
    /// </summary>
    private readonly ObservableCollection<ProductListItem> _items = new();
    /// <summary>
    /// One-based page index sent to the API; LoadAsync overwrites it with the page number the
    /// server reports.
    /// </summary>
    private int _currentPage = 1;
    /// <summary>
    /// Kept at 1 or more so the pager label and the Next guard never work against zero pages.
    /// </summary>
    private int _totalPages = 1;
    private string _keyword = "";
    private string _status = "";
    /// <summary>
    /// Null matches the "all categories" option that LoadCategoriesAsync puts first.
    /// </summary>
    private long? _categoryId;
    /// <summary>
    /// Set for the duration of one LoadAsync so overlapping requests are folded into _reloadPending
    /// instead of running in parallel.
    /// </summary>
    private bool _loading;
    private bool _reloadPending;   // طلب تحميل جه أثناء تحميل شغّال
    /// <summary>
    /// Becomes true only after a successful category fetch, so Category_Changed ignores selection
    /// events until then.
    /// </summary>
    private bool _categoriesLoaded;
    /// <summary>
    /// Non-null while export, import, translate-all or delete-all is running; each of those returns
    /// early when it is set, and it is disposed and cleared when the job ends.
    /// </summary>
    private CancellationTokenSource? _bulkCts;

    public ProductsPage(MainWindow main)
    {
        InitializeComponent();
        _main = main;
        List.ItemsSource = _items;
        ApplyPerms();

        // Loaded can fire again when the editor navigates back to this same instance, so the
        // initial load is written to keep existing rows and filters.
        Loaded += async (_, _) => await InitialLoadAsync();
        ServiceHost.Session.Connected += OnSessionConnected;

        // تحديث حيّ
        Loaded += (_, _) =>
        {
            // Removing before adding keeps exactly one subscription even when Loaded fires several
            // times; Unloaded removes it so hidden pages stop reacting.
            ServiceHost.StoreEvents.SyncHint -= OnStoreSyncHint;
            ServiceHost.StoreEvents.SyncHint += OnStoreSyncHint;
        };
        Unloaded += (_, _) => ServiceHost.StoreEvents.SyncHint -= OnStoreSyncHint;
    }

    /// <summary>
    /// Applies a single store change to the visible page without a full reload: deletions remove
    /// the row, other product events refetch that one row, and events for products not on screen
    /// are ignored.
    /// </summary>
    private void OnStoreSyncHint(StoreEventDto dto)
    {
        if (dto.Kind != "product") return;
        // Ids that do not parse, or parse to zero, are dropped because they cannot match any row.
        if (!long.TryParse(dto.EntityId, out var id) || id == 0) return;

        // The row changes are made inside Dispatcher.Invoke so _items, which the list control is
        // bound to, is touched from the UI thread.
        Dispatcher.Invoke(async () =>
        {
            var cur = IndexOfProduct(id);

            if (dto.Event == "product.deleted")
            {
                if (cur >= 0) _items.RemoveAt(cur);
                return;
            }

            // لو المنتج مش في القائمة الحالية (فلتر/صفحة مختلفة) → ما نضيفوش عمدًا
            // (بسبب ترتيب/حساب الصفحات) — المستخدم هيلاقيه عند التحديث اليدوي.
            if (cur < 0) return;

            // The fetch returns null when the item is unavailable, in which case the row keeps its
            // old content.
            var fresh = await ServiceHost.Api.TryGetProductListItemAsync((EntityId)id);
            if (fresh == null) return;
            // Looked up again after the await because a reload or delete may have moved or removed
            // the row meanwhile.
            var idx = IndexOfProduct(id);
            if (idx < 0) return;
            // Carries the checkbox state over so a live update does not silently drop the row from
            // the user's selection.
            fresh.IsSelected = _items[idx].IsSelected;
            _items[idx] = fresh;
        });
    }

    /// <summary>
    /// Linear scan is enough because _items holds at most one page of 25 rows.
    /// </summary>
    private int IndexOfProduct(long id)
    {
        for (var i = 0; i < _items.Count; i++)
            if (_items[i].Id == (EntityId)id) return i;
        return -1;
    }

    /// <summary>
    /// Hides the import and translate-all buttons without edit rights and delete-all without delete
    /// rights; the bulk handlers still recheck rights where they call DenyAndWarn.
    /// </summary>
    private void ApplyPerms()
    {
        var employee = ServiceHost.Employee;
        if (!employee.CanEdit("products"))
        {
            ImportExcelButton.Visibility = Visibility.Collapsed;
            TranslateAllButton.Visibility = Visibility.Collapsed;
        }
        if (!employee.CanDelete("products"))
        {
            DeleteAllButton.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Fires when the store session connects; it only loads when the list is still empty, so an
    /// already populated page is not reset.
    /// </summary>
    private void OnSessionConnected()
    {
        Dispatcher.Invoke(async () =>
        {
            if (_items.Count == 0)
            {
                await LoadCategoriesAsync();
                await LoadAsync();
            }
        });
    }

    /// <summary>
    /// Shows the "store not connected" empty state with its settings action when there is no
    /// session, otherwise loads. Categories are fetched only on an empty list so returning from the
    /// editor keeps the chosen category and reloads the current page.
    /// </summary>
    private async Task InitialLoadAsync()
    {
        if (!ServiceHost.Session.IsConnected)
        {
            if (_items.Count == 0)
                ShowEmpty("المتجر غير مربوط.\nاربط المتجر أولًا لعرض المنتجات.", showAction: true);
            return;
        }
        HideEmpty();
        if (_items.Count == 0) await LoadCategoriesAsync();
        await LoadAsync();
    }

    /// <summary>
    /// Builds the category combo with an "all categories" entry whose id is null at index 0,
    /// followed by the store's categories.
    /// </summary>
    private async Task LoadCategoriesAsync()
    {
        try
        {
            var cats = await ServiceHost.Api.ListCategoriesAsync();
            var src = new List<CategoryOption> { new("كل التصنيفات", null) };
            src.AddRange(cats.Select(c => new CategoryOption(c.Name, c.Id)));
            CategoryFilter.ItemsSource = src;
            // Setting the index raises Category_Changed while _categoriesLoaded is still false, so
            // that event is ignored and no extra load starts here.
            CategoryFilter.SelectedIndex = 0;
            _categoriesLoaded = true;
        }
        catch
        {
            // On failure only the "all" entry is offered and _categoriesLoaded stays false, so
            // category filtering stays inactive.
            CategoryFilter.ItemsSource = new List<CategoryOption> { new("كل التصنيفات", null) };
            CategoryFilter.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Fetches the current page with the current keyword, status and category, fills _items, and
    /// updates the counters and pager. Calls that arrive while a load is running only set
    /// _reloadPending; the running load then throws away its result and loads once more. Example:
    /// the user clicks Next twice quickly, the first call loads page 2, the second sets the flag
    /// and raises _currentPage to 3, the page-2 result is discarded and one more load fetches page
    /// 3.
    /// </summary>
    private async Task LoadAsync()
    {
        if (_loading) { _reloadPending = true; return; }
        _loading = true;
        SetLoading(true);
        HideEmpty();

        try
        {
            var page = await ServiceHost.Api.ListProductsAsync(_currentPage, 25, _keyword, _status, _categoryId);
            if (_reloadPending) return;   // الفلتر/الصفحة اتغيّروا أثناء التحميل: النتيجة دي قديمة

            // ربط المنتج بملف الاستيراد اللي جابه (لو متاح في الذاكرة)
            var importSources = ServiceHost.ImportRegistry.BuildSourceUrlMap();

            // The rows are replaced rather than merged, so any selection on the previous page is
            // lost and the bulk bar is recounted right after.
            _items.Clear();
            foreach (var p in page.Items)
            {
                // Attaches the import file link to each product found in the import registry map,
                // keyed by product id.
                if (importSources.TryGetValue(p.Id, out var url)) p.SourceUrl = url;
                _items.Add(p);
            }
            UpdateBulkBar();

            // The page number is taken back from the response, so the label and pager buttons
            // follow what the server actually returned.
            _currentPage = page.CurrentPage;
            _totalPages = Math.Max(page.TotalPages, 1);
            CountLabel.Text = page.Total > 0 ? $"({page.Total} منتج)" : "";
            PageLabel.Text = $"صفحة {_currentPage} من {_totalPages}";
            PrevButton.IsEnabled = _currentPage > 1;
            NextButton.IsEnabled = _currentPage < _totalPages;

            if (_items.Count == 0) ShowEmpty("لا توجد منتجات مطابقة.");
        }
        catch (Exception ex)
        {
            ShowEmpty($"تعذّر تحميل المنتجات:\n{ex.Message}");
        }
        finally
        {
            _loading = false;
            SetLoading(false);
            // The flag is cleared before the recursive call so that call runs as a fresh load, and
            // it can itself set the flag again if more requests arrive.
            if (_reloadPending) { _reloadPending = false; await LoadAsync(); }
        }
    }

    // -------- البحث/الفلترة/التنقل --------
    private async void Search_Click(object sender, RoutedEventArgs e) => await DoSearch();

    private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await DoSearch();
    }

    /// <summary>
    /// Any change of the status combo resets to page 1, because the old page number may not exist
    /// under the new filter.
    /// </summary>
    private async void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Selection events raised before the page is loaded are ignored so no load starts before
        // InitialLoadAsync.
        if (!IsLoaded) return;
        if (StatusFilter.SelectedItem is ComboBoxItem item)
            _status = item.Tag?.ToString() ?? "";
        _currentPage = 1;
        await LoadAsync();
    }

    private async void Category_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Also skipped until categories have loaded, which absorbs the event raised when
        // LoadCategoriesAsync sets the initial selection.
        if (!IsLoaded || !_categoriesLoaded) return;
        _categoryId = (CategoryFilter.SelectedItem as CategoryOption)?.Id;
        _currentPage = 1;
        await LoadAsync();
    }

    /// <summary>
    /// Reached from both the search button and Enter in the search box; the trimmed text becomes
    /// the keyword and paging restarts at 1.
    /// </summary>
    private async Task DoSearch()
    {
        _keyword = SearchBox.Text.Trim();
        _currentPage = 1;
        await LoadAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    /// <summary>
    /// The guards in both pager handlers mirror the button enabled states set by LoadAsync, so the
    /// page index stays between 1 and _totalPages.
    /// </summary>
    private async void Prev_Click(object sender, RoutedEventArgs e)
    {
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

    // -------- فتح المحرر --------
    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is EntityId id)
            OpenEditor(id);
    }

    private void OpenEditor(EntityId productId)
    {
        NavigationService?.Navigate(new ProductEditPage(_main, productId, returnTo: this));
    }

    private void Row_Click(object sender, MouseButtonEventArgs e)
    {
        // Row clicks go on only when RowInteraction.IsRowActivation accepts the mouse event; rows
        // whose tag holds an empty id never open the editor.
        if (!RowInteraction.IsRowActivation(e)) return;
        if (sender is FrameworkElement fe && fe.Tag is EntityId id && !id.IsEmpty)
            OpenEditor(id);
    }

    private void OpenProductUrl_Click(object sender, RoutedEventArgs e)
    {
        // The URL comes from the button's tag; an empty or whitespace tag does nothing.
        if (sender is not FrameworkElement { Tag: string url } || string.IsNullOrWhiteSpace(url)) return;
        try
        {
            // UseShellExecute hands the URL to the shell so it opens in the default handler
            // instead of being run as a program.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageDialog.Show($"تعذّر فتح الرابط:\n{ex.Message}", "خطأ",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void GoSettings_Click(object sender, RoutedEventArgs e) => _main.GoToSettings();

    // =================== الاختيار الجماعي ===================
    private List<ProductListItem> Selected => _items.Where(i => i.IsSelected).ToList();

    private void RowSelect_Changed(object sender, RoutedEventArgs e) => UpdateBulkBar();

    private void SelectAll_Checked(object sender, RoutedEventArgs e) => SetAllSelected(true);
    private void SelectAll_Unchecked(object sender, RoutedEventArgs e) => SetAllSelected(false);

    /// <summary>
    /// Sets every row on the current page, then recounts the bar because per-row change events are
    /// not relied on here.
    /// </summary>
    private void SetAllSelected(bool value)
    {
        foreach (var it in _items) it.IsSelected = value;
        UpdateBulkBar();
    }

    /// <summary>
    /// The bar is shown only when at least one row is checked.
    /// </summary>
    private void UpdateBulkBar()
    {
        var count = _items.Count(i => i.IsSelected);
        BulkBar.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        BulkCount.Text = $"تم تحديد {count} منتج";
    }

    private void BulkClear_Click(object sender, RoutedEventArgs e) => SetAllSelected(false);

    /// <summary>
    /// Deletes only the checked rows on the current page, after a full-permission check and a
    /// yes/no confirmation.
    /// </summary>
    private async void BulkDelete_Click(object sender, RoutedEventArgs e)
    {
        if (ServiceHost.Employee.DenyAndWarn("products", PermLevel.Full)) return;
        var sel = Selected;
        if (sel.Count == 0) return;
        if (MessageDialog.Show($"هل تريد حذف {sel.Count} منتج نهائيًا؟ لا يمكن التراجع.",
                "تأكيد الحذف", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        await RunBulkAsync(sel, async p =>
        {
            await ServiceHost.Api.DeleteProductAsync(p.Id);
        }, "حذف");
    }

    private async void BulkHide_Click(object sender, RoutedEventArgs e) => await BulkStatusAsync(ProductStatus.Hidden);
    private async void BulkShow_Click(object sender, RoutedEventArgs e) => await BulkStatusAsync(ProductStatus.Available);

    /// <summary>
    /// Sends an update carrying only the new status for each checked row; the button handler picks
    /// Hidden or Available.
    /// </summary>
    private async Task BulkStatusAsync(ProductStatus status)
    {
        var sel = Selected;
        if (sel.Count == 0) return;
        await RunBulkAsync(sel, async p =>
        {
            await ServiceHost.Api.UpdateProductAsync(p.Id, new ProductWrite { Status = status });
        }, status == ProductStatus.Hidden ? "إخفاء" : "إظهار");
    }

    /// <summary>تنفيذ إجراء جماعي على المحدد ثم تحديث الصفحة.</summary>
    private async Task RunBulkAsync(List<ProductListItem> items, Func<ProductListItem, Task> action, string verb)
    {
        // Runs the action on each item one after another and counts successes and failures,
        // logging each failure so one bad product does not stop the rest. It does not use
        // _bulkCts, so the stop button has no effect here. The page is reloaded before the result
        // is shown: a toast when nothing failed, otherwise a warning dialog with both counts.
        SetLoading(true);
        int ok = 0, fail = 0;
        foreach (var p in items)
        {
            try { await action(p); ok++; }
            catch (Exception ex) { Logger.Log($"{verb} جماعي: فشل المنتج {p.Id}، {ex.Message}"); fail++; }
        }
        SetLoading(false);
        await LoadAsync();
        if (fail == 0)
            _main.ShowToast($"تم {verb} {ok} منتج بنجاح", true);
        else
            MessageDialog.Show($"تم {verb} {ok}، وفشل {fail}.", "اكتمل", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    // زر الإيقاف
    private void BulkCancel_Click(object sender, RoutedEventArgs e) => _bulkCts?.Cancel();

    // =================== تصدير / استيراد Excel ===================
    private async void ExportExcel_Click(object sender, RoutedEventArgs e)
    {
        // Another store-wide job is running, so the click is ignored.
        if (_bulkCts is not null) return;
        if (!ServiceHost.Session.IsConnected)
        {
            MessageDialog.Show("المتجر غير مربوط.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The default file name carries the current local date.
        var dlg = new SaveFileDialog
        {
            Title = "تصدير المنتجات",
            Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = $"products-{DateTime.Now:yyyy-MM-dd}.xlsx",
        };
        if (dlg.ShowDialog() != true) return;

        // From here until EndBulk the page counts as busy, and the stop button cancels this token.
        _bulkCts = new CancellationTokenSource();
        var ct = _bulkCts.Token;
        BulkCancelButton.Visibility = Visibility.Visible;
        SetLoading(true);
        try
        {
            // Progress created on the UI thread posts its reports back to that thread, so the busy
            // text can be set from the export's progress callbacks.
            var progress = new Progress<string>(s => BusyText.Text = s);
            var count = await ServiceHost.ProductExcel.ExportAsync(dlg.FileName, progress, ct);
            _main.ShowToast($"تم تصدير {count} منتج", true);
            // Opening the exported file is best effort; if it fails the export still counts as
            // done.
            try { Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true }); }
            catch { /* مش بافتح الملف، اللي اتصدر هو الأهم */ }
        }
        catch (OperationCanceledException) { _main.ShowToast("تم الإيقاف", true); }
        catch (Exception ex)
        {
            MessageDialog.Show($"تعذّر التصدير:\n{ex.Message}", "خطأ",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { EndBulk(); }
    }

    private async void ImportExcel_Click(object sender, RoutedEventArgs e)
    {
        // Import is guarded the same way as export: no other bulk job, a live session, a chosen
        // file, and a confirmation.
        if (_bulkCts is not null) return;
        if (!ServiceHost.Session.IsConnected)
        {
            MessageDialog.Show("المتجر غير مربوط.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var dlg = new OpenFileDialog { Title = "استيراد المنتجات", Filter = "Excel (*.xlsx)|*.xlsx" };
        if (dlg.ShowDialog() != true) return;

        if (MessageDialog.Show(
                "هيقرأ الملف ويحدّث المنتجات اللي اتغيّرت فقط (بالمطابقة على ID). تكمل؟",
                "استيراد Excel", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        _bulkCts = new CancellationTokenSource();
        var ct = _bulkCts.Token;
        BulkCancelButton.Visibility = Visibility.Visible;
        SetLoading(true);
        try
        {
            var progress = new Progress<string>(s => BusyText.Text = s);
            // The result counts rows updated, unchanged, skipped and failed, plus rows rejected
            // for an unreadable status or a sale price that is not below the price.
            var r = await ServiceHost.ProductExcel.ImportAsync(dlg.FileName, progress, ct);
            // الملخّص يبيّن كل الأعداد، والصفوف المرفوضة بتتذكر صراحةً
            var msg = $"اكتمل، محدّث {r.Updated} · بدون تغيير {r.Unchanged} · تخطّى {r.Skipped} · فشل {r.Failed}";
            if (r.BadStatus > 0) msg += $" · حالة غير مفهومة في {r.BadStatus} صفّ";
            if (r.BadSale > 0) msg += $" · تخفيض مرفوض في {r.BadSale} صفّ";
            // The toast shows as a success only when nothing failed and no rows were rejected.
            _main.ShowToast(msg, r.Failed == 0 && r.BadStatus == 0 && r.BadSale == 0);
            if (r.BadStatus > 0)
                MessageDialog.Show(
                    $"فيه {r.BadStatus} صفّ عمود «الحالة» فيه قيمة مش مفهومة، فاتساب من غير تغيير.\n\n" +
                    "القيم المقبولة: sale (معروض) · hidden (مخفي) · out (نفد المخزون).",
                    "عمود الحالة", MessageBoxButton.OK, MessageBoxImage.Information);
            if (r.BadSale > 0)
                MessageDialog.Show(
                    $"فيه {r.BadSale} صفّ سعر التخفيض فيه **مش أقلّ** من السعر الأساسي، " +
                    $"فاتساب من غير تغيير.\n\n" +
                    $"سعر التخفيض لازم يكون أقلّ من السعر. وسيبه فاضي لو مفيش تخفيض — الفاضي معناه «ما تلمسش»، مش «امسح التخفيض».",
                    "عمود سعر التخفيض", MessageBoxButton.OK, MessageBoxImage.Information);
            // The list is reloaded only after a completed import; on cancellation or error the
            // current rows stay as they were.
            await LoadAsync();
        }
        catch (OperationCanceledException) { _main.ShowToast("تم الإيقاف", true); }
        catch (Exception ex)
        {
            MessageDialog.Show($"تعذّر الاستيراد:\n{ex.Message}", "خطأ",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { EndBulk(); }
    }

    /// <summary>
    /// Shared cleanup for export and import: frees and clears the busy token, hides the stop
    /// button, and restores the default busy text.
    /// </summary>
    private void EndBulk()
    {
        _bulkCts?.Dispose();
        _bulkCts = null;
        BulkCancelButton.Visibility = Visibility.Collapsed;
        BusyText.Text = "جارٍ التحميل...";
        SetLoading(false);
    }

    // =================== ترجمة جميع المنتجات بالـ AI ===================
    // بيمرّ على كل المنتجات ويشوف: ناقص حاجة، ولَا العربي فيه إنجليزي خام. لو مفيش مبرّر
    // يتخطّى بدون تكلفة AI — فإعادة الضغط على زرّ الترجمة الجماعيّة آمنة وسريعة.
    private async void TranslateAll_Click(object sender, RoutedEventArgs e)
    {
        // Checks run in order: no other bulk job, a connected store, AI configured, then trial
        // quota; each failing check stops before any work.
        if (_bulkCts is not null) return;
        if (!ServiceHost.Session.IsConnected)
        {
            MessageDialog.Show("المتجر غير مربوط. اربط متجرك من الإعدادات أولًا.", "تنبيه",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!ServiceHost.AiTranslator.IsConfigured)
        {
            var go = MessageDialog.Show(
                "لم تُضبط إعدادات الذكاء الاصطناعي بعد. تحب تروح للإعدادات وتضيف المفتاح؟",
                "الترجمة بالـ AI", MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (go == MessageBoxResult.Yes) _main.GoToSettings();
            return;
        }

        // A null quota means no trial limit; zero means the limit is used up, and any other value
        // caps how many products may be changed.
        var quota = ServiceHost.Trial.Remaining("translateProducts");
        if (quota == 0)
        {
            MessageDialog.Show(ServiceHost.Plan.LimitMessage("translateProducts"),
                "النسخة التجريبية", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The trial line is added to the confirmation only when a limit applies.
        var confirm = MessageDialog.Show(
            (quota is null ? "" : $"⚠️ النسخة التجريبية: هيتم إصلاح {quota} منتج كحد أقصى.\n\n") +
            "مترجم ذكي هيمرّ على كل المنتجات ويصلّحها:\n" +
            "• ناقص إنجليزي → يترجمه من العربي\n" +
            "• ناقص عربي → يترجمه من الإنجليزي\n" +
            "• العربي المكتوب إنجليزي بالغلط → يصلّحه لعربي سليم\n\n" +
            "المنتجات السليمة (عربي + إنجليزي صح) بيتخطاها بدون تكلفة. قد ياخد وقت حسب عدد المنتجات. تقدر توقفه في أي وقت. تكمل؟",
            "ترجمة ذكية بالـ AI", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        // The translate button is disabled as well as the busy flag being set, and both are undone
        // in this method's own finally rather than in EndBulk.
        _bulkCts = new CancellationTokenSource();
        var ct = _bulkCts.Token;
        BulkCancelButton.Visibility = Visibility.Visible;
        TranslateAllButton.IsEnabled = false;
        SetLoading(true);

        var counts = new int[4];      // [0]=أُصلح [1]=تخطّي/سليم [2]=فشل [3]=مفحوص

        try
        {
            // Walks the whole catalog in pages of 50 without the list filters; the page count is
            // read again from each response.
            var page = 1;
            int pages;
            do
            {
                // Each page is processed with at most three products at once.
                var data = await ServiceHost.Api.ListProductsAsync(page, 50);
                pages = Math.Max(data.TotalPages, 1);

                // نفحص الصفحة موازي بـ3 (مش موازي بالكامل — حدّ شريحة AI تحت الحمل)
                await ParallelForEachAsync(data.Items, 3, async item =>
                {
                    // Once the fix count reaches the quota, the remaining products on the page
                    // return without being counted as inspected.
                    if (quota is not null && Volatile.Read(ref counts[0]) >= quota.Value) return;
                    Interlocked.Increment(ref counts[3]);
                    try
                    {
                        // نفحص الاتنين دايمًا — اللي ناقص هيتترجم، واللي مش عربي صحيح هيتصلّح
                        var ar = await ServiceHost.Api.GetProductAsync(item.Id, "ar");
                        ProductDetail? en = null;
                        // A failed English fetch leaves en null, and its name and description are
                        // then treated as empty.
                        try { en = await ServiceHost.Api.GetProductAsync(item.Id, "en"); } catch { /* نسخة الإنجليزي مش بترجع لغالب المنتجات */ }

                        var arName = ar.Name ?? "";
                        var arDesc = ar.Description ?? "";
                        var enName = en?.Name ?? "";
                        var enDesc = en?.Description ?? "";

                        // Products judged sound are counted and skipped without calling the AI
                        // translator.
                        if (!NeedsNormalize(arName, arDesc, enName, enDesc))
                        {
                            Interlocked.Increment(ref counts[1]);
                            return;     // سليم — من غير أي تكلفة
                        }

                        var fixedContent =
                            await ServiceHost.AiTranslator.NormalizeBilingualAsync(
                                arName, arDesc, enName, enDesc, ct);

                        // Each field the AI returned is written only when it is non-blank and
                        // differs from the current value after trimming, so whitespace-only
                        // differences never cause an update. Fields left at default are the ones
                        // this pass does not change.
                        bool changed = false;
                        Optional<string> newNameAr = default, newDescAr = default;
                        if (!string.IsNullOrWhiteSpace(fixedContent.NameAr) && fixedContent.NameAr.Trim() != arName.Trim())
                        { newNameAr = fixedContent.NameAr.Trim(); changed = true; }
                        if (!string.IsNullOrWhiteSpace(fixedContent.DescAr) && fixedContent.DescAr.Trim() != arDesc.Trim())
                        { newDescAr = fixedContent.DescAr.Trim(); changed = true; }

                        Optional<string> newNameEn = default, newDescEn = default;
                        bool hasEn = false;
                        if (!string.IsNullOrWhiteSpace(fixedContent.NameEn) && fixedContent.NameEn.Trim() != enName.Trim())
                        { newNameEn = fixedContent.NameEn.Trim(); hasEn = true; }
                        if (!string.IsNullOrWhiteSpace(fixedContent.DescEn) && fixedContent.DescEn.Trim() != enDesc.Trim())
                        { newDescEn = fixedContent.DescEn.Trim(); hasEn = true; }

                        ProductTranslation? trans = null;
                        if (hasEn)
                        {
                            // When only the English description changed, the AI's English name is
                            // also sent even though it matches the current one.
                            if (!newNameEn.TryGet(out _) && !string.IsNullOrWhiteSpace(fixedContent.NameEn))
                                newNameEn = fixedContent.NameEn.Trim(); // اسم EN شرط للترجمة: لو الوصف بس اللي ناقص خلّي الاسم معه
                            trans = new ProductTranslation { Name = newNameEn, Description = newDescEn };
                            changed = true;
                        }

                        // The AI may return the same text it was given, in which case the product
                        // is counted as sound and no write is made.
                        if (!changed) { Interlocked.Increment(ref counts[1]); return; }

                        // Arabic name and description are written on the product itself and
                        // English fields through the English translation part of the same update.
                        await ServiceHost.Api.UpdateProductAsync(item.Id, new ProductWrite
                        {
                            Name = newNameAr,
                            Description = newDescAr,
                            English = Opt.Some(trans),
                        });
                        // Interlocked is needed because up to three items update these counters
                        // concurrently.
                        Interlocked.Increment(ref counts[0]);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        Logger.Log($"ترجمة جماعية: فشل المنتج {item.Id}، {ex.Message}");
                        Interlocked.Increment(ref counts[2]);
                    }
                }, ct);

                // Refreshed once per page of 50, after all its items have finished.
                BusyText.Text = $"فحص {counts[3]}…  أُصلح {counts[0]} · سليم {counts[1]} · فشل {counts[2]}";
                page++;
            } while (page <= pages && (quota is null || counts[0] < quota.Value));

            // The toast wording depends on whether the run ended by reaching the trial quota or by
            // running out of pages.
            _main.ShowToast(quota is not null && counts[0] >= quota.Value
                ? $"وصلت لسقف النسخة التجريبية، أُصلح {counts[0]} منتج"
                : $"اكتملت الترجمة الذكية، أُصلح {counts[0]}، سليم {counts[1]}، فشل {counts[2]}",
                true);
        }
        catch (OperationCanceledException)
        {
            _main.ShowToast($"تم الإيقاف، أُصلح {counts[0]} حتى الآن", true);
        }
        catch (Exception ex)
        {
            MessageDialog.Show($"تعذّرت الترجمة الجماعية:\n{ex.Message}", "خطأ",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Cleanup runs on success, stop and error alike.
            _bulkCts?.Dispose();
            _bulkCts = null;
            BulkCancelButton.Visibility = Visibility.Collapsed;
            BusyText.Text = "جارٍ التحميل...";
            TranslateAllButton.IsEnabled = true;
            SetLoading(false);
            // The trial counter is charged with the number actually fixed, including fixes made
            // before a stop or an error.
            ServiceHost.Trial.Add("translateProducts", counts[0]);
            // Reloads the visible page so fixed names show up.
            await LoadAsync();
        }
    }

    // كشف العربي والإنجليزي
    private static bool HasArabic(string? s) => !string.IsNullOrEmpty(s) && s.Any(ch => ch is >= '\u0600' and <= '\u06FF');
    /// <summary>
    /// Only ASCII letters count as Latin, so accented letters and digits do not.
    /// </summary>
    private static bool HasLatin(string? s) => !string.IsNullOrEmpty(s) && s.Any(ch =>
        (ch is >= 'a' and <= 'z') || (ch is >= 'A' and <= 'Z'));

    /// <summary>
    /// المحتوى «سليم» لما: الاسم العربي فيه عربي، والاسم الإنجليزي فيه حروف إنجليزية بدون عربي ومختلف عن العربي،
    /// والوصف مطابق (لو فيه وصف عربيّ فالوصف الإنجليزي لازم يكون موجود، والوصف العربي مش لاتيني بالكامل).
    /// </summary>
    private static bool NeedsNormalize(string arName, string arDesc, string enName, string enDesc)
    {
        // لو الاسمين مفيهمش أي حروف عربي ولا إنجليزي، مفيش حاجة نترجمها.
        if (!HasArabic(arName) && !HasLatin(arName) && !HasArabic(enName) && !HasLatin(enName)) return false;

        // Despite its name this is true when the Arabic name contains Arabic letters, meaning the
        // Arabic name is acceptable.
        bool arMissing = HasArabic(arName);
        // True when the English name has Latin letters, no Arabic letters, and differs from the
        // Arabic name after trimming, meaning the English name is acceptable.
        bool enMissing = HasLatin(enName) && !HasArabic(enName) && !string.Equals(enName.Trim(), arName.Trim(), StringComparison.Ordinal);
        // Either name unacceptable means a fix is needed. Example: Arabic name "Shirt" has no
        // Arabic letters, so this returns true. Arabic name "123" with an empty English name has
        // no letters at all and already returned false above.
        if (!arMissing || !enMissing) return true;

        // مع عربي معروف ودايمًا إنجليزي: نشوف الوصف
        bool arDescProblem = HasArabic(arDesc) && string.IsNullOrWhiteSpace(enDesc);        // وصف عربي بدون مقابل إنجليزي
        // Example: Arabic name "قميص", English name "Shirt", Arabic description "Cotton" is
        // non-blank, Latin and has no Arabic, so a fix is needed even though both names are fine.
        bool enDescProblem = !string.IsNullOrWhiteSpace(arDesc) && HasLatin(arDesc) && !HasArabic(arDesc); // «عربي» وصفه كله لاتيني = مكسور
        // With both names fine, a fix is needed only for an Arabic description lacking an English
        // one or an Arabic description written entirely in Latin.
        return arDescProblem || enDescProblem;
    }

    /// <summary>
    /// Deletes every product in the store after a full-permission check, the busy guard, a
    /// connection check and a typed-phrase confirmation, working page by page until the store
    /// returns no products.
    /// </summary>
    private async void DeleteAll_Click(object sender, RoutedEventArgs e)
    {
        if (ServiceHost.Employee.DenyAndWarn("products", PermLevel.Full))
            return;
        // The permission check comes before the busy check, so users without rights get the
        // warning even while another job runs.
        if (_bulkCts is not null) return;
        if (!ServiceHost.Session.IsConnected)
        {
            MessageDialog.Show("المتجر غير مربوط.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // تأكيد بكتابة عبارة، بدل نافذة Yes/No سهلة الضغط لعملية مفيهاش رجوع
        var confirm = new ConfirmTextWindow(
            "حذف جميع المنتجات",
            "هتحذف كل منتجات المتجر نهائيًا، مفيش رجوع. قد تكون آلاف المنتجات. لو متأكد تمامًا، اكتب العبارة بالأسفل.",
            "حذف كل المنتجات") { Owner = Window.GetWindow(this) };
        if (confirm.ShowDialog() != true)
            return;

        _bulkCts = new CancellationTokenSource();
        var ct = _bulkCts.Token;
        BulkCancelButton.Visibility = Visibility.Visible;
        DeleteAllButton.IsEnabled = false;
        SetLoading(true);

        int deleted = 0, failed = 0;
        try
        {
            // Cancellation is checked before each new page as well as inside the parallel loop.
            while (!ct.IsCancellationRequested)
            {
                // Always asks for page 1, because deleting the current batch moves the following
                // products onto the first page.
                var page = await ServiceHost.Api.ListProductsAsync(1, 50);
                if (page.Items.Count == 0) break;

                // حذف متوازٍ بستّة طلبات في وقت واحد بدل التسلسل (المتجر الكبير كان هياخد ساعات).
                var bag = new[] { 0, 0 };   // [0]=نجاح [1]=فشل
                // Up to six deletions run concurrently, each catching its own failure so one error
                // does not stop the batch.
                await ParallelForEachAsync(page.Items, 6, async item =>
                {
                    try
                    {
                        await ServiceHost.Api.DeleteProductAsync(item.Id);
                        Interlocked.Increment(ref bag[0]);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"حذف جماعي: فشل المنتج {item.Id}، {ex.Message}");
                        Interlocked.Increment(ref bag[1]);
                    }
                }, ct);
                // The batch counters are read only after ParallelForEachAsync has awaited every
                // task, so the plain reads here see all increments.
                deleted += bag[0];
                failed += bag[1];
                BusyText.Text = $"حذف {deleted}{(failed > 0 ? $" · فشل {failed}" : "")} …";

                // حماية من حلقة لا نهائية: لو الصفحة كلها فشلت
                if (bag[0] == 0 && bag[1] > 0) break;
            }

            // Reached on a normal loop exit; a stop requested between pages ends the loop without
            // an exception, so this branch reports it.
            if (ct.IsCancellationRequested)
                _main.ShowToast($"تم الإيقاف، اتحذف {deleted} منتج", true);
            else if (failed == 0)
                _main.ShowToast($"تم حذف كل المنتجات ({deleted})", true);
            else
                MessageDialog.Show($"اتحذف {deleted}، وفشل {failed}. تقدر تجرّب تاني لو لسه في منتجات.",
                    "اكتمل", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (OperationCanceledException)
        {
            _main.ShowToast($"تم الإيقاف، اتحذف {deleted} منتج", true);
        }
        catch (Exception ex)
        {
            MessageDialog.Show($"تعذّر الحذف:\n{ex.Message}", "خطأ",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _bulkCts?.Dispose();
            _bulkCts = null;
            BulkCancelButton.Visibility = Visibility.Collapsed;
            BusyText.Text = "جارٍ التحميل...";
            DeleteAllButton.IsEnabled = true;
            SetLoading(false);
            // Back to page 1 since the previous page number may no longer exist.
            _currentPage = 1;
            await LoadAsync();
        }
    }

    /// <summary>تشغيل مهام متوازٍ بحدّ تزامن (SemaphoreSlim) وإلغاء تعاوني.</summary>
    private static async Task ParallelForEachAsync<T>(IEnumerable<T> items, int concurrency,
        Func<T, Task> action, CancellationToken ct)
    {
        // Runs the action for each item with at most concurrency running at once and waits for all
        // started tasks before returning, so the semaphore is not disposed while actions still use
        // it. Task.WhenAll rethrows failures from the actions, so callers catch inside the action
        // whatever they do not want to end the whole run.
        using var sem = new SemaphoreSlim(concurrency);
        var tasks = new List<Task>();
        try
        {
            foreach (var item in items)
            {
                // Cancellation is checked both before waiting for a slot and while waiting, so no
                // new item starts after a stop.
                ct.ThrowIfCancellationRequested();
                await sem.WaitAsync(ct);
                var local = item;
                // The slot is released in finally, so a failing action never permanently reduces
                // the concurrency.
                tasks.Add(Task.Run(async () =>
                {
                    try { await action(local); }
                    finally { sem.Release(); }
                }, ct));
            }
        }
        finally { await Task.WhenAll(tasks); }   // الإيقاف ينتظر المهام الشغّالة قبل التخلّص من السيمافور
    }

    // =================== حالة واجهة التحميل ===================
    private void SetLoading(bool on) =>
        LoadingOverlay.Visibility = on ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The action button, which leads to settings, is shown only when the caller asks for it.
    /// </summary>
    private void ShowEmpty(string text, bool showAction = false)
    {
        EmptyText.Text = text;
        EmptyState.Visibility = Visibility.Visible;
        EmptyAction.Visibility = showAction ? Visibility.Visible : Visibility.Collapsed;
    }

    private void HideEmpty() => EmptyState.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Items of the category combo; ToString returns the name so the combo can display the item
    /// directly.
    /// </summary>
    private sealed record CategoryOption(string Name, long? Id)
    {
        public override string ToString() => Name;
    }
}
