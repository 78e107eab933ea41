/*
 * Fills a list box with one entry per child of the document's terminal preset dictionary, each
 * shown by its UI name while the node itself is kept for the SelectedTerminal property. The OK
 * button is enabled only while an entry is selected, and a double-click on a selected entry closes
 * the dialog with OK.
 */
using System;
using System.Windows.Forms;
using Lanlara.Xml;
using Lanlara.Xml.UI;
using Nevron.UI.WinForm.Controls;

namespace Lanlara.TemplateUnipos
{
	/// <summary>
	/// Lets the user pick one terminal of the document's terminal preset dictionary, whose values
	/// then fill the template conditions.
	/// </summary>
	public class SelectTerminalForm : LocalizableDialog
	{
		public SelectTerminalForm(XmlWithSchemaDocument document)
		{
			InitializeComponent();
			Localize();
			// A null document or a missing dictionary leaves the list empty, so no entry can be
			// selected.
			XmlNodeCM terminals = (document == null) ? null : XmlWithSchemaDocument.GetDictionary(document.Xml, TemplatePluginSettings.TerminalPresetNodePath);
			if (terminals != null)
			{
				for (XmlNodeCM terminal = terminals.FirstChild; terminal != null; terminal = terminal.NextSibling)
				{
					terminalsListBox.Items.Add(new TerminalItem(terminal, XmlWithSchemaDocument.GetNodeUIName(terminal, document.GetSchemaElement(terminal), false)));
				}
			}
			// Starts disabled; the selection handler below enables it once an entry is selected.
			okButton.Enabled = false;
		}

		/// <summary>
		/// The chosen terminal record, or null when none is chosen.
		/// </summary>
		public XmlNodeCM SelectedTerminal
		{
			get
			{
				TerminalItem item = terminalsListBox.SelectedItem as TerminalItem;
				return (item != null) ? item.Terminal : null;
			}
		}

		private void terminalsListBox_SelectedIndexChanged(object sender, EventArgs e)
		{
			okButton.Enabled = terminalsListBox.SelectedItem != null;
		}

		private void terminalsListBox_DoubleClick(object sender, EventArgs e)
		{
			if (terminalsListBox.SelectedItem != null)
			{
				// Setting DialogResult closes the modal dialog just as the OK button does.
				DialogResult = DialogResult.OK;
			}
		}

		private class TerminalItem
		{
			public readonly XmlNodeCM Terminal;
			private readonly string caption;

			public TerminalItem(XmlNodeCM terminal, string caption)
			{
				Terminal = terminal;
				this.caption = caption;
			}

			/// <summary>
			/// The list box shows each entry's ToString, so users see the caption rather than the
			/// node.
			/// </summary>
			public override string ToString()
			{
				return caption;
			}
		}

		#region Designer export
		private ListBox terminalsListBox;
		private NButton okButton;
		private NButton cancelButton;

		private void InitializeComponent()
		{
			this.terminalsListBox = new System.Windows.Forms.ListBox();
			this.okButton = new Nevron.UI.WinForm.Controls.NButton();
			this.cancelButton = new Nevron.UI.WinForm.Controls.NButton();
			this.SuspendLayout();
			// 
			// terminalsListBox
			// 
			this.terminalsListBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			| System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
			this.terminalsListBox.Location = new System.Drawing.Point(8, 8);
			this.terminalsListBox.Name = "terminalsListBox";
			this.terminalsListBox.Size = new System.Drawing.Size(316, 212);
			this.terminalsListBox.TabIndex = 0;
			this.terminalsListBox.SelectedIndexChanged += new System.EventHandler(this.terminalsListBox_SelectedIndexChanged);
			this.terminalsListBox.DoubleClick += new System.EventHandler(this.terminalsListBox_DoubleClick);
			// 
			// okButton
			// 
			this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(168, 228);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(75, 23);
			this.okButton.TabIndex = 1;
			this.okButton.Text = "%DialogOk%";
			// 
			// cancelButton
			// 
			this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(249, 228);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 2;
			this.cancelButton.Text = "%DialogCancel%";
			// 
			// SelectTerminalForm
			// 
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(332, 259);
			this.Controls.Add(this.terminalsListBox);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SelectTerminalForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "%LoadConditionsFromDocument%";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
