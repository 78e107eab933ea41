/*
 * Displays and edits one reference-typed wizard parameter, choosing its layout from the mode code
 * that XmlWithSchemaDocument.IsChangeableReference returns. In mode 1 a combo box lists candidate
 * target nodes built by FillReferencesCombobox, and a selection is written back to the document
 * through ChangeReference. In mode 2 a list box shows the names of the node's children, and the
 * change button opens a multi-select dictionary dialog. In any other mode the designer defaults
 * stay: list box and button visible, combo hidden. Both the combo and the dialogs raise
 * ValueChanged so the host can re-read Text.
 */
using System.ComponentModel;

namespace Lanlara.WizardPlugin
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Forms;
    using System.Xml.Schema;
    using System.Xml.XPath;
    using Lanlara.ConfigMaster.Automation;
    using Lanlara.Xml;
    using Lanlara.Xml.UI;
    using Nevron.UI.WinForm.Controls;
    using Application = Lanlara.ConfigMaster.Automation.Application;

    /// <summary>
    /// Контрол для отображения UI элемента из окна визарда.
    /// </summary>
    public class WizardParameterReference : UserControl
    {
        #region Fields

        /// <summary>
        /// Backing delegate for ValueChanged, kept as a field so the control can invoke it
        /// directly. It stays null until a subscriber attaches, hence the null checks before each
        /// call.
        /// </summary>
        private ValueChangedHandler valueChangedHandler;

        /// <summary>
        /// Parameter node being edited; it is the base for relative ("..") paths and the target
        /// passed to ChangeReference.
        /// </summary>
        private readonly XmlNodeCM parameterNode;
        private readonly XmlSchemaElement parameterSchema;

        private readonly Application appl;

        /// <summary>
        /// Set only through the ref argument of IsChangeableReference in the constructor; it holds
        /// the path used to locate candidate nodes and is handed to the dictionary dialogs.
        /// </summary>
        private readonly string anchorRef;
        /// <summary>
        /// Mode code: 1 selects the combo layout and 2 the list-plus-button layout; the
        /// constructor, Text and the click handler all branch on it.
        /// </summary>
        private readonly int isChangeableRef;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Конструктор класса.
        /// </summary>
        /// <param name="appl">Класс Application.</param>
        /// <param name="parameterNode">Node.</param>
        /// <param name="parameterSchema">Свойство Schema Node.</param>
        public WizardParameterReference(Application appl, XmlNodeCM parameterNode, XmlSchemaElement parameterSchema)
        {
            this.InitializeComponent();

            this.parameterNode = parameterNode;
            this.parameterSchema = parameterSchema;

            this.appl = appl;

            // Runs before every branch below, since both anchorRef and the mode come from this
            // call.
            this.isChangeableRef = XmlWithSchemaDocument.IsChangeableReference(parameterSchema, ref anchorRef);

            if (this.isChangeableRef == 1)
            {
                this.referencesComboBox.Visible = true;
                this.referencesListBox.Visible = false;
                this.changeButton.Visible = false;

                this.FillReferencesCombobox();

                // With an existing reference, the item selected is the one whose tagged node
                // yields an equal anchor; the empty entry has a null tag and is skipped. If
                // nothing matches, no item is selected and Text returns "".
                if (XmlWithSchemaDocument.GetRecordAnchorRef(parameterNode).IsNotEmpty())
                {
                    CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchorRef(parameterNode);

                    foreach (NListBoxItem item in this.referencesComboBox.Items)
                    {
                        var tagNode = item.Tag as XmlNodeCM;
                        if (tagNode != null && XmlWithSchemaDocument.GetRecordAnchor(tagNode, true) == anchor)
                        {
                            this.referencesComboBox.SelectedItem = item;
                            break;
                        }
                    }
                }
                else if (referencesComboBox.Items.Count > 0)
                {
                    // Without an existing reference the first item is preselected; when MinOccurs
                    // is 0 that item is the empty entry with a null tag.
                    this.referencesComboBox.SelectedIndex = 0;
                }
            }
            else if (this.isChangeableRef == 2)
            {

                // When this check reports true, the list stays empty and nothing is selected.
                if (!XmlWithSchemaDocument.IsContainOnlyFakeRefCollectionElement(parameterNode))
                {
                    foreach (XmlNodeCM node in parameterNode.ChildNodes)
                    {
                        // Only UI names are stored, with no node objects, so the list holds
                        // display text alone.
                        this.referencesListBox.Items.Add(
                            XmlWithSchemaDocument.GetNodeUIName(node, appl.Document.GetSchemaElement(node), false));
                    }

                    if (this.referencesListBox.Items.Count > 0)
                    {
                        this.referencesListBox.SelectedIndex = 0;
                    }
                }
            }
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Значение отображаемого контрола.
        /// </summary>
        public override string Text
        {
            get
            {
                // SelectedIndex -1 means nothing is chosen, giving "".
                if (this.isChangeableRef == 1)
                {
                    return this.referencesComboBox.SelectedIndex < 0
                               ? ""
                               : this.referencesComboBox.Items[this.referencesComboBox.SelectedIndex].Text;
                }
                else
                {
                    return this.referencesListBox.Text;
                }
            }
        }

        #endregion Properties

        #region Public methods

        /// <summary>
        /// Custom accessors combine handlers into valueChangedHandler, which the click and
        /// selection handlers invoke with this control as sender.
        /// </summary>
        public event ValueChangedHandler ValueChanged
        {
            add
            {
                valueChangedHandler += value;
            }

            remove
            {
                valueChangedHandler -= value;
            }
        }

        #endregion Public methods

        #region Private methods

        /// <summary>
        /// Нажатие кнопки изменения ссылки, вызывает окно выбора элементов справочника.
        /// </summary>
        /// <param name="sender">source.</param>
        /// <param name="e">Empty parameter.</param>
        private void changeButton_Click(object sender, EventArgs e)
        {
            // Replaces the list with the single chosen node's name; ValueChanged is raised after
            // the dialog closes, whatever its result.
            if (this.isChangeableRef == 1)
            {
                var changeableReferenceForm = new DictionaryRefSingle(appl.Document, anchorRef, parameterNode);
                if (changeableReferenceForm.ShowDialog() == DialogResult.OK &&
                    changeableReferenceForm.SelectedDictionaryNode != null)
                {
                    referencesListBox.Items.Clear();
                    referencesListBox.Items.Add(XmlWithSchemaDocument.GetNodeUIName(changeableReferenceForm.SelectedDictionaryNode, 
                        appl.Document.GetSchemaElement(changeableReferenceForm.SelectedDictionaryNode), false));
                    referencesListBox.SelectedIndex = 0;
                }
                if (valueChangedHandler != null)
                {
                    valueChangedHandler(this);
                }
            }
            else if (this.isChangeableRef == 2)
            {
                DictionaryRefs changeableReferenceRefForm;
                // If the dialog cannot be built, the error is shown and the handler returns
                // without touching the list or raising ValueChanged.
                try
                {
                    changeableReferenceRefForm = new DictionaryRefs(appl.Document, anchorRef, parameterNode, parameterSchema);
                }
                catch (Exception exc)
                {
                    // CannotSelectFromEmptyDict on an empty dictionary, shown as the tree shows it
                    MessagesGUI.DisplayError(exc);
                    return;
                }
                // Only OK rebuilds the list from the checked nodes; with none checked the list
                // ends empty, yet ValueChanged still fires.
                if (changeableReferenceRefForm.ShowDialog() == DialogResult.OK)
                {
                    List<XmlNodeCM> checkedNodes = changeableReferenceRefForm.CheckedNodes;
                    referencesListBox.Items.Clear();
                    foreach (XmlNodeCM node in checkedNodes)
                    {
                        referencesListBox.Items.Add(XmlWithSchemaDocument.GetNodeUIName(node, appl.Document.GetSchemaElement(node), false));
                    }
                    if (referencesListBox.Items.Count > 0)
                    {
                        referencesListBox.SelectedIndex = 0;
                    }
                    if (valueChangedHandler != null)
                    {
                        valueChangedHandler(this);
                    }
                }
            }
        }

        /// <summary>
        /// Builds parallel lists of names and node tags, where index i of both forms one combo
        /// item. Candidates come from exactly one source, in priority order: the AnchorFilter
        /// schema attribute, else AnchorXPath, else the siblings starting at the node at anchorRef.
        /// The combo is refilled only at the end.
        /// </summary>
        private void FillReferencesCombobox()
        {
            var nameList = new List<string>();
            var nodesList = new List<object>();

            // Read only by the sibling walk in the last branch. It is null when anchorRef is null
            // or the path finds nothing, which leaves that walk empty.
            XmlNodeCM nextReferenceNode = anchorRef != null ? appl.Document.GetNode(anchorRef) : null;

            //Проверка на то, могут ли данные элемента принимать пустое значение
            if (parameterSchema.MinOccurs == 0)
            {
                // The empty entry always comes first; its null tag makes a selection of it pass
                // null to ChangeReference.
                nameList.Add(Messages.Get("EmptyNode"));
                nodesList.Add(null);
            }

            //Вызов фильтра, проверка на то, может ли элемент списка попасть под условие фильтра
            XmlSchemaElement parameterNodeSchema = appl.Document.GetSchemaElement(parameterNode);
            string anchorFilter = XmlWithSchemaDocument.GetSchemaAttribute(parameterNodeSchema, "Lanlara:AnchorFilter");
            if (!string.IsNullOrEmpty(anchorFilter))
            {
                // A path containing ".." resolves relative to the parameter node, any other from
                // the document; the AnchorXPath placeholder follows the same rule.
                XmlNodeCM anchorRefParentNode = anchorRef.Contains("..") ? XmlWithSchemaDocument.GetNode(this.parameterNode, anchorRef) : appl.Document.GetNode(anchorRef);

                XPathNavigator navigator = null;
                string filter = null;
                if (anchorRefParentNode != null)
                {
                    navigator = anchorRefParentNode.CreateNavigator();

                    // The filter is rewritten for this node before compiling, then evaluated with
                    // the anchor node as context. If that node is not found, navigator stays null
                    // and no candidates are added.
                    filter = DictionaryRefSingle.ModifyFilterExpression(anchorFilter, anchorRefParentNode, appl.Document);
                }
                if (navigator != null)
                {
                    XPathExpression expression = navigator.Compile(filter);
                    XPathNodeIterator iter = navigator.Select(expression);
                    while (iter.MoveNext())
                    {
                        if (iter.Current != null)
                        {
                            var childNode = iter.Current.UnderlyingObject as XmlNodeCM;

                            // In all three sources, results that are not XmlNodeCM and nodes whose
                            // Lanlara:Omit attribute reads true are left out.
                            if (childNode != null && !XmlWithSchemaDocument.GetXmlAttribute(childNode, "Lanlara:Omit", false))
                            {
                                nameList.Add(XmlWithSchemaDocument.GetNodeUIName(childNode, appl.Document.GetSchemaElement(childNode), false));
                                nodesList.Add(childNode);
                            }
                        }
                    }
                }
            }
            else
            {
                //Вызов фильтра, получение списка элементов по AnchorXPath из схемы
                string anchorXpath = XmlWithSchemaDocument.GetSchemaAttribute(parameterNodeSchema, "Lanlara:AnchorXPath");

                if (!string.IsNullOrEmpty(anchorXpath))
                {
                    // Only the first brace pair is substituted. For example,
                    // "Rec[Type='{../Kind}']" gives pathInXPath "../Kind", and if that node's
                    // InnerText is "A" the expression becomes "Rec[Type='A']". If no node is
                    // found, the braces stay in the expression.
                    int start = anchorXpath.IndexOf('{');
                    int end = anchorXpath.IndexOf('}');
                    if (start != -1 && end != -1)
                    {
                        string pathInXPath = anchorXpath.Substring(start + 1, end - start - 1);
                        XmlNodeCM xPathFindingNode;
                        if (pathInXPath.Contains(".."))
                        {
                            xPathFindingNode = XmlWithSchemaDocument.GetNode(parameterNode, pathInXPath);
                        }
                        else
                        {
                            xPathFindingNode = appl.Document.GetNode(pathInXPath);
                        }
                        if (xPathFindingNode != null)
                        {
                            anchorXpath = anchorXpath.Replace("{" + pathInXPath + "}", xPathFindingNode.InnerText);
                        }

                    }

                    // Here the context is the parameter node itself, and each name includes its
                    // parents joined by " :: ".
                    XPathNavigator navigator = this.parameterNode.CreateNavigator();
                    if (navigator != null)
                    {
                        XPathExpression expression = navigator.Compile(anchorXpath);
                        XPathNodeIterator iter = navigator.Select(expression);
                        while (iter.MoveNext())
                        {
                            if (iter.Current != null)
                            {
                                var childNode = iter.Current.UnderlyingObject as XmlNodeCM;

                                if (childNode != null && !XmlWithSchemaDocument.GetXmlAttribute(childNode, "Lanlara:Omit", false))
                                {
                                    nameList.Add(appl.Document.GetNodeUINameWithParents(childNode, " :: "));
                                    nodesList.Add(childNode);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Ссылка на соседний при добавлении
                    // берём node и добавляем в комбобокс текущий node,
                    // затем наследующий node и т.д. пока наследующий node не станет null

                    // проверяем node на то, не пустой ли он
                    while (nextReferenceNode != null)
                    {
                        // если элемент не помечен как недоступный, добавляем
                        if (!XmlWithSchemaDocument.GetXmlAttribute(nextReferenceNode, "Lanlara:Omit", false))
                        {
                            nameList.Add(XmlWithSchemaDocument.GetNodeUIName(nextReferenceNode, appl.Document.GetSchemaElement(nextReferenceNode), false));
                            nodesList.Add(nextReferenceNode);
                        }

                        // переходим на следующий соседний node
                        nextReferenceNode = nextReferenceNode.NextSibling;
                    }
                }
            }

            // Each NListBoxItem carries its node as Tag, which the constructor and the selection
            // handler read back.
            this.referencesComboBox.Items.Clear();
            for (int i = 0; i < nameList.Count; i++)
            {
                var item = new NListBoxItem(nameList[i]) {Tag = nodesList[i]};
                this.referencesComboBox.Items.Add(item);
            }
        }

        /// <summary>
        /// Изменение выбранного элемента в списке.
        /// </summary>
        /// <param name="sender">source.</param>
        /// <param name="e">Empty parameter.</param>
        private void referencesComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A null tag (the empty entry) or no selection passes null, clearing the reference in
            // the document before ValueChanged is raised.
            var selectedItem = referencesComboBox.SelectedItem as NListBoxItem;
            appl.Document.ChangeReference(parameterNode, selectedItem != null ? selectedItem.Tag as XmlNodeCM : null);

            if (valueChangedHandler != null)
            {
                valueChangedHandler(this);
            }
        }
        #endregion Private methods

        #region Delegates

        public delegate void ValueChangedHandler(Object sender);

        #endregion

        #region Windows Form Designer generated code

        private IContainer components;
        private Nevron.UI.WinForm.Controls.NListBox referencesListBox;
        private Nevron.UI.WinForm.Controls.NButton changeButton;
        private Nevron.UI.WinForm.Controls.NComboBox referencesComboBox;
        #endregion

        #region Overrides

        /// <summary>
        /// Очищает все используемые ресурсы.
        /// </summary>
        /// <param name="disposing">Истинно, если управляемый ресурс должен быть удален; иначе ложно.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }
        #endregion

        #region Windows Form Designer generated code

        /// <summary>
        /// The list box fills the top with the button anchored bottom-right beneath it. The combo
        /// sits at the same origin but starts hidden, and the constructor toggles visibility per
        /// mode.
        /// </summary>
        private void InitializeComponent()
        {
            this.referencesListBox = new Nevron.UI.WinForm.Controls.NListBox();
            this.changeButton = new Nevron.UI.WinForm.Controls.NButton();
            this.referencesComboBox = new Nevron.UI.WinForm.Controls.NComboBox();
            this.SuspendLayout();
            // 
            // referencesListBox
            // 
            this.referencesListBox.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom)
                | AnchorStyles.Left)
                | AnchorStyles.Right));
            this.referencesListBox.Location = new System.Drawing.Point(0, 0);
            this.referencesListBox.Name = "referencesListBox";
            this.referencesListBox.Size = new System.Drawing.Size(150, 84);
            this.referencesListBox.TabIndex = 0;
            // 
            // changeButton
            // 
            this.changeButton.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.changeButton.Location = new System.Drawing.Point(72, 90);
            this.changeButton.Name = "changeButton";
            this.changeButton.Size = new System.Drawing.Size(75, 23);
            this.changeButton.TabIndex = 1;
            this.changeButton.Text = "%DictionaryRef%";
            this.changeButton.Click += new System.EventHandler(this.changeButton_Click);
            // 
            // referencesComboBox
            // 
            this.referencesComboBox.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
                | AnchorStyles.Right)));
            this.referencesComboBox.ListProperties.ColumnOnLeft = false;
            this.referencesComboBox.Location = new System.Drawing.Point(0, 0);
            this.referencesComboBox.Name = "referencesComboBox";
            this.referencesComboBox.Size = new System.Drawing.Size(150, 22);
            this.referencesComboBox.TabIndex = 0;
            this.referencesComboBox.Visible = false;
            this.referencesComboBox.SelectedIndexChanged += new System.EventHandler(this.referencesComboBox_SelectedIndexChanged);
            // 
            // WizardParameterReference
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.referencesComboBox);
            this.Controls.Add(this.changeButton);
            this.Controls.Add(this.referencesListBox);
            this.Name = "WizardParameterReference";
            this.Size = new System.Drawing.Size(150, 121);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
