using System;
using System.Windows.Forms;
using Nevron.UI;
using Nevron.GraphicsCore;
using Nevron.UI.WinForm.Controls;
using Nevron.UI.WinForm;
using System.Drawing;

namespace Lanlara.Xml
{
    /// <summary>
    /// Dialogs for displaying errors, help and notifications
    /// </summary>
    public class MessagesGUI
    {
        /// <summary>
        /// When true, MessageBox shows nothing and returns DialogResult.None, so callers that
        /// branch on Yes or OK take their negative path.
        /// </summary>
        public static bool HideWindow = false;

        #region DisplayError
        /// <summary>
        /// Shows error dialog
        /// </summary>
        /// <param name="message">message in dialog</param>
        public static void DisplayError(String message)
        {
            // The owner is the most recently opened form still in Application.OpenForms; with no
            // open forms the dialog is shown without a parent.
            IWin32Window owner = null;
            int i = Application.OpenForms.Count - 1;
            if (i >= 0)
            {
                owner = Application.OpenForms[i];
            }
            DisplayError(owner, message);
        }

        /// <summary>
        /// Shows error dialog
        /// </summary>
        /// <param name="owner">parent window</param>
        /// <param name="message">message in dialog</param>
        public static void DisplayError(IWin32Window owner, String message)
        {
            // The caption is the "Error" text of the current language, or the key "Error" itself
            // when no translation is loaded.
            MessageBox(owner, message,
                       Messages.Get("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Shows error dialog
        /// </summary>
        /// <param name="message">message in dialog</param>
        /// <param name="ex">thrown exception</param>
        public static void DisplayError(String message, Exception ex)
        {
            IWin32Window owner = null;
            int i = Application.OpenForms.Count - 1;
            if (i >= 0)
            {
                owner = Application.OpenForms[i];
            }
            DisplayError(owner, message, ex);
        }

        /// <summary>
        /// Shows error dialog
        /// </summary>
        /// <param name="owner">parent window</param>
        /// <param name="message">message in dialog</param>
        /// <param name="ex">thrown exception</param>
        public static void DisplayError(IWin32Window owner, String message, Exception ex)
        {
            // A non-empty message goes above the exception text, separated by a line break; an
            // empty message shows only ex.Message. A null message or exception throws
            // NullReferenceException here.
            DisplayError(owner, (message.Length > 0 ? message + "<br/>" : "") + ex.Message);
        }

        /// <summary>
        /// Shows error dialog
        /// </summary>
        /// <param name="ex">thrown exception</param>
        public static void DisplayError(Exception ex)
        {
            IWin32Window owner = null;
            int i = Application.OpenForms.Count - 1;
            if (i >= 0)
            {
                owner = Application.OpenForms[i];
            }
            DisplayError(owner, ex);
        }

        /// <summary>
        /// Shows error dialog
        /// </summary>
        /// <param name="owner">parent window</param>
        /// <param name="ex">thrown exception</param>
        public static void DisplayError(IWin32Window owner, Exception ex)
        {
            // The empty string makes the dialog show only the exception's message.
            DisplayError(owner, "", ex);
        }

        /// <summary>
        /// Same owner rule as DisplayError: the last open form, or none.
        /// </summary>
        public static void DisplayImpossible(String message)
        {
            IWin32Window owner = null;
            int i = Application.OpenForms.Count - 1;
            if (i >= 0)
            {
                owner = Application.OpenForms[i];
            }
            DisplayImpossible(owner, message);
        }

        public static void DisplayImpossible(IWin32Window owner, String message)
        {
            // Shown with the warning icon and the "ImpossibleOperation" text as caption.
            MessageBox(owner, message, Messages.Get("ImpossibleOperation"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        #endregion

        #region MessageBox
        /// <summary>
        /// Shows message dialog
        /// </summary>
        /// <param name="message">message in dialog</param>
        public static DialogResult MessageBox(string message)
        {
            IWin32Window owner = null;
            int i = Application.OpenForms.Count - 1;
            if (i >= 0)
            {
                owner = Application.OpenForms[i];
            }
            // The caption is the "Error" text even though no icon is shown.
            return MessageBox(owner, message, Messages.Get("Error"), MessageBoxButtons.OK, MessageBoxIcon.None);
        }

        /// <summary>
        /// Shows message dialog
        /// </summary>
        /// <param name="message">message in dialog</param>
        /// <param name="caption">Caption of the dialog</param>
        public static DialogResult MessageBox(string message, string caption)
        {
            IWin32Window owner = null;
            int i = Application.OpenForms.Count - 1;
            if (i >= 0)
            {
                owner = Application.OpenForms[i];
            }
            return MessageBox(owner, message, caption, MessageBoxButtons.OK, MessageBoxIcon.None);
        }

        
        /// <summary>
        /// Shows message dialog with given buttons
        /// </summary>
        /// <param name="message">message in dialog</param>
        /// <param name="caption">Caption of the dialog</param>
        /// <param name="buttons">Buttons in dialog</param>
        public static DialogResult MessageBox(string message, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            IWin32Window owner = null;
            int i = Application.OpenForms.Count - 1;
            if (i >= 0)
            {
                owner = Application.OpenForms[i];
            }
            return MessageBox(owner, message, caption, buttons, icon);
        }

        /// <summary>
        /// Shows message dialog with given parent
        /// </summary>
        /// <param name="owner">parent window of the dialog</param>
        /// <param name="message">message in dialog</param>
        /// <param name="caption">Caption of the dialog</param>
        /// <param name="buttons">Buttons in dialog</param>
        public static DialogResult MessageBox(IWin32Window owner, string message, string caption, MessageBoxButtons buttons)
        {
            // No icon, so the content keeps its default layout without an image.
            return MessageBox(owner, message, caption, buttons, MessageBoxIcon.None);
        }

        /// <summary>
        /// Shows message dialog with given parent
        /// </summary>
        /// <param name="owner">parent window of the dialog</param>
        /// <param name="message">message in dialog</param>
        /// <param name="caption">Caption of the dialog</param>
        /// <param name="buttons">Buttons in dialog</param>
        public static DialogResult MessageBox(IWin32Window owner, string message, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            // Any icon value not listed below, including None, leaves image null and the dialog
            // without a picture.
            Image image = null;
            // Button sets not listed below, such as AbortRetryIgnore or RetryCancel, fall back to
            // OK only.
            TaskDialogButtons taskButtons = TaskDialogButtons.OK;

            //Set window icon
            switch (icon)
            {
                case MessageBoxIcon.Information: 
                    image = NSystemImages.Information;
                    break;
                    
                case MessageBoxIcon.Error: 
                    image = NSystemImages.Error;
                    break;
                    
                case MessageBoxIcon.Question: 
                    image = NSystemImages.Question;
                    break;
                    
                case MessageBoxIcon.Warning: 
                    image = NSystemImages.Exclamation;
                    break;
            }
            
            //Set buttons
            switch (buttons)
            {
                case MessageBoxButtons.OK: 
                    taskButtons = TaskDialogButtons.OK;
                    break;
                    
                case MessageBoxButtons.OKCancel: 
                    taskButtons = TaskDialogButtons.OKCancel;
                    break;
                    
                case MessageBoxButtons.YesNo: 
                    taskButtons = TaskDialogButtons.Yes | TaskDialogButtons.No;
                    break;
                    
                case MessageBoxButtons.YesNoCancel: 
                    taskButtons = TaskDialogButtons.Yes | TaskDialogButtons.No | TaskDialogButtons.Cancel;
                    break;
            }

            //Create dialog
            NTaskDialog dlg = new NTaskDialog();
            dlg.PredefinedButtons = taskButtons;
            dlg.Title = caption;
            dlg.Content.TextAlign = ContentAlignment.MiddleLeft;
            dlg.Content.TextMargins = new NPadding(5, 0, 0, 0);
            // The two-character sequence backslash-n, as it appears in texts read from XML,
            // becomes a markup line break; real newline characters are left as they are.
            dlg.Content.Text = message.Replace("\\n", "<br/>");
            if (image != null)
            {
                // Set only when there is an image so the picture sits top-left beside the text
                // instead of being laid out with it as one block.
                dlg.Content.TreatAsOneEntity = false;
                dlg.Content.ImageAlign = ContentAlignment.TopLeft;
                dlg.Content.Image = image;
                dlg.Content.ImageSize = new NSize(32, 32);
            }
            // The dialog is placed relative to the parent passed to Show; without an owner there
            // is no parent to use.
            dlg.DisplayPosition = TaskDialogDisplayPosition.UseParent;
            //Notification for bringing window to the front
            dlg.Notify += dlg_Notify;

            //Show dialog
            int buttonId = 0;
            if (!HideWindow)
            {
                if (owner != null)
                {
                    try
                    {
                        // If showing with the owner throws, the dialog is shown again without a
                        // parent so the message is never lost.
                        buttonId = dlg.Show(owner);
                    }
                    catch
                    {
                        buttonId = dlg.Show();
                    }
                }
                else
                {
                    buttonId = dlg.Show();
                }
            }

            //Return result
            DialogResult result = DialogResult.None;
            // The task dialog returns numeric button ids: 1 OK, 2 Cancel, 6 Yes, 7 No. Any other
            // value, including 0 when HideWindow skipped the dialog, becomes DialogResult.None.
            switch (buttonId)
            {
                case 1: result = DialogResult.OK; break;
                case 2: result = DialogResult.Cancel; break;
                case 6: result = DialogResult.Yes; break;
                case 7: result = DialogResult.No; break;
            }

            return result;
        }

        static void dlg_Notify(object sender, NTaskDialogEventArgs e)
        {
            //Move window to the front after opening
            if (e.Notification == TaskDialogNotification.Created)
            {
                // Brings the new dialog in front of other windows as soon as it is created.
                e.Form.BringToFront();
            }
        }

        #endregion


        /// <summary>
        /// The argument is a message key; the exception text is its translation, or the key itself
        /// if none is found.
        /// </summary>
        public static void ThrowMessage(string message)
        {
            throw new Exception(Messages.Get(message));
        }

        public static void ThrowMessage(string message, params object[] args)
        {
            // The translated text is a format string; braces in it that do not match args make
            // string.Format throw FormatException instead of the intended exception.
            throw new Exception(string.Format(Messages.Get(message), args));
        }
    }
}
