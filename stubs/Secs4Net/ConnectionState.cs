// Secs4Net 库的替身（stand-in），见 README。

namespace Secs4Net;

/// <summary>HSMS 连接状态；默认为未连接。</summary>
public enum ConnectionState
{
    NotConnected,
    Connecting,
    Connected,
    Selected,
}
