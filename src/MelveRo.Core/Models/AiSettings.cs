namespace MelveRo.Core.Models;

/// <summary>
/// إعداد خدمات الذكاء الاصطناعي: المزوّد، والمفتاح الذي يضعه البائع،
/// والموديل الاختياري.
/// </summary>
public sealed class AiSettings
{
    /// <summary>
    /// Provider starts as "claude"; ApiKey and Model start empty until set.
    /// </summary>
    public string Provider { get; set; } = "claude";
    public string ApiKey { get; set; } = "";
    public string Model { get; set; } = "";
}
