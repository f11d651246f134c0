using System.Windows;

namespace MelveRo.Core.Services.Auth;

/// <summary>
/// Permission gating for UI elements via attached properties.
/// Perm.Require shows the element only when the spec is allowed;
/// Perm.Hide collapses the element when the spec is allowed.
///
/// Updates live when the permissions change (each element subscribes to
/// ServiceHost.Employee.Changed and recalculates).
/// </summary>
public static class Perm
{
    public static readonly DependencyProperty RequireProperty =
        DependencyProperty.RegisterAttached("Require", typeof(string), typeof(Perm),
            new PropertyMetadata(null, OnRequireChanged));

    public static readonly DependencyProperty HideProperty =
        DependencyProperty.RegisterAttached("Hide", typeof(string), typeof(Perm),
            new PropertyMetadata(null, (o, e) => Bind(o, e, invert: true)));

    /// <summary>Value: "module" (the default edit level) or "module:level"
    /// (view/edit/full), e.g. "orders" or "settings:full".</summary>
    public static void SetRequire(DependencyObject o, string value) => o.SetValue(RequireProperty, value);
    public static string? GetRequire(DependencyObject o) => (string?)o.GetValue(RequireProperty);

    /// <summary>Same spec format as Require; the element is hidden when the spec is allowed.</summary>
    public static void SetHide(DependencyObject o, string value) => o.SetValue(HideProperty, value);
    public static string? GetHide(DependencyObject o) => (string?)o.GetValue(HideProperty);

    private static void OnRequireChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) =>
        Bind(o, e, invert: false);

    private static void Bind(DependencyObject o, DependencyPropertyChangedEventArgs e, bool invert)
    {
        if (o is not UIElement el) return;
        if (e.OldValue is null && e.NewValue is not null)   // subscribe once
        {
            ServiceHost.Employee.Changed += Refresh;
            if (el is FrameworkElement fe)
            {
                fe.Unloaded += (_, _) => ServiceHost.Employee.Changed -= Refresh;
                // رجوع العنصر (تبديل التبويبات مثلًا) يرجّع الاشتراك ويحسب الظهور من جديد.
                fe.Loaded += (_, _) => { ServiceHost.Employee.Changed -= Refresh; ServiceHost.Employee.Changed += Refresh; Refresh(); };
            }
        }
        Refresh();

        void Refresh() => el.Dispatcher.Invoke(() =>
        {
            var allowed = Allowed(invert ? GetHide(el)! : GetRequire(el)!);
            if (invert) allowed = !allowed;
            el.Visibility = allowed ? Visibility.Visible : Visibility.Collapsed;
        });
    }

    public static bool Allowed(string spec) => Allowed(spec, ServiceHost.Employee);

    /// <summary>Checks the spec against the given employee session.</summary>
    public static bool Allowed(string spec, EmployeeSession employee)
    {
        if (string.IsNullOrWhiteSpace(spec)) return true;
        return employee.Level(ModuleOf(spec)) >= LevelOf(spec);
    }

    /// <summary>"products" -> "products" ; "products:full" -> "products".</summary>
    public static string ModuleOf(string spec)
    {
        var i = spec.IndexOf(':');
        return (i < 0 ? spec : spec[..i]).Trim();
    }

    /// <summary>No level = edit; view/full are explicit.
    /// Unknown words = edit.</summary>
    public static PermLevel LevelOf(string spec)
    {
        var i = spec.IndexOf(':');
        var lvl = (i < 0 ? "edit" : spec[(i + 1)..]).Trim().ToLowerInvariant();
        return lvl switch
        {
            "view" => PermLevel.View,
            "full" => PermLevel.Full,
            _ => PermLevel.Edit,
        };
    }
}
