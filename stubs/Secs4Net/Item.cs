// Secs4Net 库的替身（stand-in），见 README。
using System.Text;

namespace Secs4Net;

/// <summary>SECS-II 数据项：列表、文本或同类数值数组。</summary>
public sealed class Item
{
    private static readonly Dictionary<SecsFormat, Type> ElementTypes = new()
    {
        [SecsFormat.Binary] = typeof(byte),
        [SecsFormat.Boolean] = typeof(bool),
        [SecsFormat.I1] = typeof(sbyte),
        [SecsFormat.I2] = typeof(short),
        [SecsFormat.I4] = typeof(int),
        [SecsFormat.I8] = typeof(long),
        [SecsFormat.U1] = typeof(byte),
        [SecsFormat.U2] = typeof(ushort),
        [SecsFormat.U4] = typeof(uint),
        [SecsFormat.U8] = typeof(ulong),
        [SecsFormat.F4] = typeof(float),
        [SecsFormat.F8] = typeof(double),
    };

    private readonly string? _text;

    private Item(SecsFormat format, IReadOnlyList<Item> items, string? text, Array? values)
    {
        Format = format;
        Items = items;
        _text = text;
        Values = values;
    }

    internal Item(SecsFormat format, Array values) : this(format, [], null, values)
    {
    }

    /// <summary>项格式。</summary>
    public SecsFormat Format { get; }

    /// <summary>列表的子项；非列表为空。</summary>
    public IReadOnlyList<Item> Items { get; }

    /// <summary>数值项的值数组。</summary>
    internal Array? Values { get; }

    public static Item L(params Item[] items) => new(SecsFormat.List, items, null, null);

    public static Item L(IEnumerable<Item> items) => L(items.ToArray());

    public static Item A(string text) => Text(SecsFormat.ASCII, text);

    public static Item J(string text) => Text(SecsFormat.JIS8, text);

    public static Item B(params byte[] values) => new(SecsFormat.Binary, values);

    public static Item Boolean(params bool[] values) => new(SecsFormat.Boolean, values);

    public static Item U1(params byte[] values) => new(SecsFormat.U1, values);

    public static Item U2(params ushort[] values) => new(SecsFormat.U2, values);

    public static Item U4(params uint[] values) => new(SecsFormat.U4, values);

    public static Item U8(params ulong[] values) => new(SecsFormat.U8, values);

    public static Item I1(params sbyte[] values) => new(SecsFormat.I1, values);

    public static Item I2(params short[] values) => new(SecsFormat.I2, values);

    public static Item I4(params int[] values) => new(SecsFormat.I4, values);

    public static Item I8(params long[] values) => new(SecsFormat.I8, values);

    public static Item F4(params float[] values) => new(SecsFormat.F4, values);

    public static Item F8(params double[] values) => new(SecsFormat.F8, values);

    /// <summary>ASCII 或 JIS8 项的文本。</summary>
    public string GetString() => _text ?? throw new InvalidOperationException($"{Format} 项没有文本值。");

    /// <summary>数值项的值；类型须与格式相符。</summary>
    public Memory<T> GetMemory<T>() where T : unmanaged =>
        Values as T[] ?? throw new InvalidOperationException($"{Format} 项的值不是 {typeof(T).Name}。");

    /// <summary>ASCII 或 JIS8 文本项。</summary>
    internal static Item Text(SecsFormat format, string text) => new(format, [], text, null);

    /// <summary>数值格式的元素类型。</summary>
    internal static Type ElementType(SecsFormat format) =>
        ElementTypes.TryGetValue(format, out var type) ? type : throw new NotSupportedException($"不支持的 SECS 格式：{format}");

    /// <summary>
    /// 按 SECS-II 编码写出：格式字节（格式码 &lt;&lt; 2 | 长度字节数）、大端长度（列表为子项数，否则为字节数）、大端值。
    /// </summary>
    internal void Encode(List<byte> output)
    {
        var body = Format switch
        {
            SecsFormat.List => Array.Empty<byte>(),
            SecsFormat.ASCII or SecsFormat.JIS8 => TextEncoding(Format).GetBytes(GetString()),
            _ => new byte[Buffer.ByteLength(Values!)],
        };
        if (Values is not null)
        {
            Buffer.BlockCopy(Values, 0, body, 0, body.Length);
            SwapToBigEndian(body, ElementSize(Format));
        }

        var length = Format == SecsFormat.List ? Items.Count : body.Length;
        var lengthBytes = length <= 0xFF ? 1 : length <= 0xFFFF ? 2 : 3;
        output.Add((byte)((int)Format << 2 | lengthBytes));
        for (var i = lengthBytes - 1; i >= 0; i--)
        {
            output.Add((byte)(length >> (8 * i)));
        }

        output.AddRange(body);
        foreach (var child in Items)
        {
            child.Encode(output);
        }
    }

    /// <summary>从 SECS-II 编码读出一个项。</summary>
    internal static Item Decode(ReadOnlySpan<byte> data)
    {
        var offset = 0;
        return Decode(data, ref offset);
    }

    private static Item Decode(ReadOnlySpan<byte> data, ref int offset)
    {
        var head = data[offset++];
        var format = (SecsFormat)(head >> 2);
        var length = 0;
        for (var i = 0; i < (head & 3); i++)
        {
            length = length << 8 | data[offset++];
        }

        if (format == SecsFormat.List)
        {
            var items = new Item[length];
            for (var i = 0; i < length; i++)
            {
                items[i] = Decode(data, ref offset);
            }

            return L(items);
        }

        var body = data.Slice(offset, length).ToArray();
        offset += length;
        if (format is SecsFormat.ASCII or SecsFormat.JIS8)
        {
            return Text(format, TextEncoding(format).GetString(body));
        }

        var size = ElementSize(format);
        SwapToBigEndian(body, size);
        var values = Array.CreateInstance(ElementType(format), length / size);
        Buffer.BlockCopy(body, 0, values, 0, values.Length * size);
        return new Item(format, values);
    }

    /// <summary>ASCII 按 Latin-1 逐字节收发，JIS8 按 UTF-8（见 README）。</summary>
    private static Encoding TextEncoding(SecsFormat format) => format == SecsFormat.JIS8 ? Encoding.UTF8 : Encoding.Latin1;

    private static int ElementSize(SecsFormat format) => Buffer.ByteLength(Array.CreateInstance(ElementType(format), 1));

    /// <summary>在本机字节序与大端之间转换（双向相同）。</summary>
    private static void SwapToBigEndian(byte[] bytes, int size)
    {
        if (!BitConverter.IsLittleEndian)
        {
            return;
        }

        for (var i = 0; i + size <= bytes.Length; i += size)
        {
            Array.Reverse(bytes, i, size);
        }
    }
}
