/*
 * Unit tests for SecsMessageConverter that compare SECS messages through their SmlWriter text.
 * Sample builds one primary containing every item format, including boundary values. It is
 * round-tripped through both the JSON and SML payload encodings. Other tests feed hand-written
 * JSON and SML payloads to check lenient parsing, the errors raised, and that the Name header
 * takes priority.
 */
using System.Text;
using ProtocolConversion.Abstractions.Messages;
using Secs4Net;
using Secs4Net.Sml;

namespace ProtocolConversion.Protocol.SecsGem.Tests;

public class SecsMessageConverterTests
{
    /// <summary>嵌套列表中含每一种格式的主消息。</summary>
    internal static SecsMessage Sample() => new(6, 11, true)
    {
        Name = "EventReport",
        SecsItem = Item.L(
            Item.A("hello"),
            Item.J("jis"),
            Item.B(0, 1, 255),
            Item.Boolean(true, false),
            Item.L(
                Item.U1(1), Item.U2(2, 65535), Item.U4(4), Item.U8(ulong.MaxValue),
                Item.I1(-1), Item.I2(-2), Item.I4(-4), Item.I8(long.MinValue),
                Item.F4(1.5f), Item.F8(-2.25, 1e300)),
            Item.L()),
    };

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void RoundTripKeepsEveryFormatAndWritesHeaders(bool useSml)
    {
        var message = Sample();

        // The third argument is passed through unchanged and is not asserted here.
        var conversion = SecsMessageConverter.ToConversion(message, useSml, "eq:5000");
        var back = SecsMessageConverter.ToSecsMessage(conversion);

        // Equality is checked on the SML rendering, so name, S, F, W, formats, nesting and every
        // value must all survive.
        Assert.Equal(SmlWriter.ToSml(message), SmlWriter.ToSml(back));
        Assert.Equal("6", conversion.GetHeader(SecsHeaders.Stream));
        Assert.Equal("11", conversion.GetHeader(SecsHeaders.Function));
        Assert.Equal("true", conversion.GetHeader(SecsHeaders.ReplyExpected));
        Assert.Equal("S6F11", conversion.GetHeader(SecsHeaders.SF));
        Assert.Equal("EventReport", conversion.GetHeader(SecsHeaders.Name));
        Assert.Equal(useSml ? "SML" : "JSON", conversion.GetHeader(SecsHeaders.Encoding));
        Assert.Equal(useSml ? SecsMessageConverter.ContentTypeSml : SecsMessageConverter.ContentTypeJson, conversion.ContentType);
    }

    [Fact]
    public void JsonAcceptsAliasesScalarsAndBothBinaryForms()
    {
        // The format names are given in mixed spellings and cases. Single values are given as bare
        // scalars rather than arrays. Binary is given once as a string and once as a number array.
        var items = SecsMessageConverter.ToSecsMessage(Json("""
            {"format":"list","items":[
              {"format":"ascii","value":"x"},{"format":"bool","value":true},{"format":"u4","value":7},
              {"format":"B","value":"AQI="},{"format":"Binary","value":[1,2]}]}
            """)).SecsItem!.Items;

        Assert.Equal(
            [SecsFormat.ASCII, SecsFormat.Boolean, SecsFormat.U4, SecsFormat.Binary, SecsFormat.Binary],
            items.Select(i => i.Format));
        Assert.Equal("x", items[0].GetString());
        Assert.Equal([true], items[1].GetMemory<bool>().ToArray());
        Assert.Equal([7u], items[2].GetMemory<uint>().ToArray());
        // The string form and the array form of binary give the same bytes.
        Assert.Equal([1, 2], items[3].GetMemory<byte>().ToArray());
        Assert.Equal([1, 2], items[4].GetMemory<byte>().ToArray());
    }

    [Fact]
    public void JsonErrors()
    {
        // An empty message fails with FormatException, while an unknown format name fails with
        // NotSupportedException.
        Assert.Throws<FormatException>(() => SecsMessageConverter.ToSecsMessage(new ConversionMessage()));
        Assert.Throws<NotSupportedException>(() => SecsMessageConverter.ToSecsMessage(Json("""{"format":"X9"}""")));
    }

    [Fact]
    public void SmlIsReadWithoutOptionalPartsAndNameHeaderWins()
    {
        var conversion = new ConversionMessage
        {
            ContentType = SecsMessageConverter.ContentTypeSml,
            Payload = Encoding.UTF8.GetBytes("Ask:'S1F3'W<L <A \"it's\"> <U2 1 2><B 0x0A 11> <Boolean T F>>"),
        };
        conversion.SetHeader(SecsHeaders.Name, "Status");

        var message = SecsMessageConverter.ToSecsMessage(conversion);

        // The writer adds counts and renders 11 as 0x0B. The Name header "Status" replaces "Ask"
        // from the text. Line endings are normalized so the check holds on any platform.
        Assert.Equal(
            "Status:'S1F3' W\n<L [4]\n  <A [4] \"it's\">\n  <U2 [2] 1 2>\n  <B [2] 0x0A 0x0B>\n  <Boolean [2] T F>\n>\n.",
            SmlWriter.ToSml(message).ReplaceLineEndings("\n"));
    }

    private static ConversionMessage Json(string item)
    {
        var message = new ConversionMessage { Payload = Encoding.UTF8.GetBytes(item) };
        // Supplies S1F1 headers, so each test exercises only the JSON item payload.
        message.SetHeader(SecsHeaders.Stream, "1");
        message.SetHeader(SecsHeaders.Function, "1");
        return message;
    }
}
