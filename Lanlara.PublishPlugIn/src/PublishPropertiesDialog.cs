/*
 * Shows and edits the publish plug-in settings in a modal dialog. The constructor copies the
 * stored values from the static PublishPluginSettings into controls, sub-dialogs and fields. The
 * event handlers keep the enabled and visible states consistent as the user changes choices. The
 * FormClosing handler writes the values back only when the dialog closes with OK. SA, Zontalk and
 * SSL options are edited in separate dialogs, and their results are held here until closing.
 * Download server connections are a list of connection controls, where the first entry maps to the
 * primary server settings and the rest to AdditionalDownloadServers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Nevron.UI.WinForm.Controls;
using Nevron;
using Lanlara.Xml;
using Lanlara.ConfigMaster;
using Lanlara.PublishLibrary;
using Lanlara.Xml.UI;
using Lanlara.ResourceLibrary;
using Lanlara.LogRoute;
using Lanlara.ConfigMaster.Plugin;
using Lanlara.ConfigMaster.Automation;
using Lanlara.WinAPI;
using Component = System.ComponentModel.Component;

namespace Lanlara.PublishPlugIn
{
	/// <summary>
	/// Control texts in InitializeComponent are written as %Key% markers, and the constructor calls
	/// Localize right after the controls are built.
	/// </summary>
	internal class PublishPropertiesDialog : LocalizableDialog
	{
		/// <summary>
		/// One instance serves the whole life of this dialog. The constructor preloads it with the
		/// stored SA values, so reopening it shows the most recent edits.
		/// </summary>
		readonly SAParamsDialog saParamsDlg = new SAParamsDialog();
		/// <summary>
		/// Same lifetime as the SA dialog. The constructor preloads it with the stored Zontalk
		/// values, and FormClosing reads them back.
		/// </summary>
		readonly ZontalkParamsDialog zontalkParamsDlg = new ZontalkParamsDialog();

		/// <summary>
		/// Combo box items are added before each SelectedIndex is set, because an index can only
		/// refer to an item already present. The application argument must be stored before the
		/// connection controls at the end are created.
		/// </summary>
		public PublishPropertiesDialog(Lanlara.ConfigMaster.Automation.Application appl)
		{
			// Creates every control field, so no control may be touched before this call.
			InitializeComponent();
			Localize();

			Icon = ResourceLibrary.ResourceLibrary.GetIcon("Lanlara.ResourceLibrary.Icons.параметры публикации.ico", new Size(16, 16));
			// AddDownloadServerConnection reads this field for each connection control, so the
			// assignment must stay ahead of those calls.
			application = appl;
			publishModeComboBox.Items.Add(Messages.Get("PublishModeForced"));
			publishModeComboBox.Items.Add(Messages.Get("PublishModeOnDemand"));
			publishModeComboBox.Items.Add(Messages.Get("PublishModeOnDemandAlways"));
			publishModeComboBox.SelectedIndex = 0;

			// Index 0 (Forced) is the default. Any mode not listed keeps it. The order must match
			// the items added above and the switch in FormClosing.
			switch (PublishPluginSettings.PublishMode)
			{
				case PublishPluginSettings.PublishModes.OnDemand:
					publishModeComboBox.SelectedIndex = 1;
					break;
				case PublishPluginSettings.PublishModes.OnDemandAlways:
					publishModeComboBox.SelectedIndex = 2;
					break;
			}

			// The button shows the compacted path while Tag keeps the full one. The browse
			// handler, the tooltip and FormClosing all read Tag.
			configPublishFolderOptionButton.Text = Util.GetCompactFileName(PublishPluginSettings.ConfigPublishFolder, maxOptionButtonTextLength);
			configPublishFolderOptionButton.Tag  = PublishPluginSettings.ConfigPublishFolder;

			verifyBeforePublish.Checked = PublishPluginSettings.VerifyBeforePublish;
			
			// The up-down control was given the range 1 to 65535 in InitializeComponent.
			ethernetPortNumber.Value = PublishPluginSettings.EthernetPortNumber;
			// Check states are restored from the three load-channel flags. The dependent controls
			// are enabled explicitly a few lines below.
			useCom.CheckState = PublishPluginSettings.LoadViaRS232 ? CheckState.Checked : CheckState.Unchecked;
			useEthernet.CheckState = PublishPluginSettings.LoadViaEthernet ? CheckState.Checked : CheckState.Unchecked;
			useFTP.CheckState = PublishPluginSettings.LoadViaEthernetFTP ? CheckState.Checked : CheckState.Unchecked;

			ftpLogin.Text = PublishPluginSettings.FTPLogin;
			ftpPassword.Text = PublishPluginSettings.FTPPassword;
			// The ports are shown as text in masked boxes with the mask "00000" and parsed back
			// with Convert.ToInt32 on OK.
			ftpMinPort.Text = PublishPluginSettings.FTPPortNumberMin.ToString();
			ftpMaxPort.Text = PublishPluginSettings.FTPPortNumberMax.ToString();

			// The stored number is zero-based, so a stored 2 shows as "COM3". This is a single
			// entry; the full port list is built in comPortNumber_BeforeDrop.
			comPortNumber.Items.Add("COM" + (PublishPluginSettings.ComPortNumber + 1));
			comPortNumber.SelectedIndex = 0;

			// For example, a stored 9600 becomes "9600" and matches the fifth item, index 4.
			string speed = PublishPluginSettings.ComSpeed.ToString();
			comSpeed.SelectedIndex = 0;
			int j = 0;
			// This is a text match against the fixed speed list. If the stored speed is not in the
			// list, 300, the first item, stays selected and is saved on OK.
			foreach (NListBoxItem it in comSpeed.Items)
			{
				if (it.Text == speed)
				{
					comSpeed.SelectedIndex = j;
					break;
				}
				j++;
			}

			// Serial controls follow useCom. waitForWriteForRS232CheckBox is not changed here;
			// only useCom_CheckedChanged toggles it.
			comPortNumber.Enabled = useCom.Checked;
			comSpeed.Enabled = useCom.Checked;
			comProtocolComboBox.Enabled = useCom.Checked;

			comProtocolComboBox.Items.Add(Messages.Get("SA"));
			comProtocolComboBox.Items.Add(Messages.Get("Zontalk"));
			// Any protocol other than SA selects Zontalk, index 1. FormClosing maps index 1 back
			// to Zontalk and every other index to SA, so the item order must stay SA, then
			// Zontalk.
			if (PublishPluginSettings.ComProtocol == PublishPluginSettings.LoadingProtocol.SA)
				comProtocolComboBox.SelectedIndex = 0;
			else
				comProtocolComboBox.SelectedIndex = 1;

			ethernetPortNumber.Enabled = useEthernet.Checked;
			ethernetProtocolComboBox.Enabled = useEthernet.Checked;

			ethernetProtocolComboBox.Items.Add(Messages.Get("SA"));
			ethernetProtocolComboBox.Items.Add(Messages.Get("Zontalk"));

			// Same SA and Zontalk item order and mapping as for the COM protocol.
			if (PublishPluginSettings.EthernetProtocol == PublishPluginSettings.LoadingProtocol.SA)
				ethernetProtocolComboBox.SelectedIndex = 0;
			else
				ethernetProtocolComboBox.SelectedIndex = 1;

			// The FTP fields are enabled only while useFTP is checked.
			ftpLogin.Enabled = useFTP.Checked;
			ftpMaxPort.Enabled = useFTP.Checked;
			ftpMinPort.Enabled = useFTP.Checked;
			ftpPassword.Enabled = useFTP.Checked;

			useForPublishComboBox.Items.Add(Messages.Get("UsePublishPlugin"));
			useForPublishComboBox.Items.Add(Messages.Get("UsePublishServer"));
			// Index 0 means the plug-in and index 1 means the publish server. FormClosing stores
			// IsUsePublishServer as true for any index other than 0.
			useForPublishComboBox.SelectedIndex = PublishPluginSettings.IsUsePublishServer ? 1 : 0;

			// Loads the sub-dialog's fields now, so its values are in place the first time the SA
			// button opens it.
			saParamsDlg.SAPacketSize = PublishPluginSettings.SAPacketSize;
			saParamsDlg.SAPacketTimeout = PublishPluginSettings.SAPacketTimeout;
			saParamsDlg.SAACKTimeout = PublishPluginSettings.SAACKTimeout;
			saParamsDlg.SANAKCount = PublishPluginSettings.SANAKCount;
			saParamsDlg.SAENQCount = PublishPluginSettings.SAENQCount;
			saParamsDlg.SAENQPause = PublishPluginSettings.SAENQPause;
			saParamsDlg.SAByteTimeout = PublishPluginSettings.SAByteTimeout;
			saParamsDlg.ClientMode = PublishPluginSettings.IsClientMode;

			// Loads the Zontalk sub-dialog's fields the same way, from the stored settings with
			// the z prefix.
			zontalkParamsDlg.MaxPingENQCount = PublishPluginSettings.zMaxPingENQCount;
			zontalkParamsDlg.ENQTimeout = PublishPluginSettings.zENQTimeout;
			zontalkParamsDlg.TimeoutResponse = PublishPluginSettings.zTimeoutResponse;
			zontalkParamsDlg.SendPause = PublishPluginSettings.zSendPause;

			// The Ethernet and FTP groups are hidden and their check boxes disabled, so they keep
			// their loaded state and are saved back unchanged.
			useEthernet.Enabled = false;
			useFTP.Enabled = false;
			groupBox4.Visible = false;
			groupBox2.Visible = false;

			// With groupBox4 hidden, the SA and Zontalk buttons move up to its position to fill
			// the gap.
			saParamsButton.Top = groupBox4.Top;
			zontalkParamsButton.Top = groupBox4.Top;

			// useCom is hidden, so serial loading stays as loaded from settings and cannot be
			// toggled here.
			useCom.Visible = false;
			verifyBeforePublish.Visible = false;

			whereToPublishComboBox.Items.Add(Messages.Get("InternalFolder_PubPlugin"));
			whereToPublishComboBox.Items.Add(Messages.Get("ExternalFTP_PubPlugin"));
			// Index 0 is the internal folder and index 1 is external FTP. The change handler
			// toggles visibility and re-applies the enable rules. Because useEthernet and useFTP
			// were already disabled above, those rules leave the Ethernet and FTP fields disabled.
			whereToPublishComboBox.SelectedIndex = PublishPluginSettings.ConfigPublishFolderFTPFlag ? 1 : 0;

			// These three boxes are visible only when external FTP (index 1) is selected, and they
			// are saved back as plain text.
			externalFTPAddressTextBox.Text = PublishPluginSettings.ConfigPublishFolderFTPAddressPort;
			externalFTPLoginTextBox.Text = PublishPluginSettings.ConfigPublishFolderFTPLogin;
			externalFTPPasswordTextBox.Text = PublishPluginSettings.ConfigPublishFolderFTPPassword;

			// The SSL settings are held in fields, not controls. Only the two SSL button handlers
			// change them, and FormClosing writes them on OK.
			isSSLEthernet = PublishPluginSettings.IsSSLEthernet;
			isSSLFTP = PublishPluginSettings.IsSSLFTP;
			sslCertificateCNEthernet = PublishPluginSettings.SSLCertificateCNEthernet;
			sslCertificateCNFTP = PublishPluginSettings.SSLCertificateCNFTP;
			isSSLClientAuthEthernet = PublishPluginSettings.IsSSLClientAuthEthernet;
			isSSLClientAuthFTP = PublishPluginSettings.IsSSLClientAuthFTP;

			useParametersSigningCheckBox.Checked = PublishPluginSettings.UseParametersSigning;
			publishAfterSaveCheckbox.Checked = PublishPluginSettings.PublishAfterSave;
            
   			waitForWriteForRS232CheckBox.Checked = PublishPluginSettings.WaitForWriteForRS232;

			// These results make the buttons close the dialog. FormClosing relies on DialogResult
			// to decide whether to save.
			ok.DialogResult = DialogResult.OK;
			cancel.DialogResult = DialogResult.Cancel;

			// The label text is read after Localize has already run in this constructor.
			configPublishFolderBrowserDialog.Description = publishFolder.Text;
			// The primary connection is added first, so it is always control 0 when saving.
			AddDownloadServerConnection(PublishPluginSettings.PublishServerAddressPort,
				PublishPluginSettings.SinkPortForPublishServer,
				PublishPluginSettings.MachineName,
				PublishPluginSettings.ProcessDocumentChangedEventsFromServer);
			// Each additional server adds one control after the primary. Control i therefore maps
			// back to the additional entry i - 1 when saving.
			foreach (var downloadServerInfo in PublishPluginSettings.AdditionalDownloadServers)
			{
				AddDownloadServerConnection(downloadServerInfo.PublishServerAddressPort,
					downloadServerInfo.SinkPortForPublishServer,
					downloadServerInfo.MachineName,
					downloadServerInfo.ProcessDocumentChangedEventsFromServer);
			}
		}

		/// <summary>
		/// The browser dialog is disposed whether disposing is true or false, and then the base
		/// form is disposed.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// The folder browser dialog is disposed explicitly before the base form.
			configPublishFolderBrowserDialog.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Holds the same connection controls, in the same order, as the expanders on the explorer
		/// bar. Index 0 is saved as the primary server and the rest as additional servers.
		/// </summary>
		readonly List<DownloadServerConnectionControl> downloadServerConnectionControls = new List<DownloadServerConnectionControl>();
		/// <summary>
		/// Creates one connection control and subscribes to its add and remove events. Its Expander
		/// is shown on the explorer bar and the control is appended to the list, which keeps the
		/// bar and the list in step.
		/// </summary>
		private void AddDownloadServerConnection(string publishServerAddressPort, string sinkPortForPublishServer,
			string machineName, bool processDocumentChangedEventsFromServer)
		{
			// Only users in the admin group get AllowConfigServer on each connection control.
			var item = new DownloadServerConnectionControl(application)
			{
				PublishServerAddressPort = publishServerAddressPort,
				SinkPortForPublishServer = sinkPortForPublishServer,
				MachineName = machineName,
				ProcessDocumentChangedEventsFromServer = processDocumentChangedEventsFromServer,
				AllowConfigServer = application.ConfigManagerSecurityInstance.IsCurrentUserInAdminGroup
			};
			item.AddConnectionClick += AddConnectionClick;
			item.RemoveConnectionClick += RemoveConnectionClick;
			// The bar shows the control's Expander, while the list keeps the control object whose
			// properties are read when saving.
			downloadServerConnectionsExplorerBar.Controls.Add(item.Expander);
			downloadServerConnectionControls.Add(item);
		}

		/// <summary>
		/// Returns true when the control was removed. Unsubscribing both events stops a removed
		/// control from calling back into this dialog.
		/// </summary>
		private bool RemoveDownloadServerConnection(DownloadServerConnectionControl control, bool forceRemove)
		{
			var result = true;
			// Outside a forced removal, a connection is removed only while the bar holds more than
			// one control, so the last one stays. Otherwise false is returned so the caller can
			// report it.
			if (forceRemove || downloadServerConnectionsExplorerBar.Controls.Count > 1)
			{
				control.AddConnectionClick -= AddConnectionClick;
				control.RemoveConnectionClick -= RemoveConnectionClick;
				downloadServerConnectionsExplorerBar.Controls.Remove(control.Expander);
				downloadServerConnectionControls.Remove(control);
			}
			else
			{
				result = false;
			}
			return result;
		}

		private NButton ok;
		private NButton cancel;
		private FolderBrowserDialog configPublishFolderBrowserDialog;
		private NCheckBox verifyBeforePublish;
		private Label publishFolder;
		/// <summary>
		/// Character limit passed to Util.GetCompactFileName, both for the stored folder and for a
		/// newly browsed one.
		/// </summary>
		private const int maxOptionButtonTextLength = 60;

		/// <summary>
		/// Builds the two tab pages, common and load, with their controls, and wires every event
		/// handler this class uses. Layout is suspended while controls are added and resumed at the
		/// end.
		/// </summary>
		private void InitializeComponent()
		{
			this.ok = new Nevron.UI.WinForm.Controls.NButton();
			this.cancel = new Nevron.UI.WinForm.Controls.NButton();
			this.publishFolder = new System.Windows.Forms.Label();
			this.configPublishFolderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
			this.verifyBeforePublish = new Nevron.UI.WinForm.Controls.NCheckBox();
			this.publishModeLabel = new System.Windows.Forms.Label();
			this.publishModeComboBox = new Nevron.UI.WinForm.Controls.NComboBox();
			this.zontalkParamsButton = new Nevron.UI.WinForm.Controls.NButton();
			this.groupBox4 = new Nevron.UI.WinForm.Controls.NGroupBox();
			this.sslEthernetButton = new Nevron.UI.WinForm.Controls.NButton();
			this.label10 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.ethernetProtocolComboBox = new Nevron.UI.WinForm.Controls.NComboBox();
			this.useEthernet = new Nevron.UI.WinForm.Controls.NCheckBox();
			this.ethernetPortNumber = new Nevron.UI.WinForm.Controls.NNumericUpDown();
			this.groupBox3 = new Nevron.UI.WinForm.Controls.NGroupBox();
			this.waitForWriteForRS232CheckBox = new Nevron.UI.WinForm.Controls.NCheckBox();
			this.label9 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.comProtocolComboBox = new Nevron.UI.WinForm.Controls.NComboBox();
			this.useCom = new Nevron.UI.WinForm.Controls.NCheckBox();
			this.comPortNumber = new Nevron.UI.WinForm.Controls.NComboBox();
			this.comSpeed = new Nevron.UI.WinForm.Controls.NComboBox();
			this.label7 = new System.Windows.Forms.Label();
			this.groupBox2 = new Nevron.UI.WinForm.Controls.NGroupBox();
			this.sslFTPButton = new Nevron.UI.WinForm.Controls.NButton();
			this.useFTP = new Nevron.UI.WinForm.Controls.NCheckBox();
			this.label3 = new System.Windows.Forms.Label();
			this.ftpLogin = new Nevron.UI.WinForm.Controls.NTextBox();
			this.label4 = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.ftpPassword = new Nevron.UI.WinForm.Controls.NTextBox();
			this.ftpMaxPort = new Nevron.UI.WinForm.Controls.NMaskedTextBox();
			this.label5 = new System.Windows.Forms.Label();
			this.ftpMinPort = new Nevron.UI.WinForm.Controls.NMaskedTextBox();
			this.saParamsButton = new Nevron.UI.WinForm.Controls.NButton();
			this.NDecorator1 = new Nevron.UI.WinForm.Controls.NDecorator();
			this.nTabControl1 = new Nevron.UI.WinForm.Controls.NTabControl();
			this.commonTabPage = new Nevron.UI.WinForm.Controls.NTabPage();
			this.nDecorator2 = new Nevron.UI.WinForm.Controls.NDecorator();
			this.downloadServerConnectionsExplorerBar = new Nevron.UI.WinForm.Controls.NExplorerBar();
			this.publishAfterSaveCheckbox = new Nevron.UI.WinForm.Controls.NCheckBox();
			this.useParametersSigningCheckBox = new Nevron.UI.WinForm.Controls.NCheckBox();
			this.externalFTPPasswordTextBox = new Nevron.UI.WinForm.Controls.NTextBox();
			this.label14 = new System.Windows.Forms.Label();
			this.externalFTPLoginTextBox = new Nevron.UI.WinForm.Controls.NTextBox();
			this.whereToPublishComboBox = new Nevron.UI.WinForm.Controls.NComboBox();
			this.externalFTPAddressTextBox = new Nevron.UI.WinForm.Controls.NTextBox();
			this.nGroupBox1 = new Nevron.UI.WinForm.Controls.NGroupBox();
			this.label11 = new System.Windows.Forms.Label();
			this.useForPublishComboBox = new Nevron.UI.WinForm.Controls.NComboBox();
			this.ftpPasswordLabel = new System.Windows.Forms.Label();
			this.ftpLoginLabel = new System.Windows.Forms.Label();
			this.configPublishFolderOptionButton = new Nevron.UI.WinForm.Controls.NOptionButton();
			this.ftpAddressLabel = new System.Windows.Forms.Label();
			this.loadTabPage = new Nevron.UI.WinForm.Controls.NTabPage();
			this.nDecorator3 = new Nevron.UI.WinForm.Controls.NDecorator();
			this.nTooltip = new Nevron.UI.WinForm.Controls.NTooltip();
			this.groupBox4.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.ethernetPortNumber)).BeginInit();
			this.groupBox3.SuspendLayout();
			this.groupBox2.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.NDecorator1)).BeginInit();
			this.NDecorator1.SuspendLayout();
			this.nTabControl1.SuspendLayout();
			this.commonTabPage.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.nDecorator2)).BeginInit();
			this.nDecorator2.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.downloadServerConnectionsExplorerBar)).BeginInit();
			this.nGroupBox1.SuspendLayout();
			this.loadTabPage.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.nDecorator3)).BeginInit();
			this.nDecorator3.SuspendLayout();
			this.SuspendLayout();
			// 
			// ok
			// 
			this.ok.Anchor = ( (System.Windows.Forms.AnchorStyles)( (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right) ) );
			this.ok.Location = new System.Drawing.Point(199, 516);
			this.ok.Name = "ok";
			this.ok.Size = new System.Drawing.Size(75, 23);
			this.ok.TabIndex = 1;
			this.ok.Text = "%DialogOk%";
			this.ok.UseVisualStyleBackColor = false;
			// 
			// cancel
			// 
			this.cancel.Anchor = ( (System.Windows.Forms.AnchorStyles)( (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right) ) );
			this.cancel.DialogResult = DialogResult.Cancel;
			this.cancel.Location = new System.Drawing.Point(280, 516);
			this.cancel.Name = "cancel";
			this.cancel.Size = new System.Drawing.Size(75, 23);
			this.cancel.TabIndex = 2;
			this.cancel.Text = "%DialogCancel%";
			this.cancel.UseVisualStyleBackColor = false;
			// 
			// publishFolder
			// 
			this.publishFolder.BackColor = System.Drawing.Color.Transparent;
			this.publishFolder.Location = new System.Drawing.Point(5, 58);
			this.publishFolder.Name = "publishFolder";
			this.publishFolder.Size = new System.Drawing.Size(281, 16);
			this.publishFolder.TabIndex = 2;
			this.publishFolder.Text = "%DialogPropertiesConfigPublishFolder_PlugIn%";
			// 
			// configPublishFolderBrowserDialog
			// 
			this.configPublishFolderBrowserDialog.Description = "";
			// 
			// verifyBeforePublish
			// 
			this.verifyBeforePublish.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left ) 
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.verifyBeforePublish.ButtonProperties.BorderOffset = 2;
			this.verifyBeforePublish.Location = new System.Drawing.Point(8, 151);
			this.verifyBeforePublish.Name = "verifyBeforePublish";
			this.verifyBeforePublish.Size = new System.Drawing.Size(344, 16);
			this.verifyBeforePublish.TabIndex = 12;
			this.verifyBeforePublish.Text = "%DialogPropertiesVerifyBeforePublish_PlugIn%";
			this.verifyBeforePublish.TransparentBackground = true;
			this.verifyBeforePublish.UseVisualStyleBackColor = false;
			// 
			// publishModeLabel
			// 
			this.publishModeLabel.BackColor = System.Drawing.Color.Transparent;
			this.publishModeLabel.Location = new System.Drawing.Point(3, 116);
			this.publishModeLabel.Name = "publishModeLabel";
			this.publishModeLabel.Size = new System.Drawing.Size(154, 16);
			this.publishModeLabel.TabIndex = 8;
			this.publishModeLabel.Text = "%PublishMode%";
			// 
			// publishModeComboBox
			// 
			this.publishModeComboBox.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left ) 
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.publishModeComboBox.DropDownWidth = 171;
			this.publishModeComboBox.Location = new System.Drawing.Point(166, 112);
			this.publishModeComboBox.Name = "publishModeComboBox";
			this.publishModeComboBox.Size = new System.Drawing.Size(184, 20);
			this.publishModeComboBox.TabIndex = 10;
			// 
			// zontalkParamsButton
			// 
			this.zontalkParamsButton.Anchor = ( (System.Windows.Forms.AnchorStyles)( (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right) ) );
			this.zontalkParamsButton.Location = new System.Drawing.Point(138, 429);
			this.zontalkParamsButton.Name = "zontalkParamsButton";
			this.zontalkParamsButton.Size = new System.Drawing.Size(104, 23);
			this.zontalkParamsButton.TabIndex = 2;
			this.zontalkParamsButton.Text = "%ZontalkParams%";
			this.zontalkParamsButton.UseVisualStyleBackColor = false;
			this.zontalkParamsButton.Click += new System.EventHandler(this.zontalkParamsButton_Click);
			// 
			// groupBox4
			// 
			this.groupBox4.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left ) 
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.groupBox4.BackColor = System.Drawing.Color.Transparent;
			this.groupBox4.Controls.Add(this.sslEthernetButton);
			this.groupBox4.Controls.Add(this.label10);
			this.groupBox4.Controls.Add(this.label2);
			this.groupBox4.Controls.Add(this.ethernetProtocolComboBox);
			this.groupBox4.Controls.Add(this.useEthernet);
			this.groupBox4.Controls.Add(this.ethernetPortNumber);
			this.groupBox4.Location = new System.Drawing.Point(4, 147);
			this.groupBox4.Name = "groupBox4";
			this.groupBox4.Size = new System.Drawing.Size(352, 116);
			this.groupBox4.Style = Nevron.UI.WinForm.Controls.GroupBoxStyle.Simple;
			this.groupBox4.TabIndex = 0;
			this.groupBox4.TabStop = false;
			// 
			// sslEthernetButton
			// 
			this.sslEthernetButton.Anchor = ( (System.Windows.Forms.AnchorStyles)( (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right) ) );
			this.sslEthernetButton.Location = new System.Drawing.Point(243, 71);
			this.sslEthernetButton.Name = "sslEthernetButton";
			this.sslEthernetButton.Size = new System.Drawing.Size(103, 23);
			this.sslEthernetButton.TabIndex = 5;
			this.sslEthernetButton.Text = "%SSLButton_PubPlugin%";
			this.sslEthernetButton.UseVisualStyleBackColor = false;
			this.sslEthernetButton.Click += new System.EventHandler(this.sslEthernetButton_Click);
			// 
			// label10
			// 
			this.label10.Location = new System.Drawing.Point(26, 23);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(179, 16);
			this.label10.TabIndex = 1;
			this.label10.Text = "%TCPIPPort%";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(26, 49);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(186, 16);
			this.label2.TabIndex = 3;
			this.label2.Text = "%LoadingProtocol%";
			// 
			// ethernetProtocolComboBox
			// 
			this.ethernetProtocolComboBox.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left ) 
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.ethernetProtocolComboBox.DropDownWidth = 105;
			this.ethernetProtocolComboBox.Enabled = false;
			this.ethernetProtocolComboBox.Location = new System.Drawing.Point(239, 45);
			this.ethernetProtocolComboBox.Name = "ethernetProtocolComboBox";
			this.ethernetProtocolComboBox.Size = new System.Drawing.Size(107, 20);
			this.ethernetProtocolComboBox.TabIndex = 4;
			// 
			// useEthernet
			// 
			this.useEthernet.ButtonProperties.BorderOffset = 2;
			this.useEthernet.Location = new System.Drawing.Point(6, 0);
			this.useEthernet.Name = "useEthernet";
			this.useEthernet.Size = new System.Drawing.Size(206, 16);
			this.useEthernet.TabIndex = 0;
			this.useEthernet.Text = "%DialogPropertiesEthernetPortNumber%";
			this.useEthernet.TransparentBackground = true;
			this.useEthernet.UseVisualStyleBackColor = false;
			this.useEthernet.CheckedChanged += new System.EventHandler(this.useEthernet_CheckedChanged);
			// 
			// ethernetPortNumber
			// 
			this.ethernetPortNumber.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left ) 
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.ethernetPortNumber.Enabled = false;
			this.ethernetPortNumber.Location = new System.Drawing.Point(239, 19);
			this.ethernetPortNumber.Maximum = new decimal(new int[] {
			65535,
			0,
			0,
			0});
			this.ethernetPortNumber.Minimum = new decimal(new int[] {
			1,
			0,
			0,
			0});
			this.ethernetPortNumber.Name = "ethernetPortNumber";
			this.ethernetPortNumber.Size = new System.Drawing.Size(107, 20);
			this.ethernetPortNumber.TabIndex = 2;
			this.ethernetPortNumber.Value = new decimal(new int[] {
			1,
			0,
			0,
			0});
			// 
			// groupBox3
			// 
			this.groupBox3.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left ) 
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.groupBox3.BackColor = System.Drawing.Color.Transparent;
			this.groupBox3.Controls.Add(this.waitForWriteForRS232CheckBox);
			this.groupBox3.Controls.Add(this.label9);
			this.groupBox3.Controls.Add(this.label1);
			this.groupBox3.Controls.Add(this.comProtocolComboBox);
			this.groupBox3.Controls.Add(this.useCom);
			this.groupBox3.Controls.Add(this.comPortNumber);
			this.groupBox3.Controls.Add(this.comSpeed);
			this.groupBox3.Controls.Add(this.label7);
			this.groupBox3.Location = new System.Drawing.Point(4, 4);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new System.Drawing.Size(351, 137);
			this.groupBox3.Style = Nevron.UI.WinForm.Controls.GroupBoxStyle.Simple;
			this.groupBox3.TabIndex = 0;
			this.groupBox3.TabStop = false;
			// 
			// waitForWriteForRS232CheckBox
			// 
			this.waitForWriteForRS232CheckBox.ButtonProperties.BorderOffset = 2;
			this.waitForWriteForRS232CheckBox.Location = new System.Drawing.Point(28, 101);
			this.waitForWriteForRS232CheckBox.Name = "waitForWriteForRS232CheckBox";
			this.waitForWriteForRS232CheckBox.Size = new System.Drawing.Size(317, 16);
			this.waitForWriteForRS232CheckBox.TabIndex = 7;
			this.waitForWriteForRS232CheckBox.Text = "%DialogPropertiesWaitForWriteForRS232%";
			this.waitForWriteForRS232CheckBox.TransparentBackground = true;
			this.waitForWriteForRS232CheckBox.UseVisualStyleBackColor = false;
			// 
			// label9
			// 
			this.label9.Location = new System.Drawing.Point(25, 22);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(152, 20);
			this.label9.TabIndex = 1;
			this.label9.Text = "%ComPort%";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(25, 70);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(152, 16);
			this.label1.TabIndex = 5;
			this.label1.Text = "%LoadingProtocol%";
			// 
			// comProtocolComboBox
			// 
			this.comProtocolComboBox.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left ) 
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.comProtocolComboBox.DropDownWidth = 158;
			this.comProtocolComboBox.Enabled = false;
			this.comProtocolComboBox.Location = new System.Drawing.Point(184, 66);
			this.comProtocolComboBox.Name = "comProtocolComboBox";
			this.comProtocolComboBox.Size = new System.Drawing.Size(161, 20);
			this.comProtocolComboBox.TabIndex = 6;
			// 
			// useCom
			// 
			this.useCom.ButtonProperties.BorderOffset = 2;
			this.useCom.Location = new System.Drawing.Point(4, 0);
			this.useCom.Name = "useCom";
			this.useCom.Size = new System.Drawing.Size(174, 16);
			this.useCom.TabIndex = 0;
			this.useCom.Text = "%DialogPropertiesComPortNumber%";
			this.useCom.TransparentBackground = true;
			this.useCom.UseVisualStyleBackColor = false;
			this.useCom.CheckedChanged += new System.EventHandler(this.useCom_CheckedChanged);
			// 
			// comPortNumber
			// 
			this.comPortNumber.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left ) 
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.comPortNumber.DropDownWidth = 188;
			this.comPortNumber.Enabled = false;
			this.comPortNumber.Location = new System.Drawing.Point(184, 14);
			this.comPortNumber.Name = "comPortNumber";
			this.comPortNumber.Size = new System.Drawing.Size(161, 20);
			this.comPortNumber.TabIndex = 2;
			this.comPortNumber.BeforeDrop += new System.EventHandler(this.comPortNumber_BeforeDrop);
			// 
			// comSpeed
			// 
			this.comSpeed.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left ) 
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.comSpeed.DropDownWidth = 158;
			this.comSpeed.Enabled = false;
			this.comSpeed.Items.AddRange(new object[] {
			new Nevron.UI.WinForm.Controls.NListBoxItem("300", -1, false, 0, new System.Drawing.Size(0, 0)),
			new Nevron.UI.WinForm.Controls.NListBoxItem("1200", -1, false, 0, new System.Drawing.Size(0, 0)),
			new Nevron.UI.WinForm.Controls.NListBoxItem("2400", -1, false, 0, new System.Drawing.Size(0, 0)),
			new Nevron.UI.WinForm.Controls.NListBoxItem("4800", -1, false, 0, new System.Drawing.Size(0, 0)),
			new Nevron.UI.WinForm.Controls.NListBoxItem("9600", -1, false, 0, new System.Drawing.Size(0, 0)),
			new Nevron.UI.WinForm.Controls.NListBoxItem("14400", -1, false, 0, new System.Drawing.Size(0, 0)),
			new Nevron.UI.WinForm.Controls.NListBoxItem("19200", -1, false, 0, new System.Drawing.Size(0, 0)),
			new Nevron.UI.WinForm.Controls.NListBoxItem("33600", -1, false, 0, new System.Drawing.Size(0, 0)),
			new Nevron.UI.WinForm.Controls.NListBoxItem("57600", -1, false, 0, new System.Drawing.Size(0, 0)),
			new Nevron.UI.WinForm.Controls.NListBoxItem("115200", -1, false, 0, new System.Drawing.Size(0, 0))});
			this.comSpeed.Location = new System.Drawing.Point(184, 40);
			this.comSpeed.Name = "comSpeed";
			this.comSpeed.Size = new System.Drawing.Size(161, 20);
			this.comSpeed.TabIndex = 4;
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(25, 45);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(152, 16);
			this.label7.TabIndex = 3;
			this.label7.Text = "%Speed%";
			// 
			// groupBox2
			// 
			this.groupBox2.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left ) 
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.groupBox2.BackColor = System.Drawing.Color.Transparent;
			this.groupBox2.Controls.Add(this.sslFTPButton);
			this.groupBox2.Controls.Add(this.useFTP);
			this.groupBox2.Controls.Add(this.label3);
			this.groupBox2.Controls.Add(this.ftpLogin);
			this.groupBox2.Controls.Add(this.label4);
			this.groupBox2.Controls.Add(this.label6);
			this.groupBox2.Controls.Add(this.ftpPassword);
			this.groupBox2.Controls.Add(this.ftpMaxPort);
			this.groupBox2.Controls.Add(this.label5);
			this.groupBox2.Controls.Add(this.ftpMinPort);
			this.groupBox2.Location = new System.Drawing.Point(4, 269);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(351, 144);
			this.groupBox2.Style = Nevron.UI.WinForm.Controls.GroupBoxStyle.Simple;
			this.groupBox2.TabIndex = 1;
			this.groupBox2.TabStop = false;
			// 
			// sslFTPButton
			// 
			this.sslFTPButton.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left ) 
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.sslFTPButton.Location = new System.Drawing.Point(239, 113);
			this.sslFTPButton.Name = "sslFTPButton";
			this.sslFTPButton.Size = new System.Drawing.Size(106, 23);
			this.sslFTPButton.TabIndex = 9;
			this.sslFTPButton.Text = "%SSLButton_PubPlugin%";
			this.sslFTPButton.UseVisualStyleBackColor = false;
			this.sslFTPButton.Click += new System.EventHandler(this.sslFTPButton_Click);
			// 
			// useFTP
			// 
			this.useFTP.Anchor = ( (System.Windows.Forms.AnchorStyles)( (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) ) );
			this.useFTP.ButtonProperties.BorderOffset = 2;
			this.useFTP.Location = new System.Drawing.Point(4, 0);
			this.useFTP.Name = "useFTP";
			this.useFTP.Size = new System.Drawing.Size(205, 16);
			this.useFTP.TabIndex = 0;
			this.useFTP.Text = "%DialogPropertiesFTP%";
			this.useFTP.TransparentBackground = true;
			this.useFTP.UseVisualStyleBackColor = false;
			this.useFTP.CheckedChanged += new System.EventHandler(this.useFTP_CheckedChanged);
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(26, 44);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(185, 16);
			this.label3.TabIndex = 1;
			this.label3.Text = "%DialogPropertiesFTPLogin%";
			// 
			// ftpLogin
			// 
			this.ftpLogin.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left ) 
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.ftpLogin.Enabled = false;
			this.ftpLogin.Location = new System.Drawing.Point(239, 39);
			this.ftpLogin.Name = "ftpLogin";
			this.ftpLogin.Size = new System.Drawing.Size(107, 18);
			this.ftpLogin.TabIndex = 2;
			this.ftpLogin.TextChanged += new System.EventHandler(this.ftpLogin_TextChanged);
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(26, 70);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(185, 16);
			this.label4.TabIndex = 3;
			this.label4.Text = "%DialogPropertiesFTPPassword%";
			// 
			// label6
			// 
			this.label6.Anchor = ( (System.Windows.Forms.AnchorStyles)( (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right) ) );
			this.label6.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (byte)( 204 ) ));
			this.label6.Location = new System.Drawing.Point(287, 91);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(14, 16);
			this.label6.TabIndex = 7;
			this.label6.Text = "-";
			// 
			// ftpPassword
			// 
			this.ftpPassword.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left ) 
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.ftpPassword.Enabled = false;
			this.ftpPassword.Location = new System.Drawing.Point(239, 63);
			this.ftpPassword.Name = "ftpPassword";
			this.ftpPassword.Size = new System.Drawing.Size(107, 18);
			this.ftpPassword.TabIndex = 4;
			// 
			// ftpMaxPort
			// 
			this.ftpMaxPort.Anchor = ( (System.Windows.Forms.AnchorStyles)( (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right) ) );
			this.ftpMaxPort.Enabled = false;
			this.ftpMaxPort.Location = new System.Drawing.Point(303, 89);
			this.ftpMaxPort.Mask = "00000";
			this.ftpMaxPort.Name = "ftpMaxPort";
			this.ftpMaxPort.Size = new System.Drawing.Size(42, 18);
			this.ftpMaxPort.TabIndex = 8;
			this.ftpMaxPort.ValidatingType = typeof( int );
			this.ftpMaxPort.TextChanged += new System.EventHandler(this.ftpMaxPort_TextChanged);
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(26, 96);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(185, 16);
			this.label5.TabIndex = 5;
			this.label5.Text = "%DialogPropertiesFTPPorts%";
			// 
			// ftpMinPort
			// 
			this.ftpMinPort.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left ) 
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.ftpMinPort.Enabled = false;
			this.ftpMinPort.Location = new System.Drawing.Point(239, 89);
			this.ftpMinPort.Mask = "00000";
			this.ftpMinPort.Name = "ftpMinPort";
			this.ftpMinPort.Size = new System.Drawing.Size(45, 18);
			this.ftpMinPort.TabIndex = 6;
			this.ftpMinPort.ValidatingType = typeof( int );
			this.ftpMinPort.TextChanged += new System.EventHandler(this.ftpMinPort_TextChanged);
			// 
			// saParamsButton
			// 
			this.saParamsButton.Anchor = ( (System.Windows.Forms.AnchorStyles)( (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right) ) );
			this.saParamsButton.Location = new System.Drawing.Point(246, 429);
			this.saParamsButton.Name = "saParamsButton";
			this.saParamsButton.Size = new System.Drawing.Size(104, 23);
			this.saParamsButton.TabIndex = 3;
			this.saParamsButton.Text = "%SAParams%";
			this.saParamsButton.UseVisualStyleBackColor = false;
			this.saParamsButton.Click += new System.EventHandler(this.saParamsButton_Click);
			// 
			// NDecorator1
			// 
			this.NDecorator1.Controls.Add(this.nTabControl1);
			this.NDecorator1.Controls.Add(this.cancel);
			this.NDecorator1.Controls.Add(this.ok);
			this.NDecorator1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.NDecorator1.Location = new System.Drawing.Point(0, 0);
			this.NDecorator1.Name = "NDecorator1";
			this.NDecorator1.Size = new System.Drawing.Size(374, 551);
			this.NDecorator1.TabIndex = 0;
			// 
			// nTabControl1
			// 
			this.nTabControl1.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom ) 
						| System.Windows.Forms.AnchorStyles.Left ) 
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.nTabControl1.CloseTabOnMiddleClick = false;
			this.nTabControl1.Controls.Add(this.commonTabPage);
			this.nTabControl1.Controls.Add(this.loadTabPage);
			this.nTabControl1.Location = new System.Drawing.Point(4, 7);
			this.nTabControl1.Name = "nTabControl1";
			this.nTabControl1.Padding = new System.Windows.Forms.Padding(4, 29, 4, 4);
			this.nTabControl1.Selectable = true;
			this.nTabControl1.SelectedIndex = 0;
			this.nTabControl1.Size = new System.Drawing.Size(367, 503);
			this.nTabControl1.TabIndex = 0;
			// 
			// commonTabPage
			// 
			this.commonTabPage.Controls.Add(this.nDecorator2);
			this.commonTabPage.Location = new System.Drawing.Point(4, 29);
			this.commonTabPage.Name = "commonTabPage";
			this.commonTabPage.Size = new System.Drawing.Size(359, 470);
			this.commonTabPage.TabIndex = 1;
			this.commonTabPage.Text = "%PropPageCommon%";
			// 
			// nDecorator2
			// 
			this.nDecorator2.BackgroundAppearance.BrushType = Nevron.BrushType.Color;
			this.nDecorator2.BackgroundAppearance.Color = System.Drawing.Color.FromArgb(((int)(((byte)(202)))), ((int)(((byte)(235)))), ((int)(((byte)(247)))));
			this.nDecorator2.BackgroundAppearance.GrayedColor = System.Drawing.Color.FromArgb(((int)(((byte)(161)))), ((int)(((byte)(218)))), ((int)(((byte)(241)))));
			this.nDecorator2.BackgroundAppearance.GradientFinishColor = System.Drawing.Color.FromArgb(((int)(((byte)(33)))), ((int)(((byte)(176)))), ((int)(((byte)(222)))));
			this.nDecorator2.Controls.Add(this.downloadServerConnectionsExplorerBar);
			this.nDecorator2.Controls.Add(this.publishAfterSaveCheckbox);
			this.nDecorator2.Controls.Add(this.useParametersSigningCheckBox);
			this.nDecorator2.Controls.Add(this.externalFTPPasswordTextBox);
			this.nDecorator2.Controls.Add(this.label14);
			this.nDecorator2.Controls.Add(this.externalFTPLoginTextBox);
			this.nDecorator2.Controls.Add(this.whereToPublishComboBox);
			this.nDecorator2.Controls.Add(this.externalFTPAddressTextBox);
			this.nDecorator2.Controls.Add(this.nGroupBox1);
			this.nDecorator2.Controls.Add(this.ftpPasswordLabel);
			this.nDecorator2.Controls.Add(this.publishFolder);
			this.nDecorator2.Controls.Add(this.ftpLoginLabel);
			this.nDecorator2.Controls.Add(this.configPublishFolderOptionButton);
			this.nDecorator2.Controls.Add(this.verifyBeforePublish);
			this.nDecorator2.Controls.Add(this.ftpAddressLabel);
			this.nDecorator2.Controls.Add(this.publishModeComboBox);
			this.nDecorator2.Controls.Add(this.publishModeLabel);
			this.nDecorator2.Dock = System.Windows.Forms.DockStyle.Fill;
			this.nDecorator2.Location = new System.Drawing.Point(0, 0);
			this.nDecorator2.Name = "nDecorator2";
			this.nDecorator2.OfficeColorScheme = Nevron.UI.OfficeColorScheme.Quattro;
			this.nDecorator2.Size = new System.Drawing.Size(359, 470);
			this.nDecorator2.TabIndex = 0;
			this.nDecorator2.Text = "nDecorator2";
			// 
			// downloadServerConnectionsExplorerBar
			// 
			this.downloadServerConnectionsExplorerBar.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom ) 
						| System.Windows.Forms.AnchorStyles.Left ) 
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.downloadServerConnectionsExplorerBar.ClientPadding = new Nevron.UI.NPadding(8);
			this.downloadServerConnectionsExplorerBar.Location = new System.Drawing.Point(4, 284);
			this.downloadServerConnectionsExplorerBar.Name = "downloadServerConnectionsExplorerBar";
			this.downloadServerConnectionsExplorerBar.Size = new System.Drawing.Size(352, 182);
			this.downloadServerConnectionsExplorerBar.TabIndex = 18;
			this.downloadServerConnectionsExplorerBar.Text = "downloadServerConnectionsExplorerBar";
			// 
			// publishAfterSaveCheckbox
			// 
			this.publishAfterSaveCheckbox.Anchor = ( (System.Windows.Forms.AnchorStyles)( (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right) ) );
			this.publishAfterSaveCheckbox.ButtonProperties.BorderOffset = 2;
			this.publishAfterSaveCheckbox.Location = new System.Drawing.Point(8, 202);
			this.publishAfterSaveCheckbox.Name = "publishAfterSaveCheckbox";
			this.publishAfterSaveCheckbox.Size = new System.Drawing.Size(344, 23);
			this.publishAfterSaveCheckbox.TabIndex = 17;
			this.publishAfterSaveCheckbox.Text = "%PublishAfterSave_PubPlugIn%";
			this.publishAfterSaveCheckbox.TransparentBackground = true;
			this.publishAfterSaveCheckbox.UseVisualStyleBackColor = false;
			// 
			// useParametersSigningCheckBox
			// 
			this.useParametersSigningCheckBox.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left ) 
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.useParametersSigningCheckBox.ButtonProperties.BorderOffset = 2;
			this.useParametersSigningCheckBox.Location = new System.Drawing.Point(8, 178);
			this.useParametersSigningCheckBox.Name = "useParametersSigningCheckBox";
			this.useParametersSigningCheckBox.Size = new System.Drawing.Size(344, 16);
			this.useParametersSigningCheckBox.TabIndex = 16;
			this.useParametersSigningCheckBox.Text = "%UseParametersSigning_PubPlugin%";
			this.useParametersSigningCheckBox.TransparentBackground = true;
			this.useParametersSigningCheckBox.UseVisualStyleBackColor = false;
			// 
			// externalFTPPasswordTextBox
			// 
			this.externalFTPPasswordTextBox.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left ) 
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.externalFTPPasswordTextBox.Location = new System.Drawing.Point(218, 116);
			this.externalFTPPasswordTextBox.Name = "externalFTPPasswordTextBox";
			this.externalFTPPasswordTextBox.PasswordChar = '●';
			this.externalFTPPasswordTextBox.Size = new System.Drawing.Size(129, 18);
			this.externalFTPPasswordTextBox.TabIndex = 11;
			this.externalFTPPasswordTextBox.Text = "nTextBox3";
			this.externalFTPPasswordTextBox.UseSystemPasswordChar = true;
			// 
			// label14
			// 
			this.label14.BackColor = System.Drawing.Color.Transparent;
			this.label14.Location = new System.Drawing.Point(10, 16);
			this.label14.Name = "label14";
			this.label14.Size = new System.Drawing.Size(227, 22);
			this.label14.TabIndex = 0;
			this.label14.Text = "%DialogPropertiesWhereToPublish_PubPlugin%";
			this.label14.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// externalFTPLoginTextBox
			// 
			this.externalFTPLoginTextBox.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left ) 
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.externalFTPLoginTextBox.Location = new System.Drawing.Point(218, 93);
			this.externalFTPLoginTextBox.Name = "externalFTPLoginTextBox";
			this.externalFTPLoginTextBox.Size = new System.Drawing.Size(129, 18);
			this.externalFTPLoginTextBox.TabIndex = 7;
			// 
			// whereToPublishComboBox
			// 
			this.whereToPublishComboBox.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left ) 
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.whereToPublishComboBox.Location = new System.Drawing.Point(246, 16);
			this.whereToPublishComboBox.Name = "whereToPublishComboBox";
			this.whereToPublishComboBox.Size = new System.Drawing.Size(103, 22);
			this.whereToPublishComboBox.TabIndex = 1;
			this.whereToPublishComboBox.SelectedIndexChanged += new System.EventHandler(this.whereToPublishComboBox_SelectedIndexChanged);
			// 
			// externalFTPAddressTextBox
			// 
			this.externalFTPAddressTextBox.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left ) 
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.externalFTPAddressTextBox.Location = new System.Drawing.Point(218, 69);
			this.externalFTPAddressTextBox.Name = "externalFTPAddressTextBox";
			this.externalFTPAddressTextBox.Size = new System.Drawing.Size(129, 18);
			this.externalFTPAddressTextBox.TabIndex = 5;
			// 
			// nGroupBox1
			// 
			this.nGroupBox1.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left ) 
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.nGroupBox1.BackColor = System.Drawing.Color.Transparent;
			this.nGroupBox1.Controls.Add(this.label11);
			this.nGroupBox1.Controls.Add(this.useForPublishComboBox);
			this.nGroupBox1.Location = new System.Drawing.Point(4, 234);
			this.nGroupBox1.Name = "nGroupBox1";
			this.nGroupBox1.Size = new System.Drawing.Size(346, 187);
			this.nGroupBox1.Style = Nevron.UI.WinForm.Controls.GroupBoxStyle.Simple;
			this.nGroupBox1.TabIndex = 13;
			this.nGroupBox1.TabStop = false;
			this.nGroupBox1.Text = "%PublishServerProperties%";
			// 
			// label11
			// 
			this.label11.BackColor = System.Drawing.Color.Transparent;
			this.label11.Location = new System.Drawing.Point(6, 24);
			this.label11.Name = "label11";
			this.label11.Size = new System.Drawing.Size(129, 15);
			this.label11.TabIndex = 0;
			this.label11.Text = "%UseForPublishLoading%";
			// 
			// useForPublishComboBox
			// 
			this.useForPublishComboBox.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left ) 
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.useForPublishComboBox.Location = new System.Drawing.Point(136, 22);
			this.useForPublishComboBox.Name = "useForPublishComboBox";
			this.useForPublishComboBox.Size = new System.Drawing.Size(209, 22);
			this.useForPublishComboBox.TabIndex = 1;
			this.useForPublishComboBox.SelectedIndexChanged += new System.EventHandler(this.useForPublishComboBox_SelectedIndexChanged);
			// 
			// ftpPasswordLabel
			// 
			this.ftpPasswordLabel.BackColor = System.Drawing.Color.Transparent;
			this.ftpPasswordLabel.Location = new System.Drawing.Point(10, 117);
			this.ftpPasswordLabel.Name = "ftpPasswordLabel";
			this.ftpPasswordLabel.Size = new System.Drawing.Size(198, 16);
			this.ftpPasswordLabel.TabIndex = 9;
			this.ftpPasswordLabel.Text = "%DialogPropertiesFTPPassword%";
			// 
			// ftpLoginLabel
			// 
			this.ftpLoginLabel.BackColor = System.Drawing.Color.Transparent;
			this.ftpLoginLabel.Location = new System.Drawing.Point(10, 93);
			this.ftpLoginLabel.Name = "ftpLoginLabel";
			this.ftpLoginLabel.Size = new System.Drawing.Size(198, 16);
			this.ftpLoginLabel.TabIndex = 6;
			this.ftpLoginLabel.Text = "%DialogPropertiesFTPLogin%";
			// 
			// configPublishFolderOptionButton
			// 
			this.configPublishFolderOptionButton.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left ) 
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.configPublishFolderOptionButton.ArrowWidth = 14;
			this.configPublishFolderOptionButton.Location = new System.Drawing.Point(6, 77);
			this.configPublishFolderOptionButton.Mode = Nevron.UI.WinForm.Controls.OptionButtonMode.Flat;
			this.configPublishFolderOptionButton.Name = "configPublishFolderOptionButton";
			this.configPublishFolderOptionButton.Size = new System.Drawing.Size(344, 23);
			this.configPublishFolderOptionButton.TabIndex = 4;
			this.configPublishFolderOptionButton.UseVisualStyleBackColor = false;
			this.configPublishFolderOptionButton.ArrowClick += new System.EventHandler(this.configPublishFolderBrowse_Click);
			this.configPublishFolderOptionButton.Click += new System.EventHandler(this.configPublishFolderBrowse_Click);
			this.configPublishFolderOptionButton.MouseHover += new System.EventHandler(this.configPublishFolderOptionButton_MouseHover);
			// 
			// ftpAddressLabel
			// 
			this.ftpAddressLabel.BackColor = System.Drawing.Color.Transparent;
			this.ftpAddressLabel.Location = new System.Drawing.Point(10, 71);
			this.ftpAddressLabel.Name = "ftpAddressLabel";
			this.ftpAddressLabel.Size = new System.Drawing.Size(169, 16);
			this.ftpAddressLabel.TabIndex = 3;
			this.ftpAddressLabel.Text = "%FTPAddress_PubPlugin%";
			// 
			// loadTabPage
			// 
			this.loadTabPage.Controls.Add(this.nDecorator3);
			this.loadTabPage.Location = new System.Drawing.Point(4, 29);
			this.loadTabPage.Name = "loadTabPage";
			this.loadTabPage.Size = new System.Drawing.Size(359, 470);
			this.loadTabPage.TabIndex = 2;
			this.loadTabPage.Text = "%PropPageLoad%";
			// 
			// nDecorator3
			// 
			this.nDecorator3.BackgroundAppearance.BrushType = Nevron.BrushType.Color;
			this.nDecorator3.BackgroundAppearance.Color = System.Drawing.Color.FromArgb(((int)(((byte)(202)))), ((int)(((byte)(235)))), ((int)(((byte)(247)))));
			this.nDecorator3.BackgroundAppearance.GrayedColor = System.Drawing.Color.FromArgb(((int)(((byte)(161)))), ((int)(((byte)(218)))), ((int)(((byte)(241)))));
			this.nDecorator3.BackgroundAppearance.GradientFinishColor = System.Drawing.Color.FromArgb(((int)(((byte)(33)))), ((int)(((byte)(176)))), ((int)(((byte)(222)))));
			this.nDecorator3.Controls.Add(this.zontalkParamsButton);
			this.nDecorator3.Controls.Add(this.groupBox3);
			this.nDecorator3.Controls.Add(this.saParamsButton);
			this.nDecorator3.Controls.Add(this.groupBox4);
			this.nDecorator3.Controls.Add(this.groupBox2);
			this.nDecorator3.Dock = System.Windows.Forms.DockStyle.Fill;
			this.nDecorator3.Location = new System.Drawing.Point(0, 0);
			this.nDecorator3.Name = "nDecorator3";
			this.nDecorator3.OfficeColorScheme = Nevron.UI.OfficeColorScheme.Quattro;
			this.nDecorator3.Size = new System.Drawing.Size(359, 470);
			this.nDecorator3.TabIndex = 0;
			this.nDecorator3.Text = "nDecorator3";
			// 
			// nTooltip
			// 
			this.nTooltip.Content.AutoSizeMask = ( (Nevron.UI.AutoSizeMask)( ( Nevron.UI.AutoSizeMask.Width | Nevron.UI.AutoSizeMask.Height) ) );
			this.nTooltip.Content.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
			this.nTooltip.Content.TextAlign = System.Drawing.ContentAlignment.TopLeft;
			this.nTooltip.Content.TreatAsOneEntity = false;
			this.nTooltip.Heading.AutoSizeMask = ( (Nevron.UI.AutoSizeMask)( ( Nevron.UI.AutoSizeMask.Width | Nevron.UI.AutoSizeMask.Height) ) );
			this.nTooltip.Heading.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
			this.nTooltip.Heading.TextAlign = System.Drawing.ContentAlignment.TopLeft;
			this.nTooltip.Heading.TreatAsOneEntity = false;
			this.nTooltip.HideDelay = 100;
			this.nTooltip.ShowDelay = 700;
			// 
			// PublishPropertiesDialog
			// 
			this.AcceptButton = this.ok;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.cancel;
			this.ClientSize = new System.Drawing.Size(374, 551);
			this.Controls.Add(this.NDecorator1);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(390, 590);
			this.Name = "PublishPropertiesDialog";
			this.ShowCaptionImage = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "%DialogPublishPropertiesCaption_PlugIn%";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.PublishPropertiesDialog_FormClosing);
			this.HelpRequested += new System.Windows.Forms.HelpEventHandler(this.PublishPropertiesDialog_HelpRequested);
			this.groupBox4.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.ethernetPortNumber)).EndInit();
			this.groupBox3.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.NDecorator1)).EndInit();
			this.NDecorator1.ResumeLayout(false);
			this.nTabControl1.ResumeLayout(false);
			this.commonTabPage.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.nDecorator2)).EndInit();
			this.nDecorator2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.downloadServerConnectionsExplorerBar)).EndInit();
			this.nGroupBox1.ResumeLayout(false);
			this.loadTabPage.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.nDecorator3)).EndInit();
			this.nDecorator3.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		/// <summary>
		/// Wired to both Click and ArrowClick, so either part of the option button opens the folder
		/// browser. The browser starts at the full path held in Tag.
		/// </summary>
		private void configPublishFolderBrowse_Click(object sender, EventArgs e)
		{
			// Tag holds the full path. Text shows the path compacted to maxOptionButtonTextLength
			// (60) characters.
			configPublishFolderBrowserDialog.SelectedPath = (string)configPublishFolderOptionButton.Tag;
			if (configPublishFolderBrowserDialog.ShowDialog(this) == DialogResult.OK)
			{
				configPublishFolderOptionButton.Text = Util.GetCompactFileName(configPublishFolderBrowserDialog.SelectedPath, maxOptionButtonTextLength);
				// The path changes only when the folder dialog is confirmed.
				configPublishFolderOptionButton.Tag = configPublishFolderBrowserDialog.SelectedPath;
			}
		}

		/// <summary>
		/// Handles HelpRequested by opening this dialog's context help topic.
		/// </summary>
		private void PublishPropertiesDialog_HelpRequested(object sender, HelpEventArgs hlpevent)
		{
			ContextHelp.Show(this, "138");
		}

		/// <summary>
		/// Marks each required FTP field that is empty in red and the rest in the window color,
		/// then sets OK. For example, with FTP checked, min "21", max empty and login "user", only
		/// the max box turns red and OK is disabled.
		/// </summary>
		private void EnableOK()
		{
			ftpMinPort.BackColor = useFTP.Checked && ftpMinPort.Text.Length == 0 ? Color.Red : Color.FromKnownColor(KnownColor.Window);
			ftpMaxPort.BackColor = useFTP.Checked && ftpMaxPort.Text.Length == 0 ? Color.Red : Color.FromKnownColor(KnownColor.Window);
			ftpLogin.BackColor = useFTP.Checked && ftpLogin.Text.Length == 0 ? Color.Red : Color.FromKnownColor(KnownColor.Window);

			// OK stays disabled while FTP is checked and the min port, max port or login is empty.
			// The password may be empty.
			ok.Enabled = !useFTP.Checked || (ftpMinPort.Text.Length > 0 && ftpMaxPort.Text.Length > 0 && ftpLogin.Text.Length > 0);
		}

		/// <summary>
		/// EnableOK runs first, so unchecking FTP resets the red marks and re-enables OK before the
		/// fields are disabled.
		/// </summary>
		private void useFTP_CheckedChanged(object sender, EventArgs e)
		{
			EnableOK();

			ftpLogin.Enabled = useFTP.Checked;
			ftpMaxPort.Enabled = useFTP.Checked;
			ftpMinPort.Enabled = useFTP.Checked;
			ftpPassword.Enabled = useFTP.Checked;
		}

		/// <summary>
		/// Unlike the constructor, this also toggles waitForWriteForRS232CheckBox with useCom.
		/// </summary>
		private void useCom_CheckedChanged(object sender, EventArgs e)
		{
			comPortNumber.Enabled = useCom.Checked;
			comSpeed.Enabled = useCom.Checked;
			comProtocolComboBox.Enabled = useCom.Checked;
		    waitForWriteForRS232CheckBox.Enabled = useCom.Checked;
        }

		/// <summary>
		/// The port and protocol boxes follow the Ethernet check box.
		/// </summary>
		private void useEthernet_CheckedChanged(object sender, EventArgs e)
		{
			ethernetPortNumber.Enabled = useEthernet.Checked;
			ethernetProtocolComboBox.Enabled = useEthernet.Checked;
		}

		/// <summary>
		/// The sub-dialog is shown without an owner. saChanged is never cleared, so after one OK a
		/// later cancel still lets FormClosing copy the dialog's current values.
		/// </summary>
		private void saParamsButton_Click(object sender, EventArgs e)
		{
			if (saParamsDlg.ShowDialog() == DialogResult.OK)
			{
				saChanged = true;
			}
		}

		/// <summary>
		/// Each text change in the FTP min port, max port or login box re-runs EnableOK, so the red
		/// marks and OK update as the user types.
		/// </summary>
		private void ftpMinPort_TextChanged(object sender, EventArgs e)
		{
			EnableOK();
		}

		private void ftpMaxPort_TextChanged(object sender, EventArgs e)
		{
			EnableOK();
		}

		private void ftpLogin_TextChanged(object sender, EventArgs e)
		{
			EnableOK();
		}

		/// <summary>
		/// Set by saParamsButton_Click and read in FormClosing to decide whether the SA values are
		/// written.
		/// </summary>
		bool saChanged;
		/// <summary>
		/// Set by zontalkParamsButton_Click and read in FormClosing to decide whether the Zontalk
		/// values are written.
		/// </summary>
		bool zontalkChanged;

		private void zontalkParamsButton_Click(object sender, EventArgs e)
		{
			if (zontalkParamsDlg.ShowDialog() == DialogResult.OK)
			{
				zontalkChanged = true;
			}
		}

		/// <summary>
		/// The tooltip text is refreshed from Tag on each hover, so it follows a folder chosen
		/// after the dialog opened.
		/// </summary>
		private void configPublishFolderOptionButton_MouseHover(object sender, EventArgs e)
		{
			// The tooltip shows the full path that the compacted button text may hide.
			nTooltip.Content.Text = (string)configPublishFolderOptionButton.Tag;
			nTooltip.SetTooltip(configPublishFolderOptionButton);
		}

		/// <summary>
		/// Also called directly with null arguments by whereToPublishComboBox_SelectedIndexChanged.
		/// It ignores sender and e, so that is allowed. For example, choosing the publish server
		/// (index 1) enables the connection bar and disables the folder, mode, serial and parameter
		/// controls.
		/// </summary>
		private void useForPublishComboBox_SelectedIndexChanged(object sender, EventArgs e)
		{
			bool usePublishPlugin = useForPublishComboBox.SelectedIndex == 0;
			bool useInternalFolder = whereToPublishComboBox.SelectedIndex == 0;

			// The connection bar is used only by the publish server. The folder and mode controls
			// below are used only by the plug-in.
			downloadServerConnectionsExplorerBar.Enabled = !usePublishPlugin;
			publishFolder.Enabled = usePublishPlugin;
			publishModeComboBox.Enabled = usePublishPlugin;
			verifyBeforePublish.Enabled = usePublishPlugin;
			configPublishFolderOptionButton.Enabled = usePublishPlugin;

			// Requiring Enabled keeps the FTP fields disabled while useFTP itself is disabled,
			// even if it is checked.
			bool ftpActive = useFTP.Enabled && useFTP.Checked;
			ftpLogin.Enabled = ftpActive;
			ftpPassword.Enabled = ftpActive;
			ftpMinPort.Enabled = ftpActive;
			ftpMaxPort.Enabled = ftpActive;

			// Serial loading and the protocol parameter buttons are available only when the
			// plug-in publishes to the internal folder.
			useCom.Enabled = usePublishPlugin && useInternalFolder;
			// Like the FTP rule, the serial fields are active only while useCom is both enabled
			// and checked.
			bool comActive = useCom.Enabled && useCom.Checked;
			comPortNumber.Enabled = comActive;
			comSpeed.Enabled = comActive;
			comProtocolComboBox.Enabled = comActive;

			bool ethernetActive = useEthernet.Enabled && useEthernet.Checked;
			ethernetPortNumber.Enabled = ethernetActive;
			ethernetProtocolComboBox.Enabled = ethernetActive;

			// For example, the plug-in with external FTP (where index 1) disables both parameter
			// buttons.
			saParamsButton.Enabled = usePublishPlugin && useInternalFolder;
			zontalkParamsButton.Enabled = usePublishPlugin && useInternalFolder;
			whereToPublishComboBox.Enabled = usePublishPlugin;
			externalFTPAddressTextBox.Enabled = usePublishPlugin;
			externalFTPLoginTextBox.Enabled = usePublishPlugin;
			externalFTPPasswordTextBox.Enabled = usePublishPlugin;
			useParametersSigningCheckBox.Enabled = usePublishPlugin;
		}

		private NButton saParamsButton;
		private Label label7;
		private NComboBox comSpeed;
		private Label label6;
		private NMaskedTextBox ftpMaxPort;
		private NMaskedTextBox ftpMinPort;
		private Label label5;
		private NTextBox ftpPassword;
		private Label label4;
		private NTextBox ftpLogin;
		private Label label3;
		private NCheckBox useFTP;
		private NCheckBox useEthernet;
		private NCheckBox useCom;
		private NComboBox comPortNumber;
		private NGroupBox groupBox2;
		private NGroupBox groupBox3;
		private NGroupBox groupBox4;
		private NComboBox ethernetProtocolComboBox;
		private NComboBox comProtocolComboBox;
		private Label label1;
		private Label label2;
		private NButton zontalkParamsButton;
		private Label publishModeLabel;
		private NComboBox publishModeComboBox;
		private NDecorator NDecorator1;
		private NTabControl nTabControl1;
		private NTabPage commonTabPage;
		private NTabPage loadTabPage;
		private Label label9;
		private Label label10;
		private NOptionButton configPublishFolderOptionButton;
		private NNumericUpDown ethernetPortNumber;
		private NTooltip nTooltip;
		private Label label11;
		private NComboBox useForPublishComboBox;
		private NGroupBox nGroupBox1;
		private NDecorator nDecorator2;
		private NDecorator nDecorator3;
		private Label label14;
		private NComboBox whereToPublishComboBox;
		private Label ftpPasswordLabel;
		private Label ftpLoginLabel;
		private Label ftpAddressLabel;
		private NTextBox externalFTPPasswordTextBox;
		private NTextBox externalFTPLoginTextBox;
		private NTextBox externalFTPAddressTextBox;
		private NButton sslEthernetButton;
		private NButton sslFTPButton;
		private NCheckBox useParametersSigningCheckBox;
		/// <summary>
		/// Working copies of the SSL settings, filled by the constructor, updated by the SSL
		/// dialogs and written in FormClosing. Being public, they can also be read or set from
		/// outside the dialog.
		/// </summary>
		public bool isSSLEthernet;
		public string sslCertificateCNEthernet;
		public bool isSSLFTP;
		public string sslCertificateCNFTP;
		public bool isSSLClientAuthEthernet;
		public bool isSSLClientAuthFTP;
		/// <summary>
		/// Set only after the port loop finishes. If GetCOMPortInformation throws, the flag stays
		/// false and the next drop-down tries again.
		/// </summary>
		private bool isCOMNamesInited;
		private NCheckBox publishAfterSaveCheckbox;
		private NExplorerBar downloadServerConnectionsExplorerBar;
		/// <summary>
		/// Given to every connection control. Its security instance decides AllowConfigServer.
		/// </summary>
		private readonly Lanlara.ConfigMaster.Automation.Application application;
		private NCheckBox waitForWriteForRS232CheckBox;

		/// <summary>
		/// Runs for every close reason. DialogResult is OK only after the ok button closes the
		/// form, either by a click or by Enter, since it is the AcceptButton.
		/// </summary>
		private void PublishPropertiesDialog_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Settings are written only when the dialog closes with OK. Cancel or the close box
			// leaves every stored setting as it was, including the SA and Zontalk values edited in
			// the sub-dialogs.
			if (DialogResult == DialogResult.OK)
			{
				// The decimal value lies within 1 to 65535, so the int cast keeps it exact.
				PublishPluginSettings.EthernetPortNumber = (int)ethernetPortNumber.Value;
				// Index 1 saves Zontalk. Any other index, including -1, saves SA.
				if (ethernetProtocolComboBox.SelectedIndex == 1)
					PublishPluginSettings.EthernetProtocol = PublishPluginSettings.LoadingProtocol.Zontalk;
				else
					PublishPluginSettings.EthernetProtocol = PublishPluginSettings.LoadingProtocol.SA;
				PublishPluginSettings.LoadViaEthernet = useEthernet.Checked;

				PublishPluginSettings.LoadViaRS232 = useCom.Checked;

				PublishPluginSettings.LoadViaEthernetFTP = useFTP.Checked;
				// The port boxes use the mask "00000", so each holds at most five digits.
				PublishPluginSettings.FTPPortNumberMax = Convert.ToInt32(ftpMaxPort.Text);
				PublishPluginSettings.FTPPortNumberMin = Convert.ToInt32(ftpMinPort.Text);
				PublishPluginSettings.FTPLogin = ftpLogin.Text;
				PublishPluginSettings.FTPPassword = ftpPassword.Text;

				// SelectedItem can be null after the port list has been reloaded and no port
				// matched the stored number. In that case the stored port is left unchanged.
				if (comPortNumber.SelectedItem != null)
				{
					// Items read "COMn" before the port list is loaded and "COMn Friendly name"
					// after it. The search for a space starts at index 3, after "COM", and finds
					// the space that ends the port name. With no space, the whole text is the port
					// name. For example, "COM12 USB Serial" gives idx 5 and Substring(3, 2) =
					// "12".
					int idx = ((string)comPortNumber.SelectedItem).IndexOf(' ', 3);
					// For example, "COM3" has no space, so idx = 4, Substring(3, 1) = "3", and 2
					// is stored.
					if (idx == -1)
						idx = ((string)comPortNumber.SelectedItem).Length;
					try
					{
						// The stored port number is zero-based, so "COM12" is saved as 11. The
						// constructor adds 1 back when it shows the port. A non-numeric port name
						// is logged, and the stored port number keeps its previous value.
						PublishPluginSettings.ComPortNumber = idx != -1 ? Convert.ToInt32(((string)comPortNumber.SelectedItem).Substring(3, idx - 3)) - 1 : 0;
					}
					catch (Exception ex)
					{
						Log.Write(ex);
					}
				}
				// comSpeed always has a selection, because the constructor sets index 0 before
				// searching for the stored speed.
				PublishPluginSettings.ComSpeed = Convert.ToInt32(((NListBoxItem)comSpeed.SelectedItem).Text);
				// Same index rule as for Ethernet: only index 1 means Zontalk.
				if (comProtocolComboBox.SelectedIndex == 1)
					PublishPluginSettings.ComProtocol = PublishPluginSettings.LoadingProtocol.Zontalk;
				else
					PublishPluginSettings.ComProtocol = PublishPluginSettings.LoadingProtocol.SA;

				// SA values are copied back only if the SA sub-dialog was confirmed at least once.
				// The sub-dialog instance lives as long as this dialog, so its fields keep the
				// last confirmed or cancelled edits.
				if (saChanged)
				{
					PublishPluginSettings.SAPacketSize = saParamsDlg.SAPacketSize;
					PublishPluginSettings.SAPacketTimeout = saParamsDlg.SAPacketTimeout;
					PublishPluginSettings.SAACKTimeout = saParamsDlg.SAACKTimeout;
					PublishPluginSettings.SANAKCount = saParamsDlg.SANAKCount;
					PublishPluginSettings.SAENQCount = saParamsDlg.SAENQCount;
					PublishPluginSettings.SAENQPause = saParamsDlg.SAENQPause;
					PublishPluginSettings.SAByteTimeout = saParamsDlg.SAByteTimeout;
					PublishPluginSettings.IsClientMode = saParamsDlg.ClientMode;
				}
				// Same rule as for SA: Zontalk values are written only after an OK in its
				// sub-dialog.
				if (zontalkChanged)
				{
					PublishPluginSettings.zMaxPingENQCount = zontalkParamsDlg.MaxPingENQCount;
					PublishPluginSettings.zENQTimeout = zontalkParamsDlg.ENQTimeout;
					PublishPluginSettings.zTimeoutResponse = zontalkParamsDlg.TimeoutResponse;
					PublishPluginSettings.zSendPause = zontalkParamsDlg.SendPause;
				}

				// Only the Checked state counts as true. Unchecked and Indeterminate both save
				// false.
				PublishPluginSettings.VerifyBeforePublish = verifyBeforePublish.CheckState == CheckState.Checked;
 				// Saves the full path from Tag, not the compacted button text.
 				PublishPluginSettings.ConfigPublishFolder = (string)configPublishFolderOptionButton.Tag;
				// Mirrors the mapping in the constructor. Index 0, -1 or any other value saves
				// Forced.
				switch (publishModeComboBox.SelectedIndex)
				{
					case 1:
						PublishPluginSettings.PublishMode = PublishPluginSettings.PublishModes.OnDemand;
						break;
					case 2:
						PublishPluginSettings.PublishMode = PublishPluginSettings.PublishModes.OnDemandAlways;
						break;
					default:
						PublishPluginSettings.PublishMode = PublishPluginSettings.PublishModes.Forced;
						break;
				}

				// Index 1 means external FTP. Any other index saves false.
				PublishPluginSettings.ConfigPublishFolderFTPFlag = whereToPublishComboBox.SelectedIndex == 1;
				PublishPluginSettings.ConfigPublishFolderFTPAddressPort = externalFTPAddressTextBox.Text;
				PublishPluginSettings.ConfigPublishFolderFTPLogin = externalFTPLoginTextBox.Text;
				PublishPluginSettings.ConfigPublishFolderFTPPassword = externalFTPPasswordTextBox.Text;
				PublishPluginSettings.IsSSLEthernet = isSSLEthernet;
				PublishPluginSettings.IsSSLFTP = isSSLFTP;
				PublishPluginSettings.SSLCertificateCNEthernet = sslCertificateCNEthernet;
				PublishPluginSettings.SSLCertificateCNFTP = sslCertificateCNFTP;
				PublishPluginSettings.IsSSLClientAuthEthernet = isSSLClientAuthEthernet;
				PublishPluginSettings.IsSSLClientAuthFTP = isSSLClientAuthFTP;
				PublishPluginSettings.UseParametersSigning = useParametersSigningCheckBox.Checked;
				PublishPluginSettings.PublishAfterSave = publishAfterSaveCheckbox.Checked;

                PublishPluginSettings.WaitForWriteForRS232 = waitForWriteForRS232CheckBox.Checked;

                // Serializing the download connections
                var downloadServerConnectionControl = downloadServerConnectionControls[0];
				PublishPluginSettings.IsUsePublishServer = !(useForPublishComboBox.SelectedIndex == 0);
				// The first control in the list is the primary server. If the user removed the
				// original first entry, the next one has moved to index 0 and is saved as primary.
				PublishPluginSettings.PublishServerAddressPort = downloadServerConnectionControl.PublishServerAddressPort;
				PublishPluginSettings.SinkPortForPublishServer = downloadServerConnectionControl.SinkPortForPublishServer;
				// An empty machine name is stored as null, not as an empty string.
				PublishPluginSettings.MachineName = string.IsNullOrEmpty(downloadServerConnectionControl.MachineName) ? null : downloadServerConnectionControl.MachineName;
				PublishPluginSettings.ProcessDocumentChangedEventsFromServer = downloadServerConnectionControl.ProcessDocumentChangedEventsFromServer;

				// The additional list is rebuilt from scratch, so removed connections do not
				// linger and order follows the controls.
				PublishPluginSettings.AdditionalDownloadServers.Clear();
				// For example, three controls give two additional entries, taken from the
				// ServerInfo of controls 1 and 2.
				for (int i = 1; i < downloadServerConnectionControls.Count; i++)
				{
					PublishPluginSettings.AdditionalDownloadServers.Add(downloadServerConnectionControls[i].ServerInfo);
				}
				// Every connection control is force-removed after saving. This unhooks the add and
				// remove handlers and takes the expanders off the bar.
				while (downloadServerConnectionControls.Count > 0)
				{
					// Always takes index 0. Each forced removal shrinks the list by one, so the
					// loop ends once the list is empty.
					downloadServerConnectionControl = downloadServerConnectionControls[0];
					RemoveDownloadServerConnection(downloadServerConnectionControl, true);
				}
			}
		}

		/// <summary>
		/// Index 0 shows the folder and publish-mode controls and hides the external FTP fields.
		/// Any other index does the reverse. Both branches then re-apply the enable rules.
		/// </summary>
		private void whereToPublishComboBox_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (whereToPublishComboBox.SelectedIndex == 0)
			{
				publishFolder.Visible = true;
				configPublishFolderOptionButton.Visible = true;
				publishModeLabel.Visible = true;
				publishModeComboBox.Visible = true;

				ftpAddressLabel.Visible = false;
				ftpLoginLabel.Visible = false;
				ftpPasswordLabel.Visible = false;
				externalFTPAddressTextBox.Visible = false;
				externalFTPLoginTextBox.Visible = false;
				externalFTPPasswordTextBox.Visible = false;

				// The enable rules depend on both combo boxes, so they are re-applied after every
				// change of publish target.
				useForPublishComboBox_SelectedIndexChanged(null, null);
			}
			else
			{
				publishFolder.Visible = false;
				configPublishFolderOptionButton.Visible = false;
				publishModeLabel.Visible = false;
				publishModeComboBox.Visible = false;

				ftpAddressLabel.Visible = true;
				ftpLoginLabel.Visible = true;
				ftpPasswordLabel.Visible = true;
				externalFTPAddressTextBox.Visible = true;
				externalFTPLoginTextBox.Visible = true;
				externalFTPPasswordTextBox.Visible = true;
				useForPublishComboBox_SelectedIndexChanged(null, null);
			}
		}

		/// <summary>
		/// A new SSL dialog is created on each click and prefilled from the Ethernet SSL fields.
		/// </summary>
		private void sslEthernetButton_Click(object sender, EventArgs e)
		{
			SSLDialog sslDlg = new SSLDialog();
			sslDlg.IsUseSSL = isSSLEthernet;
			sslDlg.IsUseClientAuthSSL = isSSLClientAuthEthernet;
			sslDlg.SSLCertCommonName = sslCertificateCNEthernet;
			// SSL values change only on OK. They are held in fields and persisted only when this
			// dialog closes with OK.
			if (sslDlg.ShowDialog(this) == DialogResult.OK)
			{
				isSSLEthernet = sslDlg.IsUseSSL;
				isSSLClientAuthEthernet = sslDlg.IsUseClientAuthSSL;
				sslCertificateCNEthernet = sslDlg.SSLCertCommonName;
			}
		}

		/// <summary>
		/// Same as the Ethernet handler, but reads and writes the FTP SSL fields.
		/// </summary>
		private void sslFTPButton_Click(object sender, EventArgs e)
		{
			SSLDialog sslDlg = new SSLDialog();
			sslDlg.IsUseSSL = isSSLFTP;
			sslDlg.IsUseClientAuthSSL = isSSLClientAuthFTP;
			sslDlg.SSLCertCommonName = sslCertificateCNFTP;
			// Same as for Ethernet: FTP SSL values are kept only after OK in the SSL dialog.
			if (sslDlg.ShowDialog(this) == DialogResult.OK)
			{
				isSSLFTP = sslDlg.IsUseSSL;
				isSSLClientAuthFTP = sslDlg.IsUseClientAuthSSL;
				sslCertificateCNFTP = sslDlg.SSLCertCommonName;
			}
		}

		private void comPortNumber_BeforeDrop(object sender, EventArgs e)
		{
			// Ports are enumerated only once per dialog, on the first drop-down. Clear removes the
			// single "COMn" placeholder that the constructor added. Until the list is dropped,
			// that placeholder is the only item and is what gets saved.
			if (!isCOMNamesInited)
			{
				// The wait cursor is reset in the finally block, even when port enumeration
				// throws.
				Cursor = Cursors.WaitCursor;
				try
				{
					comPortNumber.Items.Clear();
					COMPortInfo[] portInfo = COMPortInfo.GetCOMPortInformation();
					foreach (COMPortInfo info in portInfo)
					{
						// Each item reads "PortName FriendlyName". FormClosing parses the text up
						// to the first space after index 3 to get the port number back.
						comPortNumber.Items.Add(String.Format("{0} {1}", info.PortName, info.FriendlyName));
						// idx is the full name length, so the substring runs to the end of
						// PortName.
						var idx = info.PortName.Length;
						try
						{
							// PortName is "COMn", so the digits start at index 3. For example,
							// "COM7" gives 7 - 1 = 6, which is compared with the zero-based stored
							// number. A name whose tail is not a number throws. That exception is
							// logged, and the item stays in the list unselected.
							if (idx != -1 && Convert.ToInt32(info.PortName.Substring(3, idx - 3)) - 1 == PublishPluginSettings.ComPortNumber)
							{
								// Selects the item just added. If no port matches, nothing is
								// selected, SelectedItem is null, and FormClosing keeps the stored
								// port number.
								comPortNumber.SelectedIndex = comPortNumber.Items.Count - 1;
							}
						}
						catch (Exception ex)
						{
							Log.Write(info.PortName);
							Log.Write(ex);
						}
					}
					isCOMNamesInited = true;
				}
				finally
				{
					Cursor = Cursors.Default;
				}
			}
		}

		private void AddConnectionClick(object sender, EventArgs eventArgs)
		{
			// A new connection starts as a copy of the one whose add button was clicked. Senders
			// of any other type are ignored.
			var control = sender as DownloadServerConnectionControl;
			if (control != null)
			{
				// The copy is appended at the end of both the explorer bar and the list, so it is
				// saved as the last additional server.
				AddDownloadServerConnection(control.PublishServerAddressPort,
					control.SinkPortForPublishServer,
					control.MachineName,
					control.ProcessDocumentChangedEventsFromServer);
			}
		}

		private void RemoveConnectionClick(object sender, EventArgs eventArgs)
		{
			var control = sender as DownloadServerConnectionControl;
			if (control != null)
			{
				// The refused removal of the last connections is reported to the user, not
				// silently ignored.
				if (!RemoveDownloadServerConnection(control, false))
				{
					// Shown when RemoveDownloadServerConnection refuses because only one
					// connection is left on the bar.
					MessagesGUI.DisplayError(Messages.Get("CantRemoveLastConnection_PubPlugin"));
				}
			}
		}
	}
}
