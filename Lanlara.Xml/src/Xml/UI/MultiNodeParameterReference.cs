/*
 * Shows and edits the reference held by a parameter node in one of two modes.
 * IsChangeableReference chooses the mode from the schema and also yields anchorRef. In mode 1 a
 * combo box lists candidate records built by FillReferencesCombobox and preselects the one whose
 * anchor matches the node's stored reference. In mode 2 a list box shows the node's current child
 * references, and a button opens DictionaryRefs to replace them. Any other mode leaves the list
 * box empty. Text and Node read the current selection, and ValueChanged tells the owner when the
 * selection or the reference set changes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml.Schema;
using System.Windows.Forms.VisualStyles;
using System.Drawing;
using Nevron.UI.WinForm.Controls;

namespace Lanlara.Xml.UI
{
    public class MultiNodeParameterReference : UserControl, IMultiNodeValidation
    {
        public delegate void ValueChangedHandler(object sender);
        /// <summary>
        /// Raised with this control as sender after the combo selection changes or a reference
        /// dialog completes. The owner then reads Node or Text for the new value.
        /// </summary>
        public event ValueChangedHandler ValueChanged;

        readonly XmlNodeCM parameterNode;
        readonly XmlSchemaElement parameterSchema;
        readonly XmlWithSchemaDocument document;
        /// <summary>
        /// Path to the referenced records, filled by IsChangeableReference in the constructor.
        /// FillReferencesCombobox resolves a value containing ".." relative to parameterNode and
        /// any other value against the whole document.
        /// </summary>
        readonly String anchorRef;
        /// <summary>
        /// Mode from IsChangeableReference: 1 is a single reference picked in the combo box, and 2
        /// is a set of references edited through the list box and change button.
        /// </summary>
        readonly int isChangeableRef;

        private System.ComponentModel.IContainer components;
        private NListBox referencesListBox;
        private NButton changeButton;
        private NComboBox referencesComboBox;

        public MultiNodeParameterReference(XmlWithSchemaDocument doc, XmlNodeCM parameterNode,
            XmlSchemaElement parameterSchema)
        {
            // The controls must exist before the mode switch below toggles their visibility and
            // fills them.
            InitializeComponent();            
            
            this.parameterNode = parameterNode;
            this.parameterSchema = parameterSchema;
            this.document = doc;

            // anchorRef is readonly yet passed by ref, which the language allows only inside a
            // constructor.
            isChangeableRef = XmlWithSchemaDocument.IsChangeableReference(parameterSchema, ref anchorRef);
            if (isChangeableRef == 1)
            {
                referencesComboBox.Visible = true;
                referencesListBox.Visible = false;
                changeButton.Visible = false;
                FillReferencesCombobox();

                // The node's stored reference is compared with each candidate's record anchor, and
                // the first equal one is selected. With no stored reference the first item is
                // selected, which is the empty entry whenever FillReferencesCombobox added one.
                CAnchor selectedNodeAnchor = XmlWithSchemaDocument.GetRecordAnchorRef(parameterNode, true);
                if (!selectedNodeAnchor.IsEmpty())
                {
                    CAnchor nodeAnchor;
                    XmlNodeCM node;
                    foreach (NListBoxItem item in referencesComboBox.Items)
                    {
                        node = (XmlNodeCM)item.Tag;
                        nodeAnchor = XmlWithSchemaDocument.GetRecordAnchor(node, true);
                        if (nodeAnchor == selectedNodeAnchor)
                        {
                            referencesComboBox.SelectedItem = item;
                            break;
                        }
                    }
                }
                else if (referencesComboBox.Items.Count > 0)
                    referencesComboBox.SelectedIndex = 0;
            }
            else if (isChangeableRef == 2)
            {
                // Children are listed only when IsContainOnlyFakeRefCollectionElement reports
                // false. Each child's UI name is shown, and the node itself is kept in Tag for the
                // Node property.
                if (!XmlWithSchemaDocument.IsContainOnlyFakeRefCollectionElement(parameterNode))
                {
                    foreach (XmlNodeCM node in parameterNode.ChildNodes)
                    {
                        NListBoxItem item = new NListBoxItem(document.GetNodeUINameInternal(node, document.GetSchemaElement(node), false, null));
                        item.Tag = node;
                        referencesListBox.Items.Add(item);
                    }
                    if (referencesListBox.Items.Count > 0)
                        referencesListBox.SelectedIndex = 0;
                }
            }
        }

        #region start events handlers

        private void changeButton_Click(object sender, EventArgs e)
        {
            if (isChangeableRef == 1)
            {
                DictionaryRefSingle form = new DictionaryRefSingle(document, anchorRef, parameterNode);
                if (form.ShowDialog() == DialogResult.OK)
                {
                    if (form.SelectedDictionaryNode != null)
                    {
                        referencesListBox.Items.Clear();
                        referencesListBox.Items.Add(document.GetNodeUINameInternal(form.SelectedDictionaryNode,
                             document.GetSchemaElement(form.SelectedDictionaryNode), false, null));
                        referencesListBox.SelectedIndex = 0;
                    }
                }

                // In mode 1 the owner is notified whether or not the dialog was confirmed.
                if (ValueChanged != null)
                    ValueChanged(this);
            }
            else if (isChangeableRef == 2)
            {
                // Only a confirmed DictionaryRefs dialog replaces the list and notifies the owner.
                DictionaryRefs form = new DictionaryRefs(document, anchorRef, parameterNode, parameterSchema);
                if (form.ShowDialog() == DialogResult.OK)
                {
                    // CheckedNodes is the full new set. The list is rebuilt from it rather than
                    // merged, and the first entry is selected when any exist.
                    List<XmlNodeCM> nodes = form.CheckedNodes;

                    //Add new values
                    referencesListBox.Items.Clear();
                    foreach (XmlNodeCM node in nodes)
                    {
                        NListBoxItem item = new NListBoxItem(document.GetNodeUINameInternal(node, document.GetSchemaElement(node), false, null));
                        item.Tag = node;
                        referencesListBox.Items.Add(item);
                    }               
                
                    if (referencesListBox.Items.Count > 0)
                        referencesListBox.SelectedIndex = 0;

                    if (ValueChanged != null)
                        ValueChanged(this);
                }
            }
        }

        /// <summary>
        /// Builds the combo entries in two parallel lists that must grow together, so that index i
        /// of displayTexts and tags describes one item. They are joined into NListBoxItems at the
        /// end.
        /// </summary>
        private void FillReferencesCombobox()
        {
            List<String> displayTexts = new List<String>();
            List<object> tags = new List<object>();

            //Add 'EmptyNode' element to the combobox
            if (parameterNode == null || (parameterSchema.MinOccurs == 0 && parameterSchema.MaxOccurs == 1))
            {
                // A missing node, or an optional single reference (MinOccurs 0, MaxOccurs 1), gets
                // a leading empty entry with a null tag, so choosing it makes Node return null.
                displayTexts.Add(Messages.Get("EmptyNode"));
                tags.Add(null);
            }

            // This schema element supplies the AnchorFilter and AnchorXPath attributes, which
            // choose among the three ways of gathering candidates below.
            XmlSchemaElement eltSchema = document.GetSchemaElement(parameterNode);

            //Provides some filter for the node with referencing list.
            String anchorFilter = XmlWithSchemaDocument.GetSchemaAttribute(eltSchema, "Lanlara:AnchorFilter", null);
            // Filter mode starts from the node named by anchorRef and rewrites the filter with
            // DictionaryRefSingle.ModifyFilterExpression before evaluating it.
            if (!String.IsNullOrEmpty(anchorFilter))
            {
                XmlNodeCM referencingNode = anchorRef.Contains("..") ? XmlWithSchemaDocument.GetNode(parameterNode, anchorRef) : document.GetNode(anchorRef);
                System.Xml.XPath.XPathNavigator navigator = null;
                String filter = null;
                if (referencingNode != null)
                {
                    navigator = referencingNode.CreateNavigator();
                    filter = DictionaryRefSingle.ModifyFilterExpression(anchorFilter,
                        referencingNode, document);
                }
                // If the referencing node is not found, no candidates are added, leaving at most
                // the empty entry.
                if (navigator != null)
                {
                    System.Xml.XPath.XPathExpression xpathSource = navigator.Compile(filter);

                    System.Xml.XPath.XPathNodeIterator ni = navigator.Select(xpathSource);
                    while (ni.MoveNext())
                    {
                        // Results that are not XmlNodeCM instances, and nodes marked Lanlara:Omit,
                        // are left out.
                        XmlNodeCM node = ni.Current.UnderlyingObject as XmlNodeCM;
                        if (node != null && !XmlWithSchemaDocument.GetXmlAttribute(node, "Lanlara:Omit", false))
                        {
                            displayTexts.Add(document.GetNodeUINameInternal(node, document.GetSchemaElement(node), false, null));
                            tags.Add(node);
                        }
                    }
                }
            }
            else
            {
                String xpathToAnchors = XmlWithSchemaDocument.GetSchemaAttribute(eltSchema, "Lanlara:AnchorXPath", null);
                if (!String.IsNullOrEmpty(xpathToAnchors))
                {
                    // Only the first {...} placeholder is replaced, using the inner text of the
                    // node it names. For example, "//Item[@kind='{../Kind}']" with ../Kind holding
                    // "A" becomes "//Item[@kind='A']". If that node is missing, the placeholder
                    // stays in the expression.
                    int startIndex = xpathToAnchors.IndexOf('{');
                    int endIndex = xpathToAnchors.IndexOf('}');
                    if (startIndex != -1 && endIndex != -1)
                    {
                        String anchorName = xpathToAnchors.Substring(startIndex + 1, endIndex - startIndex - 1);                        
                        XmlNodeCM xpathSourceAnchor;
                        if (anchorName.Contains(".."))
                            xpathSourceAnchor = XmlWithSchemaDocument.GetNode(parameterNode, anchorName);
                        else
                            xpathSourceAnchor = document.GetNode(anchorName);

                        if (xpathSourceAnchor != null)
                            xpathToAnchors = xpathToAnchors.Replace("{" + anchorName + "}", xpathSourceAnchor.InnerText);
                    }
                    // The expression is evaluated relative to parameterNode, and each entry shows
                    // the node's UI name with its ancestors joined by " :: ".
                    System.Xml.XPath.XPathNavigator navigator = parameterNode.CreateNavigator();                    
                    System.Xml.XPath.XPathExpression xpathSource = navigator.Compile(xpathToAnchors);

                    System.Xml.XPath.XPathNodeIterator ni = navigator.Select(xpathSource);
                    while (ni.MoveNext())
                    {
                        XmlNodeCM node = ni.Current.UnderlyingObject as XmlNodeCM;
                        if (node != null && !XmlWithSchemaDocument.GetXmlAttribute(node, "Lanlara:Omit", false))
                        {
                            displayTexts.Add(document.GetNodeUINameWithParents(node, " :: "));
                            tags.Add(node);
                        }
                    }
                }
                else
                {
                    // Fallback: every node at the schema path anchorRef is a candidate.
                    List<XmlNodeCM> anchorRefNodeDescendants
                        = document.GetNodesBySchemaPath(anchorRef);

                    // Optional name of a child whose inner text becomes the entry label.
                    String titleAttributeName = document.GetSchemaAttributeInternal(parameterSchema, "Lanlara:ComboBoxSelection", null);
                    foreach (XmlNodeCM anchorRefNodeDescendant in anchorRefNodeDescendants)
                    {
                        if (!XmlWithSchemaDocument.GetXmlAttribute(anchorRefNodeDescendant, "Lanlara:Omit", false))
                        {
                            if (!String.IsNullOrEmpty(titleAttributeName))
                            {
                                // With a title attribute configured, a record lacking that child
                                // is shown by its UI name, so displayTexts and tags stay aligned.
                                XmlNodeCM attributeNode = XmlWithSchemaDocument.GetChildByName(anchorRefNodeDescendant, titleAttributeName);
                                displayTexts.Add(attributeNode != null ? attributeNode.InnerText : XmlWithSchemaDocument.GetNodeUIName(anchorRefNodeDescendant, parameterSchema, false, null));
                            }
                            else
                                displayTexts.Add(XmlWithSchemaDocument.GetNodeUIName(anchorRefNodeDescendant, parameterSchema, false, null));
                            tags.Add(anchorRefNodeDescendant);
                        }
                    }
                }
            }

            //Populating referencesComboBox
            referencesComboBox.Items.Clear();
            // Items.Clear above drops previous entries, then one item is added per index of the
            // parallel lists.
            for (int i = 0; i < displayTexts.Count; i++)
            {
                NListBoxItem itemViewData = new NListBoxItem(displayTexts[i]);
                itemViewData.Tag = tags[i];
                referencesComboBox.Items.Add(itemViewData);
            }
        }

        private void referencesComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (ValueChanged != null)
                ValueChanged(this);
        }
        #endregion

        #region MultiNodeValidation Members

        /// <summary>
        /// Reference selection always reports valid, which lets containers validate every child
        /// through IMultiNodeValidation.
        /// </summary>
        public bool ValidateNode()
        {
            return true;
        }

        #endregion

        #region public properties

        public override String Text
        {
            get
            {
                // Mode 1 returns the selected combo entry's label, or an empty string when nothing
                // is selected. Other modes return the list box text.
                if (this.isChangeableRef == 1)
                {
                    if (referencesComboBox.SelectedIndex < 0)
                        return "";

                    return referencesComboBox.Items[referencesComboBox.SelectedIndex].Text;
                }

                return referencesListBox.Text;
            }
        }

        public XmlNodeCM Node
        {
            get
            {
                // Returns the Tag of the selected entry. It is null for the empty entry, for no
                // selection, or when the item holds no node.
                if (isChangeableRef == 1)
                {
                    var item = referencesComboBox.SelectedItem as NListBoxItem;
                    return item != null ? item.Tag as XmlNodeCM : null;
                }

                NListBoxItem listItem = referencesListBox.SelectedItem as NListBoxItem;
                return listItem != null ? listItem.Tag as XmlNodeCM : null;
            }
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The list box and combo box share position (0,0). The combo starts hidden, and the
        /// constructor swaps visibility for mode 1, so one of them shows at a time.
        /// </summary>
        private void InitializeComponent()
        {
            this.referencesListBox = new NListBox();
            this.changeButton = new NButton();
            this.referencesComboBox = new NComboBox();
            this.SuspendLayout();
            // 
            // referencesListBox
            // 
            this.referencesListBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.referencesListBox.Location = new Point(0, 0);
            this.referencesListBox.Name = "referencesListBox";
            this.referencesListBox.Size = new Size(150, 84);
            this.referencesListBox.TabIndex = 0;
            // 
            // changeButton
            // 
            this.changeButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.changeButton.Location = new Point(72, 90);
            this.changeButton.Name = "changeButton";
            this.changeButton.Size = new Size(75, 23);
            this.changeButton.TabIndex = 1;
            this.changeButton.Text = "%DictionaryRef%";
            this.changeButton.Click += new EventHandler(this.changeButton_Click);
            // 
            // referencesComboBox
            // 
            this.referencesComboBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.referencesComboBox.ListProperties.ColumnOnLeft = false;
            this.referencesComboBox.Location = new Point(0, 0);
            this.referencesComboBox.Name = "referencesComboBox";
            this.referencesComboBox.Size = new Size(150, 22);
            this.referencesComboBox.TabIndex = 0;
            this.referencesComboBox.Visible = false;
            this.referencesComboBox.SelectedIndexChanged += new EventHandler(this.referencesComboBox_SelectedIndexChanged);
            // 
            // MultiNodeParameterReference
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.Transparent;
            this.Controls.Add(this.referencesComboBox);
            this.Controls.Add(this.changeButton);
            this.Controls.Add(this.referencesListBox);
            this.Name = "WizardParameterReference";
            this.Size = new Size(150, 121);
            this.ResumeLayout(false);
        }

    }
}
