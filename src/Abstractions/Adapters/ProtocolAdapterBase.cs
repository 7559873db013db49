/*
 * Defines what every protocol adapter exposes: a name, a protocol, a role, and start, stop and
 * send operations. Derived classes report inbound messages through RaiseMessageReceivedAsync,
 * which awaits each MessageReceived subscriber in turn instead of running them concurrently.
 */
using ProtocolConversion.Abstractions.Messages;

namespace ProtocolConversion.Abstractions.Adapters;

/// <summary>协议适配器的基类。</summary>
public abstract class ProtocolAdapterBase : IAsyncDisposable
{
    /// <summary>收到消息时触发；各订阅者依次被等待。</summary>
    public event Func<ConversionMessage, CancellationToken, Task>? MessageReceived;

    /// <summary>适配器名称，在实例内唯一。</summary>
    public abstract string Name { get; }

    /// <summary>协议名称。</summary>
    public abstract string Protocol { get; }

    /// <summary>适配器角色。</summary>
    public abstract AdapterRole Role { get; }

    /// <summary>启动适配器。</summary>
    public abstract Task StartAsync(CancellationToken cancellationToken = default);

    /// <summary>停止适配器。</summary>
    public abstract Task StopAsync(CancellationToken cancellationToken = default);

    /// <summary>发送一条消息。</summary>
    public abstract Task SendAsync(ConversionMessage message, CancellationToken cancellationToken = default);

    /// <summary>把消息依次交给每个订阅者，并等待其处理完成。</summary>
    protected async Task RaiseMessageReceivedAsync(ConversionMessage message, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(message);

        // GetInvocationList takes a snapshot, so handlers added or removed during delivery don't
        // affect this message. With no subscribers the empty collection makes this a no-op. A
        // throwing handler stops delivery to later handlers, and the exception reaches the caller.
        foreach (var handler in MessageReceived?.GetInvocationList() ?? [])
        {
            await ((Func<ConversionMessage, CancellationToken, Task>)handler)(message, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>释放适配器并移除所有订阅者。</summary>
    public virtual ValueTask DisposeAsync()
    {
        MessageReceived = null;
        GC.SuppressFinalize(this);
        return ValueTask.CompletedTask;
    }
}
