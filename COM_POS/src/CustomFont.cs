/*
 * Turns a monochrome bitmap font, read from a file or a byte array, into an array of per-glyph
 * ColorMap grids whose pixels are already set to a chosen background or foreground Color. Init
 * recognises two layouts, a binary one with fixed 8x14 glyphs and one with a short text header
 * naming count, height and width, and rejects anything else with NotSupportedException. The
 * integer indexer hands out the stored glyphs, and the ColorMap copy constructor derives a padded,
 * widened, inverted or taller version of one glyph for printing without touching the stored glyph.
 * Out-of-range lookups give null for glyphs and Transparent for pixels rather than throwing.
 */
using System;
using System.Text;
using System.Drawing;
using System.IO;

namespace COM_POS
{
    public class CustomFont
    {
        /// <summary>
        /// Vertical scale applied by the ColorMap copy constructor: Normal keeps the rows, Double
        /// repeats each row, and OneAndHalf repeats every even-numbered row.
        /// </summary>
        public enum HeightMode
        {
            Normal,
            OneAndHalf,
            Double
        }

        /// <summary>
        /// Row-major pixel grid of one glyph; pixel (x, y) lives at data[y * width + x], so data
        /// must hold width * height entries for the indexer to stay in range.
        /// </summary>
        public class ColorMap
        {
            private Color[] data = new Color[] { };

            public int Width
            {
                get
                {
                    return width;
                }
            }
            private int width = 0;
            public int Height
            {
                get
                {
                    return height;
                }
            }
            private int height = 0;

            /// <summary>
            /// Takes the array as given, without checking that its length equals width * height.
            /// </summary>
            public ColorMap(int width, int height, Color[] data)
            {
                this.width = width;
                this.height = height;
                this.data = data;
            }

            /// <summary>
            /// Builds a transformed copy of a glyph in a fixed order: column layout for the
            /// printer's characters per line, then double width, then colour inversion, then height
            /// scaling. Because inversion runs after padding, the added background columns are
            /// inverted too.
            /// </summary>
            public ColorMap(ColorMap fontChar
                , Color bgColor
                , Color fgColor
                , HeightMode heightMode
                , bool doubleWidth
                , bool negative
                , int prnCharsPerLine)
            {
                width = fontChar.width;
                height = fontChar.height;
                // Starting from a copy means later steps never write into the source glyph's
                // array; the two layout branches below replace this copy entirely.
                data = new Color[fontChar.data.Length];
                Array.Copy(fontChar.data, data, data.Length);

                // For 32 characters per line an 8x14 glyph is centred in a 10-wide cell: glyph
                // column c goes to column c + 1, leaving columns 0 and 9 as background.
                if (prnCharsPerLine == 32 && width == 8 && height == 14)
                {
                    data = new Color[140];
                    // The empty-body loop fills every cell with the background before the glyph
                    // rows are copied in.
                    for (int i = 0; i < data.Length; data[i++] = bgColor) ;
                    for (int h = 0; h < 14; h++)
                    {
                        Array.Copy(fontChar.data, h * 8, data, h * 10 + 1, 8);
                    }
                    width = 10;
                }
                else if (prnCharsPerLine == 24 && width == 8 && height == 14)
                {
                    // For 24 characters per line an 8x14 glyph is stretched to 14 columns by
                    // doubling its even columns. Traced: column 0 lands on 2 and 3, 1 on 4, 2 on 5
                    // and 6, 3 on 7, and so on until 7 lands on 13, so columns 0 and 1 stay
                    // background and 12 columns carry the glyph.
                    data = new Color[196];
                    for (int i = 0; i < data.Length; data[i++] = bgColor) ;
                    int countCol = 1;
                    for (int w = 0; w < 8; w++)
                    {
                        for (int h = 0; h < 14; h++)
                        {
                            data[h * 14 + countCol + 1] = fontChar.data[h * 8 + w];
                            if (w % 2 == 0)
                            {
                                data[h * 14 + countCol + 2] = fontChar.data[h * 8 + w];
                            }
                        }
                        // Steps past the two cells written for an even source column or the one
                        // cell written for an odd one.
                        countCol += (w % 2 == 0) ? 2 : 1;
                    }
                    width = 14;
                }

                // Each pixel is written twice side by side, using the width already chosen above;
                // e.g. a 10-wide row becomes 20 wide, with pixel 3 at columns 6 and 7.
                if (doubleWidth)
                {
                    Color[] newData = new Color[data.Length * 2];
                    for (int h = 0; h < height; h++)
                    {
                        for (int w = 0; w < width; w++)
                        {
                            newData[h * width * 2 + w * 2] = data[h * width + w];
                            newData[h * width * 2 + w * 2 + 1] = data[h * width + w];
                        }
                    }
                    width *= 2;
                    data = newData;
                }

                // Swaps only pixels exactly equal to bgColor or fgColor; any other colour is left
                // as it is.
                if (negative)
                {
                    for (int h = 0; h < data.Length; h++)
                    {
                        if (data[h] == bgColor)
                        {
                            data[h] = fgColor;
                        }
                        else if (data[h] == fgColor)
                        {
                            data[h] = bgColor;
                        }
                    }
                }

                // Each source row is copied to rows 2h and 2h+1, so 14 rows become 28.
                if (heightMode == HeightMode.Double)
                {
                    int newHeight = height * 2;
                    Color[] newData = new Color[newHeight * width];
                    for (int h = 0; h < height; h++)
                    {
                        Array.Copy(data, h * width, newData, h * 2 * width, width);
                        Array.Copy(data, h * width, newData, (h * 2 + 1) * width, width);
                    }
                    height = newHeight;
                    data = newData;
                }
                else if (heightMode == HeightMode.OneAndHalf)
                {
                    // Even rows are emitted twice and odd rows once, giving height + ceil(height /
                    // 2) rows; for 14 rows that is 14 + 7 = 21, and for 8 rows it is 8 + 4 = 12.
                    int newHeight = height + (height + 1) / 2;
                    Color[] newData = new Color[newHeight * width];
                    int newRow = 0;
                    for (int h = 0; h < height; h++)
                    {
                        Array.Copy(data, h * width, newData, newRow * width, width);
                        newRow++;
                        if (h % 2 == 0)
                        {
                            Array.Copy(data, h * width, newData, newRow * width, width);
                            newRow++;
                        }
                    }
                    height = newHeight;
                    data = newData;
                }
            }

            /// <summary>
            /// Out-of-range coordinates return Color.Transparent instead of throwing, so callers
            /// may probe beyond the glyph's edges.
            /// </summary>
            public Color this[int x, int y]
            {
                get
                {
                    Color result = Color.Transparent;
                    if (x >= 0 && x < width
                        && y >= 0 && y < height)
                    {
                        result = data[y * width + x];
                    }
                    return result;
                }
            }
        }

        /// <summary>
        /// Glyphs in file order; a glyph's position in this array is the index used by the
        /// CustomFont indexer.
        /// </summary>
        private ColorMap[] chars = new ColorMap[] { };
        public string Name = string.Empty;
        public string Lang = string.Empty;
        public Color BgColor;
        public Color FgColor;

        /// <summary>
        /// Reads the whole file into memory and then parses it through Init; an empty file or a
        /// short read throws NotSupportedException naming the file.
        /// </summary>
        public CustomFont(string lang, string name, Color bgColor, Color fgColor)
        {
            byte[] data = new byte[] { };
            using (FileStream fs = new FileStream(name, FileMode.Open, FileAccess.Read))
            {
                if (fs.Length < 1)
                {
                    throw new NotSupportedException("Font file is empty! (" + name + ")");
                }
                BinaryReader br = new BinaryReader(fs);

                data = new byte[fs.Length];
                // A single Read is expected to return the whole file, and any shorter count is
                // treated as a read error.
                int length = br.Read(data, 0, (int)fs.Length);

                if (length != (int)fs.Length)
                {
                    throw new NotSupportedException("Font file reading error! (" + name + ")");
                }
            }
            Init(lang, name, data, bgColor, fgColor);
        }
        /// <summary>
        /// Same parsing as the file constructor, for data already in memory; name is only recorded,
        /// never opened.
        /// </summary>
        public CustomFont(string lang, string name, byte[] data, Color bgColor, Color fgColor)
        {
            Init(lang, name, data, bgColor, fgColor);
        }

        /// <summary>
        /// Parses font bytes into chars, choosing the layout from byte 1. Name, Lang and the
        /// colours are stored before validation, so they are set even when parsing throws.
        /// </summary>
        private void Init(string lang, string fileName, byte[] data, Color bgColor, Color fgColor)
        {
            int charWidth = 0;
            int charHeight = 0;
            int charCount = 0;

            this.Name = fileName;
            this.Lang = lang;
            this.BgColor = bgColor;
            this.FgColor = fgColor;

            // The language must be exactly two characters; null or any other length throws a plain
            // Exception.
            if (lang == null || lang.Length != 2)
            {
                throw new Exception("Font lang error.");
            }

            if (data.Length <= 8)
            {
                throw new NotSupportedException("Font file reading error! (" + fileName + ")");
            }

            // A 0x1B at byte 1 marks the binary layout: the glyph count sits in byte 7, and an
            // 8-byte header is followed by one 15-byte record per glyph.
            if (data[1] == 0x1B)
            {
                charCount = (int)data[7];
                if (charCount < 1 || charCount > 128)
                {
                    throw new NotSupportedException("Font chars count error! (" + fileName + ")");
                }
                // For example, 96 glyphs require exactly 8 + 96 * 15 = 1448 bytes; any other
                // length is rejected.
                if (data.Length != 8 + charCount * 15)
                {
                    throw new NotSupportedException("Font data error! (" + fileName + ")");
                }

                charHeight = 14;
                charWidth = 8;

                chars = new ColorMap[charCount];

                // di starts one byte into each record, and the 14 rows read fill the rest of it;
                // record k spans bytes 8 + 15k to 22 + 15k, so the last record's rows end exactly
                // at data.Length.
                for (int ci = 0, di = 9; di < data.Length; di += 15, ci++)
                {
                    Color[] temp = new Color[8 * 14]; //8width * 14height

                    for (int h = 0; h < 14; h++)
                    {
                        // Each row byte holds eight pixels with the most significant bit as the
                        // leftmost column; a set bit gives fgColor.
                        byte mask = 0x80;
                        for (int w = 0; w < 8; w++, mask = (byte)(mask >> 1))
                        {
                            temp[h * 8 + w]
                                = (data[di + h] & mask) == 0 ? bgColor : fgColor;
                        }
                    }
                    chars[ci] = new ColorMap(8, 14, temp);
                }
            }
            else
            {
                if (data.Length <= 16)
                {
                    throw new NotSupportedException("Font file reading error! (" + fileName + ")");
                }
                // In the text layout the first 16 bytes are read as ASCII lines holding glyph
                // count, height and width; the empty entries that CR/LF pairs leave are dropped by
                // the split.
                string firstRow = Encoding.ASCII.GetString(data, 0, 16);
                string[] row = firstRow.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (row.Length < 3)
                {
                    throw new NotSupportedException("Font file format error! (" + fileName + ")");
                }

                // A count line starting with "EF" means 128 glyphs; otherwise it must parse as an
                // integer from 1 to 256.
                if (row[0].StartsWith("EF"))
                {
                    charCount = 128;
                }
                else
                {
                    try
                    {
                        charCount = int.Parse(row[0]);
                    }
                    catch
                    {
                        throw new NotSupportedException("Font file format error! (" + fileName + ")");
                    }
                }
                if (charCount < 1 || charCount > 256)
                {
                    throw new NotSupportedException("Font file format error! (" + fileName + ")");
                }

                try
                {
                    charHeight = int.Parse(row[1]);
                }
                catch { throw new NotSupportedException("Font file format error! (" + fileName + ")"); }

                try
                {
                    charWidth = int.Parse(row[2]);
                }
                catch { throw new NotSupportedException("Font file format error! (" + fileName + ")"); }

                int charSize = 0;

                // Only three sizes are accepted, and charSize is the number of bytes per glyph:
                // 6x8 uses 6, 8x16 uses 16 and 16x16 uses 32, at one byte per column of eight
                // pixels.
                if (charWidth == 6 && charHeight == 8)
                {
                    charSize = 6;
                }
                else if (charWidth == 8 && charHeight == 16)
                {
                    charSize = 16;
                }
                else if (charWidth == 16 && charHeight == 16)
                {
                    charSize = 32;
                }
                else
                {
                    throw new NotSupportedException("Font file format error! (" + fileName + ")");
                }

                // The header takes exactly 16 bytes, so e.g. 256 glyphs of 8x16 need 16 * 256 + 16
                // = 4112 bytes.
                if (data.Length != charSize * charCount + 16)
                {
                    throw new NotSupportedException("Font file format error! (" + fileName + ")");
                }

                chars = new ColorMap[charCount];

                for (int ci = 0, di = 16; di < data.Length; di += charSize, ci++)
                {
                    Color[] temp = new Color[charHeight * charWidth];
                    // Glyph bytes are columns, with bit 0 as the top pixel of an eight-row band.
                    // For 16x16 the first 16 bytes hold the top band and the next 16 the bottom
                    // band, so this loop fills both bands for each column.
                    if (charWidth > 8)
                    {
                        for (int w = 0; w < charWidth; w++)
                        {
                            for (int h = 0; h < 8; h++)
                            {
                                temp[h * charWidth + w]
                                    = (data[di + w + (h / 8) * 8] & (byte)(1 << (h % 8))) == 0 ? bgColor : fgColor;
                                temp[(h + 8) * charWidth + w]
                                    = (data[di + 16 + w + (h / 8) * 8] & (byte)(1 << (h % 8))) == 0 ? bgColor : fgColor;
                            }
                        }
                    }
                    else
                    {
                        // Byte di + w holds rows 0 to 7 of column w, and for 16-row glyphs byte di
                        // + w + 8 holds rows 8 to 15; 6x8 glyphs use only the first band.
                        for (int w = 0; w < charWidth; w++)
                        {
                            for (int h = 0; h < charHeight; h++)
                            {
                                temp[h * charWidth + w]
                                    = (data[di + w + (h / 8) * 8] & (byte)(1 << (h % 8))) == 0 ? bgColor : fgColor;
                            }
                        }

                    }
                    chars[ci] = new ColorMap(charWidth, charHeight, temp);
                }
            }
        }

        /// <summary>
        /// Returns null for an index outside the loaded glyphs, so callers must check before using
        /// the ColorMap.
        /// </summary>
        public ColorMap this[int index]
        {
            get
            {
                ColorMap result = null;
                if (index >= 0 && index < chars.Length)
                {
                    result = chars[index];
                }
                return result;
            }
        }
    }
}
