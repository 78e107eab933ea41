/*
 * Shows a modal dialog that asks for a new password twice, checks its length and that both entries
 * match, and turns it into a hash string exposed through Value. The host sets Document, Node and
 * Params through the CustomDialog interface before calling DoModal. Params chooses the hash kind,
 * the length bounds and an optional path to a salt node. On OK, CalculateHash reads the salt from
 * that node or creates one, hashes the password with it, and okButton_Click writes a newly created
 * salt back into the document when the node was empty.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Nevron.UI.WinForm.Controls;
using Lanlara.Xml.UI;
using Lanlara.LogRoute;

namespace Lanlara.Xml
{
	public class PasswordDialog : LocalizableDialog, CustomDialog
	{
        /// <summary>
        /// Values use the enum defaults, so an unset passwordHashType is SHA1 (0).
        /// </summary>
        enum PasswordHashType
        {
            SHA1 = 0,
            MD5 = 1,
            SHA256 = 2,
            BCRYPT = 3
        }

		#region Data
		private PasswordHashType passwordHashType;
		private string passwordHash;
		private int minLength;
		/// <summary>
		/// 32767 is also the MaxLength the text boxes get while their prompt is showing.
		/// </summary>
		private int maxLength = 32767;
		private string saltNodePath;
		private XmlNodeCM node;
		private XmlWithSchemaDocument document;
		/// <summary>
		/// Set by CalculateHash and then read by okButton_Click to decide whether to store the
		/// salt, so the hash must be computed first.
		/// </summary>
		private string salt;
		private System.ComponentModel.IContainer components;
		private Nevron.UI.WinForm.Controls.NDecorator nDecorator1;
		private System.Windows.Forms.Label minMaxLabel;
		private Nevron.UI.WinForm.Controls.NButton cancelButton;
		private Nevron.UI.WinForm.Controls.NButton okButton;
		private Lanlara.Xml.TextBoxWithPrompt passwordRepeatTextBox;
		private Lanlara.Xml.TextBoxWithPrompt passwordTextBox;
		#endregion

		#region Constructor & Destructor
		public PasswordDialog() : base()
		{
			InitializeComponent();
			Localize();

			passwordTextBox.Prompt = Messages.Get("NewPassword");
			passwordTextBox.Text = "";
			passwordRepeatTextBox.Prompt = Messages.Get("NewPasswordRepeat");
			passwordRepeatTextBox.Text = "";
		}
		#endregion

		/// <summary>
		/// Returns an empty string for an empty password, or when any exception occurs (the
		/// exception is logged). MD5, SHA1 and SHA256 hash the ASCII bytes of the password followed
		/// by the salt, so with salt "" and password "abc" the input is just "abc". BCRYPT hashes
		/// with the salt and then passes the ASCII bytes of the resulting bcrypt string to
		/// HexCoder.
		/// </summary>
		private string CalculateHash()
		{
			string retValue = "";
			string passwordString = passwordTextBox.Text;

			if (String.IsNullOrEmpty(passwordString))
			{
				return retValue;
			}

			try
			{
				// Reset on each call so a salt from an earlier OK attempt is not reused when there
				// is no path or node.
				salt = "";

				if (!String.IsNullOrEmpty(saltNodePath))
				{
					XmlNodeCM saltNode = document.GetNodeByPath(node, saltNodePath);

					// An existing salt in the node is used as is; an empty node gets a fresh
					// bcrypt salt, which the MD5, SHA1 and SHA256 cases also use.
					if (saltNode != null)
					{
						// Need to add salt
						salt = !String.IsNullOrEmpty(saltNode.InnerText) ? saltNode.InnerText : BCrypt.Net.BCrypt.GenerateSalt();
					}
				}

				switch (passwordHashType)
				{
					case PasswordHashType.MD5:
						using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
						{
							retValue = HexCoder.FromByteToHex(md5.ComputeHash(System.Text.Encoding.ASCII.GetBytes(passwordString + salt)));
						}
						break;

					case PasswordHashType.SHA1:
						using (System.Security.Cryptography.SHA1 sha1 = System.Security.Cryptography.SHA1.Create())
						{
							retValue = HexCoder.FromByteToHex(sha1.ComputeHash(System.Text.Encoding.ASCII.GetBytes(passwordString + salt)));
						}
						break;

					case PasswordHashType.SHA256:
						using (System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
						{
							retValue = HexCoder.FromByteToHex(sha256.ComputeHash(System.Text.Encoding.ASCII.GetBytes(passwordString + salt)));
						}
						break;


					case PasswordHashType.BCRYPT:
						// With no salt node a salt is generated for this call only and is not
						// stored in salt.
						retValue = HexCoder.FromByteToHex(System.Text.Encoding.ASCII.GetBytes(BCrypt.Net.BCrypt.HashPassword(passwordString, !String.IsNullOrEmpty(salt) ? salt : BCrypt.Net.BCrypt.GenerateSalt())));
						break;
				}
			}
			catch (Exception ex)
			{
				Lanlara.LogRoute.Log.Write(ex);
			}
            return retValue;
        }

		/// <summary>
		/// Checks run in order: maximum length, minimum length, then match. Each failure shows an
		/// error and leaves the dialog open.
		/// </summary>
		private void okButton_Click(object sender, EventArgs e)
		{
			if (passwordTextBox.Text.Length > maxLength)
			{
				string message = String.Format(Messages.Get("ValueCannotBeBigger"), maxLength);
				MessagesGUI.DisplayError(message);
				return;
			}

			if (passwordTextBox.Text.Length < minLength)
			{
				string message = String.Format(Messages.Get("ValueCannotBeSmaller"), minLength);
				MessagesGUI.DisplayError(message);
				return;
			}

			if (passwordTextBox.Text == passwordRepeatTextBox.Text)
			{
				passwordHash = CalculateHash();

				// Writes only when the node is still empty, so a salt that already exists in the
				// document is never overwritten.
				if (!String.IsNullOrEmpty(salt) && !String.IsNullOrEmpty(saltNodePath))
				{
					XmlNodeCM saltNode = document.GetNodeByPath(node, saltNodePath);

					if (saltNode != null && String.IsNullOrEmpty(saltNode.InnerText))
					{
						// Tu cargiia, chanacvlebs
						document.SetInnerText(saltNode, salt, true, true);
					}
				}
				
				this.DialogResult = DialogResult.OK;
				this.Close();
				return;
			}

			MessagesGUI.DisplayError(Messages.Get("PasswordNotConfirmed"));
		}

		/// <summary>
		/// While the prompt is showing, the label reports a length of 0 and the limit is raised to
		/// 32767 instead of maxLength.
		/// </summary>
		private void passwordTextBox_TextChanged(object sender, EventArgs e)
		{
			if (!passwordTextBox.IsPromptShowing)
			{
				minMaxLabel.Text = String.Format(Messages.Get("MinMaxLengthAndCurrentLength"), minLength, maxLength, passwordTextBox.TextLength);
				passwordTextBox.MaxLength = maxLength;
			}
			else
			{
				minMaxLabel.Text = String.Format(Messages.Get("MinMaxLengthAndCurrentLength"), minLength, maxLength, 0);
				passwordTextBox.MaxLength = 32767; 
			}
		}

		private void passwordRepeatTextBox_TextChanged(object sender, EventArgs e)
		{
			if(!passwordRepeatTextBox.IsPromptShowing)
				passwordRepeatTextBox.MaxLength = maxLength;
			else
				passwordRepeatTextBox.MaxLength = 32767;
		}

		protected override void OnResize(EventArgs e)
		{
			// The height is forced to 185 on every resize, so only the width can change.
			this.Height = 185;
			base.OnResize (e);
		}

		/// <summary>
		/// Enter in the repeat box runs the same validation and closing as the OK button.
		/// </summary>
		private void passwordRepeatTextBox_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if (e.KeyCode == System.Windows.Forms.Keys.Return)
			{
				okButton_Click(sender, e);
			}
		}

		#region CustomDialog Members

		XmlWithSchemaDocument CustomDialog.Document
		{
			set
			{ 
				document = value;
			}
		}

		/// <summary>
		/// Expects "type|min|max|saltPath", for example "SHA256|6|20|salt" gives SHA256, minLength
		/// 6, maxLength 20 and saltNodePath "salt". An unknown type keeps the current type, an
		/// empty value changes nothing, and Convert.ToInt32 throws on a non-numeric bound.
		/// </summary>
		string CustomDialog.Params
		{
			set
			{
				if (!String.IsNullOrEmpty(value))
				{
					string[] array = value.Split(new char[] { '|' });
					// Calculate type
					switch (array[0].ToUpper())
					{
						case "SHA1":
							passwordHashType = PasswordHashType.SHA1;
							break;

						case "MD5":
							passwordHashType = PasswordHashType.MD5;
							break;

						case "SHA256":
							passwordHashType = PasswordHashType.SHA256;
							break;

						case "BCRYPT":
							passwordHashType = PasswordHashType.BCRYPT;
							break;
					}

					// Min length
					if (array.Length > 1)
					{
						minLength = Convert.ToInt32(array[1]);
					}

					// Max length
					if (array.Length > 2)
					{
						maxLength = Convert.ToInt32(array[2]);
					}

					// Salt
					if (array.Length > 3)
					{
						saltNodePath = array[3];
					}
				}
			}
		}

		public string Value
		{
			get
			{
				return passwordHash;
			}
			set
			{
				passwordHash = value;
			}
		}

		public XmlNodeCM Node
		{
			set
			{
				node = value;
			}
		}

 		/// <summary>
 		/// The label is filled here because Params is set after the constructor has run; returns
 		/// true only when OK closed the dialog.
 		/// </summary>
 		public bool DoModal()
		{
			passwordTextBox.Select();
			minMaxLabel.Text = String.Format(Messages.Get("MinMaxLengthAndCurrentLength"), minLength, maxLength, 0);
			return ShowDialog() == DialogResult.OK;
		}

		#endregion

		#region Dispose
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion

		#region Windows Designer Generated Code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.nDecorator1 = new Nevron.UI.WinForm.Controls.NDecorator();
			this.minMaxLabel = new System.Windows.Forms.Label();
			this.passwordRepeatTextBox = new Lanlara.Xml.TextBoxWithPrompt();
			this.passwordTextBox = new Lanlara.Xml.TextBoxWithPrompt();
			this.cancelButton = new Nevron.UI.WinForm.Controls.NButton();
			this.okButton = new Nevron.UI.WinForm.Controls.NButton();
			((System.ComponentModel.ISupportInitialize)(this.nDecorator1)).BeginInit();
			this.nDecorator1.SuspendLayout();
			this.SuspendLayout();
			// 
			// nDecorator1
			// 
			this.nDecorator1.Controls.Add(this.minMaxLabel);
			this.nDecorator1.Controls.Add(this.passwordRepeatTextBox);
			this.nDecorator1.Controls.Add(this.passwordTextBox);
			this.nDecorator1.Controls.Add(this.cancelButton);
			this.nDecorator1.Controls.Add(this.okButton);
			this.nDecorator1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.nDecorator1.Location = new System.Drawing.Point(0, 0);
			this.nDecorator1.Name = "nDecorator1";
			this.nDecorator1.Size = new System.Drawing.Size(284, 146);
			this.nDecorator1.TabIndex = 0;
			this.nDecorator1.Text = "nDecorator1";
			// 
			// minMaxLabel
			// 
			this.minMaxLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.minMaxLabel.BackColor = System.Drawing.Color.Transparent;
			this.minMaxLabel.Location = new System.Drawing.Point(9, 68);
			this.minMaxLabel.Name = "minMaxLabel";
			this.minMaxLabel.Size = new System.Drawing.Size(263, 20);
			this.minMaxLabel.TabIndex = 4;
			this.minMaxLabel.Text = "label1";
			// 
			// passwordRepeatTextBox
			// 
			this.passwordRepeatTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.passwordRepeatTextBox.CustomCopyPasteKeyHandle = false;
			this.passwordRepeatTextBox.DelayedChangedEventTimeout = 500;
			this.passwordRepeatTextBox.EnableDelayedChangedEvent = false;
			this.passwordRepeatTextBox.Location = new System.Drawing.Point(12, 47);
			this.passwordRepeatTextBox.Name = "passwordRepeatTextBox";
			this.passwordRepeatTextBox.PasswordChar = '●';
			this.passwordRepeatTextBox.Prompt = "";
			this.passwordRepeatTextBox.Size = new System.Drawing.Size(260, 18);
			this.passwordRepeatTextBox.TabIndex = 1;
			this.passwordRepeatTextBox.TrimWhenPaste = false;
			this.passwordRepeatTextBox.UseSystemPasswordChar = true;
			this.passwordRepeatTextBox.TextChanged += new System.EventHandler(this.passwordRepeatTextBox_TextChanged);
			this.passwordRepeatTextBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.passwordRepeatTextBox_KeyDown);
			// 
			// passwordTextBox
			// 
			this.passwordTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.passwordTextBox.CustomCopyPasteKeyHandle = false;
			this.passwordTextBox.DelayedChangedEventTimeout = 500;
			this.passwordTextBox.EnableDelayedChangedEvent = false;
			this.passwordTextBox.Location = new System.Drawing.Point(12, 12);
			this.passwordTextBox.Name = "passwordTextBox";
			this.passwordTextBox.PasswordChar = '●';
			this.passwordTextBox.Prompt = "";
			this.passwordTextBox.Size = new System.Drawing.Size(260, 18);
			this.passwordTextBox.TabIndex = 0;
			this.passwordTextBox.TrimWhenPaste = false;
			this.passwordTextBox.UseSystemPasswordChar = true;
			this.passwordTextBox.TextChanged += new System.EventHandler(this.passwordTextBox_TextChanged);
			// 
			// cancelButton
			// 
			this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(197, 111);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 3;
			this.cancelButton.Text = "%DialogCancel%";
			this.cancelButton.UseVisualStyleBackColor = false;
			// 
			// okButton
			// 
			this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.okButton.Location = new System.Drawing.Point(116, 111);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(75, 23);
			this.okButton.TabIndex = 2;
			this.okButton.Text = "%DialogOk%";
			this.okButton.UseVisualStyleBackColor = false;
			this.okButton.Click += new System.EventHandler(this.okButton_Click);
			// 
			// PasswordDialog
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(284, 146);
			this.ControlBox = false;
			this.Controls.Add(this.nDecorator1);
			this.Name = "PasswordDialog";
			this.ShowCaptionImage = false;
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "%ChangePassword%";
			((System.ComponentModel.ISupportInitialize)(this.nDecorator1)).EndInit();
			this.nDecorator1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
