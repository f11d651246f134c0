namespace MelveRo.Core.Services;

/// <summary>
/// نتيجة التفعيل.
/// </summary>
public sealed record ActivationResult(bool Ok, string Code, string Message);

/// <summary>نتيجة فحص منتظم: Online = المنصة أجابت برأيها.</summary>
public sealed record HeartbeatResult(bool Ok, bool Online, string Code, string Message);
