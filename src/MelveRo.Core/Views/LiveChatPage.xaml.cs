/*
 * Drives the live website chat screen: it loads conversations and present visitors from the shared
 * LiveChatClient, filters and pages them locally, and opens one conversation at a time in a
 * seq-windowed message list that grows up or down as the agent scrolls. Realtime pushes arrive
 * through the client's Changed and Event callbacks, are moved onto the dispatcher, and refresh the
 * list, the viewers strip and the typing line. _currentId is the shared anchor: every async load
 * remembers the id it started with and drops its result if another conversation was opened
 * meanwhile. Side panels add notes, quick replies kept in a local JSON file, voice playback,
 * message search and an order lookup by phone cached per conversation.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MelveRo.Core.Services;
using MelveRo.Core.Services.Auth;
using MelveRo.Core.Services.LiveChat;

namespace MelveRo.Core.Views;

/// صفحة المحادثات المباشرة (شات الموقع).
public partial class LiveChatPage : Page
{
    /// بطاقة موظف متّصل في شريط الزوّار الحاضرين.
    public sealed class ViewerVM
    {
        /// <summary>
        /// Initial is the first character of the agent's trimmed name, or a question mark when the
        /// name is blank; Tip joins name and role for the tooltip.
        /// </summary>
        public string Initial { get; init; } = "";
        public string Tip { get; init; } = "";
    }

    /// نتيجة بحث في الرسائل.
    public sealed class SearchHitVM
    {
        /// <summary>
        /// SearchResult_Click uses Seq and ConversationId to open the conversation and load the
        /// window around this message; the other fields are display text.
        /// </summary>
        public long Seq { get; init; }
        public string ConversationId { get; init; } = "";
        public string Customer { get; init; } = "";
        public string Snippet { get; init; } = "";
        public string DateText { get; init; } = "";
    }

    /// <summary>
    /// Filled only from "conv-presence" events for the open conversation, with the current agent
    /// left out; cleared whenever another conversation is opened.
    /// </summary>
    private readonly ObservableCollection<ViewerVM> _viewers = new();

    /// من يكتب الآن في المحادثة الحالية: المعرّف ← (الاسم، وقت آخر حدث). يُمسح التخميل دون تجديد.
    private readonly Dictionary<string, (string Name, DateTime At)> _typing = new();
    /// <summary>
    /// Created lazily by HandleTyping; ticks every second to drop typing entries older than five
    /// seconds and stops itself once none remain.
    /// </summary>
    private DispatcherTimer? _typingExpire;
    /// <summary>
    /// Debounce timer for this agent's own typing: every keystroke restarts it, and 2.5 seconds
    /// without one sends typing=false.
    /// </summary>
    private DispatcherTimer? _typingStop;
    /// <summary>
    /// Time the last typing=true was sent; set back to DateTime.MinValue after the stop event so
    /// the next keystroke sends at once.
    /// </summary>
    private DateTime _lastTypingSent;

    /// الرسالة التي يُردّ عليها: (معرّفها في القناة، مقتطف منها).
    private (string? Id, string Snippet)? _reply;

    /// ذاكرة مؤقّتة للصور.
    private readonly Dictionary<string, ImageSource> _imgCache = new();
    /// مشغّل الصوتيات + ذاكرة مؤقّتة للملفات المحمَّلة.
    private readonly MediaPlayer _audio = new();
    /// <summary>
    /// Maps a media URL to its temp-file path so a replayed voice message is not downloaded again;
    /// an entry is reused only while the file still exists.
    /// </summary>
    private readonly Dictionary<string, string> _audioCache = new();
    /// <summary>
    /// Original duration label of the playing message, put back when playback stops or ends,
    /// because the progress timer overwrites DurationText with "position / duration".
    /// </summary>
    private string _audioTotalText = "";
    /// <summary>
    /// The message currently loaded into _audio; comparing by reference decides whether a play
    /// click toggles pause or starts another track.
    /// </summary>
    private MsgVM? _audioVm;
    /// <summary>
    /// 200 ms progress timer, created on first playback and reused for later messages.
    /// </summary>
    private DispatcherTimer? _audioTimer;

    /// عناصر القائمة الحالية (تواريخ + رسائل).
    private readonly ObservableCollection<object> _items = new();

    /// رسائل المحادثة المعروضة.
    private readonly List<MsgVM> _msgs = new();
    /// <summary>
    /// Seq of the first and last message in _msgs; they are the cursors passed to GetMessagesAsync
    /// when fetching older or newer pages.
    /// </summary>
    private long _oldestSeq;
    private long _newestSeq;
    /// <summary>
    /// Taken from the server's last response; scrolling near an edge loads more only while the
    /// matching flag is true.
    /// </summary>
    private bool _hasMoreOlder;
    private bool _hasMoreNewer;
    /// <summary>
    /// Keep at most one older and one newer load in flight; set before the request and cleared in
    /// finally.
    /// </summary>
    private bool _loadingOlder;
    private bool _loadingNewer;

    private readonly ObservableCollection<SearchHitVM> _searchResults = new();
    /// <summary>
    /// Cancelled on every keystroke in the message search box, so only the latest query can fill
    /// the results.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// Source of the emoji picker; it is split into text elements rather than chars so
    /// multi-code-point glyphs stay whole.
    /// </summary>
    private static readonly string Emojis =
        "😀😃😄😁😆😅😂🤣🙂🙃😉😊😇🥰😍😘😗😙😚😋😛😝😜🤪🤨🧐🤓😎🥳🤩😏😒😞😔😟😕🙁☹️😣😖😫😩🥺😢😭😤😠😡🤬🤯😳🥵🥶😱😨😰😥😓🤗🤔🤭🤫🤥😶😐😑😬🙄😯😦😧😮😲🥱😴🤤😪😵🤐🥴🤢🤮🤧😷🤒🤕🤑🤠" +
        "👍👎👌✌️🤞🤟🤘👏🙌🙏💪👋🤝☝️✋🖐️🖖👊🤛🤜" +
        "❤️🧡💛💚💙💜🖤🤍💔❣️💕💞💓💗💖💘💝💯🔥⭐🌟✨✅❌❓❗💰🎉🎊🎁📦🛒📞📱📷🎥🎙️";
    /// <summary>
    /// Set once the picker buttons exist, so reopening the popup does not add them again.
    /// </summary>
    private bool _emojiBuilt;
    private readonly MainWindow _main;
    /// <summary>
    /// Shared client from ServiceHost; the page subscribes to its events in OnLoaded and
    /// unsubscribes on Unloaded.
    /// </summary>
    private readonly LiveChatClient _client = ServiceHost.LiveChat;
    /// <summary>
    /// Current page of filtered conversations, rebuilt by ApplyFilter from _raw.
    /// </summary>
    private readonly ObservableCollection<ConvVM> _convos = new();
    /// <summary>
    /// All present visitors except those already tied to a conversation; _visPaged holds the
    /// current page of them.
    /// </summary>
    private readonly List<ChatVisitor> _visitorsAll = new();
    private readonly ObservableCollection<ChatVisitor> _visPaged = new();
    /// <summary>
    /// Unfiltered list from the last successful GetConversationsAsync; filtering, paging and
    /// lookups by id all read from here.
    /// </summary>
    private readonly List<ChatConversation> _raw = new();
    private readonly ObservableCollection<QuickReplyVM> _quick = new();
    private readonly ObservableCollection<AgentComboVM> _agents = new();

    /// <summary>
    /// Zero-based page indexes; reset to 0 on a filter or search change and clamped to the valid
    /// range when rendering.
    /// </summary>
    private int _convPage;
    private int _visPage;
    /// <summary>
    /// Number of visitors without a conversation, shown in the status chip.
    /// </summary>
    private int _onlineCount;
    private const int ConvPageSize = 25;
    private const int VisPageSize = 20;
    /// <summary>
    /// True while SetAssigneeText sets the combo from code, so AssignCombo_Changed does not send
    /// that selection back to the server.
    /// </summary>
    private bool _suppressAssign;
    /// <summary>
    /// Polls connection status every 2.5 seconds while the page is loaded.
    /// </summary>
    private readonly DispatcherTimer _statusTimer;
    /// <summary>
    /// Id of the open conversation, or null when none is open; compared after awaits to throw away
    /// results for a conversation no longer shown.
    /// </summary>
    private string? _currentId;
    private ChatConversation? _current;
    private bool _connected;
    /// <summary>
    /// Plays the same role as _suppressAssign for the open and resolved radio buttons set in
    /// SyncStatusButtons.
    /// </summary>
    private bool _suppressStatus;

    /// بيانات سلّة لكل محادثة (ذاكرة مؤقّتة).
    private readonly Dictionary<string, SallaProfile?> _sallaCache = new();
    /// <summary>
    /// Summary shown in the store panel. In _sallaCache a missing key means "not looked up yet",
    /// while a null value means "looked up, no usable customer".
    /// </summary>
    private sealed class SallaProfile
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// The server's Total when it is positive, otherwise the number of orders in the returned
        /// page.
        /// </summary>
        public int OrdersCount { get; set; }
        public string TotalSpent { get; set; } = "";
        public string Phone { get; set; } = "";
        public List<SallaOrderVM> Orders { get; set; } = new();
        /// معرّف عميل سلّة إن وُجد.
        public long? SallaCustomerId { get; set; }
    }
    /// <summary>
    /// ApplyFilter recognises "unread", "mine", "unassigned" and "resolved"; "visitors" switches
    /// the left list to the visitor view, and any other value shows every scoped conversation.
    /// </summary>
    private string _filter = "all";
    private string _search = "";

    public LiveChatPage(MainWindow main)
    {
        _main = main;
        InitializeComponent();

        // Each list is bound once here; later code only changes the contents of these collections,
        // so the bindings stay live.
        ConvList.ItemsSource = _convos;
        VisitorsList.ItemsSource = _visPaged;
        MsgList.ItemsSource = _items;
        SearchResults.ItemsSource = _searchResults;
        ViewersList.ItemsSource = _viewers;
        QuickList.ItemsSource = _quick;
        AssignCombo.ItemsSource = _agents;
        // Runs before the page is shown and may create the quick-reply file with a starter set.
        LoadQuick();

        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        // RefreshStatusAsync catches its own request failure, so a network error does not escape
        // the tick handler.
        _statusTimer.Tick += async (_, _) => await RefreshStatusAsync();

        // MediaEnded resets the playing bubble; the audio timer also calls EndAudio near the end
        // in case this event does not arrive.
        _audio.MediaEnded += (_, _) => EndAudio();

        Loaded += OnLoaded;
        // On unload the page stops polling, detaches from client events so a hidden page no longer
        // reacts to pushes, stops audio, and sends a view message with a null conversation id
        // without waiting for it.
        Unloaded += (_, _) =>
        {
            _statusTimer.Stop();
            _client.Changed -= OnRealtime;
            _client.Event -= OnLiveEvent;
            StopAudio();
            _ = _client.SendWsAsync(new JsonObject { ["type"] = "view", ["conversationId"] = null });
        };
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Removing before adding means a repeated Loaded never leaves duplicate handlers on the
        // shared client.
        _client.Changed -= OnRealtime;
        _client.Changed += OnRealtime;
        _client.Event -= OnLiveEvent;
        _client.Event += OnLiveEvent;
        // Asks the client to restart its realtime connection before the first loads run.
        _client.RestartRealtime();

        _statusTimer.Start();
        // Status goes first so the empty panel text reflects connectivity; visitors come last
        // because RefreshVisitorsAsync uses _raw to hide visitors who already have a conversation.
        await RefreshStatusAsync();
        await LoadConvosAsync();
        await RefreshVisitorsAsync();
    }

    /// يجلب قائمة الزوّار الحاضرين (متصفّحون لم يتحدّثوا بعد) من الخادم.
    private async Task RefreshVisitorsAsync()
    {
        List<ChatVisitor> all;
        // A failed request keeps the previous visitor list and count.
        try { all = await _client.GetVisitorsAsync(); } catch { return; }

        // الزوّار الذين لديهم محادثة لا يُعرضون هنا — المحادثة أولى وأوضح.
        var withConv = new HashSet<string>(_raw.Select(c => c.ChannelThreadId).Where(t => !string.IsNullOrEmpty(t)));
        _visitorsAll.Clear();
        _visitorsAll.AddRange(all.Where(v => !withConv.Contains(v.ThreadId)));

        _onlineCount = _visitorsAll.Count;
        UpdateTopChip();

        // In other views only the count and chip change; the visitor list is redrawn only when it
        // is showing.
        if (_filter == "visitors")
            RenderVisitorsPage();
    }

    private void RenderVisitorsPage()
    {
        var total = _visitorsAll.Count;
        // Ceiling division with a floor of one page: 41 visitors at 20 per page gives (41 + 19) /
        // 20 = 3 pages, and 0 visitors still gives 1 page so the clamp below has a valid range.
        var pages = Math.Max(1, (total + VisPageSize - 1) / VisPageSize);
        // The clamp also corrects an index pushed past the end by NextPage_Click or left over
        // after the list shrank.
        _visPage = Math.Clamp(_visPage, 0, pages - 1);

        _visPaged.Clear();
        foreach (var v in _visitorsAll.Skip(_visPage * VisPageSize).Take(VisPageSize))
            _visPaged.Add(v);

        ConvScroll.Visibility = Visibility.Collapsed;
        VisitorsScroll.Visibility = Visibility.Visible;
        NoConvos.Visibility = Visibility.Collapsed;
        VisitorsEmpty.Visibility = total == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdatePager(total, pages, _visPage);
    }

    /// يحدّث شريط الترقيم أسفل القائمة حسب العدد الإجمالي للصفحة الحالية.
    private void UpdatePager(int total, int pages, int page)
    {
        // The pager is hidden when everything fits on one page; the text shows a one-based page
        // number.
        PagerBar.Visibility = pages > 1 ? Visibility.Visible : Visibility.Collapsed;
        PageText.Text = $"صفحة {page + 1} من {pages}";
        PrevBtn.IsEnabled = page > 0;
        NextBtn.IsEnabled = page < pages - 1;
    }

    private void PrevPage_Click(object sender, RoutedEventArgs e)
    {
        if (_filter == "visitors")
        {
            if (_visPage > 0) { _visPage--; RenderVisitorsPage(); }
            return;
        }
        if (_convPage > 0) { _convPage--; ApplyFilter(); }
    }

    private void NextPage_Click(object sender, RoutedEventArgs e)
    {
        // The index is raised without a bound check here; RenderVisitorsPage and ApplyFilter clamp
        // it to the last page.
        if (_filter == "visitors") { _visPage++; RenderVisitorsPage(); return; }
        _convPage++; ApplyFilter(); // يُحدّ الفهرس داخل ApplyFilter حسب عدد النتائج الفعلي
    }

    private async void Visitor_Click(object sender, MouseButtonEventArgs e)
    {
        // The clicked element's Tag carries the visitor.
        if (sender is not FrameworkElement fe || fe.Tag is not ChatVisitor v) return;
        ChatConversation? conv;
        // Asks the server for a conversation on the visitor's thread; a null result ends the click
        // without a message.
        try { conv = await _client.OpenVisitorAsync(v.ThreadId, v.DisplayName); }
        catch (Exception ex) { _main.ShowToast("تعذّر بدء المحادثة: " + ex.Message, false); return; }
        if (conv == null) return;

        // Reloading first puts the conversation into _raw and the list, so OpenConvAsync can mark
        // it selected.
        await LoadConvosAsync();                // حتى تظهر في القائمة
        await OpenConvAsync(conv);
    }

    // ---------------------------------------------------------------- الوقت الفعلي

    private void OnRealtime()
    {
        // BeginInvoke runs the handler on the UI thread whatever thread raised the callback.
        Dispatcher.BeginInvoke(new Func<Task>(async () =>
        {
            await LoadConvosAsync();
            if (_currentId == null) return;
            // Within 8 pixels of the bottom counts as following the chat, e.g. ScrollableHeight
            // 1000 and offset 995. The latest page is reloaded only then and only when no newer
            // messages are pending, because a full reload replaces the window and would lose a
            // scrolled-up or search-anchored view.
            var stickToBottom = MsgScroll.VerticalOffset >= MsgScroll.ScrollableHeight - 8;
            if (!_hasMoreNewer && stickToBottom) await LoadMessagesAsync(_currentId, scroll: true);
        }));
    }

    /// أحداث لحظية: حضور المُشاهِدين + حالة «يكتب…».
    private void OnLiveEvent(string ev, JsonNode? data)
    {
        // Errors are logged instead of thrown, since this runs as a dispatcher callback.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try { OnLiveEventCore(ev, data); }
            catch (Exception ex) { Logger.Log("محادثات: حدث لحظي «" + ev + "» بشكل غير متوقّع، " + ex.Message); }
        }));
    }

    private void OnLiveEventCore(string ev, JsonNode? data)
    {
        var obj = data as JsonObject;
        switch (ev)
        {
            case "conv-presence":
                // Presence for any other conversation is ignored; the strip always describes the
                // open one.
                if ((obj?["conversationId"]?.ToString()) != _currentId) return;
                _viewers.Clear();
                if (obj?["agents"] is JsonArray arr)
                {
                    foreach (var el in arr)
                    {
                        if (el is not JsonObject a) continue;
                        // The current agent is skipped so the strip lists only the other viewers.
                        if ((a["agentId"]?.ToString() ?? "") == _client.CurrentAgentId) continue;
                        var name = a["name"]?.ToString() ?? "موظف";
                        var role = a["role"]?.ToString() ?? "";
                        _viewers.Add(new ViewerVM
                        {
                            Initial = name.Trim().Length > 0 ? name.Trim()[..1] : "؟",
                            Tip = string.IsNullOrWhiteSpace(role) ? name : (name + " · " + role)
                        });
                    }
                }
                break;

            case "typing":
                HandleTyping(obj);
                break;

            case "note":
                // A note event reloads notes only when it is for the open conversation.
                if ((obj?["conversationId"]?.ToString()) == _currentId && _currentId != null)
                    _ = LoadNotesAsync(_currentId);
                break;

            case "visitors":
                _ = RefreshVisitorsAsync();
                break;
        }
    }

    private void HandleTyping(JsonObject? d)
    {
        if (d == null) return;
        if (d["conversationId"]?.ToString() != _currentId) return;
        // Customer events share the key "customer"; agent events are keyed by agentId, and an
        // event with neither gives an empty key.
        var who = (d["source"]?.ToString() == "customer") ? "customer" : (d["agentId"]?.ToString() ?? "");
        if (who.Length > 0 && who == _client.CurrentAgentId) return; // كتابتي أنا
        var name = d["name"]?.ToString() ?? "أحدهم";
        // A missing or non-boolean typing value is treated as false.
        bool on = false; try { on = d["typing"]?.GetValue<bool>() ?? false; } catch { }
        // typing=true adds the entry or refreshes its timestamp; typing=false removes it at once
        // without waiting for expiry.
        if (on) _typing[who] = (name, DateTime.Now); else _typing.Remove(who);
        RefreshTyping();
        // The expiry timer is created once and restarted whenever any entry remains.
        _typingExpire ??= CreateTypingExpire();
        if (_typing.Count > 0) _typingExpire.Start();
    }

    /// انتهاء التخميل في العميل: يُمسح من لم يُجدّد «يكتب…» خلال 5 ثوانٍ.
    private DispatcherTimer CreateTypingExpire()
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        t.Tick += (_, _) =>
        {
            // Entries whose last event is more than five seconds old are removed; an entry stamped
            // at 10.0 s is dropped on a tick at 16.0 s.
            var stale = _typing.Where(kv => (DateTime.Now - kv.Value.At).TotalSeconds > 5).Select(kv => kv.Key).ToList();
            foreach (var k in stale) _typing.Remove(k);
            if (stale.Count > 0) RefreshTyping();
            if (_typing.Count == 0) t.Stop();
        };
        return t;
    }

    private void RefreshTyping()
    {
        if (_typing.Count == 0) { TypingText.Visibility = Visibility.Collapsed; return; }
        // Distinct collapses senders with the same display name into one; names are joined with an
        // Arabic comma.
        var names = string.Join("، ", _typing.Values.Select(v => v.Name).Distinct());
        TypingText.Text = names + " يكتب الآن…";
        TypingText.Visibility = Visibility.Visible;
    }

    // ---------------------------------------------------------------- حالة الاتصال والمحادثات

    private async Task RefreshStatusAsync()
    {
        ChatStatus? s = null;
        // A failed request leaves s null, which counts as offline below.
        try { s = await _client.GetStatusAsync(); } catch { }
        _connected = s?.Status == "connected";
        UpdateTopChip();
        // The empty panel text is changed only while no conversation is open, because otherwise
        // that panel is hidden.
        if (_currentId == null)
        {
            var offline = s == null;
            EmptyTitle.Text = offline ? "لا اتصال بخادم المحادثات" : "اختر محادثة";
            EmptyHint.Text = offline
                ? "تأكّد من الإنترنت. ولتفعيل شات الموقع انسخ كود التضمين من إعدادات القنوات."
                : "اختر محادثة من القائمة لعرضها والرد عليها.";
            EmptyLinkBtn.Visibility = offline ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void UpdateTopChip()
    {
        // The chip shows the disconnected text when status polling did not report "connected",
        // whatever the visitor count.
        if (!_connected)
        {
            StatusText.Text = "غير متصل بالخادم";
            StatusDot.Fill = new SolidColorBrush(Color.FromRgb(248, 113, 113));
            return;
        }
        StatusText.Text = $"متصلون الآن ({_onlineCount})";
        // A fixed colour when visitors are online, otherwise the theme's muted brush.
        StatusDot.Fill = _onlineCount > 0
            ? new SolidColorBrush(Color.FromRgb(52, 168, 83))
            : (Brush)FindResource("MutedBrush");
    }

    private void Settings_Click(object sender, RoutedEventArgs e) => _main.ShowChannelsSettings();

    private void Filter_Checked(object sender, RoutedEventArgs e)
    {
        // Only radio buttons with a string Tag act as filters.
        if (sender is not RadioButton { Tag: string tag }) return;
        _filter = tag;
        _convPage = 0;
        _visPage = 0;
        // Checked can fire before the page is loaded; the choice is recorded and OnLoaded does the
        // first render.
        if (!IsLoaded) return;
        if (tag == "visitors")
        {
            // The cached visitors are drawn immediately, then a fresh list is fetched and drawn
            // again.
            RenderVisitorsPage();
            _ = RefreshVisitorsAsync();
            return;
        }
        ApplyFilter();
    }

    private void Search_TextChanged(object sender, TextChangedEventArgs e)
    {
        _search = SearchBox.Text;
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(_search) ? Visibility.Visible : Visibility.Collapsed;
        _convPage = 0;
        // The conversation search box does not filter the visitor view.
        if (IsLoaded && _filter != "visitors") ApplyFilter();
    }

    /// المحادثات التي يحقّ للموظف الحالي رؤيتها.
    private IEnumerable<ChatConversation> ScopedConversations() =>
        ServiceHost.Employee.Current.ScopeChats(_raw, _client.CurrentAgentId, c => c.AssignedTo);

    private void ApplyFilter()
    {
        if (_filter == "visitors") { RenderVisitorsPage(); return; }

        // The employee's scope is applied first, then the filter, then the search; nothing runs
        // until ToList below.
        var list = ScopedConversations();
        list = _filter switch
        {
            "unread" => list.Where(c => c.Unread > 0),
            "mine" => list.Where(c => !string.IsNullOrEmpty(_client.CurrentAgentId) && c.AssignedTo == _client.CurrentAgentId),
            "unassigned" => list.Where(c => string.IsNullOrEmpty(c.AssignedTo)),
            "resolved" => list.Where(c => c.Status == "resolved"),
            _ => list
        };
        if (!string.IsNullOrWhiteSpace(_search))
        {
            // Case-insensitive substring match on customer name, phone or last message, with null
            // fields treated as empty.
            var s = _search.Trim();
            list = list.Where(c =>
                (c.CustomerName ?? "").Contains(s, StringComparison.OrdinalIgnoreCase) ||
                (c.CustomerPhone ?? "").Contains(s, StringComparison.OrdinalIgnoreCase) ||
                (c.LastText ?? "").Contains(s, StringComparison.OrdinalIgnoreCase));
        }

        var items = list.ToList();
        var total = items.Count;
        // With 51 conversations and 25 per page there are 3 pages; page index 2 shows items 50
        // onward, here just one.
        var pages = Math.Max(1, (total + ConvPageSize - 1) / ConvPageSize);
        _convPage = Math.Clamp(_convPage, 0, pages - 1);

        _convos.Clear();
        foreach (var c in items.Skip(_convPage * ConvPageSize).Take(ConvPageSize))
            _convos.Add(new ConvVM(c, c.Id == _currentId));

        ConvScroll.Visibility = Visibility.Visible;
        VisitorsScroll.Visibility = Visibility.Collapsed;
        VisitorsEmpty.Visibility = Visibility.Collapsed;
        NoConvos.Visibility = total == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdatePager(total, pages, _convPage);
    }

    private async Task LoadConvosAsync()
    {
        List<ChatConversation> list;
        // A failed request keeps the previous list on screen.
        try { list = await _client.GetConversationsAsync(); } catch { return; }

        _raw.Clear();
        _raw.AddRange(list);
        ApplyFilter();

        // _current is replaced by the fresh object so status and assignee reflect the server.
        // Claim_Click, AssignCombo_Changed and Status_Checked change nothing locally; their effect
        // shows only after a reload like this one.
        if (_currentId != null)
        {
            var cur = _raw.FirstOrDefault(c => c.Id == _currentId);
            if (cur != null)
            {
                _current = cur;
                SyncStatusButtons(cur.Status);
                SetAssigneeText(cur);
            }
        }
    }

    private void Conv_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is ConvVM vm)
            _ = OpenConvAsync(vm.C);
    }

    /// <summary>
    /// Opens c: resets per-conversation state, fills header and profile, loads messages (around
    /// jumpSeq when given), then loads agents, assignee, notes and the store panel, in that order.
    /// </summary>
    private async Task OpenConvAsync(ChatConversation c, long? jumpSeq = null)
    {
        _currentId = c.Id;
        _current = c;
        // The unread badge is cleared locally at once; with the "unread" filter active, the opened
        // conversation drops out of the list on the next line.
        c.Unread = 0;
        ApplyFilter();
        // A reply draft belongs to the previous conversation, so it is discarded.
        ClearReplyDraft();

        ThreadName.Text = c.CustomerName ?? "زائر";
        ThreadMeta.Text = c.CustomerPhone + " · " + ChannelLabel(c.Channel);
        EmptyPanel.Visibility = Visibility.Collapsed;
        ThreadPanel.Visibility = Visibility.Visible;
        ThreadActions.Visibility = Visibility.Visible;

        _viewers.Clear();
        _typing.Clear();
        RefreshTyping();
        // Tells the server which conversation this agent is viewing, which the server's presence
        // events then reflect.
        _ = _client.SendWsAsync(new JsonObject { ["type"] = "view", ["conversationId"] = c.Id });

        var name = string.IsNullOrWhiteSpace(c.CustomerName) ? "زائر" : c.CustomerName;
        ProfileAvatar.Text = name.Trim().Length > 0 ? name.Trim()[..1] : "؟";
        ProfileName.Text = name;
        ProfileSub.Text = ChannelLabel(c.Channel);
        ProfilePhone.Text = string.IsNullOrWhiteSpace(c.CustomerPhone) ? "—" : c.CustomerPhone;
        ProfileChannel.Text = ChannelLabel(c.Channel);
        SyncStatusButtons(c.Status);

        // jumpSeq comes from a search hit and loads a window around that message instead of the
        // newest page.
        if (jumpSeq is long seq) await LoadMessagesAroundAsync(c.Id, seq);
        else await LoadMessagesAsync(c.Id, scroll: true);
        ReplyBox.Focus();

        // Agents are loaded before SetAssigneeText so the combo can find and select the current
        // assignee.
        ReassignArea.Visibility = _client.IsSupervisor ? Visibility.Visible : Visibility.Collapsed;
        if (_client.IsSupervisor) await LoadAgentsAsync();
        SetAssigneeText(c);
        await LoadNotesAsync(c.Id);
        ShowSallaFor(c);
    }

    private async Task LoadAgentsAsync()
    {
        List<ChatAgent> agents;
        try { agents = await _client.GetAgentsAsync(); } catch { return; }
        _agents.Clear();
        foreach (var a in agents)
            _agents.Add(new AgentComboVM { AgentId = a.AgentId, Name = a.Name, Display = $"{a.Name} ({a.Load})" });
    }

    private void SetAssigneeText(ChatConversation c)
    {
        AssigneeText.Text = string.IsNullOrWhiteSpace(c.AssignedName) ? "غير مسند" : c.AssignedName;
        // The claim button is hidden only when the conversation is already assigned to this agent.
        var mine = !string.IsNullOrEmpty(_client.CurrentAgentId) && c.AssignedTo == _client.CurrentAgentId;
        ClaimBtn.Visibility = mine ? Visibility.Collapsed : Visibility.Visible;
        _suppressAssign = true;
        // Selects null when the assignee is not in the loaded agent list, e.g. an unassigned
        // conversation.
        AssignCombo.SelectedItem = _agents.FirstOrDefault(a => a.AgentId == c.AssignedTo);
        _suppressAssign = false;
    }

    private async void Claim_Click(object sender, RoutedEventArgs e)
    {
        if (_currentId == null) return;
        try { await _client.ClaimAsync(_currentId); }
        catch (Exception ex) { _main.ShowToast("تعذّر الاستلام: " + ex.Message, false); }
    }

    private async void AssignCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selections made from code and changes while no conversation is open.
        if (_suppressAssign || _currentId == null) return;
        if (AssignCombo.SelectedItem is not AgentComboVM a) return;
        try { await _client.AssignAsync(_currentId, a.AgentId, a.Name); }
        catch (Exception ex) { _main.ShowToast("تعذّر التعيين: " + ex.Message, false); }
    }

    private void SyncStatusButtons(string status)
    {
        _suppressStatus = true;
        // Any status other than "resolved" shows as open.
        if (status == "resolved") StatusResolvedBtn.IsChecked = true;
        else StatusOpenBtn.IsChecked = true;
        _suppressStatus = false;
    }

    private async void Status_Checked(object sender, RoutedEventArgs e)
    {
        // Skips changes made by SyncStatusButtons and clicks with no conversation open; the radio
        // button's Tag is sent as the new status.
        if (_suppressStatus || _currentId == null) return;
        if (sender is not RadioButton { Tag: string status }) return;
        try { await _client.SetConversationStatusAsync(_currentId, status); }
        catch (Exception ex) { _main.ShowToast("تعذّر تغيير الحالة: " + ex.Message, false); }
    }

    private static string ChannelLabel(string ch) => ch == "web" ? "شات الموقع" : ch;

    // ---------------------------------------------------------------- يكتب الآن…

    /// يُبلّغ الطرف الآخر (العميل في الموقع) إن كان الموظف يكتب. مجمَّع: حدث كل ثانيتين على الأكثر وتوقّف بعد 2.5ث من السكون.
    private void NotifyTyping()
    {
        // Sends typing=true at most once per two seconds: keystrokes at 0 s, 1 s and 2.5 s send at
        // 0 s and 2.5 s only. The stop timer is restarted on every call, so typing=false follows
        // 2.5 seconds after the last keystroke.
        if (_currentId == null) return;
        if ((DateTime.Now - _lastTypingSent).TotalSeconds > 2)
        {
            _lastTypingSent = DateTime.Now;
            _ = _client.SendWsAsync(new JsonObject { ["type"] = "typing", ["conversationId"] = _currentId, ["typing"] = true });
        }
        if (_typingStop == null)
        {
            _typingStop = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            _typingStop.Tick += (_, _) =>
            {
                _typingStop?.Stop();
                _lastTypingSent = DateTime.MinValue;
                if (_currentId != null) _ = _client.SendWsAsync(new JsonObject { ["type"] = "typing", ["conversationId"] = _currentId, ["typing"] = false });
            };
        }
        _typingStop.Stop();
        _typingStop.Start();
    }

    // ---------------------------------------------------------------- الرد

    private void Reply_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.DataContext is not MsgVM vm) return;
        // Text messages quote their text, image and media messages their chip label, anything else
        // a generic word; images are then always given the photo label.
        var snip = vm.HasText ? vm.Text : (vm.IsImage || vm.IsMediaChip ? vm.ChipLabel : "رسالة");
        if (vm.IsImage) snip = "📷 صورة";
        // Holds the channel id (possibly null) and the snippet until SendAsync reads and clears
        // them.
        _reply = (vm.ChannelMsgId, snip ?? "");
        ReplyDraftText.Text = snip;
        ReplyDraftBar.Visibility = Visibility.Visible;
        ReplyBox.Focus();
    }

    private void CancelReply_Click(object sender, RoutedEventArgs e) => ClearReplyDraft();

    private void ClearReplyDraft()
    {
        _reply = null;
        ReplyDraftBar.Visibility = Visibility.Collapsed;
        ReplyDraftText.Text = "";
    }

    // ---------------------------------------------------------------- الملاحظات (لوحة تحرير المحادثة)

    private async Task LoadNotesAsync(string id)
    {
        List<ChatNote> notes;
        // A failed request shows an empty notes list rather than an error.
        try { notes = await _client.GetNotesAsync(id); }
        catch { notes = new List<ChatNote>(); }
        var list = new List<NoteVM>();
        foreach (var n in notes)
        {
            var author = string.IsNullOrEmpty(n.Author) ? "الوكيل" : n.Author;
            // Millisecond Unix time in local time; zero or negative leaves the time empty.
            var when = n.CreatedAt > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(n.CreatedAt).LocalDateTime.ToString("yyyy/MM/dd HH:mm") : "";
            list.Add(new NoteVM { Text = n.Text, Meta = author + " · " + when });
        }
        // A new list replaces ItemsSource on each load, since NoteVM does not raise change events.
        NotesList.ItemsSource = list;
        NoNotes.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void AddNote_Click(object sender, RoutedEventArgs e) => await AddNoteAsync();
    /// <summary>
    /// Only Enter adds a note; the task is not awaited and AddNoteAsync reports its own failures.
    /// </summary>
    private void Note_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) _ = AddNoteAsync(); }

    private async Task AddNoteAsync() {
        var t = NoteBox.Text.Trim();
        // The box is cleared and keeps focus before the request, so several notes can be typed in
        // a row; the list reloads after a successful save.
        if (t.Length == 0 || _currentId == null) return;
        NoteBox.Clear();
        NoteBox.Focus(); // تبقى مفتوحة لكتابة ملاحظات متتالية دون فقد التركيز
        try { await _client.AddNoteAsync(_currentId, t); await LoadNotesAsync(_currentId); }
        catch (Exception ex) { _main.ShowToast("تعذّر حفظ الملاحظة: " + ex.Message, false); }
    }

    // ---------------------------------------------------------------- ميدجت سلة (الطلبات والمبيعات للعميل)

    private void ShowSallaFor(ChatConversation c)
    {
        SallaBusy.Visibility = Visibility.Collapsed;
        SallaResult.Visibility = Visibility.Collapsed;
        SallaNone.Visibility = Visibility.Collapsed;

        // A cached null shows the no-customer message; a cached profile is drawn without a new
        // request.
        if (_sallaCache.TryGetValue(c.Id, out var p))
        {
            if (p == null) SallaNone.Visibility = Visibility.Visible;
            else RenderSalla(p);
            SallaLookupBtn.Content = "🔄 تحديث بيانات " + AppText.Platform;
        }
        else
        {
            SallaLookupBtn.Content = "🔎 ابحث عن العميل في " + AppText.Platform;
            // بحث تلقائي إن توفّر هاتف — وإلا يبقى الزر يدعو إلى البحث يدوياً.
            if (!string.IsNullOrWhiteSpace(c.CustomerPhone)) _ = LookupSallaAsync(c);
        }
    }

    private async void SallaLookup_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        // Removing the entry forces a fresh lookup instead of the cached one.
        _sallaCache.Remove(_current.Id);
        await LookupSallaAsync(_current);
    }

    private async Task LookupSallaAsync(ChatConversation c)
    {
        // Keeps only digits, so "+1 (555) 010-9999" becomes "15550109999"; fewer than six digits
        // is cached as no customer without a request.
        var phone = System.Text.RegularExpressions.Regex.Replace(c.CustomerPhone ?? "", @"\D", "");
        if (phone.Length < 6)
        {
            _sallaCache[c.Id] = null;
            if (_currentId == c.Id) { SallaResult.Visibility = Visibility.Collapsed; SallaNone.Visibility = Visibility.Visible; }
            return;
        }
        // Panel changes happen only while this conversation is still open.
        if (_currentId == c.Id) { SallaBusy.Visibility = Visibility.Visible; SallaNone.Visibility = Visibility.Collapsed; SallaResult.Visibility = Visibility.Collapsed; }

        SallaProfile? profile = null;
        var failed = false;
        try
        {
            // Requests one page of orders with the digits-only phone; every figure below is built
            // from this page alone.
            var page = await ServiceHost.Api.ListOrdersAsync(1, 50, null, phone);
            if (page.Items.Count > 0)
            {
                // The currency of the first order is used for the sum; amounts 120.5 and 79.5 give
                // "200" followed by the currency, since the 0.## format drops trailing zeros.
                var currency = page.Items[0].Currency;
                var spent = page.Items.Sum(o => o.TotalAmount);
                var fields = page.Items[0].CustomerName;
                // The six orders with the highest Id are shown, newest first when ids grow over
                // time.
                var orders = page.Items.OrderByDescending(o => o.Id).Take(6).Select(o => new SallaOrderVM
                {
                    Ref = o.RefText, StatusName = o.StatusName, Total = o.TotalText, Date = o.DateText
                }).ToList();
                profile = new SallaProfile
                {
                    Name = !string.IsNullOrWhiteSpace(fields) ? fields : (c.CustomerName ?? ""),
                    OrdersCount = page.Total > 0 ? page.Total : page.Items.Count,
                    TotalSpent = $"{spent:0.##} {currency}",
                    Orders = orders,
                    Phone = phone
                };
                // إن وُجد العميل نحفظ معرّفه ونربطه بالمحادثة.
                try
                {
                    // The customer search and link run only when orders were found; a failure here
                    // is ignored and the order summary is still shown.
                    var cust = (await ServiceHost.Api.ListCustomersAsync(phone, 5)).FirstOrDefault();
                    if (cust != null)
                    {
                        profile.SallaCustomerId = cust.Id;
                        await _client.LinkSallaAsync(c.Id, cust.Id.ToString(), cust.Name, c.CustomerPhone);
                    }
                }
                catch { }
            }
        }
        catch { profile = null; failed = true; }

        // A result is cached, including a null for no orders, only when the order request
        // succeeded; after a failure the next open tries again.
        if (!failed) _sallaCache[c.Id] = profile;   // الفشل مايتحفظش كـ«مفيش عميل»
        // After the awaits the panel may belong to another conversation, so the UI is left alone.
        if (_currentId != c.Id) return;          // تغيّرت المحادثة المفتوحة
        SallaBusy.Visibility = Visibility.Collapsed;
        SallaLookupBtn.Content = "🔄 تحديث بيانات " + AppText.Platform;
        if (profile == null) { SallaNone.Visibility = Visibility.Visible; SallaResult.Visibility = Visibility.Collapsed; }
        else RenderSalla(profile);
    }

    private void RenderSalla(SallaProfile p)
    {
        SallaNone.Visibility = Visibility.Collapsed;
        SallaResult.Visibility = Visibility.Visible;
        SallaOrdersCount.Text = p.OrdersCount.ToString();
        SallaTotalSpent.Text = p.TotalSpent;
        SallaOrders.ItemsSource = p.Orders;
    }

    private void SallaOpenOrders_Click(object sender, RoutedEventArgs e)
    {
        _main.GoToOrders();
    }

    // ---------------------------------------------------------------- الردود السريعة

    /// موضع ملف الردود السريعة في مجلّد بيانات التطبيق (لا يُزامَن بين أجهزة).
    private static string QuickPath => AppPaths.File("quick-replies.json");

    private void LoadQuick()
    {
        try
        {
            if (File.Exists(QuickPath))
            {
                // The file holds a JSON array of strings, one per reply.
                var items = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(QuickPath));
                if (items != null) foreach (var t in items) _quick.Add(new QuickReplyVM { Text = t });
            }
            else
            {
                // مجموعة أوّليّة الاستخدام عند أوّل تشغيل.
                foreach (var t in new[] { "أهلاً بيك 👋 كيف أقدر أساعدك؟", "لحظة واحدة من فضلك 🙏", "شكراً لتواصلك معنا 💚", "ممكن تبعتلي رقم الطلب؟" })
                    _quick.Add(new QuickReplyVM { Text = t });
                SaveQuick();
            }
        }
        catch { }
        UpdateQuickEmpty();
    }

    private void SaveQuick()
    {
        try
        {
            // The folder is created first so the write does not fail on a fresh install; errors
            // are ignored.
            Directory.CreateDirectory(Path.GetDirectoryName(QuickPath)!);
            File.WriteAllText(QuickPath, JsonSerializer.Serialize(_quick.Select(q => q.Text).ToList()));
        }
        catch { }
    }

    private void UpdateQuickEmpty() => NoQuick.Visibility = _quick.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    private void Quick_Click(object sender, RoutedEventArgs e)
    {
        // The current reply text is prefilled as a suggestion for a new quick reply.
        QuickNewBox.Text = ReplyBox.Text.Trim(); // اقتراح إضافة نص الرد الحالي
        QuickPopup.IsOpen = !QuickPopup.IsOpen;
    }

    private void QuickInsert_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not QuickReplyVM q) return;
        ReplyBox.Text = q.Text;
        ReplyBox.CaretIndex = ReplyBox.Text.Length;
        QuickPopup.IsOpen = false;
        ReplyBox.Focus();
    }

    private void QuickSave_Click(object sender, RoutedEventArgs e)
    {
        var t = QuickNewBox.Text.Trim();
        if (t.Length == 0) return;
        // An exact duplicate is not added, but the box is still cleared and the file saved.
        if (!_quick.Any(q => q.Text == t)) _quick.Add(new QuickReplyVM { Text = t });
        QuickNewBox.Clear();
        SaveQuick();
        UpdateQuickEmpty();
    }

    private void QuickDelete_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not QuickReplyVM q) return;
        _quick.Remove(q);
        SaveQuick();
        UpdateQuickEmpty();
    }

    // ---------------------------------------------------------------- الوسائط

    /// ينزّل صورة الرسالة ويعرضها في الفقاعة، مع ذاكرة مؤقّتة.
    private async Task LoadImageAsync(MsgVM vm)
    {
        if (string.IsNullOrEmpty(vm.MediaUrl)) return;
        // Cached by URL, so the same image in several bubbles or after a reload is decoded once.
        if (_imgCache.TryGetValue(vm.MediaUrl, out var cached)) { vm.Image = cached; return; }
        try
        {
            var bytes = await _client.GetMediaBytesAsync(vm.MediaUrl);
            if (bytes == null) return;
            var bmp = new BitmapImage();
            using var ms = new MemoryStream(bytes);
            bmp.BeginInit();
            // OnLoad decodes during EndInit so the stream can be disposed afterwards;
            // DecodePixelWidth 300 decodes at that width to save memory, and Freeze makes the
            // bitmap immutable and shareable.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.DecodePixelWidth = 300;
            bmp.StreamSource = ms;
            bmp.EndInit();
            bmp.Freeze();
            _imgCache[vm.MediaUrl] = bmp;
            vm.Image = bmp;
        }
        catch { }
    }

    /// ينزّل ملفاً غير مدعوم للعرض المباشر (فيديو/صوت/مستند) ويفتحه بتطبيق النظام الافتراضي.
    private async Task OpenMediaAsync(MsgVM vm)
    {
        if (string.IsNullOrEmpty(vm.MediaUrl)) return;
        try
        {
            var bytes = await _client.GetMediaBytesAsync(vm.MediaUrl);
            if (bytes == null) { _main.ShowToast("تعذّر تحميل الوسائط", false); return; }
            // The temp name is a fixed prefix plus the last segment of the URL, so the same URL
            // reuses and overwrites one file.
            var tmp = Path.Combine(Path.GetTempPath(), "mtchat_" + Path.GetFileName(vm.MediaUrl));
            await File.WriteAllBytesAsync(tmp, bytes);
            // UseShellExecute hands the file to the operating system, which opens it with the
            // default app for its type.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tmp) { UseShellExecute = true });
        }
        catch (Exception ex) { _main.ShowToast("تعذّر الفتح: " + ex.Message, false); }
    }

    private void Image_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is MsgVM vm)
            _ = OpenMediaAsync(vm);
    }

    /// يبني لوحة الرموز مرّة ثم يفتحها عند الضغط على زر الابتسامة.
    private void Emoji_Click(object sender, RoutedEventArgs e)
    {
        if (!_emojiBuilt)
        {
            // نقسّم السلسلة إلى عناقيد نصّية حتى تبقى الرموز متعدّدة الكود كاملة.
            var elements = StringInfo.GetTextElementEnumerator(Emojis);
            while (elements.MoveNext())
            {
                var glyph = (string)elements.Current;
                var btn = new Button
                {
                    // مكوّن الإيموجي الملوّن (مطلوب في WPF — الخط الطبيعي يعرضها أسود أحادي).
                    Content = new Emoji.Wpf.TextBlock { Text = glyph, FontSize = 20 },
                    Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                    Cursor = System.Windows.Input.Cursors.Hand, Padding = new Thickness(3), Margin = new Thickness(1)
                };
                // Each button captures its own glyph, since glyph is declared inside the loop.
                btn.Click += (_, _) => InsertEmoji(glyph);
                EmojiGrid.Children.Add(btn);
            }
            _emojiBuilt = true;
        }
        EmojiPopup.IsOpen = !EmojiPopup.IsOpen;
    }

    private void InsertEmoji(string emoji)
    {
        // Inserts at the caret and moves the caret past the inserted UTF-16 units, e.g. 2 for an
        // emoji outside the basic plane.
        var i = ReplyBox.CaretIndex;
        ReplyBox.Text = ReplyBox.Text.Insert(i, emoji);
        ReplyBox.CaretIndex = i + emoji.Length;
        ReplyBox.Focus();
    }

    /// فتح ملف الوسائط (فيديو/مستند) بزر الفتح في فقاعة الرسالة.
    private void MediaChip_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is MsgVM vm)
            _ = OpenMediaAsync(vm);
    }

    // ---------------------------------------------------------------- الرسائل الصوتية

    /// تشغيل/إيقاف الرسالة الصوتية. ينزّل الملف مرّة واحدة ويُحفظ مؤقتاً.
    private async void VoicePlay_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks on bubbles without a media URL.
        if ((sender as FrameworkElement)?.DataContext is not MsgVM vm || string.IsNullOrEmpty(vm.MediaUrl)) return;

        // Clicking the loaded message toggles pause and resume without reopening the file; after
        // EndAudio it plays again from the start.
        if (ReferenceEquals(_audioVm, vm))     // نفس الرسالة: تشغيل/إيقاف
        {
            if (vm.IsPlaying) { _audio.Pause(); vm.IsPlaying = false; _audioTimer?.Stop(); }
            else { _audio.Play(); vm.IsPlaying = true; _audioTimer?.Start(); }
            return;
        }

        // Another message: the current one is stopped and reset first.
        StopAudio();
        try
        {
            // Downloads when the URL is not cached or its temp file was deleted.
            if (!(_audioCache.TryGetValue(vm.MediaUrl, out var path) && File.Exists(path)))
            {
                var bytes = await _client.GetMediaBytesAsync(vm.MediaUrl);
                if (bytes == null) { _main.ShowToast("تعذّر تحميل الرسالة الصوتية", false); return; }
                path = Path.Combine(Path.GetTempPath(), "mtvoice_" + Path.GetFileName(vm.MediaUrl));
                await File.WriteAllBytesAsync(path, bytes);
                _audioCache[vm.MediaUrl] = path;
            }
            _audioVm = vm;
            _audioTotalText = vm.DurationText;
            _audio.Open(new Uri(path));
            _audio.Play();
            vm.IsPlaying = true;
            // The timer is created on first use and restarted for each new track.
            _audioTimer ??= CreateAudioTimer();
            _audioTimer.Start();
        }
        catch (Exception ex) { _main.ShowToast("تعذّر التشغيل: " + ex.Message, false); }
    }

    private DispatcherTimer CreateAudioTimer()
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        t.Tick += (_, _) =>
        {
            if (_audioVm == null) return;
            // NaturalDuration is unknown until the media has opened; dur stays 0 and nothing is
            // updated until then.
            var dur = _audio.NaturalDuration.HasTimeSpan ? _audio.NaturalDuration.TimeSpan.TotalSeconds : 0;
            var pos = _audio.Position.TotalSeconds;
            if (dur > 0)
            {
                // At 12 s of 48 s, Progress becomes 0.25 and the label "0:12 / 0:48".
                _audioVm.Progress = Math.Min(1, pos / dur);
                _audioVm.DurationText = Fmt(pos) + " / " + Fmt(dur);
                // Within 0.15 s of the end counts as finished.
                if (pos >= dur - 0.15) EndAudio();   // احتياط لو لم يصل MediaEnded
            }
        };
        return t;
    }

    /// <summary>
    /// Resets the bubble and stops the player but keeps the file open and _audioVm set, so the next
    /// click on this bubble replays it.
    /// </summary>
    private void EndAudio()
    {
        if (_audioVm != null) { _audioVm.IsPlaying = false; _audioVm.Progress = 0; _audioVm.DurationText = _audioTotalText; }
        _audioTimer?.Stop();
        try { _audio.Stop(); } catch { }
    }

    /// <summary>
    /// Unlike EndAudio, closes the media and forgets the message, so the next click on any bubble
    /// starts a new track.
    /// </summary>
    private void StopAudio()
    {
        _audioTimer?.Stop();
        if (_audioVm != null) { _audioVm.IsPlaying = false; _audioVm.Progress = 0; _audioVm.DurationText = _audioTotalText; }
        try { _audio.Stop(); _audio.Close(); } catch { }
        _audioVm = null;
    }

    /// <summary>
    /// Rounds to whole seconds and formats as minutes:seconds; 75.6 becomes 76 and "1:16".
    /// </summary>
    private static string Fmt(double sec) { var s = (int)Math.Round(sec); return $"{s / 60}:{s % 60:00}"; }

    // ---------------------------------------------------------------- الإرسال

    private void ToggleProfile_Click(object sender, RoutedEventArgs e)
    {
        if (_currentId == null) return;
        // The profile panel can be toggled only while a conversation is open.
        ProfilePanel.Visibility = ProfilePanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void Send_Click(object sender, RoutedEventArgs e) => await SendAsync();

    private void Reply_KeyDown(object sender, KeyEventArgs e)
    {
        // في TextBox متعدّد الأسطر نسمح بسطر جديد بـ (Shift+Enter) ونرسل بـ (Enter).
        var key = e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key;
        if (key == Key.Enter || key == Key.Return)
        {
            var mods = Keyboard.Modifiers;
            // Plain Enter sends and is marked handled so no newline is inserted; with Shift the
            // key goes through to the TextBox.
            if ((mods & ModifierKeys.Shift) == 0)
            {
                e.Handled = true;
                _ = SendAsync();
            }
        }
    }

    private void ReplyBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // الاتجاه يتبع النص المكتوب نفسه: عربي ← يمين، إنجليزي ← يسار (للردود السريعة والمكتوب).
        ReplyBox.FlowDirection = DetectDir(ReplyBox.Text);
        // An empty box, as after sending, sends no typing event.
        if (!string.IsNullOrEmpty(ReplyBox.Text)) NotifyTyping();   // «يكتب الآن…» للطرف الآخر
    }

    private async Task SendAsync()
    {
        var t = ReplyBox.Text.Trim();
        if (t.Length == 0 || _currentId == null) return;
        // Stops when the employee lacks edit rights on chat.
        if (ServiceHost.Employee.DenyAndWarn("chat", PermLevel.Edit)) return;
        // A read-only plan shows an explanation dialog instead of sending.
        if (ServiceHost.Plan.ChatReadOnly)
        {
            MessageDialog.Show("النسخة التجريبية تعرض المحادثات للمعاينة فقط بدون إرسال ردود.\n\nاشترك في التطبيق من متجرك في " + AppText.Platform + " لتفعيل الرد على العملاء.",
                "النسخة التجريبية", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The reply target is read before ClearReplyDraft wipes it.
        var rt = _reply?.Id;
        var rs = _reply?.Snippet;
        // The box is cleared before the request; the sent message is not added here and appears
        // only when messages are reloaded.
        ReplyBox.Clear();
        ReplyBox.Focus(); // نُبقي المشغّل جاهزاً للرسالة التالية
        ClearReplyDraft();
        try
        {
            await _client.SendAsync(_currentId, t, rt, rs);
        }
        catch (Exception ex)
        {
            _main.ShowToast("تعذّر الإرسال: " + ex.Message, false);
        }
    }

    // ---------------------------------------------------------------- العرض

    private MsgVM ToMsgVM(ChatMessage m)
    {
        // Theme brushes are looked up for every message; outgoing bubbles use the accent
        // background with a fixed dark foreground.
        var accent = (Brush)FindResource("AccentBrush");
        var alt = (Brush)FindResource("PanelAltBrush");
        var text = (Brush)FindResource("TextBrush");
        var dark = new SolidColorBrush(Color.FromRgb(0x06, 0x29, 0x30));

        // "out" messages are the agent side and sit on the right; everything else is the customer
        // side.
        bool fromMe = m.Direction == "out";
        var time = m.CreatedAt > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(m.CreatedAt).LocalDateTime.ToString("HH:mm") : "";
        var vm = new MsgVM
        {
            Seq = m.Seq, Id = m.Id, CreatedAt = m.CreatedAt, Text = m.Text ?? "",
            Meta = string.IsNullOrEmpty(m.SenderName) ? time : m.SenderName + " · " + time,
            Align = fromMe ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Bg = fromMe ? accent : alt, Fg = fromMe ? (Brush)dark : text,
            Flow = DetectDir(m.Text),
            MsgType = m.Type, MediaUrl = m.MediaUrl, ChannelMsgId = m.ChannelMsgId, ReplySnippet = m.ReplySnippet
        };
        // The image loads in the background; the bubble updates when Image is set and raises its
        // change event.
        if (vm.IsImage && !string.IsNullOrEmpty(vm.MediaUrl)) _ = LoadImageAsync(vm);
        // Duration is formatted with Fmt as seconds; a null or zero duration leaves the label
        // empty.
        if (vm.IsVoice && m.Duration is > 0) vm.DurationText = Fmt((double)m.Duration);
        return vm;
    }

    /// تسمية اليوم للفاصل: «اليوم» / «أمس» / تاريخ عربي.
    private static string DayLabel(long ms)
    {
        var d = DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime.Date;
        var now = DateTime.Today;
        if (d == now) return "اليوم";
        if (d == now.AddDays(-1)) return "أمس";
        // Older days use Arabic culture names for the weekday and month.
        return d.ToString("dddd d MMMM yyyy", new CultureInfo("ar"));
    }

    private void Render()
    {
        // Rebuilds the whole list and inserts a date separator whenever the local day changes
        // between consecutive messages.
        _items.Clear();
        DateTime? last = null;
        foreach (var vm in _msgs)
        {
            var d = DateTimeOffset.FromUnixTimeMilliseconds(vm.CreatedAt).LocalDateTime.Date;
            if (last != d) { _items.Add(new DateSepVM { Label = DayLabel(vm.CreatedAt) }); last = d; }
            _items.Add(vm);
        }
        // The "no messages" hint shows only when a conversation is open and has none.
        MsgEmptyHint.Visibility = (_currentId != null && _msgs.Count == 0) ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task LoadMessagesAsync(string id, bool scroll)
    {
        MessagesResult? r;
        try { r = await _client.GetMessagesAsync(id); }
        catch (Exception ex) { Logger.Log("تحميل الرسائل فشل: " + ex.Message); return; }
        // Results for a conversation that is no longer open are dropped.
        if (r == null || id != _currentId) return;

        _msgs.Clear();
        foreach (var m in r.Messages) _msgs.Add(ToMsgVM(m));
        _hasMoreOlder = r.HasMoreOlder;
        _hasMoreNewer = r.HasMoreNewer;
        // An empty result keeps the previous cursors.
        if (r.Messages.Count > 0) { _oldestSeq = r.Messages[0].Seq; _newestSeq = r.Messages[^1].Seq; }
        Render();
        // Loaded priority runs the scroll after layout, so ScrollToEnd sees the new height.
        if (scroll) Dispatcher.BeginInvoke(() => MsgScroll.ScrollToEnd(), DispatcherPriority.Loaded);
    }

    private async Task LoadOlderAsync()
    {
        if (_loadingOlder || _currentId == null) return;
        var id = _currentId;
        _loadingOlder = true;
        try
        {
            // _oldestSeq is the cursor for the page before the loaded window.
            var r = await _client.GetMessagesAsync(id, _oldestSeq);
            if (r == null || id != _currentId) return;
            // An empty page means nothing older exists.
            if (r.Messages.Count == 0) { _hasMoreOlder = false; return; }

            var added = r.Messages.Select(ToMsgVM).ToList();
            _msgs.InsertRange(0, added);
            _hasMoreOlder = r.HasMoreOlder;
            _oldestSeq = r.Messages[0].Seq;

            // Keeps the same message in view: with extent 2000 and offset 30, adding 600 pixels of
            // older messages moves the offset to 630 after layout.
            var before = MsgScroll.ExtentHeight;
            Render();
            Dispatcher.BeginInvoke(() => MsgScroll.ScrollToVerticalOffset(MsgScroll.VerticalOffset + (MsgScroll.ExtentHeight - before)), DispatcherPriority.Loaded);
        }
        catch (Exception ex) { Logger.Log("تحميل رسائل أقدم فشل: " + ex.Message); }
        finally { _loadingOlder = false; }
    }

    private async Task LoadNewerAsync()
    {
        if (_loadingNewer || _currentId == null) return;
        var id = _currentId;
        _loadingNewer = true;
        try
        {
            // _newestSeq is the cursor for the page after the loaded window; errors are ignored
            // and the flag cleared in finally.
            var r = await _client.GetMessagesAsync(id, null, _newestSeq);
            if (r == null || id != _currentId) return;
            if (r.Messages.Count == 0) { _hasMoreNewer = false; return; }

            _msgs.AddRange(r.Messages.Select(ToMsgVM));
            _hasMoreNewer = r.HasMoreNewer;
            _newestSeq = r.Messages[^1].Seq;
            Render();
        }
        catch { }
        finally { _loadingNewer = false; }
    }

    private void MsgScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Events with no scroll or extent change, such as a viewport resize, do not trigger loads.
        if (e.VerticalChange == 0 && e.ExtentHeightChange == 0) return;

        // تحميل تلقائي عند الوصول قرب الأعلى/الأسفل.
        if (MsgScroll.VerticalOffset <= 40 && _hasMoreOlder && !_loadingOlder)
            _ = LoadOlderAsync();
        else if (MsgScroll.VerticalOffset >= MsgScroll.ScrollableHeight - 40 && _hasMoreNewer && !_loadingNewer)
            _ = LoadNewerAsync();
    }

    // ---------------------------------------------------------------- بحث الرسائل

    private void SearchToggle_Click(object sender, RoutedEventArgs e)
    {
        var show = SearchOverlay.Visibility != Visibility.Visible;
        SearchOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // Opening the overlay resets the query, results and hint.
        if (show) { MsgSearchBox.Text = ""; _searchResults.Clear(); SearchHint.Text = "اكتب حرفين على الأقل للبحث."; MsgSearchBox.Focus(); }
    }

    private void SearchClose_Click(object sender, RoutedEventArgs e) => SearchOverlay.Visibility = Visibility.Collapsed;

    private async void MsgSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        var q = MsgSearchBox.Text.Trim();
        MsgSearchPlaceholder.Visibility = string.IsNullOrEmpty(MsgSearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        // Any earlier query is cancelled, including one still waiting out its delay.
        _searchCts?.Cancel();
        if (q.Length < 2) { _searchResults.Clear(); SearchHint.Text = "اكتب حرفين على الأقل للبحث."; return; }

        var cts = _searchCts = new CancellationTokenSource();
        try
        {
            // 300 ms debounce: another keystroke within that time cancels this query before any
            // request is sent.
            await Task.Delay(300, cts.Token);
            var hits = await _client.SearchMessagesAsync(q, cts.Token);
            if (cts.IsCancellationRequested) return;

            _searchResults.Clear();
            foreach (var h in hits)
            {
                var dt = h.CreatedAt > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(h.CreatedAt).LocalDateTime : default;
                var when = h.CreatedAt > 0 ? dt.ToString("yyyy/MM/dd HH:mm") : "";
                // Agent messages are labelled with the sender or a default title, customer
                // messages with the customer name or "visitor".
                var who = h.Direction == "out" ? (string.IsNullOrEmpty(h.SenderName) ? "المدير" : h.SenderName) : (h.CustomerName ?? "زائر");
                _searchResults.Add(new SearchHitVM
                {
                    ConversationId = h.ConversationId, Seq = h.Seq,
                    Customer = string.IsNullOrWhiteSpace(h.CustomerName) ? "زائر" : h.CustomerName,
                    Snippet = who + ": " + h.Text, DateText = when
                });
            }
            SearchHint.Text = _searchResults.Count == 0 ? "لا نتائج." : $"{_searchResults.Count} نتيجة";
        }
        catch (OperationCanceledException) { }
        catch { SearchHint.Text = "تعذّر البحث."; }
    }

    private async void SearchResult_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not SearchHitVM hit) return;
        SearchOverlay.Visibility = Visibility.Collapsed;
        // If the conversation is not loaded, the list is reloaded once before giving up with a
        // toast.
        var conv = _raw.FirstOrDefault(x => x.Id == hit.ConversationId);
        if (conv == null)
        {
            await LoadConvosAsync();
            conv = _raw.FirstOrDefault(x => x.Id == hit.ConversationId);
        }
        if (conv == null) { _main.ShowToast("تعذّر فتح المحادثة", false); return; }
        await OpenConvAsync(conv, hit.Seq);
    }

    /// تحميل نافذة حول رسالة معيّنة (للنقر على نتيجة بحث) ثم إبرازها والانتقال إليها.
    private async Task LoadMessagesAroundAsync(string id, long seq)
    {
        MessagesResult? r;
        // The fourth argument asks for a window around seq rather than older or newer than a
        // cursor.
        try { r = await _client.GetMessagesAsync(id, null, null, seq); } catch { return; }
        if (r == null || id != _currentId) return;

        _msgs.Clear();
        foreach (var m in r.Messages) _msgs.Add(ToMsgVM(m));
        _hasMoreOlder = r.HasMoreOlder;
        _hasMoreNewer = r.HasMoreNewer;
        if (r.Messages.Count > 0) { _oldestSeq = r.Messages[0].Seq; _newestSeq = r.Messages[^1].Seq; }
        Render();
        HighlightAndScrollTo(seq);
    }

    private void HighlightAndScrollTo(long seq)
    {
        // Nothing happens when the message is not in the loaded window.
        var target = _msgs.FirstOrDefault(m => m.Seq == seq);
        if (target == null) return;
        target.HighlightBrush = (Brush)FindResource("AccentBrush");
        Dispatcher.BeginInvoke(() =>
        {
            // Runs after layout; when no container exists for the item, no scroll happens.
            if (MsgList.ItemContainerGenerator.ContainerFromItem(target) is FrameworkElement fe)
                fe.BringIntoView();
        }, DispatcherPriority.Loaded);
        // The highlight is removed after 2.5 seconds by a one-shot timer.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        timer.Tick += (_, _) => { timer.Stop(); target.HighlightBrush = Brushes.Transparent; };
        timer.Start();
    }

    /// يحدّد اتجاه النص الكتابي نفسه (يمين/يسار) حسب أول حرف مسموع: إن كان عربياً فسطر
    /// من اليمين، وإن كان إنجليزياً فمن اليسار — بغضّ النظر عن لغة واجهة البرنامج. الأرقام والرموز
    /// المحايدة لا تغيّر الاتجاه.
    private static FlowDirection DetectDir(string? text)
    {
        // The first Arabic or Latin letter decides: "123 Hello" is left-to-right and "OK تمام" is
        // left-to-right; digits and symbols are skipped.
        var s = text ?? "";
        foreach (var ch in s)
        {
            // يمين: العربية (الأساسي والملحق والعرض).
            if (ch is >= '\u0600' and <= '\u06FF' or >= '\u0750' and <= '\u077F'
                or >= '\uFB50' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFF')
                return FlowDirection.RightToLeft;
            // يسار: اللاتيني.
            if (ch is >= 'A' and <= 'Z' or >= 'a' and <= 'z')
                return FlowDirection.LeftToRight;
        }
        // Empty text, or text with only neutral characters, is right-to-left.
        return FlowDirection.RightToLeft; // الافتراضي: الواجهة عربية
    }

    // ---------------------------------------------------------------- نماذج العرض

    /// عنصر في قائمة المحادثات.
    public sealed class ConvVM
    {
        /// <summary>
        /// Wraps a conversation; IsSelected is fixed at construction, while the other properties
        /// read C each time they are accessed.
        /// </summary>
        public ConvVM(ChatConversation c, bool selected = false)
        {
            C = c;
            IsSelected = selected;
        }

        public ChatConversation C { get; }
        public bool IsSelected { get; }
        public string Id => C.Id;
        /// <summary>
        /// Blank names show as "visitor", and Initial uses the first character of that text.
        /// </summary>
        public string CustomerName => !string.IsNullOrWhiteSpace(C.CustomerName) ? C.CustomerName : "زائر";
        public string LastText => C.LastText ?? "";
        public string Initial => CustomerName.Trim().Length > 0 ? CustomerName.Trim()[..1] : "؟";
        public int Unread => C.Unread;
        public bool HasUnread => C.Unread > 0;
        /// <summary>
        /// LastAt is millisecond Unix time shown as local hours and minutes; zero or negative shows
        /// nothing.
        /// </summary>
        public string TimeText => C.LastAt <= 0 ? "" : DateTimeOffset.FromUnixTimeMilliseconds(C.LastAt).LocalDateTime.ToString("HH:mm");
    }

    /// فاصل التاريخ بين رسائل الأيام.
    public sealed class DateSepVM
    {
        public string Label { get; set; } = "";
    }

    /// فقاعة رسالة.
    public sealed class MsgVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Only IsPlaying, Progress, DurationText, Image and HighlightBrush raise change events;
        /// the other properties are set once in ToMsgVM.
        /// </summary>
        private bool _playing;
        private double _progress;
        private ImageSource? _image;
        private Brush _highlight = Brushes.Transparent;
        private string _durationText = "";

        public event PropertyChangedEventHandler? PropertyChanged;

        public long Seq { get; set; }
        public string Id { get; set; } = "";
        public long CreatedAt { get; set; }
        public string Text { get; set; } = "";
        public string Meta { get; set; } = "";
        public HorizontalAlignment Align { get; set; }
        public Brush? Bg { get; set; }
        public Brush? Fg { get; set; }
        public FlowDirection Flow { get; set; } = FlowDirection.RightToLeft;
        public string MsgType { get; set; } = "text";
        public string? MediaUrl { get; set; }
        public string? ChannelMsgId { get; set; }
        public string? ReplySnippet { get; set; }

        public Brush HighlightBrush
        {
            get => _highlight;
            set { _highlight = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HighlightBrush))); }
        }

        public bool HasReply => !string.IsNullOrEmpty(ReplySnippet);
        public bool HasText => !string.IsNullOrEmpty(Text);
        /// <summary>
        /// Stickers render like images; "voice" and "audio" both get the player; "video" and "file"
        /// get the open-file chip.
        /// </summary>
        public bool IsImage => MsgType is "image" or "sticker";
        public bool IsVoice => MsgType is "voice" or "audio";
        public bool IsMediaChip => MsgType is "video" or "file";

        public string ChipLabel => MsgType switch
        {
            "video" => "🎥 فتح الفيديو",
            "file" => "📎 فتح الملف",
            _ => "📎 وسائط"
        };

        private void Ch(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        public bool IsPlaying
        {
            get => _playing;
            // Also raises the icon visibilities, since both derive from _playing.
            set { _playing = value; Ch(nameof(IsPlaying)); Ch(nameof(PlayIconVis)); Ch(nameof(PauseIconVis)); }
        }

        public Visibility PlayIconVis => _playing ? Visibility.Collapsed : Visibility.Visible;
        public Visibility PauseIconVis => _playing ? Visibility.Visible : Visibility.Collapsed;

        public double Progress
        {
            get => _progress;
            set { _progress = value; Ch(nameof(Progress)); }
        }

        public string DurationText
        {
            get => _durationText;
            set { _durationText = value; Ch(nameof(DurationText)); }
        }

        public ImageSource? Image
        {
            get => _image;
            set { _image = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Image))); }
        }
    }

    public sealed class NoteVM
    {
        public string Text { get; set; } = "";
        public string Meta { get; set; } = "";
    }

    public sealed class QuickReplyVM
    {
        public string Text { get; set; } = "";
    }

    public sealed class AgentComboVM
    {
        public string AgentId { get; set; } = "";
        public string Name { get; set; } = "";
        public string Display { get; set; } = "";
        /// <summary>
        /// The combo displays Display because ToString returns it.
        /// </summary>
        public override string ToString() => Display;
    }

    public sealed class SallaOrderVM
    {
        public string Ref { get; set; } = "";
        public string StatusName { get; set; } = "";
        public string Total { get; set; } = "";
        public string Date { get; set; } = "";
    }
}
