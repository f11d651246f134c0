// Stand-in for the live chat server under /chat: the agent HTTP API (/chat/api/...) and the /chat/agent-ws
// websocket. In memory, starting from chat-seed.json: conversations, messages numbered by seq, notes, agents,
// visitors and widget settings. Responses are snake_case as LiveChatClient reads them; a message sent is stored
// and pushed as a `message` event to every connected agent.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using static MelveRo.Stubs.StubServer;

namespace MelveRo.Stubs;

public sealed class ChatStub
{
    private readonly object _gate = new();
    private readonly List<JsonObject> _conversations = new();
    private readonly Dictionary<string, List<JsonObject>> _messages = new();
    private readonly Dictionary<string, List<JsonObject>> _notes = new();
    private readonly List<JsonObject> _agents = new();
    private readonly List<JsonObject> _visitors = new();
    private readonly List<WebSocket> _sockets = new();
    private JsonObject _widget = new() { ["enabled"] = true, ["offline_mode"] = "message" };
    private long _seq;

    public ChatStub()
    {
        var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "chat-seed.json")))!;
        foreach (var a in (JsonArray)seed["agents"]!) _agents.Add((JsonObject)a!.DeepClone());
        foreach (var v in (JsonArray)seed["visitors"]!) _visitors.Add((JsonObject)v!.DeepClone());
        var t = DateTimeOffset.UtcNow.AddHours(-2).ToUnixTimeMilliseconds();
        foreach (var c in (JsonArray)seed["conversations"]!)
        {
            var conv = new JsonObject
            {
                ["id"] = c!["id"]!.ToString(), ["channel"] = c["channel"]!.ToString(), ["channel_thread_id"] = c["channel_thread_id"]!.ToString(),
                ["customer_name"] = c["customer_name"]!.ToString(), ["customer_phone"] = c["customer_phone"]?.ToString(),
                ["status"] = c["status"]!.ToString(), ["unread"] = 0, ["assigned_to"] = null, ["assigned_name"] = null,
            };
            _conversations.Add(conv);
            _messages[conv["id"]!.ToString()] = new();
            _notes[conv["id"]!.ToString()] = new();
            foreach (var m in (JsonArray)c["messages"]!)
                Append(conv, m!["direction"]!.ToString(), m["sender_name"]!.ToString(), m["text"]!.ToString(), null, t += 60_000);
        }
    }

    private JsonObject Append(JsonObject conv, string direction, string sender, string text, string? replySnippet, long at)
    {
        var msg = new JsonObject
        {
            ["seq"] = ++_seq, ["id"] = "m" + _seq, ["created_at"] = at, ["text"] = text, ["sender_name"] = sender,
            ["direction"] = direction, ["type"] = "text", ["reply_snippet"] = replySnippet,
        };
        _messages[conv["id"]!.ToString()].Add(msg);
        conv["last_text"] = text;
        conv["last_at"] = at;
        if (direction == "in") conv["unread"] = conv["unread"]!.GetValue<int>() + 1;
        return msg;
    }

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public void Map(WebApplication app)
    {
        var api = app.MapGroup("/chat/api");
        api.MapGet("/status", () => Json(new JsonObject { ["status"] = "connected" }));
        api.MapGet("/widget-settings", () => { lock (_gate) return Json(_widget.DeepClone()); });
        api.MapPost("/widget-settings", async (HttpRequest r) =>
        {
            var b = await BodyAsync(r);
            lock (_gate)
            {
                if (b["enabled"] is JsonValue e) _widget["enabled"] = e.GetValue<bool>();
                if (b["offlineMode"]?.ToString() is { } mode)
                {
                    if (mode is not ("message" or "hide")) return Results.BadRequest();
                    _widget["offline_mode"] = mode;
                }
                return Json(_widget.DeepClone());
            }
        });
        api.MapGet("/conversations", () =>
        {
            lock (_gate) return Json(new JsonArray(_conversations.OrderByDescending(c => c["last_at"]!.GetValue<long>()).Select(c => (JsonNode)c.DeepClone()).ToArray()));
        });
        api.MapGet("/conversations/{id}/messages", (string id, HttpRequest r) => Messages(id, r));
        api.MapPost("/conversations/{id}/send", async (string id, HttpRequest r) =>
        {
            var b = await BodyAsync(r);
            var text = b["text"]?.ToString() ?? "";
            JsonObject msg;
            lock (_gate)
            {
                if (Find(id) is not { } conv) return Results.NotFound();
                if (text.Trim().Length == 0) return Results.BadRequest();
                msg = Append(conv, "out", "الوكيل", text, b["replySnippet"]?.ToString(), Now);
                conv["unread"] = 0;
            }
            await BroadcastAsync("message", new JsonObject { ["conversationId"] = id, ["message"] = msg.DeepClone() });
            return Results.Ok();
        });
        api.MapPost("/conversations/{id}/status", async (string id, HttpRequest r) =>
        {
            var status = (await BodyAsync(r))["status"]?.ToString();
            lock (_gate)
            {
                if (Find(id) is not { } conv) return Results.NotFound();
                if (status is not ("open" or "resolved")) return Results.BadRequest();
                conv["status"] = status;
            }
            await BroadcastAsync("conversation", new JsonObject { ["conversationId"] = id });
            return Results.Ok();
        });
        api.MapGet("/agents", () =>
        {
            lock (_gate)
                return Json(new JsonArray(_agents.Select(a => (JsonNode)new JsonObject
                {
                    ["agent_id"] = a["agent_id"]!.ToString(), ["name"] = a["name"]!.ToString(),
                    ["load"] = _conversations.Count(c => c["status"]!.ToString() == "open" && c["assigned_to"]?.ToString() == a["agent_id"]!.ToString()),
                }).ToArray()));
        });
        api.MapPost("/conversations/{id}/assign", async (string id, HttpRequest r) =>
        {
            var b = await BodyAsync(r);
            lock (_gate)
            {
                if (Find(id) is not { } conv) return Results.NotFound();
                var agentId = b["agentId"]?.ToString() ?? "";
                if (agentId.Length == 0) return Results.BadRequest();
                conv["assigned_to"] = agentId;
                conv["assigned_name"] = b["agentName"]?.ToString();
            }
            await BroadcastAsync("conversation", new JsonObject { ["conversationId"] = id });
            return Results.Ok();
        });
        api.MapGet("/conversations/{id}/notes", (string id) =>
        {
            lock (_gate) return _notes.TryGetValue(id, out var n) ? Json(new JsonArray(n.Select(x => (JsonNode)x.DeepClone()).ToArray())) : Results.NotFound();
        });
        api.MapPost("/conversations/{id}/notes", async (string id, HttpRequest r) =>
        {
            var text = (await BodyAsync(r))["text"]?.ToString() ?? "";
            JsonObject note;
            lock (_gate)
            {
                if (!_notes.TryGetValue(id, out var list)) return Results.NotFound();
                if (text.Trim().Length == 0) return Results.BadRequest();
                note = new JsonObject { ["author"] = "الوكيل", ["created_at"] = Now, ["text"] = text };
                list.Add(note);
            }
            await BroadcastAsync("note", new JsonObject { ["conversationId"] = id });
            return Json(note.DeepClone());
        });
        api.MapPost("/conversations/{id}/salla", async (string id, HttpRequest r) =>
        {
            var b = await BodyAsync(r);
            lock (_gate)
            {
                if (Find(id) is not { } conv) return Results.NotFound();
                conv["salla_customer_id"] = b["salla_customer_id"]?.ToString();
                if (b["name"]?.ToString() is { Length: > 0 } name) conv["customer_name"] = name;
                if (b["phone"]?.ToString() is { Length: > 0 } phone) conv["customer_phone"] = phone;
                return Results.Ok();
            }
        });
        api.MapGet("/visitors", () => { lock (_gate) return Json(new JsonObject { ["visitors"] = new JsonArray(_visitors.Select(v => (JsonNode)v.DeepClone()).ToArray()) }); });
        api.MapPost("/visitors/{threadId}/open", async (string threadId, HttpRequest r) =>
        {
            var name = (await BodyAsync(r))["name"]?.ToString();
            JsonObject conv;
            lock (_gate)
            {
                var visitor = _visitors.FirstOrDefault(v => v["thread_id"]!.ToString() == threadId);
                if (visitor == null) return Results.NotFound();
                _visitors.Remove(visitor);
                conv = new JsonObject
                {
                    ["id"] = "c" + (_conversations.Count + 1), ["channel"] = "web", ["channel_thread_id"] = threadId,
                    ["customer_name"] = string.IsNullOrWhiteSpace(name) ? visitor["display_name"]!.ToString() : name,
                    ["status"] = "open", ["unread"] = 0, ["last_at"] = Now, ["last_text"] = "",
                };
                _conversations.Add(conv);
                _messages[conv["id"]!.ToString()] = new();
                _notes[conv["id"]!.ToString()] = new();
            }
            await BroadcastAsync("visitors", new JsonObject());
            return Json(conv.DeepClone());
        });
        api.MapGet("/search", (string q) =>
        {
            lock (_gate)
                return Json(new JsonObject
                {
                    ["results"] = new JsonArray(_messages.SelectMany(kv => kv.Value.Where(m => (m["text"]?.ToString() ?? "").Contains(q, StringComparison.OrdinalIgnoreCase))
                        .Select(m => (JsonNode)new JsonObject
                        {
                            ["conversation_id"] = kv.Key, ["seq"] = m["seq"]!.GetValue<long>(), ["created_at"] = m["created_at"]!.GetValue<long>(),
                            ["direction"] = m["direction"]!.ToString(), ["sender_name"] = m["sender_name"]?.ToString(),
                            ["customer_name"] = Find(kv.Key)!["customer_name"]?.ToString(), ["text"] = m["text"]!.ToString(),
                        })).ToArray()),
                });
        });
        api.MapGet("/media/{file}", () => Results.NotFound());

        app.Map("/chat/agent-ws", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            lock (_gate) _sockets.Add(ws);
            var buffer = new byte[4096];
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, app.Lifetime.ApplicationStopping);
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    var r = await ws.ReceiveAsync(buffer, stop.Token);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                }
            }
            catch { /* the agent went away */ }
            finally { lock (_gate) _sockets.Remove(ws); }
        });
    }

    private JsonObject? Find(string id) => _conversations.FirstOrDefault(c => c["id"]!.ToString() == id);

    /// <summary>A window of messages by seq: the newest, or before/after/around a seq.</summary>
    private IResult Messages(string id, HttpRequest r)
    {
        lock (_gate)
        {
            if (!_messages.TryGetValue(id, out var all)) return Results.NotFound();
            int limit = Math.Clamp(int.TryParse(r.Query["limit"], out var l) ? l : 40, 1, 200);
            IEnumerable<JsonObject> window;
            if (long.TryParse(r.Query["before"], out var before)) window = all.Where(m => Seq(m) < before).TakeLast(limit);
            else if (long.TryParse(r.Query["after"], out var after)) window = all.Where(m => Seq(m) > after).Take(limit);
            else if (long.TryParse(r.Query["around"], out var around))
                window = all.Where(m => Seq(m) < around).TakeLast(limit / 2).Concat(all.Where(m => Seq(m) >= around).Take(limit - limit / 2));
            else window = all.TakeLast(limit);
            var list = window.ToList();
            var first = list.Count > 0 ? Seq(list[0]) : long.MaxValue;
            var last = list.Count > 0 ? Seq(list[^1]) : long.MinValue;
            return Json(new JsonObject
            {
                ["messages"] = new JsonArray(list.Select(m => (JsonNode)m.DeepClone()).ToArray()),
                ["has_more_older"] = all.Any(m => Seq(m) < first), ["has_more_newer"] = all.Any(m => Seq(m) > last),
            });
        }
    }

    private static long Seq(JsonObject m) => m["seq"]!.GetValue<long>();

    private async Task BroadcastAsync(string ev, JsonObject data)
    {
        var bytes = Encoding.UTF8.GetBytes(new JsonObject { ["event"] = ev, ["data"] = data }.ToJsonString());
        List<WebSocket> sockets;
        lock (_gate) sockets = _sockets.ToList();
        foreach (var ws in sockets.Where(s => s.State == WebSocketState.Open))
            try { await ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
            catch { /* dropped */ }
    }
}
