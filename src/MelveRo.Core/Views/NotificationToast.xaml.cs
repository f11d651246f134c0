/*
 * Shows a non-modal notice at the bottom-right of the work area. It fades and slides in on Loaded
 * and starts a fade-out after seven seconds. Clicking the body runs the optional callback and
 * closes at once. The close button and the timer both go through AnimateOut, whose _closing flag
 * lets the fade-out start only once.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace MelveRo.Core.Views;

/// <summary>
/// إشعار مخصص يظهر من أسفل يمين الشاشة.
/// ينزلق للأعلى قرب الساعة السفلية عند الفتح ويختفي تدريجياً بعد عدة ثوانٍ.
/// </summary>
public partial class NotificationToast : Window
{
    private readonly Action _onClick;
    /// <summary>
    /// This flag stops the timer and the close button from each starting a fade-out.
    /// </summary>
    private bool _closing;

    public NotificationToast(string title, string body, Action onClick = null)
    {
        InitializeComponent();
        TitleText.Text = title;
        BodyText.Text = body;
        _onClick = onClick;

        // The position is computed on Loaded from the window's size. For example, a work-area
        // right edge of 1920 and a width of 360 give Left = 1920 − 360 − 8 = 1552.
        Loaded += (_, _) =>
        {
            // أسفل يمين منطقة العمل (فوق شريط المهام) — نفس شريط الساعة السفلي.
            var work = SystemParameters.WorkArea;
            Left = work.Right - Width - 8;
            Top = work.Bottom - Height - 8;
            AnimateIn();

            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
            timer.Tick += (_, _) =>
            {
                // The timer stops on its first tick, so it triggers a single fade-out.
                timer.Stop();
                AnimateOut();
            };
            timer.Start();
        };
    }

    private void AnimateIn()
    {
        // The window starts transparent and 24 units below its resting place, so the animation
        // slides it up into position.
        Opacity = 0;
        Slide.Y = 24;
        BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(220)));
        Slide.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
            new DoubleAnimation(0, TimeSpan.FromMilliseconds(260))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }

    private void AnimateOut()
    {
        if (_closing) return;
        _closing = true;
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(200));
        // The window closes only after the fade finishes.
        fade.Completed += (_, _) => SafeClose();
        BeginAnimation(OpacityProperty, fade);
        Slide.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
            new DoubleAnimation(16, TimeSpan.FromMilliseconds(200)));
    }

    private void Toast_Click(object sender, RoutedEventArgs e)
    {
        // Any exception from the callback is ignored so the notice still closes. This path closes
        // immediately, with no fade.
        try { _onClick?.Invoke(); } catch { }
        SafeClose();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true; // لا ينقر فوق الإشعار ذاته
        AnimateOut();
    }

    private void SafeClose()
    {
        // Any exception from Close is ignored, because both a click and a finished fade can lead
        // here.
        try { Close(); } catch { }
    }
}
