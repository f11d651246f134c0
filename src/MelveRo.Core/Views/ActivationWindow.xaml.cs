/*
 * Walks the user through activating the app for one store: on load it either shows the connect
 * panel or, if the session is already connected, fetches the store and shows the key panel.
 * Connect_Click subscribes a single pending handler to ServiceHost.Session.Connected and then
 * calls BeginConnect; when the handler fires it removes itself and loads the store. Activate_Click
 * sends the typed key with the loaded store id and name to ServiceHost.License.ActivateAsync and
 * closes with DialogResult true on success. The pending handler is shared state: it is replaced on
 * each connect attempt and removed when the window closes.
 */
using System.Diagnostics;
using System.Windows;
using MelveRo.Core.Services;

namespace MelveRo.Core.Views
{
    public partial class ActivationWindow : Window
    {
        /// <summary>
        /// Zero means no store has been loaded yet, and Activate_Click refuses to run while it
        /// stays zero.
        /// </summary>
        private long _storeId;
        private string _storeName = "";
        /// <summary>
        /// Kept in a field so the same delegate can be removed on a retry, when it fires, or when
        /// the window closes.
        /// </summary>
        private System.Action? _connectedHandler;
        /// <summary>
        /// Blocks a second activation while one is still awaiting, for example after a double
        /// click.
        /// </summary>
        private bool _busy;

        public ActivationWindow()
        {
            InitializeComponent();
            Loaded += async (_, _) => await InitAsync();
            // Removing the handler here stops a connection that completes after closing from
            // calling LoadStoreThenShowKeyAsync on this closed window.
            Closed += (_, _) =>
            {
                if (_connectedHandler != null) ServiceHost.Session.Connected -= _connectedHandler;
            };
        }

        private async System.Threading.Tasks.Task InitAsync()
        {
            if (ServiceHost.Session.IsConnected)
                await LoadStoreThenShowKeyAsync();
            else
            {
                ConnectPanel.Visibility = Visibility.Visible;
                KeyPanel.Visibility = Visibility.Collapsed;
            }
        }

        private async System.Threading.Tasks.Task LoadStoreThenShowKeyAsync()
        {
            // A null result leaves the user on the connect panel with an error and a re-enabled
            // button, so they can reconnect and try again.
            var store = await ServiceHost.Api.TryGetStoreInfoAsync();
            if (store == null)
            {
                ConnectPanel.Visibility = Visibility.Visible;
                ConnectButton.IsEnabled = true;
                ConnectStatus.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
                ConnectStatus.Text = "تعذّر قراءة بيانات المتجر. حاول إعادة الربط.";
                return;
            }
            // The name falls back in order: the store's own name, then the name already held by
            // the session, then a fixed default label.
            _storeId = store.Id; _storeName = string.IsNullOrWhiteSpace(store.Name) ? ServiceHost.Session.StoreName ?? "متجري" : store.Name;
            ServiceHost.Session.SetStoreName(_storeName);
            StoreNameText.Text = _storeName;
            ConnectPanel.Visibility = Visibility.Collapsed; KeyPanel.Visibility = Visibility.Visible;
            // A previously cached key is prefilled so the user does not have to type it again.
            var cached = ServiceHost.License.CachedKey;
            if (!string.IsNullOrWhiteSpace(cached)) KeyBox.Text = cached;
            KeyBox.Focus();
        }

        // ── الربط ──
        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            ConnectButton.IsEnabled = false;
            ConnectStatus.Foreground = (System.Windows.Media.Brush)FindResource("AccentBrush");
            ConnectStatus.Text = "في انتظار الموافقة في المتصفح...";
            if (_connectedHandler != null) ServiceHost.Session.Connected -= _connectedHandler;   // محاولة سابقة ما كملتش
            // Dispatcher.Invoke runs the body on this window's UI thread, because it changes
            // controls.
            _connectedHandler = () => Dispatcher.Invoke(async () =>
            {
                // The handler unsubscribes itself before loading, so a repeated Connected event
                // does not load the store a second time.
                if (_connectedHandler != null) { ServiceHost.Session.Connected -= _connectedHandler; _connectedHandler = null; }
                await LoadStoreThenShowKeyAsync();
            });
            ServiceHost.Session.Connected += _connectedHandler;
            try { ServiceHost.Session.BeginConnect(); }
            catch (System.Exception ex)
            {
                // If BeginConnect throws, the button is re-enabled so the user can start another
                // attempt.
                ConnectButton.IsEnabled = true;
                ConnectStatus.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
                ConnectStatus.Text = "تعذّر بدء الربط: " + ex.Message;
            }
        }

        // ── التفعيل ──
        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            // The checks run in order: busy, then an empty key, then no store, and each one
            // returns before any network call.
            if (_busy) return;
            var key = KeyBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(key)) { ShowKeyStatus("اكتب مفتاح التفعيل أولًا.", false); return; }
            if (_storeId == 0) { ShowKeyStatus("لازم تربط المتجر أولًا.", false); return; }

            // _busy is set before the await, so clicks during activation are ignored until the
            // finally block clears it.
            _busy = true; ActivateButton.IsEnabled = false; ShowKeyStatus("جارٍ التفعيل...", true);
            try
            {
                var result = await ServiceHost.License.ActivateAsync(key, _storeId.ToString(), _storeName);
                // DialogResult true tells the ShowDialog caller that activation succeeded; any
                // failure keeps the window open and shows the message.
                if (result.Ok) { DialogResult = true; Close(); }
                else ShowKeyStatus("❌ " + result.Message, false);
            }
            catch (System.Exception ex) { ShowKeyStatus("❌ " + ex.Message, false); }
            finally { _busy = false; ActivateButton.IsEnabled = true; }
        }

        private void RequestKey_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute = true makes the OS open the URL in the default browser, because
                // a URL cannot be started as an executable.
                Process.Start(new ProcessStartInfo(ServiceHost.Profile.KeyPageUrl) { UseShellExecute = true });
                ShowKeyStatus("فتحنا صفحة المفتاح في المتصفح، سجّل دخول " + AppText.Platform + " وانسخ مفتاحك.", true);
            }
            catch (System.Exception ex) { ShowKeyStatus("تعذّر فتح المتصفح: " + ex.Message, false); }
        }

        /// <summary>
        /// good picks AccentBrush for progress or success, and DangerBrush otherwise.
        /// </summary>
        private void ShowKeyStatus(string text, bool good)
        {
            KeyStatus.Foreground = (System.Windows.Media.Brush)FindResource(good ? "AccentBrush" : "DangerBrush");
            KeyStatus.Text = text;
        }
    }
}
