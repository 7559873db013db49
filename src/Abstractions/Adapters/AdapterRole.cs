namespace ProtocolConversion.Abstractions.Adapters;

/// <summary>适配器在转换实例中的角色。</summary>
public enum AdapterRole
{
    /// <summary>北向：只上报收到的消息。</summary>
    Source,

    /// <summary>南向：只接收实例路由来的消息并发送。</summary>
    Sink,

    /// <summary>双向：兼具 Source 与 Sink。</summary>
    Duplex,
}
