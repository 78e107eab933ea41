/*
 * Duplicates a selected XML terminal node inside its parent collection, giving the copy a new
 * terminal id, POS id and serial number and chosen dictionary references. On Load it fills three
 * combo boxes from database dictionary records. It fills in any missing record identity by loading
 * that record's XML, then preselects the combos and text boxes from the template node's own
 * values. The modify button, or Return, runs a chain of checks on the entered values, and only
 * when all pass does it clone the template, overwrite POS id and serial, and repoint the three
 * references. The shared progress indicator is started as a job and stopped by both Load and the
 * modify handler.
 */
namespace Lanlara.BelveLix {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Windows.Forms;
	using System.Xml.Schema;
	using Lanlara.DB;
	using Lanlara.LogRoute;
	using Lanlara.Xml;
	using Lanlara.Xml.UI;
	using Lanlara.ConfigMaster.Automation;
	//////////////////////////////////////////////////////////////////////////////////////
	public class DublicateNodeModifiedDialog :	LocalizableDialog
	{
		#region Private members

		// Document
		private readonly Document				document;

		// Progress indication element
		private ProgressIndication				progress;

		/// <summary>
		/// Parent of the selected node; CopyAndApplyChanges searches it for an existing terminal id
		/// before cloning.
		/// </summary>
		private	readonly XmlNodeCM	collection;
		/// <summary>
		/// Node being copied; Load reads its current values and CopyAndApplyChanges clones it.
		/// </summary>
		private	readonly XmlNodeCM	templateNode;
		/// <summary>
		/// Schema element of the template node; its Name is used in the identity search and its
		/// Lanlara:Identity attribute gives the identity path.
		/// </summary>
		private	readonly System.Xml.Schema.XmlSchemaElement	templateNodeSchema;

		/// <summary>
		/// Filled by LoadDictionaries; CopyAndApplyChanges maps a selected combo text back to a
		/// record Id through these lists, so their identity values must match the combo items.
		/// </summary>
		private	List<ConfigDBRecordBase>				possessors;
		private	List<ConfigDBRecordBase>				acquiringNets;
		private	List<ConfigDBRecordBase>				terminalProfiles;


		private System.ComponentModel.IContainer components;
		private Nevron.UI.WinForm.Controls.NButton buttonModify;
		private Nevron.UI.WinForm.Controls.NButton buttonExit;
		private System.Windows.Forms.Label labelTerminalId;
		private System.Windows.Forms.Label labelNet;
		private System.Windows.Forms.Label labelTerminalProfile;
		private System.Windows.Forms.Label labelOrganization;
		private System.Windows.Forms.Label labelSerialNumber;
		private Nevron.UI.WinForm.Controls.NTextBox textboxTerminalId;
		private Nevron.UI.WinForm.Controls.NTextBox textboxSerialNumber;
		private Nevron.UI.WinForm.Controls.NComboBox comboboxPossessors;
		private Nevron.UI.WinForm.Controls.NComboBox comboboxTerminalProfile;
		private Nevron.UI.WinForm.Controls.NComboBox comboboxNet;
		private System.Windows.Forms.Label label1;
		private Nevron.UI.WinForm.Controls.NTextBox textboxPOSId;
		private readonly string	templateNodeIdentityPath;
		private const string	name							= "Name";
		private const string	acquiringName					= "AcquiringName";

		private const string	possessorPreset					= "PossessorPreset";
		private const string	acquiringPreset					= "AcquiringPreset";
		private const string	terminalProfilePreset			= "TerminalProfilePreset";

		/// <summary>
		/// Paths are relative to the terminal node: Load reads them from the template, and
		/// CopyAndApplyChanges writes them on the clone.
		/// </summary>
		private const string	pathToTerminalId				= "TerminalId";
		private const string	pathToPOSId						= "PossessorLinks/PossessorLink/TerminalProfileLinks/TerminalProfileLink/RegisteredTerminals/RegisteredTerminal/VirtualPOSID";
		private const string	pathToPOSId2					= "VirtualPOSID";
		private const string	pathToSerialNo					= "SerialNo";
		private const string	pathToPossessor					= "PossessorLinks/PossessorLink/PossessorRef";
		private const string	pathToTerminalProfile			= "PossessorLinks/PossessorLink/TerminalProfileLinks/TerminalProfileLink/TerminalProfileRef";
		private const string	pathToNet						= "PossessorLinks/PossessorLink/TerminalProfileLinks/TerminalProfileLink/RegisteredTerminals/RegisteredTerminal/AcquiringRef";

		/// <summary>
		/// Captured from the controls only after every validation in CopyAndApplyChanges has
		/// passed.
		/// </summary>
		private string			terminalId;
		private string			posId;
		private string			possessor;
		private string			terminalProfile;
		private string			net;
		private string			serialNo;

		#endregion // Private members


		////////////////////////////////////////////////////////////////////////////////////////
		public DublicateNodeModifiedDialog(Document doc, XmlNodeCM selectedNode) {
			// Controls are created first, so Localize runs on a fully built form.
			InitializeComponent();

			Localize();
			
			document	= doc;

			progress	= new ProgressIndication();

			// If the selected node has no parent, collection stays null.
			collection = selectedNode.ParentNode;			
			templateNode = selectedNode;
			templateNodeSchema = document.GetSchemaElement(templateNode);			

			// The identity path comes from the schema's Lanlara:Identity attribute, and
			// AddNodeClone writes the new terminal id there.
			templateNodeIdentityPath = XmlWithSchemaDocument.GetSchemaAttribute(templateNodeSchema, "Lanlara:Identity", null);
		}

		private void DublicateNodeModifiedDialog_Load(object sender, System.EventArgs e) {
			ProgressDialog progressDlg = new ProgressDialog(true, false);
			progressDlg.Display(progress, Messages.Get("ProgressDublicateTerminal_BRAVADOR"), this);
			progress.Progress_JobStarted(Messages.Get("ProgressDublicateTerminal_BRAVADOR"), false);
			progress.Progress_TaskStarted(Messages.Get("ProgressLoad_BRAVADOR"), 5, false);

			// Must run before the preselection below, because the matching loops search the combo
			// items that LoadDictionaries adds.
			LoadDictionaries();
			ActiveControl = textboxTerminalId;
			// The terminal id starts empty, and an empty id is rejected by CopyAndApplyChanges, so
			// the user must type a new one.
			textboxTerminalId.Text = string.Empty;
			XmlNodeCM node = XmlWithSchemaDocument.GetNode(templateNode, pathToPOSId);
			textboxPOSId.Text = node != null ? node.InnerText : "";
			node = XmlWithSchemaDocument.GetNode(templateNode, pathToSerialNo);
			textboxSerialNumber.Text = node != null ? node.InnerText : "";
			node = XmlWithSchemaDocument.GetNode(templateNode, pathToPossessor);
			XmlNodeCM child = null;
			if (node != null) {
				// Exact, case-sensitive match on the Name child text; if no item matches, the
				// combo keeps its current selection. CopyAndApplyChanges later maps back
				// case-insensitively.
				child = XmlWithSchemaDocument.GetChildByName(node, name);
				foreach (object item in comboboxPossessors.Items) {
					if (item.ToString().Equals(child.InnerText)) {
						comboboxPossessors.SelectedItem = item;
						break;
					}
				}
			}

			node = XmlWithSchemaDocument.GetNode(templateNode, pathToTerminalProfile);
			if (node != null) {
				child = XmlWithSchemaDocument.GetChildByName(node, name);
				foreach (object item in comboboxTerminalProfile.Items) {
					if (item.ToString().Equals(child.InnerText)) {
						comboboxTerminalProfile.SelectedItem = item;
						break;
					}
				}
			}
			
			node = XmlWithSchemaDocument.GetNode(templateNode, pathToNet);
			if (node != null) {
				// Nets are matched on AcquiringName rather than Name, because that is the child
				// LoadDictionaries uses for net identities.
				child = XmlWithSchemaDocument.GetChildByName(node, acquiringName);
				foreach (object item in comboboxNet.Items) {
					if (item.ToString().Equals(child.InnerText)) {
						comboboxNet.SelectedItem = item;
						break;
					}
				}
			}

			progress.Progress_JobStopped();
		}

		private void LoadDictionaries() {
			// Record info for the three dictionaries is fetched up front; identities may be
			// missing and are completed in the loops below.
			possessors = document.DBConnection.GetDictionaryRecordsInfo(possessorPreset, 0, 0, DictionarySortType.Default);
			acquiringNets = document.DBConnection.GetDictionaryRecordsInfo(acquiringPreset, 0, 0, DictionarySortType.Default);
			terminalProfiles = document.DBConnection.GetDictionaryRecordsInfo(terminalProfilePreset, 0, 0, DictionarySortType.Default);
			XmlSchemaElement possessorsSchema = XmlWithSchemaDocument.GetSchemaChildByName(document.SchemaRoot, possessorPreset);
			// The first schema child of each dictionary is taken as its record schema, so each
			// dictionary schema needs at least one child; the column map is keyed by the
			// dictionary schema element.
			XmlSchemaElement possessorsRecordSchema = XmlWithSchemaDocument.GetSchemaChildren(possessorsSchema)[0] as XmlSchemaElement;
			var possessorsColumns = XmlWithSchemaDocument.GetRecordColumns(possessorsSchema);
			XmlSchemaElement netsSchema = XmlWithSchemaDocument.GetSchemaChildByName(document.SchemaRoot, acquiringPreset);
			XmlSchemaElement netsRecordSchema = XmlWithSchemaDocument.GetSchemaChildren(netsSchema)[0] as XmlSchemaElement;
			var netsColumns = XmlWithSchemaDocument.GetRecordColumns(netsSchema);
			XmlSchemaElement profilesSchema = XmlWithSchemaDocument.GetSchemaChildByName(document.SchemaRoot, terminalProfilePreset);
			XmlSchemaElement profilesRecordSchema = XmlWithSchemaDocument.GetSchemaChildren(profilesSchema)[0] as XmlSchemaElement;
			var profilesColumns = XmlWithSchemaDocument.GetRecordColumns(profilesSchema);

			progress.Progress_Step(Messages.Get("ProgressLoadPossessor_BRAVADOR"), 0);
			// One try covers all three loops: an exception is logged and swallowed, leaving each
			// combo with whatever items were added so far. The finally block always ends the
			// batched updates.
			try {
				comboboxPossessors.BeginUpdate();
				comboboxTerminalProfile.BeginUpdate();
				comboboxNet.BeginUpdate();
				foreach (ConfigDBRecordBase rec in possessors) {
					// A record with an empty identity is loaded in full from the database. Its XML
					// is cached in rec.xml and its identity taken from the Name child. Records
					// that already carry an identity skip the load, so a second open of the dialog
					// reuses them.
					if (string.IsNullOrEmpty(rec.identity)) {
						var record = document.DBConnection.LoadNode(possessorPreset, rec.Id, possessorsColumns[possessorsSchema]);
						var node = XmlWithSchemaDocument.LoadXml(record, possessorsRecordSchema, document.DBConnection, document.Xml);
						rec.xml = node != null ? node.OuterXml : null;
						XmlNodeCM child = XmlWithSchemaDocument.GetChildByName(node, name);
						rec.identity = child.InnerText;
					}
					// The combo item is the identity string itself, which CopyAndApplyChanges
					// relies on to find the record again.
					comboboxPossessors.Items.Add(rec.identity);
				}

				progress.Progress_Step(Messages.Get("ProgressLoadTerminalProfile_BRAVADOR"), 0);
				foreach (ConfigDBRecordBase rec in terminalProfiles) {
					if (string.IsNullOrEmpty(rec.identity)) {
						var record = document.DBConnection.LoadNode(terminalProfilePreset, rec.Id, profilesColumns[profilesSchema]);
						var node = XmlWithSchemaDocument.LoadXml(record, profilesRecordSchema, document.DBConnection, document.Xml);
						rec.xml = node != null ? node.OuterXml : null;
						XmlNodeCM child = XmlWithSchemaDocument.GetChildByName(node, name);
						rec.identity = child.InnerText;
					}
					
					comboboxTerminalProfile.Items.Add(rec.identity);
				}

				progress.Progress_Step(Messages.Get("ProgressLoadAcquiringNet_BRAVADOR"), 0);
				foreach (ConfigDBRecordBase rec in acquiringNets) {
					if (string.IsNullOrEmpty(rec.identity)) {
						var record = document.DBConnection.LoadNode(acquiringPreset, rec.Id, netsColumns[netsSchema]);
						var node = XmlWithSchemaDocument.LoadXml(record, netsRecordSchema, document.DBConnection, document.Xml);
						rec.xml = node != null ? node.OuterXml : null;
						// Net identities come from AcquiringName, matching the child Load compares
						// against.
						XmlNodeCM child = XmlWithSchemaDocument.GetChildByName(node, acquiringName);
						rec.identity = child.InnerText;
					}
					
					comboboxNet.Items.Add(rec.identity);
				}

				progress.Progress_Step(Messages.Get("ProgressPrepare_BRAVADOR"), 0);
			}
			catch (Exception exc) {
				Log.Write(exc);
			}
			finally {
				comboboxPossessors.EndUpdate();
				comboboxTerminalProfile.EndUpdate();
				comboboxNet.EndUpdate();
			}
		}

		/// <summary>
		/// Returns false after showing the first failing check and true after the clone is built.
		/// Checks run in this order: terminal id empty or badly formed, clash in the parent
		/// collection, clash in the database, serial format, POS id empty or badly formed, POS id
		/// uniqueness. The document is only changed once all of them pass.
		/// </summary>
		private bool CopyAndApplyChanges() {
			string errorReport;

			progress.Progress_Step(Messages.Get("ProgressValidation_BRAVADOR"), 0);

			// errorReport is passed by reference to each format check and holds the text shown in
			// the error message.
			errorReport = "";
			XmlNodeCM node = XmlWithSchemaDocument.GetNode(templateNode, pathToTerminalId);
			// An empty id short-circuits the format check, so the message then carries an empty
			// report.
			if (string.IsNullOrEmpty(textboxTerminalId.Text) || document.IsBadValueOfSimpleType(node, textboxTerminalId.Text, ref errorReport)) {
				string	msg = Messages.Get("InvalidFormat") + " " + document.GetNodeUIName(node) + ": " + errorReport;
				MessagesGUI.DisplayError(msg);
				return false;
			}

			// Looks in the parent collection, under the template's schema element name and the
			// TerminalId path, for the entered value; a hit rejects the copy.
			if (XmlWithSchemaDocument.LookForIdentity(collection, templateNodeSchema.Name, null, new string[]{ pathToTerminalId }, textboxTerminalId.Text)) {
				MessagesGUI.DisplayError(string.Format(Messages.Get("IdentityViolationError"), document.GetNodeUIName(node)));
				return false;
			}

			if (templateNode.ParentNode != null) {
				// A non-empty anchor means the database already holds a record of the parent's
				// name with this identity. The check is skipped when the template has no parent.
				if (document.DBConnection.GetRecordIdByIdentity(templateNode.ParentNode.Name, textboxTerminalId.Text) != CAnchor.Empty()) {
					MessagesGUI.DisplayError(string.Format(Messages.Get("IdentityViolationError"), document.GetNodeUIName(node)));
					return false;
				}
			}

			XmlNodeCM serialNode = XmlWithSchemaDocument.GetNode(templateNode, pathToSerialNo);
			// The serial number is only format-checked, so an empty value passes whenever its type
			// accepts it.
			if (document.IsBadValueOfSimpleType(serialNode, textboxSerialNumber.Text, ref errorReport)) {
				var msg = Messages.Get("InvalidFormat") + " " + document.GetNodeUIName(serialNode) + ": " + errorReport;
				MessagesGUI.DisplayError(msg);
				return false;
			}

			XmlNodeCM posNode = XmlWithSchemaDocument.GetNode(templateNode, pathToPOSId);
			if (string.IsNullOrEmpty(textboxPOSId.Text) || document.IsBadValueOfSimpleType(posNode, textboxPOSId.Text, ref errorReport)) {
				string msg = Messages.Get("InvalidFormat") + " " + document.GetNodeUIName(posNode) + ": " + errorReport;
				MessagesGUI.DisplayError(msg);
				return false;
			}
			// CheckUniqueness returns null when the POS id is unique; otherwise its report is
			// inserted into the message.
			string uniqueErrorReport = document.CheckUniqueness(posNode, textboxPOSId.Text);
			if (uniqueErrorReport != null) {
				string msg = string.Format(Messages.Get("UniqueViolationError"), 
					XmlWithSchemaDocument.GetCaption(document.GetSchemaElement(posNode), false), uniqueErrorReport);
				MessagesGUI.DisplayError(msg);
				return false;
			}
			terminalId = textboxTerminalId.Text;
			posId = textboxPOSId.Text;
			serialNo = textboxSerialNumber.Text;
			// A combo with no selection gives null, and the matching reference on the clone is
			// then left as copied from the template.
			possessor = comboboxPossessors.SelectedItem != null ? comboboxPossessors.SelectedItem.ToString() : null;
			terminalProfile = comboboxTerminalProfile.SelectedItem != null ? comboboxTerminalProfile.SelectedItem.ToString() : null;
			net = comboboxNet.SelectedItem != null ? comboboxNet.SelectedItem.ToString() : null;

			// Creates the copy from the template under the template's parent, writing terminalId
			// at the identity path read in the constructor.
			XmlNodeCM newNode = document.AddNodeClone(templateNode.ParentNode, templateNode, templateNodeIdentityPath, terminalId);			

			var posXml = XmlWithSchemaDocument.GetNode(newNode, pathToPOSId);
			// If the clone lacks a POS id or serial node, that value is silently not written.
			if (posXml != null)
				posXml.InnerText = posId;
			var serial = XmlWithSchemaDocument.GetNode(newNode, pathToSerialNo);
			if (serial != null)
				serial.InnerText = serialNo;

			progress.Progress_Step(Messages.Get("ProgressChangePossessor_BRAVADOR"), 0);
			var possessorXml = XmlWithSchemaDocument.GetNode(newNode, pathToPossessor);
			if (possessor != null && possessorXml != null) {
				// Maps the combo text back to its record, ignoring case. First throws if nothing
				// matches, but the combo items come from this same list.
				ConfigDBRecordBase rec = possessors.First(p => p.identity.Equals(possessor, StringComparison.OrdinalIgnoreCase));
				var recordNode = document.GetDictionaryRecord(rec.Id);
				// When the record is not yet in the document, it is loaded from the database into
				// the dictionary node and looked up again before the clone's reference is pointed
				// at it.
				if (recordNode == null) {
					var	dicNode = XmlWithSchemaDocument.GetDictionary(document.Xml, possessorPreset);
					if (dicNode != null) {
						var	addedNodes = new Dictionary<XmlNodeCM, UniqueList<CAnchor>>();
						document.LoadRequiredOnlyReferencedNodes(dicNode, new List<CAnchor>{ rec.Id }, addedNodes, true, progress);
					}
					recordNode = document.GetDictionaryRecord(rec.Id);
				}
				document.ChangeReference(possessorXml, recordNode);
			}

			progress.Progress_Step(Messages.Get("ProgressChangeTerminalProfile_BRAVADOR"), 0);
			var terminalXml = XmlWithSchemaDocument.GetNode(newNode, pathToTerminalProfile);
			if (terminalProfile != null && terminalXml != null) {
				// Same lookup-load-repoint sequence as for the possessor, against the terminal
				// profile dictionary.
				var rec = terminalProfiles.First(p => p.identity.Equals(terminalProfile, StringComparison.OrdinalIgnoreCase));
				var recordNode = document.GetDictionaryRecord(rec.Id);
				if (recordNode == null) {
					var dicNode = XmlWithSchemaDocument.GetDictionary(document.Xml, terminalProfilePreset);
					if (dicNode != null) {
						var	addedNodes = new Dictionary<XmlNodeCM, UniqueList<CAnchor>>();
						document.LoadRequiredOnlyReferencedNodes(dicNode, new List<CAnchor>{ rec.Id }, addedNodes, true, progress);
					}
					recordNode = document.GetDictionaryRecord(rec.Id);
				}
				document.ChangeReference(terminalXml, recordNode);
			}

			progress.Progress_Step(Messages.Get("ProgressChangeAcquiringNet_BRAVADOR"), 0);
			var netXml = XmlWithSchemaDocument.GetNode(newNode, pathToNet);
			if (net != null && netXml != null) {
				// Same sequence again, against the acquiring net dictionary.
				var rec = acquiringNets.First(p => p.identity.Equals(net, StringComparison.OrdinalIgnoreCase));
				var recordNode = document.GetDictionaryRecord(rec.Id);
				if (recordNode == null) {
					var dicNode = XmlWithSchemaDocument.GetDictionary(document.Xml, acquiringPreset);
					if (dicNode != null) {
						var addedNodes = new Dictionary<XmlNodeCM, UniqueList<CAnchor>>();
						document.LoadRequiredOnlyReferencedNodes(dicNode, new List<CAnchor> { rec.Id }, addedNodes, true, progress);
					}
					recordNode = document.GetDictionaryRecord(rec.Id);
				}
				document.ChangeReference(netXml, recordNode);
			}
			return true;
		}

		/// <summary>
		/// Runs CopyAndApplyChanges under the shared progress job. The dialog closes with OK only
		/// on success; after a failed check it stays open for correction.
		/// </summary>
		private void buttonModify_Click(object sender, System.EventArgs e) {
			ProgressDialog progressDlg = new ProgressDialog(true, false);
			progressDlg.Display(progress, Messages.Get("ProgressDublicateTerminal_BRAVADOR"), this);
			progress.Progress_JobStarted(Messages.Get("ProgressDublicateTerminal_BRAVADOR"), false);
			progress.Progress_TaskStarted(Messages.Get("ProgressDublicate_BRAVADOR"), 5, false);

			try {
				bool ok = CopyAndApplyChanges();
				if (ok) {
					DialogResult = DialogResult.OK;
					Close();
				}
			} finally {
				// Stops the job even when validation fails or cloning throws, so the progress
				// display is not left running.
				progress.Progress_JobStopped();
			}			
		}

		/// <summary>
		/// Closes without calling CopyAndApplyChanges, so no clone is added.
		/// </summary>
		private void buttonExit_Click(object sender, System.EventArgs e) {
			DialogResult = DialogResult.Cancel;
			Close();
		}

		/// <summary>
		/// Return on the form or in the terminal id box takes the same path as the modify button.
		/// </summary>
		private void DublicateNodeModifiedDialog_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e) {
			if (e.KeyCode == System.Windows.Forms.Keys.Return) 
				buttonModify_Click(sender, e);
		}

		private void textboxTerminalId_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e) {
			if (e.KeyCode == System.Windows.Forms.Keys.Return) 
				buttonModify_Click(sender, e);
		}

		/// <summary>
		/// The designer container is disposed only on an explicit dispose, not from a finalizer.
		/// </summary>
		protected override void Dispose(bool disposing) {

			if (disposing) {
				if (components != null) {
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
			this.buttonModify = new Nevron.UI.WinForm.Controls.NButton();
			this.buttonExit = new Nevron.UI.WinForm.Controls.NButton();
			this.labelTerminalId = new System.Windows.Forms.Label();
			this.labelNet = new System.Windows.Forms.Label();
			this.labelTerminalProfile = new System.Windows.Forms.Label();
			this.labelOrganization = new System.Windows.Forms.Label();
			this.labelSerialNumber = new System.Windows.Forms.Label();
			this.textboxTerminalId = new Nevron.UI.WinForm.Controls.NTextBox();
			this.textboxSerialNumber = new Nevron.UI.WinForm.Controls.NTextBox();
			this.comboboxPossessors = new Nevron.UI.WinForm.Controls.NComboBox();
			this.comboboxTerminalProfile = new Nevron.UI.WinForm.Controls.NComboBox();
			this.comboboxNet = new Nevron.UI.WinForm.Controls.NComboBox();
			this.label1 = new System.Windows.Forms.Label();
			this.textboxPOSId = new Nevron.UI.WinForm.Controls.NTextBox();
			this.SuspendLayout();
			// 
			// buttonModify
			// 
			this.buttonModify.Location = new System.Drawing.Point(12, 175);
			this.buttonModify.Name = "buttonModify";
			this.buttonModify.Size = new System.Drawing.Size(248, 23);
			this.buttonModify.TabIndex = 0;
			this.buttonModify.Text = "%DublicateNodeModifiedOK_BRAVADOR%";
			this.buttonModify.UseVisualStyleBackColor = false;
			this.buttonModify.Click += new System.EventHandler(this.buttonModify_Click);
			// 
			// buttonExit
			// 
			this.buttonExit.Location = new System.Drawing.Point(266, 175);
			this.buttonExit.Name = "buttonExit";
			this.buttonExit.Size = new System.Drawing.Size(240, 23);
			this.buttonExit.TabIndex = 1;
			this.buttonExit.Text = "%DialogCancel%";
			this.buttonExit.UseVisualStyleBackColor = false;
			this.buttonExit.Click += new System.EventHandler(this.buttonExit_Click);
			// 
			// labelTerminalId
			// 
			this.labelTerminalId.AutoSize = true;
			this.labelTerminalId.Location = new System.Drawing.Point(12, 9);
			this.labelTerminalId.Name = "labelTerminalId";
			this.labelTerminalId.Size = new System.Drawing.Size(214, 13);
			this.labelTerminalId.TabIndex = 2;
			this.labelTerminalId.Text = "%DublicateNodeModifiedTerminalId_BRAVADOR%";
			// 
			// labelNet
			// 
			this.labelNet.AutoSize = true;
			this.labelNet.Location = new System.Drawing.Point(12, 144);
			this.labelNet.Name = "labelNet";
			this.labelNet.Size = new System.Drawing.Size(182, 13);
			this.labelNet.TabIndex = 3;
			this.labelNet.Text = "%DublicateNodeModifiedNet_BRAVADOR%";
			// 
			// labelTerminalProfile
			// 
			this.labelTerminalProfile.AutoSize = true;
			this.labelTerminalProfile.Location = new System.Drawing.Point(12, 114);
			this.labelTerminalProfile.Name = "labelTerminalProfile";
			this.labelTerminalProfile.Size = new System.Drawing.Size(234, 13);
			this.labelTerminalProfile.TabIndex = 4;
			this.labelTerminalProfile.Text = "%DublicateNodeModifiedTerminalProfile_BRAVADOR%";
			// 
			// labelOrganization
			// 
			this.labelOrganization.AutoSize = true;
			this.labelOrganization.Location = new System.Drawing.Point(12, 86);
			this.labelOrganization.Name = "labelOrganization";
			this.labelOrganization.Size = new System.Drawing.Size(213, 13);
			this.labelOrganization.TabIndex = 5;
			this.labelOrganization.Text = "%DublicateNodeModifiedPossessor_BRAVADOR%";
			// 
			// labelSerialNumber
			// 
			this.labelSerialNumber.AutoSize = true;
			this.labelSerialNumber.Location = new System.Drawing.Point(12, 60);
			this.labelSerialNumber.Name = "labelSerialNumber";
			this.labelSerialNumber.Size = new System.Drawing.Size(228, 13);
			this.labelSerialNumber.TabIndex = 6;
			this.labelSerialNumber.Text = "%DublicateNodeModifiedSerialNumber_BRAVADOR%";
			// 
			// textboxTerminalId
			// 
			this.textboxTerminalId.Location = new System.Drawing.Point(266, 9);
			this.textboxTerminalId.Name = "textboxTerminalId";
			this.textboxTerminalId.Size = new System.Drawing.Size(240, 18);
			this.textboxTerminalId.TabIndex = 7;
			this.textboxTerminalId.KeyDown += new System.Windows.Forms.KeyEventHandler(this.textboxTerminalId_KeyDown);
			// 
			// textboxSerialNumber
			// 
			this.textboxSerialNumber.Location = new System.Drawing.Point(266, 60);
			this.textboxSerialNumber.Name = "textboxSerialNumber";
			this.textboxSerialNumber.Size = new System.Drawing.Size(240, 18);
			this.textboxSerialNumber.TabIndex = 8;
			// 
			// comboboxPossessors
			// 
			this.comboboxPossessors.Location = new System.Drawing.Point(266, 86);
			this.comboboxPossessors.Name = "comboboxPossessors";
			this.comboboxPossessors.Size = new System.Drawing.Size(240, 22);
			this.comboboxPossessors.TabIndex = 12;
			this.comboboxPossessors.Text = "nComboBox1";
			// 
			// comboboxTerminalProfile
			// 
			this.comboboxTerminalProfile.Location = new System.Drawing.Point(266, 114);
			this.comboboxTerminalProfile.Name = "comboboxTerminalProfile";
			this.comboboxTerminalProfile.Size = new System.Drawing.Size(240, 22);
			this.comboboxTerminalProfile.TabIndex = 13;
			this.comboboxTerminalProfile.Text = "nComboBox1";
			// 
			// comboboxNet
			// 
			this.comboboxNet.Location = new System.Drawing.Point(266, 144);
			this.comboboxNet.Name = "comboboxNet";
			this.comboboxNet.Size = new System.Drawing.Size(240, 22);
			this.comboboxNet.TabIndex = 14;
			this.comboboxNet.Text = "nComboBox1";
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(12, 34);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(196, 13);
			this.label1.TabIndex = 15;
			this.label1.Text = "%DublicateNodeModifiedPOSId_BRAVADOR%";
			// 
			// textboxPOSId
			// 
			this.textboxPOSId.Location = new System.Drawing.Point(266, 34);
			this.textboxPOSId.Name = "textboxPOSId";
			this.textboxPOSId.Size = new System.Drawing.Size(240, 18);
			this.textboxPOSId.TabIndex = 16;
			// 
			// DublicateNodeModifiedDialog
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(518, 210);
			this.Controls.Add(this.textboxPOSId);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.comboboxNet);
			this.Controls.Add(this.comboboxTerminalProfile);
			this.Controls.Add(this.comboboxPossessors);
			this.Controls.Add(this.textboxSerialNumber);
			this.Controls.Add(this.textboxTerminalId);
			this.Controls.Add(this.labelSerialNumber);
			this.Controls.Add(this.labelOrganization);
			this.Controls.Add(this.labelTerminalProfile);
			this.Controls.Add(this.labelNet);
			this.Controls.Add(this.labelTerminalId);
			this.Controls.Add(this.buttonExit);
			this.Controls.Add(this.buttonModify);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "DublicateNodeModifiedDialog";
			this.ShowCaptionImage = false;
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.Sizable = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "%DublicateNodeModifiedDialogCaption_BRAVADOR%";
			this.Load += new System.EventHandler(this.DublicateNodeModifiedDialog_Load);
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.DublicateNodeModifiedDialog_KeyDown);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
