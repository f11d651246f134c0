/*
 * A WPF page that walks a store import through two steps and keeps a list of past sources.
 * Analyze_Click reads a source store and fills _categories and the destination lists.
 * PickProducts_Click can narrow the import to chosen products, and Import_Click or Sync_Click
 * hands everything to RunImportAsync, which retries on blocks or network drops and reports
 * progress into the bar and the log. The handlers share one _busy flag, checked through BusyGuard,
 * and one _cts, which exists only while a preview or an import runs. _pickedKeys holds the product
 * choice and is cleared whenever a new analysis runs or a category's selection changes.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MelveRo.Core.Models;
using MelveRo.Core.Services;
using MelveRo.Core.Services.Import;

namespace MelveRo.Core.Views
{
    public partial class ImportPage : Page
    {
        /// <summary>
        /// Only the message of the block exception is shown to the user. The analyze,
        /// product-preview and sync paths use this dialog, while RunImportAsync writes its own
        /// wording for a block that outlasts the retries.
        /// </summary>
        private static void ShowBlockDialog(StoreBlockedException bex) =>
            MessageDialog.Show(bex.Message, "تم الحظر من المتجر",
                MessageBoxButton.OK, MessageBoxImage.Warning);

        /// <summary>يمنع تشغيل عمليتين تحليل/استيراد فوق بعض (اللي بتحصل لو المستخدم ضغط تحليل وهو لسه بيجلب منتجات).</summary>
        private bool BusyGuard()
        {
            // Returns false when the page is idle so the caller goes on. When it returns true it
            // has already shown the notice, and the caller must just return.
            if (!_busy) return false;
            MessageDialog.Show("فيه عملية شغّالة بالفعل، استنّاها تخلص، أو اضغط «إيقاف» الأول.",
                "انتظر من فضلك", MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }

        /// <summary>
        /// The host window, used for toasts and for opening the settings page.
        /// </summary>
        private readonly MainWindow _main;
        /// <summary>
        /// Bound to CategoriesList in the constructor and refilled on each successful analysis.
        /// Import and product picking read the IsSelected flags from it.
        /// </summary>
        private readonly ObservableCollection<SourceCategory> _categories = new();
        /// <summary>
        /// Bound to LogList. AddLog keeps it to at most 300 entries, and DownloadLog_Click writes
        /// it to disk.
        /// </summary>
        private readonly ObservableCollection<string> _log = new();
        /// <summary>
        /// Created fresh by PickProducts_Click and RunImportAsync, then disposed and nulled in
        /// their finally blocks. While it is null, Cancel_Click does nothing, so an analysis, which
        /// runs with CancellationToken.None, cannot be stopped.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Set by each long-running handler before its first await and cleared in that handler's
        /// finally, so BusyGuard can refuse overlapping work.
        /// </summary>
        private bool _busy;

        // رابط دليل المستخدم.
        private const string GuideUrl = "https://docs.example/features/import.html";

        // ---- عدّاد نسبة في شريط التحليل (خطوة واحدة بتشتغل وقت طويل، المستخدم يشوف إنها بتتحمّل مش واقفة) ----
        private System.Windows.Threading.DispatcherTimer? _analyzeTimer;
        // لقطة الاختيار المؤقّت من المنتجات (null = كل المنتجات)
        private HashSet<string>? _pickedKeys;
        /// <summary>
        /// BuildTargetOptionsAsync fills this when reading the store's own categories fails.
        /// Analyze_Click clears it before the call and checks it right after.
        /// </summary>
        private string? _targetsLoadError;

        public ImportPage(MainWindow main)
        {
            InitializeComponent();
            _main = main;
            CategoriesList.ItemsSource = _categories;
            LogList.ItemsSource = _log;
            // Loaded fires every time the page enters the visual tree, so the site list and trial
            // counter are refreshed on each return to the page, not just once.
            Loaded += (_, _) => { RefreshRegistry(); UpdateTrialCounter(); };
        }

        /// <summary>فتح دليل المستخدم في المتصفح.</summary>
        private void Guide_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the shell open the address in the default browser. Without
                // it, Process.Start would try to run the address as an executable and fail.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = GuideUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // The address is appended to the error so the user can still copy it by hand.
                MessageDialog.Show("تعذّر فتح الدليل:\n" + ex.Message + "\n\n" + GuideUrl,
                    "دليل المستخدم", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>الـ placeholder بتختفي لما المستخدم يبدأ يكتب في صندوق الرابط.</summary>
        private void UrlBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Checks for empty text rather than whitespace, so a box holding only spaces hides the
            // placeholder.
            UrlPlaceholder.Visibility = string.IsNullOrEmpty(UrlBox.Text)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        // ---- ١) تحليل الرابط ----
        private async void Analyze_Click(object sender, RoutedEventArgs e)
        {
            if (BusyGuard()) return;
            var source = UrlBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(source))
            { AnalyzeStatus.Text = "اكتب رابط المتجر أولًا."; return; }

            _busy = true;
            AnalyzeButton.IsEnabled = false;
            CategoriesCard.Visibility = Visibility.Collapsed;
            // A new analysis clears the earlier product choice and resets the pick button label to
            // match.
            _pickedKeys = null;                                  // التحليل الجديد = كل المنتجات
            PickButton.Content = "🛒 اختيار المنتجات (اختياري)";

            // التحليل في الخلفية + نسبة بقياس الخطوات
            StartAnalyzeProgress();

            try
            {
                // This call gets CancellationToken.None and no _cts exists yet, so the cancel
                // buttons cannot interrupt the analysis.
                var store = await ServiceHost.ImportEngine.AnalyzeAsync(source, CancellationToken.None);

                // اختيارات الوجهة. لو جلب أقسام متجرك فشل، الاختيارات تفضل الجديدة بس، ونوضّح ده في السجل.
                _targetsLoadError = null;
                // Runs after the source analysis succeeds. A failure inside it is caught there and
                // reported through _targetsLoadError, so the analysis itself still counts as
                // successful.
                var (targets, parentTargets) = await BuildTargetOptionsAsync();
                if (_targetsLoadError != null)
                    AddLog("⚠ تعذّر قراءة أقسام متجرك (" + _targetsLoadError + ")، قائمة «الوجهة» فيها الخيارات الجديدة بس. لو كمّلت كده ممكن تتعمل أقسام مكرّرة. اضغط «تحليل» تاني بعد ما الاتصال يظبط.");

                _categories.Clear();
                foreach (var c in store.Categories)
                {
                    // Every category shares the same targets list. Entry 0, with no existing id,
                    // means create a new category under the category's own name, so that is the
                    // default for each one.
                    c.TargetOptions = targets;
                    c.SelectedTarget = targets[0];
                    // Category_Changed drops the product choice when a category's selection
                    // changes, because the picked keys came from the previous set of categories.
                    c.PropertyChanged += Category_Changed;      // اختار قسم تاني = الاختيار المؤقّت يتمسح
                    _categories.Add(c);
                }
                // قائمة «القسم الرئيسي الجديد يكون تحت إيه» بتاخد قاعدة أقسام تختارها بنفسك
                ParentCategoryBox.ItemsSource = parentTargets;
                // Index 0 is the new parent category named after ParentNameBox, which the next
                // lines prefill with the store's name.
                ParentCategoryBox.SelectedIndex = 0;

                // The store-wide count is used when it is positive. Otherwise the category counts
                // are summed: TotalProducts 0 with categories of 10 and 5 products shows 15.
                var total = store.TotalProducts > 0
                    ? store.TotalProducts
                    : store.Categories.Sum(c => c.ProductCount);
                CatsTitle.Text = $"اختر الأقسام" + "  ·  " + store.Platform;
                AnalyzeStatus.Text = $"✅ {store.Name} ({store.Platform})، {store.Categories.Count} قسم · إجمالي منتجات المتجر: {total}";

                // مقترح أول: اسم القسم الرئيسي الجديد = اسم المتجر المصدر
                ParentNameBox.Text = store.Name;
                // Re-enabled on every successful analysis, even if the import-all checkbox
                // disabled it earlier.
                ParentNameBox.IsEnabled = true;
                CategoriesCard.Visibility = Visibility.Visible;
            }
            catch (StoreBlockedException bex)
            {
                // حظر مؤقّت من المتجر المصدر: رسالة واضحة للمستخدم.
                AnalyzeStatus.Text = $"⛔ تم الحظر من المتجر (رمز {bex.StatusCode})، أعد تشغيل الراوتر وجرّب تاني.";
                // The status line shows the status code and the dialog shows the full message.
                ShowBlockDialog(bex);
            }
            catch (Exception ex) { AnalyzeStatus.Text = "❌ " + ex.Message; }
            finally
            {
                // The timer is stopped and the button re-enabled whether the analysis succeeded,
                // was blocked or failed.
                StopAnalyzeProgress();
                AnalyzeButton.IsEnabled = true;
                _busy = false;
            }
        }

        /// <summary>يبدأ عدّاد التحليل: من 0 لحد 92 تقديريًا (بيسرع في الأول وبيهدى قبل ما يخلص).</summary>
        private void StartAnalyzeProgress()
        {
            AnalyzeBar.Value = 0;
            AnalyzeBar.Visibility = Visibility.Visible;
            AnalyzeStatus.Text = "جارٍ تحليل المتجر... 0%";
            // Stops any timer left from an earlier start so two timers never advance the same bar.
            _analyzeTimer?.Stop();
            _analyzeTimer = new System.Windows.Threading.DispatcherTimer
            { Interval = TimeSpan.FromMilliseconds(150) };
            // DispatcherTimer raises Tick on the UI thread, so the handler can update the bar and
            // status text directly.
            _analyzeTimer.Tick += (_, _) =>
            {
                var cur = AnalyzeBar.Value;
                // The bar moves fast, then slower, then slowest. From 0 it takes 16 ticks of 3.5
                // to pass 55, about 20 ticks of 1.2 to reach 80, and about 30 ticks of 0.4 to
                // reach 92. That is roughly 66 ticks, or about 10 seconds at 150 ms, after which
                // it stays at 92 until stopped.
                var step = cur < 55 ? 3.5 : (cur < 80 ? 1.2 : 0.4); // بيبطئ كل ما يقرب من السقف
                cur = Math.Min(92, cur + step);
                AnalyzeBar.Value = cur;
                AnalyzeStatus.Text = $"جارٍ تحليل المتجر... {(int)cur}%";
            };
            _analyzeTimer.Start();
        }

        private void StopAnalyzeProgress()
        {
            // Nulling the field lets a later StartAnalyzeProgress create a new timer, and makes a
            // second Stop call harmless.
            _analyzeTimer?.Stop();
            _analyzeTimer = null;
            AnalyzeBar.Visibility = Visibility.Collapsed;
            AnalyzeBar.Value = 0;
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e) => SetAllCats(true);
        private void DeselectAll_Click(object sender, RoutedEventArgs e) => SetAllCats(false);
        /// <summary>
        /// Sets each category's IsSelected, the property Category_Changed watches, so selecting or
        /// clearing all also drops any product choice.
        /// </summary>
        private void SetAllCats(bool v) { foreach (var c in _categories) c.IsSelected = v; }

        /// <summary>تغيير البيانات = الاختيار المؤقّت بتاع المنتجات اللي عملته يتمسح.</summary>
        private void ResetPick()
        {
            // With no choice to clear, the pick button keeps its current text.
            if (_pickedKeys == null) return;
            _pickedKeys = null;
            PickButton.Content = "🛒 اختيار المنتجات (اختياري)";
        }

        private void Category_Changed(object? s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only IsSelected counts. Changing a category's destination keeps the product choice.
            if (e.PropertyName == nameof(SourceCategory.IsSelected)) ResetPick();
        }

        /// <summary>يجلب منتجات الأقسام المختارة ويفتح نافذة لاختيار منتجات بعينها للاستيراد.</summary>
        private async void PickProducts_Click(object sender, RoutedEventArgs e)
        {
            if (BusyGuard()) return;
            // The preview covers only the ticked categories. Unlike Import_Click, uncategorized
            // ones are not filtered out here.
            var catIds = _categories.Where(c => c.IsSelected).Select(c => c.Id).ToList();
            if (catIds.Count == 0)
            { MessageDialog.Show("اختر قسمًا واحدًا على الأقل أولًا.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            _busy = true;
            // A fresh token source lets the cancel buttons stop the preview fetch.
            _cts = new CancellationTokenSource();
            _log.Clear();
            ProgressCard.Visibility = Visibility.Visible;
            Bar.Value = 0;
            SetBusy(true);

            // Stays null when the fetch is cancelled, blocked or fails, and the null check after
            // the finally uses that to end early.
            List<SourceProduct>? products = null;
            try
            {
                AddLog("جلب المنتجات للاختيار (بدون ترجمة = أسرع)...");
                // Report receives progress from the engine, so the bar and log fill while products
                // are fetched.
                products = await ServiceHost.ImportEngine.PreviewProductsAsync(catIds, Report, _cts.Token);
            }
            catch (OperationCanceledException)
            { AddLog("⏹ تم الإلغاء."); }
            catch (StoreBlockedException bex)
            { ShowBlockDialog(bex); }
            catch (Exception ex)
            { MessageDialog.Show("تعذّر جلب المنتجات:\n" + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Warning); }
            finally
            {
                // Cleanup runs before the picker window opens, so the page is idle again while the
                // user chooses products.
                _cts?.Dispose();
                _cts = null;
                SetBusy(false);
                _busy = false;
                ProgressCard.Visibility = Visibility.Collapsed;
            }

            if (products == null) return;
            if (products.Count == 0)
            { MessageDialog.Show("مفيش منتجات في الأقسام المختارة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information); return; }

            // The earlier choice is passed in so the picker can start from it. Owner ties the
            // modal window to this page's window.
            var picker = new ProductPickerWindow(products, _pickedKeys) { Owner = Window.GetWindow(this) };
            if (picker.ShowDialog() == true)
            {
                _pickedKeys = picker.SelectedKeys;
                // The label says all when every fetched product is chosen. With 40 fetched,
                // picking 40 shows all and picking 12 shows the count 12.
                PickButton.Content = _pickedKeys.Count == products.Count
                    ? "🛒 اختيار المنتجات (الكل)"
                    : $"🛒 محدد {_pickedKeys.Count} منتج";
            }
        }

        /// <summary>«استيراد كل المنتجات» بيختار كل الأقسام ويعطّل اختيار الأقسام وقوائم الوجهة واسم القسم الجديد.</summary>
        private void NoCategory_Toggle(object sender, RoutedEventArgs e)
        {
            var on = NoCategoryCheck.IsChecked == true;
            // Turning the option on ticks every category. Turning it off leaves the selections as
            // they are and only re-enables the controls.
            if (on) foreach (var c in _categories) c.IsSelected = true;  // كل المنتجات = كل الأقسام
            var enabled = !on;
            ParentCategoryBox.IsEnabled = enabled;
            ParentNameBox.IsEnabled = enabled;
            CategoriesList.IsEnabled = enabled;
            SelectAllBtn.IsEnabled = enabled;
            DeselectAllBtn.IsEnabled = enabled;
        }

        /// <summary>يبني قائمتين: الوجهة (لكل قسم) وقاعدة الأقسام (للقسم الرئيسي الجديد).</summary>
        private async System.Threading.Tasks.Task<(List<CategoryTarget> targets, List<CategoryTarget> parentTargets)>
            BuildTargetOptionsAsync()
        {
            // A null id marks the entry that makes a new category named after the source category.
            var targets = new List<CategoryTarget>
            {
                new("➕ تصنيف جديد (باسمه)", null)
            };
            // Both fixed entries have a null id. TopLevel tells "import categories at the top
            // level" apart from "new parent by name".
            var parents = new List<CategoryTarget>
            {
                new("➕ تصنيف رئيسي جديد بالاسم", null),
                new("⬆️ استيراد الأقسام كما هي (بدون قسم رئيسي شايلهم)", null) { TopLevel = true }
            };
            // When the store is not connected, only the fixed entries are returned and no error is
            // recorded.
            if (ServiceHost.Session.IsConnected)
            {
                try
                {
                    var cats = await ServiceHost.Api.ListCategoriesDetailedAsync();
                    foreach (var c in cats)
                    {
                        // Depth is shown with one dash per level: a category at Level 2 named
                        // Shoes appears as "— — Shoes".
                        var indent = string.Concat(Enumerable.Repeat("— ", c.Level));
                        var shown = indent + c.Name;
                        targets.Add(new CategoryTarget(shown, c.Id));
                        parents.Add(new CategoryTarget(shown, c.Id));
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("استيراد: تعذّر جلب أقسام المتجر لقائمة الوجهة، " + ex.Message);
                    // Storing the message instead of rethrowing lets Analyze_Click finish and just
                    // warn in the log.
                    _targetsLoadError = ex.Message;
                }
            }
            return (targets, parents);
        }

        /// <summary>يفعّل/يعطّل اسم التصنيف الجديد حسب وجهة الأقسام اللي اخترتها.</summary>
        private void ParentCategory_Changed(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire before the page is loaded, for example while the XAML sets
            // up the combo box, when the panels it touches should not yet be changed.
            if (!IsLoaded) return;
            // True only for the top-level entry, which needs no parent name, so the name panel is
            // hidden.
            var created = (ParentCategoryBox.SelectedItem as CategoryTarget)?.TopLevel == true;
            ParentNamePanel.Visibility = created ? Visibility.Collapsed : Visibility.Visible;
            // The name box is editable only for "new parent by name": no existing id and not
            // top-level. Choosing an existing category gives a non-null id and disables it.
            ParentNameBox.IsEnabled = (ParentCategoryBox.SelectedItem as CategoryTarget)?.ExistingId == null && !created;
        }

        // ---- ٢) الاستيراد ----
        private async void Import_Click(object sender, RoutedEventArgs e)
        {
            // The permission check comes first, so a user without rights sees the toast even while
            // another operation is running.
            if (!ServiceHost.Employee.CanEdit("import")) { _main.ShowToast("لا صلاحية لتنفيذ الاستيراد", false); return; }
            if (BusyGuard()) return;
            if (!ServiceHost.Session.IsConnected)
            { MessageDialog.Show("المتجر غير مربوط. اربط متجرك من الإعدادات أولًا.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            // Categories flagged IsUncategorized are left out unless this box is ticked. With it
            // unticked, a selection of only such categories triggers the "choose at least one"
            // warning.
            var pullUncat = PullUncategorizedCheck.IsChecked == true; // الأقسام المبنية على جافاسكربت + اللي من غير قسم
            var selectedCatIds = _categories.Where(c =>
                c.IsSelected && (pullUncat || !c.IsUncategorized))
                .Select(c => c.Id).ToList();
            if (selectedCatIds.Count == 0)
            { MessageDialog.Show("اختر قسمًا واحدًا على الأقل.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            int? limit = null;
            // An empty, non-numeric, zero or negative entry leaves limit null: "0" or "abc" give
            // null, while "25" gives 25.
            if (int.TryParse(LimitBox.Text.Trim(), out var lim) && lim > 0) limit = lim;
            var status = HiddenCheck.IsChecked == true ? "hidden" : "sale";
            // A blank name becomes null instead of an empty string.
            var parentName = string.IsNullOrWhiteSpace(ParentNameBox.Text) ? null : ParentNameBox.Text.Trim();
            var selectedParent = ParentCategoryBox.SelectedItem as CategoryTarget;
            // Null for both fixed parent entries and set only when an existing store category is
            // chosen.
            var existingParentId = selectedParent?.ExistingId;

            // Quantity falls back to 100 only when the text does not parse or is negative, so "0"
            // keeps 0 and "-5" becomes 100. When nothing was picked, IncludeSourceKeys gets an
            // empty ordinal set instead of null.
            var options = new ImportOptions
            {
                DefaultQuantity = int.TryParse(QtyBox.Text.Trim(), out var q) && q >= 0 ? q : 100,
                ImportDescription = SyncDescCheck.IsChecked == true,
                ImportImages = SyncImagesCheck.IsChecked == true,
                UploadImagesAsFile = ImagesAsFileCheck.IsChecked == true,
                ImportVariants = VariantsCheck.IsChecked == true,
                ImportSalePrice = SyncSaleCheck.IsChecked == true,
                ImportSku = SyncSkuCheck.IsChecked == true,
                RewriteName = RewriteNameCheck.IsChecked == true,
                RewriteDescription = RewriteDescCheck.IsChecked == true,
                AiNotes = AiNotesBox.Text.Trim(),
                PriceMarkupPercent = ParseDouble(MarkupPercentBox.Text, 0),
                PriceMarkupFixed = ParseDouble(MarkupFixedBox.Text, 0),
                PriceRounding = (RoundingBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "none",
                OnlyInStock = OnlyInStockCheck.IsChecked == true,
                MinPrice = ParseNullableDouble(MinPriceBox.Text),
                MaxPrice = ParseNullableDouble(MaxPriceBox.Text),
                ExcludeKeyword = ExcludeKeywordBox.Text.Trim(),
                IncludeKeyword = IncludeKeywordBox.Text.Trim(),
                IncludeSkus = ParseSkuList(IncludeSkusBox.Text),
                IncludeSourceKeys = _pickedKeys ?? new HashSet<string>(StringComparer.Ordinal),
                DryRun = DryRunCheck.IsChecked == true,
                FetchSecondLang = SecondLangCheck.IsChecked == true,
                UpdateExisting = UpdateCheck.IsChecked == true,
                ImportWithoutCategories = NoCategoryCheck.IsChecked == true,
                TopLevelCategories = (ParentCategoryBox.SelectedItem as CategoryTarget)?.TopLevel == true
            };

            // إعادة الصياغة بالذكاء الاصطناعي من غير مفتاح: نعرض على المستخدم يروح الإعدادات يضيفه.
            if (options.UsesAi && !ServiceHost.AiTranslator.IsConfigured &&
                MessageDialog.Show(
                    "فعّلت «إعادة الصياغة بالـ AI» لكن مفيش مفتاح ذكاء اصطناعي مضبوط. تروح الإعدادات تضيفه؟\n(لو كمّلت، هيتم الاستيراد بدون إعادة صياغة).",
                    "الذكاء الاصطناعي", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                // Only a Yes answer leaves for the settings page. No or closing the dialog goes on
                // with the import.
                _main.GoToSettings();
                return;
            }

            // _busy is set only after every check and dialog, so an early return leaves the page
            // idle. RunImportAsync does not touch this flag itself.
            _busy = true;
            try
            {
                // updateExisting and fetchSecondLang are passed both as arguments and inside
                // options, read from the same checkboxes.
                await RunImportAsync(selectedCatIds, limit, status, UpdateCheck.IsChecked == true, parentName,
                    SecondLangCheck.IsChecked == true, existingParentId, options);
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>يشغّل الاستيراد الفعلي (من زرار الاستيراد أو من المزامنة) مع شريط التقدم والسجل.</summary>
        private async System.Threading.Tasks.Task RunImportAsync(List<long> selectedCatIds, int? limit, string status,
            bool updateExisting, string? parentName, bool fetchSecondLang, long? existingParentId, ImportOptions options)
        {
            // A cap of zero or less means no limit, the same rule UpdateTrialCounter uses. With a
            // cap of 50 and 50 products already recorded, the import stops here before anything
            // starts.
            var maxProducts = ServiceHost.License.CurrentMaxProducts();
            if (maxProducts > 0 && TotalImported() >= maxProducts)
            {
                MessageDialog.Show($"النسخة التجريبية وصلت للحد الأقصى ({maxProducts} منتج). يمكنك تحليل المواقع فقط.\nللاستمرار في الاستيراد فعّل نسخة كاملة.",
                    "النسخة التجريبية", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Created before the progress card appears, so the cancel buttons shown by SetBusy
            // always have a token to cancel.
            _cts = new CancellationTokenSource();
            _log.Clear();
            ProgressCard.Visibility = Visibility.Visible;
            Bar.Value = 0;
            SetBusy(true);

            try
            {
                // The lambda is called again on each retry with the same arguments and the same
                // token. The cap is passed on so the engine receives the trial limit too.
                await RunWithAutoRetryAsync(() => ServiceHost.ImportEngine.ImportAsync(
                    selectedCatIds, limit, status, updateExisting, parentName,
                    fetchSecondLang, existingParentId, maxProducts,
                    options,
                    Report, _cts.Token), _cts.Token);
                // Shown whenever the import returns normally, including when DryRun is on.
                _main.ShowToast("اكتمل الاستيراد بنجاح", ok: true);
            }
            catch (OperationCanceledException)
            { AddLog("⏹ تم إلغاء الاستيراد."); }
            catch (StoreBlockedException bex)
            {
                // سمحنا بعدة محاولات تلقائية، لو وصلنا هنا يبقى المتجر مستمر في الحظر.
                AddLog("⛔ الحظر مستمر بعد عدة محاولات تلقائية، أعد تشغيل الراوتر ثم اضغط «مزامنة الجديد» للاستكمال.");
                // A block reaches this point once RunWithAutoRetryAsync stops retrying, either
                // because the waits are used up or because cancellation was requested.
                MessageDialog.Show("حاولنا الاستكمال تلقائيًا عدة مرات، لكن المتجر لا يزال يحظر الوصول.\n\n" + bex.Message,
                    "تم الحظر من المتجر", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            { AddLog("❌ خطأ: " + ex.Message); MessageDialog.Show("تعذّر الاستيراد:\n" + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Warning); }
            finally
            {
                // The registry and trial counter are refreshed even after a failure or
                // cancellation, since part of the products may already have been recorded.
                _cts?.Dispose();
                _cts = null;
                SetBusy(false);
                RefreshRegistry();
                UpdateTrialCounter();
            }
        }

        /// <summary>
        /// تشغيل العملية مع إعادة تلقائية عند الحظر المؤقّت من المتجر أو انقطاع الاتصال:
        /// تنتظر فترة وتعاود من حيث وقفت (المنتجات اللي اتعملت بتتخطّى والباقي يكمّل).
        /// </summary>
        private static readonly int[] RetryWaitsSec = { 30, 60, 120, 180 };

        /// <summary>
        /// The exception filter retries only while waits remain, the token is not cancelled and the
        /// error is retryable. Anything else escapes the loop unchanged. With four waits there are
        /// at most five calls and 30+60+120+180 = 390 seconds of waiting. A timeout that surfaces
        /// as TaskCanceledException after the last wait is caught by RunImportAsync's
        /// OperationCanceledException handler, since it derives from that type.
        /// </summary>
        private async System.Threading.Tasks.Task RunWithAutoRetryAsync(
            Func<System.Threading.Tasks.Task> operation, CancellationToken ct)
        {
            var attempt = 0;
            while (true)
            {
                try { await operation(); return; }
                catch (Exception ex) when (attempt < RetryWaitsSec.Length && !ct.IsCancellationRequested && IsRetryable(ex))
                {
                    // Reads the wait before attempt is incremented, so the first retry waits 30
                    // seconds and the fourth waits 180.
                    var wait = RetryWaitsSec[attempt];
                    attempt++;
                    var reason = ex is StoreBlockedException bex
                        ? $"تم الحظر مؤقتًا (رمز {bex.StatusCode})"
                        : "انقطع الاتصال بالمتجر";
                    AddLog($"⏳ {reason}، سيُعاد الاستكمال تلقائيًا بعد {wait} ثانية (محاولة {attempt}/{RetryWaitsSec.Length})...");
                    // When cancelled during the wait, this throws, which ends the loop and reaches
                    // RunImportAsync as a cancellation.
                    await CountdownDelayAsync(wait, attempt, RetryWaitsSec.Length, ct);
                    AddLog($"🔄 استئناف المزامنة (محاولة {attempt})، تخطّي المعمول والمتابعة من حيث وقف...");
                }
            }
        }

        /// <summary>أخطاء ممكن تعدّي مع الانتظار: حظر من المتجر، أو انقطاع/تايم أوت في الشبكة.</summary>
        private static bool IsRetryable(Exception ex) =>
            ex is StoreBlockedException || ex is System.Net.Http.HttpRequestException ||
            ex is TaskCanceledException;

        /// <summary>انتظار يظهر عدّادًا تنازليًا في شريط التقدم بدل ما الأبليكيشن تفضل ضحلة.</summary>
        private async System.Threading.Tasks.Task CountdownDelayAsync(int seconds, int attempt, int max, CancellationToken ct)
        {
            // Counts down once per second so the user sees the time left. A cancellation is
            // noticed at the start of each second or inside Task.Delay, whose
            // TaskCanceledException propagates out.
            var remaining = seconds;
            while (remaining > 0)
            {
                ct.ThrowIfCancellationRequested();
                ProgressText.Text = $"⏳ إعادة المحاولة خلال {remaining} ثانية...  (محاولة {attempt}/{max})";
                await System.Threading.Tasks.Task.Delay(1000, ct);
                remaining--;
            }
            // Cleared only after a full countdown. A cancelled wait leaves the last countdown text
            // in place.
            ProgressText.Text = "";
        }

        /// <summary>يحوّل النص لرقم (الفاصلة العربية أو الإنجليزية = علامة عشرية)، ولو فاضي أو غلط يرجع القيمة الافتراضية.</summary>
        private static double ParseDouble(string s, double fallback)
        {
            if (string.IsNullOrWhiteSpace(s)) return fallback;
            // Both the Arabic comma and the ASCII comma become a decimal point before parsing with
            // the invariant culture: "12،5" parses as 12.5.
            s = s.Trim().Replace('،', '.').Replace(',', '.');
            return double.TryParse(s, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : fallback;
        }

        /// <summary>نفس ParseDouble بس بيرجع null لو الخانة فاضية (يعني مفيش حد).</summary>
        private static double? ParseNullableDouble(string s)
        {
            // A blank box and an unparsable value both give null, so either one means no bound.
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Trim().Replace('،', '.').Replace(',', '.');
            return double.TryParse(s, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : (double?)null;
        }

        /// <summary>قائمة SKUs اللي المستخدم حدّدها، مفصولة بفاصلة أو مسافة أو سطر جديد.</summary>
        private static HashSet<string> ParseSkuList(string s)
        {
            // Case-insensitive, so "AB1" and "ab1" count once. Splitting on commas, whitespace and
            // newlines with empty entries removed turns "a1, A1\nb2" into {a1, b2}.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(s)) return set;
            foreach (var part in s.Split(new[] { ',', '،', '\n', '\r', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                set.Add(part.Trim());
            return set;
        }

        /// <summary>مجموع كل المنتجات اللي اتعمل لها استيراد من كل المواقع (لعدّاد النسخة التجريبية).</summary>
        private static int TotalImported() => ServiceHost.ImportRegistry.Sites.Sum(s => s.ProductMap.Count);

        /// <summary>يعرض أد إيه فاضل من الحد في النسخة التجريبية (لو المستخدم مش على نسخة كاملة).</summary>
        private void UpdateTrialCounter()
        {
            // A cap of zero or less means no trial limit, so the notice is hidden.
            int cap = ServiceHost.License.CurrentMaxProducts();
            if (cap <= 0) { TrialInfo.Visibility = Visibility.Collapsed; return; }
            // Clamped at zero so a count above the cap shows the limit-reached text instead of a
            // negative number.
            int remaining = Math.Max(0, cap - TotalImported());
            TrialInfo.Text = remaining > 0
                ? $"النسخة التجريبية: متبقّي {remaining} من {cap} منتج"
                : $"النسخة التجريبية: وصلت للحد الأقصى ({cap} منتج)، التحليل فقط متاح";
            TrialInfo.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Does nothing when no preview or import is running, because _cts is null then.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

        // تنزيل اللوج كملف عشان الدعم يقدر يطلع على الأسباب
        private void DownloadLog_Click(object sender, RoutedEventArgs e)
        {
            // An empty log saves nothing and opens no dialog.
            if (_log.Count == 0) return;
            var dlg = new SaveFileDialog
            {
                Title = "تنزيل سجل المزامنة",
                Filter = "ملف نصّي (*.txt)|*.txt",
                FileName = $"import-log-{DateTime.Now:yyyy-MM-dd_HHmm}.txt"
            };
            if (dlg.ShowDialog() != true) return;
            try
            {
                // Writes only the entries still in _log, at most the last 300, one per line in
                // UTF-8.
                System.IO.File.WriteAllText(dlg.FileName, string.Join(Environment.NewLine, _log),
                    System.Text.Encoding.UTF8);
                _main.ShowToast("تم تنزيل اللوج", ok: true);
            }
            catch (Exception ex)
            {
                MessageDialog.Show("تعذّر حفظ اللوج:\n" + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ---- التغذية الراجعة ----
        private void Report(ImportProgress p)
        {
            // BeginInvoke moves the update onto the UI thread without blocking the caller, so
            // Report can be passed to the engine and called from any thread.
            Dispatcher.BeginInvoke(() =>
            {
                if (p.Total > 0)
                {
                    // Maximum is set before Value so the bar's range already fits the new count.
                    Bar.Maximum = p.Total;
                    Bar.Value = p.Done;
                    // Multiplying as long avoids int overflow, and Min caps the result at 100.
                    // Done 37 of Total 150 gives 3700 / 150 = 24%.
                    int pct = (int)Math.Min(100, p.Done * 100L / p.Total);
                    ProgressText.Text = pct + "%";
                }
                // Every report adds a log line, even one with no total, and error reports get a
                // warning mark.
                AddLog((p.IsError ? "⚠ " : "") + p.Message);
            });
        }

        private void AddLog(string msg)
        {
            _log.Add(msg);
            // Once a 301st entry arrives, the oldest is dropped, so memory and the saved file stay
            // at 300 lines.
            if (_log.Count > 300) _log.RemoveAt(0);
            LogScroller.ScrollToBottom();
            // لما يكون فيه لوج، زرار التنزيل يبقى ظاهر
            DownloadLogButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Covers the import and analyze buttons and both cancel buttons. The pick button is left
        /// alone and relies on BusyGuard.
        /// </summary>
        private void SetBusy(bool busy)
        {
            ImportButton.IsEnabled = !busy;
            AnalyzeButton.IsEnabled = !busy;
            CancelButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            ProgressCancelButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        }

        // ---- سجل المواقع اللي اتنقل منها ----
        private void RefreshRegistry()
        {
            // A new list is assigned on each refresh so the bound list picks up added or removed
            // sites.
            var sites = ServiceHost.ImportRegistry.Sites.ToList();
            var hasSites = sites.Count > 0;
            RegistryList.ItemsSource = sites;
            NoSites.Visibility = hasSites ? Visibility.Collapsed : Visibility.Visible;
            // نصيحة النسخ الاحتياطي: تظهر لما فيه مواقع مستوردة بس (عشان ما تزحمش الصفحة قبل ما تستورد حاجة)
            BackupReminder.Visibility = hasSites ? Visibility.Visible : Visibility.Collapsed;
            RegistryHint.Visibility = hasSites ? Visibility.Visible : Visibility.Collapsed;
            ExportRegistryButton.Visibility = hasSites ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void Sync_Click(object sender, RoutedEventArgs e)
        {
            if (!ServiceHost.Employee.CanEdit("import")) { _main.ShowToast("لا صلاحية لتنفيذ الاستيراد", false); return; }
            // Each row's button carries the site's source in its Tag, which is also the key the
            // registry looks up.
            if (!(sender is FrameworkElement fe && fe.Tag is string siteSource)) return;
            var site = ServiceHost.ImportRegistry.Find(siteSource);
            if (site == null) return;
            if (BusyGuard()) return;
            _busy = true;
            AnalyzeStatus.Text = "مزامنة " + site.Name + "...";
            try
            {
                // نعيد تحليل نفس الرابط ببيانات كاملة (للمنتجات والتصنيفات)
                var store = await ServiceHost.ImportEngine.AnalyzeAsync(siteSource, CancellationToken.None);

                // المزامنة = نفس أقسام المصدر اللي اتستوردت قبل كده، ولو مفيش، كل أقسام المصدر.
                var catIds = site.CategoryMap.Keys.Select(long.Parse).ToList();
                // Saved category keys are strings parsed as long. A key that is not numeric throws
                // here and reaches the general error dialog.
                if (catIds.Count == 0)
                {
                    catIds = store.Categories.Select(c => c.Id).ToList();
                    if (catIds.Count == 0)
                    { MessageDialog.Show("لا توجد أقسام في المصدر للمزامنة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                }

                // المزامنة = زي أول ما اتعمل استيراد، بس كل حاجة جديدة من المصدر نزّلت تتحط مخفية عشان تراجعها.
                var syncOptions = site.SyncOptions ?? new ImportOptions();
                // A sync always writes for real, even if the saved options had a dry run turned
                // on.
                syncOptions.DryRun = false;
                // No limit and no existing parent: new items are hidden, and the site's name is
                // used as the parent category name.
                await RunImportAsync(catIds, null, "hidden", syncOptions.UpdateExisting, site.Name,
                    syncOptions.FetchSecondLang, null, syncOptions);
            }
            catch (StoreBlockedException bex)
            {
                // The message here only covers a block during the analysis step. Blocks during the
                // import itself are handled inside RunImportAsync.
                AnalyzeStatus.Text = $"⛔ تم الحظر من المتجر (رمز {bex.StatusCode})، أعد تشغيل الراوتر وأعد المزامنة.";
                ShowBlockDialog(bex);
            }
            catch (Exception ex)
            { MessageDialog.Show("تعذّرت المزامنة:\n" + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Warning); }
            finally { _busy = false; }
        }

        private void EditSite_Click(object sender, RoutedEventArgs e)
        {
            if (BusyGuard()) return;
            if (!(sender is FrameworkElement fe && fe.Tag is string siteSource)) return;
            // NavigationService is null when the page is not hosted in a navigation container, and
            // then nothing happens.
            NavigationService?.Navigate(new ImportSiteEditPage(_main, siteSource));
        }

        private void AutoSync_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is CheckBox cb && cb.Tag is string siteSource)) return;
            var site = ServiceHost.ImportRegistry.Find(siteSource);
            if (site == null) return;
            // There is no BusyGuard here, so this can change while an import runs. The change is
            // saved at once.
            site.AutoSyncEnabled = cb.IsChecked == true;
            // A site without a positive interval gets 24 hours, which matches the daily wording of
            // the toast.
            if (site.AutoSyncIntervalHours <= 0) site.AutoSyncIntervalHours = 24;
            ServiceHost.ImportRegistry.Save();
            _main.ShowToast(site.AutoSyncEnabled
                ? "تم تفعيل المزامنة التلقائية اليومية لـ " + site.Name
                : "تم إيقاف المزامنة التلقائية", ok: true);
        }

        // تصدير سجل المواقع كنسخة احتياطية (للرجوع قبل أي مشكلة)
        private void ExportRegistry_Click(object sender, RoutedEventArgs e)
        {
            // Checked before the save dialog so the user is not asked for a file name with nothing
            // to write.
            if (ServiceHost.ImportRegistry.Sites.Count == 0)
            {
                MessageDialog.Show("لا يوجد سجل للتصدير بعد.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var dlg = new SaveFileDialog
            {
                Title = "تصدير سجل المواقع",
                Filter = "ملف سجل (*.json)|*.json",
                FileName = $"salla-import-registry-{DateTime.Now:yyyy-MM-dd}.json"
            };
            if (dlg.ShowDialog() != true) return;
            try
            {
                // The registry does the writing itself, and any error it throws is shown in the
                // dialog below.
                ServiceHost.ImportRegistry.ExportTo(dlg.FileName);
                _main.ShowToast("تم تصدير السجل", ok: true);
            }
            catch (Exception ex)
            {
                MessageDialog.Show("تعذّر التصدير:\n" + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // استيراد سجل مواقع من ملف (لجلب مواقع ضاعت مع إعدادات قديمة)
        private void ImportRegistry_Click(object sender, RoutedEventArgs e)
        {
            if (BusyGuard()) return;
            var dlg = new OpenFileDialog { Title = "استيراد سجل المواقع", Filter = "ملف سجل (*.json)|*.json" };
            if (dlg.ShowDialog() != true) return;
            try
            {
                // Returns the number of sites the registry counted as added, which the toast
                // shows. The list is refreshed only after that succeeds.
                var added = ServiceHost.ImportRegistry.ImportFrom(dlg.FileName);
                RefreshRegistry();
                _main.ShowToast($"تم استيراد {added} موقع", ok: true);
            }
            catch (Exception ex)
            {
                MessageDialog.Show("تعذّر الاستيراد:\n" + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void RemoveSite_Click(object sender, RoutedEventArgs e)
        {
            if (BusyGuard()) return;
            if (!(sender is FrameworkElement fe && fe.Tag is string siteSource)) return;
            // Only a Yes answer goes on. The prompt notes that products stay in the store.
            if (MessageDialog.Show("حذف الموقع من السجل لا يحذف المنتجات من متجرك، لكن المزامنة بعدها هتعيد إضافة المنتجات. متأكد؟",
                "تأكيد", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Removes the site from the registry, then refreshes the list so its row disappears.
            ServiceHost.ImportRegistry.Remove(siteSource);
            RefreshRegistry();
        }
    }
}
