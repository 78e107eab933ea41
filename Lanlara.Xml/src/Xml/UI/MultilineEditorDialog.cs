/*
 * Provides a modal multiline text editor that can hard-wrap its text at a user-chosen column and
 * draw guide lines over the text box. Typing an integer into the limit box sets limit. Pressing
 * Enter in that box, or leaving it, rewraps every line and passes the limit to CustomPaintTextBox,
 * which hooks the editor's window messages and paints two vertical lines after each WM_PAINT.
 * While a positive limit is set, an edit that pushes the caret's line past it splits that line.
 * Callers drive the dialog through CustomDialog: Value moves the text in and out, and DoModal
 * reports whether OK was chosen.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Nevron.UI.WinForm.Controls;
using Lanlara.ResourceLibrary;
using System.Drawing;
using System.Windows.Forms;
using Lanlara.Xml;

namespace Lanlara.Xml.UI
{
    public sealed class MultilineEditorDialog : LocalizableDialog, CustomDialog
    {
        private NTextBox editor;
        private readonly CustomPaintTextBox customTextBox;
        private Nevron.UI.WinForm.Controls.NButton ok;
        private Nevron.UI.WinForm.Controls.NButton cancel;
        private Label lineLimitLabel;
        private NTextBox lineLimitTextBox;
        private NDecorator NDecorator1;
        private NCheckBox showLinesCheckBox;
        /// <summary>
        /// Column limit for wrapping; 0 means no wrapping, and only positive parsed values are
        /// stored.
        /// </summary>
        private int limit = 0;

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.editor = new NTextBox();
            this.ok = new Nevron.UI.WinForm.Controls.NButton();
            this.cancel = new Nevron.UI.WinForm.Controls.NButton();
            this.NDecorator1 = new Nevron.UI.WinForm.Controls.NDecorator();
            this.showLinesCheckBox = new Nevron.UI.WinForm.Controls.NCheckBox();
            this.lineLimitLabel = new System.Windows.Forms.Label();
            this.lineLimitTextBox = new NTextBox();
            ((System.ComponentModel.ISupportInitialize)(this.NDecorator1)).BeginInit();
            this.NDecorator1.SuspendLayout();
            this.SuspendLayout();
            // 
            // editor
            // 
            this.editor.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.editor.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.editor.Location = new System.Drawing.Point(12, 4);
            this.editor.Multiline = true;
            this.editor.Name = "editor";
            this.editor.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.editor.Size = new System.Drawing.Size(458, 381);
            this.editor.TabIndex = 0;
            this.editor.TextChanged += new System.EventHandler(this.editor_TextChanged);
            this.editor.KeyDown += new System.Windows.Forms.KeyEventHandler(this.editor_KeyDown);
            // 
            // ok
            // 
            this.ok.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.ok.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.ok.Location = new System.Drawing.Point(314, 419);
            this.ok.Name = "ok";
            this.ok.Size = new System.Drawing.Size(75, 23);
            this.ok.TabIndex = 1;
            this.ok.Text = "%DialogOk%";
            this.ok.UseVisualStyleBackColor = false;
            // 
            // cancel
            // 
            this.cancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancel.Location = new System.Drawing.Point(395, 419);
            this.cancel.Name = "cancel";
            this.cancel.Size = new System.Drawing.Size(75, 23);
            this.cancel.TabIndex = 2;
            this.cancel.Text = "%DialogCancel%";
            this.cancel.UseVisualStyleBackColor = false;
            // 
            // NDecorator1
            // 
            this.NDecorator1.Controls.Add(this.showLinesCheckBox);
            this.NDecorator1.Controls.Add(this.lineLimitLabel);
            this.NDecorator1.Controls.Add(this.lineLimitTextBox);
            this.NDecorator1.Controls.Add(this.editor);
            this.NDecorator1.Controls.Add(this.cancel);
            this.NDecorator1.Controls.Add(this.ok);
            this.NDecorator1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.NDecorator1.Location = new System.Drawing.Point(0, 0);
            this.NDecorator1.Name = "NDecorator1";
            this.NDecorator1.Size = new System.Drawing.Size(482, 450);
            this.NDecorator1.TabIndex = 3;
            // 
            // showLinesCheckBox
            // 
            this.showLinesCheckBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.showLinesCheckBox.AutoSize = true;
            this.showLinesCheckBox.ButtonProperties.BorderOffset = 2;
            this.showLinesCheckBox.Enabled = false;
            this.showLinesCheckBox.Location = new System.Drawing.Point(12, 421);
            this.showLinesCheckBox.Name = "showLinesCheckBox";
            this.showLinesCheckBox.Size = new System.Drawing.Size(134, 17);
            this.showLinesCheckBox.TabIndex = 5;
            this.showLinesCheckBox.Text = "%ShowDelimiterLines%";
            this.showLinesCheckBox.TransparentBackground = true;
            this.showLinesCheckBox.UseVisualStyleBackColor = false;
            this.showLinesCheckBox.CheckedChanged += new System.EventHandler(this.showLinesCheckBox_CheckedChanged);
            // 
            // lineLimitLabel
            // 
            this.lineLimitLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lineLimitLabel.BackColor = System.Drawing.Color.Transparent;
            this.lineLimitLabel.Location = new System.Drawing.Point(74, 391);
            this.lineLimitLabel.Name = "lineLimitLabel";
            this.lineLimitLabel.Size = new System.Drawing.Size(208, 18);
            this.lineLimitLabel.TabIndex = 4;
            this.lineLimitLabel.Text = "%LineLimit%";
            this.lineLimitLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lineLimitTextBox
            // 
            this.lineLimitTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lineLimitTextBox.InputMode = Nevron.UI.WinForm.Controls.TextBoxInputMode.Integer;
            this.lineLimitTextBox.Location = new System.Drawing.Point(12, 391);
            this.lineLimitTextBox.Name = "lineLimitTextBox";
            this.lineLimitTextBox.Size = new System.Drawing.Size(56, 18);
            this.lineLimitTextBox.TabIndex = 3;
            this.lineLimitTextBox.TextChanged += new System.EventHandler(this.lineLimitTextBox_TextChanged);
            this.lineLimitTextBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.lineLimitTextBox_KeyDown);
            this.lineLimitTextBox.Leave += new System.EventHandler(this.lineLimitTextBox_Leave);
            // 
            // MultilineEditorDialog
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(482, 450);
            this.Controls.Add(this.NDecorator1);
            this.Name = "MultilineEditorDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            ((System.ComponentModel.ISupportInitialize)(this.NDecorator1)).EndInit();
            this.NDecorator1.ResumeLayout(false);
            this.NDecorator1.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        public MultilineEditorDialog() 
        {
            InitializeComponent();
            Localize();
            Icon = ResourceLibrary.ResourceLibrary.GetIcon("Lanlara.ResourceLibrary.Icons.edit.ico", new Size(16, 16));

            AllowLineLimit = true;

            editor.Select();
            // This must run after InitializeComponent, because the painter's constructor reads the
            // editor's size and window handle.
            customTextBox = new CustomPaintTextBox(editor);
        }

        public MultilineEditorDialog(string caption) : this()
        {
            this.Text = " " + caption;
        }

        #region CustomDialog Members

        string CustomDialog.Params
        {
            set { Text = value; }
        }

        XmlNodeCM CustomDialog.Node
        {
            // Node and Document are accepted and ignored by this dialog.
            set { }
        }

        string CustomDialog.Value 
        {
            get { return editor.Text; }
            set { editor.Text = value; }
        }

        public string ValueString
        {
            get { return editor.Text; }
        }

        XmlWithSchemaDocument CustomDialog.Document
        {
            set { }
        }

        bool CustomDialog.DoModal()
        {
            // Puts the caret at the start, so the dialog opens with no text selected.
            editor.Select(0,0);
            return ShowDialog() == DialogResult.OK;
        }

        #endregion

        /// <summary>
        /// Rewraps every line at limit columns and does nothing when limit is 0. A longer line
        /// keeps its first limit characters, and the rest is inserted as the next line, which the
        /// loop visits in turn. For example, with limit 3, 'abcdefg' becomes 'abc', 'defg', then
        /// 'abc', 'def', 'g'.
        /// </summary>
        private void ReformatText()
        {
            if (limit > 0)
            {
                int position = editor.SelectionStart;
                var lines = new List<string>(editor.Lines);
                for (int i = 0; i < lines.Count; i++)
                {
                    if (lines[i].Length > limit)
                    {
                        string auxLine = lines[i].Substring(limit);
                        lines[i] = lines[i].Substring(0, limit);
                        lines.Insert(i + 1, auxLine);
                    }
                }
                editor.Lines = lines.ToArray();
                // Restores the caret offset by two characters, the length of one CRLF break.
                editor.SelectionStart = position + 2; //+CRLF
                editor.SelectionLength = 0;
            }
        }
        
        /// <summary>
        /// Cuts s into consecutive pieces of at most limit characters; an empty string yields an
        /// empty array. With limit 4, 'abcdefghij' gives 'abcd', 'efgh', 'ij'. It needs limit &gt;
        /// 0, which its caller checks.
        /// </summary>
        private string[] SplitString(string s)
        {
            var strings = new List<string>();
            while (s.Length > 0)
            {
                if (s.Length > limit)
                {
                    strings.Add(s.Substring(0, limit));
                    s = s.Substring(limit);
                }
                else
                {
                    strings.Add(s);
                    s = string.Empty;
                }
            }

            return strings.ToArray();
        }

        /// <summary>
        /// Splits only the line that holds the caret; other over-long lines wait for ReformatText.
        /// Any exception is swallowed, leaving the text as it was typed.
        /// </summary>
        private void editor_TextChanged(object sender, EventArgs e)
        {
            try
            {
                if (limit > 0)
                {
                    // current line
                    int lineNumber = editor.GetLineFromCharIndex(editor.GetFirstCharIndexOfCurrentLine());
                    if (lineNumber < editor.Lines.Length && (editor.Lines[lineNumber].Length > limit))
                    {
                        int position = editor.SelectionStart;

                        // split line by parts
                        var lines = new List<string>(editor.Lines);
                        // The pieces are inserted after the original line and the original is then
                        // removed, so they take its place; with limit 5, 'hello world' becomes
                        // 'hello', ' worl', 'd'.
                        lines.InsertRange(lineNumber + 1, SplitString(lines[lineNumber]));
                        lines.RemoveAt(lineNumber);

                        editor.Lines = lines.ToArray();
                        editor.SelectionStart = position + 2; // +CRLF
                        editor.SelectionLength = 0;
                    }
                }
            }
            catch {}
        }

        private void lineLimitTextBox_TextChanged(object sender, EventArgs e)
        {
            try
            {
                // Blank or non-positive input gives 0. Text that Convert cannot parse throws, and
                // the catch also sets 0, so the checkbox is enabled only for a positive limit.
                limit = (!string.IsNullOrEmpty(lineLimitTextBox.Text) && Convert.ToInt32(lineLimitTextBox.Text) > 0) ? Convert.ToInt32(lineLimitTextBox.Text) : 0;
                showLinesCheckBox.Enabled = limit > 0;
            }
            catch
            {
                limit = 0;
                showLinesCheckBox.Enabled = false;
            }
        }

        /// <summary>
        /// Enter applies the limit: it rewraps the existing text first, then gives the new limit to
        /// the painter and redraws.
        /// </summary>
        private void lineLimitTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                ReformatText();
                
                customTextBox.LineLimit = limit;
                editor.Invalidate();
                customTextBox.DrawLines();
            }
        }

        private void showLinesCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            customTextBox.ShowLines = showLinesCheckBox.Checked;
            editor.Invalidate();
            customTextBox.DrawLines();
        }

        /// <summary>
        /// Leaving the box applies the limit in the same way as Enter.
        /// </summary>
        private void lineLimitTextBox_Leave(object sender, EventArgs e)
        {
            ReformatText();

            customTextBox.LineLimit = limit;
            editor.Invalidate();
            customTextBox.DrawLines();
        }

        private void editor_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Enter closes the dialog with OK, while plain Enter still inserts a line break.
            if (e.Control &&  e.KeyCode == Keys.Enter)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        public bool AllowLineLimit
        {
            // Reads only the checkbox; the setter shows or hides all three limit controls
            // together.
            get { return showLinesCheckBox.Visible; }
            set { showLinesCheckBox.Visible = lineLimitTextBox.Visible = lineLimitLabel.Visible = value; }
        }
    }

    /// <summary>
    /// Subclasses a text box's window to draw guide lines over it after the box paints itself. It
    /// draws a grey line at half the width of limit zeros and a pink line at the full width plus
    /// half a character. Nothing is drawn while center is 0 or ShowLines is false.
    /// </summary>
    public class CustomPaintTextBox : NativeWindow
    {
        #region Fields

        private const int WM_PAINT = 0x000F;

        private readonly TextBox parentTextBox;
        private readonly Bitmap bitmap;
        private readonly Graphics bufferGraphics;

        /// <summary>
        /// Half the measured pixel width of LineLimit zeros; a value of 0 turns drawing off.
        /// </summary>
        private int center;

        #endregion

        #region Implementation

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_PAINT)
            {
                // Invalidates the whole box before the default painting so every part is redrawn,
                // then draws the lines on top so they reappear after each repaint.
                parentTextBox.Invalidate(); // ensure full repain
                base.WndProc(ref m);

                CustomPaint();
            }
            else
            {
                base.WndProc(ref m);
            }
        }

        public CustomPaintTextBox(TextBox textBox)
        {
            parentTextBox = textBox;
            bitmap = new Bitmap(textBox.Width, textBox.Height);
            bufferGraphics = Graphics.FromImage(bitmap);
            bufferGraphics.Clip = new Region(textBox.ClientRectangle);
            // Routes the editor's messages through WndProc; OnHandleDestroyed releases this hook
            // when it is called.
            AssignHandle(textBox.Handle);
        }

        public void DrawLines()
        {
            if (center > 0 && ShowLines)
            {
                parentTextBox.Invalidate(); //ensure full repain
                CustomPaint();
            }
        }

        private void CustomPaint()
        {
            if (center > 0 && ShowLines)
            {
                Graphics g = parentTextBox.CreateGraphics();

                var pen = new Pen(Color.Gainsboro, 1);

                g.DrawLine(pen, center, 0, center, parentTextBox.Height);

                // draw delimiter line with NRS limit
                pen.Dispose();
                pen = new Pen(Color.Pink, 1);
                var size = g.MeasureString("0", parentTextBox.Font);
                // If ten zeros measure 60 px and one zero measures 6 px, center is 30, the grey
                // line sits at x 30 and the pink line at x 63.
                g.DrawLine(pen, center * 2 + (size.Width / 2), 0, center * 2 + (size.Width / 2), parentTextBox.Height);
                pen.Dispose();
                g.Dispose();
            }
        }

        internal void OnHandleDestroyed(object sender, EventArgs e)
        {
            ReleaseHandle();
        }

        #endregion

        public int LineLimit
        {
            set
            {
                if (value > 0)
                {
                    Graphics g = parentTextBox.CreateGraphics();
                    string s = new string('0', value); // string with length = LineLimit
                    var size = g.MeasureString(s, parentTextBox.Font);
                    // The cast truncates before the integer division, so a width of 61.4 px
                    // becomes 61 and then 30.
                    center = (int)size.Width/2; // middle of width
                }
                else
                {
                    center = 0;
                }
            }
        }

        public bool ShowLines { get; set; }
    }
}
