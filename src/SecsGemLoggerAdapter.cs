/*
 * Forwards Secs4Net's logging callbacks to a Microsoft.Extensions.Logging logger. Inbound and
 * outbound SECS messages are logged at Debug level with their numeric ID, and the text messages
 * map to the matching log level, with the exception attached when one is given. Without a logger,
 * output goes to NullLogger and is discarded.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Secs4Net;

namespace ProtocolConversion.Protocol.SecsGem;

/// <summary>把 Secs4Net 的 <see cref="ISecsGemLogger"/> 桥接到 <see cref="ILogger"/>。</summary>
internal sealed class SecsGemLoggerAdapter(ILogger? logger = null) : ISecsGemLogger
{
    private readonly ILogger _logger = logger ?? NullLogger.Instance;

    public void MessageIn(SecsMessage msg, int id) => _logger.LogDebug("SECS 消息入站 #{Id}：{Message}", id, msg);

    public void MessageOut(SecsMessage msg, int id) => _logger.LogDebug("SECS 消息出站 #{Id}：{Message}", id, msg);

    public void Debug(string msg) => _logger.LogDebug("{Message}", msg);

    public void Info(string msg) => _logger.LogInformation("{Message}", msg);

    public void Warning(string msg) => _logger.LogWarning("{Message}", msg);

    public void Error(string msg) => _logger.LogError("{Message}", msg);

    public void Error(string msg, Exception ex) => _logger.LogError(ex, "{Message}", msg);

    public void Error(string msg, SecsMessage message, Exception ex) =>
        _logger.LogError(ex, "{Message}：{SecsMessage}", msg, message);
}
