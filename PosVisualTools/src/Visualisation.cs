using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace PosVisualTools {
    /// <summary>
    /// Draws printer bytes the way the POS receipt printer prints them, with its 8x14 printer
    /// fonts (.pft): codes below 128 from the English font, codes 128..255 from the national one
    /// (glyph code - 128). LF ends a line and CR is skipped; a line may start with the print-mode
    /// markers ^NH^, ^NP^, ^DH^, ^DW^ and ^HH^, which hold for that line only.
    /// </summary>
    public sealed class Visualisation {

        // The print head: 42 characters of 8 dots.
        private const int PaperWidth = 336;
        private const int CharWidth = 8;
        private const int CharHeight = 14;

        private Visualisation() { }

        public static Bitmap CreatePrintBitmap(byte[] hexCharacters, string customFontFile, string engFontFile) {
            byte[][] engFont = LoadFont(engFontFile);
            byte[][] customFont = LoadFont(customFontFile);

            // The text is laid out first, so the paper length is known before drawing.
            List<PrintRow> rows = new List<PrintRow>();
            int start = 0;
            for (int i = 0; i <= hexCharacters.Length; i++) {
                if (i == hexCharacters.Length || hexCharacters[i] == 10) {
                    AddLine(rows, hexCharacters, start, i);
                    start = i + 1;
                }
            }
            int height = 0;
            foreach (PrintRow row in rows) {
                height += row.SourceRows.Length;
            }

            Bitmap bitmap = new Bitmap(PaperWidth, Math.Max(1, height));
            using (Graphics g = Graphics.FromImage(bitmap)) {
                g.Clear(Color.White);
            }
            int top = 0;
            foreach (PrintRow row in rows) {
                int cellWidth = row.DoubleWidth ? CharWidth * 2 : CharWidth;
                for (int c = 0; c < row.Codes.Count; c++) {
                    byte code = row.Codes[c];
                    byte[] glyph = code < 128 ? Glyph(engFont, code) : Glyph(customFont, code - 128);
                    if (glyph == null) {
                        glyph = Glyph(engFont, ' ') ?? new byte[CharHeight];
                    }
                    for (int y = 0; y < row.SourceRows.Length; y++) {
                        for (int x = 0; x < cellWidth; x++) {
                            bool dot = (glyph[row.SourceRows[y]] & (0x80 >> (x * CharWidth / cellWidth))) != 0;
                            if (dot != row.Negative) {
                                bitmap.SetPixel(c * cellWidth + x, top + y, Color.Black);
                            }
                        }
                    }
                }
                top += row.SourceRows.Length;
            }
            return bitmap;
        }

        /// <summary>
        /// Reads the line's markers, then splits its codes into rows that fit the paper width.
        /// </summary>
        private static void AddLine(List<PrintRow> rows, byte[] text, int start, int end) {
            int heightFactor = 2; // in half heights: 2 normal, 3 one and a half, 4 double
            bool doubleWidth = false;
            bool negative = false;
            while (end - start >= 4 && text[start] == '^' && text[start + 3] == '^') {
                string marker = System.Text.Encoding.ASCII.GetString(text, start, 4);
                if (marker == "^NH^") heightFactor = 2;
                else if (marker == "^HH^") heightFactor = 3;
                else if (marker == "^DH^") heightFactor = 4;
                else if (marker == "^DW^") doubleWidth = true;
                else if (marker == "^NP^") negative = true;
                else break;
                start += 4;
            }

            // Each printed dot row names the font row it shows: double height repeats every row,
            // one and a half height repeats the even ones.
            List<int> sourceRows = new List<int>();
            for (int h = 0; h < CharHeight; h++) {
                sourceRows.Add(h);
                if (heightFactor == 4 || (heightFactor == 3 && h % 2 == 0)) {
                    sourceRows.Add(h);
                }
            }

            int perRow = PaperWidth / (doubleWidth ? CharWidth * 2 : CharWidth);
            PrintRow row = new PrintRow(sourceRows.ToArray(), doubleWidth, negative);
            rows.Add(row);
            for (int i = start; i < end; i++) {
                if (text[i] == 13) {
                    continue;
                }
                if (row.Codes.Count == perRow) {
                    row = new PrintRow(row.SourceRows, doubleWidth, negative);
                    rows.Add(row);
                }
                row.Codes.Add(text[i]);
            }
        }

        private static byte[] Glyph(byte[][] font, int index) {
            return (index >= 0 && index < font.Length) ? font[index] : null;
        }

        /// <summary>
        /// An 8x14 .pft font: an 8-byte header (byte 1 is 0x1B, byte 7 the number of glyphs), then
        /// 15 bytes a glyph, whose bytes 1..14 are its dot rows, the high bit leftmost.
        /// </summary>
        private static byte[][] LoadFont(string fileName) {
            byte[] data = File.ReadAllBytes(fileName);
            if (data.Length <= 8 || data[1] != 0x1B || data[7] < 1 || data[7] > 128 || data.Length != 8 + data[7] * 15) {
                throw new NotSupportedException("Font file format error! (" + fileName + ")");
            }
            byte[][] font = new byte[data[7]][];
            for (int i = 0; i < font.Length; i++) {
                font[i] = new byte[CharHeight];
                Array.Copy(data, 8 + i * 15 + 1, font[i], 0, CharHeight);
            }
            return font;
        }

        private class PrintRow {
            public readonly int[] SourceRows;
            public readonly bool DoubleWidth;
            public readonly bool Negative;
            public readonly List<byte> Codes = new List<byte>();

            public PrintRow(int[] sourceRows, bool doubleWidth, bool negative) {
                SourceRows = sourceRows;
                DoubleWidth = doubleWidth;
                Negative = negative;
            }
        }
    }
}
