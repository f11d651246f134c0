using System.Text.Json.Nodes;
using MelveRo.Core;
using MelveRo.Core.Services.LiveChat;
using Xunit;

namespace MelveRo.Tests;

/// <summary>The chat inbox through LiveChatClient as ServiceHost joins it, on the live chat stand-in.</summary>
public sealed class ChatTests : IAsyncLifetime
{
    private Harness _h = null!;
    private LiveChatClient _chat = null!;

    public async Task InitializeAsync()
    {
        _h = await Harness.StartAsync(PlatformProfile.Salla);
        _chat = ServiceHost.LiveChat;
        _chat.SetBaseUrl(_h.BaseUrl + "/chat");
    }

    public async Task DisposeAsync() => await _h.DisposeAsync();

    [Fact]
    public async Task Conversations_list_and_a_sent_message_reads_back_with_paging_and_is_pushed_live()
    {
        var pushed = new TaskCompletionSource<JsonNode?>();
        var connected = new TaskCompletionSource();
        _chat.RealtimeState += on => { if (on) connected.TrySetResult(); };
        _chat.Event += (ev, data) => { if (ev == "message") pushed.TrySetResult(data); };
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));

        var list = await _chat.GetConversationsAsync();
        Assert.Equal(new[] { ("c2", "resolved"), ("c1", "open") }, list.Select(c => (c.Id, c.Status)));
        Assert.Equal(("نورة العتيبي", 2, "whatsapp"), (list[1].CustomerName, list[1].Unread, list[1].Channel));

        await _chat.SendAsync("c1", "رقم التتبع SMSA123", replyTo: "m3", replySnippet: "وهل فيه رقم تتبع؟");

        var data = await pushed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("c1", "رقم التتبع SMSA123"), (data!["conversationId"]!.ToString(), data["message"]!["text"]!.ToString()));
        var latest = await _chat.GetMessagesAsync("c1", limit: 2);
        Assert.Equal(new[] { "تمام، وهل فيه رقم تتبع؟", "رقم التتبع SMSA123" }, latest.Messages.Select(m => m.Text));
        Assert.Equal(("out", "وهل فيه رقم تتبع؟"), (latest.Messages[^1].Direction, latest.Messages[^1].ReplySnippet));
        Assert.True(latest.HasMoreOlder);
        var older = await _chat.GetMessagesAsync("c1", before: latest.Messages[0].Seq, limit: 10);
        Assert.Equal(2, older.Messages.Count);
        Assert.False(older.HasMoreOlder);
        Assert.True(older.HasMoreNewer);
    }

    [Fact]
    public async Task Notes_status_and_assignment_change_the_conversation()
    {
        var note = await _chat.AddNoteAsync("c1", "العميلة تنتظر رقم التتبع");
        Assert.Equal("العميلة تنتظر رقم التتبع", (await _chat.GetNotesAsync("c1")).Single().Text);
        Assert.True(note.CreatedAt > 0);

        await _chat.SetConversationStatusAsync("c1", "resolved");
        Assert.Equal("resolved", (await _chat.GetConversationsAsync()).Single(c => c.Id == "c1").Status);
        await _chat.SetConversationStatusAsync("c1", "open");

        await _chat.AssignAsync("c1", "emp-1", "سارة");
        var c1 = (await _chat.GetConversationsAsync()).Single(c => c.Id == "c1");
        Assert.Equal(("open", "emp-1", "سارة"), (c1.Status, c1.AssignedTo, c1.AssignedName));
        Assert.Equal(1, (await _chat.GetAgentsAsync()).Single(a => a.AgentId == "emp-1").Load);
    }

    [Fact]
    public async Task Search_finds_a_message_and_opening_a_visitor_creates_a_conversation()
    {
        var hit = Assert.Single(await _chat.SearchMessagesAsync("كمبودي"));
        Assert.Equal(("c2", "in", "زائر"), (hit.ConversationId, hit.Direction, hit.CustomerName));

        var visitor = Assert.Single(await _chat.GetVisitorsAsync());
        var opened = await _chat.OpenVisitorAsync(visitor.ThreadId, "ضيف الموقع");

        Assert.Equal(("web", "web-7781", "open", "ضيف الموقع"), (opened.Channel, opened.ChannelThreadId, opened.Status, opened.CustomerName));
        Assert.Contains(await _chat.GetConversationsAsync(), c => c.Id == opened.Id);
        Assert.Empty(await _chat.GetVisitorsAsync());
    }

    [Fact]
    public async Task Widget_settings_enable_and_offline_mode_round_trip()
    {
        await _chat.SetWidgetEnabledAsync(false);
        await _chat.SetWidgetOfflineModeAsync("hide");

        var settings = await _chat.GetWidgetSettingsAsync();
        Assert.Equal((false, "hide"), (settings.Enabled, settings.OfflineMode));
        Assert.Equal("connected", (await _chat.GetStatusAsync()).Status);
    }
}
