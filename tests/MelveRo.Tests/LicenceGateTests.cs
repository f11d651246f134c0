using MelveRo.Core;
using MelveRo.Core.Services;
using MelveRo.Stubs;
using Xunit;

namespace MelveRo.Tests;

/// <summary>The licence gate, the platform event stream and store events, against the platform stand-in.</summary>
public sealed class LicenceGateTests : IAsyncLifetime
{
    private Harness _h = null!;

    public async Task InitializeAsync() => _h = await Harness.StartAsync(PlatformProfile.Salla);
    public async Task DisposeAsync() => await _h.DisposeAsync();

    [Fact]
    public async Task Activation_is_refused_with_the_servers_code_and_message()
    {
        var result = await ServiceHost.License.ActivateAsync("MTSM-ANY-KEY-1234", "734211", "متجر التجربة");

        Assert.False(result.Ok);
        Assert.Equal("invalid_key", result.Code);
        Assert.Equal(PlatformStub.RefusalMessage, result.Message);
        Assert.Equal(LicenseStatus.NeedsActivation, ServiceHost.License.CheckCached("734211"));
        Assert.Null(ServiceHost.License.CachedKey);
    }

    [Fact]
    public async Task Store_token_and_claim_key_are_refused()
    {
        var token = await ServiceHost.License.GetStoreTokenAsync("MTSM-ANY-KEY-1234");
        Assert.False(token.Ok);
        Assert.Equal(("invalid_key", ""), (token.Code, token.AccessToken));
        Assert.Null(await ServiceHost.License.TryClaimKeyAsync("some-access-token", "manager"));
    }

    [Fact]
    public async Task Revoked_event_reaches_the_listener_and_stops_the_stream()
    {
        var revoked = new TaskCompletionSource<(string Code, string Reason)>();
        ServiceHost.EventStream.Revoked += (code, reason) => revoked.TrySetResult((code, reason));

        ServiceHost.StoreEvents.Start("MTSM-ANY-KEY-1234", "734211");

        Assert.Equal(("invalid_key", PlatformStub.RefusalMessage), await revoked.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        await Task.Delay(TimeSpan.FromSeconds(4));
        Assert.Equal(1, _h.Stub<PlatformStub>().EventConnections);
    }

    [Fact]
    public void Store_event_delivered_twice_is_kept_and_notified_once_and_raises_sync_hint()
    {
        var hints = new List<StoreEventDto>();
        ServiceHost.StoreEvents.SyncHint += hints.Add;
        const string json = """{"id":"ev-1","event":"order.created","kind":"order","severity":"info","entityId":"4471","title":"طلب جديد","body":"487.50 SAR","silent":false,"occurredAt":"2026-12-10T10:00:00Z"}""";

        // App shows the desktop notice only for an event that Add kept.
        var notified = new[] { json, json, json.Replace("ev-1", "ev-2").Replace("false", "true") }
            .Select(j => ServiceHost.StoreEvents.Add(StoreEventDto.Parse(j)!)).ToList();

        Assert.Equal(new[] { true, false, true }, notified);
        Assert.Equal(new[] { "ev-2", "ev-1" }, ServiceHost.StoreEvents.Items.Select(e => e.Id));
        Assert.Equal(new[] { "ev-1", "ev-2" }, hints.Select(e => e.Id));
        Assert.Equal(1, ServiceHost.StoreEvents.Unseen);
    }
}
