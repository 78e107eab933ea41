// Stand-in for Microsoft Office Word interop (Word is a host program no registry serves): a
// document that keeps the text typed into it and its page header, with only the members the
// project calls; SaveAs writes the header and the text out as plain text.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Microsoft.Office.Interop.Word
{
    public enum WdHeaderFooterIndex
    {
        wdHeaderFooterPrimary = 1
    }

    public enum WdFieldType
    {
        wdFieldPage = 33
    }

    public enum WdParagraphAlignment
    {
        wdAlignParagraphCenter = 1
    }

    public enum WdColorIndex
    {
        wdBlack = 1,
        wdBlue = 2
    }

    public enum WdSaveOptions
    {
        wdDoNotSaveChanges = 0
    }

    /// <summary>
    /// A Word instance: its documents and the selection, which types into the last document made.
    /// </summary>
    public class Application
    {
        private readonly Documents documents;

        public Application()
        {
            documents = new Documents(this);
        }

        public Documents Documents
        {
            get { return documents; }
        }

        public bool Visible { get; set; }

        public Selection Selection { get; internal set; }

        public void Quit(ref object saveChanges, ref object originalFormat, ref object routeDocument)
        {
        }
    }

    public class ApplicationClass : Application
    {
    }

    public class Documents
    {
        private readonly Application application;

        internal Documents(Application application)
        {
            this.application = application;
        }

        public Document Add(ref object template, ref object newTemplate, ref object documentType, ref object visible)
        {
            var document = new Document();
            application.Selection = new Selection(document.Content);
            return document;
        }
    }

    public class Document
    {
        private readonly Range content = new Range();
        private readonly List<Section> sections = new List<Section> { new Section() };

        public Range Content
        {
            get { return content; }
        }

        public List<Section> Sections
        {
            get { return sections; }
        }

        /// <summary>
        /// Writes the page header of each section, then the text of the document. The other
        /// arguments (format, passwords, ...) are those of Word and not used.
        /// </summary>
        public void SaveAs(ref object fileName, ref object fileFormat, ref object lockComments, ref object password,
            ref object addToRecentFiles, ref object writePassword, ref object readOnlyRecommended, ref object embedTrueTypeFonts,
            ref object saveNativePictureFormat, ref object saveFormsData, ref object saveAsAOCELetter, ref object encoding,
            ref object insertLineBreaks, ref object allowSubstitutions, ref object lineEnding, ref object addBiDiMarks)
        {
            var text = new StringBuilder();
            foreach (Section section in sections)
            {
                text.AppendLine(section.Headers[WdHeaderFooterIndex.wdHeaderFooterPrimary].Range.Text);
            }
            text.Append(content.Text);
            File.WriteAllText((string)fileName, text.ToString(), Encoding.UTF8);
        }

        public void Close(ref object saveChanges, ref object originalFormat, ref object routeDocument)
        {
        }
    }

    public class Section
    {
        private readonly Dictionary<WdHeaderFooterIndex, HeaderFooter> headers = new Dictionary<WdHeaderFooterIndex, HeaderFooter>
        {
            { WdHeaderFooterIndex.wdHeaderFooterPrimary, new HeaderFooter() }
        };

        public Dictionary<WdHeaderFooterIndex, HeaderFooter> Headers
        {
            get { return headers; }
        }
    }

    public class HeaderFooter
    {
        private readonly Range range = new Range();

        public Range Range
        {
            get { return range; }
        }
    }

    /// <summary>
    /// A stretch of text; its font, alignment and fields are layout only: kept, not written.
    /// </summary>
    public class Range
    {
        private readonly Font font = new Font();
        private readonly ParagraphFormat paragraphFormat = new ParagraphFormat();
        private readonly Fields fields = new Fields();

        public Range()
        {
            Text = "";
        }

        public string Text { get; set; }

        public Font Font
        {
            get { return font; }
        }

        public ParagraphFormat ParagraphFormat
        {
            get { return paragraphFormat; }
        }

        public Fields Fields
        {
            get { return fields; }
        }
    }

    public class Fields
    {
        public void Add(Range range, ref object type, ref object text, ref object preserveFormatting)
        {
        }
    }

    public class ParagraphFormat
    {
        public WdParagraphAlignment Alignment { get; set; }
    }

    public class Font
    {
        public float Size { get; set; }

        public int Bold { get; set; }

        public WdColorIndex ColorIndex { get; set; }
    }

    /// <summary>
    /// The insertion point: typed text goes at its position in the document's text.
    /// </summary>
    public class Selection
    {
        private readonly Range content;
        private int position;
        private readonly Font font = new Font();

        internal Selection(Range content)
        {
            this.content = content;
        }

        public Font Font
        {
            get { return font; }
        }

        public void TypeText(string text)
        {
            content.Text = content.Text.Insert(position, text);
            position += text.Length;
        }

        public void SetRange(int start, int end)
        {
            position = System.Math.Max(0, System.Math.Min(end, content.Text.Length));
        }
    }
}
