/*
 * Generates an RSA signing key pair and exports it. The keys are stored either as files in a
 * configured folder or through the document's database connection, chosen by a schema flag read
 * once in the constructor. The generate button refuses to run when both keys already exist in the
 * chosen store. Otherwise GenerateKeyPair writes the private key as XML and the public key as hex
 * text, plus a .bak copy of each. The export button copies both keys into a folder the user picks,
 * along with CMSignPublicKey.sig if present. The shared folder setting changes only through the
 * folder button and is read by every path computation.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using Lanlara.ConfigMaster.Automation;
using Lanlara.LogRoute;
using Lanlara.Xml;
using Lanlara.Xml.UI;

namespace Lanlara.BelveLix
{
    public partial class GenerateSignKeyPairDialog : LocalizableDialog
    {
        /// <summary>
        /// Supplies the schema that picks the store, and the DBConnection that holds the keys when
        /// they are not on disk.
        /// </summary>
        private readonly Document document;
        /// <summary>
        /// Set once from the StoreFilesOnDisk schema flag, and every method branches on it: true
        /// means files under the keys folder, false means entries in the database connection.
        /// </summary>
        private readonly bool storeOnDisk;

        public GenerateSignKeyPairDialog(Document doc)
        {
            // Localize is called only after InitializeComponent has created the controls.
            InitializeComponent();
            Localize();
            document = doc;
            // The folder text is filled even when the button is hidden below.
            folderOptionButton.Text = BelveLixPluginSettings.SignKeysFolder;
            storeOnDisk = XmlWithSchemaDocument.CheckSchemaFlagsAttribute(document.Schema, "StoreFilesOnDisk");
            // In database mode no key is written under the folder, so the picker is hidden; the
            // export dialog still starts from the folder setting.
            if (!storeOnDisk)
            {
                folderOptionButton.Visible = false;
            }
        }

        private void GenerateKeyPair()
        {
            // Makes a 1024-bit RSA key. The using block disposes the provider only after the
            // finally below has run.
            using (var provider = new RSACryptoServiceProvider(1024))
            {
                try
                {
                    var xmlKey = new XmlDocument();
                    // ExportParameters(false) yields only the public Modulus and Exponent, while
                    // ToXmlString(true) also includes the private parameters, so the private key
                    // file holds the full pair.
                    var rsaKey = provider.ExportParameters(false);
                    xmlKey.LoadXml(provider.ToXmlString(true));

                    // The public key text is two CRLF-separated lines, Modulus= then Exponent=,
                    // each followed by the hex of the big-endian bytes from RSAParameters.
                    var publicKeyString = string.Format("Modulus={0}\r\nExponent={1}",
                        HexCoder.FromByteToHex(rsaKey.Modulus), HexCoder.FromByteToHex(rsaKey.Exponent));

                    // Database mode saves the two primary entries first, then saves the same bytes
                    // again under .bak names.
                    if (!storeOnDisk)
                    {
                        document.DBConnection.SaveFile("CMSignPrivateKey", Encoding.UTF8.GetBytes(xmlKey.OuterXml), true);
                        document.DBConnection.SaveFile("CMSignPublicKey", Encoding.UTF8.GetBytes(publicKeyString), true);

                        document.DBConnection.SaveFile("CMSignPrivateKey.bak", Encoding.UTF8.GetBytes(xmlKey.OuterXml), true);
                        document.DBConnection.SaveFile("CMSignPublicKey.bak", Encoding.UTF8.GetBytes(publicKeyString), true);
                    }
                    else
                    {
                        // Disk mode deletes and recreates the private key file first, so a failure
                        // while writing it stops before the public key file is touched.
                        var keysPath = BelveLixPluginSettings.SignKeysFolder + "\\" + "CMSignPrivateKey";
                        File.Delete(keysPath);
                        using (var writer = new BinaryWriter(File.Open(keysPath, FileMode.Create, FileAccess.ReadWrite)))
                        {
                            // BinaryWriter.Write(byte[]) writes the raw UTF-8 bytes with no length
                            // prefix.
                            writer.Write(Encoding.UTF8.GetBytes(xmlKey.OuterXml));
                        }
                        keysPath = BelveLixPluginSettings.SignKeysFolder + "\\" + "CMSignPublicKey";
                        File.Delete(keysPath);
                        using (var writer = new BinaryWriter(File.Open(keysPath, FileMode.Create, FileAccess.ReadWrite)))
                        {
                            writer.Write(Encoding.UTF8.GetBytes(publicKeyString));
                        }
                        // The .bak copies are taken from the two files just written and closed,
                        // overwriting earlier copies.
                        File.Copy(BelveLixPluginSettings.SignKeysFolder + "\\" + "CMSignPrivateKey", BelveLixPluginSettings.SignKeysFolder + "\\" + "CMSignPrivateKey.bak", true);
                        File.Copy(BelveLixPluginSettings.SignKeysFolder + "\\" + "CMSignPublicKey", BelveLixPluginSettings.SignKeysFolder + "\\" + "CMSignPublicKey.bak", true);
                    }
                    MessagesGUI.MessageBox(Messages.Get("KeysGenerated_BRAVADOR"), Messages.Get("GenerateSignKeyPairDialogCaption_BRAVADOR"));
                }
                catch (Exception ex)
                {
                    // Any failure in either store is logged and shown, and the success message is
                    // skipped. Entries or files written before the failure remain.
                    Log.Write(ex);
                    MessagesGUI.DisplayError(ex);
                }
                finally
                {
                    // Clearing PersistKeyInCsp before disposal keeps the generated key from
                    // staying in the CSP key container.
                    provider.PersistKeyInCsp = false;
                }
            }
        }

        private void exitButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void generateButton_Click(object sender, EventArgs e)
        {
            // These paths feed only the disk check. With an empty folder setting they become
            // \CMSignPrivateKey and \CMSignPublicKey, rooted at the current drive.
            var privateKeyPath = BelveLixPluginSettings.SignKeysFolder + "\\" + "CMSignPrivateKey";
            var publicKeyPath = BelveLixPluginSettings.SignKeysFolder + "\\" + "CMSignPublicKey";
            // Because && binds tighter than ||, this reads as (database mode and both entries
            // exist) or (disk mode and both files exist). Generation is refused only when both
            // keys exist. With just the public key present, for example, the check is false and a
            // new pair replaces it.
            if (!storeOnDisk && document.DBConnection.CheckFileExists("CMSignPublicKey") && document.DBConnection.CheckFileExists("CMSignPrivateKey") ||
                storeOnDisk && File.Exists(publicKeyPath) && File.Exists(privateKeyPath))
            {
                MessagesGUI.MessageBox(Messages.Get("GenerateSignKeyPairError_BRAVADOR"), Messages.Get("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            GenerateKeyPair();
        }

        private void folderOptionButton_MouseHover(object sender, EventArgs e)
        {
            // The setting is read on every hover, so the tooltip follows changes made through the
            // folder picker.
            nTooltip.Content.Text = BelveLixPluginSettings.SignKeysFolder;
            nTooltip.SetTooltip(folderOptionButton);
        }

        /// <summary>
        /// Handles both Click and ArrowClick of the option button. Cancelling leaves the setting as
        /// it was; OK writes the new folder straight into the shared setting that generate and
        /// export read.
        /// </summary>
        private void folderOptionButton_Click(object sender, EventArgs e)
        {
            using (var fd = new FolderBrowserDialog())
            {
                fd.ShowNewFolderButton = true;
                // An empty setting leaves the dialog at its default start folder.
                if (BelveLixPluginSettings.SignKeysFolder.Length > 0)
                {
                    fd.SelectedPath = BelveLixPluginSettings.SignKeysFolder;
                }
                if (fd.ShowDialog() == DialogResult.OK)
                {
                    BelveLixPluginSettings.SignKeysFolder = fd.SelectedPath;
                    folderOptionButton.Text = BelveLixPluginSettings.SignKeysFolder;
                }
            }
        }

        private void exportKeysButton_Click(object sender, EventArgs e)
        {
            var privateKeyPath = BelveLixPluginSettings.SignKeysFolder + "\\" + "CMSignPrivateKey";
            var publicKeyPath = BelveLixPluginSettings.SignKeysFolder + "\\" + "CMSignPublicKey";
            // Source paths come from the folder setting. Destinations use the same file names
            // inside the folder the user picks.
            var signaturePath = BelveLixPluginSettings.SignKeysFolder + "\\" + "CMSignPublicKey" + ".sig";
            try
            {
                // Uses the same test as generation: both keys must exist in the active store,
                // otherwise the not-exists error is shown.
                if (!storeOnDisk && document.DBConnection.CheckFileExists("CMSignPublicKey") && document.DBConnection.CheckFileExists("CMSignPrivateKey") ||
                    storeOnDisk && File.Exists(publicKeyPath) && File.Exists(privateKeyPath))
                {
                    using (var fd = new FolderBrowserDialog())
                    {
                        fd.ShowNewFolderButton = true;
                        if (BelveLixPluginSettings.SignKeysFolder.Length > 0)
                        {
                            fd.SelectedPath = BelveLixPluginSettings.SignKeysFolder;
                        }
                        // Cancelling the picker ends the export with no message.
                        if (fd.ShowDialog() == DialogResult.OK)
                        {
                            var exportedPrivateKeyPath = fd.SelectedPath + "\\" + "CMSignPrivateKey";
                            var exportedPublicKeyPath = fd.SelectedPath + "\\" + "CMSignPublicKey";
                            var exportedSignaturePath = exportedPublicKeyPath + ".sig";
                            // Disk mode copies the files with overwrite. Database mode loads each
                            // entry and writes its contents to a new file, deleting any existing
                            // one first.
                            if (storeOnDisk)
                            {
                                File.Copy(privateKeyPath, exportedPrivateKeyPath, true);
                                File.Copy(publicKeyPath, exportedPublicKeyPath, true);
                                if (File.Exists(signaturePath))
                                {
                                    File.Copy(signaturePath, exportedSignaturePath, true);
                                }
                            }
                            else
                            {
                                var keys = document.DBConnection.LoadFile("CMSignPrivateKey");
                                if (File.Exists(exportedPrivateKeyPath)) File.Delete(exportedPrivateKeyPath);
                                using (var writer = new BinaryWriter(File.Open(exportedPrivateKeyPath, FileMode.Create, FileAccess.ReadWrite)))
                                {
                                    writer.Write(keys);
                                }

                                keys = document.DBConnection.LoadFile("CMSignPublicKey");
                                if (File.Exists(exportedPublicKeyPath)) File.Delete(exportedPublicKeyPath);
                                using (var writer = new BinaryWriter(File.Open(exportedPublicKeyPath, FileMode.Create, FileAccess.ReadWrite)))
                                {
                                    writer.Write(keys);
                                }

                                // The signature is optional and is exported only when the
                                // connection reports the entry exists.
                                if (document.DBConnection.CheckFileExists("CMSignPublicKey.sig"))
                                {
                                    keys = document.DBConnection.LoadFile("CMSignPublicKey.sig");
                                    if (File.Exists(exportedSignaturePath)) File.Delete(exportedSignaturePath);
                                    using (var writer = new BinaryWriter(File.Open(exportedSignaturePath, FileMode.Create, FileAccess.ReadWrite)))
                                    {
                                        writer.Write(keys);
                                    }
                                }
                            }
                            MessagesGUI.MessageBox(Messages.Get("KeysExported_BRAVADOR"), Messages.Get("GenerateSignKeyPairDialogCaption_BRAVADOR"));
                        }
                    }
                }
                else
                {
                    MessagesGUI.MessageBox(Messages.Get("SignKeysNotExists_BRAVADOR"), Messages.Get("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the checks, the picker or the writes all end here. Files already
                // exported stay in the target folder.
                Log.Write(ex);
                MessagesGUI.DisplayError(ex);
            }
        }
    }
}
