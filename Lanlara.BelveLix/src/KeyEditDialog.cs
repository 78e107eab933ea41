/*
 * Edits a key entered as up to three 16-hex-digit parts, showing a six-digit check value and
 * returning the joined parts through Value. Each box's TextChanged handler clears the shared
 * processEvents flag and calls TextBoxChangedHelper. The helper validates that box with
 * CheckInputString, then either selects the bad character and disables OK or recomputes the check
 * value. CalculateChecksum picks single or Triple DES by the joined length and passes repeated
 * Triple-DES keys to CalculateChecksumForWeakKeys. DoModal computes the check value once before
 * showing the dialog and reports whether OK closed it.
 */
using System;
using System.Windows.Forms;
using Nevron.UI.WinForm.Controls;
using Lanlara.Xml;

namespace Lanlara.BelveLix
{
	////////////////////////////////////////////////////////////////////////
	//KeyEditDialog
	public class KeyEditDialog : Lanlara.Xml.UI.LocalizableDialog, Lanlara.Xml.UI.CustomDialog
	{
		public KeyEditDialog()
		{
			// InitializeComponent has to run first, since it creates every control the other
			// members read or write.
			InitializeComponent();
			base.Localize();
		}

		public Lanlara.Xml.XmlWithSchemaDocument Document
		{
			set
			{
			}
		}

		public string Params
		{
			set
			{
			}
		}

		public System.String Value
		{
			get
			{
				// The boxes are joined with no separator, so parts of 16, 16 and 0 digits give a
				// 32-digit value, and any spaces typed stay in the result.
				return firstComponentTextBox.Text + secondComponentTextBox.Text + thirdComponentTextBox.Text;
			}
			// Only whole 16-digit parts are loaded: a 40-digit value fills two boxes and drops the
			// remaining 8 digits.
			set
			{
				// Null or empty leaves all three boxes as they are, and a shorter value leaves the
				// boxes it does not reach holding their previous text.
				if (!string.IsNullOrEmpty(value))
				{
					if (value.Length >= 16)
					{
						firstComponentTextBox.Text = value.Substring(0, 16);
					}
					if (value.Length >= 32)
					{
						secondComponentTextBox.Text = value.Substring(16, 16);
					}
					if (value.Length >= 48)
					{
						thirdComponentTextBox.Text = value.Substring(32, 16);
					}
				}
			}
		}

		public Lanlara.Xml.XmlNodeCM Node
		{
			set
			{
			}
		}

		/// <summary>
		/// Check value for the joined key: encrypts one 8-byte zero block with a zero IV and
		/// returns the first 6 hex digits, or null when anything throws (for example odd or non-hex
		/// text, or a key length the providers reject).
		/// </summary>
		private string CalculateChecksum()
		{
			string tmp;
			System.Security.Cryptography.SymmetricAlgorithm tdes;
			byte[] key;
			System.IO.MemoryStream mStream;
			System.Security.Cryptography.CryptoStream cs;
			byte[] buffer;
			byte[] enc;
			string result;

			try
			{
				// The branch below tests the number of characters, not bytes: 16 digits or fewer
				// go to DES, while 32 or 48 digits go to Triple DES.
				tmp = firstComponentTextBox.Text + secondComponentTextBox.Text + thirdComponentTextBox.Text;

				key = Lanlara.Xml.HexCoder.FromHexToByte(tmp);
				// Up to 16 hex digits is a single 8-byte DES key; 32 or 48 digits go to
				// Triple-DES, whose IsWeakKey is true when the parts repeat so that it acts as
				// single DES.
				if (tmp.Length > 16)
				{
					if (System.Security.Cryptography.TripleDES.IsWeakKey(key))
					{
						// The Triple-DES provider will not take such a key, so the same result is
						// computed with plain DES.
						return CalculateChecksumForWeakKeys();
					}
					else
					{
						tdes = new System.Security.Cryptography.TripleDESCryptoServiceProvider();
					}
				}
				else
				{
					tdes = new System.Security.Cryptography.DESCryptoServiceProvider();
				}
				tdes.Key = key;
				// A zero IV on one all-zero block makes the result the plain encryption of zeros
				// under the key. With PaddingMode.Zeros an exact block adds no padding block, so
				// enc holds 8 bytes (16 hex digits), of which the first 6 are kept.
				tdes.IV = new byte[8];
				tdes.Padding = System.Security.Cryptography.PaddingMode.Zeros;
				mStream = new System.IO.MemoryStream();
				cs = new System.Security.Cryptography.CryptoStream(mStream, tdes.CreateEncryptor(), System.Security.Cryptography.CryptoStreamMode.Write);
				buffer = new byte[8];
				cs.Write(buffer, 0, buffer.Length);
				// FlushFinalBlock pushes the last block into mStream before ToArray reads it.
				cs.FlushFinalBlock();
				enc = mStream.ToArray();
				cs.Close();
				mStream.Close();
				tdes.Clear();
				result = Lanlara.Xml.HexCoder.FromByteToHex(enc).Substring(0, 6);
			}
			catch
			{
				return null;
			}
			return result;
		}

		/// <summary>
		/// Single-DES equivalent of a repeated Triple-DES key. With 32 digits the first part is
		/// used; with 48 digits and parts one and two equal, the third part is the effective key,
		/// otherwise the first. Any other length returns null.
		/// </summary>
		private string CalculateChecksumForWeakKeys()
		{
			string tmp;
			System.Security.Cryptography.DESCryptoServiceProvider des;
			byte[] key;
			string key1, key2, key3;
			System.IO.MemoryStream mStream;
			System.Security.Cryptography.CryptoStream cs;
			byte[] buffer;
			byte[] enc;
			string result;

			try
			{
				tmp = firstComponentTextBox.Text + secondComponentTextBox.Text + thirdComponentTextBox.Text;

				des = new System.Security.Cryptography.DESCryptoServiceProvider();
				// Lengths are counted in hex digits: 0x20 is 32 and 0x30 is 48. Triple DES
				// encrypts with K1, decrypts with K2, then encrypts with K3. When K1 equals K2 the
				// first two steps cancel, leaving single DES under K3; when K2 equals K3, single
				// DES under K1 remains. A 32-digit key reuses K1 as K3, so its weak form reduces
				// to K1.
				switch (tmp.Length)
				{
					case 0x20:
						key = Lanlara.Xml.HexCoder.FromHexToByte(tmp.Substring(0, 16));
						break;
					case 0x30:
						key1 = tmp.Substring(0, 16);
						key2 = tmp.Substring(16, 16);
						key3 = tmp.Substring(32, 16);
						if (key1 == key2)
						{
							key = Lanlara.Xml.HexCoder.FromHexToByte(key3);
						}
						else
						{
							key = Lanlara.Xml.HexCoder.FromHexToByte(key1);
						}
						break;

					default:
						return null;
				}
				des.Key = key;
				des.IV = new byte[8];
				des.Padding = System.Security.Cryptography.PaddingMode.Zeros;
				mStream = new System.IO.MemoryStream();
				cs = new System.Security.Cryptography.CryptoStream(mStream, des.CreateEncryptor(), System.Security.Cryptography.CryptoStreamMode.Write);
				buffer = new byte[8];
				cs.Write(buffer, 0, buffer.Length);
				cs.FlushFinalBlock();
				enc = mStream.ToArray();
				cs.Close();
				mStream.Close();
				result = Lanlara.Xml.HexCoder.FromByteToHex(enc).Substring(0, 6);
			}
			catch
			{
				return null;
			}
			return result;
		}

		/// <summary>
		/// Runs with processEvents cleared, so writing Text back does not re-enter through
		/// TextChanged.
		/// </summary>
		private void TextBoxChangedHelper(TextBox textBox)
		{
			string text = textBox.Text;
			int errIndex = CheckInputString(text);
			int ind = textBox.SelectionStart;
			// The caret is put back where it was after the text is written back.
			textBox.Text = text;
			textBox.SelectionStart = ind;
			// OK stays disabled while any box holds an invalid character or no check value can be
			// computed.
			if (errIndex != -1)
			{
				textBox.SelectionStart = errIndex;
				textBox.SelectionLength = 1;
				okButton.Enabled = false;
			}
			else
			{
				// A null check value empties this box, and the IsNullOrEmpty test then keeps OK
				// disabled.
				checksumTextBox.Text = this.CalculateChecksum();
				okButton.Enabled = !string.IsNullOrEmpty(checksumTextBox.Text);
			}
		}

		/// <summary>
		/// Returns the index of the first invalid character, or -1. Spaces are allowed. Beyond 16
		/// characters the index is 16, so the 17th character is selected.
		/// </summary>
		private static int CheckInputString(string str)
		{
			int i;

			// Example: a 17-character string returns 16 without scanning, and "12G4" stops at i =
			// 2. An empty or fully valid string ends with i equal to its length and returns -1.
			if (str.Length > 16)
			{
				i = 16;
			}
			else
			{
				for (i = 0; i < str.Length; ++i)
				{
					if (str[i] != ' ' && !Uri.IsHexDigit(str[i]))
					{
						break;
					}
				}
			}
			return i < str.Length ? i : -1;
		}

		/// <summary>
		/// All three TextChanged handlers share this flag. Each clears it while its helper runs and
		/// restores it in finally, so an exception in the helper does not leave every box ignoring
		/// later edits.
		/// </summary>
		private bool processEvents = true;

		private void firstComponentTextBox_TextChanged(object sender, EventArgs e)
		{
			if (processEvents)
			{
				processEvents = false;
				try
				{
					TextBoxChangedHelper(firstComponentTextBox);
				}
				finally
				{
					processEvents = true;
				}
			}
		}

		private void secondComponentTextBox_TextChanged(object sender, EventArgs e)
		{
			if (processEvents)
			{
				processEvents = false;
				try
				{
					TextBoxChangedHelper(secondComponentTextBox);
				}
				finally
				{
					processEvents = true;
				}
			}
		}

		private void thirdComponentTextBox_TextChanged(object sender, EventArgs e)
		{
			if (processEvents)
			{
				processEvents = false;
				try
				{
					TextBoxChangedHelper(thirdComponentTextBox);
				}
				finally
				{
					processEvents = true;
				}
			}
		}

		/// <summary>
		/// The check value is computed before showing so that a preset key shows its check value at
		/// once.
		/// </summary>
		public bool DoModal()
		{
			checksumTextBox.Text = CalculateChecksum();
			// Select puts focus in the first box. The method returns true only when the dialog
			// closed with OK; Cancel or the close box give false.
			firstComponentTextBox.Select();
			if (ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				return true;
			}
			else
			{
				return false;
			}
		}
	
		#region gerated code

		private System.ComponentModel.IContainer components = null;
		private Nevron.UI.WinForm.Controls.NDecorator nDecorator1;
		private Nevron.UI.WinForm.Controls.NButton okButton;
		private Nevron.UI.WinForm.Controls.NButton cancelButton;
		private Nevron.UI.WinForm.Controls.NTextBox firstComponentTextBox;
		private Nevron.UI.WinForm.Controls.NTextBox thirdComponentTextBox;
		private Nevron.UI.WinForm.Controls.NTextBox secondComponentTextBox;
		private Nevron.UI.WinForm.Controls.NTextBox checksumTextBox;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label4;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// okButton and cancelButton carry DialogResult values, so clicking either closes the modal
		/// dialog with that result, which DoModal checks.
		/// </summary>
		private void InitializeComponent()
		{
			this.nDecorator1 = new Nevron.UI.WinForm.Controls.NDecorator();
			this.label4 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.checksumTextBox = new Nevron.UI.WinForm.Controls.NTextBox();
			this.thirdComponentTextBox = new Nevron.UI.WinForm.Controls.NTextBox();
			this.secondComponentTextBox = new Nevron.UI.WinForm.Controls.NTextBox();
			this.firstComponentTextBox = new Nevron.UI.WinForm.Controls.NTextBox();
			this.cancelButton = new Nevron.UI.WinForm.Controls.NButton();
			this.okButton = new Nevron.UI.WinForm.Controls.NButton();
			((System.ComponentModel.ISupportInitialize)(this.nDecorator1)).BeginInit();
			this.nDecorator1.SuspendLayout();
			this.SuspendLayout();
			// 
			// nDecorator1
			// 
			this.nDecorator1.Controls.Add(this.label4);
			this.nDecorator1.Controls.Add(this.label3);
			this.nDecorator1.Controls.Add(this.label2);
			this.nDecorator1.Controls.Add(this.label1);
			this.nDecorator1.Controls.Add(this.checksumTextBox);
			this.nDecorator1.Controls.Add(this.thirdComponentTextBox);
			this.nDecorator1.Controls.Add(this.secondComponentTextBox);
			this.nDecorator1.Controls.Add(this.firstComponentTextBox);
			this.nDecorator1.Controls.Add(this.cancelButton);
			this.nDecorator1.Controls.Add(this.okButton);
			this.nDecorator1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.nDecorator1.Location = new System.Drawing.Point(0, 0);
			this.nDecorator1.Name = "nDecorator1";
			this.nDecorator1.Size = new System.Drawing.Size(284, 324);
			this.nDecorator1.TabIndex = 0;
			this.nDecorator1.Text = "nDecorator1";
			// 
			// label4
			// 
			this.label4.BackColor = System.Drawing.Color.Transparent;
			this.label4.Location = new System.Drawing.Point(39, 208);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(123, 23);
			this.label4.TabIndex = 9;
			this.label4.Text = "%ChecksumKey_BRAVADOR%";
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.BackColor = System.Drawing.Color.Transparent;
			this.label3.Location = new System.Drawing.Point(12, 144);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(150, 13);
			this.label3.TabIndex = 8;
			this.label3.Text = "%ThirdKeyComponent_BRAVADOR%";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.BackColor = System.Drawing.Color.Transparent;
			this.label2.Location = new System.Drawing.Point(12, 84);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(163, 13);
			this.label2.TabIndex = 7;
			this.label2.Text = "%SecondKeyComponent_BRAVADOR%";
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.BackColor = System.Drawing.Color.Transparent;
			this.label1.Location = new System.Drawing.Point(12, 24);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(145, 13);
			this.label1.TabIndex = 6;
			this.label1.Text = "%FirstKeyComponent_BRAVADOR%";
			// 
			// checksumTextBox
			// 
			this.checksumTextBox.Location = new System.Drawing.Point(172, 208);
			this.checksumTextBox.Name = "checksumTextBox";
			this.checksumTextBox.ReadOnly = true;
			this.checksumTextBox.Size = new System.Drawing.Size(100, 18);
			this.checksumTextBox.TabIndex = 5;
			// 
			// thirdComponentTextBox
			// 
			this.thirdComponentTextBox.Location = new System.Drawing.Point(12, 169);
			this.thirdComponentTextBox.Name = "thirdComponentTextBox";
			this.thirdComponentTextBox.Size = new System.Drawing.Size(260, 18);
			this.thirdComponentTextBox.TabIndex = 4;
			this.thirdComponentTextBox.TextChanged += new System.EventHandler(this.thirdComponentTextBox_TextChanged);
			// 
			// secondComponentTextBox
			// 
			this.secondComponentTextBox.Location = new System.Drawing.Point(12, 110);
			this.secondComponentTextBox.Name = "secondComponentTextBox";
			this.secondComponentTextBox.Size = new System.Drawing.Size(260, 18);
			this.secondComponentTextBox.TabIndex = 3;
			this.secondComponentTextBox.TextChanged += new System.EventHandler(this.secondComponentTextBox_TextChanged);
			// 
			// firstComponentTextBox
			// 
			this.firstComponentTextBox.Location = new System.Drawing.Point(12, 51);
			this.firstComponentTextBox.Name = "firstComponentTextBox";
			this.firstComponentTextBox.Size = new System.Drawing.Size(260, 18);
			this.firstComponentTextBox.TabIndex = 2;
			this.firstComponentTextBox.TextChanged += new System.EventHandler(this.firstComponentTextBox_TextChanged);
			// 
			// cancelButton
			// 
			this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(197, 289);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 1;
			this.cancelButton.Text = "%DialogCancel%";
			this.cancelButton.UseVisualStyleBackColor = false;
			// 
			// okButton
			// 
			this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(197, 260);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(75, 23);
			this.okButton.TabIndex = 0;
			this.okButton.Text = "%DialogOk%";
			this.okButton.UseVisualStyleBackColor = false;
			// 
			// KeyEditDialog
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(284, 324);
			this.Controls.Add(this.nDecorator1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "KeyEditDialog";
			this.ShowCaptionImage = false;
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.Sizable = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "%KeyEditDialog_BRAVADOR%";
			((System.ComponentModel.ISupportInitialize)(this.nDecorator1)).EndInit();
			this.nDecorator1.ResumeLayout(false);
			this.nDecorator1.PerformLayout();
			this.ResumeLayout(false);

		}

		#endregion
	}
}
