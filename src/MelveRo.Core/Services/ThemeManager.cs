using System.IO;
using System.Windows;
using System.Windows.Media;

namespace MelveRo.Core.Services;

/// <summary>ثيم لايت/دارك: بيبدّل القيم الملوّنة في الموارد الديناميكية (DynamicResource بتتتحدّث فورًا).</summary>
public static class ThemeManager
{
    public static bool IsDark { get; private set; } = true;
    private static string PrefPath => AppPaths.File("theme.txt");

    // مفاتيح الموارد وألوانها (داكن/فاتح) من ملف السوق الحالي
    private static IReadOnlyList<(string Key, string DarkHex, string LightHex)> Map => ServiceHost.Profile.ThemePalette;

    /// <summary>apply + خزن اختيار المستخدم.</summary>
    public static void Apply(bool dark)
    {
        // Set before the null check, so state flips even with no Application, but then nothing is
        // saved.
        IsDark = dark;
        var r = Application.Current?.Resources;
        if (r is null) return;
        foreach (var (key, dk, lt) in Map)
            r[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(dark ? dk : lt));
        Save();
    }

    public static void Toggle() => Apply(!IsDark);

    public static void LoadAndApply()
    {
        // Any file content other than "light", including empty text, keeps dark; a read failure
        // keeps the current value.
        try { if (File.Exists(PrefPath)) IsDark = File.ReadAllText(PrefPath).Trim() != "light"; }
        catch { /* defaults to dark */ }
        Apply(IsDark);
    }

    private static void Save()
    {
        try { Directory.CreateDirectory(Path.GetDirectoryName(PrefPath)!); File.WriteAllText(PrefPath, IsDark ? "dark" : "light"); }
        catch { /* pref was best-effort */ }
    }
}
