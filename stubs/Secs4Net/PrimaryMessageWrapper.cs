// Secs4Net 库的替身（stand-in），见 README。

namespace Secs4Net;

/// <summary>收到的主消息，可用其系统字节应答一次。</summary>
public sealed class PrimaryMessageWrapper
{
    private readonly HsmsConnection _connection;
    private int _replied;

    internal PrimaryMessageWrapper(HsmsConnection connection, SecsMessage primaryMessage, int id)
    {
        _connection = connection;
        PrimaryMessage = primaryMessage;
        Id = id;
    }

    public SecsMessage PrimaryMessage { get; }

    /// <summary>主消息的系统字节。</summary>
    public int Id { get; }

    /// <summary>发送应答并返回 true；主消息不需应答或已应答过时返回 false。</summary>
    public async Task<bool> TryReplyAsync(SecsMessage replyMessage, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(replyMessage);

        if (!PrimaryMessage.ReplyExpected || Interlocked.Exchange(ref _replied, 1) == 1)
        {
            return false;
        }

        await _connection.SendDataAsync(replyMessage, Id, cancellationToken).ConfigureAwait(false);
        return true;
    }
}
