/*
 * Converts between Secs4Net messages and ConversionMessage in both directions. ToConversion copies
 * stream, function, reply flag, name and encoding into headers and writes the body either as SML
 * text or as the JSON item tree from ItemToJson. ToSecsMessage reads those same headers back,
 * parsing SML when the encoding header or content type asks for it and otherwise rebuilding the
 * item through ItemFromJson. The JSON form describes each item as an object with a format code
 * plus either a value (string, Base64 string or number array) or nested items, and the private
 * helpers read and write those parts.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ProtocolConversion.Abstractions.Messages;
using Secs4Net;
using Secs4Net.Sml;

namespace ProtocolConversion.Protocol.SecsGem;

/// <summary>
/// SECS/GEM 消息 ⇆ <see cref="ConversionMessage"/> 的双向转换。<para/>
/// <list type="bullet">
/// <item><description>Payload：默认使用 JSON 表达 SECS Item 列表结构（可逆），也支持 SML 文本</description></item>
/// <item><description>Header：<c>SECS.Stream</c>、<c>SECS.Function</c>、<c>SECS.ReplyExpected</c>、<c>SECS.SF</c>、<c>SECS.Encoding</c>、<c>SECS.Name</c></description></item>
/// </list>
/// </summary>
public static class SecsMessageConverter
{
    /// <summary>载荷格式为 JSON（Item 结构化表达）时的内容类型。</summary>
    public const string ContentTypeJson = "application/json";

    /// <summary>载荷格式为 SML 文本时的内容类型。</summary>
    public const string ContentTypeSml = "application/x-secs-sml";

    /// <summary>
    /// 将 SECS 消息转换为 <see cref="ConversionMessage"/>。<paramref name="useSmlPayload"/> 为 true 时载荷为 SML 文本，否则为 JSON。
    /// </summary>
    public static ConversionMessage ToConversion(SecsMessage message, bool useSmlPayload = false, string? sourceEndpoint = null)
    {
        ArgumentNullException.ThrowIfNull(message);

        var conversion = new ConversionMessage
        {
            Direction = MessageDirection.Incoming,
            SourceProtocol = "SECS/GEM",
            SourceEndpoint = sourceEndpoint,
            ContentType = useSmlPayload ? ContentTypeSml : ContentTypeJson,
            Timestamp = DateTimeOffset.UtcNow
        };

        // For S1F13 with a reply expected, the headers become Stream "1", Function "13", SF
        // "S1F13" and ReplyExpected "true".
        conversion.SetHeader(SecsHeaders.Stream, message.S.ToString(CultureInfo.InvariantCulture));
        conversion.SetHeader(SecsHeaders.Function, message.F.ToString(CultureInfo.InvariantCulture));
        conversion.SetHeader(SecsHeaders.ReplyExpected, message.ReplyExpected ? "true" : "false");
        conversion.SetHeader(SecsHeaders.SF, $"S{message.S}F{message.F}");
        conversion.SetHeader(SecsHeaders.Encoding, useSmlPayload ? "SML" : "JSON");
        if (!string.IsNullOrEmpty(message.Name))
        {
            conversion.SetHeader(SecsHeaders.Name, message.Name);
        }

        // A message without a body is written as an empty list, {"format":"L","items":[]} in JSON
        // form.
        conversion.Payload = useSmlPayload
            ? Encoding.UTF8.GetBytes(SmlWriter.ToSml(message))
            : SerializeItem(message.SecsItem ?? Item.L());

        return conversion;
    }

    /// <summary>
    /// 将 <see cref="ConversionMessage"/> 转换为 SECS 消息。<para/>
    /// 若 Header 中 <c>SECS.Encoding</c> 为 <c>SML</c>（或内容类型为 <see cref="ContentTypeSml"/>），Payload 视作 SML 文本进行解析。
    /// </summary>
    public static SecsMessage ToSecsMessage(ConversionMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        SecsMessage secs;
        var encoding = message.GetHeader(SecsHeaders.Encoding);
        // SML is chosen when either marker is set, compared case-insensitively; the stream,
        // function and reply headers are not read in this branch.
        if (string.Equals(encoding, "SML", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(message.ContentType, ContentTypeSml, StringComparison.OrdinalIgnoreCase))
        {
            secs = SmlReader.ToSecsMessage(message.PayloadText);
        }
        else
        {
            // A missing header or a value outside 0 to 255, such as Function "300", makes
            // ParseByte throw FormatException.
            var stream = ParseByte(message.GetHeader(SecsHeaders.Stream));
            var function = ParseByte(message.GetHeader(SecsHeaders.Function));
            // Trimmed and case-insensitive: "1", "true", "W", "Y" and "yes" mean true, and
            // anything else, including a missing header, means false.
            var replyExpected = ParseBool(message.GetHeader(SecsHeaders.ReplyExpected));
            // An empty payload becomes an empty list; a payload that is the JSON literal null
            // throws JsonException.
            var item = message.Payload.Length == 0
                ? Item.L()
                : ItemFromJson(JsonNode.Parse(message.Payload) ?? throw new JsonException("SECS 负载不是有效的 JSON。"));
            secs = new SecsMessage(stream, function, replyExpected) { SecsItem = item };
        }

        // A non-empty Name header overrides any name parsed from SML; otherwise an empty name is
        // turned into null.
        var name = message.GetHeader(SecsHeaders.Name);
        if (!string.IsNullOrEmpty(name))
        {
            secs.Name = name;
        }
        else if (string.IsNullOrEmpty(secs.Name))
        {
            secs.Name = null;
        }

        return secs;
    }

    /// <summary>
    /// 将 <see cref="Item"/> 结构化为 JSON 对象：<c>{ "format": "L|A|J|B|Boolean|U1|…", "value": / "items": [ ... ] }</c>，可通过 <see cref="ItemFromJson(JsonNode)"/> 还原。
    /// </summary>
    public static JsonNode ItemToJson(Item item)
    {
        ArgumentNullException.ThrowIfNull(item);

        // List, ASCII, JIS8 and Binary use the short codes L, A, J and B; every other format uses
        // its enum name, such as U4.
        var result = new JsonObject { ["format"] = FormatAlias(item.Format) };
        switch (item.Format)
        {
            case SecsFormat.List:
                // Lists recurse, so a list holding one ASCII item gives
                // {"format":"L","items":[{"format":"A","value":"OK"}]}.
                result["items"] = new JsonArray(item.Items.Select(ItemToJson).ToArray());
                break;
            case SecsFormat.ASCII:
            case SecsFormat.JIS8:
                result["value"] = item.GetString();
                break;
            case SecsFormat.Binary:
                // Binary is stored as a Base64 string rather than a number array; ReadBytes
                // accepts either form when reading back.
                result["value"] = Convert.ToBase64String(item.GetMemory<byte>().ToArray());
                break;
            case SecsFormat.Boolean:
                // Numeric and boolean formats always produce an array, even for one value; for
                // example, U4 42 gives "value":[42].
                result["value"] = ToValueArray(item.GetMemory<bool>());
                break;
            case SecsFormat.U1:
                result["value"] = ToValueArray(item.GetMemory<byte>());
                break;
            case SecsFormat.U2:
                result["value"] = ToValueArray(item.GetMemory<ushort>());
                break;
            case SecsFormat.U4:
                result["value"] = ToValueArray(item.GetMemory<uint>());
                break;
            case SecsFormat.U8:
                result["value"] = ToValueArray(item.GetMemory<ulong>());
                break;
            case SecsFormat.I1:
                result["value"] = ToValueArray(item.GetMemory<sbyte>());
                break;
            case SecsFormat.I2:
                result["value"] = ToValueArray(item.GetMemory<short>());
                break;
            case SecsFormat.I4:
                result["value"] = ToValueArray(item.GetMemory<int>());
                break;
            case SecsFormat.I8:
                result["value"] = ToValueArray(item.GetMemory<long>());
                break;
            case SecsFormat.F4:
                result["value"] = ToValueArray(item.GetMemory<float>());
                break;
            case SecsFormat.F8:
                result["value"] = ToValueArray(item.GetMemory<double>());
                break;
            default:
                throw new NotSupportedException($"不支持的 SECS 格式：{item.Format}");
        }

        return result;
    }

    /// <summary>将 JSON 表达反序列化为 <see cref="Item"/>。</summary>
    public static Item ItemFromJson(JsonNode node)
    {
        if (node is not JsonObject obj)
        {
            throw new JsonException("SECS 项必须是 JSON 对象。");
        }

        // A missing format field throws JsonException before any value is read.
        var formatText = obj["format"]?.GetValue<string>() ?? throw new JsonException("SECS 项缺少 format 字段。");
        var format = ParseFormat(formatText);
        // The value may be an array or a single scalar. A missing value gives an empty string for
        // A and J, no bytes for B and an empty list for L. For numeric and boolean formats it
        // gives one default element, so U2 with no value becomes [0].
        return format switch
        {
            SecsFormat.List => Item.L(ReadItems(obj["items"])),
            SecsFormat.ASCII => Item.A(obj["value"]?.GetValue<string>() ?? string.Empty),
            SecsFormat.JIS8 => Item.J(obj["value"]?.GetValue<string>() ?? string.Empty),
            SecsFormat.Binary => Item.B(ReadBytes(obj["value"])),
            SecsFormat.Boolean => Item.Boolean(ReadArray<bool>(obj["value"])),
            SecsFormat.U1 => Item.U1(ReadArray<byte>(obj["value"])),
            SecsFormat.U2 => Item.U2(ReadArray<ushort>(obj["value"])),
            SecsFormat.U4 => Item.U4(ReadArray<uint>(obj["value"])),
            SecsFormat.U8 => Item.U8(ReadArray<ulong>(obj["value"])),
            SecsFormat.I1 => Item.I1(ReadArray<sbyte>(obj["value"])),
            SecsFormat.I2 => Item.I2(ReadArray<short>(obj["value"])),
            SecsFormat.I4 => Item.I4(ReadArray<int>(obj["value"])),
            SecsFormat.I8 => Item.I8(ReadArray<long>(obj["value"])),
            SecsFormat.F4 => Item.F4(ReadArray<float>(obj["value"])),
            SecsFormat.F8 => Item.F8(ReadArray<double>(obj["value"])),
            _ => throw new NotSupportedException($"不支持的 SECS 格式：{formatText}"),
        };
    }

    private static byte[] SerializeItem(Item item) => JsonSerializer.SerializeToUtf8Bytes(ItemToJson(item));

    private static IEnumerable<Item> ReadItems(JsonNode? node) =>
        node is JsonArray arr ? arr.Select(child => ItemFromJson(child ?? throw new JsonException("SECS 项不能为 null。"))) : [];

    private static JsonArray ToValueArray<T>(Memory<T> values) where T : struct
    {
        var array = new JsonArray();
        foreach (var value in values.ToArray())
        {
            array.Add(JsonValue.Create(value));
        }

        return array;
    }

    /// <summary>
    /// A scalar is wrapped in a one-element array, so "value":7 reads the same as [7].
    /// </summary>
    private static T[] ReadArray<T>(JsonNode? value) where T : struct =>
        value is JsonArray arr
            ? arr.Select(ReadScalar<T>).ToArray()
            : [ReadScalar<T>(value)];

    /// <summary>
    /// Tries the node's own typed value first and falls back to deserializing its JSON text; a null
    /// node, such as a null array element, yields default(T).
    /// </summary>
    private static T ReadScalar<T>(JsonNode? node) where T : struct =>
        node is null
            ? default
            : node is JsonValue jv && jv.TryGetValue<T>(out var direct)
                ? direct
                : JsonSerializer.Deserialize<T>(node.ToJsonString());

    /// <summary>
    /// An array is read as byte numbers and a string as Base64; null or an empty string yields no
    /// bytes.
    /// </summary>
    private static byte[] ReadBytes(JsonNode? value) =>
        value switch
        {
            JsonArray arr => ReadArray<byte>(arr),
            JsonNode node when !string.IsNullOrEmpty(node.GetValue<string>()) =>
                Convert.FromBase64String(node.GetValue<string>()),
            _ => Array.Empty<byte>(),
        };

    private static string FormatAlias(SecsFormat format) => format switch
    {
        SecsFormat.List => "L",
        SecsFormat.ASCII => "A",
        SecsFormat.JIS8 => "J",
        SecsFormat.Binary => "B",
        _ => format.ToString(),
    };

    /// <summary>
    /// The aliases are matched after trimming and upper-casing. Other text goes to Enum.TryParse
    /// ignoring case, so "u4" or "F8" parse, and unknown text throws NotSupportedException.
    /// </summary>
    private static SecsFormat ParseFormat(string text) => text.Trim().ToUpperInvariant() switch
    {
        "LIST" or "L" => SecsFormat.List,
        "ASCII" or "A" => SecsFormat.ASCII,
        "JIS8" or "J" => SecsFormat.JIS8,
        "BINARY" or "B" => SecsFormat.Binary,
        "BOOL" or "BOOLEAN" => SecsFormat.Boolean,
        _ => Enum.TryParse<SecsFormat>(text, ignoreCase: true, out var format)
            ? format
            : throw new NotSupportedException($"未知的 SECS 格式：{text}"),
    };

    private static byte ParseByte(string? text) =>
        byte.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : throw new FormatException($"无法从 \"{text}\" 解析 SECS Stream/Function。");

    private static bool ParseBool(string? text) =>
        text?.Trim().ToUpperInvariant() is "1" or "TRUE" or "W" or "Y" or "YES";
}
