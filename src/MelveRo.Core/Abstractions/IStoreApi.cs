using System.Net.Http;
using MelveRo.Core.Models;
using MelveRo.Core.Models.Write;
using MelveRo.Core.Services.Import;

namespace MelveRo.Core.Abstractions;

public enum StoreAdminArea
{
    Branches,
    Order,
    Product,
    Dashboard,
}

/// <summary>Store admin API surface.</summary>
public interface IStoreApi
{
    // ---------- Products ----------
    Task<ProductsPage> ListProductsAsync(int page = 1, int perPage = 25, string? keyword = null,
        string? status = null, long? categoryId = null, CancellationToken ct = default);
    Task<ProductDetail> GetProductAsync(EntityId id, string language,
        CancellationToken ct = default);

    /// <summary>One product list item by id. Null = gone/bad id.</summary>
    Task<ProductListItem?> TryGetProductListItemAsync(EntityId id, CancellationToken ct = default);

    /// <summary>Best-effort full id set of the shop catalog (capped pages).</summary>
    Task<HashSet<EntityId>?> TryListAllProductIdsAsync(int maxProducts = 20000,
        CancellationToken ct = default);

    /// <summary>Best-effort: resolve an existing store product id by SKU via list search.</summary>
    Task<EntityId> TryFindProductIdBySkuAsync(string sku, CancellationToken ct = default);
    /// <summary>Create a product in the store.</summary>
    Task<EntityId> CreateProductAsync(ProductWrite product, CancellationToken ct = default);
    /// <summary>Update a product in the store.</summary>
    Task UpdateProductAsync(EntityId id, ProductWrite product, CancellationToken ct = default);
    Task DeleteProductAsync(EntityId productId, CancellationToken ct = default);
    Task UpdateProductSeoAsync(EntityId productId, string? title, string? description,
        CancellationToken ct = default);
    Task<EntityId> AttachImageAsync(EntityId productId, string filePath, bool main,
        CancellationToken ct = default);
    /// <summary>Same as AttachImageAsync but from raw bytes.</summary>
    Task<EntityId> AttachImageBytesAsync(EntityId productId, byte[] bytes, string fileName, bool main,
        CancellationToken ct = default);
    /// <summary>Attach an image to the store by URL (no upload).</summary>
    Task AttachImageByUrlAsync(EntityId productId, string url, bool main = false, CancellationToken ct = default);
    /// <summary>Update an existing image (cover / reorder).</summary>
    Task UpdateImageAsync(EntityId imageId, bool? main = null, int? sort = null, CancellationToken ct = default);
    Task DeleteImageAsync(EntityId imageId, CancellationToken ct = default);

    /// <summary>Live variants of a store product + the option-value ids each combination uses.</summary>
    Task<List<(EntityId VariantId, List<EntityId> OptionValueIds)>> GetProductVariantsAsync(
        EntityId productId, CancellationToken ct = default);

    /// <summary>Details of a product's variants.</summary>
    Task<List<VariantDetail>> GetProductVariantsFullAsync(EntityId productId, CancellationToken ct = default);

    /// <summary>Update a variant's price/SKU/stock.</summary>
    Task UpdateVariantAsync(EntityId variantId, double price, string? sku, double quantity,
        CancellationToken ct = default);

    /// <summary>Create a product option (e.g. "Color") with its values; returns valueName → valueId.</summary>
    Task<Dictionary<string, EntityId>> CreateProductOptionAsync(EntityId productId, string name,
        List<string> values, CancellationToken ct = default);

    IReadOnlyList<(string Type, string Label)> ExportTypes { get; }
    Task<string> RequestExportAsync(string type, string format = "xlsx", CancellationToken ct = default);

    // ---------- Categories ----------
    Task<List<CategoryItem>> ListCategoriesAsync(CancellationToken ct = default);
    Task<List<CategoryFull>> ListCategoriesDetailedAsync(CancellationToken ct = default);
    Task<CategoryDetail> GetCategoryDetailAsync(long id, CancellationToken ct = default);
    Task<long> CreateCategoryAsync(CategoryWrite category, CancellationToken ct = default);
    Task UpdateCategoryAsync(long id, CategoryWrite category, CancellationToken ct = default);
    Task DeleteCategoryAsync(long id, CancellationToken ct = default);

    // ---------- Orders ----------
    Task<OrdersPage> ListOrdersAsync(int page = 1, int perPage = 25, long? statusId = null,
        string? keyword = null, CancellationToken ct = default);
    Task<OrderDetail> GetOrderDetailAsync(long orderId, CancellationToken ct = default);

    /// <summary>One order by id as a list row. Null if gone.</summary>
    Task<OrderListItem?> TryGetOrderListItemAsync(long id, CancellationToken ct = default);

    /// <summary>Update an order's status.</summary>
    Task UpdateOrderStatusAsync(long orderId, long statusId, string? note = null,
        CancellationToken ct = default);
    Task<List<OrderStatus>> ListOrderStatusesAsync(CancellationToken ct = default);

    /// <summary>Page a broad slice of the store's orders for the sales report, starting from
    /// <paramref name="from"/> and limited to <paramref name="maxPages"/> pages.</summary>
    Task<OrdersReportFetch> FetchOrdersForReportAsync(DateTime from, int maxPages,
        IProgress<string>? progress, CancellationToken ct);

    /// <summary>Store details: id, name, domain, currency and tax number. Null when unavailable.</summary>
    Task<StoreInfo?> TryGetStoreInfoAsync(CancellationToken ct = default);

    /// <summary>The store's name alone, for the connection tile (lightweight; null when none).</summary>
    Task<string?> TryGetStoreNameAsync(CancellationToken ct = default);

    // ---------- Settings (SEO) ----------
    /// <summary>Store-wide SEO. Null = not available.</summary>
    Task<StoreSeo?> TryGetStoreSeoAsync(CancellationToken ct = default);

    /// <summary>Save store-wide SEO.</summary>
    Task<ReplyResult> UpdateStoreSeoAsync(StoreSeo seo, CancellationToken ct = default);

    // ---------- POS ----------
    Task<List<BranchInfo>> ListBranchesAsync(CancellationToken ct = default);
    Task<List<CustomerBrief>> ListCustomersAsync(string? keyword = null, int perPage = 25,
        CancellationToken ct = default);
    Task<CustomersPage> ListCustomersPageAsync(string? keyword = null, int page = 1, int perPage = 25,
        CancellationToken ct = default);
    Task<List<CouponInfo>> ListCouponsAsync(CancellationToken ct = default);
    /// <summary>Post a full POS order referencing an existing product id (per line).</summary>
    Task<PosOrderResult> CreatePosOrderAsync(long customerId, IReadOnlyList<PosOrderLine> lines,
        string currency, EntityId branchId, string? couponCode = null,
        long? completedStatusId = null,
        CancellationToken ct = default);

    // ---------- Feedbacks ----------
    Task<FeedbacksPage> ListFeedbacksAsync(int page = 1, string? type = null, IReadOnlyList<int>? stars = null,
        bool? hasReply = null, bool? published = null, string? keyword = null,
        CancellationToken ct = default);
    /// <summary>Reply to a feedback, or update the reply given by <paramref name="existingReplyId"/>.</summary>
    Task<ReplyResult> ReplyToFeedbackAsync(EntityId feedbackId, string content,
        EntityId existingReplyId = default, CancellationToken ct = default);

    /// <summary>Toggle visibility on the public site.</summary>
    Task<bool> SetFeedbackPublishedAsync(EntityId id, bool published, CancellationToken ct = default);

    // ---------- Abandoned carts ----------
    Task<AbandonedCartsPage> ListAbandonedCartsAsync(int page = 1, int perPage = 25,
        string? keyword = null, CancellationToken ct = default);

    // ---------- Transactions & shipments (bank/delivery operations) ----------
    Task<TransactionsPage> ListTransactionsAsync(int page = 1, int perPage = 50,
        string? status = null, string? fromDate = null, string? toDate = null, CancellationToken ct = default);
    Task<ShipmentsPage> ListShipmentsAsync(int page = 1, int perPage = 25,
        string? status = null, string? type = null, long? orderId = null, CancellationToken ct = default);

    // ---------- Brands & tags (lookup lists) ----------
    Task<List<NamedItem>> ListBrandsAsync(CancellationToken ct = default);
    Task<List<NamedItem>> ListTagsAsync(CancellationToken ct = default);
}
