/*
 * Exports every store product, fetched page by page through the API, to one right-to-left
 * worksheet, and imports an edited copy back as updates to existing products. Import fetches the
 * store again and matches each row to a product by the ID in column one. It then asks
 * BuildUpdateBody for a body holding only the fields that differ, so rows with no change make no
 * call. Rows with a blank ID are passed over, and unknown IDs count as skipped. Updates go out one
 * at a time with a short pause, and the counts come back in ImportResult.
 */
namespace MelveRo.Core.Services;

using System.Globalization;
using System.Text;
using ClosedXML.Excel;
using MelveRo.Core.Abstractions;
using MelveRo.Core.Models;
using MelveRo.Core.Models.Write;

/// <summary>
/// تصدير المنتجات لملف إكسل واستيراد التعديلات منه — بيعدّل المنتجات الموجودة بس (السعر والسعر المخفض والكمية والحالة والاسم والـSKU)،
/// مفيش إنشاء أو حذف من الإكسل. الـID بيفضل ثابت يربط كل صف بمنتجه.
/// </summary>
public sealed class ProductExcel(IStoreApi api)
{
    /// <summary>
    /// Import finds this column by substrings in the header, so the text must keep one of the words
    /// HasSaleColumn looks for.
    /// </summary>
    internal const string SaleHeader = "سعر التخفيض (فاضي = مفيش)";
    /// <summary>
    /// BadStatus and BadSale count rows whose cell was ignored; such a row can still count as
    /// updated or unchanged.
    /// </summary>
    public sealed record ImportResult(int Updated, int Unchanged, int Skipped, int Failed, int BadStatus = 0, int BadSale = 0);

    public async Task<int> ExportAsync(string path, IProgress<string>? progress, CancellationToken ct)
    {
        var all = await FetchAllAsync(progress, ct);

        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("المنتجات");
        ws.RightToLeft = true;
        // Import reads by these positions: ID 1, name 2, SKU 3, price 4, sale 5, quantity 6,
        // status 7.
        string[] headers = ["ID (لا تغيّره)", "الاسم", "SKU", "السعر", SaleHeader, "الكمية", "الحالة (sale/hidden/out)"];
        for (var i = 0; i < headers.Length; i++)
        {
            ws.Cell(1, i + 1).Value = headers[i];
        }
        var head = ws.Row(1);
        head.Style.Font.Bold = true;
        head.Style.Fill.BackgroundColor = XLColor.FromHtml("#1F3B2E");
        head.Style.Font.FontColor = XLColor.White;
        var row = 2;
        foreach (var p in all)
        {
            ws.Cell(row, 1).Value = p.Id.Value;
            ws.Cell(row, 2).Value = p.Name;
            ws.Cell(row, 3).Value = p.Sku;
            ws.Cell(row, 4).Value = p.PriceAmount;
            // A missing or non-positive sale leaves the cell blank, which import reads as null and
            // treats as no change.
            if (p.SalePrice is {} sale && sale > 0)
            {
                ws.Cell(row, 5).Value = sale;
            }
            // Unlimited products get a blank quantity, and BuildUpdateBody ignores quantity for
            // them anyway.
            if (!p.UnlimitedQuantity)
            {
                ws.Cell(row, 6).Value = p.Quantity;
            }
            ws.Cell(row, 7).Value = p.Status;
            row++;
        }
        ws.Column(1).Style.Protection.Locked = true;
        ws.Columns().AdjustToContents();
        ws.SheetView.FreezeRows(1);
        wb.SaveAs(path);
        return all.Count;
    }

    /// <summary>يقرأ الملف، يقارن بالمتجر الحالي، ويبعت تعديل لكل منتج فعلاً اتغيّر بس.</summary>
    public async Task<ImportResult> ImportAsync(string path, IProgress<string>? progress, CancellationToken ct)
    {
        progress?.Report("قراءة المتجر الحالي...");
        var all = await FetchAllAsync(progress, ct);
        // Keyed by ID; ToDictionary throws if two fetched items share one.
        var current = all.ToDictionary(p => p.Id);

        using var wb = new XLWorkbook(path);
        var ws = wb.Worksheets.First();
        // الاكتشاف بالترويسة: الإكسل القديم مفيهوش عمود السعر المخفض، والفهرسة الثابتة كانت هتقدّم الكمية والحالة عمود.
        var hasSale = HasSaleColumn(ws.Cell(1, 5).GetString());
        // A column index of 0 means no sale column. For an older sheet with quantity in column 5,
        // hasSale is false, so cQty is 5, cStatus is 6 and sale stays null.
        var cSale = hasSale ? 5 : 0;
        var cQty = hasSale ? 6 : 5;
        var cStatus = hasSale ? 7 : 6;

        int updated = 0, unchanged = 0, skipped = 0, failed = 0, badStatus = 0, badSale = 0;
        // RowsUsed leaves out empty rows, and Skip(1) drops the header.
        foreach (var r in ws.RowsUsed().Skip(1))
        {
            ct.ThrowIfCancellationRequested();
            var idCell = r.Cell(1);
            // A numeric cell comes back as a double, and casting to long makes "123" rather than a
            // decimal form, so it matches the stored ID text.
            var idText = idCell.DataType == XLDataType.Number
                ? ((long)idCell.GetDouble()).ToString(CultureInfo.InvariantCulture)
                : idCell.GetString().Trim();
            var id = new EntityId(idText);
            if (id.IsEmpty)
            {
                continue;
            }
            if (!current.TryGetValue(id, out var cur))
            {
                skipped++;
                continue;
            }

            var name = r.Cell(2).GetString().Trim();
            var sku = r.Cell(3).GetString().Trim();
            var price = Dbl(r.Cell(4));
            var sale = cSale > 0 ? Dbl(r.Cell(cSale)) : null;
            var qty = Dbl(r.Cell(cQty));
            // Lowercased so "Sale" and "SALE" parse like "sale".
            var status = r.Cell(cStatus).GetString().Trim().ToLowerInvariant();

            var (body, badSt, badSa) = BuildUpdateBody(name, sku, price, sale, qty, status, cur);
            if (badSt) { badStatus++; }
            if (badSa) { badSale++; }
            // Bad-value flags are counted even when nothing else changed.
            if (body is null) { unchanged++; continue; }

            try
            {
                await api.UpdateProductAsync(id, body, ct);
                updated++;
            }
            catch (Exception ex)
            {
                Logger.Log($"استيراد إكسل: فشل المنتج {id}، {ex.Message}");
                failed++;
            }
            progress?.Report($"تحديث... محدّث {updated} · بدون تغيير {unchanged} · تخطّى {skipped} · فشل {failed}");
            // Only rows that made an update call wait; skipped and unchanged rows continue at
            // once.
            await Task.Delay(120, ct);
        }
        return new ImportResult(updated, unchanged, skipped, failed, badStatus, badSale);
    }

    /// <summary>الإكسل القديم مفيهوش عمود السعر المخفض. بيشوف ترويسة العمود الخامس لو فيها "تخفيض" أو "خصم" (مش تطابق حرفي كامل) عشان لو العمود اتسمّى مشابه برضه يلاقيه.</summary>
    internal static bool HasSaleColumn(string header) =>
        header.Contains("تخفيض", StringComparison.Ordinal) || header.Contains("خصم", StringComparison.Ordinal);

    /// <summary>بيبني جسم التعديل بس للحقول اللي اتغيّرت فعلاً عن المتجر الحالي (body = null لو مفيش ولا حاجة = unchanged؛ badStatus/badSale لو القيمة اللي في الخلية غير مفهومة وبتتجاهل). السعر المخفض: بيتبعت بس لو فيه قيمة موجبة ومختلفة عن اللي موجود، ولو الإدخال >= السعر الأساسي بيرفضه من غير ما يوقف باقي التعديلات.</summary>
    internal static (ProductWrite? Body, bool BadStatus, bool BadSale) BuildUpdateBody(
        string name, string sku, double? price, double? sale, double? qty, string status, ProductListItem cur)
    {
        var changed = false;
        var badSale = false;
        // Each Optional stays default unless its field differs, and BuildBody passes all of them
        // through.
        Optional<string> nameOpt = default;
        Optional<string> skuOpt = default;
        Optional<double> priceOpt = default;
        Optional<double> saleOpt = default;
        Optional<double> qtyOpt = default;
        Optional<ProductStatus> statusOpt = default;

        // A blank name or SKU keeps the current value, so the sheet cannot clear these fields.
        if (!string.IsNullOrWhiteSpace(name) && name != cur.Name) { nameOpt = name; changed = true; }
        if (!string.IsNullOrWhiteSpace(sku) && sku != cur.Sku) { skuOpt = sku; changed = true; }
        // The 0.001 tolerance absorbs double round-trip noise: 19.99 against 19.9900001 is no
        // change.
        if (price is > 0 && Math.Abs(price.Value - cur.PriceAmount) > 0.001) { priceOpt = price.Value; changed = true; }

        // A sale is checked against the new price when one is given, otherwise the current one.
        // With price 100 and sale 120, the sale is flagged but the price still goes out. With no
        // price cell, a current price of 80 and sale 90, it is also flagged.
        var refPrice = price is > 0 ? price.Value : cur.PriceAmount;
        // A blank or zero sale never removes an existing sale; this path can only set one.
        if (sale is > 0)
        {
            if (sale.Value >= refPrice) { badSale = true; }
            else if (cur.SalePrice is not { } curSale || Math.Abs(sale.Value - curSale) > 0.001) { saleOpt = sale.Value; changed = true; }
        }
        if (qty is { } && !cur.UnlimitedQuantity && Math.Abs(qty.Value - cur.Quantity) > 0.001) { qtyOpt = qty.Value; changed = true; }

        var statusParsed = ProductStatusText.FromToken(status);
        // An unknown non-empty status returns early with BadStatus set, still carrying the other
        // changes; an empty status means no change.
        if (status.Length > 0 && statusParsed is null)
        {
            return (BuildBody(ref changed, nameOpt, skuOpt, priceOpt, saleOpt, qtyOpt, statusOpt), true, badSale);
        }
        // Compares the lowered cell text with the stored status string, not the parsed value.
        if (statusParsed is { } parsedStatus && status != cur.Status) { statusOpt = parsedStatus; changed = true; }

        return (BuildBody(ref changed, nameOpt, skuOpt, priceOpt, saleOpt, qtyOpt, statusOpt), false, badSale);
    }

    /// <summary>
    /// Requests pages of 50 and re-reads TotalPages each time. A TotalPages of 0 becomes 1, so the
    /// first page is always fetched once.
    /// </summary>
    private async Task<List<ProductListItem>> FetchAllAsync(IProgress<string>? progress, CancellationToken ct)
    {
        var all = new List<ProductListItem>();
        var page = 1;
        int to;
        do
        {
            ct.ThrowIfCancellationRequested();
            var res = await api.ListProductsAsync(page, 50, null, null, null, ct);
            to = Math.Max(res.TotalPages, 1);
            all.AddRange(res.Items);
            progress?.Report($"تحميل المنتجات... {all.Count}");
            page++;
        } while (page <= to);
        return all;
    }

    /// <summary>
    /// Returns null for an empty or unparseable cell, which BuildUpdateBody treats as leave
    /// unchanged. The current-culture fallback with NumberStyles.Any also accepts thousands
    /// separators and currency signs.
    /// </summary>
    private static double? Dbl(IXLCell c)
    {
        var s = c.GetString().Trim();
        if (s.Length == 0)
        {
            return null;
        }
        // الثابتة بلا فاصل آلاف: «12,5» على جهاز فاصلته العشرية فاصلة تتقري بثقافته، مش 125.
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
        {
            return v;
        }
        return double.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out v) ? v : null;
    }

    /// <summary>
    /// Returns null when no field changed; otherwise every Optional is copied into the write body
    /// as it stands.
    /// </summary>
    private static ProductWrite? BuildBody(
        ref bool changed,
        Optional<string> name,
        Optional<string> sku,
        Optional<double> price,
        Optional<double> sale,
        Optional<double> qty,
        Optional<ProductStatus> status)
    {
        if (!changed)
        {
            return null;
        }
        return new ProductWrite
        {
            Name = name,
            Sku = sku,
            Price = price,
            SalePrice = sale,
            Quantity = qty,
            Status = status,
        };
    }
}
