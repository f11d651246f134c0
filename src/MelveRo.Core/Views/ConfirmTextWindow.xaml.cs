/*
 * Dialog that enables its confirm button only when the typed text, trimmed, exactly equals a given
 * phrase, and reports the choice through DialogResult.
 */
using System.Windows;

namespace MelveRo.Core.Views;

/// <summary>نافذة تأكيد لعمليات حرجة: زر التأكيد لا يتفعّل إلا بعد كتابة العبارة المطلوبة حرفيًا.</summary>
public partial class ConfirmTextWindow : Window
{
    private readonly string _required;

    public ConfirmTextWindow(string title, string message, string requiredPhrase)
    {
        InitializeComponent();
        _required = requiredPhrase;
        TitleText.Text = title;
        MessageText.Text = message;
        HintText.Text = "للتأكيد، اكتب التالي حرفيًا:  «" + requiredPhrase + "»";
        Loaded += (_, _) => InputBox.Focus();
    }

    private void InputBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        => ConfirmButton.IsEnabled = InputBox.Text.Trim() == _required;

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // This re-checks the phrase in case the button is triggered while disabled.
        if (InputBox.Text.Trim() != _required) return;          // جدار أخير: تحقّق مزدوج
        // Callers using ShowDialog receive true only through this path.
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
