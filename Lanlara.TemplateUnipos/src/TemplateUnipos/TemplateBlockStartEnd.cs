using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Drawing.Design;
using Lanlara.Xml;
using Lanlara.TemplateMidedex;

namespace Lanlara.TemplateUnipos
{
    [CategoryAttributeLocalized("MiscTemplateUnipos")]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class TemplateBlockStartEnd : TemplateBase
    {
        public enum BlockStartEndType
        {
            Start,
            End
        }

        /// <summary>
        /// Parts in source order. GetTemplateText writes only from this list, so the rule
        /// properties affect output only through the entries they share with it.
        /// </summary>
        [Browsable(false)]        
        public List<TemplateBase> PartsOfBlock
        {
            get;
            set;
        }

        [DescriptionAttributeLocalized("ConditionBlockDescriptionTemplatePlugin")]
        [DisplayNameAttributeLocalized("ConditionBlockTemplatePlugin")]
        [Editor(typeof(ConditionsDropDownEditor), typeof(UITypeEditor))]
        public TemplateLineProperty.ConditionFlags Condition
        {
            get;
            set;
        }

        [DescriptionAttributeLocalized("LoopConditionDescriptionTemplatePlugin")]
        [DisplayNameAttributeLocalized("LoopConditionTemplatePlugin")]
        public TemplateBlockLoopCondition LoopCondition
        {
            get;
            set;
        }

        [DisplayNameAttributeLocalized("MathConditionTemplatePlugin")]
        [DescriptionAttributeLocalized("MathConditionDescriptionTemplatePlugin")]
        public TemplateBlockMathCondition MathCondition
        {
            get;
            set;
        }

        [Browsable(false)]
        public bool Visible
        {
            get
            {
                // Condition is never null here, since the type is created with new; the math check
                // always passes.
                bool visible = true;

                // The line is hidden when the print rule fails, or else when the math condition
                // fails. LoopCondition plays no part in visibility.
                if (Condition != null && !TemplateLineProperty.IsPrint(Condition))
                {
                    visible = false;
                }
                else if (MathCondition != null && !MathCondition.Check())
                {
                    visible = false;
                }
                
                return visible;
            }
        }        

        public TemplateBlockStartEnd(BlockStartEndType type)
        {
            PartsOfBlock = new List<TemplateBase>();

            switch (type)
            {
                case BlockStartEndType.Start:
                    PartsOfBlock.Add(new TemplateBlockSimpleText("/**"));
                    break;

                case BlockStartEndType.End:
                    PartsOfBlock.Add(new TemplateBlockSimpleText("**/"));
                    break;
            }
        }

        public TemplateBlockStartEnd(string line)
        {
            PartsOfBlock = new List<TemplateBase>();

            // The result of Parse is ignored. A line with neither marker leaves PartsOfBlock
            // empty, so GetTemplateText returns "".
            Parse(line);
        }

        protected override bool Parse(string line)
        {
            if (IsStartOfBlock(line))
            {                
                int pos = line.IndexOf("/**", StringComparison.OrdinalIgnoreCase);
                if (pos > 0)
                {
                    PartsOfBlock.Add(new TemplateBlockSimpleText(line.Substring(0, pos)));
                }
                PartsOfBlock.Add(new TemplateBlockSimpleText("/**"));
                pos += 3;

                StringBuilder currentText = new StringBuilder();
                for (; pos < line.Length; pos++)
                {
                    switch (line[pos])
                    {
                        case '{':

                            // Pending plain text is flushed before the token, so the parts keep
                            // their source order.
                            if (currentText.Length > 0)
                            {
                                PartsOfBlock.Add(new TemplateBlockSimpleText(currentText.ToString()));
                                currentText.Clear();
                            }

                            //     Getting the string:
                            string s = "";
                            pos++;
                            // Stops on '}' or at the end of the line. pos is left on the '}', and
                            // the outer loop's pos++ steps past it. Without a '}', pos ends equal
                            // to line.Length.
                            for (; pos < line.Length && line[pos] != '}'; pos++)
                            {
                                s += line[pos];
                            }                                                        

                            //     Checking the string on conditions:
                            if (TemplateLineProperty.IsCondition(s))
                            {
                                // Each condition token creates a new flags object holding one
                                // entry. With several such tokens, Condition keeps only the last
                                // one, while every one of them stays in PartsOfBlock.
                                Condition = new TemplateLineProperty.ConditionFlags();
                                bool? isModifier = null;
                                string id;

                                // "{?[id]}" has no modifier (null); otherwise the second character
                                // is taken as '+' or not and the id starts at index 2.
                                if (s[1] == '[')
                                {
                                    id = s.Substring(1).Trim(new char[] { '[', ']' });
                                }
                                else
                                {
                                    isModifier = s[1] == '+';
                                    id = s.Substring(2).Trim(new char[] {'[', ']'});
                                }

                                Condition.Conditions.Add(new Pair<Condition, bool?>(new Condition(id,
                                    Lanlara.TemplateUnipos.Condition.GetConditionDescription(id), ""),
                                      isModifier));
                                PartsOfBlock.Add(Condition);
                            }
                            else if (TemplateBlockLoopCondition.IsLoopCondition(s))
                            {
                                // The whole token, "L" included, goes to the loop parser. If it
                                // has fewer than three parts, its conditions stay null, it writes
                                // "", and GetTemplateText then leaves it out.
                                LoopCondition = new TemplateBlockLoopCondition(s);
                                PartsOfBlock.Add(LoopCondition);
                            }
                            else if (TemplateBlockMathCondition.IsMathCondition(s))
                            {
                                // Checked after the loop test, so a token that passes both tests
                                // becomes a loop condition.
                                MathCondition = new TemplateBlockMathCondition(s);
                                PartsOfBlock.Add(MathCondition);
                            }
                            else
                            {
                                TemplateBlockSimpleText lineT;
                                // An unclosed brace is written back without a '}', so the source
                                // text comes out as it went in.
                                if (pos < line.Length)
                                {
                                    lineT = new TemplateBlockSimpleText(String.Format("{{{0}}}", s));
                                }
                                else
                                {
                                    lineT = new TemplateBlockSimpleText(String.Format("{{{0}", s));
                                }
                                PartsOfBlock.Add(lineT);
                            }

                            break;
                        default:
                            // Characters outside braces, a stray '}' included, collect into the
                            // current text part.
                            currentText.Append(line[pos]);
                            break;
                    }
                }

                // Flushes any text after the last token so it is not lost.
                if (currentText.Length > 0)
                {
                    PartsOfBlock.Add(new TemplateBlockSimpleText(currentText.ToString()));
                }

                return true;
            }
            else if (IsEndOfBlock(line))
            {
                PartsOfBlock.Add(new TemplateBlockSimpleText(line));

                return true;
            }            

            // Reached only when the line has neither marker; nothing is added to the parts.
            return false;
        }

        public override string GetTemplateText()
        {
            StringBuilder text = new StringBuilder();
            
            foreach (TemplateBase item in PartsOfBlock)
            {                
                string s = item.GetTemplateText();

                if (!string.IsNullOrEmpty(s))
                {
                    // Rule parts are wrapped in braces again when written; text parts are written
                    // as they are, and parts with empty text are skipped.
                    text.AppendFormat(item is TemplateBlockSimpleText ? "{0}" : "{{{0}}}", s);
                }
            }

            return text.ToString();
        }

        public override bool GetText(ref string result)
        {
            // Appends nothing to result, so block markers produce no printed text.
            return true;
        }

        public static bool IsStartOfBlock(string line)
        {
            return line.IndexOf("/**", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool IsEndOfBlock(string line)
        {
            return line.IndexOf("**/", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public override string ToString()
        {
            return "";
        }
    }
}
