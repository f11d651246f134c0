using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MelveRo.Core.Services;
using MelveRo.Core.Services.Auth;

namespace MelveRo.Core.Views;

/// <summary>
/// النافذة الرئيسية: قائمة الأقسام (AppModule.All حسب صلاحية العرض للموظف)، إطار الصفحات،
/// شارة المتجر المربوط، والإشعارات.
/// </summary>
public partial class MainWindow : Window
{
    private readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(4) };

    /// <summary>صفحة كل قسم.</summary>
    private readonly Dictionary<string, Func<Page>> _pages;

    /// <summary>فكّ المتجر والمفتاح معًا؛ البرنامج يرجع لشاشة الربط.</summary>
    public event Action? Detached;

    public MainWindow()
    {
        InitializeComponent();
        _pages = new()
        {
            [AppModule.Dashboard] = () => new DashboardPage(this),
            [AppModule.Products] = () => new ProductsPage(this),
            [AppModule.Categories] = () => new CategoriesPage(this),
            [AppModule.Orders] = () => new OrdersPage(this),
            [AppModule.Reports] = () => new ReportsPage(this),
            [AppModule.Health] = () => new StoreHealthPage(this),
            [AppModule.Import] = () => new ImportPage(this),
            [AppModule.Pos] = () => new PosPage(this),
            [AppModule.Returns] = () => new ReturnsPage(this),
            [AppModule.Chat] = () => new LiveChatPage(this),
            [AppModule.Settings] = () => new SettingsPage(this),
            [AppModule.Employees] = () => new EmployeesPage(this),
            [AppModule.Carts] = () => new AbandonedCartsPage(this),
            [AppModule.Reviews] = () => new ReviewsPage(this),
            [AppModule.Shipments] = () => new ShipmentsPage(this),
            [AppModule.Finance] = () => new ReportsFinancePage(this),
            [AppModule.Seo] = () => new SeoPage(this),
            [AppModule.Alerts] = () => new AlertsPage(this),
        };
        _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); ToastBar.Visibility = Visibility.Collapsed; };
        // الـ Frame ما بيورّثش لون النص للصفحة: كل صفحة تتعرض فيه تاخد لون الثيم.
        PageFrame.Navigated += (_, e) => (e.Content as Page)?.SetResourceReference(Page.ForegroundProperty, "TextBrush");
        BuildMenu();
        ServiceHost.Employee.Changed += OnEmployeeChanged;
        ServiceHost.StoreEvents.UnseenChanged += OnUnseenChanged;
        Closed += (_, _) =>
        {
            ServiceHost.Employee.Changed -= OnEmployeeChanged;
            ServiceHost.StoreEvents.UnseenChanged -= OnUnseenChanged;
        };
        RefreshConnectionStatus();
        GoTo(AppModule.Dashboard);
    }

    private void OnEmployeeChanged() => Dispatcher.Invoke(BuildMenu);
    private void OnUnseenChanged() => Dispatcher.Invoke(BuildMenu);

    /// <summary>الأقسام اللي يقدر الموظف يشوفها فقط؛ تتبني من جديد لما تتغيّر صلاحياته.</summary>
    private void BuildMenu()
    {
        MenuPanel.Children.Clear();
        foreach (var m in AppModule.All)
        {
            if (!_pages.ContainsKey(m.Key) || !ServiceHost.Employee.CanView(m.Key)) continue;
            var unseen = m.Key == AppModule.Alerts ? ServiceHost.StoreEvents.Unseen : 0;
            var b = new Button
            {
                Content = unseen > 0 ? $"{m.Label} ({unseen})" : m.Label,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 2, 0, 2),
                Tag = m.Key,
            };
            b.SetResourceReference(StyleProperty, "GhostButton");
            b.Click += (_, _) => GoTo(m.Key);
            MenuPanel.Children.Add(b);
        }
    }

    private void GoTo(string module)
    {
        if (!ServiceHost.Employee.CanView(module) || !_pages.TryGetValue(module, out var make)) return;
        Show(make());
    }

    private void Show(Page page)
    {
        PageFrame.Navigate(page);
        while (PageFrame.CanGoBack) PageFrame.RemoveBackEntry();
    }

    public void ShowToast(string message, bool ok = true)
    {
        ToastText.Text = message;
        ToastBar.SetResourceReference(Border.BorderBrushProperty, ok ? "AccentBrush" : "DangerBrush");
        ToastBar.Visibility = Visibility.Visible;
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    /// <summary>شارة المتجر في شريط العنوان من حالة الربط.</summary>
    public void RefreshConnectionStatus()
    {
        var s = ServiceHost.Session;
        StoreBadgeText.Text = s.IsConnected ? $"🟢 {s.StoreName ?? "المتجر"} · {AppText.Platform}" : $"🔴 غير مربوط · {AppText.Platform}";
    }

    public void GoToSettings() => GoTo(AppModule.Settings);
    public void GoToProducts() => GoTo(AppModule.Products);
    public void GoToOrders() => GoTo(AppModule.Orders);
    public void GoToReports() => GoTo(AppModule.Reports);
    public void GoToImport() => GoTo(AppModule.Import);
    public void GoToHealth() => GoTo(AppModule.Health);
    public void GoToCarts() => GoTo(AppModule.Carts);
    public void GoToReviews() => GoTo(AppModule.Reviews);
    public void GoToShipments() => GoTo(AppModule.Shipments);

    /// <summary>يفتح صفحة الطلبات على تفاصيل طلب.</summary>
    public async Task OpenOrderAsync(long orderId)
    {
        if (!ServiceHost.Employee.CanView(AppModule.Orders)) return;
        var page = new OrdersPage(this);
        Show(page);
        await page.OpenOrderAsync(orderId);
    }

    public void OpenProduct(long productId)
    {
        if (ServiceHost.Employee.CanView(AppModule.Products)) Show(new ProductEditPage(this, productId));
    }

    /// <summary>إعدادات قنوات المحادثة (الويدجت).</summary>
    public void ShowChannelsSettings()
    {
        if (ServiceHost.Employee.CanView(AppModule.Chat)) Show(new ChatSettingsPage(this));
    }

    public void ShowCashierSettings()
    {
        if (ServiceHost.Employee.CanView(AppModule.Pos)) Show(new CashierSettingsPage(this));
    }

    /// <summary>إعدادات الذكاء الاصطناعي (المزوّد والمفتاح).</summary>
    public void ShowAiSettings()
    {
        if (ServiceHost.Employee.CanView(AppModule.Settings)) Show(new AiSettingsPage(this));
    }

    public void ShowAbout() => Show(new AboutPage());

    /// <summary>فكّ المتجر والمفتاح معًا (بلا رجوع لواحد منهما لوحده)، ثم شاشة الربط كأول مرة.</summary>
    public Task DetachLicenseAsync()
    {
        ServiceHost.Session.Disconnect();
        ServiceHost.License.Deactivate();
        Detached?.Invoke();
        return Task.CompletedTask;
    }

    private void Theme_Click(object sender, RoutedEventArgs e) => ThemeManager.Toggle();

    /// <summary>إشعار سطح المكتب لحدث متجر؛ الضغط عليه يفتح الكيان كما في صفحة التنبيهات.</summary>
    public void Notify(StoreEventDto e)
    {
        if (e.Silent) return;
        new NotificationToast(e.Title, e.Body, e.CanOpen ? () => { Activate(); GoTo(AppModule.Alerts); } : null).Show();
    }
}
