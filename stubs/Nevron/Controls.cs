// Stand-in for Nevron UI (not served by any registry): the Nevron.UI.WinForm.Controls buttons, edit boxes,
// spinners, progress bars, labels and the tooltip the project's forms use, each a thin subclass of the Windows
// Forms control it plays; purely visual members (borders, fills, shadows, states) are plain settable
// properties that do nothing. Called members only.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Nevron.GraphicsCore;
using Nevron.UI;

namespace Nevron.UI.WinForm.Controls
{
    public enum InteractiveState { Normal, MouseOver, Pressed }
    public enum TextBoxInputMode { Default, Integer }
    public enum OptionButtonMode { Default, Flat }
    public enum ProgressBarStyle { Blocks, Continuous }
    public enum FillStyle { Color, Gradient }
    public enum ShadowStyle { Rectangle }
    public enum LabelControlRelation { Left, Top }

    /// <summary>Visual settings of a button-like control.</summary>
    public class NButtonProperties
    {
        public int BorderOffset { get; set; }
        public Size ImageSize { get; set; }
        public bool WrapText { get; set; }
    }

    public class NFillInfo
    {
        public Color Color { get; set; }
        public bool Draw { get; set; }
        public FillStyle FillStyle { get; set; }
        public Color Gradient1 { get; set; }
        public Color Gradient2 { get; set; }
        public HatchStyle HatchStyle { get; set; }
    }

    public class NShadowInfo
    {
        public Color Color { get; set; }
        public bool Draw { get; set; }
        public int OffsetX { get; set; }
        public int OffsetY { get; set; }
        public SmoothingMode SmoothingMode { get; set; }
        public ShadowStyle Style { get; set; }
    }

    public class NStrokeInfo
    {
        public bool Draw { get; set; }
    }

    public class NBorder
    {
        public BorderStyle3D Style { get; set; }
    }

    public class NButton : Button
    {
        public NButtonProperties ButtonProperties { get; } = new NButtonProperties();
        public bool TransparentBackground { get; set; }
        public InteractiveState State { get; set; }
    }

    public class NCheckBox : CheckBox
    {
        public NButtonProperties ButtonProperties { get; } = new NButtonProperties();
        public bool TransparentBackground { get; set; }
    }

    public class NRadioButton : RadioButton
    {
        public NButtonProperties ButtonProperties { get; } = new NButtonProperties();
        public bool TransparentBackground { get; set; }
    }

    public class NCommandProperties
    {
        public string Text { get; set; }
    }

    /// <summary>A command of a drop-down list (e.g. of an NOptionButton).</summary>
    public class NCommand
    {
        public NCommandProperties Properties { get; } = new NCommandProperties();
    }

    public class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(NCommand command) { Command = command; }
        public NCommand Command { get; private set; }
    }

    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    /// <summary>A button with an arrow part on its right (ArrowWidth pixels): a click on the arrow raises ArrowClick
    /// and drops down the Commands, whose choice raises CommandClick; a click elsewhere is a plain Click.</summary>
    public class NOptionButton : Button
    {
        private bool onArrow;

        public List<NCommand> Commands { get; } = new List<NCommand>();
        public int ArrowWidth { get; set; }
        public OptionButtonMode Mode { get; set; }
        public event EventHandler ArrowClick;
        public event CommandEventHandler CommandClick;

        protected override void OnMouseDown(MouseEventArgs e)
        {
            onArrow = e.X >= Width - ArrowWidth;
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            onArrow = false;
        }

        protected override void OnClick(EventArgs e)
        {
            if (!onArrow) { base.OnClick(e); return; }
            if (ArrowClick != null) ArrowClick(this, e);
            if (Commands.Count == 0) return;
            ContextMenuStrip menu = new ContextMenuStrip();
            foreach (NCommand command in Commands)
            {
                NCommand chosen = command;
                menu.Items.Add(command.Properties.Text, null, delegate { if (CommandClick != null) CommandClick(this, new CommandEventArgs(chosen)); });
            }
            menu.Closed += delegate { BeginInvoke(new MethodInvoker(menu.Dispose)); };
            menu.Show(this, new Point(0, Height));
        }
    }

    public class NTextBox : TextBox
    {
        public TextBoxInputMode InputMode { get; set; }
        public NBorder Border { get; } = new NBorder();

        /// <summary>In Integer mode only digits and a minus sign can be typed.</summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (InputMode == TextBoxInputMode.Integer && !char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar) && e.KeyChar != '-')
                e.Handled = true;
            base.OnKeyPress(e);
        }
    }

    public class NMaskedTextBox : MaskedTextBox { }

    public class NRichTextBox : RichTextBox
    {
        public bool UseCustomScrollBars { get; set; }
    }

    /// <summary>A captioned edit box: the label shows Text, EditControl takes the input.</summary>
    public class NEntryBox : Panel, ISupportInitialize
    {
        private readonly Label label = new Label { AutoSize = true, Location = new Point(3, 3) };

        public NEntryBox()
        {
            Controls.Add(EditControl);
            Controls.Add(label);
        }

        public NTextBox EditControl { get; } = new NTextBox();
        public LabelControlRelation LabelControlRelation { get; set; }

        public override string Text
        {
            get { return label.Text; }
            set { label.Text = value; }
        }

        public void BeginInit() { }
        public void EndInit() { }
    }

    public class NDateTimePicker : DateTimePicker { }

    public class NNumericUpDown : NumericUpDown
    {
        /// <summary>Raised while the number is typed, before the value is taken.</summary>
        public event EventHandler EditTextChanged;

        protected override void OnTextBoxTextChanged(object source, EventArgs e)
        {
            base.OnTextBoxTextChanged(source, e);
            if (EditTextChanged != null) EditTextChanged(this, e);
        }
    }

    /// <summary>The range, value and look of a progress bar, kept on the bar itself.</summary>
    public class NProgressBarProperties
    {
        private readonly ProgressBar bar;
        internal NProgressBarProperties(ProgressBar bar) { this.bar = bar; }

        public int Minimum { get { return bar.Minimum; } set { bar.Minimum = value; } }
        public int Maximum { get { return bar.Maximum; } set { bar.Maximum = value; } }
        public int Value { get { return bar.Value; } set { bar.Value = value; } }
        public int Step { get { return bar.Step; } set { bar.Step = value; } }
        public ProgressBarStyle Style { get; set; }
        public bool ShowText { get; set; }
        public bool DisplayText { get; set; }
        public int WaitSize { get; set; }
    }

    public class NProgressBar : ProgressBar
    {
        public NProgressBar() { Properties = new NProgressBarProperties(this); }
        public NProgressBarProperties Properties { get; private set; }
    }

    /// <summary>A bar that runs while something of unknown length is waited for (BeginWait .. EndWait).</summary>
    public class NWaitingBar : ProgressBar
    {
        public NWaitingBar() { Properties = new NProgressBarProperties(this); }
        public NProgressBarProperties Properties { get; private set; }

        public void BeginWait() { Style = System.Windows.Forms.ProgressBarStyle.Marquee; }
        public void EndWait() { Style = System.Windows.Forms.ProgressBarStyle.Blocks; }
    }

    /// <summary>A label whose text is its Item's (markup shown as plain text).</summary>
    public class NRichTextLabel : Label, ISupportInitialize
    {
        public NRichTextLabel()
        {
            Item.TextChanged += delegate { base.Text = Item.PlainText; };
        }

        public NImageAndTextItem Item { get; } = new NImageAndTextItem();
        public NFillInfo FillInfo { get; } = new NFillInfo();
        public NShadowInfo ShadowInfo { get; } = new NShadowInfo();
        public NStrokeInfo StrokeInfo { get; } = new NStrokeInfo();

        public void BeginInit() { }
        public void EndInit() { }
    }

    /// <summary>A tooltip with a heading and a content, shown for the control given to SetTooltip.</summary>
    public class NTooltip : Component
    {
        private readonly ToolTip toolTip = new ToolTip();
        private Control target;

        public NImageAndTextItem Heading { get; } = new NImageAndTextItem();
        public NImageAndTextItem Content { get; } = new NImageAndTextItem();
        public int ShowDelay { get { return toolTip.InitialDelay; } set { toolTip.InitialDelay = value; } }
        public int HideDelay { get; set; }

        public void SetTooltip(Control control)
        {
            RemoveTooltip();
            target = control;
            toolTip.ToolTipTitle = Heading.PlainText;
            toolTip.SetToolTip(control, Content.PlainText);
        }

        public void RemoveTooltip()
        {
            if (target != null) toolTip.SetToolTip(target, null);
            target = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) toolTip.Dispose();
            base.Dispose(disposing);
        }
    }
}
