/*
 * Shows a paginated document for preview and lets the user print it or send it to a PDF printer.
 * On load, Render writes the paginator into an in-memory XPS package, registers that package in
 * PackageStore under a unique pack URI, and gives its fixed document sequence to the viewer.
 * Cleanup undoes this when the window closes. Print and PDF output write the original paginator
 * again, not the stored XPS copy, and errors are shown through MessageDialog.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;

namespace MelveRo.Core.Views
{
    // معاينة الطباعة: تظهر الصفحات أولاً قبل إرسالها إلى الطابعة.
    // نُسلسل الوثيقة إلى «حزمة XPS في الذاكرة» وندخلها في DocumentViewer الأصلي،
    // فيأتيك شريط الصفحات والتكبير. زر «طباعة» يفتح مربع الطابعات،
    // وزر «حفظ كـ PDF» يرسل الوثيقة إلى طابعة PDF مباشرة.
    public partial class PrintPreviewWindow : Window
    {
        private readonly DocumentPaginator _paginator;
        private readonly string _jobName;
        private readonly string _suggestedFile;
        /// <summary>
        /// The stream, package and URI are kept for the window's lifetime because the viewer keeps
        /// reading pages from the package until Cleanup releases them.
        /// </summary>
        private MemoryStream _stream;
        private Package _package;
        private Uri _packageUri;

        public PrintPreviewWindow(DocumentPaginator paginator, string jobName, string suggestedFile)
        {
            _paginator = paginator;
            _jobName = jobName;
            _suggestedFile = suggestedFile;
            InitializeComponent();
            CaptionText.Text = "معاينة الطباعة، " + jobName;
            Loaded += (_, _) => Render();
            // Closed triggers cleanup even if Render failed partway, because Cleanup null-checks
            // each resource.
            Closed += (_, _) => Cleanup();
        }

        // حزمة XPS كمصدر المعاينة، فيعرضها شريط الصفحات وقائمة التكبير الأصليان —
        // وكلها في الذاكرة بلا ملفات.
        private void Render()
        {
            try
            {
                _stream = new MemoryStream();
                _package = Package.Open(_stream, FileMode.Create, FileAccess.ReadWrite);
                // PackageStore is process-wide, so each window uses a Guid-based URI (format N, 32
                // hex digits without hyphens) to avoid clashing with another open preview.
                _packageUri = new Uri($"pack://report{Guid.NewGuid():N}.xps");
                PackageStore.AddPackage(_packageUri, _package);
                var xps = new XpsDocument(_package, CompressionOption.Fast, _packageUri.AbsoluteUri);
                var writer = XpsDocument.CreateXpsDocumentWriter(xps);
                writer.Write(_paginator); // يحسب الصفحات ويكتبها
                Viewer.Document = xps.GetFixedDocumentSequence();
                // PageCount is read only after it is valid; if pagination is still pending,
                // ComputePageCount forces it to finish first.
                if (!_paginator.IsPageCountValid) _paginator.ComputePageCount();
                PagesText.Text = _paginator.PageCount + " صفحة";
            }
            catch (Exception ex)
            {
                MessageDialog.Show("تعذّرت المعاينة:\n" + ex.Message, "خطأ",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dlg = new PrintDialog();
                // ShowDialog returns a nullable bool, so both cancel (false) and null skip
                // printing.
                if (dlg.ShowDialog() != true) return;
                dlg.PrintDocument(_paginator, _jobName);
            }
            catch (Exception ex)
            {
                MessageDialog.Show("تعذّرت الطباعة:\n" + ex.Message, "خطأ",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // تُقدَّم الوثيقة إلى طابعة «Microsoft Print to PDF» مباشرة عبر PrintQueue.
        private void SavePdf_Click(object sender, RoutedEventArgs e)
        {
            PrintQueue queue;
            try { queue = FindPdfQueue(); }
            catch (Exception ex)
            {
                MessageDialog.Show("تعذّر الوصول للطابعات:\n" + ex.Message, "خطأ",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (queue == null)
            {
                MessageDialog.Show(
                    "طابعة «Microsoft Print to PDF» غير مثبّتة على الجهاز.\n" +
                    "تقدر تستخدم زر «طباعة» وتختار أي طابعة PDF متاحة.",
                    "غير متاح", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The queue is non-null from here on, so the finally block disposes it after either
            // success or failure.
            try
            {
                // UserPrintTicket can be null, so the queue default is used instead; either way
                // the page size is forced to ISO A4.
                var ticket = queue.UserPrintTicket ?? queue.DefaultPrintTicket;
                ticket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
                queue.CurrentJobSettings.Description = _suggestedFile;
                var writer = PrintQueue.CreateXpsDocumentWriter(queue);
                writer.Write(_paginator, ticket); // بلا حوارات
            }
            catch (Exception ex)
            {
                MessageDialog.Show("تعذّر حفظ PDF:\n" + ex.Message, "خطأ",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally { queue.Dispose(); }
        }

        private static PrintQueue FindPdfQueue()
        {
            using var server = new LocalPrintServer();
            var queues = server.GetPrintQueues(new[]
            {
                EnumeratedPrintQueueTypes.Local,
                EnumeratedPrintQueueTypes.Connections
            });
            PrintQueue fallback = null;
            // An exact case-insensitive name match returns at once. Otherwise the first queue
            // whose name contains "PDF" is kept, and a later exact match still overrides it. A
            // null result means neither was found.
            foreach (var q in queues)
            {
                if (q.Name.Equals("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase))
                    return q;
                if (fallback == null && q.Name.Contains("PDF", StringComparison.OrdinalIgnoreCase))
                    fallback = q;
            }
            return fallback;
        }

        private void Cleanup()
        {
            try
            {
                // The viewer is detached before the package is removed and closed because it still
                // references pages in it. Errors are swallowed so closing the window never throws.
                Viewer.Document = null;
                if (_packageUri != null) PackageStore.RemovePackage(_packageUri);
                _package?.Close();
                _stream?.Dispose();
            }
            catch { }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
