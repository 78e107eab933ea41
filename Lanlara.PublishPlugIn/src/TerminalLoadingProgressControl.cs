using System;
using System.Drawing;
using System.Windows.Forms;

namespace Lanlara.PublishPlugIn
{
    /// <summary>
    /// One terminal's bar in the loading window: the terminal's name, the file being loaded and
    /// its progress; TerminalColor marks the terminal's outcome once it is done.
    /// </summary>
    public class TerminalLoadingProgressControl : UserControl
    {
        private readonly Label terminalLabel;
        private readonly Label fileLabel;
        private readonly ProgressBar progressBar;

        public TerminalLoadingProgressControl()
        {
            Size = new Size(280, 44);
            Margin = new Padding(2);
            terminalLabel = new Label { Location = new Point(2, 2), Size = new Size(110, 18), AutoEllipsis = true };
            fileLabel = new Label { Location = new Point(114, 2), Size = new Size(164, 18), AutoEllipsis = true };
            progressBar = new ProgressBar { Location = new Point(2, 22), Size = new Size(276, 18), Minimum = 0 };
            Controls.AddRange(new Control[] { terminalLabel, fileLabel, progressBar });
        }

        public string TerminalName
        {
            get { return terminalLabel.Text; }
            set { terminalLabel.Text = value; }
        }

        public string FileName
        {
            get { return fileLabel.Text; }
            set { fileLabel.Text = value; }
        }

        public int MaxValue
        {
            get { return progressBar.Maximum; }
            set { progressBar.Maximum = value; }
        }

        /// <summary>
        /// Kept within the bar's range: the sizes the loader reports may overrun the total.
        /// </summary>
        public int Value
        {
            get { return progressBar.Value; }
            set { progressBar.Value = Math.Max(0, Math.Min(value, progressBar.Maximum)); }
        }

        public Color TerminalColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }
    }
}
