/*
 * Checks how raw page bytes are turned into text. A usable declared charset is applied, but a byte
 * order mark outranks it. An unknown name falls through to a charset declared in the page. With no
 * name the bytes are read as UTF-8. Bytes that are not valid UTF-8 end up as windows-1252, even
 * when UTF-8 was declared.
 */
using System.Text;
using SOLMEVIO.AuthBroker.Core.Profiles;

namespace SOLMEVIO.AuthBroker.Core.Tests;

public class SolmevioHtmlDecoderTests
{
    // 0xE4 is "Д" in koi8-r and "ä" in windows-1252, and is not valid UTF-8 before '<'.
    private static byte[] Page(string head) => [.. Encoding.ASCII.GetBytes(head + "<p>"), 0xE4, .. "</p>"u8];

    [Fact]
    public void DecodesWithTheDeclaredCharset()
    {
        Assert.Equal("<p>Д</p>", SolmevioHtmlDecoder.Decode(Page(""), "koi8-r"));
    }

    [Fact]
    public void FallsBackThroughBomPageCharsetUtf8AndWindows1252()
    {
        // Uses EndsWith because the test does not pin down whether the mark itself stays in the
        // text.
        Assert.EndsWith("<p>ñ</p>", SolmevioHtmlDecoder.Decode([0xEF, 0xBB, 0xBF, .. "<p>ñ</p>"u8], "koi8-r"));
        Assert.Equal("<meta charset=\"koi8-r\"><p>Д</p>",
            SolmevioHtmlDecoder.Decode(Page("<meta charset=\"koi8-r\">"), "no-such-charset"));
        Assert.Equal("<p>ñ</p>", SolmevioHtmlDecoder.Decode("<p>ñ</p>"u8, null));
        Assert.Equal("<p>ä</p>", SolmevioHtmlDecoder.Decode(Page(""), "utf-8"));
    }
}
