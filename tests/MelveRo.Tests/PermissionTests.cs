using System.Text.Json.Nodes;
using MelveRo.Core;
using MelveRo.Core.Services.Auth;
using MelveRo.Stubs;
using Xunit;

namespace MelveRo.Tests;

/// <summary>Employee identity, permission rules, plan and trial, and the staff calls to the platform stand-in.</summary>
public sealed class PermissionTests : IAsyncLifetime
{
    private Harness _h = null!;

    public async Task InitializeAsync() => _h = await Harness.StartAsync(PlatformProfile.Salla);
    public async Task DisposeAsync() => await _h.DisposeAsync();

    private static EmployeeIdentity FromToken(string json) => EmployeeIdentity.FromToken((JsonObject)JsonNode.Parse(json)!);

    [Fact]
    public void Identity_from_a_token_payload_gives_the_levels_the_code_implies()
    {
        var owner = FromToken("""{"kind":"owner"}""");
        Assert.True(owner.IsMaster && owner.CanDelete("settings"));

        var cashier = FromToken("""
            {"kind":"sub","role":"كاشير","emp":{"name":"سارة","chatScope":"assigned","orderPayments":["cod"]},
             "perms":{"pos":"full","orders":"edit","products":"view","reports":"none","chat":"bogus"},
             "outlets":[{"branchId":"11","branchName":"الفرع الرئيسي"},{"branchName":"بلا رقم"}]}
            """);
        Assert.Equal(new[] { PermLevel.Full, PermLevel.Edit, PermLevel.View, PermLevel.None, PermLevel.None, PermLevel.None },
            new[] { "pos", "orders", "products", "reports", "chat", "settings" }.Select(cashier.Level));
        Assert.Equal(("سارة", "11", "cod"), (cashier.Name, cashier.Outlets.Single().BranchId, cashier.OrderPayments.Single()));
        Assert.Empty(cashier.ScopeChats(new[] { "emp-2" }, "emp-1", a => a));

        var blocked = FromToken("""{"kind":"blocked","perms":{"orders":"full"}}""");
        Assert.False(blocked.IsMaster || blocked.CanView("orders") || blocked.CanView("dashboard"));
    }

    [Fact]
    public void Perm_specs_and_deny_follow_the_employees_levels()
    {
        var session = ServiceHost.Employee;
        session.SetIdentityForTests(FromToken("""{"kind":"sub","perms":{"orders":"edit","products":"view"}}"""));

        Assert.True(Perm.Allowed("orders:view", session) && Perm.Allowed("orders", session));
        Assert.False(Perm.Allowed("orders:full", session) || Perm.Allowed("products", session));
        Assert.True(Perm.Allowed("products:view", session));

        Assert.False(session.Deny("orders", PermLevel.Edit, out _));
        Assert.True(session.Deny("products", PermLevel.Full, out var message));
        Assert.Contains("المنتجات", message);
        Assert.Contains("الحذف", message);
    }

    [Fact]
    public void Without_a_verified_licence_token_plan_and_trial_set_no_limit()
    {
        ServiceHost.RefreshFromLicense();

        Assert.True(ServiceHost.Employee.IsMaster);
        Assert.Equal((null, false, null, 0), (ServiceHost.Plan.Limit(PlanFeature.ImportProducts), ServiceHost.Plan.IsTrial,
            ServiceHost.Plan.EarliestReportDate(), ServiceHost.License.CurrentMaxProducts()));
        Assert.True(ServiceHost.Plan.Allows(PlanFeature.PosInvoices, 10_000, out _));
        ServiceHost.Trial.Bind("734211");
        ServiceHost.Trial.Add(PlanFeature.ProductEdits, 5);
        Assert.Equal((50, "", 0, (int?)null), (ServiceHost.Trial.Reserve(PlanFeature.ProductEdits, 50, out var msg), msg,
            ServiceHost.Trial.Used(PlanFeature.ProductEdits), ServiceHost.Trial.Remaining(PlanFeature.ProductEdits)));
    }

    [Fact]
    public async Task Staff_and_device_calls_come_back_refused_with_the_platforms_message()
    {
        var license = ServiceHost.License;
        var calls = new[]
        {
            await license.ListEmployeesAsync("734211"),
            await license.CreateEmployeeAsync("734211", new JsonObject { ["profile"] = new JsonObject { ["fullName"] = "سارة" } }),
            await license.SetEmployeeBlockedAsync("734211", "e1", true),
            await license.ListDevicesAsync("734211"),
            await license.ResetStoreKeyAsync("734211"),
        };

        Assert.All(calls, c =>
        {
            Assert.True(c.ok);
            Assert.Equal((false, "invalid_key", PlatformStub.RefusalMessage),
                (c.data!["ok"]!.GetValue<bool>(), c.data["code"]!.ToString(), c.data["message"]!.ToString()));
        });
    }
}
