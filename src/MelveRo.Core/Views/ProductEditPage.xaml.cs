/*
 * Edits one product in a WPF page. It loads the Arabic product, an optional English translation
 * and the category, brand and tag lookups, then fills the form; on save it turns the form into a
 * ProductWrite for ServiceHost.Api.UpdateProductAsync. One HTML editor serves both description
 * tabs, and _descArHtml and _descEnHtml hold each language, so the tab switch, Save and both AI
 * handlers first copy the editor's current content into the field for the active tab. Each image
 * action calls the API and then reloads the image list from the server. The platform profile
 * decides which fields are hidden, and the same checks decide which of them Save writes.
 */
using MelveRo.Core.Abstractions;
using MelveRo.Core.Models;
using MelveRo.Core.Models.Write;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelveRo.Core.Views;

/// <summary>
/// Edit an existing product — all fields plus categories, brand, tags and images.
/// </summary>
public partial class ProductEditPage : Page
{
    /// <summary>
    /// Owner window, used for toasts, for opening settings and for building the product list page
    /// that GoBack falls back to.
    /// </summary>
    private readonly MainWindow _main;
    /// <summary>
    /// Fixed for the page's lifetime; every API call on this page targets this product.
    /// </summary>
    private readonly EntityId _productId;
    /// <summary>
    /// Page to return to after save, delete or back; null makes GoBack open a new ProductsPage.
    /// </summary>
    private readonly Page? _returnTo;
    /// <summary>
    /// Bound to ImagesList. Its order is the order MoveAsync sends to the server as sort indexes
    /// 0..n-1.
    /// </summary>
    private readonly ObservableCollection<ProductImage> _images = new();
    /// <summary>
    /// Bound to CategoriesList; Save reads the IsSelected flag of each item to build the category
    /// id list.
    /// </summary>
    private readonly ObservableCollection<SelectableItem> _categories = new();
    /// <summary>
    /// Bound to TagsList; its selected ids are sent only when the platform supports tags.
    /// </summary>
    private readonly ObservableCollection<SelectableItem> _tags = new();
    /// <summary>
    /// Copied from the loaded product. When true, the quantity box is disabled and Save leaves
    /// Quantity at default.
    /// </summary>
    private bool _unlimitedQty;
    /// <summary>
    /// Set only at the end of a LoadAsync run that throws nothing. Save, Translate and Generate
    /// return early while it is false, so a half-filled form is never written.
    /// </summary>
    private bool _loaded;

    public ProductEditPage(MainWindow main, EntityId productId, Page? returnTo = null)
    {
        // Must run first; the named XAML elements used below are null until it does.
        InitializeComponent();
        _main = main;
        _productId = productId;
        _returnTo = returnTo;
        ImagesList.ItemsSource = _images;
        CategoriesList.ItemsSource = _categories;
        TagsList.ItemsSource = _tags;
        // Temporary subtitle holding only the id; LoadAsync replaces it with the product name once
        // the data arrives.
        SubTitle.Text = $"رقم المنتج: {productId}";
        // Runs in the constructor, before any data arrives, so unsupported fields are already
        // hidden when the page first renders.
        ApplyPlatformFields();
        // The load starts from the Loaded event rather than the constructor, so its exceptions are
        // handled inside LoadAsync and the navigation in GoBack has a NavigationService to use.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>Hides every product field the active platform doesn't sell.</summary>
    private void ApplyPlatformFields()
    {
        // The subtitle is hidden in both the Arabic and the English tab.
        if (!SubtitleSupported)
        {
            ProductSubtitleField.Visibility = Visibility.Collapsed;
            ProductSubtitleFieldEn.Visibility = Visibility.Collapsed;
        }
        // Supports looks up each field's x:Name in the profile's unsupported list, so these names
        // must match the XAML.
        if (!Supports(ProductMpnField)) ProductMpnField.Visibility = Visibility.Collapsed;
        if (!Supports(ProductBrandField)) ProductBrandField.Visibility = Visibility.Collapsed;
        if (!Supports(ProductTagsField)) ProductTagsField.Visibility = Visibility.Collapsed;
        // The shared row is collapsed only when neither brand nor tags stayed visible, so no empty
        // row is left behind.
        if (ProductBrandField.Visibility != Visibility.Visible &&
            ProductTagsField.Visibility != Visibility.Visible)
            BrandTagsRow.Visibility = Visibility.Collapsed;
    }

    // ---- Description guard --------------------------------------------
    // One HTML editor serves both description tabs. Before leaving a tab the
    // editor's content is read back and kept in memory per language, and the
    // editor is re-seeded with the value of the tab being activated.
    private bool _descReady;
    /// <summary>
    /// Language the editor currently shows: false means Arabic (tab index 0), true means English
    /// (tab index 1).
    /// </summary>
    private bool _descIsEn;
    /// <summary>
    /// For the active tab the editor may hold newer text than this field until it is read back with
    /// GetHtmlAsync.
    /// </summary>
    private string _descArHtml = "";
    private string _descEnHtml = "";

    private async void DescTabs_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores tab changes until LoadAsync has seeded the editor. Without this, reading the
        // still-empty editor could overwrite a loaded description.
        if (!_descReady) return;
        // Capture what the editor currently holds for the description being left…
        var fromEditor = await DescEditor.GetHtmlAsync();
        // _descIsEn still names the tab being left here. Updating it first would store the old
        // tab's content under the new language.
        if (_descIsEn) _descEnHtml = fromEditor; else _descArHtml = fromEditor;
        // …then load the freshly activated description.
        _descIsEn = DescTabs.SelectedIndex == 1;
        await DescEditor.SetHtmlAsync(_descIsEn ? _descEnHtml : _descArHtml);
        UpdateDescNote();
    }

    /// <summary>True when the HTML holds no text once its tags are stripped.</summary>
    private static bool IsBlankHtml(string? html)
    {
        // Null, empty or whitespace-only input is blank without running the regex.
        if (string.IsNullOrWhiteSpace(html)) return true;
        // Each tag becomes a space. For example "<p>&nbsp;<br></p>" reduces to spaces only and
        // counts as blank, while other entities such as "&amp;" are kept and count as text.
        var text = System.Text.RegularExpressions.Regex.Replace(html, "<[^>]+>", " ")
            .Replace("&nbsp;", " ");
        return string.IsNullOrWhiteSpace(text);
    }

    /// <summary>Points out a missing translation before the merchant saves.</summary>
    private void UpdateDescNote()
    {
        // Uses the stored fields, not the editor, so callers must have copied the editor into the
        // active field first.
        bool activeEmpty = IsBlankHtml(_descIsEn ? _descEnHtml : _descArHtml);
        bool otherFilled = !IsBlankHtml(_descIsEn ? _descArHtml : _descEnHtml);
        // The note appears only when the active tab is blank and the other one has text. For
        // example, Arabic filled, English empty and the English tab open shows it; every other
        // combination hides it.
        if (!activeEmpty || !otherFilled)
        {
            DescMissingNote.Visibility = Visibility.Collapsed;
            return;
        }
        // The message depends on the active language and points to the tab that holds the other
        // description.
        DescMissingText.Text = _descIsEn
            ? "المنتج ده مالوش وصف بالإنجليزية. الوصف العربي موجود في تبويب «العربية»، واللي تكتبه هنا هيتحفظ للإنجليزية لوحدها."
            : "المنتج ده مالوش وصف بالعربية. الوصف الإنجليزي موجود في تبويب «English»، واللي تكتبه هنا هيتحفظ للعربية لوحدها.";
        DescMissingNote.Visibility = Visibility.Visible;
    }

    // ---- Platform field visibility ------------------------------------

    /// <summary>True when the active platform sells the given field.</summary>
    private static bool Supports(FrameworkElement el) =>
        !ServiceHost.Profile.UnsupportedSections.Contains(el.Name);

    /// <summary>
    /// Used both to hide the subtitle fields and to decide whether Save writes the subtitle in
    /// either language.
    /// </summary>
    private bool SubtitleSupported => Supports(ProductSubtitleField);

    // =================================================================
    // Data Load
    // =================================================================

    private async System.Threading.Tasks.Task LoadAsync()
    {
        // The finally hides the overlay on success and on failure.
        SetLoading(true);
        try
        {
            // Only the Arabic fetch is unguarded: if it fails, the catch below shows the error and
            // leaves the page.
            var productTask = ServiceHost.Api.GetProductAsync(_productId, "ar");
            // All five requests and the editor warm-up start before the first await, so they run
            // at the same time.
            var enTask = SafeGetProductAsync("en");
            var catsTask = SafeListAsync(() => ServiceHost.Api.ListCategoriesDetailedAsync());
            var brandsTask = SafeListAsync(() => ServiceHost.Api.ListBrandsAsync());
            var tagsTask = SafeListAsync(() => ServiceHost.Api.ListTagsAsync());
            // Editor initialisation runs alongside the requests and is awaited just before the
            // first SetHtmlAsync.
            var warmEditor = DescEditor.EnsureAsync();

            var product = await productTask;
            var productEn = await enTask;

            NameAr.Text = product.Name;
            SubtitleAr.Text = product.Subtitle;
            // A missing English translation leaves the English fields blank rather than failing
            // the load.
            NameEn.Text = productEn?.Name ?? "";
            SubtitleEn.Text = productEn?.Subtitle ?? "";
            _descArHtml = product.Description;
            _descEnHtml = productEn?.Description ?? "";
            // The flag and the tab are reset together so _descIsEn matches the tab on screen
            // before the editor is seeded.
            _descIsEn = false;
            DescTabs.SelectedIndex = 0;
            // The editor must finish initialising before it can take the HTML.
            await warmEditor;
            await DescEditor.SetHtmlAsync(_descArHtml);
            // Set only after the editor holds the Arabic HTML; from here on, the tab handler and
            // Save read the editor back.
            _descReady = true;
            UpdateDescNote();

            // Num writes invariant text such as 12.5, which TryNum reads back first on save.
            PriceBox.Text = Num(product.Price);
            // A missing or zero sale price shows an empty box. On save an empty box makes
            // TryOptional return false, so SalePrice stays at default.
            SalePriceBox.Text = (product.SalePrice.HasValue && product.SalePrice.Value > 0)
                ? Num(product.SalePrice.Value) : "";
            CostPriceBox.Text = (product.CostPrice.HasValue && product.CostPrice.Value > 0)
                ? Num(product.CostPrice.Value) : "";
            SkuBox.Text = product.Sku;

            // A status with no matching item tag falls back to the first item in the box.
            SelectByTag(StatusBox, product.Status);

            _unlimitedQty = product.UnlimitedQuantity;
            // Unlimited stock disables the quantity box and shows a hint instead of a number.
            if (_unlimitedQty)
            {
                QtyBox.IsEnabled = false;
                QtyBox.Text = "";
                UnlimitedHint.Visibility = Visibility.Visible;
            }
            else
            {
                QtyBox.Text = Num(product.Quantity);
            }

            WeightBox.Text = (product.Weight.HasValue && product.Weight.Value > 0) ? Num(product.Weight.Value) : "";
            SelectByTag(WeightTypeBox, product.WeightType);
            MaxQtyBox.Text = (product.MaxQtyPerOrder.HasValue && product.MaxQtyPerOrder.Value > 0)
                ? Num(product.MaxQtyPerOrder.Value) : "";
            RequireShippingBox.IsChecked = product.RequireShipping;
            MpnBox.Text = product.Mpn;
            GtinBox.Text = product.Gtin;
            MetaTitleBox.Text = product.MetaTitle;
            MetaDescBox.Text = product.MetaDescription;
            MetaUrlBox.Text = product.MetaUrl;
            // Replaces the bound image list with the product's images and toggles the empty-list
            // text.
            LoadImages(product.Images);

            // Lookups are awaited only after the form is filled. A null result from a failed
            // lookup leaves that list unchanged, which is empty on the first load.
            var cats = await catsTask;
            if (cats is not null)
            {
                _categories.Clear();
                foreach (var c in cats)
                {
                    // Indents by depth: Level 2 gives the prefix "— — ", so child categories sit
                    // under their parent in the flat list.
                    string indent = string.Concat(System.Linq.Enumerable.Repeat("— ", c.Level));
                    _categories.Add(new SelectableItem
                    {
                        Id = c.Id,
                        Name = indent + c.Name,
                        IsSelected = product.CategoryIds.Contains(c.Id)
                    });
                }
            }

            var brands = await brandsTask;
            if (brands is not null)
            {
                // The entry with Id 0 stands for no brand; Save turns Id 0 into a null BrandId.
                var brandList = new List<NamedItem> { new(0, "بدون ماركة") };
                brandList.AddRange(brands);
                BrandBox.ItemsSource = brandList;
                // A product with no brand, or with a brand missing from the list, selects the Id 0
                // entry.
                BrandBox.SelectedItem = brandList.FirstOrDefault(b => b.Id == (product.BrandId ?? 0)) ?? brandList[0];
            }

            var tags = await tagsTask;
            if (tags is not null)
            {
                _tags.Clear();
                foreach (var t in tags)
                    _tags.Add(new SelectableItem { Id = t.Id, Name = t.Name, IsSelected = product.TagIds.Contains(t.Id) });
            }

            // The final subtitle shows the loaded Arabic name together with the id.
            SubTitle.Text = $"{product.Name}  ·  رقم {_productId}";
            _loaded = true;
        }
        catch (Exception ex)
        {
            // Covers the Arabic fetch, editor setup and form filling. _loaded stays false, and the
            // page navigates back after the message.
            MessageDialog.Show($"تعذّر تحميل المنتج:\n{ex.Message}", "خطأ",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            GoBack();
        }
        finally { SetLoading(false); }
    }

    /// <summary>Fetches the English translation, or null when it can't be
    /// fetched — a missing translation must not block editing the product.</summary>
    private async System.Threading.Tasks.Task<MelveRo.Core.Models.ProductDetail?> SafeGetProductAsync(string language)
    {
        // Any exception, not only a missing translation, gives null, and LoadAsync treats it as no
        // English data.
        try { return await ServiceHost.Api.GetProductAsync(_productId, language); }
        catch { return null; }
    }

    /// <summary>Fetches a lookup list, or null when it can't be fetched. A failed
    /// category/brand/tag lookup disables only that one section — it must not
    /// blank the whole page.</summary>
    private static async System.Threading.Tasks.Task<T?> SafeListAsync<T>(Func<System.Threading.Tasks.Task<T>> fetch) where T : class
    {
        // A failed lookup yields null, and LoadAsync skips filling only that one list.
        try { return await fetch(); }
        catch { return null; }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!_loaded) return;
        // A true result from DenyAndWarn stops the save; the call itself shows the warning.
        if (ServiceHost.Employee.DenyAndWarn("products", Services.Auth.PermLevel.Edit)) return;
        // Free trial: editing a shop's products is capped.
        if (ServiceHost.Trial.Remaining("productEdits") == 0)
        {
            MessageDialog.Show(ServiceHost.Plan.LimitMessage("productEdits"), "النسخة التجريبية",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Switches to the first language tab so the empty required name is in view.
        if (string.IsNullOrWhiteSpace(NameAr.Text))
        {
            MessageDialog.Show("الاسم بالعربية مطلوب.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            LangTabs.SelectedIndex = 0;
            return;
        }
        // Price is the only required number. Other numbers are optional, and blank or unparsable
        // ones are left at default.
        if (!TryNum(PriceBox.Text, out double priceVal))
        {
            MessageDialog.Show("السعر غير صالح.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning); return;
        }

        // Lift whatever is in the editor for the active description, so
        // the Save below reads the final value of both tabs.
        if (_descReady)
        {
            // Without this read-back, edits typed in the active description tab since the last tab
            // switch would be lost.
            var fromEditor = await DescEditor.GetHtmlAsync();
            if (_descIsEn) _descEnHtml = fromEditor; else _descArHtml = fromEditor;
        }

        // Weight and WeightType are both decided by this one result, so a unit is sent only
        // together with a weight.
        bool hasWeight = TryOptional(WeightBox.Text, out double weightVal);
        var cats = System.Linq.Enumerable.Where(_categories, c => c.IsSelected)
            .Select(c => c.Id).ToList();
        var tags = System.Linq.Enumerable.Where(_tags, x => x.IsSelected)
            .Select(x => x.Id).ToList();

        // A translation is built only when some English field has content. If the English name is
        // blank the Arabic name is used, so filling only the English description still sends a
        // name.
        ProductTranslation? translation = null;
        if (!string.IsNullOrWhiteSpace(NameEn.Text) || !string.IsNullOrWhiteSpace(_descEnHtml)
            || !string.IsNullOrWhiteSpace(SubtitleEn.Text))
        {
            translation = new ProductTranslation
            {
                Name = string.IsNullOrWhiteSpace(NameEn.Text) ? NameAr.Text.Trim() : NameEn.Text.Trim(),
                Description = Optional<string>.Set(_descEnHtml ?? ""),
                Subtitle = SubtitleSupported
                    ? Opt.Text(SubtitleEn.Text.Trim())
                    : default
            };
        }

        // Set is used for values read from the form. default is used for fields the platform
        // hides, for unlimited quantity and for blank optional numbers.
        var write = new ProductWrite
        {
            Name = NameAr.Text.Trim(),
            Description = Optional<string>.Set(_descArHtml ?? ""),
            Price = priceVal,
            Status = Optional<ProductStatus>.Set(
                ProductStatusText.FromToken(TagOf(StatusBox) ?? "sale") ?? ProductStatus.Available),
            Subtitle = SubtitleSupported ? Optional<string>.Set(SubtitleAr.Text.Trim()) : default,
            Sku = Optional<string>.Set(SkuBox.Text.Trim()),
            Mpn = Supports(ProductMpnField) ? Optional<string>.Set(MpnBox.Text.Trim()) : default,
            Gtin = Optional<string>.Set(GtinBox.Text.Trim()),
            MetaTitle = Optional<string>.Set(MetaTitleBox.Text.Trim()),
            MetaDescription = Optional<string>.Set(MetaDescBox.Text.Trim()),
            MetaUrl = Optional<string>.Set(MetaUrlBox.Text.Trim()),
            RequireShipping = RequireShippingBox.IsChecked == true,
            Quantity = (_unlimitedQty || !TryNum(QtyBox.Text, out double qtyVal))
                ? default : Optional<double>.Set(qtyVal),
            SalePrice = TryOptional(SalePriceBox.Text, out double saleVal)
                ? Optional<double>.Set(saleVal) : default,
            CostPrice = TryOptional(CostPriceBox.Text, out double costVal)
                ? Optional<double>.Set(costVal) : default,
            Weight = hasWeight ? Optional<double>.Set(weightVal) : default,
            WeightType = hasWeight ? Optional<string>.Set(TagOf(WeightTypeBox) ?? "kg") : default,
            MaxQuantityPerOrder = TryOptional(MaxQtyBox.Text, out double maxVal)
                ? Optional<double>.Set(maxVal) : default,
            CategoryIds = Opt.List(cats),
            Tags = Supports(ProductTagsField) ? Opt.List(tags) : default,
            BrandId = (Supports(ProductBrandField)
                       && BrandBox.SelectedItem is NamedItem brand)
                ? Optional<long?>.Set(brand.Id != 0 ? brand.Id : null)
                : default,
            English = Opt.Some(translation)
        };

        // Disabling Save stops a second click from sending another update while this one runs.
        SetSaving(true);
        try
        {
            await ServiceHost.Api.UpdateProductAsync(_productId, write);
            // The trial counter is increased only after the update succeeds.
            ServiceHost.Trial.Add("productEdits", 1);
            _main.ShowToast("تم حفظ التعديلات بنجاح", ok: true);
            GoBack();
        }
        catch (Exception ex)
        {
            // On failure the page stays open with the form intact, so the merchant can retry.
            MessageDialog.Show($"تعذّر حفظ التعديلات:\n\n{ex.Message}", "خطأ",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { SetSaving(false); }
    }

    private async void TranslateAi_Click(object sender, RoutedEventArgs e)
    {
        if (!_loaded) return;
        // Without AI settings the user is offered the settings page and nothing is translated.
        if (!ServiceHost.AiTranslator.IsConfigured)
        {
            if (MessageDialog.Show("لم تُضبط إعدادات الذكاء الاصطناعي بعد. تحب تروح للإعدادات وتضيف المفتاح؟",
                    "الترجمة بالـ AI", MessageBoxButton.YesNo, MessageBoxImage.Information)
                == MessageBoxResult.Yes)
                _main.GoToSettings();
            return;
        }

        // Reads the editor only while it shows Arabic. With the English tab open, _descArHtml
        // already holds the Arabic text copied at the last tab switch.
        if (!_descIsEn && _descReady)
            _descArHtml = await DescEditor.GetHtmlAsync();

        if (string.IsNullOrWhiteSpace(NameAr.Text) && string.IsNullOrWhiteSpace(_descArHtml))
        {
            MessageDialog.Show("لا يوجد محتوى عربي للترجمة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Translations are capped on the trial plan too.
        if (ServiceHost.Trial.Remaining("translateProducts") == 0)
        {
            MessageDialog.Show(ServiceHost.Plan.LimitMessage("translateProducts"), "النسخة التجريبية",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The button is disabled so a second translation can't start while this one runs; the
        // finally turns it back on.
        TranslateButton.IsEnabled = false;
        SaveStatus.Text = "جارٍ الترجمة بالـ AI...";
        try
        {
            var (enName, enHtml) = await ServiceHost.AiTranslator.TranslateToEnglishAsync(
                NameAr.Text.Trim(), _descArHtml ?? "", CancellationToken.None);
            // A blank result leaves the existing English value untouched, so a partial result only
            // fills what it returned.
            if (!string.IsNullOrWhiteSpace(enName)) NameEn.Text = enName;
            if (!string.IsNullOrWhiteSpace(enHtml))
            {
                _descEnHtml = enHtml;
                // The editor is updated only if English is on screen; otherwise the new HTML is
                // loaded when the user switches tabs.
                if (_descIsEn) await DescEditor.SetHtmlAsync(_descEnHtml);
                UpdateDescNote();
            }
            // Counted against the trial only after a successful translation.
            ServiceHost.Trial.Add("translateProducts", 1);
            // Switches to the English tab so the merchant can review the result before saving.
            LangTabs.SelectedIndex = 1;
            _main.ShowToast("تمت الترجمة، راجِعها قبل الحفظ", ok: true);
        }
        catch (Exception ex)
        {
            MessageDialog.Show($"تعذّرت الترجمة:\n{ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            TranslateButton.IsEnabled = true;
            SaveStatus.Text = "";
        }
    }

    private async void GenerateContent_Click(object sender, RoutedEventArgs e)
    {
        if (!_loaded) return;
        if (!ServiceHost.AiTranslator.IsConfigured)
        {
            if (MessageDialog.Show("لم تُضبط إعدادات الذكاء الاصطناعي بعد. تحب تروح للإعدادات وتضيف المفتاح؟",
                    "توليد بالـ AI", MessageBoxButton.YesNo, MessageBoxImage.Information)
                == MessageBoxResult.Yes)
                _main.GoToSettings();
            return;
        }

        // Generation is based on the Arabic name, so a blank name stops here and shows the Arabic
        // tab.
        var name = NameAr.Text.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageDialog.Show("اكتب اسم المنتج (عربي) أولًا.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            LangTabs.SelectedIndex = 0;
            return;
        }

        // Copies the editor into _descArHtml first so the overwrite check below sees the current
        // Arabic text.
        if (!_descIsEn && _descReady)
            _descArHtml = await DescEditor.GetHtmlAsync();

        // Asks for confirmation only when there is a description or meta text to replace; any
        // answer other than Yes cancels.
        if ((!string.IsNullOrWhiteSpace(_descArHtml) || !string.IsNullOrWhiteSpace(MetaTitleBox.Text)
                || !string.IsNullOrWhiteSpace(MetaDescBox.Text)) &&
            MessageDialog.Show("ده هيستبدل الوصف وبيانات الـ SEO الحالية. تكمل؟",
                "توليد بالـ AI", MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes)
            return;

        GenerateButton.IsEnabled = false;
        SaveStatus.Text = "جارٍ التوليد بالـ AI...";
        try
        {
            // Only the Arabic name and subtitle are sent as input.
            var generated = await ServiceHost.AiTranslator.GenerateProductContentAsync(
                name, SubtitleAr.Text.Trim(), CancellationToken.None);

            // Each generated part is applied only when it is not blank, and the editor is updated
            // only for the language it shows.
            if (!string.IsNullOrWhiteSpace(generated.DescriptionAr))
            {
                _descArHtml = generated.DescriptionAr;
                if (!_descIsEn) await DescEditor.SetHtmlAsync(_descArHtml);
            }
            if (!string.IsNullOrWhiteSpace(generated.DescriptionEn))
            {
                _descEnHtml = generated.DescriptionEn;
                if (_descIsEn) await DescEditor.SetHtmlAsync(_descEnHtml);
            }
            // Refreshed after both descriptions may have changed, so the missing-translation note
            // stays correct.
            UpdateDescNote();
            if (!string.IsNullOrWhiteSpace(generated.MetaTitle)) MetaTitleBox.Text = generated.MetaTitle;
            if (!string.IsNullOrWhiteSpace(generated.MetaDescription)) MetaDescBox.Text = generated.MetaDescription;
            _main.ShowToast("تم توليد المحتوى، راجِعه قبل الحفظ", ok: true);
        }
        catch (Exception ex)
        {
            MessageDialog.Show($"تعذّر التوليد:\n{ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            GenerateButton.IsEnabled = true;
            SaveStatus.Text = "";
        }
    }

    private async void DeleteProduct_Click(object sender, RoutedEventArgs e)
    {
        // Deleting needs the Full permission level, while editing needs only Edit.
        if (ServiceHost.Employee.DenyAndWarn("products", Services.Auth.PermLevel.Full)) return;
        if (MessageDialog.Show("هل تريد حذف هذا المنتج نهائيًا؟ لا يمكن التراجع.", "تأكيد الحذف",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // There is no finally here. On success the page navigates away with the overlay still up,
        // and only the failure path hides it.
        SetLoading(true);
        try
        {
            await ServiceHost.Api.DeleteProductAsync(_productId);
            _main.ShowToast("تم حذف المنتج", ok: true);
            GoBack();
        }
        catch (Exception ex)
        {
            SetLoading(false);
            MessageDialog.Show($"تعذّر حذف المنتج:\n{ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // =================================================================
    // Images
    // =================================================================

    private void LoadImages(System.Collections.Generic.List<ProductImage> images)
    {
        // The existing collection is cleared and refilled, not replaced, so the ItemsSource
        // binding set in the constructor keeps working.
        _images.Clear();
        foreach (var img in images) _images.Add(img);
        NoImagesText.Visibility = _images.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Uploads one picked file and then shows the server's image list.
    /// </summary>
    private async void AddImage_Click(object sender, RoutedEventArgs e)
    {
        if (ServiceHost.Employee.DenyAndWarn("products", Services.Auth.PermLevel.Edit)) return;
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "اختر صورة",
            Filter = "الصور|*.png;*.jpg;*.jpeg;*.webp;*.gif;*.bmp"
        };
        if (dlg.ShowDialog() != true) return;

        SetLoading(true);
        try
        {
            // Uses the local list count, so the image becomes main only if the list currently
            // shown is empty.
            bool asMain = _images.Count == 0;  // first image becomes the main one
            await ServiceHost.Api.AttachImageAsync(_productId, dlg.FileName, asMain);
            // Reloads from the server instead of adding locally, so ids, order and the main flag
            // come from the server.
            await ReloadImagesAsync();
        }
        catch (Exception ex)
        {
            MessageDialog.Show($"تعذّر رفع الصورة:\n{ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { SetLoading(false); }
    }

    private async void DeleteImage_Click(object sender, RoutedEventArgs e)
    {
        if (ServiceHost.Employee.DenyAndWarn("products", Services.Auth.PermLevel.Edit)) return;
        // The image id comes from the Tag of the clicked element; any other Tag type ignores the
        // click.
        if ((sender as FrameworkElement)?.Tag is not EntityId imgId) return;
        if (MessageDialog.Show("هل تريد حذف هذه الصورة؟", "تأكيد",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        SetLoading(true);
        try { await ServiceHost.Api.DeleteImageAsync(imgId); await ReloadImagesAsync(); }
        catch (Exception ex) { MessageDialog.Show($"تعذّر حذف الصورة:\n{ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { SetLoading(false); }
    }

    private async void SetMain_Click(object sender, RoutedEventArgs e)
    {
        if (ServiceHost.Employee.DenyAndWarn("products", Services.Auth.PermLevel.Edit)) return;
        if ((sender as FrameworkElement)?.Tag is not EntityId imgId) return;
        SetLoading(true);
        try { await ServiceHost.Api.UpdateImageAsync(imgId, main: true); await ReloadImagesAsync(); }
        catch (Exception ex) { MessageDialog.Show($"تعذّر تعيين الصورة كرئيسية:\n{ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { SetLoading(false); }
    }

    /// <summary>
    /// -1 moves the image one place toward the start, +1 one place toward the end.
    /// </summary>
    private async void MoveStart_Click(object sender, RoutedEventArgs e) => await MoveAsync(sender, -1);
    private async void MoveEnd_Click(object sender, RoutedEventArgs e) => await MoveAsync(sender, +1);

    private async System.Threading.Tasks.Task MoveAsync(object sender, int delta)
    {
        if (ServiceHost.Employee.DenyAndWarn("products", Services.Auth.PermLevel.Edit)) return;
        if ((sender as FrameworkElement)?.Tag is not EntityId imgId) return;
        // Finds the clicked image's index by id; -1 means it is not in the list.
        int idx = -1;
        for (int i = 0; i < _images.Count; i++) if (_images[i].Id == imgId) { idx = i; break; }
        int target = idx + delta;
        // Moves past either end are ignored. For example, with three images, moving index 0 by -1
        // gives a target of -1 and returns, while moving index 1 by +1 gives 2, which is allowed.
        if (idx < 0 || target < 0 || target >= _images.Count) return;

        // The local move updates the list at once. Every image's sort is then rewritten to its new
        // position, one request per image, in order.
        _images.Move(idx, target);
        SetLoading(true);
        try
        {
            for (int i = 0; i < _images.Count; i++)
                await ServiceHost.Api.UpdateImageAsync(_images[i].Id, sort: i);
            await ReloadImagesAsync();
        }
        catch (Exception ex)
        {
            MessageDialog.Show($"تعذّر إعادة الترتيب:\n{ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Warning);
            // After a failure the list is reloaded to show the server's order again; a failed
            // reload is ignored because the error has already been shown.
            try { await ReloadImagesAsync(); } catch { }
        }
        finally { SetLoading(false); }
    }

    private async System.Threading.Tasks.Task ReloadImagesAsync()
    {
        // Fetches the whole Arabic product but uses only its images.
        var p = await ServiceHost.Api.GetProductAsync(_productId, "ar");
        LoadImages(p.Images);
    }

    // =================================================================
    // Helpers
    // =================================================================

    private static string Num(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Tries the invariant culture first, then the current culture. For example, "12,5" fails the
    /// invariant Float parse because thousands separators aren't allowed, but can parse as 12.5
    /// under a culture with a comma decimal separator.
    /// </summary>
    private static bool TryNum(string? text, out double value)
    {
        if (double.TryParse(text?.Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value)) return true;
        return double.TryParse(text?.Trim(), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.CurrentCulture, out value);
    }

    private static bool TryOptional(string? text, out double value)
    {
        // Assigned first because the short-circuit below skips TryNum for blank text, and an out
        // value must always be set.
        value = 0;
        // Blank and unparsable text both return false, and callers then leave the field at
        // default.
        return !string.IsNullOrWhiteSpace(text) && TryNum(text, out value);
    }

    private static void SelectByTag(ComboBox box, string? tag)
    {
        // Only ComboBoxItem entries are matched. A null tag matches nothing and falls through to
        // index 0.
        foreach (ComboBoxItem ci in box.Items)
            if ((ci.Tag?.ToString() ?? "") == tag)
            { box.SelectedItem = ci; return; }
        // Reached when no item's Tag matches, so the box never stays without a selection after
        // loading.
        box.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns null when nothing is selected or the item has no Tag; callers add their own fallback
    /// such as "sale" or "kg".
    /// </summary>
    private static string? TagOf(ComboBox box) =>
        (box.SelectedItem as ComboBoxItem)?.Tag?.ToString();

    private void Back_Click(object sender, RoutedEventArgs e) => GoBack();

    /// <summary>Returns to the page the admin opened this from (e.g. product
    /// details), falling back to the product list when there isn't one.</summary>
    private void GoBack() => NavigationService?.Navigate(_returnTo ?? new ProductsPage(_main));

    /// <summary>
    /// The overlay is the busy indicator shared by load, delete and all image actions.
    /// </summary>
    private void SetLoading(bool on) => LoadingOverlay.Visibility = on ? Visibility.Visible : Visibility.Collapsed;

    // ---- Editor visibility while scrolling ------------------------------
    private void PageScroll_ScrollChanged(object sender, ScrollChangedEventArgs e) => UpdateEditorVisibility();

    /// <summary>The HTML editor hosts a native window that WPF can't clip, so it
    /// is shown only while its top edge lies inside the visible scroll area.</summary>
    private void UpdateEditorVisibility()
    {
        // Skipped until the page is loaded, since the editor has no position before layout.
        if (!IsLoaded) return;
        try
        {
            // Gives the editor's top edge as an offset inside the scroll viewer's coordinates; a
            // negative value means it has scrolled above the visible area.
            var top = DescEditor.TransformToVisual(PageScroll).Transform(new System.Windows.Point(0, 0)).Y;
            // Shown only while the top edge lies between 0 and the viewport height. For example,
            // with a 600-high viewport, a top of 650 hides it and a top of 120 shows it.
            bool needed = top >= 0 && top <= PageScroll.ViewportHeight;
            // Hidden rather than Collapsed keeps the editor's space in the layout, so the scroll
            // extent does not jump while it toggles.
            DescEditor.Visibility = needed ? Visibility.Visible : Visibility.Hidden;
        }
        catch { /* not laid out yet — try again on the next scroll/load event */ }
    }

    /// <summary>
    /// Only the Save button is disabled; the status text tells the user a save is running.
    /// </summary>
    private void SetSaving(bool on)
    {
        SaveButton.IsEnabled = !on;
        SaveStatus.Text = on ? "جارٍ الحفظ..." : "";
    }
}
