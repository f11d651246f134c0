namespace MelveRo.Core.Services.LiveChat;

// نماذج خادم المحادثات؛ مفاتيح JSON بصيغة snake_case كما يقرأها LiveChatClient.

public sealed class ChatStatus
{
    /// <summary>"connected" = القناة متصلة.</summary>
    public string Status { get; set; } = "";
}

public sealed class WidgetSettings
{
    public bool Enabled { get; set; }
    /// <summary>"message" | "hide".</summary>
    public string OfflineMode { get; set; } = "";
}

public sealed class ChatConversation
{
    public string Id { get; set; } = "";
    public string? ChannelThreadId { get; set; }
    public string? AssignedTo { get; set; }
    public string? AssignedName { get; set; }
    public string Channel { get; set; } = "";
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public string? LastText { get; set; }
    /// <summary>open | resolved.</summary>
    public string Status { get; set; } = "";
    public int Unread { get; set; }
    /// <summary>آخر نشاط (ms).</summary>
    public long LastAt { get; set; }
}

public sealed class ChatMessage
{
    public long Seq { get; set; }
    public string Id { get; set; } = "";
    public long CreatedAt { get; set; }
    public string? Text { get; set; }
    public string? SenderName { get; set; }
    /// <summary>"out" = من الوكيل.</summary>
    public string Direction { get; set; } = "";
    /// <summary>text | image | sticker | voice | audio | video | file.</summary>
    public string Type { get; set; } = "";
    /// <summary>اسم ملف المرفق على الخادم.</summary>
    public string? MediaUrl { get; set; }
    public string? ChannelMsgId { get; set; }
    public string? ReplySnippet { get; set; }
    /// <summary>المدة بالثواني (صوت/فيديو).</summary>
    public double? Duration { get; set; }
}

public sealed class MessagesResult
{
    public List<ChatMessage> Messages { get; set; } = new();
    public bool HasMoreOlder { get; set; }
    public bool HasMoreNewer { get; set; }
}

public sealed class ChatVisitor
{
    public string ThreadId { get; set; } = "";
    public string DisplayName { get; set; } = "";
}

public sealed class VisitorsResult
{
    public List<ChatVisitor> Visitors { get; set; } = new();
}

public sealed class SearchHit
{
    public string ConversationId { get; set; } = "";
    public long Seq { get; set; }
    public long CreatedAt { get; set; }
    public string Direction { get; set; } = "";
    public string? SenderName { get; set; }
    public string? CustomerName { get; set; }
    public string Text { get; set; } = "";
}

public sealed class SearchResult
{
    public List<SearchHit> Results { get; set; } = new();
}

public sealed class ChatAgent
{
    public string AgentId { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>عدد المحادثات المفتوحة عنده.</summary>
    public int Load { get; set; }
}

public sealed class ChatNote
{
    public string? Author { get; set; }
    public long CreatedAt { get; set; }
    public string Text { get; set; } = "";
}
