using MelveRo.Core.Abstractions;
using MelveRo.Core.Models;

namespace MelveRo.Core.Services.Import;

/// <summary>
/// المزامنة التلقائية («مزامنة تلقائية» في صفحة الاستيراد): طول ما النافذة الرئيسية مفتوحة بيفحص كل شوية
/// المواقع المفعّل لها المزامنة واللي آخر مزامنة لها أقدم من فترتها، ويزامن كل واحد زي «مزامنة الجديد»:
/// نفس أقسام المصدر المنقولة (أو الكل)، والجديد مخفي للمراجعة، بمحرّك خاص بيه عشان تحليل الصفحة ما يتلمسش.
/// </summary>
public sealed class ImportAutoSync
{
    private static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(10);

    private readonly IStoreApi _api;
    private readonly ImportRegistry _registry;
    private readonly AiTranslator _ai;
    private CancellationTokenSource? _cts;

    public ImportAutoSync(IStoreApi api, ImportRegistry registry, AiTranslator ai)
    {
        _api = api;
        _registry = registry;
        _ai = ai;
    }

    public void Start()
    {
        Stop();
        _cts = new CancellationTokenSource();
        _ = LoopAsync(_cts.Token);
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        try
        {
            while (true)
            {
                await Task.Delay(CheckEvery, ct);
                await RunDueAsync(ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    private static bool IsDue(ImportedSite site)
        => site.AutoSyncEnabled
           && (site.LastSyncedAt is not DateTime last
               || DateTime.Now - last >= TimeSpan.FromHours(site.AutoSyncIntervalHours > 0 ? site.AutoSyncIntervalHours : 24));

    /// <summary>يزامن المواقع المستحقّة؛ الفشل يتسجّل ويتعاد في الفحص الجاي.</summary>
    public async Task RunDueAsync(CancellationToken ct)
    {
        foreach (var site in _registry.Sites.Where(IsDue).ToList())
        {
            try
            {
                var engine = new ImportEngine(_api, _registry, _ai);
                var store = await engine.AnalyzeAsync(site.Source, ct);
                var catIds = site.CategoryMap.Keys.Select(long.Parse).ToList();
                if (catIds.Count == 0) catIds = store.Categories.Select(c => c.Id).ToList();
                var options = site.SyncOptions ?? new ImportOptions();
                options.DryRun = false;
                await engine.ImportAsync(catIds, null, "hidden", options.UpdateExisting, site.Name, options.FetchSecondLang, null,
                    ServiceHost.License.CurrentMaxProducts(), options, _ => { }, ct);
                site.LastSyncedAt = DateTime.Now;
                _registry.Save();
                Logger.Log($"مزامنة تلقائية: تمت لـ {site.Name}");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { Logger.Log($"مزامنة تلقائية: فشلت لـ {site.Name}، {ex.Message}"); }
        }
    }
}
