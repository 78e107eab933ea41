/*
 * Shows a checklist dialog that edits a comma-joined selection through the CustomDialog interface.
 * The caller sets Params and Value before calling DoModal. DoModal takes the title from Params,
 * fills the list from the rest, checks the items named in Value, and on OK rewrites Value from the
 * checked items. Document and Node are accepted and ignored.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Nevron.UI.WinForm.Controls;

namespace Lanlara.Xml.UI
{
	public sealed class MultipleSelectDialog : LocalizableDialog, CustomDialog
	{
		private NButton cancel;
		private NButton ok;
		private NListBox listBox;
		private NDecorator NDecorator1;

		/// <summary>
		/// Comma-separated texts of the checked items; DoModal splits it before showing, so it must
		/// be set first.
		/// </summary>
		private string values;
		private string param;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public MultipleSelectDialog()
		{
			InitializeComponent();
			this.Localize();
		}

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


		#region CustomDialog Members

		/// <summary>
		/// Kept raw and parsed only in DoModal, so it must be set before that call.
		/// </summary>
		string CustomDialog.Params
		{
			set 
			{
				this.param = value;
			}
		}

		string CustomDialog.Value
		{
			get { return this.values; }
			set { this.values = value; }
		}

		XmlWithSchemaDocument CustomDialog.Document
		{
			set {  }
		}

		XmlNodeCM CustomDialog.Node
		{
			set { }
		}

		bool CustomDialog.DoModal()
		{
			// Извлекаем заголовок и список строк из строки с параметрами
			int i = param.IndexOf('|');
			if (i < 0)
			{
				MessagesGUI.ThrowMessage("MultipleSelectInvalidParam");
			}
			// The title is everything before the first '|', so "T|a|A" gives the title T.
			this.Text = LocalizableDialog.LocalizeString(param.Substring(0, i));
			param = param.Substring(i + 1);
			// Selection is matched against the localized item text, so stored values must be in
			// the localized form, and an empty value yields one empty entry, which no item text
			// matches.
			string[] checkedStrings = values.Split(',');
			string[] strings = param.Split('|');
			// After the title, params alternate as pairs whose second element is the displayed
			// text; the first of each pair is never read. "T|a|A|b|B" gives items A and B.
			if (strings.Length % 2 != 0)
			{
				MessagesGUI.ThrowMessage("MultipleSelectInvalidParam");
			}
			for (int j = 0; j < strings.Length; j += 2)
			{
				string curString = LocalizableDialog.LocalizeString(strings[j + 1]);
				this.listBox.Items.Add(curString);
				// Items are added in order, one per pair, so item j/2 is the one just added.
				this.listBox.Items[j / 2].Checked = Array.IndexOf(checkedStrings, curString) >= 0;
			}

			if (ShowDialog() == DialogResult.OK)
			{
				System.Text.StringBuilder sb = new System.Text.StringBuilder();
				// Checked items are joined in list order with commas and no spaces, so checking A
				// and B gives "A,B".
				foreach (object obj in this.listBox.CheckedItems)
				{
					if (sb.Length > 0)
					{
						sb.Append(',');
					}
					sb.Append(obj.ToString());
				}
				values = sb.ToString();
				return true;
			}
			// Cancel leaves values as they were.
			return false;
		}

		private void InitializeComponent()
		{
            this.cancel = new Nevron.UI.WinForm.Controls.NButton();
            this.ok = new Nevron.UI.WinForm.Controls.NButton();
            this.listBox = new Nevron.UI.WinForm.Controls.NListBox();
            this.NDecorator1 = new Nevron.UI.WinForm.Controls.NDecorator();
            ((System.ComponentModel.ISupportInitialize)(this.NDecorator1)).BeginInit();
            this.NDecorator1.SuspendLayout();
            this.SuspendLayout();
            // 
            // cancel
            // 
            this.cancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancel.Location = new System.Drawing.Point(395, 228);
            this.cancel.Name = "cancel";
            this.cancel.Size = new System.Drawing.Size(75, 23);
            this.cancel.TabIndex = 2;
            this.cancel.Text = "%DialogCancel%";
            this.cancel.UseVisualStyleBackColor = false;
            // 
            // ok
            // 
            this.ok.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.ok.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.ok.Location = new System.Drawing.Point(314, 228);
            this.ok.Name = "ok";
            this.ok.Size = new System.Drawing.Size(75, 23);
            this.ok.TabIndex = 1;
            this.ok.Text = "%DialogOk%";
            this.ok.UseVisualStyleBackColor = false;
            // 
            // listBox
            // 
            this.listBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.listBox.CheckBoxes = true;
            this.listBox.Location = new System.Drawing.Point(3, 4);
            this.listBox.Name = "listBox";
            this.listBox.Size = new System.Drawing.Size(476, 204);
            this.listBox.TabIndex = 0;
            // 
            // NDecorator1
            // 
            this.NDecorator1.Controls.Add(this.listBox);
            this.NDecorator1.Controls.Add(this.ok);
            this.NDecorator1.Controls.Add(this.cancel);
            this.NDecorator1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.NDecorator1.Location = new System.Drawing.Point(0, 0);
            this.NDecorator1.Name = "NDecorator1";
            this.NDecorator1.Size = new System.Drawing.Size(482, 263);
            this.NDecorator1.TabIndex = 3;
            // 
            // MultipleSelectDialog
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(482, 263);
            this.Controls.Add(this.NDecorator1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MultipleSelectDialog";
            this.ShowCaptionImage = false;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            ((System.ComponentModel.ISupportInitialize)(this.NDecorator1)).EndInit();
            this.NDecorator1.ResumeLayout(false);
            this.ResumeLayout(false);

		}

		#endregion
	}
}
