using System.Text.Json.Nodes;

namespace MelveRo.Core.Services.Auth;

/// <summary>An outlet (branch) a sub-employee was assigned to, with its walk-in customer.</summary>
public sealed record OutletAssignment(
    string BranchId,
    string BranchName,
    string WalkinCustomerId,
    string WalkinCustomerName);

/// <summary>
/// Who is currently logged in to the app, derived from the activated token.
/// The master/store owner is never restricted: IsMaster = true.
/// Sub-employees get per-module permission levels, assigned outlets,
/// a chat scope and the payment methods they may collect.
/// </summary>
public sealed class EmployeeIdentity
{
    /// <summary>Store owner: the whole app, no permission / assignment filtering.</summary>
    public bool IsMaster { get; init; }

    public string Role { get; init; } = "";          // "sub" role or "owner"
    public string Name { get; init; } = "";
    public string Email { get; init; } = "";
    public string Phone { get; init; } = "";

    /// <summary>Outlets (branches) the employee is assigned to.</summary>
    public IReadOnlyList<OutletAssignment> Outlets { get; init; } = Array.Empty<OutletAssignment>();

    /// <summary>"all" (default) or "assigned" (only conversations assigned to this employee).</summary>
    public string ChatScope { get; init; } = "all";

    /// <summary>Payment method IDs this employee may collect for orders.</summary>
    public IReadOnlyList<string> OrderPayments { get; init; } = Array.Empty<string>();

    private readonly Dictionary<string, PermLevel> _perms = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Permission level for a module. The master passes every check.</summary>
    public PermLevel Level(string module) =>
        IsMaster ? PermLevel.Full : (_perms.TryGetValue(module, out var l) ? l : PermLevel.None);

    /// <summary>Level ≥ view: the module's section is visible.</summary>
    public bool CanView(string module) => Level(module) >= PermLevel.View;

    /// <summary>Level ≥ edit: editing controls are enabled.</summary>
    public bool CanEdit(string module) => Level(module) >= PermLevel.Edit;

    /// <summary>Level = full: deletions are allowed.</summary>
    public bool CanDelete(string module) => Level(module) >= PermLevel.Full;

    /// <summary>True when a non-master employee only sees conversations assigned to them.</summary>
    public bool RestrictedToAssignedChats =>
        !IsMaster && ChatScope == "assigned";

    /// <summary>Filters conversations to those assigned to the agent when restricted;
    /// returns all unchanged otherwise.</summary>
    public IEnumerable<T> ScopeChats<T>(IEnumerable<T> all, string? agentId, Func<T, string?> assignedTo) =>
        !RestrictedToAssignedChats ? all
        : string.IsNullOrEmpty(agentId) ? Array.Empty<T>()
        : all.Where(c => assignedTo(c) == agentId);

    public static EmployeeIdentity Master(string name = "") =>
        new() { IsMaster = true, Role = "owner", Name = name };

    /// <summary>No session: a non-master with no permissions → everything
    /// hidden. Reason stored in Role for diagnostics.</summary>
    public static EmployeeIdentity NoAccess(string reason = "") =>
        new() { IsMaster = false, Role = reason };

    /// <summary>Builds the identity from a token payload:
    /// "kind" (master/owner/sub), "role", "emp", "outlets" and "perms"
    /// where perms are "none|view|edit|full".</summary>
    public static EmployeeIdentity FromToken(JsonObject payload)
    {
        var kind = (payload["kind"]?.ToString() ?? "").Trim().ToLowerInvariant();
        if (kind.Length == 0 || kind == "master" || kind == "owner")
            return Master();
        if (kind != "sub")
            return new EmployeeIdentity { IsMaster = false, Role = kind }; // unknown kind: no permissions

        var emp = payload["emp"] as JsonObject;
        var id = new EmployeeIdentity
        {
            IsMaster = false,
            Role = payload["role"]?.ToString() ?? "",
            Name = emp?["name"]?.ToString() ?? "",
            Email = emp?["email"]?.ToString() ?? "",
            Phone = emp?["phone"]?.ToString() ?? "",
            Outlets = ParseOutlets(payload["outlets"] as JsonArray),
            ChatScope = emp?["chatScope"]?.ToString() == "assigned" ? "assigned" : "all",
            OrderPayments = (emp?["orderPayments"] as JsonArray)?
                .Select(n => n?.ToString() ?? "").Where(x => x.Length > 0).ToArray()
                ?? Array.Empty<string>(),
        };
        if (payload["perms"] is JsonObject perms)
            foreach (var kv in perms)
                id._perms[kv.Key] = ParseLevel(kv.Value?.ToString());
        return id;
    }

    /// <summary>outlets[] → [{branchId,branchName,walkinCustomerId,
    /// walkinCustomerName}]; entries without a branch id are skipped.</summary>
    private static IReadOnlyList<OutletAssignment> ParseOutlets(JsonArray? arr)
    {
        if (arr is null) return Array.Empty<OutletAssignment>();
        var list = new List<OutletAssignment>();
        foreach (var node in arr)
        {
            if (node is not JsonObject o) continue;
            var id = o["branchId"]?.ToString();
            if (string.IsNullOrWhiteSpace(id)) continue;
            list.Add(new OutletAssignment(
                id,
                o["branchName"]?.ToString() ?? "",
                o["walkinCustomerId"]?.ToString() ?? "",
                o["walkinCustomerName"]?.ToString() ?? ""));
        }
        return list;
    }

    internal static PermLevel ParseLevel(string? s) => s?.Trim().ToLowerInvariant() switch
    {
        "view" => PermLevel.View,
        "edit" => PermLevel.Edit,
        "full" => PermLevel.Full,
        _ => PermLevel.None, // unknown or missing value = none
    };
}
