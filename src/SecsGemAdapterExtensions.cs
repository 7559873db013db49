/*
 * Registers a SECS/GEM adapter on a conversion instance builder. It creates options carrying the
 * given name, lets the callback adjust them, and passes a new adapter with those options and the
 * optional logger to AddAdapter.
 */
using Microsoft.Extensions.Logging;
using ProtocolConversion.Core.Instances;

namespace ProtocolConversion.Protocol.SecsGem;

/// <summary>SECS/GEM 协议适配器与转换骨架的装配扩展。</summary>
public static class SecsGemAdapterExtensions
{
    /// <summary>添加一个 SECS/GEM（HSMS）双向适配器。</summary>
    /// <param name="builder">转换实例骨架构建器。</param>
    /// <param name="name">适配器名称，必须在骨架内唯一。</param>
    /// <param name="configure">用于配置适配器选项的回调。</param>
    public static ConversionInstanceBuilder AddSecsGem(
        this ConversionInstanceBuilder builder,
        string name,
        Action<SecsGemAdapterOptions>? configure = null,
        ILogger<SecsGemAdapter>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(builder);

        var options = new SecsGemAdapterOptions { Name = name };
        configure?.Invoke(options);
        // Reapplied after the callback so the name argument wins even if configure changed Name.
        options.Name = name;

        return builder.AddAdapter(new SecsGemAdapter(options, logger));
    }
}
