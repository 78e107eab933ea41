/*
 * Lets a user edit an EMV key as spaced hex and keeps the key's check value in step with it. The
 * check value is a SHA-1 hash of the RID, index, key and exponent, where the RID, index and
 * exponent are read from nodes next to the edited node. Each keystroke in either text box
 * reformats that box into space-separated byte pairs and recomputes the hash. It then enables OK
 * only when the hash exists and either matches the typed check value or checking is switched off.
 * The caller sets Node and Document before DoModal, because DoModal reads the check value node at
 * start and writes the recomputed hash into it on OK.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Lanlara.Xml;
using Lanlara.Xml.UI;
using Nevron.UI.WinForm.Controls;

namespace Lanlara.BelveLix
{
    public class EMVKeyEditDialog : LocalizableDialog, CustomDialog
    {
        /// <summary>
        /// These relative paths are resolved against the edited node by GetNode; the RID sits three
        /// levels up, while the index, exponent and check value are siblings.
        /// </summary>
        private const string ridPath = "../../../RID";
        private const string indexPath = "../Index";
        private const string exponentPath = "../Exponent";
        private const string checksumPath = "../CheckValue";

        private XmlWithSchemaDocument document;
        private XmlNodeCM node;
        /// <summary>
        /// Setting a box's Text inside its own TextChanged handler raises TextChanged again; while
        /// this flag is false the nested call does nothing.
        /// </summary>
        private bool processEvents = true;
        /// <summary>
        /// Makes sure the missing-field warning is shown at most once for each dialog instance,
        /// even though the hash is recomputed on every keystroke.
        /// </summary>
        private bool missingFieldWarned;

        private IContainer components;
        private NDecorator nDecorator1;
        private NButton cancelButton;
        private NButton okButton;
        private NTextBox checksumTextBox;
        private NTextBox keyTextBox;
        private Label label1;
        private NCheckBox checksumCheckBox;

        public EMVKeyEditDialog()
        {
            InitializeComponent();
            Localize();
        }

        /// <summary>
        /// The parameter string is accepted and ignored.
        /// </summary>
        string CustomDialog.Params
        {
            set { }
        }

        XmlNodeCM CustomDialog.Node
        {
            set { node = value; }
        }

        /// <summary>
        /// The getter returns the key without its display spaces, so "AA BB" comes back as "AABB".
        /// </summary>
        string CustomDialog.Value
        {
            get { return RemoveSpaces(keyTextBox.Text); }
            set
            {
                // A null or empty value leaves the key box as it is.
                if (!string.IsNullOrEmpty(value))
                    keyTextBox.Text = value;
            }
        }

        XmlWithSchemaDocument CustomDialog.Document
        {
            set { document = value; }
        }

        bool CustomDialog.DoModal()
        {
            if (node != null)
            {
                // Loads the stored check value first, so the initial comparison has something to
                // match against; if the node has no check value sibling, the box stays empty.
                XmlNodeCM checksumNode = XmlWithSchemaDocument.GetNode(node, checksumPath);
                if (checksumNode != null)
                    checksumTextBox.Text = checksumNode.InnerText;
            }

            keyTextBox.Select();

            // OK is only reachable for a key that hashes, when the check value matches or checking
            // is switched off, so the stored check value is recomputed from the key.
            if (ShowDialog() == DialogResult.OK)
            {
                XmlNodeCM checksumNode = XmlWithSchemaDocument.GetNode(node, checksumPath);
                if (checksumNode != null)
                {
                    checksumNode.InnerText = CalculateChecksum(RemoveSpaces(keyTextBox.Text));
                    // Marks the record that holds the check value as changed, so the document
                    // picks up the edit.
                    document.AddToChangedNodes(XmlWithSchemaDocument.GetRecordAnchor(XmlWithSchemaDocument.GetRootDictionaryRecord(checksumNode)));
                    document.Modified = true;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Concatenates the RID, index, key and exponent as one hex string, converts it to bytes
        /// and returns the SHA-1 of those bytes as hex. For example, RID "0102", index "05", key
        /// "AABB" and exponent "03" give "010205AABB03", which is 6 bytes hashed. Any exception,
        /// such as a hex conversion failure, yields null.
        /// </summary>
        private string CalculateChecksum(string key)
        {
            try
            {
                key = RemoveSpaces(key);
                string rid = "", index = "", exponent = "";

                XmlNodeCM ridNode = null, indexNode = null, exponentNode = null;
                if (node != null)
                {
                    ridNode = XmlWithSchemaDocument.GetNode(node, ridPath);
                    if (ridNode != null)
                        rid = ridNode.InnerText;

                    indexNode = XmlWithSchemaDocument.GetNode(node, indexPath);
                    if (indexNode != null)
                        index = indexNode.InnerText;

                    exponentNode = XmlWithSchemaDocument.GetNode(node, exponentPath);
                    if (exponentNode != null)
                    {
                        // Only the texts "3" and "2^16+1" map to an exponent; any other text
                        // leaves the exponent empty and triggers the missing-field warning.
                        switch (exponentNode.InnerText)
                        {
                            case "3":
                                exponent = "03";
                                break;
                            case "2^16+1":
                                exponent = "010001";
                                break;
                        }
                    }
                }

                // The warning is skipped when there is no node or the key is still empty, so
                // opening the dialog with a blank key does not raise it.
                if (node != null && !string.IsNullOrEmpty(key) && !missingFieldWarned)
                {
                    if (string.IsNullOrEmpty(rid) || string.IsNullOrEmpty(index) || string.IsNullOrEmpty(exponent))
                    {
                        missingFieldWarned = true;
                        string name = "";
                        // Only the first missing field, checked in the order RID, index, exponent,
                        // is named in the message. The hash is still computed afterwards with the
                        // empty part.
                        if (string.IsNullOrEmpty(rid))
                            name = XmlWithSchemaDocument.GetCaptionOrName(document.GetSchemaElement(ridNode), false);
                        else if (string.IsNullOrEmpty(index))
                            name = XmlWithSchemaDocument.GetCaptionOrName(document.GetSchemaElement(indexNode), false);
                        else if (string.IsNullOrEmpty(exponent))
                            name = XmlWithSchemaDocument.GetCaptionOrName(document.GetSchemaElement(exponentNode), false);
                            
                        string message = string.Format(Messages.Get("NotFilledFieldForEMVChecksum_BRAVADOR"), name);
                        MessagesGUI.MessageBox(this, message, Messages.Get("EMVKeyEditDialog"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }

                using (SHA1 sha1 = SHA1.Create())
                {
                    return HexCoder.FromByteToHex(sha1.ComputeHash(HexCoder.FromHexToByte(rid + index + key + exponent)));
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Расставляет пробелы, возвращает индекс недопустимого символа.
        /// </summary>
        /// <param name="str"></param>
        /// <returns>Индекс, начиная с которого есть недопустимые символы, -1 - нет недопустимых символов</returns>
        private int FormatInputString(ref string str)
        {
            str = RemoveSpaces(str);

            for (int i = 2; i < str.Length; i += 3)
                str = str.Insert(i, " ");

            int errorIndex = 0;
            for (; errorIndex < str.Length; errorIndex++)
            {
                if (str[errorIndex] != ' ' && !Uri.IsHexDigit(str[errorIndex]))
                    break;
            }

            return errorIndex < str.Length ? errorIndex : -1;
        }

        private string RemoveSpaces(string s)
        {
            // Line breaks are removed together with spaces, but only when the string contains at
            // least one space.
            if (s.Contains(' '))
                s = s.Replace(" ", "").Replace("\n", "").Replace("\r", "");

            return s;
        }

        private void keyTextBox_TextChanged(object sender, EventArgs e)
        {
            if (processEvents)
            {
                processEvents = false;

                try
                {
                    string s = keyTextBox.Text;
                    int errorIndex = FormatInputString(ref s);

                    // Восстанавливаем позицию курсора
                    int selStart = keyTextBox.SelectionStart;
                    // SelectionStart is still the caret in the unformatted text. If the character
                    // before the typed one is not a space, reformatting has inserted a space ahead
                    // of the caret, so the caret moves one further. Example: "AA" plus a typed "B"
                    // gives "AAB" with the caret at 3, which becomes "AA B" with the caret at 4,
                    // just after the B.
                    bool followingSpaceAdded = selStart > 1 && keyTextBox.Text[selStart - 2] == ' ';
                    keyTextBox.Text = s;
                    keyTextBox.SelectionStart = selStart + (followingSpaceAdded ? 0 : 1);

                    // A bad character overrides the caret placement and is selected, so the user
                    // sees exactly where the invalid input is.
                    if (errorIndex != -1)
                    {
                        keyTextBox.SelectionStart = errorIndex;
                        keyTextBox.SelectionLength = 1;
                    }

                    // Runs on every keystroke, so the one-time missing-field warning can pop up
                    // while the user is typing.
                    string checksum = CalculateChecksum(keyTextBox.Text);
                    string currentChecksum = RemoveSpaces(checksumTextBox.Text);
                    // OK stays enabled without a match only while checking is switched off, and
                    // never for a key that gives no hash (odd-length or non-hex), whose check value
                    // could not be stored.
                    okButton.Enabled = checksum != null && (!checksumCheckBox.Checked || checksum == currentChecksum);
                }
                finally
                {
                    processEvents = true;
                }
            }
        }

        private void checksumTextBox_TextChanged(object sender, EventArgs e)
        {
            if (processEvents)
            {
                processEvents = false;

                try
                {
                    string s = checksumTextBox.Text;
                    int errorIndex = FormatInputString(ref s);

                    // Восстанавливаем позицию курсора
                    int selStart = checksumTextBox.SelectionStart;
                    bool followingSpaceAdded = selStart > 1 && checksumTextBox.Text[selStart - 2] == ' ';
                    checksumTextBox.Text = s;
                    checksumTextBox.SelectionStart = selStart + (followingSpaceAdded ? 0 : 1);

                    if (errorIndex != -1)
                    {
                        checksumTextBox.SelectionStart = errorIndex;
                        checksumTextBox.SelectionLength = 1;
                    }

                    // The hash always comes from the key box; this handler only changes the value
                    // it is compared with.
                    string checksum = CalculateChecksum(keyTextBox.Text);
                    string currentChecksum = RemoveSpaces(checksumTextBox.Text);
                    okButton.Enabled = checksum != null && (!checksumCheckBox.Checked || checksum == currentChecksum);
                }
                finally
                {
                    processEvents = true;
                }
            }
        }

        private void checksumCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // Unchecking greys out the check value box, and OK then depends only on the key
            // producing a hash.
            checksumTextBox.Enabled = checksumCheckBox.Checked;

            string checksum = CalculateChecksum(keyTextBox.Text);
            string currentChecksum = RemoveSpaces(checksumTextBox.Text);
            okButton.Enabled = checksum != null && (!checksumCheckBox.Checked || checksum == currentChecksum);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// OK starts disabled and the check box starts checked. The check box handler is attached
        /// after Checked is set, so OK stays off until a text box changes. The DialogResult values
        /// on OK and Cancel let either button close ShowDialog.
        /// </summary>
        private void InitializeComponent()
        {
            nDecorator1 = new NDecorator();
            checksumCheckBox = new NCheckBox();
            label1 = new Label();
            cancelButton = new NButton();
            okButton = new NButton();
            checksumTextBox = new NTextBox();
            keyTextBox = new NTextBox();
            ((ISupportInitialize)nDecorator1).BeginInit();
            nDecorator1.SuspendLayout();
            SuspendLayout();
            // 
            // nDecorator1
            // 
            nDecorator1.Controls.Add(checksumCheckBox);
            nDecorator1.Controls.Add(label1);
            nDecorator1.Controls.Add(cancelButton);
            nDecorator1.Controls.Add(okButton);
            nDecorator1.Controls.Add(checksumTextBox);
            nDecorator1.Controls.Add(keyTextBox);
            nDecorator1.Dock = DockStyle.Fill;
            nDecorator1.Location = new Point(0, 0);
            nDecorator1.Name = "nDecorator1";
            nDecorator1.Size = new Size(419, 338);
            nDecorator1.TabIndex = 0;
            nDecorator1.Text = "nDecorator1";
            // 
            // checksumCheckBox
            // 
            checksumCheckBox.AutoSize = true;
            checksumCheckBox.ButtonProperties.BorderOffset = 2;
            checksumCheckBox.Checked = true;
            checksumCheckBox.CheckState = CheckState.Checked;
            checksumCheckBox.Location = new Point(12, 234);
            checksumCheckBox.Name = "checksumCheckBox";
            checksumCheckBox.Size = new Size(164, 17);
            checksumCheckBox.TabIndex = 6;
            checksumCheckBox.Text = "%EMVKeyChecksum_BRAVADOR%";
            checksumCheckBox.CheckedChanged += new EventHandler(checksumCheckBox_CheckedChanged);
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.BackColor = Color.Transparent;
            label1.Location = new Point(12, 8);
            label1.Name = "label1";
            label1.Size = new Size(95, 13);
            label1.TabIndex = 0;
            label1.Text = "%EMVKey_BRAVADOR%";
            // 
            // cancelButton
            // 
            cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Location = new Point(335, 306);
            cancelButton.Name = "cancelButton";
            cancelButton.Size = new Size(75, 23);
            cancelButton.TabIndex = 5;
            cancelButton.Text = "%DialogCancel%";
            cancelButton.UseVisualStyleBackColor = false;
            // 
            // okButton
            // 
            okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            okButton.DialogResult = DialogResult.OK;
            okButton.Enabled = false;
            okButton.Location = new Point(254, 306);
            okButton.Name = "okButton";
            okButton.Size = new Size(75, 23);
            okButton.TabIndex = 4;
            okButton.Text = "%DialogOk%";
            okButton.UseVisualStyleBackColor = false;
            // 
            // checksumTextBox
            // 
            checksumTextBox.Font = new Font("Courier New", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            checksumTextBox.Location = new Point(12, 257);
            checksumTextBox.Multiline = true;
            checksumTextBox.Name = "checksumTextBox";
            checksumTextBox.ScrollBars = ScrollBars.Vertical;
            checksumTextBox.Size = new Size(398, 38);
            checksumTextBox.TabIndex = 3;
            checksumTextBox.TextChanged += new EventHandler(checksumTextBox_TextChanged);
            // 
            // keyTextBox
            // 
            keyTextBox.Font = new Font("Courier New", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            keyTextBox.Location = new Point(12, 25);
            keyTextBox.Multiline = true;
            keyTextBox.Name = "keyTextBox";
            keyTextBox.ScrollBars = ScrollBars.Vertical;
            keyTextBox.Size = new Size(398, 203);
            keyTextBox.TabIndex = 1;
            keyTextBox.TextChanged += new EventHandler(keyTextBox_TextChanged);
            // 
            // EMVKeyEditDialog
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(419, 338);
            Controls.Add(nDecorator1);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "EMVKeyEditDialog";
            ShowCaptionImage = false;
            ShowIcon = false;
            ShowInTaskbar = false;
            Sizable = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "%EMVKeyEditDialog%";
            ((ISupportInitialize)nDecorator1).EndInit();
            nDecorator1.ResumeLayout(false);
            nDecorator1.PerformLayout();
            ResumeLayout(false);
        }
    }
}
