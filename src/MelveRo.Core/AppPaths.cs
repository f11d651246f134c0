namespace MelveRo.Core;

/// <summary>مسار واحد لملفات البرنامج لكل نسخة (MSIX/EXE).</summary>
public static class AppPaths
{
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelveRo");

    /// <summary>مسار ملف داخل مجلد البرنامج، والمجلد يُنشأ لو مش موجود.</summary>
    public static string File(string name)
    {
        var folder = Folder;
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, name);
    }
}
