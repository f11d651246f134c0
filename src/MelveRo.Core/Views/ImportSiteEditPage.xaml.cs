/*
 * Edits one imported store record, found by its URL in the import registry. On load, the record's
 * sync options fill the form, and then the store API's category list supplies the current name and
 * status of the root category and of each mapped child category. On save, each changed name is
 * renamed remotely. The names, with failures reverted, and the form's options are then written
 * back to the record, the registry is persisted, and the page navigates back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelveRo.Core.Services;

namespace MelveRo.Core.Views;

/// <summary>
/// صفحة تعديل متجر مستورد واحد: القسم الرئيسي + الأقسام الفرعية
/// + خيارات المزامنة والتسعير، كل هذا مخزَّن في سجل الاستيراد محليًا،
/// وتُعكس إعادة تسمية الأقسام على سلة فور الحفظ مع الإبقاء على حالتها.
/// </summary>
public partial class ImportSiteEditPage : Page
{
    private readonly MainWindow _main;
    /// <summary>
    /// Key used to look up the record in ImportRegistry on both load and save.
    /// </summary>
    private readonly string _url;
    /// <summary>
    /// Zero means the record has no linked root category, so the root can't be renamed remotely.
    /// </summary>
    private long _rootId;

    /// <summary>
    /// Bound to CategoriesList in the constructor, so adding or clearing rows updates the list
    /// directly.
    /// </summary>
    private readonly ObservableCollection<CatEditRow> _rows = new();

    public ImportSiteEditPage(MainWindow main, string url)
    {
        InitializeComponent();
        _main = main;
        _url = url;
        CategoriesList.ItemsSource = _rows;
        // Loading waits for the Loaded event rather than running in the constructor, so the named
        // controls are ready before they are filled.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Original keeps the name as fetched so that Save can detect edits and restore it after a
    /// failed rename. Status is passed back on rename so the category keeps its visibility.
    /// </summary>
    public sealed class CatEditRow
    {
        public long Id { get; set; }
        public string Status { get; set; } = "active";
        public string Original { get; set; } = "";
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// Root counterparts of CatEditRow.Status and CatEditRow.Original. They keep the record's own
    /// name and "active" when the root isn't found in the API list.
    /// </summary>
    private string _rootStatus = "active";
    private string _rootOriginal = "";

    private async System.Threading.Tasks.Task LoadAsync()
    {
        var site = ServiceHost.ImportRegistry.Find(_url);
        // A record deleted in the meantime sends the user straight back.
        if (site is null) { GoBack(); return; }
        SubTitle.Text = site.Name;
        RootNameBox.Text = site.Name;
        _rootOriginal = site.Name;

        // Load sync options first (not API-dependent)
        LoadOptions(site.SyncOptions ?? new Core.Models.ImportOptions());

        // The options are already on the form by now, but without a connection the page leaves
        // anyway.
        if (!ServiceHost.Session.IsConnected)
        {
            MessageDialog.Show("المتجر غير مربوط. اربط متجرك أولًا لتعديل الأقسام.",
                "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            GoBack(); return;
        }

        SetLoading(true);
        try
        {
            var detailed = await ServiceHost.Api.ListCategoriesDetailedAsync();
            // ToDictionary throws on a duplicate id; the catch below reports that and goes back.
            var byId = detailed.ToDictionary(c => c.Id);

            _rootId = site.SallaParentCategoryId;
            // Only a linked root that the API still returns overrides the name box and the status.
            if (_rootId != 0 && byId.TryGetValue(_rootId, out var root))
            {
                RootNameBox.Text = root.Name;
                _rootOriginal = root.Name;
                _rootStatus = root.Status;
            }

            _rows.Clear();
            // Distinct collapses source categories that map to the same target id. The root and
            // any id the API no longer lists are skipped without notice.
            foreach (var id in site.CategoryMap.Values.Distinct())
            {
                if (id == _rootId) continue;
                if (!byId.TryGetValue(id, out var c)) continue;
                _rows.Add(new CatEditRow
                {
                    Id = c.Id, Name = c.Name, Original = c.Name, Status = c.Status
                });
            }
            NoCatsText.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            MessageDialog.Show("تعذّر تحميل الأقسام:\n" + ex.Message, "خطأ",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            GoBack();
        }
        finally
        {
            SetLoading(false);
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // A true result means the employee lacks edit rights on "import", so nothing is saved.
        if (ServiceHost.Employee.DenyAndWarn("import", Services.Auth.PermLevel.Edit)) return;

        var site = ServiceHost.ImportRegistry.Find(_url);
        if (site is null) { GoBack(); return; }

        SetLoading(true);
        SaveButton.IsEnabled = false;
        int renamed = 0, failed = 0;
        try
        {
            // تسمية القسم الرئيسي
            var newRoot = RootNameBox.Text.Trim();
            // The root is renamed remotely only when it is linked and its trimmed name differs.
            // Otherwise any non-blank name is stored locally only; for example, with no linked
            // root, typing "Shoes" sets site.Name without an API call.
            if (_rootId != 0 && !string.IsNullOrWhiteSpace(newRoot) && newRoot != _rootOriginal)
            {
                // On failure site.Name keeps its old value.
                if (await RenameAsync(_rootId, newRoot, _rootStatus)) { site.Name = newRoot; renamed++; }
                else failed++;
            }
            else if (!string.IsNullOrWhiteSpace(newRoot))
            {
                site.Name = newRoot;
            }

            // تسمية الأقسام الفرعية (نفس المصفوفة/ترتيبها — لا تغيير للهيكل)
            var newNames = new List<string>();
            foreach (var r in _rows)
            {
                var name = (r.Name ?? "").Trim();
                // A blank row keeps its original name and makes no API call.
                if (string.IsNullOrWhiteSpace(name)) { newNames.Add(r.Original); continue; }
                if (name != r.Original)
                {
                    if (await RenameAsync(r.Id, name, r.Status)) renamed++;
                    else
                    {
                        failed++;
                        // The list keeps the old name so the local record matches what the store
                        // still has.
                        name = r.Original;
                    }
                }
                newNames.Add(name);
            }
            // Replaces the whole list with the row names in row order. Rows skipped during load
            // are not part of it.
            site.Categories = newNames;

            site.SyncOptions = ReadOptions();
            // If anything throws before this line, renames already sent stay applied remotely, but
            // the registry is not persisted.
            ServiceHost.ImportRegistry.Save();

            if (failed == 0)
                _main.ShowToast(renamed > 0 ? $"تم تعديل {renamed} قسم" : "تم الحفظ", true);
            else
                MessageDialog.Show($"تم تعديل {renamed}، وفشل {failed}.", "اكتمل", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Navigation happens only on success. After an exception the page stays open and the
            // finally block re-enables the button.
            GoBack();
        }
        catch (Exception ex)
        {
            MessageDialog.Show("تعذّر الحفظ:\n" + ex.Message, "خطأ",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SetLoading(false);
            SaveButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Turns any exception into false, so Save can count failures and carry on. Only "hidden" maps
    /// to Hidden; every other status becomes Active.
    /// </summary>
    private static async System.Threading.Tasks.Task<bool> RenameAsync(long id, string name, string status)
    {
        try
        {
            await ServiceHost.Api.UpdateCategoryAsync(id, new Core.Models.Write.CategoryWrite
            {
                Name = name,
                Status = status == "hidden"
                    ? Core.Models.Write.CategoryStatus.Hidden
                    : Core.Models.Write.CategoryStatus.Active
            });
            return true;
        }
        catch { return false; }
    }

    private void LoadOptions(Core.Models.ImportOptions o)
    {
        // Kept so that ReadOptions starts from these values rather than from defaults.
        _loadedOptions = o;
        OptDesc.IsChecked = o.ImportDescription;
        OptImages.IsChecked = o.ImportImages;
        OptSale.IsChecked = o.ImportSalePrice;
        OptSku.IsChecked = o.ImportSku;
        OptEnglish.IsChecked = o.FetchSecondLang;
        OptImagesAsFile.IsChecked = o.UploadImagesAsFile;
        OptUpdate.IsChecked = o.UpdateExisting;
        OptQty.Text = o.DefaultQuantity.ToString();
        // Invariant culture here matches the invariant parsing in ParseD, so the shown value reads
        // back unchanged.
        OptMarkupPct.Text = o.PriceMarkupPercent.ToString(System.Globalization.CultureInfo.InvariantCulture);
        OptMarkupFixed.Text = o.PriceMarkupFixed.ToString(System.Globalization.CultureInfo.InvariantCulture);
        SelectRounding(o.PriceRounding);
        OptInStock.IsChecked = o.OnlyInStock;
        // An unset bound is shown as empty, which ParseNullableD turns back into null.
        OptMinPrice.Text = o.MinPrice?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
        OptMaxPrice.Text = o.MaxPrice?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
        OptExclude.Text = o.ExcludeKeyword;
    }

    private Core.Models.ImportOptions _loadedOptions = new();

    private Core.Models.ImportOptions ReadOptions()
    {
        // نبدأ من الخيارات السارية بصيغة المزامنة المتكررة ثم نطبّق قيم النموذج.
        var o = _loadedOptions.ForRecurringSync();
        o.ImportDescription = OptDesc.IsChecked == true;
        o.ImportImages = OptImages.IsChecked == true;
        o.ImportSalePrice = OptSale.IsChecked == true;
        o.ImportSku = OptSku.IsChecked == true;
        o.FetchSecondLang = OptEnglish.IsChecked == true;
        o.UploadImagesAsFile = OptImagesAsFile.IsChecked == true;
        o.UpdateExisting = OptUpdate.IsChecked == true;
        // Non-numeric or negative input falls back to 100; "-5" and "abc" both give 100.
        o.DefaultQuantity = int.TryParse(OptQty.Text.Trim(), out var q) && q >= 0 ? q : 100;
        o.PriceMarkupPercent = ParseD(OptMarkupPct.Text, 0);
        o.PriceMarkupFixed = ParseD(OptMarkupFixed.Text, 0);
        // With no selection or no Tag, rounding is stored as "none".
        o.PriceRounding = (OptRounding.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "none";
        o.OnlyInStock = OptInStock.IsChecked == true;
        o.MinPrice = ParseNullableD(OptMinPrice.Text);
        o.MaxPrice = ParseNullableD(OptMaxPrice.Text);
        o.ExcludeKeyword = OptExclude.Text.Trim();
        return o;
    }

    /// <summary>
    /// Matches on the Tag text. An unknown or empty tag that matches no item selects the first
    /// item.
    /// </summary>
    private void SelectRounding(string tag)
    {
        foreach (var item in OptRounding.Items)
        {
            if (item is ComboBoxItem cbi && (cbi.Tag?.ToString() ?? "") == tag)
            {
                OptRounding.SelectedItem = cbi;
                return;
            }
        }
        OptRounding.SelectedIndex = 0;
    }

    /// <summary>
    /// Both the Arabic and the Latin comma become a decimal point, so "12,5" gives 12.5, while
    /// "1,000" becomes "1.000" and gives 1. Blank or unparsable text gives fb.
    /// </summary>
    private static double ParseD(string s, double fb)
    {
        if (string.IsNullOrWhiteSpace(s)) return fb;
        s = s.Trim().Replace('،', '.').Replace(',', '.');
        return double.TryParse(s, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : fb;
    }

    /// <summary>
    /// Same parsing as ParseD, but blank or unparsable text yields null, meaning no bound.
    /// </summary>
    private static double? ParseNullableD(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim().Replace('،', '.').Replace(',', '.');
        return double.TryParse(s, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    private void Back_Click(object sender, RoutedEventArgs e) => GoBack();

    /// <summary>
    /// Always builds a fresh ImportPage. If the page isn't hosted in a navigation frame,
    /// NavigationService is null and nothing happens.
    /// </summary>
    private void GoBack()
        => NavigationService?.Navigate(new ImportPage(_main));

    /// <summary>
    /// Shown during the API calls in LoadAsync and Save_Click and hidden in their finally blocks.
    /// </summary>
    private void SetLoading(bool on) => LoadingOverlay.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
}
