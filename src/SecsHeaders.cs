namespace ProtocolConversion.Protocol.SecsGem;

/// <summary>SECS 适配器在 <see cref="ProtocolConversion.Abstractions.Messages.ConversionMessage"/> 中使用的通用 Header 键。</summary>
public static class SecsHeaders
{
    /// <summary>SECS Stream 号。</summary>
    public const string Stream = "SECS.Stream";

    /// <summary>SECS Function 号。</summary>
    public const string Function = "SECS.Function";

    /// <summary>是否等待对端应答（取值 "true"/"false"）。</summary>
    public const string ReplyExpected = "SECS.ReplyExpected";

    /// <summary>SECS 消息名称。</summary>
    public const string Name = "SECS.Name";

    /// <summary>适配器内部的消息 ID，用于关联请求/应答。</summary>
    public const string MessageId = "SECS.MessageId";

    /// <summary>Payload 编码方式：<c>JSON</c> 或 <c>SML</c>。</summary>
    public const string Encoding = "SECS.Encoding";

    /// <summary>SECS 消息名称（SxFy），如 "S1F13"。</summary>
    public const string SF = "SECS.SF";
}
