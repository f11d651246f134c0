using System.Windows;
using System.Windows.Controls;
using MelveRo.Core.Abstractions;
using MelveRo.Core.Models;
using MelveRo.Core.Models.Write;
using MelveRo.Core.Services.Auth;

namespace MelveRo.Core.Views;

/// <summary>رقة المصطلح العملي لـ«حذف» التصنيف حسب المنصة — سلة تخفيه من المتجر،
/// وفوو تحذفه — كل نصوص صفحة التصنيف تستهلكها عشان ما يبين «حذف» على سلة بالغلط.</summary>
internal static class CategoryDeleteWords
{
    private static bool Hides => ServiceHost.Profile.CategoryDeleteIsHide;

    /// <summary>الفعل: حذف | إخفاء.</summary>
    public static string Verb => Hides ? "إخفاء" : "حذف";
    /// <summary>الماضي: تم حذف | تم إخفاء.</summary>
    public static string Done => Hides ? "تم إخفاء" : "تم حذف";
    /// <summary>جملة التنبيه قبل العملية على سلة (اسم المنصّة)، وفاضية على فوو.</summary>
    public static string Note => Hides
        ? $"⚠️ {ServiceHost.Profile.PlatformName} مالهاش حذف تصنيفات، التصنيف هيتخفي من متجرك " +
          $"وهيفضل موجود في لوحة {ServiceHost.Profile.PlatformName}. "
        : "";
    /// <summary>رسالة تأكيد حذف تصنيف واحد.</summary>
    public static string ConfirmOne => Hides ? Note + "تكمّل؟" : "هل تريد حذف هذا التصنيف؟";
    /// <summary>رسالة تأكيد حذف عدة تصنيفات.</summary>
    public static string ConfirmMany(int n) => Hides ? Note + $"تخفي {n} تصنيف؟" : $"هل تريد حذف {n} تصنيف؟";
    /// <summary>عنوان بطاقة حذف الكل.</summary>
    public static string AllTitle => Hides ? "إخفاء جميع التصنيفات" : "حذف جميع التصنيفات";
    /// <summary>العبارة اللي لازم المستخدم يكتبها.</summary>
    public static string AllPhrase => Hides ? "إخفاء كل التصنيفات" : "حذف كل التصنيفات";
    /// <summary>شرح «حذف الكل».</summary>
    public static string AllBody => Hides
        ? Note + "(المنتجات نفسها مش هتتأثر). لو متأكد، اكتب العبارة بالأسفل."
        : "هتحذف كل تصنيفات المتجر نهائيًا، مفيش رجوع. (المنتجات نفسها مش هتتحذف). " +
          "لو متأكد، اكتب العبارة بالأسفل.";
}

/// <summary>Category create (id = 0) or edit.</summary>
public partial class CategoryEditPage : Page
{
    private readonly MainWindow _main;
    private readonly long _categoryId;
    private bool _parentsUnknown;   // قائمة الآباء ما اتحمّلتش

    public CategoryEditPage(MainWindow main, long categoryId)
    {
        InitializeComponent();
        _main = main;
        _categoryId = categoryId;
        DeleteLabel.Text = CategoryDeleteWords.Verb + " التصنيف";
        ApplyPlatformFields();

        if (_categoryId == 0)
        {
            TitleText.Text = "إضافة تصنيف";
            SubTitle.Text = "تصنيف جديد";
        }
        else
        {
            SubTitle.Text = $"رقم التصنيف: {categoryId}";
            DeleteButton.Visibility = Visibility.Visible;
        }
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        SetLoading(true);
        try
        {
            // Build parent options first
            var options = new List<NamedItem> { new(0, "— تصنيف رئيسي —") };
            try
            {
                foreach (var c in await ServiceHost.Api.ListCategoriesDetailedAsync())
                {
                    if (c.Id == _categoryId) continue; // can't be its own parent
                    var indent = string.Concat(Enumerable.Repeat("— ", c.Level));
                    options.Add(new NamedItem(c.Id, indent + c.Name));
                }
            }
            catch { _parentsUnknown = true; }
            ParentBox.ItemsSource = options;
            ParentBox.SelectedIndex = 0;

            if (_categoryId != 0)
            {
                var c = await ServiceHost.Api.GetCategoryDetailAsync(_categoryId);
                NameAr.Text = c.NameAr;
                NameEn.Text = c.NameEn;
                foreach (ComboBoxItem item in StatusBox.Items)
                    if ((item.Tag?.ToString() ?? "") == c.Status) { StatusBox.SelectedItem = item; break; }

                ParentBox.SelectedItem = options.FirstOrDefault(o => o.Id == (c.ParentId ?? 0)) ?? options[0];

                ImageUrl.Text = c.Image;
                SubTitle.Text = $"{c.NameAr}  ·  رقم {_categoryId}";
            }
        }
        catch (Exception ex)
        {
            MessageDialog.Show("تعذّر تحميل التصنيف:\n" + ex.Message, "خطأ",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            GoBack();
        }
        finally { SetLoading(false); }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (ServiceHost.Employee.DenyAndWarn("categories", PermLevel.Edit)) return;
        if (string.IsNullOrWhiteSpace(NameAr.Text))
        {
            MessageDialog.Show("اسم التصنيف بالعربية مطلوب.", "تنبيه",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var body = new CategoryWrite
        {
            Name = NameAr.Text.Trim(),
            Status = ((StatusBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "active")
                     == "hidden" ? CategoryStatus.Hidden : CategoryStatus.Active,

            // Parent / image only write what the platform's form has — a field that's
            // hidden isn't edited, and must NOT be sent (it would reset / null the value).
            // لو قائمة التصنيفات ما اتحمّلتش، الأب الحالي مش معروض فمايتبعتش (مايتفصلش عن أبوه).
            ParentId = CategoryParentField.Visibility == Visibility.Visible && !_parentsUnknown
                ? Optional<long?>.Set((ParentBox.SelectedItem as NamedItem)?.Id is not 0 and var p ? p : null)
                : default,

            EnglishName = Opt.Text(NameEn.Text),

            ImageUrl = CategoryImageField.Visibility == Visibility.Visible
                ? Opt.Text(ImageUrl.Text.Trim())
                : default,
        };

        SetLoading(true);
        SaveButton.IsEnabled = false;
        try
        {
            if (_categoryId == 0)
                await ServiceHost.Api.CreateCategoryAsync(body);
            else
                await ServiceHost.Api.UpdateCategoryAsync(_categoryId, body);

            _main.ShowToast("تم حفظ التصنيف بنجاح", true);
            GoBack();
        }
        catch (Exception ex)
        {
            MessageDialog.Show("تعذّر الحفظ:\n" + ex.Message, "خطأ",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { SetLoading(false); SaveButton.IsEnabled = true; }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (ServiceHost.Employee.DenyAndWarn("categories", PermLevel.Full)) return;
        if (MessageDialog.Show(
                ServiceHost.Profile.CategoryDeleteIsHide ? CategoryDeleteWords.ConfirmOne : "هل تريد حذف هذا التصنيف نهائيًا؟", "تأكيد الـ" + CategoryDeleteWords.Verb,
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        SetLoading(true);
        try
        {
            await ServiceHost.Api.DeleteCategoryAsync(_categoryId);
            _main.ShowToast(CategoryDeleteWords.Done + " التصنيف", true);
            GoBack();
        }
        catch (Exception ex)
        {
            SetLoading(false);
            MessageDialog.Show("تعذّر " + CategoryDeleteWords.Verb + " التصنيف:\n" + ex.Message, "خطأ",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // ── platform variations ─────────────────────────────────────

    /// <summary>Hides the fields the ACTIVE platform's form doesn't have, so the page matches
    /// exactly what the store UI offers. Driven by the profile's UnsupportedSections, keyed by
    /// each field's x:Name — no hardcoded platform checks.</summary>
    private void ApplyPlatformFields()
    {
        var denied = ServiceHost.Profile.UnsupportedSections;
        if (denied.Contains(CategoryParentField.Name)) CategoryParentField.Visibility = Visibility.Collapsed;
        if (denied.Contains(CategoryImageField.Name)) CategoryImageField.Visibility = Visibility.Collapsed;
    }

    // ── image preview ───────────────────────────────────────────

    private void ImageUrl_TextChanged(object sender, TextChangedEventArgs e)
    {
        var url = ImageUrl.Text.Trim();
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.UriSource = uri;
                bmp.EndInit();
                ImgPreview.Source = bmp;
                NoImageHint.Visibility = Visibility.Collapsed;
                return;
            }
            catch { }
        }
        ImgPreview.Source = null;
        NoImageHint.Visibility = Visibility.Visible;
    }

    private void Back_Click(object sender, RoutedEventArgs e) => GoBack();

    private void GoBack() => NavigationService?.Navigate(new CategoriesPage(_main));

    // overlay visibility is owned solely by SetLoading (see ProductEditPage.SetLoading).
    private void SetLoading(bool on) => LoadingOverlay.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
}
