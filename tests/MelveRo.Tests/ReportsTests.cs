using ClosedXML.Excel;
using MelveRo.Core;
using MelveRo.Core.Models;
using MelveRo.Core.Models.Write;
using MelveRo.Core.Services.Reports;
using Xunit;

namespace MelveRo.Tests;

/// <summary>The sales report through ReportsData and ReportExport as ServiceHost joins them, on the Salla stand-in.</summary>
public sealed class ReportsTests : IAsyncLifetime
{
    private Harness _h = null!;

    public async Task InitializeAsync()
    {
        _h = await Harness.StartAsync(PlatformProfile.Salla);
        await _h.ConnectSallaAsync();
        var api = ServiceHost.Api;
        var mug = await api.CreateProductAsync(new ProductWrite { Name = "كوب", Price = 40, Quantity = 50 });
        var tray = await api.CreateProductAsync(new ProductWrite { Name = "صينية", Price = 100, Quantity = 50 });
        await api.CreatePosOrderAsync(501, new[] { new PosOrderLine(mug, 3) }, "SAR", (EntityId)11L);
        await api.CreatePosOrderAsync(502, new[] { new PosOrderLine(mug, 1), new PosOrderLine(tray, 1) }, "SAR", (EntityId)11L);
        var canceled = await api.CreatePosOrderAsync(502, new[] { new PosOrderLine(tray, 5) }, "SAR", (EntityId)11L);
        var cancel = (await api.ListOrderStatusesAsync()).Single(s => s.Slug == "canceled");
        await api.UpdateOrderStatusAsync(canceled.OrderId, cancel.Id);
    }

    public async Task DisposeAsync() => await _h.DisposeAsync();

    [Fact]
    public async Task Loading_a_range_aggregates_the_stores_orders_without_canceled_ones()
    {
        var r = ServiceHost.Reports;
        await r.LoadAsync(DateTime.Today.AddDays(-6), DateTime.Now.AddMinutes(1), 7);

        Assert.False(r.IsRangeTrimmed);
        Assert.Equal((2, 299.0, 5.0), (r.Orders, r.Revenue, r.ItemsSold));
        Assert.Equal(new[] { ("كوب", 4.0), ("صينية", 1.0) }, r.TopProductsByQty().Select(d => (d.Name, d.Value)));
        Assert.Equal(("الدفع عند الاستلام", 2), (r.ByPayment().Single().Name, r.ByPayment().Single().Count));
        Assert.Equal(new[] { "جدة", "الرياض" }, r.ByCity().Select(d => d.Name));
    }

    [Fact]
    public async Task Excel_export_writes_the_reports_columns_rows_and_totals()
    {
        var r = ServiceHost.Reports;
        await r.LoadAsync(DateTime.Today.AddDays(-6), DateTime.Now.AddMinutes(1), 7);
        var doc = new ReportDoc("تقرير المبيعات", "آخر 7 أيام", new[] { new ReportKpi("الإيراد", $"{r.Revenue:0.##}") },
            new[]
            {
                new ReportSection("حسب المدينة",
                    new[] { new ReportCol("المدينة"), new ReportCol("الإيراد", ColKind.Money, true), new ReportCol("الطلبات", ColKind.Number, true) },
                    r.ByCity().Select(d => new ReportRow(d.Name, d.Value, (double)d.Count)).ToList()),
            });
        var path = Path.Combine(Directory.CreateTempSubdirectory("melvero-report-").FullName, "report.xlsx");

        ReportExport.ToExcel(doc, path, "متجر التجربة");

        using var wb = new XLWorkbook(path);
        var sheet = wb.Worksheets.Single(w => w.Name.Contains("حسب المدينة"));
        var header = sheet.CellsUsed().First(c => c.GetString() == "المدينة").Address;
        Assert.Equal(new[] { "المدينة", "الإيراد (SAR)", "الطلبات" },
            Enumerable.Range(0, 3).Select(i => sheet.Cell(header.RowNumber, header.ColumnNumber + i).GetString()));
        Assert.Equal(new[] { "جدة", "الرياض" },
            Enumerable.Range(1, 2).Select(i => sheet.Cell(header.RowNumber + i, header.ColumnNumber).GetString()));
        var totalRow = sheet.Row(header.RowNumber + 3);
        Assert.Equal(299.0, totalRow.Cell(header.ColumnNumber + 1).GetDouble(), 2);
        Assert.Equal(2.0, totalRow.Cell(header.ColumnNumber + 2).GetDouble());
    }

    [Fact]
    public void Excel_export_gives_two_sections_of_one_title_a_sheet_each()
    {
        ReportSection Section(string city) => new("حسب المدينة", new[] { new ReportCol("المدينة") }, new[] { new ReportRow(city) });
        var doc = new ReportDoc("تقرير المبيعات", "", Array.Empty<ReportKpi>(), new[] { Section("جدة"), Section("الرياض") });
        var path = Path.Combine(Directory.CreateTempSubdirectory("melvero-report-").FullName, "report.xlsx");

        ReportExport.ToExcel(doc, path, "متجر التجربة");

        using var wb = new XLWorkbook(path);
        Assert.Equal(3, wb.Worksheets.Count);
    }

    [Fact]
    public async Task Financial_report_reads_the_ranges_transactions()
    {
        var today = DateTime.Now.ToString("yyyy-MM-dd");

        var page = await ServiceHost.Api.ListTransactionsAsync(1, 100, null, today, today);

        Assert.Equal(3, page.Items.Count);
        Assert.All(page.Items, t => Assert.StartsWith(today, t.CreatedAtText));
    }
}
