/*
 * Shows a ranked "by ___" report card: a list of name/value rows, each with a bar scaled against
 * the largest value. Show builds the rows from Dim values, ShowRows takes prebuilt rows, and
 * ShowEmpty clears the list and shows a message instead.
 */
using System.Windows;
using System.Windows.Controls;
using MelveRo.Core.Services.Reports;

namespace MelveRo.Core.Views.Controls;

/// <summary>بطاقة "حسب ___" في التقارير.</summary>
public partial class DimCard : UserControl
{
    public DimCard()
    {
        InitializeComponent();
    }

    public string Title { set => TitleText.Text = value; }
    public string Hint { set => HintText.Text = value; }

    public void Show(IEnumerable<Dim> dims, string currency, bool money = true, bool showCount = true, int take = 8)
    {
        // Keeps only the top `take` items by value (8 by default). The bars are then scaled to the
        // largest item that remains.
        var list = dims.OrderByDescending(d => d.Value).Take(take).ToList();
        double max = list.Count > 0 ? list.Max(d => d.Value) : 0;

        // Bar width is value / max × 320, with a 4-unit floor so small values stay visible. For
        // values 200, 50 and 1, the widths are 320, 80 and 4. If max is 0 or less, every bar is 0
        // wide.
        var rows = list.Select(d => new Row(
            d.Name,
            money
                ? showCount ? $"{d.Count} طلب · {d.Value:0.##} {currency}" : $"{d.Value:0.##} {currency}"
                : showCount ? $"{d.Value:0.##} قطعة" : d.Value.ToString("0.##"),
            max > 0 ? Math.Max(4, d.Value / max * 320) : 0)).ToList();

        Rows.ItemsSource = rows;
        // The empty text only appears when no rows are left. Its wording is whatever was last set,
        // either in XAML or by ShowEmpty.
        EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>عرض عناصر جاهزة (مثلًا بطاقة "حسب اللون" تجمّع أكثر من متغيّر).</summary>
    public void ShowRows(IEnumerable<Row> rows)
    {
        var items = rows.ToList();
        Rows.ItemsSource = items;
        EmptyText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public void ShowEmpty(string message)
    {
        Rows.ItemsSource = null;
        EmptyText.Text = message;
        EmptyText.Visibility = Visibility.Visible;
    }

    public sealed record Row(string Name, string ValueText, double BarWidth);
}
