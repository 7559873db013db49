/*
 * Bridges an HSMS connection to the conversion pipeline in both directions. StartAsync builds the
 * Secs4Net connection and GEM objects from the options. It also starts a background loop that
 * turns each received primary message into a ConversionMessage, tagged with a fresh correlation
 * GUID kept in a shared pending map. SendAsync checks that map first: a message carrying a pending
 * GUID becomes the reply to that primary, and anything else is sent as a new primary whose reply
 * may be raised back as an incoming message. StopAsync cancels the loop and waits for it before
 * clearing the map and disposing the GEM and connection objects.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using ProtocolConversion.Abstractions.Adapters;
using ProtocolConversion.Abstractions.Messages;
using Secs4Net;

namespace ProtocolConversion.Protocol.SecsGem;

/// <summary>
/// SECS/GEM（HSMS）协议适配器。<para/>
/// <list type="bullet">
/// <item><description>北向（Source）：建立 HSMS 连接，接收远端主动消息并转换为 <see cref="ConversionMessage"/>。</description></item>
/// <item><description>南向（Sink）：将 <see cref="ConversionMessage"/> 转换为 SECS 消息并主动发送。</description></item>
/// </list>
/// </summary>
public sealed class SecsGemAdapter : ProtocolAdapterBase
{
    private readonly SecsGemAdapterOptions _options;
    private readonly ILogger _logger;

    /// <summary>
    /// These four fields are null until StartAsync runs and are reset to null by StopAsync; whether
    /// _gem is null is what both methods test to decide if the adapter is running.
    /// </summary>
    private HsmsConnection? _connection;
    private Secs4Net.SecsGem? _gem;
    private CancellationTokenSource? _receiveCts;
    private Task? _receiveLoop;
    /// <summary>
    /// Maps the correlation GUID handed out in ReceiveLoopAsync to the received primary, so that
    /// SendAsync can answer it with a reply.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, PrimaryMessageWrapper> _pendingPrimaries = new();

    public SecsGemAdapter(SecsGemAdapterOptions options, ILogger<SecsGemAdapter>? logger = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? NullLogger<SecsGemAdapter>.Instance;
    }

    public override string Name => _options.Name;

    public override string Protocol => "SECS/GEM";

    public override AdapterRole Role => AdapterRole.Duplex;

    /// <summary>当前的 HSMS 连接状态；未启动时为默认状态。</summary>
    public ConnectionState ConnectionState => _connection?.State ?? default;

    public override Task StartAsync(CancellationToken cancellationToken = default)
    {
        // A second call while running does nothing, so only one connection and receive loop exist
        // per start/stop cycle.
        if (_gem is not null)
        {
            return Task.CompletedTask;
        }

        var options = Options.Create(new SecsGemOptions
        {
            DeviceId = _options.DeviceId,
            IsActive = _options.IsActive,
            IpAddress = _options.IpAddress,
            Port = _options.Port,
            T3 = ToMilliseconds(_options.T3),
            T5 = ToMilliseconds(_options.T5),
            T6 = ToMilliseconds(_options.T6),
            T7 = ToMilliseconds(_options.T7),
            T8 = ToMilliseconds(_options.T8),
            LinkTestInterval = ToMilliseconds(_options.LinkTestInterval)
        });

        var secsLogger = new SecsGemLoggerAdapter(_logger);
        _connection = new HsmsConnection(options, secsLogger);
        _connection.ConnectionChanged += (_, state) =>
            _logger.LogInformation("SECS/GEM 适配器 {Name} 连接状态变更：{State}", Name, state);

        _gem = new Secs4Net.SecsGem(options, _connection, secsLogger);
        _connection.Start(cancellationToken);

        _receiveCts = new CancellationTokenSource();
        // The loop uses its own token source rather than the caller's token, so cancelling the
        // token passed to StartAsync does not end receiving; only StopAsync cancels it.
        _receiveLoop = Task.Run(() => ReceiveLoopAsync(_receiveCts.Token), CancellationToken.None);

        _logger.LogInformation(
            "SECS/GEM 适配器 {Name} 已启动：{Ip}:{Port}（{Mode}，DeviceId={DeviceId}）",
            Name,
            _options.IpAddress,
            _options.Port,
            _options.IsActive ? "Active" : "Passive",
            _options.DeviceId);

        return Task.CompletedTask;
    }

    public override async Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (_gem is null)
        {
            return;
        }

        // Cancelling and awaiting the loop before disposal means no primary is still being raised
        // or added to the pending map while the GEM object is torn down.
        _receiveCts?.Cancel();
        if (_receiveLoop is not null)
        {
            try
            {
                await _receiveLoop.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // 正常取消。
            }
        }

        _pendingPrimaries.Clear();
        _gem.Dispose();
        _gem = null;
        if (_connection is not null)
        {
            await _connection.DisposeAsync().ConfigureAwait(false);
            _connection = null;
        }

        _receiveCts?.Dispose();
        _receiveCts = null;
        _receiveLoop = null;

        _logger.LogInformation("SECS/GEM 适配器 {Name} 已停止", Name);
    }

    public override async Task SendAsync(ConversionMessage message, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(message);

        var gem = _gem ?? throw new InvalidOperationException($"SECS/GEM 适配器 \"{Name}\" 尚未启动。");

        // 若消息携带关联 ID，且存在待应答的主消息，则走 ReplyAsync 路径。
        if (message.CorrelationId is { } correlationId &&
            _pendingPrimaries.TryRemove(correlationId, out var primary))
        {
            // The reply goes through the same conversion as a primary, so the caller supplies the
            // secondary's stream, function and payload. Because the entry was removed before
            // sending, a second message with the same correlation ID is sent as a new primary.
            var replyMessage = SecsMessageConverter.ToSecsMessage(message);
            await primary.TryReplyAsync(replyMessage, cancellationToken).ConfigureAwait(false);
            return;
        }

        // 否则作为主动消息发送。
        var secsMessage = SecsMessageConverter.ToSecsMessage(message);
        // A null result means there is no reply to report.
        var secondary = await gem.SendAsync(secsMessage, cancellationToken).ConfigureAwait(false);

        // 收到应答且开启了应答上报时，把应答作为消息上报。
        if (secondary is not null && _options.EmitSecondaryMessages)
        {
            var conversion = SecsMessageConverter.ToConversion(secondary, _options.UseSmlPayload, $"{_options.IpAddress}:{_options.Port}");
            // Links the reported reply to its request: the request's correlation ID if it had one,
            // otherwise its message ID, which also goes into the SECS.MessageId header.
            conversion.CorrelationId = message.CorrelationId ?? message.MessageId;
            conversion.SetHeader(SecsHeaders.MessageId, message.MessageId.ToString());
            await RaiseMessageReceivedAsync(conversion, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// For example, T3 = 45 becomes 45000 ms; zero or negative seconds become 0.
    /// </summary>
    private static int ToMilliseconds(int seconds) => seconds > 0 ? seconds * 1000 : 0;

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        // The loop is started only after _gem is assigned, so the null-forgiving read holds, and
        // the local copy keeps working even after StopAsync clears the field.
        var gem = _gem!;
        try
        {
            await foreach (var wrapper in gem.GetPrimaryMessageAsync(cancellationToken).ConfigureAwait(false))
            {
                // 转换消息
                var message = SecsMessageConverter.ToConversion(wrapper.PrimaryMessage, _options.UseSmlPayload, $"{_options.IpAddress}:{_options.Port}");
                // This header carries the Secs4Net wrapper ID of the primary, not the conversion
                // message's own ID.
                message.SetHeader(SecsHeaders.MessageId, wrapper.Id.ToString());

                // 用一个临时 CorrelationId 把异步回调关联起来，若调用方下游有 Sink/路由/管线处理后决定应答，
                // 其 SendAsync 会带回同一 CorrelationId 并被我们拦截走 ReplyAsync。
                var correlationId = Guid.NewGuid();
                message.CorrelationId = correlationId;
                _pendingPrimaries[correlationId] = wrapper;

                try
                {
                    // A reply must be sent while this await is still running, because the finally
                    // block removes the entry afterwards; a SendAsync with the same correlation ID
                    // after that is sent as a new primary.
                    await RaiseMessageReceivedAsync(message, cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    // 处理完成后移除待应答记录。
                    _pendingPrimaries.TryRemove(correlationId, out _);
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // 正常退出
        }
        catch (Exception ex)
        {
            // Any other failure ends the loop after logging, and receiving resumes only after the
            // adapter is stopped and started again.
            _logger.LogError(ex, "SECS/GEM 适配器 {Name} 接收循环异常退出", Name);
        }
    }

    public override async ValueTask DisposeAsync()
    {
        // StopAsync returns at once if the adapter was never started or is already stopped, so
        // disposing is safe in either state.
        await StopAsync().ConfigureAwait(false);
        await base.DisposeAsync().ConfigureAwait(false);
    }
}
