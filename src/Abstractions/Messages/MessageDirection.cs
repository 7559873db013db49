namespace ProtocolConversion.Abstractions.Messages;

/// <summary>消息方向。</summary>
public enum MessageDirection
{
    /// <summary>由适配器从外部接收。</summary>
    Incoming,

    /// <summary>由适配器向外部发送。</summary>
    Outgoing,
}
