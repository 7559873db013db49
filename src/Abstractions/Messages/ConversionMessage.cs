/*
 * Carries one message between adapters. Each message gets a fresh ID and a UTC timestamp, plus
 * optional correlation and source metadata, a byte payload that is decoded as UTF-8 only when
 * PayloadText is read, and string headers.
 */
using System.Text;

namespace ProtocolConversion.Abstractions.Messages;

/// <summary>在各协议适配器之间流转的统一消息。</summary>
public sealed class ConversionMessage
{
    /// <summary>
    /// The ordinal comparer makes header keys case-sensitive, so "Stream" and "stream" are separate
    /// entries; SetHeader overwrites an existing key.
    /// </summary>
    private readonly Dictionary<string, string> _headers = new(StringComparer.Ordinal);

    /// <summary>消息 ID，每条消息新建。</summary>
    public Guid MessageId { get; } = Guid.NewGuid();

    /// <summary>关联 ID：应答携带其请求的关联 ID。</summary>
    public Guid? CorrelationId { get; set; }

    /// <summary>消息方向。</summary>
    public MessageDirection Direction { get; set; }

    /// <summary>来源协议，如 "SECS/GEM"。</summary>
    public string? SourceProtocol { get; set; }

    /// <summary>来源端点，如 "127.0.0.1:5000"。</summary>
    public string? SourceEndpoint { get; set; }

    /// <summary>载荷的内容类型。</summary>
    public string? ContentType { get; set; }

    /// <summary>消息时间戳。</summary>
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>消息载荷，默认为空。</summary>
    public byte[] Payload { get; set; } = [];

    /// <summary>按 UTF-8 读取的载荷文本。</summary>
    public string PayloadText => Encoding.UTF8.GetString(Payload);

    /// <summary>设置 Header。</summary>
    public void SetHeader(string key, string value) => _headers[key] = value;

    /// <summary>读取 Header；不存在时为 null。</summary>
    public string? GetHeader(string key) => _headers.GetValueOrDefault(key);
}
