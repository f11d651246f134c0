using MelveRo.Core.Models;

namespace MelveRo.Core.Services.Import;

/// <summary>Source-store adapter used to analyze a store and fetch its products for import.</summary>
public interface IStoreAdapter
{
    string Platform { get; }

    Task<AnalyzedStore> AnalyzeAsync(string baseUrl, CancellationToken ct);

    /// <summary>
    /// limit, progress and importedKeys are nullable, so every implementation has to accept null
    /// for each of them.
    /// </summary>
    Task<List<SourceProduct>> GetProductsAsync(long categoryId, int? limit, bool fetchTranslations,
        IProgress<FetchProgress>? progress, IReadOnlySet<string>? importedKeys, bool fetchVariants,
        CancellationToken ct);
}
