namespace ProtocolConversion.Protocol.SecsGem;

/// <summary>
/// SECS/GEM（HSMS）协议适配器的选项。<para/>
/// 时间参数均为秒；适配器在装配时会转换为毫秒交给 Secs4Net。
/// </summary>
public sealed class SecsGemAdapterOptions
{
    /// <summary>适配器名称，必须在 <see cref="ConversionInstance"/> 内唯一。</summary>
    public string Name { get; set; } = "secs-gem";

    /// <summary>HSMS Device ID。</summary>
    public ushort DeviceId { get; set; }

    /// <summary>本地 IP 地址（Active 模式下为目标地址，Passive 模式下为监听绑定地址）。</summary>
    public string IpAddress { get; set; } = "127.0.0.1";

    /// <summary>
    /// TCP port: the target port in Active mode, the listening port in Passive mode.
    /// </summary>
    public int Port { get; set; } = 5000;

    /// <summary><c>true</c> 为 Active（主动建连），<c>false</c> 为 Passive（被动接收）。</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>Reply 超时 T3（秒）。</summary>
    public int T3 { get; set; } = 45;

    /// <summary>连接分离超时 T5（秒）。</summary>
    public int T5 { get; set; } = 10;

    /// <summary>链路测试应答超时 T6（秒）。</summary>
    public int T6 { get; set; } = 5;

    /// <summary>TCP 建连超时 T7（秒）。</summary>
    public int T7 { get; set; } = 10;

    /// <summary>Inter-character 超时 T8（秒）。</summary>
    public int T8 { get; set; } = 5;

    /// <summary>链路测试周期（秒）。</summary>
    public int LinkTestInterval { get; set; }

    /// <summary>
    /// 是否以 SML 文本作为消息载荷；false 时 Payload 使用本项目定义的 JSON 表达（可逆）。
    /// </summary>
    public bool UseSmlPayload { get; set; }

    /// <summary>是否将应答消息作为主消息事件上报（默认 true）。关闭时应答只用于内部闭环。</summary>
    public bool EmitSecondaryMessages { get; set; } = true;
}
