using MelveRo.Core;
using MelveRo.Core.Models;
using MelveRo.Core.Models.Write;
using MelveRo.Core.Services;
using MelveRo.Core.Services.Seo;
using MelveRo.Stubs;
using Xunit;

namespace MelveRo.Tests;

/// <summary>The AI jobs through AiTranslator and AiSettingsStore as ServiceHost joins them, on the provider stand-ins.</summary>
public sealed class AiTests : IAsyncLifetime
{
    private Harness _h = null!;

    public async Task InitializeAsync()
    {
        _h = await Harness.StartAsync(PlatformProfile.Salla);
        await _h.ConnectSallaAsync();
    }

    public async Task DisposeAsync() => await _h.DisposeAsync();

    /// <summary>Saves the settings as AiSettingsPage does; on Linux DPAPI refuses the file but the store keeps them.</summary>
    private static void UseProvider(string provider, string key)
    {
        try { ServiceHost.AiSettings.Save(new AiSettings { Provider = provider, ApiKey = key }); }
        catch (PlatformNotSupportedException) { }
    }

    [Theory]
    [InlineData("claude", "sk-ant-test")]
    [InlineData("openai", "sk-test")]
    [InlineData("gemini", "AIzaTest")]
    public async Task Each_job_parses_the_providers_reply(string provider, string key)
    {
        UseProvider(provider, key);
        var ai = ServiceHost.AiTranslator;
        var ct = CancellationToken.None;

        Assert.Equal(("EN[عباية كريب]", "EN[<p>قماش كريب</p>]"), await ai.TranslateToEnglishAsync("عباية كريب", "<p>قماش كريب</p>", ct));

        var fixedFields = await ai.NormalizeBilingualAsync("ZIPPERED TOTE", "<p>حقيبة</p>", "", "", ct);
        Assert.Equal(new AiTranslator.BilingualContent("عربي: ZIPPERED TOTE", "ZIPPERED TOTE", "<p>حقيبة</p>", "EN[<p>حقيبة</p>]"), fixedFields);

        var content = await ai.GenerateProductContentAsync("مبخرة نحاس", "", ct);
        Assert.Equal(("مبخرة نحاس | تسوّق الآن", "<p>مبخرة نحاس بجودة مختارة لعملائنا.</p>"), (content.MetaTitle, content.DescriptionAr));

        await ServiceHost.Api.CreateProductAsync(new ProductWrite { Name = "عطر عود كمبودي", Price = 300 });
        var profile = await StoreProfile.BuildAsync(ServiceHost.Api, "متجر رونق", ct);
        var seo = await ai.GenerateStoreSeoAsync(profile.ToPromptText(), "", ct);
        Assert.Equal("متجر رونق", seo.Title);
        Assert.Contains("كمبودي", seo.Keywords);
        Assert.Equal("★ عنوان منتج", await ai.RewriteTitleAsync("عنوان   منتج", "", ct));
    }

    [Fact]
    public async Task A_refused_request_surfaces_the_providers_message()
    {
        UseProvider("claude", "wrong-key");

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            ServiceHost.AiTranslator.TranslateToEnglishAsync("عباية", "", CancellationToken.None));

        Assert.Equal("Claude رفض الطلب (401): invalid x-api-key", ex.Message);
    }

    [Fact]
    public async Task No_key_means_no_call()
    {
        Assert.False(ServiceHost.AiTranslator.IsConfigured);

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            ServiceHost.AiTranslator.GenerateProductContentAsync("عباية", "", CancellationToken.None));

        Assert.Contains("أضِف المفتاح", ex.Message);
        Assert.Equal(0, _h.Stub<AiStub>().Calls);
    }
}
