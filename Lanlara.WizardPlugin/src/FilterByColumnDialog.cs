using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Schema;
using Lanlara.Xml;
using Lanlara.Xml.UI;
using Nevron.UI.WinForm.Controls;

namespace Lanlara.WizardPlugin
{
    /// <summary>
    /// Asks for the values a database column of the records is filtered by: the names of an
    /// enumeration, ticked in a list, or values typed one a line. Value gives them joined with ';',
    /// each one an alternative (the database filter splits them so), enumeration names turned into
    /// the values stored.
    /// </summary>
    public class FilterByColumnDialog : LocalizableDialog
    {
        private readonly XmlSchemaElement column;
        private readonly bool isEnum;
        private readonly NListBox valuesListBox;
        private readonly NTextBox valuesTextBox;

        /// <param name="column">The column's schema element.</param>
        /// <param name="document">The document of the records.</param>
        /// <param name="value">The filter shown at start (values joined with ';'), or null.</param>
        public FilterByColumnDialog(XmlSchemaElement column, XmlWithSchemaDocument document, string value)
        {
            this.column = column;
            isEnum = XmlWithSchemaDocument.IsEnum(column);
            List<string> values = new List<string>((value ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));

            valuesListBox = new NListBox { Dock = DockStyle.Fill, CheckBoxes = true, CheckOnClick = true, IntegralHeight = false, Visible = isEnum };
            valuesTextBox = new NTextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, Visible = !isEnum };
            NButton ok = new NButton { Text = "%DialogOk%", DialogResult = DialogResult.OK, Anchor = AnchorStyles.Right | AnchorStyles.Bottom };
            NButton cancel = new NButton { Text = "%DialogCancel%", DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Right | AnchorStyles.Bottom };
            Panel buttons = new Panel { Dock = DockStyle.Bottom, Height = 35 };
            ok.Location = new Point(buttons.Width - 160, 6);
            cancel.Location = new Point(buttons.Width - 80, 6);
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);
            Controls.Add(valuesListBox);
            Controls.Add(valuesTextBox);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
            ClientSize = new Size(320, 280);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowCaptionImage = false;
            Text = String.Format("{0} '{1}'", Messages.Get("FilterBy"), XmlWithSchemaDocument.GetCaptionOrName(column, false));
            Localize();

            if (isEnum)
            {
                XmlSchemaSimpleType simpleType = XmlWithSchemaDocument.CheckSchemaSimpleType(column);
                XmlSchemaSimpleTypeRestriction restriction = simpleType != null ? simpleType.Content as XmlSchemaSimpleTypeRestriction : null;
                if (restriction != null)
                {
                    foreach (XmlSchemaObject facet in restriction.Facets)
                    {
                        XmlSchemaEnumerationFacet enumFacet = facet as XmlSchemaEnumerationFacet;
                        if (enumFacet != null)
                        {
                            valuesListBox.Items.Add(new NListBoxItem(XmlWithSchemaDocument.GetEnumerationValue(enumFacet)) { Checked = values.Contains(enumFacet.Value) });
                        }
                    }
                }
            }
            else
            {
                valuesTextBox.Text = string.Join(Environment.NewLine, values.ToArray());
            }
        }

        /// <summary>
        /// Whether the dialog offers to join the values with AND; the values are alternatives
        /// whatever it is set to.
        /// </summary>
        public bool ShowAndCondition { get; set; }

        /// <summary>
        /// The values, joined with ';' (empty when none).
        /// </summary>
        public string Value
        {
            get
            {
                List<string> values = new List<string>();
                if (isEnum)
                {
                    foreach (NListBoxItem item in valuesListBox.CheckedItems)
                    {
                        values.Add(XmlWithSchemaDocument.GetEnumerationValue(item.Text, column));
                    }
                }
                else
                {
                    foreach (string line in valuesTextBox.Lines)
                    {
                        if (line.Trim().Length > 0)
                            values.Add(line.Trim());
                    }
                }
                return string.Join(";", values.ToArray());
            }
        }
    }
}
