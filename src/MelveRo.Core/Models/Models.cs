/*
 * Holds the data models the app passes around: pages of transactions and shipments, store details,
 * customer feedback, and the category rows used when mapping an import file onto existing
 * categories. EntityId turns identifiers that arrive as either numbers or strings into one trimmed
 * string, so ids compare and hash the same whichever form they came in. EntityIdJsonConverter does
 * this conversion during System.Text.Json reading and writing. Feedback carries its ids as
 * EntityId and builds its display text from its own fields. SourceCategory raises change
 * notifications for binding, and the CategoryTarget chosen from its TargetOptions decides whether
 * the category maps to an existing one or a new one.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace MelveRo.Core.Models;

// ─────────────────────  Data models  ─────────────────────

/// <summary>صفحة معاملات مع ترقيم الصفحات.</summary>
public sealed record TransactionsPage(List<PaymentTransaction> Items, int CurrentPage, int TotalPages, int Total);

/// <summary>صفحة شحنات مع ترقيم الصفحات.</summary>
public sealed record ShipmentsPage(List<Shipment> Items, int CurrentPage, int TotalPages, int Total);

/// <summary>بيانات المتجر — اسم ودومين وعملة إلخ.</summary>
public sealed record StoreInfo(long Id, string Name, string Domain = "", string Currency = "SAR", string TaxNumber = "");

/// <summary>بحث المتجر — العنوان والوصف والكلمات المفتاحية.</summary>
public sealed record StoreSeo(string Title, string Description, string Keywords);

/// <summary>المعرّف يأتي من المنصّات بصناديق مختلطة (رقم/نص) — لا يجوز المقارنة بلا تسوية.</summary>
[JsonConverter(typeof(EntityIdJsonConverter))]
public readonly struct EntityId : IEquatable<EntityId>, IComparable<EntityId>, IComparable
{
    /// <summary>
    /// A null value means empty, so None, "", whitespace and 0 all become the same value and
    /// compare equal.
    /// </summary>
    private readonly string? _value;

    public static readonly EntityId None;

    public EntityId(string value)
    {
        // Trimming makes " 42" and "42" the same id.
        _value = !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
    }

    public EntityId(long value)
    {
        // Zero counts as empty, and other numbers use invariant text, so new EntityId(42) equals
        // new EntityId("42").
        _value = value == 0 ? null : value.ToString(CultureInfo.InvariantCulture);
    }

    public bool IsEmpty => string.IsNullOrEmpty(_value);

    public string Value => _value ?? "";

    /// <summary>
    /// Returns 0 for both empty and non-numeric ids, such as "SKU-7", so check IsNumeric to tell a
    /// real 0 from a failed parse.
    /// </summary>
    public long AsLong => long.TryParse(_value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : 0;

    public bool IsNumeric => long.TryParse(_value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _);

    public static implicit operator EntityId(long value)
    {
        return new EntityId(value);
    }

    public static implicit operator EntityId(string value)
    {
        return new EntityId(value);
    }

    public static explicit operator long(EntityId id)
    {
        return id.AsLong;
    }

    public static EntityId Parse(string value)
    {
        return new EntityId(value);
    }

    public bool Equals(EntityId other)
    {
        // Compares the normalized text ordinally, so "042" and 42 stay unequal because 42
        // normalizes to "42".
        return string.Equals(_value, other._value, StringComparison.Ordinal);
    }

    public override bool Equals(object? obj)
    {
        return obj is EntityId entityId && Equals(entityId);
    }

    public override int GetHashCode()
    {
        // Matches Equals, because equal values share the same string or are both null, which
        // hashes to 0.
        return _value?.GetHashCode(StringComparison.Ordinal) ?? 0;
    }

    public static bool operator ==(EntityId a, EntityId b)
    {
        return a.Equals(b);
    }

    public static bool operator !=(EntityId a, EntityId b)
    {
        return !a.Equals(b);
    }

    public int CompareTo(EntityId other)
    {
        // Orders empty ids first, then numeric ones, then textual ones, so mixed lists sort the
        // same way every time.
        int Rank(EntityId id)
        {
            if (!id.IsEmpty)
            {
                return !id.IsNumeric ? 2 : 1;
            }
            return 0;
        }
        int byRank = Rank(this).CompareTo(Rank(other));
        if (byRank != 0)
        {
            return byRank;
        }
        // Two numeric ids compare by value, so "9" sorts before "10" even though an ordinal string
        // comparison would put it after.
        if (IsNumeric && other.IsNumeric)
        {
            return AsLong.CompareTo(other.AsLong);
        }
        // This is reached by two textual ids or two empty ones, and for two empties
        // CompareOrdinal(null, null) gives 0.
        return string.CompareOrdinal(_value, other._value);
    }

    public int CompareTo(object? obj)
    {
        // A null object sorts before any EntityId, and any other type throws ArgumentException.
        return obj is not null ? (obj is EntityId other ? CompareTo(other) : throw new ArgumentException("مقارنة EntityId بـ" + obj.GetType().Name, nameof(obj))) : 1;
    }

    public static bool operator <(EntityId a, EntityId b)
    {
        return a.CompareTo(b) < 0;
    }

    public static bool operator >(EntityId a, EntityId b)
    {
        return a.CompareTo(b) > 0;
    }

    public static bool operator <=(EntityId a, EntityId b)
    {
        return a.CompareTo(b) <= 0;
    }

    public static bool operator >=(EntityId a, EntityId b)
    {
        return a.CompareTo(b) >= 0;
    }

    public override string ToString()
    {
        return _value ?? "";
    }
}

public sealed class EntityIdJsonConverter : JsonConverter<EntityId>
{
    public override EntityId Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return reader.TokenType switch
        {
            JsonTokenType.Number => new EntityId(reader.GetInt64()), 
            JsonTokenType.String => new EntityId(reader.GetString()), 
            JsonTokenType.Null => EntityId.None, 
            _ => EntityId.None, 
        };
    }

    public override void Write(Utf8JsonWriter writer, EntityId value, JsonSerializerOptions options)
    {
        // Every id is written as a JSON string, so an id read from the number 42 goes back out as
        // "42", and an empty id goes out as "".
        writer.WriteStringValue(value.Value);
    }

    public override EntityId ReadAsPropertyName(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Property names are always strings, so they get the same trim and empty rules as string
        // values.
        return new EntityId(reader.GetString());
    }

    public override void WriteAsPropertyName(Utf8JsonWriter writer, EntityId value, JsonSerializerOptions options)
    {
        writer.WritePropertyName(value.Value);
    }
}

/// <summary>تقييم أو سؤال أو تعليق — شيء يحتاج «ردّاً» من المالك.</summary>
public sealed class Feedback
{
    public string Type { get; set; } = "";
    public string Content { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string ReplyContent { get; set; } = "";
    public string CreatedAtText { get; set; } = "";
    public EntityId Id { get; set; }
    public int Rating { get; set; }
    public bool IsPublished { get; set; }
    public EntityId ProductId { get; set; }
    public EntityId ReplyId { get; set; }

    /// <summary>
    /// Whether a reply exists depends only on its text, not on ReplyId.
    /// </summary>
    public bool HasReply => ReplyContent.Length > 0;

    /// <summary>سؤال أو تقييم منخفض دون ردّ.</summary>
    public bool NeedsAttention => !HasReply && (IsQuestion || (Rating > 0 && Rating <= 2));
    public bool IsQuestion => Type == "ask";
    public string TypeText => Type switch
    {
        "rating" => "تقييم منتج",
        "ask" => "سؤال",
        "store" => "تقييم المتجر",
        "shipping" => "تقييم الشحن",
        "page" => "تعليق على صفحة",
        "testimonial" => "رأي",
        _ => Type,
    };

    /// <summary>
    /// A rating of 3 gives ★★★☆☆. Math.Max stops a rating above 5 from passing a negative count to
    /// the string constructor, which would throw.
    /// </summary>
    public string StarsText => Rating > 0
        ? new string('★', Rating) + new string('☆', Math.Max(0, 5 - Rating))
        : "";

    public string StatusText => IsPublished ? "منشور" : "مخفي";
    public string ReplyButtonText => HasReply ? "تعديل الردّ" : (IsQuestion ? "جاوب" : "ردّ");
    public string ToggleText => IsPublished ? "إخفاء" : "نشر";
    /// <summary>
    /// Reads the shared service profile each time the property is read, so the buttons appear or
    /// hide according to the current profile.
    /// </summary>
    public Visibility ModerationVisibility => ServiceHost.Profile.FeedbackWriteSupported
        ? Visibility.Visible
        : Visibility.Collapsed;

    public string SubtitleText
    {
        get
        {
            // Produces text such as "سؤال · product · date", leaving out any part whose text is
            // empty.
            var parts = new List<string> { TypeText };
            if (ProductName.Length > 0) parts.Add(ProductName);
            if (CreatedAtText.Length > 0) parts.Add(CreatedAtText);
            return string.Join(" · ", parts);
        }
    }
}

/// <summary>
/// قسم مصدر من ملفّ الإمبورت.
/// الهدف لكل قسم: قسم قائم أو جديد.
/// </summary>
public sealed class SourceCategory : INotifyPropertyChanged
{
    private bool _isSelected;
    private string? _targetName;
    private CategoryTarget? _selectedTarget;

    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string NameEn { get; set; } = "";
    public long ParentId { get; set; }
    public int ProductCount { get; set; }
    public bool IsUncategorized { get; set; }
    public List<CategoryTarget> TargetOptions { get; set; } = new();

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Raises the notification only when the value actually changes, so setting the same
            // value does not trigger bound handlers.
            if (_isSelected != value)
            {
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }
    }

    /// <summary>اسم الهدف — المحرَّر إن وُجد وإلا اسم القسم نفسه.</summary>
    public string TargetName
    {
        // An edited name that is blank falls back to Name, so setting it to "" restores the
        // category's own name.
        get => string.IsNullOrWhiteSpace(_targetName) ? Name : _targetName;
        // Unlike IsSelected, this raises the notification even when the value has not changed.
        set { _targetName = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TargetName))); }
    }

    /// <summary>عدد المنتجات مقروءاً: "(18)" أو فراغ لغير المعدود.</summary>
    public string CountText => ProductCount > 0 ? $"({ProductCount})" : "";

    public CategoryTarget? SelectedTarget
    {
        get => _selectedTarget;
        set
        {
            // IsNewTarget depends on this field, so its notification is raised too.
            // TargetExistingId depends on it as well but gets no notification.
            _selectedTarget = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedTarget)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNewTarget)));
        }
    }

    /// <summary>معرّف القسم القائم المختار، أو null لقسم جديد.</summary>
    public long? TargetExistingId => _selectedTarget?.ExistingId;
    /// <summary>
    /// Having no selection counts as a new target, the same as choosing an option whose ExistingId
    /// is null.
    /// </summary>
    public bool IsNewTarget => _selectedTarget?.ExistingId == null;

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>خيار الهدف في قائمة قسم المصدر — قسم قائم (مع معرّفه) أو قيد الإنشاء تحت قسم أعلى.</summary>
public sealed record CategoryTarget(string Label, long? ExistingId)
{
    public bool TopLevel { get; init; }

    /// <summary>
    /// Returning Label lets a list control with no item template show the option's label.
    /// </summary>
    public override string ToString() => Label;
}
