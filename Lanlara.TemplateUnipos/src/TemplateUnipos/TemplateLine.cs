/*
 * Models one line of a print template. Parse splits the raw line into line-level rules and a math
 * condition, kept in LineProperty, and an ordered list of item properties; GetTemplateText
 * reassembles that text for saving. Rendering first checks IsPrint, then joins the item texts,
 * word-wraps and aligns them to MaxLineWidth, adds line feeds and breaks lines at PrinterWidth.
 * The RichTextBox overload of PrintText writes a formatted preview and records NumberOfUsedLines,
 * while the parameterless overload returns plain text for GetText. CurrentItemIndex tracks the
 * item being edited, and the ICustomTypeDescriptor members hide Block from the property grid in
 * one case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Lanlara.Xml;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Windows.Forms;
using Lanlara.TemplateMidedex;

namespace Lanlara.TemplateUnipos
{    
    public class TemplateLine : TemplateBase, ICustomTypeDescriptor
    {
        /// <summary>
        /// Backing field for CurrentItemIndex; the setter caps it at the last valid item index.
        /// </summary>
        private int currentItemIndex;
        /// <summary>
        /// True when literal text came before any rule or item in the parsed line. That text is
        /// then ItemsProperty[0], and GetTemplateText writes it ahead of the line-level rules to
        /// keep the original order.
        /// </summary>
        private bool isTextFirst;

        public TemplateLine(string line)
        {
            isTextFirst = false;

            // Both collections must exist before Parse runs, because Parse adds to them.
            LineProperty = new TemplateLineProperty();
            ItemsProperty = new List<TemplateItemProperty>();

            Parse(line);

            // Set after Parse because the setter caps the index against ItemsProperty.Count. A
            // line such as "^R^" yields no items, so its index ends as -1.
            CurrentItemIndex = 0;
            NumberOfUsedLines = 0;

        }

        #region Properties

        [TypeConverter(typeof(CollectionTypeConverter))]
        [DescriptionAttributeLocalized("ConditionsValueDescriptionTemplatePlugin")]
        [CategoryAttributeLocalized("MiscTemplateUnipos")]
        [DisplayNameAttributeLocalized("ConditionsValueTemplatePlugin")]
        [Editor(typeof(ConditionsCollectionEditor), typeof(UITypeEditor))]
        public List<Condition> AllConditions
        {
            get
            {
                // Condition.AllConditions is reached through the type, so this list is shared by
                // every line rather than held per instance.
                return Condition.AllConditions;
            }
            set
            {
                Condition.AllConditions = value;
            }
        }
                
        /// <summary>
        /// GetProperties removes this from the property grid when the owning block has no
        /// BlockStart.
        /// </summary>
        [DisplayNameAttributeLocalized("BlockOwnerTemplatePlugin")]
        [DescriptionAttributeLocalized("BlockOwnerDescriptionTemplatePlugin")]
        public TemplateBlock Block { get; set; }
        
        [DisplayNameAttributeLocalized("LinePropertyTemplatePlugin")]
        [DescriptionAttributeLocalized("LinePropertyDescriptionTemplatePlugin")]
        public TemplateLineProperty LineProperty { get; set; }

        [DescriptionAttributeLocalized("ItemPropertyDescriptionTemplatePlugin")]
        [DisplayNameAttributeLocalized("ItemPropertyTemplatePlugin")]
        public TemplateItemProperty CurrentItemProperty
        {
            get
            {
                // Returns null instead of throwing when the index is negative (e.g. -1 for an
                // empty list), past the end, or points at a null slot.
                if(CurrentItemIndex<0 
                    || CurrentItemIndex >= ItemsProperty.Count 
                    || ItemsProperty[CurrentItemIndex] == null)
                {
                    return null;
                }                
                return ItemsProperty[CurrentItemIndex];
            }
        }

        [Browsable(false)]
        public List<TemplateItemProperty> ItemsProperty { get; set; }
                
        [Browsable(false)]
        public int CurrentItemIndex 
        {
            get
            {
                return currentItemIndex;
            }
            set
            {
                // Only the upper bound is capped. With 3 items a value of 7 becomes 2, and with no
                // items any value becomes -1; negative values are stored unchanged.
                if (value >= ItemsProperty.Count)
                {
                    currentItemIndex = (ItemsProperty.Count - 1);
                }
                else
                {
                    currentItemIndex = value;
                }
            }
        }
        
        /// <summary>
        /// Written only by the RichTextBox overload of PrintText, which resets it to 0 before any
        /// output.
        /// </summary>
        [Browsable(false)]
        public int NumberOfUsedLines { get; private set; }

        #endregion

        #region public methods

        protected override bool Parse(string line)
        {
            // Scans the line once and collects literal characters in currentText. Whenever a '^'
            // or '{' marker starts, that text is flushed as a text item, so items keep their order
            // in the line.
            string currentText = "";
            bool isConditionParsed = false;

            if (line.Length > 0)
            {
                for (int i = 0; i < line.Length; i++)
                {
                    switch (line[i])
                    {
                        // '^' opens a rule that runs to the next '^' or to the end of the line.
                        case '^':
                            if (!string.IsNullOrEmpty(currentText))
                            {
                                // Both branches add the same item; the else branch also records
                                // that literal text came before any rule or item.
                                if (isConditionParsed)
                                {
                                    ItemsProperty.Add(new TemplateItemProperty(currentText));
                                }
                                else
                                {
                                    ItemsProperty.Add(new TemplateItemProperty(currentText));
                                    isTextFirst = true;
                                }
                                currentText = "";
                            }

                            string rule = "";
                            // Leaves i on the closing '^', which the outer loop then steps past,
                            // so the marker is not copied as text.
                            for (i++; i < line.Length && line[i] != '^'; i++)
                            {
                                rule += line[i];
                            }

                            LineProperty.SetRule(rule);
                            isConditionParsed = true;
                            break;
                        // '{' opens a field that is read up to the next '}' or the end of the
                        // line. The field is then classified in this order: line rule, math
                        // condition, unknown condition, and otherwise an item definition.
                        case '{':
                            if (!string.IsNullOrEmpty(currentText))
                            {
                                if (isConditionParsed)
                                {
                                    ItemsProperty.Add(new TemplateItemProperty(currentText));                                  
                                }
                                else
                                {
                                    ItemsProperty.Add(new TemplateItemProperty(currentText));
                                    isTextFirst = true;
                                }
                                currentText = "";
                            }

                            string s = "";
                            for (i++; i < line.Length && line[i] != '}'; i++)
                            {
                                s += line[i];
                            }

                            if (TemplateLineProperty.IsCondition(s))
                            {
                                LineProperty.SetRule(s);
                                isConditionParsed = true;
                            }
                            else if (TemplateBlockMathCondition.IsMathCondition(s))
                            {
                                // Math conditions are fields starting with 'E', the same test
                                // TemplateBlockMathCondition.IsMathCondition applies.
                                LineProperty.SetMathCondition(s);
                                isConditionParsed = true;
                            }
                            //     Recognizing the item format
                            else if (TemplateLineProperty.IsUnknownCondition(s))
                            {
                                // Restores the braces and merges the field into the surrounding
                                // literal text, so it is saved and printed verbatim.
                                currentText += '{' + s + '}';
                            }
                            else
                            {
                                // Any other field becomes its own item, built from the text inside
                                // the braces.
                                ItemsProperty.Add(new TemplateItemProperty(s));
                                isConditionParsed = true;
                            }                            
                            
                            break;
                        default:
                            currentText += line[i];
                            break;
                    }
                }
            }
            else
            {
                // An empty line becomes a single "\r\n" item, a placeholder that AddItem later
                // replaces with the first real item.
                currentText = "\r\n";
            }

            // Flushes text after the last marker; e.g. "Total: {X} EUR" ends with a " EUR" text
            // item if {X} parses as an item.
            if (!string.IsNullOrEmpty(currentText))
            {
                ItemsProperty.Add(new TemplateItemProperty(currentText));
            }            

            return true;
        }

        public override string ToString()
        {
            return "";
        }

        //     Printing the template line in richText                
        public void PrintText(RichTextBox richText, bool isLastLine)
        {
            // Renders the line into the RichTextBox preview by appending to the end of its text,
            // then restores the caller's selection. NumberOfUsedLines is reset first, so a line
            // that IsPrint suppresses reports zero lines.
            NumberOfUsedLines = 0;
            if (IsPrint())
            {
                string result = "";

                // Logo and picture lines show placeholder text in the preview; the plain-text
                // overload leaves these markers out.
                if (LineProperty.Logo != null)
                {
                    result += "*LOGO*\r\n";
                }
                if (LineProperty.Picture != null)
                {
                    result += "*PICTURE*\r\n";
                }

                //     Took off the duplication ('result' for PrinterCash and 'richEdit' for DisplayMessage) text and replaced the it with an item...
                bool removeDuplication = false;
                for (int i = 0; i < ItemsProperty.Count; i++)
                {
                    var itemProperty = ItemsProperty[i];
                    // The first item has no predecessor, so overwrite trimming never applies to
                    // it.
                    var itemPropertyPrev = i > 0 ? ItemsProperty[i - 1] : null;
                    if (itemProperty != null)
                    {
                        itemProperty.GetText(ref result);

                        // An item that follows an overwrite-mode item overwrites as many characters
                        // as the earlier item inserted, instead of pushing them right. Example:
                        // previous length 5, current length 8 removes 5 chars at Position and
                        // leaves length 3.
                        if (removeDuplication && !string.IsNullOrEmpty(itemProperty.SimpleText) && itemPropertyPrev != null)
                        {
                            if (itemPropertyPrev.PositionLength <= itemProperty.PositionLength)
                            {
                                result = result.Remove(itemProperty.Position, itemPropertyPrev.PositionLength);
                                itemProperty.PositionLength -= itemPropertyPrev.PositionLength;
                            }
                            else
                            {
                                result = result.Remove(itemProperty.Position, itemProperty.PositionLength);
                                itemProperty.PositionLength = 0;
                            }
                        }

                        // Only the item directly after an overwrite item is trimmed; the flag is
                        // reset by every non-null item.
                        removeDuplication = (itemProperty.InsertMode == TemplateItemProperty.InsertModeFlags.o);
                    }
                }

                //     Saving the current cursor position...
                int currLinePos = richText.SelectionStart;
                int currLineLength = richText.SelectionLength;
                Font currSelFont = richText.SelectionFont;
                int currSelCharOf = richText.SelectionCharOffset;

                //     Printing the last string...
                int lineEnd = richText.TextLength - 1;
                // Moves the caret to the end so the later SelectedText assignment appends instead
                // of replacing the user's selection. On an empty box lineEnd is -1 and the caret
                // goes to 0.
                richText.SelectionStart = lineEnd + 1;
                richText.SelectionLength = 0;

                //     Print with the Alignment...
                if (LineProperty.MaxLineWidth > 0)
                {
                    //     Spliting the string into new strings aligned by the MaxLineWidth...
                    string wrappedResult = "";
                    // Each CRLF-separated segment is wrapped on its own, and the segments are
                    // joined again with CRLF below.
                    string[] strs = result.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                    foreach (string str in strs)
                    {
                        string temp = "";
                        string toPrintA = "";
                        if (!string.IsNullOrEmpty(str))
                        {
                            // Splitting on single spaces gives empty words for runs of spaces.
                            // Each empty word adds one space back, so spacing inside a line is
                            // kept.
                            string[] words = str.Split(new char[] { ' ' });
                            foreach (string word in words)
                            {
                                if (string.IsNullOrEmpty(word))
                                {
                                    temp += ' ';
                                    continue;
                                }
                                // In double-width mode the limit is doubled, e.g. 20 becomes 40;
                                // the plain-text overload uses MaxLineWidth unchanged.
                                int lineWidth = LineProperty.DoubleWidth ? LineProperty.MaxLineWidth * 2 : LineProperty.MaxLineWidth;
                                // When the next word would overflow, the buffered words are
                                // trimmed, aligned to the full width and emitted as a finished
                                // line, and the word starts the next buffer. A single word longer
                                // than the width is not split here.
                                if (temp.Length + word.Length > lineWidth)
                                {
                                    temp = temp.TrimEnd(new char[] { ' ' });
                                    switch (LineProperty.Align)
                                    {
                                        case AlignFlags.l:
                                            temp = temp.PadRight(lineWidth, ' ');
                                            break;
                                        case AlignFlags.r:
                                            temp = temp.PadLeft(lineWidth, ' ');
                                            break;
                                        case AlignFlags.m:

                                            // Centring puts half of the free space on the left,
                                            // rounded down: width 10 and "abc" give 3 spaces
                                            // before and 4 after. Text already wider than the
                                            // width gets no padding, since PadLeft and PadRight
                                            // never truncate.
                                            int spaceWidth = lineWidth > temp.Length ? lineWidth - temp.Length : 0;

                                            temp = temp.PadLeft(temp.Length + spaceWidth / 2, ' ').PadRight(lineWidth, ' ');

                                            break;
                                    }                                   
                                    
                                    temp += "\r\n";
                                    toPrintA += temp;

                                    temp = word + ' ';
                                }
                                else
                                {
                                    temp = temp + word + ' ';
                                }
                            }
                            // Flushes the last partial line of the segment, aligned the same way
                            // but without a trailing CRLF.
                            if (!string.IsNullOrEmpty(temp))
                            {
                                temp = temp.TrimEnd(new char[] { ' ' });
                                int lineWidth = LineProperty.DoubleWidth ? LineProperty.MaxLineWidth * 2 : LineProperty.MaxLineWidth;

                                switch (LineProperty.Align)
                                {
                                    case AlignFlags.l:
                                        temp = temp.PadRight(lineWidth, ' ');
                                        break;
                                    case AlignFlags.r:
                                        temp = temp.PadLeft(lineWidth, ' ');
                                        break;
                                    case AlignFlags.m:
                                        int spaceWidth = lineWidth > temp.Length ? lineWidth - temp.Length : 0;
                                        temp = temp.PadLeft(temp.Length + spaceWidth / 2, ' ').PadRight(lineWidth, ' ');
                                        break;
                                }
                                
                                toPrintA += temp;
                            }
                        }
                        // Every segment, even an empty one, is followed by CRLF, so the original
                        // line breaks survive.
                        wrappedResult = wrappedResult + toPrintA + "\r\n";
                    }

                    // Removes the CRLF added after the last segment, so "a\r\nb" again comes out
                    // with exactly one break.
                    result = wrappedResult.Substring(0, wrappedResult.Length - 2);
                    
                }

                //     Add \r\n to the last line
                int lastLineCount = 0;
                // On the last line, a non-empty result made only of CR and LF loses its final
                // CRLF. lastLineCount becomes 1 if the box already has text, and that count is
                // added to NumberOfUsedLines below.
                if (string.IsNullOrEmpty(result.TrimStart(new char[] { '\r', '\n' })) && !string.IsNullOrEmpty(result) && isLastLine != false)
                {
                    lastLineCount = (richText.TextLength > 0 ? 1 : 0);
                    result = result.Substring(0, result.Length - 2);
                }
                else if (!string.IsNullOrEmpty(result))
                {
                    // Any other non-empty last line is counted the same way.
                    if (isLastLine) { lastLineCount = (richText.TextLength > 0 ? 1 : 0); }
                }

                // Extra line feeds append blank lines and reset lastLineCount to 0, leaving the
                // count to the added CRLFs.
                if (LineProperty.LineFeed > 0)
                {
                    lastLineCount = 0;
                    for (int i = 0; i < LineProperty.LineFeed; i++)
                    {
                        result += "\r\n";
                    }
                }                                   

                int widthPrinter = (int)LineProperty.PrinterWidth;
                
                // Insert \r\n into a line longer than the printer width

                if (widthPrinter > 0)
                {
                    // count is the length of the current run of printable characters, and CR or LF
                    // resets it. When it reaches widthPrinter, CRLF is inserted before the current
                    // character, so with width 4 "abcdef" becomes "abc\r\ndef" and each line holds
                    // at most width-1 characters.
                    int count = 0;

                    for (int i = 0; i < result.Length; i++)
                    {
                        if (result[i] != '\n' && result[i] != '\r')
                        {
                            count++;
                        }
                        else
                        {
                            count = 0;
                        }

                        if (count >= widthPrinter)
                        {
                            result = result.Insert(i, "\r\n");
                            count = 0;
                        }
                    }
                }
                
                if (!string.IsNullOrEmpty(result))
                {
                    // Lines other than the last always end with CRLF so the next line starts on a
                    // fresh row; the last line gets no break added.
                    if(!result.EndsWith("\r\n") && !isLastLine)
                    {
                        result += "\r\n";
                    }

                    // Inserts at the caret placed at the end above, then selects exactly the
                    // inserted text so the formatting below applies only to this line.
                    richText.SelectedText = result;

                    //     Setting the cursor selection...
                    richText.SelectionStart = lineEnd + 1;
                    richText.SelectionLength = result.Length;

                    //     Setting the selection Color
                    if (LineProperty.InversedPrint)
                    {
                        // Inverse printing is previewed as white text on black.
                        richText.SelectionBackColor = System.Drawing.Color.Black;
                        richText.SelectionColor = System.Drawing.Color.White;
                    }

                    //     Setting the template font
                    if (LineProperty.DoubleWidth && richText.SelectionFont != null)
                    {
                        // The preview shows double width by making the inserted text bold.
                        var f = new Font(richText.SelectionFont, FontStyle.Bold);
                        richText.SelectionFont = f;
                    }
                    if (LineProperty.DoubleHeight)
                    {
                        // Double height sets a character offset of 10 and half double height sets
                        // 5. If both flags are set, the later assignment leaves 5.
                        richText.SelectionCharOffset = 0x0A;
                    }
                    if (LineProperty.HalfDoubleHeight)
                    {
                        richText.SelectionCharOffset = 0x05;
                    }
                }

                //     Editng the number of the lines...
                NumberOfUsedLines = result.Split(new string[] { "\r\n" }, StringSplitOptions.None).Length - 1;
                // NumberOfUsedLines is the number of CRLFs in the inserted text plus
                // lastLineCount. E.g. "a\r\nb\r\n" splits into 3 parts, giving 2, and an empty
                // result gives 0.
                NumberOfUsedLines += lastLineCount;

                //     Restoring to the saved cursor position
                richText.SelectionStart = currLinePos;
                // Restores the saved selection. Colours are then set to fixed black on white,
                // while font and character offset get their saved values back.
                richText.SelectionLength = currLineLength;

                //     Restoring the selection Color                
                richText.SelectionBackColor = System.Drawing.Color.White;
                richText.SelectionColor = System.Drawing.Color.Black;
                richText.SelectionFont = currSelFont;
                richText.SelectionCharOffset = currSelCharOf;
            }
        }

        //     Returns the text for DisplayMessage and PrinterCash methods
        public string PrintText()
        {
            // Builds the same text as the RichTextBox overload without touching any control. It
            // has no logo or picture markers, no width doubling for double-width lines and no
            // last-line handling, and any non-empty result ends with CRLF. A line that IsPrint
            // suppresses yields an empty string.
            string result = "";

            if (IsPrint())
            {
                //     Took off the duplication ('result' for PrinterCash and 'richEdit' for DisplayMessage) text and replaced the it with an item...
                bool removeDuplication = false;
                for (int i = 0; i < ItemsProperty.Count; i++)
                {
                    var itemProperty = ItemsProperty[i];
                    var itemPropertyPrev = i > 0 ? ItemsProperty[i-1] : null;
                    if (itemProperty != null)
                    {
                        // Same overwrite trimming as the preview: the item directly after an
                        // overwrite-mode item removes up to the predecessor's PositionLength
                        // characters at its Position.
                        ItemsProperty[i].GetText(ref result);

                        if (removeDuplication && !string.IsNullOrEmpty(itemProperty.SimpleText) && itemPropertyPrev != null)
                        {
                            if (itemPropertyPrev.PositionLength <= itemProperty.PositionLength)
                            {
                                result = result.Remove(itemProperty.Position, itemPropertyPrev.PositionLength);
                                itemProperty.PositionLength -= itemPropertyPrev.PositionLength;
                            }
                            else
                            {
                                result = result.Remove(itemProperty.Position, itemProperty.PositionLength);
                                itemProperty.PositionLength = 0;
                            }
                        }

                        removeDuplication = (itemProperty.InsertMode == TemplateItemProperty.InsertModeFlags.o);
                    }
                }

                //     Print with the Alignment...
                if (LineProperty.MaxLineWidth > 0)
                {
                    //     Spliting the source string into new strings aligned by the MaxLineWidth...
                    string wrappedResult = "";
                    string[] strs = result.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                    foreach (string str in strs)
                    {
                        string temp = "";
                        string toPrintA = "";
                        if (!string.IsNullOrEmpty(str))
                        {
                            string[] words = str.Split(new char[] { ' ' });
                            foreach (string word in words)
                            {
                                if (string.IsNullOrEmpty(word))
                                {
                                    temp += ' ';
                                    continue;
                                }
                                // Uses MaxLineWidth directly, also for double-width lines.
                                if (temp.Length + word.Length > LineProperty.MaxLineWidth)
                                {
                                    temp = temp.TrimEnd(new char[] { ' ' });
                                    switch (LineProperty.Align)
                                    {
                                        case AlignFlags.l:
                                            temp = temp.PadRight(LineProperty.MaxLineWidth, ' ');
                                            break;
                                        case AlignFlags.r:
                                            temp = temp.PadLeft(LineProperty.MaxLineWidth, ' ');
                                            break;
                                        case AlignFlags.m:

                                            int spaceWidth = LineProperty.MaxLineWidth > temp.Length ? LineProperty.MaxLineWidth - temp.Length : 0;

                                            temp = temp.PadLeft(temp.Length + spaceWidth / 2, ' ').PadRight(LineProperty.MaxLineWidth, ' ');

                                            break;
                                    }
                                    temp += "\r\n";
                                    toPrintA += temp;

                                    temp = word + ' ';
                                }
                                else
                                {
                                    temp = temp + word + ' ';
                                }
                            }
                            if (!string.IsNullOrEmpty(temp))
                            {
                                temp = temp.TrimEnd(new char[] {' '});

                                switch (LineProperty.Align)
                                {
                                    case AlignFlags.l:
                                        temp = temp.PadRight(LineProperty.MaxLineWidth, ' ');
                                        break;
                                    case AlignFlags.r:
                                        temp = temp.PadLeft(LineProperty.MaxLineWidth, ' ');
                                        break;
                                    case AlignFlags.m:
                                        int spaceWidth = LineProperty.MaxLineWidth > temp.Length ? LineProperty.MaxLineWidth - temp.Length : 0;
                                        temp = temp.PadLeft(temp.Length + spaceWidth / 2, ' ').PadRight(LineProperty.MaxLineWidth, ' ');
                                        break;
                                }
                                
                                toPrintA += temp;
                            }
                        }
                        wrappedResult = wrappedResult + toPrintA + "\r\n";
                    }

                    // Drops the CRLF that follows the last segment.
                    result = wrappedResult.Substring(0, wrappedResult.Length - 2);

                }

                // Each unit of LineFeed appends one CRLF, so LineFeed 2 adds two line breaks after
                // the text.
                if (LineProperty.LineFeed > 0)
                {
                    for (int i = 0; i < LineProperty.LineFeed; i++)
                    {
                        result += "\r\n";
                    }
                }                

                int widthPrinter = (int)LineProperty.PrinterWidth;

                // Insert \r\n into a line longer than the printer width

                if (widthPrinter > 0)
                {
                    int count = 0;

                    for (int i = 0; i < result.Length; i++)
                    {
                        if (result[i] != '\n' && result[i] != '\r')
                        {
                            count++;
                        }
                        else
                        {
                            count = 0;
                        }

                        // Same hard break as the preview: with widthPrinter 4, CRLF is inserted
                        // before the 4th printable character of a run.
                        if (count >= widthPrinter)
                        {
                            result = result.Insert(i, "\r\n");
                            count = 0;
                        }
                    }
                }

                // Ensures a trailing break, so each line's text appended through GetText starts on
                // a new line.
                if (!string.IsNullOrEmpty(result) && !result.EndsWith("\r\n"))
                {
                    result += "\r\n";
                }

            }
            return result;
        }

        //    Returns template text, which created from LineProperty, and PartsOfLine
        public override string GetTemplateText()
        {
            // Rebuilds the source line in this order: leading literal text when isTextFirst is
            // set, then the rules and conditions from LineProperty, then the remaining items.
            // Rules that stood later in the original line are therefore moved in front of the
            // items.
            StringBuilder text = new StringBuilder();

            int begin = 0;

            if (isTextFirst)
            {
                // Relies on Parse having put the leading text at index 0.
                text.Append(ItemsProperty[0].GetTemplateText());
                begin = 1;
            }

            text.Append(LineProperty.GetTemplateText());
            
            for (; begin < ItemsProperty.Count; begin++)
            {
                text.Append(ItemsProperty[begin].GetTemplateText());
            }
            
            // Adds the closing CRLF unless the text starts with CR or has LF as its second
            // character, such as a bare "\r\n". This keeps an empty line from gaining a second
            // break.
            if (text.Length >= 2 && (text[0] == '\r' || text[1] == '\n'))
                return text.ToString();
            else
		        return text.ToString() + "\r\n";
        }

        //    Return the strings that should be printed
        public override bool GetText(ref string result)
        {
            // Appends the plain-text rendering, which is empty when IsPrint fails.
            result += PrintText();
            return true;
        }

        /// <summary>
        /// Sets CurrentItemIndex to the last item in list order whose Position is non-negative and
        /// not beyond the given column. With positions 0, 5 and 12, a column of 7 selects index 1;
        /// if nothing matches, the index is unchanged.
        /// </summary>
        public void SetCurrentItem(int positionInRichEditLine)
        {            
            for (int i = 0; i < ItemsProperty.Count; i++)
            {
                TemplateItemProperty item = ItemsProperty[i];
                if (item != null && positionInRichEditLine >= item.Position && item.Position >= 0)
                {
                    CurrentItemIndex = i;
                }
            }            
        }

        //     Adding a new Item into the Line, just before the end of the string...        
        public void AddItem(TemplateItemProperty item)
        {
            // Places the new item after the last item whose SimpleText is non-empty and does not
            // end with CRLF, so it lands before trailing line-break items: ["Total ", "\r\n"]
            // becomes ["Total ", item, "\r\n"]. The "\r\n" placeholder of an empty line is
            // replaced instead, and with no suitable item the new one goes first.
            bool isAdded = false;

            if (this.ItemsProperty.Count == 1 && this.ItemsProperty[0].SimpleText == "\r\n")
            {
                this.ItemsProperty.RemoveAt(0);
                this.ItemsProperty.Add(item);
                isAdded = true;
            }
            else
            {
                for (int i = this.ItemsProperty.Count - 1; i >= 0; i--)
                {
                    TemplateItemProperty itemP = ItemsProperty[i];
                    if (itemP != null && !string.IsNullOrEmpty(itemP.SimpleText) && !itemP.SimpleText.EndsWith("\r\n"))
                    {
                        this.ItemsProperty.Insert(i + 1, item);
                        isAdded = true;
                        break;
                    }
                }
            }           

            if (!isAdded)
            {
                this.ItemsProperty.Insert(0, item);
            }
        }
        #endregion

        #region private methods

        /// <summary>
        /// A line prints only when its rules pass and its math condition is absent or its Check
        /// succeeds. Unless the line has a logo or picture, every item must also allow printing; an
        /// empty item list adds no restriction.
        /// </summary>
        private bool IsPrint()
        {
            bool allowed = TemplateLineProperty.IsPrint(LineProperty.Conditions)
                 && (LineProperty.MathCondition == null || LineProperty.MathCondition.Check());

            if (LineProperty.Logo == null && LineProperty.Picture == null)
            {
                foreach (TemplateItemProperty item in ItemsProperty)
                {
                    allowed &= item.IsPrint();
                }
            }

            return allowed;
        }

        #endregion

        #region ICustomTypeDescriptor
        /// <summary>
        /// Passing true for noCustomTypeDesc makes TypeDescriptor use the default description
        /// instead of calling back into these methods, which would recurse.
        /// </summary>
        public TypeConverter GetConverter() { return TypeDescriptor.GetConverter(this, true); }
        public EventDescriptorCollection GetEvents() { return TypeDescriptor.GetEvents(this, true); }
        public EventDescriptorCollection GetEvents(Attribute[] attributes) { return TypeDescriptor.GetEvents(this, attributes, true); }
        public string GetComponentName() { return TypeDescriptor.GetComponentName(this, true); }
        /// <summary>
        /// Property values are read and written on this same object.
        /// </summary>
        public object GetPropertyOwner(PropertyDescriptor pd) { return this; }
        public AttributeCollection GetAttributes() { return TypeDescriptor.GetAttributes(this, true); }

        public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            // Drops the Block descriptor when the line's block has no BlockStart; otherwise the
            // full collection is returned.
            PropertyDescriptorCollection pdc = TypeDescriptor.GetProperties(this, attributes, true);

            if (Block != null && Block.BlockStart == null)
            {
                PropertyDescriptorCollection withoutBlock = new PropertyDescriptorCollection(null);
                foreach(PropertyDescriptor pd in pdc)
                {
                    if (pd.Name != "Block")
                    {
                        withoutBlock.Add(pd);
                    }
                }
                pdc = withoutBlock;
            }

            return pdc;
        }

        public PropertyDescriptorCollection GetProperties()
        {
            // Filters exactly as the attribute-based overload does; both overloads must hide Block
            // in the same case.
            PropertyDescriptorCollection pdc = TypeDescriptor.GetProperties(this, true);

            if (Block != null && Block.BlockStart == null)
            {
                PropertyDescriptorCollection withoutBlock = new PropertyDescriptorCollection(null);
                foreach (PropertyDescriptor pd in pdc)
                {
                    if (pd.Name != "Block")
                    {
                        withoutBlock.Add(pd);
                    }
                }
                pdc = withoutBlock;
            }

            return pdc;
        }

        public object GetEditor(Type editorBaseType) { return TypeDescriptor.GetEditor(this, editorBaseType, true); }
        public PropertyDescriptor GetDefaultProperty() { return TypeDescriptor.GetDefaultProperty(this, true); }
        public EventDescriptor GetDefaultEvent() { return TypeDescriptor.GetDefaultEvent(this, true); }
        public string GetClassName() { return TypeDescriptor.GetClassName(this, true); }
        
        #endregion
    }    

}
