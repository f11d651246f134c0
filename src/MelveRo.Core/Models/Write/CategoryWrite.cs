/*
 * Describes a category for IStoreApi.CreateCategoryAsync and UpdateCategoryAsync, with each field
 * wrapped in Optional.
 */
namespace MelveRo.Core.Models.Write;

public enum CategoryStatus { Active, Hidden }

/// <summary>بيانات كتابة قسم: الحقول المحدّدة فقط تُرسل.</summary>
public sealed class CategoryWrite
{
    public Optional<string> Name { get; init; }
    public Optional<CategoryStatus> Status { get; init; }
    /// <summary>
    /// Because the value inside Optional is nullable, a parent set to null differs from a parent
    /// left unset.
    /// </summary>
    public Optional<long?> ParentId { get; init; }
    public Optional<string> EnglishName { get; init; }
    public Optional<string> ImageUrl { get; init; }
}
