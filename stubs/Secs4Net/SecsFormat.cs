// Secs4Net 库的替身（stand-in），见 README。

namespace Secs4Net;

/// <summary>SECS-II（SEMI E5）项格式，取值为格式码（八进制）。</summary>
public enum SecsFormat
{
    List = 0,
    Binary = 8,
    Boolean = 9,
    ASCII = 16,
    JIS8 = 17,
    I8 = 24,
    I1 = 25,
    I2 = 26,
    I4 = 28,
    F8 = 32,
    F4 = 36,
    U8 = 40,
    U1 = 41,
    U2 = 42,
    U4 = 44,
}
