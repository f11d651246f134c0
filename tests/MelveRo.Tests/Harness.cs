using MelveRo.Core;
using MelveRo.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MelveRo.Tests;

/// <summary>
/// The stand-ins started in-process on 127.0.0.1, the app data folder moved to a temporary one,
/// and ServiceHost built for a profile with an HttpClient whose handler sends the outside hosts to the stand-ins.
/// </summary>
public sealed class Harness : IAsyncDisposable
{
    public WebApplication App { get; private init; } = null!;
    public string BaseUrl { get; private init; } = "";
    public HttpClient Http { get; private set; } = null!;

    public T Stub<T>() where T : notnull => App.Services.GetRequiredService<T>();

    /// <summary>While set, every request fails as with no network.</summary>
    public bool Offline { get; set; }

    /// <summary>While set, each request the stand-in carries out has its answer lost with this exception.</summary>
    public Exception? LostAnswer { get; set; }

    public static async Task<Harness> StartAsync(PlatformProfile profile)
    {
        var data = Directory.CreateTempSubdirectory("melvero-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", data);
        Environment.SetEnvironmentVariable("HOME", data);
        var (app, url) = await StubServer.StartAsync();
        Environment.SetEnvironmentVariable("MELVERO_PLATFORM_URL", url);
        var harness = new Harness { App = app, BaseUrl = url };
        harness.Http = new HttpClient(new ToStandIn(new Uri(url), harness));
        ServiceHost.Init(profile, harness.Http);
        return harness;
    }

    /// <summary>Connects the Salla store the way the browser ends the OAuth flow: a code on the redirect URI.</summary>
    public async Task ConnectSallaAsync()
    {
        var connected = new TaskCompletionSource();
        ServiceHost.Session.Connected += () => connected.TrySetResult();
        ServiceHost.Callback!.Start();
        using var plain = new HttpClient();
        (await plain.GetAsync(ServiceHost.Callback.RedirectUri + "?code=test-code&state=s")).EnsureSuccessStatusCode();
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>Connects the Zid store through the platform's pairing, the merchant approving it meanwhile.</summary>
    public async Task ConnectZidAsync()
    {
        var connected = new TaskCompletionSource();
        ServiceHost.Session.Connected += () => connected.TrySetResult();
        ServiceHost.Session.ConnectFailed += m => connected.TrySetException(new InvalidOperationException(m));
        ServiceHost.Session.BeginConnect();
        while (!Stub<PlatformStub>().ApprovePending()) await Task.Delay(50);
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(15));
    }

    public async ValueTask DisposeAsync()
    {
        ServiceHost.Callback?.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
    }

    /// <summary>Sends every https request for an outside host to the stand-in, keeping the path.</summary>
    private sealed class ToStandIn(Uri target, Harness harness) : DelegatingHandler(new HttpClientHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (harness.Offline) throw new HttpRequestException("No route to host (offline).");
            var u = request.RequestUri!;
            if (u.Scheme == "https")
                request.RequestUri = new UriBuilder(u) { Scheme = "http", Host = target.Host, Port = target.Port }.Uri;
            var answer = await base.SendAsync(request, ct);
            if (answer.IsSuccessStatusCode && harness.LostAnswer is { } lost) { answer.Dispose(); throw lost; }
            return answer;
        }
    }
}
