using System.Windows;
using System.Windows.Controls;

namespace MelveRo.Core.Controls;

/// <summary>
/// شريط الصفحات: «صفحة X من Y · الملخّص» مع السابق/التالي. يعمل بترقيم الخادم (Update) أو يقطّع
/// قائمة محلية (Slice)، ويبلغ بالصفحة الجديدة عبر PageChanged.
/// </summary>
public class Pager : UserControl
{
    private readonly Button _prev = new() { Content = "السابق", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(4, 0, 4, 0) };
    private readonly Button _next = new() { Content = "التالي", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(4, 0, 4, 0) };
    private readonly TextBlock _label = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
    private int _page = 1;
    private int _total = 1;

    public Pager()
    {
        _label.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        _prev.SetResourceReference(StyleProperty, "GhostButton");
        _next.SetResourceReference(StyleProperty, "GhostButton");
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 8) };
        row.Children.Add(_prev);
        row.Children.Add(_label);
        row.Children.Add(_next);
        Content = row;
        _prev.Click += (_, _) => Go(_page - 1);
        _next.Click += (_, _) => Go(_page + 1);
        Refresh("");
    }

    /// <summary>عدد العناصر في الصفحة عند التقطيع المحلي.</summary>
    public int PageSize { get; set; } = 25;

    public event Action<int>? PageChanged;

    /// <summary>يعرض صفحة الخادم الحالية وعددها.</summary>
    public void Update(int current, int totalPages, string label)
    {
        _page = Math.Max(1, current);
        _total = Math.Max(1, totalPages);
        Refresh(label);
    }

    /// <summary>يرجع عناصر الصفحة الحالية من القائمة ويحدّث الشريط.</summary>
    public IEnumerable<T> Slice<T>(IList<T> items, string label)
    {
        _total = Math.Max(1, (items.Count + PageSize - 1) / PageSize);
        _page = Math.Clamp(_page, 1, _total);
        Refresh(label);
        return items.Skip((_page - 1) * PageSize).Take(PageSize).ToList();
    }

    public void Reset() => _page = 1;

    private void Go(int page)
    {
        if (page < 1 || page > _total || page == _page) return;
        _page = page;
        PageChanged?.Invoke(page);
    }

    private void Refresh(string label)
    {
        _label.Text = label.Length > 0 ? $"صفحة {_page} من {_total} · {label}" : $"صفحة {_page} من {_total}";
        _prev.IsEnabled = _page > 1;
        _next.IsEnabled = _page < _total;
        Visibility = Visibility.Visible;
    }
}
