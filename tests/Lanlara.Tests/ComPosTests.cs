using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using COM_POS;
using Xunit;

namespace Lanlara.Tests
{
    /// <summary>
    /// The POS terminal emulator as its native host uses it: COM classes called with unmanaged
    /// buffers, and the emulator window (under Xvfb) clicked as its user would.
    /// </summary>
    public class ComPosTests
    {
        static readonly string dir = Path.GetDirectoryName(typeof(PosForm).Assembly.Location);

        // The emulator window, opened by the first COM class created. Its dialog thread cannot end (the
        // window refuses to close), so it is made a background thread to let the test run end, as a
        // native host's exit ends it.
        static PosForm Form()
        {
            Type module = typeof(PosForm).Assembly.GetType("COM_POS.Module");
            PosForm form = (PosForm)module.GetProperty("MainForm", BindingFlags.Static | BindingFlags.Public).GetValue(null);
            ((Thread)module.GetField("thread", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).IsBackground = true;
            return form;
        }

        static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        static void OnUi(Control c, Action a)
        {
            c.Invoke(a);
        }

        // A click on the keypad image of the key with this code.
        static void ClickKey(PosForm form, int code)
        {
            PictureBox key = Field<PictureBox[]>(form, "keyPictures").First(p => (int)p.Tag == code);
            OnUi(form, () => typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(key, new object[] { EventArgs.Empty }));
        }

        static void ClickMenu(PosForm form, string menu, string item)
        {
            ToolStripMenuItem top = Field<ToolStripMenuItem>(form, menu);
            OnUi(form, () => top.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick());
        }

        static IntPtr Ansi(string s)
        {
            return Marshal.StringToHGlobalAnsi(s);
        }

        static IntPtr Buffer(int size)
        {
            IntPtr p = Marshal.AllocHGlobal(size);
            Marshal.Copy(new byte[size], 0, p, size);
            return p;
        }

        static byte[] Hex(string s)
        {
            return Enumerable.Range(0, s.Length / 2).Select(i => Convert.ToByte(s.Substring(i * 2, 2), 16)).ToArray();
        }

        static byte[] Des(string key, CipherMode mode, byte[] data)
        {
            using (DES des = DES.Create())
            {
                des.Key = Hex(key);
                des.Mode = mode;
                des.IV = new byte[8];
                des.Padding = PaddingMode.Zeros;
                return des.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
            }
        }

        // True when the glyph of c in the font is drawn at (x, y) of the bitmap, each font pixel as a
        // scale x scale block, set pixels in fg and clear ones in any other colour.
        static bool ShowsGlyph(Bitmap bitmap, int x, int y, CustomFont font, char c, int scale, Color fg)
        {
            CustomFont.ColorMap glyph = font[c];
            for (int gy = 0; gy < glyph.Height; gy++)
            {
                for (int gx = 0; gx < glyph.Width; gx++)
                {
                    bool set = glyph[gx, gy].ToArgb() == Color.Black.ToArgb();
                    for (int d = 0; d < scale * scale; d++)
                    {
                        Color p = bitmap.GetPixel(x + gx * scale + d % scale, y + gy * scale + d / scale);
                        if ((p.ToArgb() == fg.ToArgb()) != set)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        [Fact]
        public void TextWrittenThroughPosDisplayShowsOnTheFormsDisplay()
        {
            BRAVADORManagedDisplay display = new POSDisplay();
            PosForm form = Form();
            Assert.Equal(0, display.Display_Clear());
            IntPtr text = Ansi("OK\nЖ");
            Assert.Equal(0, display.Display_WriteText(text, false));
            Marshal.FreeHGlobal(text);

            // What the X server shows in the display area of the window: "O" at the top left, and
            // after the line feed the Cyrillic letter at the start of the second row (8x16 font, x2), at
            // the display point of the profile in com_pos.xml.
            CustomFont font = new CustomFont("p0", Path.Combine(dir, "font/rus8x16.fnt"), Color.White, Color.Black);
            Point origin = Point.Empty;
            OnUi(form, () => origin = form.PointToScreen(new Point(10, 34)));
            bool shown = false;
            for (int i = 0; i < 50 && !shown; i++)
            {
                Thread.Sleep(100);
                using (Bitmap screen = new Bitmap(256, 128))
                {
                    using (Graphics g = Graphics.FromImage(screen))
                    {
                        g.CopyFromScreen(origin, Point.Empty, screen.Size);
                    }
                    shown = ShowsGlyph(screen, 0, 0, font, 'O', 2, Color.Black)
                        && ShowsGlyph(screen, 16, 0, font, 'K', 2, Color.Black)
                        && ShowsGlyph(screen, 0, 32, font, (char)0xC6, 2, Color.Black);
                }
            }
            Assert.True(shown);
        }

        [Fact]
        public void DisplayFillsEveryCellAndRowAndDrawsWholeLinesAndImages()
        {
            BRAVADORManagedDisplay display = new POSDisplay();
            PosForm form = Form();
            Bitmap bitmap = Field<Bitmap>(form, "dspBitmap");
            CustomFont font = new CustomFont("p0", Path.Combine(dir, "font/rus8x16.fnt"), Color.White, Color.Black);
            Func<int, int, bool> drawn = (x, y) => { lock (form) return bitmap.GetPixel(x, y).ToArgb() == Color.Black.ToArgb(); };

            // 16 cells by 4 rows (8x16 font, x2): the 16th glyph takes the last cell of the row, text
            // wraps onto the last row, and a line feed there goes back to its first cell.
            Assert.Equal(0, display.Display_Clear());
            IntPtr text = Ansi("0123456789ABCDEF" + new string(' ', 32) + "GH\nI");
            Assert.Equal(0, display.Display_WriteText(text, false));
            Marshal.FreeHGlobal(text);
            lock (form)
            {
                Assert.True(ShowsGlyph(bitmap, 240, 0, font, 'F', 2, Color.Black));
                Assert.True(ShowsGlyph(bitmap, 0, 96, font, 'I', 2, Color.Black));
                Assert.True(ShowsGlyph(bitmap, 16, 96, font, 'H', 2, Color.Black));
            }

            // Lines drawn from either end cover both end pixels whole and report success.
            Assert.Equal(0, display.Display_Clear());
            Assert.Equal(0, display.Display_DrawLine(5, 10, 5, 2, 1, 1));
            Assert.Equal(0, display.Display_DrawLine(20, 40, 12, 40, 1, 1));
            Assert.True(new[] { drawn(10, 4), drawn(11, 21), drawn(24, 80), drawn(41, 81) }.All(d => d));
            Assert.False(drawn(10, 22) || drawn(42, 80));

            // A pixel neither black nor white is left out alone, not the rest of its row.
            string image = Path.Combine(dir, "grey.bmp");
            using (Bitmap grey = new Bitmap(3, 1))
            {
                grey.SetPixel(0, 0, Color.Black);
                grey.SetPixel(1, 0, Color.Gray);
                grey.SetPixel(2, 0, Color.White);
                grey.Save(image, System.Drawing.Imaging.ImageFormat.Bmp);
            }
            IntPtr name = Ansi("grey.bmp");
            Assert.Equal(0, display.Display_DrawImage(0, 0, name));
            Marshal.FreeHGlobal(name);
            File.Delete(image);
            Assert.True(drawn(4, 0) && !drawn(2, 0));

            // An image from the last cell on runs past the display's edge: its part on the display is drawn.
            string corner = Path.Combine(dir, "corner.bmp");
            using (Bitmap white = new Bitmap(2, 2))
            {
                using (Graphics g = Graphics.FromImage(white))
                {
                    g.Clear(Color.White);
                }
                white.Save(corner, System.Drawing.Imaging.ImageFormat.Bmp);
            }
            name = Ansi("corner.bmp");
            Assert.Equal(0, display.Display_DrawImage(bitmap.Width / 2 - 1, bitmap.Height / 2 - 1, name));
            Marshal.FreeHGlobal(name);
            File.Delete(corner);
            Assert.True(drawn(bitmap.Width - 1, bitmap.Height - 1));
        }

        [Fact]
        public void KeypadClicksReachPosKeyboardInOrderOnceOpened()
        {
            BRAVADORManagedKeyboard keyboard = new POSKeyboard();
            PosForm form = Form();
            keyboard.Keyboard_Reset();
            ClickKey(form, '5');
            ClickKey(form, 13);
            Assert.Equal(2, keyboard.Keyboard_GetKeysCount());
            // A keyboard not opened reads no key and leaves the queue as it is.
            Assert.Equal(-2152, keyboard.Keyboard_GetLastKey());
            keyboard.Keyboard_Open();
            Assert.Equal('5', keyboard.Keyboard_GetLastKey());
            Assert.Equal(13, keyboard.Keyboard_GetLastKey());
            Assert.Equal(0, keyboard.Keyboard_GetLastKey());
            keyboard.Keyboard_Close();
        }

        [Fact]
        public void TestCardChosenInTracksMenuIsReadOnceByPosMagReader()
        {
            BRAVADORManagedMagReader reader = new POSMagReader();
            PosForm form = Form();
            ClickMenu(form, "trackMenuItem", "Test card");
            IntPtr[] tracks = { Buffer(128), Buffer(128), Buffer(128) };
            // The host reuses its buffers: what an earlier card left there is not read as track data.
            foreach (IntPtr p in tracks.Take(2)) Marshal.Copy(Enumerable.Repeat((byte)'9', 128).ToArray(), 0, p, 128);
            // Tracks 1 and 2 of the card (bits 1 and 2); the card has no track 3.
            Assert.Equal(3, reader.GetTrack(tracks[0], tracks[1], tracks[2]));
            Assert.Equal("B4000001234567899^TEST/CARD^2512101000000000000", Marshal.PtrToStringAnsi(tracks[0]));
            Assert.Equal("4000001234567899=25121010000000000000", Marshal.PtrToStringAnsi(tracks[1]));
            Assert.Equal("", Marshal.PtrToStringAnsi(tracks[2]));
            // The swipe is used up by the read.
            Assert.Equal(0, reader.GetTrack(tracks[0], tracks[1], tracks[2]));
            foreach (IntPtr p in tracks) Marshal.FreeHGlobal(p);
        }

        [Fact]
        public void TracksMenuDropsDownUnderItsItemAndTheCardChosenThereIsRead()
        {
            BRAVADORManagedMagReader reader = new POSMagReader();
            PosForm form = Form();
            ToolStripMenuItem tracks = Field<ToolStripMenuItem>(form, "trackMenuItem");
            Point under = Point.Empty;
            Rectangle shown = Rectangle.Empty;
            OnUi(form, () =>
            {
                tracks.ShowDropDown();
                under = tracks.Owner.PointToScreen(new Point(tracks.Bounds.Left, tracks.Bounds.Bottom));
                shown = tracks.DropDown.Bounds;
            });
            // The drop-down opens right under the menu item.
            Assert.True(shown.Contains(under));

            ClickMenu(form, "trackMenuItem", "Test card");
            IntPtr[] buffers = { Buffer(128), Buffer(128), Buffer(128) };
            Assert.Equal(3, reader.GetTrack(buffers[0], buffers[1], buffers[2]));
            Assert.Equal("4000001234567899=25121010000000000000", Marshal.PtrToStringAnsi(buffers[1]));
            foreach (IntPtr p in buffers) Marshal.FreeHGlobal(p);
        }

        [Fact]
        public void PinEnteredOnKeypadGivesIso0PinBlockUnderKeyFromComPosXml()
        {
            BRAVADORManagedPinpad pinpad = new POSPinpad();
            PosForm form = Form();
            // Key names are taken in any case, as the keys are stored upper-cased.
            IntPtr name = Ansi("pin"), work = Ansi(""), pan = Ansi("4000001234567899"), result = Buffer(17);

            Task<int> input = Task.Run(() => pinpad.Pinpad_DoPinInput(4, 6, false, 10000));
            Thread.Sleep(500);
            foreach (int key in new int[] { '1', '2', '9', 8, '3', '4', 13 })
            {
                ClickKey(form, key);
            }
            Assert.Equal(0, input.Result);
            Assert.Equal(0, pinpad.Pinpad_GetPinBlock(name, work, pan, result));

            // ISO 9564 format 0: 0, PIN length, PIN, F padding, XOR 0000 and the 12 PAN digits
            // before the check digit; DES with the PIN key of com_pos.xml.
            byte[] block = Hex("041234FFFFFFFFFF");
            byte[] account = Hex("0000000123456789");
            for (int i = 0; i < 8; i++) block[i] ^= account[i];
            string expected = BitConverter.ToString(Des("0123456789ABCDEF", CipherMode.ECB, block)).Replace("-", "");
            Assert.Equal(expected, Marshal.PtrToStringAnsi(result));

            // ESC cancels the entry, and with no PIN there is no block.
            input = Task.Run(() => pinpad.Pinpad_DoPinInput(4, 6, false, 10000));
            Thread.Sleep(500);
            ClickKey(form, 27);
            Assert.Equal(-2509, input.Result);
            Assert.Equal(-2502, pinpad.Pinpad_GetPinBlock(name, work, pan, result));
            foreach (IntPtr p in new[] { name, work, pan, result }) Marshal.FreeHGlobal(p);
        }

        [Fact]
        public void TripleLengthKeyLoadedIsReportedAsSuchAndDeletingAllKeysSucceeds()
        {
            BRAVADORManagedPinpad pinpad = new POSPinpad();
            PosForm form = Form();
            Parameters.SecKey[] keys = form.Param.SecKeys;
            // A plain GISKE block of a 24-byte PIN key, version 01.
            IntPtr name = Ansi("tk"), check = Buffer(20), value = Ansi("A0120P0T" + BitConverter.ToString(System.Text.Encoding.ASCII.GetBytes(
                "N" + new string('0', 16) + "01N0048")).Replace("-", "") + new string('1', 48) + new string('0', 16));
            try
            {
                Assert.Equal(0, pinpad.Pinpad_LoadKey(name, value));
                Assert.Equal(0, pinpad.Pinpad_CheckKey(name, check));
                int[] info = new int[5];
                Marshal.Copy(check, info, 0, 5);
                // PIN usage, triple DES, no special restrictions, version 1, length code 3 (24 bytes).
                Assert.Equal(new[] { 4, 1, 1, 1, 3 }, info);

                Assert.Equal(0, pinpad.Pinpad_DeleteAllKeys());
                Assert.Equal(-2507, pinpad.Pinpad_CheckKey(name, check));
            }
            finally
            {
                form.Param.SecKeys = keys;
                form.Param.Save();
                foreach (IntPtr p in new[] { name, check, value }) Marshal.FreeHGlobal(p);
            }
        }

        [Fact]
        public void MacOfPosPinpadIsDesCbcMacUnderKeyFromComPosXml()
        {
            BRAVADORManagedPinpad pinpad = new POSPinpad();
            byte[] data = System.Text.Encoding.ASCII.GetBytes("0200 TERMINAL 00000042 AMOUNT 1500");
            IntPtr name = Ansi("MAC"), work = Ansi(""), source = Marshal.AllocHGlobal(data.Length), result = Buffer(17);
            Marshal.Copy(data, 0, source, data.Length);
            Assert.Equal(0, pinpad.Pinpad_Signature(name, work, source, data.Length, result));

            // ISO 9797-1 MAC algorithm 1: the last block of DES-CBC over the zero-padded data.
            byte[] cbc = Des("FEDCBA9876543210", CipherMode.CBC, data);
            Assert.Equal(BitConverter.ToString(cbc, cbc.Length - 8).Replace("-", ""), Marshal.PtrToStringAnsi(result));

            // The PIN key is refused for a MAC.
            IntPtr pinKey = Ansi("PIN");
            Assert.Equal(-2503, pinpad.Pinpad_Signature(pinKey, work, source, data.Length, result));
            foreach (IntPtr p in new[] { name, work, source, result, pinKey }) Marshal.FreeHGlobal(p);
        }

        [Fact]
        public void PrintedLineIsOnThePaperStripAndMakeBmpWritesIt()
        {
            BRAVADORManagedPrinter printer = new POSPrinter();
            PosForm form = Form();
            IntPtr empty = Ansi(""), line = Ansi("SUM 15.00");
            Assert.Equal(0, printer.Printer_Open(empty));
            Assert.Equal(0, printer.Printer_PrintString(line, 0));
            Marshal.FreeHGlobal(empty);
            Marshal.FreeHGlobal(line);

            // The strip of the window is refreshed a second after printing: one 14-dot line.
            CustomFont font = new CustomFont("en", Path.Combine(dir, "font/eng8x14.pft"), Color.White, Color.Black);
            PictureBox strip = Field<PictureBox>(form, "pbPrn");
            Bitmap shown = null;
            for (int i = 0; i < 50 && (shown == null || shown.Height != 15); i++)
            {
                Thread.Sleep(100);
                OnUi(form, () => shown = (Bitmap)strip.Image);
            }
            Assert.Equal(new Size(336, 15), shown.Size);
            Assert.True(ShowsGlyph(shown, 0, 1, font, 'S', 1, Color.Black));
            Assert.True(ShowsGlyph(shown, 16, 1, font, 'M', 1, Color.Black));

            string file = Path.Combine(dir, "print.bmp");
            File.Delete(file);
            ClickMenu(form, "printerMenuItem", "Make BMP");
            using (Bitmap saved = new Bitmap(file))
            {
                Assert.Equal(shown.Size, saved.Size);
                Assert.True(ShowsGlyph(saved, 8, 1, font, 'U', 1, Color.Black));
            }
        }

        [Fact]
        public void PrnWrapPrintsTemplateMarkersAndWrapsAtCharsMax()
        {
            CustomFont font = new CustomFont("en", Path.Combine(dir, "font/eng8x14.pft"), Color.White, Color.Black);
            Assert.Equal(0, PrnWrap.Open(""));
            // The receipt template plug-in's preview: markers in front of a line hold for that line only.
            PrnWrap.Print("^DH^^DW^AB\r\nC\r\n");
            using (Bitmap paper = PrnWrap.Bitmap)
            {
                Assert.Equal(1 + 28 + 14 + 14, paper.Height);
                CustomFont.ColorMap wide = new CustomFont.ColorMap(font['B'], Color.White, Color.Black, CustomFont.HeightMode.Double, true, false, 42);
                Assert.True(Enumerable.Range(0, 16 * 28).All(i => paper.GetPixel(16 + i % 16, 1 + i / 16).ToArgb() == wide[i % 16, i / 16].ToArgb()));
                Assert.True(ShowsGlyph(paper, 0, 29, font, 'C', 1, Color.Black));
            }
            // At 24 characters per line the glyphs are 14 dots wide, and the 25th begins a new line.
            PrnWrap.Open("");
            PrnWrap.CharsMax = 24;
            PrnWrap.PrintString(new string('x', 24) + "Y", 0);
            using (Bitmap paper = PrnWrap.Bitmap)
            {
                Assert.Equal(1 + 14 + 14, paper.Height);
                CustomFont.ColorMap y = new CustomFont.ColorMap(font['Y'], Color.White, Color.Black, CustomFont.HeightMode.Normal, false, false, 24);
                Assert.Equal(14, y.Width);
                Assert.True(Enumerable.Range(0, 14 * 14).All(i => paper.GetPixel(i % 14, 15 + i / 14).ToArgb() == y[i % 14, i / 14].ToArgb()));
            }
        }
    }
}
