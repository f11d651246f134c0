/*
 * Shows a single order in an overlay and prints it as an invoice. ShowDetail fills the overlay's
 * text blocks, item list and receipt image from an OrderDetail, then makes the overlay visible;
 * the close handlers only collapse it again. The receipt handler and the print-from-overlay
 * handler read the _detail field, which OpenOrderAsync in the other part of the class sets before
 * calling ShowDetail. Print_Click instead fetches a fresh detail by the id in the clicked
 * element's Tag. PrintInvoice builds a right-to-left FlowDocument from helper-made paragraphs and
 * table rows and sends it to the printer the user picks.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using MelveRo.Core.Models;
using MelveRo.Core.Services;

namespace MelveRo.Core.Views;

public partial class OrdersPage
{
    /// <summary>
    /// أزل الأحرف/العلامات غير الصالحة من الاسم؛ وإذا صار فارغًا
    /// استخدم البديل.
    /// </summary>
    private static string CleanName(string? s, string fallback)
    {
        // Null becomes empty and surrounding whitespace is removed before any check, so a
        // whitespace-only name also falls back.
        s = (s ?? "").Trim();
        if (s.Length == 0) return fallback;
        // إن كان الاسم مكوّنًا من «؟» في غالبه (ترميز تالف) فلا فائدة منه.
        int total = s.Count(c => !char.IsWhiteSpace(c));
        int q = s.Count(c => c == '?');
        // A name counts as garbled when question marks make up at least half of its non-space
        // characters: "??a" has 3 characters and 2 marks, 4 >= 3, so the fallback is returned;
        // "ab?" gives 2 >= 3, false, so it is kept.
        if (total > 0 && q * 2 >= total) return fallback;
        return s;
    }

    // ---------- التفاصيل ----------
    private void ShowDetail(OrderDetail d)
    {
        ODRef.Text = $"#{d.ReferenceId}";
        // A blank status or address shows a dash instead of an empty field.
        ODStatus.Text = string.IsNullOrWhiteSpace(d.StatusName) ? "—" : d.StatusName;
        ODDate.Text = d.DateText;
        ODCustomer.Text = CleanName(d.CustomerName, "—");
        ODMobile.Text = d.Mobile;
        ODPayment.Text = d.PaymentArabic;
        ODAddress.Text = string.IsNullOrWhiteSpace(d.Address) ? "—" : d.Address;

        // Each item becomes an anonymous object with a cleaned name and a line such as "2 × 7.5 =
        // 15" plus the currency for quantity 2 and price 7.5. The format "0.##" keeps at most two
        // decimals, drops trailing zeros and follows the current culture.
        ODItems.ItemsSource = d.Items.Select(it => new
        {
            Name = CleanName(it.Name, "منتج غير مسمّى"),
            Qty = $"{it.Quantity:0.##} × {it.Price:0.##} = {it.Quantity * it.Price:0.##} {d.Currency}",
        }).ToList();

        ODSubtotal.Text = $"{d.SubTotal:0.##} {d.Currency}";
        // Zero or negative shipping is shown as the free label rather than as an amount.
        ODShipping.Text = d.Shipping > 0 ? $"{d.Shipping:0.##} {d.Currency}" : "مجاني";

        // The fees row is visible only for a positive fee, but its label and amount are written in
        // either case.
        ODFeesRow.Visibility = d.Fees > 0 ? Visibility.Visible : Visibility.Collapsed;
        ODFeesLabel.Text = d.FeesLabel;
        ODFees.Text = $"{d.Fees:0.##} {d.Currency}";

        ODTotal.Text = $"{d.Total:0.##} {d.Currency}";

        // The receipt section appears whenever a receipt string exists. new Uri throws on a
        // relative or malformed string and image creation can fail; in either case the image is
        // cleared while the section stays visible.
        if (!string.IsNullOrWhiteSpace(d.ReceiptImage))
        {
            ODReceiptSection.Visibility = Visibility.Visible;
            try
            {
                ODReceiptImage.Source = new BitmapImage(new Uri(d.ReceiptImage));
            }
            catch
            {
                ODReceiptImage.Source = null;
            }
        }
        else ODReceiptSection.Visibility = Visibility.Collapsed;

        // Showing the overlay is the last step, so it opens with every field already filled.
        DetailOverlay.Visibility = Visibility.Visible;
    }

    private void CloseDetail_Click(object sender, RoutedEventArgs e) =>
        DetailOverlay.Visibility = Visibility.Collapsed;

    /// <summary>النقر على الخلفية يغلق النافذة.</summary>
    private void DetailBackdrop_Click(object sender, MouseButtonEventArgs e) =>
        DetailOverlay.Visibility = Visibility.Collapsed;

    /// <summary>النقر داخل البطاقة لا يغلق.</summary>
    private void DetailCard_Click(object sender, MouseButtonEventArgs e) => e.Handled = true;

    private void Receipt_Click(object sender, MouseButtonEventArgs e)
    {
        // Works on the detail last opened through OpenOrderAsync; nothing happens when none is
        // open or it has no receipt.
        if (string.IsNullOrWhiteSpace(_detail?.ReceiptImage)) return;
        // Only absolute http or https addresses go on; file paths and other schemes are ignored,
        // so the shell is never asked to launch a local file.
        if (!Uri.TryCreate(_detail.ReceiptImage, UriKind.Absolute, out var receiptUri)
            || (receiptUri.Scheme != Uri.UriSchemeHttp && receiptUri.Scheme != Uri.UriSchemeHttps)) return;
        try
        {
            // UseShellExecute hands the address to the operating system's default handler; a
            // failure becomes a toast rather than an exception.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(receiptUri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _main.ShowToast("تعذّر فتح الإيصال: " + ex.Message, ok: false);
        }
    }

    private void PrintDetail_Click(object sender, RoutedEventArgs e)
    {
        // Prints the detail already shown in the overlay without fetching it again.
        if (_detail is not null) PrintInvoice(_detail);
    }

    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        // The order id comes from the clicked element's Tag and must be a boxed long; any other
        // Tag is ignored.
        if (sender is not FrameworkElement fe || fe.Tag is not long id) return;
        SetLoading(true);
        OrderDetail d;
        // This fetch leaves _detail and the overlay untouched; on failure the loading overlay is
        // hidden before the warning appears and nothing is printed.
        try { d = await ServiceHost.Api.GetOrderDetailAsync(id); }
        catch (Exception ex)
        {
            SetLoading(false);
            MessageDialog.Show("تعذّر جلب تفاصيل الطلب:\n" + ex.Message, "خطأ",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        SetLoading(false);
        PrintInvoice(d);
    }

    private void PrintInvoice(OrderDetail d)
    {
        var dlg = new System.Windows.Controls.PrintDialog();
        // Cancelling the print dialog returns before any document is built.
        if (dlg.ShowDialog() != true) return;

        // Page size comes from the chosen printer's printable area, and an infinite column width
        // keeps the content in one column across the page.
        var doc = new System.Windows.Documents.FlowDocument
        {
            FlowDirection = System.Windows.FlowDirection.RightToLeft,
            FontFamily = (System.Windows.Media.FontFamily)FindResource("AppFont"),
            PagePadding = new System.Windows.Thickness(40),
            ColumnWidth = double.PositiveInfinity,
            FontSize = 13,
            PageWidth = dlg.PrintableAreaWidth,
            PageHeight = dlg.PrintableAreaHeight,
        };

        // A missing store name falls back to a default title.
        string store = ServiceHost.Session.StoreName ?? "متجري";

        doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(store))
        {
            FontSize = 22,
            FontWeight = System.Windows.FontWeights.Bold,
            TextAlignment = System.Windows.TextAlignment.Center,
            Margin = new System.Windows.Thickness(0, 0, 0, 2),
        });
        doc.Blocks.Add(new System.Windows.Documents.Paragraph(
            new System.Windows.Documents.Run($"فاتورة طلب #{d.ReferenceId}"))
        {
            FontSize = 15,
            FontWeight = System.Windows.FontWeights.SemiBold,
            TextAlignment = System.Windows.TextAlignment.Center,
            Margin = new System.Windows.Thickness(0, 0, 0, 14),
        });

        doc.Blocks.Add(Info("التاريخ", d.DateText));
        doc.Blocks.Add(Info("الحالة", d.StatusName));
        doc.Blocks.Add(Info("طريقة الدفع", d.PaymentArabic));
        doc.Blocks.Add(Info("العميل", d.CustomerName));
        doc.Blocks.Add(Info("الجوال", d.Mobile));
        // The address is the only info line left out when blank.
        if (!string.IsNullOrWhiteSpace(d.Address)) doc.Blocks.Add(Info("العنوان", d.Address));

        var table = new System.Windows.Documents.Table { CellSpacing = 0, Margin = new System.Windows.Thickness(0, 14, 0, 10) };
        // Column widths are star ratios 3 : 1 : 1.4 for name, quantity and price, so the name gets
        // about 56% of the table width.
        table.Columns.Add(new System.Windows.Documents.TableColumn { Width = new System.Windows.GridLength(3, System.Windows.GridUnitType.Star) });
        table.Columns.Add(new System.Windows.Documents.TableColumn { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        table.Columns.Add(new System.Windows.Documents.TableColumn { Width = new System.Windows.GridLength(1.4, System.Windows.GridUnitType.Star) });

        var head = new System.Windows.Documents.TableRowGroup();
        head.Rows.Add(Row(true, "المنتج", "الكمية", "السعر"));
        table.RowGroups.Add(head);

        var body = new System.Windows.Documents.TableRowGroup();
        // Item names are printed as stored. The quantity uses the invariant culture, and the price
        // goes through Money.
        foreach (var it in d.Items)
            body.Rows.Add(Row(false, it.Name,
                it.Quantity.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                Money(it.Price, d.Currency)));
        table.RowGroups.Add(body);

        doc.Blocks.Add(table);

        // Subtotal, shipping and fees are printed only when positive; the total line is always
        // added.
        if (d.SubTotal > 0) doc.Blocks.Add(Info("المجموع الفرعي", Money(d.SubTotal, d.Currency)));
        if (d.Shipping > 0) doc.Blocks.Add(Info("الشحن", Money(d.Shipping, d.Currency)));
        if (d.Fees > 0) doc.Blocks.Add(Info(d.FeesLabel, Money(d.Fees, d.Currency)));

        doc.Blocks.Add(new System.Windows.Documents.Paragraph(
            new System.Windows.Documents.Run("الإجمالي: " + Money(d.Total, d.Currency)))
        {
            FontSize = 16,
            FontWeight = System.Windows.FontWeights.Bold,
            Margin = new System.Windows.Thickness(0, 6, 0, 0),
        });

        // FlowDocument implements IDocumentPaginatorSource; its paginator splits the content into
        // pages of the size set above, and the second argument is the job description for the
        // print queue.
        dlg.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)doc).DocumentPaginator,
            $"فاتورة #{d.ReferenceId}");
    }

    /// <summary>
    /// Formats with thousands separators and up to two decimals in the invariant culture. For
    /// example, 1234.5 becomes "1,234.5" followed by a space and the currency, and Trim removes
    /// that space when the currency is blank.
    /// </summary>
    private static string Money(double v, string currency) =>
        (v.ToString("#,##0.##", System.Globalization.CultureInfo.InvariantCulture) + " " + currency).Trim();

    /// <summary>
    /// Builds a paragraph with the label and colon in semibold, followed by the value at normal
    /// weight.
    /// </summary>
    private static System.Windows.Documents.Paragraph Info(string label, string value)
    {
        var p = new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(label + ": ")
        { FontWeight = System.Windows.FontWeights.SemiBold })
        { Margin = new System.Windows.Thickness(0, 1, 0, 1) };
        p.Inlines.Add(new System.Windows.Documents.Run(value));
        return p;
    }

    private static System.Windows.Documents.TableRow Row(bool header, string name, string qty, string price)
    {
        // Cells go in name, quantity, price order, so in the right-to-left table the name sits on
        // the right.
        return new System.Windows.Documents.TableRow
        {
            Cells =
            {
                Cell(name, header, System.Windows.TextAlignment.Right),
                Cell(qty, header, System.Windows.TextAlignment.Center),
                Cell(price, header, System.Windows.TextAlignment.Left),
            },
        };
    }

    private static System.Windows.Documents.TableCell Cell(string text, bool header, System.Windows.TextAlignment align)
    {
        // Each cell's paragraph runs left-to-right so that numbers and currency read in their
        // usual order inside the right-to-left document.
        var para = new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(text))
        {
            TextAlignment = align,
            Margin = new System.Windows.Thickness(2),
            FlowDirection = System.Windows.FlowDirection.LeftToRight,
        };
        // Header cells get bold text on a light background; every cell gets a thin bottom border.
        return new System.Windows.Documents.TableCell(para)
        {
            FontWeight = header ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
            Background = header ? System.Windows.Media.Brushes.WhiteSmoke : System.Windows.Media.Brushes.Transparent,
            BorderBrush = System.Windows.Media.Brushes.LightGray,
            BorderThickness = new System.Windows.Thickness(0, 0, 0, 0.5),
            Padding = new System.Windows.Thickness(6),
        };
    }
}
