using PosVisualTools;
using Xunit;

namespace Lanlara.Tests
{
    public class PosVisualToolsTests
    {
        [Fact]
        public void ArabicTextEncodesToShapedCodePage1256Bytes()
        {
            var encoding = CustomEncoding.GetEncoding(1256);
            Assert.IsType<ArabicEncoder>(encoding);
            // BEH (0xC8) then TEH (0xCA): reversed into visual order, TEH takes its final form 0xAA and
            // BEH its initial form 0xC8; a number after them goes in front and keeps its digit order.
            Assert.Equal(new byte[] { 0xAA, 0xC8 }, encoding.GetBytes("\u0628\u062A"));
            Assert.Equal(new byte[] { 0x31, 0x32, (byte)' ', 0xAA, 0xC8 }, encoding.GetBytes("\u0628\u062A 12"));
            // LAM + ALEF is one ligature glyph; line breaks are kept.
            Assert.Equal(new byte[] { 0xFA, 13, 10, (byte)'x' }, encoding.GetBytes("\u0644\u0627\r\nx"));
            // a lone CR ends a line too, and the character after it stays
            Assert.Equal(new byte[] { 13, 10, (byte)'x', 13, 10, (byte)'y' }, encoding.GetBytes("\rx\ry"));
        }
    }
}
