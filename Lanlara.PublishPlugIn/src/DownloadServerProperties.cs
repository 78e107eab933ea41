/*
 * A dialog that edits a download server's settings over .NET Remoting and runs maintenance
 * commands on that server. On load it connects through a TCP proxy to the address given as
 * host:port. It pulls the server's config XML, schema and schema localization into temp files and
 * opens them in the embedded XML editor. When the user presses OK it reads the saved config file
 * back and pushes its text to the server. The proxy in commandProxy and the path in configFileName
 * are shared by all the handlers, so Load must succeed before the server buttons or the upload can
 * work. If the connection fails, a hidden Open button appears so a local settings file can be
 * edited instead.
 */
namespace Lanlara.PublishPlugIn
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Net.Mail;
	using System.ComponentModel;
	using System.Drawing;
	using System.IO;
	using System.Runtime.Remoting;
	using System.Windows.Forms;
	using Lanlara.Xml.UI;
	using MessagesGUI = Lanlara.Xml.MessagesGUI;

	/// <summary>
	/// Параметры сервера загрузки
	/// </summary>
	public class DownloadServerProperties : LocalizableDialog
	{
		#region Designer generated code
		private System.ComponentModel.IContainer components;
		private Lanlara.ConfigMaster.XmlEditor xmlEditor;
		private Nevron.UI.WinForm.Controls.NDecorator nDecorator1;
		private Nevron.UI.WinForm.Controls.NButton okButton;
		private Nevron.UI.WinForm.Controls.NButton cancelButton;
		private Nevron.UI.WinForm.Controls.NButton openFileButton;
		private Nevron.UI.WinForm.Controls.NButton dsControlButton;
		private Nevron.UI.WinForm.Controls.NButton bugReportButton;
		private Nevron.UI.WinForm.Controls.NButton checkPublishFolderButton;
		private Nevron.UI.WinForm.Controls.NButton cleanPublishFolderButton;
		private Nevron.UI.WinForm.Controls.NButton installDSPluginButton;
		
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// Only managed components are released, and only when called from Dispose rather than
			// from a finalizer.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			nDecorator1 = new Nevron.UI.WinForm.Controls.NDecorator();
			installDSPluginButton = new Nevron.UI.WinForm.Controls.NButton();
			cleanPublishFolderButton = new Nevron.UI.WinForm.Controls.NButton();
			checkPublishFolderButton = new Nevron.UI.WinForm.Controls.NButton();
			bugReportButton = new Nevron.UI.WinForm.Controls.NButton();
			xmlEditor = new Lanlara.ConfigMaster.XmlEditor();
			dsControlButton = new Nevron.UI.WinForm.Controls.NButton();
			openFileButton = new Nevron.UI.WinForm.Controls.NButton();
			cancelButton = new Nevron.UI.WinForm.Controls.NButton();
			okButton = new Nevron.UI.WinForm.Controls.NButton();
			((System.ComponentModel.ISupportInitialize)(nDecorator1)).BeginInit();
			nDecorator1.SuspendLayout();
			SuspendLayout();
			// 
			// nDecorator1
			// 
			nDecorator1.Controls.Add(installDSPluginButton);
			nDecorator1.Controls.Add(cleanPublishFolderButton);
			nDecorator1.Controls.Add(checkPublishFolderButton);
			nDecorator1.Controls.Add(bugReportButton);
			nDecorator1.Controls.Add(xmlEditor);
			nDecorator1.Controls.Add(dsControlButton);
			nDecorator1.Controls.Add(openFileButton);
			nDecorator1.Controls.Add(cancelButton);
			nDecorator1.Controls.Add(okButton);
			nDecorator1.Dock = System.Windows.Forms.DockStyle.Fill;
			nDecorator1.Location = new System.Drawing.Point(0, 0);
			nDecorator1.Name = "nDecorator1";
			nDecorator1.Size = new System.Drawing.Size(784, 561);
			nDecorator1.TabIndex = 0;
			nDecorator1.Text = "nDecorator1";
			// 
			// installDSPluginButton
			// 
			installDSPluginButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			installDSPluginButton.ButtonProperties.WrapText = true;
			installDSPluginButton.Location = new System.Drawing.Point(697, 230);
			installDSPluginButton.Name = "installDSPluginButton";
			installDSPluginButton.Size = new System.Drawing.Size(75, 40);
			installDSPluginButton.TabIndex = 8;
			installDSPluginButton.Text = "%InstallDSPlugin_PubPlugin%";
			installDSPluginButton.UseVisualStyleBackColor = false;
			installDSPluginButton.Click += new System.EventHandler(installDSPluginButton_Click);
			// 
			// cleanPublishFolderButton
			// 
			cleanPublishFolderButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			cleanPublishFolderButton.ButtonProperties.WrapText = true;
			cleanPublishFolderButton.Location = new System.Drawing.Point(697, 184);
			cleanPublishFolderButton.Name = "cleanPublishFolderButton";
			cleanPublishFolderButton.Size = new System.Drawing.Size(75, 40);
			cleanPublishFolderButton.TabIndex = 7;
			cleanPublishFolderButton.Text = "%CleanPublishFolder_PubPlugin%";
			cleanPublishFolderButton.UseVisualStyleBackColor = false;
			cleanPublishFolderButton.Click += new System.EventHandler(cleanPublishFolderButton_Click);
			// 
			// checkPublishFolderButton
			// 
			checkPublishFolderButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			checkPublishFolderButton.ButtonProperties.WrapText = true;
			checkPublishFolderButton.Location = new System.Drawing.Point(697, 138);
			checkPublishFolderButton.Name = "checkPublishFolderButton";
			checkPublishFolderButton.Size = new System.Drawing.Size(75, 40);
			checkPublishFolderButton.TabIndex = 6;
			checkPublishFolderButton.Text = "%CheckPublishFolder_PubPlugin%";
			checkPublishFolderButton.UseVisualStyleBackColor = false;
			checkPublishFolderButton.Click += new System.EventHandler(checkPublishFolderButton_Click);
			// 
			// bugReportButton
			// 
			bugReportButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			bugReportButton.ButtonProperties.WrapText = true;
			bugReportButton.Location = new System.Drawing.Point(697, 92);
			bugReportButton.Name = "bugReportButton";
			bugReportButton.Size = new System.Drawing.Size(75, 40);
			bugReportButton.TabIndex = 3;
			bugReportButton.Text = "%ReportBug_PubPlugin%";
			bugReportButton.UseVisualStyleBackColor = false;
			bugReportButton.Click += new System.EventHandler(bugReportButton_Click);
			// 
			// xmlEditor
			// 
			xmlEditor.AllowBackups = false;
			xmlEditor.AllowFavorites = false;
			xmlEditor.AllowImportOnlyXML = false;
			xmlEditor.AllowLockRecords = false;
			xmlEditor.AllowNodeChangeLogging = false;
			xmlEditor.AllowNodePaging = false;
			xmlEditor.AllowTreeSort = true;
			xmlEditor.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			xmlEditor.ConfigManagerSecurityInstance = null;
			xmlEditor.DBConnection = null;
			xmlEditor.ExpertMode = true;
			xmlEditor.Location = new System.Drawing.Point(4, 4);
			xmlEditor.Name = "xmlEditor";
			xmlEditor.NoLinesAndPlusSignStyle = false;
			xmlEditor.PartialLoad = false;
			xmlEditor.ShowSchemaRoot = true;
			xmlEditor.Size = new System.Drawing.Size(685, 555);
			xmlEditor.TabIndex = 0;
			xmlEditor.UserLevel = 0;
			xmlEditor.ValidateSchemeCRC = true;
			// 
			// dsControlButton
			// 
			dsControlButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			dsControlButton.Location = new System.Drawing.Point(697, 40);
			dsControlButton.Name = "dsControlButton";
			dsControlButton.Size = new System.Drawing.Size(75, 23);
			dsControlButton.TabIndex = 2;
			dsControlButton.Text = "%DownloadServerControl_PubPlugin%";
			dsControlButton.UseVisualStyleBackColor = false;
			dsControlButton.Click += new System.EventHandler(dsControlButton_Click);
			// 
			// openFileButton
			// 
			openFileButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			openFileButton.Location = new System.Drawing.Point(697, 12);
			openFileButton.Name = "openFileButton";
			openFileButton.Size = new System.Drawing.Size(75, 23);
			openFileButton.TabIndex = 1;
			openFileButton.Text = "%MenuFileOpen%";
			openFileButton.UseVisualStyleBackColor = false;
			openFileButton.Visible = false;
			openFileButton.Click += new System.EventHandler(openFileButton_Click);
			// 
			// cancelButton
			// 
			cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			cancelButton.Location = new System.Drawing.Point(697, 526);
			cancelButton.Name = "cancelButton";
			cancelButton.Size = new System.Drawing.Size(75, 23);
			cancelButton.TabIndex = 5;
			cancelButton.Text = "%DialogCancel%";
			cancelButton.UseVisualStyleBackColor = false;
			// 
			// okButton
			// 
			okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			okButton.Enabled = false;
			okButton.Location = new System.Drawing.Point(697, 497);
			okButton.Name = "okButton";
			okButton.Size = new System.Drawing.Size(75, 23);
			okButton.TabIndex = 4;
			okButton.Text = "%DialogOk%";
			okButton.UseVisualStyleBackColor = false;
			okButton.Click += new System.EventHandler(okButton_Click);
			// 
			// DownloadServerProperties
			// 
			AcceptButton = okButton;
			AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			CancelButton = cancelButton;
			ClientSize = new System.Drawing.Size(784, 561);
			Controls.Add(nDecorator1);
			Name = "DownloadServerProperties";
			ShowInTaskbar = false;
			StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			Text = "%DownloadServerPropertiesDialogCaption_PubPlugin%";
			Closed += new System.EventHandler(DownloadServerProperties_Closed);
			Load += new System.EventHandler(DownloadServerProperties_Load);
			((System.ComponentModel.ISupportInitialize)(nDecorator1)).EndInit();
			nDecorator1.ResumeLayout(false);
			ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// Строка подключения к серверу загрузки
		/// </summary>
		private readonly string connectionWithDS;

		#region Constructor
		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="connectionWithDS">Строка подключения с сервером загрузки (IP:порт)</param>
		/// <param name="appl">Автоматизированное приложение</param>
		public DownloadServerProperties(
			string connectionWithDS,
			Lanlara.ConfigMaster.Automation.Application appl)
		{
			// The connection string is stored before InitializeComponent runs, because the Load
			// handler and the service-control button later rely on it.
			this.connectionWithDS = connectionWithDS;

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// Localize runs only at run time, never inside the designer.
			if (!DesignMode)
			{
				Localize();
			}
			this.Icon = Lanlara.ResourceLibrary.ResourceLibrary.GetIcon(
				"Lanlara.ResourceLibrary.Icons.unipos_logo.ico",
				new Size(16, 16));

			// The editor takes its security context from the host application, so appl must not be
			// null.
			this.xmlEditor.ConfigManagerSecurityInstance = appl.ConfigManagerSecurityInstance;
		}
		#endregion

		/// <summary>
		/// Opens fileName in the editor with the given schema and returns what OpenDocument
		/// reports, or false if it throws; the error is then shown to the user. It sets
		/// configFileName, which okButton_Click later reads, even when OpenDocument returns false.
		/// </summary>
		private bool OpenFileHelper(string fileName, string schemaPath)
		{
			var result = false;
			try
			{
				if (this.xmlEditor.Document != null)
				{
					// Detaching from the old document first prevents a stale document from still
					// driving the OK button and prevents a double subscription.
					this.xmlEditor.Document.ModifiedChanged -= this.Document_ModifiedChanged;
				}
				if (string.IsNullOrEmpty(schemaPath))
				{
					// A null or empty schema path falls back to the schema location declared in
					// the file itself.
					schemaPath = Lanlara.Xml.Util.GetSchemaLocation(fileName);
				}
				// A relative schema path is resolved against the XML file's location.
				schemaPath = Lanlara.Xml.Util.CreateAbsolutePath(fileName, schemaPath);
				this.xmlEditor.ShowSchemaRoot = true;
				this.xmlEditor.AllowLockRecords = false;
				this.xmlEditor.AllowFavorites = false;
				this.xmlEditor.ValidateSchemeCRC = false;
				this.xmlEditor.NoLinesAndPlusSignStyle = Lanlara.ConfigMaster.Automation.Settings.NoLinesAndPlusSignStyle;
				result = this.xmlEditor.OpenDocument(schemaPath, fileName, false);
				this.configFileName = fileName;
				if (this.xmlEditor.Document != null)
				{
					// The handler is re-attached to the newly opened document so that edits can
					// enable the OK button.
					this.xmlEditor.Document.ModifiedChanged += this.Document_ModifiedChanged;
				}
			}
			catch (Exception ex)
			{
				Lanlara.Xml.MessagesGUI.DisplayError(ex);
			}
			return result;
		}

		private void Document_ModifiedChanged(bool oldValue, bool newValue)
		{
			// The designer starts OK as disabled, so OK becomes clickable only once the document
			// reports a modification.
			okButton.Enabled = newValue;
		}

		#region DS CommandProcessorProxy
		/// <summary>
		/// Объект прокси для вызова удаленных функций сервера загрузки
		/// </summary>
		private Lanlara.PublishLoadingCommandProcessor.CommandProcessorProxy commandProxy;

		private bool CreateCommandProxy()
		{
			var result = false;
			try
			{
				this.commandProxy = (Lanlara.PublishLoadingCommandProcessor.CommandProcessorProxy)Activator.GetObject(
					typeof(Lanlara.PublishLoadingCommandProcessor.CommandProcessorProxy),
					string.Format("tcp://{0}/CommandProcessorProxy", this.connectionWithDS));
				if (!this.CheckCommandProxy())
				{
					// The throw sends the unreachable case into the catch block, so commandProxy
					// ends up null and the method returns false.
					throw new Exception();
				}
				result = true;
			}
			catch
			{
				this.commandProxy = null;
			}
			return result;
		}

		private void DeleteCommandProxy()
		{
			try
			{
				// The reference is cleared only when the proxy still answers; otherwise it is left
				// as it is.
				if (CheckCommandProxy())
				{
					try
					{
						this.commandProxy = null;
					}
					catch
					{
					}
				}
			}
			catch
			{
			}
		}
		
		private bool CheckCommandProxy()
		{
			try
			{
				// Any remoting failure while reading Instance counts as "not connected" instead of
				// propagating.
				return this.commandProxy != null && this.commandProxy.Instance != null;
			}
			catch
			{
				return false;
			}
		}
		#endregion

		private string configFileName;
		private void openFileButton_Click(object sender, EventArgs e)
		{
			using (var dlg = new OpenFileDialog())
			{
				dlg.Title = Lanlara.Xml.Messages.Get("SelectDownloadServerSettings_PubPlugin");
				dlg.Filter = Lanlara.Xml.Messages.Get("XmlFilter");
				// The chosen path is remembered in the plugin settings only when the editor
				// actually opened the file.
				if (dlg.ShowDialog(this) == DialogResult.OK &&
					this.OpenFileHelper(dlg.FileName, null))
				{
					Lanlara.PublishLibrary.PublishPluginSettings.DownloadServerConfigPath = dlg.FileName;
				}
			}
		}

		private void DownloadServerProperties_Load(object sender, EventArgs e)
		{
			// On success the server's config, schema and localization are written to the temp
			// folder, and the editor opens the temp XML against the temp XSD.
			if (this.CreateCommandProxy())
			{
				var tempDir = Lanlara.Xml.Util.GetTempFolder(null, false);
				// The paths are joined by plain concatenation, so the temp folder string must
				// already end with a separator.
				var settingsXmlPath = tempDir + "SettingsServer.xml";
				var settingsXsdPath = tempDir + "SettingsServer.xsd";
				try
				{
					var text = this.commandProxy.Instance.GetConfig();
					// Each temp file is deleted before it is rewritten; File.Delete does not throw
					// when the file is absent.
					File.Delete(settingsXmlPath);
					using (TextWriter streamFile = new StreamWriter(settingsXmlPath))
					{
						streamFile.Write(text);
					}
					text = this.commandProxy.Instance.GetConfigSchema();
					File.Delete(settingsXsdPath);
					using (TextWriter streamFile = new StreamWriter(settingsXsdPath))
					{
						streamFile.Write(text);
					}
					var schema = Lanlara.Xml.XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC(settingsXsdPath);
					if (schema != null)
					{
						text = this.commandProxy.Instance.GetConfigSchemaLocalization();
						var localizationFileName = tempDir + Lanlara.Xml.Util.GetLocalizationFileName(schema);
						// The old localization file is removed even when the server returns no
						// text, so a stale one is not left next to the schema.
						File.Delete(localizationFileName);
						if (!string.IsNullOrEmpty(text))
						{
							using (TextWriter streamFile = new StreamWriter(localizationFileName))
							{
								streamFile.Write(text);
							}
						}
					}
					this.OpenFileHelper(settingsXmlPath, settingsXsdPath);
					
					// получим версию УП
					var dsVersion = string.Empty;
					try
					{
						// A failure to read the version is ignored, so the title then shows an
						// empty version.
						dsVersion = this.commandProxy.Instance.GetVersion();
					}
					catch
					{
					}
					
					// The title becomes the caption, then the server version, then "::" and the
					// connection string.
					this.Text = string.Format(
						"{0} {1} :: {2}",
						Lanlara.Xml.Messages.Get("DownloadServerPropertiesDialogCaption_PubPlugin"),
						dsVersion,
						this.connectionWithDS);
				}
				catch (Exception ex)
				{
					Lanlara.LogRoute.Log.Write(ex);
					MessagesGUI.DisplayError(
						string.Format(Lanlara.Xml.Messages.Get("ConnectionWithPublishServerFailedGUI"),
						              this.connectionWithDS));
					// In this fallback the Open button is shown and the bug-report and
					// plugin-install buttons are hidden, while the check and clean buttons stay
					// visible.
					openFileButton.Visible = true;
					bugReportButton.Visible = false;
					installDSPluginButton.Visible = false;
				}
			}
			else
			{
				MessagesGUI.DisplayError(
					string.Format(Lanlara.Xml.Messages.Get("ConnectionWithPublishServerFailedGUI"),
					              this.connectionWithDS));
				openFileButton.Visible = true;
				bugReportButton.Visible = false;
				installDSPluginButton.Visible = false;
			}
		}

		private void dsControlButton_Click(object sender, EventArgs e)
		{
			try
			{
				this.Cursor = Cursors.WaitCursor;
				// Only the host part before the first colon is passed on, and the port is dropped;
				// a string with no colon is passed whole.
				var hostPort = this.connectionWithDS.Split(':');
				var form = new Lanlara.ServiceControl.ServiceControlForm(hostPort[0], Lanlara.ServiceControl.ServiceControlForm.UniposService.DownloadServer);
				var ok = form.FillServices();
				if (ok)
				{
					// The service-control form is shown only if FillServices succeeded.
					form.ShowDialog();
				}
			}
			finally
			{
				this.Cursor = Cursors.Default;
			}
		}

		private void okButton_Click(object sender, EventArgs e)
		{
			var modified = false;
			if (this.xmlEditor.Document != null)
			{
				// The modified flag is read before Save is called, and only this captured value
				// decides whether the text is uploaded.
				modified = this.xmlEditor.Document.Modified;
				this.xmlEditor.Save(false, false, true, false);
			}
			if (modified)
			{
				try
				{
					string text;
					// The saved file at configFileName is read back as UTF-8 text and sent to the
					// server unchanged.
					using (TextReader streamFile = new StreamReader(this.configFileName, System.Text.Encoding.UTF8))
					{
						text = streamFile.ReadToEnd();
					}
					// When the file was opened locally and no proxy answers, nothing is sent, but
					// the dialog still closes with OK.
					if (!string.IsNullOrEmpty(text) && this.CheckCommandProxy())
					{
						this.commandProxy.Instance.SetConfig(text);
						MessagesGUI.MessageBox(
							Lanlara.Xml.Messages.Get("DontForgetToRestartDS_PubPlugin"),
							Lanlara.Xml.Messages.Get("DownloadServerPropertiesDialogCaption_PubPlugin"),
							MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
						// After the upload the service-control form is opened, so the user can
						// restart the server as the preceding message asks.
						this.dsControlButton_Click(null, null);
					}
				}
				catch (Exception ex)
				{
					Lanlara.LogRoute.Log.Write(ex);
					MessagesGUI.DisplayError(ex);
					// okButton carries DialogResult.OK, and this override makes a failed upload
					// close the dialog as cancelled instead.
					this.DialogResult = DialogResult.Cancel;
				}
			}
			// The proxy is released on every OK press, whether or not anything was uploaded.
			this.DeleteCommandProxy();
		}

		private void bugReportButton_Click(object sender, EventArgs e)
		{
			try
			{
				// A null report ends the handler silently; this exception and any other error
				// below are only logged, and nothing is shown to the user.
				var reportBytes = this.commandProxy.Instance.GetBugReport();
				if (reportBytes != null)
				{
					string fileloc = null;
					bool cancel = false;
					if (string.IsNullOrEmpty(Lanlara.ConfigMaster.Automation.Settings.ReportBugFolder))
					{
						using (var sfile = new SaveFileDialog())
						{
							sfile.Title = Lanlara.Xml.Messages.Get("SelectFileForReportBug");
							sfile.Filter = Lanlara.Xml.Messages.Get("ZIPFilter");
							sfile.FileName = "DownloadServerReportBug.zip";
							if (sfile.ShowDialog() == DialogResult.OK)
							{
								fileloc = sfile.FileName;
							}
							else
							{
								cancel = true;
							}
						}
					}
					// запись в фиксированный файл
					else
					{
						// With a report folder configured no dialog appears, and the file is named
						// DownloadServerReportBug_ followed by a yyyyMMddHHmmss timestamp and
						// .zip.
						fileloc = string.Format(
							"{0}\\{1}_{2}.zip",
							Lanlara.ConfigMaster.Automation.Settings.ReportBugFolder,
							Path.GetFileNameWithoutExtension("DownloadServerReportBug.zip"),
							DateTime.Now.ToString("yyyyMMddHHmmss"));
					}
					
					if (!cancel && !string.IsNullOrEmpty(fileloc))
					{
						string emailAddresses = null;
						if (MessagesGUI.MessageBox(
							this,
							Lanlara.Xml.Messages.Get("SendBugReportViaEmail"),
							Lanlara.Xml.Messages.Get("ReportBug"),
							MessageBoxButtons.YesNo) == DialogResult.Yes)
						{
							// Asks repeatedly until a non-empty, parsable list of addresses is
							// entered. Cancelling the input box leaves emailAddresses null, so no e-mail
							// is sent but the file is still written.
							do
							{
								var dlg = new Lanlara.ConfigMaster.InputBox(
									Lanlara.Xml.Messages.Get("ReportBug"),
									Lanlara.Xml.Messages.Get("BugReportEmailTo"),
									string.Empty);
								if (dlg.ShowDialog(this) != DialogResult.OK)
								{
									break;
								}
								try
								{
									foreach (var email in dlg.textString.Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
									{
										// Constructing a MailAddress throws FormatException for a
										// malformed entry, and the catch below turns that into
										// another prompt.
										var addr = new MailAddress(email).Address;
									}
									emailAddresses = dlg.textString;
								}
								catch (FormatException)
								{
									MessagesGUI.DisplayError(
										Lanlara.Xml.Messages.Get("InvalidEmail"));
									emailAddresses = null;
								}
							} while (string.IsNullOrEmpty(emailAddresses));
						}
						
						if (File.Exists(fileloc))
						{
							File.Delete(fileloc);
						}
						// FileMode.Create creates the file or truncates an existing one before the
						// report bytes are written.
						using (BinaryWriter writer = new BinaryWriter(File.Open(fileloc, FileMode.Create, FileAccess.Write)))
						{
							writer.Write(reportBytes);
						}
						
						if (!string.IsNullOrEmpty(emailAddresses))
						{
							// The addresses are split on the same separators used during
							// validation, so each part has already parsed successfully.
							var tos = emailAddresses.Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
							var toList = tos.Select(s => new System.Net.Mail.MailAddress(s)).ToList();
							
							var message = new Lanlara.Utils.EMailSender
							{
								ToAddresses = toList,
								FromPassword = Lanlara.ConfigMaster.Automation.Settings.ReportBugEmailFromPassword,
								SMTPHost = Lanlara.ConfigMaster.Automation.Settings.ReportBugEmailSMTPHost,
								SMTPPort = Lanlara.ConfigMaster.Automation.Settings.ReportBugEmailSMTPPort,
								SMTPSSL = Lanlara.ConfigMaster.Automation.Settings.ReportBugEmailSMTPUseSSL,
								LogWrite = Lanlara.LogRoute.Log.Write,
							};
							
							if (!string.IsNullOrEmpty(Lanlara.ConfigMaster.Automation.Settings.ReportBugEmailFrom))
							{
								// The sender is set only when a From address is configured;
								// otherwise the mail sender keeps its own default.
								message.From = new MailAddress(Lanlara.ConfigMaster.Automation.Settings.ReportBugEmailFrom);
							}
							
							var subject = string.Format(
								Lanlara.Xml.Messages.Get("BugReportEmailTitle"),
								"UNIPOS Download Server");
							
							// The written report path is passed in the last list, so the mail is
							// sent only after the file exists on disk.
							message.Send(subject, new List<string>(), new List<string> { fileloc });
						}
						
						MessagesGUI.MessageBox(
							string.Format(Lanlara.Xml.Messages.Get("BugReportCreated"), fileloc),
							Lanlara.Xml.Messages.Get("ReportBug_PubPlugin"),
							MessageBoxButtons.OK,
							MessageBoxIcon.Asterisk);
					}
				}
			}
			catch (Exception ex)
			{
				Lanlara.LogRoute.Log.Write(ex);
			}
		}

		private void checkPublishFolderButton_Click(object sender, EventArgs e)
		{
			try
			{
				// The server returns a single success flag that picks between the success and the
				// failure message; exceptions, including a missing proxy, are only logged.
				var result = this.commandProxy.Instance.CheckPublishFolder();
				if (result)
				{
					MessagesGUI.MessageBox(
						Lanlara.Xml.Messages.Get("CheckPublishFolderSuccess_PubPlugin"),
						Lanlara.Xml.Messages.Get("CheckPublishFolder_PubPlugin"),
						MessageBoxButtons.OK,
						MessageBoxIcon.Asterisk);
				}
				else
				{
					MessagesGUI.MessageBox(
						Lanlara.Xml.Messages.Get("CheckPublishFolderFailure_PubPlugin"),
						Lanlara.Xml.Messages.Get("CheckPublishFolder_PubPlugin"),
						MessageBoxButtons.OK,
						MessageBoxIcon.Exclamation);
				}
			}
			catch (Exception ex)
			{
				Lanlara.LogRoute.Log.Write(ex);
			}
		}
		
		private void cleanPublishFolderButton_Click(object sender, EventArgs e)
		{
			try
			{
				if (MessagesGUI.MessageBox(
					Lanlara.Xml.Messages.Get("AreYouSure_PubPlugin"),
					Lanlara.Xml.Messages.Get("Confirm"),
					MessageBoxButtons.YesNo,
					MessageBoxIcon.Question) == DialogResult.Yes)
				{
					// The server returns the cleanup report as text; a null result skips the save
					// prompt.
					var result = this.commandProxy.Instance.CleanPublishFolder();
					if (result != null)
					{
						using (var sfile = new SaveFileDialog())
						{
							sfile.Title = Lanlara.Xml.Messages.Get("SelectFileForReport_PubPlugin");
							sfile.Filter = Lanlara.Xml.Messages.Get("TXTFilter");
							sfile.FileName = "cleanPublishFolder.txt";
							if (sfile.ShowDialog() == DialogResult.OK)
							{
								// The false argument overwrites a file that already exists instead
								// of appending to it.
								using (TextWriter writer = new StreamWriter(sfile.FileName, false))
								{
									writer.Write(result);
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Lanlara.LogRoute.Log.Write(ex);
			}
		}

		private void DownloadServerProperties_Closed(object sender, EventArgs e)
		{
			if (this.xmlEditor.Document != null)
			{
				// Detaching on close keeps the editor's document from holding a reference back to
				// this dialog.
				this.xmlEditor.Document.ModifiedChanged -= this.Document_ModifiedChanged;
			}
		}

		private void installDSPluginButton_Click(object sender, EventArgs e)
		{
			var dlg = new OpenFileDialog
			{
				RestoreDirectory = true,
				Title = Lanlara.Xml.Messages.Get("SelectPluginsForInstall"),
				Multiselect = true,
				Filter = Lanlara.Xml.Messages.Get("PluginsFilter"),
			};
			try
			{
				if (dlg.ShowDialog(this) == DialogResult.OK)
				{
					var error = false;
					// Each selected file is read whole and sent with its path, and a failure on
					// one file sets the error flag without stopping the remaining files.
					foreach (var path in dlg.FileNames)
					{
						try
						{
							byte[] bytes;
							using (BinaryReader reader = new BinaryReader(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read)))
							{
								// The stream length is cast to int, so a file must be smaller than
								// 2 GB to be read this way.
								bytes = reader.ReadBytes((int)reader.BaseStream.Length);
							}
							if (!this.commandProxy.Instance.InstallPlugin(path, bytes))
							{
								error = true;
							}
						}
						catch (Exception ex)
						{
							Lanlara.LogRoute.Log.Write(ex);
							error = true;
						}
					}
					
					// A single summary message reports either that at least one install failed or
					// that all of them succeeded.
					if (error)
					{
						MessagesGUI.MessageBox(
							Lanlara.Xml.Messages.Get("ErrorDuringInstallPlugins"),
							Lanlara.Xml.Messages.Get("Error"),
							MessageBoxButtons.OK,
							MessageBoxIcon.Hand);
					}
					else
					{
						var message = string.Format("{0}\\n{1}", Lanlara.Xml.Messages.Get("PluginsInstalled"), Lanlara.Xml.Messages.Get("DontForgetToRestartDS_PubPlugin"));
						MessagesGUI.MessageBox(
							message,
							Lanlara.Xml.Messages.Get("DownloadServerPropertiesDialogCaption_PubPlugin"),
							MessageBoxButtons.OK,
							MessageBoxIcon.Exclamation);
					}
				}
			}
			finally
			{
				if (dlg != null)
				{
					// The dialog is created outside a using block, so it is disposed here even if
					// showing it or installing throws.
					dlg.Dispose();
				}
			}
		}
	}
}
