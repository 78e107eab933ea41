/*
 * A Nevron text box that shows gray prompt text while it is empty and hides that prompt from
 * callers, with an optional debounced text-change event. The IsPromptShowing flag drives the
 * behavior: the Text getter returns an empty string while it is set, and the password settings
 * reach the base box only once it is cleared. identity_TextChanged decides whether each change
 * leaves or restores the prompt, using hints left by KeyPress, WndProc, the Text setter and
 * MouseDown. When enabled, a timer raises DelayedTextChanged once the text has been quiet for the
 * timeout.
 */
namespace Lanlara.Xml
{
    using System;
    using System.ComponentModel;
    using System.Windows.Forms;
    using Nevron.UI.WinForm.Controls;
    using System.Drawing;
    using TimeSpan = System.TimeSpan;
    using Timer = System.Windows.Forms.Timer;
    using DateTime = System.DateTime;

    public class TextBoxWithPrompt : NTextBox
    {
        public TextBoxWithPrompt()
        {
            InitializeComponent();

            prompt = "";
            IsPromptShowing = false;
            // Captured before any gray prompt color is applied, so typing or pasting can restore
            // the original color.
            savedForeColor = this.ForeColor;
            CustomCopyPasteKeyHandle = false;
            TrimWhenPaste = false;
            DelayedChangedEventTimeout = 500;
            EnableDelayedChangedEvent = false;
        }

        public TextBoxWithPrompt(string prompt)
        {
            InitializeComponent();

            IsPromptShowing = true;
            this.prompt = prompt;
            this.Text = prompt;
            savedForeColor = this.ForeColor;
            this.ForeColor = Color.FromKnownColor(KnownColor.GrayText);
            CustomCopyPasteKeyHandle = false;
            // InitializeComponent already subscribed this handler, so removing it first leaves a
            // single subscription.
            this.TextChanged -= identity_TextChanged;
            this.TextChanged += identity_TextChanged;
            TrimWhenPaste = false;
            DelayedChangedEventTimeout = 500;
            EnableDelayedChangedEvent = false;
        }

        /// <summary>
        /// Runs after every text change. While the prompt shows, it works out what caused the
        /// change: a printable keystroke, a paste, or a Text assignment. Any other cause restores
        /// the prompt. Once the prompt is gone, emptying the box brings it back.
        /// </summary>
        private void identity_TextChanged(object sender, EventArgs e)
        {
            if (IsPromptShowing)
            {
                // Control characters sort below space, so backspace or Ctrl+V (0x16) do not count
                // as typing. The typed character replaces the whole text instead of being merged
                // with the prompt, and the caret goes after it.
                if (lastCharPressed >= ' ')
                {
                    IsPromptShowing = false;
                    base.UseSystemPasswordChar = UseSystemPasswordChar;
                    base.PasswordChar = PasswordChar;
                    this.Text = lastCharPressed.ToString();
                    this.ForeColor = savedForeColor;
                    this.SelectionStart = 1;
                }
                else if (wasPaste)
                {
                    // The default paste merged the clipboard text with the prompt, so the
                    // clipboard string is read again and replaces the whole text.
                    IDataObject iData = Clipboard.GetDataObject();
                    if (iData != null)
                    {
                        IsPromptShowing = false;
                        base.UseSystemPasswordChar = UseSystemPasswordChar;
                        base.PasswordChar = PasswordChar;
                        var text = iData.GetData(typeof(String));
                        if (text != null)
                        {
                            // Only spaces, tabs, carriage returns and line feeds are trimmed, at
                            // both ends, so " key\n" becomes "key".
                            if (TrimWhenPaste)
                                this.Text = ((string)text).Trim(new[] { ' ', '\t', '\r', '\n' });
                            else
                                this.Text = (string)text;
                            this.ForeColor = savedForeColor;
                            this.SelectionStart = this.Text.Length;
                        }
                    }
                    wasPaste = false;
                }
                else if (wasSetText)
                {
                    IsPromptShowing = false;
                    base.UseSystemPasswordChar = UseSystemPasswordChar;
                    base.PasswordChar = PasswordChar;
                    this.ForeColor = savedForeColor;
                    this.SelectionStart = this.Text.Length;
                    wasSetText = false;
                }
                else
                {
                    // Any other change while the prompt shows, such as a deletion, is undone by
                    // writing the prompt back, gray and unmasked.
                    base.UseSystemPasswordChar = false;
                    base.PasswordChar = (char)0;
                    this.Prompt = prompt;
                }
            }
            else
            {
                // Deleting the last character puts the box back into the prompt state.
                if (this.Text.Length == 0)
                {
                    IsPromptShowing = true;
                    base.UseSystemPasswordChar = false;
                    base.PasswordChar = (char)0;
                    this.Prompt = prompt;
                }
            }

            // Read by the delayed-change timer, so every change restarts the quiet period.
            lastTextBoxChanged = DateTime.Now;
        }

        private void TextBoxWithPrompt_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Recorded before the resulting TextChanged fires, which lets the handler tell a typed
            // character from other changes.
            lastCharPressed = e.KeyChar;
        }

        private void TextBoxWithPrompt_ForeColorChanged(object sender, EventArgs e)
        {
            // Keeps the prompt gray even if a caller sets ForeColor while it shows. A disabled box
            // is left alone.
            if (this.Enabled && IsPromptShowing)
            {
                if (this.ForeColor.ToKnownColor() != KnownColor.GrayText)
                    this.ForeColor = Color.FromKnownColor(KnownColor.GrayText);
            }
        }


        protected override void WndProc(ref Message m)
        {
            // The flag is set only while the base control handles the paste, so the TextChanged it
            // raises sees a paste and later changes do not.
            if (m.Msg == WM_PASTE)
                wasPaste = true;
            base.WndProc(ref m);
            if (m.Msg == WM_PASTE)
                wasPaste = false;
        }

        public void SetText(string s)
        {
            this.Text = s;
        }

        public bool IsPromptShowing { get; private set; }

        public string Prompt
        {
            get { return prompt;}
            set
            {
                prompt = value;
                // The prompt is shown if it is already showing, or if the box is empty and the new
                // prompt is non-empty. An empty prompt on an empty box leaves the prompt state
                // off.
                if (IsPromptShowing || (base.Text.Length == 0 && !String.IsNullOrEmpty(value)))
                {
                    IsPromptShowing = true;
                    // Clearing the last key keeps a stale printable character from making the next
                    // change look like typing.
                    lastCharPressed = (char)0;
                    // The handler is detached while the prompt is written, otherwise writing it
                    // would re-enter the handler as an ordinary change.
                    this.TextChanged -= identity_TextChanged;
                    this.ForeColor = Color.FromKnownColor(KnownColor.GrayText);
                    base.UseSystemPasswordChar = false;
                    base.PasswordChar = (char)0;
                    base.Text = prompt;
                    this.SelectionLength = 0;
                    this.SelectionStart = 0;
                    this.TextChanged += identity_TextChanged;
                }
            }
        }

        /// <summary>
        /// Hides the base Text, so callers read an empty string instead of the prompt. Assigning
        /// null or empty shows the prompt again.
        /// </summary>
        public new string Text
        {
            get
            {
                if (IsPromptShowing)
                    return "";
                return base.Text;
            }
            set
            {
                if (String.IsNullOrEmpty(value))
                {
                    IsPromptShowing = true;
                    this.Prompt = prompt;
                }
                else
                {
                    // The flag makes the handler keep the value while the prompt shows.
                    wasSetText = IsPromptShowing;
                    base.Text = value;
                }
            }
        }

        private void TextBoxWithPrompt_KeyUp(object sender, KeyEventArgs e)
        {
            // Keeps the caret at the start while the prompt shows, so the next keystroke is
            // inserted before the prompt text.
            if (IsPromptShowing)
            {
                this.SelectionLength = 0;
                this.SelectionStart = 0;
            }

            // When enabled, Ctrl+V and Ctrl+C are handled on key release by calling Paste and Copy
            // directly.
            if (CustomCopyPasteKeyHandle)
            {
                if (e.KeyData == (Keys.V | Keys.Control))
                    this.Paste();
                if (e.KeyData == (Keys.C | Keys.Control))
                    this.Copy();
            }
        }

        /// <summary>
        /// Stored masking settings. They reach the base box only when the prompt state is left, so
        /// the prompt itself is never masked.
        /// </summary>
        public new char PasswordChar { get; set; }

        public new bool UseSystemPasswordChar { get; set; }

        private void TextBoxWithPrompt_MouseLeave(object sender, EventArgs e)
        {
            // Goes through the Text setter with an empty string, which redraws the prompt over the
            // blank box left by MouseDown.
            if (IsPromptShowing)
            {
                this.SelectionLength = 0;
                this.SelectionStart = 0;
                this.Text = "";
                lastCharPressed = (char)0;
            }
        }

        private void TextBoxWithPrompt_MouseDown(object sender, MouseEventArgs e)
        {
            // Clicking on the prompt blanks the box. wasSetText makes the TextChanged raised by
            // the clearing skip restoring the prompt. The flag is then set back, so the first
            // keystroke or paste still takes the path that leaves the prompt.
            if (IsPromptShowing)
            {
                wasSetText = true;
                wasPaste = false;
                lastCharPressed = (char)0;
                base.Text = "";
                IsPromptShowing = true;
            }
        }

        public bool CustomCopyPasteKeyHandle { get; set; }

        public bool TrimWhenPaste { get; set; }

        public event EventHandler DelayedTextChanged;

        private void checkTextTimer_Tick(object sender, EventArgs e)
        {
            // With the 500 ms default, a change at time t is ignored by ticks before t+500. The
            // first tick after that reports it, as long as Text differs from the last reported
            // value.
            if (DateTime.Now - lastTextBoxChanged >= delayedChangedEventTimeout && delayedChangedText != Text)
            {
                if (DelayedTextChanged != null)
                    DelayedTextChanged(this, new EventArgs());
                delayedChangedText = Text;
                // Moving the timestamp to DateTime.MaxValue makes the elapsed time negative, so
                // nothing more is raised until the next change.
                lastTextBoxChanged = DateTime.MaxValue;
            }
        }

        /// <summary>
        /// The event is raised only while the timer runs, and it is off by default.
        /// </summary>
        public bool EnableDelayedChangedEvent
        {
            get { return checkTextTimer.Enabled; }
            set { checkTextTimer.Enabled = value; }
        }

        public int DelayedChangedEventTimeout
        {
            get { return (Int32) delayedChangedEventTimeout.TotalMilliseconds; }
            set { delayedChangedEventTimeout = TimeSpan.FromMilliseconds(value); }
        }

        #region Implementation

        private const int WM_PASTE = 0x0302;

        private string prompt;
        private readonly Color savedForeColor;
        private char lastCharPressed;
        private bool wasPaste;
        private bool wasSetText;

        /// <summary>
        /// MaxValue means no change has happened yet, so the timer raises nothing before the first
        /// edit.
        /// </summary>
        private DateTime lastTextBoxChanged = DateTime.MaxValue;
        private string delayedChangedText = "";
        private TimeSpan delayedChangedEventTimeout;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
                // The timer is stopped first so Tick cannot fire during teardown.
                checkTextTimer.Enabled = false;
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            this.checkTextTimer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // checkTextTimer
            // 
            this.checkTextTimer.Tick += new System.EventHandler(this.checkTextTimer_Tick);
            // 
            // TextBoxWithPrompt
            // 
            this.ForeColorChanged += new System.EventHandler(this.TextBoxWithPrompt_ForeColorChanged);
            this.TextChanged += new System.EventHandler(this.identity_TextChanged);
            this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TextBoxWithPrompt_KeyPress);
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.TextBoxWithPrompt_KeyUp);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.TextBoxWithPrompt_MouseDown);
            this.MouseLeave += new System.EventHandler(this.TextBoxWithPrompt_MouseLeave);
            this.ResumeLayout(false);

		}

		private IContainer components = null;
        private Timer checkTextTimer;

		#endregion
    }
}
