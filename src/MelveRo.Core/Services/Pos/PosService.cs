using System.Net.Http;
using System.Text.Json.Nodes;
using MelveRo.Core.Abstractions;
using MelveRo.Core.Models;
using MelveRo.Core.Models.Write;
using MelveRo.Core.Services.Auth;

namespace MelveRo.Core.Services.Pos;

/// <summary>Result of attempting to take a paid order.</summary>
public sealed record CheckoutResult(CheckoutState State, long OrderId, long ReferenceId, string Message)
{
    /// <summary>The created order's totals, for the receipt.</summary>
    public OrderAmounts? Amounts { get; init; }
}

/// <summary>
/// منطق نقاط البيع:
///  • قائمة المنتجات: منتج بلا متغيّرات ⇒ صنف واحد (SKU/باركود المنتج نفسه، السعر، الكمية).
///    منتج بمتغيّرات ⇒ كل متغيّر يُعامَل كصنف مستقل (SKU/باركود المتغيّر، السعر، الكمية) بعنوان
///    «اسم المنتج (خيار · خيار)».
///  • الطلب لازم يحوي عميلًا: العميل المختار أو العميل الافتراضي من الإعدادات.
///  • فوترة: إنشاء الطلب على المنصّة (بحالة «مكتملة» لو مفعّلة في الإعدادات)، ولو انقطع الاتصال
///    تُحفَظ الفاتورة محليًا وتُرفَع لاحقًا.
/// </summary>
public sealed class PosService
{
    private readonly IStoreApi _api;
    private readonly PosStore _store;

    private Dictionary<string, CachedProduct> _byCode = new(StringComparer.OrdinalIgnoreCase);
    private List<CachedProduct> _catalog = new();
    private List<CouponInfo> _coupons = new();
    private List<(long Id, string Name)> _availableBranches = new();
    private List<CustomerBrief> _customers = new();
    private PosDayTally _today = new();
    public PosSettings Settings { get; private set; }

    public IReadOnlyList<CachedProduct> Catalog => _catalog;
    public DateTime? CatalogUpdatedUtc => _store.CatalogUpdatedUtc;

    /// <summary>هل الكاش لسّه ضمن عمره الأقصى؟</summary>
    public bool CatalogIsFresh(TimeSpan maxAge)
        => CatalogUpdatedUtc is { } t && DateTime.UtcNow - t < maxAge;
    public int PendingCount => _store.LoadPending().Count;
    public IReadOnlyList<CouponInfo> Coupons => _coupons;
    public IReadOnlyList<(long Id, string Name)> AvailableBranches => _availableBranches;

    public void SetActiveBranch(long id, string name)
    {
        Settings.BranchId = id;
        Settings.BranchName = name ?? "";
        _store.SaveSettings(Settings);
    }
    private static string TodayKey => DateTime.Now.ToString("yyyy-MM-dd");
    public int TodayCount => _today.Date == TodayKey ? _today.Count : 0;
    public double TodayTotal => _today.Date == TodayKey ? _today.Total : 0;

    public PosService(IStoreApi api, PosStore store)
    {
        _api = api; _store = store;
        Settings = _store.LoadSettings();
        _catalog = _store.LoadCatalog();
        _today = _store.LoadToday();
        RebuildIndex();
    }

    private void RecordDaySale(double total)
    {
        // حدّ التاريخ عند النداء مش عند الإنشاء: بيعة بعد منتصف الليل بتطلع على يوم جديد،
        // وده بيعزل تسوية كل يوم عن اللي قبله من نفسه.
        if (_today.Date != TodayKey) _today = new PosDayTally { Date = TodayKey };
        _today.Count++; _today.Total += total;
        _store.SaveToday(_today);
    }

    private void RebuildIndex()
    {
        var map = new Dictionary<string, CachedProduct>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in _catalog)
        {
            if (!string.IsNullOrWhiteSpace(c.Sku)) map[c.Sku.Trim()] = c;
            if (!string.IsNullOrWhiteSpace(c.Barcode)) map[c.Barcode.Trim()] = c;
        }
        _byCode = map;
    }

    /// <summary>توليد أصناف الكاشير من منتج (وربط أسماء خياراته بخياراته).</summary>
    internal static List<CachedProduct> BuildVariantEntries(ProductListItem p, List<VariantDetail> variants,
        string fallbackCurrency)
    {
        var result = new List<CachedProduct>();
        var byValue = new Dictionary<EntityId, ProductVariantValue>();
        foreach (var vv in p.VariantValues) byValue[vv.ValueId] = vv;

        foreach (var v in variants)
        {
            var selections = new List<VariantSelection>();
            var parts = new List<string>();
            foreach (var vid in v.ValueIds)
            {
                if (!byValue.TryGetValue(vid, out var vv)) continue;
                selections.Add(new VariantSelection { OptionId = vv.OptionId, ValueId = vid });
                parts.Add(vv.Name);
            }
            if (selections.Count == 0 && v.Selections is { Count: > 0 })
                selections.AddRange(v.Selections);
            if (parts.Count == 0 && v.Label.Length > 0) parts.Add(v.Label);
            if (selections.Count == 0)
                continue;
            var suffix = string.Join(" · ", parts);
            result.Add(new CachedProduct
            {
                Id = p.Id,
                Name = p.Name + " (" + suffix + ")",
                Sku = v.Sku,
                Barcode = v.Barcode,
                Price = v.Price > 0 ? v.Price : p.EffectivePrice,
                Currency = string.IsNullOrWhiteSpace(p.Currency) ? fallbackCurrency : p.Currency,
                Quantity = v.Stock,
                Unlimited = v.Unlimited,
                ImageUrl = p.ImageUrl,
                Options = selections,
                VariantId = v.Id,
                VariantLabel = suffix,
            });
        }
        if (result.Count == 0)
        {
            // منتج متغيّرات فشل تحميلها كلها ⇒ بنعرضه صنفًا واحدًا أساسيًا بدل ما يختفي من الكاشير.
            result.Add(new CachedProduct
            {
                Id = p.Id,
                Name = p.Name,
                Sku = p.Sku,
                Barcode = p.Barcode,
                Price = p.EffectivePrice,
                Currency = string.IsNullOrWhiteSpace(p.Currency) ? fallbackCurrency : p.Currency,
                Quantity = p.Quantity,
                Unlimited = p.UnlimitedQuantity,
                ImageUrl = p.ImageUrl,
            });
        }
        return result;
    }

    /// <summary>بحث بالسكانر/الكتابة باليد — يطابق SKU أو الباركود.</summary>
    public CachedProduct? Lookup(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        return _byCode.TryGetValue(code.Trim(), out var p) ? p : null;
    }

    /// <summary>
    /// تحمّل الإعدادات من المنصة قبل أول بيع (فرع العمل، اسم العملة الحقيقي، حالة «مكتملة»،
    /// وكود الهاتف من بيانات أول عميل). يرجع true لو العميل الافتراضي مضبوط، false لو لسه
    /// محتاج إعداد يدوي.
    /// </summary>
    public async Task<bool> EnsureSetupAsync(CancellationToken ct = default)
    {
        var s = Settings;
        var employee = ServiceHost.Employee.Current;
        // فرع العمل: فروع الموظف لو متعيّن فيها، وإلا الإعدادات المحفوظة:
        _availableBranches = new();
        if (!employee.IsMaster && employee.Outlets.Count > 0)
        {
            foreach (var o in employee.Outlets)
                if (long.TryParse(o.BranchId, out var bid) && bid > 0)
                    _availableBranches.Add((bid, string.IsNullOrWhiteSpace(o.BranchName) ? $"فرع #{bid}" : o.BranchName));
            if (_availableBranches.Count > 0 && !_availableBranches.Any(x => x.Id == s.BranchId))
            {
                s.BranchId = _availableBranches[0].Id;
                s.BranchName = _availableBranches[0].Name;
            }
        }
        var store = await _api.TryGetStoreInfoAsync(ct);
        if (store is not null && !string.IsNullOrWhiteSpace(store.Currency))
            s.Currency = store.Currency;
        if (s.BranchId == 0 || string.IsNullOrEmpty(s.BranchName))
        {
            var branches = await _api.ListBranchesAsync(ct);
            var b = s.BranchId != 0
                ? branches.FirstOrDefault(x => x.Id == s.BranchId)
                : branches.FirstOrDefault(x => x.IsDefault) ?? branches.FirstOrDefault();
            if (b is not null)
            {
                s.BranchId = b.Id;
                s.BranchName = string.IsNullOrWhiteSpace(b.Name)
                    ? (b.IsDefault ? "الفرع الافتراضي" : $"فرع #{b.Id}")
                    : b.Name;
            }
        }
        if (s.CompletedStatusId == 0)
        {
            var statuses = await _api.ListOrderStatusesAsync(ct);
            var completed = statuses.FirstOrDefault(x => x.Slug == "completed")
                            ?? statuses.FirstOrDefault(x => x.Slug == "in_progress");
            if (completed is not null) s.CompletedStatusId = completed.Id;
        }
        if (string.IsNullOrEmpty(s.DialCode))
        {
            var first = (await _api.ListCustomersAsync(null, 1, ct)).FirstOrDefault();
            if (first is not null) s.DialCode = ExtractDialCode(first.Mobile);
        }
        _store.SaveSettings(s);
        Settings = s;
        return s.WalkinCustomerId != 0;
    }

    /// <summary>
    /// صياغة سبب رفض الفاتورة مع تسمية الصنف/الأصناف المقصودة. لو الفاتورة فيها صنف كميته
    /// أكبر من المتاح ⇒ نسمّيه، وإلا بنعرض أصناف الفاتورة جنب الرسالة كمُفتاح تشخيص.
    /// </summary>
    public static string DescribeFailure(IReadOnlyList<CartItem> cart, string? platformError)
    {
        var reason = string.IsNullOrWhiteSpace(platformError) ? "فشل إنشاء الطلب." : platformError.Trim();
        if (cart.Count == 0) return reason;
        var overStock = cart.Where(c => c.IsOverStock).ToList();
        if (overStock.Count > 0)
        {
            var names = string.Join("، ", overStock.Select(c =>
                $"«{c.Name.Trim()}» (مطلوب {c.Quantity} · متوفر {c.Available:0.##})"));
            return reason + "\n\nالكمية المطلوبة أكبر من المتوفر في: " + names + ".";
        }
        var items = string.Join("، ", cart.Select(c => $"«{c.Name.Trim()}»"));
        return reason + "\n\nأصناف الفاتورة: " + items + ".\nلو الرفض بيتكرّر على نفس الصنف، افتحه في لوحة المنصّة وتأكد إنه قابل للشراء (خياراته ومخزونه مضبوطين).";
    }

    /// <summary>اسم الموظف اللي ولّد البيعة (للتقرير اليومي المُسنَد).</summary>
    private static string SellerName(EmployeeIdentity emp)
    {
        if (!string.IsNullOrWhiteSpace(emp.Name)) return emp.Name.Trim();
        return emp.IsMaster ? "المدير" : (string.IsNullOrWhiteSpace(emp.Role) ? "غير معروف" : emp.Role.Trim());
    }

    /// <summary>كود الدولة من الرقم إن كان بصيغة دولية (+966...) ⇒ «966».</summary>
    private static string ExtractDialCode(string? mobile)
    {
        var m = (mobile ?? "").Trim();
        if (!m.StartsWith('+')) return "";
        var digits = new string(m[1..].TakeWhile(char.IsDigit).ToArray());
        return digits;
    }

    /// <summary>
    /// تطبيع مدخل العميل قبل البحث/الحفظ: الأرقام وحدها في أي شكل (05… أو 9665… أو
    /// +9665…) تُطبَّع لرقم يبدأ بكود الدولة. أي نص فيه حروف يترك كما هو للبحث بالاسم.
    /// </summary>
    public string BuildCustomerKeyword(string input)
    {
        var raw = (input ?? "").Trim();
        if (raw.Length == 0) return raw;
        if (!raw.All(ch => char.IsDigit(ch) || ch is ' ' or '(' or ')' or '+' or '-')) return raw;
        var digits = new string(raw.Where(char.IsDigit).ToArray());
        var dial = Settings.DialCode;
        if (string.IsNullOrEmpty(dial)) return digits;
        var local = digits.TrimStart('0');
        return local.StartsWith(dial) ? local : dial + local;
    }

    /// <summary>تحميل كوبونات المتجر قبل الفوترة.</summary>
    public async Task<int> LoadCouponsAsync(CancellationToken ct = default)
    {
        _coupons = await _api.ListCouponsAsync(ct);
        return _coupons.Count;
    }

    /// <summary>
    /// قائمة عملاء المتجر للكاشير (مطلوبة لإنشاء الطلب — العميل شرط).
    /// </summary>
    public IReadOnlyList<CustomerBrief> Customers => _customers;
    public bool CustomersCapped { get; private set; }

    /// <summary>
    /// يتمشى على صفحات العملاء لحد آخر صفحة (بسقف 8 صفحات = حتى 400 عميل)؛ CustomersCapped
    /// معناها إن فيه صفحات أكتر من السقف.
    /// </summary>
    public async Task LoadCustomersAsync(CancellationToken ct = default)
    {
        var all = new List<CustomerBrief>();
        CustomersCapped = false;
        for (var page = 1; page <= 8; page++)
        {
            var p = await _api.ListCustomersPageAsync(null, page, perPage: 50, ct);
            all.AddRange(p.Items);
            if (page >= p.TotalPages) break;
            CustomersCapped = page == 8 && p.TotalPages > 8;
        }
        _customers = all;
    }

    private static string OnlyDigits(string? s) => new((s ?? "").Where(char.IsDigit).ToArray());

    public List<CustomerBrief> FilterCustomers(string? query, int max = 40)
    {
        var q = (query ?? "").Trim();
        if (q.Length == 0) return _customers.Take(max).ToList();
        var qDigits = OnlyDigits(q).TrimStart('0');
        return _customers
            .Where(c => c.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || (qDigits.Length > 0 && OnlyDigits(c.Mobile).Contains(qDigits)))
            .Take(max).ToList();
    }

    public void SetWalkinCustomer(long id, string name)
    {
        Settings.WalkinCustomerId = id;
        Settings.WalkinCustomerName = name;
        _store.SaveSettings(Settings);
    }

    public void SaveSettings() => _store.SaveSettings(Settings);

    /// <summary>يسحب كل المنتجات ويبني الكاش (SKU/باركود). يرجع عدد الأصناف.</summary>
    public async Task<int> RefreshCatalogAsync(IProgress<(int Loaded, int Total)>? progress = null, CancellationToken ct = default)
    {
        var list = new List<CachedProduct>();
        var variable = new List<ProductListItem>();
        var page = 1; int totalPages = 1, total = 0;
        do
        {
            var lp = await _api.ListProductsAsync(page, 65, ct: ct);
            totalPages = lp.TotalPages; total = lp.Total;
            foreach (var p in lp.Items)
            {
                if (p.HasVariants) variable.Add(p);              // نفصلها لصفوف متغيّرات لاحقًا
                else list.Add(new CachedProduct
                {
                    Id = p.Id,
                    Name = p.Name,
                    Sku = p.Sku,
                    Barcode = p.Barcode,
                    Price = p.EffectivePrice,
                    Currency = string.IsNullOrWhiteSpace(p.Currency) ? Settings.Currency : p.Currency,
                    Quantity = p.Quantity,
                    Unlimited = p.UnlimitedQuantity,
                    ImageUrl = p.ImageUrl,
                });
            }
            progress?.Report((list.Count, total > 0 ? total : list.Count));
            page++;
        } while (page <= totalPages && !ct.IsCancellationRequested);
        ct.ThrowIfCancellationRequested();   // صفحات ناقصة مش تحميل كامل

        // منتجات المتغيّرات: تفاصيل قسم المتغيّرات لكل منتج (بالتزامن المحدود) ثم صف لكل متغيّر
        if (variable.Count > 0)
        {
            using var sem = new SemaphoreSlim(4);
            async Task<List<CachedProduct>> ExpandAsync(ProductListItem p)
            {
                await sem.WaitAsync(ct);
                try
                {
                    return BuildVariantEntries(p, await _api.GetProductVariantsFullAsync(p.Id, ct),
                        Settings.Currency);
                }
                catch
                {
                    return BuildVariantEntries(p, new List<VariantDetail>(), Settings.Currency);
                }
                finally { sem.Release(); }
            }
            foreach (var batch in await Task.WhenAll(variable.Select(ExpandAsync)))
                list.AddRange(batch);
        }

        _catalog = list;
        RebuildIndex();
        _store.SaveCatalog(list, fullRefresh: true);
        return list.Count;
    }

    /// <summary>فاتورة: ينشئ الطلب (بحالة «مكتملة» لو مفعّلة وموجودة).</summary>
    public async Task<CheckoutResult> CheckoutAsync(IReadOnlyList<CartItem> cart,
        string? couponCode = null, long? customerId = null, CancellationToken ct = default)
    {
        if (cart.Count == 0)
            return new CheckoutResult(CheckoutState.Failed, 0, 0, "الفاتورة فارغة.");
        var useCustomer = customerId is > 0 ? customerId.Value : Settings.WalkinCustomerId;
        if (useCustomer == 0)
            return new CheckoutResult(CheckoutState.NeedsSetup, 0, 0,
                "لم يُضبَط «العميل الافتراضي». افتح إعدادات الكاشير واختره أولًا.");

        var lines = cart.Select(c => new PosOrderLine(c.ProductId, c.Quantity,
            c.Options.Count > 0 ? c.Options.Select(o => (o.OptionId, o.ValueId)).ToList() : null, c.Sku)).ToList();
        var total = cart.Sum(c => c.LineTotal);          // الإجمالي محليًا (عرض/فولباك)
        try
        {
            var r = await _api.CreatePosOrderAsync(useCustomer, lines, Settings.Currency,
                Settings.BranchId, couponCode,
                Settings.MarkCompleted ? Settings.CompletedStatusId : null, ct);
            if (r.Success)
            {
                // خصم المخزون محليًا فور نجاح الفاتورة (السيرفر خصم فعلًا) — وإلا الكاشير بيقدر
                // يبيع كمية أكبر من المتوفر لحد تحديث الكاش التالي.
                try
                {
                    ApplyLocalStockDecrement(cart);
                }
                catch (Exception ex)
                {
                    Logger.Log("كاشير: تعذّر خصم المخزون محليًا بعد بيعة ناجحة، " + ex.Message);
                }
                try { RecordDaySale(total); }
                catch (Exception ex) { Logger.Log("كاشير: تعذّر تسجيل حصيلة اليوم بعد بيعة ناجحة، " + ex.Message); }
                try
                {
                    var emp = ServiceHost.Employee.Current;
                    var custName = useCustomer == Settings.WalkinCustomerId ? Settings.WalkinCustomerName : "";
                    _ = LogSaleAsync(r.OrderId, r.ReferenceId, useCustomer,
                        custName,
                        total, Settings.Currency, Settings.BranchId.ToString(), Settings.BranchName,
                        cart.Count, ServiceHost.License.CachedKey ?? "",
                        SellerName(emp), emp.IsMaster ? "المدير" : emp.Role);
                }
                catch (Exception ex)
                {
                    Logger.Log("كاشير: تعذّر إسناد البيعة على السيرفر، " + ex.Message);
                }
                return new CheckoutResult(CheckoutState.Success, r.OrderId, r.ReferenceId,
                    $"تم إنشاء الطلب #{r.ReferenceId}")
                { Amounts = r.Amounts };
            }
            return new CheckoutResult(CheckoutState.Failed, 0, 0, DescribeFailure(cart, r.Error));
        }
        catch (HttpRequestException)
        {
            // انقطاع أثناء الإرسال ⇒ الفاتورة تتحفظ في قائمة الانتظار وتترفع لاحقًا، والمخزون
            // وحصيلة اليوم يتحدّثوا محليًا من دلوقتي. (انتهاء المهلة أو الإلغاء مش هنا: الطلب يمكن
            // يكون اتسجّل، فحالته غير مؤكّدة.)
            var emp = ServiceHost.Employee.Current;
            var pending = new PendingSale
            {
                LocalId = Guid.NewGuid().ToString("N"),
                CustomerId = useCustomer,
                Currency = Settings.Currency,
                CreatedAtText = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                Total = total,
                CouponCode = couponCode ?? "",
                Lines = cart.Select(c => new PendingLine
                {
                    ProductId = c.ProductId,
                    Sku = c.Sku,
                    Name = c.Name,
                    Quantity = c.Quantity,
                    Options = c.Options.ToList(),
                }).ToList(),
                BranchId = Settings.BranchId.ToString(),
                BranchName = Settings.BranchName,
                CustomerName = useCustomer == Settings.WalkinCustomerId ? Settings.WalkinCustomerName : "",
                EmployeeKey = ServiceHost.License.CachedKey ?? "",
                EmployeeName = SellerName(emp),
                EmployeeRole = emp.IsMaster ? "المدير" : emp.Role,
                ItemsCount = cart.Count,
            };
            _store.Enqueue(pending);
            ApplyLocalStockDecrement(cart);
            RecordDaySale(total);
            return new CheckoutResult(CheckoutState.Queued, 0, 0,
                "لا يوجد اتصال، تم حفظ الطلب محليًا وسيُرفَع تلقائيًا.");
        }
        catch (Exception ex)
        {
            // حالة الطلب مش معروفة — نقول ده صراحة بدل «فشل الفاتورة» اللي بتبقى
            // كذبة لو الطلب اتسجّل فعلًا.
            Logger.LogException("PosCheckout", ex);
            return new CheckoutResult(CheckoutState.Failed, 0, 0,
                $"حالة الطلب غير مؤكّدة ({ex.Message}). راجع «الطلبات» في {AppText.Platform} قبل إعادة البيع " +
                $"— الطلب يمكن يكون اتسجّل فعلًا.");
        }
    }

    /// <summary>إسناد البيعة على سيرفر الكاشير (تقرير «بيعات الكاشير» في لوحة التحكم).</summary>
    private async Task LogSaleAsync(long orderId, long refId, long customerId, string customerName,
        double total, string currency, string branchId, string branchName, int itemsCount,
        string employeeKey, string employeeName, string employeeRole)
    {
        try
        {
            var hwid = ServiceHost.License.GetLocalInfo()?.StoreId ?? "";
            if (string.IsNullOrEmpty(hwid)) return;               // جهاز لسّه مش مفعّل
            var payload = new JsonObject
            {
                ["employeeKey"] = employeeKey,
                ["employeeName"] = employeeName,
                ["employeeRole"] = employeeRole,
                ["branchId"] = branchId,
                ["branchName"] = branchName,
                ["orderId"] = orderId.ToString(),   // أرقام 64 بت تترسل كنص
                ["refId"] = refId.ToString(),
                ["customerId"] = customerId.ToString(),
                ["customerName"] = customerName,
                ["total"] = total,
                ["currency"] = currency,
                ["itemsCount"] = itemsCount,
                ["soldAt"] = DateTime.UtcNow.ToString("o"),
            };
            await ServiceHost.License.LogPosSaleAsync(hwid, payload);
        }
        catch (Exception ex) { Logger.Log("POS sale log failed: " + ex.Message); }
    }

    /// <summary>
    /// نتيجة رفع الفواتير المعلّقة: {أُرسِل, متبقي, مُتعثّر} — المتعثّر = محاولات وصلت الحد
    /// ومحتاج تدخّل.
    /// </summary>
    public sealed record FlushResult(int Sent, int Remaining, int Stuck);

    /// <summary>الفواتير المتعثّرة (محاولات وصلت الحد) — للكاشير يمسك كل فاتورة من غير ما توقف الباقي.</summary>
    public List<PendingSale> StuckSales()
        => _store.LoadPending().Where(x => x.Attempts >= MaxFlushAttempts).ToList();

    /// <summary>نتيجة استرجاع الأصناف: نجح/فشل.</summary>
    public sealed record RestockResult(int Ok, int Failed);

    /// <summary>
    /// استرجاع: يزود المخزون لأصناف فاتورة مرجوعة. لكل صنف: متغيّر ⇒ تحديث المتغيّر بكمية =
    /// مخزونه الحالي + الكمية المسترجعة، ومنتج ⇒ تحديث المنتج بكمية = مخزونه الحالي + الكمية
    /// المسترجعة. الأصناف غير المحدودة مابتتعدّلش. الكاش المحلي بيتحدّث بنفس الزيادة.
    /// </summary>
    public async Task<RestockResult> RestockAsync(IReadOnlyList<CartItem> items, CancellationToken ct = default)
    {
        int ok = 0, fail = 0;
        foreach (var it in items)
        {
            try
            {
                if (it.VariantId != 0)
                {
                    var variants = await _api.GetProductVariantsFullAsync(it.ProductId, ct);
                    var v = variants.FirstOrDefault(x => x.Id == it.VariantId);
                    if (v is null) { fail++; continue; }
                    if (!v.Unlimited)
                        await _api.UpdateVariantAsync(it.VariantId, v.Price, "", v.Stock + it.Quantity, ct);
                }
                else
                {
                    var detail = await _api.GetProductAsync(it.ProductId, "ar", ct);
                    if (!detail.UnlimitedQuantity)
                        await _api.UpdateProductAsync(it.ProductId, new ProductWrite
                        {
                            Quantity = detail.Quantity + it.Quantity,
                        }, ct);
                }
                var cached = _catalog.FirstOrDefault(x => x.Id == it.ProductId
                                                          && (it.VariantId == 0 ? x.VariantId == 0 : x.VariantId == it.VariantId));
                if (cached is not null && !cached.Unlimited) cached.Quantity += it.Quantity;
                ok++;
            }
            catch (Exception ex)
            {
                Logger.Log($"استرجاع: فشل الصنف {it.ProductId} (متغيّر {it.VariantId})، {ex.Message}");
                fail++;
            }
        }
        try { _store.SaveCatalog(_catalog); }
        catch (Exception ex) { Logger.Log("استرجاع: تعذّر تحديث الكاش المحلي بعد نجاح الاسترجاع، " + ex.Message); }
        return new RestockResult(ok, fail);
    }

    /// <summary>
    /// البحث عن فاتورة بالرقم الظاهر للعميل (`reference_id`) أو id السجل ضمن أول 10 نتائج بحث،
    /// وإلا بالمعرّف الداخلي مباشرة. يرجع رقم السجل الداخلي + تفاصيله، أو null لو مش متعرّف.
    /// </summary>
    public async Task<FoundOrder?> FindOrderAsync(string number, CancellationToken ct = default)
    {
        var n = (number ?? "").Trim();
        if (n.Length == 0) return null;
        try
        {
            var page = await _api.ListOrdersAsync(1, 10, null, keyword: n, ct);
            var row = page.Items.FirstOrDefault(o => o.ReferenceId.ToString() == n || o.Id.ToString() == n);
            if (row is not null)
            {
                var id = row.Id;
                var detail = await _api.GetOrderDetailAsync(row.Id, ct);
                return new FoundOrder(id, detail);
            }
            // مفيش نتيجة مطابقة بالبحث ⇒ نجرّب الرقم كمعرّف داخلي للسجل.
            if (long.TryParse(n, out var localId))
            {
                var detail = await _api.GetOrderDetailAsync(localId, ct);
                if (detail.ReferenceId != 0 || detail.Items.Count > 0)
                    return new FoundOrder(localId, detail);
            }
        }
        catch { /* فشل الاستعلام ⇒ يظهر على أنه مش متعرّف */ }
        return null;
    }

    public sealed record FoundOrder(long Id, OrderDetail Detail);

    /// <summary>علامة الحالة «مسترجع» على طلب بعينه (يدوي من نافذة الكاشير بعد الاسترجاع).</summary>
    public async Task<bool> MarkOrderRestoredAsync(long orderId, CancellationToken ct = default)
    {
        try
        {
            var statuses = await _api.ListOrderStatusesAsync(ct);
            var st = statuses.FirstOrDefault(s => s.Slug is "restored" or "reversed");
            if (st is null) return false;
            await _api.UpdateOrderStatusAsync(orderId, st.Id, "استرجاع من الكاشير", ct);
            return true;
        }
        catch { return false; }
    }

    /// <summary>خصم كميات الفاتورة من سجل الكاش (بحد أدنى صفر) بحيث البحث والعرض يعكسوا
    /// المخزون الجديد من غير انتظار تحديث الكاش.</summary>
    private void ApplyLocalStockDecrement(IReadOnlyList<CartItem> cart)
    {
        foreach (var c in cart)
        {
            var p = _catalog.FirstOrDefault(x => x.Id == c.ProductId && SameOptions(x.Options, c.Options));
            if (p is not null && !p.Unlimited) p.Quantity = Math.Max(0, p.Quantity - c.Quantity);
        }
        _store.SaveCatalog(_catalog);
    }

    private static bool SameOptions(List<VariantSelection> a, List<VariantSelection> b)
    {
        if (a.Count != b.Count) return false;
        var setA = a.Select(o => o.ValueId).ToHashSet();
        return b.All(o => setA.Contains(o.ValueId));
    }

    /// <summary>عدد محاولات الرفع قبل اعتبار الفاتورة المعلّقة متعثّرة.</summary>
    internal const int MaxFlushAttempts = 5;

    public async Task<FlushResult> FlushPendingAsync(CancellationToken ct = default)
    {
        var pending = _store.LoadPending();
        int sent = 0;
        foreach (var sale in pending.ToList())          // نظرة ثابتة: إزالة أثناء الحلقة مش بتعطل الفهارس
        {
            if (ct.IsCancellationRequested) break;
            if (sale.Attempts >= MaxFlushAttempts) continue;   // متعثّرة: في قسمها بواجهة الكاشير
            var lines = sale.Lines.Select(l => new PosOrderLine(
                l.ProductId, l.Quantity,
                l.Options.Count > 0 ? l.Options.Select(o => (o.OptionId, o.ValueId)).ToList() : null,
                l.Sku)).ToList();
            try
            {
                var r = await _api.CreatePosOrderAsync(sale.CustomerId, lines, sale.Currency,
                    string.IsNullOrWhiteSpace(sale.BranchId) ? Settings.BranchId : new EntityId(sale.BranchId),
                    sale.CouponCode,
                    Settings.MarkCompleted ? Settings.CompletedStatusId : null, ct);
                if (r.Success)
                {
                    // السيرفر سجّل الطلب فعلًا: الإسناد بيتبعت قبل إزالة الفاتورة من قائمة الانتظار.
                    _ = LogSaleAsync(r.OrderId, r.ReferenceId, sale.CustomerId, sale.CustomerName,
                        sale.Total, sale.Currency, sale.BranchId, sale.BranchName, sale.ItemsCount,
                        sale.EmployeeKey, sale.EmployeeName, sale.EmployeeRole);
                    _store.RemovePending(sale.LocalId);
                    sent++;
                    continue;
                }
                // المنصة رفضت الفاتورة دي
                _store.MarkPendingFailed(sale.LocalId, r.Error ?? AppText.Platform + " رفضت الطلب.");
                Logger.Log($"فشل رفع بيعة معلّقة {sale.LocalId}: {r.Error}");
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or TimeoutException)
            {
                // ما زال فيه مشكلة الشبكة ⇒ نوقف ونُبقي الباقي معلّقًا للمحاولة التالية
                break;
            }
            catch (Exception ex)
            {
                _store.MarkPendingFailed(sale.LocalId, ex.Message);
                Logger.Log($"خطأ غير متوقّع في رفع بيعة {sale.LocalId}: {ex.Message}");
            }
        }
        var remaining = _store.LoadPending();
        return new FlushResult(sent, remaining.Count, remaining.Count(x => x.Attempts >= MaxFlushAttempts));
    }
}
