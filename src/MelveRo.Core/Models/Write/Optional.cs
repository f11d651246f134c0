namespace MelveRo.Core.Models.Write;

/// <summary>«أرسل هذا الحقل»: default يعني غير محدّد فلا يُرسل.</summary>
public readonly struct Optional<T>
{
    private readonly T _value;

    public bool HasValue { get; }

    private Optional(T value)
    {
        _value = value;
        HasValue = true;
    }

    public static Optional<T> Set(T value) => new(value);
    public static Optional<T> Unset => default;

    public bool TryGet(out T value)
    {
        value = _value;
        return HasValue;
    }

    public static implicit operator Optional<T>(T value) => new(value);
}

/// <summary>اختصارات بناء الحقول الاختيارية.</summary>
public static class Opt
{
    public static Optional<T> Some<T>(T value) => Optional<T>.Set(value);

    /// <summary>نص غير فارغ يُرسل، والفارغ لا يُرسل.</summary>
    public static Optional<string> Text(string? value)
        => string.IsNullOrWhiteSpace(value) ? default : Optional<string>.Set(value.Trim());

    public static Optional<IReadOnlyList<long>> List(List<long> values) => Optional<IReadOnlyList<long>>.Set(values);

    /// <summary>رقم موجب يُرسل، والصفر أو الفارغ لا يُرسل.</summary>
    public static Optional<double> Positive(double? value)
        => value is > 0 ? Optional<double>.Set(value.Value) : default;
}
