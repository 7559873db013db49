// Secs4Net 库的替身（stand-in），见 README。

namespace Secs4Net;

/// <summary>SECS 消息：Stream、Function、W 位、名称与数据项。</summary>
public sealed class SecsMessage(byte s, byte f, bool replyExpected)
{
    public byte S { get; } = s;

    public byte F { get; } = f;

    public bool ReplyExpected { get; } = replyExpected;

    public string? Name { get; set; }

    public Item? SecsItem { get; set; }

    /// <summary>日志用的简短形式，如 <c>'S1F1' W AreYouThere</c>。</summary>
    public override string ToString() => $"'S{S}F{F}'{(ReplyExpected ? " W" : string.Empty)} {Name}".TrimEnd();
}
