using System;
using System.Drawing;
using System.IO;
using PosVisualTools;
using Xunit;

namespace Lanlara.Tests
{
    /// <summary>
    /// The receipt template plug-in (021) and the printer preview of 016 it draws with.
    /// </summary>
    public class TemplatePluginTests
    {
        // An 8x14 printer font whose glyph n shows n in its first dot row and the font's mark in the
        // second, so a drawn cell tells which glyph of which font it is.
        static string WriteFont(string folder, string name, byte mark)
        {
            byte[] data = new byte[8 + 128 * 15];
            data[1] = 0x1B;
            data[7] = 128;
            for (int n = 0; n < 128; n++)
            {
                data[8 + n * 15 + 1] = (byte)n;
                data[8 + n * 15 + 2] = mark;
            }
            string file = Path.Combine(folder, name);
            File.WriteAllBytes(file, data);
            return file;
        }

        // The byte a dot row of the paper shows from x on, cellWidth dots a byte.
        static int DotRow(Bitmap paper, int x, int y, int cellWidth)
        {
            int value = 0;
            for (int i = 0; i < 8; i++)
            {
                value = (value << 1) | (paper.GetPixel(x + i * cellWidth / 8, y).ToArgb() == Color.Black.ToArgb() ? 1 : 0);
            }
            return value;
        }

        [Fact]
        public void PreviewDrawsArabicTextThroughArabicEncoderWithThePrinterFonts()
        {
            string folder = Path.Combine(Path.GetTempPath(), "TemplatePluginTests");
            Directory.CreateDirectory(folder);
            string ar = WriteFont(folder, "ar8x14.pft", 0xFF);
            string eng = WriteFont(folder, "eng8x14.pft", 0x00);

            // BEH TEH 12 comes out of the encoder as 1 2 space TEH(final) BEH(initial); the second
            // line is printed double width and double height.
            byte[] text = CustomEncoding.GetEncoding(1256).GetBytes("\u0628\u062A 12\r\n^DW^^DH^A\r\n");
            using (Bitmap paper = Visualisation.CreatePrintBitmap(text, ar, eng))
            {
                Assert.Equal(336, paper.Width);
                Assert.Equal(14 + 28 + 14, paper.Height);
                int[] expected = { '1', '2', ' ', 0xAA - 128, 0xC8 - 128 };
                for (int c = 0; c < expected.Length; c++)
                {
                    Assert.Equal(expected[c], DotRow(paper, c * 8, 0, 8));
                    Assert.Equal(c < 3 ? 0x00 : 0xFF, DotRow(paper, c * 8, 1, 8));
                }
                Assert.Equal('A', DotRow(paper, 0, 14, 16));
                Assert.Equal('A', DotRow(paper, 0, 14 + 1, 16));
                Assert.Equal(0, DotRow(paper, 0, 14 + 2, 16));
            }
        }
    }
}
