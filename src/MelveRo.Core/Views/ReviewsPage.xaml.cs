/*
 * Loads a page of customer feedback (reviews and questions) from demo data or the API, shows
 * counters, filters it locally, and lets a permitted employee toggle publishing or send a store
 * reply. LoadAsync fills the host's shared list, then ApplyFilter rebuilds the bound collection
 * and UpdateStats recomputes the counters. Loads start on first Loaded, pager changes, Refresh,
 * Enter in the search box, and store sync hints of kind "review". Row buttons find their sibling
 * controls through the item's visual tree. RowInteraction stops clicks on those controls from also
 * opening the product editor.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelveRo.Core.Models;
using MelveRo.Core.Services.Demo;
using MelveRo.Core.Views.Controls;

namespace MelveRo.Core.Views;

/// <summary>تقييمات المنتجات + أسئلة العملاء وردود المتجر.</summary>
public partial class ReviewsPage : Page
{
    private readonly MainWindow _main;
    private readonly ListPageHost<Feedback> _host;
    /// <summary>
    /// This is the host's own list, not a copy, so Clear and AddRange here change what ListPageHost
    /// holds.
    /// </summary>
    private List<Feedback> _all => _host.All;
    /// <summary>
    /// Bound as List.ItemsSource. ApplyFilter rebuilds it from _all, so it holds only the filtered
    /// and ordered subset.
    /// </summary>
    private readonly ObservableCollection<Feedback> _view = new();
    /// <summary>
    /// Blocks overlapping loads from the pager, Refresh, search and sync hints, since each of them
    /// calls LoadAsync.
    /// </summary>
    private bool _loading;
    private readonly bool _canPublish;
    /// <summary>
    /// Sent to the server as the search term. It changes only when Enter is pressed, not on every
    /// keystroke.
    /// </summary>
    private string _keyword = "";
    private int _page = 1;

    public ReviewsPage(MainWindow main) { _main = main; InitializeComponent(); List.ItemsSource = _view;
        _host = new ListPageHost<Feedback>(_view, List, EmptyText, RefreshButton);
        // Computed once per page instance. Both the employee's edit right and the profile's write
        // support are required.
        _canPublish = ServiceHost.Employee.Current.CanEdit("reviews") && ServiceHost.Profile.FeedbackWriteSupported;
        if (!ServiceHost.Profile.FeedbackWriteSupported) SubtitleText.Text = "كل ما يكتبه عملاؤك عن منتجاتك ومتجرك، تابع الأسئلة المعلّقة والتقييمات المنخفضة.";
        PagerBar.PageChanged += async p => { _page = p; await LoadAsync(); };
        Loaded += async (_, _) => {
            // Removing before adding keeps one subscription when Loaded fires again after
            // navigating back to this page.
            ServiceHost.StoreEvents.SyncHint -= OnStoreSyncHint;
            ServiceHost.StoreEvents.SyncHint += OnStoreSyncHint;
            // Loads only when the list is empty, so coming back from ProductEditPage keeps the
            // current page and filter.
            if (_all.Count == 0) await LoadAsync();
        };
        Unloaded += (_, _) => ServiceHost.StoreEvents.SyncHint -= OnStoreSyncHint;
    }

    private void OnStoreSyncHint(MelveRo.Core.Services.StoreEventDto dto)
    {
        if (dto.Kind != "review") return;
        // Hints may arrive off the UI thread. The check is repeated here because a load may have
        // started, or the page unloaded, before the dispatcher ran.
        Dispatcher.Invoke(async () => { if (!_loading && IsLoaded) await LoadAsync(); });
    }

    private async Task LoadAsync()
    {
        if (_loading) return;
        // Leaves _all as it is and only shows the message, so the counters keep their last values.
        if (!ServiceHost.Session.IsConnected) { ShowEmpty("المتجر غير مربوط.\nاربط المتجر أولًا لعرض التقييمات."); return; }
        _loading = true; RefreshButton.IsEnabled = false;
        try
        {
            // Demo mode ignores _page and _keyword, and the pager then shows whatever page the
            // demo result reports.
            FeedbacksPage res = DemoData.Enabled ? DemoData.Feedbacks()
                : await ServiceHost.Api.ListFeedbacksAsync(_page, null, null, null, null, _keyword);
            // Takes the server's page number, which may differ from the one requested.
            _page = res.CurrentPage;
            PagerBar.Update(res.CurrentPage, res.TotalPages, $"{res.Total} عنصر");
            _all.Clear(); _all.AddRange(res.Items);
            ApplyFilter();
            UpdateStats();
        }
        catch (Exception ex) { ShowEmpty("تعذّر جلب التقييمات:\n" + ex.Message); }
        finally { _loading = false; RefreshButton.IsEnabled = true; }
    }

    private void UpdateStats()
    {
        StatTotal.Text = _all.Count.ToString();
        StatNeedsAttention.Text = _all.Count(f => f.NeedsAttention).ToString();
        // A rating of 0 counts as unrated, so it is left out of the average. For example, ratings
        // 5, 4 and 0 give "4.5 / 5". The counters cover only the loaded page.
        var rated = _all.Where(f => f.Rating > 0).ToList();
        StatAverage.Text = rated.Count == 0 ? "—" : $"{rated.Average(f => f.Rating):0.0} / 5";
    }

    /// <summary>يعرض العناصر طبقًا للمرشّح: منتظرة الرد أولًا.</summary>
    private void ApplyFilter()
    {
        _view.Clear();
        // Sorting by a bool descending puts true first. LINQ ordering is stable, so server order
        // is kept inside each group.
        foreach (var f in _all.Where(Matches).OrderByDescending(f => f.NeedsAttention))
            _view.Add(f);
        // Tells apart "nothing loaded" from "the filter excludes everything".
        if (_view.Count == 0) ShowEmpty(_all.Count == 0 ? "مفيش تقييمات ولا أسئلة بعد." : "مفيش عناصر مطابقة للمرشّح.");
        else HideEmpty();
    }

    private bool Matches(Feedback f)
    {
        // The checks run in this order and the first checked filter wins. The low filter matches
        // ratings 1 and 2 and skips unrated items.
        if (FilterAttention.IsChecked == true) return f.NeedsAttention;
        if (FilterQuestions.IsChecked == true) return f.IsQuestion;
        if (FilterLow.IsChecked == true) return f.Rating > 0 && f.Rating <= 2;
        if (FilterHidden.IsChecked == true) return !f.IsPublished;
        return true;
    }

    private void ShowEmpty(string msg) { EmptyText.Text = msg; EmptyText.Visibility = Visibility.Visible; List.Visibility = Visibility.Collapsed; }
    private void HideEmpty() { EmptyText.Visibility = Visibility.Collapsed; List.Visibility = Visibility.Visible; }

    /// <summary>
    /// Filter toggles can fire during InitializeComponent, before the page is loaded, so they are
    /// ignored until then.
    /// </summary>
    private void Filter_Changed(object sender, RoutedEventArgs e) { if (IsLoaded) ApplyFilter(); }
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();
    /// <summary>
    /// Goes back to page 1 because the new keyword changes the total page count.
    /// </summary>
    private async void Search_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) { _keyword = SearchBox.Text.Trim(); _page = 1; await LoadAsync(); } }

    private async void TogglePublish_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the Feedback item bound to its row.
        if (sender is not Button btn || btn.Tag is not Feedback f) return;
        if (!_canPublish) { _main.ShowToast("صلاحيتك على التقييمات «عرض فقط».", false); return; }
        bool target = !f.IsPublished;
        btn.IsEnabled = false;
        try
        {
            bool ok = await ServiceHost.Api.SetFeedbackPublishedAsync(f.Id, target);
            if (!ok) { _main.ShowToast("تعذّر تحديث حالة النشر.", false); return; }
            // The local item changes only after the server reports success, so a failure leaves
            // the row as it was.
            f.IsPublished = target;
            _main.ShowToast(target ? "اتنشر التقييم على واجهة المتجر." : "اتخفى التقييم.", true);
            ApplyFilter();                         // المرشّح «مخفي» يطرد البطاقة من القائمة فورًا
        }
        catch (Exception ex) { _main.ShowToast("تعذّر التحديث: " + ex.Message, false); }
        finally { btn.IsEnabled = true; }
    }

    private void Row_Click(object sender, MouseButtonEventArgs e)
    {
        if (!RowInteraction.IsRowActivation(e)) return;
        if ((sender as FrameworkElement)?.Tag is not EntityId pid || pid.IsEmpty) return;
        // The row's Tag is an EntityId. Passing this lets the editor return to this page, whose
        // list is kept.
        NavigationService?.Navigate(new ProductEditPage(_main, pid, this)); // نحرّر السلعة نفسها
    }

    /// <summary>
    /// Climbs to the enclosing ListBoxItem or ContentPresenter, then searches down by Name, so a
    /// control finds named parts within its own row only.
    /// </summary>
    private static T? InRow<T>(DependencyObject start, string name) where T : FrameworkElement
    {
        DependencyObject? n = start;
        while (n != null && n is not ListBoxItem && n is not ContentPresenter) n = System.Windows.Media.VisualTreeHelper.GetParent(n);
        return n is null ? null : FindByName<T>(n, name);
    }
    private static T? FindByName<T>(DependencyObject parent, string name) where T : FrameworkElement
    {
        int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            // Depth-first pre-order search. The first element whose type and Name both match is
            // returned.
            if (child is T fe && fe.Name == name) return fe;
            if (FindByName<T>(child, name) is { } hit) return hit;
        }
        return default;
    }

    /// <summary>تظهر اللوحة نفسها — هذا ردّ عادي لا يحتاج دايالوج.</summary>
    private void OpenReply_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        if (!_canPublish) { _main.ShowToast("صلاحيتك على التقييمات «عرض فقط».", false); return; }
        var editor = InRow<StackPanel>(btn, "ReplyEditor");
        if (editor == null) return;
        // Acts as a toggle. Focus moves to the reply box only when the editor opens.
        editor.Visibility = editor.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        if (editor.Visibility == Visibility.Visible) InRow<TextBox>(btn, "ReplyBox")?.Focus();
    }

    private void CancelReply_Click(object sender, RoutedEventArgs e)
    {
        // SetCurrentValue changes the value without replacing any binding on Visibility.
        if (sender is Button btn) InRow<StackPanel>(btn, "ReplyEditor")?.SetCurrentValue(VisibilityProperty, Visibility.Collapsed);
    }

    private async void SendReply_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not Feedback f) return;
        if (!_canPublish) { _main.ShowToast("صلاحيتك على التقييمات «عرض فقط».", false); return; }
        var box = InRow<TextBox>(btn, "ReplyBox");
        var status = InRow<TextBlock>(btn, "ReplyStatus");
        // A missing box gives empty text, so the call returns at the empty check with no API call.
        string text = (box?.Text ?? "").Trim();
        if (text.Length == 0) { if (status != null) status.Text = "اكتب الردّ الأول."; return; }
        btn.IsEnabled = false;
        if (status != null) status.Text = "جارٍ الإرسال…";
        try
        {
            // The item's existing ReplyId is sent with the new text.
            var r = await ServiceHost.Api.ReplyToFeedbackAsync(f.Id, text, f.ReplyId);
            if (status != null) status.Text = r.Message;
            if (!r.Ok) { _main.ShowToast(r.Message, false); return; }
            f.ReplyContent = text;
            _main.ShowToast(f.IsQuestion ? "اتبعت الردّ على سؤال العميل ✓" : "اتحفظ ردّ المتجر ✓", true);
            // Rebuilds the view so the row's new state is shown under the current filter and
            // ordering.
            ApplyFilter();
        }
        catch (Exception ex) { if (status != null) status.Text = ex.Message; _main.ShowToast("تعذّر الإرسال: " + ex.Message, false); }
        finally { btn.IsEnabled = true; }
    }
}

/// <summary>صف التقييم ينفتح بالنقر على الصف نفسه فقط — كل نقرة على عنصر تفاعلي (زر «إخفاء/نشر» أو «رد») تخص العنصر، مش الصف.</summary>
internal static class RowInteraction
{
    /// <summary>هل النقرة بدأت فوق عنصر تفاعلي (زر، مربّع نص، قائمة، شريط تمرير…)؟</summary>
    internal static bool FromInteractive(System.Windows.DependencyObject? source)
    {
        // Walks from the click source up to the root and stops at the first interactive control.
        while (source != null)
        {
            if (source is System.Windows.Controls.Primitives.ButtonBase
                or System.Windows.Controls.Primitives.TextBoxBase
                or System.Windows.Controls.ComboBox
                or System.Windows.Controls.Slider)
                return true;
            // Visual and Visual3D nodes use the visual parent. Other nodes, such as text elements
            // that are not visuals, use the logical parent.
            source = source is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(source)
                : System.Windows.LogicalTreeHelper.GetParent(source);
        }
        // No interactive ancestor was found, so the click counts as a click on the row.
        return false;
    }

    /// <summary>يفتح الصف فقط لو النقرة ما متعلّمة ومش فوق عنصر تفاعلي.</summary>
    internal static bool IsRowActivation(System.Windows.Input.MouseButtonEventArgs e)
        => !e.Handled && !FromInteractive(e.OriginalSource as System.Windows.DependencyObject);
}
