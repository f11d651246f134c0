/*
 * Builds fixed, in-memory sample pages for the store screens (abandoned carts, reviews, shipments,
 * payment transactions, store and product SEO, and an operations log) without any network access.
 * Each public method builds a new object on every call from two shared name tables, one of
 * customers and one of products, through small private factories that fill derived fields such as
 * ids, e-mails and URLs. Product ids match across reviews and SEO rows (500 plus the product
 * index), so the same catalogue appears on every page. Paging totals are fixed literals, separate
 * from the number of rows returned, except for transactions.
 */
using MelveRo.Core.Models;
using MelveRo.Core.Services.Seo;

namespace MelveRo.Core.Services.Demo;

/// <summary>
/// Built-in demo data. <see cref="Enabled"/> is always false.
///
/// All data is synthetic and Arabic; SAR pricing. The intent is to exercise
/// every page's UI/UX with realistic shapes, times, and edge cases (long text,
/// empty states, statuses, channels) without an account or a token.
/// </summary>
public static class DemoData
{
    /// <summary>
    /// Exposed as a constant for callers; nothing in this class reads it.
    /// </summary>
    public const string SampleEmployeeKey = "MTSM-DEMO-3F7K-QX92-8LMR"; // master-format key
    /// <summary>
    /// Currency code stamped on every cart, shipment and transaction built below.
    /// </summary>
    private const string SAR = "SAR";

    public static bool Enabled => false;

    // ---------- Abandoned carts ----------
    private static readonly string[] Customers =
    {
        "نورة العتيبي", "عبدالله الشمري", "ريم الدوسري", "فهد القحطاني", "سارة الحربي",
        "ماجد الغامدي", "لمى السبيعي", "تركي المطيري", "هند الزهراني", "بندر العنزي",
    };

    /// <summary>
    /// The paging figures (page 1 of 3, 61 in total) are literals that do not depend on the eight
    /// rows, so a pager bound to this page offers pages the demo never supplies. Ages run from 12
    /// to 4320 minutes, so both short and multi-day ages appear, and the rows with an empty mobile
    /// exercise the no-contact case.
    /// </summary>
    public static AbandonedCartsPage Carts() => new(
        Items: new List<AbandonedCart>
        {
            Cart(1, who: 0, total: 487.50, items: 3,  ageMin: 12,  mobile: "0551234567", city: "الرياض",  coupon: "SAVE10"),
            Cart(2, who: 1, total: 1240.00, items: 2, ageMin: 47,  mobile: "0509876543", city: "جدة",      coupon: ""),
            Cart(3, who: 2, total: 189.00,  items: 1, ageMin: 96,  mobile: "",            city: "الدمام",   coupon: ""),
            Cart(4, who: 3, total: 2675.25, items: 5, ageMin: 320, mobile: "0533221100", city: "الرياض",   coupon: "WELCOME"),
            Cart(5, who: 4, total: 340.00,  items: 2, ageMin: 690, mobile: "0567788990", city: "مكة",      coupon: ""),
            Cart(6, who: 5, total: 95.00,   items: 1, ageMin: 1450,mobile: "",            city: "",          coupon: ""),
            Cart(7, who: 6, total: 1580.00, items: 4, ageMin: 2880,mobile: "0544556677", city: "المدينة",  coupon: ""),
            Cart(8, who: 7, total: 728.75,  items: 3, ageMin: 4320,mobile: "0522334455", city: "الخبر",    coupon: "EID20"),
        },
        CurrentPage: 1, TotalPages: 3, Total: 61);

    private static AbandonedCart Cart(long id, int who, double total, int items, int ageMin, string mobile, string city, string coupon) => new()
    {
        Id = id,
        CustomerId = 1000 + id,
        CustomerName = mobile.Length == 0 && who % 3 == 2 ? "زائر" : Customers[who],
        Mobile = mobile,
        Email = mobile.Length == 0 ? "" : $"customer{id}@example.com",
        City = city,
        Total = total,
        Currency = SAR,
        ItemsCount = items,
        AgeMinutes = ageMin,
        CheckoutUrl = mobile.Length == 0 && who % 3 == 2 ? "" : $"https://demo-store.salla.sa/checkout/{id}abc",
        CouponCode = coupon,
    };

    // ---------- Product reviews ----------
    private static readonly string[] Products =
    {
        "عباية كريب سادة – أسود", "طقم عود ومسك – ٦ قطع", "ساعة رجالية جلد بني",
        "كريم مرطّب بالنياسينامايد ٥٠مل", "شنطة ظهر لابتوب ١٥.٦ بوصة", "سماعة بلوتوث لاسلكية ANC",
        "شماغ صيفي قطن – أبيض", "زيت أرجان مغربي أصلي ١٠٠مل", "مبخرة كهربائية خشب",
        "طقم فناجين قهوة عربية ١٢ قطعة",
    };

    /// <summary>
    /// Mixes question rows (type ask, rating 0) with star ratings from 1 to 5 and both published
    /// states; as with carts, the paging totals are fixed and do not follow from the eight rows.
    /// </summary>
    public static FeedbacksPage Feedbacks() => new(
        Items: new List<Models.Feedback>
        {
            Fb(1, "ask",    0, "هل المقاس M يجي على ١٦٥ سم؟ ومتوفر بلون كحلي؟", false, 0, 0, "منذ ساعتين"),
            Fb(2, "rating", 2, "الطلب وصل متأخر ٤ أيام والتغليف كان مفتوح.", false, 1, 3, "أمس"),
            Fb(3, "rating", 5, "العود أصلي وريحته ثابتة، والتوصيل كان أسرع من المتوقع. أنصح فيه.", true, 2, 1, "أمس"),
            Fb(4, "ask",    0, "الساعة ضد الماء؟ وفيها ضمان كم سنة؟", false, 3, 2, "منذ ٣ أيام"),
            Fb(5, "rating", 4, "الجودة ممتازة بس اللون أغمق شوي من الصورة.", true, 4, 0, "منذ ٤ أيام"),
            Fb(6, "rating", 1, "وصلني مقاس غلط ومحد رد عليّ في خدمة العملاء.", false, 5, 6, "منذ ٥ أيام"),
            Fb(7, "rating", 5, "ثاني مرة أشتري منهم، ما قصّروا أبد.", true, 6, 4, "منذ أسبوع"),
            Fb(8, "ask",    0, "متى يرجع متوفر؟ أبغى ٣ حبات.", false, 7, 8, "منذ أسبوع"),
        },
        CurrentPage: 1, TotalPages: 2, Total: 34);

    /// <summary>
    /// who indexes Customers and prod indexes Products, so both must stay within 0–9. ProductId is
    /// 500 + prod, the same numbering SeoRows uses, so review 3 (prod 1) points at product 501.
    /// </summary>
    private static Models.Feedback Fb(long id, string type, int rating, string content, bool published,
        int who, int prod, string when) => new()
    {
        Id = id,
        Type = type,
        Rating = rating,
        Content = content,
        IsPublished = published,
        CustomerName = Customers[who],
        ProductId = 500 + prod,
        ProductName = Products[prod],
        CreatedAtText = when,
    };

    // ---------- Shipments ----------
    public static ShipmentsPage Shipments() => new(
        Items: new List<Shipment>
        {
            Sh("1", "SHP-10241", "SMSA7719840321", "delivered",  "تم التسليم",        "سمسا",   23.0, "الرياض", "جدة",   1),
            Sh("2", "SHP-10240", "ARX9930127745", "in_transit",  "في الطريق",          "أرامكس", 27.5, "الرياض", "الدمام", 2),
            Sh("3", "SHP-10239", "SPL4471209983", "creating",    "جاري الإنشاء",       "سبل",    21.0, "الرياض", "مكة",    1),
            Sh("4", "SHP-10238", "SMSA7719840298", "delivered",  "تم التسليم",        "سمسا",   23.0, "الرياض", "المدينة", 3),
            Sh("5", "SHP-10237", "DHL8842019773", "in_transit",  "في الطريق",          "DHL",    96.0, "الرياض", "دبي",    1, intl: true),
            Sh("6", "SHP-10236", "ARX9930127690", "returned",    "مرتجع",              "أرامكس", 27.5, "الرياض", "أبها",    1),
            Sh("7", "SHP-10235", "SMSA7719840233", "delivered",  "تم التسليم",        "سمسا",   23.0, "الرياض", "الخبر",   2),
        },
        CurrentPage: 1, TotalPages: 4, Total: 88);

    /// <summary>
    /// Every row is built as a prepaid shipment, and its tracking URL is the example tracking host
    /// followed by the tracking number. International is opt-in and is set only for the fifth row
    /// of Shipments, which also declares fixed paging (page 1 of 4, 88 total).
    /// </summary>
    private static Shipment Sh(string id, string num, string track, string status, string statusText,
        string courier, double cost, string from, string to, int pkgs, bool intl = false) => new()
    {
        Id = id,
        ShippingNumber = num,
        TrackingNumber = track,
        TrackingUrl = "https://track.example.com/" + track,
        Status = status,
        StatusText = statusText,
        CourierName = courier,
        Type = "shipment",
        PaymentMethod = "prepaid",
        IsInternational = intl,
        Cost = cost,
        Currency = SAR,
        ShipFrom = from,
        ShipTo = to,
        PackagesCount = pkgs,
    };

    // ---------- Payment transactions ----------
    public static TransactionsPage Transactions()
    {
        var list = new List<PaymentTransaction>();
        // (slug, Arabic method, amount, status) - Saudi-first mix
        (string slug, string method, double amt, string status)[] plan =
        {
            ("mada","مدى", 487.50, "paid"),("mada","مدى", 1240.00, "paid"),("credit_card","بطاقة ائتمانية", 2675.25, "paid"),
            ("apple_pay","Apple Pay", 340.00, "paid"),("mada","مدى", 189.00, "paid"),("tabby","تابي", 1580.00, "paid"),
            ("mada","مدى", 728.75, "paid"),("stc_pay","STC Pay", 95.00, "paid"),("credit_card","بطاقة ائتمانية", 913.00, "paid"),
            ("mada","مدى", 604.00, "paid"),("mada","مدى", 275.00, "refunded"),("credit_card","بطاقة ائتمانية", 430.50, "refunded"),
            ("bank","تحويل بنكي", 1150.00, "pending"),("cod","الدفع عند الاستلام", 320.00, "pending"),("mada","مدى", 862.25, "paid"),
            ("apple_pay","Apple Pay", 1425.00, "paid"),("mada","مدى", 356.00, "paid"),("tamara","تمارا", 2100.00, "paid"),
            ("mada","مدى", 148.50, "paid"),("credit_card","بطاقة ائتمانية", 780.00, "paid"),
        };
        // Each plan row becomes one transaction, and the index i drives every synthetic id and the
        // customer name, so reordering the plan changes which ids and customer a row receives.
        for (var i = 0; i < plan.Length; i++)
        {
            var (slug, method, amt, status) = plan[i];
            // Any status other than paid or refunded, here the bank and cash-on-delivery rows,
            // gets the pending label.
            var statusName = status switch { "paid" => "مدفوع", "refunded" => "مرتجع", _ => "معلّق" };
            // Ids are offsets from fixed bases (row 0 gives transaction 9000, order 4400,
            // reference 771200). Only credit_card rows get a card brand. Names cycle through the
            // ten customers by i % 10, so row 12 reuses customer 2. The day in CreatedAtText drops
            // by one every three rows through integer division: rows 0–2 show 30, rows 3–5 show
            // 29, row 19 shows 24, always padded to two digits.
            list.Add(new PaymentTransaction
            {
                Id = 9000 + i,
                OrderId = 4400 + i,
                ReferenceId = 771200 + i,
                Amount = amt,
                Currency = SAR,
                StatusSlug = status,
                StatusName = statusName,
                PaymentMethod = method,
                PaymentSlug = slug,
                CardBrand = slug == "credit_card" ? "visa" : "",
                CustomerName = Customers[i % Customers.Length],
                CreatedAtText = $"٢٠٢٦-٠٧-{30 - (i / 3):00}",
            });
        }
        // Unlike the other pages, the total here comes from the list itself: 20 rows on one page.
        return new TransactionsPage(list, CurrentPage: 1, TotalPages: 1, Total: list.Count);
    }

    // ---------- SEO ----------
    public static StoreSeo StoreSeo() => new(
        Title: "متجر رَونق، عبايات وعطور ومستحضرات عناية",
        Description: "عبايات كريب وشمّاغ صيفي، عود ومسك وعطور شرقية، ومستحضرات عناية أصلية، توصيل لكل مدن المملكة.",
        Keywords: "عبايات, عبايات كريب, عود ومسك, عطور شرقية, شماغ صيفي, زيت أرجان, مبخرة كهربائية, مستحضرات عناية");

    /// <summary>Per-product SEO rows for the Bulk SEO Optimizer — a spread of complete and
    /// incomplete SEO data so every diagnostic tag and the suggestion panel get exercised.</summary>
    public static List<SeoBulk.SeoRow> SeoRows() => new()
    {
        // 0: نقص تام (nothing set)
        new() { ProductId = 500, ProductName = Products[0], CurrentTitle = "",                                                    CurrentDescription = "" },
        // 1: عنوان قصير + بلا وصف
        new() { ProductId = 501, ProductName = Products[1], CurrentTitle = "طقم عود ومسك ٦ قطع | متجر رَونق",                    CurrentDescription = "" },
        new() { ProductId = 502, ProductName = Products[2], CurrentTitle = "",                                                    CurrentDescription = "ساعة رجالية بسوار جلد طبيعي بني ومقاومة للماء، بضمان سنتين." },
        new() { ProductId = 503, ProductName = Products[3], CurrentTitle = "كريم مرطّب بالنياسينامايد ٥٠مل | متجر رَونق",         CurrentDescription = "كريم مرطّب يوحّد لون البشرة ويقلّل المسام، مناسب للبشرة الدهنية والمختلطة." },
        new() { ProductId = 504, ProductName = Products[4], CurrentTitle = "",                                                    CurrentDescription = "" },
        // 5: غير جذاب - عنوان طويل جدا تجاوز الحد
        new() { ProductId = 505, ProductName = Products[5], CurrentTitle = "سماعة بلوتوث لاسلكية بخاصية إلغاء الضوضاء النشط وبطارية تدوم ٣٦ ساعة مع علبة الشحن السريع", CurrentDescription = "" },
        // 6: عنوان جيد + وصف لغوي عام
        new() { ProductId = 506, ProductName = Products[6], CurrentTitle = "شماغ صيفي قطن أبيض | متجر رَونق",                      CurrentDescription = "شماغ قطن صيفي خفيف بنسجة ناعمة ولون أبيض ثابت بعد الغسل." },
        new() { ProductId = 507, ProductName = Products[7], CurrentTitle = "",                                                    CurrentDescription = "" },
        new() { ProductId = 508, ProductName = Products[8], CurrentTitle = "مبخرة كهربائية خشب | متجر رَونق",                    CurrentDescription = "" },
        new() { ProductId = 509, ProductName = Products[9], CurrentTitle = "",                                                    CurrentDescription = "طقم فناجين قهوة عربية ١٢ قطعة بتصميم سعودي وحافة مذهّبة." },
    };

    // ---------- Operations log ----------
    /// <summary>Demo operations log, newest first.</summary>
    public static List<StoreEventDto> Events()
    {
        // Captured once, so every event time is offset from the same instant and the relative
        // order stays exact.
        var now = DateTime.Now;
        var e = new List<StoreEventDto>();
        // Reads e.Count before the Add, so the id and the numeric field follow the row's position.
        // The first call gives demo-1 and 4400, the second gives demo-2 and 4401. minsAgo is
        // subtracted from now to give the event time.
        void add(string ev, string kind, string sev, string title, string body, int minsAgo)
            => e.Add(new StoreEventDto($"demo-{e.Count + 1}", ev, kind, sev, $"{4400 + e.Count}", title, body,
                false, now.AddMinutes(-minsAgo)));
        // Calls are made in increasing minsAgo order (4 up to 700), and that order is what makes
        // the returned list newest first. A row inserted out of that order breaks the documented
        // ordering.
        add("order.created",          "order",    "info",     "طلب جديد #4471",                     "نورة العتيبي · 487.50 SAR · مدى", 4);
        add("product.quantity.low",   "product",  "critical", "المخزون قرب ينفد",                    "عباية كريب سادة – أسود · باقي ٢ قطع", 18);
        add("abandoned.cart",         "cart",     "warning",  "سلة متروكة بقيمة 1240.00 SAR",       "عبدالله الشمري · صنفين · رابط السلة جاهز", 47);
        add("order.payment.updated",  "order",    "info",     "تم استلام دفعة",                    "طلب #4468 · 2675.25 SAR · بطاقة ائتمانية", 96);
        add("review.added",           "review",   "warning",  "تقييم ٢ نجوم",                        "ريم الدوسري على «ساعة رجالية جلد بني»", 140);
        add("order.status.updated",   "order",    "info",     "طلب #4465 اتغيّر لـ«جاري التوصيل»",   "سمسا · SMSA7719840321", 210);
        add("customer.created",       "customer", "info",     "عميل جديد",                            "فهد القحطاني · الرياض", 300);
        add("order.refunded",         "order",    "warning",  "مرتجع 275.00 SAR",                   "طلب #4459 · مدى", 420);
        add("product.quantity.low",   "product",  "critical", "المخزون قرب ينفد",                    "طقم عود ومسك – ٦ قطع · باقي ١ قطعة", 560);
        add("abandoned.cart",         "cart",     "warning",  "سلة متروكة بقيمة 2675.25 SAR",       "فهد القحطاني · ٥ أصناف · كوبون WELCOME", 700);
        return e;
    }
}
