// Stand-in for Nevron UI (not served by any registry): the plain value types, enums and item elements of the
// Nevron, Nevron.GraphicsCore and Nevron.UI namespaces that the project's code uses. Purely visual members
// are plain settable properties that do nothing. Called members only.
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Nevron.GraphicsCore;

namespace Nevron
{
    public enum BrushType { Color }
}

namespace Nevron.GraphicsCore
{
    public struct NSize
    {
        public int Width, Height;
        public NSize(int width, int height) { Width = width; Height = height; }
        public NSize(Size size) : this(size.Width, size.Height) { }
    }

    public struct NRectangle
    {
        public int X, Y, Width, Height;
    }
}

namespace Nevron.UI
{
    [Flags]
    public enum AutoSizeMask { None = 0, Width = 1, Height = 2 }

    public enum OfficeColorScheme { Quattro }

    public enum ItemStyle { TextOnly, Vista }

    public enum ImageSizeMode { Autosize }

    public enum BorderStyle3D { Flat }

    public struct NPadding
    {
        public int Left, Top, Right, Bottom;
        public NPadding(int all) : this(all, all, all, all) { }
        public NPadding(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
    }

    /// <summary>A font as a theme carries it.</summary>
    public class NThemeFontInfo
    {
        internal Font Font { get; private set; }
        public static NThemeFontInfo FromFont(Font font) { return new NThemeFontInfo { Font = font }; }
    }

    public class NUIItemStyle
    {
        public NThemeFontInfo FontInfo { get; set; }
    }

    /// <summary>A text with an optional picture, as tooltips, labels, task dialogs and gallery items show it.
    /// The text may hold the simple markup the callers write (&lt;b&gt;, &lt;br/&gt;).</summary>
    public class NImageAndTextItem
    {
        private string text = "";

        /// <summary>Raised when Text changes, so that the control showing the item can follow.</summary>
        internal event EventHandler TextChanged;

        public string Text
        {
            get { return text; }
            set { text = value ?? ""; if (TextChanged != null) TextChanged(this, EventArgs.Empty); }
        }
        public Image Image { get; set; }
        public NSize ImageSize { get; set; }
        public ContentAlignment ImageAlign { get; set; }
        public ContentAlignment TextAlign { get; set; }
        public ContentAlignment ContentAlign { get; set; }
        public bool TreatAsOneEntity { get; set; }
        public AutoSizeMask AutoSizeMask { get; set; }
        public NPadding Padding { get; set; }
        public NPadding TextMargins { get; set; }
        public ItemStyle ItemStyle { get; set; }
        public ImageSizeMode ImageSizeMode { get; set; }
        public MouseButtons ActionButton { get; set; }
        public NUIItemStyle Style { get; } = new NUIItemStyle();

        /// <summary>The text with line breaks for &lt;br/&gt; and the other markup left out.</summary>
        internal string PlainText { get { return ToPlainText(text); } }

        internal static string ToPlainText(string markup)
        {
            if (string.IsNullOrEmpty(markup)) return "";
            string s = Regex.Replace(markup, @"<br\s*/?>", Environment.NewLine, RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"<[^>]*>", "");
            return s.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&amp;", "&");
        }

        public override string ToString() { return text; }
    }
}
