// Secs4Net 库的替身（stand-in），见 README。
using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.Extensions.Options;

namespace Secs4Net;

/// <summary>在 HSMS 连接之上收发 SECS 消息：按系统字节配对应答，并把主消息排队交给接收方。</summary>
public sealed class SecsGem : IDisposable
{
    private readonly SecsGemOptions _options;
    private readonly HsmsConnection _connection;
    private readonly ISecsGemLogger _logger;
    private readonly ConcurrentDictionary<int, TaskCompletionSource<SecsMessage>> _replies = new();
    private readonly Channel<PrimaryMessageWrapper> _primaries = Channel.CreateUnbounded<PrimaryMessageWrapper>();

    public SecsGem(IOptions<SecsGemOptions> options, HsmsConnection connection, ISecsGemLogger logger)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(logger);

        _options = options.Value;
        _connection = connection;
        _logger = logger;
        _connection.DataMessageReceived += OnDataMessage;
    }

    /// <summary>
    /// 以新的系统字节发送；需要应答时返回系统字节相同的应答，T3 内未到则抛出 <see cref="TimeoutException"/>；不需应答时返回 null。
    /// </summary>
    public async Task<SecsMessage?> SendAsync(SecsMessage message, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(message);

        if (_connection.State != ConnectionState.Selected)
        {
            throw new InvalidOperationException($"HSMS 链路未处于 Selected 状态，无法发送 {message}。");
        }

        var id = _connection.NextId();
        if (!message.ReplyExpected)
        {
            await _connection.SendDataAsync(message, id, cancellationToken).ConfigureAwait(false);
            return null;
        }

        var reply = new TaskCompletionSource<SecsMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        _replies[id] = reply;
        try
        {
            await _connection.SendDataAsync(message, id, cancellationToken).ConfigureAwait(false);
            var t3 = _options.T3 > 0 ? TimeSpan.FromMilliseconds(_options.T3) : Timeout.InfiniteTimeSpan;
            return await reply.Task.WaitAsync(t3, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            _logger.Warning($"T3 超时：{message} #{id} 未收到应答。");
            throw;
        }
        finally
        {
            _replies.TryRemove(id, out _);
        }
    }

    /// <summary>收到的主消息。</summary>
    public IAsyncEnumerable<PrimaryMessageWrapper> GetPrimaryMessageAsync(CancellationToken cancellationToken = default) =>
        _primaries.Reader.ReadAllAsync(cancellationToken);

    /// <summary>Function 为奇数的是主消息，偶数（含 0）的是应答。</summary>
    private void OnDataMessage(SecsMessage message, int id)
    {
        if (message.F % 2 == 1)
        {
            _primaries.Writer.TryWrite(new PrimaryMessageWrapper(_connection, message, id));
        }
        else if (_replies.TryRemove(id, out var reply))
        {
            reply.TrySetResult(message);
        }
        else
        {
            _logger.Warning($"收到无对应请求的应答：{message} #{id}");
        }
    }

    /// <summary>结束主消息的接收与所有等待中的应答。</summary>
    public void Dispose()
    {
        _connection.DataMessageReceived -= OnDataMessage;
        _primaries.Writer.TryComplete();
        foreach (var reply in _replies.Values)
        {
            reply.TrySetCanceled();
        }
    }
}
