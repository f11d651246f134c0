/*
 * Catalogues the app's sections by string key, with the permission levels each section offers and
 * their labels. The All array pairs each key with a ModuleDef. Each ModuleDef holds its own array
 * of PermOption records, which mostly begin with the shared Off and See options. Find scans All
 * for an exact key match. The same keys are looked up in EmployeeIdentity's permission map and
 * parsed from Perm specs.
 */
namespace MelveRo.Core.Services.Auth;

/// <summary>
/// Catalogue of the app's sections (modules) and the permission levels
/// each one can be granted to a staff member.
/// </summary>
public static class AppModule
{
    // ── The module keys
    public const string Dashboard = "dashboard";
    /// <summary>
    /// Find compares keys with == (ordinal, case-sensitive), so Find("Products") returns null.
    /// EmployeeIdentity.Level matches the same keys ignoring case.
    /// </summary>
    public const string Products = "products";
    public const string Categories = "categories";
    public const string Orders = "orders";
    public const string Reports = "reports";
    public const string Health = "health";
    public const string Import = "import";
    public const string Pos = "pos";
    public const string Returns = "returns";
    public const string Chat = "chat";
    public const string Settings = "settings";
    public const string Employees = "employees";
    public const string Carts = "carts";
    public const string Reviews = "reviews";
    public const string Shipments = "shipments";
    public const string Seo = "seo";
    public const string Alerts = "alerts";
    /// <summary>
    /// All lists Finance before Seo, so anything that walks All meets them in that order rather
    /// than in the order of these constants.
    /// </summary>
    public const string Finance = "finance";

    /// <summary>One selectable permission level with its display label.</summary>
    public sealed record PermOption(PermLevel Level, string Label)
    {
        /// <summary>
        /// Exposes the enum's underlying number. The &gt;= checks in EmployeeIdentity and Perm
        /// compare PermLevel by that same number.
        /// </summary>
        public int LevelValue => (int)Level;

        /// <summary>
        /// Controls that show an item through ToString display the label text rather than the
        /// record's generated member dump.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>One module: its key, display label and the levels it offers.</summary>
    public sealed record ModuleDef(string Key, string Label, PermOption[] Options)
    {
        /// <summary>Highest level among the module's options.</summary>
        public PermLevel MaxLevel => Options.Length > 0
            ? Options.Max(o => o.Level)
            : PermLevel.None;
    }

    /// <summary>Options shared by every module: hidden, and view only.</summary>
    private static PermOption Off => new(PermLevel.None, "مخفي، لا يظهر له القسم");
    /// <summary>
    /// Off and See are expression-bodied, so each access builds a fresh record. Records compare by
    /// value, so every Off still equals every other Off.
    /// </summary>
    private static PermOption See => new(PermLevel.View, "عرض فقط");

    /// <returns>The module definition for the key, or null.</returns>
    public static ModuleDef? Find(string key) => All.FirstOrDefault(m => m.Key == key);

    /// <summary>
    /// Every module starts with Off, but the rest varies. Pos has no See, so its MaxLevel is Edit
    /// and a view-only level is never offered. Settings and Employees jump from View straight to
    /// Full. Shipments, Finance and Alerts stop at View. For example, Find("orders") returns
    /// Orders, whose options give MaxLevel Edit.
    /// </summary>
    public static readonly ModuleDef[] All =
    {
        new(Dashboard, "الرئيسية", new[] { Off, See }),
        new(Products, "المنتجات", new[]
        {
            Off,
            See,
            new PermOption(PermLevel.Edit, "عرض وتعديل"),
            new PermOption(PermLevel.Full, "تحكّم كامل + حذف"),
        }),
        new(Categories, "التصنيفات", new[]
        {
            Off,
            See,
            new PermOption(PermLevel.Edit, "عرض وتعديل"),
            new PermOption(PermLevel.Full, "تحكّم كامل + حذف الكل"),
        }),
        new(Orders, "الطلبات", new[]
        {
            Off,
            See,
            new PermOption(PermLevel.Edit, "عرض وتغيير الحالة"),
        }),
        new(Reports, "التقارير", new[] { Off, See }),
        new(Health, "صحة المتجر", new[]
        {
            Off,
            See,
            new PermOption(PermLevel.Edit, "فحص وإصلاح"),
        }),
        new(Import, "استيراد متجر", new[]
        {
            Off,
            See,
            new PermOption(PermLevel.Edit, "تنفيذ الاستيراد"),
        }),
        new(Pos, "الكاشير", new[]
        {
            Off,
            new PermOption(PermLevel.Edit, "البيع من الكاشير"),
        }),
        new(Returns, "استرجاع الطلبات", new[]
        {
            Off,
            See,
            new PermOption(PermLevel.Edit, "تنفيذ الاسترجاع"),
        }),
        new(Chat, "المحادثات", new[]
        {
            Off,
            See,
            new PermOption(PermLevel.Edit, "عرض والرد"),
            new PermOption(PermLevel.Full, "مشرف، توزيع المحادثات"),
        }),
        new(Settings, "الإعدادات", new[]
        {
            Off,
            See,
            new PermOption(PermLevel.Full, "تحكّم كامل"),
        }),
        new(Employees, "الموظفين", new[]
        {
            Off,
            See,
            new PermOption(PermLevel.Full, "تحكّم كامل"),
        }),
        new(Carts, "السلات المتروكة", new[]
        {
            Off,
            See,
            new PermOption(PermLevel.Edit, "عرض والتواصل مع العميل"),
        }),
        new(Reviews, "التقييمات والأسئلة", new[]
        {
            Off,
            See,
            new PermOption(PermLevel.Edit, "عرض ونشر/إخفاء"),
        }),
        new(Shipments, "الشحنات", new[]
        {
            Off,
            See,
        }),
        new(Finance, "التقرير المالي", new[]
        {
            Off,
            See,
        }),
        new(Seo, "تحسين البحث", new[]
        {
            Off,
            See,
            new PermOption(PermLevel.Edit, "فحص وملء SEO"),
        }),
        new(Alerts, "التنبيهات", new[]
        {
            Off,
            See,
        }),
    };
}
