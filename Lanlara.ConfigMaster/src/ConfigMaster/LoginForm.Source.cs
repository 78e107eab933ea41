/*
 * Shows a sign-in dialog with one tile per user who has a group, laid out in a row inside a
 * scrolling panel. When the dialog is shown, the last user's tile is preselected (or the first
 * tile if none matches), and focus moves to the password box. Focusing a tile records the login
 * and user. Clicking a tile copies the typed password and closes the dialog. The change-password
 * button works on the user stored by the focus or Shown handlers: it verifies the old password,
 * stores the new password and expiry, and signs in with it. The Login and Password properties
 * return what was chosen once the dialog has closed.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using Nevron.UI.WinForm.Controls;
using Lanlara.Xml.UI;
using Nevron.UI;
using System.Linq;
using System.Drawing;
using ContentAlignment = System.Drawing.ContentAlignment;

namespace Lanlara.ConfigMaster
{
    /// <summary>
    /// Sign-in dialog: one account tile per user with a group; Login and Password hold what the
    /// user chose when the dialog closes.
    /// </summary>
    public class LoginDialogEx : LocalizableDialog
    {
        /// <summary>
        /// Left margin before the first tile; Shown subtracts the same value when scrolling, so the
        /// two must stay in step.
        /// </summary>
        private const int startPositionButtonOffset = 3;
        private Lanlara.Xml.TextBoxWithPrompt passwordTextBox;
        /// <summary>
        /// Both start empty; password stays empty unless a tile is clicked or a password change
        /// succeeds, so closing the window any other way yields an empty Password.
        /// </summary>
        private string login = "", password = "";
        /// <summary>
        /// Set by tile focus and by Shown, then read by the change-password handler; it stays null
        /// until a tile has been selected.
        /// </summary>
        private ConfigManagerUser user;
        /// <summary>
        /// Compared against each tile's Account, which is the user's login; a null or unmatched
        /// value makes Shown fall back to the first tile.
        /// </summary>
        private string lastUser;
        private NTooltip toolTipAccount;
        private NButton changePasswordButton;
        private NDecorator nDecorator1;
        public ConfigManagerSecurity configManagerSecurityInstance;
        private System.ComponentModel.IContainer components;
        private NUIPanel flowLayoutPanelAccounts;
        public LoginDialogEx(ConfigManagerSecurity security, string lastUsr)
        {
            InitializeComponent();

            Localize();

            configManagerSecurityInstance = security;

            lastUser = lastUsr;

            // The '&' access-key marker is removed from the localized text, so the prompt shows
            // plain text.
            passwordTextBox.Prompt = Xml.Messages.Get("Password").Replace("&", "");
            passwordTextBox.Text = "";

            int tileIndex = 0;
            ConfigManagerUser[] users = configManagerSecurityInstance.Users;
            // Users.Length is only an upper bound on the capacity, because users without a group
            // are skipped.
            List<Control> accountButtons = new List<Control>(users.Length);
            for (int cnt = 0; cnt < users.Length; cnt++)
            {
                ConfigManagerUserGroup group =
                    configManagerSecurityInstance.GetGroupForUser(users[cnt]);
                // Users with no group get no tile, so tab indexes and positions stay contiguous
                // for the tiles that are shown.
                if (group != null)
                {
                    AccountButton accountButton = new AccountButton(group.IsAdminGroup)
                    {
                        Account = users[cnt].Login,
                        Group = group.Name,
                        Tag = users[cnt],
                        TabIndex = tileIndex
                    };

                    // The login travels on the button itself, so the focus handler can read it
                    // without going through the tile.
                    accountButton.ButtonControl.Tag = users[cnt].Login;
                    accountButton.ButtonControl.Click += ButtonControl_Click;
                    accountButton.ButtonControl.GotFocus += ButtonControl_GotFocus;
                    // A tile click both closes the dialog and reports OK, so the entered password
                    // is read in the click handler before closing.
                    accountButton.ButtonControl.DialogResult = DialogResult.OK;

                    // Tiles sit in one row, 7 pixels apart after the 3-pixel start offset; with
                    // 80-pixel tiles the third lands at 3 + 160 + 14 = 177.
                    accountButton.Location = new Point(startPositionButtonOffset + accountButton.Width * tileIndex + 7 * tileIndex, 5);

                    accountButtons.Add(accountButton);
                    tileIndex++;
                }
            }

            // Suspending layout around AddRange makes the panel lay out once for all tiles rather
            // than once per tile.
            flowLayoutPanelAccounts.SuspendLayout();
            flowLayoutPanelAccounts.Controls.AddRange(accountButtons.ToArray());
            flowLayoutPanelAccounts.ResumeLayout();
        }

        private void ButtonControl_GotFocus(object sender, EventArgs e)
        {
            NButton ctrl = sender as NButton;
            // A sender that is not an NButton empties login but leaves user as it was.
            login = ctrl != null ? ctrl.Tag as string : "";
            if (ctrl != null)
            {
                // The button's grandparent is the tile, whose Tag carries the user object; the
                // button's own Tag carries only the login.
                user = ctrl.Parent.Parent.Tag as ConfigManagerUser;
            }
            // Enabled on any focused tile; whether the user may change the password is checked
            // only when the button is clicked.
            changePasswordButton.Enabled = true;
        }

        private void ButtonControl_Click(object sender, EventArgs e)
        {
            // The box is read only at click time; the dialog then closes, so later input cannot
            // change Password.
            this.password = this.passwordTextBox.Text;
            this.Close();
        }

        private void buttonChangePassword_Click(object sender, EventArgs e)
        {
            // Change is allowed only for a known user with a group and AllowChangePassword set;
            // anything else shows the not-allowed message.
            ConfigManagerUserGroup group = user != null ? configManagerSecurityInstance.GetGroupForUser(user) : null;
            // The group is looked up again here, so a user whose group has since gone is refused.
            if ((user != null) && (group != null) && (user.AllowChangePassword))
            {
                int period;
                // The form is offered the days left until expiry, rounded up by one (2.5 days left
                // gives 3); an expired or current date falls back to 30.
                if (user.PasswordExpires > DateTime.Now)
                    period = (user.PasswordExpires - DateTime.Now).Days + 1;
                else
                    period = ConfigManagerSecurity.DefaultMaxDays;

                ChangePassword changePasswordForm = new ChangePassword(user, true, period, false);
                if (changePasswordForm.ShowDialog() == DialogResult.OK)
                {
                    // The old password is checked here after the form returns; on a mismatch
                    // nothing on the user is changed.
                    if (user.VerifyPassword(changePasswordForm.OldPassword))
                    {
                        user.Password = changePasswordForm.NewPassword;

                        // Users whose password never expires keep their expiry date unchanged.
                        if (!user.PasswordNeverExpired)
                        {
                            // The new expiry is counted from now using the Period the form
                            // returns, not the period that was offered.
                            user.PasswordExpires = DateTime.Now.AddDays(changePasswordForm.Period);
                        }

                        // The new password becomes the sign-in password, so a successful change
                        // also signs in with OK.
                        passwordTextBox.Text = changePasswordForm.NewPassword;
                        password = changePasswordForm.NewPassword;

                        // This path does not go through a tile button, so OK is set explicitly
                        // before closing.
                        this.DialogResult = DialogResult.OK;
                        this.Close();
                    }
                    else
                    {
                        // On a wrong old password the dialog stays open and the user can try
                        // again.
                        Xml.MessagesGUI.DisplayError(Xml.Messages.Get("InvalidLoginOrPassword"));
                    }
                }
            }
            else
            {
                Xml.MessagesGUI.DisplayError(Xml.Messages.Get("ChangePasswordNotAllowed"));
            }
        }

        /// <summary>
        /// Preselects the tile of the last user; if none matches, the first tile is taken instead.
        /// </summary>
        private void LoginDialogEx_Shown(object sender, EventArgs e)
        {
            // Records whether the last user was found, so the fallback loop below runs only when
            // no tile matched.
            bool selected = false;
            foreach (Control ctrl in flowLayoutPanelAccounts.Controls)
            {
                AccountButton btn = ctrl as AccountButton;
                if (btn != null && btn.Account == lastUser)
                {
                    // Making the tile the AcceptButton lets Enter in the password box click it,
                    // which reads the password and closes with OK.
                    AcceptButton = btn.ButtonControl;

                    // The pressed state marks the preselected tile visually, since focus moves to
                    // the password box at the end.
                    btn.ButtonControl.State = InteractiveState.Pressed;
                    btn.Focus();
                    user = btn.Tag as ConfigManagerUser;
                    if (user != null)
                    {
                        login = user.Login;
                        changePasswordButton.Enabled = true;
                    }
                    selected = true;

                    NScrollInfo hScrollInfo = flowLayoutPanelAccounts.HScroll;
                    // Scrolls so the chosen tile sits at the panel's left edge, undoing the start
                    // offset.
                    hScrollInfo.Value = btn.Location.X - startPositionButtonOffset;
                    break;
                }
            }

            if (!selected)
            {
                // With no tiles at all, nothing is selected: AcceptButton stays unset and
                // change-password stays disabled.
                foreach (Control ctrl in flowLayoutPanelAccounts.Controls)
                {
                    AccountButton btn = ctrl as AccountButton;
                    if (btn != null)
                    {
                        AcceptButton = btn.ButtonControl;

                        btn.ButtonControl.State = InteractiveState.Pressed;
                        btn.Focus();
                        user = btn.Tag as ConfigManagerUser;
                        if (user != null)
                        {
                            login = user.Login;
                            changePasswordButton.Enabled = true;
                        }
                        break;
                    }
                }
            }

            // Focus ends on the password box, so typing goes there although a tile was focused
            // above.
            passwordTextBox.Focus();
        }

        private void passwordTextBox_MouseEnter(object sender, EventArgs e)
        {
            // One tooltip is shared by the password box and the button, so its text is reset on
            // every hover.
            toolTipAccount.Content.Text = Xml.Messages.Get("Password").Replace("&", "");
            toolTipAccount.SetTooltip(passwordTextBox);
        }

        private void changePasswordButton_MouseEnter(object sender, EventArgs e)
        {
            toolTipAccount.Content.Text = Xml.Messages.Get("ChangePassword");
            toolTipAccount.SetTooltip(changePasswordButton);
        }

        public string Login
        {
            get { return login; }
        }

        public string Password
        {
            get { return this.password; }
        }

        private void LoginDialogEx_Load(object sender, EventArgs e)
        {
            // The box is cleared again on Load, and Activate brings the dialog to the front before
            // it is shown.
            passwordTextBox.Text = "";
            Activate();
        }

        protected override void Dispose(bool disposing)
        {
            // The tooltip is detached before components are disposed, on both the disposing and
            // finalizer paths.
            toolTipAccount.RemoveTooltip();
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: the tile panel on top, with the password box and the "..."
        /// change-password button below, all inside a fill-docked decorator; the button starts
        /// disabled until a tile is selected.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LoginDialogEx));
            this.flowLayoutPanelAccounts = new Nevron.UI.WinForm.Controls.NUIPanel();
            this.passwordTextBox = new Lanlara.Xml.TextBoxWithPrompt();
            this.toolTipAccount = new Nevron.UI.WinForm.Controls.NTooltip();
            this.changePasswordButton = new Nevron.UI.WinForm.Controls.NButton();
            this.nDecorator1 = new Nevron.UI.WinForm.Controls.NDecorator();
            ((System.ComponentModel.ISupportInitialize)(this.nDecorator1)).BeginInit();
            this.nDecorator1.SuspendLayout();
            this.SuspendLayout();
            // 
            // flowLayoutPanelAccounts
            // 
            this.flowLayoutPanelAccounts.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.flowLayoutPanelAccounts.AutoScroll = true;
            this.flowLayoutPanelAccounts.BackColor = System.Drawing.Color.Transparent;
            this.flowLayoutPanelAccounts.Location = new System.Drawing.Point(13, 12);
            this.flowLayoutPanelAccounts.Name = "flowLayoutPanelAccounts";
            this.flowLayoutPanelAccounts.Size = new System.Drawing.Size(277, 102);
            this.flowLayoutPanelAccounts.TabIndex = 1;
            this.flowLayoutPanelAccounts.TabStop = false;
            // 
            // passwordTextBox
            // 
            this.passwordTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.passwordTextBox.CustomCopyPasteKeyHandle = false;
            this.passwordTextBox.Location = new System.Drawing.Point(12, 123);
            this.passwordTextBox.Name = "passwordTextBox";
            this.passwordTextBox.PasswordChar = '●';
            this.passwordTextBox.Prompt = "";
            this.passwordTextBox.Size = new System.Drawing.Size(249, 18);
            this.passwordTextBox.TabIndex = 2;
            this.passwordTextBox.UseSystemPasswordChar = true;
            this.passwordTextBox.MouseEnter += new System.EventHandler(this.passwordTextBox_MouseEnter);
            // 
            // toolTipAccount
            // 
            this.toolTipAccount.Content.AutoSizeMask = ((Nevron.UI.AutoSizeMask)((Nevron.UI.AutoSizeMask.Width | Nevron.UI.AutoSizeMask.Height)));
            this.toolTipAccount.Content.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
            this.toolTipAccount.Content.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.toolTipAccount.Content.TreatAsOneEntity = false;
            this.toolTipAccount.Heading.AutoSizeMask = ((Nevron.UI.AutoSizeMask)((Nevron.UI.AutoSizeMask.Width | Nevron.UI.AutoSizeMask.Height)));
            this.toolTipAccount.Heading.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
            this.toolTipAccount.Heading.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.toolTipAccount.Heading.TreatAsOneEntity = false;
            this.toolTipAccount.HideDelay = 100;
            this.toolTipAccount.ShowDelay = 700;
            // 
            // changePasswordButton
            // 
            this.changePasswordButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.changePasswordButton.Enabled = false;
            this.changePasswordButton.Location = new System.Drawing.Point(267, 120);
            this.changePasswordButton.Name = "changePasswordButton";
            this.changePasswordButton.Size = new System.Drawing.Size(23, 23);
            this.changePasswordButton.TabIndex = 2;
            this.changePasswordButton.Text = "...";
            this.changePasswordButton.UseVisualStyleBackColor = false;
            this.changePasswordButton.Click += new System.EventHandler(this.buttonChangePassword_Click);
            this.changePasswordButton.MouseEnter += new System.EventHandler(this.changePasswordButton_MouseEnter);
            // 
            // nDecorator1
            // 
            this.nDecorator1.Controls.Add(this.flowLayoutPanelAccounts);
            this.nDecorator1.Controls.Add(this.passwordTextBox);
            this.nDecorator1.Controls.Add(this.changePasswordButton);
            this.nDecorator1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.nDecorator1.Location = new System.Drawing.Point(0, 0);
            this.nDecorator1.Name = "nDecorator1";
            this.nDecorator1.Size = new System.Drawing.Size(302, 155);
            this.nDecorator1.TabIndex = 0;
            this.nDecorator1.TabStop = false;
            this.nDecorator1.Text = "nDecorator1";
            // 
            // LoginDialogEx
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(302, 155);
            this.Controls.Add(this.nDecorator1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LoginDialogEx";
            this.Sizable = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "%LoginDialog%";
            this.Load += new System.EventHandler(this.LoginDialogEx_Load);
            this.Shown += new System.EventHandler(this.LoginDialogEx_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.nDecorator1)).EndInit();
            this.nDecorator1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
    }
}
