using System.Collections.ObjectModel;

namespace MelveRo.Core.Services;

/// <summary>
/// أحداث المتجر التشغيلية القادمة من بثّ المنصة (الأحدث أولاً)، وعدّاد غير المقروء منها.
/// كل حدث — حتى الصامت — يُبلغ الصفحات المفتوحة عبر SyncHint لتحدّث صفوفها.
/// </summary>
public sealed class StoreEvents
{
    private readonly LicenseEventStream _stream;
    private string _key = "";
    private string _storeId = "";

    public StoreEvents(LicenseEventStream stream) => _stream = stream;

    public ObservableCollection<StoreEventDto> Items { get; } = new();

    /// <summary>عدد التنبيهات (غير الصامتة) منذ آخر فتح لصفحة التنبيهات.</summary>
    public int Unseen { get; private set; }

    public event Action<StoreEventDto>? SyncHint;
    public event Action? UnseenChanged;

    /// <summary>يبدأ البثّ لمفتاح المتجر.</summary>
    public void Start(string key, string storeId)
    {
        _key = key;
        _storeId = storeId;
        _stream.Start(key, storeId);
    }

    public void Stop() => _stream.Stop();

    /// <summary>حدث من البثّ: يُضاف أولاً (مرة واحدة لكل معرّف) ويُبلغ به؛ false لو كان عنده.</summary>
    public bool Add(StoreEventDto e)
    {
        if (Items.Any(i => i.Id == e.Id)) return false;
        Items.Insert(0, e);
        if (!e.Silent)
        {
            Unseen++;
            UnseenChanged?.Invoke();
        }
        SyncHint?.Invoke(e);
        return true;
    }

    public Task MarkAllSeenAsync()
    {
        Unseen = 0;
        UnseenChanged?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>يعيد الاتصال بالبثّ فتصل الأحداث الفائتة من المنصة (المكرّر منها يُتجاهل).</summary>
    public Task CatchUpAsync()
    {
        if (_key.Length > 0) _stream.Start(_key, _storeId);
        return Task.CompletedTask;
    }
}
