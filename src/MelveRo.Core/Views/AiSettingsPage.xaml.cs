/*
 * Edits the AI translation settings, which are the provider, the model and the API key. It loads
 * ServiceHost.AiSettings.Current into the controls while _aiReady is false, so the provider
 * selection handler ignores the changes made during filling. Changing the provider afterwards
 * refills the model suggestions and resets the model to that provider's default. Save and Test
 * both require Full permission on "settings", and both build an AiSettings from the controls. Test
 * saves first, then translates a fixed sample phrase and shows either the result or the error.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MelveRo.Core.Models;
using MelveRo.Core.Services;
using MelveRo.Core.Services.Auth;

namespace MelveRo.Core.Views
{
    public partial class AiSettingsPage : Page
    {
        private readonly MainWindow _main;
        private bool _aiReady; // يمنع حفظات فارغة أثناء التعبئة

        public AiSettingsPage(MainWindow main)
        {
            InitializeComponent();
            _main = main;
            LoadAiSettings();
        }

        private void LoadAiSettings()
        {
            var s = ServiceHost.AiSettings.Current;
            _aiReady = false;

            // An item with a null Tag compares as "", so it matches only if the saved provider is
            // also empty.
            foreach (ComboBoxItem item in AiProviderBox.Items)
                if ((item.Tag?.ToString() ?? "") == s.Provider) { AiProviderBox.SelectedItem = item; break; }
            // An unknown or empty saved provider falls back to the first item in the list.
            if (AiProviderBox.SelectedItem == null) AiProviderBox.SelectedIndex = 0;

            // The suggestions are filled before the model text is set, so the dropdown matches the
            // loaded provider.
            PopulateModels(s.Provider);
            AiModelBox.Text = string.IsNullOrWhiteSpace(s.Model) ? AiTranslator.DefaultModel(s.Provider) : s.Model;
            AiKeyBox.Password = s.ApiKey;

            // The status shows only whether a key is stored. It does not check whether the key
            // works.
            AiStatus.Text = string.IsNullOrWhiteSpace(s.ApiKey) ? "لم يُضبط مفتاح بعد." : "مضبوط ✅";
            AiStatus.Foreground = (System.Windows.Media.Brush)FindResource(string.IsNullOrWhiteSpace(s.ApiKey) ? "MutedBrush" : "AccentBrush");

            _aiReady = true;
        }

        private void PopulateModels(string provider)
        {
            // Every provider other than "openai" and "gemini", including "claude" and any unknown
            // value, gets the last list.
            AiModelBox.ItemsSource = provider switch
            {
                "openai" => new[] { "gpt-4o-mini", "gpt-4o", "gpt-4.1-mini" },
                "gemini" => new[] { "gemini-2.0-flash", "gemini-2.5-flash", "gemini-1.5-flash" },
                _ => new[] { "claude-haiku-4-5", "claude-opus-4-8", "claude-sonnet-4-6" },
            };
        }

        private void AiProvider_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Without this guard, selecting the saved provider during loading would overwrite the
            // saved model with the provider's default.
            if (!_aiReady) return;
            var provider = (AiProviderBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "claude";
            PopulateModels(provider);
            // Switching the provider always discards whatever model was typed before.
            AiModelBox.Text = AiTranslator.DefaultModel(provider);
        }

        private void SaveAi_Click(object sender, RoutedEventArgs e)
        {
            // When DenyAndWarn returns true, nothing is saved and the status stays unchanged.
            if (ServiceHost.Employee.DenyAndWarn("settings", PermLevel.Full)) return;
            ServiceHost.AiSettings.Save(CurrentAiSettings());
            AiStatus.Foreground = (System.Windows.Media.Brush)FindResource("AccentBrush");
            AiStatus.Text = "✅ تم الحفظ";
            _main.ShowToast("تم حفظ إعدادات الترجمة", true);
        }

        private async void TestAi_Click(object sender, RoutedEventArgs e)
        {
            if (ServiceHost.Employee.DenyAndWarn("settings", PermLevel.Full)) return;
            if (string.IsNullOrWhiteSpace(AiKeyBox.Password))
            {
                AiStatus.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
                AiStatus.Text = "أضِف المفتاح أولًا.";
                return;
            }
            // Settings are saved before the test runs, so a test also stores whatever is on
            // screen, even when the test then fails.
            ServiceHost.AiSettings.Save(CurrentAiSettings());

            AiTestButton.IsEnabled = false;
            AiStatus.Foreground = (System.Windows.Media.Brush)FindResource("MutedBrush");
            AiStatus.Text = "جارٍ الاختبار...";
            try
            {
                // The second argument is empty, the second tuple value is discarded, and the call
                // cannot be cancelled, so the button stays disabled until it finishes.
                var (en, _) = await ServiceHost.AiTranslator.TranslateToEnglishAsync("قميص قطني أزرق", "", CancellationToken.None);
                AiStatus.Foreground = (System.Windows.Media.Brush)FindResource("AccentBrush");
                AiStatus.Text = $"✅ يعمل، مثال: {en}";
            }
            catch (Exception ex)
            {
                AiStatus.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
                AiStatus.Text = "❌ " + ex.Message;
            }
            finally { AiTestButton.IsEnabled = true; }
        }

        /// <summary>
        /// The key and model are trimmed. The provider falls back to "claude", which matches the
        /// fallback in AiProvider_Changed.
        /// </summary>
        private AiSettings CurrentAiSettings() => new()
        {
            Provider = (AiProviderBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "claude",
            ApiKey   = AiKeyBox.Password.Trim(),
            Model    = AiModelBox.Text.Trim(),
        };
    }
}
