/*
 * Loads a monochrome logo file into a Width x Height grid of colours, checking a text header and
 * the exact data length before unpacking the bits. Pixels are then read through the two-argument
 * indexer, which returns Transparent outside the image.
 */
using System;
using System.Text;
using System.Drawing;
using System.IO;

namespace COM_POS
{
    public class Logo
    {
        public readonly string FileName = string.Empty;
        public readonly int Index = 0;
        public readonly int Width = 0;
        public readonly int Height = 0;

        /// <summary>
        /// Row-major pixels with one entry per pixel, at index y * Width + x.
        /// </summary>
        private Color[] color = new Color[] { };

        public Logo(string fileName, Color bgColor, Color fgColor)
        {
            byte[] buffer = new byte[] { };
            BinaryReader br;
            int length = 0;

            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                if (fs.Length < 1)
                {
                    throw new NotSupportedException("Logo file is empty! (" + fileName + ")");
                }

                br = new BinaryReader(fs);

                buffer = new byte[fs.Length];
                length = br.Read(buffer, 0, (int)fs.Length);

                if (length != (int)fs.Length)
                {
                    throw new NotSupportedException("Logo file reading error! (" + fileName + ")");
                }
            }
            if (buffer.Length <= 16)
            {
                throw new NotSupportedException("Logo file invalid format! (" + fileName + ")");
            }

            // The header is read from bytes 2 to 14 with the system default encoding; a header
            // such as "GL1,9,384,240" fills these 13 bytes exactly.
            string firstRow = System.Text.Encoding.Default.GetString(buffer, 2, 13);
            if (!firstRow.StartsWith("GL1,"))
            {
                throw new NotSupportedException("Logo file invalid format! (" + fileName + ")");
            }

            string fileProps = firstRow.Substring(4);
            string[] seg = fileProps.Split(',');

            if (seg.Length != 3)
            {
                throw new NotSupportedException("Logo file invalid format! (" + fileName + ")");
            }
            // int.Parse throws FormatException on non-numeric fields, and these are not turned
            // into NotSupportedException.
            Index = int.Parse(seg[0]);
            Width = int.Parse(seg[1]);
            Height = int.Parse(seg[2]);

            if (Index < 0 || Index > 9
                || Width < 16 || Width > 384
                || Height < 16 || Height > 240)
            {
                throw new NotSupportedException("Logo file invalid format! (" + fileName + ")");
            }
            // Pixel data starts at byte 16 with Width / 8 bytes per row; e.g. a 384x240 logo needs
            // 48 * 240 + 16 = 11536 bytes.
            if (buffer.Length != Width / 8 * Height + 16)
            {
                throw new NotSupportedException("Logo file data! (" + fileName + ")");
            }

            color = new Color[Width * Height];
            int index = 16;
            for (int h = 0; h < Height; h++)
            {
                for (int sw = 0; sw < Width; sw += 8, index++)
                {
                    // The most significant bit of each byte is the leftmost of its eight pixels,
                    // and a set bit gives fgColor.
                    for (int w = 0; w < 8; w++)
                    {
                        color[h * Width + sw + w]
                            = ((buffer[index] & (0x80 >> w)) == 0 ? bgColor : fgColor);
                    }
                }
            }
        }

        public Color this[int x, int y]
        {
            get
            {
                Color result = Color.Transparent;
                if (x >= 0 && x < Width
                    && y >= 0 && y < Height)
                {
                    result = color[y * Width + x];
                }
                return result;
            }
        }
    }
}
