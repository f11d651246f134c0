using System;
using System.IO;
using System.Text.Json;

namespace MelveRo.Core.Services.LiveChat;

/// <summary>إعدادات اتصال برنامج المحادثات (عنوان الخادم).</summary>
public sealed class LiveChatConfig
{
    public string BaseUrl { get; set; } = "https://manager.chatdesk.example";
    public string Token { get; set; } = "";          // رمز الترخيص

    private static string Path => AppPaths.File("livechat.json");

    public static LiveChatConfig Load()
    {
        try
        {
            if (File.Exists(Path))
            {
                var c = JsonSerializer.Deserialize<LiveChatConfig>(File.ReadAllText(Path)) ?? new LiveChatConfig();
                // ترقية صامتة من العنوان القديم إلى العنوان الحالي.
                if (!string.IsNullOrEmpty(c.BaseUrl) && c.BaseUrl.Contains("chat.chatdesk.example", StringComparison.OrdinalIgnoreCase))
                {
                    c.BaseUrl = c.BaseUrl.Replace("chat.chatdesk.example", "manager.chatdesk.example", StringComparison.OrdinalIgnoreCase);
                    Save(c);
                }
                return c;
            }
        }
        catch { /* افتراضي */ }
        return new LiveChatConfig();
    }

    public static void Save(LiveChatConfig c)
    {
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
            File.WriteAllText(Path, JsonSerializer.Serialize(c, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* ليس حرجاً */ }
    }
}
