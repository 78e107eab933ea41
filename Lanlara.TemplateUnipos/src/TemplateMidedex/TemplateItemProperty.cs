/*
 * Holds one item of a print template, either literal text or a placeholder bound to a condition,
 * and turns that placeholder into printed text. The constructor hands the format string to Parse.
 * Parse reads "[id]" followed by one-letter option codes into the properties; if it fails, the
 * whole string becomes literal text. GetText looks up the condition's current value, passes it
 * through MakeFormattedValue and the currency split, then places it in the growing result
 * according to Align and InsertMode. GetTemplateText writes the options back out. The property
 * setters keep literal text and formatting options mutually exclusive and fill in or clear related
 * formatting fields together.
 */
namespace Lanlara.TemplateMidedex
{
    using Lanlara.Xml;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing.Design;
    using System.Text;
    using Lanlara.TemplateUnipos;

    /// <summary>
    /// A template item is in one of two modes: a non-empty SimpleText means literal text, and
    /// otherwise ID names the condition whose value is printed. Most setters ignore writes while
    /// SimpleText is non-empty.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter)), CategoryAttributeLocalized("MiscTemplateMidedex")]
    public class TemplateItemProperty : TemplateBase
    {
        private AlignFlags align = AlignFlags.None;
        /// <summary>
        /// Characters in FormattingTemplate that are copied to the output without using up a
        /// character of the value.
        /// </summary>
        private List<char> delimiters;
        private string formattingTemplate = null;
        /// <summary>
        /// '\0' means no currency split; any other character is printed between the integer part
        /// and the fraction digits.
        /// </summary>
        private char currencyDelimiter = '\0';
        private int currencyExponent = 0;
        private FormattingDirectionFlags formattingDirection = FormattingDirectionFlags.None;
        private FormattingSizeFlags formattingSize = FormattingSizeFlags.None;
        /// <summary>
        /// Non-zero selects the numbered form "Fnn" of the F option; zero means direction and size
        /// letters are used instead.
        /// </summary>
        private int formattingTemplateNumber = 0;
        /// <summary>
        /// Character in FormattingTemplate that is replaced by the next character of the value.
        /// </summary>
        private char replaceChar = '\0';
        /// <summary>
        /// When non-empty the item prints this text as is and every formatting option is cleared.
        /// </summary>
        private string simpleText = null;
        private Lanlara.TemplateUnipos.Condition id = null;
        private InsertModeFlags insertMode = InsertModeFlags.None;
        private string defaultValue = null;

        public TemplateItemProperty(string format)
        {
            // Must run before Parse, because the SimpleText setter calls delimiters.Clear() and
            // would fail on a null list.
            this.Delimiters = new List<char>();
            // A failed parse discards whatever options were already read: the SimpleText setter
            // clears them and the full string is printed literally. An empty format also fails,
            // and the SimpleText setter then binds the item to the first known condition, if any
            // exist.
            if (!this.Parse(format))
            {
                this.SimpleText = format;
            }
        }

        /// <summary>
        /// Reads "[id]" and then option codes in any order: A plus an align letter, F plus
        /// formatting spec, D[default], M plus an insert mode letter, P plus a currency delimiter.
        /// For example "[Sum]Ar" binds to condition Sum with right alignment. A string not starting
        /// with '[' becomes literal text and still counts as success.
        /// </summary>
        protected override bool Parse(string format)
        {
            bool success = true;
            if (!string.IsNullOrEmpty(format))
            {
                int startIndex = format.IndexOf(']');
                if ((startIndex != -1) && (format[0] == '['))
                {
                    // Takes everything up to the first ']' and trims the brackets, so "[Sum]Ar"
                    // gives "Sum". Setting ID through the property also clears simpleText.
                    string id = format.Substring(0, startIndex).Trim(new char[] { '[', ']' });
                    this.ID = new Lanlara.TemplateUnipos.Condition(id, Lanlara.TemplateUnipos.Condition.GetConditionDescription(id), "");
                    // Moves past the closing bracket to the first option code.
                    startIndex++;
                    while ((startIndex < format.Length) && success)
                    {
                        switch (format[startIndex])
                        {
                            // Alignment letter. A letter Enum.Parse cannot read leaves Align
                            // unchanged, but the two characters are still consumed.
                            case 'A':
                                if (format.Length > (startIndex + 1))
                                {
                                    try
                                    {
                                        this.Align = (AlignFlags) Enum.Parse(typeof(AlignFlags), format[startIndex + 1].ToString());
                                    }
                                    catch
                                    {
                                    }
                                    startIndex += 2;
                                }
                                else
                                {
                                    success = false;
                                }
                                break;

                            // Needs at least three characters after 'F': two for direction and
                            // size (or a two-digit number) and one for the replace character.
                            case 'F':
                                if (format.Length > (startIndex + 3))
                                {
                                    try
                                    {
                                        try
                                        {
                                            // For the letter form, for example "rd",
                                            // Convert.ToInt16 throws and the number stays 0, which
                                            // selects the letter branch below. For "07" the number
                                            // becomes 7 and the letters are not read.
                                            this.formattingTemplateNumber = Convert.ToInt16(format.Substring(startIndex + 1, 2));
                                        }
                                        catch
                                        {
                                        }
                                        if (this.formattingTemplateNumber == 0)
                                        {
                                            // Fields are written directly so the setters'
                                            // defaulting and clearing do not run here. An
                                            // unreadable letter throws into the outer catch, and
                                            // the replace character is still read.
                                            this.formattingDirection = (FormattingDirectionFlags) Enum.Parse(typeof(FormattingDirectionFlags), format[startIndex + 1].ToString());
                                            this.formattingSize = (FormattingSizeFlags) Enum.Parse(typeof(FormattingSizeFlags), format[startIndex + 2].ToString());
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    this.replaceChar = format[startIndex + 3];
                                    // With "Frd*.(***.***)", the characters between the replace
                                    // character and '(' (here ".") become the delimiters, and the
                                    // text inside the parentheses becomes the template.
                                    int openIndex = format.IndexOf('(', startIndex + 4);
                                    int closeIndex = -1;
                                    if (openIndex != -1)
                                    {
                                        this.Delimiters = new List<char>(format.Substring(startIndex + 4, (openIndex - startIndex) - 4).ToCharArray());
                                        // The template ends at the last ')' anywhere in the
                                        // string, so it may contain ')' itself.
                                        closeIndex = format.LastIndexOf(')');
                                        if (closeIndex != -1)
                                        {
                                            // The setter fills direction and size with defaults
                                            // only when both the direction (or size) is None and
                                            // the template number is 0. For the numbered form,
                                            // direction and size therefore stay None.
                                            this.FormattingTemplate = format.Substring(openIndex + 1, (closeIndex - openIndex) - 1);
                                        }
                                        else
                                        {
                                            success = false;
                                        }
                                    }
                                    else
                                    {
                                        success = false;
                                    }
                                    // Continues after the ')'. When '(' or ')' is missing, success
                                    // is already false, so the loop ends before this index is
                                    // used.
                                    startIndex = closeIndex + 1;
                                }
                                else
                                {
                                    success = false;
                                }
                                break;

                            case 'D':
                                if (format.Length > (startIndex + 2))
                                {
                                    // The search for '[' starts at the 'D' itself. The value runs
                                    // to the last ']' in the string, so "D[0]" gives "0".
                                    int openIndex = format.IndexOf('[', startIndex);
                                    int closeIndex = -1;
                                    if (openIndex != -1)
                                    {
                                        closeIndex = format.LastIndexOf(']');
                                        if (closeIndex > openIndex)
                                        {
                                            this.DefaultValue = format.Substring(openIndex + 1, (closeIndex - openIndex) - 1);
                                        }
                                        else
                                        {
                                            success = false;
                                        }
                                    }
                                    else
                                    {
                                        success = false;
                                    }
                                    startIndex = closeIndex + 1;
                                }
                                else
                                {
                                    success = false;
                                }
                                break;

                            case 'M':
                                if (format.Length > (startIndex + 1))
                                {
                                    try
                                    {
                                        // Insert mode letter, handled like the alignment letter:
                                        // an unreadable letter is skipped but still consumes two
                                        // characters.
                                        this.InsertMode = (InsertModeFlags) Enum.Parse(typeof(InsertModeFlags), format[startIndex + 1].ToString());
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    startIndex += 2;
                                }
                                else
                                {
                                    success = false;
                                }
                                break;

                            case 'P':
                                if (format.Length > (startIndex + 1))
                                {
                                    // Only the delimiter is read from the string. CurrencyExponent
                                    // keeps whatever value it already has.
                                    this.CurrencyDelimiter = format[startIndex + 1];
                                    startIndex += 2;
                                }
                                else
                                {
                                    success = false;
                                }
                                break;

                            default:
                                // An unknown code stops the loop, and the constructor then turns
                                // the whole string into literal text.
                                success = false;
                                break;
                        }
                    }
                }
                else
                {
                    this.SimpleText = format;
                }
            }
            else
            {
                success = false;
            }
            return success;
        }

        public override string ToString()
        {
            // Always empty. GetTemplateText gives the serialized form.
            return "";
        }

        /// <summary>
        /// Adds this item's text to result, which holds the text built so far by earlier items. It
        /// returns false and leaves result unchanged when there is nothing to print. Position and
        /// PositionLength record where the item's text ends up, or stay -1.
        /// </summary>
        public override bool GetText(ref string result)
        {
            bool success = true;
            this.Position = -1;
            this.PositionLength = -1;
            if (!string.IsNullOrEmpty(this.SimpleText))
            {
                // A line break is appended but gets no recorded position.
                if (this.SimpleText != "\r\n")
                {
                    this.Position = result.Length;
                    this.PositionLength = this.SimpleText.Length;
                }
                result = result + this.SimpleText;
            }
            else if (this.IsPrint())
            {
                Lanlara.TemplateUnipos.Condition condition = Lanlara.TemplateUnipos.Condition.GetConditionFromConditions(this.ID.ID);
                // A missing condition is treated like an empty value.
                string conditionValue = (condition != null) ? condition.Value : null;
                string str = null;
                // The value is split into an integer part, which goes through the mask, and a
                // fraction part of CurrencyExponent digits after the CurrencyDelimiter. For example,
                // with exponent 2 and delimiter ',' the value "12345" prints as "123" formatted plus
                // ",45". Values no longer than the exponent skip the split.
                if ((this.CurrencyDelimiter != '\0') && !string.IsNullOrEmpty(conditionValue) && (conditionValue.Length > this.CurrencyExponent))
                {
                    // Example with exponent 2 and delimiter ',': "12345" formats "123" and then
                    // adds ",45". With exponent 0 the whole value is formatted and the delimiter
                    // is added with nothing after it.
                    str = this.MakeFormattedValue(conditionValue.Substring(0, conditionValue.Length - this.CurrencyExponent));
                    str = str + string.Format("{0}{1}", this.CurrencyDelimiter, conditionValue.Substring(conditionValue.Length - this.CurrencyExponent));
                }
                else
                {
                    string parameterValue = conditionValue;
                    // The default is used only when the condition has no value. IsPrint guarantees
                    // that one of the two is non-empty here.
                    if (string.IsNullOrEmpty(conditionValue) && !string.IsNullOrEmpty(this.DefaultValue))
                    {
                        parameterValue = this.DefaultValue;
                    }
                    str = this.MakeFormattedValue(parameterValue);
                }
                switch (this.Align)
                {
                    case AlignFlags.l:
                        this.Position = result.Length;
                        this.PositionLength = str.Length;
                        result = result + str;
                        return success;

                    case AlignFlags.r:
                        // When insert mode is set to anything other than o, right alignment simply
                        // appends. With o or None, the value overwrites the tail of result.
                        if ((this.InsertMode != InsertModeFlags.o) && (this.InsertMode != InsertModeFlags.None))
                        {
                            this.Position = result.Length;
                            this.PositionLength = str.Length;
                            result = result + str;
                            return success;
                        }
                        // If result is no longer than the value, the value replaces result
                        // entirely and the item starts at position 0.
                        if (result.Length <= str.Length)
                        {
                            this.Position = 0;
                            this.PositionLength = str.Length;
                            result = str;
                            return success;
                        }
                        this.Position = result.Length - str.Length;
                        this.PositionLength = str.Length;
                        // For example, result "ABCDEFGH" and value "123" give "ABCDE123", with
                        // Position 5.
                        result = result.Substring(0, result.Length - str.Length) + str;
                        return success;

                    // Centred alignment overwrites only the last half of the value's length
                    // (rounded down) and ignores InsertMode. For example, result "ABCDEFGH" and
                    // value "1234" give "ABCDEF1234", with Position 6.
                    case AlignFlags.m:
                        if (result.Length <= (str.Length / 2))
                        {
                            this.Position = 0;
                            this.PositionLength = str.Length;
                            result = str;
                            return success;
                        }
                        this.Position = result.Length - (str.Length / 2);
                        this.PositionLength = str.Length;
                        result = result.Substring(0, result.Length - (str.Length / 2)) + str;
                        return success;
                }
                // Any other Align value, including None, appends like left alignment.
                this.Position = result.Length;
                this.PositionLength = str.Length;
                result = result + str;
            }
            else
            {
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Writes the item back in Parse's option syntax, wrapped in braces; Parse itself needs the
        /// string to start with '['. Literal text is written unchanged. An item with neither text
        /// nor ID gives an empty string.
        /// </summary>
        public override string GetTemplateText()
        {
            StringBuilder builder = new StringBuilder();
            if (!string.IsNullOrEmpty(this.SimpleText))
            {
                builder.Append(this.SimpleText);
            }
            else if (this.ID != null)
            {
                builder.Append("{");
                builder.AppendFormat("[{0}]", this.ID.ID);
                if (!string.IsNullOrEmpty(this.DefaultValue))
                {
                    builder.AppendFormat("D[{0}]", this.DefaultValue);
                }
                if (this.Align != AlignFlags.None)
                {
                    builder.AppendFormat("A{0}", this.Align);
                }
                // The letter form is written only when direction, size and replace character are
                // all set. Enum values are written by name, so direction r and size d give "Frd".
                if ((this.FormattingSize != FormattingSizeFlags.None) && ((this.FormattingDirection != FormattingDirectionFlags.None) && (this.ReplaceChar != '\0')))
                {
                    builder.AppendFormat("F{0}{1}{2}", this.FormattingDirection, this.FormattingSize, this.ReplaceChar);
                    foreach (char delimiter in this.Delimiters)
                    {
                        builder.Append(delimiter);
                    }
                    builder.AppendFormat("({0})", this.FormattingTemplate);
                }
                else if (this.formattingTemplateNumber != 0)
                {
                    // The numbered form pads to two digits, so 7 gives "F07", which Parse reads
                    // back through Convert.ToInt16.
                    builder.AppendFormat("F{0:D2}{1}", this.formattingTemplateNumber, this.ReplaceChar);
                    foreach (char delimiter in this.Delimiters)
                    {
                        builder.Append(delimiter);
                    }
                    builder.AppendFormat("({0})", this.FormattingTemplate);
                }
                // CurrencyExponent is not written, so it is not part of the template text.
                if (this.CurrencyDelimiter != '\0')
                {
                    builder.AppendFormat("P{0}", this.CurrencyDelimiter);
                }
                if (this.InsertMode != InsertModeFlags.None)
                {
                    builder.AppendFormat("M{0}", this.InsertMode);
                }
                builder.Append("}");
            }
            return builder.ToString();
        }

        /// <summary>
        /// Fits the value into FormattingTemplate from the left (l) or from the right (r). With
        /// direction None the value is returned unchanged, which includes the numbered form. A null
        /// template gives an empty string.
        /// </summary>
        private string MakeFormattedValue(string parameterValue)
        {
            StringBuilder builder = new StringBuilder();
            switch (this.FormattingDirection)
            {
                case FormattingDirectionFlags.l:
                {
                    if (this.FormattingTemplate == null)
                    {
                        break;
                    }
                    int valueIndex = 0;
                    int templateIndex = 0;
                    while (valueIndex < parameterValue.Length)
                    {
                        if (templateIndex >= this.FormattingTemplate.Length)
                        {
                            break;
                        }
                        // A replace character takes the next value character.
                        if (this.FormattingTemplate[templateIndex] == this.ReplaceChar)
                        {
                            builder.Append(parameterValue[valueIndex]);
                        }
                        else if (this.Delimiters.Contains(this.FormattingTemplate[templateIndex]))
                        {
                            // A delimiter is copied without using up a value character: the
                            // decrement cancels the increment below.
                            valueIndex--;
                            builder.Append(this.FormattingTemplate[templateIndex]);
                        }
                        else
                        {
                            // Any other template character is copied and still advances the value
                            // index, so the value character at that spot is not printed.
                            builder.Append(this.FormattingTemplate[templateIndex]);
                        }
                        valueIndex++;
                        templateIndex++;
                    }
                    // Template characters left after the value runs out are copied as they are,
                    // replace characters included. With template "***.***" and value "12" the
                    // result is "12*.***".
                    if (templateIndex < this.FormattingTemplate.Length)
                    {
                        builder.Append(this.FormattingTemplate.Substring(templateIndex));
                    }
                    // Size d keeps the overflow: "1234567" in "***.***" gives "123.4567". Size t
                    // drops it and gives "123.456".
                    if ((this.FormattingSize == FormattingSizeFlags.d) && (valueIndex < parameterValue.Length))
                    {
                        builder.Append(parameterValue.Substring(valueIndex));
                    }
                    break;
                }
                case FormattingDirectionFlags.r:
                {
                    if (this.FormattingTemplate == null)
                    {
                        break;
                    }
                    // Mirrors the left case, walking both strings from their ends and inserting at
                    // the front.
                    int valueIndex = parameterValue.Length - 1;
                    int templateIndex = this.FormattingTemplate.Length - 1;
                    while ((valueIndex >= 0) && (templateIndex >= 0))
                    {
                        if (this.FormattingTemplate[templateIndex] == this.ReplaceChar)
                        {
                            builder.Insert(0, parameterValue[valueIndex]);
                        }
                        else if (this.Delimiters.Contains(this.FormattingTemplate[templateIndex]))
                        {
                            // Cancels the decrement below, so a delimiter uses up no value
                            // character.
                            valueIndex++;
                            builder.Insert(0, this.FormattingTemplate[templateIndex]);
                        }
                        else
                        {
                            builder.Insert(0, this.FormattingTemplate[templateIndex]);
                        }
                        valueIndex--;
                        templateIndex--;
                    }
                    if (templateIndex >= 0)
                    {
                        // The unfilled left part of the template is kept. Value "12345" in
                        // "***.***" gives "*12.345".
                        builder.Insert(0, this.FormattingTemplate.Substring(0, templateIndex + 1));
                    }
                    if ((this.FormattingSize == FormattingSizeFlags.d) && (valueIndex >= 0))
                    {
                        // With size d, extra leading value characters are kept. "1234567" in
                        // "***.***" gives "1234.567".
                        builder.Insert(0, parameterValue.Substring(0, valueIndex + 1));
                    }
                    break;
                }
                case FormattingDirectionFlags.None:
                    builder.Append(parameterValue);
                    break;
            }
            return builder.ToString();
        }

        /// <summary>
        /// A bound item prints when its condition has a non-empty value or a default value exists.
        /// An unbound item prints only when it has literal text.
        /// </summary>
        public bool IsPrint()
        {
            if (this.ID != null)
            {
                Lanlara.TemplateUnipos.Condition condition = Lanlara.TemplateUnipos.Condition.GetConditionFromConditions(this.ID.ID);
                return (((condition != null) && !string.IsNullOrEmpty(condition.Value)) || !string.IsNullOrEmpty(this.DefaultValue));
            }
            return !string.IsNullOrEmpty(this.SimpleText);
        }

        [CategoryAttributeLocalized("PrintItemTemplatePlugin"), TypeConverter(typeof(EnumTypeConverter)), DescriptionAttributeLocalized("AlignDescriptionTemplatePlugin"), DisplayNameAttributeLocalized("AlignTemplatePlugin")]
        public AlignFlags Align
        {
            get
            {
                return this.align;
            }
            set
            {
                // Ignored while the item is literal text. The same guard appears in every
                // formatting setter below.
                if (string.IsNullOrEmpty(this.simpleText))
                {
                    this.align = value;
                }
            }
        }

        [CategoryAttributeLocalized("PrintItemTemplatePlugin"), TypeConverter(typeof(EnumTypeConverter)), DisplayNameAttributeLocalized("FormattingDirectionTemplatePlugin"), DescriptionAttributeLocalized("FormattingDirectionDescriptionTemplatePlugin")]
        public FormattingDirectionFlags FormattingDirection
        {
            get
            {
                return this.formattingDirection;
            }
            set
            {
                if (string.IsNullOrEmpty(this.simpleText))
                {
                    this.formattingDirection = value;
                    // Clearing the direction also clears size, replace character and template, so
                    // the letter form is never half set.
                    if (this.formattingDirection == FormattingDirectionFlags.None)
                    {
                        this.formattingSize = FormattingSizeFlags.None;
                        this.replaceChar = '\0';
                        this.formattingTemplate = null;
                    }
                    else
                    {
                        // Setting a direction fills any missing parts with size d, replace
                        // character '*' and template "#". It also drops the template number,
                        // because the letter form and the numbered form exclude each other.
                        if (this.formattingSize == FormattingSizeFlags.None)
                        {
                            this.formattingSize = FormattingSizeFlags.d;
                        }
                        if (this.replaceChar == '\0')
                        {
                            this.replaceChar = '*';
                        }
                        if (string.IsNullOrEmpty(this.formattingTemplate))
                        {
                            this.formattingTemplate = "#";
                        }
                        this.formattingTemplateNumber = 0;
                    }
                }
            }
        }

        [DescriptionAttributeLocalized("FormattingSizeDescriptionTemplatePlugin"), DisplayNameAttributeLocalized("FormattingSizeTemplatePlugin"), TypeConverter(typeof(EnumTypeConverter)), CategoryAttributeLocalized("PrintItemTemplatePlugin")]
        public FormattingSizeFlags FormattingSize
        {
            get
            {
                return this.formattingSize;
            }
            set
            {
                if (string.IsNullOrEmpty(this.simpleText))
                {
                    this.formattingSize = value;
                    // Size None clears the other letter-form fields. Any other size fills a
                    // missing direction with l and the other defaults, and it drops the template
                    // number.
                    if (this.formattingSize == FormattingSizeFlags.None)
                    {
                        this.formattingDirection = FormattingDirectionFlags.None;
                        this.replaceChar = '\0';
                        this.formattingTemplate = null;
                    }
                    else
                    {
                        if (this.formattingDirection == FormattingDirectionFlags.None)
                        {
                            this.formattingDirection = FormattingDirectionFlags.l;
                        }
                        if (this.replaceChar == '\0')
                        {
                            this.replaceChar = '*';
                        }
                        if (string.IsNullOrEmpty(this.formattingTemplate))
                        {
                            this.formattingTemplate = "#";
                        }
                        this.formattingTemplateNumber = 0;
                    }
                }
            }
        }

        [CategoryAttributeLocalized("PrintItemTemplatePlugin"), DisplayNameAttributeLocalized("FormattingTemplateNumberTemplatePlugin"), DescriptionAttributeLocalized("FormattingTemplateNumberDescriptionTemplatePlugin")]
        public int FormattingTemplateNumber
        {
            get
            {
                return this.formattingTemplateNumber;
            }
            set
            {
                if (string.IsNullOrEmpty(this.simpleText))
                {
                    // Values of 100 or more are capped at 99 so the number fits the two-digit
                    // "Fnn" form. Direction and size are cleared, but the replace character,
                    // delimiters and template stay, because the numbered form still writes them.
                    this.formattingTemplateNumber = (value < 100) ? value : 99;
                    this.formattingDirection = FormattingDirectionFlags.None;
                    this.formattingSize = FormattingSizeFlags.None;
                }
            }
        }

        [DisplayNameAttributeLocalized("ReplaceCharTemplatePlugin"), DescriptionAttributeLocalized("ReplaceCharDescriptionTemplatePlugin"), CategoryAttributeLocalized("PrintItemTemplatePlugin")]
        public char ReplaceChar
        {
            get
            {
                return this.replaceChar;
            }
            set
            {
                if (string.IsNullOrEmpty(this.simpleText))
                {
                    this.replaceChar = value;
                    // A '\0' replace character turns formatting off. Any other character fills
                    // missing direction, size and template with l, d and "#". Unlike the direction
                    // and size setters, it leaves the template number as it is.
                    if (this.replaceChar == '\0')
                    {
                        this.formattingDirection = FormattingDirectionFlags.None;
                        this.formattingSize = FormattingSizeFlags.None;
                        this.formattingTemplate = null;
                    }
                    else
                    {
                        if (this.formattingDirection == FormattingDirectionFlags.None)
                        {
                            this.formattingDirection = FormattingDirectionFlags.l;
                        }
                        if (this.formattingSize == FormattingSizeFlags.None)
                        {
                            this.formattingSize = FormattingSizeFlags.d;
                        }
                        if (string.IsNullOrEmpty(this.formattingTemplate))
                        {
                            this.formattingTemplate = "#";
                        }
                    }
                }
            }
        }

        [DisplayNameAttributeLocalized("DelimitersTemplatePlugin"), DescriptionAttributeLocalized("DelimitersDescriptionTemplatePlugin"), Editor(typeof(DelimitersCollectionEditor), typeof(UITypeEditor)), TypeConverter(typeof(DelimiterTypeConverter)), CategoryAttributeLocalized("PrintItemTemplatePlugin")]
        public List<char> Delimiters
        {
            get
            {
                return this.delimiters;
            }
            set
            {
                if (string.IsNullOrEmpty(this.simpleText))
                {
                    // Parse assigns the delimiters only after ID is set, so simpleText is null at
                    // that point and the guard lets the list through.
                    this.delimiters = value;
                }
            }
        }

        [DescriptionAttributeLocalized("FormattingTemplateDescriptionTemplatePlugin"), CategoryAttributeLocalized("PrintItemTemplatePlugin"), DisplayNameAttributeLocalized("FormattingTemplateTemplatePlugin")]
        public string FormattingTemplate
        {
            get
            {
                return this.formattingTemplate;
            }
            set
            {
                if (string.IsNullOrEmpty(this.simpleText))
                {
                    this.formattingTemplate = value;
                    // An empty template clears direction, size and replace character. A non-empty
                    // one gets direction l and size d only when no template number is set, and it
                    // always gets a replace character '*' if none is set.
                    if (string.IsNullOrEmpty(this.formattingTemplate))
                    {
                        this.formattingDirection = FormattingDirectionFlags.None;
                        this.formattingSize = FormattingSizeFlags.None;
                        this.replaceChar = '\0';
                    }
                    else
                    {
                        if ((this.formattingDirection == FormattingDirectionFlags.None) && (this.formattingTemplateNumber == 0))
                        {
                            this.formattingDirection = FormattingDirectionFlags.l;
                        }
                        if ((this.formattingSize == FormattingSizeFlags.None) && (this.formattingTemplateNumber == 0))
                        {
                            this.formattingSize = FormattingSizeFlags.d;
                        }
                        if (this.replaceChar == '\0')
                        {
                            this.replaceChar = '*';
                        }
                    }
                }
            }
        }

        [DescriptionAttributeLocalized("CurrencyDelimiterDescriptionTemplatePlugin"), CategoryAttributeLocalized("PrintItemTemplatePlugin"), DisplayNameAttributeLocalized("CurrencyDelimiterTemplatePlugin")]
        public char CurrencyDelimiter
        {
            get
            {
                return this.currencyDelimiter;
            }
            set
            {
                if (string.IsNullOrEmpty(this.simpleText))
                {
                    // '\0' disables the currency split in GetText.
                    this.currencyDelimiter = value;
                }
            }
        }

        [CategoryAttributeLocalized("PrintItemTemplatePlugin"), DescriptionAttributeLocalized("CurrencyExponentDescriptionTemplatePlugin"), DisplayNameAttributeLocalized("CurrencyExponentTemplatePlugin")]
        public int CurrencyExponent
        {
            get
            {
                return this.currencyExponent;
            }
            set
            {
                if (string.IsNullOrEmpty(this.simpleText))
                {
                    // Number of trailing value digits placed after CurrencyDelimiter. It has no
                    // effect while CurrencyDelimiter is '\0'.
                    this.currencyExponent = value;
                }
            }
        }

        [CategoryAttributeLocalized("PrintItemTemplatePlugin"), DescriptionAttributeLocalized("SimpleTextDescriptionTemplatePlugin"), DisplayNameAttributeLocalized("SimpleTextTemplatePlugin")]
        public string SimpleText
        {
            get
            {
                return this.simpleText;
            }
            set
            {
                this.simpleText = value;
                // Non-empty text resets every formatting field and unbinds the condition. id is
                // cleared through the field so the ID setter does not run again. The delimiter
                // list is emptied in place rather than replaced.
                if (!string.IsNullOrEmpty(this.simpleText))
                {
                    this.align = AlignFlags.None;
                    this.formattingDirection = FormattingDirectionFlags.None;
                    this.formattingSize = FormattingSizeFlags.None;
                    this.replaceChar = '\0';
                    this.delimiters.Clear();
                    this.formattingTemplate = null;
                    this.currencyDelimiter = '\0';
                    this.currencyExponent = 0;
                    this.insertMode = InsertModeFlags.None;
                    this.id = null;
                }
                else if (Lanlara.TemplateUnipos.Condition.AllConditions.Count > 0)
                {
                    this.ID = new Lanlara.TemplateUnipos.Condition(Lanlara.TemplateUnipos.Condition.AllConditions[0].ID, Lanlara.TemplateUnipos.Condition.GetConditionDescription(Lanlara.TemplateUnipos.Condition.AllConditions[0].ID), "");
                }
            }
        }

        [CategoryAttributeLocalized("PrintItemTemplatePlugin"), DisplayNameAttributeLocalized("ParameterTemplatePlugin"), TypeConverter(typeof(PossibleConditionsTypeConverter)), DescriptionAttributeLocalized("ParameterDescriptionTemplatePlugin")]
        public Lanlara.TemplateUnipos.Condition ID
        {
            get
            {
                return this.id;
            }
            set
            {
                this.id = value;
                if (this.id == null)
                {
                    // Removing the condition turns the item into the literal text "...", which
                    // also clears all formatting.
                    this.SimpleText = "...";
                }
                else
                {
                    // Binding a condition leaves literal-text mode. Formatting fields keep their
                    // current values.
                    this.simpleText = null;
                }
            }
        }

        [DescriptionAttributeLocalized("InsertModeDescriptionTemplatePlugin"), TypeConverter(typeof(EnumTypeConverter)), DisplayNameAttributeLocalized("InsertModeTemplatePlugin"), CategoryAttributeLocalized("PrintItemTemplatePlugin")]
        public InsertModeFlags InsertMode
        {
            get
            {
                return this.insertMode;
            }
            set
            {
                if (string.IsNullOrEmpty(this.simpleText))
                {
                    this.insertMode = value;
                }
            }
        }

        [CategoryAttributeLocalized("PrintItemTemplatePlugin"), DisplayNameAttributeLocalized("DefaultValueTemplatePlugin"), DescriptionAttributeLocalized("DefaultValueDescriptionTemplatePlugin")]
        public string DefaultValue
        {
            get
            {
                return this.defaultValue;
            }
            set
            {
                if (string.IsNullOrEmpty(this.simpleText))
                {
                    this.defaultValue = value;
                }
            }
        }

        [Browsable(false)]
        public int Position { get; private set; }

        [Browsable(false)]
        public int PositionLength { get; set; }

        /// <summary>
        /// Names are the letters used in template strings: l fills the template from the left and r
        /// from the right.
        /// </summary>
        public enum FormattingDirectionFlags
        {
            [DescriptionAttributeLocalized("NoneTemplateMidedex")]
            None,
            [DescriptionAttributeLocalized("FromLeftToRightTemplateMidedex")]
            l,
            [DescriptionAttributeLocalized("FromRightToLeftTemplateMidedex")]
            r
        }

        /// <summary>
        /// With t the output is limited to the template, and with d value characters left over
        /// after the template are kept.
        /// </summary>
        public enum FormattingSizeFlags
        {
            [DescriptionAttributeLocalized("NoneTemplateMidedex")]
            None,
            [DescriptionAttributeLocalized("ByTemplateTemplateMidedex")]
            t,
            [DescriptionAttributeLocalized("ByDataTemplateMidedex")]
            d
        }

        /// <summary>
        /// Used only by right alignment: i appends the value, while o and None overwrite the end of
        /// the text built so far.
        /// </summary>
        public enum InsertModeFlags
        {
            [DescriptionAttributeLocalized("NoneTemplateMidedex")]
            None,
            [DescriptionAttributeLocalized("InsertTemplateMidedex")]
            i,
            [DescriptionAttributeLocalized("OverwriteTemplateMidedex")]
            o
        }
    }
}
