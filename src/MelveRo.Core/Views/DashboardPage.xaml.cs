/*
 * Fills the dashboard's welcome line and KPI cards each time the page loads. License info is read
 * locally and shown on its own. When the session is not connected, the product, order and revenue
 * cards show a dash. Otherwise, products and last-seven-day orders are requested concurrently, and
 * each card falls back to a dash independently on failure. A loading overlay covers the whole
 * load.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using MelveRo.Core.Services.Reports;

namespace MelveRo.Core.Views;

/// <summary>
/// لوحة التحكم: ترحيب باسم المتجر + بطاقات KPI (عدد المنتجات / الطلبات خلال آخر 7 أيام
/// / الإيرادات / حالة الترخيص) + روابط سريعة لباقي الصفحات.
/// </summary>
public partial class DashboardPage : System.Windows.Controls.Page
{
    private readonly MainWindow _main;

    public DashboardPage(MainWindow main)
    {
        InitializeComponent();
        _main = main;
        // Runs on every Loaded, so navigating back to the page reloads all figures.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // The finally block hides the overlay on every exit, including the early return for a
        // disconnected session.
        SetLoading(true);
        try
        {
            var profile = ServiceHost.Session;
            WelcomeText.Text = string.IsNullOrWhiteSpace(profile.StoreName)
                ? "نظرة عامة على متجرك"
                : $"أهلًا، {profile.StoreName}";

            try
            {
                // License errors are caught here so they only blank the license card.
                var li = ServiceHost.License.GetLocalInfo();
                if (li is null)
                {
                    KpiLicense.Text = "غير مفعّل";
                }
                else
                {
                    // License types other than the two known ones are shown as their raw text.
                    var typeLabel = li.LicenseType switch
                    {
                        "subscription" => "اشتراك",
                        "lifetime" => "مدى الحياة",
                        var other => other,
                    };
                    // A positive MaxProducts marks a trial. For example, 50 appends " · تجريبي (حد
                    // 50)", while 0 appends nothing.
                    var trialSuffix = li.MaxProducts > 0 ? $" · تجريبي (حد {li.MaxProducts})" : "";
                    // The expiry date goes on a new line and is converted to local time before
                    // formatting.
                    var expiryLine = li.SubscriptionEnd.HasValue
                        ? $"\nينتهي: {li.SubscriptionEnd.Value.LocalDateTime:yyyy-MM-dd}"
                        : "";
                    KpiLicense.Text = typeLabel + trialSuffix + expiryLine;
                }
            }
            catch
            {
                KpiLicense.Text = "—";
            }

            if (!profile.IsConnected)
            {
                NotConnected.Visibility = Visibility.Visible;
                KpiProducts.Text = "—";
                KpiOrders.Text = "—";
                KpiRevenue.Text = "—";
                return;
            }

            // تحميل متوازٍ: منتجات الصفحة 1 (عدد فقط — بنعتمد رقم الإجمالي) + طلبات الـ7
            // أيام الأخيرة، كل واحدة مستقلة عن نجاح/فشل التانية.
            var productsTask = ServiceHost.Api.ListProductsAsync(1, 1);
            // Both requests are started before either is awaited, so they run concurrently. The
            // products call asks for one item because only its Total is used.
            var since = DateTime.Now.AddDays(-7);
            var ordersTask = ServiceHost.Api.FetchOrdersForReportAsync(since, 20, null, System.Threading.CancellationToken.None);

            try
            {
                // Each task is awaited in its own try, so a products failure does not blank the
                // order cards, and the reverse.
                var pageOne = await productsTask;
                KpiProducts.Text = pageOne.Total.ToString();
            }
            catch
            {
                KpiProducts.Text = "—";
            }

            try
            {
                var fetched = await ordersTask;
                // نفس استبعاد الطلبات الملغاة اللي بتطبّقه صفحة التقارير على العدّاد والإيرادات.
                var count = fetched.Rows.Where(r => !ReportsData.IsCanceled(r.StatusSlug, r.StatusName)).ToList();
                KpiOrders.Text = count.Count.ToString();
                // Revenue is labelled with the first kept row's currency, or left without a label
                // when no rows remain.
                var currency = count.FirstOrDefault()?.Currency ?? "";
                // The format "0.##" drops trailing zeros and adds no grouping: 1234.50 shows as
                // "1234.5", and 1200 as "1200".
                KpiRevenue.Text = $"{count.Sum(r => r.Total):0.##} {currency}";
            }
            catch
            {
                KpiOrders.Text = "—";
                KpiRevenue.Text = "—";
            }
        }
        finally
        {
            SetLoading(false);
        }
    }

    private void SetLoading(bool on) =>
        LoadingOverlay.Visibility = on ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// These click handlers only delegate navigation to the main window.
    /// </summary>
    private void GoProducts_Click(object sender, RoutedEventArgs e) => _main.GoToProducts();
    private void GoImport_Click(object sender, RoutedEventArgs e) => _main.GoToImport();
    private void GoHealth_Click(object sender, RoutedEventArgs e) => _main.GoToHealth();
    private void GoReports_Click(object sender, RoutedEventArgs e) => _main.GoToReports();
    private void GoOrders_Click(object sender, RoutedEventArgs e) => _main.GoToOrders();
}
