/*
 * Looks up a terminal in the application's document by the ID typed in the box and shows its keys
 * in a tree with two branches, one for work keys and one for master keys. Work keys are read
 * straight under the terminal node, while master keys are gathered from each key template record
 * the terminal refers to. Each key node keeps its XML node in Tag, so a double-click can pass it
 * to the main window. The static Show reuses one dialog through Instance.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Lanlara.ConfigMaster.Automation;
using Lanlara.PublishLibrary;
using Lanlara.ResourceLibrary;
using Lanlara.Xml;
using Lanlara.Xml.UI;
using Nevron.UI.WinForm.Controls;
using Application = Lanlara.ConfigMaster.Automation.Application;

namespace Lanlara.BelveLix
{
	/// <summary>
	/// Modeless single-instance dialog: Show reuses Instance while it is open, and FormClosed
	/// clears it.
	/// </summary>
	public class TerminalsKeysSearchDialog : LocalizableDialog
	{
		/// <summary>
		/// These paths are resolved relative to the terminal node; master keys are reached through
		/// the key template record each KeyTemplateRef refers to and then pathToMKeys.
		/// </summary>
		private const string pathToWKeys = "./PossessorLinks/PossessorLink/TerminalProfileLinks/TerminalProfileLink/RegisteredTerminals/RegisteredTerminal/SecurityKeys/WKey";
		private const string pathToMKeysRef = "./PossessorLinks/PossessorLink/TerminalProfileLinks/TerminalProfileLink/RegisteredTerminals/RegisteredTerminal/KeyTemplateRef";
		private const string pathToMKeys = "./MKeys/MKey";
		internal static TerminalsKeysSearchDialog Instance { get; private set; }

		public Application Application { get; set; }
		public string TerminalId { get; set; }

		private System.ComponentModel.IContainer components;
		private NDecorator nDecorator1;
		private NButton okButton;
		private TextBoxWithPrompt terminalTextBox;
		private NButton findButton;
		private NGroupBox nGroupBox1;
		private NTreeView keysTreeView;

		public TerminalsKeysSearchDialog(Application application, string terminalId)
		{
			InitializeComponent();

			Localize();

			Application = application;
			terminalTextBox.Prompt = Messages.Get("TerminalID_BRAVADOR");
			// A null ID shows as an empty box so the prompt text appears.
			terminalTextBox.Text = terminalId ?? "";
			// The image list holds a single 16x16 icon, so index 0, set on every key node below,
			// always refers to it.
			keysTreeView.ImageList = new ImageList();
			keysTreeView.ImageList.Images.Add(ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.описания ключей.ico", new System.Drawing.Size(16, 16)));

			if (Settings.DockableInterface)
			{
				FormBorderStyle = FormBorderStyle.None;
			}

			// Focus starts in the ID box, and because AcceptButton is the find button, pressing
			// Enter there runs the search.
			terminalTextBox.Select();
		}

		public static void Show(Application application, string terminalId, IWin32Window parent)
		{
			// Reusing the open dialog keeps one window; the application and terminal ID are
			// refreshed and minimised or hidden windows are restored.
			if (Instance != null)
			{
				Instance.Application = application;
				Instance.Focus();
				if (Instance.WindowState == FormWindowState.Minimized)
				{
					Instance.Visible = true;
					Instance.WindowState = FormWindowState.Normal;
				}
				else if (!Instance.Visible)
				{
					Instance.Visible = true;
				}
				Instance.terminalTextBox.Text = terminalId ?? "";
				Instance.terminalTextBox.Select();
			}
			else
			{
				// Instance is assigned before Show(parent), so the form is recorded as the single
				// dialog; passing parent makes it an owned, modeless window.
				Instance = new TerminalsKeysSearchDialog(application, terminalId);
				Instance.Show(parent);
			}
		}

		private void TerminalsKeysSearchDialog_FormClosed(object sender, FormClosedEventArgs e)
		{
			// Clearing Instance lets the next Show build a new dialog instead of touching a
			// disposed form.
			Instance = null;
		}

		private void okButton_Click(object sender, EventArgs e)
		{
			Close();
		}

		private void findButton_Click(object sender, EventArgs e)
		{
			// Each search replaces the previous results; an unknown ID leaves the tree empty.
			keysTreeView.Nodes.Clear();

			// The typed text is passed as it stands; a null result means no terminal has that ID,
			// and neither branch is built.
			var terminalNode = NodeNamesResolverStatic.GetTerminalNodeFromDocument(new DocumentProxy(Application.Document), terminalTextBox.Text);
			if (terminalNode != null)
			{
				var WKeys = XmlWithSchemaDocument.GetNodesBySchemaPath(terminalNode, pathToWKeys);
				var root = new TreeNode(Messages.Get("WorkKeys_BRAVADOR"));

				foreach (var wKey in WKeys)
				{
					var profile = XmlWithSchemaDocument.GetChildByName(wKey, "KeyProfile");
					var keyValue = XmlWithSchemaDocument.GetChildByName(wKey, "KeyValue");
					// Missing KeyProfile or KeyValue children give empty text, e.g. " - " when
					// both are absent.
					string nodeText = $"{profile?.InnerText} - {keyValue?.InnerText}";

					var node = new TreeNode(nodeText);
					node.ImageIndex = 0;
					node.SelectedImageIndex = 0;
					// Tag holds the XML node so a double-click can select it in the main window.
					node.Tag = wKey;
					root.Nodes.Add(node);
				}

				// The work-key root is added even when it has no keys under it, so a found
				// terminal always shows both roots.
				keysTreeView.Nodes.Add(root);

				var mkTemps = XmlWithSchemaDocument.GetNodesBySchemaPath(terminalNode, pathToMKeysRef);
				var mks = new List<XmlNodeCM>();
				foreach (var mkTempRef in mkTemps)
				{
					// Each KeyTemplateRef is resolved to its dictionary record, and a ref whose
					// record is not found is skipped; the master keys of all templates are merged
					// into one list.
					var mkTemp = Application.Document.GetDictionaryRecord(XmlWithSchemaDocument.GetRecordAnchorRef(mkTempRef, true));
					if (mkTemp != null)
						mks.AddRange(XmlWithSchemaDocument.GetNodesBySchemaPath(mkTemp, pathToMKeys));
				}

				var rootM = new TreeNode(Messages.Get("MasterKeys_BRAVADOR"));
				foreach (var mKey in mks)
				{
					var profile = XmlWithSchemaDocument.GetChildByName(mKey, "KeyProfile");
					var slot = XmlWithSchemaDocument.GetChildByName(mKey, "SlotNo");
					// Master keys show their slot number where work keys show the key value.
					string nodeText = $"{profile?.InnerText} - {slot?.InnerText}";

					var node = new TreeNode(nodeText);
					node.ImageIndex = 0;
					node.SelectedImageIndex = 0;
					node.Tag = mKey;
					rootM.Nodes.Add(node);
				}

				keysTreeView.Nodes.Add(rootM);
			}
		}

		private void keysTreeView_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
		{
			// Root nodes carry no Tag and are ignored on double-click.
			XmlNodeCM node = (e.Node.Tag != null) ? (XmlNodeCM)e.Node.Tag : null;
			if (node != null)
			{
				// The node is selected in the main application window, while this TopMost dialog
				// stays above it.
				Application.Window.SelectNode(node);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Designer layout. The FormClosed handler wired at the end is what clears Instance, and
		/// okButton both carries DialogResult.OK and closes the form through its Click handler.
		/// </summary>
		private void InitializeComponent()
		{
			this.nDecorator1 = new NDecorator();
			this.nGroupBox1 = new NGroupBox();
			this.keysTreeView = new NTreeView();
			this.findButton = new NButton();
			this.terminalTextBox = new TextBoxWithPrompt();
			this.okButton = new NButton();
			((System.ComponentModel.ISupportInitialize)(this.nDecorator1)).BeginInit();
			this.nDecorator1.SuspendLayout();
			this.nGroupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// nDecorator1
			// 
			this.nDecorator1.Controls.Add(this.nGroupBox1);
			this.nDecorator1.Controls.Add(this.findButton);
			this.nDecorator1.Controls.Add(this.terminalTextBox);
			this.nDecorator1.Controls.Add(this.okButton);
			this.nDecorator1.Dock = DockStyle.Fill;
			this.nDecorator1.Location = new System.Drawing.Point(0, 0);
			this.nDecorator1.Name = "nDecorator1";
			this.nDecorator1.Size = new System.Drawing.Size(384, 363);
			this.nDecorator1.TabIndex = 0;
			this.nDecorator1.Text = "nDecorator1";
			// 
			// nGroupBox1
			// 
			this.nGroupBox1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.nGroupBox1.BackColor = System.Drawing.Color.Transparent;
			this.nGroupBox1.Controls.Add(this.keysTreeView);
			this.nGroupBox1.Location = new System.Drawing.Point(12, 41);
			this.nGroupBox1.Name = "nGroupBox1";
			this.nGroupBox1.Size = new System.Drawing.Size(360, 281);
			this.nGroupBox1.TabIndex = 2;
			this.nGroupBox1.TabStop = false;
			this.nGroupBox1.Text = "%Keys%";
			// 
			// keysTreeView
			// 
			this.keysTreeView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.keysTreeView.BorderStyle = BorderStyle.None;
			this.keysTreeView.LineColor = System.Drawing.Color.FromArgb(127, 127, 127);
			this.keysTreeView.Location = new System.Drawing.Point(6, 19);
			this.keysTreeView.Name = "keysTreeView";
			this.keysTreeView.Size = new System.Drawing.Size(348, 256);
			this.keysTreeView.TabIndex = 0;
			this.keysTreeView.NodeMouseDoubleClick += new TreeNodeMouseClickEventHandler(this.keysTreeView_NodeMouseDoubleClick);
			// 
			// findButton
			// 
			this.findButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.findButton.Location = new System.Drawing.Point(297, 12);
			this.findButton.Name = "findButton";
			this.findButton.Size = new System.Drawing.Size(75, 23);
			this.findButton.TabIndex = 1;
			this.findButton.Text = "%Find%";
			this.findButton.UseVisualStyleBackColor = false;
			this.findButton.Click += new EventHandler(this.findButton_Click);
			// 
			// terminalTextBox
			// 
			this.terminalTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.terminalTextBox.Location = new System.Drawing.Point(12, 12);
			this.terminalTextBox.Name = "terminalTextBox";
			this.terminalTextBox.Prompt = "";
			this.terminalTextBox.Size = new System.Drawing.Size(279, 18);
			this.terminalTextBox.TabIndex = 0;
			// 
			// okButton
			// 
			this.okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.okButton.DialogResult = DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(297, 328);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(75, 23);
			this.okButton.TabIndex = 3;
			this.okButton.Text = "%DialogOk%";
			this.okButton.UseVisualStyleBackColor = false;
			this.okButton.Click += new EventHandler(this.okButton_Click);
			// 
			// TerminalsKeysSearchDialog
			// 
			this.AcceptButton = this.findButton;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(384, 363);
			this.Controls.Add(this.nDecorator1);
			this.Name = "TerminalsKeysSearchDialog";
			this.ShowCaptionImage = false;
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "%TerminalsKeysSearchDialog%";
			this.TopMost = true;
			this.FormClosed += new FormClosedEventHandler(this.TerminalsKeysSearchDialog_FormClosed);
			((System.ComponentModel.ISupportInitialize)(this.nDecorator1)).EndInit();
			this.nDecorator1.ResumeLayout(false);
			this.nGroupBox1.ResumeLayout(false);
			this.ResumeLayout(false);
		}
	}
}
