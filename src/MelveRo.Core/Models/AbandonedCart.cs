using System.Linq;

namespace MelveRo.Core.Models;

/// <summary>
/// سلّة مهجورة — عميل ملأها في المتجر وغادر دون أن يشتري.
/// </summary>
public sealed class AbandonedCart
{
    public long Id { get; set; }
    public long CustomerId { get; set; }
    public string CustomerName { get; set; } = "";
    public string Mobile { get; set; } = "";
    public string Email { get; set; } = "";
    public string City { get; set; } = "";
    public double Total { get; set; }
    public string Currency { get; set; } = "";
    public double Discount { get; set; }

    /// <summary>
    /// رابط إتمام الشراء في المتجر.
    /// </summary>
    public string CheckoutUrl { get; set; } = "";
    public string CouponCode { get; set; } = "";
    public int ItemsCount { get; set; }
    public int AgeMinutes { get; set; }

    public string CreatedAtText { get; set; } = "";

    /// <summary>
    /// عمر المحاولة بصيغة تُغني عن الدقائق: السلّة التي مضى عليها يوم ليست
    /// مثل تلك المتروكة منذ ساعة في الإلحاح.
    /// </summary>
    public string AgeText => AgeMinutes switch
    {
        < 1 => "الآن",
        < 60 => $"منذ {AgeMinutes} دقيقة",
        var m when m / 60 < 24 => $"منذ {m / 60} ساعة",
        var m when m / 60 / 24 == 1 => "منذ يوم",
        var m => $"منذ {m / 60 / 24} يوم"
    };

    /// <summary>
    /// Trim drops the trailing space when Currency is empty; 12.456 shows as "12.46" and 12.5 as
    /// "12.5".
    /// </summary>
    public string TotalText => $"{Total:0.##} {Currency}".Trim();

    /// <summary>
    /// الحرف المعروض بدل صورة العميل — المحاولات لا صور لها، ولا يجوز ترك
    /// الصف بلا هوية بصرية.
    /// </summary>
    public string Initial
    {
        get
        {
            string t = CustomerName.Trim();
            return t.Length == 0 ? "؟" : t[..1].ToUpperInvariant();
        }
    }

    /// <summary>
    /// لون الشارة الزمنيّة بحسب عمر المحاولة: أخضر حتى ساعة، ثم كهرماني،
    /// ثم رمادي بعد يوم.
    /// </summary>
    public string AgeBadgeColor => AgeMinutes switch
    {
        > 1440 => "#64748B",
        > 60 => "#F59E0B",
        _ => "#10B981"
    };

    public string ItemsText => ItemsCount == 1 ? "صنف واحد" : $"{ItemsCount} أصناف";

    public string CityText => !string.IsNullOrWhiteSpace(City) ? City : "";

    public bool HasCoupon => !string.IsNullOrWhiteSpace(CouponCode);

    /// <summary>
    /// سبب تعطيل الصف: زائر بلا هاتف ولا بريد، أو سلة بلا رابط إتمام.
    /// </summary>
    public string BlockedReason
    {
        get
        {
            // Missing contact is checked first, so a cart lacking both contact and a link reports
            // the contact reason.
            if (!CanContact)
            {
                return "زائر بلا بيانات تواصل";
            }

            return HasCheckoutLink ? "" : "سلة بلا رابط إتمام";
        }
    }

    public bool IsBlocked => BlockedReason.Length > 0;

    /// <summary>
    /// الهاتف إن توفّر وإلا البريد — وإن خلا الاثنان: «بلا بيانات تواصل».
    /// </summary>
    public string ContactText
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Mobile))
            {
                return Mobile;
            }

            return string.IsNullOrWhiteSpace(Email) ? "بلا بيانات تواصل" : Email;
        }
    }

    public bool CanContact
        => !string.IsNullOrWhiteSpace(Mobile) || !string.IsNullOrWhiteSpace(Email);

    public bool HasCheckoutLink => !string.IsNullOrWhiteSpace(CheckoutUrl);

    /// <summary>
    /// فتح مراسلة واتساب برسالة جاهزة فيها رابط الإتمام.
    /// بلا رقم لا رابط.
    /// </summary>
    public string WhatsAppUrl
    {
        get
        {
            // wa.me takes the number as bare digits, so "+20 100-123" becomes "20100123"; a Mobile
            // with no digits yields no link.
            string digits = new(Mobile.Where(char.IsDigit).ToArray());
            if (digits.Length == 0)
            {
                return "";
            }

            string text = $"مرحبًا {CustomerName}، لاحظنا إن سلتك في المتجر لسه"
                + $" ما اكتملت. تقدر تكمّل شراءك من هنا:\n{CheckoutUrl}";
            // The message is percent-encoded so Arabic text, spaces and the newline survive in the
            // query string.
            return $"https://wa.me/{digits}?text={Uri.EscapeDataString(text)}";
        }
    }
}
