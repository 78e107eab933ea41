/*
 * A user control for editing one download-server connection: the publish-server address and port,
 * a sink port, a machine name, and whether document-changed events from the server are processed.
 * Values go in and out through string and bool properties, and ServerInfo packs them into or
 * unpacks them from a DownloadServerInfo. When the address or sink-port box loses focus, its text
 * is checked; if the check fails, a default goes back into the box and a localized error is shown.
 * The expander's caption follows the address text, and its context menu raises AddConnectionClick
 * or RemoveConnectionClick for the host to handle.
 */
using System;
using System.Windows.Forms;
using Lanlara.Xml.UI;
using Lanlara.Xml;
using Lanlara.ConfigMaster.Automation;
using Nevron.UI.WinForm.Controls;

namespace Lanlara.PublishPlugIn
{
    public partial class DownloadServerConnectionControl : UserControl
    {
        /// <summary>
        /// Put back when the address box fails its check; it has one colon and a numeric port, so
        /// it passes that same check.
        /// </summary>
        const string defaultPublishServerAddressPort = "localhost:8686";
        /// <summary>
        /// Put back when the sink-port box fails its parse.
        /// </summary>
        const string defaultSinkPortForPublishServer = "8687";

        readonly Lanlara.ConfigMaster.Automation.Application application;

        public DownloadServerConnectionControl(Lanlara.ConfigMaster.Automation.Application appl)
        {
            InitializeComponent();
            // Localization runs after InitializeComponent so that the controls already exist.
            this.Localize();
            // The context menu strip gets its own call because it is only attached to the expander
            // as its ContextMenuStrip and is never added to a Controls collection.
            downloadServerConnectionContextMenuStrip.Localize();
            // The application is used only when the properties dialog is opened.
            application = appl;
        }

        private void downloadServerPropertiesButton_Click(object sender, EventArgs e)
        {
            DownloadServerProperties dsp = new DownloadServerProperties(connectionWithPublishServerTextBox.Text, application);
            dsp.ShowDialog();
        }

        private void connectionWithPublishServerTextBox_TextChanged(object sender, EventArgs e)
        {
            // This also runs when the PublishServerAddressPort or ServerInfo setters assign the
            // text, so the caption stays in step with loaded settings.
            this.downloadServerConnectionExpander.Text = this.connectionWithPublishServerTextBox.Text;
        }

        private void addToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (AddConnectionClick != null)
            {
                // The sender is this control and the EventArgs are null, so handlers must tell
                // which connection was chosen by using the sender.
                AddConnectionClick(this, null);
            }
        }

        private void removeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (RemoveConnectionClick != null)
            {
                RemoveConnectionClick(this, null);
            }
        }

        public NExpander Expander
        {
            get
            {
                return this.downloadServerConnectionExpander;
            }
        }

        public event EventHandler AddConnectionClick;
        public event EventHandler RemoveConnectionClick;

        private void connectionWithPublishServerTextBox_Leave(object sender, EventArgs e)
        {
            // The text must split into exactly two parts: "host:8686" goes on to the port check,
            // while "8686" or "a:b:c" is reset at once.
            string[] servAdrPort = connectionWithPublishServerTextBox.Text.Split(':');
            if (servAdrPort.Length != 2)
            {
                connectionWithPublishServerTextBox.Text = defaultPublishServerAddressPort;
                MessagesGUI.DisplayError(Messages.Get("InvalidServerAddressPort_PubPlugin"));
            }
            else
            {
                try
                {
                    // A non-numeric or empty port, as in "host:abc" or "host:", makes Convert
                    // throw, which the catch below handles with the same reset.
                    int port = Convert.ToInt32(servAdrPort[1]);
                    // Only the upper bound is tested, so "host:70000" is reset but "host:80" is
                    // kept.
                    if (port >= 65536)
                    {
                        connectionWithPublishServerTextBox.Text = defaultPublishServerAddressPort;
                        MessagesGUI.DisplayError(Messages.Get("InvalidServerAddressPort_PubPlugin"));
                    }
                }
                catch
                {
                    connectionWithPublishServerTextBox.Text = defaultPublishServerAddressPort;
                    MessagesGUI.DisplayError(Messages.Get("InvalidServerAddressPort_PubPlugin"));
                }
            }
        }

        public string PublishServerAddressPort
        {
            get
            {
                return connectionWithPublishServerTextBox.Text;
            }
            set
            {
                connectionWithPublishServerTextBox.Text = value;
            }
        }

        public string SinkPortForPublishServer
        {
            get
            {
                return sinkForPublishServerTextBox.Text;
            }
            set
            {
                sinkForPublishServerTextBox.Text = value;
            }
        }

        private void sinkForPublishServerTextBox_Leave(object sender, EventArgs e)
        {
            TCPIPPortInfo tcpInfo = new TCPIPPortInfo();
            // A false result from Parse replaces the text with "8687".
            if (!tcpInfo.Parse(sinkForPublishServerTextBox.Text))
            {
                sinkForPublishServerTextBox.Text = defaultSinkPortForPublishServer;
                MessagesGUI.DisplayError(Messages.Get("InvalidSinkPort_PubPlugin"));
            }
        }

        public bool ProcessDocumentChangedEventsFromServer
        {
            get
            {
                return this.processEventsFromServerCheckBox.Checked;
            }
            set
            {
                this.processEventsFromServerCheckBox.Checked = value;
            }
        }

        public string MachineName
        {
            get
            {
                return this.machineNameTextBox.Text;
            }
            set
            {
                this.machineNameTextBox.Text = value;
            }
        }

        public bool AllowConfigServer
        {
            get
            {
                // Shows or hides the button that opens the DownloadServerProperties dialog.
                return this.downloadServerPropertiesButton.Visible;
            }
            set
            {
                this.downloadServerPropertiesButton.Visible = value;
            }
        }

        public PublishLibrary.PublishPluginSettings.DownloadServerInfo ServerInfo
        {
            get
            {
                // Each read builds a new object, so later edits to it do not reach the control.
                PublishLibrary.PublishPluginSettings.DownloadServerInfo dsInfo = new PublishLibrary.PublishPluginSettings.DownloadServerInfo();

                dsInfo.PublishServerAddressPort = this.PublishServerAddressPort;
                dsInfo.SinkPortForPublishServer = this.SinkPortForPublishServer;
                dsInfo.MachineName = this.MachineName;
                dsInfo.ProcessDocumentChangedEventsFromServer = this.ProcessDocumentChangedEventsFromServer;

                return dsInfo;
            }
            set
            {
                // The setter reads value without a null check, and assigned values skip the Leave
                // checks.
                this.PublishServerAddressPort = value.PublishServerAddressPort;
                this.SinkPortForPublishServer = value.SinkPortForPublishServer;
                this.MachineName = value.MachineName;
                this.ProcessDocumentChangedEventsFromServer = value.ProcessDocumentChangedEventsFromServer;
            }
        }
    }
}
