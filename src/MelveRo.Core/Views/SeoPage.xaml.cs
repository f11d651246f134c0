/*
 * Drives a WPF SEO screen with three separate flows: requesting an official export from the
 * platform, loading, suggesting and saving the store's own SEO fields, and scanning products to
 * bulk-fill missing SEO. Store SEO loads each time the page raises Loaded. A dirty flag, set by
 * edits to the text boxes, stops that load from overwriting the user's text and is cleared only
 * after a successful save. The bulk flow runs Scan and then Apply; both share the busy flag, one
 * cancellation source and the row list owned by the list host, and Apply clears the results so the
 * user must scan again.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelveRo.Core.Controls;
using MelveRo.Core.Models;
using MelveRo.Core.Services;
using MelveRo.Core.Services.Demo;
using MelveRo.Core.Services.Seo;
using MelveRo.Core.Views.Controls;

namespace MelveRo.Core.Views;

/// <summary>شاشة «محركات البحث (SEO)»: فحص وملء جملة لأوصاف المنتجات الناقصة، وSEO المتجر نفسه.</summary>
public partial class SeoPage : Page
{
    /// <summary>عنصر نوع التصدير (النوع والاسم المعروض).</summary>
    private sealed record ExportChoice(string Type, string Label)
    {
        /// <summary>
        /// The combo box shows Label because it calls ToString when no template is set.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>
    /// Used to show toasts and handed to the product edit page.
    /// </summary>
    private readonly MainWindow _main;
    private readonly SeoBulk _bulk = new(ServiceHost.Api);
    private readonly ObservableCollection<SeoBulk.SeoRow> _view = new();
    private readonly ListPageHost<SeoBulk.SeoRow> _host;
    /// <summary>
    /// Reads the host's own list, so clearing or adding here changes what the host pages through;
    /// there is no second copy.
    /// </summary>
    private List<SeoBulk.SeoRow> _all => _host.All;   // مصدر واحد
    /// <summary>
    /// Replaced on every scan or apply, so Cancel always targets the most recent run.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set only through SetBusy and checked at the top of Scan and Apply to block a second run.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Read once at construction, so a permission change made later is not picked up by this page.
    /// </summary>
    private readonly bool _canWrite;
    private bool _storeSeoDirty;   // المستخدم عدّل الحقول — الجلب لا يكتب فوقها

    public SeoPage(MainWindow main)
    {
        _main = main;
        InitializeComponent();
        List.ItemsSource = _view;
        // Empty and placeholder messages for the list go through the host.
        _host = new ListPageHost<SeoBulk.SeoRow>(_view, List, EmptyText);
        PagerBar.PageSize = 25;
        // Any page change recomputes the filtered slice from the full scan results.
        PagerBar.PageChanged += _ => ApplyFilter();
        _canWrite = ServiceHost.Employee.Current.CanEdit("seo");

        // المنصات اللي مبتدعمش صفحة التقارير (مثل زد) بتخفي خانة التصدير الرسمي.
        if (ServiceHost.Api.ExportTypes.Count == 0) OfficialExportSection.Visibility = Visibility.Collapsed;
        ExportTypeBox.ItemsSource = ServiceHost.Api.ExportTypes
            .Select(t => new ExportChoice(t.Type, t.Label)).ToList();
        ExportTypeBox.SelectedIndex = 0;
        ExportFormatBox.ItemsSource = new[] { "xlsx", "csv" };
        ExportFormatBox.SelectedIndex = 0;

        // أي تعديل في الحقول يعلّم أن فيه تغييرات ما اتحفظتش.
        foreach (TextBox box in new[] { StoreTitleBox, StoreDescBox, StoreKeywordsBox })
            box.TextChanged += (_, _) => { if (IsLoaded) _storeSeoDirty = true; };

        Loaded += async (_, _) => await LoadStoreSeoAsync();
    }

    /// <summary>طلب التصدير الرسمي من المنصة — الملف بيوصل إيميل صاحب المتجر.</summary>
    private async void RequestExport_Click(object sender, RoutedEventArgs e)
    {
        if (!_canWrite) { _main.ShowToast("طلب التصدير يحتاج صلاحية «تعديل».", false); return; }
        if (ExportTypeBox.SelectedItem is not ExportChoice type) return;
        // Falls back to xlsx when no format is selected.
        string format = ExportFormatBox.SelectedItem as string ?? "xlsx";

        // The button is re-enabled in finally, so it comes back even when the request throws.
        RequestExportButton.IsEnabled = false;
        ExportStatus.Text = "جارٍ إرسال الطلب…";
        try
        {
            string note = await ServiceHost.Api.RequestExportAsync(type.Type, format);
            // A null note from the API is replaced with a generic confirmation.
            ExportStatus.Text = note ?? "تم إرسال الطلب.";
            _main.ShowToast($"{AppText.Platform} هتبعت الملف على بريد صاحب المتجر.", true);
        }
        catch (Exception ex)
        {
            ExportStatus.Text = ex.Message;
            _main.ShowToast("تعذّر طلب التصدير: " + ex.Message, false);
        }
        finally { RequestExportButton.IsEnabled = true; }
    }

    // ── SEO المتجر ────────────────────────────────────────────────

    /// <summary>يجيب SEO المتجر الحالي ويعبّي الخانات — اللي ظاهر في متجرك.</summary>
    private async Task LoadStoreSeoAsync()
    {
        // Demo mode skips the connection check and uses canned data.
        if (!ServiceHost.Session.IsConnected && !DemoData.Enabled)
        {
            StoreSeoStatus.Text = "المتجر غير مربوط.";
            return;
        }
        StoreSeo? seo = DemoData.Enabled
            ? DemoData.StoreSeo()
            : await ServiceHost.Api.TryGetStoreSeoAsync();
        // A null result means the platform gives no store SEO, so the whole section is hidden
        // rather than showing empty boxes.
        if (seo is null)
        {
            // المنصة مش واصلة (زد مثلًا) — نخفي القسم بدل ما نبيّن خانات كاذبة.
            StoreSeoSection.Visibility = Visibility.Collapsed;
            return;
        }
        // This check runs after the await, so text the user typed while the fetch was pending is
        // kept and only the status changes.
        if (_storeSeoDirty) { StoreSeoStatus.Text = "فيه تعديلات لسه ما اتحفظتش."; return; }
        // Matches on the field element's Name against the profile's list of unsupported sections.
        if (ServiceHost.Profile.UnsupportedSections.Contains(StoreKeywordsField.Name))
            StoreKeywordsField.Visibility = Visibility.Collapsed;

        StoreTitleBox.Text = seo.Title;
        StoreDescBox.Text = seo.Description;
        StoreKeywordsBox.Text = seo.Keywords;
        // The three assignments above fire TextChanged while IsLoaded is true, which sets the
        // flag, so it is reset here.
        _storeSeoDirty = false;   // التعبئة دي مش تعديل من المستخدم

        // الفاضي ده مهم: «فشل الجلب» و«مفيش SEO محفوظ» مختلفين.
        bool empty = (seo.Title + seo.Description + seo.Keywords).Trim().Length == 0;
        // Example: a title of "", a description of " " and keywords of "" concatenate to " ",
        // which trims to length 0 and shows the "nothing saved yet" message.
        StoreSeoStatus.Text = empty
            ? "مفيش SEO محفوظ لمتجرك بعد، اكتبه أو اضغط «اقترح بالذكاء الاصطناعي»."
            : $"محمّل من {AppText.Platform} ✓";
    }

    /// <summary>يقترح SEO للمتجر بالذكاء الاصطناعي مبني على منتجاته الفعلية.</summary>
    private async void AiStoreSeo_Click(object sender, RoutedEventArgs e)
    {
        if (!_canWrite) { _main.ShowToast("صلاحيتك على تحسين البحث «عرض فقط».", false); return; }
        if (!ServiceHost.AiTranslator.IsConfigured)
        { _main.ShowToast("مفيش مفتاح ذكاء اصطناعي، أضِفه من الإعدادات أولًا.", false); return; }
        string name = ServiceHost.Session.StoreName ?? "";
        if (name.Length == 0)
        { _main.ShowToast("مش عارفين اسم المتجر، اربط المتجر أولًا.", false); return; }

        AiStoreSeoButton.IsEnabled = false;
        StoreSeoStatus.Text = "جارٍ قراءة الكتالوج…";
        try
        {
            // الاقتراح من «مين المتجر فعلًا وإيه بيبيعه» — مش من الاسم بس.
            StoreProfile profile = await StoreProfile.BuildAsync(ServiceHost.Api, name, CancellationToken.None);
            // A thin catalog only warns; generation still goes ahead with a generic profile.
            if (profile.IsThin)
            {
                StoreSeoStatus.Text = "مفيش منتجات في المتجر، ضيف منتجاتك الأول عشان الاقتراح يطلع مضبوط.";
                _main.ShowToast("الكتالوج فاضي، الاقتراح هيطلع عام.", false);
            }
            else StoreSeoStatus.Text = $"جارٍ التوليد من {profile.ArabicSummary()}…";
            // The current description text is sent to the model along with the catalog profile.
            string description = StoreDescBox.Text.Trim();

            var seo = await ServiceHost.AiTranslator.GenerateStoreSeoAsync(
                profile.ToPromptText(), description, CancellationToken.None);

            // بنملى الخانات ونسيب المستخدم يراجع ويعدّل قبل الحفظ.
            if (seo.Title.Length > 0) StoreTitleBox.Text = seo.Title;
            // Only non-empty suggestions overwrite a field, so an empty reply for a field keeps
            // what is already there.
            if (seo.Description.Length > 0) StoreDescBox.Text = seo.Description;
            if (seo.Keywords.Length > 0) StoreKeywordsBox.Text = seo.Keywords;
            // Marks the fields dirty so that a later reload keeps the unsaved suggestion.
            _storeSeoDirty = true;
            StoreSeoStatus.Text = "اقتراح مبني على منتجاتك، راجعه واضغط «حفظ SEO المتجر».";
        }
        catch (Exception ex)
        {
            StoreSeoStatus.Text = ex.Message;
            _main.ShowToast("تعذّر التوليد: " + ex.Message, false);
        }
        finally { AiStoreSeoButton.IsEnabled = true; }
    }

    /// <summary>يحفظ SEO المتجر على المنصة.</summary>
    private async void SaveStoreSeo_Click(object sender, RoutedEventArgs e)
    {
        if (!_canWrite) { _main.ShowToast("صلاحيتك على محركات البحث «عرض فقط».", false); return; }

        SaveStoreSeoButton.IsEnabled = false;
        StoreSeoStatus.Text = "جارٍ الحفظ…";
        try
        {
            // All three fields are trimmed before they are sent.
            var seo = new StoreSeo(StoreTitleBox.Text.Trim(), StoreDescBox.Text.Trim(), StoreKeywordsBox.Text.Trim());
            ReplyResult res = await ServiceHost.Api.UpdateStoreSeoAsync(seo);
            StoreSeoStatus.Text = res.Message;
            // The dirty flag is cleared only on success, so a failed save keeps the edits
            // protected from reloads.
            if (res.Ok)
            {
                _storeSeoDirty = false;
                _main.ShowToast("اتحفظ SEO المتجر.", true);
            }
            else _main.ShowToast(res.Message, false);
        }
        catch (Exception ex)
        {
            // An exception here shows only in the status line, with no toast.
            StoreSeoStatus.Text = "خطأ: " + ex.Message;
        }
        finally { SaveStoreSeoButton.IsEnabled = true; }
    }

    // ── فحص وملء جملة ─────────────────────────────────────────────

    /// <summary>يفحص كل منتجات المتجر ويبني قائمة المطابقات والتحذيرات.</summary>
    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (!ServiceHost.Session.IsConnected && !DemoData.Enabled)
        {
            _host.ShowEmpty("المتجر غير مربوط.");
            return;
        }
        SetBusy(true);
        // A fresh source is created for each run, so an earlier cancel does not carry over.
        _cts = new CancellationTokenSource();
        ScanStatus.Text = "جارٍ الفحص…";
        int scanned = 0;
        try
        {
            string store = ServiceHost.Session.StoreName ?? "";
            // The handler also stores n in scanned, so the cancel message can report it; for
            // example, a last report of 120 followed by Cancel shows "stopped at 120".
            var progress = new Progress<int>(n => ScanStatus.Text = $"جارٍ الفحص… {scanned = n} منتج");
            var rows = DemoData.Enabled
                ? DemoData.SeoRows()
                : await _bulk.ScanAsync(store, progress, _cts.Token);

            // The list is filled in place only after the scan succeeds, so a cancelled or failed
            // scan leaves the previous results untouched.
            _all.Clear();
            _all.AddRange(rows);

            int need = _all.Count(r => r.NeedsFix);
            int warn = _all.Count(r => r.HasWarning);
            ScanStatus.Text = $"{_all.Count} منتج · {need} محتاج ملء · {warn} تحذير طول";
            // The fill button appears only when at least one row needs filling.
            ApplyButton.Visibility = need > 0 ? Visibility.Visible : Visibility.Collapsed;
            ApplyButton.Content = $"املأ الناقص ({need})";
            ApplyFilter();
        }
        catch (OperationCanceledException)
        {
            ScanStatus.Text = $"اتوقف الفحص عند {scanned} منتج.";
            // Redisplays the existing results, which are still the ones from before this scan.
            ApplyFilter();
        }
        catch (Exception ex)
        {
            ScanStatus.Text = "تعذّر الفحص: " + ex.Message;
        }
        finally { SetBusy(false); }
    }

    /// <summary>يملأ الوصف وكلمات البحث الناقصة في المنتجات المطابقة فقط.</summary>
    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (!_canWrite) { _main.ShowToast("صلاحيتك على محركات البحث «عرض فقط».", false); return; }
        // Takes a snapshot, so the count in the prompt and in the progress text stays fixed during
        // the run.
        var targets = _all.Where(r => r.NeedsFix).ToList();
        if (targets.Count == 0) return;

        var ask = MessageBox.Show(
            $"هيتم ملء SEO الناقص لـ {targets.Count} منتج.\nالموجود بالفعل مش هيتغيّر.\nتكمّل؟",
            "ملء SEO بالجملة", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        // Closing the dialog or pressing Cancel aborts before anything is written.
        if (ask != MessageBoxResult.OK) return;

        SetBusy(true);
        _cts = new CancellationTokenSource();
        try
        {
            var progress = new Progress<int>(n => ScanStatus.Text = $"جارٍ الملء… {n}/{targets.Count}");
            (int ok, int fail) = await _bulk.ApplyAsync(targets, progress, _cts.Token);
            ScanStatus.Text = fail == 0 ? $"تم ملء {ok} منتج ✓" : $"تم ملء {ok} منتج · فشل {fail}";
            _main.ShowToast(ScanStatus.Text, fail == 0);

            // النتائج اتغيّرت — نفحص من جديد عشان الجدول يعكس الواقع.
            _all.Clear();
            // The view is cleared as well, so stale rows disappear at once until the user scans
            // again.
            _view.Clear();
            ApplyButton.Visibility = Visibility.Collapsed;
            _host.ShowEmpty("اضغط «فحص المنتجات» عشان تشوف الحالة بعد الملء.");
        }
        catch (OperationCanceledException)
        {
            // On cancel the old rows stay listed, although some of them may already have been
            // filled.
            ScanStatus.Text = "اتوقف الملء.";
        }
        catch (Exception ex)
        {
            ScanStatus.Text = "تعذّر الملء: " + ex.Message;
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Does nothing when no scan or fill has started yet.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    /// <summary>
    /// Scan and fill are disabled together, so only one bulk run can be active at a time.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        ScanButton.IsEnabled = !busy;
        ApplyButton.IsEnabled = !busy;
        CancelButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    // ── القائمة ───────────────────────────────────────────────────

    private void Row_Click(object sender, MouseButtonEventArgs e)
    {
        // المهم يدوس على المنتج نفسه مش مجرد يعلّم عليه باللمسة.
        if (!RowInteraction.IsRowActivation(e)) return;
        // The row's Tag must be a non-empty EntityId; any other click is ignored.
        if ((sender as FrameworkElement)?.Tag is not EntityId id || id.IsEmpty) return;
        // Hands this page instance to the edit page together with the product id.
        NavigationService?.Navigate(new ProductEditPage(_main, id, this));
    }

    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores checkbox events raised while the page is still being built.
        if (!IsLoaded) return;
        PagerBar.Reset();   // تغيير المرشّح يرجّع الصفحة الأولى
        ApplyFilter();
    }

    /// <summary>يطبّق مرشّح العرض على نتائج الفحص.</summary>
    private void ApplyFilter()
    {
        // Filtering runs on the full list before paging, so the count in the pager covers every
        // match.
        var shown = _all.Where(Matches).ToList();
        _host.Show(PagerBar.Slice(shown, $"{shown.Count} منتج"),
            "اضغط «فحص المنتجات» للبدء.",
            "مفيش منتجات مطابقة للمرشّح 🎉");
    }

    private bool Matches(SeoBulk.SeoRow r)
    {
        // When both filters are checked, "needs fill" wins; with neither checked, every row
        // matches.
        if (FilterNeedsFix.IsChecked == true) return r.NeedsFix;
        if (FilterWarnings.IsChecked == true) return r.HasWarning;
        return true;
    }
}
