using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace MelveRo.Core.Services;

/// <summary>
/// هوية جهاز مستقرة (لا يُستخدم MachineName وحده):
/// تُشتق من MachineGuid في ريجستري ويندوز (يثبت على القرص) مع بذرة محفوظة كاحتياطي.
/// لا تتغيّر بإعادة التشغيل ولا بتغيّر اسم المستخدم.
/// </summary>
public static class DeviceId
{
    private static string? _cached;

    /// <summary>المعرّف الثابت لهذا الجهاز (16 بايتاً hex) — يُرسل مع كل تفعيل وتحقق.</summary>
    public static string Current => _cached ??= Compute();

    /// <summary>اسم الجهاز المعروض في لوحة التحكم فقط (لا يُستخدم كهوية).</summary>
    public static string Name => Environment.MachineName;

    private static string Compute()
    {
        // Any change to the "MTM-device|" prefix or the hashing changes every device's ID. The
        // result is the first 16 hash bytes, 32 hex characters.
        var guid = ReadMachineGuid();
        if (string.IsNullOrWhiteSpace(guid))
            guid = ReadOrCreateFallback();
        // تجزئة SHA256 لطمس GUID الخام (خصوصية + ثبات الطول)
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("MTM-device|" + guid)), 0, 16);
    }

    private static string? ReadMachineGuid()
    {
        try
        {
            // The 64-bit view makes a 32-bit process read the same MachineGuid as a 64-bit one.
            using var lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = lm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch { return null; }
    }

    /// <summary>بذرة محفوظة عند أول تشغيل (احتياطي نادر: ريجستري مقفل/حاوية). تبقى ما دام الملف قائماً.</summary>
    private static string ReadOrCreateFallback()
    {
        // If any file step throws, the machine name becomes the seed, and the ID then changes if
        // the machine is renamed.
        try
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // مسار موحّد لكل نسخة بغضّ النظر عن MSIX/EXE — لا بذرتين متنافستين
            var path = AppPaths.File("device.id");
            // قراءة احتياطية من المسار القديم (قبل التوحيد) كي نُبقي معرّف الجهاز نفسه عند الترقية
            var legacy = Path.Combine(appData, "MT Manager", "device.id");
            // Lookup order is the current file, then the legacy file, then a new GUID. A seed
            // found only in the legacy file is copied into the current path below.
            var seed = ReadIdFile(path) ?? ReadIdFile(legacy) ?? Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // An existing file is never overwritten, so the first seed written stays fixed.
            if (!File.Exists(path)) File.WriteAllText(path, seed);
            return seed;
        }
        catch { return Environment.MachineName; }
    }

    private static string? ReadIdFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var v = File.ReadAllText(path).Trim();
            // A blank or whitespace-only file counts as missing.
            return string.IsNullOrWhiteSpace(v) ? null : v;
        }
        catch { return null; }
    }
}
