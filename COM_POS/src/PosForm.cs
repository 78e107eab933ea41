/*
 * Emulates a terminal's small graphic display, keypad, receipt-printer preview and card-track
 * source inside one WinForms window. The display is kept in dspBitmap at twice the profile's
 * logical size, so every logical pixel becomes a 2x2 block; the Display_* methods draw into it,
 * and form_Paint copies it onto the form at dspLocation. Clicks on key images and mapped keyboard
 * keys append device key codes to KeyBuffer, and Keyboard_GetLastKey takes them out oldest first.
 * PrintUpdate starts a one-second timer whose handler copies PrnWrap.Bitmap into the scrolling
 * preview, and GetTrack hands out the track chosen in the menu once. PosForm_Load must finish
 * before display calls, because it loads Param and InitDevices creates the bitmap and fonts;
 * shared state is guarded by lock(this).
 */
using System;
using System.Drawing;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Text;
using System.Timers;

namespace COM_POS
{
    public partial class PosForm : Form
    {
        /// <summary>
        /// Background and foreground of the display; they are passed to every CustomFont and are
        /// what color codes 0 and 1 mean in Display_DrawLine and Display_FillArea.
        /// </summary>
        private readonly Color dspBgColor = Color.LightGreen;
        private readonly Color dspFgColor = Color.Black;
        /// <summary>
        /// Null until InitDevices runs, which is why form_Paint checks it; afterwards it is twice
        /// the profile display size in each axis.
        /// </summary>
        private Bitmap dspBitmap = null;
        private Point dspLocation = new Point(0, 0);
        /// <summary>
        /// The text cursor in bitmap pixels rather than character cells; it marks the top-left
        /// corner of the next glyph.
        /// </summary>
        private int dspXPos = 0;
        private int dspYPos = 0;
        /// <summary>
        /// The current profile's font file name, used as the fallback in Display_SetFont when a
        /// name is empty or fails to load.
        /// </summary>
        private string displayFont = String.Empty;
        private Bitmap bmpPrn = new Bitmap(1, 1);
        /// <summary>
        /// Configured at the end of PosForm_Load; PrintUpdate enables it and prnUpdate disables it
        /// again, so each request gives one refresh.
        /// </summary>
        private System.Timers.Timer prnTimer = new System.Timers.Timer();
        /// <summary>
        /// Set from the Tracks menu and replaced with a fresh Track by GetTrack after each read.
        /// </summary>
        private Parameters.Track lastTrack = new Parameters.Track();
        /// <summary>
        /// Directory of the running assembly with a trailing backslash; img\, font\, print.bmp and
        /// images for Display_DrawImage are found relative to it.
        /// </summary>
        private readonly string baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\";
        /// <summary>
        /// Keys are keyboard codes as built in onKeyDown (KeyValue plus modifier bits); values are
        /// device key codes. Rebuilt for each profile.
        /// </summary>
        private Hashtable keyMap = new Hashtable();
        /// <summary>
        /// Kept so the next InitDevices call can unhook and remove the current profile's key
        /// images.
        /// </summary>
        private PictureBox[] keyPictures = new PictureBox[] { };
        /// <summary>
        /// Holds the normal font under "p0" and the negative font under "n0"; most display methods
        /// return -1 when "p0" is missing.
        /// </summary>
        private Hashtable fonts = new Hashtable();
        /// <summary>
        /// A first-in, first-out queue of device key codes; it grows by one element per key, and
        /// dequeuing replaces the array.
        /// </summary>
        public int[] KeyBuffer = new int[] { };
        public Parameters Param = new Parameters();

        /// <summary>
        /// A failure in InitializeComponent is only logged, so the form is still constructed.
        /// </summary>
        public PosForm()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Steps run in order and the first exception skips all the rest, after being logged and
        /// shown in a message box.
        /// </summary>
        private void PosForm_Load(object sender, EventArgs e)
        {
            try
            {
				lock (this)
				{
					Param = Parameters.Load();

					// A zero printer width or height aborts loading before any control is built.
					if (Param.Printer.Size.Width == 0 || Param.Printer.Size.Height == 0)
					{
						throw new Exception("Printer size error.");
					}

					panelPrn = new Panel();
					pbPrn = new PictureBox();
					panelPrn.SuspendLayout();
					panelPrn.AutoScroll = true;
					panelPrn.BorderStyle = BorderStyle.FixedSingle;
					panelPrn.Controls.Add(pbPrn);
					panelPrn.Location = Param.Printer.Point;
					// The panel is 20 pixels wider than the configured printer width and exactly
					// as tall.
					panelPrn.Size = new Size(Param.Printer.Size.Width + 20, Param.Printer.Size.Height);
					pbPrn.Location = new Point(0, 0);
					pbPrn.Size = new Size(1, 1);
					// prnUpdate sets the box to the printer bitmap's size, so the stretch keeps
					// the image at 1:1.
					pbPrn.SizeMode = PictureBoxSizeMode.StretchImage;
					pbPrn.TabStop = false;
					this.Controls.Add(panelPrn);
					panelPrn.ResumeLayout(false);

					// Clear and every device entry share menuItem_Click, which tells them apart
					// only by menu text.
					printerMenuItem.DropDownItems.Add(new ToolStripMenuItem("Clear", null, new EventHandler(this.menuItem_Click)));
					printerMenuItem.DropDownItems.Add(new ToolStripMenuItem("Make BMP", null, new EventHandler(this.makePrintBmp_Click)));

					// InitDevices takes Profiles[0] as its default, so at least one profile is
					// needed; the printer items are already added when this check fails.
					if (Param.Profiles.Length < 1)
					{
						throw new Exception("Device profiles not found.");
					}

					foreach (Parameters.Profile profile in Param.Profiles)
					{
						deviceMenuItem.DropDownItems.Add(new ToolStripMenuItem(profile.Name, null, new EventHandler(this.menuItem_Click)));
					}

					foreach (Parameters.Track track in Param.Tracks)
					{
						trackMenuItem.DropDownItems.Add(new ToolStripMenuItem(track.Name, null, new EventHandler(this.trackItem_Click)));
					}

					// The saved last device is applied; if no profile has that name the first
					// profile is used, and the form title names that profile.
					this.InitDevices(Param.LastDevice);

					// KeyPreview lets the form see key presses even when a child control has
					// focus.
					this.KeyPreview = true;
					this.KeyDown += new KeyEventHandler(onKeyDown);
					this.DoubleBuffered = true;
					this.Paint += new PaintEventHandler(form_Paint);
					this.Focus();
					// PrnClear calls PrintUpdate and so enables the timer; the next line turns it
					// off again before its handler is attached.
					this.PrnClear();

					prnTimer.Enabled = false;
					// Elapsed is raised on the UI thread through the form, which prnUpdate needs
					// because it changes controls.
					prnTimer.SynchronizingObject = this;
					prnTimer.Elapsed += new ElapsedEventHandler(prnUpdate);
				}
            }
			catch (Exception ex)
			{
				Log.Write(ex);
				MessageBox.Show(ex.Message + "\r\n" + ex.StackTrace);
			}
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing is always cancelled, and the designer hides the control box.
            e.Cancel = true;
        }

        /// <summary>
        /// Switches to the named profile: rebuilds the display bitmap and fonts, replaces key
        /// images and keyMap, drops queued keys and writes the start banner.
        /// </summary>
        private void InitDevices(string deviceName)
        {
            // Stays the first profile when no name matches; an empty Profiles array throws here.
            Parameters.Profile profile = Param.Profiles[0];

            foreach (Parameters.Profile p in Param.Profiles)
            {
                if (p.Name == deviceName)
                {
                    profile = p;
                    break;
                }
            }

            this.Text = profile.Name;

            dspXPos = 0;
            dspYPos = 0;
            // For example, a 128x64 display gives a 256x128 bitmap.
            dspBitmap = new Bitmap(profile.Display.Size.Width * 2, profile.Display.Size.Height * 2);
            displayFont = profile.DisplayFont;
            dspLocation = profile.Display.Point;

            // The profile font is used for both normal and negative text.
            this.Display_SetFont(displayFont, displayFont);

            foreach (PictureBox pct in keyPictures)
            {
                // The removal works because a new delegate with the same target and method equals
                // the one that was added.
                pct.Click -= new EventHandler(this.pictureBox_Click);
                this.Controls.Remove(pct);
            }

            // Keys still queued for the previous device are discarded.
            KeyBuffer = new int[] { };
            keyMap = new Hashtable();
            keyPictures = new PictureBox[] {};

            foreach (Parameters.KeysSet ks in profile.KeysSet)
            {
                foreach (Parameters.Key key in ks.Keys)
                {
                    try
                    {
                        PictureBox pct = new PictureBox();
                        // GDI+ gets the path as it is, so the separators are made the system's.
                        Image image = Image.FromFile((baseDir + "img\\" + key.Image).Replace('\\', Path.DirectorySeparatorChar));
                        pct.Size = image.Size;
                        pct.BackgroundImage = image;
                        // pictureBox_Click only queues a key whose Tag is an int, which this code
                        // always stores.
                        pct.Tag = key.Code;
                        // Position is the key set's origin plus the key's offset, e.g. set at (10,
                        // 300) and key at (40, 0) gives (50, 300).
                        pct.Location = new Point(ks.Location.Point.X + key.Point.X, ks.Location.Point.Y + key.Point.Y);
                        pct.BackColor = Color.Transparent;
                        pct.Click += new EventHandler(pictureBox_Click);
                        Controls.Add(pct);
                        Array.Resize(ref keyPictures, keyPictures.Length + 1);
                        keyPictures[keyPictures.Length - 1] = pct;

                        // Several keyboard codes can lead to one device key; if two keys list the
                        // same code, the one processed later wins.
                        foreach (int code in key.WinKbdCodes)
                        {
                            keyMap[code] = key.Code;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex);
                        // A key whose image cannot be loaded is skipped; the rest of its key set
                        // and the other sets are still processed.
                        continue;
                    }
                }
            }
            // The banner moves the cursor, so it is reset to the top-left cell afterwards.
            Display_Clear();
            Display_WriteText("   EMULATOR 1.0", false);
            Display_SetCursorPosition(0, 0);
        }

        /// <summary>
        /// Saves the current printer bitmap as print.bmp in baseDir, deleting any previous file
        /// first; every error is swallowed.
        /// </summary>
        private void makePrintBmp_Click(object sender, EventArgs e)
        {
            try
            {
                string file = baseDir + "print.bmp";

                if (File.Exists(file))
                {
                    File.Delete(file);
                }

                Bitmap bitmap = PrnWrap.Bitmap;

                bitmap.Save(file.Replace('\\', Path.DirectorySeparatorChar));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on the UI thread through the timer's SynchronizingObject; any exception is only
        /// logged.
        /// </summary>
        public void prnUpdate(Object source, ElapsedEventArgs e)
        {
            try
            {
                // Disabling first makes the timer fire once per PrintUpdate call.
                prnTimer.Enabled = false;
                bmpPrn = PrnWrap.Bitmap;
                pbPrn.Size = bmpPrn.Size;
                pbPrn.Image = bmpPrn;
                // Scrolls to the bottom so the newest printed lines are visible.
                panelPrn.VerticalScroll.Value = panelPrn.VerticalScroll.Maximum;
                panelPrn.Invalidate();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Schedules a preview refresh one second later; setting Interval on a running
        /// System.Timers.Timer restarts its count, so several calls close together give one refresh
        /// after the last.
        /// </summary>
        public void PrintUpdate()
        {
            prnTimer.Enabled = true;
            prnTimer.Interval = 1000;
            prnTimer.Enabled = true;
        }

        private void paramMenuItem_Click(object sender, EventArgs e)
        {
            Parameters.Edit();
        }

        /// <summary>
        /// Makes the clicked entry the only checked one and stores the first track whose name
        /// equals its text.
        /// </summary>
        private void trackItem_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem clickedMenu = (ToolStripMenuItem)sender;

            for (int i = 0; i < trackMenuItem.DropDownItems.Count; i++)
            {
                ((ToolStripMenuItem)trackMenuItem.DropDownItems[i]).Checked = false;
            }

            clickedMenu.Checked = true;

            foreach (Parameters.Track track in Param.Tracks)
            {
                if (clickedMenu.Text == track.Name)
                {
                    lock (this)
                    {
                        lastTrack = track;
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// "Clear" empties the printer; any other text is taken as a profile name, applied and then
        /// saved as LastDevice.
        /// </summary>
        private void menuItem_Click(object sender, EventArgs e)
        {
            string m = ((ToolStripMenuItem)sender).Text;

            if (m == "Clear")
            {
                PrnClear();
            }
            else
            {
                try
                {
                    this.InitDevices(m);
                    // Saving comes after InitDevices, so a switch that throws is not saved.
                    Param.LastDevice = m;
                    Param.Save();
                    // The whole form is repainted because the old key images were removed and new
                    // ones placed.
                    this.Invalidate();
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                    MessageBox.Show(ex.Message + "\r\n" + ex.StackTrace);
                }
            }
        }

        private void pictureBox_Click(object sender, EventArgs e)
        {
            // Only picture boxes carrying an int Tag, i.e. key images, add to the queue.
            if (sender is PictureBox &&
                ((PictureBox)sender).Tag != null &&
                ((PictureBox)sender).Tag is int)
            {
                try
                {
                    int keyCode = (int)((PictureBox)sender).Tag;
                    lock (this)
                    {
                        Array.Resize(ref KeyBuffer, KeyBuffer.Length + 1);
                        KeyBuffer[KeyBuffer.Length - 1] = keyCode;
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
        }

        /// <summary>
        /// Builds a code from the key value plus 0x10000 for Shift, 0x20000 for Control and 0x40000
        /// for Alt, e.g. Shift+A (65) gives 0x10041. Unmapped codes are ignored.
        /// </summary>
        private void onKeyDown(object sender, KeyEventArgs e)
        {
            lock (this)
            {
                int code = e.KeyValue;
                if (e.Shift) code += 0x10000;
                if (e.Control) code += 0x20000;
                if (e.Alt) code += 0x40000;
                if (keyMap[code] != null)
                {
                    Array.Resize(ref KeyBuffer, KeyBuffer.Length + 1);
                    KeyBuffer[KeyBuffer.Length - 1] = (int)keyMap[code];
                }
            }
        }

        /// <summary>
        /// Returns 0 on success and -1 when a font file could not be loaded; an empty name means
        /// displayFont, and other names keep only their file part. A failed load retries with
        /// displayFont.
        /// </summary>
        public int Display_SetFont(string fontNamePos, string fontNameNeg)
        {
            int rv = 0;

            lock (this)
            {
                try
                {
                    if (fontNamePos.Length < 1)
                    {
                        fontNamePos = displayFont;
                    }
                    else
                    {
                        fontNamePos = Path.GetFileName(fontNamePos);
                    }

                    if (fontNameNeg.Length < 1)
                    {
                        fontNameNeg = displayFont;
                    }
                    else
                    {
                        fontNameNeg = Path.GetFileName(fontNameNeg);
                    }

                    // Empty here means displayFont is empty too; the existing entry is then kept.
                    if (fontNamePos.Length > 0)
                    {
                        try
                        {
                            fonts["p0"] = new CustomFont("p0", baseDir + "font\\" + fontNamePos, dspBgColor, dspFgColor);
                        }
                        catch (Exception ex)
                        {
                            Log.Write(ex);

                            if (displayFont.Length > 0)
                            {
                                try
                                {
                                    fonts["p0"] = new CustomFont("p0", baseDir + "font\\" + displayFont, dspBgColor, dspFgColor);
                                }
                                catch (Exception ex2)
                                {
                                    Log.Write(ex2);
                                }
                            }

                            rv = -1;
                        }

                    }

                    if (fontNameNeg.Length > 0)
                    {
                        try
                        {
                            fonts["n0"] = new CustomFont("n0", baseDir + "font\\" + fontNameNeg, dspBgColor, dspFgColor);
                        }
                        catch (Exception ex)
                        {
                            Log.Write(ex);
                            
                            if (displayFont.Length > 0)
                            {
                                try
                                {
                                    fonts["n0"] = new CustomFont("n0", baseDir + "font\\" + displayFont, dspBgColor, dspFgColor);
                                }
                                catch (Exception ex2)
                                {
                                    Log.Write(ex2);
                                }
                            }

                            rv = -1;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }

            return rv;
        }

        /// <summary>
        /// Fills the whole bitmap with the background one pixel at a time and moves the cursor to
        /// the top-left; returns -1 and changes nothing when no "p0" font exists.
        /// </summary>
        public int Display_Clear()
        {
            int rv = -1;

            lock (this)
            {
                CustomFont font = (CustomFont)fonts["p0"];

                if (font != null)
                {
                    dspXPos = 0;
                    dspYPos = 0;

                    for (int y = 0; y < dspBitmap.Height; y++)
                    {
                        for (int x = 0; x < dspBitmap.Width; x++)
                        {
                            dspBitmap.SetPixel(x, y, dspBgColor);
                        }
                    }

                    this.Invalidate(new Rectangle(dspLocation, dspBitmap.Size));

                    rv = 0;
                }
            }

            return rv;
        }

        /// <summary>
        /// Clears the text row starting at dspYPos, twice the glyph height tall, and returns the
        /// cursor to column 0, so the caller's cursor row must lie inside the bitmap.
        /// </summary>
        public int Display_ClearLine()
        {
            int rv = -1;

            lock (this)
            {
                CustomFont font = (CustomFont)fonts["p0"];

                if (font != null)
                {
                    dspXPos = 0;

                    for (int y = dspYPos; y < dspYPos + font[0].Height * 2; y++)
                    {
                        for (int x = 0; x < dspBitmap.Width; x++)
                        {
                            dspBitmap.SetPixel(x, y, dspBgColor);
                        }
                    }

                    this.Invalidate(new Rectangle(dspLocation, dspBitmap.Size));

                    rv = 0;
                }
            }

            return rv;
        }

        /// <summary>
        /// Reports glyph width and height in logical pixels, or 6 and 8 without a font; buffer
        /// needs at least two elements.
        /// </summary>
        public void Display_GetFontSizeInPixels(ref int[] buffer)
        {
            buffer[0] = 6;
            buffer[1] = 8;

            lock (this)
            {
                CustomFont font = (CustomFont)fonts["p0"];

                if (font != null)
                {
                    buffer[0] = font[0].Width;
                    buffer[1] = font[0].Height;
                }
            }
        }

        /// <summary>
        /// Reports the bitmap size, which is twice the logical display size, e.g. 256 and 128 for a
        /// 128x64 display.
        /// </summary>
        public void Display_GetScreenSizeInPixels(ref int[] buffer)
        {
            lock (this)
            {
                buffer[0] = dspBitmap.Width;
                buffer[1] = dspBitmap.Height;
            }
        }

        /// <summary>
        /// Coordinates are logical pixels. A vertical line from (5,2) to (5,4) fills bitmap columns
        /// 10-11 and rows 4-9.
        /// </summary>
        public int Display_DrawLine(int startX, int startY, int endX, int endY, int width, int color)
        {
            int rv = -1;

            // Only horizontal or vertical lines are drawn. Width is only checked for being
            // positive and for the horizontal bound below; every line is two bitmap pixels thick,
            // one logical pixel. The result is 0 when a line is drawn, else -1.
            if (width > 0 && (startX == endX || startY == endY))
            {
                Color cr = Color.Transparent;

                // Only codes 0 to 3 are known; any other value draws with Color.Transparent.
                switch (color)
                {
                    case 0:
                        cr = dspBgColor;
                        break;

                    case 1:
                        cr = dspFgColor;
                        break;

                    case 2:
                        cr = Color.DarkGray;
                        break;

                    case 3:
                        cr = Color.DimGray;
                        break;
                }

                lock (this)
                {
                    if (startX == endX)
                    {
                        int startXp = startX * 2;
                        int endXp = startXp + 1;

                        int startYp = startY * 2;
                        int endYp = endY * 2 + 1;

                        // When the ends are reversed the span is swapped.
                        if (startY > endY)
                        {
                            endYp = startY * 2 + 1;
                            startYp = endY * 2;
                        }

                        // The loop stops at the bitmap's edge, so an over-long line is clipped
                        // instead of failing.
                        for (int y = startYp; y < dspBitmap.Height && !(y > endYp); y++)
                        {
                            for (int x = startXp; x <= endXp && x < dspBitmap.Width; x++)
                            {
                                dspBitmap.SetPixel(x, y, cr);
                            }
                        }

                        this.Invalidate(new Rectangle(dspLocation, dspBitmap.Size));
                        rv = 0;
                    }
                    else if (startY == endY && startY + width <= dspBitmap.Height / 2)
                    {
                        int startYp = startY * 2;
                        int endYp = startYp + 1;

                        int startXp = startX * 2;
                        int endXp = endX * 2 + 1;

                        if (startX > endX)
                        {
                            endXp = startX * 2 + 1;
                            startXp = endX * 2;
                        }

                        for (int x = startXp; x < dspBitmap.Width && !(x > endXp); x++)
                        {
                            for (int y = startYp; y <= endYp && y < dspBitmap.Height; y++)
                            {
                                dspBitmap.SetPixel(x, y, cr);
                            }
                        }

                        this.Invalidate(new Rectangle(dspLocation, dspBitmap.Size));
                        rv = 0;
                    }
                }
            }

            return rv;
        }

        /// <summary>
        /// Fills an inclusive rectangle of logical pixels, e.g. (1,1)-(2,3) covers bitmap x 2-5 and
        /// y 2-7. Out-of-range or reversed corners draw nothing, yet the result is always 0.
        /// </summary>
        public int Display_FillArea(int startX, int startY, int endX, int endY, int color)
        {
            Color cr = Color.Transparent;

            switch (color)
            {
                case 0:
                    cr = dspBgColor;
                    break;

                case 1:
                    cr = dspFgColor;
                    break;

                case 2:
                    cr = Color.DarkGray;
                    break;

                case 3:
                    cr = Color.DimGray;
                    break;
            }

            lock (this)
            {
                if (startX >= 0 && startX < dspBitmap.Width / 2 && startX <= endX && endX < dspBitmap.Width / 2 &&
                    startY >= 0 && startY < dspBitmap.Height / 2 && startY <= endY && endY < dspBitmap.Height / 2)
                {
                    for (int y = startY * 2; !(y > endY * 2 + 1); y++)
                    {
                        for (int x = startX * 2; !(x > endX * 2 + 1); x++)
                        {
                            dspBitmap.SetPixel(x, y, cr);
                        }
                    }

                    this.Invalidate(new Rectangle(dspLocation, dspBitmap.Size));
                }
            }

            return 0;
        }

        /// <summary>
        /// The image file is read on every call, and a missing or unreadable file throws to the
        /// caller; the result is 0 whether or not anything is drawn.
        /// </summary>
        public int Display_DrawImage(int startX, int startY, string imageName)
        {
            Bitmap bitmap = (Bitmap)Image.FromFile((baseDir +"\\"+ imageName).Replace('\\', Path.DirectorySeparatorChar));

            if (bitmap != null)
            {
                lock (this)
                {
                    // The start point is bounds-checked; pixels past the display edge are
                    // skipped.
                    if (startX >= 0 && startX < dspBitmap.Width / 2 &&
                        startY >= 0 && startY < dspBitmap.Height / 2)
                    {
                        for (int y = 0; y < bitmap.Height; y++)
                        {
                            for (int x = 0; x < bitmap.Width; x++)
                            {
                                Color cr = bitmap.GetPixel(x, y);

                                // Colors are inverted on purpose: black source pixels get the
                                // display background and white ones the foreground. Any other
                                // color is transparent: that one pixel is not drawn.
                                if (cr.ToArgb() == Color.Black.ToArgb())
                                {
                                    cr = this.dspBgColor;
                                }
                                else if (cr.ToArgb() == Color.White.ToArgb())
                                {
                                    cr = this.dspFgColor;
                                }
                                else
                                {
                                    continue;
                                }

                                // Each source pixel becomes a 2x2 block, e.g. image pixel (3,1)
                                // placed at (10,5) lands at bitmap (26,12)-(27,13).
                                int xp = (startX + x) * 2;
                                int yp = (startY + y) * 2;

                                if (xp + 1 >= dspBitmap.Width || yp + 1 >= dspBitmap.Height)
                                {
                                    continue;
                                }

                                dspBitmap.SetPixel(xp, yp, cr);
                                dspBitmap.SetPixel(xp + 1, yp, cr);
                                dspBitmap.SetPixel(xp, yp + 1, cr);
                                dspBitmap.SetPixel(xp + 1, yp + 1, cr);
                            }
                        }

                        this.Invalidate(new Rectangle(dspLocation, dspBitmap.Size));
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Reports the display size in character cells, e.g. a 256-pixel-wide bitmap with 6-pixel
        /// glyphs gives 256/6/2 = 21 columns, and 128/8/2 = 8 rows; without a font it reports 21
        /// and 8. The byte cast truncates values above 255.
        /// </summary>
        public void Display_GetScreenSize(ref byte[] buffer)
        {
            buffer[0] = 21;
            buffer[1] = 8;

            lock (this)
            {
                CustomFont font = (CustomFont)fonts["p0"];

                if (font != null)
                {
                    buffer[0] = (byte)(dspBitmap.Width / font[0].Width / 2);
                    buffer[1] = (byte)(dspBitmap.Height / font[0].Height / 2);
                }
            }
        }

        /// <summary>
        /// Takes a character cell; with 6x8 glyphs, (3,1) sets the cursor to bitmap (36,16). An
        /// out-of-range x leaves both coordinates unchanged, while an out-of-range y still applies
        /// x and returns -1.
        /// </summary>
        public int Display_SetCursorPosition(int x, int y)
        {
            int rv = -1;

            lock (this)
            {
                CustomFont font = (CustomFont)fonts["p0"];

                if (font != null)
                {
                    if (x * font[0].Width * 2 < dspBitmap.Width)
                    {
                        dspXPos = x * font[0].Width * 2;
                        rv = 0;
                    }
                    else
                    {
                        rv = -1;
                    }

                    if (rv == 0 && y * font[0].Height * 2 < dspBitmap.Height)
                    {
                        dspYPos = y * font[0].Height * 2;
                    }
                    else
                    {
                        rv = -1;
                    }

                }
            }
            return rv;
        }

        /// <summary>
        /// Returns 0 when text was drawn, -1 for null or empty text or a missing font; the display
        /// region is invalidated either way.
        /// </summary>
        public int Display_WriteText(string text, bool negative)
        {
            int rv = -1;

            lock (this)
            {
                if (text != null && text.Length > 0)
                {
                    CustomFont font = null;

                    if (!negative)
                    {
                        font = fonts["p0"] as CustomFont;
                    }
                    else
                    {
                        font = fonts["n0"] as CustomFont;
                    }

                    if (font != null)
                    {
                        // Code page 1251 gives one byte per character, used directly as the glyph
                        // index; CRLF is first reduced to LF so a line break advances one row
                        // only.
                        byte[] bytes = System.Text.Encoding.GetEncoding(1251).GetBytes(text.Replace("\r\n", "\n"));

                        foreach (byte code in bytes)
                        {
                            this.DspDrawChar(code, font);
                        }

                        rv = 0;
                    }
                }

                this.Invalidate(new Rectangle(dspLocation, dspBitmap.Size));
            }

            return rv;
        }

        /// <summary>
        /// Returns the oldest queued key code, or 0 when none is queued, and removes it by copying
        /// the rest into a shorter array.
        /// </summary>
        public int Keyboard_GetLastKey()
        {
            int code = 0;

            try
            {
                lock (this)
                {
                    if (KeyBuffer.Length > 0)
                    {
                        code = KeyBuffer[0];

                        if (KeyBuffer.Length == 1)
                        {
                            KeyBuffer = new int[] { };
                        }
                        else
                        {
                            int[] buf = new int[KeyBuffer.Length - 1];
                            Array.Copy(KeyBuffer, 1, buf, 0, buf.Length);
                            KeyBuffer = buf;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            return code;
        }

        /// <summary>
        /// Drops every queued key code.
        /// </summary>
        public void Keyboard_Reset()
        {
            try
            {
                KeyBuffer = new int[] { };
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// The bitmap already holds doubled pixels, so it is drawn without scaling.
        /// </summary>
        private void form_Paint(object sender, PaintEventArgs e)
        {
            lock (this)
            {
                if (dspBitmap != null)
                {
                    e.Graphics.DrawImage(dspBitmap, dspLocation.X, dspLocation.Y);
                }
            }
        }

        /// <summary>
        /// Draws one byte at the cursor and advances it; only WriteText calls it, inside its lock.
        /// All glyph sizes come from font[0], and each glyph pixel becomes a 2x2 block.
        /// </summary>
        private void DspDrawChar(int code, CustomFont font)
        {
            // Line feed (0x0A): moves to the start of the next text row if that whole row still
            // fits; on the last row the cursor goes back to column 0 of that row and nothing
            // scrolls.
            if (code == 0xa)
            {
                int newDspYPos = dspYPos + font[0].Height * 2;

                dspXPos = 0;
                if (newDspYPos + font[0].Height * 2 <= dspBitmap.Height)
                {
                    dspYPos = newDspYPos;
                }
            }
            else if (code == 0x8)
            {
                // Backspace (0x08) steps back one cell and paints the glyph for code 32 there,
                // leaving the cursor on that cell; at column 0 it does nothing and never moves up
                // a row.
                if (dspXPos > 0)
                {
                    dspXPos -= font[0].Width * 2;

                    CustomFont.ColorMap map = font[32];

                    for (int x = 0; x < font[0].Width; x++)
                    {
                        for (int y = 0; y < font[0].Height; y++)
                        {
                            int yp = y * 2 + dspYPos;
                            int xp = x * 2 + dspXPos;

                            dspBitmap.SetPixel(xp, yp, map[x, y]);
                            dspBitmap.SetPixel(xp + 1, yp, map[x, y]);
                            dspBitmap.SetPixel(xp, yp + 1, map[x, y]);
                            dspBitmap.SetPixel(xp + 1, yp + 1, map[x, y]);
                        }
                    }
                }
            }
            else
            {
                // The glyph is drawn at the cursor without a bounds check, so the cursor must
                // leave room for a whole glyph.
                CustomFont.ColorMap map = font[code];

                for (int x = 0; x < font[0].Width; x++)
                {
                    for (int y = 0; y < font[0].Height; y++)
                    {
                        int yp = y * 2 + dspYPos;
                        int xp = x * 2 + dspXPos;

                        dspBitmap.SetPixel(xp, yp, map[x, y]);
                        dspBitmap.SetPixel(xp + 1, yp, map[x, y]);
                        dspBitmap.SetPixel(xp, yp + 1, map[x, y]);
                        dspBitmap.SetPixel(xp + 1, yp + 1, map[x, y]);
                    }
                }

                int newDspXPos = dspXPos + font[0].Width * 2;

                // The cursor advances if the next full glyph still fits; otherwise it wraps to
                // column 0 of the next row.
                if (newDspXPos + font[0].Width * 2 <= dspBitmap.Width)
                {
                    dspXPos = newDspXPos;
                }
                else
                {
                    dspXPos = 0;

                    int newDspYPos = dspYPos + font[0].Height * 2;

                    // As in the line-feed branch; when no row is left the cursor returns to
                    // column 0 of the current row and overwrites it.
                    if (newDspYPos + font[0].Height * 2 <= dspBitmap.Height)
                    {
                        dspYPos = newDspYPos;
                    }
                }
            }
        }

        /// <summary>
        /// Empties the printer image and schedules a preview refresh.
        /// </summary>
        public void PrnClear()
        {
            lock (this)
            {
                PrnWrap.Clear();
                this.PrintUpdate();
            }
        }

        /// <summary>
        /// Returns the selected track's three strings, then replaces lastTrack with a new Track, so
        /// each selection is handed out once; the menu check mark stays set.
        /// </summary>
        public void GetTrack(ref string track1, ref string track2, ref string track3)
        {
            lock (this)
            {
                track1 = lastTrack.Track1;
                track2 = lastTrack.Track2;
                track3 = lastTrack.Track3;
                lastTrack = new Parameters.Track();
            }
        }
    }
}
