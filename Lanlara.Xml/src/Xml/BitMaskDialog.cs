/*
 * Shows a dialog that edits a hex string bit by bit. An XML definition, read from beside the
 * schema or through the document's database connection, is turned into one tab of eight check
 * boxes per byte. The host sets Document first, then Params to build the tabs, then Value and Node
 * to set the text and its input mask, and then calls DoModal. The check boxes and the masked text
 * box are kept in step through GetValue and the text handler, with needProcessEvent stopping each
 * from re-entering the other. GetValueDescription uses the bit and byte names collected in Params
 * to describe a value as text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Nevron.UI.WinForm.Controls;
using System.IO;
using Lanlara.ResourceLibrary;
using Lanlara.Xml;
using Lanlara.Xml.UI;
using System.Xml.Schema;
using System.Xml;
using System.Reflection;

namespace Lanlara.Xml
{
    /// <summary>
    /// Форма для поразрядного ввода
    /// </summary>
    public partial class BitMaskDialog : LocalizableDialog, Lanlara.Xml.UI.CustomDialog
    {
        /// <summary>
        /// Tab pages in definition order: page n holds byte n, which is hex digits 2n and 2n+1 of
        /// the value, and its check boxes sit in bit order 0 to 7.
        /// </summary>
        private readonly List<NTabPage> pages = new List<NTabPage>();
        private String schemaPath;
        /// <summary>
        /// Current hex string. DoModal overwrites it on OK or clear, and the text handler compares
        /// the text length against it to decide when input is complete.
        /// </summary>
        private String value;
        private XmlWithSchemaDocument document;
        private XmlNodeCM node;
        /// <summary>
        /// Eight entries per byte, null where a bit has no name, so bit j of byte n is at index
        /// n*8+j.
        /// </summary>
        List<String> bitNames;
        /// <summary>
        /// One caption per byte, null when the byte has none.
        /// </summary>
        List<String> byteNames;
        /// <summary>
        /// Cleared while one handler writes into the other control, so the change events that write
        /// raises are ignored instead of bouncing back.
        /// </summary>
        private bool needProcessEvent = true;

        public BitMaskDialog() 
        {
            InitializeComponent();
            Localize();
            Icon = Lanlara.ResourceLibrary.ResourceLibrary.GetIcon("Lanlara.ResourceLibrary.Icons.bitmask.ico", new Size(16, 16));
        }

        #region Lanlara.Xml.CustomDialog members

        XmlWithSchemaDocument Lanlara.Xml.UI.CustomDialog.Document
        {
            set 
            {
                // A null document is ignored, leaving any earlier schema path and document in
                // place.
                if (value != null)
                {
                    schemaPath = value.SchemaPath;
                    document = value;
                }
            }
        }

        String Lanlara.Xml.UI.CustomDialog.Params
        {
            set
            {
                bitNames = new List<string>();
                byteNames = new List<string>();

                XmlDocument definition = new XmlDocument();
                definition.XmlResolver = null;
                // Without an open database connection the definition is read from a file, named by
                // the value, in the schema's folder. With an open connection it is read by that
                // name from the connection.
                if (document.DBConnection == null || !document.DBConnection.IsOpened)
                {
                    if (schemaPath == null)
                    {
                        // With no schema path, the folder of the executing assembly is used
                        // instead.
                        schemaPath = Assembly.GetExecutingAssembly().Location;
                    }
                    String path = Path.GetDirectoryName(schemaPath) + '\\' + value;
                    // создали xml по пути
                    definition.Load(path);
                }
                else
                {
                    byte[] data = document.DBConnection.LoadFile(value);
                    // If the connection returns no data the definition stays empty,
                    // DocumentElement is null and no tabs are built.
                    if (data != null)
                    {
                        MemoryStream stream = new MemoryStream(data);
                        definition.Load(stream);
                    }
                }

                // The first title element anywhere in the definition, if there is one, becomes the
                // window caption.
                XmlNodeList title = definition.GetElementsByTagName("title");
                // имя окна
                if(title.Count > 0)
                    Text = XmlWithSchemaDocument.GetNodeUINameWithReplacedResource(title.Item(0).InnerText);

                if (definition.DocumentElement != null)
                    foreach (XmlNode def in definition.DocumentElement.ChildNodes)
                    {
                        // байты
                        if (def.Name.Equals("byte"))
                        {
                            // Per-bit name, readonly flag and default text, indexed by the digit
                            // in the element name.
                            String[] bits = new String[8];
                            bool[] readOnly = new bool[8];
                            String[] defaultValues = new String[8];
                            // имя байта
                            String byteName = null;
                            foreach (XmlNode node in def.ChildNodes)
                            {
                                // заголовок
                                if (node.Name.Equals("caption"))
                                {
                                    byteName = XmlWithSchemaDocument.GetNodeUINameWithReplacedResource(node.InnerText);
                                }
                                // имя битов
                                else if (node.Name.Length == 4 && String.Compare(node.Name, 0, "bit", 0, 3) == 0
                                        && (node.Name[3] >= '0' && node.Name[3] <= '7'))
                                {
                                    // Only the names bit0 to bit7 reach here, so the digit gives
                                    // an index from 0 to 7. Any other child element is skipped,
                                    // and a repeated bitN overwrites the earlier one.
                                    int nodeIndex = node.Name[3] - '0';
                                    bits[nodeIndex] = XmlWithSchemaDocument.GetNodeUINameWithReplacedResource(node.InnerText);
                                    readOnly[nodeIndex] = XmlWithSchemaDocument.GetXmlAttribute(node, "readonly", false);
                                    defaultValues[nodeIndex] = XmlWithSchemaDocument.GetXmlAttribute(node, "default", null);
                                }
                            }

                            // All eight slots are added even when empty, which keeps the n*8+j
                            // layout that GetValueDescription relies on.
                            foreach (string s in bits)
                                bitNames.Add(s);

                            // The caption is stored before the fallback below, so byteNames keeps
                            // null for an unnamed byte while its tab shows, for example, "Byte 2"
                            // when two tabs already exist.
                            byteNames.Add(byteName);
                            // добавляем новую закладку для этого байта
                            if (byteName == null)
                                byteName = "Byte " + tabControl.Controls.Count;

                            NTabPage page = new NTabPage();
                            page.Text = byteName;

                            tabControl.Controls.Add(page);

                            // в закладку добавили юай байта
                            for (int i = 0; i < 8; i++)
                            {
                                // Check boxes are added in bit order, so the order of
                                // page.Controls is the bit order that GetValue and the text
                                // handler read.
                                NCheckBox checkBox = new NCheckBox();
                                page.Controls.Add(checkBox);

                                checkBox.AutoSize = true;
                                checkBox.Location = new Point(6, 10 + i * 24);
                                checkBox.CheckedChanged += new EventHandler(box_CheckedChanged);
                                // The default text is kept in Tag and is applied whenever a full
                                // value is typed.
                                checkBox.Tag = defaultValues[i];
                                // Bits without a name stay disabled and blank. Readonly bits are
                                // disabled too, but both kinds still count in the value.
                                if (bits[i] == null)
                                {
                                    checkBox.Enabled = false;
                                }
                                else
                                {
                                    checkBox.Text = bits[i];
                                }
                                if (readOnly[i]) checkBox.Enabled = false;
                                checkBox.Size = new Size(15, 14);
                            }
                            page.Location = new Point(3+1, 22);
                            page.Padding = new Padding(3);
                            page.Size = new Size(640, 290);
                            pages.Add(page);
                        }
                    }
            }
        }

        string Lanlara.Xml.UI.CustomDialog.Value
        {
            get{return this.value;}
            set
            {
                // ">" makes input upper case and each 'A' accepts one letter or digit, so "0F3A"
                // gives ">AAAA" and fixes the length at four.
                this.value = value; 
                if(!String.IsNullOrEmpty(value))
                    valueMaskedTextBox.Mask = ">" + new String('A', value.Length);
                valueMaskedTextBox.Text = value;
            }
        }

        XmlNodeCM Lanlara.Xml.UI.CustomDialog.Node
        {
            set
            {
                node = value;
                // Without a document nothing changes. Otherwise the clear button shows only when
                // the schema element is not marked Lanlara:Required.
                if (document != null)
                {
                    XmlSchemaElement element = document.GetSchemaElement(node);
                    //длина значения
                    if (element != null)
                    {
                        // When the schema gives the element's maximum length, the mask is rebuilt
                        // from it and replaces the one set by Value; for example, a maxLen of 4
                        // gives ">AAAA".
                        long maxLen;
                        long minLen;
                        long totalDigit;
                        long fractionDigit;
                        XmlWithSchemaDocument.GetMinMaxLengthValues(element, out minLen, out maxLen, out totalDigit, out fractionDigit);
                        //установка маски для строки
                        valueMaskedTextBox.Mask = ">" + new String('A', (int)maxLen);
                    }
                    //кнопка очистки - только при отсутствии Required
                    clearButton.Visible = !XmlWithSchemaDocument.GetSchemaAttribute(document.GetSchemaElement(node), "Lanlara:Required", false);
                }
            }
        }

        bool Lanlara.Xml.UI.CustomDialog.DoModal()
        {
            // OK rebuilds the value from the check boxes. Abort comes from the clear button and
            // yields an empty value. Both return true, while Cancel returns false and keeps the
            // value as it was.
            DialogResult result = ShowDialog();
            if (result == DialogResult.OK)
            {
                value = this.GetValue();
                return true;
            }
            if(result == DialogResult.Abort)
            {
                value = "";
                return true;
            }
            return false;
        }

        #endregion

        private void BitMaskDialog_Load(object sender, EventArgs e)
        {
            // Starting at 200, the width is at least 250 once the 50 below is added.
            int maxWidth = 200;

            int originalWidth = this.Size.Width;
            // Установили нужную ширину формы 
            // Найти максимальную ширину checkbox'а
            foreach (NTabPage nTabPage in pages)
            {
                foreach (NCheckBox nCheckBox in nTabPage.Controls)
                {
                    int width = nCheckBox.Size.Width;
                    if (width > maxWidth)
                        maxWidth = width;
                }
            }

            // Установка макс ширины
            {
                int maxFormWidth = maxWidth + 50;
                Size = new Size(maxFormWidth, Size.Height);
                // The form moves by half the width change so it stays centred; for example, a
                // 650-wide form shrinking to 250 moves 200 pixels right.
                Location = new Point(Location.X + (originalWidth - maxFormWidth)/2,Location.Y);
            }
        }

        private void box_CheckedChanged(object sender, EventArgs e)
        {
            if (needProcessEvent)
            {
                // Writing the text raises TextChanged, whose handler would set the boxes again;
                // the cleared flag makes it skip.
                this.needProcessEvent = false;
                valueMaskedTextBox.Text = this.GetValue();
                // The value takes the new text so that the length check in the text handler keeps
                // matching.
                value = valueMaskedTextBox.Text;
                ok.Enabled = true;
                this.needProcessEvent = true;
            }
        }

        private void valueMaskedTextBox_TextChanged(object sender, EventArgs e)
        {
            if (needProcessEvent)
            {
                this.needProcessEvent = false;

                // Проверка на правильность
                int i = 0;
                // Only the first non-hex character is removed per change. Because the flag is off,
                // setting the text does not run this check again.
                for (; i < valueMaskedTextBox.Text.Length; ++i)
                {
                    char ch = valueMaskedTextBox.Text[i];
                    if (!Uri.IsHexDigit(ch))
                        break;
                }

                if (i < valueMaskedTextBox.Text.Length)
                {
                    valueMaskedTextBox.Text = valueMaskedTextBox.Text.Remove(i,1);
                }
                else if (valueMaskedTextBox.Text.Length == value.Length)
                {
                    // Boxes are updated only once the text is as long as the current value, that
                    // is, complete.
                    value = valueMaskedTextBox.Text;

                    int index = 0;
                    foreach (NTabPage nTabPage in pages)
                    {
                        if (index >= value.Length)
                            break;
                        // Each pair of hex digits drives one tab, with the first box as the lowest
                        // bit. For example, "A5" is 10100101, so boxes 0, 2, 5 and 7 are checked.
                        String hexByte = value.Substring(index, 2);
                        if (!CollectionTest<char>.ForAll(hexByte,
                                    delegate(char c)
                                    {
                                        return char.IsDigit(c) || c >= 'a' && c <= 'f' || c >= 'A' && c <= 'F';
                                    }))
                            break;

                        // hex conversion
                        byte byteMask = Convert.ToByte(hexByte, 16);

                        byte mask = 1;

                        foreach (CheckBox cbox in nTabPage.Controls)
                        {
                            cbox.CheckState = (byteMask & mask) == 0 ? CheckState.Unchecked : CheckState.Checked;
                            // Конвертация значений по умолчанию, если значения есть
                            if (cbox.Tag != null)
                            {
                                // A numeric default overrides the typed bit: 0 unchecks the box
                                // and any other number checks it. A default that is not an integer
                                // is ignored.
                                try
                                {
                                    cbox.CheckState = (Convert.ToInt32((String)cbox.Tag) == 0
                                        ? CheckState.Unchecked
                                        : CheckState.Checked);
                                }
                                catch{}
                            }
                            mask <<= 1;
                        }

                        index += 2;
                    }
                }

                this.needProcessEvent = true;

                // OK stays disabled until the text reaches the full length.
                ok.Enabled = (valueMaskedTextBox.Text.Length == value.Length);
            }
        }
        
        public String GetValueDescription(object inValue)
        {
            // Builds one line for each set, named bit, reading each pair of hex digits as one
            // byte. A named byte adds its caption line first and indents its bits with a tab and a
            // dash. For example, "03" with caption Flags and bits A and B gives the lines Flags,
            // then indented A and B. Non-string or empty input gives an empty string, and pairs
            // that are not hex are skipped.
            StringBuilder sb = new StringBuilder(512);
            String str = inValue as String;
            
            if(!String.IsNullOrEmpty(str)) {
                for(int i = 0; i < str.Length; i+=2)
                {
                    bool found = false;
                    String hexByte = str.Substring(i, 2);
                    if (CollectionTest<char>.ForAll(hexByte, c=>
                                     char.IsDigit(c) || c >= 'a' && c <= 'f' || c >= 'A' && c <= 'F'))
                    {
                        // Bytes beyond those defined add no caption, and bits beyond the end of
                        // bitNames are skipped.
                        if (byteNames.Count > i / 2)
                        {
                            String name = byteNames[i / 2];
                            if (!String.IsNullOrEmpty(name))
                            {
                                sb.Append(name);
                                sb.Append("\n");
                                found = true;
                            }
                        }

                        // hex conversion
                        byte byteMask = Convert.ToByte(hexByte, 16);

                        byte mask = 1;
                        for (int j = 0; j < 8; ++j)
                        {
                            int index = j + (i/2)*8;
                            if (index < bitNames.Count)
                            {
                                String bitName = bitNames[index];
                                if (bitName != null && (mask & byteMask) != 0)
                                {
                                    if (found)
                                        sb.Append("\t- ");
                                    sb.Append(bitName);
                                    sb.Append("\n");
                                }
                                mask <<= 1;
                            }
                        }
                        
                    }
                }
            }

            return sb.ToString();
        }

        private String GetValue()
        {
            // Each tab becomes two upper-case hex digits from the sum of 2^i over its checked
            // boxes; for example, boxes 0 and 3 give 1+8=9, written "09".
            StringBuilder result = new StringBuilder(this.pages.Count * 2);
            foreach (NTabPage nTabPage in pages)
            {
                int all = 0;
                int tmp = 1;
                foreach (CheckBox checkBox in nTabPage.Controls)
                {
                    if (checkBox.CheckState == CheckState.Checked)
                        all = all + tmp;
                    tmp <<= 1;
                }
                result.Append(all.ToString("X2"));
            }
            return result.ToString();
        }

        /// <summary>
        /// Null until Params has been set.
        /// </summary>
        public List<string> BitNames
        {
            get
            {
                return bitNames;
            }
        }

        /// <summary>
        /// Setting it changes the folder from which Params loads a file definition.
        /// </summary>
        public String SchemaPath
        {
            get
            {
                return schemaPath;
            }
            set
            {
                schemaPath = value;
            }
        }
    }
}
