/*
 * Shows the store's shipments one page at a time, with open/returns/done filters and totals, and
 * opens or copies tracking details. ListPageHost owns the loaded list, the observable view bound
 * to the list control and the empty and error messages, so loading and display go through it.
 * LoadAsync fetches a page from demo data or the API, updates the pager, then runs ApplyFilter and
 * UpdateStats. A store sync hint of kind "shipment" reloads the page while it is shown.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using MelveRo.Core.Models;
using MelveRo.Core.Services;
using MelveRo.Core.Services.Demo;
using MelveRo.Core.Views.Controls;

namespace MelveRo.Core.Views;

/// <summary>سنترال الشحنات — قائمة الشحنات،
/// وفتح رابط التتبّع في المتصفح الافتراضي.</summary>
public partial class ShipmentsPage : Page
{
    private readonly MainWindow _main;
    private readonly ListPageHost<Shipment> _host;
    /// <summary>
    /// Reads the host's current list on each access, so it always reflects the latest load.
    /// </summary>
    private List<Shipment> _all => _host.All;
    private readonly System.Collections.ObjectModel.ObservableCollection<Shipment> _view = new();
    /// <summary>
    /// Starts at page 1 and is replaced by the page the server reports after each load.
    /// </summary>
    private int _page = 1;

    public ShipmentsPage(MainWindow main)
    {
        _main = main;
        InitializeComponent();
        List.ItemsSource = _view;
        _host = new ListPageHost<Shipment>(_view, List, EmptyText, RefreshButton);
        PagerBar.PageChanged += async p => { _page = p; await LoadAsync(); };
        Loaded += async (_, _) =>
        {
            // Removing before adding keeps one subscription when Loaded fires again after
            // navigating back.
            ServiceHost.StoreEvents.SyncHint -= OnStoreSyncHint;
            ServiceHost.StoreEvents.SyncHint += OnStoreSyncHint;
            // Fetches only on first show; later visits keep the list already loaded.
            if (_all.Count == 0) await LoadAsync();
        };
        Unloaded += (_, _) => ServiceHost.StoreEvents.SyncHint -= OnStoreSyncHint;
    }

    private void OnStoreSyncHint(StoreEventDto dto)
    {
        if (dto.Kind != "shipment")
            return;
        // Hints may arrive off the UI thread; a load already in progress or an unloaded page skips
        // the reload.
        Dispatcher.Invoke(async () =>
        {
            if (!_host.IsLoading && IsLoaded)
                await LoadAsync();
        });
    }

    private Task LoadAsync() => _host.LoadAsync(async () =>
    {
        var page = DemoData.Enabled
            ? DemoData.Shipments()
            : await ServiceHost.Api.ListShipmentsAsync(_page);
        _page = page.CurrentPage;
        PagerBar.Update(page.CurrentPage, page.TotalPages, $"{page.Total} شحنة");
        return page.Items;
    }, () => { ApplyFilter(); UpdateStats(); }, "المتجر غير مربوط.\nاربط المتجر أولًا لعرض الشحنات.", "تعذّر جلب الشحنات");

    private void UpdateStats()
    {
        StatTotal.Text = _all.Count.ToString();
        StatOpen.Text = _all.Count(s => !s.IsClosed).ToString();
        // Uses the first non-empty currency; with none, Trim drops the trailing space, so 12.5
        // shows as "12.5".
        var cur = _all.FirstOrDefault(s => s.Currency.Length > 0)?.Currency ?? "";
        var cost = _all.Sum(s => s.Cost);
        StatCost.Text = cost <= 0 ? "—" : $"{cost:0.##} {cur}".Trim();
    }

    private void ApplyFilter() => _host.Show(
        _all.Where(Matches).OrderBy(s => s.IsClosed),
        "مفيش شحنات بعد.",
        "مفيش شحنات مطابقة للمرشّح.");

    private bool Matches(Shipment s)
    {
        // The first checked filter wins; with none checked every shipment matches.
        if (FilterOpen.IsChecked == true) return !s.IsClosed;
        if (FilterReturns.IsChecked == true) return s.IsReturn;
        if (FilterDone.IsChecked == true) return s.IsClosed;
        return true;
    }

    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        // Checked events can fire during InitializeComponent, before _host exists.
        if (!IsLoaded) return;
        ApplyFilter();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private void CopyTracking_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not Shipment s) return;
        try
        {
            Clipboard.SetText(s.TrackingNumber);
            _main.ShowToast("اتنسخ رقم التتبّع.");
        }
        catch
        {
            _main.ShowToast("تعذّر النسخ للحافظة.", false);
        }
    }

    private void Row_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!RowInteraction.IsRowActivation(e)) return;
        if ((sender as FrameworkElement)?.Tag is Shipment s && s.HasTrackingUrl)
            OpenTracking(s);
    }

    private void Track_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is Shipment s && s.HasTrackingUrl)
            OpenTracking(s);
    }

    private void OpenTracking(Shipment s)
    {
        try
        {
            // Shell execution lets the system open the URL in its default browser.
            Process.Start(new ProcessStartInfo(s.TrackingUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _main.ShowToast("تعذّر فتح رابط التتبّع: " + ex.Message, false);
        }
    }

}
