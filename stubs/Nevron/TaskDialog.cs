// Stand-in for Nevron UI (not served by any registry): the task dialog that MessagesGUI and the plug-ins show,
// as a plain modal Windows Forms dialog with the caller's title, text, picture, verification check box and
// buttons, returning the id of the button chosen. Called members only.
using System;
using System.Drawing;
using System.Windows.Forms;
using Nevron.GraphicsCore;
using Nevron.UI;

namespace Nevron.UI
{
    public static class NSystemImages
    {
        public static Image Information { get { return SystemIcons.Information.ToBitmap(); } }
        public static Image Error { get { return SystemIcons.Error.ToBitmap(); } }
        public static Image Question { get { return SystemIcons.Question.ToBitmap(); } }
        public static Image Exclamation { get { return SystemIcons.Exclamation.ToBitmap(); } }
    }
}

namespace Nevron.UI.WinForm
{
    public enum TaskDialogNotification { Created, Destroyed }

    public class NTaskDialogEventArgs : EventArgs
    {
        public NTaskDialogEventArgs(TaskDialogNotification notification, Form form) { Notification = notification; Form = form; }
        public TaskDialogNotification Notification { get; private set; }
        public Form Form { get; private set; }
    }
}

namespace Nevron.UI.WinForm.Controls
{
    [Flags]
    public enum TaskDialogButtons { None = 0, OK = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32, OKCancel = OK | Cancel }

    public enum TaskDialogDisplayPosition { Default, UseParent, CenterScreen }

    /// <summary>A large button of a task dialog; Show returns its Id when it is chosen.</summary>
    public class NPushButtonElement : NImageAndTextItem
    {
        public int Id { get; set; }
    }

    /// <summary>The check box under a task dialog's buttons; shown when it has a text.</summary>
    public class NTaskDialogVerification
    {
        public string Text { get; set; }
        public CheckState CheckState { get; set; }
    }

    /// <summary>A modal dialog with the predefined and the large user buttons; Show returns the id of the button
    /// chosen (predefined: 1 OK, 2 Cancel, 4 Retry, 6 Yes, 7 No, 8 Close; user buttons: their Id), or 0.</summary>
    public class NTaskDialog
    {
        public TaskDialogButtons PredefinedButtons = TaskDialogButtons.OK;
        public string Title;
        public NImageAndTextItem Content = new NImageAndTextItem { TreatAsOneEntity = true };
        public TaskDialogDisplayPosition DisplayPosition;
        public NTaskDialogVerification Verification { get; } = new NTaskDialogVerification();
        public NPushButtonElement[] LargeUserButtons { get; set; }
        public int DefaultButtonId { get; set; }
        public event EventHandler<Nevron.UI.WinForm.NTaskDialogEventArgs> Notify;

        public int Show() { return Show(null); }

        public int Show(IWin32Window owner)
        {
            using (Form form = new Form())
            {
                form.Text = Title;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MinimizeBox = form.MaximizeBox = form.ShowInTaskbar = false;
                form.StartPosition = owner != null && DisplayPosition == TaskDialogDisplayPosition.UseParent
                    ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
                form.AutoSize = true;
                form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                FlowLayoutPanel body = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, Padding = new Padding(10) };
                FlowLayoutPanel top = new FlowLayoutPanel { AutoSize = true };
                if (Content.Image != null)
                    top.Controls.Add(new PictureBox { Image = Content.Image, Size = new Size(Content.ImageSize.Width, Content.ImageSize.Height), SizeMode = PictureBoxSizeMode.StretchImage });
                if (Content.Text.Length > 0)
                    top.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(500, 0), Text = Content.PlainText,
                        Margin = new Padding(Content.TextMargins.Left, Content.TextMargins.Top, Content.TextMargins.Right, Content.TextMargins.Bottom) });
                body.Controls.Add(top);
                int result = 0;
                if (LargeUserButtons != null)
                    foreach (NPushButtonElement element in LargeUserButtons)
                    {
                        int id = element.Id;
                        Button button = new Button { Text = element.PlainText, Image = element.Image, AutoSize = true, MinimumSize = new Size(300, 40),
                            TextImageRelation = TextImageRelation.ImageBeforeText, TextAlign = ContentAlignment.MiddleLeft, ImageAlign = ContentAlignment.MiddleLeft };
                        button.Click += delegate { result = id; form.Close(); };
                        body.Controls.Add(button);
                        if (id == DefaultButtonId) form.AcceptButton = button;
                    }
                CheckBox verification = null;
                if (!string.IsNullOrEmpty(Verification.Text))
                {
                    verification = new CheckBox { AutoSize = true, Text = Verification.Text, CheckState = Verification.CheckState };
                    body.Controls.Add(verification);
                }
                FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true };
                foreach (var b in new[] { Tuple.Create(TaskDialogButtons.OK, "OK", 1), Tuple.Create(TaskDialogButtons.Yes, "Yes", 6),
                    Tuple.Create(TaskDialogButtons.No, "No", 7), Tuple.Create(TaskDialogButtons.Retry, "Retry", 4),
                    Tuple.Create(TaskDialogButtons.Cancel, "Cancel", 2), Tuple.Create(TaskDialogButtons.Close, "Close", 8) })
                {
                    if ((PredefinedButtons & b.Item1) == 0) continue;
                    int id = b.Item3;
                    Button button = new Button { Text = b.Item2 };
                    button.Click += delegate { result = id; form.Close(); };
                    buttons.Controls.Add(button);
                    if (form.AcceptButton == null && (DefaultButtonId == 0 || DefaultButtonId == id)) form.AcceptButton = button;
                }
                body.Controls.Add(buttons);
                form.Controls.Add(body);
                form.Shown += delegate
                {
                    if (Notify != null) Notify(this, new Nevron.UI.WinForm.NTaskDialogEventArgs(Nevron.UI.WinForm.TaskDialogNotification.Created, form));
                };
                form.ShowDialog(owner);
                if (verification != null) Verification.CheckState = verification.CheckState;
                return result;
            }
        }
    }
}
