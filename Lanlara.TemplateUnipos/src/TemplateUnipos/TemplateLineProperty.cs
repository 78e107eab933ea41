/*
 * Holds the print attributes of one template line and writes them back out as template text; the
 * attributes come either from short rule codes passed to Parse one at a time or from edits in a
 * property grid. Each Parse case sets a property and usually registers that property's print
 * handler in printOrder, and SetMathCondition registers the math condition the same way.
 * GetTemplateText runs the registered handlers first, in the order they were registered, then runs
 * every other handler from defaultPrintOrder, and each handler writes output only when its
 * property holds a non-default value. The nested ConditionFlags keeps the line's condition list,
 * and IsPrint checks that list against the current condition values.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Lanlara.Xml;
using System.ComponentModel;
using Lanlara.TemplateMidedex;

namespace Lanlara.TemplateUnipos
{
    /// <summary>
    /// Uses ExpandableObjectConverter so a property grid shows it as an expandable entry with one
    /// child row per browsable property; the per-property TypeConverter attributes control how each
    /// row is displayed and edited.
    /// </summary>
    [CategoryAttributeLocalized("MiscTemplateUnipos")]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class TemplateLineProperty : TemplateBase
    {
        /// <summary>
        /// These markers are appended whole, carets included, by the boolean print handlers; for
        /// example, NormalHeight set to true adds ^NH^ to the template text.
        /// </summary>
        public const string NormalHeightAttrName = "^NH^";
        public const string InversedPrintAttrName = "^NP^";
        public const string DoubleHeightAttrName = "^DH^";
        public const string DoubleWidthAttrName = "^DW^";
        public const string HalfDoubleHeightAttrName = "^HH^";
    #region External interface
        /// <summary>
        /// The constructor sets this, and Parse and PrintConditions read it without a null check.
        /// If it is assigned null, a 'C' rule makes Parse return false, and GetTemplateText throws
        /// because PrintConditions is always run.
        /// </summary>
        [DescriptionAttributeLocalized("ConditionsDescriptionTemplatePlugin")]
        [CategoryAttributeLocalized("PrintLineTemplatePlugin")]
        [Editor(typeof(ConditionsDropDownEditor), typeof(System.Drawing.Design.UITypeEditor))]
        [DisplayNameAttributeLocalized("ConditionsTemplatePlugin")]
        public ConditionFlags Conditions { get; set; }

        [DescriptionAttributeLocalized("AlignDescriptionTemplatePlugin")]
        [TypeConverter(typeof(EnumTypeConverter))]
        [DisplayNameAttributeLocalized("AlignTemplatePlugin")]
        [CategoryAttributeLocalized("PrintLineTemplatePlugin")]
        public AlignFlags Align { get; set; }

        /// <summary>
        /// PrintMaxLineWidth writes this only when it is above zero, padded to two digits, so 5
        /// becomes M05.
        /// </summary>
        [CategoryAttributeLocalized("PrintLineTemplatePlugin")]
        [DisplayNameAttributeLocalized("MaxLineWidthTemplatePlugin")]
        [DescriptionAttributeLocalized("MaxLineWidthDescriptionTemplatePlugin")]
        public int MaxLineWidth { get; set; }

        /// <summary>
        /// Null means no logo; PrintLogo writes ^G[id]^ only for a non-null value.
        /// </summary>
        [TypeConverter(typeof(PossibleConditionsTypeConverter))]
        [CategoryAttributeLocalized("PrintLineTemplatePlugin")]
        [DisplayNameAttributeLocalized("LogoTemplatePlugin")]
        [DescriptionAttributeLocalized("LogoDescriptionTemplatePlugin")]
        public Condition Logo { get; set; }

        /// <summary>
        /// Written as ^F[n]^ only when above zero, so zero or a negative count adds nothing.
        /// </summary>
        [DisplayNameAttributeLocalized("LineFeedTemplatePlugin")]
        [CategoryAttributeLocalized("PrintLineTemplatePlugin")]
        [DescriptionAttributeLocalized("LineFeedDescriptionTemplatePlugin")]
        public int LineFeed { get; set; }

        /// <summary>
        /// None writes nothing; any other value is written as its number, so width32 gives ^S[32]^.
        /// </summary>
        [DisplayNameAttributeLocalized("PrinterWidthTemplatePlugin")]
        [TypeConverter(typeof(EnumTypeConverter))]
        [DescriptionAttributeLocalized("PrinterWidthDescriptionTemplatePlugin")]
        [CategoryAttributeLocalized("PrintLineTemplatePlugin")]
        public PrinterWidthFlags PrinterWidth { get; set; }

       [DisplayNameAttributeLocalized("NormalHeightTemplatePlugin")]
        [CategoryAttributeLocalized("PrintLineTemplatePlugin")]
        [TypeConverter(typeof(BooleanTypeConverter))]
        [DescriptionAttributeLocalized("NormalHeightDescriptionTemplatePlugin")]
        public bool NormalHeight { get; set; }

        [CategoryAttributeLocalized("PrintLineTemplatePlugin")]
        [TypeConverter(typeof(BooleanTypeConverter))]
        [DescriptionAttributeLocalized("InversedPrintDescriptionTemplatePlugin")]
        [DisplayNameAttributeLocalized("InversedPrintTemplatePlugin")]
        public bool InversedPrint { get; set; }

        [DescriptionAttributeLocalized("DoubleHeightDescriptionTemplatePlugin")]
        [TypeConverter(typeof(BooleanTypeConverter))]
        [DisplayNameAttributeLocalized("DoubleHeightTemplatePlugin")]
        [CategoryAttributeLocalized("PrintLineTemplatePlugin")]
        public bool DoubleHeight { get; set; }

        [DisplayNameAttributeLocalized("DoubleWidthTemplatePlugin")]
        [TypeConverter(typeof(BooleanTypeConverter))]
        [DescriptionAttributeLocalized("DoubleWidthDescriptionTemplatePlugin")]
        [CategoryAttributeLocalized("PrintLineTemplatePlugin")]
        public bool DoubleWidth { get; set; }

        /// <summary>
        /// Browsable(false) hides this from the property grid, but Parse still sets it from an "HH"
        /// rule and GetTemplateText still writes it.
        /// </summary>
        [DisplayNameAttributeLocalized("HalfDoubleHeightTemplatePlugin")]
        [DescriptionAttributeLocalized("HalfDoubleHeightDesciptionTemplatePlugin")]
        [Browsable(false)]
        [CategoryAttributeLocalized("PrintLineTemplatePlugin")]
        [TypeConverter(typeof(BooleanTypeConverter))]
        public bool HalfDoubleHeight { get; set; }

        /// <summary>
        /// Null skips the marker, but an empty string is still written, as ^I[]^.
        /// </summary>
        [DescriptionAttributeLocalized("PictureDescriptionTemplatePlugin")]
        [CategoryAttributeLocalized("PrintLineTemplatePlugin")]
        [DisplayNameAttributeLocalized("PictureTemplatePlugin")]
        public string Picture { get; set; }

        [TypeConverter(typeof(EnumTypeConverter))]
        [DescriptionAttributeLocalized("FontForLineDescriptionTemplatePlugin")]
        [CategoryAttributeLocalized("PrintLineTemplatePlugin")]
        [DisplayNameAttributeLocalized("FontForLineTemplatePlugin")]
        public FontForLineType FontForLine { get; set; }

        /// <summary>
        /// Written inside braces, and only when its MathUnparsed text is non-empty.
        /// </summary>
        [DescriptionAttributeLocalized("MathConditionDescriptionTemplatePlugin")]
        [DisplayNameAttributeLocalized("MathConditionTemplatePlugin")]
        public TemplateBlockMathCondition MathCondition { get; set; }

        /// <summary>
        /// defaultPrintOrder lists each handler once and serves as the fallback order for every
        /// property that Parse or SetMathCondition did not register.
        /// </summary>
        public TemplateLineProperty()
        {
            // Needed because Parse and PrintConditions use Conditions.Conditions directly.
            Conditions = new ConditionFlags();
            defaultPrintOrder = new UniqueList<PrintFunctionHandler>
                {
                    PrintMathCondition,
                    PrintConditions,
                    PrintMaxLineWidth,
                    PrintLogo,
                    PrintLineFeed,
                    PrintPrinterWidth,
                    PrintNormalHeight,
                    PrintInversedPrint,
                    PrintDoubleHeight,
                    PrintDoubleWidth,
                    PrintHalfDoubleHeight,
                    PrintPicture,
                    PrintFontForLine
                };
        }
        
        /// <summary>
        /// Public entry to the protected Parse, taking one rule code per call. A false result does
        /// not always mean nothing changed: for an unsupported 'S' or 'P' value the handler is
        /// still registered.
        /// </summary>
        public bool SetRule(string rule)
        {
            return Parse(rule);
        }

        /// <summary>
        /// Registering the handler here makes the math condition print at its registration
        /// position, relative to any rules parsed before or after it.
        /// </summary>
        public void SetMathCondition(string mathCondition)
        {
            MathCondition = new TemplateBlockMathCondition(mathCondition);
            printOrder.Add(PrintMathCondition);
        }

        /// <summary>
        /// The numeric values are the ones read from 'P' rules and written as ^P[n]^; Parse accepts
        /// only 0 to 3.
        /// </summary>
        public enum FontForLineType
        {
            [DescriptionAttributeLocalized("NoneTemplateUnipos")]
            None = 0,
            [DescriptionAttributeLocalized("FontDefaultTemplateUnipos")]
            Default = 1,
            [DescriptionAttributeLocalized("Font8x14TemplateUnipos")]
            F8x14 = 2,
            [DescriptionAttributeLocalized("Font16x16TemplateUnipos")]
            F16x16 = 3
        }

        /// <summary>
        /// The numeric values are the numbers read from 'S' rules and written as ^S[n]^; Parse
        /// accepts only 24, 32 and 42.
        /// </summary>
        public enum PrinterWidthFlags
        {
            [DescriptionAttributeLocalized("NoneTemplateUnipos")]
            None = 0,
            [DescriptionAttributeLocalized("Width24TemplateUnipos")]
            width24 = 24,
            [DescriptionAttributeLocalized("Width32TemplateUnipos")]
            width32 = 32,
            [DescriptionAttributeLocalized("Width42TemplateUnipos")]
            width42 = 42
        }

        /// <summary>
        /// Holds the line's conditions as pairs of a condition and an expectation. Null in Second
        /// means a plain C[id] rule, true means C+[id] and false means C-[id]; IsPrint interprets
        /// these expectations.
        /// </summary>
        public class ConditionFlags : TemplateBase
        {
            #region External interface

            public ConditionFlags()
            {
                Conditions = new List<Pair<Condition, bool?>>();
            }

            /// <summary>
            /// Does nothing and always succeeds; entries are added by the outer class's Parse,
            /// straight into Conditions.
            /// </summary>
            protected override bool Parse(string text)
            {
                return true;
            }

            /// <summary>
            /// Writes the pairs back in rule form without enclosing braces, so (A, true) followed
            /// by (B, null) gives C+[A]C[B].
            /// </summary>
            public override string GetTemplateText()
            {
                StringBuilder sb = new StringBuilder();
                foreach (Pair<Condition, bool?> condition in Conditions)
                {
                    sb.AppendFormat("C{0}[{1}]", condition.Second.HasValue ? condition.Second.Value ? "+" : "-" : "", condition.First.ID);
                }
                return sb.ToString();
            }

            /// <summary>
            /// Leaves result unchanged and always reports success.
            /// </summary>
            public override bool GetText(ref string result)
            {
                return true;
            }

            /// <summary>
            /// Lists only the IDs, each followed by a semicolon, so two entries A and B give "A;B;"
            /// and an empty list gives "".
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                foreach (Pair<Condition, bool?> condition in Conditions)
                {
                    sb.Append(condition.First.ID);
                    sb.Append(";");
                }
                return sb.ToString();
            }

            /// <summary>
            /// The clone gets a new list filled from the current one, so adding or removing entries
            /// on the clone leaves this list as it is.
            /// </summary>
            public ConditionFlags Clone()
            {
                ConditionFlags conditions = new ConditionFlags
                                                {
                                                    Conditions = new List<Pair<Condition, bool?>>(Conditions)
                                                };
                return conditions;
            }

            public List<Pair<Condition, bool?>> Conditions { get; set; }
            #endregion
        }
        #endregion

        #region Internal classes, enum, interface
        /// <summary>
        /// Every handler appends its own fragment to the one builder that GetTemplateText passes to
        /// each handler in turn.
        /// </summary>
        private delegate void PrintFunctionHandler(StringBuilder sb);

        private enum PrintOrderType
        {
            MathCondition,
            MaxLineWidth,
            Logo,
            LineFeed,
            PrinterWidth,
            NormalHeight,
            InversedPrint,
            DoubleHeight,
            DoubleWidth,
            HalfDoubleHeight,
            Conditions,
            Picture,
            FontForLine
        }
        #endregion

        #region Public/protected methods
        /// <summary>
        /// Checks only the first character, so a bare "C" returns true even though Parse rejects
        /// it.
        /// </summary>
        public static bool IsCondition(string rule)
        {
            return !string.IsNullOrEmpty(rule) && rule[0] == 'C';
        }

        /// <summary>
        /// Returns true for any non-empty text whose first character is not '[', including "C[A]".
        /// </summary>
        public static bool IsUnknownCondition(string rule)
        {
            return !string.IsNullOrEmpty(rule) && rule[0] != '[';
        }

        /// <summary>
        /// Returns true only when every pair passes, and an empty list returns true. The value of
        /// each pair's condition is looked up again by ID rather than taken from the stored
        /// Condition, which Parse creates with an empty value.
        /// </summary>
        public static bool IsPrint(ConditionFlags conditions)
        {
            bool result = true;
            foreach (Pair<Condition, bool?> pair in conditions.Conditions)
            {
                Condition condition = Condition.GetConditionFromConditions(pair.First.ID);
                // A pair passes when the looked-up condition has a value and the expectation is
                // null or true, or when the condition is missing or empty and the expectation is
                // false. For example, (A, null) with A set to "x" passes, (A, false) with A
                // missing passes, and (A, null) with A missing fails.
                result = result && ((condition != null && !string.IsNullOrEmpty(condition.Value) && (pair.Second == null || pair.Second == true)) || ((condition == null || string.IsNullOrEmpty(condition.Value)) && pair.Second != null && pair.Second == false));
            }
            return result;
        }

        /// <summary>
        /// The first character picks the attribute. An empty or null rule returns false, and any
        /// exception, such as a non-numeric value in Convert.ToInt32 or Enum.Parse, is caught below
        /// and also returns false.
        /// </summary>
        protected override bool Parse(string rule)
        {
            bool result = true;
            try
            {
                if (!string.IsNullOrEmpty(rule))
                {
                    switch (rule[0])
                    {
                        case 'M':
                            // The code is 'M', two width digits and an optional align character
                            // at index 3. For example, "M12" keeps the align as None.
                            if (rule.Length > 3 || (rule.Length == 3 && char.IsDigit(rule[2])))
                            {
                                int width;
                                // If the two characters after 'M' are not a number, only the one
                                // at index 1 is used; a non-digit there throws and ends in false.
                                if (!int.TryParse(rule.Substring(1, 2), out width))
                                {
                                    width = Convert.ToInt32(rule.Substring(1, 1));
                                }
                                MaxLineWidth = width;
                                // Enum.Parse reads the single character at index 3. When it
                                // matches no AlignFlags name, Enum.Parse throws and Parse returns
                                // false, but by then MaxLineWidth has already been set.
                                Align = rule.Length > 3 ? (AlignFlags)Enum.Parse(typeof(AlignFlags), rule[3].ToString()) : AlignFlags.None;
                                printOrder.Add(PrintMaxLineWidth);
                            }
                            else
                            {
                                result = false;
                            }
                            break;
                        case 'G':
                            // Trim removes every leading and trailing bracket, so "G[5]" gives
                            // "5". The handler is registered whatever the lookup returns, and
                            // PrintLogo skips a null result.
                            string logoId = rule.Substring(1).Trim(new[] { '[', ']' });
                            Logo = Condition.GetConditionFromConditions(logoId);
                            printOrder.Add(PrintLogo);
                            break;
                        case 'F':
                            // Non-numeric text throws before LineFeed is assigned, so the old
                            // value stays and the handler is not registered.
                            LineFeed = Convert.ToInt32(rule.Substring(1).Trim(new[] { '[', ']' }));
                            printOrder.Add(PrintLineFeed);
                            break;
                        case 'S':
                            {
                                int width = Convert.ToInt32(rule.Substring(1).Trim(new[] { '[', ']' }));
                                switch (width)
                                {
                                    case (int)PrinterWidthFlags.width24:
                                        PrinterWidth = PrinterWidthFlags.width24;
                                        break;
                                    case (int)PrinterWidthFlags.width32:
                                        PrinterWidth = PrinterWidthFlags.width32;
                                        break;
                                    case (int)PrinterWidthFlags.width42:
                                        PrinterWidth = PrinterWidthFlags.width42;
                                        break;
                                    // An unsupported width, such as 40, leaves PrinterWidth
                                    // unchanged. The handler is still registered just after this
                                    // switch, so whatever value PrinterWidth already held is
                                    // printed at this position.
                                    default:
                                        result = false;
                                        break;
                                }
                                printOrder.Add(PrintPrinterWidth);
                                break;
                            }
                        case 'N':
                            // A bare "N" and any second character other than 'H' or 'P' both
                            // return false without changing anything.
                            if (rule.Length > 1)
                            {
                                switch (rule[1])
                                {
                                    case 'H':
                                        NormalHeight = true;
                                        printOrder.Add(PrintNormalHeight);
                                        break;
                                    case 'P':
                                        InversedPrint = true;
                                        printOrder.Add(PrintInversedPrint);
                                        break;
                                    default:
                                        result = false;
                                        break;
                                }
                            }
                            else
                            {
                                result = false;
                            }
                            break;
                        case 'D':
                            // Works like the 'N' case: "DH" sets DoubleHeight, "DW" sets
                            // DoubleWidth, and anything else returns false.
                            if (rule.Length > 1)
                            {
                                switch (rule[1])
                                {
                                    case 'H':
                                        DoubleHeight = true;
                                        printOrder.Add(PrintDoubleHeight);
                                        break;
                                    case 'W':
                                        DoubleWidth = true;
                                        printOrder.Add(PrintDoubleWidth);
                                        break;
                                    default:
                                        result = false;
                                        break;
                                }
                            }
                            else
                            {
                                result = false;
                            }
                            break;
                        case 'H':
                            // Only the exact prefix "HH" is accepted; characters after the second
                            // 'H' are ignored.
                            if (rule.Length > 1 && rule[1] == 'H')
                            {
                                HalfDoubleHeight = true;
                                printOrder.Add(PrintHalfDoubleHeight);
                            }
                            else
                            {
                                result = false;
                            }
                            break;
                        case 'C':
                            // "C[A]" gives condition A with a null expectation, "C+[A]" gives
                            // true, and "C-[A]" gives false.
                            if (rule.Length > 1)
                            {
                                string conditionId;
                                bool? condVal = null;
                                if (rule[1] == '[')
                                {
                                    conditionId = rule.Substring(1).Trim(new[] { '[', ']' });
                                }
                                else
                                {
                                    // Any character other than '+' at index 1 counts as false, so
                                    // "Cx[A]" is read the same as "C-[A]".
                                    condVal = rule[1] == '+';
                                    conditionId = rule.Substring(2).Trim(new[] { '[', ']' });
                                }
                                // The new Condition carries only the ID, a looked-up description
                                // and an empty value. Each 'C' rule appends one pair, so the same
                                // ID parsed twice appears twice.
                                Conditions.Conditions.Add(new Pair<Condition, bool?>(new Condition(conditionId, Condition.GetConditionDescription(conditionId), ""), condVal));
                                printOrder.Add(PrintConditions);
                            }
                            else
                            {
                                result = false;
                            }
                            break;
                        case 'I':
                            // A bare "I" sets Picture to an empty string, which PrintPicture
                            // writes as ^I[]^.
                            Picture = rule.Substring(1).Trim(new[] { '[', ']' });
                            printOrder.Add(PrintPicture);
                            break;
                        case 'P':
                            {
                                // Works like the 'S' case: an unsupported number returns false but
                                // still registers the handler, which then prints the previous
                                // FontForLine value.
                                int font = Convert.ToInt32(rule.Substring(1).Trim(new[] { '[', ']' }));
                                switch (font)
                                {
                                    case (int)FontForLineType.None:
                                        FontForLine = FontForLineType.None;
                                        break;
                                    case (int)FontForLineType.Default:
                                        FontForLine = FontForLineType.Default;
                                        break;
                                    case (int)FontForLineType.F8x14:
                                        FontForLine = FontForLineType.F8x14;
                                        break;
                                    case (int)FontForLineType.F16x16:
                                        FontForLine = FontForLineType.F16x16;
                                        break;
                                    default:
                                        result = false;
                                        break;
                                }
                                printOrder.Add(PrintFontForLine);
                            }
                            break;
                        default:
                            result = false;
                            break;
                    }
                }
                else
                {
                    result = false;
                }
            }
            catch
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Returning an empty string leaves the collapsed row of this object blank in a property
        /// grid.
        /// </summary>
        public override string ToString()
        {
            return "";
        }

        /// <summary>
        /// For example, after the rules "DW" and then "M12", the output starts with ^DW^^M12^. The
        /// unregistered handlers follow in default order, and each writes only if its property was
        /// set some other way, such as in the property grid.
        /// </summary>
        public override string GetTemplateText()
        {
            StringBuilder sb = new StringBuilder();
            // Holds the handlers not run yet; each registered handler is removed after it runs, so
            // the second loop does not write its fragment a second time.
            UniqueList<PrintFunctionHandler> unprintingResults = new UniqueList<PrintFunctionHandler>(defaultPrintOrder);
            foreach (PrintFunctionHandler handler in printOrder)
            {
                handler.Invoke(sb);
                unprintingResults.Remove(handler);
            }
            foreach (PrintFunctionHandler handler in unprintingResults)
            {
                handler.Invoke(sb);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Leaves result unchanged and always reports success.
        /// </summary>
        public override bool GetText(ref string result)
        {
            return true;
        }
        #endregion

        #region Private classes, delegates, consts and methods
        /// <summary>
        /// Set once in the constructor. It lists every handler, and its order decides where
        /// properties that were never registered appear in the output.
        /// </summary>
        private readonly UniqueList<PrintFunctionHandler> defaultPrintOrder;
        /// <summary>
        /// Grows as Parse and SetMathCondition register handlers; none of the methods here clear
        /// it.
        /// </summary>
        private readonly UniqueList<PrintFunctionHandler> printOrder = new UniqueList<PrintFunctionHandler>();

        private void PrintMathCondition(StringBuilder sb)
        {
            if (MathCondition != null && !string.IsNullOrEmpty(MathCondition.MathUnparsed))
            {
                sb.AppendFormat("{{{0}}}", MathCondition.GetTemplateText());
            }
        }

        /// <summary>
        /// Unlike ConditionFlags.GetTemplateText, this wraps each condition in braces, so (A,
        /// false) is written as {C-[A]}.
        /// </summary>
        private void PrintConditions(StringBuilder sb)
        {
            if (Conditions.Conditions.Count > 0)
            {
                foreach (Pair<Condition, bool?> condition in Conditions.Conditions)
                {
                    sb.AppendFormat("{{C{0}[{1}]}}", condition.Second.HasValue ? condition.Second.Value ? "+" : "-" : "", condition.First.ID);
                }
            }
        }

        /// <summary>
        /// Align is appended by its enum name, after the two-digit width and before the closing
        /// caret; with Align None, a width of 5 gives ^M05^.
        /// </summary>
        private void PrintMaxLineWidth(StringBuilder sb)
        {
            if (MaxLineWidth > 0)
            {
                sb.Append("^");
                sb.AppendFormat("M{0:D2}", MaxLineWidth);
                if (Align != AlignFlags.None)
                {
                    sb.Append(Align);
                }
                sb.Append("^");
            }
        }

        private void PrintLogo(StringBuilder sb)
        {
            if (Logo != null)
            {
                sb.AppendFormat("^G[{0}]^", Logo.ID);
            }
        }

        private void PrintLineFeed(StringBuilder sb)
        {
            if (LineFeed > 0)
            {
                sb.AppendFormat("^F[{0}]^", LineFeed);
            }
        }

        /// <summary>
        /// Casting to int writes the number, not the enum name, which is the form the 'S' case of
        /// Parse reads back.
        /// </summary>
        private void PrintPrinterWidth(StringBuilder sb)
        {
            if (PrinterWidth != PrinterWidthFlags.None)
            {
                sb.AppendFormat("^S[{0}]^", (int)PrinterWidth);
            }
        }

        private void PrintNormalHeight(StringBuilder sb)
        {
            if (NormalHeight)
            {
                sb.Append(NormalHeightAttrName);
            }
        }

        private void PrintInversedPrint(StringBuilder sb)
        {
            if (InversedPrint)
            {
                sb.Append(InversedPrintAttrName);
            }
        }

        private void PrintDoubleHeight(StringBuilder sb)
        {
            if (DoubleHeight)
            {
                sb.Append(DoubleHeightAttrName);
            }
        }

        private void PrintDoubleWidth(StringBuilder sb)
        {
            if (DoubleWidth)
            {
                sb.Append(DoubleWidthAttrName);
            }
        }

        private void PrintHalfDoubleHeight(StringBuilder sb)
        {
            if (HalfDoubleHeight)
            {
                sb.Append(HalfDoubleHeightAttrName);
            }
        }

        private void PrintPicture(StringBuilder sb)
        {
            if (Picture != null)
            {
                sb.AppendFormat("^I[{0}]^", Picture);
            }
        }

        /// <summary>
        /// Like PrintPrinterWidth, this writes the numeric value, so F8x14 gives ^P[2]^, the form
        /// the 'P' case of Parse reads back.
        /// </summary>
        private void PrintFontForLine(StringBuilder sb)
        {
            if (FontForLine != FontForLineType.None)
            {
                sb.AppendFormat("^P[{0}]^", (int)FontForLine);
            }
        }
        #endregion
    }
}
