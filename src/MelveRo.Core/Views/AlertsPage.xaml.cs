/*
 * Shows store events from ServiceHost.StoreEvents.Items, leaving out silent ones, filtered by kind
 * and paged 20 at a time into the bound _view collection. The page subscribes to the source
 * collection when loaded and unsubscribes when unloaded, and each change rebuilds the current page
 * through ApplyFilter. Opening the page marks all events as seen. Clicking a row navigates through
 * MainWindow to the related order, product or list page.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelveRo.Core.Models;
using MelveRo.Core.Services;
using MelveRo.Core.Services.Demo;

namespace MelveRo.Core.Views
{
    public partial class AlertsPage : Page
    {
        private readonly MainWindow _main;
        /// <summary>
        /// Holds only the rows of the current page. ApplyFilter rebuilds it completely each time.
        /// </summary>
        private readonly ObservableCollection<StoreEventDto> _view = new();
        /// <summary>
        /// Takes one of the values "all", "order", "stock" or "cart", which Filter_Changed sets
        /// from the radio buttons.
        /// </summary>
        private string _filter = "all";

        public AlertsPage(MainWindow main)
        {
            _main = main; InitializeComponent();
            AlertsList.ItemsSource = _view;
            PagerBar.PageSize = 20;
            PagerBar.PageChanged += _ => ApplyFilter();
            Loaded += async (_, _) =>
            {
                // The handler is removed before it is added, so returning to the page and
                // triggering Loaded again never subscribes it twice.
                ServiceHost.StoreEvents.Items.CollectionChanged -= OnSourceChanged;
                ServiceHost.StoreEvents.Items.CollectionChanged += OnSourceChanged;
                // Demo events are seeded only into an empty collection. Because the handler is
                // already subscribed, each Add also triggers ApplyFilter.
                if (DemoData.Enabled && ServiceHost.StoreEvents.Items.Count == 0)
                    foreach (var d in DemoData.Events()) ServiceHost.StoreEvents.Items.Add(d);
                ApplyFilter();
                await ServiceHost.StoreEvents.MarkAllSeenAsync(); // فتح الصفحة = رأيتها
            };
            Unloaded += (_, _) => ServiceHost.StoreEvents.Items.CollectionChanged -= OnSourceChanged;
        }

        private void OnSourceChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
            => Dispatcher.Invoke(ApplyFilter);

        private void ApplyFilter()
        {
            // The list is counted before paging, so the empty text and the total label reflect
            // every matching event, not just one page. For example, 45 matches give three pages of
            // 20, 20 and 5.
            var items = ServiceHost.StoreEvents.Items.Where(i => !i.Silent && Matches(i)).ToList();
            _view.Clear();
            foreach (var d in PagerBar.Slice(items, $"{items.Count} تنبيه")) _view.Add(d);
            EmptyText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            AlertsList.Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        // ضغطة على التنبيه تفتح الكيان المعنيّ
        private async void Alert_Click(object sender, MouseButtonEventArgs e)
        {
            if (!RowInteraction.IsRowActivation(e)) return;
            if ((sender as FrameworkElement)?.Tag is not StoreEventDto item || !item.CanOpen) return;
            // A failed parse leaves id at 0, which sends orders and products to their list pages
            // instead of a single item.
            long.TryParse(item.EntityId, out var id);
            // An unknown Kind matches no case, so the click does nothing.
            switch (item.Kind)
            {
                case "order": if (id > 0) await _main.OpenOrderAsync(id); else _main.GoToOrders(); break;
                case "product": if (id > 0) _main.OpenProduct(id); else _main.GoToProducts(); break;
                case "cart": _main.GoToCarts(); break;
                case "review": _main.GoToReviews(); break;
                case "shipment": _main.GoToShipments(); break;
                case "customer": _main.GoToReports(); break;
            }
        }

        /// <summary>
        /// The "stock" filter shows events whose Kind is "product".
        /// </summary>
        private bool Matches(StoreEventDto e) => _filter switch
        {
            "order" => e.Kind == "order",
            "stock" => e.Kind == "product",
            "cart" => e.Kind == "cart",
            _ => true
        };

        private void Filter_Changed(object sender, RoutedEventArgs e)
        {
            // Checked events raised before the page has loaded are ignored, for example when XAML
            // sets the initial radio state.
            if (!IsLoaded) return;
            // The pager goes back to the first page so a smaller filtered list is not shown past
            // its end.
            PagerBar.Reset();
            // The first checked option wins. If none is checked, the filter is "all".
            _filter = FilterOrders.IsChecked == true ? "order"
                : FilterStock.IsChecked == true ? "stock"
                : FilterCarts.IsChecked == true ? "cart" : "all";
            ApplyFilter();
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshButton.IsEnabled = false;
            try { await ServiceHost.StoreEvents.CatchUpAsync(); }
            catch (Exception ex) { Logger.LogException("AlertsRefresh", ex); _main.ShowToast("تعذّر تحديث التنبيهات: " + ex.Message, false); }
            finally { RefreshButton.IsEnabled = true; }
            // The list is rebuilt even when the catch-up fails, showing whatever the collection
            // holds at that point.
            ApplyFilter();
        }

        /// <summary>
        /// This only marks events as seen. It does not rebuild the list.
        /// </summary>
        private async void MarkSeen_Click(object sender, RoutedEventArgs e)
            => await ServiceHost.StoreEvents.MarkAllSeenAsync();
    }
}
