using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using Nevron.UI.WinForm.Controls;
using Lanlara.TemplateUnipos;

namespace Lanlara.TemplateMidedex
{
    /// <summary>
    /// 
    /// Class <b>TemplateBlock</b>
    /// 
    /// Represents template block. Can include one or more template lines or blocks (inner blocks)
    /// 
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    [Lanlara.Xml.CategoryAttributeLocalized("MiscTemplateMidedex")]
    public class TemplateBlock : TemplateBase
    {
        /// <summary>
        /// Created empty template block
        /// </summary>
        /// <param name="signatureNeeded">Create or not block start/end mark</param>
        public TemplateBlock(bool signatureNeeded)
        {
            // The list is always created so callers can add to it without a null check; a block
            // built with false has no start or end mark and writes only its lines.
            LinesOrBlocks = new List<TemplateBase>();
            if (signatureNeeded)
            {
                BlockStart = new TemplateBlockStartEnd(TemplateBlockStartEnd.BlockStartEndType.Start);
                BlockEnd = new TemplateBlockStartEnd(TemplateBlockStartEnd.BlockStartEndType.End);
            }
        }

        /// <summary>
        /// Created template block based on string
        /// </summary>
        /// <param name="line">String template block will be based on</param>
        public TemplateBlock(string line)
        {
            LinesOrBlocks = new List<TemplateBase>();
            Parse(line);
        }

        /// <summary>
        /// Creates template block based on string and blocks (used only for parsing)
        /// </summary>
        /// <param name="line">String template block will be based on</param>
        /// <param name="block">Parent block</param>
        public TemplateBlock(string line, TemplateBlock block)
        {
            LinesOrBlocks = new List<TemplateBase>();
            Parent = block;
            Parse(line);
        }

        /// <summary>
        /// Parse and fill variables depends on line structure
        /// </summary>
        /// <param name="line">Line to parse</param>
        /// <returns>If success</returns>
        protected override bool Parse(string line)
        {
            // One call handles one line: a start or end mark replaces the stored mark, and any
            // other line becomes a child line of this block.
            if (TemplateBlockStartEnd.IsStartOfBlock(line)) //If block start
            {
                BlockStart = new TemplateBlockStartEnd(line);
            }
            else if (TemplateBlockStartEnd.IsEndOfBlock(line)) //If block end
            {
                BlockEnd = new TemplateBlockStartEnd(line);
            }
            else //Line in block
            {
                TemplateLine lineTemplate = new TemplateLine(line) { Block = this };
                LinesOrBlocks.Add(lineTemplate);
            }
            return true;
        }

        /// <summary>
        /// Returns template block text
        /// </summary>
        /// <returns>Text</returns>
        public override string GetTemplateText()
        {
            StringBuilder templateText = new StringBuilder();

            // Each mark adds its own "\r\n", while child lines are expected to carry theirs, so
            // the text joins without extra separators.
            if (BlockStart != null)
            {
                templateText.Append(BlockStart.GetTemplateText());
                templateText.Append("\r\n");
            }

            foreach (TemplateBase l in LinesOrBlocks)
            {
                templateText.Append(l.GetTemplateText());
            }

            if (BlockEnd != null)
            {
                templateText.Append(BlockEnd.GetTemplateText());
                templateText.Append("\r\n");
            }

            return templateText.ToString();
        }

        /// <summary>
        /// Fills result string with chars from current block lines
        /// </summary>
        /// <param name="result">Result string</param>
        /// <returns>If success</returns>
        public override bool GetText(ref string result)
        {
            // A hidden block returns false without touching result, so its lines add nothing to
            // the rendered text.
            bool ret = Visible;
            if (Visible)
            {
                foreach (TemplateBase l in LinesOrBlocks)
                {
                    // The &= runs every child even after a failure, so result still gets the text
                    // of the later lines.
                    ret &= l.GetText(ref result);
                }
            }
            return ret;
        }

        /// <summary>
        /// Fills template rich text box (visual label) with text lines
        /// </summary>
        /// <param name="templateRichTextBox">Rich text box (visual label)</param>
        /// <param name="lastLine">Last template line (for checking by placing a new line)</param>
        public void PrintText(NRichTextBox templateRichTextBox, TemplateLine lastLine)
        {
            if (Visible)
            {
                // lastLine is passed down unchanged so only the single line that is last in the
                // whole template is flagged, however deep it sits.
                foreach (TemplateBase block in LinesOrBlocks)
                {
                    if (block is TemplateBlock)
                    {
                        ((TemplateBlock)block).PrintText(templateRichTextBox, lastLine);
                    }
                    else if (block is TemplateLine)
                    {
                        ((TemplateLine)block).PrintText(templateRichTextBox, block == lastLine);
                    }
                }
            }
        }

        /// <summary>
        /// Currently not used
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return "";
        }

        /// <summary>
        /// Gets or sets list of inner template blocks or lines
        /// </summary>
        [Browsable(false)]    
        public List<TemplateBase> LinesOrBlocks { get; set; }

        /// <summary>
        /// Gets or sets parent block
        /// </summary>
        [Browsable(false)]        
        public TemplateBlock Parent { get; set; }

        /// <summary>
        /// Gets if block is visible
        /// </summary>
        [Browsable(false)]        
        public bool Visible
        {
            get
            {
                // A block with no start mark, such as the implicit top block, is always visible.
                return BlockStart == null || BlockStart.Visible;
            }
        }

        /// <summary>
        /// Gets or sets start mark of block, eg *SBIOSBEGIN
        /// </summary>
        [Xml.DescriptionAttributeLocalized("StartBlockDescriptionTemplatePlugin")]
        [Xml.DisplayNameAttributeLocalized("StartBlockTemplatePlugin")]
        public TemplateBlockStartEnd BlockStart { get; set; }

        /// <summary>
        /// Gets or sets end mark of block, eg *SBIOSEND
        /// </summary>
        [Browsable(false)]        
        public TemplateBlockStartEnd BlockEnd { get; set; }

    }
}
