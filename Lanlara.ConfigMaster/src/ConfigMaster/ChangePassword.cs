/*
 * Shows a dialog that lets a user, or an administrator acting for them, set a new password and
 * edit that user's password policy. The constructor fills the fields from a ConfigManagerUser and
 * enables each control according to fromAdmin, the user's flags and enableOldPassword. Ok_Click
 * checks the new password against the policy values currently in the dialog, which may differ from
 * the user's stored ones. If every check passes, it closes with DialogResult.OK. The caller then
 * reads the entered values through the public properties.
 */
using System;
using System.Windows.Forms;

namespace Lanlara.ConfigMaster
{
    public partial class ChangePassword : Lanlara.Xml.UI.LocalizableDialog
    {
        public ChangePassword(ConfigManagerUser user, bool enableOldPassword, int days, bool fromAdmin)
        {
            InitializeComponent();
            this.Localize();

            login.Prompt = Xml.Messages.Get("Login");
            login.Text = user.Login;

            // fromAdmin must be assigned before the checkbox values are set below, because the
            // CheckedChanged handlers and the enabling rules read it.
            this.fromAdmin = fromAdmin;
            this.user = user;
            
            oldPassword.Enabled = enableOldPassword && user.AllowChangePassword;
            oldPassword.Prompt = Xml.Messages.Get("OldPassword");
            oldPassword.Text = "";
            newPassword.Prompt = Xml.Messages.Get("NewPassword");
            newPassword.Text = "";
            // The new password stays editable for an administrator or a first login even when the
            // user may not change their own password.
            newPassword.Enabled = user.AllowChangePassword || fromAdmin || user.FirstLogin;
            
            newPasswordAgain.Prompt = Xml.Messages.Get("NewPasswordRepeat");
            newPasswordAgain.Text = "";
            newPasswordAgain.Enabled = user.AllowChangePassword || fromAdmin || user.FirstLogin;
            
            period.Value = days;
            // Same rule as PasswordNeverExpiredCheckBox_CheckedChanged: only an administrator
            // edits the expiry period, and only while the password can expire.
            period.Enabled = user.PasswordNeverExpired ? false : fromAdmin;
            // Hidden until the first timer tick, which runs every 500 ms.
            caps.Visible = false;
            rus.Visible = false;

            allowEmptyPasswordCheckBox.Checked = user.AllowEmptyPassword;
            allowEmptyPasswordCheckBox.Enabled = fromAdmin;
            allowChangePasswordCheckBox.Checked = user.AllowChangePassword;
            allowChangePasswordCheckBox.Enabled = fromAdmin;
            passwordNeverExpiredCheckBox.Checked = user.PasswordNeverExpired;
            passwordNeverExpiredCheckBox.Enabled = fromAdmin;
            // An allowed empty password turns off the retry, length and strength limits, as
            // AllowEmptyPasswordCheckBox_CheckedChanged does later.
            passwordMaxRetryCountNumericUpDown.Enabled = allowEmptyPasswordCheckBox.Checked ? false : fromAdmin;
            passwordMinLengthNumericUpDown.Enabled = allowEmptyPasswordCheckBox.Checked ? false : fromAdmin;
            passwordStrengthComboBox.Enabled = allowEmptyPasswordCheckBox.Checked ? false : fromAdmin;
            lastPasswordsCountNumericUpDown.Enabled = fromAdmin;

            // Items are added in Enum.GetValues order, so index tracks the position of the current
            // enum value and selects the user's stored strength.
            int index = 0; 
            foreach (ConfigManagerUser.PasswordStrengthType passwordStrength in Enum.GetValues(typeof(ConfigManagerUser.PasswordStrengthType)))
            {
                passwordStrengthComboBox.Items.Add(System.ComponentModel.TypeDescriptor.GetConverter(typeof(ConfigManagerUser.PasswordStrengthType)).ConvertTo(passwordStrength, typeof(string)).ToString());
                if (user.PasswordStrength == passwordStrength)
                {
                    passwordStrengthComboBox.SelectedIndex = index;
                }
                
                ++index;
            }

            passwordMinLengthNumericUpDown.Value = user.PasswordMinLength;
            passwordMaxRetryCountNumericUpDown.Value = user.PasswordMaxRetryCount;
            lastPasswordsCountNumericUpDown.Value = user.LastPasswordsCount;

            if (oldPassword.Enabled) oldPassword.Select(); else newPassword.Select();
        }

        private void Ok_Click(object sender, EventArgs e)
        {
            // Policy checks use the dialog's current checkbox and spinner values, not the user's
            // stored settings.
            if (string.IsNullOrEmpty(newPassword.Text) && !AllowEmptyPassword)
            {
                Xml.MessagesGUI.DisplayError(Xml.Messages.Get("EmptyPasswordNotAllowed"));
                return;
            }
            if (newPassword.Text != null)
            {
                // When empty passwords are allowed, the length and strength checks are skipped,
                // but the reuse and confirmation checks below still run.
                if (newPassword.Text.Length < PasswordMinLength && !AllowEmptyPassword)
                {
                    Xml.MessagesGUI.DisplayError(Xml.Messages.Get("ErrorMinimalPasswordLength"));
                    return;
                }

                if (!ConfigManagerUser.CheckPasswordStrength(newPassword.Text, PasswordStrength) && !AllowEmptyPassword)
                {
                    Xml.MessagesGUI.DisplayError(Xml.Messages.Get("ErrorPasswordStrength"));
                    return;
                }

                if (user.IsExistInLastPasswords(newPassword.Text))
                {
                    Xml.MessagesGUI.DisplayError(Xml.Messages.Get("ErrorPasswordAlreadyUsed"));
                    return;
                }

                if (!newPassword.Text.Equals(newPasswordAgain.Text))
                {
                    Xml.MessagesGUI.DisplayError(Xml.Messages.Get("PasswordNotConfirmed"));
                    return;
                }

                // Reached only after all checks pass. On any failure the dialog stays open after
                // showing the error.
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // Polling updates the CAPS and RUS indicators about twice a second while the dialog is
            // open.
            caps.Visible = Keyboard.CapsLockOn;
            rus.Visible = Keyboard.RussianLayout;
        }

        private void PasswordNeverExpiredCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            period.Enabled = (!passwordNeverExpiredCheckBox.Checked && fromAdmin);
        }

        private void AllowEmptyPasswordCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            passwordMaxRetryCountNumericUpDown.Enabled = (!allowEmptyPasswordCheckBox.Checked && fromAdmin);
            passwordMinLengthNumericUpDown.Enabled = (!allowEmptyPasswordCheckBox.Checked && fromAdmin);
            passwordStrengthComboBox.Enabled = (!allowEmptyPasswordCheckBox.Checked && fromAdmin);
        }

        public string NewPassword { get { return newPassword.Text; } }
        public string OldPassword { get { return oldPassword.Text; } }
        /// <summary>
        /// The spinner's decimal is truncated to int; the designer default is 30 with a step of 5.
        /// </summary>
        public int Period { get { return (int)period.Value; } }
        public bool AllowEmptyPassword { get { return allowEmptyPasswordCheckBox.Checked; } }
        public bool AllowChangePassword { get { return allowChangePasswordCheckBox.Checked; } }
        public bool PasswordNeverExpired { get { return passwordNeverExpiredCheckBox.Checked; } }
        public int PasswordMinLength { get { return (int)passwordMinLengthNumericUpDown.Value; } }
        /// <summary>
        /// Reverses the converter used to fill the combo box and needs an item to be selected.
        /// </summary>
        public ConfigManagerUser.PasswordStrengthType PasswordStrength { get { return (ConfigManagerUser.PasswordStrengthType)System.ComponentModel.TypeDescriptor.GetConverter(typeof(ConfigManagerUser.PasswordStrengthType)).ConvertFrom(null, null, passwordStrengthComboBox.SelectedItem.ToString()); } }
        public int PasswordMaxRetryCount { get { return (int)passwordMaxRetryCountNumericUpDown.Value; } }
        public int LastPasswordsCount { get { return (int)lastPasswordsCountNumericUpDown.Value; } }
        private ConfigManagerUser user;
    }
}
