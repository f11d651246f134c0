/*
 * Scans every product in the connected store page by page, tags each one with issue labels, and
 * lists the products that have any. Scan_Click builds a local list of rows. FinalizeScan then adds
 * the duplicate labels and copies flagged rows into _flagged, from which UpdateCounts, UpdateScore
 * and ApplyFilter derive the counters, the score and the paged list. The two bulk fixes edit
 * products through the API, strip the fixed label from each row and drop rows left with no labels.
 * A scan and a bulk fix share one cancellation source, so only one runs at a time and the cancel
 * button stops whichever is active.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelveRo.Core.Models;
using MelveRo.Core.Models.Write;
using MelveRo.Core.Services;

namespace MelveRo.Core.Views;

/// <summary>
/// Store health: scans the catalog and flags quality issues.
/// </summary>
public partial class StoreHealthPage : Page
{
    /// <summary>
    /// One scanned product plus the labels of its problems. The label strings are also the filter
    /// keys and the counter keys, so the scan, CountIssue, the bulk fixes and each card's Tag must
    /// use exactly the same text.
    /// </summary>
    public sealed class HealthRow
    {
        public EntityId Id { get; init; }
        public string Name { get; init; } = "";
        public string Sku { get; init; } = "";
        public string? ImageUrl { get; init; }
        /// <summary>
        /// Mutable after creation: the scan adds labels, FinalizeScan adds duplicate labels, and a
        /// successful bulk fix removes one.
        /// </summary>
        public List<string> Issues { get; } = new();

        public bool HasImage => !string.IsNullOrWhiteSpace(ImageUrl);
        /// <summary>
        /// Joins the labels for the list and for the CSV export; a row with no labels gives an
        /// empty string.
        /// </summary>
        public string IssuesText => string.Join(" · ", Issues);
    }

    /// <summary>
    /// Rows with at least one issue from the latest scan. It is the single source for the counts,
    /// the score, the filters and the export.
    /// </summary>
    private readonly List<HealthRow> _flagged = new();
    /// <summary>
    /// Only the current pager page of the active filter; ApplyFilter rebuilds it completely each
    /// time.
    /// </summary>
    private readonly ObservableCollection<HealthRow> _view = new();
    private readonly MainWindow _main;
    /// <summary>
    /// Non-null only while a scan or a bulk fix is running. It acts as the busy flag that blocks a
    /// second operation.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Filter key of the selected card: either "all" or one of the issue labels.
    /// </summary>
    private string _filter = "all";
    /// <summary>
    /// Number of products examined in the latest scan, including partial scans that were stopped.
    /// It is the denominator of the health score.
    /// </summary>
    private int _lastScanned;

    public StoreHealthPage(MainWindow main)
    {
        InitializeComponent();
        _main = main;
        List.ItemsSource = _view;
        PagerBar.PageSize = 25;
        // Changing page re-runs the current filter so that _view shows the new slice.
        PagerBar.PageChanged += _ => ApplyFilter(_filter);
    }

    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        // A click during a running scan or bulk fix is ignored rather than starting a second loop.
        if (_cts != null) return;
        if (!ServiceHost.Session.IsConnected)
        {
            MessageDialog.Show("المتجر غير مربوط. اربط متجرك من الإعدادات أولًا.",
                "تنبيه", icon: MessageBoxImage.Warning);
            return;
        }

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        ScanButton.IsEnabled = false;
        CancelButton.Visibility = Visibility.Visible;
        LoadingOverlay.Visibility = Visibility.Visible;
        EmptyState.Visibility = Visibility.Collapsed;
        // Clears the previous results up front. If the scan then fails with an error other than
        // cancellation, the page stays empty instead of showing stale rows.
        _flagged.Clear();
        _view.Clear();

        var scanned = 0;
        var total = 0;
        var allRows = new List<HealthRow>();

        ScanBar.Value = 0;
        try
        {
            var page = 1;
            int pages;
            do
            {
                // Health needs to inspect EVERY product, so walk the whole catalog.
                var data = await ServiceHost.Api.ListProductsAsync(page, 50, ct: ct);
                // Max(…, 1) stops after the first request when the API reports zero pages.
                pages = Math.Max(data.TotalPages, 1);
                // The total is read once from the first response that reports one, so progress is
                // measured against that figure even if the catalog changes during the walk.
                if (total == 0) total = data.Total;

                foreach (var p in data.Items)
                {
                    scanned++;
                    var row = new HealthRow { Id = p.Id, Name = p.Name, Sku = p.Sku, ImageUrl = p.ImageUrl };
                    if (string.IsNullOrWhiteSpace(p.ImageUrl)) row.Issues.Add("بدون صورة");
                    // Hidden products are not flagged for a zero price. This means that after the
                    // hide fix, a later scan no longer reports those products.
                    if (p.PriceAmount <= 0 && p.Status != "hidden") row.Issues.Add("سعر صفر");
                    // Products with unlimited quantity are never counted as out of stock, whatever
                    // their Quantity holds.
                    if (!p.UnlimitedQuantity && p.Quantity <= 0) row.Issues.Add("نفد المخزون");
                    if (string.IsNullOrWhiteSpace(p.Sku)) row.Issues.Add("بدون SKU");
                    allRows.Add(row);
                }

                // Count-based progress, so the bar and percent actually move as it scans.
                if (total > 0)
                {
                    // Example: 50 of 120 scanned gives 41.67, so the bar shows that value and the
                    // text shows 41%. Min caps the bar at 100 if more items arrive than the first
                    // total said.
                    ScanBar.Value = Math.Min(100, scanned * 100.0 / total);
                    BusyText.Text = $"فحص {scanned} من {total} ({(int)(scanned * 100.0 / total)}%)…";
                }
                else
                {
                    BusyText.Text = $"فحص {scanned} منتج…";
                }

                page++;
            } while (page <= pages && !ct.IsCancellationRequested);

            _lastScanned = scanned;
            // Duplicates are tagged only here, after the loop, because they need all rows at once.
            FinalizeScan(allRows);

            UpdateCounts();
            // The cards were collapsed while empty; show them now so the result is visible.
            CardsPanel.Visibility = Visibility.Visible;
            ApplyFilter("all");
            StatusText.Text = _flagged.Count == 0
                ? $"✅ مفيش مشاكل، فُحص {scanned} منتج."
                : $"فُحص {scanned} منتج · {_flagged.Count} منتج بها مشاكل.";
        }
        catch (OperationCanceledException)
        {
            // A cancelled request still keeps whatever was scanned. The partial result is
            // finalized and shown, and the score uses the partial count.
            _lastScanned = scanned;
            FinalizeScan(allRows);
            StatusText.Text = $"تم الإيقاف بعد فحص {scanned} منتج.";
            UpdateCounts();
            CardsPanel.Visibility = Visibility.Visible;
            ApplyFilter("all");
        }
        catch (Exception ex)
        {
            MessageDialog.Show($"تعذّر الفحص:\n{ex.Message}", "خطأ",
                icon: MessageBoxImage.Warning);
        }
        finally
        {
            // Always resets the busy state, so the buttons come back even after an error.
            _cts?.Dispose();
            _cts = null;
            ScanButton.IsEnabled = true;
            CancelButton.Visibility = Visibility.Collapsed;
            LoadingOverlay.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Flags duplicate SKUs and duplicate names once the full set is known, then
    /// collects every problem row. (The per-row pass above only sees one product
    /// at a time, so duplicates can't be detected while scanning.)
    /// </summary>
    private void FinalizeScan(List<HealthRow> allRows)
    {
        // Matching ignores surrounding spaces and letter case, so "ab-1" and " AB-1" collide.
        // Every member of a group is tagged, so three products sharing a SKU are all flagged.
        // Blank SKUs are skipped here because they already carry their own label.
        foreach (var g in allRows.Where(r => !string.IsNullOrWhiteSpace(r.Sku))
                                 .GroupBy(r => r.Sku.Trim().ToLowerInvariant())
                                 .Where(g => g.Count() > 1))
            foreach (var r in g) r.Issues.Add("SKU مكرر");

        // Names use the same trimmed, case-insensitive grouping. A row can end up with both
        // duplicate labels.
        foreach (var g in allRows.Where(r => !string.IsNullOrWhiteSpace(r.Name))
                                 .GroupBy(r => r.Name.Trim().ToLowerInvariant())
                                 .Where(g => g.Count() > 1))
            foreach (var r in g) r.Issues.Add("اسم مكرر");

        _flagged.Clear();
        _flagged.AddRange(allRows.Where(r => r.Issues.Count > 0));
    }

    /// <summary>
    /// Counts rows, not labels. A product with several issues adds one to each matching counter, so
    /// the category counters can sum to more than CountAll.
    /// </summary>
    private int CountIssue(string issue) => _flagged.Count(r => r.Issues.Contains(issue));

    private void UpdateCounts()
    {
        CountScanned.Text = _lastScanned.ToString();
        CountAll.Text = _flagged.Count.ToString();
        CountNoImage.Text = CountIssue("بدون صورة").ToString();
        CountZeroPrice.Text = CountIssue("سعر صفر").ToString();
        CountOutStock.Text = CountIssue("نفد المخزون").ToString();
        CountNoSku.Text = CountIssue("بدون SKU").ToString();
        CountDupSku.Text = CountIssue("SKU مكرر").ToString();
        CountDupName.Text = CountIssue("اسم مكرر").ToString();
        // The score and the bulk buttons depend on the same _flagged state, so they are refreshed
        // together with the counters.
        UpdateScore();
        UpdateBulkActions();
    }

    private void UpdateBulkActions()
    {
        // Only the two categories that have a safe, reversible fix get a button.
        // "بدون صورة" is deliberately absent: an image can't be guessed safely.
        var noSku = CountIssue("بدون SKU");
        var zeroPrice = CountIssue("سعر صفر");
        // Export appears for any flagged row, while the bulk panel needs at least one of the two
        // fixable labels.
        ExportButton.Visibility = _flagged.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        BulkActions.Visibility = noSku > 0 || zeroPrice > 0 ? Visibility.Visible : Visibility.Collapsed;

        FixSkuButton.Visibility = noSku > 0 ? Visibility.Visible : Visibility.Collapsed;
        FixSkuButton.Content = $"🔧 توليد SKU للناقص ({noSku})";

        HideZeroButton.Visibility = zeroPrice > 0 ? Visibility.Visible : Visibility.Collapsed;
        HideZeroButton.Content = $"🚫 إخفاء منتجات سعر صفر ({zeroPrice})";
    }

    /// <summary>
    /// Generates readable SKUs (MT-&lt;id&gt;) for every flagged product that lacks one.
    /// Only the SKU is sent; nothing else about the product changes.
    /// </summary>
    private async void FixSku_Click(object sender, RoutedEventArgs e)
    {
        // Checked before any confirmation, so a user without edit rights never sees the prompt.
        if (!ServiceHost.Employee.CanEdit("health")) { _main.ShowToast("لا صلاحية للإصلاح", false); return; }
        // Copied into a new list, because RunBulkAsync later removes rows from _flagged while the
        // batch state is reported.
        var targets = _flagged.Where(r => r.Issues.Contains("بدون SKU")).ToList();
        if (targets.Count == 0) return;

        var ok = MessageDialog.Show(
            $"هيتولّد SKU تلقائي لـ {targets.Count} منتج بدون SKU (صيغة MT-رقم المنتج). تكمل؟",
            "توليد SKU", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (ok != MessageBoxResult.Yes) return;

        await RunBulkAsync(targets, async r =>
        {
            // Sends a write holding only the Sku. Example: product id 42 becomes "MT-42".
            await ServiceHost.Api.UpdateProductAsync(r.Id,
                new ProductWrite { Sku = $"MT-{r.Id}" });
            // The label is removed only after the update call returns. A failed call keeps the row
            // flagged.
            r.Issues.Remove("بدون SKU");
        }, "توليد SKU");
    }

    /// <summary>
    /// Hides zero-priced products from the storefront. Reversible (set the price,
    /// then make it visible again), and it removes them from the "سعر صفر" list below.
    /// </summary>
    private async void HideZero_Click(object sender, RoutedEventArgs e)
    {
        if (!ServiceHost.Employee.CanEdit("health")) { _main.ShowToast("لا صلاحية للإصلاح", false); return; }
        var targets = _flagged.Where(r => r.Issues.Contains("سعر صفر")).ToList();
        if (targets.Count == 0) return;

        var ok = MessageDialog.Show(
            $"هيتم إخفاء {targets.Count} منتج بسعر صفر عن العملاء (تقدر تسعّرها وتظهّرها لاحقًا). تكمل؟",
            "إخفاء منتجات", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (ok != MessageBoxResult.Yes) return;

        await RunBulkAsync(targets, async r =>
        {
            // Only the status is written. The price stays zero, so the product is hidden rather
            // than fixed.
            await ServiceHost.Api.UpdateProductAsync(r.Id,
                new ProductWrite { Status = ProductStatus.Hidden });
            r.Issues.Remove("سعر صفر");
        }, "إخفاء منتجات سعر صفر");
    }

    private async System.Threading.Tasks.Task RunBulkAsync(
        List<HealthRow> targets, Func<HealthRow, System.Threading.Tasks.Task> action, string label)
    {
        // Refuses to start while a scan or another batch holds the cancellation source.
        if (_cts != null) return;

        // The trial allowance is reserved up front: a batch is either allowed
        // to run (possibly trimmed) or doesn't start at all.
        var approved = ServiceHost.Trial.Reserve("healthFixes",
                                                 targets.Count, out var caption);
        // Reserve returns how many fixes may run and sets the caption to show. Zero or less blocks
        // the whole batch with that caption.
        if (approved <= 0)
        {
            MessageDialog.Show(caption, "النسخة التجريبية", icon: MessageBoxImage.Information);
            return;
        }
        if (approved < targets.Count)
        {
            if (MessageDialog.Show(caption, "النسخة التجريبية", MessageBoxButton.YesNo,
                                   MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // On a partial allowance the user can accept the shorter batch; the first approved
            // rows are kept in _flagged order.
            targets = targets.Take(approved).ToList();
        }

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        ScanButton.IsEnabled = false;
        CancelButton.Visibility = Visibility.Visible;
        LoadingOverlay.Visibility = Visibility.Visible;
        BusyText.Text = label + "...";
        ScanBar.Value = 0;

        var done = 0;
        var fail = 0;
        try
        {
            foreach (var r in targets)
            {
                // Cancellation is checked before each product, so the product being updated at
                // that moment still finishes.
                ct.ThrowIfCancellationRequested();
                try { await action(r); }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { Logger.Log($"{label}: فشل المنتج {r.Id}، {ex.Message}"); fail++; }
                // done counts attempts, successes and failures alike. Successes are therefore done
                // - fail, e.g. 10 attempted with 2 failures records 8.
                done++;
                ScanBar.Value = done * 100.0 / targets.Count;
                BusyText.Text = $"{label}: {done} من {targets.Count}…";
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            _cts?.Dispose();
            _cts = null;
            ScanButton.IsEnabled = true;
            CancelButton.Visibility = Visibility.Collapsed;
            LoadingOverlay.Visibility = Visibility.Collapsed;
            // Count only edits that actually succeeded. Counting the whole batch
            // would overstate usage by however many fixes failed.
            _flagged.RemoveAll(r => r.Issues.Count == 0);
            UpdateCounts();
            // Re-applies the filter the user was viewing instead of jumping back to "all".
            ApplyFilter(_filter);
            // Runs in finally, so a cancelled batch still records the fixes completed before the
            // stop.
            ServiceHost.Trial.Add("healthFixes", done - fail);
            _main.ShowToast($"{label}: تم {done - fail}" + (fail > 0 ? $" · فشل {fail}" : ""), true);
        }
    }

    /// <summary>
    /// Shows the share of scanned products without issues as one score,
    /// coloured by how healthy the store is.
    /// </summary>
    private void UpdateScore()
    {
        // Share of scanned products with no issue. Example: 200 scanned with 30 flagged gives 85,
        // which uses the middle colour. 90 or more uses the accent brush, and below 70 uses the
        // last colour. With nothing scanned the score shows 100.
        var score = _lastScanned > 0
            ? (int)Math.Round((_lastScanned - _flagged.Count) * 100.0 / _lastScanned)
            : 100;
        ScoreText.Text = $"{score}%";
        ScoreBar.Value = score;

        var brush = score >= 90 ? (Brush)FindResource("AccentBrush")
            : new SolidColorBrush((Color)ColorConverter.ConvertFromString(
                score >= 70 ? "#FBBF24" : "#F87171")!);
        ScoreText.Foreground = brush;
        ScoreBar.Foreground = brush;
    }

    private void Card_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement b && b.Tag is string key)
        {
            // Resets the pager first, so a newly chosen category opens on its first page.
            PagerBar.Reset();
            ApplyFilter(key);
        }
    }

    private void ApplyFilter(string key)
    {
        _filter = key;
        _view.Clear();
        // Any key other than "all" is matched against the issue labels, so an unknown key simply
        // shows an empty list.
        var source = key == "all" ? _flagged : _flagged.Where(r => r.Issues.Contains(key));
        var list = source.ToList();
        foreach (var r in PagerBar.Slice(list, $"{list.Count} منتج"))
            _view.Add(r);

        // Visibility depends on the whole filtered list, not on the current page slice.
        EmptyState.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_view.Count == 0)
        {
            // A store with no flagged rows at all gets the healthy message. A non-empty store with
            // an empty category gets the no-results message.
            var clean = _flagged.Count == 0;
            EmptyIcon.Text = clean ? "\uE930" : "\uE946";   // ShieldCheck : Search
            // Accent only when the store really is healthy; muted for an
            // empty category.
            EmptyIcon.SetResourceReference(TextBlock.ForegroundProperty, clean ? "AccentBrush" : "MutedBrush");
            EmptyTitle.Text = clean ? "متجرك سليم" : "لا توجد نتائج";
            EmptyText.Text = clean
                ? "مفيش منتجات بها مشاكل، كله تمام 👍"
                : "لا توجد منتجات في هذا التصنيف.";
        }
        else
        {
            EmptyIcon.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        }
    }

    /// <summary>
    /// Stops whichever operation currently owns the source. Clicking when nothing runs does
    /// nothing.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (_flagged.Count == 0)
        {
            MessageDialog.Show("مفيش مشاكل للتصدير.", "تنبيه", icon: MessageBoxImage.Information);
            return;
        }
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "تصدير تقرير صحة المتجر",
            Filter = "ملف CSV (*.csv)|*.csv",
            FileName = $"store-health-{DateTime.Now:yyyy-MM-dd}.csv"
        };
        // ShowDialog returns null or false when the dialog is dismissed; only true proceeds.
        if (dlg.ShowDialog() != true) return;

        try
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("الاسم,SKU,المشاكل,المعرّف");
            foreach (var r in _flagged)
                sb.AppendLine($"{Csv(r.Name)},{Csv(r.Sku)},{Csv(r.IssuesText)},{r.Id}");

            // UTF8Encoding(true) writes a byte-order mark before the text.
            System.IO.File.WriteAllText(dlg.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
            _main.ShowToast("تم تصدير التقرير");
        }
        catch (Exception ex)
        {
            MessageDialog.Show($"تعذّر التصدير:\n{ex.Message}", "خطأ", icon: MessageBoxImage.Warning);
        }
    }

    private static string Csv(string? s)
    {
        s ??= "";
        // Fields containing a quote, comma or newline are wrapped in quotes, with inner quotes
        // doubled. Example: Ab,"c" becomes "Ab,""c""". Other values, including empty ones, are
        // written as they are.
        return s.Contains('"') || s.Contains(',') || s.Contains('\n')
            ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }

    // A problem row opens the product editor directly; the edit button inside
    // the row does the same.
    private void Row_Click(object sender, MouseButtonEventArgs e)
    {
        // Ignores mouse events that RowInteraction does not treat as activating the row, so clicks
        // that do not count as activation leave the page.
        if (!RowInteraction.IsRowActivation(e)) return;
        // Rows whose Tag is not a non-empty EntityId do nothing.
        if ((sender as FrameworkElement)?.Tag is EntityId id && !id.IsEmpty)
            OpenProduct(id);
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: EntityId id })
            OpenProduct(id);
    }

    /// <summary>
    /// Passes this page instance to the editor along with the window and the product id.
    /// </summary>
    private void OpenProduct(EntityId id) => NavigationService?.Navigate(new ProductEditPage(_main, id, this));
}
