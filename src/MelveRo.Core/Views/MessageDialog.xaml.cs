/*
 * Shows a modal dialog that takes the same inputs as MessageBox.Show. The three shorter Show
 * overloads forward to the four-argument one. That overload creates the window, fills its caption,
 * text, icon and buttons through Build, picks an owner and blocks in ShowDialog. Build calls
 * AddButton once per button. Each button's click handler, and the title-bar close handler, write
 * _result before closing, so Show returns whatever _result holds when ShowDialog returns.
 */
using System.Windows;
using System.Windows.Controls;
using System.Linq;

namespace MelveRo.Core.Views;

/// <summary>
/// بديل مخصص لنافذة التنبيه الأصلية — نفس الطلب (نص + مستوى + أزرار) لكن بتصميم التطبيق.
/// التوقيع مطابق تماماً لـ MessageBox.Show.
/// </summary>
public partial class MessageDialog : Window
{
    /// <summary>
    /// This is the value Show returns. If the window closes without either handler running, such as
    /// by Alt+F4, it stays at MessageBoxResult.None, the enum default.
    /// </summary>
    private MessageBoxResult _result;

    /// <summary>
    /// The constructor is private, so instances are created only inside Show.
    /// </summary>
    private MessageDialog() => InitializeComponent();

    public static MessageBoxResult Show(string messageBoxText)
        => Show(messageBoxText, "", MessageBoxButton.OK, MessageBoxImage.None);

    public static MessageBoxResult Show(string messageBoxText, string caption)
        => Show(messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.None);

    public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        => Show(messageBoxText, caption, button, MessageBoxImage.None);

    public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
    {
        var dlg = new MessageDialog();
        dlg.Build(messageBoxText, caption, button, icon);

        // نفس سلوك MessageBox عند غياب Owner — تحديد المالك على النافذة النشطة الأمامية.
        var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w != dlg)
                    ?? Application.Current?.MainWindow;
        // The owner is assigned only when it is visible, because WPF refuses an owner that has not
        // been shown. Otherwise the dialog centers itself on the screen.
        if (owner != null && owner != dlg && owner.IsVisible) dlg.Owner = owner;
        else dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        dlg.ShowDialog();
        return dlg._result;
    }

    private void Build(string message, string caption, MessageBoxButton button, MessageBoxImage icon)
    {
        // An empty or whitespace caption is replaced by a default title.
        CaptionText.Text = string.IsNullOrWhiteSpace(caption) ? "رسالة" : caption;
        MessageText.Text = message;

        // This flag is true only for Stop and Warning. It gives the first button of the
        // multi-button layouts the danger style, while the OK-only layout always passes false.
        bool danger = icon == MessageBoxImage.Stop || icon == MessageBoxImage.Warning;
        // Stop, Error and Hand share one enum value, so a single arm covers all three. None and
        // any unlisted value get no glyph.
        var (glyph, brushKey) = icon switch
        {
            MessageBoxImage.Stop or MessageBoxImage.Error => ("⛔", "DangerBrush"),
            MessageBoxImage.Warning => ("⚠", "DangerBrush"),
            MessageBoxImage.Question => ("❔", "AccentBrush"),
            MessageBoxImage.Information => ("ℹ", "AccentBrush"),
            _ => ("", "AccentBrush"),
        };
        // With no glyph, the icon is collapsed so it takes no layout space.
        if (string.IsNullOrEmpty(glyph))
        {
            IconGlyph.Visibility = Visibility.Collapsed;
        }
        else
        {
            IconGlyph.Text = glyph;
            IconGlyph.Foreground = (System.Windows.Media.Brush)FindResource(brushKey);
        }

        // Buttons are added left to right, and the first one always responds to Enter. Escape maps
        // to the last button in each layout, except OK-only, where no button is set as cancel.
        switch (button)
        {
            case MessageBoxButton.OK:
                AddButton("موافق", result: MessageBoxResult.OK, primary: true, danger: false, isDefault: true, isCancel: false);
                break;
            case MessageBoxButton.OKCancel:
                AddButton("موافق", MessageBoxResult.OK, true, danger, isDefault: true);
                AddButton("إلغاء", MessageBoxResult.Cancel, false, false, isCancel: true);
                break;
            case MessageBoxButton.YesNo:
                AddButton("نعم", MessageBoxResult.Yes, true, danger, isDefault: true);
                AddButton("لا", MessageBoxResult.No, false, false, isCancel: true);
                break;
            case MessageBoxButton.YesNoCancel:
                AddButton("نعم", MessageBoxResult.Yes, true, danger, isDefault: true);
                AddButton("لا", MessageBoxResult.No, false, false);
                AddButton("إلغاء", MessageBoxResult.Cancel, false, false, isCancel: true);
                break;
        }
    }

    private void AddButton(string text, MessageBoxResult result, bool primary, bool danger,
        bool isDefault = false, bool isCancel = false)
    {
        var btn = new Button
        {
            Content = text,
            Padding = new Thickness(24, 8, 24, 8),
            Margin = new Thickness(0, 0, 10, 0),
            MinWidth = 90,
            Style = (Style)FindResource(danger ? "DangerButton" : (primary ? "PrimaryButton" : "GhostButton")),
            IsDefault = isDefault,
            IsCancel = isCancel
        };
        // The result is stored before closing so that Show can read it afterwards. Setting
        // DialogResult throws if the window was not shown modally; the empty catch absorbs that,
        // and Close runs either way.
        btn.Click += (_, _) => { _result = result; try { DialogResult = true; } catch { } Close(); };
        ButtonsPanel.Children.Add(btn);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Only the OK-only layout has one button, so the title-bar close reports OK there and
        // Cancel in every other layout, including YesNo.
        _result = ButtonsPanel.Children.Count == 1 ? MessageBoxResult.OK : MessageBoxResult.Cancel;
        Close();
    }
}
