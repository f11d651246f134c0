/*
 * Keeps this device's license for one store. It activates a key against the platform's
 * mt-store-manager API, saves the signed token it gets back to disk, and checks that token offline
 * on later starts. Every network call goes through SendAsync, which returns ok=false only when the
 * request itself fails, so callers can tell an unreachable server from a refusal. The stored
 * record (key, store id, token) is encrypted with DPAPI for the current user and re-read through
 * TryLoad whenever a member needs it; Save and Clear raise Changed. Before activation or a
 * heartbeat saves a token, its RSA signature, exp, store and subscription claims are checked.
 * Employee, device, sales and log calls send the cached key as their credential.
 */
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelveRo.Core.Services;

/// <summary>التحقق من الترخيص مع المنصة (الترخيص منفصل لكل متجر).</summary>
public sealed class LicenseManager
{
    /// <summary>
    /// Path of license.dat from AppPaths; the single file that Save writes, TryLoad reads and Clear
    /// deletes.
    /// </summary>
    private readonly string _filePath;

    /// <summary>
    /// Read from the profile on every access; Save and TryLoad must get the same bytes, or
    /// Unprotect throws and the license looks absent.
    /// </summary>
    private static byte[] Entropy => ServiceHost.Profile.LicenseEntropy;

    // عميل واحد لكل البرنامج (مهلة إجمالية)؛ ينقل ‎x-app-key‎ في هيدر يدوي فقط.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) }; // مهلة إجمالية قصوى §2.12

    /// <summary>
    /// PEM of the RSA public key that VerifySignature uses for every token check; a token whose
    /// signature does not verify against it is rejected.
    /// </summary>
    private const string LicensePublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\nMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAnJfqIH9OknHzxWACaL2E\nwssqQo2N/nzEJ+KCVhAoJuxIMIxEiOFI6dp9LCdIYM8QwVHKUtUYRBTGo0Blbzda\npyY0+6IVEQthr1z4R856gx3XMaFTgCnQ8r3T8ZHxNTSvRSmldc/XfSTsBU8R2g64\nQAPTDw0E+HRMHVGRWsM7XM8oQJAi3U0RsiYpPDYuAQjF381se6Zmd9IKhEF/FQf/\n5/IlUlWTXBTMnJOdvnq60XqeHvAIducG+6nGHN2V18gsvpTg2MH8ulmSJEKPkh6M\nF6GzA6dS8IlzbIdUCCnWAq1QP3HgVdMzUWU79l4bI+UBbsKy5BlyvWaMadrZ4yi8\nowIDAQAB\n-----END PUBLIC KEY-----";

    public LicenseManager()
    {
        // Only the path is set here; nothing is read until a member calls TryLoad.
        _filePath = AppPaths.File("license.dat");
    }

    /// <summary>الفحص السريع عند التشغيل — توكن موقّع موجود ولم ينتهِ (أي أوفلاين).</summary>
    public LicenseStatus CheckCached(string storeId)
    {
        // A missing file, a file that cannot be decrypted and a file that cannot be parsed all end
        // here as NeedsActivation.
        if (!TryLoad(out var s) || s == null) return LicenseStatus.NeedsActivation;
        // Ordinal comparison, so case differences count; a record saved for another store, or by
        // SaveKeyOnly with an empty store id, needs activation again.
        if (!string.Equals(s.StoreId, storeId, StringComparison.Ordinal)) return LicenseStatus.NeedsActivation;
        // Re-runs the full token check (signature, exp, store claim, subscription end), so an
        // expired token fails here with no network call.
        if (!VerifyToken(s.Token, storeId)) return LicenseStatus.NeedsActivation;
        return LicenseStatus.Activated;
    }

    /// <summary>المفتاح المحفوظ محليًا (لإعادة حقنه عند تركيب بوابة).</summary>
    public string? CachedKey { get { return TryLoad(out var s) ? s!.Key : null; } }

    /// <summary>آخر توكن محفوظ محليًا.</summary>
    public string? CurrentToken { get { return TryLoad(out var s) ? s!.Token : null; } }

    /// <summary>هل في توكن مفعّل محفوظ محليًا (بغض النظر عن تطابق/صلاحية المتجر) — لصفحة الحسابات §4.5.</summary>
    public bool HasLocalActivation => TryLoad(out _);

    /// <summary>حمولة التوكن المحفوظ (للقراءة فقط) §4.5.</summary>
    public JsonObject? TokenPayload()
    {
        // Decodes the payload without verifying the signature; a token without a second
        // dot-separated part throws and yields null.
        if (!TryLoad(out var s) || s == null || string.IsNullOrEmpty(s.Token)) return null;
        try
        {
            return JsonNode.Parse(Encoding.UTF8.GetString(Base64UrlDecode(s.Token.Split('.')[1]))) as JsonObject;
        }
        catch { return null; }
    }

    /// <summary>ملخص ترخيص المتجر المحفوظ محليًا (لصفحة «الحساب والترخيص»).</summary>
    public LicenseInfo? GetLocalInfo()
    {
        if (!TryLoad(out var s) || s == null) return null;
        // For a record saved by SaveKeyOnly, the empty token splits into one element, so the index
        // throws and the catch returns the fallback with LicenseType "—" and MaxProducts 0.
        try
        {
            var p = JsonNode.Parse(Encoding.UTF8.GetString(Base64UrlDecode(s.Token.Split('.')[1]))) as JsonObject;
            // A payload without a type claim is reported as lifetime.
            var type = p?["type"]?.ToString() ?? "lifetime";
            DateTimeOffset? subEnd = null;
            var se = p?["subEnd"];
            // subEnd is in Unix milliseconds, unlike exp below, which is in seconds; a missing or
            // JSON-null value leaves SubscriptionEnd null.
            if (se != null && se.GetValueKind() != JsonValueKind.Null && se.GetValue<long?>() is { } v)
                subEnd = DateTimeOffset.FromUnixTimeMilliseconds(v);
            // GraceUntil is the token's exp claim, the same value that VerifySignature compares
            // with the current time.
            DateTimeOffset? grace = p?["exp"]?.GetValue<long?>() is { } ex ? DateTimeOffset.FromUnixTimeSeconds(ex) : null;
            var maxProducts = 0;
            var mp = p?["maxProducts"];
            // A non-integer value such as 12.5 or a string keeps 0, which CurrentMaxProducts
            // treats as no license limit and then falls back to the plan's importProducts limit.
            if (mp != null && mp.GetValueKind() != JsonValueKind.Null) { try { maxProducts = mp.GetValue<int>(); } catch { /* ignore */ } }
            // Any plan value other than exactly trial, including a missing one, counts as paid.
            var plan = p?["plan"]?.ToString() == "trial" ? "trial" : "paid";
            return new LicenseInfo(s.Key, s.StoreId, type, subEnd, grace, maxProducts, plan);
        }
        catch { return new LicenseInfo(s.Key, s.StoreId, "—", null, null, 0, "paid"); }
    }

    /// <summary>حد المنتجات الحالي §3.16.</summary>
    public int CurrentMaxProducts()
        => GetLocalInfo()?.MaxProducts is int m and > 0 ? m : ServiceHost.Plan.Limit("importProducts") ?? 0;

    /// <summary>هوية الموظف: مالك المتجر لو مفتاحه، وإلا الموظف المربوط بهذا الجهاز §3.14.</summary>
    public MelveRo.Core.Services.Auth.EmployeeIdentity GetIdentity()
    {
        // With no record or an empty token, the result is Master with an empty argument rather
        // than NoAccess.
        if (!TryLoad(out var s) || s == null || string.IsNullOrEmpty(s.Token))
            return MelveRo.Core.Services.Auth.EmployeeIdentity.Master("");
        // أمان: لا تثق بالحمولة؛ تأكّد من توقيع السيرفر وإلا بلا صلاحيات.
        if (!VerifySignature(s.Token))
        {
            // Only signature and exp are checked on this path; unlike VerifyToken, the store and
            // subscription claims are not compared.
            Logger.Log("توكن الترخيص المخزّن توقيعه غير سليم أو منتهي، بلا صلاحيات.");
            return MelveRo.Core.Services.Auth.EmployeeIdentity.NoAccess("توكن غير موثّق");
        }
        try
        {
            var parts = s.Token.Split('.');
            // A payload that parses to something other than a JSON object falls through to
            // NoAccess below.
            if (JsonNode.Parse(Encoding.UTF8.GetString(Base64UrlDecode(parts[1]))) is JsonObject p)
                return MelveRo.Core.Services.Auth.EmployeeIdentity.FromToken(p);
        }
        catch (Exception ex) { Logger.Log("تعذّر قراءة حمولة توكن الترخيص: " + ex.Message); }
        return MelveRo.Core.Services.Auth.EmployeeIdentity.NoAccess("حمولة غير مقروءة");
    }

    /// <summary>إلغاء تفعيل الجهاز الحالي (مسح الترخيص المحلي).</summary>
    public void Deactivate() => Clear();

    // تخزين المفتاح فقط دون توكن.
    public void SaveKeyOnly(string key) => Save(new Stored((key ?? "").Trim(), "", ""));

    /// <summary>التحقق من المفتاح المكتوب في صفحة التفعيل والترخيص (بدون تفعيل) §2.8
    /// null = الخادم غير متاح (خطأ شبكة) — للتمييز عن المفتاح غير الصالح.</summary>
    public async Task<KeyCheck?> CheckKeyAsync(string key)
    {
        // The key is trimmed before sending, and the reply is mapped field by field, with false or
        // empty defaults for missing fields.
        var t = await PostAsync("/api/v1/mt-store-manager/key-check",
            new JsonObject { ["key"] = (key ?? "").Trim() });
        // null covers both an unreachable server and a reply that was not a JSON object, because
        // SendAsync returns ok=true with null data in the second case.
        if (!t.ok || t.data == null) return null;
        return new KeyCheck(
            Ok: t.data["ok"]?.GetValue<bool?>() ?? false,
            Code: t.data["code"]?.ToString() ?? "",
            Message: t.data["message"]?.ToString() ?? "",
            Bound: t.data["bound"]?.GetValue<bool?>() ?? false,
            StoreId: t.data["storeId"]?.ToString() ?? "",
            StoreName: t.data["storeName"]?.ToString() ?? "",
            IsSubKey: t.data["isSubKey"]?.GetValue<bool?>() ?? false);
    }

    /// <summary>مزامنة توكن المتجر إلى سيرفر المفتاح.</summary>
    public async Task<bool> PublishStoreTokenAsync(string key, string storeId,
        string accessToken, string refreshToken, DateTime expiresAtUtc)
    {
        // Values are sent as given, not trimmed; expiresAt uses the round-trip O format, which
        // ends in Z only when expiresAtUtc has Kind Utc.
        var r = await PostAsync("/api/v1/mt-store-manager/store-token/publish", new JsonObject
        {
            ["key"] = key, ["storeId"] = storeId,
            ["accessToken"] = accessToken, ["refreshToken"] = refreshToken,
            ["expiresAt"] = expiresAtUtc.ToString("O")
        });
        // True only when the server replied with ok set to true; a missing or false flag, or a
        // network failure, gives false.
        return r.ok && (r.data?["ok"]?.GetValue<bool?>() ?? false);
    }

    // نتيجة طلب توكن المتجر.
    public sealed record StoreTokenResult(bool Ok, string Code, string Message,
        string AccessToken, DateTime? ExpiresAtUtc, string StoreId, string StoreName);

    /// <summary>جلب توكن المتجر مباشرة (يُفعّل/يجدّد على السيرفر). نتيجة صريحة للتمييز بين الأكواد.</summary>
    public async Task<StoreTokenResult> GetStoreTokenAsync(string key)
    {
        // Sends this device's id and name with the trimmed key; nothing is saved locally, and the
        // caller owns the returned access token.
        var r = await PostAsync("/api/v1/mt-store-manager/store-token",
            new JsonObject { ["key"] = (key ?? "").Trim(), ["deviceId"] = DeviceId.Current, ["deviceName"] = DeviceId.Name });
        // offline here also covers a reply that was not a JSON object.
        if (!r.ok || r.data == null)
            return new StoreTokenResult(false, "offline", "تعذّر الاتصال بخادم التفعيل. تأكّد من الإنترنت.", "", null, "", "");
        // On a server refusal, its code and message pass through, with defaults when they are
        // absent.
        if (!(r.data["ok"]?.GetValue<bool?>() ?? false))
            return new StoreTokenResult(false, r.data["code"]?.ToString() ?? "error",
                r.data["message"]?.ToString() ?? "تعذّر إصدار توكن المتجر.", "", null, "", "");
        DateTime? exp = null;
        var expStr = r.data["expiresAt"]?.ToString();
        // A time without an offset is taken as UTC and one with an offset is converted to UTC; an
        // unparsable value leaves ExpiresAtUtc null while the result stays Ok.
        if (!string.IsNullOrWhiteSpace(expStr) &&
            DateTime.TryParse(expStr, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var dt)) exp = dt;
        return new StoreTokenResult(true, "", "",
            r.data["accessToken"]?.ToString() ?? "",
            exp,
            r.data["storeId"]?.ToString() ?? "",
            r.data["storeName"]?.ToString() ?? "");
    }

    /// <summary>استعادة المفتاح المرتبط بهذا التوكن. null = لا مفتاح.</summary>
    public async Task<string?> TryClaimKeyAsync(string accessToken, string managerToken = "")
    {
        // A blank token returns before any request is sent.
        if (string.IsNullOrWhiteSpace(accessToken)) return null;
        var body = new JsonObject { ["accessToken"] = accessToken };
        // managerToken is optional and is added to the body only when it is non-blank.
        if (!string.IsNullOrWhiteSpace(managerToken)) body["managerToken"] = managerToken;
        var r = await PostAsync("/api/v1/mt-store-manager/claim-key", body);
        if (!r.ok || r.data == null) return null;
        if (!(r.data["ok"]?.GetValue<bool?>() ?? false)) return null;
        var key = r.data["key"]?.ToString();
        // A success reply whose key is blank is treated the same as no key.
        return string.IsNullOrWhiteSpace(key) ? null : key;
    }

    /// <summary>تفعيل على خادم المنصة وحفظ الترخيص محليًا عند النجاح.</summary>
    public async Task<ActivationResult> ActivateAsync(string key, string storeId, string storeName)
    {
        var body = new JsonObject
        {
            ["key"] = key,
            ["storeId"] = storeId,
            ["storeName"] = storeName,
            ["deviceId"] = DeviceId.Current,
            ["deviceName"] = DeviceId.Name
        };

        // Unlike in CheckKeyAsync, a reply with null data passes this check and lands in the
        // refusal branch with code error.
        var r = await PostAsync("/api/v1/mt-store-manager/activate", body);
        if (!r.ok) return new ActivationResult(false, "offline", "تعذّر الاتصال بخادم التفعيل. تأكّد من الإنترنت وحاول مجددًا.");
        if (!(r.data?["ok"]?.GetValue<bool?>() ?? false))
        {
            var code = r.data?["code"]?.ToString() ?? "error";
            var msg = r.data?["message"]?.ToString() ?? "تعذّر التفعيل";
            return new ActivationResult(false, code, msg);
        }

        var token = r.data?["token"]?.ToString() ?? "";
        // The token needs a valid signature, an unexpired exp, the requested store and an
        // unexpired subscription before anything is written; otherwise the previous local record
        // stays.
        if (string.IsNullOrWhiteSpace(token) || !VerifyToken(token, storeId))
            return new ActivationResult(false, "bad_token", "توكن التفعيل غير صالح.");

        // Replaces any earlier record and raises Changed; the key is stored exactly as passed in,
        // not trimmed.
        Save(new Stored(key, storeId, token));
        return new ActivationResult(true, "ok", "تم التفعيل بنجاح");
    }

    /// <summary>نبضة دورية — تجدّد التوكن المحفوظ. عند انقطاع الشبكة لا يُرفض.</summary>
    public async Task<HeartbeatResult> HeartbeatAsync(string storeId)
    {
        // Without a stored record, no request is sent.
        if (!TryLoad(out var st) || st == null) return new HeartbeatResult(false, false, "not_activated", "");

        // Sends the stored key together with the storeId argument, which may differ from the store
        // in the record.
        var body = new JsonObject
        {
            ["key"] = st.Key,
            ["storeId"] = storeId,
            ["deviceId"] = DeviceId.Current,
            ["deviceName"] = DeviceId.Name
        };

        var r = await PostAsync("/api/v1/mt-store-manager/heartbeat", body);
        // A network failure keeps the local license, so an offline device still passes CheckCached
        // until its token or subscription runs out.
        if (!r.ok) return new HeartbeatResult(false, false, "offline", "");

        if (!(r.data?["ok"]?.GetValue<bool?>() ?? false))
        {
            var code = r.data?["code"]?.ToString() ?? "error";
            // مسح محلي فقط عند الرفض بأمر من السيرفر نفسه (مفتاح/متجر/جهاز ملغي أو منتهي).
            if (code == "blocked" || code == "expired" || code == "store_mismatch"
                || code == "invalid_key" || code == "not_activated" || code == "device_revoked")
                Clear();
            return new HeartbeatResult(false, true, code, r.data?["message"]?.ToString() ?? "");
        }

        // توكن جديد يُخزَّن محليًا §3.14.
        var token = r.data?["token"]?.ToString() ?? "";
        // The renewed token is saved under the storeId argument; a missing or failing token keeps
        // the old one, and the result is still ok.
        if (!string.IsNullOrWhiteSpace(token) && VerifyToken(token, storeId))
            Save(new Stored(st.Key, storeId, token));

        return new HeartbeatResult(true, true, "ok", "");
    }

    /// <summary>مسح التفعيل المحلي.</summary>
    public void Clear()
    {
        // Delete errors are swallowed, yet Changed still fires, so listeners can be notified while
        // the file remains.
        try { if (File.Exists(_filePath)) File.Delete(_filePath); } catch { /* ignore */ }
        Changed?.Invoke();
    }

    /// <summary>تغيّرت حالة الترخيص محليًا (تفعيل/إلغاء).</summary>
    public event System.Action? Changed;

    // ===== إدارة الموظفين (بوابة §3.14) — مفوّضة للمنصة بالمفتاح من الجهاز ذاته =====
    public Task<(bool ok, JsonObject? data)> ListEmployeesAsync(string storeId)
        => SendAsync(HttpMethod.Get, "/api/v1/mt-store-manager/employees?" +
            "key=" + Uri.EscapeDataString(CachedKey ?? "") + "&storeId=" + Uri.EscapeDataString(storeId), null);

    public Task<(bool ok, JsonObject? data)> CreateEmployeeAsync(string storeId, JsonObject employee)
    {
        // Writes key and storeId into the caller's own JsonObject before sending, so the object
        // passed in is changed.
        employee["key"] = CachedKey ?? ""; employee["storeId"] = storeId;
        return SendAsync(HttpMethod.Post, "/api/v1/mt-store-manager/employees", employee);
    }

    /// <summary>إرسال مفتاح الموظف إلى بريده.</summary>
    public Task<(bool ok, JsonObject? data)> SendEmployeeKeyEmailAsync(
        string storeId, string email, string name, string employeeKey)
        => SendAsync(HttpMethod.Post, "/api/v1/mt-store-manager/employees/send-key",
            new JsonObject
            {
                ["key"] = CachedKey ?? "",
                ["storeId"] = storeId,
                ["email"] = email,
                ["name"] = name,
                ["employeeKey"] = employeeKey
            });

    public Task<(bool ok, JsonObject? data)> UpdateEmployeeAsync(string storeId, string id, JsonObject changes)
    {
        // As in CreateEmployeeAsync, the caller's changes object gains key and storeId, and the
        // employee id becomes the last path segment.
        changes["key"] = CachedKey ?? ""; changes["storeId"] = storeId;
        return SendAsync(HttpMethod.Patch, "/api/v1/mt-store-manager/employees/" + id, changes);
    }

    /// <summary>
    /// The flag selects the block or unblock path; both requests use POST.
    /// </summary>
    public Task<(bool ok, JsonObject? data)> SetEmployeeBlockedAsync(string storeId, string id, bool blocked)
        => SendAsync(blocked ? HttpMethod.Post : HttpMethod.Post,
            "/api/v1/mt-store-manager/employees/" + id + "/" + (blocked ? "block" : "unblock"),
            new JsonObject { ["key"] = CachedKey ?? "", ["storeId"] = storeId });

    /// <summary>
    /// This DELETE request carries a JSON body holding key and storeId.
    /// </summary>
    public Task<(bool ok, JsonObject? data)> DeleteEmployeeAsync(string storeId, string id)
        => SendAsync(HttpMethod.Delete, "/api/v1/mt-store-manager/employees/" + id,
            new JsonObject { ["key"] = CachedKey ?? "", ["storeId"] = storeId });

    public Task<(bool ok, JsonObject? data)> RemoveEmployeeDeviceAsync(string storeId, string id, string targetDeviceId)
        => SendAsync(HttpMethod.Post, "/api/v1/mt-store-manager/employees/" + id + "/remove-device",
            new JsonObject { ["key"] = CachedKey ?? "", ["storeId"] = storeId, ["targetDeviceId"] = targetDeviceId });

    // ===== مبيعات الجهاز لجدول مبيعات المتجر §3.10 =====

    /// <summary>تسجيل عملية بيع واحدة من الجهاز.</summary>
    public Task<(bool ok, JsonObject? data)> LogPosSaleAsync(string storeId, JsonObject sale)
        => SendAsync(HttpMethod.Post, "/api/v1/mt-store-manager/pos-sales",
            new JsonObject
            {
                ["key"] = CachedKey ?? "",
                ["storeId"] = storeId,
                ["sale"] = sale
            });

    // ===== تقرير «مبيعات المتجر» التجميعي — لصفحة المالك في البرنامج =====

    /// <summary>تقرير تجميعي لنافذة «مبيعات المتجر».</summary>
    public Task<(bool ok, JsonObject? data)> GetPosReportAsync(string storeId, string fromIso, string toIso)
        => SendAsync(HttpMethod.Get,
            $"/api/v1/mt-store-manager/pos-sales/report?key={Uri.EscapeDataString(CachedKey ?? "")}" +
            $"&storeId={Uri.EscapeDataString(storeId)}&from={Uri.EscapeDataString(fromIso)}&to={Uri.EscapeDataString(toIso)}", null);

    // ===== إدارة أجهزة المتجر §4.13 =====
    public Task<(bool ok, JsonObject? data)> ListDevicesAsync(string storeId)
        => SendAsync(HttpMethod.Get,
            $"/api/v1/mt-store-manager/devices?key={Uri.EscapeDataString(CachedKey ?? "")}&storeId={Uri.EscapeDataString(storeId)}&deviceId={Uri.EscapeDataString(DeviceId.Current)}", null);

    /// <summary>
    /// Sends both this device's id and the target device id, so the server knows which device asks
    /// for the removal.
    /// </summary>
    public Task<(bool ok, JsonObject? data)> RemoveDeviceAsync(string storeId, string targetDeviceId)
        => SendAsync(HttpMethod.Post, "/api/v1/mt-store-manager/devices/remove",
            new JsonObject { ["key"] = CachedKey ?? "", ["storeId"] = storeId, ["deviceId"] = DeviceId.Current,
                ["targetDeviceId"] = targetDeviceId });

    /// <summary>
    /// The reply is returned as is; the local record is not updated here.
    /// </summary>
    public Task<(bool ok, JsonObject? data)> ResetStoreKeyAsync(string storeId)
        => SendAsync(HttpMethod.Post, "/api/v1/mt-store-manager/reset-key",
            new JsonObject { ["key"] = CachedKey ?? "", ["storeId"] = storeId, ["deviceId"] = DeviceId.Current });

    // ===== بريد المالك + رفع سعة الأجهزة =====
    public Task<(bool ok, JsonObject? data)> GetOwnerEmailAsync(string storeId)
        => SendAsync(HttpMethod.Get,
            $"/api/v1/mt-store-manager/owner-email?key={Uri.EscapeDataString(CachedKey ?? "")}&storeId={Uri.EscapeDataString(storeId)}&deviceId={Uri.EscapeDataString(DeviceId.Current)}", null);

    public Task<(bool ok, JsonObject? data)> SetOwnerEmailAsync(string storeId, string email)
        => SendAsync(HttpMethod.Post, "/api/v1/mt-store-manager/owner-email",
            new JsonObject { ["key"] = CachedKey ?? "", ["storeId"] = storeId, ["deviceId"] = DeviceId.Current, ["email"] = email });

    /// <summary>
    /// The new capacity goes as a JSON number under value, alongside the key and this device's id.
    /// </summary>
    public Task<(bool ok, JsonObject? data)> SetDeviceCapacityAsync(string storeId, int value)
        => SendAsync(HttpMethod.Post, "/api/v1/mt-store-manager/devices/capacity",
            new JsonObject { ["key"] = CachedKey ?? "", ["storeId"] = storeId, ["deviceId"] = DeviceId.Current, ["value"] = value });

    /// <summary>تقرير خطأ إلى بوابة mt-store-manager (fire-and-forget).</summary>
    public void ReportLog(string level, string source, string message, string? stack = null)
    {
        // Every step sits inside try, so reporting never throws to the caller.
        try
        {
            // The store id comes from the saved record; GetLocalInfo falls back rather than
            // throwing when the token cannot be parsed.
            var info = GetLocalInfo();
            var body = new JsonObject
            {
                ["key"] = CachedKey ?? "", ["storeId"] = info?.StoreId ?? "",
                ["level"] = level, ["source"] = source,
                ["message"] = Trunc(message, 4000), ["stack"] = Trunc(stack ?? "", 10000),
                ["version"] = ServiceHost.Profile.AppVersion
            };
            // The request runs without being awaited, and its outcome is ignored.
            _ = SendAsync(HttpMethod.Post, "/api/v1/mt-store-manager/log", body);
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// For example, a 4500-character message with max 4000 keeps its first 4000 characters; null or
    /// empty input gives an empty string.
    /// </summary>
    private static string Trunc(string s, int max) => string.IsNullOrEmpty(s) ? "" : (s.Length > max ? s[..max] : s);

    // نفس نمط التفعيل: POST بلا رمي استثناء — ok=true عند أي رد HTTP.
    private static Task<(bool ok, JsonObject? data)> PostAsync(string path, JsonObject body)
        => SendAsync(HttpMethod.Post, path, body);

    /// <summary>طلب موحّد بالبوابة. ok=true = البوابة ردّت.</summary>
    private static async Task<(bool ok, JsonObject? data)> SendAsync(HttpMethod method, string path, JsonObject? body)
    {
        // The base URL is resolved on every call, not cached in this class.
        var url = Config.LicenseConfig.ResolvePlatformBaseUrl() + path;
        // The query string, which carries the key on GET calls, is left out of logged paths.
        var logPath = path.Split('?')[0];
        // Declared outside try so the JsonException handler can log the reply body.
        string raw = "";
        System.Net.HttpStatusCode status = 0;
        try
        {
            using var req = new HttpRequestMessage(method, url);
            // Both headers are set on each request message rather than on the shared client.
            req.Headers.Add("x-app-key", "YOUR_APP_KEY");
            req.Headers.Add("x-app-id", ServiceHost.Profile.AppId);
            if (body != null)
                req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            // Any HTTP status, including 4xx and 5xx, counts as ok when the body is a JSON object;
            // timeouts and connection errors go to the last catch.
            using var resp = await Http.SendAsync(req);
            status = resp.StatusCode;
            raw = await resp.Content.ReadAsStringAsync();
            // An empty body or invalid JSON makes Parse throw JsonException; a valid array, string
            // or literal null reaches the log line below.
            if (JsonNode.Parse(raw) is JsonObject j) return (true, j);
            // رد HTTP لكنه ليس كائن JSON — يظهر في سجل التطبيق §4.1
            Logger.Log($"License API: رد غير متوقّع [{(int)status}] {method} {logPath} → {LogSnippet(raw)}");
            return (true, null);
        }
        catch (JsonException)
        {
            Logger.Log($"License API: رد غير JSON [{(int)status}] {method} {logPath} → {LogSnippet(raw)}");
            return (true, null);  // ok=true: الوصول للسيرفر نجح وإن كان الرد غير معروف
        }
        catch (Exception ex)
        {
            // أسباب فشل الاتصال تظهر في سجل التطبيق §4.1
            var msg = $"License API: فشل الاتصال {method} {logPath} → {ex.GetType().Name}: {ex.Message}";
            // Appends one level of inner exception message.
            if (ex.InnerException != null) msg += " ← " + ex.InnerException.Message;
            Logger.Log(msg);
            return (false, null);
        }
    }

    /// <summary>ملخّص رد غير متوقّع للسجل §4.1.</summary>
    internal static string LogSnippet(string? s)
        => string.IsNullOrEmpty(s) ? "(فارغ)" : (s.Length > 300 ? s[..300] + "…" : s)
            .Replace("\n", " ").Replace("\r", "");

    /// <summary>التحقق من توقيع السيرفر (RSA PKCS1 SHA256) وفحص انتهاء التوكن §2.11.</summary>
    internal static bool VerifySignature(string token)
    {
        // Any decoding or parsing error, for example bad Base64Url or JSON, makes the token
        // invalid instead of throwing.
        try
        {
            var parts = token.Split('.');
            // A token is header.payload.signature; any other number of parts fails.
            if (parts.Length != 3) return false;
            // The signature covers the first two encoded parts joined by a dot, exactly as
            // received, not their decoded bytes.
            var signingInput = Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}");
            var sig = Base64UrlDecode(parts[2]);

            using RSA rsa = RSA.Create();
            // A fresh RSA object is created and the PEM imported on every check.
            rsa.ImportFromPem(LicensePublicKeyPem);
            if (!rsa.VerifyData(signingInput, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return false;

            var exp = (JsonNode.Parse(Encoding.UTF8.GetString(Base64UrlDecode(parts[1]))) as JsonObject)?["exp"]?.GetValue<long?>();
            // exp is in Unix seconds; a missing, zero or negative exp skips the expiry check.
            if (exp is > 0 && DateTimeOffset.UtcNow.ToUnixTimeSeconds() > exp.Value) return false;
            return true;
        }
        catch { return false; }
    }

    private static bool VerifyToken(string token, string storeId)
    {
        // Signature and exp come first; the store claim is read only from a payload that passed
        // them.
        if (!VerifySignature(token)) return false;
        try
        {
            var parts = token.Split('.');
            var jp = JsonNode.Parse(Encoding.UTF8.GetString(Base64UrlDecode(parts[1]))) as JsonObject;
            // A missing store claim compares null with storeId and fails.
            if (!string.Equals(jp?["store"]?.ToString(), storeId, StringComparison.Ordinal)) return false;

            // انتهاء الاشتراك؟ subCut أولًا، ثم subEnd.
            JsonNode? sub = jp?["subCut"];
            // subCut takes precedence; subEnd is used only when subCut is absent or JSON null, and
            // both are Unix milliseconds.
            if (sub == null || sub.GetValueKind() == JsonValueKind.Null) sub = jp?["subEnd"];
            // A non-numeric value throws in GetValue, and the catch rejects the token.
            if (sub != null && sub.GetValueKind() != JsonValueKind.Null &&
                sub.GetValue<long?>() is { } ms &&
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() > ms) return false;
            return true;
        }
        catch { return false; }
    }

    private static byte[] Base64UrlDecode(string s)
    {
        // Converts Base64Url to Base64: a 6-character part has length % 4 == 2 and gets two
        // padding characters, while a remainder of 1 gets none and FromBase64String throws.
        s = s.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; }
        return Convert.FromBase64String(s);
    }

    /// <summary>
    /// Serialized as JSON into license.dat; an empty Token marks a key saved without activation.
    /// </summary>
    private sealed record Stored(string Key, string StoreId, string Token);

    private void Save(Stored s)
    {
        // DPAPI with CurrentUser scope, so the file decrypts only for the same Windows user and
        // with the same entropy bytes.
        var bytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(s), Entropy, DataProtectionScope.CurrentUser);
        // Overwrites the whole file; write errors are not caught and reach the caller.
        File.WriteAllBytes(_filePath, bytes);
        Changed?.Invoke();
    }

    private bool TryLoad(out Stored? s)
    {
        s = null;
        // With no file, the method returns not activated without trying to decrypt anything.
        if (!File.Exists(_filePath)) return false;
        try
        {
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(_filePath), Entropy, DataProtectionScope.CurrentUser);
            s = JsonSerializer.Deserialize<Stored>(bytes);
            // A file that decrypts to JSON null gives false; a file from another user or with
            // altered bytes makes Unprotect throw and also gives false.
            return s != null;
        }
        catch { return false; }
    }

    /// <summary>
    /// Built only by GetLocalInfo; LicenseType is "—" and MaxProducts is 0 when the token payload
    /// could not be read.
    /// </summary>
    public sealed record LicenseInfo(string Key, string StoreId, string LicenseType,
        DateTimeOffset? SubscriptionEnd, DateTimeOffset? GraceUntil, int MaxProducts, string Plan)
    {
        /// <summary>
        /// True only for the exact lower-case value trial; GetLocalInfo maps every other value to
        /// paid.
        /// </summary>
        public bool IsTrial => Plan == "trial";
    }

    // نتيجة فحص المفتاح (صفحة التفعيل والترخيص) §2.8
    public sealed record KeyCheck(
        bool Ok, string Code, string Message,
        bool Bound, string StoreId, string StoreName, bool IsSubKey);
}
