using System.Net;
using System.Text;
using MelveRo.Core.Services;

namespace MelveRo.Salla.Auth;

/// <summary>مستمع محلّي يستقبل رجوع سلة بعد الموافقة (redirect_uri) ويبلّغ بالكود أو الخطأ.</summary>
public sealed class CallbackServer : IDisposable
{
    public const int DefaultPort = 53682;

    private readonly HttpListener _listener = new();

    public CallbackServer(int port = DefaultPort)
    {
        RedirectUri = $"http://localhost:{port}/callback";
        _listener.Prefixes.Add($"http://localhost:{port}/");
    }

    public string RedirectUri { get; }

    /// <summary>(code, state).</summary>
    public event Func<string, string, Task>? CodeReceived;
    /// <summary>(error, error_description).</summary>
    public event Action<string, string>? AuthFailed;

    public void Start()
    {
        if (_listener.IsListening) return;
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            try { await HandleAsync(ctx); }
            catch (Exception ex) { Logger.Log("خطأ في استقبال رجوع سلة: " + ex.Message); }
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        var q = ctx.Request.QueryString;
        var code = q["code"] ?? "";
        var error = q["error"] ?? "";
        string page;
        if (code.Length > 0)
        {
            page = "تم ربط المتجر ✅ ارجع للبرنامج.";
            await Respond(ctx, page);
            if (CodeReceived != null) await CodeReceived(code, q["state"] ?? "");
            return;
        }
        if (error.Length > 0)
        {
            var desc = q["error_description"] ?? "";
            page = Describe(error, desc).Title;
            await Respond(ctx, page);
            AuthFailed?.Invoke(error, desc);
            return;
        }
        ctx.Response.StatusCode = 404;
        ctx.Response.Close();
    }

    private static async Task Respond(HttpListenerContext ctx, string message)
    {
        var bytes = Encoding.UTF8.GetBytes($"<html dir=\"rtl\"><meta charset=\"utf-8\"><body><h3>{WebUtility.HtmlEncode(message)}</h3></body></html>");
        ctx.Response.ContentType = "text/html; charset=utf-8";
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    /// <summary>رابط موافقة استُخدم قبل كده: error=invalid_request بلا وصف.</summary>
    public static bool IsConsumedLinkError(string error, string desc)
        => error == "invalid_request" && string.IsNullOrWhiteSpace(desc);

    /// <summary>عنوان ونص مفهومين للتاجر، مع الخطأ الخام.</summary>
    public static (string Title, string Body, string Raw) Describe(string error, string desc)
    {
        var raw = string.IsNullOrWhiteSpace(desc) ? error : $"{error}: {desc}";
        return error switch
        {
            "access_denied" => ("الربط اتلغى", "رفضت الموافقة على التطبيق في سلة. اضغط «ربط المتجر» لو حابب تحاول تاني.", raw),
            "invalid_request" => ("رابط الموافقة مش صالح", "الرابط ده اتستخدم قبل كده أو انتهى. اضغط «ربط المتجر» من جديد.", raw),
            _ => ("تعذّر ربط المتجر", "سلة رجّعت خطأ أثناء الموافقة. حاول تاني بعد شوية.", raw),
        };
    }

    public void Dispose()
    {
        try { _listener.Close(); } catch { /* مقفول أصلًا */ }
    }
}
