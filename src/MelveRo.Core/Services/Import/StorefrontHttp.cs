namespace MelveRo.Core.Services.Import;

/// <summary>عميل HTTP واحد لواجهات المتاجر العامة (بلا دخول) اللي بنستورد منها.</summary>
public static class StorefrontHttp
{
    public static HttpClient Client { get; } = Create();

    private static HttpClient Create()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(40) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) MelveRo/1.0");
        http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return http;
    }
}

/// <summary>المتجر المصدر رفض الوصول (حماية الاستضافة أو حدّ الطلبات).</summary>
public sealed class StoreBlockedException : Exception
{
    public int StatusCode { get; }

    public StoreBlockedException(int statusCode)
        : base($"المتجر المصدر رفض الوصول مؤقتًا (رمز {statusCode})، غالبًا حماية ضد كثرة الطلبات. " +
               "انتظر شوية أو أعد تشغيل الراوتر (عنوان جديد) وكمّل، المنتجات اللي اتنقلت مش هتتكرّر.")
        => StatusCode = statusCode;

    /// <summary>رموز الحظر: ممنوع، كثرة طلبات، أو حماية الاستضافة.</summary>
    public static bool IsBlockStatus(int status) => status is 403 or 429 or 503 or 509;
}
