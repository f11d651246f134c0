/*
 * Displays the platform name, version and build number from ServiceHost.Profile. It can copy
 * these, plus the OS version, to the clipboard, and it opens the link URL stored in a clicked
 * element's Tag through the shell.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using MelveRo.Core.Services;

namespace MelveRo.Core.Views;

public partial class AboutPage : Page
{
    public AboutPage()
    {
        InitializeComponent();
        VersionText.Text =
            $"{ServiceHost.Profile.PlatformName} · " +
            $"v{ServiceHost.Profile.AppVersion} " +
            $"(build {ServiceHost.Profile.AppVersionCode})";
    }

    private void CopyVersion_Click(object sender, RoutedEventArgs e)
    {
        var p = ServiceHost.Profile;
        var text = $"MT Manager · {p.PlatformName}" + Environment.NewLine +
                   $"الإصدار: {p.AppVersion} (build {p.AppVersionCode})" + Environment.NewLine +
                   $"النظام: {Environment.OSVersion.VersionString}";
        try
        {
            Clipboard.SetText(text);
            // The button caption changes to confirm the copy and is not reset afterwards.
            CopyVersionButton.Content = "تم النسخ";
        }
        catch
        {
            MessageDialog.Show("تعذّر النسخ، جرّب تاني بعد لحظة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Link_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless the sender's Tag is a non-blank string. A failure to start the URL
        // shows a warning dialog.
        if (sender is FrameworkElement fe && fe.Tag is string url && !string.IsNullOrWhiteSpace(url))
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch
            {
                MessageDialog.Show("تعذّر فتح الرابط.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
