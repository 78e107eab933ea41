using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace COM_POS
{
    /// <summary>
    /// Receipt printer renderer: prints text line by line onto a paper strip bitmap with the 8x14
    /// printer fonts of the font folder beside the assembly (eng8x14.pft for codes 0..127, the
    /// national font for codes 128..255 of code page 1251).
    /// </summary>
    public static class PrnWrap
    {
        // Print modes of PrintString, combined as bits.
        public const int ModeDoubleWidth = 1;
        public const int ModeDoubleHeight = 2;
        public const int ModeHalfDoubleHeight = 4;
        public const int ModeNegative = 8;

        // The print head: 42 characters of 8 dots, or 24 of 14 dots.
        private const int PaperWidth = 336;
        private const int DefaultCharsMax = 42;
        private const string DefaultNationalFont = "rus";

        private static readonly Color bgColor = Color.White;
        private static readonly Color fgColor = Color.Black;
        private static readonly string baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\";
        private static readonly object sync = new object();
        private static Bitmap paper = NewPaper(1);
        private static CustomFont engFont = null;
        private static CustomFont natFont = null;
        private static int charsMax = DefaultCharsMax;

        /// <summary>
        /// Resets the printer: clean paper, default fonts and line width. The parameter (a real
        /// printer's port settings) is not needed by the emulator.
        /// </summary>
        public static int Open(string param)
        {
            lock (sync)
            {
                Clear();
                charsMax = DefaultCharsMax;
                engFont = new CustomFont("en", baseDir + "font\\eng8x14.pft", bgColor, fgColor);
                return SetFont(DefaultNationalFont);
            }
        }

        /// <summary>
        /// Sets the national font (font\&lt;name&gt;8x14.pft) for codes 128..255; -1 when it cannot be
        /// loaded, and the earlier font stays.
        /// </summary>
        public static int SetFont(string name)
        {
            lock (sync)
            {
                try
                {
                    natFont = new CustomFont("na", baseDir + "font\\" + Path.GetFileName(name) + "8x14.pft", bgColor, fgColor);
                    return 0;
                }
                catch (Exception e)
                {
                    Log.Write(e);
                    return -1;
                }
            }
        }

        /// <summary>
        /// Characters per line; 32 and 24 widen the 8x14 glyphs to 10 and 14 dots.
        /// </summary>
        public static int CharsMax
        {
            get { return charsMax; }
            set { lock (sync) { charsMax = value; } }
        }

        /// <summary>
        /// A copy of the paper printed so far.
        /// </summary>
        public static Bitmap Bitmap
        {
            get
            {
                lock (sync)
                {
                    return new Bitmap(paper);
                }
            }
        }

        public static void Clear()
        {
            lock (sync)
            {
                paper = NewPaper(1);
            }
        }

        /// <summary>
        /// Feeds the paper by count dot lines.
        /// </summary>
        public static void PaperFeed(int count)
        {
            lock (sync)
            {
                if (count > 0)
                {
                    AddRows(count);
                }
            }
        }

        /// <summary>
        /// Prints text in the given mode (ModeDoubleWidth | ModeDoubleHeight | ...); a line longer
        /// than CharsMax goes on in the next line.
        /// </summary>
        public static int PrintString(string text, int mode)
        {
            lock (sync)
            {
                CustomFont.HeightMode height = CustomFont.HeightMode.Normal;
                if ((mode & ModeDoubleHeight) != 0) height = CustomFont.HeightMode.Double;
                else if ((mode & ModeHalfDoubleHeight) != 0) height = CustomFont.HeightMode.OneAndHalf;

                foreach (string line in text.Replace("\r", "").Split('\n'))
                {
                    PrintLine(line, height, (mode & ModeDoubleWidth) != 0, (mode & ModeNegative) != 0);
                }
                return 0;
            }
        }

        /// <summary>
        /// Prints text whose lines may start with the template's print-mode markers ^NH^ (normal
        /// height), ^NP^ (negative), ^DH^ (double height), ^DW^ (double width) and ^HH^ (one and a
        /// half height); the markers hold for their line only.
        /// </summary>
        public static int Print(string text)
        {
            lock (sync)
            {
                foreach (string s in text.Replace("\r", "").Split('\n'))
                {
                    string line = s;
                    CustomFont.HeightMode height = CustomFont.HeightMode.Normal;
                    bool doubleWidth = false;
                    bool negative = false;

                    while (line.Length >= 4 && line[0] == '^' && line[3] == '^')
                    {
                        string marker = line.Substring(0, 4);
                        if (marker == "^NH^") height = CustomFont.HeightMode.Normal;
                        else if (marker == "^DH^") height = CustomFont.HeightMode.Double;
                        else if (marker == "^HH^") height = CustomFont.HeightMode.OneAndHalf;
                        else if (marker == "^DW^") doubleWidth = true;
                        else if (marker == "^NP^") negative = true;
                        else break;
                        line = line.Substring(4);
                    }

                    PrintLine(line, height, doubleWidth, negative);
                }
                return 0;
            }
        }

        /// <summary>
        /// Prints a "GL1," logo file (path from the assembly's folder), centred; -1 when it cannot
        /// be read.
        /// </summary>
        public static int PrintLogo(string name)
        {
            lock (sync)
            {
                Logo logo;
                try
                {
                    logo = new Logo(baseDir + name, bgColor, fgColor);
                }
                catch (Exception e)
                {
                    Log.Write(e);
                    return -1;
                }

                int top = AddRows(logo.Height);
                int left = Math.Max(0, (PaperWidth - logo.Width) / 2);
                for (int y = 0; y < logo.Height; y++)
                {
                    for (int x = 0; x < logo.Width && left + x < PaperWidth; x++)
                    {
                        paper.SetPixel(left + x, top + y, logo[x, y]);
                    }
                }
                return 0;
            }
        }

        private static void PrintLine(string line, CustomFont.HeightMode height, bool doubleWidth, bool negative)
        {
            if (engFont == null)
            {
                Open(string.Empty);
            }

            byte[] codes = System.Text.Encoding.GetEncoding(1251).GetBytes(line);
            CustomFont.ColorMap[] glyphs = new CustomFont.ColorMap[codes.Length];
            for (int i = 0; i < codes.Length; i++)
            {
                CustomFont.ColorMap glyph = codes[i] < 128 ? engFont[codes[i]] : (natFont != null ? natFont[codes[i] - 128] : null);
                if (glyph == null)
                {
                    glyph = engFont[' '];
                }
                glyphs[i] = new CustomFont.ColorMap(glyph, bgColor, fgColor, height, doubleWidth, negative, charsMax);
            }

            CustomFont.ColorMap plain = new CustomFont.ColorMap(engFont[' '], bgColor, fgColor, height, false, false, charsMax);
            int lineWidth = Math.Min(PaperWidth, plain.Width * charsMax);
            int i0 = 0;
            do
            {
                // As many glyphs as fit the line width go on one row of the paper.
                int width = 0;
                int i1 = i0;
                while (i1 < glyphs.Length && (i1 == i0 || width + glyphs[i1].Width <= lineWidth))
                {
                    width += glyphs[i1++].Width;
                }

                int top = AddRows(plain.Height);
                for (int i = i0, x0 = 0; i < i1; x0 += glyphs[i++].Width)
                {
                    for (int x = 0; x < glyphs[i].Width && x0 + x < PaperWidth; x++)
                    {
                        for (int y = 0; y < glyphs[i].Height; y++)
                        {
                            paper.SetPixel(x0 + x, top + y, glyphs[i][x, y]);
                        }
                    }
                }
                i0 = i1;
            }
            while (i0 < glyphs.Length);
        }

        // Lengthens the paper by count blank dot lines; returns the first new line.
        private static int AddRows(int count)
        {
            Bitmap longer = NewPaper(paper.Height + count);
            using (Graphics g = Graphics.FromImage(longer))
            {
                g.DrawImageUnscaled(paper, 0, 0);
            }
            int top = paper.Height;
            paper.Dispose();
            paper = longer;
            return top;
        }

        private static Bitmap NewPaper(int height)
        {
            Bitmap bitmap = new Bitmap(PaperWidth, height);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(bgColor);
            }
            return bitmap;
        }
    }
}
