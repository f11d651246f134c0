using System.Runtime.InteropServices;

namespace MelveRo.Core.Services.Pos;

/// <summary>
/// طباعة خام على طابعة الإيصالات عبر مخزن الطباعة في ويندوز (winspool): قائمة الطابعات، وأمر
/// ESC/POS لفتح درج النقود (ESC p m t1 t2).
/// </summary>
public static class RawPrinter
{
    public static List<string> InstalledPrinters()
    {
        var list = new List<string>();
        try
        {
            using var server = new System.Printing.LocalPrintServer();
            foreach (var q in server.GetPrintQueues()) list.Add(q.FullName);
        }
        catch (Exception ex) { Logger.Log("تعذّر قراءة الطابعات: " + ex.Message); }
        return list;
    }

    /// <summary>يرسل نبضة فتح الدرج على الرِّجل المحدّدة (0 أو 1)؛ يرمي عند الفشل.</summary>
    public static void OpenDrawer(string printerName, int pin)
    {
        if (string.IsNullOrWhiteSpace(printerName)) throw new InvalidOperationException("اختر طابعة الدرج أولًا.");
        Send(printerName, new byte[] { 0x1B, 0x70, (byte)(pin == 1 ? 1 : 0), 0x19, 0xFA });
    }

    private static void Send(string printer, byte[] data)
    {
        if (!OpenPrinter(printer, out var h, IntPtr.Zero)) throw new InvalidOperationException("الطابعة غير متاحة: " + printer);
        try
        {
            var doc = new DocInfo { Name = "MelveRo drawer", DataType = "RAW" };
            if (!StartDocPrinter(h, 1, doc)) throw new InvalidOperationException("تعذّر بدء الطباعة.");
            try
            {
                StartPagePrinter(h);
                var ptr = Marshal.AllocCoTaskMem(data.Length);
                try
                {
                    Marshal.Copy(data, 0, ptr, data.Length);
                    if (!WritePrinter(h, ptr, data.Length, out _)) throw new InvalidOperationException("تعذّر الإرسال للطابعة.");
                }
                finally { Marshal.FreeCoTaskMem(ptr); }
                EndPagePrinter(h);
            }
            finally { EndDocPrinter(h); }
        }
        finally { ClosePrinter(h); }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo
    {
        public string? Name;
        public string? OutputFile;
        public string? DataType;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "OpenPrinterW")]
    private static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr handle);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "StartDocPrinterW")]
    private static extern bool StartDocPrinter(IntPtr handle, int level, [In] DocInfo doc);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr handle);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr handle);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr handle);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr handle, IntPtr bytes, int count, out int written);
}
