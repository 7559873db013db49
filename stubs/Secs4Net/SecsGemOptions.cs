// Secs4Net 库的替身（stand-in），见 README。

namespace Secs4Net;

/// <summary>HSMS 连接选项；时间参数均为毫秒。</summary>
public sealed class SecsGemOptions
{
    public ushort DeviceId { get; set; }

    public bool IsActive { get; set; }

    public string IpAddress { get; set; } = "127.0.0.1";

    public int Port { get; set; }

    /// <summary>应答超时；0 表示不限。</summary>
    public int T3 { get; set; }

    /// <summary>Active 模式两次建连之间的间隔。</summary>
    public int T5 { get; set; }

    /// <summary>Active 模式等待 Select.rsp 的超时；0 表示不限。</summary>
    public int T6 { get; set; }

    /// <summary>仅保存，替身不使用。</summary>
    public int T7 { get; set; }

    /// <summary>仅保存，替身不使用。</summary>
    public int T8 { get; set; }

    /// <summary>仅保存，替身不使用。</summary>
    public int LinkTestInterval { get; set; }
}
