using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using Nevron.UI.WinForm.Controls;
using System.Windows.Forms;
using Lanlara.TemplateUnipos;

namespace Lanlara.TemplateMidedex
{
    /// <summary>
    /// 
    /// Class <b>Template</b>
    /// 
    /// Represents template. Can include one or more template blocks
    /// 
    /// </summary>
    public class Template
    {
        /// <summary>
        /// Create template by string
        /// </summary>
        /// <param name="text">Template string</param>
        public Template(string text)
        {
            Blocks = new List<TemplateBase>();
            Lines = new List<TemplateLine>();
            Parse(text);
        }

        /// <summary>
        /// Fill class values by template text
        /// </summary>
        /// <param name="text">Template text</param>
        private void Parse(string text)
        {
            if (!String.IsNullOrEmpty(text))
            {
                // Only "\r\n" separates lines; text using bare "\n" stays as one line and parses
                // as one template line.
                string[] lines = text.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                TemplateBlock currentBlock = null; //Current template block
                int level = 0; //Definite inner blocks  level
                foreach (string line in lines)
                {
                    if (TemplateBlockStartEnd.IsStartOfBlock(line)) //If new current block is found
                    {
                        // A start mark nests the new block inside the current one; it is linked to
                        // its parent only when its end mark is found.
                        currentBlock = (currentBlock == null) ? new TemplateBlock(line) : new TemplateBlock(line, currentBlock);
                        level++;
                    }    
                    else if (TemplateBlockStartEnd.IsEndOfBlock(line)) //End of current block
                    {
                        TemplateBlockStartEnd blockEnd = new TemplateBlockStartEnd(line);
                        // An end mark with no open block is dropped, so surplus end marks vanish
                        // when the text is written back.
                        if ((currentBlock != null) && (currentBlock.Parent == null)) //If block have no parent
                        {
                            currentBlock.BlockEnd = blockEnd;
                            Blocks.Add(currentBlock);
                            currentBlock = null;
                            level--;
                        }
                        else if (currentBlock != null) //Block have parent
                        {
                            currentBlock.BlockEnd = blockEnd;
                            currentBlock.Parent.LinesOrBlocks.Add(currentBlock);
                            currentBlock = currentBlock.Parent;
                            level--;
                        }
                    }    
                    else //Filling current block
                    {
                        // Before the first block, the first plain line starts an implicit block
                        // without a start mark. Its own constructor adds that line, so it is not
                        // added again here.
                        TemplateLine currentLine = new TemplateLine(line);
                        if (currentBlock != null)
                        {
                            currentLine.Block = currentBlock;
                            currentBlock.LinesOrBlocks.Add(currentLine);
                        }
                        else //If there is no block where beginning of template
                        {
                            currentBlock = new TemplateBlock(line);
                        }    
                    }

                }
                if (currentBlock != null) //If something left
                {
                    // Every unclosed level is folded into its parent, so the outermost block
                    // reaches Blocks with all the blocks left open inside it.
                    while ((currentBlock.Parent != null) && (level > 0)) //If there is template block without end
                    {
                        currentBlock.Parent.LinesOrBlocks.Add(currentBlock);
                        currentBlock = currentBlock.Parent;
                    }
                    Blocks.Add(currentBlock);
                }

                // Lines is rebuilt in document order, depth first, and the preview index mapping
                // below relies on that order.
                FillLines(Blocks); //Filling other lines (not only of "Block" type"
            }
        }

        /// <summary>
        /// Fill Lines with values from Blocks
        /// </summary>
        /// <param name="blocks">Blocks where values will be took from</param>
        private void FillLines(List<TemplateBase> blocks)
        {
            foreach (TemplateBase block in blocks)
            {
                if (block is TemplateBlock)
                {
                    FillLines(((TemplateBlock)block).LinesOrBlocks);
                }
                else
                {
                    Lines.Add((TemplateLine)block);
                }            
            }
        }

        /// <summary>
        /// Returns current template text
        /// </summary>
        /// <returns>Current template text</returns>
        public string GetTemplateText()
        {
            StringBuilder templateText = new StringBuilder();
            foreach (TemplateBase block in Blocks)
            {
                templateText.Append(block.GetTemplateText());
            }
            // This assumes the text ends with "\r\n" and drops those two characters; for example
            // "A\r\nB\r\n" becomes "A\r\nB".
            if (templateText.Length > 0) //Delete last line break
                templateText.Remove(templateText.Length - 2, 2);
            return templateText.ToString();
        }

        /// <summary>
        /// Fills template rich box (visual label) with text values
        /// </summary>
        /// <param name="templateRichTextBox">Template rich box (visual label)</param>
        public void PrintText(NRichTextBox templateRichTextBox)
        {
            Lanlara.Xml.ControlHelper.SuspendDrawing(templateRichTextBox);
            try
            {
                templateRichTextBox.Text = "";
                foreach(TemplateBase block in Blocks)
                {
                    // The last entry of Lines is handed down so the preview can tell which line
                    // gets no trailing line break.
                    if (Lines.Count > 0)
                    {
                        TemplateBlock tBlock = block as TemplateBlock;
                        if (tBlock != null)
                            tBlock.PrintText(templateRichTextBox, Lines[Lines.Count - 1]);
                    }
                }
            }
            finally
            {
                Lanlara.Xml.ControlHelper.ResumeDrawing(templateRichTextBox);
            }
        }

        /// <summary>
        /// Converts template rich box (visual label) line index to template line index
        /// </summary>
        /// <param name="rbIndex">template rich box (visual label) line index</param>
        /// <returns>Template line index</returns>
        public int RichBoxTextLineIndexToTemplateLineIndex(int rbIndex)
        {
            int curLine = 0;
            int curTemplateLine = 0;

            // Only lines of visible blocks count toward preview rows. Each line takes
            // NumberOfUsedLines rows, so with sizes 2 and 3, row 3 maps to line 1.
            for (int i = 0; i < Lines.Count; i++)
            {
                if ((Lines[i].Block!=null) && (Lines[i].Block.Visible))
                {
                    curLine += Lines[i].NumberOfUsedLines;
                    if (rbIndex < curLine)
                    {
                        curTemplateLine = i;
                        break;
                    }
                }
            }
            // A row beyond the last line returns 0, not an error.
            return curTemplateLine;
        }

        /// <summary>
        /// Converts template rich box (visual label) line index to real start line (rich box can be wrapped several lines)
        /// </summary>
        /// <param name="rbIndex">Template rich box (visual label) line index</param>
        /// <returns>Real start line</returns>
        public int RichBoxTextLineIndexNormalize(int rbIndex)
        {
            int curLine = 0;
            int trueStart = 0;

            for (int i = 0; i < Lines.Count; i++)
            {
                if ((Lines[i].Block != null) && (Lines[i].Block.Visible))
                {
                    curLine += Lines[i].NumberOfUsedLines;
                    if (rbIndex < curLine)
                    {
                        // This gives the first preview row of the wrapped line that holds rbIndex;
                        // with sizes 2 and 3, row 4 gives 2.
                        trueStart = curLine - Lines[i].NumberOfUsedLines;
                        break;
                    }
                }
            }
            return trueStart;
        }

        /// <summary>
        /// Add a new line
        /// </summary>
        /// <param name="currentLine">Line where new line will be placed</param>
        /// <param name="newLine">New line</param>
        public void AddLine(TemplateLine currentLine,TemplateLine newLine)
        {
            if (currentLine != null)
            {
                // The new line goes before currentLine in both the flat list and its block, so
                // both orders stay in step.
                Lines.Insert(Lines.IndexOf(currentLine), newLine);
                currentLine.Block.LinesOrBlocks.Insert(currentLine.Block.LinesOrBlocks.IndexOf(currentLine), newLine);
                newLine.Block = currentLine.Block;
            }
            else
            {
                Lines.Add(newLine);
                // With no current line, the line is added to the end of the last top-level block,
                // which must be a TemplateBlock; if there are no blocks, a block with no marks is
                // created.
                if (Blocks.Count>0)
                {
                    ((TemplateBlock)Blocks[Blocks.Count-1]).LinesOrBlocks.Add(newLine);
                    newLine.Block = (TemplateBlock)Blocks[Blocks.Count-1];
                }
                else
                {
                    TemplateBlock block = new TemplateBlock(false);
                    block.LinesOrBlocks.Add(newLine);
                    newLine.Block = block;
                    Blocks.Add(block);
                }
            }    
        }

        /// <summary>
        /// Remove line
        /// </summary>
        /// <param name="line">Line to remove</param>
        public void RemoveLine(TemplateLine line)
        {
            Lines.Remove(line);
            // Both Lines and the owning block are updated; removing from only one would leave the
            // preview and the saved text out of step.
            if (line.Block != null) line.Block.LinesOrBlocks.Remove(line);
        }

        /// <summary>
        /// Add a new block
        /// </summary>
        /// <param name="currentLine">Line where new block will be placed</param>
        /// <param name="newBlock">New block</param>
        public void AddBlock(TemplateLine currentLine, TemplateBlock newBlock)
        {
            // currentLine must not be null. Lines already inside newBlock are not added to Lines.
            TemplateBlock currentBlock = currentLine.Block;
            if (currentBlock != null)
            {
                newBlock.Parent = currentBlock;
                currentBlock.LinesOrBlocks.Insert(currentBlock.LinesOrBlocks.IndexOf(currentLine), newBlock);
            }
            else
            {
                Blocks.Add(newBlock);
            }
        }

        /// <summary>
        /// Create an add a new empty block 
        /// </summary>
        /// <param name="currentLine">line where new block will be placed</param>
        public void AddBlock(TemplateLine currentLine)
        {
            TemplateBlock currentBlock = (currentLine != null) ? currentLine.Block : null;
            // The new block is given start and end marks and a placeholder line, so it is never
            // empty and shows at once.
            TemplateBlock newBlock = new TemplateBlock(true);
            TemplateLine newLine = new TemplateLine("...");
            newBlock.LinesOrBlocks.Add(newLine);
            newLine.Block = newBlock;
            if (currentBlock != null)
            {
                newBlock.Parent = currentBlock;
                currentBlock.LinesOrBlocks.Insert(currentBlock.LinesOrBlocks.IndexOf(currentLine), newBlock);
                Lines.Insert(Lines.IndexOf(currentLine), newLine);
            }
            else
            {
                Blocks.Add(newBlock);
                if (currentLine != null)
                    Lines.Insert(Lines.IndexOf(currentLine), newLine);
                else
                    Lines.Add(newLine);
            }
        }

        /// <summary>
        /// Remove block
        /// </summary>
        /// <param name="block">Block that will be removed</param>
        public void RemoveBlock(TemplateBlock block)
        {
            if (block != null)
            {
                // The loop runs backwards because RemoveLine shrinks Lines. Lines of nested
                // blocks are removed as well.
                for (int i = Lines.Count - 1; i >= 0; i--)
                {
                    if (IsInBlock(Lines[i].Block, block)) RemoveLine(Lines[i]);
                }
                if (block.Parent != null)
                    block.Parent.LinesOrBlocks.Remove(block);
                else
                    Blocks.Remove(block);
            }
        }

        /// <summary>
        /// Check if a block is the given block or nested inside it
        /// </summary>
        private static bool IsInBlock(TemplateBlock inner, TemplateBlock block)
        {
            for (TemplateBlock b = inner; b != null; b = b.Parent)
            {
                if (b == block) return true;
            }
            return false;
        }

        /// <summary>
        /// Check if template syntax is correct
        /// </summary>
        /// <param name="text">Template text</param>
        /// <returns>If template syntax is correct</returns>
        public static bool CheckSyntax(string text)
        {
            bool ret = true;
            if (!String.IsNullOrEmpty(text))
            {
                string[] lines = text.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                int level = 0; //Definite inner blocks  level
                foreach (string line in lines)
                {
                    if (TemplateBlockStartEnd.IsStartOfBlock(line)) //If new current block is found
                    {
                        level++;
                    }
                    else if (TemplateBlockStartEnd.IsEndOfBlock(line)) //End of current block
                    {
                        level--;
                    }
                }
                // Surplus end marks give a negative level, which still passes; only unclosed
                // blocks fail.
                if (level > 0)
                    ret = false;

            }
            return ret;
        }

        /// <summary>
        /// Gets or sets list of template blocks
        /// </summary>
        [Browsable(false)]
        public List<TemplateBase> Blocks { get; set; }

        /// <summary>
        /// Gets or sets list of individual template lines 
        /// </summary>
        [Browsable(false)]
        public List<TemplateLine> Lines { get; set; }
   
    }
}
