// Secs4Net 库的替身（stand-in），见 README。
using System.Globalization;
using System.Text.RegularExpressions;

namespace Secs4Net.Sml;

/// <summary>把 SML 文本读成 SECS 消息；名称、<c>[n]</c> 与结尾的 <c>.</c> 可省略，空白不限。</summary>
public static class SmlReader
{
    private static readonly Regex Header = new(@"^\s*(?:(?<name>[^':<]+?)\s*:\s*)?'S(?<s>\d+)F(?<f>\d+)'(?:\s*(?<w>W)\b)?", RegexOptions.IgnoreCase);

    private static readonly Regex Token = new(@"<|>|\[\d*\]|'[^']*'|""[^""]*""|[^\s<>\[\]'""]+");

    public static SecsMessage ToSecsMessage(string sml)
    {
        ArgumentNullException.ThrowIfNull(sml);

        var header = Header.Match(sml);
        if (!header.Success)
        {
            throw new FormatException("SML 缺少 'SxFy' 消息头。");
        }

        // 长度 [n] 只作提示，读取时忽略。
        var tokens = Token.Matches(sml, header.Length).Select(m => m.Value).Where(t => t[0] != '[').ToList();
        var index = 0;
        var message = new SecsMessage(
            byte.Parse(header.Groups["s"].Value, CultureInfo.InvariantCulture),
            byte.Parse(header.Groups["f"].Value, CultureInfo.InvariantCulture),
            header.Groups["w"].Success)
        {
            Name = header.Groups["name"].Success ? header.Groups["name"].Value : null,
            SecsItem = tokens.Count > 0 && tokens[0] == "<" ? ReadItem(tokens, ref index) : null,
        };

        if (tokens.Skip(index).Any(t => t != "."))
        {
            throw new FormatException($"SML 消息结尾后仍有内容：{string.Join(' ', tokens.Skip(index))}");
        }

        return message;
    }

    /// <summary>SML 中的格式名：L、A、J、B，其余为格式的枚举名。</summary>
    internal static string FormatName(SecsFormat format) => format switch
    {
        SecsFormat.List => "L",
        SecsFormat.ASCII => "A",
        SecsFormat.JIS8 => "J",
        SecsFormat.Binary => "B",
        _ => format.ToString(),
    };

    private static Item ReadItem(List<string> tokens, ref int index)
    {
        Next(tokens, ref index, "<");
        var name = Next(tokens, ref index);
        var format = Enum.GetValues<SecsFormat>().FirstOrDefault(
            f => string.Equals(FormatName(f), name, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(f.ToString(), name, StringComparison.OrdinalIgnoreCase),
            (SecsFormat)(-1));
        if (format == SecsFormat.List)
        {
            var children = new List<Item>();
            while (Peek(tokens, index) == "<")
            {
                children.Add(ReadItem(tokens, ref index));
            }

            Next(tokens, ref index, ">");
            return Item.L(children);
        }

        var values = new List<string>();
        while (Peek(tokens, index) != ">")
        {
            values.Add(Next(tokens, ref index));
        }

        index++;
        if (format is SecsFormat.ASCII or SecsFormat.JIS8)
        {
            return Item.Text(format, string.Concat(values.Select(v => v[1..^1])));
        }

        var array = Array.CreateInstance(Item.ElementType(format), values.Count);
        for (var i = 0; i < values.Count; i++)
        {
            array.SetValue(ParseValue(format, values[i]), i);
        }

        return new Item(format, array);
    }

    private static object ParseValue(SecsFormat format, string text) => format switch
    {
        SecsFormat.Boolean => text.ToUpperInvariant() switch
        {
            "T" or "TRUE" => true,
            "F" or "FALSE" => false,
            _ => throw new FormatException($"无效的 Boolean 值：{text}"),
        },
        SecsFormat.Binary when text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) =>
            byte.Parse(text.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
        _ => Convert.ChangeType(text, Item.ElementType(format), CultureInfo.InvariantCulture),
    };

    private static string Peek(List<string> tokens, int index) =>
        index < tokens.Count ? tokens[index] : throw new FormatException("SML 意外结束。");

    private static string Next(List<string> tokens, ref int index, string? expected = null)
    {
        var token = Peek(tokens, index);
        if (expected is not null && token != expected)
        {
            throw new FormatException($"SML 在 \"{token}\" 处应为 \"{expected}\"。");
        }

        index++;
        return token;
    }
}
