// Secs4Net 库的替身（stand-in），见 README。
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Options;

namespace Secs4Net;

/// <summary>
/// HSMS（SEMI E37）TCP 连接。帧为 4 字节大端长度、10 字节消息头（会话 ID、W 位|Stream、Function、PType、SType、系统字节）与 SECS-II 数据项。
/// </summary>
public sealed class HsmsConnection : IAsyncDisposable
{
    private const ushort ControlSession = 0xFFFF;
    private const byte DataMessage = 0, SelectReq = 1, SelectRsp = 2, LinktestReq = 5, LinktestRsp = 6, SeparateReq = 9;

    private readonly SecsGemOptions _options;
    private readonly ISecsGemLogger _logger;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private CancellationTokenSource? _cts;
    private TcpListener? _listener;
    private NetworkStream? _stream;
    private Task? _loop;
    private int _lastId;

    public HsmsConnection(IOptions<SecsGemOptions> options, ISecsGemLogger logger)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(logger);

        _options = options.Value;
        _logger = logger;
    }

    /// <summary>连接状态变更时触发。</summary>
    public event EventHandler<ConnectionState>? ConnectionChanged;

    /// <summary>收到数据消息（消息与系统字节）时触发。</summary>
    internal event Action<SecsMessage, int>? DataMessageReceived;

    public ConnectionState State { get; private set; }

    /// <summary>
    /// 开始连接：Active 连接 IpAddress:Port，失败或断开后隔 T5 重连；Passive 在返回前绑定 IpAddress:Port，一次接受一个对端。
    /// </summary>
    public void Start(CancellationToken cancellationToken)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (!_options.IsActive)
        {
            _listener = new TcpListener(IPAddress.Parse(_options.IpAddress), _options.Port);
            _listener.Start();
        }

        SetState(ConnectionState.Connecting);
        var token = _cts.Token;
        _loop = Task.Run(() => RunAsync(token), CancellationToken.None);
    }

    internal int NextId() => Interlocked.Increment(ref _lastId);

    internal async Task SendDataAsync(SecsMessage message, int id, CancellationToken cancellationToken)
    {
        var streamByte = (byte)(message.S | (message.ReplyExpected ? 0x80 : 0));
        await WriteAsync(_options.DeviceId, streamByte, message.F, DataMessage, id, message.SecsItem, cancellationToken).ConfigureAwait(false);
        _logger.MessageOut(message, id);
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            TcpClient? client = null;
            try
            {
                SetState(ConnectionState.Connecting);
                if (_listener is not null)
                {
                    client = await _listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    client = new TcpClient();
                    await client.ConnectAsync(_options.IpAddress, _options.Port, cancellationToken).ConfigureAwait(false);
                }

                _stream = client.GetStream();
                SetState(ConnectionState.Connected);
                using var selectTimer = _options.IsActive && _options.T6 > 0 ? new Timer(CloseUnlessSelected, client, _options.T6, Timeout.Infinite) : null;
                if (_options.IsActive)
                {
                    await WriteAsync(ControlSession, 0, 0, SelectReq, NextId(), null, cancellationToken).ConfigureAwait(false);
                }

                await ReadLoopAsync(_stream, cancellationToken).ConfigureAwait(false);
            }
            catch (EndOfStreamException)
            {
                _logger.Info("HSMS 对端关闭了连接。");
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                _logger.Error($"HSMS 连接 {_options.IpAddress}:{_options.Port} 失败或中断。", ex);
            }
            catch (Exception)
            {
                // 停止时的取消。
            }
            finally
            {
                _stream = null;
                client?.Dispose();
                SetState(ConnectionState.NotConnected);
            }

            if (_options.IsActive)
            {
                await Task.WhenAny(Task.Delay(_options.T5, cancellationToken)).ConfigureAwait(false);
            }
        }
    }

    private void CloseUnlessSelected(object? client)
    {
        if (State != ConnectionState.Selected)
        {
            _logger.Warning("T6 超时：未收到 Select.rsp，断开连接。");
            ((TcpClient)client!).Dispose();
        }
    }

    private async Task ReadLoopAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        var length = new byte[4];
        while (true)
        {
            await stream.ReadExactlyAsync(length, cancellationToken).ConfigureAwait(false);
            var frame = new byte[BinaryPrimitives.ReadUInt32BigEndian(length)];
            await stream.ReadExactlyAsync(frame, cancellationToken).ConfigureAwait(false);
            var id = BinaryPrimitives.ReadInt32BigEndian(frame.AsSpan(6));
            var sType = frame[5];
            if (sType == DataMessage)
            {
                var message = new SecsMessage((byte)(frame[2] & 0x7F), frame[3], (frame[2] & 0x80) != 0)
                {
                    SecsItem = frame.Length > 10 ? Item.Decode(frame.AsSpan(10)) : null,
                };
                _logger.MessageIn(message, id);
                DataMessageReceived?.Invoke(message, id);
                continue;
            }

            _logger.Debug($"HSMS 收到控制消息 SType={sType} #{id}");
            switch (sType)
            {
                case SelectReq:
                    await WriteAsync(ControlSession, 0, 0, SelectRsp, id, null, cancellationToken).ConfigureAwait(false);
                    SetState(ConnectionState.Selected);
                    break;
                case SelectRsp when frame[3] == 0:
                    SetState(ConnectionState.Selected);
                    break;
                case LinktestReq:
                    await WriteAsync(ControlSession, 0, 0, LinktestRsp, id, null, cancellationToken).ConfigureAwait(false);
                    break;
                case SeparateReq:
                    return;
            }
        }
    }

    private async Task WriteAsync(ushort session, byte stream, byte function, byte sType, int id, Item? item, CancellationToken cancellationToken)
    {
        var body = new List<byte>();
        item?.Encode(body);
        var frame = new byte[14 + body.Count];
        BinaryPrimitives.WriteUInt32BigEndian(frame, (uint)(10 + body.Count));
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), session);
        frame[6] = stream;
        frame[7] = function;
        frame[9] = sType;
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(10), id);
        body.CopyTo(frame, 14);

        var target = _stream ?? throw new InvalidOperationException("HSMS 连接尚未建立。");
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await target.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private void SetState(ConnectionState state)
    {
        if (State == state)
        {
            return;
        }

        State = state;
        _logger.Info($"HSMS 连接 {_options.IpAddress}:{_options.Port} 状态：{state}");
        ConnectionChanged?.Invoke(this, state);
    }

    /// <summary>停止监听与连接，等待连接循环结束。</summary>
    public async ValueTask DisposeAsync()
    {
        _cts?.Cancel();
        _listener?.Stop();
        if (_loop is not null)
        {
            await _loop.ConfigureAwait(false);
        }

        _cts?.Dispose();
        SetState(ConnectionState.NotConnected);
    }
}
