namespace Lanlara.ConfigMaster
{
    partial class ChangePassword
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing) 
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.oldPassword = new Lanlara.Xml.TextBoxWithPrompt();
            this.newPassword = new Lanlara.Xml.TextBoxWithPrompt();
            this.newPasswordAgain = new Lanlara.Xml.TextBoxWithPrompt();
            this.ok = new Nevron.UI.WinForm.Controls.NButton();
            this.cancel = new Nevron.UI.WinForm.Controls.NButton();
            this.label4 = new System.Windows.Forms.Label();
            this.period = new Nevron.UI.WinForm.Controls.NNumericUpDown();
            this.login = new Lanlara.Xml.TextBoxWithPrompt();
            this.caps = new System.Windows.Forms.Label();
            this.rus = new System.Windows.Forms.Label();
            this.timer = new System.Windows.Forms.Timer(this.components);
            this.NDecorator1 = new Nevron.UI.WinForm.Controls.NDecorator();
            this.lastPasswordsCountNumericUpDown = new Nevron.UI.WinForm.Controls.NNumericUpDown();
            this.label5 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.passwordStrengthComboBox = new Nevron.UI.WinForm.Controls.NComboBox();
            this.passwordMaxRetryCountNumericUpDown = new Nevron.UI.WinForm.Controls.NNumericUpDown();
            this.passwordMinLengthNumericUpDown = new Nevron.UI.WinForm.Controls.NNumericUpDown();
            this.passwordNeverExpiredCheckBox = new Nevron.UI.WinForm.Controls.NCheckBox();
            this.allowEmptyPasswordCheckBox = new Nevron.UI.WinForm.Controls.NCheckBox();
            this.allowChangePasswordCheckBox = new Nevron.UI.WinForm.Controls.NCheckBox();
            ((System.ComponentModel.ISupportInitialize)(this.period)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.NDecorator1)).BeginInit();
            this.NDecorator1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lastPasswordsCountNumericUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.passwordMaxRetryCountNumericUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.passwordMinLengthNumericUpDown)).BeginInit();
            this.SuspendLayout();
            // 
            // oldPassword
            // 
            this.oldPassword.Location = new System.Drawing.Point(12, 33);
            this.oldPassword.Name = "oldPassword";
            this.oldPassword.PasswordChar = '●';
            this.oldPassword.Prompt = "";
            this.oldPassword.Size = new System.Drawing.Size(300, 18);
            this.oldPassword.TabIndex = 3;
            // 
            // newPassword
            // 
            this.newPassword.Location = new System.Drawing.Point(12, 67);
            this.newPassword.Name = "newPassword";
            this.newPassword.PasswordChar = '●';
            this.newPassword.Prompt = "";
            this.newPassword.Size = new System.Drawing.Size(300, 18);
            this.newPassword.TabIndex = 5;
            // 
            // newPasswordAgain
            // 
            this.newPasswordAgain.Location = new System.Drawing.Point(12, 91);
            this.newPasswordAgain.Name = "newPasswordAgain";
            this.newPasswordAgain.PasswordChar = '●';
            this.newPasswordAgain.Prompt = "";
            this.newPasswordAgain.Size = new System.Drawing.Size(300, 18);
            this.newPasswordAgain.TabIndex = 7;
            // 
            // ok
            // 
            this.ok.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.ok.Location = new System.Drawing.Point(237, 371);
            this.ok.Name = "ok";
            this.ok.Size = new System.Drawing.Size(75, 23);
            this.ok.TabIndex = 10;
            this.ok.Text = "%DialogOk%";
            this.ok.UseVisualStyleBackColor = false;
            this.ok.Click += new System.EventHandler(this.Ok_Click);
            // 
            // cancel
            // 
            this.cancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancel.Location = new System.Drawing.Point(237, 400);
            this.cancel.Name = "cancel";
            this.cancel.Size = new System.Drawing.Size(75, 23);
            this.cancel.TabIndex = 11;
            this.cancel.Text = "%DialogCancel%";
            this.cancel.UseVisualStyleBackColor = false;
            // 
            // label4
            // 
            this.label4.BackColor = System.Drawing.Color.Transparent;
            this.label4.Location = new System.Drawing.Point(8, 131);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(88, 16);
            this.label4.TabIndex = 8;
            this.label4.Text = "%ExpireDays%";
            // 
            // period
            // 
            this.period.Increment = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.period.Location = new System.Drawing.Point(227, 127);
            this.period.Maximum = new decimal(new int[] {
            1410065407,
            2,
            0,
            0});
            this.period.Name = "period";
            this.period.Size = new System.Drawing.Size(85, 20);
            this.period.TabIndex = 9;
            this.period.Value = new decimal(new int[] {
            30,
            0,
            0,
            0});
            // 
            // login
            // 
            this.login.Location = new System.Drawing.Point(12, 9);
            this.login.Name = "login";
            this.login.Prompt = "";
            this.login.ReadOnly = true;
            this.login.Size = new System.Drawing.Size(300, 18);
            this.login.TabIndex = 1;
            // 
            // caps
            // 
            this.caps.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom)));
            this.caps.BackColor = System.Drawing.Color.Transparent;
            this.caps.Location = new System.Drawing.Point(55, 410);
            this.caps.Name = "caps";
            this.caps.Size = new System.Drawing.Size(41, 16);
            this.caps.TabIndex = 12;
            this.caps.Text = "CAPS";
            // 
            // rus
            // 
            this.rus.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom)));
            this.rus.BackColor = System.Drawing.Color.Transparent;
            this.rus.Location = new System.Drawing.Point(150, 410);
            this.rus.Name = "rus";
            this.rus.Size = new System.Drawing.Size(34, 16);
            this.rus.TabIndex = 13;
            this.rus.Text = "RUS";
            // 
            // timer
            // 
            this.timer.Enabled = true;
            this.timer.Interval = 500;
            this.timer.Tick += new System.EventHandler(this.Timer_Tick);
            // 
            // NDecorator1
            // 
            this.NDecorator1.Controls.Add(this.lastPasswordsCountNumericUpDown);
            this.NDecorator1.Controls.Add(this.label5);
            this.NDecorator1.Controls.Add(this.label3);
            this.NDecorator1.Controls.Add(this.label2);
            this.NDecorator1.Controls.Add(this.label1);
            this.NDecorator1.Controls.Add(this.passwordStrengthComboBox);
            this.NDecorator1.Controls.Add(this.passwordMaxRetryCountNumericUpDown);
            this.NDecorator1.Controls.Add(this.passwordMinLengthNumericUpDown);
            this.NDecorator1.Controls.Add(this.passwordNeverExpiredCheckBox);
            this.NDecorator1.Controls.Add(this.allowEmptyPasswordCheckBox);
            this.NDecorator1.Controls.Add(this.allowChangePasswordCheckBox);
            this.NDecorator1.Controls.Add(this.rus);
            this.NDecorator1.Controls.Add(this.oldPassword);
            this.NDecorator1.Controls.Add(this.caps);
            this.NDecorator1.Controls.Add(this.newPassword);
            this.NDecorator1.Controls.Add(this.newPasswordAgain);
            this.NDecorator1.Controls.Add(this.ok);
            this.NDecorator1.Controls.Add(this.cancel);
            this.NDecorator1.Controls.Add(this.label4);
            this.NDecorator1.Controls.Add(this.login);
            this.NDecorator1.Controls.Add(this.period);
            this.NDecorator1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.NDecorator1.Location = new System.Drawing.Point(0, 0);
            this.NDecorator1.Name = "NDecorator1";
            this.NDecorator1.Size = new System.Drawing.Size(324, 435);
            this.NDecorator1.TabIndex = 0;
            // 
            // lastPasswordsCountNumericUpDown
            // 
            this.lastPasswordsCountNumericUpDown.Location = new System.Drawing.Point(227, 236);
            this.lastPasswordsCountNumericUpDown.Name = "lastPasswordsCountNumericUpDown";
            this.lastPasswordsCountNumericUpDown.Size = new System.Drawing.Size(85, 20);
            this.lastPasswordsCountNumericUpDown.TabIndex = 24;
            // 
            // label5
            // 
            this.label5.BackColor = System.Drawing.Color.Transparent;
            this.label5.Location = new System.Drawing.Point(9, 236);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(175, 23);
            this.label5.TabIndex = 23;
            this.label5.Text = "%LastUsedPasswordsCount%";
            // 
            // label3
            // 
            this.label3.BackColor = System.Drawing.Color.Transparent;
            this.label3.Location = new System.Drawing.Point(9, 210);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(175, 23);
            this.label3.TabIndex = 22;
            this.label3.Text = "%PasswordMaxRetryCount%";
            // 
            // label2
            // 
            this.label2.BackColor = System.Drawing.Color.Transparent;
            this.label2.Location = new System.Drawing.Point(9, 182);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(175, 23);
            this.label2.TabIndex = 21;
            this.label2.Text = "%PasswordStrength%";
            // 
            // label1
            // 
            this.label1.BackColor = System.Drawing.Color.Transparent;
            this.label1.Location = new System.Drawing.Point(9, 156);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(175, 23);
            this.label1.TabIndex = 20;
            this.label1.Text = "%PasswordMinLength%";
            // 
            // passwordStrengthComboBox
            // 
            this.passwordStrengthComboBox.Location = new System.Drawing.Point(227, 182);
            this.passwordStrengthComboBox.Name = "passwordStrengthComboBox";
            this.passwordStrengthComboBox.Size = new System.Drawing.Size(85, 22);
            this.passwordStrengthComboBox.TabIndex = 19;
            // 
            // passwordMaxRetryCountNumericUpDown
            // 
            this.passwordMaxRetryCountNumericUpDown.Location = new System.Drawing.Point(227, 210);
            this.passwordMaxRetryCountNumericUpDown.Name = "passwordMaxRetryCountNumericUpDown";
            this.passwordMaxRetryCountNumericUpDown.Size = new System.Drawing.Size(85, 20);
            this.passwordMaxRetryCountNumericUpDown.TabIndex = 18;
            // 
            // passwordMinLengthNumericUpDown
            // 
            this.passwordMinLengthNumericUpDown.Location = new System.Drawing.Point(227, 156);
            this.passwordMinLengthNumericUpDown.Name = "passwordMinLengthNumericUpDown";
            this.passwordMinLengthNumericUpDown.Size = new System.Drawing.Size(85, 20);
            this.passwordMinLengthNumericUpDown.TabIndex = 17;
            // 
            // passwordNeverExpiredCheckBox
            // 
            this.passwordNeverExpiredCheckBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom)));
            this.passwordNeverExpiredCheckBox.AutoSize = true;
            this.passwordNeverExpiredCheckBox.ButtonProperties.BorderOffset = 2;
            this.passwordNeverExpiredCheckBox.Checked = true;
            this.passwordNeverExpiredCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.passwordNeverExpiredCheckBox.Enabled = false;
            this.passwordNeverExpiredCheckBox.Location = new System.Drawing.Point(12, 325);
            this.passwordNeverExpiredCheckBox.Name = "passwordNeverExpiredCheckBox";
            this.passwordNeverExpiredCheckBox.Size = new System.Drawing.Size(152, 17);
            this.passwordNeverExpiredCheckBox.TabIndex = 16;
            this.passwordNeverExpiredCheckBox.Text = "%PasswordNeverExpired%";
            this.passwordNeverExpiredCheckBox.TransparentBackground = true;
            this.passwordNeverExpiredCheckBox.UseVisualStyleBackColor = false;
            this.passwordNeverExpiredCheckBox.CheckedChanged += new System.EventHandler(this.PasswordNeverExpiredCheckBox_CheckedChanged);
            // 
            // allowEmptyPasswordCheckBox
            // 
            this.allowEmptyPasswordCheckBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom)));
            this.allowEmptyPasswordCheckBox.AutoSize = true;
            this.allowEmptyPasswordCheckBox.ButtonProperties.BorderOffset = 2;
            this.allowEmptyPasswordCheckBox.Location = new System.Drawing.Point(12, 279);
            this.allowEmptyPasswordCheckBox.Name = "allowEmptyPasswordCheckBox";
            this.allowEmptyPasswordCheckBox.Size = new System.Drawing.Size(142, 17);
            this.allowEmptyPasswordCheckBox.TabIndex = 14;
            this.allowEmptyPasswordCheckBox.Text = "%AllowEmptyPassword%";
            this.allowEmptyPasswordCheckBox.TransparentBackground = true;
            this.allowEmptyPasswordCheckBox.UseVisualStyleBackColor = false;
            this.allowEmptyPasswordCheckBox.CheckedChanged += new System.EventHandler(this.AllowEmptyPasswordCheckBox_CheckedChanged);
            // 
            // allowChangePasswordCheckBox
            // 
            this.allowChangePasswordCheckBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom)));
            this.allowChangePasswordCheckBox.AutoSize = true;
            this.allowChangePasswordCheckBox.ButtonProperties.BorderOffset = 2;
            this.allowChangePasswordCheckBox.Location = new System.Drawing.Point(12, 302);
            this.allowChangePasswordCheckBox.Name = "allowChangePasswordCheckBox";
            this.allowChangePasswordCheckBox.Size = new System.Drawing.Size(150, 17);
            this.allowChangePasswordCheckBox.TabIndex = 15;
            this.allowChangePasswordCheckBox.Text = "%AllowChangePassword%";
            this.allowChangePasswordCheckBox.TransparentBackground = true;
            this.allowChangePasswordCheckBox.UseVisualStyleBackColor = false;
            // 
            // ChangePassword
            // 
            this.AcceptButton = this.ok;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.cancel;
            this.ClientSize = new System.Drawing.Size(324, 435);
            this.Controls.Add(this.NDecorator1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ChangePassword";
            this.ShowCaptionImage = false;
            this.ShowInTaskbar = false;
            this.Sizable = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "%ChangePassword%";
            ((System.ComponentModel.ISupportInitialize)(this.period)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.NDecorator1)).EndInit();
            this.NDecorator1.ResumeLayout(false);
            this.NDecorator1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lastPasswordsCountNumericUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.passwordMaxRetryCountNumericUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.passwordMinLengthNumericUpDown)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion

        private Lanlara.Xml.TextBoxWithPrompt oldPassword;
        private Lanlara.Xml.TextBoxWithPrompt newPassword;
        private Lanlara.Xml.TextBoxWithPrompt newPasswordAgain;
        private Nevron.UI.WinForm.Controls.NButton ok;
        private Nevron.UI.WinForm.Controls.NButton cancel;
        private System.Windows.Forms.Label label4;
        private Nevron.UI.WinForm.Controls.NNumericUpDown period;
        private Lanlara.Xml.TextBoxWithPrompt login;
        private System.Windows.Forms.Label caps;
        private System.Windows.Forms.Label rus;
        private System.Windows.Forms.Timer timer;
        private Nevron.UI.WinForm.Controls.NDecorator NDecorator1;
        private Nevron.UI.WinForm.Controls.NCheckBox passwordNeverExpiredCheckBox;
        private Nevron.UI.WinForm.Controls.NCheckBox allowEmptyPasswordCheckBox;
        private Nevron.UI.WinForm.Controls.NCheckBox allowChangePasswordCheckBox;
        private Nevron.UI.WinForm.Controls.NNumericUpDown passwordMaxRetryCountNumericUpDown;
        private Nevron.UI.WinForm.Controls.NNumericUpDown passwordMinLengthNumericUpDown;
        private Nevron.UI.WinForm.Controls.NComboBox passwordStrengthComboBox;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label2;
        private readonly bool fromAdmin;
        private Nevron.UI.WinForm.Controls.NNumericUpDown lastPasswordsCountNumericUpDown;
        private System.Windows.Forms.Label label5;

    }
}
