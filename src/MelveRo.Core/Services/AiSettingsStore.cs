using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using MelveRo.Core.Models;

namespace MelveRo.Core.Services;

/// <summary>
/// يحفظ مفتاح مساعد الذكاء في ملف ثنائي — لكن مشفّرًا بـ DPAPI
/// (حساب ويندوز الحالي فقط) بدل Base64 العاري. الكاش في الذاكرة لتفادي
/// فك التشفير المتكرر.
/// </summary>
public sealed class AiSettingsStore
{
    private readonly string _filePath;
    private AiSettings? _cached;

    /// <summary>
    /// Protect and Unprotect must get the same entropy. If it changes, the existing file no longer
    /// decrypts and Load falls back to default settings.
    /// </summary>
    private static byte[] Entropy => ServiceHost.Profile.AiEntropy;

    public AiSettingsStore()
    {
        _filePath = AppPaths.File("ai.dat");
        _cached = Load() ?? new AiSettings();
    }

    public AiSettings Current => _cached!;

    public bool IsConfigured => !string.IsNullOrWhiteSpace(_cached!.ApiKey);

    public void Save(AiSettings settings)
    {
        // The cache is set first, so if encryption or writing throws, Current already holds the
        // new settings while the file keeps the old ones.
        _cached = settings;
        var json = JsonSerializer.SerializeToUtf8Bytes(settings);
        try
        {
            var protectedBytes = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
            // Writing to a temporary file and then swapping it in means a crash mid-write never
            // leaves a half-written ai.dat.
            var tmp = _filePath + ".tmp";
            File.WriteAllBytes(tmp, protectedBytes);
            if (File.Exists(_filePath))
                File.Replace(tmp, _filePath, destinationBackupFileName: null);
            else
                File.Move(tmp, _filePath);
        }
        finally
        {
            // مسح نسخة النص العادي من الذاكرة بدل تركها لجامع النفايات.
            Array.Clear(json);
        }
    }

    private AiSettings? Load()
    {
        if (!File.Exists(_filePath))
            return null;

        try
        {
            var protectedBytes = File.ReadAllBytes(_filePath);
            var json = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<AiSettings>(json);
        }
        catch
        {
            // ملف قديم بصيغة Base64 الأولى أو تالف — يُتجاهل؛ يُعاد الإدخال.
            return null;
        }
    }
}
