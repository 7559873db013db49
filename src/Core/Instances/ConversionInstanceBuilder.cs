/*
 * Collects adapters with distinct names and builds the instance from a copy of the list, so
 * adapters added after Build never reach an instance that was already built.
 */
using Microsoft.Extensions.Logging;
using ProtocolConversion.Abstractions.Adapters;

namespace ProtocolConversion.Core.Instances;

/// <summary>转换实例骨架构建器。</summary>
public sealed class ConversionInstanceBuilder
{
    private readonly List<ProtocolAdapterBase> _adapters = [];

    /// <summary>添加适配器；名称在实例内必须唯一。</summary>
    public ConversionInstanceBuilder AddAdapter(ProtocolAdapterBase adapter)
    {
        ArgumentNullException.ThrowIfNull(adapter);

        // Names are compared ordinally and case-sensitively, so "Host" and "host" are both
        // accepted.
        if (_adapters.Exists(existing => existing.Name == adapter.Name))
        {
            throw new InvalidOperationException($"适配器名称 \"{adapter.Name}\" 已存在。");
        }

        _adapters.Add(adapter);
        return this;
    }

    /// <summary>构建转换实例；<paramref name="logger"/> 记录路由失败。</summary>
    public ConversionInstance Build(ILogger<ConversionInstance>? logger = null) => new([.. _adapters], logger);
}
