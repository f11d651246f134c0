/*
 * Holds one category for a bound list and derives its display values from Level, Status and Image;
 * only IsSelected raises change notifications.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MelveRo.Core.Models;
using MelveRo.Core.Services;
using MelveRo.Core.Services.Auth;

namespace MelveRo.Core.Views;

// صف تصنيف في شجرة تصنيفات المتجر، مع مستوى التداخل للإزاحة في العرض.
public sealed class CategoryRow : INotifyPropertyChanged
{
    public long Id { get; set; }
    public long ParentId { get; set; }
    public int Level { get; set; }
    public string DisplayName { get; set; } = "";
    public string Status { get; set; } = "active";
    public string? Image { get; set; }
    public bool HasImage => !string.IsNullOrWhiteSpace(Image);
    /// <summary>
    /// Any status other than "active" shows as hidden.
    /// </summary>
    public string StatusArabic => Status == "active" ? "مفعّل" : "مخفي";
    public string DeleteLabel => CategoryDeleteWords.Verb;
    public string Prefix => Level > 0 ? "↳" : "";
    /// <summary>
    /// For example, Level 2 gives 4 + 60 = 64 on both left and right.
    /// </summary>
    public Thickness IndentMargin => new(4 + Level * 30, 4, 4 + Level * 30, 4);

    private bool _isSelected;
    /// <summary>
    /// Notifies only on a real change; other properties never notify, so editing them after binding
    /// does not refresh the view.
    /// </summary>
    public bool IsSelected { get => _isSelected; set { if (_isSelected != value) { _isSelected = value; PropertyChanged?.Invoke(this, new(nameof(IsSelected))); } } }
    public event PropertyChangedEventHandler? PropertyChanged;
}
