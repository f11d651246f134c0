using System.Windows;
using System.Windows.Controls;

namespace MelveRo.Core.Controls;

/// <summary>محرّر وصف المنتج: نص HTML يُعدَّل كما هو.</summary>
public class HtmlEditor : UserControl
{
    private readonly TextBox _box = new()
    {
        AcceptsReturn = true,
        AcceptsTab = true,
        TextWrapping = TextWrapping.Wrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
    };

    public HtmlEditor()
    {
        _box.SetResourceReference(StyleProperty, "AppTextBoxStyle");
        Content = _box;
    }

    /// <summary>المحرّر جاهز فورًا.</summary>
    public Task EnsureAsync() => Task.CompletedTask;

    public Task<string> GetHtmlAsync() => Task.FromResult(_box.Text);

    public Task SetHtmlAsync(string html)
    {
        _box.Text = html ?? "";
        return Task.CompletedTask;
    }
}
