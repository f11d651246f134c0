/*
 * Turns a ReportDoc into one of two outputs: an Excel workbook written to a path, or a print
 * preview of A4 pages. For Excel, ToExcel first fixes a unique, legal sheet name for every
 * section, then builds a right-to-left summary sheet that links to those names, then one sheet per
 * section. For print, BuildFlowDocument lays the report out as a FlowDocument, Paginate wraps its
 * paginator in StampedPaginator to draw a header, rule, footer and page counter on each page, and
 * Preview shows the result in a modal window. Both paths share the column title and number rules
 * and the three report colors read from the settings profile.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using ClosedXML.Excel;

namespace MelveRo.Core.Services.Reports;

/// <summary>
/// إخراج التقرير: مصنّف Excel أو وثيقة طباعة بصفحات A4 عمودية. هوية الألوان تأتي من
/// ركيزة الإعدادات (<see cref="ServiceHost"/>:Profile.ReportColors) بدل ألوان مكرّرة هنا.
/// </summary>
public static class ReportExport
{
    // هوية التقارير — صف عناوين ملوّن وحدود رفيعة. الألوان الثلاثة (الترويسة، الصف
    // المتناوب، الخط) تأتي من إعدادات ReportColors.
    private static string HeadHex => ServiceHost.Profile.ReportColors.Head;
    /// <summary>
    /// These properties read the profile on every access, so a color change in settings applies to
    /// the next export; the strings are parsed by XLColor.FromHtml for Excel and by Hex for print.
    /// </summary>
    private static string ZebraHex => ServiceHost.Profile.ReportColors.Zebra;
    private static string LineHex => ServiceHost.Profile.ReportColors.Line;

    // =================================================================== Excel

    public static void ToExcel(ReportDoc doc, string path, string storeName)
    {
        // The workbook is disposed when ToExcel returns, after SaveAs has written it; the default
        // font applies to every cell that sets no font of its own.
        using var wb = new XLWorkbook();
        wb.Style.Font.FontName = "Segoe UI";

        // شيت الملخّص بروابط تشعّبية لكل جدول. أسماء الأوراق محسوبة هنا (بالترتيب
        // نفسه) كي تستخدمها الروابط — والأسماء مُعقَّمة (لا \ / * ? : [ ] وأقلّ من
        // 32 حرفاً وفريدة، بمسافة مكان الرموز المحظورة في الاسم الأصلي).
        BuildSummarySheet(wb, doc, storeName, out var sheetNames);
        // Section sheets are added after the summary, so the summary stays the first tab, and each
        // one takes the name already reserved for it in sheetNames.
        foreach (var sec in doc.Sections)
            BuildSectionSheet(wb, doc, sec, storeName, sheetNames);

        wb.SaveAs(path);
    }

    /// <summary>
    /// Fills sheetNames before anything is written, because the hyperlinks on this sheet point at
    /// sheets that do not exist yet.
    /// </summary>
    private static void BuildSummarySheet(XLWorkbook wb, ReportDoc doc, string storeName, out Dictionary<ReportSection, string> sheetNames)
    {
        // لكل قسم ورقته حتى لو تكرّر العنوان.
        sheetNames = new Dictionary<ReportSection, string>(ReferenceEqualityComparer.Instance);
        // The summary name is reserved first, so a section titled the same gets a numbered suffix;
        // the case-insensitive set also makes titles that differ only by case distinct.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "الملخّص" };
        foreach (var s in doc.Sections)
            sheetNames[s] = UniqueSheetName(s.Title, used);

        var ws = wb.AddWorksheet("الملخّص");
        ws.RightToLeft = true;
        ws.ShowGridLines = false;
        ws.TabColor = XLColor.FromHtml(HeadHex);
        // The title and subtitles are merged across the three table columns used below.
        Title(ws, 1, 3, doc.Title);
        Subtitle(ws, 2, 3, $"{storeName}  ·  {doc.Subtitle}");
        Subtitle(ws, 3, 3, $"صُدّر في {DateTime.Now:yyyy-MM-dd HH:mm}");

        // Layout: title rows 1 to 3, a blank row 4, the KPI caption in row 5, its header in row 6,
        // and KPIs from row 7.
        int row = 5;
        SectionCaption(ws, row, 3, "المؤشّرات");
        row++;
        HeaderRow(ws, row, new[] { "المؤشّر", "القيمة", "ملاحظة" });
        row++;
        int first = row;
        foreach (var k in doc.Kpis)
        {
            ws.Cell(row, 1).Value = k.Label;
            ws.Cell(row, 2).Value = k.Value;
            ws.Cell(row, 3).Value = k.Note ?? "";
            ws.Cell(row, 2).Style.Font.Bold = true;
            row++;
        }
        // With no KPIs, row - 1 is first - 1 and BodyLook returns without styling anything.
        BodyLook(ws, first, row - 1, 3);

        if (doc.Sections.Count > 0)
        {
            // Leaves one blank row between the KPI table and the list of sheets.
            row++;
            SectionCaption(ws, row, 3, "أوراق التقرير");
            row++;
            HeaderRow(ws, row, new[] { "الجدول", "عدد الصفوف", "" });
            row++;
            int sectFirst = row;
            foreach (var s in doc.Sections)
            {
                var link = ws.Cell(row, 1);
                link.Value = s.Title;
                // The sheet name is quoted because sanitized names can contain spaces; the link
                // jumps to cell A1 of that sheet.
                link.SetHyperlink(new XLHyperlink($"'{sheetNames[s]}'!A1"));
                link.Style.Font.FontColor = XLColor.FromHtml(HeadHex);
                link.Style.Font.Underline = XLFontUnderlineValues.Single;
                // Written as a number with a thousands format, so 1500 rows shows as 1,500.
                ws.Cell(row, 2).Value = s.Rows.Count;
                ws.Cell(row, 2).Style.NumberFormat.Format = "#,##0";
                row++;
            }
            BodyLook(ws, sectFirst, row - 1, 3);
        }

        ws.Column(1).Width = 34;
        ws.Column(2).Width = 20;
        ws.Column(3).Width = 34;
        // A header row of 0 means no rows repeat at the top of printed pages.
        PageSetup(ws, 3, 0);
    }

    private static void BuildSectionSheet(XLWorkbook wb, ReportDoc doc, ReportSection sec, string storeName, Dictionary<ReportSection, string> sheetNames)
    {
        // At least one column, so the title merges and styled ranges stay valid when a section has
        // no columns.
        int cols = Math.Max(1, sec.Cols.Count);
        var ws = wb.AddWorksheet(sheetNames[sec]);
        ws.RightToLeft = true;              // جداول عربية من اليمين
        ws.ShowGridLines = false;
        Title(ws, 1, cols, sec.Title);
        Subtitle(ws, 2, cols, string.IsNullOrWhiteSpace(sec.Hint)
            ? $"{storeName}  ·  {doc.Subtitle}"
            : $"{sec.Hint}  ·  {doc.Subtitle}");

        const int headerRow = 4;
        // Row 3 is left blank between the subtitle and the header; data starts in row 5.
        HeaderRow(ws, headerRow, sec.Cols.Select(c => ColTitle(c, doc.Currency)).ToArray());

        int row = headerRow + 1;
        foreach (var r in sec.Rows)
        {
            for (int i = 0; i < sec.Cols.Count; i++)
            {
                var cell = ws.Cell(row, i + 1);
                // Reads r[i] for every column index, so each row is expected to hold one value per
                // entry in Cols.
                var v = r[i];
                // Numeric values are stored as real numbers so Excel can sum, sort and format
                // them; anything else, null included, is stored as text.
                if (AsNumber(v) is double d)
                {
                    cell.Value = d;
                    cell.Style.NumberFormat.Format = Format(sec.Cols[i].Kind);
                }
                else cell.Value = v?.ToString() ?? "";
            }
            row++;
        }
        int lastData = row - 1;

        if (sec.Rows.Count > 0)
        {
            BodyLook(ws, headerRow + 1, lastData, cols);

            // صف الإجمالي بدوال SUBTOTAL(109,...) الحيّة.
            if (sec.Cols.Any(c => c.Total))
            {
                var tr = ws.Row(row);
                ws.Cell(row, 1).Value = "الإجمالي";
                // Starts at the second column, since the first holds the label; a Total flag on
                // the first column has no effect.
                for (int i = 1; i < sec.Cols.Count; i++)
                {
                    if (!sec.Cols[i].Total) continue;
                    string L = ws.Column(i + 1).ColumnLetter();
                    // With three data rows in rows 5 to 7 and column B, this gives
                    // SUBTOTAL(109,B5:B7); code 109 sums only visible rows, so the total follows
                    // the auto filter.
                    ws.Cell(row, i + 1).FormulaA1 = $"SUBTOTAL(109,{L}{headerRow + 1}:{L}{lastData})";
                    ws.Cell(row, i + 1).Style.NumberFormat.Format = Format(sec.Cols[i].Kind);
                }
                tr.Style.Font.Bold = true;
                var range = ws.Range(row, 1, row, cols);
                range.Style.Fill.BackgroundColor = XLColor.FromHtml(ZebraHex);
                range.Style.Border.TopBorder = XLBorderStyleValues.Double;
                range.Style.Border.TopBorderColor = XLColor.FromHtml(HeadHex);
                row++;
            }

            // The filter range runs from the header to the last data row, leaving the total row
            // out of sorting and filtering.
            ws.Range(headerRow, 1, lastData, cols).SetAutoFilter();   // تصفية/ترتيب بالنقر
            // Freezes rows 1 to 4, so the title and header stay visible while scrolling.
            ws.SheetView.FreezeRows(headerRow);                       // مجمّد مع الترويسة
        }
        else
        {
            // An empty section gets a grey message in the first data row, with no total row,
            // filter or frozen pane.
            ws.Cell(headerRow + 1, 1).Value = "لا بيانات في هذه الفترة.";
            ws.Cell(headerRow + 1, 1).Style.Font.FontColor = XLColor.Gray;
        }

        // Columns are fitted after all values, including totals, are written, so the widths cover
        // them.
        FitColumns(ws, cols);
        PageSetup(ws, cols, headerRow);
    }

    /// <summary>
    /// Only money columns get the currency, so a column "Amount" with currency "SAR" becomes
    /// "Amount (SAR)"; a blank currency leaves titles as they are.
    /// </summary>
    private static string ColTitle(ReportCol c, string currency) =>
        c.Kind == ColKind.Money && !string.IsNullOrWhiteSpace(currency) ? $"{c.Title} ({currency})" : c.Title;

    /// <summary>
    /// Excel number formats per kind; percent values are fractions, so 0.125 shows as 12.5%, and
    /// "@" marks other cells as text.
    /// </summary>
    private static string Format(ColKind kind) => kind switch
    {
        ColKind.Money => "#,##0.00",
        ColKind.Number => "#,##0",
        ColKind.Percent => "0.0%",
        _ => "@",
    };

    // =============================================================== مساعدات Excel

    private static void Title(IXLWorksheet ws, int row, int cols, string text)
    {
        // The text sits in column 1 of a merged row spanning the table width.
        ws.Range(row, 1, row, Math.Max(cols, 1)).Merge();
        var c = ws.Cell(row, 1);
        c.Value = text;
        c.Style.Font.Bold = true;
        c.Style.Font.FontSize = 16;
        c.Style.Font.FontColor = XLColor.FromHtml(HeadHex);
        ws.Row(row).Height = 24;
    }

    private static void Subtitle(IXLWorksheet ws, int row, int cols, string text)
    {
        ws.Range(row, 1, row, Math.Max(cols, 1)).Merge();
        var c = ws.Cell(row, 1);
        c.Value = text;
        c.Style.Font.FontSize = 10;
        c.Style.Font.FontColor = XLColor.Gray;
    }

    private static void SectionCaption(IXLWorksheet ws, int row, int cols, string text)
    {
        ws.Range(row, 1, row, Math.Max(cols, 1)).Merge();
        var c = ws.Cell(row, 1);
        c.Value = text;
        c.Style.Font.Bold = true;
        c.Style.Font.FontSize = 12;
    }

    private static void HeaderRow(IXLWorksheet ws, int row, string[] titles)
    {
        // Each title goes into its own column from column 1; the styled range spans at least one
        // column even for an empty array.
        for (int i = 0; i < titles.Length; i++) ws.Cell(row, i + 1).Value = titles[i];
        var r = ws.Range(row, 1, row, Math.Max(titles.Length, 1));
        r.Style.Font.Bold = true;
        r.Style.Font.FontColor = XLColor.White;
        r.Style.Fill.BackgroundColor = XLColor.FromHtml(HeadHex);
        r.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        r.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        ws.Row(row).Height = 22;
    }

    private static void BodyLook(IXLWorksheet ws, int firstRow, int lastRow, int cols)
    {
        // An empty range, where lastRow is below firstRow, is left untouched.
        if (lastRow < firstRow) return;
        var body = ws.Range(firstRow, 1, lastRow, Math.Max(cols, 1));
        body.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
        body.Style.Border.BottomBorderColor = XLColor.FromHtml(LineHex);
        body.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        for (int r = firstRow; r <= lastRow; r++)
        {
            // The second, fourth and later body rows get the zebra fill; the first stays plain.
            if ((r - firstRow) % 2 == 1)
                ws.Range(r, 1, r, Math.Max(cols, 1)).Style.Fill.BackgroundColor = XLColor.FromHtml(ZebraHex);
            ws.Row(r).Height = 18;
        }
    }

    private static void FitColumns(IXLWorksheet ws, int cols)
    {
        for (int i = 1; i <= cols; i++)
        {
            ws.Column(i).AdjustToContents();
            double w = ws.Column(i).Width;
            // Adds 3 for padding and clamps to 22–55 for the first column and 14–55 for the rest,
            // so a fitted width of 60 becomes 55 and 8 becomes 14.
            ws.Column(i).Width = Math.Clamp(w + 3, i == 1 ? 22 : 14, 55);
        }
    }

    private static void PageSetup(IXLWorksheet ws, int cols, int headerRow)
    {
        try
        {
            // More than four columns prints landscape; the summary's three columns print portrait.
            ws.PageSetup.PageOrientation = cols > 4 ? XLPageOrientation.Landscape : XLPageOrientation.Portrait;
            ws.PageSetup.PaperSize = XLPaperSize.A4Paper;
            // One page wide with no limit on height, so wide tables shrink to fit while long ones
            // run across pages.
            ws.PageSetup.FitToPages(1, 0);                          // عرض أفقي واحد مهما طال العمود
            ws.PageSetup.Margins.Top = 0.6;
            ws.PageSetup.Margins.Bottom = 0.6;
            // Repeats the table header on each printed page.
            if (headerRow > 0) ws.PageSetup.SetRowsToRepeatAtTop(headerRow, headerRow);
            ws.PageSetup.Footer.Center.AddText("صفحة ");
            ws.PageSetup.Footer.Center.AddText(XLHFPredefinedText.PageNumber);
            ws.PageSetup.Footer.Center.AddText(" من ");
            ws.PageSetup.Footer.Center.AddText(XLHFPredefinedText.NumberOfPages);
        }
        catch { /* إعداد الصفحة تحسين لا يمنع التصدير */ }
    }

    // Excel يمنع \ / * ? : [ ] في اسم الورقة وحدّه 31 حرفاً؛ والعناوين كثيراً ما تحوي
    // ":" (مثل close:cash) فتُرفض وقت الحفظ. نعقّمه بمسافة ونُميّز المتشابه بإلحاق رقم.
    private static string UniqueSheetName(string name, HashSet<string> used)
    {
        // Forbidden characters become spaces, so "close:cash" becomes "close cash"; a name left
        // empty after trimming becomes "جدول".
        foreach (char bad in new[] { '\\', '/', '*', '?', ':', '[', ']' })
            name = name.Replace(bad, ' ');
        name = name.Trim();
        if (name.Length == 0) name = "جدول";
        if (name.Length > 31) name = name[..31];
        string baseName = name;
        // Tries " (2)", " (3)" and so on until the name is new; when base plus suffix exceeds 31
        // characters, the base is cut, so a 31-character title becomes its first 27 characters
        // plus " (2)".
        for (int n = 2; !used.Add(name); n++)
        {
            string suffix = $" ({n})";
            name = baseName.Length + suffix.Length > 31
                ? baseName[..(31 - suffix.Length)] + suffix
                : baseName + suffix;
        }
        return name;
    }

    // =================================================================== PDF

    // أبعاد A4 بالبكسل (96 لكل بوصة) — عمودي.
    private const double PageW = 793.7, PageH = 1122.5;

    /// <summary>
    /// معاينة التقرير قبل الطباعة: كل جداول التقرير مقسّمة لصفحات A4 عمودية، مع رأس
    /// (اسم المنشأة + عنوان التقرير) وذيل (الفترة + التاريخ + رقم الصفحة) في كل صفحة.
    /// </summary>
    public static void Preview(ReportDoc doc, string storeName)
    {
        // Needs a running WPF application, since the window is owned by the main window;
        // ShowDialog blocks until the preview is closed.
        var view = new Views.PrintPreviewWindow(Paginate(BuildFlowDocument(doc, storeName), doc, storeName), doc.Title, doc.FileName)
        {
            Owner = Application.Current.MainWindow,
        };
        view.ShowDialog();
    }

    // هامش الرأس والذيل من أطراف الصفحة
    private const double Margin = 46.0;

    /// <summary>يقسّم الوثيقة لصفحات ويختم كل صفحة برأس وذيل.</summary>
    public static DocumentPaginator Paginate(FlowDocument flow, ReportDoc doc, string storeName)
        => new StampedPaginator(
            ((IDocumentPaginatorSource)flow).DocumentPaginator,
            $"{storeName} · {doc.Title}",
            $"{doc.Subtitle} · طُبع {DateTime.Now:yyyy-MM-dd HH:mm}");

    /// <summary>
    /// مغلّف التقرير: كل صفحة من المُقسِّم الداخلي تُغلَّف برأس وخط وذيل وعدّاد صفحات.
    /// </summary>
    private sealed class StampedPaginator : DocumentPaginator
    {
        /// <summary>
        /// The FlowDocument's own paginator; it does the layout and this class only adds the
        /// stamps.
        /// </summary>
        private readonly DocumentPaginator _inner;
        private readonly string _header, _footer;
        private readonly Typeface _face = new Typeface("Segoe UI");

        // الحبر الرمادي لأسطر الرأس والذيل
        private static readonly SolidColorBrush Ink = MakeInk();
        /// <summary>
        /// A frozen brush cannot change and may be shared by every page and thread that draws with
        /// it.
        /// </summary>
        private static SolidColorBrush MakeInk() { var b = new SolidColorBrush(Color.FromRgb(0x80, 0x8A, 0x89)); b.Freeze(); return b; }

        public StampedPaginator(DocumentPaginator inner, string header, string footer)
        { _inner = inner; _header = header; _footer = footer; }

        public override DocumentPage GetPage(int pageNumber)
        {
            // pageNumber is zero-based; a Missing page past the end is passed through unstamped.
            var page = _inner.GetPage(pageNumber);
            if (page == DocumentPage.Missing) return page;
            // الصفحة الأصلية أولاً، ثم الرأس والذيل يُرسمان فوقها.
            var container = new ContainerVisual();
            // The original page is added first, so the band added after it draws on top.
            container.Children.Add(page.Visual);

            var band = new DrawingVisual();
            using (var dc = band.RenderOpen())
            {
                double w = page.Size.Width, h = page.Size.Height;
                var head = Line(_header);
                // The header's right edge sits on the right margin; with a width of 793.7 and a
                // header 200 wide it starts at x = 547.7, near the top at y = 22.
                dc.DrawText(head, new Point(w - Margin - head.Width, 22));
                // The rule lies 46 pixels above the bottom edge, with the footer text drawn 6
                // pixels below it.
                dc.DrawLine(new Pen(Ink, 0.5), new Point(Margin, h - Margin), new Point(w - Margin, h - Margin));
                var foot = Line(_footer);
                // The footer is right-aligned like the header, and the counter takes the left
                // margin on the same line.
                dc.DrawText(foot, new Point(w - Margin - foot.Width, h - 40)); // التاريخ يمين
                // العدّ: الصفحة (i / n)
                var counter = Line($"{pageNumber + 1} / {PageCountSafe()}");
                dc.DrawText(counter, new Point(Margin, h - 40));
            }
            container.Children.Add(band);
            // The stamped page keeps the original size and boxes, so printing and preview lay it
            // out as before.
            return new DocumentPage(container, page.Size, page.BleedBox, page.ContentBox);
        }

        private int PageCountSafe()
        {
            // Forces full pagination of the inner document when the count is not yet known; if
            // that throws, whatever count the inner paginator has is used.
            try { if (!_inner.IsPageCountValid) _inner.ComputePageCount(); return _inner.PageCount; }
            catch { return _inner.PageCount; }
        }

        /// <summary>سطر نص صغير للرأس والذيل.</summary>
        private FormattedText Line(string text)
            => new(text, CultureInfo.InvariantCulture, FlowDirection.RightToLeft, _face, 8.5, Ink, 1.0);

        /// <summary>
        /// Count, size, source and computing all go to the inner paginator, so this wrapper
        /// paginates exactly like the document it stamps.
        /// </summary>
        public override bool IsPageCountValid => _inner.IsPageCountValid;
        public override int PageCount => _inner.PageCount;
        public override System.Windows.Size PageSize { get => _inner.PageSize; set => _inner.PageSize = value; }
        public override IDocumentPaginatorSource Source => _inner.Source;
        public override void ComputePageCount() => _inner.ComputePageCount();
    }

    /// <summary>
    /// يبني تقريراً مرئياً كاملاً داخل <see cref="FlowDocument"/> مقاساً على صفحة A4
    /// عمودية: رأس بالعنوان واسم المنشأة والفترة، جدول مؤشرات، ثم كل جدول بترويسة
    /// ملوّنة وصفوف متناوبة وصف إجمالي عند الحاجة.
    /// </summary>
    public static FlowDocument BuildFlowDocument(ReportDoc doc, string storeName)
    {
        // A very large ColumnWidth keeps the text in one column across the page; the padding of 54
        // above and 64 below leaves room for the header at y = 22 and the footer band near the
        // bottom.
        var fd = new FlowDocument
        {
            FlowDirection = FlowDirection.RightToLeft,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 11,
            ColumnWidth = double.MaxValue,
            PageWidth = PageW, PageHeight = PageH,
            PagePadding = new Thickness(Margin, 54, 46, 64), // مساحة إضافية أعلى وأسفل للرأس والذيل
            Background = Brushes.White,
            Foreground = Brushes.Black,
        };

        fd.Blocks.Add(new Paragraph(new Run(doc.Title))
        {
            FontSize = 22, FontWeight = FontWeights.Bold, Foreground = Hex(HeadHex), Margin = new Thickness(0, 0, 0, 2),
        });
        fd.Blocks.Add(new Paragraph(new Run($"{storeName}   ·   {doc.Subtitle}"))
        {
            FontSize = 11, Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 0, 10),
        });

        fd.Blocks.Add(Rule());

        // Unlike the Excel summary, print omits the KPI caption and table when there are no KPIs.
        if (doc.Kpis.Count > 0)
        {
            fd.Blocks.Add(Caption("المؤشّرات", first: true));
            fd.Blocks.Add(KpiTable(doc.Kpis));
        }

        foreach (var sec in doc.Sections)
        {
            // Each section gets a caption, an optional grey hint, and then either a table or the
            // no-data message.
            fd.Blocks.Add(Caption(sec.Title));
            if (!string.IsNullOrWhiteSpace(sec.Hint))
                fd.Blocks.Add(new Paragraph(new Run(sec.Hint))
                { FontSize = 9.5, Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 0, 6) });

            if (sec.Rows.Count == 0)
                fd.Blocks.Add(new Paragraph(new Run("لا بيانات في هذه الفترة."))
                { FontSize = 10.5, Foreground = Brushes.Gray });
            else
                fd.Blocks.Add(DataTable(sec, doc.Currency));
        }

        return fd;
    }

    /// <summary>
    /// KeepWithNext keeps a caption on the same page as the block that follows it; the first
    /// caption uses a smaller top margin because it follows the rule directly.
    /// </summary>
    private static Paragraph Caption(string text, bool first = false) => new(new Run(text))
    {
        FontSize = 13.5, FontWeight = FontWeights.Bold, Foreground = Hex(HeadHex),
        Margin = new Thickness(0, first ? 12 : 20, 0, 4), KeepWithNext = true,
    };

    /// <summary>
    /// A 2-pixel bar in the header color, used as the line under the title block.
    /// </summary>
    private static Block Rule() => new BlockUIContainer(new Rectangle
    {
        Height = 2, Fill = Hex(HeadHex),
    }) { Margin = new Thickness(0) };

    private static Table KpiTable(IReadOnlyList<ReportKpi> kpis)
    {
        // Star widths share the width in the ratio 2 : 1.5 : 2.2; only the value column is laid
        // out as numeric.
        var t = NewTable([2, 1.5, 2.2]);
        AddHeader(t, ["المؤشّر", "القيمة", "ملاحظة"], [false, true, false]);
        int i = 0;
        foreach (var k in kpis)
        {
            var row = new TableRow
            {
                Background = i++ % 2 == 1 ? Hex(ZebraHex) : Brushes.Transparent,
            };
            row.Cells.Add(Cell(k.Label, false));
            row.Cells.Add(Cell(k.Value, true, bold: true));
            row.Cells.Add(Cell(k.Note ?? "", false, muted: true));
            t.RowGroups[0].Rows.Add(row);
        }
        return t;
    }

    private static Table DataTable(ReportSection sec, string currency)
    {
        var widths = new double[sec.Cols.Count];
        // The first column gets 2.6 parts and each other column 1.2; with four columns that is 2.6
        // : 1.2 : 1.2 : 1.2.
        for (int i = 0; i < widths.Length; i++) widths[i] = i == 0 ? 2.6 : 1.2;
        var t = NewTable(widths);
        AddHeader(t, sec.Cols.Select(c => ColTitle(c, currency)).ToArray(),
            sec.Cols.Select(c => c.Kind != ColKind.Text).ToArray());

        int n = 0;
        foreach (var r in sec.Rows)
        {
            // Every cell value goes through Text, so numbers are formatted by column kind while
            // other values print as they are.
            var row = new TableRow { Background = n++ % 2 == 1 ? Hex(ZebraHex) : Brushes.Transparent };
            for (int i = 0; i < sec.Cols.Count; i++)
                row.Cells.Add(Cell(Text(r[i], sec.Cols[i].Kind), sec.Cols[i].Kind != ColKind.Text));
            t.RowGroups[0].Rows.Add(row);
        }

        if (sec.Cols.Any(c => c.Total))
        {
            var foot = new TableRow { FontWeight = FontWeights.Bold };
            for (int i = 0; i < sec.Cols.Count; i++)
            {
                // The first cell always holds the label, so as in Excel a Total flag on the first
                // column is ignored.
                if (i == 0) { foot.Cells.Add(Cell("الإجمالي", false, bold: true)); continue; }
                if (!sec.Cols[i].Total) { foot.Cells.Add(Cell("", true)); continue; }
                // A static sum over all rows, with non-numeric or null values counted as 0, so
                // values 10, "x" and 5.5 total 15.5.
                double sum = sec.Rows.Sum(r => AsNumber(r[i]) ?? 0);
                foot.Cells.Add(Cell(Text(sum, sec.Cols[i].Kind), true, bold: true));
            }
            // A 1.5-pixel top border in the header color sets the total row off from the data
            // above it.
            foreach (TableCell fc in foot.Cells) { fc.BorderBrush = Hex(HeadHex); fc.BorderThickness = new Thickness(0, 1.5, 0, 0); }
            t.RowGroups[0].Rows.Add(foot);
        }
        return t;
    }

    /// <summary>
    /// Only double, int, long, decimal and float count as numbers; strings, even numeric ones, and
    /// null give null.
    /// </summary>
    private static double? AsNumber(object v) => v switch
    {
        double d => d, int i => i, long l => l, decimal m => (double)m, float f => f, _ => null
    };

    // كوّات مكشوفة للاختبار الذاتي فقط — لا تُستخدم من الواجهة
    internal static double? AsNumberForTests(object v) => AsNumber(v);
    internal static string TextForTests(object v, ColKind kind) => Text(v, kind);

    /// <summary>
    /// Uses the invariant culture, so separators are comma and dot whatever the user's culture is.
    /// </summary>
    private static string Text(object v, ColKind kind)
    {
        if (v == null) return "";
        if (AsNumber(v) is not double d) return v.ToString() ?? "";
        // With d = 1234.4, Money gives "1,234.40" and Number "1,234"; Percent multiplies by 100,
        // so 0.125 gives "12.5%".
        return kind switch
        {
            ColKind.Money   => d.ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture),
            ColKind.Number  => d.ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture),
            ColKind.Percent => (d * 100).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%",
            _               => d.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
    }

    // ---- بناة FlowDocument ----

    private static Table NewTable(double[] widths)
    {
        // CellSpacing 0 lets the bottom borders of adjacent cells form continuous lines.
        var t = new Table { CellSpacing = 0, Margin = new Thickness(0, 2, 0, 0) };
        foreach (var w_ in widths) t.Columns.Add(new TableColumn { Width = new GridLength(w_, GridUnitType.Star) });
        // One row group holds every row, header and total included; later code reaches it as
        // RowGroups[0].
        t.RowGroups.Add(new TableRowGroup());
        return t;
    }

    private static void AddHeader(Table t, string[] titles, bool[] numeric)
    {
        var hr = new TableRow { Background = Hex(HeadHex) };
        for (int i = 0; i < titles.Length; i++)
        {
            // The length check treats a missing numeric flag as text when the array is shorter
            // than the titles.
            var cell = Cell(titles[i], numeric.Length > i && numeric[i], bold: true);
            cell.Foreground = Brushes.White;
            cell.BorderThickness = new Thickness(0);
            hr.Cells.Add(cell);
        }
        t.RowGroups[0].Rows.Add(hr);
        // Rows[0] is the header only when AddHeader runs on a fresh table from NewTable, as both
        // callers do.
        t.RowGroups[0].Rows[0].FontSize = 10.5;
    }

    private static TableCell Cell(string text, bool numeric, bool bold = false, bool muted = false)
    {
        // Numeric cells flow left to right so digits, separators and the percent sign keep their
        // order inside the right-to-left document.
        var p = new Paragraph(new Run(text ?? ""))
        {
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            Margin = new Thickness(0),
            FlowDirection = numeric ? FlowDirection.LeftToRight : FlowDirection.RightToLeft,
            TextAlignment = numeric ? TextAlignment.Right : TextAlignment.Left,
        };
        // Each cell draws only a bottom border in the line color; header and total cells replace
        // it afterwards.
        var c = new TableCell(p)
        {
            Padding = new Thickness(8, 5, 8, 5),
            Foreground = muted ? Brushes.Gray : Brushes.Black,
            BorderBrush = Hex(LineHex),
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        return c;
    }

    private static SolidColorBrush Hex(string hex)
    {
        // The string is parsed by the WPF color converter, and the frozen brush can be shared
        // across the document.
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }
}
