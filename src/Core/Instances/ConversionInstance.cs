/*
 * Turns a fixed adapter list into a fan-out router. Routing runs inside the source adapter's event
 * raise, so the source's receive call waits until every sink has finished sending. Start, stop and
 * dispose walk the same list one adapter at a time, so if one adapter fails to start, the adapters
 * after it stay unstarted.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ProtocolConversion.Abstractions.Adapters;
using ProtocolConversion.Abstractions.Messages;

namespace ProtocolConversion.Core.Instances;

/// <summary>
/// 转换实例：把每个适配器收到的消息依次交给其余角色为 Sink 或 Duplex 的适配器发送。
/// </summary>
public sealed class ConversionInstance : IAsyncDisposable
{
    private readonly IReadOnlyList<ProtocolAdapterBase> _adapters;
    private readonly ILogger _logger;

    internal ConversionInstance(IReadOnlyList<ProtocolAdapterBase> adapters, ILogger<ConversionInstance>? logger)
    {
        _adapters = adapters;
        _logger = logger ?? NullLogger<ConversionInstance>.Instance;
        foreach (var source in adapters)
        {
            // The lambda captures this iteration's source so RouteAsync can skip it. Source-role
            // adapters subscribe too, because only sinks are filtered. These subscriptions are not
            // removed here; the base DisposeAsync clears them.
            source.MessageReceived += (message, cancellationToken) => RouteAsync(source, message, cancellationToken);
        }
    }

    /// <summary>启动所有适配器。</summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        foreach (var adapter in _adapters)
        {
            await adapter.StartAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>停止所有适配器。</summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        foreach (var adapter in _adapters)
        {
            await adapter.StopAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// 一个目标发送失败只记录日志，不影响其余目标，也不让来源适配器的接收循环退出。
    /// </summary>
    private async Task RouteAsync(ProtocolAdapterBase source, ConversionMessage message, CancellationToken cancellationToken)
    {
        foreach (var sink in _adapters)
        {
            // Example: with "equipment" and "host" both Duplex, a message from equipment goes only
            // to host. A Source-role adapter is never sent anything.
            if (sink == source || sink.Role is not (AdapterRole.Sink or AdapterRole.Duplex))
            {
                continue;
            }

            try
            {
                await sink.SendAsync(message, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // Because of the exception filter, a failure during cancellation is not logged. It
                // propagates instead, skips the remaining sinks and reaches the source adapter's
                // raise.
                _logger.LogError(ex, "消息 {MessageId} 从 {Source} 路由到 {Sink} 失败", message.MessageId, source.Name, sink.Name);
            }
        }
    }

    /// <summary>释放所有适配器。</summary>
    public async ValueTask DisposeAsync()
    {
        foreach (var adapter in _adapters)
        {
            await adapter.DisposeAsync().ConfigureAwait(false);
        }
    }
}
