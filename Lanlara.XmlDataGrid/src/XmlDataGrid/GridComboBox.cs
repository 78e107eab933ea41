/*
 * Edits a grid cell by choosing from a list, in one of two modes picked by which constructor built
 * it. With a simple type restriction, the items are the restriction's enumeration values and the
 * cell value is plain text. With a document, table and schema element, the items are reference
 * entries built from schema attributes and the table's current node, and the value is the selected
 * item's RefNodeItem tag. The Value setter rebuilds the item list on every call and then selects
 * the entry whose text matches the given value, so it must run before the getter is read.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Schema;

using Nevron.UI.WinForm.Controls;

using Lanlara.Xml;
using Lanlara.Xml.UI;
using Lanlara.XmlGrid;

namespace Lanlara.XmlDataGrid
{
    /// <summary>
    /// Represents a combo box in the cell of a table.
    /// </summary>
    public class GridComboBox : NComboBox, CustomEditControl
    {
        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="simpleTypeRestriction">Contourns a restricted elements.</param>
        public GridComboBox(XmlSchemaSimpleTypeRestriction simpleTypeRestriction)
        {
            // Only this constructor sets simpleTypeRestriction; xmlDoc stays null, and that null
            // is what selects the restriction mode in Value.
            ListProperties.ColumnOnLeft = false;
            this.simpleTypeRestriction = simpleTypeRestriction;
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="doc">XML document in XSD format.</param>
        /// <param name="table">Data grid.</param>
        /// <param name="element">An element of XSD scheme.</param>
        public GridComboBox(XmlWithSchemaDocument doc, XmlDataTable table, XmlSchemaElement element)
        {
            // Only this constructor sets the document, table and schema element;
            // simpleTypeRestriction stays null here.
            xmlDoc = doc;
            dataTable = table;
            nodeSchema = element;

        }

        object CustomEditControl.Value
        {
            get
            {
                // With no selection, the typed text is returned in either mode, so the caller may
                // get a string rather than a RefNodeItem.
                if (xmlDoc == null || SelectedIndex < 0) return Text;
                return Items[SelectedIndex].Tag;
            }
            set
            {
                // The value must not be null, since GetType is called on it below; DBNull stands
                // for an empty cell and leaves nothing selected.
                SelectedItem = null;
                Items.Clear();
                if (xmlDoc == null)
                {

                    foreach (XmlSchemaObject xmlSchemaObject in simpleTypeRestriction.Facets)
                    {
                        XmlSchemaFacet facet = (XmlSchemaFacet)xmlSchemaObject;
                        XmlSchemaEnumerationFacet enumerationFacet = facet as XmlSchemaEnumerationFacet;
                        if (enumerationFacet != null)
                        {
                            Items.Add(XmlWithSchemaDocument.GetEnumerationValue(enumerationFacet));
                        }
                    }
                    // When Tag holds the integer 0, a blank entry is put first so the cell can be
                    // cleared, unless the first enumeration value is already blank.
                    if (Tag is int && (int)Tag == 0 && Items.Count > 0 && Items[0].Text != "")
                    {
                        Items.Insert(0, "");
                    }
                    if (value.GetType() != typeof(DBNull) && Items.Contains(value.ToString()))
                    {
                        SelectedItem = Items[value.ToString()];
                    }
                    return;
                }


                // Both attributes may be absent; a null AnchorRef passes a null anchor node to
                // DictionaryReferences.
                string refPath = xmlDoc.GetSchemaAttributeInternal(nodeSchema, "Lanlara:AnchorRef", null);
                string selectionPath = xmlDoc.GetSchemaAttributeInternal(nodeSchema, "Lanlara:ComboBoxSelection", null);

                // The last argument is true when the element may be omitted (minOccurs of 0).
                XmlNodeSchemaBinded.DictionaryReferences references = new XmlNodeSchemaBinded.DictionaryReferences(
                    xmlDoc, dataTable.CurrentXmlNode, (refPath != null) ? xmlDoc.GetNode(refPath) : null, selectionPath,
                    (nodeSchema.MinOccurs == 0));

                if (Tag is int && (int)Tag == 0)
                {
                    // The blank entry carries a RefNodeItem with a null node, so choosing it
                    // returns a tag that points at no node.
                    NListBoxItem nItem = new NListBoxItem("");
                    XmlDataGrid.RefNodeItem item = new XmlDataGrid.RefNodeItem(nItem.Text, null);
                    nItem.Tag = item;
                    Items.Insert(0, nItem);
                }

                // Entities() and Values() are read as parallel arrays: entry i's text and node
                // belong together.
                for (int i = 0; i < references.Entities().Length; i++)
                {
                    XmlNodeCM node = (XmlNodeCM)references.Values()[i];
                    NListBoxItem nItem = new NListBoxItem(references.Entities()[i]);

                    XmlDataGrid.RefNodeItem item = new XmlDataGrid.RefNodeItem(nItem.Text, node);
                    nItem.Tag = item;
                    Items.Add(nItem);
                }

                if (value.GetType() != typeof(DBNull))
                {
                    // Matching is by displayed text and the first equal item wins; with duplicate
                    // texts later ones are never selected.
                    foreach (NListBoxItem listBoxItem in Items)
                    {
                        if (listBoxItem.Text == value.ToString())
                        {
                            SelectedItem = listBoxItem;
                            break;
                        }
                    }

                }
            }
        }

        void CustomEditControl.Copy()
        {
            Clipboard.SetDataObject(Text);
        }

        void CustomEditControl.Cut()
        {
            Clipboard.SetDataObject(Text);
        }

        void CustomEditControl.Paste()
        {
            IDataObject o = Clipboard.GetDataObject();
            if (o == null) return;
            Text = (string)o.GetData(typeof(string));
        }

        /// <summary>
        /// dataTable, xmlDoc and nodeSchema are set only in reference mode, simpleTypeRestriction
        /// only in enumeration mode.
        /// </summary>
        protected readonly XmlDataTable dataTable;
        private readonly XmlWithSchemaDocument xmlDoc;
        private readonly XmlSchemaElement nodeSchema;
        private readonly XmlSchemaSimpleTypeRestriction simpleTypeRestriction;

        /// <summary>
        /// The empty override means the base wheel handling is not run for this control.
        /// </summary>
        protected override void OnMouseWheel(System.Windows.Forms.MouseEventArgs e)
        {
        }
    }
}
