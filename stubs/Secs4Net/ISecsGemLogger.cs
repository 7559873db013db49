// Secs4Net 库的替身（stand-in），见 README。

namespace Secs4Net;

/// <summary>HSMS 链路与 SECS 消息的日志接口。</summary>
public interface ISecsGemLogger
{
    void MessageIn(SecsMessage msg, int id);

    void MessageOut(SecsMessage msg, int id);

    void Debug(string msg);

    void Info(string msg);

    void Warning(string msg);

    void Error(string msg);

    void Error(string msg, Exception ex);

    void Error(string msg, SecsMessage message, Exception ex);
}
