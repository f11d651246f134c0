using System.Windows;

namespace MelveRo.Core.Views;

/// <summary>
/// نافذة بسيطة لإدخال عنوان سيرفر المزامنة + مفتاح الوصول.
/// </summary>
public partial class ServerUrlWindow : Window
{
    /// <summary>العنوان اللي دخله المستخدم.</summary>
    public string Url => UrlBox.Text;

    /// <summary>مفتاح الوصول اللي دخله المستخدم (اختياري).</summary>
    public string Token => TokenBox.Text;

    public ServerUrlWindow(string current, string? token = null)
    {
        // Must run first, because it creates UrlBox and TokenBox; touching them before this fails.
        InitializeComponent();
        UrlBox.Text = current;
        // A null token shows as an empty box, so Token never returns null.
        TokenBox.Text = token ?? "";
    }

    private void Ok_Click(object sender, RoutedEventArgs e) { DialogResult = true; Close(); }
    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
}
