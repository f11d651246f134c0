// Stand-in host: one in-memory web app on 127.0.0.1 serving every stand-in of this folder.
using System.Text.Json.Nodes;

namespace MelveRo.Stubs;

public static class StubServer
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton<SallaStub>();
        builder.Services.AddSingleton<ZidStub>();
        builder.Services.AddSingleton<PlatformStub>();
        builder.Services.AddSingleton<StorefrontStub>();
        builder.Services.AddSingleton<ChatStub>();
        builder.Services.AddSingleton<AiStub>();
        var app = builder.Build();
        app.UseWebSockets();
        app.Services.GetRequiredService<SallaStub>().Map(app);
        app.Services.GetRequiredService<ZidStub>().Map(app);
        app.Services.GetRequiredService<PlatformStub>().Map(app);
        app.Services.GetRequiredService<StorefrontStub>().Map(app);
        app.Services.GetRequiredService<ChatStub>().Map(app);
        app.Services.GetRequiredService<AiStub>().Map(app);
        return app;
    }

    /// <summary>Starts the stand-ins on a free loopback port and returns the app and its base URL.</summary>
    public static async Task<(WebApplication App, string BaseUrl)> StartAsync()
    {
        var app = Create(new[] { "--urls", "http://127.0.0.1:0" });
        await app.StartAsync();
        var url = app.Urls.First().TrimEnd('/');
        return (app, url);
    }

    internal static async Task<JsonObject> BodyAsync(HttpRequest req)
    {
        try { return JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync()) as JsonObject ?? new JsonObject(); }
        catch { return new JsonObject(); }
    }

    private static readonly System.Text.Json.JsonSerializerOptions Relaxed =
        new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>A node's JSON with its text unescaped, for keyword search.</summary>
    internal static string Flat(JsonNode node) => node.ToJsonString(Relaxed);

    internal static IResult Json(JsonNode node, int status = 200)
        => Results.Content(node.ToJsonString(), "application/json; charset=utf-8", null, status);
}
