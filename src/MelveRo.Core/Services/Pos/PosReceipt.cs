/*
 * Prints a receipt: Print shows the system print dialog, and only if the cashier confirms does
 * BuildDocument turn the ReceiptData into a right-to-left FlowDocument as wide as the printer's
 * printable area. That document goes to the chosen printer through its paginator. The document has
 * centered header lines, then one two-line paragraph per item, then total rows from
 * ReceiptTotals.Build, then a footer, with thin rules between the sections. Center, Amount and
 * Separator build those blocks, and the shared Tahoma font is their only common state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using MelveRo.Core.Models;

namespace MelveRo.Core.Services.Pos;

/// <summary>
/// Windows printing for the local POS. Builds a receipt-shaped
/// <see cref="FlowDocument"/> (a simplified-tax-invoice header when the store
/// is marked as a tax business) and lays it out for a receipt printer through the
/// standard system print dialog, so any printer the cashier has configured works.
/// </summary>
public static class PosReceipt
{
    private static readonly FontFamily Font = new FontFamily("Tahoma");

    /// <summary>Shows the print dialog and prints. Returns false if the cashier cancels.</summary>
    public static bool Print(ReceiptData r)
    {
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true) return false;

        // If the printer reports no printable width, 300 device-independent units (about 3.1
        // inches at 96 per inch) is used so the layout still has a finite width.
        double width = dialog.PrintableAreaWidth > 0 ? dialog.PrintableAreaWidth : 300;
        var doc = BuildDocument(r, width);
        // FlowDocument exposes its paginator only through the IDocumentPaginatorSource interface,
        // hence the cast. The receipt reference is also used as the print job name.
        dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, $"إيصال #{r.ReferenceId}");
        return true;
    }

    private static FlowDocument BuildDocument(ReceiptData r, double width)
    {
        // ColumnWidth is set equal to PageWidth so the content flows in one column instead of
        // being split into several columns across the page.
        var doc = new FlowDocument
        {
            FlowDirection = System.Windows.FlowDirection.RightToLeft,
            FontFamily = Font,
            FontSize = 12,
            PagePadding = new Thickness(10),
            ColumnWidth = width,
            PageWidth = width,
            Foreground = Brushes.Black,
            Background = Brushes.White,
        };

        doc.Blocks.Add(Center(r.StoreName, 16, FontWeights.Bold));

        if (r.HasTax)
        {
            // Simplified tax invoice (فاتورة ضريبية مبسّطة) header for stores
            // marked as tax businesses.
            doc.Blocks.Add(Center("فاتورة ضريبية مبسّطة", 11.5, FontWeights.SemiBold));
            // The tax number line is printed only for tax businesses, and only when the number is
            // not blank.
            if (!string.IsNullOrWhiteSpace(r.TaxNumber))
                doc.Blocks.Add(Center("الرقم الضريبي: " + r.TaxNumber, 10.5, FontWeights.Normal, Brushes.DimGray));
        }
        if (!string.IsNullOrWhiteSpace(r.DateText))
            doc.Blocks.Add(Center(r.DateText, 10.5, FontWeights.Normal, Brushes.DimGray));

        doc.Blocks.Add(Center($"طلب #{r.ReferenceId}", 11, FontWeights.SemiBold));
        if (!string.IsNullOrWhiteSpace(r.CustomerName))
            doc.Blocks.Add(Center("العميل: " + r.CustomerName, 10.5, FontWeights.Normal, Brushes.DimGray));

        doc.Blocks.Add(Separator());

        foreach (var l in r.Lines)
        {
            var row = new Paragraph { Margin = new Thickness(0, 2, 0, 2) };
            row.Inlines.Add(new Run(l.Name) { FontWeight = FontWeights.SemiBold });
            row.Inlines.Add(new LineBreak());
            // This run is forced left-to-right so the figures keep their order inside the
            // right-to-left page. The 0.## format drops trailing zeros, so 2 × 7.50 prints as "2 ×
            // 7.5 = 15".
            row.Inlines.Add(new Run($"{l.Quantity} × {l.UnitPrice:0.##} = {l.LineTotal:0.##} {r.Currency}")
            {
                FontSize = 10.5,
                Foreground = Brushes.DimGray,
                FlowDirection = System.Windows.FlowDirection.LeftToRight,
            });
            doc.Blocks.Add(row);
        }

        doc.Blocks.Add(Separator());

        // Total rows; negative amounts are shown with a leading minus sign.
        foreach (var row in ReceiptTotals.Build(r))
        {
            // For an amount of -3.5, the row shows "- 3.5" followed by the currency.
            var value = row.Amount < 0
                ? $"- {Math.Abs(row.Amount):0.##} {r.Currency}"
                : $"{row.Amount:0.##} {r.Currency}";
            doc.Blocks.Add(Amount(row.Label, value, row.IsBold));
        }

        // The VAT-inclusive note needs both flags, so it never appears for a store that is not a
        // tax business.
        if (r.TaxIncluded && r.HasTax)
            doc.Blocks.Add(Center("الأسعار شاملة ضريبة القيمة المضافة", 10, FontWeights.Normal, Brushes.DimGray));

        doc.Blocks.Add(Separator());
        doc.Blocks.Add(Center("شكرًا لتعاملكم معنا 🌿", 11, FontWeights.SemiBold));
        return doc;
    }

    private static Paragraph Center(string text, double size, FontWeight weight, Brush? brush = null) => new(new Run(text))
    {
        TextAlignment = TextAlignment.Center,
        FontSize = size,
        FontWeight = weight,
        Foreground = brush ?? Brushes.Black,
        Margin = new Thickness(0, 1, 0, 1),
    };

    /// <summary>
    /// Bold rows print at 14 points and other rows at 11.5. The value run is left-to-right so the
    /// number stays before its currency.
    /// </summary>
    private static Paragraph Amount(string label, string value, bool bold) => new()
    {
        Margin = new Thickness(0, 2, 0, 2),
        TextAlignment = TextAlignment.Right,
        FontSize = bold ? 14 : 11.5,
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        Inlines =
        {
            new Run(label + ": "),
            new Run(value) { FlowDirection = System.Windows.FlowDirection.LeftToRight },
        },
    };

    private static BlockUIContainer Separator() => new(new System.Windows.Shapes.Rectangle
    {
        Height = 1,
        Fill = Brushes.Gainsboro,
        Margin = new Thickness(0, 4, 0, 4),
    });
}
