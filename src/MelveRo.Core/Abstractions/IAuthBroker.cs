namespace MelveRo.Core.Abstractions;

/// <summary>ربط المتجر: التوكنات وحالتها، كما يستعملها البرنامج أيًا كانت المنصّة.</summary>
public interface IAuthBroker
{
    bool IsConnected { get; }
    string? StoreName { get; }
    DateTime? ExpiresAtUtc { get; }
    bool TokenFromServer { get; }

    event Action? Connected;
    /// <summary>"العنوان|النص".</summary>
    event Action<string>? ConnectFailed;

    void BeginConnect();
    void Disconnect();
    void SetStoreName(string name);
    Task<string> GetValidAccessTokenAsync(CancellationToken ct = default);
    Task<bool> ForceRefreshAccessTokenAsync(CancellationToken ct = default);
    void AdoptServerToken(string accessToken, DateTime expiresAtUtc, string? storeName);
    (string Access, string Refresh, DateTime ExpiresUtc)? TokensForPublish();
}

/// <summary>وسيط يقدر يسأل المنصّة عن مفتاح ترخيص ممنوح مسبقًا للتاجر.</summary>
public interface IKeyClaimingBroker
{
    string? SuggestedLicenseKey { get; }
    Task RefreshSuggestedKeyAsync(CancellationToken ct = default);
}
