/*
 * Shows one page of abandoned carts from the store API, or from demo data, through a ListPageHost
 * that holds the loaded list, the loading state and the empty-state text. Paging, keyword search,
 * the refresh button and store sync hints all go through LoadAsync. Its completion callback then
 * reapplies the local filter, the stats and the pager. The two check-box filters act only on the
 * loaded page, while the CSV export fetches every backend page itself. WhatsApp and copy-link
 * actions are gated on the employee's edit right for "carts", but opening a cart link is not.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using MelveRo.Core.Models;
using MelveRo.Core.Services;
using MelveRo.Core.Services.Demo;

namespace MelveRo.Core.Views;

/// <summary>
/// شاشة السلات المتروكة.
/// </summary>
public partial class AbandonedCartsPage : Page
{
    private readonly MainWindow _main;
    private readonly Controls.ListPageHost<AbandonedCart> _host;
    private readonly bool _canContact;
    /// <summary>
    /// Reads the host's list on every access, so it always reflects the most recent load.
    /// </summary>
    private List<AbandonedCart> _all => _host.All;
    private readonly ObservableCollection<AbandonedCart> _view = new();

    /// <summary>
    /// Page size for on-screen paging only; the export requests 50 per call.
    /// </summary>
    private const int PerPage = 25;
    /// <summary>
    /// Backend-reported total, which can exceed the number of carts loaded on this page.
    /// </summary>
    private int _totalCount;

    private string _keyword = "";
    private int _page = 1;
    private int _totalPages = 1;

    public AbandonedCartsPage(MainWindow main)
    {
        _main = main;
        InitializeComponent();
        CartsList.ItemsSource = _view;
        _host = new Controls.ListPageHost<AbandonedCart>(_view, CartsList, EmptyText, RefreshButton);

        // Read once per page instance, so a permission change takes effect only when a new page is
        // created.
        _canContact = ServiceHost.Employee.Current.CanEdit("carts");

        Loaded += async (_, _) =>
        {
            // Removing before adding keeps a repeated Loaded event, for example when navigating
            // back, from attaching the handler twice.
            ServiceHost.StoreEvents.SyncHint -= OnStoreSyncHint;
            ServiceHost.StoreEvents.SyncHint += OnStoreSyncHint;
            // Loads only when the list is empty, so returning to the page keeps the current page,
            // keyword and filters.
            if (_all.Count == 0)
                await LoadAsync();
        };
        Unloaded += (_, _) => ServiceHost.StoreEvents.SyncHint -= OnStoreSyncHint;
    }

    private void OnStoreSyncHint(StoreEventDto dto)
    {
        if (dto.Kind != "cart") return;
        // The hint may arrive off the UI thread, so the reload is marshalled to the dispatcher. It
        // is skipped while a load is running or the page is not shown.
        Dispatcher.Invoke(async () =>
        {
            if (!_host.IsLoading && IsLoaded)
                await LoadAsync();
        });
    }

    private Task LoadAsync() => _host.LoadAsync(
        async () =>
        {
            var page = DemoData.Enabled
                ? DemoData.Carts()
                : await ServiceHost.Api.ListAbandonedCartsAsync(_page, PerPage, _keyword);
            // Page numbers are taken from the response rather than the request. TotalPages is
            // clamped to 1, so an empty result still reads "page 1 of 1".
            _page = page.CurrentPage;
            _totalPages = Math.Max(page.TotalPages, 1);
            _totalCount = page.Total;
            return page.Items;
        },
        () => { ApplyFilter(); UpdateStats(); UpdatePager(); },
        "المتجر غير مربوط.\nاربط المتجر أولًا لعرض السلات المتروكة.",
        "تعذّر جلب السلات المتروكة");

    private void UpdateStats()
    {
        // Example: with 25 carts loaded and a total of 60, this shows "25 من 60". When the total
        // is no larger than the loaded count, it shows the count alone.
        StatCount.Text = _totalCount <= _all.Count
            ? _all.Count.ToString()
            : $"{_all.Count} من {_totalCount}";  // المجموع متاح، المحمَّل بعضه
        // The sum is labelled with the first non-empty currency found. Trim drops the trailing
        // space when no cart has a currency.
        var currency = _all.FirstOrDefault(c => c.Currency.Length > 0)?.Currency ?? "";
        StatValue.Text = _all.Count == 0
            ? "—"
            : $"{_all.Sum(c => c.Total):0.##} {currency}".Trim();
        StatContactable.Text = _all.Count(c => c.CanContact).ToString();
    }

    private void UpdatePager()
    {
        PageLabel.Text = $"صفحة {_page} من {_totalPages}";
        PrevButton.IsEnabled = _page > 1;
        NextButton.IsEnabled = _page < _totalPages;
        // The note appears only when there are several pages, because the filters see just the
        // current page.
        FilterNote.Text = _totalPages > 1 ? "المرشّحات على الصفحة الحالية" : "";
    }

    private void ApplyFilter()
    {
        // Ascending age puts the most recently abandoned carts first.
        var filtered = _all.Where(Matches).OrderBy(c => c.AgeMinutes);
        _host.Show(
            filtered,
            "مفيش سلات متروكة حاليًا 🎉",
            "مفيش سلات مطابقة للمرشّح الحالي.");
    }

    private bool Matches(AbandonedCart c)
    {
        // The contactable filter takes precedence, so when both boxes are checked the 24-hour
        // (1440-minute) filter is ignored.
        if (FilterContactable.IsChecked == true) return c.CanContact;
        if (FilterFresh.IsChecked == true) return c.AgeMinutes <= 1440;
        return true;
    }

    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        // Check-box events can fire during InitializeComponent, before the list exists on screen.
        if (!IsLoaded) return;
        ApplyFilter();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private async void Search_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        _keyword = SearchBox.Text.Trim();
        // A new keyword restarts from page 1, since the old page number may not exist in the new
        // results.
        _page = 1;
        await LoadAsync();
    }

    private async void Prev_Click(object sender, RoutedEventArgs e)
    {
        if (_page <= 1) return;
        _page--;
        await LoadAsync();
    }

    private async void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_page >= _totalPages) return;
        _page++;
        await LoadAsync();
    }

    /// <summary>
    /// بيرجع كل السلات المتروكة في الملف مش الصفحة المعروضة بس.
    /// المرشّح الظاهر (له فرصة تواصل / ٢٤ ساعة) فلترة محلية على الصفحة الحالية،
    /// فالملف بيتجمع من الباك إند كامل صفحة ورا صفحة.
    /// </summary>
    private async void ExportAll_Click(object sender, RoutedEventArgs e)
    {
        if (!ServiceHost.Session.IsConnected)
        {
            _main.ShowToast("المتجر غير مربوط.", false);
            return;
        }
        if (_host.IsLoading) return;

        var dlg = new SaveFileDialog
        {
            Title = "تصدير السلات المتروكة",
            Filter = "ملف CSV (*.csv)|*.csv",
            FileName = $"abandoned-carts-{DateTime.Now:yyyy-MM-dd}.csv",
        };
        if (dlg.ShowDialog() != true) return;

        // The busy scope lasts until the method returns, so refreshes and sync reloads are held
        // off for the whole export.
        using var _ = _host.Busy();
        ExportButton.IsEnabled = false;
        RefreshButton.IsEnabled = false;
        try
        {
            var all = new List<AbandonedCart>();
            var page = 1;
            var totalPages = 1;
            do
            {
                // Applies the search keyword but not the check-box filters. This call goes
                // straight to the API, even in demo mode.
                var res = await ServiceHost.Api.ListAbandonedCartsAsync(page, 50, _keyword);
                all.AddRange(res.Items);
                totalPages = Math.Max(res.TotalPages, 1);
                _main.ShowToast($"جاري التصدير… {all.Count} سلة", true);
            }
            while (++page <= totalPages && page <= 200);

            var sb = new StringBuilder();
            // The column order here must match the argument order of the string.Join below.
            sb.AppendLine("العميل,الجوّال,البريد,المدينة,الإجمالي,العملة,عدد الأصناف,عمر السلة,الكوبون,رابط إتمام السلة");
            foreach (var c in all)
                sb.AppendLine(string.Join(",",
                    Csv(c.CustomerName), Csv(c.Mobile), Csv(c.Email), Csv(c.City),
                    c.Total.ToString("0.##"), Csv(c.Currency), c.ItemsCount.ToString(),
                    Csv(c.AgeText), Csv(c.CouponCode), Csv(c.CheckoutUrl)));

            // UTF8Encoding(true) writes a byte-order mark, so spreadsheet programs read the Arabic
            // text as UTF-8.
            await File.WriteAllTextAsync(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
            _main.ShowToast($"تم تصدير {all.Count} سلة ✓");
        }
        catch (Exception ex)
        {
            _main.ShowToast("تعذّر التصدير: " + ex.Message, false);
        }
        finally
        {
            ExportButton.IsEnabled = true;
            RefreshButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Null becomes empty. A field containing a quote, comma or newline is wrapped in quotes with
    /// inner quotes doubled, so a"b,c becomes "a""b,c".
    /// </summary>
    private static string Csv(string s)
    {
        s ??= "";
        return s.Contains('"') || s.Contains(',') || s.Contains('\n')
            ? "\"" + s.Replace("\"", "\"\"") + "\""
            : s;
    }

    // ---------------------------------------------------------------- actions

    private bool AllowContact()
    {
        // When the user lacks the right, it shows a view-only toast and returns false, and the
        // caller stops.
        if (_canContact) return true;
        _main.ShowToast("صلاحيتك على السلات المتروكة «عرض فقط».", false);
        return false;
    }

    /// <summary>
    /// يفتح رابط واتساب الجاهز للسلة، ولو مفيش رقم جوّال ينسخ رابط إتمام السلة.
    /// </summary>
    private void WhatsApp_Click(object sender, RoutedEventArgs e)
    {
        if (!AllowContact()) return;
        // The row template's button carries its cart in Tag. Any other sender is ignored.
        var cart = (sender as Button)?.Tag as AbandonedCart;
        if (cart == null) return;

        var url = cart.WhatsAppUrl;
        // An empty WhatsApp link means the cart has no mobile number, so the checkout link is
        // copied instead.
        if (string.IsNullOrEmpty(url))
        {
            CopyToClipboard(cart.CheckoutUrl, "مفيش رقم جوّال، اتنسخ رابط السلة عشان تبعته بالبريد.");
            return;
        }

        OpenUrl(url);
    }

    private void CopyLink_Click(object sender, RoutedEventArgs e)
    {
        if (!AllowContact()) return;
        var cart = (sender as Button)?.Tag as AbandonedCart;
        if (cart == null) return;
        CopyToClipboard(cart.CheckoutUrl, "اتنسخ رابط إتمام السلة.");
    }

    private void Row_Click(object sender, MouseButtonEventArgs e)
    {
        // RowInteraction decides whether this click counts as activating the row. Carts without a
        // checkout link do nothing.
        if (!RowInteraction.IsRowActivation(e)) return;
        var cart = (sender as FrameworkElement)?.Tag as AbandonedCart;
        if (cart != null && cart.HasCheckoutLink)
            OpenUrl(cart.CheckoutUrl);
    }

    private void OpenCart_Click(object sender, RoutedEventArgs e)
    {
        var cart = (sender as Button)?.Tag as AbandonedCart;
        if (cart == null) return;
        OpenUrl(cart.CheckoutUrl);
    }

    private void CopyToClipboard(string text, string okMessage)
    {
        // A blank link shows a "no link" toast instead of clearing the clipboard.
        if (string.IsNullOrWhiteSpace(text)) { _main.ShowToast("مفيش رابط لهذه السلة.", false); return; }
        try
        {
            // Clipboard.SetText can throw when another process holds the clipboard, which is
            // reported as a toast.
            Clipboard.SetText(text);
            _main.ShowToast(okMessage, true);
        }
        catch
        {
            _main.ShowToast("تعذّر النسخ للحافظة.", false);
        }
    }

    private void OpenUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        try
        {
            // UseShellExecute hands the URL to the system's default handler, such as the browser,
            // instead of running it as an executable.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _main.ShowToast("تعذّر فتح الرابط: " + ex.Message, false);
        }
    }
}
