// Stand-in for the MelveRo platform server. Every licence-keyed call under /api/v1/mt-store-manager/ (activation,
// heartbeat, key check, store token, claim key, employees, devices, POS sales, owner e-mail, reset key, log) is
// refused with {ok:false, code:"invalid_key", message}; its event stream answers with a `revoked` event. It makes
// no key, token or signature. Zid pairing (/api/v1/zid-app/pair/...) is a plain sign-in:
// a pairing approved on its pairUrl hands out Zid tokens that the Zid stand-in accepts — never a licence key.
using System.Text.Json.Nodes;
using static MelveRo.Stubs.StubServer;

namespace MelveRo.Stubs;

public sealed class PlatformStub(ZidStub zid)
{
    private sealed class Pairing
    {
        public required string Secret;
        public bool Approved;
        public bool Consumed;
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, Pairing> _pairings = new();
    private readonly Dictionary<string, string> _devices = new();   // device token → current authorization

    /// <summary>The merchant approves every pairing waiting for approval (as from Zid's dashboard).</summary>
    public bool ApprovePending()
    {
        lock (_gate)
        {
            foreach (var p in _pairings.Values) p.Approved = true;
            return _pairings.Count > 0;
        }
    }

    /// <summary>How many times a client opened the event stream.</summary>
    public int EventConnections;

    public const string RefusalMessage = "مفتاح الترخيص غير صالح أو غير مفعّل لهذا المتجر.";

    public void Map(WebApplication app)
    {
        app.MapGet("/api/v1/mt-store-manager/events", async (HttpContext ctx) =>
        {
            Interlocked.Increment(ref EventConnections);
            ctx.Response.ContentType = "text/event-stream";
            await ctx.Response.WriteAsync(": connected\n\nevent: revoked\ndata: " +
                new JsonObject { ["code"] = "invalid_key", ["reason"] = RefusalMessage }.ToJsonString() + "\n\n");
        });
        app.Map("/api/v1/mt-store-manager/{**path}", () => Json(new JsonObject
        {
            ["ok"] = false, ["code"] = "invalid_key", ["message"] = RefusalMessage,
        }, 403));

        app.MapPost("/api/v1/zid-app/pair/start", (HttpRequest r) =>
        {
            var code = Guid.NewGuid().ToString("N")[..8];
            lock (_gate) _pairings[code] = new Pairing { Secret = Guid.NewGuid().ToString("N") };
            return Json(new JsonObject
            {
                ["code"] = code, ["secret"] = _pairings[code].Secret,
                ["pairUrl"] = $"{r.Scheme}://{r.Host}/zid-app/pair/approve?code={code}", ["pollIntervalSec"] = 2,
            });
        });
        // The merchant approving the app in Zid's dashboard.
        app.MapGet("/zid-app/pair/approve", (string code) =>
        {
            lock (_gate)
            {
                if (!_pairings.TryGetValue(code, out var p)) return Results.NotFound();
                p.Approved = true;
                return Results.Content("<html dir=\"rtl\"><meta charset=\"utf-8\"><body>تمت الموافقة، ارجع للبرنامج.</body></html>", "text/html");
            }
        });
        app.MapGet("/api/v1/zid-app/pair/status", (string code, string secret) =>
        {
            lock (_gate)
            {
                if (!_pairings.TryGetValue(code, out var p) || p.Secret != secret) return Results.NotFound();
                if (p.Consumed) return Json(new JsonObject { ["status"] = "consumed" });
                if (!p.Approved) return Json(new JsonObject { ["status"] = "pending" });
                p.Consumed = true;
                var device = "dev-" + Guid.NewGuid().ToString("N");
                var tokens = NewTokens(device);
                tokens["status"] = "approved";
                tokens["storeId"] = ZidStub.StoreId;
                tokens["storeName"] = zid.Store["title"]!["ar"]!.ToString();
                tokens["deviceToken"] = device;
                tokens["licenseKey"] = "";
                return Json(tokens);
            }
        });
        app.MapGet("/api/v1/zid-app/pair/token", (string storeId, string deviceToken) =>
        {
            lock (_gate)
            {
                if (storeId != ZidStub.StoreId || !_devices.TryGetValue(deviceToken, out var old)) return Results.NotFound();
                zid.Revoke(old);
                return Json(NewTokens(deviceToken));
            }
        });
    }

    private JsonObject NewTokens(string device)
    {
        var authorization = "za-" + Guid.NewGuid().ToString("N");
        var manager = "zm-" + Guid.NewGuid().ToString("N");
        zid.Issue(authorization, manager);
        _devices[device] = authorization;
        return new JsonObject
        {
            ["authorization"] = authorization, ["accessToken"] = manager,
            ["expiresAt"] = DateTime.UtcNow.AddDays(30).ToString("O"),
        };
    }
}
