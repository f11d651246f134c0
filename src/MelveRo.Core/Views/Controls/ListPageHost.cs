using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using MelveRo.Core.Services.Demo;

namespace MelveRo.Core.Views.Controls;

/// <summary>
/// البنية المشتركة لصفحات القائمة (طلبات، منتجات): كل صفحة تملك فقط جلب
/// البيانات وطريقة العرض — أما حالة التحميل وحالة الفراغ فمن هنا.
/// </summary>
internal sealed class ListPageHost<T>
{
    private readonly ObservableCollection<T> _view;
    private readonly UIElement _list;
    private readonly TextBlock _empty;
    private readonly Control? _refreshButton;

    /// <summary>كل ما جُلب، للفلترة المحلية دون إعادة طلب من السيرفر.</summary>
    internal List<T> All { get; } = [];

    /// <summary>تحصين من جلب متزامن (نقر فوق تحديث أثناء تحميل جارٍ).</summary>
    internal bool IsLoading { get; private set; }

    internal ListPageHost(ObservableCollection<T> view, UIElement list, TextBlock empty,
        Control? refreshButton = null)
    {
        _view = view;
        _list = list;
        _empty = empty;
        _refreshButton = refreshButton;
    }

    /// <summary>
    /// This blocks LoadAsync until the returned object is disposed. Unlike LoadAsync, it leaves the
    /// refresh button enabled.
    /// </summary>
    internal IDisposable Busy()
    {
        IsLoading = true;
        return new Release(this);
    }

    /// <summary>
    /// يجلب عبر <paramref name="fetch"/> ثم يعيد بناء العرض عبر <paramref name="rebuild"/>.
    /// </summary>
    internal async Task LoadAsync(Func<Task<IEnumerable<T>>> fetch, Action rebuild,
        string? notConnectedMessage, string errorPrefix)
    {
        // A load requested while another is running is dropped, not queued. A null
        // notConnectedMessage skips the connection check.
        if (IsLoading)
            return;

        //  لا تُكشف بيانات وهمية في بناء حقيقي
        if (notConnectedMessage != null && !IsStoreReady())
        {
            ShowEmpty(notConnectedMessage);
            return;
        }

        IsLoading = true;
        if (_refreshButton != null)
            _refreshButton.IsEnabled = false;
        try
        {
            var loaded = await fetch();
            // All is replaced only after fetch succeeds. On error the earlier items stay in All
            // while the error text is shown.
            All.Clear();
            All.AddRange(loaded);
            rebuild();
        }
        catch (OperationCanceledException) { /* الصفحة أُغلقت أثناء الجلب */ }
        catch (Exception ex)
        {
            ShowEmpty($"{errorPrefix}:\n{ex.Message}");
        }
        finally
        {
            // This runs on success, error and cancellation alike, so the refresh button is always
            // re-enabled.
            IsLoading = false;
            if (_refreshButton != null)
                _refreshButton.IsEnabled = true;
        }
    }

    internal void Show(IEnumerable<T> filtered, string emptyWhenNoData, string emptyWhenFiltered)
    {
        _view.Clear();
        foreach (var item in filtered)
            _view.Add(item);

        // An empty view means either nothing was fetched or the filter removed everything, and
        // each case gets its own message.
        if (_view.Count > 0)
            HideEmpty();
        else
            ShowEmpty(All.Count == 0 ? emptyWhenNoData : emptyWhenFiltered);
    }

    internal void ShowEmpty(string message)
    {
        _empty.Text = message;
        _empty.Visibility = Visibility.Visible;
        _list.Visibility = Visibility.Collapsed;
    }

    internal void HideEmpty()
    {
        _empty.Visibility = Visibility.Collapsed;
        _list.Visibility = Visibility.Visible;
    }

    //  "متصل" = جلسة فعلية أو نسخة تجريبية. لا تلمس الشبكة — تُقرأ أيضًا من الخلفية.
    private static bool IsStoreReady() =>
        ServiceHost.Session.IsConnected || DemoData.Enabled;

    private sealed class Release(ListPageHost<T> host) : IDisposable
    {
        public void Dispose() => host.IsLoading = false;
    }
}
