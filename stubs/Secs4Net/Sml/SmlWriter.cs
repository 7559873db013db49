// Secs4Net 库的替身（stand-in），见 README。
using System.Globalization;
using System.Text;

namespace Secs4Net.Sml;

/// <summary>把 SECS 消息写成 SML 文本。</summary>
public static class SmlWriter
{
    /// <summary>写出 <c>Name:'SxFy' W</c>、缩进的项与结尾的 <c>.</c>。</summary>
    public static string ToSml(SecsMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        var sml = new StringBuilder();
        if (!string.IsNullOrEmpty(message.Name))
        {
            sml.Append(message.Name).Append(':');
        }

        sml.Append($"'S{message.S}F{message.F}'").AppendLine(message.ReplyExpected ? " W" : string.Empty);
        if (message.SecsItem is { } item)
        {
            Write(sml, item, 0);
        }

        return sml.Append('.').ToString();
    }

    private static void Write(StringBuilder sml, Item item, int depth)
    {
        var indent = new string(' ', depth * 2);
        sml.Append(indent).Append('<').Append(SmlReader.FormatName(item.Format));
        switch (item.Format)
        {
            case SecsFormat.List:
                sml.Append($" [{item.Items.Count}]");
                if (item.Items.Count > 0)
                {
                    sml.AppendLine();
                    foreach (var child in item.Items)
                    {
                        Write(sml, child, depth + 1);
                    }

                    sml.Append(indent);
                }

                break;
            case SecsFormat.ASCII:
            case SecsFormat.JIS8:
                var text = item.GetString();
                var quote = text.Contains('\'') ? '"' : '\'';
                sml.Append($" [{text.Length}] {quote}{text}{quote}");
                break;
            default:
                sml.Append($" [{item.Values!.Length}]");
                foreach (var value in item.Values)
                {
                    sml.Append(' ').Append(value switch
                    {
                        bool flag => flag ? "T" : "F",
                        byte b when item.Format == SecsFormat.Binary => $"0x{b:X2}",
                        _ => Convert.ToString(value, CultureInfo.InvariantCulture),
                    });
                }

                break;
        }

        sml.AppendLine(">");
    }
}
